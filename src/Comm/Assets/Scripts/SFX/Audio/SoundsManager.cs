/*
 * Loads sound and music event definitions from the "sounds" JSON text resource at start, then
 * plays them by queuing requests from static trigger methods and spawning pooled audio objects in
 * LateUpdate. One-shot requests go into a per-frame list that each LateUpdate drains. Music
 * requests go into a schedule of event name and start time that TriggerMusicEvent clears before
 * each add, so a newer request replaces a pending one. When music starts, older music components
 * fade out and decorator clips play at random 5 to 15 second intervals. All static members go
 * through the instance set in Awake, and components report back through the two finished-playing
 * callbacks so the playing lists stay current.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MCDebug;
using UnityEngine;

public class SoundsManager : MonoBehaviour
{
	/// <summary>
	/// Assigned in Awake; every static member dereferences it, so any call before Awake throws a
	/// NullReferenceException.
	/// </summary>
	private static SoundsManager instance;

	/// <summary>
	/// One-shot names requested since the last LateUpdate, without duplicates; cleared each
	/// LateUpdate whether or not a name matched a definition.
	/// </summary>
	private List<string> eventsScheduled = new List<string>();

	private bool isLoaded;

	/// <summary>
	/// Pending music as event name to the Time.time after which it starts; holds at most one entry
	/// because TriggerMusicEvent clears it before adding.
	/// </summary>
	private Dictionary<string, float> musicEventScheduled = new Dictionary<string, float>();

	private float soundVolume = 1f;

	private float musicVolume = 1f;

	/// <summary>
	/// Music events started during the current LateUpdate, removed from musicEventScheduled only
	/// after the loop over its keys ends.
	/// </summary>
	private List<string> musicEventsTriggered = new List<string>();

	/// <summary>
	/// Playing sound components, decorators included; used for the single-instance check and volume
	/// updates, and pruned by OneShotFinishedPlaying.
	/// </summary>
	private List<SoundEventComponent> eventsPlaying = new List<SoundEventComponent>();

	private List<MusicEventComponent> musicPlaying = new List<MusicEventComponent>();

	public AudioClip[] clips;

	public SoundsManager.SimpleEventDefinition[] soundDefinitions = new SoundsManager.SimpleEventDefinition[0];

	public SoundsManager.DecoratedEventDefinition[] musicDefinitions = new SoundsManager.DecoratedEventDefinition[0];

	/// <summary>
	/// MusicDescription section of the JSON, mapping a clip name to text shown when that clip
	/// starts.
	/// </summary>
	private Hashtable musicDescription = new Hashtable();

	/// <summary>
	/// Stays null until music first starts; after that LateUpdate keeps firing its decorators.
	/// </summary>
	private SoundsManager.DecoratedEventDefinition currentMusicDefinition;

	private float nextTimeDecoratorTrigger;

	/// <summary>
	/// Shared by all music events and incremented before use: with three clips, plays go to index
	/// 1, 2, then 0; with one clip it wraps straight back to 0.
	/// </summary>
	private int musicClipIndex;

	/// <summary>
	/// Set on every music request, even an unknown name; NextMusic replays it.
	/// </summary>
	public static string lastMusicEventName = string.Empty;

	/// <summary>
	/// Builds a music definition from a JSON object that must contain both "Clips" and
	/// "Decorators". Each may be a list of names at volume 1, or a table of name to integer
	/// decibels converted by 10^(dB/20): 0 gives 1, -6 gives about 0.501, and -90 or lower gives 0.
	/// Returns null when a key is missing or no clip survives; decorators may end up empty.
	/// </summary>
	private SoundsManager.DecoratedEventDefinition generateDecoratedEvent(string eventName, Hashtable eventObject)
	{
		if (eventObject == null)
		{
			Debug.LogError("Event " + eventName + " has invalid structure. It will not be used.");
			return null;
		}
		if (!eventObject.ContainsKey("Clips"))
		{
			Debug.LogError("Event " + eventName + " does not contain Clips collection. It will not be used.");
			return null;
		}
		if (!eventObject.ContainsKey("Decorators"))
		{
			Debug.LogError("Event " + eventName + " does not contain Decorators collection. It will not be used.");
			return null;
		}
		Hashtable clipsTable = new Hashtable();
		ArrayList clipList = eventObject["Clips"] as ArrayList;
		if (clipList == null)
		{
			Hashtable clipDecibels = eventObject["Clips"] as Hashtable;
			if (clipDecibels == null)
			{
				Debug.LogError("Clips collection type is invalid for event " + eventName + ". This event will not be used.");
			}
			else
			{
				foreach (DictionaryEntry entry in clipDecibels)
				{
					string clipName = entry.Key as string;
					// Only boxed int values are accepted; a value of any other type, such as a
					// float or string, drops that clip with a warning.
					if (entry.Value.GetType() == typeof(int))
					{
						int decibels = (int)entry.Value;
						float volume = 1f;
						// At -90 dB and below the clip is silenced outright instead of using the
						// tiny power-of-ten gain.
						if (decibels > -90)
						{
							volume = Mathf.Pow(10f, decibels / 20f);
						}
						else
						{
							volume = 0f;
						}
						clipsTable[entry.Key] = volume;
					}
					else
					{
						Debug.LogWarning("Cannot recognize volume for event '" + eventName + "', clip '" + clipName + "'. Clip will not be used.");
					}
				}
			}
		}
		else
		{
			// Non-string list entries are dropped without a message.
			foreach (object clip in clipList)
			{
				if (clip.GetType() == typeof(string))
				{
					clipsTable[clip] = 1f;
				}
			}
		}
		Hashtable decoratorsTable = new Hashtable();
		ArrayList decoratorList = eventObject["Decorators"] as ArrayList;
		if (decoratorList == null)
		{
			Hashtable decoratorDecibels = eventObject["Decorators"] as Hashtable;
			if (decoratorDecibels == null)
			{
				Debug.LogError("Decorators collection type is invalid for event " + eventName + ". This event will not be used.");
			}
			else
			{
				foreach (DictionaryEntry entry in decoratorDecibels)
				{
					string decoratorName = entry.Key as string;
					if (entry.Value.GetType() == typeof(int))
					{
						int decibels = (int)entry.Value;
						float volume = 1f;
						if (decibels > -90)
						{
							volume = Mathf.Pow(10f, decibels / 20f);
						}
						else
						{
							volume = 0f;
						}
						decoratorsTable[entry.Key] = volume;
					}
					else
					{
						Debug.LogWarning("Cannot recognize volume for event '" + eventName + "', decorator '" + decoratorName + "'. Decorator will not be used.");
					}
				}
			}
		}
		else
		{
			foreach (object decorator in decoratorList)
			{
				// As with clips, only string entries are kept and each gets full volume 1.
				if (decorator.GetType() == typeof(string))
				{
					decoratorsTable[decorator] = 1f;
				}
			}
		}
		// A definition needs at least one clip; with none the event is discarded, even if
		// decorators were parsed.
		if (clipsTable.Count > 0)
		{
			return new SoundsManager.DecoratedEventDefinition(eventName, clipsTable, decoratorsTable);
		}
		return null;
	}

	/// <summary>
	/// Clips-only counterpart of generateDecoratedEvent, using the same list or decibel-table
	/// formats and the same conversion to linear volume.
	/// </summary>
	private SoundsManager.SimpleEventDefinition generateSimpleEvent(string eventName, Hashtable eventObject)
	{
		if (eventObject == null)
		{
			Debug.LogError("Event " + eventName + " has invalid structure. It will not be used.");
			return null;
		}
		if (!eventObject.ContainsKey("Clips"))
		{
			Debug.LogError("Event " + eventName + " does not contain Clips collection. It will not be used.");
			return null;
		}
		Hashtable clipsTable = new Hashtable();
		ArrayList clipList = eventObject["Clips"] as ArrayList;
		if (clipList == null)
		{
			Hashtable clipDecibels = eventObject["Clips"] as Hashtable;
			if (clipDecibels == null)
			{
				Debug.LogError("Clips collection type is invalid for event " + eventName + ". This event will not be used.");
			}
			else
			{
				foreach (DictionaryEntry entry in clipDecibels)
				{
					string clipName = entry.Key as string;
					if (entry.Value.GetType() == typeof(int))
					{
						int decibels = (int)entry.Value;
						float volume = 1f;
						if (decibels > -90)
						{
							volume = Mathf.Pow(10f, decibels / 20f);
						}
						else
						{
							volume = 0f;
						}
						clipsTable[entry.Key] = volume;
					}
					else
					{
						Debug.LogWarning("Cannot recognize volume for event '" + eventName + "', clip '" + clipName + "'. Clip will not be used.");
					}
				}
			}
		}
		else
		{
			foreach (object clip in clipList)
			{
				if (clip.GetType() == typeof(string))
				{
					clipsTable[clip] = 1f;
				}
			}
		}
		if (clipsTable.Count > 0)
		{
			return new SoundsManager.SimpleEventDefinition(eventName, clipsTable);
		}
		return null;
	}

	/// <summary>
	/// True once Start has finished, including the early exit on a parse failure, so code waiting
	/// on it does not wait forever.
	/// </summary>
	public static bool IsLoaded
	{
		get
		{
			return instance.isLoaded;
		}
	}

	private void Awake()
	{
		instance = this;
	}

	/// <summary>
	/// Runs as a coroutine: parses the JSON, turns each Music and Sounds entry into a definition,
	/// stores the description table, then copies each definition's Hashtable volumes into its typed
	/// dictionaries before setting isLoaded.
	/// </summary>
	private IEnumerator Start()
	{
		TextAsset txtJson = (TextAsset)Resources.Load("sounds");
		print(txtJson.text);
		JSon json = new JSon();
		if (!json.ParseJson(txtJson.text))
		{
			// Marked loaded even on failure so waiting code proceeds; the definition arrays keep
			// their previous contents.
			isLoaded = true;
			MCDebug.Logger.LogError("'" + Application.dataPath + "sounds.txt' is invalid. Game will start with no audio.");
			yield break;
		}
		List<SoundsManager.DecoratedEventDefinition> musicDefinitionsList = new List<SoundsManager.DecoratedEventDefinition>();
		List<SoundsManager.SimpleEventDefinition> soundDefinitionsList = new List<SoundsManager.SimpleEventDefinition>();
		Hashtable table = json.Table["Music"] as Hashtable;
		foreach (DictionaryEntry entry in table)
		{
			string eventName = entry.Key as string;
			Hashtable eventObject = entry.Value as Hashtable;
			SoundsManager.DecoratedEventDefinition definition = generateDecoratedEvent(eventName, eventObject);
			if (definition != null)
			{
				musicDefinitionsList.Add(definition);
			}
		}
		table = (json.Table["Sounds"] as Hashtable);
		foreach (DictionaryEntry entry in table)
		{
			string eventName = entry.Key as string;
			Hashtable eventObject = entry.Value as Hashtable;
			SoundsManager.SimpleEventDefinition soundDefinition = generateSimpleEvent(eventName, eventObject);
			if (soundDefinition != null)
			{
				soundDefinitionsList.Add(soundDefinition);
			}
		}
		musicDescription = (json.Table["MusicDescription"] as Hashtable);
		musicDefinitions = musicDefinitionsList.ToArray();
		soundDefinitions = soundDefinitionsList.ToArray();
		// Hashtable keys are already unique, so Dictionary.Add cannot meet a duplicate here.
		foreach (SoundsManager.SimpleEventDefinition soundDefinition in soundDefinitions)
		{
			foreach (DictionaryEntry entry in soundDefinition.clipsTable)
			{
				string clipName = (string)entry.Key;
				float clipVolume = (float)entry.Value;
				soundDefinition.clips.Add(clipName, clipVolume);
			}
		}
		foreach (SoundsManager.DecoratedEventDefinition definition in musicDefinitions)
		{
			foreach (DictionaryEntry entry in definition.clipsTable)
			{
				string clipName = (string)entry.Key;
				// The generators store only float volumes, so this branch is the normal path and
				// the error branch covers other table contents.
				if (entry.Value.GetType() == typeof(float))
				{
					float clipVolume = (float)entry.Value;
					definition.clips.Add(clipName, clipVolume);
					definition.clipsNames.Add(clipName, clipName.ToString());
				}
				else
				{
					Debug.LogError("Volume for clip " + clipName + " is of type " + entry.Value.GetType().ToString() + ". Should be int.");
				}
			}
			foreach (DictionaryEntry entry in definition.decoratorsTable)
			{
				string clipName = (string)entry.Key;
				if (entry.Value.GetType() == typeof(float))
				{
					float decoratorVolume = (float)entry.Value;
					definition.decorators.Add(clipName, decoratorVolume);
				}
				else
				{
					Debug.LogError("Volume for decorator " + clipName + " is of type " + entry.Value.GetType().ToString() + ". Should be int.");
				}
			}
		}
		isLoaded = true;
		yield return 0;
	}

	/// <summary>
	/// Duplicate requests in one frame collapse into a single play; names with no matching
	/// definition are dropped in LateUpdate.
	/// </summary>
	public static void TriggerOneShotEvent(string eventName)
	{
		if (!instance.eventsScheduled.Contains(eventName))
		{
			instance.eventsScheduled.Add(eventName);
		}
	}

	public static void TriggerOneShotSingleInstanceEvent(string eventName)
	{
		// Also refused while any component in eventsPlaying still carries this event name.
		if (!instance.eventsScheduled.Contains(eventName) && instance.eventsPlaying.FindIndex((SoundEventComponent sec) => sec.EventName == eventName) == -1)
		{
			instance.eventsScheduled.Add(eventName);
		}
	}

	public static void TriggerMusicEvent(string eventName)
	{
		// Defaults to no delay and restarting the event even if it is already playing.
		SoundsManager.TriggerMusicEvent(eventName, 0f, true);
	}

	/// <summary>
	/// Acts only when exactly one definition has the name. Unless replaying is refused for a single
	/// running instance, running instances of the event fade out and the schedule is replaced:
	/// called at time 10 with delay 2, the music starts in the first LateUpdate after time 12.
	/// </summary>
	public static void TriggerMusicEvent(string eventName, float delay, bool playEvenWhenAlreadyPlaying)
	{
		lastMusicEventName = eventName;
		IEnumerable<SoundsManager.DecoratedEventDefinition> definitions = from p in instance.musicDefinitions
		where p.eventName == eventName
		select p;
		if (definitions.Count<SoundsManager.DecoratedEventDefinition>() == 1)
		{
			IEnumerable<MusicEventComponent> playing = from p in instance.musicPlaying
			where p.EventName == eventName
			select p;
			if (playing.Count<MusicEventComponent>() == 1 && !playEvenWhenAlreadyPlaying)
			{
				return;
			}
			foreach (MusicEventComponent musicEventComponent in playing)
			{
				musicEventComponent.FadeOut();
			}
			// Clearing first drops any other pending music, so only the newest request survives.
			instance.musicEventScheduled.Clear();
			instance.musicEventScheduled.Add(eventName, Time.time + delay);
		}
		else
		{
			Debug.LogError("Event " + eventName + " not found");
		}
	}

	/// <summary>
	/// Called by sound components when they stop, so they leave the single-instance check and
	/// volume updates.
	/// </summary>
	public static void OneShotFinishedPlaying(SoundEventComponent eventComponent)
	{
		instance.eventsPlaying.Remove(eventComponent);
	}

	public static void MusicFinishedPlaying(MusicEventComponent eventComponent)
	{
		instance.musicPlaying.Remove(eventComponent);
		// Frees clips loaded through Resources.Load that no remaining object references, then logs
		// the total allocated memory.
		Resources.UnloadUnusedAssets();
		Debug.Log("Using: " + Profiler.GetTotalAllocatedMemory() + "Bytes");
	}

	/// <summary>
	/// Stored for later one-shots and pushed to every playing component, decorators included.
	/// </summary>
	public static void SetSoundVolume(float volume)
	{
		instance.soundVolume = volume;
		foreach (SoundEventComponent soundEventComponent in instance.eventsPlaying)
		{
			soundEventComponent.SetVolume(volume);
		}
	}

	/// <summary>
	/// Stored for music started later and applied to running music through SetMaxVolume; the
	/// Instantly variant below calls SetMaxVolumeInstantly instead.
	/// </summary>
	public static void SetMusicVolume(float volume)
	{
		instance.musicVolume = volume;
		foreach (MusicEventComponent musicEventComponent in instance.musicPlaying)
		{
			musicEventComponent.SetMaxVolume(volume);
		}
	}

	public static void SetMusicVolumeInstantly(float volume)
	{
		instance.musicVolume = volume;
		foreach (MusicEventComponent musicEventComponent in instance.musicPlaying)
		{
			musicEventComponent.SetMaxVolumeInstantly(volume);
		}
	}

	/// <summary>
	/// Running after every Update lets triggers made anywhere earlier in the same frame play in
	/// this frame.
	/// </summary>
	private void LateUpdate()
	{
		foreach (string eventName in instance.eventsScheduled)
		{
			IEnumerable<SoundsManager.SimpleEventDefinition> definitions = from p in instance.soundDefinitions
			where p.eventName == eventName
			select p;
			// Needs exactly one matching definition with at least one clip; the integer
			// Random.Range excludes its upper bound, so each clip is equally likely.
			if (definitions.Count<SoundsManager.SimpleEventDefinition>() == 1 && definitions.First<SoundsManager.SimpleEventDefinition>().clips.Count > 0)
			{
				GameObject soundObject = Recycler.Spawn(Recycler.instance.soundRecyclable);
				SoundEventComponent component = soundObject.GetComponent<SoundEventComponent>();
				string clipName = definitions.First<SoundsManager.SimpleEventDefinition>().clips.Keys.ElementAt(UnityEngine.Random.Range(0, definitions.First<SoundsManager.SimpleEventDefinition>().clips.Count));
				float volume = definitions.First<SoundsManager.SimpleEventDefinition>().clips[clipName];
				AudioClip ac = (AudioClip)Resources.Load(clipName, typeof(AudioClip));
				component.PlayOnce(eventName, ac, volume, instance.soundVolume);
				instance.eventsPlaying.Add(component);
			}
		}
		eventsScheduled.Clear();
		// Iterates over a copy of the keys because NextMusic below can replace the dictionary's
		// contents during the loop.
		foreach (string musicEvent in musicEventScheduled.Keys.ToArray<string>())
		{
			if (musicEventScheduled[musicEvent] < Time.time)
			{
				IEnumerable<SoundsManager.DecoratedEventDefinition> definitions = from p in instance.musicDefinitions
				where p.eventName == musicEvent
				select p;
				if (definitions.Count<SoundsManager.DecoratedEventDefinition>() == 1 && definitions.First<SoundsManager.DecoratedEventDefinition>().clips.Count > 0)
				{
					GameObject musicObject = Recycler.Spawn(Recycler.instance.musicRecyclable);
					MusicEventComponent musicEventComponent = musicObject.GetComponent<MusicEventComponent>();
					musicEventComponent.SetMaxVolume(instance.musicVolume);
					this.musicClipIndex++;
					if (this.musicClipIndex >= definitions.First<SoundsManager.DecoratedEventDefinition>().clips.Count)
					{
						this.musicClipIndex = 0;
					}
					string clipName = definitions.First<SoundsManager.DecoratedEventDefinition>().clips.Keys.ElementAt(this.musicClipIndex);
					print("clipIndex:" + this.musicClipIndex + " clipName:" + clipName + " clipsCount:" + definitions.First<SoundsManager.DecoratedEventDefinition>().clips.Count);
					AudioClip audioClip = (AudioClip)Resources.Load(clipName, typeof(AudioClip));
					// On a failed load, NextMusic re-requests the latest music event, replacing
					// the schedule, so a later frame retries with the next clip index; returning
					// skips the rest of this frame's cleanup and decorator check.
					if (!audioClip)
					{
						NextMusic();
						return;
					}
					float volume = definitions.First<SoundsManager.DecoratedEventDefinition>().clips[clipName];
					if (musicDescription.ContainsKey(clipName))
					{
						string description = (string)musicDescription[clipName];
						GameUI.TraceMusicDescription(description);
					}
					// The new component starts first and is added after the fade loop, so it never
					// fades itself.
					musicEventComponent.Play(musicEvent, audioClip, volume);
					foreach (MusicEventComponent playing in instance.musicPlaying)
					{
						playing.FadeOut();
					}
					musicPlaying.Add(musicEventComponent);
					currentMusicDefinition = definitions.First<SoundsManager.DecoratedEventDefinition>();
					setDecoratorTiming();
				}
				// Recorded even when nothing played, so a definition without clips does not stay
				// scheduled.
				musicEventsTriggered.Add(musicEvent);
			}
		}
		foreach (string key in musicEventsTriggered)
		{
			musicEventScheduled.Remove(key);
		}
		musicEventsTriggered.Clear();
		// Decorators fire only after music has started once and the random interval has passed.
		if (currentMusicDefinition != null && Time.time > nextTimeDecoratorTrigger)
		{
			triggerDecorator();
		}
	}

	/// <summary>
	/// Plays a random decorator at its volume scaled by music volume, tracked in eventsPlaying so
	/// it is included in the single-instance check and sound-volume updates, then sets the next
	/// time whether or not any decorator exists.
	/// </summary>
	private void triggerDecorator()
	{
		if (currentMusicDefinition.decorators.Count > 0)
		{
			string[] decoratorNames = currentMusicDefinition.decorators.Keys.ToArray<string>();
			string clipName = decoratorNames[UnityEngine.Random.Range(0, decoratorNames.Length)];
			float volume = currentMusicDefinition.decorators[clipName];
			GameObject soundObject = Recycler.Spawn(Recycler.instance.soundRecyclable);
			SoundEventComponent component = soundObject.GetComponent<SoundEventComponent>();
			AudioClip ac = (AudioClip)Resources.Load(clipName, typeof(AudioClip));
			component.PlayDecorator(string.Empty, ac, volume, instance.musicVolume);
			instance.eventsPlaying.Add(component);
		}
		setDecoratorTiming();
	}

	private void setDecoratorTiming()
	{
		// The float Random.Range includes both ends, so the gap lies between 5 and 15 seconds.
		nextTimeDecoratorTrigger = Time.time + UnityEngine.Random.Range(5f, 15f);
	}

	/// <summary>
	/// Replays the last requested music event with no delay even when already playing, which starts
	/// its next clip.
	/// </summary>
	public static void NextMusic()
	{
		if (SoundsManager.lastMusicEventName != string.Empty)
		{
			SoundsManager.TriggerMusicEvent(SoundsManager.lastMusicEventName);
		}
	}

	private void Update()
	{
	}

	/// <summary>
	/// clipsTable holds the parsed Hashtable volumes; Start copies them into clips, the dictionary
	/// playback reads.
	/// </summary>
	public class SimpleEventDefinition
	{
		public string eventName;

		public Dictionary<string, float> clips = new Dictionary<string, float>();

		public Hashtable clipsTable;

		public SimpleEventDefinition(string eventName, Hashtable clipsTable)
		{
			this.eventName = eventName;
			this.clipsTable = clipsTable;
		}
	}

	/// <summary>
	/// Adds decorator volumes, filled from decoratorsTable in Start, and clipsNames, which maps
	/// each clip name to itself.
	/// </summary>
	public class DecoratedEventDefinition : SoundsManager.SimpleEventDefinition
	{
		public Dictionary<string, float> decorators = new Dictionary<string, float>();

		public Dictionary<string, string> clipsNames = new Dictionary<string, string>();

		public Hashtable decoratorsTable;

		public DecoratedEventDefinition(string eventName, Hashtable clipsTable, Hashtable decoratorsTable) : base(eventName, clipsTable)
		{
			this.decoratorsTable = decoratorsTable;
		}
	}
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MCDebug;
using UnityEngine;

public class SoundsManager : MonoBehaviour
{
	private static SoundsManager instance;

	private List<string> eventsScheduled = new List<string>();

	private bool isLoaded;

	private Dictionary<string, float> musicEventScheduled = new Dictionary<string, float>();

	private float soundVolume = 1f;

	private float musicVolume = 1f;

	private List<string> musicEventsTriggered = new List<string>();

	private List<SoundEventComponent> eventsPlaying = new List<SoundEventComponent>();

	private List<MusicEventComponent> musicPlaying = new List<MusicEventComponent>();

	public AudioClip[] clips;

	public SoundsManager.SimpleEventDefinition[] soundDefinitions = new SoundsManager.SimpleEventDefinition[0];

	public SoundsManager.DecoratedEventDefinition[] musicDefinitions = new SoundsManager.DecoratedEventDefinition[0];

	private Hashtable musicDescription = new Hashtable();

	private SoundsManager.DecoratedEventDefinition currentMusicDefinition;

	private float nextTimeDecoratorTrigger;

	private int testIndex;

	public static string lastMusicEventName = string.Empty;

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
		Hashtable hashtable = new Hashtable();
		ArrayList arrayList = eventObject["Clips"] as ArrayList;
		if (arrayList == null)
		{
			Hashtable hashtable2 = eventObject["Clips"] as Hashtable;
			if (hashtable2 == null)
			{
				Debug.LogError("Clips collection type is invalid for event " + eventName + ". This event will not be used.");
			}
			else
			{
				foreach (DictionaryEntry dictionaryEntry in hashtable2)
				{
					string str = dictionaryEntry.Key as string;
					if (dictionaryEntry.Value.GetType() == typeof(int))
					{
						int num = (int)dictionaryEntry.Value;
						float value = 1f;
						if (num > -90)
						{
							value = Mathf.Pow(10f, (float)num / 20f);
						}
						else
						{
							value = 0f;
						}
						hashtable[dictionaryEntry.Key] = value;
					}
					else
					{
						Debug.LogWarning("Cannot recognize volume for event '" + eventName + "', clip '" + str + "'. Clip will not be used.");
					}
				}
			}
		}
		else
		{
			foreach (object obj in arrayList)
			{
				if (obj.GetType() == typeof(string))
				{
					hashtable[obj] = 1f;
				}
			}
		}
		Hashtable hashtable3 = new Hashtable();
		ArrayList arrayList2 = eventObject["Decorators"] as ArrayList;
		if (arrayList2 == null)
		{
			Hashtable hashtable4 = eventObject["Decorators"] as Hashtable;
			if (hashtable4 == null)
			{
				Debug.LogError("Decorators collection type is invalid for event " + eventName + ". This event will not be used.");
			}
			else
			{
				foreach (DictionaryEntry dictionaryEntry2 in hashtable4)
				{
					string str2 = dictionaryEntry2.Key as string;
					if (dictionaryEntry2.Value.GetType() == typeof(int))
					{
						int num2 = (int)dictionaryEntry2.Value;
						float value2 = 1f;
						if (num2 > -90)
						{
							value2 = Mathf.Pow(10f, (float)num2 / 20f);
						}
						else
						{
							value2 = 0f;
						}
						hashtable3[dictionaryEntry2.Key] = value2;
					}
					else
					{
						Debug.LogWarning("Cannot recognize volume for event '" + eventName + "', decorator '" + str2 + "'. Decorator will not be used.");
					}
				}
			}
		}
		else
		{
			foreach (object obj2 in arrayList2)
			{
				if (obj2.GetType() == typeof(string))
				{
					hashtable3[obj2] = 1f;
				}
			}
		}
		if (hashtable.Count > 0)
		{
			return new SoundsManager.DecoratedEventDefinition(eventName, hashtable, hashtable3);
		}
		return null;
	}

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
		Hashtable hashtable = new Hashtable();
		ArrayList arrayList = eventObject["Clips"] as ArrayList;
		if (arrayList == null)
		{
			Hashtable hashtable2 = eventObject["Clips"] as Hashtable;
			if (hashtable2 == null)
			{
				Debug.LogError("Clips collection type is invalid for event " + eventName + ". This event will not be used.");
			}
			else
			{
				foreach (DictionaryEntry dictionaryEntry in hashtable2)
				{
					string str = dictionaryEntry.Key as string;
					if (dictionaryEntry.Value.GetType() == typeof(int))
					{
						int num = (int)dictionaryEntry.Value;
						float value = 1f;
						if (num > -90)
						{
							value = Mathf.Pow(10f, (float)num / 20f);
						}
						else
						{
							value = 0f;
						}
						hashtable[dictionaryEntry.Key] = value;
					}
					else
					{
						Debug.LogWarning("Cannot recognize volume for event '" + eventName + "', clip '" + str + "'. Clip will not be used.");
					}
				}
			}
		}
		else
		{
			foreach (object obj in arrayList)
			{
				if (obj.GetType() == typeof(string))
				{
					hashtable[obj] = 1f;
				}
			}
		}
		if (hashtable.Count > 0)
		{
			return new SoundsManager.SimpleEventDefinition(eventName, hashtable);
		}
		return null;
	}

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

	private IEnumerator Start()
	{
		TextAsset txtJson = (TextAsset)Resources.Load("sounds");
		print(txtJson.text);
		JSon json = new JSon();
		if (!json.ParseJson(txtJson.text))
		{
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
			SoundsManager.SimpleEventDefinition definition2 = generateSimpleEvent(eventName, eventObject);
			if (definition2 != null)
			{
				soundDefinitionsList.Add(definition2);
			}
		}
		musicDescription = (json.Table["MusicDescription"] as Hashtable);
		musicDefinitions = musicDefinitionsList.ToArray();
		soundDefinitions = soundDefinitionsList.ToArray();
		foreach (SoundsManager.SimpleEventDefinition definition2 in soundDefinitions)
		{
			foreach (DictionaryEntry entry in definition2.clipsTable)
			{
				string clipName = (string)entry.Key;
				float clipVolume = (float)entry.Value;
				definition2.clips.Add(clipName, clipVolume);
			}
		}
		foreach (SoundsManager.DecoratedEventDefinition definition in musicDefinitions)
		{
			foreach (DictionaryEntry entry in definition.clipsTable)
			{
				string clipName = (string)entry.Key;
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
					float clipVolume2 = (float)entry.Value;
					definition.decorators.Add(clipName, clipVolume2);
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

	public static void TriggerOneShotEvent(string eventName)
	{
		if (!instance.eventsScheduled.Contains(eventName))
		{
			instance.eventsScheduled.Add(eventName);
		}
	}

	public static void TriggerOneShotSingleInstanceEvent(string eventName)
	{
		if (!instance.eventsScheduled.Contains(eventName) && instance.eventsPlaying.FindIndex((SoundEventComponent sec) => sec.EventName == eventName) == -1)
		{
			instance.eventsScheduled.Add(eventName);
		}
	}

	public static void TriggerMusicEvent(string eventName)
	{
		SoundsManager.TriggerMusicEvent(eventName, 0f, true);
	}

	public static void TriggerMusicEvent(string eventName, float delay, bool playEvenWhenAlreadyPlaying)
	{
		lastMusicEventName = eventName;
		IEnumerable<SoundsManager.DecoratedEventDefinition> enumerable = from p in instance.musicDefinitions
		where p.eventName == eventName
		select p;
		if (enumerable.Count<SoundsManager.DecoratedEventDefinition>() == 1)
		{
			IEnumerable<MusicEventComponent> enumerable2 = from p in instance.musicPlaying
			where p.EventName == eventName
			select p;
			if (enumerable2.Count<MusicEventComponent>() == 1 && !playEvenWhenAlreadyPlaying)
			{
				return;
			}
			foreach (MusicEventComponent musicEventComponent in enumerable2)
			{
				musicEventComponent.FadeOut();
			}
			instance.musicEventScheduled.Clear();
			instance.musicEventScheduled.Add(eventName, Time.time + delay);
		}
		else
		{
			Debug.LogError("Event " + eventName + " not found");
		}
	}

	public static void OneShotFinishedPlaying(SoundEventComponent eventComponent)
	{
		instance.eventsPlaying.Remove(eventComponent);
	}

	public static void MusicFinishedPlaying(MusicEventComponent eventComponent)
	{
		instance.musicPlaying.Remove(eventComponent);
		Resources.UnloadUnusedAssets();
		Debug.Log("Using: " + Profiler.GetTotalAllocatedMemory() + "Bytes");
	}

	public static void SetSoundVolume(float volume)
	{
		instance.soundVolume = volume;
		foreach (SoundEventComponent soundEventComponent in instance.eventsPlaying)
		{
			soundEventComponent.SetVolume(volume);
		}
	}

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

	private void LateUpdate()
	{
		foreach (string eventName in instance.eventsScheduled)
		{
			IEnumerable<SoundsManager.SimpleEventDefinition> enumerable = from p in instance.soundDefinitions
			where p.eventName == eventName
			select p;
			if (enumerable.Count<SoundsManager.SimpleEventDefinition>() == 1 && enumerable.First<SoundsManager.SimpleEventDefinition>().clips.Count > 0)
			{
				GameObject gameObject = Recycler.Spawn(Recycler.instance.soundRecyclable);
				SoundEventComponent component = gameObject.GetComponent<SoundEventComponent>();
				string text = enumerable.First<SoundsManager.SimpleEventDefinition>().clips.Keys.ElementAt(UnityEngine.Random.Range(0, enumerable.First<SoundsManager.SimpleEventDefinition>().clips.Count));
				float volume = enumerable.First<SoundsManager.SimpleEventDefinition>().clips[text];
				AudioClip ac = (AudioClip)Resources.Load(text, typeof(AudioClip));
				component.PlayOnce(eventName, ac, volume, instance.soundVolume);
				instance.eventsPlaying.Add(component);
			}
		}
		eventsScheduled.Clear();
		foreach (string musicEvent in musicEventScheduled.Keys.ToArray<string>())
		{
			if (musicEventScheduled[musicEvent] < Time.time)
			{
				IEnumerable<SoundsManager.DecoratedEventDefinition> enumerable2 = from p in instance.musicDefinitions
				where p.eventName == musicEvent
				select p;
				if (enumerable2.Count<SoundsManager.DecoratedEventDefinition>() == 1 && enumerable2.First<SoundsManager.DecoratedEventDefinition>().clips.Count > 0)
				{
					GameObject gameObject2 = Recycler.Spawn(Recycler.instance.musicRecyclable);
					MusicEventComponent musicEventComponent = gameObject2.GetComponent<MusicEventComponent>();
					musicEventComponent.SetMaxVolume(instance.musicVolume);
					this.testIndex++;
					if (this.testIndex >= enumerable2.First<SoundsManager.DecoratedEventDefinition>().clips.Count)
					{
						this.testIndex = 0;
					}
					string text2 = enumerable2.First<SoundsManager.DecoratedEventDefinition>().clips.Keys.ElementAt(this.testIndex);
					print("clipIndex:" + this.testIndex + " clipName:" + text2 + " clipsCount:" + enumerable2.First<SoundsManager.DecoratedEventDefinition>().clips.Count);
					AudioClip audioClip = (AudioClip)Resources.Load(text2, typeof(AudioClip));
					if (!audioClip)
					{
						NextMusic();
						return;
					}
					float volume2 = enumerable2.First<SoundsManager.DecoratedEventDefinition>().clips[text2];
					if (musicDescription.ContainsKey(text2))
					{
						string text = (string)musicDescription[text2];
						GameUI.TraceMusicDescription(text);
					}
					musicEventComponent.Play(musicEvent, audioClip, volume2);
					foreach (MusicEventComponent musicEventComponent2 in instance.musicPlaying)
					{
						musicEventComponent2.FadeOut();
					}
					musicPlaying.Add(musicEventComponent);
					currentMusicDefinition = enumerable2.First<SoundsManager.DecoratedEventDefinition>();
					setDecoratorTiming();
				}
				musicEventsTriggered.Add(musicEvent);
			}
		}
		foreach (string key in musicEventsTriggered)
		{
			musicEventScheduled.Remove(key);
		}
		musicEventsTriggered.Clear();
		if (currentMusicDefinition != null && Time.time > nextTimeDecoratorTrigger)
		{
			triggerDecorator();
		}
	}

	private void triggerDecorator()
	{
		if (currentMusicDefinition.decorators.Count > 0)
		{
			string[] array = currentMusicDefinition.decorators.Keys.ToArray<string>();
			string text = array[UnityEngine.Random.Range(0, array.Length)];
			float num = currentMusicDefinition.decorators[text];
			GameObject gameObject = Recycler.Spawn(Recycler.instance.soundRecyclable);
			SoundEventComponent component = gameObject.GetComponent<SoundEventComponent>();
			AudioClip ac = (AudioClip)Resources.Load(text, typeof(AudioClip));
			component.PlayDecorator(string.Empty, ac, num, instance.musicVolume);
			instance.eventsPlaying.Add(component);
		}
		setDecoratorTiming();
	}

	private void setDecoratorTiming()
	{
		nextTimeDecoratorTrigger = Time.time + UnityEngine.Random.Range(5f, 15f);
	}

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

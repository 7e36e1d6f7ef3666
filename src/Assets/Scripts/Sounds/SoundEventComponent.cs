using UnityEngine;

public class SoundEventComponent : RecyclableObject
{
  public string EventName;
  public AudioSource Source;

  float maxClipVolume;

  public SoundEventComponent()
  {

  }

  public override void OnSpawned()
  {
    base.OnSpawned();

    Source = GetComponent<AudioSource>();
  }

  public void PlayOnce(string eventName, AudioClip clip, float maxClipVolume, float volume)
  {
    this.maxClipVolume = maxClipVolume;
    EventName = eventName;
    Source.clip = clip;
    Source.panLevel = 0.0f;
    Source.pan = 0.0f;
    Source.volume = volume * maxClipVolume;
    Source.Play();
  }

  public void PlayDecorator(string eventName, AudioClip clip, float maxClipVolume, float volume)
  {
    this.maxClipVolume = maxClipVolume;
    EventName = eventName;
    Source.clip = clip;
    Source.panLevel = 0.0f;
    Source.pan = Random.Range(-1.0f, 1.0f);
    Source.volume = volume * maxClipVolume;
    Source.Play();
  }

  void Update()
  {
    if ((Source.clip != null) && !Source.isPlaying)
    {
      Source.clip = null;
      var go = gameObject;
      Recycler.Free(Recycler.instance.soundRecyclable, ref go);

      SoundsManager.OneShotFinishedPlaying(this);
    }
  }

  public void SetVolume(float volume)
  {
    Source.volume = volume * maxClipVolume;
  }
}

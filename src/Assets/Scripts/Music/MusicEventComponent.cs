using UnityEngine;

public class MusicEventComponent : RecyclableObject
{
  public string EventName;
  public AudioSource Source;
  float maxVolume;
  float maxClipVolume;
  FloatLerp lerp;

  bool isFadingOut = false;

  public MusicEventComponent()
  {

  }

  public override void OnSpawned()
  {
    base.OnSpawned();

    Source = GetComponent<AudioSource>();
    lerp = new FloatLerp(0, 3.0f, () => Time.time, v =>
    {
      Source.volume = v * maxClipVolume;
    });
  }

  public void Play(string eventName, AudioClip clip, float maxClipVolume)
  {
    this.maxClipVolume = maxClipVolume;
    EventName = eventName;
    Source.clip = clip;
    Source.panLevel = 0.0f;
    Source.volume = 0.0f;
    Source.loop = false;
    Source.Play();

    isFadingOut = false;
  }

  void RemoveMusic()
  {
    Source.clip = null;
    var go = gameObject;
    Recycler.Free(Recycler.instance.musicRecyclable, ref go);

    SoundsManager.MusicFinishedPlaying(this);
  }

  void Update()
  {
    lerp.Update();

    if (!isFadingOut && lerp.IsIdle() && lerp.Value != maxVolume)
    {
      lerp.LerpTo(maxVolume);
    }

    if (isFadingOut && (Source.clip != null) && Source.volume == 0.0f)
    {
      RemoveMusic();
    }

    if (!Source.isPlaying && !isFadingOut && (Source.clip != null))
    {
      SoundsManager.NextMusic();
    }
  }

  public void SetMaxVolume(float volume)
  {
    maxVolume = volume;
  }

  public void SetMaxVolumeInstantly(float volume)
  {
    maxVolume = volume;
    lerp.SetInstantly(maxVolume);
  }

  public void FadeOut()
  {
    lerp.LerpTo(0.0f);

    isFadingOut = true;
  }
}

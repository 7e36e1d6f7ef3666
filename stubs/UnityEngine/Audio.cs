// Stand-in for UnityEngine's audio: AudioClip and AudioSource (plays for the clip's length; nothing is heard, the log
// names each clip started).
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        internal float seconds = 2f;
        internal AudioClip() { }
    }

    public sealed class AudioSource : Behaviour
    {
        static readonly List<AudioSource> playing = new List<AudioSource>();
        public AudioClip clip;
        public float volume = 1f, panLevel = 1f, pan;
        public bool loop;
        float position;
        bool on;

        public bool isPlaying => on;

        public void Play()
        {
            position = 0;
            on = clip != null;
            if (on) Debug.Write("Audio", "Play " + clip.name, null);
            if (on && !playing.Contains(this)) playing.Add(this);
        }

        // Audio runs on real (unscaled) time.
        internal static void Tick(float dt)
        {
            foreach (var s in playing.ToArray())
            {
                if (s.on && !s.dead && s.clip != null)
                {
                    s.position += dt;
                    if (s.position >= s.clip.seconds)
                    {
                        if (s.loop && s.clip.seconds > 0) s.position %= s.clip.seconds;
                        else { s.on = false; s.position = 0; }
                    }
                }
                if (!s.on || s.dead) playing.Remove(s);
            }
        }
        internal static void Reset() => playing.Clear();
    }
}

// Stand-in for UnityEngine's audio: AudioClip and AudioSource (plays for the clip's length; nothing is heard).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        internal float seconds = 2f;
        public float length => seconds;
        internal AudioClip() { }
    }

    public sealed class AudioSource : Behaviour
    {
        static readonly List<AudioSource> playing = new List<AudioSource>();
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, panLevel = 1f;
        public bool loop;
        float position;
        bool on, paused;

        public bool isPlaying => on && !paused;

        public void Play()
        {
            position = 0; paused = false;
            on = clip != null;
            if (on && !playing.Contains(this)) playing.Add(this);
        }
        public void Stop() { on = paused = false; position = 0; }
        public void Pause() { if (on) paused = true; }

        // Audio runs on real (unscaled) time.
        internal static void Tick(float dt)
        {
            foreach (var s in playing.ToArray())
            {
                if (s.on && !s.paused && !s.dead && s.clip != null)
                {
                    s.position += dt * Math.Abs(s.pitch);
                    if (s.position >= s.clip.length)
                    {
                        if (s.loop && s.clip.length > 0) s.position %= s.clip.length;
                        else { s.on = false; s.position = 0; }
                    }
                }
                if (!s.on || s.dead) playing.Remove(s);
            }
        }
        internal static void Reset() => playing.Clear();
    }
}

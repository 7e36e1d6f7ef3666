// Host-facing side of the engine stand-in (not a Unity member): scenes, frames, fed input, the last Repaint, reset between games.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.StandIn
{
    // One thing the last Repaint drew. Rect is in screen pixels, top-left origin, after GUI.matrix and groups.
    public sealed class DrawRecord
    {
        public string Kind, Text;
        public Rect Rect;
        public bool Enabled, On, Focused;
    }

    public static class Engine
    {
        public static void RegisterScene(string name, Action build)
        {
            Scene.builders.RemoveAll(b => b.name == name);
            Scene.builders.Add((name, build));
        }

        // Builds the first registered scene, as the player does at start-up (no OnLevelWasLoaded for it).
        public static void LoadFirstScene()
        {
            if (Scene.builders.Count == 0) throw new InvalidOperationException("No scene registered.");
            Scene.Build(Scene.builders[0].name);
        }

        public static void Frame(float deltaTime) => Scene.Frame(deltaTime);
        public static bool QuitRequested => Scene.quit;
        public static IReadOnlyList<Exception> Exceptions => Scene.exceptions;

        // Input, in screen pixels with the top-left origin; takes effect at the next frame.
        public static void MouseMove(float x, float y) => Input.FeedMouseMove(x, y);
        public static void MouseDown(int button) => Input.FeedMouseButton(button, true);
        public static void MouseUp(int button) => Input.FeedMouseButton(button, false);
        public static void KeyDown(KeyCode key, char character = '\0') => Input.FeedKey(key, true, character);
        public static void KeyUp(KeyCode key) => Input.FeedKey(key, false, '\0');
        public static void Type(string text)
        {
            foreach (char c in text ?? "")
            {
                var key = Input.KeyFor(c);
                KeyDown(key, c == '\r' ? '\n' : c);
                KeyUp(key);
            }
        }
        public static void Scroll(float notches) => Input.FeedScroll(notches);

        public static IReadOnlyList<DrawRecord> LastRepaint => GUI.lastRepaint;

        // A prefab: a GameObject outside the scene (no messages, not found, kept across loads) to be cloned by Instantiate.
        public static GameObject CreatePrefab(string name) => new GameObject(name) { asset = true };
        // What Resources.Load(path) gives before looking at files.
        public static void AddResource(string path, Object asset) => Resources.registered[Resources.Norm(path)] = asset;
        public static AudioClip CreateAudioClip(string name, float seconds) => new AudioClip { name = name, seconds = seconds };

        // Where Debug.Log and friends write (null: stderr).
        public static TextWriter Log { set => Debug.log = value; }

        // Destroys every object and clears the stand-in's static state, for running several games in one process.
        public static void Reset()
        {
            Scene.Reset();
            Camera.all.Clear(); Collider.all.Clear();
            Time.Reset(); Input.Reset(); GUI.Reset(); GUILayout.Begin(); Resources.Reset(); PlayerPrefs.Reset(); AudioSource.Reset(); Screen.Reset();
            UnityEngine.Random.Reset();
            Application.level = 0; Application.levelName = "";
        }
    }
}

// One run of the game driven by commands: the scenes registered, fixed-step frames, typed commands turned into input.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.StandIn;

namespace SpaceCom.Host
{
    public sealed class Session : IDisposable
    {
        // Game time of one frame.
        public const float Step = 1f / 30f;

        bool quit;

        // True once the game asked to quit (Application.Quit) or the quit command ran.
        public bool Ended => quit || Engine.QuitRequested;

        // Builds the first scene and runs the start-up: frames until the first screen shows its buttons, settled.
        public void Start()
        {
            TakeStatics();
            Engine.Reset();
            Scenes.Register();
            Engine.LoadFirstScene();
            Frames(1);
            if (Until(() => Engine.LastRepaint.Any(r => r.Kind == "Button" && r.Enabled), 30)) Settle();
        }

        public void Frames(int count)
        {
            for (int i = 0; i < count && !Ended; i++) Engine.Frame(Step);
        }

        void Wait(float seconds) => Frames((int)Math.Ceiling(seconds / Step - 1e-3));

        // Frames until the condition holds, for at most that many seconds.
        bool Until(Func<bool> condition, float seconds)
        {
            for (int i = 0; i < seconds / Step && !Ended && !condition(); i++) Frames(1);
            return condition();
        }

        // Menus slide in, control after control, and take no input until all are in: frames until the controls on
        // the screen have kept still for a third of a second (at most 2 s).
        void Settle()
        {
            string last = null;
            for (int i = 0, still = 0; i < 2 / Step && still < 10 && !Ended; i++)
            {
                string now = string.Join("|", Engine.LastRepaint.Where(IsControl).Select(r => r.Kind + r.Text + r.Rect + r.Enabled));
                still = now == last ? still + 1 : 0;
                last = now;
                Frames(1);
            }
        }

        // Runs one command line; gives its answer, one line each (an unknown or failed command answers "error: ...").
        public IReadOnlyList<string> Run(string command)
        {
            var words = (command ?? "").Trim().Split(' ', 2);
            string verb = words[0].ToLowerInvariant(), rest = words.Length > 1 ? words[1].Trim() : "";
            var n = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Number).ToArray();
            bool numbers = n.All(x => x.HasValue);
            switch (verb)
            {
                case "": return Array.Empty<string>();
                case "screen": return Screen();
                case "click" when numbers && n.Length == 2: Click(n[0].Value, n[1].Value, 0); break;
                case "click" when rest.Length > 0:
                    // A control not shown yet is waited for (at most 5 s), then for its screen to settle.
                    if (Until(() => Find(rest) != null, 5)) Settle();
                    var control = Find(rest);
                    if (control == null) return Error("nothing on the screen shows \"" + rest + "\"");
                    Click(control.Rect.center.x, control.Rect.center.y, 0);
                    break;
                case "rclick" when numbers && n.Length == 2: Click(n[0].Value, n[1].Value, 1); break;
                case "move" when numbers && n.Length == 2: Engine.MouseMove(n[0].Value, n[1].Value); Frames(3); break;
                case "drag" when n.Length == 4 && numbers || n.Length == 5 && n.Take(4).All(x => x.HasValue):
                    string button = n.Length == 5 ? rest.Split(' ', StringSplitOptions.RemoveEmptyEntries)[4].ToLowerInvariant() : "left";
                    if (button != "left" && button != "right") return Error("drag: left or right");
                    Drag(n[0].Value, n[1].Value, n[2].Value, n[3].Value, button == "left" ? 0 : 1);
                    break;
                case "scroll" when numbers && n.Length == 1: Engine.Scroll(n[0].Value); Frames(3); break;
                case "key" when Enum.TryParse(rest, true, out KeyCode key) && !int.TryParse(rest, out _):
                    Engine.KeyDown(key, Character(key));
                    Frames(1);
                    Engine.KeyUp(key);
                    Frames(3);
                    Settle();  // what the key opens (the pause menu) slides in
                    break;
                // A key held down (e.g. LeftShift) over the commands that follow, until its "key up".
                case "key" when rest.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries) is [var how and ("down" or "up"), var name]
                        && Enum.TryParse(name, true, out KeyCode held):
                    if (how == "down") Engine.KeyDown(held); else Engine.KeyUp(held);
                    Frames(1);
                    break;
                case "type": Engine.Type(rest); Frames(3); break;
                case "wait" when numbers && n.Length == 1: Wait(n[0].Value); break;
                case "quit": quit = true; break;
                default: return Error("usage: screen | click X Y | click TEXT | rclick X Y | move X Y | drag X1 Y1 X2 Y2 [left|right] | scroll N | key NAME | key down|up NAME | type TEXT | wait SECONDS | quit");
            }
            return Array.Empty<string>();
        }

        // What the last Repaint drew, then the text meshes in view of the main camera or the GUI camera.
        public IReadOnlyList<string> Screen()
        {
            // Text drawn again a pixel aside (the skins' outline) is listed once, where it was drawn last; what is
            // scaled down to less than a pixel (popups opening) is left out.
            var drawn = new List<DrawRecord>();
            foreach (var r in Engine.LastRepaint.Reverse().Where(r => r.Rect.width >= 1 && r.Rect.height >= 1))
                if (!drawn.Any(d => d.Kind == r.Kind && d.Text == r.Text && r.Text.Length > 0 && d.Rect.size == r.Rect.size
                        && Math.Abs(d.Rect.x - r.Rect.x) <= 1 && Math.Abs(d.Rect.y - r.Rect.y) <= 1))
                    drawn.Insert(0, r);
            var lines = drawn.Select(r => r.Kind + " \"" + Escape(r.Text) + "\" " + Box(r.Rect) + (r.Enabled ? "" : " disabled") + (r.On ? " on" : "") + (r.Focused ? " focused" : "")).ToList();
            var cameras = new[] { Camera.main, GameObject.Find("GuiCamera")?.camera }.Where(c => c != null).ToArray();
            foreach (tk2dTextMesh mesh in UnityEngine.Object.FindObjectsOfType(typeof(tk2dTextMesh)))
            {
                if (mesh.text.Length == 0 || mesh.color.a <= 0.01f) continue;
                var at = cameras.Select(c => At(c, mesh.transform.position)).FirstOrDefault(p => p != null);
                if (at != null) lines.Add("Text \"" + Escape(mesh.text) + "\" " + at);
            }
            // Then what a click on the map picks (the objects with a collider), named by their first text.
            foreach (Visualization v in UnityEngine.Object.FindObjectsOfType(typeof(Visualization)))
            {
                string at = cameras.Length > 0 && v.collider != null && v.collider.enabled ? At(cameras[0], v.transform.position) : null;
                string text = v.GetComponentsInChildren<tk2dTextMesh>().Select(m => m.text).FirstOrDefault(t => t.Length > 0) ?? v.name;
                if (at != null) lines.Add(v.GetType().Name.Replace("Visualization", "") + " \"" + Escape(text) + "\" " + at);
            }
            return lines;
        }

        // The screen position (top-left origin) of a point the camera sees, or null.
        static string At(Camera camera, Vector3 world)
        {
            Vector3 p = camera.WorldToScreenPoint(world);
            bool seen = p.z >= 0 && p.x >= 0 && p.y >= 0 && p.x <= UnityEngine.Screen.width && p.y <= UnityEngine.Screen.height;
            return seen ? (int)p.x + "," + (int)(UnityEngine.Screen.height - p.y) : null;
        }

        // The control showing the text, the topmost first; buttons and other controls before labels.
        DrawRecord Find(string text)
        {
            var shown = Engine.LastRepaint.Where(r => string.Equals(r.Text.Trim(), text, StringComparison.OrdinalIgnoreCase)
                && r.Rect.width >= 4 && r.Rect.height >= 4).Reverse();
            return shown.FirstOrDefault(IsControl) ?? shown.FirstOrDefault();
        }

        static bool IsControl(DrawRecord r) => r.Kind != "Label" && r.Kind != "Box" && r.Kind != "Texture";

        void Click(float x, float y, int button) => Drag(x, y, x, y, button, 0);

        // Press, move in steps, release; the map's input raises a release one frame late, so a few frames follow.
        void Drag(float x1, float y1, float x2, float y2, int button, int steps = 10)
        {
            Engine.MouseMove(x1, y1);
            Frames(1);
            Engine.MouseDown(button);
            Frames(1);
            for (int i = 1; i <= steps; i++)
            {
                Engine.MouseMove(x1 + (x2 - x1) * i / steps, y1 + (y2 - y1) * i / steps);
                Frames(1);
            }
            Engine.MouseUp(button);
            Frames(3);
        }

        static char Character(KeyCode key) =>
            key == KeyCode.Return || key == KeyCode.KeypadEnter ? '\n' : (int)key >= 32 && (int)key < 127 ? (char)key : '\0';

        static float? Number(string s) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : (float?)null;
        static string Box(Rect r) => (int)r.x + "," + (int)r.y + " " + (int)r.width + "x" + (int)r.height;
        static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\"", "\\\"");
        static IReadOnlyList<string> Error(string message) => new[] { "error: " + message };

        // Ends the run: every object destroyed, the engine's and the game's static state as before the first run.
        public void Dispose()
        {
            Engine.Reset();
            foreach (var (field, value, empty) in statics ?? new List<(FieldInfo, object, bool)>())
            {
                object now = field.GetValue(null);
                if (empty) { Clear(now); Clear(value); }
                if (field.IsInitOnly) continue;
                if (now is IDisposable made && now != value) made.Dispose();  // e.g. the single-instance mutex
                field.SetValue(null, value);
            }
        }

        // The game keeps its state in static fields (instances, registries, events). Taken once, before the first run:
        // each value, and whether it was an empty collection (emptied again at the end of each run).
        static List<(FieldInfo field, object value, bool empty)> statics;

        static void TakeStatics()
        {
            if (statics != null) return;
            statics = new List<(FieldInfo, object, bool)>();
            foreach (var type in typeof(GameUI).Assembly.GetTypes().Where(t => !t.ContainsGenericParameters))
                foreach (var f in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsLiteral) continue;
                    object value = f.GetValue(null);
                    statics.Add((f, value, value is IEnumerable e && !(value is string) && !(value is Array) && !e.GetEnumerator().MoveNext()));
                }
        }

        static void Clear(object collection) => collection?.GetType().GetMethod("Clear", Type.EmptyTypes)?.Invoke(collection, null);
    }
}

// Stand-in for UnityEngine's immediate-mode GUI (IMGUI): GUI, GUILayout, GUIUtility, GUIStyle, GUISkin, GUIContent; each Repaint is recorded for the start.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter, MiddleRight }
    public enum ScaleMode { ScaleToFit }

    public class GUIContent
    {
        public string text = "";
        public Texture image;
        public string tooltip = "";
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(string text, string tooltip) : this(text) { this.tooltip = tooltip ?? ""; }
        public GUIContent(string text, Texture image) : this(text) { this.image = image; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(Texture image, string tooltip) { this.image = image; this.tooltip = tooltip ?? ""; }
    }

    public class GUIStyle
    {
        public string name = "";
        public int fontSize;
        public TextAnchor alignment;

        public static GUIStyle none => new GUIStyle();

        // Text is measured with a fixed character cell: 8x16 pixels at the default size, fontSize/2 x fontSize otherwise.
        float CharWidth => (fontSize > 0 ? fontSize : 16) / 2f;
        float LineHeight => fontSize > 0 ? fontSize : 16;
        static readonly Regex tags = new Regex("</?(b|i|color|size|material|quad)(=[^>]*)?>");
        static string Plain(string s) => tags.Replace(s ?? "", "");

        public Vector2 CalcSize(GUIContent content)
        {
            var lines = Plain(content?.text).Split('\n');
            float w = lines.Max(l => l.Length) * CharWidth, h = content?.text?.Length > 0 ? lines.Length * LineHeight : 0;
            if (content?.image != null) { w += content.image.width; h = Math.Max(h, content.image.height); }
            return new Vector2(w, h);
        }
    }

    public sealed class GUISkin : Object
    {
        readonly Dictionary<string, GUIStyle> styles = new Dictionary<string, GUIStyle>(StringComparer.OrdinalIgnoreCase);

        // Skins are art: any name gives a style of that name, made once and kept.
        public GUIStyle GetStyle(string styleName)
        {
            styleName ??= "";
            if (styles.TryGetValue(styleName, out var s)) return s;
            s = new GUIStyle { name = styleName };
            return styles[styleName] = s;
        }
        public GUIStyle FindStyle(string styleName) => GetStyle(styleName);
    }

    public static class GUIUtility
    {
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }

        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivot)
        {
            Vector3 p = GUI.Unclip(pivot);
            GUI.matrix = Matrix4x4.TRS(p, Quaternion.identity, Vector3.one) * Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale.x, scale.y, 1))
                * Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one) * GUI.matrix;
        }
        public static void RotateAroundPivot(float angle, Vector2 pivot)
        {
            Vector3 p = GUI.Unclip(pivot);
            GUI.matrix = Matrix4x4.TRS(p, Quaternion.identity, Vector3.one) * Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(0, 0, angle), Vector3.one)
                * Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one) * GUI.matrix;
        }
    }

    public static class GUI
    {
        static MonoBehaviour owner;
        static int counter;
        static string nextName, pendingFocus;
        static readonly Dictionary<int, string> controlNames = new Dictionary<int, string>();
        static readonly List<(Vector2 origin, Rect clip)> groups = new List<(Vector2, Rect)>();
        static List<DrawRecord> drawing = new List<DrawRecord>();
        internal static List<DrawRecord> lastRepaint = new List<DrawRecord>();

        public static Color color = Color.white;
        public static bool enabled = true;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static string tooltip = "";
        public static int depth { set { if (owner != null) owner.guiDepth = value; } }

        // ---- the passes of a frame ----
        internal static void RunPasses(List<MonoBehaviour> scripts, List<Event> events)
        {
            var drawOrder = scripts.OrderByDescending(b => b.guiDepth).ThenBy(b => b.id).ToList();
            var inputOrder = scripts.OrderBy(b => b.guiDepth).ThenByDescending(b => b.id).ToList();
            var mouse = Input.GuiMouse;
            Pass(drawOrder, new Event { type = EventType.Layout, screenMouse = mouse });
            foreach (var e in events)
            {
                if (e.type == EventType.MouseMove) continue;
                var ev = e.Copy();
                Pass(inputOrder, ev);
                if (e.type == EventType.MouseDown && ev.type == EventType.MouseDown) GUIUtility.keyboardControl = 0;
                if (e.type == EventType.MouseUp && ev.type != EventType.Used) GUIUtility.hotControl = 0;
            }
            drawing = new List<DrawRecord>();
            Pass(drawOrder, new Event { type = EventType.Repaint, screenMouse = mouse });
            lastRepaint = drawing;
        }

        static void Pass(List<MonoBehaviour> scripts, Event e)
        {
            Event.current = e;
            try
            {
                foreach (var b in scripts)
                {
                    if (!Scene.IsLive(b)) continue;
                    owner = b; counter = 0; nextName = null;
                    color = Color.white;
                    enabled = true; matrix = Matrix4x4.identity; tooltip = "";
                    groups.Clear(); GUILayout.Begin();
                    try { b.guiFn(); }
                    catch (Exception ex) { Scene.Report(ex); }
                }
            }
            finally { owner = null; Event.current = null; groups.Clear(); }
        }

        internal static void Reset()
        {
            owner = null; counter = 0; nextName = pendingFocus = null;
            controlNames.Clear(); groups.Clear(); drawing = new List<DrawRecord>(); lastRepaint = new List<DrawRecord>();
            color = Color.white; enabled = true; matrix = Matrix4x4.identity; tooltip = "";
            GUIUtility.hotControl = GUIUtility.keyboardControl = 0;
        }

        // ---- geometry ----
        internal static Vector2 Origin => groups.Count > 0 ? groups[groups.Count - 1].origin : Vector2.zero;
        static Rect Clip => groups.Count > 0 ? groups[groups.Count - 1].clip : new Rect(-1e6f, -1e6f, 2e6f, 2e6f);
        internal static Vector2 Unclip(Vector2 p) => p + Origin;
        static Rect Abs(Rect r) => new Rect(r.x + Origin.x, r.y + Origin.y, r.width, r.height);
        static Rect Intersect(Rect a, Rect b) => Rect.MinMaxRect(Math.Max(a.xMin, b.xMin), Math.Max(a.yMin, b.yMin), Math.Min(a.xMax, b.xMax), Math.Min(a.yMax, b.yMax));

        static Vector2 LocalMouse => Event.current == null ? new Vector2(-1e7f, -1e7f) : (Vector2)matrix.inverse.MultiplyPoint3x4(Event.current.screenMouse);
        internal static Vector2 ToGuiSpace(Vector2 screen) => (Vector2)matrix.inverse.MultiplyPoint3x4(screen) - Origin;
        static bool Hover(Rect r) { var m = LocalMouse; return Clip.Contains(m) && Abs(r).Contains(m); }

        static Rect ToScreen(Rect r)
        {
            Rect a = Intersect(Abs(r), Clip);
            if (a.width <= 0 || a.height <= 0) return new Rect();
            var pts = new[] { new Vector3(a.xMin, a.yMin), new Vector3(a.xMax, a.yMin), new Vector3(a.xMin, a.yMax), new Vector3(a.xMax, a.yMax) }
                .Select(p => matrix.MultiplyPoint3x4(p)).ToArray();
            var s = Rect.MinMaxRect(pts.Min(p => p.x), pts.Min(p => p.y), pts.Max(p => p.x), pts.Max(p => p.y));
            return Intersect(s, new Rect(0, 0, Screen.width, Screen.height));
        }

        static EventType Type => Event.current != null ? Event.current.type : EventType.Ignore;

        static void Record(string kind, Rect r, GUIContent c, bool on = false, int id = 0)
        {
            if (Type != EventType.Repaint) return;
            var s = ToScreen(r);
            if (s.width <= 0 || s.height <= 0) return;
            drawing.Add(new DrawRecord { Kind = kind, Text = c?.text ?? "", Rect = s, Enabled = enabled, On = on, Focused = id != 0 && id == GUIUtility.keyboardControl });
        }

        static void Tip(Rect r, GUIContent c) { if (c != null && !string.IsNullOrEmpty(c.tooltip) && Hover(r)) tooltip = c.tooltip; }

        static int NextId()
        {
            int id = (owner != null ? owner.id : 0) * 4096 + ++counter;
            if (nextName != null)
            {
                controlNames[id] = nextName;
                if (pendingFocus == nextName) { GUIUtility.keyboardControl = id; pendingFocus = null; }
                nextName = null;
            }
            else controlNames.Remove(id);
            return id;
        }

        // ---- controls ----
        public static void Label(Rect r, string text) => Label(r, new GUIContent(text), null);
        public static void Label(Rect r, string text, GUIStyle style) => Label(r, new GUIContent(text), style);
        public static void Label(Rect r, GUIContent content, GUIStyle style) { Tip(r, content); Record("Label", r, content); }

        public static void Box(Rect r, string text, GUIStyle style) => Box(r, new GUIContent(text), style);
        public static void Box(Rect r, Texture image) => Box(r, new GUIContent(image), null);
        public static void Box(Rect r, GUIContent content, GUIStyle style) { Tip(r, content); Record("Box", r, content); }

        public static void DrawTexture(Rect r, Texture image) { if (image != null) Record("Texture", r, new GUIContent(image.name)); }
        public static void DrawTexture(Rect r, Texture image, ScaleMode mode) => DrawTexture(r, image);

        public static bool Button(Rect r, string text) => Button(r, new GUIContent(text), null);
        public static bool Button(Rect r, string text, GUIStyle style) => Button(r, new GUIContent(text), style);
        public static bool Button(Rect r, GUIContent content, GUIStyle style)
        {
            int id = NextId();
            Tip(r, content);
            Record("Button", r, content, false, id);
            return Clicked(r, id);
        }

        // Unity's hot control: a press inside the rect takes the mouse; the release that follows inside it is a click.
        static bool Clicked(Rect r, int id)
        {
            var e = Event.current;
            if (Type == EventType.MouseDown && enabled && Hover(r)) { GUIUtility.hotControl = id; e.Use(); }
            else if (Type == EventType.MouseDrag && GUIUtility.hotControl == id) e.Use();
            else if (Type == EventType.MouseUp && GUIUtility.hotControl == id)
            {
                GUIUtility.hotControl = 0;
                e.Use();
                return Hover(r);
            }
            return false;
        }

        public static bool Toggle(Rect r, bool value, string text, GUIStyle style) => Toggle(r, value, new GUIContent(text), style);
        public static bool Toggle(Rect r, bool value, GUIContent content, GUIStyle style)
        {
            int id = NextId();
            Tip(r, content);
            Record("Toggle", r, content, value, id);
            return Clicked(r, id) ? !value : value;
        }

        public static string TextField(Rect r, string text, GUIStyle style)
        {
            int id = NextId();
            text ??= "";
            var e = Event.current;
            switch (Type)
            {
                case EventType.MouseDown:
                    if (enabled && Hover(r)) { GUIUtility.keyboardControl = id; e.Use(); }
                    break;
                case EventType.KeyDown:
                    if (!enabled || GUIUtility.keyboardControl != id) break;
                    if (e.keyCode == KeyCode.Backspace || e.character == '\b')
                    {
                        if (text.Length > 0) text = text.Substring(0, text.Length - 1);
                        e.Use();
                    }
                    else if (e.character >= ' ' && e.character != (char)127)
                    {
                        text += e.character;
                        e.Use();
                    }
                    break;
                case EventType.Repaint:
                    Record("TextField", r, new GUIContent(text), false, id);
                    break;
            }
            return text;
        }

        public static float HorizontalSlider(Rect r, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb)
        {
            int id = NextId();
            var e = Event.current;
            float At() => leftValue + Mathf.Clamp01((LocalMouse.x - Abs(r).x) / Math.Max(1f, r.width)) * (rightValue - leftValue);
            switch (Type)
            {
                case EventType.MouseDown:
                    if (enabled && Hover(r)) { GUIUtility.hotControl = id; value = At(); e.Use(); }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) { value = At(); e.Use(); }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
                    break;
                case EventType.Repaint:
                    Record("Slider", r, new GUIContent(value.ToString("0.###", CultureInfo.InvariantCulture)), false, id);
                    break;
            }
            return value;
        }

        public static void BeginGroup(Rect r)
        {
            Rect a = Abs(r);
            groups.Add((a.position, Intersect(a, Clip)));
        }
        public static void BeginGroup(Rect r, GUIStyle style) => BeginGroup(r);
        public static void EndGroup() { if (groups.Count > 0) groups.RemoveAt(groups.Count - 1); }

        public static void SetNextControlName(string name) => nextName = name;
        public static void FocusControl(string name)
        {
            foreach (var kv in controlNames) if (kv.Value == name) { GUIUtility.keyboardControl = kv.Key; return; }
            pendingFocus = name;
        }
    }

    public sealed class GUILayoutOption { }

    public static class GUILayout
    {
        sealed class Group { public bool horizontal; public float x, y, w, h; }
        static readonly List<Group> stack = new List<Group>();
        const float Spacing = 2f;

        internal static void Begin() { stack.Clear(); stack.Add(new Group()); }
        static Group Top { get { if (stack.Count == 0) Begin(); return stack[stack.Count - 1]; } }

        static Rect Next(Vector2 size)
        {
            var g = Top;
            Rect r = g.horizontal ? new Rect(g.x + g.w, g.y, size.x, size.y) : new Rect(g.x, g.y + g.h, size.x, size.y);
            Grow(g, size);
            return r;
        }
        static void Grow(Group g, Vector2 size)
        {
            if (g.horizontal) { g.w += size.x + Spacing; g.h = Math.Max(g.h, size.y); }
            else { g.h += size.y + Spacing; g.w = Math.Max(g.w, size.x); }
        }
        static void Open(bool horizontal)
        {
            var p = Top;
            stack.Add(new Group { horizontal = horizontal, x = p.horizontal ? p.x + p.w : p.x, y = p.horizontal ? p.y : p.y + p.h });
        }
        static void Close()
        {
            if (stack.Count <= 1) return;
            var g = Top;
            stack.RemoveAt(stack.Count - 1);
            Grow(Top, new Vector2(g.w, g.h));
        }

        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => Open(true);
        public static void EndHorizontal() => Close();
        public static void BeginVertical(params GUILayoutOption[] options) => Open(false);
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => Open(false);
        public static void EndVertical() => Close();

        public static void Label(string text, params GUILayoutOption[] options) => Label(new GUIContent(text), options);
        public static void Label(GUIContent content, params GUILayoutOption[] options) => GUI.Label(Next(GUIStyle.none.CalcSize(content)), content, null);
        public static bool Button(string text, params GUILayoutOption[] options)
        {
            var content = new GUIContent(text);
            return GUI.Button(Next(GUIStyle.none.CalcSize(content)), content, null);
        }
    }

    public static class Graphics
    {
        public static void DrawTexture(Rect screenRect, Texture texture, Rect sourceRect, int leftBorder, int rightBorder, int topBorder, int bottomBorder, Color color) =>
            GUI.DrawTexture(screenRect, texture);
    }
}

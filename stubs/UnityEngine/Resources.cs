// Stand-in for UnityEngine's assets: Resources (files under the resources folder; art comes back as blank placeholders), TextAsset, Texture, Material, PlayerPrefs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        internal string content = "";
        public string text => content;
    }

    // Art: a blank texture with a name and a size.
    public class Texture : Object
    {
        public int width { get; internal set; } = 64;
        public int height { get; internal set; } = 64;
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public void SetPixel(int x, int y, Color color) { }
        public void Apply() { }
    }

    public class Shader : Object { }

    public class Material : Object
    {
        public Color color = Color.white;
        public Material(Shader shader) { }
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        internal static readonly Dictionary<string, Object> registered = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        internal static string Norm(string path) => path.Replace('\\', '/').Trim('/');

        // Names are matched without regard to case, as in Unity.
        static string FileFor(string path)
        {
            var parts = Norm(path).Split('/');
            string dir = Settings.ResourcesFolder;
            for (int i = 0; i < parts.Length - 1 && dir != null; i++)
                dir = Directory.Exists(dir) ? Directory.GetDirectories(dir).FirstOrDefault(d => string.Equals(Path.GetFileName(d), parts[i], StringComparison.OrdinalIgnoreCase)) : null;
            if (dir == null || !Directory.Exists(dir)) return null;
            return Directory.GetFiles(dir).Where(f => string.Equals(Path.GetFileNameWithoutExtension(f), parts[parts.Length - 1], StringComparison.OrdinalIgnoreCase) && !f.EndsWith(".meta"))
                .OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault();
        }

        static TextAsset Text(string file, string name) => new TextAsset { name = name, content = File.ReadAllText(file, Encoding.UTF8) };

        // A text file of any extension is a TextAsset; art with no file is a blank placeholder of the type asked for.
        public static Object Load(string path) => Load(path, null);
        public static Object Load(string path, Type type)
        {
            path = Norm(path);
            string key = path + "|" + type?.Name;
            if (cache.TryGetValue(key, out var hit) && hit) return hit;
            Object made = null;
            if (registered.TryGetValue(path, out var reg) && (type == null || type.IsInstanceOfType(reg))) made = reg;
            else
            {
                string file = FileFor(path);
                string name = Path.GetFileName(path);
                if (file != null && (type == null || type.IsAssignableFrom(typeof(TextAsset)))) made = Text(file, name);
                else if (file == null || type != null) made = Placeholder(type ?? typeof(Texture2D), name);
            }
            if (made != null) cache[key] = made;
            return made;
        }

        // The game asks for textures and audio clips.
        static Object Placeholder(Type type, string name)
        {
            if (type == typeof(Texture2D)) return new Texture2D(64, 64) { name = name };
            if (type == typeof(AudioClip)) return new AudioClip { name = name };
            return null;
        }

        public static Object[] LoadAll(string path, Type type)
        {
            string dir = Path.Combine(Settings.ResourcesFolder, Norm(path));
            var found = new List<Object>();
            if (Directory.Exists(dir))
                foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Where(f => !f.EndsWith(".meta")).OrderBy(f => f, StringComparer.Ordinal))
                {
                    string rel = Norm(Path.GetRelativePath(Settings.ResourcesFolder, f));
                    rel = rel.Substring(0, rel.Length - Path.GetExtension(rel).Length);
                    if (Load(rel, type) is Object o && type.IsInstanceOfType(o)) found.Add(o);
                }
            return found.ToArray();
        }

        public static void UnloadUnusedAssets() { }
        internal static void Reset() { cache.Clear(); registered.Clear(); }
    }

    public static class PlayerPrefs
    {
        sealed class Store
        {
            public Dictionary<string, string> strings { get; set; } = new Dictionary<string, string>();
        }
        static Store store;
        static string FilePath => Path.Combine(Settings.DataFolder(false), "PlayerPrefs.json");

        static Store S
        {
            get
            {
                if (store != null) return store;
                try { store = File.Exists(FilePath) ? JsonSerializer.Deserialize<Store>(File.ReadAllText(FilePath)) : null; }
                catch (Exception e) { Debug.LogWarning("PlayerPrefs: could not read " + FilePath + ": " + e.Message); }
                return store ??= new Store();
            }
        }

        public static string GetString(string key) => S.strings.TryGetValue(key, out var v) ? v : "";
        public static void SetString(string key, string value)
        {
            S.strings[key] = value ?? "";
            Settings.DataFolder(true);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(S, new JsonSerializerOptions { WriteIndented = true }));
        }
        internal static void Reset() => store = null;
    }
}

// Stand-in for 2D Toolkit's tk2dSprite and tk2dTextMesh: sprite id, colour and text kept, sizes estimated; nothing is drawn.
using System.Collections.Generic;
using UnityEngine;

public class tk2dSprite : MonoBehaviour
{
    static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
    static readonly List<string> names = new List<string>();
    [SerializeField] Color _color = Color.white;
    [SerializeField] int _spriteId;
    public Vector3 scale = Vector3.one;

    public Color color { get => _color; set => _color = value; }
    public int spriteId { get => _spriteId; set => _spriteId = value; }

    // The sprite collection is art: each name gets a stable id the first time it is asked for.
    public int GetSpriteIdByName(string name)
    {
        if (!ids.TryGetValue(name ?? "", out int id)) { id = names.Count; names.Add(name ?? ""); ids[name ?? ""] = id; }
        return id;
    }
    public Bounds GetBounds() => new Bounds(Vector3.zero, new Vector3(32f * scale.x, 32f * scale.y, 0));
}

public class tk2dTextMesh : MonoBehaviour
{
    [SerializeField] string _text = "";
    [SerializeField] Color _color = Color.white;
    public Vector3 scale = Vector3.one;

    public string text { get => _text; set => _text = value ?? ""; }
    public Color color { get => _color; set => _color = value; }
    public void Commit() { }

    // Same fixed cell as the GUI measure: 8 x 16 units a character at scale 1.
    public Bounds GetEstimatedMeshBoundsForString(string str)
    {
        var lines = (str ?? "").Split('\n');
        int longest = 0;
        foreach (var l in lines) longest = System.Math.Max(longest, l.Length);
        var size = new Vector3(longest * 8f * scale.x, lines.Length * 16f * scale.y, 0);
        return new Bounds(new Vector3(size.x / 2, -size.y / 2, 0), size);
    }
}

// Stand-in for 2D Toolkit's tk2dSprite and tk2dTextMesh: colour and text kept, sizes estimated; nothing is drawn.
using System.Collections.Generic;
using UnityEngine;

public class tk2dSprite : MonoBehaviour
{
    static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
    [SerializeField] Color _color = Color.white;

    public Color color { get => _color; set => _color = value; }
    public int spriteId { set { } }

    // The sprite collection is art: each name gets a stable id the first time it is asked for.
    public int GetSpriteIdByName(string name)
    {
        if (!ids.TryGetValue(name ?? "", out int id)) ids[name ?? ""] = id = ids.Count;
        return id;
    }
    public Bounds GetBounds() => new Bounds(Vector3.zero, new Vector3(32f, 32f, 0));
}

public class tk2dTextMesh : MonoBehaviour
{
    [SerializeField] string _text = "";
    [SerializeField] Color _color = Color.white;

    public string text { get => _text; set => _text = value ?? ""; }
    public Color color { get => _color; set => _color = value; }
    public void Commit() { }

    // Same fixed cell as the GUI measure: 8 x 16 units a character.
    public Bounds GetEstimatedMeshBoundsForString(string str)
    {
        var lines = (str ?? "").Split('\n');
        int longest = 0;
        foreach (var l in lines) longest = System.Math.Max(longest, l.Length);
        var size = new Vector3(longest * 8f, lines.Length * 16f, 0);
        return new Bounds(Vector3.zero, size);
    }
}

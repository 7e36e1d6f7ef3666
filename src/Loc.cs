using System.Collections;
using UnityEngine;

// English strings from Resources/strings (one JSON object, key -> text); a missing key stands for itself.
public static class Loc
{
    private static Hashtable strings;

    public static string get(string key)
    {
        if (strings == null)
        {
            JSon json = new JSon();
            TextAsset asset = Resources.Load("strings") as TextAsset;
            if (asset != null)
                json.ParseJson(asset.text);
            strings = json.Table;
        }
        string text = key != null ? strings[key] as string : null;
        return text ?? key;
    }

    public static string Get(string key)
    {
        return get(key);
    }
}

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
            json.ParseJson(((TextAsset)Resources.Load("strings")).text);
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

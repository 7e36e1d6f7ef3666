/*
 * Shared helpers for hashing, Photon tables, outlined IMGUI text, coordinates, strings, ids and
 * random numbers, plus the network-export attribute.
 */
using System;
using System.Xml.Serialization;
using UnityEngine;

public class NetExportAttribute : Attribute
{
    public ulong Id;
}

public static class Utilities
{
    // FNV-1a: the same id for a name on every peer.
    public static ulong Hash64bit(this string text)
    {
        ulong hash = 14695981039346656037UL;
        foreach (char c in text)
        {
            // Each UTF-16 char is XORed in whole, not byte by byte, and the product wraps on
            // overflow; an empty string returns the starting value.
            hash ^= c;
            hash *= 1099511628211UL;
        }
        return hash;
    }

    public static ExitGames.Client.Photon.Hashtable PHash(params object[] keyValue)
    {
        ExitGames.Client.Photon.Hashtable table = new ExitGames.Client.Photon.Hashtable();
        // Arguments are read as key/value pairs: a trailing key with no value is dropped, and a
        // repeated key keeps its last value. For example, PHash("a", 1, "b") holds only a → 1.
        for (int i = 0; i + 1 < keyValue.Length; i += 2)
            table[keyValue[i]] = keyValue[i + 1];
        return table;
    }

    public static void PrintOutlineString(Rect rect, string text, Color color, GUIStyle style)
    {
        Color previous = GUI.color;
        // Four black copies, each shifted one pixel, form the outline under the coloured text.
        // Alphas are scaled by the current GUI colour, which is restored afterwards.
        GUI.color = new Color(0f, 0f, 0f, color.a * previous.a);
        GUI.Label(new Rect(rect.x - 1f, rect.y, rect.width, rect.height), text, style);
        GUI.Label(new Rect(rect.x + 1f, rect.y, rect.width, rect.height), text, style);
        GUI.Label(new Rect(rect.x, rect.y - 1f, rect.width, rect.height), text, style);
        GUI.Label(new Rect(rect.x, rect.y + 1f, rect.width, rect.height), text, style);
        GUI.color = new Color(color.r, color.g, color.b, color.a * previous.a);
        GUI.Label(rect, text, style);
        GUI.color = previous;
    }

    public static Vector3 ScreenToGuiPosition(Vector3 screenPosition)
    {
        // Screen y counts from the bottom and GUI y from the top, so y is flipped against the
        // screen height.
        return new Vector3(screenPosition.x, Screen.height - screenPosition.y, screenPosition.z);
    }

    public static string CapitilizeString(string text)
    {
        if (string.IsNullOrEmpty(text))
            return text;
        return char.ToUpper(text[0]) + text.Substring(1);
    }

    public static string GenerateId()
    {
        return Guid.NewGuid().ToString("N");
    }

    // Both bounds inclusive: GetRandomInt(1, 10) is a roll of a ten-sided die.
    public static int GetRandomInt(int min, int max)
    {
        // Integer Random.Range excludes its upper bound, hence the +1.
        return UnityEngine.Random.Range(min, max + 1);
    }

    /// <summary>
    /// Returns the same inclusive range as GetRandomInt.
    /// </summary>
    public static int K(int min, int max)
    {
        return GetRandomInt(min, max);
    }
}

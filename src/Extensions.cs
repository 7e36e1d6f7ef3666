using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public static class Extensions
{
    public static T TakeFirst<T>(this ArrayList list)
    {
        object first = list[0];
        list.RemoveAt(0);
        return (T)first;
    }

    public static void RemoveWhere<T>(this List<T> list, Func<T, bool> predicate)
    {
        list.RemoveAll(item => predicate(item));
    }

    public static void RemoveWhere<K, V>(this Dictionary<K, V> dictionary, Func<K, V, bool> predicate)
    {
        foreach (K key in dictionary.FindAllWhere(predicate))
            dictionary.Remove(key);
    }

    public static List<K> FindAllWhere<K, V>(this Dictionary<K, V> dictionary, Func<K, V, bool> predicate)
    {
        List<K> keys = new List<K>();
        foreach (KeyValuePair<K, V> pair in dictionary)
        {
            if (predicate(pair.Key, pair.Value))
                keys.Add(pair.Key);
        }
        return keys;
    }

    public static Vector2 xyAsVector2(this Vector3 v)
    {
        return new Vector2(v.x, v.y);
    }

    public static Vector3 AsVector3(this Vector2 v)
    {
        return new Vector3(v.x, v.y, 0f);
    }

    public static void AttachTo(this GameObject gameObject, Transform parent, Vector3 localPosition)
    {
        gameObject.transform.parent = parent;
        gameObject.transform.localPosition = localPosition;
    }

    public static void AttachTo(this GameObject gameObject, Transform parent)
    {
        gameObject.AttachTo(parent, Vector3.zero);
    }

    public static void AttachTo(this GameObject gameObject, GameObject parent)
    {
        gameObject.AttachTo(parent.transform, Vector3.zero);
    }
}

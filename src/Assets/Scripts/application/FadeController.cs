using System;
using UnityEngine;

/// <summary>
/// A black cover over everything that fades in or out and then calls back. The screen starts black.
/// </summary>
public static class FadeController
{
    public const float FadeTime = 0.5f;

    private static FadeCover cover;

    private static FadeCover Cover
    {
        get
        {
            if (cover == null)
            {
                GameObject go = new GameObject("FadeController");
                UnityEngine.Object.DontDestroyOnLoad(go);
                cover = go.AddComponent<FadeCover>();
            }
            return cover;
        }
    }

    public static void SetDepth(int depth)
    {
        Cover.depth = depth;
    }

    public static void FadeToBlack(Action onFaded)
    {
        Cover.FadeTo(1f, onFaded);
    }

    public static void FadeFromBlack(Action onFaded)
    {
        Cover.FadeTo(0f, onFaded);
    }
}

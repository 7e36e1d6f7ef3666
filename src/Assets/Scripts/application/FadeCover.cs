using System;
using UnityEngine;

/// <summary>
/// The full-screen black cover of FadeController, drawn at its GUI depth.
/// </summary>
public class FadeCover : MonoBehaviour
{
    public int depth;

    private float alpha = 1f;
    private float targetAlpha = 1f;
    private float lastTime;
    private Action onFaded;
    private Texture2D black;

    void Awake()
    {
        black = new Texture2D(1, 1);
        black.SetPixel(0, 0, Color.black);
        black.Apply();
        lastTime = Time.realtimeSinceStartup;
    }

    public void FadeTo(float target, Action action)
    {
        // a fade that is cut short still hands on to what was waiting for it
        Action waiting = onFaded;
        targetAlpha = target;
        onFaded = action;
        if (waiting != null)
            waiting();
    }

    void Update()
    {
        // real time: the game changes Time.timeScale
        float step = (Time.realtimeSinceStartup - lastTime) / FadeController.FadeTime;
        lastTime = Time.realtimeSinceStartup;

        alpha = alpha < targetAlpha ? Mathf.Min(alpha + step, targetAlpha) : Mathf.Max(alpha - step, targetAlpha);

        if (alpha == targetAlpha && onFaded != null)
        {
            Action action = onFaded;
            onFaded = null;
            action();
        }
    }

    void OnGUI()
    {
        GUI.depth = depth;
        if (alpha <= 0f)
            return;

        GUI.color = new Color(1f, 1f, 1f, alpha);
        GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), black);
        GUI.color = Color.white;
    }
}

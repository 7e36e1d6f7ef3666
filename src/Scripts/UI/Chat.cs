using System.Collections.Generic;
using UnityEngine;

// System messages of the room and of the game: the recent lines, shown on the current screen (ChatDisplay.cs).
public static partial class Chat
{
    public const int MaxLines = 6;
    public const float LineDuration = 20f;

    private class Line
    {
        public string text;
        public Color color;
        public float time;
    }

    private static List<Line> lines = new List<Line>();

    public static void PostSystemMessage(string message)
    {
        PostSystemMessage(message, Color.white);
    }

    public static void PostSystemMessage(string message, Color color)
    {
        Debug.Log("[Chat] " + message);

        lines.Add(new Line { text = message, color = color, time = Time.realtimeSinceStartup });
        if (lines.Count > MaxLines)
            lines.RemoveAt(0);

        Show();
    }

    static partial void Show();
}

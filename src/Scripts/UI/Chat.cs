using System.Collections.Generic;
using UnityEngine;

// System messages of the room and of the game: the recent lines, shown bottom left on the current screen, in the
// menus' layer group or the game's, gone with the screen.
public static class Chat
{
    private const int MaxLines = 6;
    private const float LineDuration = 20f;
    private const float LineHeight = 18f;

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

        string layer = Application.loadedLevelName == "TheGame" ? "INGAME.CHAT" : "MENU.CHAT";
        UIControl.RegisterSingleControl(layer, new FloatingHud(0f, () => new Rect(10f, Screen.height - 10f - MaxLines * LineHeight, 600f, MaxLines * LineHeight), OnGUILines));
    }

    private static void OnGUILines(Rect rect)
    {
        GUIStyle style = UIControl.Skin.GetStyle("MainMenu: Chat Text");
        float y = rect.yMax;
        for (int i = lines.Count - 1; i >= 0; i--)
        {
            if (Time.realtimeSinceStartup - lines[i].time > LineDuration)
                break;

            y -= LineHeight;
            Utilities.PrintOutlineString(new Rect(rect.x, y, rect.width, LineHeight), lines[i].text, lines[i].color, style);
        }
    }
}

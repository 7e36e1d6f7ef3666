using UnityEngine;

// The control that shows Chat's lines: bottom left, in the menus' layer group or the game's, gone with the screen.
public static partial class Chat
{
    private const float LineHeight = 18f;

    static partial void Show()
    {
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

/*
 * A room-search text field that keeps keyboard focus and reports every text change through the
 * callback. A localized "find_room" label is drawn over the field, offset 5 px into it.
 */
using System;
using UnityEngine;

internal class MainMenuMultiLobbySearchInput : UIControl
{
    private Action<string> myAction;

    public static GUIStyle inputStyle;
    public static GUIStyle styleWhite;

    public MainMenuMultiLobbySearchInput(Rect rect, string text, float delay, Action<string> changeAction)
        : base(rect, text, delay)
    {
        myAction = changeAction;
        if (inputStyle == null)
            inputStyle = Skin.GetStyle("Main Menu: Profile Name Input Text Field");

        if (styleWhite == null)
            styleWhite = Skin.GetStyle("MainMenu: Generic White Cover");
    }

    protected override void OnGUIContent()
    {
        GUI.color = Color.white;
        // The name lets FocusControl below find this field and keep focus on it during every GUI
        // call.
        GUI.SetNextControlName("TextBox");
        string res = GUI.TextField(DesiredRect, myText, inputStyle);
        // An edit that brings the text from under 16 characters to exactly 16 is dropped. For
        // example, typing a 16th character onto 15 leaves myText at 15.
        if (!(res.Length == 16 && myText.Length < 16))
        {
            // Newlines are removed before comparing, so a return key press alone does not count as
            // a change.
            res = res.Replace("\n", string.Empty);

            if (myText != res)
            {
                myAction(res);
                myText = res;
            }
        }
        GUI.FocusControl("TextBox");


        // Set before the label so it is drawn with a depth in front of the field.
        GUI.depth = -1000;

        GUI.Label(new Rect(DesiredRect.x + 5f, DesiredRect.y + 5f, DesiredRect.width, DesiredRect.height), Loc.get("find_room") + " ", UIControl.Skin.GetStyle("MainMenu: Profile Label"));
    }

    protected override void OnGUICover()
    {
        GUI.Box(DesiredRect, String.Empty, styleWhite);
    }
}

/*
 * A text field for a password that reports each accepted change through the callback, with a white
 * cover box. It applies the same 16-character rule and newline removal as the other main-menu
 * inputs.
 */
using System;
using UnityEngine;

internal class MainMenuPasswordInput : UIControl
{
    private Action<string> myAction;
    private Action myConfirmAction;

    public static GUIStyle inputStyle;
    public static GUIStyle styleWhite;

    public MainMenuPasswordInput(Rect rect, string text, float delay, Action<string> changeAction)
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

        string res = GUI.TextField(DesiredRect, myText, inputStyle);

        // Returning early also skips updating myText, so the field shows the previous text on the
        // next call.
        if (res.Length == 16 && myText.Length < 16)
        {
            return;
        }

        res = res.Replace("\n", string.Empty);

        if (myText != res)
            myAction(res);

        myText = res;
    }

    protected override void OnGUICover()
    {
        GUI.Box(DesiredRect, String.Empty, styleWhite);
    }
}

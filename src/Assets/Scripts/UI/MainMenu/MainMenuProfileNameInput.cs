/*
 * A profile-name text field that reports accepted edits through one callback and runs an optional
 * confirm callback when Return is released. Edits follow the same rules as the other inputs: a
 * jump to exactly 16 characters is dropped and newlines are removed.
 */
using System;
using UnityEngine;

internal class MainMenuProfileNameInput : UIControl
{
    private Action<string> myAction;
    private Action myConfirmAction;

    public static GUIStyle inputStyle;
    public static GUIStyle styleWhite;

    public MainMenuProfileNameInput(Rect rect, string text, float delay, Action<string> changeAction, Action confirmAction)
        : base(rect, text, delay)
    {
        myAction = changeAction;
        myConfirmAction = confirmAction;
        if (inputStyle == null)
            inputStyle = Skin.GetStyle("Main Menu: Profile Name Input Text Field");

        if (styleWhite == null)
            styleWhite = Skin.GetStyle("MainMenu: Generic White Cover");
    }

    protected override void OnGUIContent()
    {
        GUI.color = Color.white;

        // Read before the TextField call, because the field may handle the key event while
        // drawing.
        bool enterPressed = Event.current.type == EventType.KeyUp && Event.current.keyCode == KeyCode.Return;

        string res = GUI.TextField(DesiredRect, myText, inputStyle);

        if (!(res.Length == 16 && myText.Length < 16))
        {
            res = res.Replace("\n", string.Empty);

            if (myText != res)
                myAction(res);

            myText = res;
        }

        // Confirm runs even when the latest edit was dropped by the length rule; it is skipped
        // when no confirm callback was given.
        if(enterPressed && myConfirmAction != null)
            myConfirmAction();
    }

    protected override void OnGUICover()
    {
        GUI.Box(DesiredRect, String.Empty, styleWhite);
    }
}

/*
 * A main-menu button that shows text and an image side by side in a style supplied by the caller.
 * A click runs the action and plays the click sound, but only after isReadyForInput is true. Only
 * the white cover style is static and shared; each instance keeps its own button style.
 */
using System;
using UnityEngine;

internal class MainMenuCustomButton : UIControl
{
    private Action myAction;
    private readonly Texture2D myTexture;

    private GUIStyle buttonStyle;
    public static GUIStyle buttonStyleWhite;

    public MainMenuCustomButton(Rect rect, GUIStyle style, string text, Texture2D texture, float delay, Action action) : base(rect, text, delay)
    {
        myAction = action;
        myTexture = texture;

        buttonStyle = style;
        
        if (buttonStyleWhite == null)
            buttonStyleWhite = Skin.GetStyle("MainMenu: Generic White Cover");
    }

    protected override void OnGUIContent()
    {
        GUI.color = Color.white;

        // The GUIContent carries both the label and the texture, so the style decides how they are
        // laid out.
        if (GUI.Button(DesiredRect, new GUIContent(myText, myTexture), buttonStyle))
            if (isReadyForInput)
            {
                SoundsManager.TriggerOneShotEvent("GUI:Click");
                myAction.Invoke();
            }
    }

    protected override void OnGUICover()
    {
        GUI.Box(DesiredRect, String.Empty, buttonStyleWhite);
    }
}

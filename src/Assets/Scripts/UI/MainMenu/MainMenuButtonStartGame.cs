/*
 * A main-menu button that runs a supplied action when clicked, and can optionally grey itself out
 * through an enabled callback. OnGUIContent draws the button each GUI pass, plays the click sound
 * and invokes the action only once the base class reports isReadyForInput. OnGUICover draws a
 * white box over the same rect. Both styles are loaded once into static fields that every instance
 * shares.
 */
using System;
using UnityEngine;

internal class MainMenuStartGameButton : UIControl
{
    private Action myAction;
    /// <summary>
    /// Optional: when null, GUI.enabled is left as it is on entry instead of being driven per call.
    /// </summary>
    private Func<bool> myGetEnabled;

    public static GUIStyle buttonStyle;
    public static GUIStyle buttonStyleWhite;
    public MainMenuStartGameButton(Rect rect, string text, float delay, Action action) : base(rect, text, delay)
    {
        myAction = action;

        if (buttonStyle == null)
            buttonStyle = Skin.GetStyle("MainMenu: StartButton");
        if (buttonStyleWhite == null)
            buttonStyleWhite = Skin.GetStyle("MainMenu: Button White Box");
    }

    public MainMenuStartGameButton(Rect rect, string text, float delay, Func<bool> getEnabled, Action action)
        : base(rect, text, delay)
    {
        myAction = action;
        myGetEnabled = getEnabled;
        if (buttonStyle == null)
            buttonStyle = Skin.GetStyle("MainMenu: Button");

        if (buttonStyleWhite == null)
            buttonStyleWhite = Skin.GetStyle("MainMenu: Button White Box");
    }

    protected override void OnGUIContent()
    {
 	    // The callback is re-evaluated on every GUI call, so the button greys out or re-enables as
 	    // soon as its result changes.
 	    if(myGetEnabled != null)
            GUI.enabled = myGetEnabled.Invoke();

        GUI.color = Color.white;
        // A click that arrives before isReadyForInput is true is consumed by GUI.Button but
        // ignored.
        if (GUI.Button(DesiredRect, myText, buttonStyle))
            if (isReadyForInput)
            {
                SoundsManager.TriggerOneShotEvent("GUI:Click");

                myAction.Invoke();
            }
        // Restored so that controls drawn after this one are not left disabled.
        GUI.enabled = true;
    }

    protected override void OnGUICover()
    {
        GUI.Box(DesiredRect, String.Empty, buttonStyleWhite);
    }
}

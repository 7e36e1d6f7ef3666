/*
 * A selectable map toggle whose on/off state lives with the caller: getSelected supplies it and
 * action receives requested changes. When getEnabled is true, a live GUI.Toggle is drawn.
 * Otherwise a disabled box is drawn, using a separate highlighted style when the map is selected.
 * The white cover appears only while whiteCoverVisible is set.
 */
using System;
using UnityEngine;

internal class MainMenuMapToggle : UIControl
{
    private Action<bool> myAction;
    private Func<bool> myGetSelected;
    private Func<bool> myGetEnabled;

    public static GUIStyle buttonStyle;
    public static GUIStyle buttonStyleWhite;
    public static GUIStyle boxSelected;

    public MainMenuMapToggle(Rect rect, string text, float delay, Action<bool> action, Func<bool> getSelected, Func<bool> getEnabled)
        : base(rect, text, delay)
    {
        myAction = action;
        myGetSelected = getSelected;
        myGetEnabled = getEnabled;

        if (buttonStyle == null)
            buttonStyle = Skin.GetStyle("MainMenu: Map Toggle_green");

        if (buttonStyleWhite == null)
            buttonStyleWhite = Skin.GetStyle("MainMenu: Button White Box");

        if (boxSelected == null)
            boxSelected = Skin.GetStyle("MainMenu: Map Selected Box");
    }

    protected override void OnGUIContent()
    {
        GUI.color = Color.white;

        if (myGetEnabled())
        {
            // The toggle is drawn from the caller's current state, not from local state, so the
            // display follows whatever the callback returns.
            bool result = GUI.Toggle(DesiredRect, myGetSelected(), myText, buttonStyle);
            // A change is reported only when the toggle's result differs from that state and input
            // is ready. Clicks that arrive earlier leave the state untouched.
            if (myGetSelected() != result && isReadyForInput)
            {
                SoundsManager.TriggerOneShotEvent("GUI:Click");
                myAction(result);
            }
        }
        else
        {
            GUI.enabled = false;
            if (!myGetSelected())
                GUI.Box(DesiredRect, myText, buttonStyle);
            else
            {
                GUI.color = Color.white;
                GUI.Box(DesiredRect, myText, boxSelected);
            }


            // Restored so that later controls stay interactive.
            GUI.enabled = true;
        }
    }

    protected override void OnGUICover()
    {
        if (whiteCoverVisible)
            GUI.Box(DesiredRect, string.Empty, buttonStyleWhite);
    }
}

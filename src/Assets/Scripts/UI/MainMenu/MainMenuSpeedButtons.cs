/*
 * Draws the speed button area: three buttons drawn in one rect. When a button reports a click, an
 * arrow texture is drawn tinted red at the centre of the rect. OnGUICover draws a white box over
 * the same rect.
 */
using System;
using UnityEngine;

internal class MainMenuSpeedButtons : UIControl
{
    Texture2D arrow01;
    Texture2D arrow02;
    Texture2D arrow03;

    private static GUIStyle whiteStyle;
    private static GUIStyle speedButtonsStyle;
    public MainMenuSpeedButtons(Rect rect, float delay, Texture2D a1, Texture2D a2, Texture2D a3)
        : base(rect, String.Empty, delay)
    {
        arrow01 = a1;
        arrow02 = a2;
        arrow03 = a3;
        if (whiteStyle == null)
            whiteStyle = Skin.GetStyle("MainMenu: Generic White Cover");

        if (speedButtonsStyle == null)
            speedButtonsStyle = Skin.GetStyle("InGame: SpeedButton");
    }

    protected override void OnGUIContent()
    {
        GUI.color = Color.white;

        for (int i = 0; i < 3; i++)
        {

            if (GUI.Button(new Rect(DesiredRect.x, DesiredRect.y, DesiredRect.width, DesiredRect.height), "", UIControl.Skin.GetStyle("InGame: SpeedButton")))
            {
                GUI.color = Color.red;

                Texture2D tex = arrow01;
                // The arrow is centred in the rect. Texture size is halved with integer division,
                // so for a 60x40 rect at (0, 0) and a 21x15 arrow, the arrow lands at (20, 13).
                GUI.DrawTexture(new Rect(DesiredRect.x + DesiredRect.width / 2f - tex.width / 2, DesiredRect.y + DesiredRect.height / 2f - tex.height / 2, tex.width, tex.height), tex);

                // Reset so that drawing after this keeps its normal colours.
                GUI.color = Color.white;
            }
        }
    }

    protected override void OnGUICover()
    {
        GUI.Box(DesiredRect, String.Empty, whiteStyle);
    }
}

/*
 * Draws the menu logo, then two planet textures turned by a growing angle around a fixed point on
 * the logo. The angle advances with Time.deltaTime each time the content is drawn. OnGUICover
 * draws a white box over the logo rect.
 */
using System;
using UnityEngine;

internal class MainMenuLogo : UIControl
{
    private Texture2D myTexture;
    private Texture2D planet1Texture;
    private Texture2D planet2Texture;
    private float angle1;
    private float angle2;

    static GUIStyle whiteStyle;
    public MainMenuLogo(Rect rect, float delay, Texture2D texture, Texture2D planet1, Texture2D planet2)
        : base(rect, String.Empty, delay)
    {
        myTexture = texture;
        planet1Texture = planet1;
        planet2Texture = planet2;

        if (whiteStyle == null)
            whiteStyle = Skin.GetStyle("MainMenu: Generic White Cover");
    }
    protected override void OnGUIContent()
    {
        GUI.color = Color.white;
        GUI.DrawTexture(DesiredRect, myTexture);

        // The pivot is 266 px right of and 37 px below the logo's top-left corner; the planet rect
        // is centred on it. For a 40x40 planet at DesiredRect (100, 50), the rect is (346, 67, 40,
        // 40), centred on (366, 87).
        GUIUtility.RotateAroundPivot(angle1, new Vector2(DesiredRect.x + 266, DesiredRect.y + 37));
        GUI.DrawTexture(new Rect(DesiredRect.x - planet1Texture.width / 2f + 266, DesiredRect.y + 37 - planet1Texture.height / 2f, planet1Texture.width, planet1Texture.height), planet1Texture);
        // RotateAroundPivot multiplies into GUI.matrix, so resetting to identity keeps the second
        // rotation from stacking on the first and keeps later controls unrotated.
        GUI.matrix = Matrix4x4.identity;
        GUIUtility.RotateAroundPivot(angle1, new Vector2(DesiredRect.x + 266, DesiredRect.y + 37));
        GUI.DrawTexture(new Rect(DesiredRect.x - planet2Texture.width / 2f + 266, DesiredRect.y + 37 - planet2Texture.height / 2f, planet2Texture.width, planet2Texture.height), planet2Texture);
        GUI.matrix = Matrix4x4.identity;

        angle1 += 2f * Time.deltaTime;
        angle1 += Time.deltaTime;
    }

    protected override void OnGUICover()
    {
        GUI.Box(DesiredRect, String.Empty, whiteStyle);
    }
}

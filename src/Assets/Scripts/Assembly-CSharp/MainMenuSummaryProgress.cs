/*
 * Draws a fixed value-out-of-maximum bar for a summary screen. It draws a tinted frame, a 60%
 * alpha fill inset by one pixel, and the value as outlined text. The value and maximum are fixed
 * when the object is constructed.
 */
using UnityEngine;

internal class MainMenuSummaryProgress : UIControl
{	
	public static GUIStyle boxWhiteCoverStyle, boxStyle, labelStyle;

	private Color myColor;
	private int myVal;
	private int myMaxVal;

	public MainMenuSummaryProgress( Rect rect, Color progressColor, int val, int maxVal, float delay ) : base( rect, string.Empty, delay )
	{
		if( boxWhiteCoverStyle == null )
		{
			boxWhiteCoverStyle = Skin.GetStyle( "MainMenu: Box White Cover" );
		}
		
		if( boxStyle == null )
		{
			boxStyle = Skin.GetStyle( "Summary: Progress Box" );
		}
		
		if( labelStyle == null )
		{
			labelStyle = Skin.GetStyle( "Summary: Progress Label" );
		}

		myColor = progressColor;

		myVal = val;
		myMaxVal = maxVal;
	}
	
	protected override void OnGUIContent()
	{
		GUI.color = myColor;
		GUI.Box( DesiredRect, string.Empty, boxStyle );

		// Shrinks the fill by 1 px on each side so the frame stays visible around it.
		Rect fillRect = DesiredRect;
		fillRect.x += 1;
		fillRect.width -= 2;
		fillRect.y += 1;
		fillRect.height -= 2;

		float progress = 0;
		// A maximum of zero or less leaves progress at 0, avoiding a division by zero. Example:
		// val 3, max 4, rect width 102 gives an inner width of 100 and a fill width of 75.
		if( myMaxVal > 0 )
		{
			progress = ( float ) myVal / ( float ) myMaxVal;
		}

		fillRect.width *= progress;

		Color c = myColor;
		c.a = 0.6f;
		GUI.color = c;
		GUI.DrawTexture( fillRect, GameUI.WhitePixel );
		// Resets the tint so the outlined label is not coloured by the fill.
		GUI.color = Color.white;

		Utilities.PrintOutlineString( DesiredRect, myVal.ToString(), Color.white, labelStyle );
	}
	
	protected override void OnGUICover()
	{
		GUI.Box( DesiredRect, string.Empty, boxWhiteCoverStyle );
	}
}

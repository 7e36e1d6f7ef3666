/*
 * Draws a horizontal progress bar in which both getters return a fraction of the bar's width. The
 * second getter is optional and draws a fill from the left edge. The first fill is drawn after it,
 * beginning where the second one ends. Getters are called on every repaint, so the bar follows
 * live values.
 */
using UnityEngine;
using System;

internal class MainMenuMissionProgress : UIControl
{	
	/// <summary>
	/// Required: it is called without a null check on every draw.
	/// </summary>
	private Func<float> myGetValue1;
	/// <summary>
	/// Optional: null means the bar has a single fill starting at the left edge.
	/// </summary>
	private Func<float> myGetValue2;
	
	public GUIStyle boxStyle, boxFillStyle1, boxFillStyle2;
	public static GUIStyle boxWhiteCoverStyle;
	
	public MainMenuMissionProgress( Rect rect, Func<float> getValue1, Func<float> getValue2, float delay ) : base( rect, string.Empty, delay )
	{
		myGetValue1 = getValue1;
		myGetValue2 = getValue2;
		
		if( boxStyle == null )
		{
			boxStyle = Skin.GetStyle( "MainMenu: Box" );
		}
		
		if( boxFillStyle1 == null )
		{
			boxFillStyle1 = Skin.GetStyle( "MainMenu: Progress Bar" );
		}
		
		if( boxFillStyle2 == null )
		{
			boxFillStyle2 = Skin.GetStyle( "MainMenu: Progress Bar Additional" );
		}
		
		if( boxWhiteCoverStyle == null )
		{
			boxWhiteCoverStyle = Skin.GetStyle( "MainMenu: Box White Cover" );
		}
	}
	
	protected override void OnGUIContent()
	{
		GUI.color = Color.white;
		GUI.Box( DesiredRect, string.Empty, boxStyle );
		
		// Worked example with width 200, value1 0.8 and value2 0.3: offset is 60, so fill 1 covers
		// x+60 with width 100, and fill 2 covers x with width 60, together reaching 80% of the
		// bar.
		if( myGetValue1() > 0.0f )
		{
			float offset = 0.0f;
			if( myGetValue2 != null )
			{
				offset = myGetValue2() * DesiredRect.width;
			}
			GUI.Box( new Rect( offset + DesiredRect.x, DesiredRect.y, ( DesiredRect.width * myGetValue1() ) - offset, DesiredRect.height ), string.Empty, boxFillStyle1 );
		}
		
		// The value2 fill is skipped when the getter is null or returns 0 or less.
		if( myGetValue2 != null && myGetValue2() > 0.0f )
		{
			GUI.Box( new Rect( DesiredRect.x, DesiredRect.y, DesiredRect.width * myGetValue2(), DesiredRect.height ), string.Empty, boxFillStyle2 );
		}
	}
	
	protected override void OnGUICover()
	{
		GUI.Box( DesiredRect, string.Empty, boxWhiteCoverStyle );
	}
}

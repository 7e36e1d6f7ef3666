/*
 * Lets the user pick a screen resolution with a horizontal slider whose position is an index into
 * a shared list of resolutions. The first instance builds the list from the screen's reported
 * resolutions, keeping sizes from 1024x768 up to 2000 px wide. Each draw shows the selected size
 * as outlined text. When a drag moves the slider to another whole-number step, the matching
 * Resolution is passed to the callback. If no resolution passes the filter, a red message is drawn
 * in place of the slider.
 */
using UnityEngine;
using System;
using System.Linq;

internal class MainMenuResolutionSlider : UIControl
{
	private Action<Resolution> myAction;
	private float sliderValue;
	
	public static GUIStyle resolutionSliderStyle, resolutionSliderThumbStyle, resolutionSliderWhite, 
						resolutionSliderTextStyle, boxStyle, labelStyle;
	
	/// <summary>
	/// Static, so every slider shares one filtered list; it is rebuilt only while it is null or
	/// empty.
	/// </summary>
	public static Resolution[] Resolutions;

	public MainMenuResolutionSlider( Rect rect, string text, float delay, Func<int> getIndex, Action<Resolution> action ) : base( rect, text, delay )
	{
		myAction = action;
		
		if( resolutionSliderStyle == null )
		{
			resolutionSliderStyle = Skin.GetStyle( "MainMenu: Resolution Slider" );
		}
		
		if( resolutionSliderThumbStyle == null )
		{
			resolutionSliderThumbStyle = Skin.GetStyle( "MainMenu: ResolutionThumb" );
		}
		
		if( resolutionSliderWhite == null )
		{
			resolutionSliderWhite = Skin.GetStyle( "MainMenu: Resolution Slider White" );
		}
		
		if( resolutionSliderTextStyle == null )
		{
			resolutionSliderTextStyle = Skin.GetStyle( "MainMenu: Resolution Slider Text" );
		}
		
		if( boxStyle == null )
		{
			boxStyle = Skin.GetStyle( "MainMenu: Box" );
		}
		
		if( labelStyle == null )
		{
			labelStyle = Skin.GetStyle( "MainMenu: Label" );
		}
		
		if( Resolutions == null || Resolutions.Length == 0 )
		{
			// Example: 1280x720 is dropped for its height, and 2560x1440 is dropped for its width;
			// 1920x1080 is kept.
			Resolutions = Screen.resolutions.Where( r => ( r.width >= 1024 && r.height >= 768 && r.width <= 2000 ) ).ToArray();
		}

		// The starting index comes from the caller and is used as the slider position.
		sliderValue = getIndex();
	}
	
	protected override void OnGUIContent()
	{
		GUI.color = Color.white;
		GUI.Box( DesiredRect, string.Empty, boxStyle );
		
		if( Resolutions.Length == 0 )
		{
			GUI.color = Color.red;
			GUI.Label( DesiredRect, Loc.get( "no_valid_resolutions" ), labelStyle );
		}
		else
		{
			int index = Mathf.RoundToInt( sliderValue );
			Resolution res = Resolutions[index];
			string txt = string.Format( "{0}x{1}", res.width, res.height );
			
			Utilities.PrintOutlineString( DesiredRect, txt, Color.white, resolutionSliderTextStyle );
			
			GUI.color = new Color( 1, 1, 1, 0.5f );
			// The (int) cast truncates the slider's float, so the thumb snaps to whole indices;
			// 2.7 becomes 2.
			float newValue =( int ) GUI.HorizontalSlider( DesiredRect, sliderValue, 
																	0.0f, Resolutions.Length - 1, 
																	resolutionSliderStyle, resolutionSliderThumbStyle );

			
			// The callback fires only when the truncated step changes, not on every small drag.
			if( newValue != sliderValue )
			{
				index = Mathf.RoundToInt( newValue );
				res = Resolutions[index];
				myAction( res );
				sliderValue = newValue;
			}
		}
	}
	
	protected override void OnGUICover()
	{
		GUI.Box( DesiredRect, string.Empty, resolutionSliderWhite );
	}
}

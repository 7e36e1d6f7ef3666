/*
 * Lets the user set a volume with a horizontal slider over the range 0 to 1, drawn over a box with
 * an outlined caption. It reuses the resolution slider's skin entries and reports every change
 * through the callback.
 */
using UnityEngine;
using System;

internal class MainMenuVolumeSlider : UIControl
{
	private Action<float> myAction;
	/// <summary>
	/// Holds the current value between draws; it starts at the caller's initial value.
	/// </summary>
	private float sliderValue;
	
	public static GUIStyle volumeSliderStyle, volumeSliderThumbStyle, volumeSliderWhite, volumeSliderTextStyle, boxStyle;

	public MainMenuVolumeSlider( Rect rect, string text, float delay, float initialValue, Action<float> action ) : base( rect, text, delay )
	{
		myAction = action;

		if( volumeSliderStyle == null )
		{
			volumeSliderStyle = Skin.GetStyle( "MainMenu: Resolution Slider" );
		}
		
		if( volumeSliderThumbStyle == null )
		{
			volumeSliderThumbStyle = Skin.GetStyle( "MainMenu: ResolutionThumb" );
		}
		
		if( volumeSliderWhite == null )
		{
			volumeSliderWhite = Skin.GetStyle( "MainMenu: Resolution Slider White" );
		}
		
		if( volumeSliderTextStyle == null )
		{
			volumeSliderTextStyle = Skin.GetStyle( "MainMenu: Resolution Slider Text" );
		}
		
		if( boxStyle == null )
		{
			boxStyle = Skin.GetStyle( "MainMenu: Box" );
		}

		sliderValue = initialValue;
	}
	
	protected override void OnGUIContent()
	{
		GUI.color = Color.white;
		GUI.Box( DesiredRect, string.Empty, boxStyle );
		Utilities.PrintOutlineString( DesiredRect, myText, Color.white, volumeSliderTextStyle );
		
		GUI.color = new Color( 1, 1, 1, 0.5f );
		float oldValue = sliderValue;
		// The slider is continuous, so unlike the resolution slider, every drag step produces a
		// new value.
		sliderValue = GUI.HorizontalSlider( DesiredRect, sliderValue, 
												0.0f, 1.0f, 
												volumeSliderStyle, volumeSliderThumbStyle );
		// The callback runs whenever the value differs from the last frame, possibly many times
		// during one drag; it has no null check.
		if( oldValue != sliderValue )
		{
			myAction( sliderValue );
		}
	}
	
	protected override void OnGUICover()
	{
		GUI.Box( DesiredRect, string.Empty, volumeSliderWhite );
	}
}

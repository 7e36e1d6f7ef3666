/*
 * Draws an on/off menu option: a background box, an invisible toggle over the whole rectangle, a
 * filled or empty check box and an outlined label. When a click flips the value, it plays a click
 * sound, reports the new value through the callback, and stores it as the displayed state. All
 * styles are static and are loaded from the skin only by the first instance that finds them null.
 */
using UnityEngine;
using System;

internal class MainMenuFullscreenToggle : UIControl
{
	/// <summary>
	/// Called with the new value each time the user flips the toggle; it is invoked without a null
	/// check, so a callback is required.
	/// </summary>
	private Action<bool> myValueChanged;
	private bool toggleValue;

	public static GUIStyle toggleStyle, toggleWhiteStyle, toggleTextStyle, boxStyle, boxEmpty, boxFull;

	public MainMenuFullscreenToggle( Rect rect, string text, float delay, bool initialValue, Action<bool> valueChanged ) : base( rect, text, delay )
	{
		if( toggleStyle == null )
		{
			toggleStyle = Skin.GetStyle( "MainMenu: Fullscreen Toggle" );
		}
		
		if( toggleWhiteStyle == null )
		{
			toggleWhiteStyle = Skin.GetStyle( "MainMenu: Generic White Cover" );
		}
		
		if( toggleTextStyle == null )
		{
			toggleTextStyle = Skin.GetStyle( "MainMenu: Resolution Slider Text" );
		}
		
		if( boxStyle == null )
		{
			boxStyle = Skin.GetStyle( "MainMenu: Box" );
		}
		
		if( boxEmpty == null )
		{
			boxEmpty = Skin.GetStyle( "MainMenu: BoxEmpty" );
		}
		
		if( boxFull == null )
		{
			boxFull = Skin.GetStyle( "MainMenu: BoxFull" );
		}
		
		toggleValue = initialValue;
		myValueChanged = valueChanged;
	}
	
	protected override void OnGUIContent()
	{
		GUI.color = Color.white;
		GUI.Box( DesiredRect, string.Empty, boxStyle );

		GUI.color = new Color( 1, 1, 1, 0.5f );
		// The toggle covers the whole control and draws at half alpha, so a click anywhere on the
		// row flips it.
		bool newValue = GUI.Toggle( DesiredRect, toggleValue, string.Empty, toggleStyle );

		// GUI.Toggle returns the flipped value only on the frame it is clicked, so the sound and
		// the callback fire once per click.
		if( newValue != toggleValue )
		{
			SoundsManager.TriggerOneShotEvent( "GUI:Click" );
			myValueChanged( newValue );
			toggleValue = newValue;
		}

		// The check box sits 300 px from the left edge and 9 px down, and shows the stored value
		// after any change made this frame.
		GUI.Box( new Rect( DesiredRect.x + 300, DesiredRect.y + 9, 32, 32 ), string.Empty, toggleValue ? boxFull : boxEmpty );

		Utilities.PrintOutlineString( DesiredRect, myText, Color.white, toggleTextStyle );
	}

	protected override void OnGUICover()
	{
		GUI.Box( DesiredRect, string.Empty, toggleWhiteStyle );
	}
}

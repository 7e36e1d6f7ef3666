/*
 * Lets the user choose a server region with four buttons laid out from right to left: EU, US, Asia
 * and Japan. The chosen region's server string is stored under the PlayerPrefs key
 * "curMasterServer". On each draw, the button whose string matches the stored value is tinted red.
 * A click overwrites the key with that button's string.
 */
using UnityEngine;
using System;

internal class TogglePhotonRegion : UIControl
{
	private Action<bool> myValueChanged;
	private bool toggleValue;
	
	public static GUIStyle toggleStyle, toggleWhiteStyle, toggleTextStyle, boxStyle, boxEmpty, boxFull;
	
	public TogglePhotonRegion( Rect rect, string text, float delay, bool initialValue, Action<bool> valueChanged ) : base( rect, text, delay )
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
		// Static "REGION" caption drawn at half alpha near the left edge.
		GUI.Label(new Rect(DesiredRect.x+35, DesiredRect.y + 9, 30, 30), "REGION", toggleTextStyle);
		
		// EU REGION
		if(PlayerPrefs.GetString("curMasterServer") == "app-eu.exitgamescloud.com:5055")
		{
			GUI.color = Color.red;
		}
		else
		{
			GUI.color = Color.white;
		}
		// A click is stored immediately, and the red highlight follows on the next draw because
		// the color was chosen before the button.
		if(GUI.Button(new Rect(DesiredRect.x+300, DesiredRect.y + 9, 32, 32), "EU", toggleStyle))
		{
			PlayerPrefs.SetString("curMasterServer", "app-eu.exitgamescloud.com:5055");
		}
		
		// US REGION
		GUI.color = Color.white;
		if(PlayerPrefs.GetString("curMasterServer") == "app-us.exitgamescloud.com:5055")
		{
			GUI.color = Color.red;
		}
		else
		{
			GUI.color = Color.white;
		}

		if(GUI.Button(new Rect(DesiredRect.x+250, DesiredRect.y + 9, 32, 32), "US", toggleStyle))
		{
			PlayerPrefs.SetString("curMasterServer", "app-us.exitgamescloud.com:5055");
		}
		
		// Asia REGION
		GUI.color = Color.white;
		if(PlayerPrefs.GetString("curMasterServer") == "app-asia.exitgamescloud.com:5055")
		{
			GUI.color = Color.red;
		}
		else
		{
			GUI.color = Color.white;
		}

		if(GUI.Button(new Rect(DesiredRect.x+175, DesiredRect.y + 9, 64, 32), "Asia", toggleStyle))
		{
			PlayerPrefs.SetString("curMasterServer", "app-asia.exitgamescloud.com:5055");
		}

		// Japan REGION
		GUI.color = Color.white;
		if(PlayerPrefs.GetString("curMasterServer") == "app-jp.exitgamescloud.com:5055")
		{
			GUI.color = Color.red;
		}
		else
		{
			GUI.color = Color.white;
		}
		
		if(GUI.Button(new Rect(DesiredRect.x+100, DesiredRect.y + 9, 64, 32), "Japan ", toggleStyle))
		{
			PlayerPrefs.SetString("curMasterServer", "app-jp.exitgamescloud.com:5055");
		}

		
		// Resets the tint so the outlined caption is drawn white.
		GUI.color = Color.white;
		
		
		Utilities.PrintOutlineString( DesiredRect, myText, Color.white, toggleTextStyle );
	}
	
	protected override void OnGUICover()
	{
		GUI.Box( DesiredRect, string.Empty, toggleWhiteStyle );
	}
}

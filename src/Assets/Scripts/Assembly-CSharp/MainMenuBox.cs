/*
 * Draws a plain styled box as a menu UIControl: OnGUIContent paints the box and OnGUICover paints
 * a white cover over the same rectangle. The three constructors differ only in where the box style
 * comes from (the default skin entry, a named skin entry, or a given GUIStyle). The cover style is
 * shared by all instances and loaded from the skin only once.
 */
using UnityEngine;
using System;

internal class MainMenuBox : UIControl
{
	private Func<string> myGetValue;
	
	public GUIStyle boxStyle;
	/// <summary>
	/// Static, so every MainMenuBox draws its cover with the same style object.
	/// </summary>
	public static GUIStyle boxWhiteCoverStyle;
	
	public MainMenuBox( Rect rect, float delay ) : base( rect, string.Empty, delay )
	{
		// boxStyle is an instance field, so on a new object it is null and the default skin style
		// is looked up every time.
		if( boxStyle == null )
		{
			boxStyle = Skin.GetStyle( "MainMenu: Box" );
		}
				
		if( boxWhiteCoverStyle == null )
		{
			boxWhiteCoverStyle = Skin.GetStyle( "MainMenu: Box White Cover" );
		}
	}
	
	public MainMenuBox( Rect rect, float delay, string boxStyleName ) : base( rect, string.Empty, delay )
	{
		boxStyle = Skin.GetStyle( boxStyleName );
		
		if( boxWhiteCoverStyle == null )
		{
			boxWhiteCoverStyle = Skin.GetStyle( "MainMenu: Box White Cover" );
		}
	}
	
	public MainMenuBox( Rect rect, float delay, GUIStyle boxStyle ) : base( rect, string.Empty, delay )
	{
		this.boxStyle = boxStyle;
		
		if( boxWhiteCoverStyle == null )
		{
			boxWhiteCoverStyle = Skin.GetStyle( "MainMenu: Box White Cover" );
		}
	}

	protected override void OnGUIContent()
	{
		// Resets the tint left by previously drawn controls, so the box is drawn at full opacity.
		GUI.color = Color.white;
		GUI.Box( DesiredRect, string.Empty, boxStyle );
	}
	
	protected override void OnGUICover()
	{
		GUI.Box( DesiredRect, string.Empty, boxWhiteCoverStyle );
	}
}

/*
 * Draws a single texture stretched over the control's rectangle, with the shared white box style
 * as its cover.
 */
using UnityEngine;

internal class MainMenuTexture : UIControl
{	
	public static GUIStyle boxWhiteCoverStyle;
	
	private Texture myTexture;
	
	public MainMenuTexture( Rect rect, Texture2D texture, float delay ) : base( rect, string.Empty, delay )
	{
		if( boxWhiteCoverStyle == null )
		{
			boxWhiteCoverStyle = Skin.GetStyle( "MainMenu: Box White Cover" );
		}
		
		myTexture = texture;
	}
	
	protected override void OnGUIContent()
	{
		GUI.color = Color.white;
		GUI.DrawTexture( DesiredRect, myTexture );
	}
	
	protected override void OnGUICover()
	{
		GUI.Box( DesiredRect, string.Empty, boxWhiteCoverStyle );
	}
}

/*
 * Draws one slot of a room's player list in one of three modes. A joined player is shown when
 * myPlayerInfo is set. An AI actor is shown when isAIActorBox is set and there is no player.
 * Otherwise an empty player or spectator slot is drawn. On the master client the AI slot adds
 * arrows that step aiDifficultyIndex and a drop button. These report through
 * setDifficultyLevelHandler and removeAiActorHandler, which the owner assigns after construction,
 * along with the AI fields.
 */
using UnityEngine;
using System;

internal class MainMenuPlayerBox : UIControl
{
	public GalaxyAtWarPlayer myPlayerInfo;
	/// <summary>
	/// Spectator slots are drawn more transparent than player slots in both the filled and the
	/// empty mode.
	/// </summary>
	public bool isSpectatorBox;
	
	/// <summary>
	/// The constructor sets this to false, so a slot becomes an AI slot only when the owner sets it
	/// afterwards and leaves myPlayerInfo null.
	/// </summary>
	public bool isAIActorBox;
	
	/// <summary>
	/// Ranges from 0 to AIManager.GetMaxDifficultyIndex(); the arrow buttons are disabled at each
	/// end, so clicks never push it outside that range.
	/// </summary>
	public int aiDifficultyIndex;
	public Action<int> setDifficultyLevelHandler;
	public Action removeAiActorHandler;
	
	/// <summary>
	/// Static styles shared by every slot; changes to one, such as an alignment, affect all slots
	/// drawn after it.
	/// </summary>
	public static GUIStyle boxStyle, buttonStyle, boxReadyStyle, boxWhiteCoverStyle, playerNameStyle, playerInfoStyle, dropAIPlayerButtonStyle;
	
	public MainMenuPlayerBox( Rect rect, bool spectatorBox, GalaxyAtWarPlayer playerInfo, float delay ) : base( rect, string.Empty, delay )
	{
		if( boxStyle == null )
		{
			boxStyle = Skin.GetStyle( "MainMenu: Player Box" );
		}
		if( buttonStyle == null )
		{
			buttonStyle = Skin.GetStyle( "MainMenu: Button" );
		}
		if( boxReadyStyle == null )
		{
			boxReadyStyle = Skin.GetStyle( "MainMenu: Player Box Ready" );
		}
		if( boxWhiteCoverStyle == null )
		{
			boxWhiteCoverStyle = Skin.GetStyle( "MainMenu: Box White Cover" );
		}
		if( playerNameStyle == null )
		{
			playerNameStyle = Skin.GetStyle( "MainMenu: Player Box Name" );
		}
		if( playerInfoStyle == null )
		{
			playerInfoStyle = Skin.GetStyle( "MainMenu: Room Info" );
		}
		if( dropAIPlayerButtonStyle == null )
		{
			dropAIPlayerButtonStyle = Skin.GetStyle( "MainMenu: Small Button" );
		}
		
		myPlayerInfo = playerInfo;
		isSpectatorBox = spectatorBox;
		isAIActorBox = false;
	}
	
	protected override void OnGUIContent()
	{
		GUI.color = Color.white;

		Color loserColor = new Color( 0, 0.1882353f, 0.3411765f, 1 );
		Color winnerColor = new Color( 0.3411765f, 0.1882353f, 0.0f, 1 );
		Color progressBarColor = new Color( 0.5843137f, 0.8745098f, 1, 0.5f );

		if( myPlayerInfo != null )
		{
			// Background alpha is 0.2 for spectator slots and 0.5 for player slots; text alpha
			// below is 0.5 and 1 respectively.
			GUI.color = new Color( 1, 1, 1, isSpectatorBox ? 0.2f : 0.5f );

			if( ( bool ) myPlayerInfo.IsReadyToStart )
			{
				GUI.Box( DesiredRect, string.Empty, boxReadyStyle );
			}
			else
			{
				GUI.Box( DesiredRect, string.Empty, boxStyle );
			}
			
			GUI.color = new Color( 1, 1, 1, isSpectatorBox ? 0.5f : 1 );
			GUI.Label( DesiredRect, myPlayerInfo.Name, playerNameStyle );
			
			if( !myPlayerInfo.IsSpectator )
			{
				float rating = myPlayerInfo.GetProperty<int>( EPlayerProperties.Rating );
				string rank = SCServiceManager.Interface.GetNumberRank( ( int ) rating ).ToString();
				// The rank icon's style is looked up by name from the rank number, e.g. rank 5
				// uses "MainMenu: Rank 5". The icon and its number sit in a 40 px square at the
				// slot's right end, with the icon 5 px further left.
				GUI.Box( new Rect( DesiredRect.x + ( DesiredRect.width - DesiredRect.height ) - 5, DesiredRect.y, 40, 40), string.Empty, Skin.GetStyle( "MainMenu: Rank " + rank ) );
				GUI.Label( new Rect(DesiredRect.x + (DesiredRect.width - DesiredRect.height), DesiredRect.y+10, 40, 40), rank, Skin.GetStyle( "MainMenu: Ranking Number Label" ) );
			}
			
			GUI.color = Color.white;
			// playerInfoStyle is shared by every slot, so its alignment is switched to upper left
			// only for these labels and restored before leaving.
			TextAnchor oldAlignment = playerInfoStyle.alignment;
			playerInfoStyle.alignment = TextAnchor.UpperLeft;

			float ratingValue = myPlayerInfo.GetProperty<int>( EPlayerProperties.Rating );
			string ratingText = string.Empty;
			
			if( GalaxyAtWarClient.Instance.CurrentRoom != null )
			{
				// The host check comes first, so a spectating host is still labelled as host.
				if( GalaxyAtWarClient.Instance.CurrentRoom.MasterClientId == myPlayerInfo.ID )
				{
					ratingText = Loc.get( "game_host" );
				}
				else if( myPlayerInfo.IsSpectator )
				{
					ratingText = Loc.get( "spectator" );
				}
				else
				{
					ratingText = Loc.get( "player" );
				}

				GUI.Label( new Rect( DesiredRect.x + 10, DesiredRect.y + 5, DesiredRect.width * 0.15f, DesiredRect.height/2 ), ratingText , playerInfoStyle );
				// The "{0:0}" format prints the rating with no decimals.
				GUI.Label( new Rect( DesiredRect.x + 10, DesiredRect.y + 20, DesiredRect.width * 0.15f, DesiredRect.height/2 ), string.Format( Loc.get( "rating" ) + " {0:0}", ratingValue ), playerInfoStyle );
			}
			
			playerInfoStyle.alignment = oldAlignment;
		}
		else if( isAIActorBox ) // AI Actor box
		{
			GUI.color = new Color( 1, 1, 1, 0.5f );
			
			GUI.Box( DesiredRect, string.Empty, boxReadyStyle );
			
			GUI.color = new Color( 1, 1, 1, 1 );
			string text = AIManager.GetNameForDifficultyIndex( aiDifficultyIndex );
			// The name is centred in the slot, and its measured width places the rank texture just
			// to the left of it.
			float nameWidth = playerNameStyle.CalcSize( new GUIContent( text ) ).x; // Playername width
			GUI.Label( DesiredRect, text, playerNameStyle );
			
			Texture2D rankTexture = GameUI.GetRankTexture( aiDifficultyIndex );
			
			if( rankTexture != null )
			{
				// Example with a 400 px slot, a 100 px name and a 32 px texture: x = DesiredRect.x
				// + 200 - 50 - 32 - 10 = DesiredRect.x + 108, vertically centred.
				GUI.DrawTexture(
					new Rect
					( 
						 DesiredRect.x + DesiredRect.width / 2f - nameWidth / 2f - rankTexture.width - 10f,
						DesiredRect.y + DesiredRect.height / 2f - rankTexture.height / 2, rankTexture.width, rankTexture.height ),
						rankTexture
				
				);
			}
			
			// Only the master client can change or drop AI actors; other clients see a tinted
			// square in place of the controls.
			if( !GalaxyAtWarClient.IsMasterClient )
			{
				GUI.color = winnerColor;
				GUI.Box( new Rect( DesiredRect.x + DesiredRect.width - DesiredRect.height + 10, DesiredRect.y + 10, DesiredRect.height - 20, DesiredRect.height - 20 ), string.Empty, boxWhiteCoverStyle );
				GUI.color = progressBarColor;
				GUI.Box( new Rect( DesiredRect.x + DesiredRect.width - DesiredRect.height + 10, DesiredRect.y + 10, DesiredRect.height - 20, DesiredRect.height - 20 ), string.Empty, boxStyle );
			}
			else
			{
				// The left arrow is disabled at index 0, so decrementing cannot go below 0.
				GUI.enabled = aiDifficultyIndex > 0;
				
				if( GUI.Button( new Rect( DesiredRect.x + 5, DesiredRect.y, 29, 40 ), string.Empty, Skin.GetStyle( "MainMenu: Left Arrow" ) ) )
				{
					aiDifficultyIndex--;
					
					if( setDifficultyLevelHandler != null )
					{
						setDifficultyLevelHandler( aiDifficultyIndex );
					}
				}
				
				// The right arrow is disabled at the maximum index, so incrementing cannot go past
				// it.
				GUI.enabled = aiDifficultyIndex < AIManager.GetMaxDifficultyIndex();
				
				if( GUI.Button( new Rect( DesiredRect.x + DesiredRect.width - 5 - 29, DesiredRect.y, 29, 40 ), string.Empty, Skin.GetStyle( "MainMenu: Right Arrow" ) ) )
				{
					aiDifficultyIndex++;
					
					if( setDifficultyLevelHandler != null )
					{
						setDifficultyLevelHandler( aiDifficultyIndex );
					}
				}
				
				// Re-enables GUI so the drop button and any controls drawn later are not greyed
				// out.
				GUI.enabled = true;
				
				GUI.color = Color.white;
				
				if( GUI.Button( new Rect( DesiredRect.x + DesiredRect.width - 29 - 50, DesiredRect.y + DesiredRect.height / 2 - 10, 40, 20 ), Loc.get( "drop" ), dropAIPlayerButtonStyle ) )
				{
					if( removeAiActorHandler != null )
					{
						removeAiActorHandler();
					}
				}
			}
			
			GUI.color = Color.white;
		}
		else
		{
			// Empty slot: a player slot says no player and shows a placeholder square; a spectator
			// slot shows only its text in the default label style.
			GUI.color = new Color( 1, 1, 1, isSpectatorBox ? 0.2f : 0.5f );
			
			GUI.Box( DesiredRect, string.Empty, boxStyle );
			
			if( !isSpectatorBox )
			{
				GUI.Label( DesiredRect, Loc.get( "no_player" ), playerNameStyle );
				
				GUI.color = progressBarColor;
				GUI.Box( new Rect( DesiredRect.x + DesiredRect.width - DesiredRect.height + 10, DesiredRect.y + 10, DesiredRect.height - 20, DesiredRect.height - 20 ), string.Empty, boxStyle );
			}
			else
			{
				GUI.Label( DesiredRect, Loc.get( "no_spectator" ) );
			}
			
			GUI.color = Color.white;
		}
	}
	
	protected override void OnGUICover()
	{
		GUI.Box( DesiredRect, string.Empty, boxWhiteCoverStyle );
	}
}

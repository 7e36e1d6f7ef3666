/*
 * Menu and in-game screen states for the partial GameUI. Each method is a state body handed to
 * stateMachine through SwitchState: when EnterState holds it registers its UIControl controls
 * under named layer groups, and on every call it checks connection, room, level or timer
 * conditions to pick the next state. The two map selectors share fields such as selectedMapName
 * and displayedMapName: list box callbacks write the chosen map, and the polling code compares it
 * with the displayed one to rebuild the "MAP" labels. Loading states fade to black, load the
 * "TheGame" level, and move on once Application.loadedLevelName matches. The error states show a
 * dialog whose only exit is an OK button back to the main menu.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using System.Linq;
using ExitGames.Client.Photon;
using ExitGames.Client.Photon.LoadBalancing;

public partial class GameUI : MonoBehaviour
{
    #region Room Map Selector
    //********************************
    //Room Map and Mode Selector

    private void state_InRoomMapSelection()
    {
        // The entry block builds two panels: the map list on the left in "MENU", and the chosen
        // map's title and description on the right in "MAP".
        if (stateMachine.EnterState)
        {
            viewState = UIViewState.RoomScreen;
            SoundsManager.TriggerOneShotEvent("Menu:TransitionIn");

            // displayedMapName starts equal to the pre-room selectedMapName. If the room's mapName
            // read just below differs, the redraw check further down rebuilds the "MAP" labels on
            // this same call.
            displayedMapName = selectedMapName;
            
            //get map info
            selectedMultiplayerMapIndex = MapStorage.GetMapIndex(selectedMapName, MapStorage.EMapType.Standard);

			// Panels are 350 wide at x=150 and x=150+374=524, which leaves a 24 pixel gap between
			// them. Both are 468 high from y=150.
			UIControl.RegisterControl("MENU", new MainMenuBox(new Rect(150, 150 + 0, 350, 468), 0.1f));
			UIControl.RegisterControl("MENU", new MainMenuBox(new Rect(150 + 0 + 374, 150 + 0, 350, 468), 0.1f));

            // Map name and player count come from the room's properties, so each client opens the
            // selector on the room's stored choice rather than a local one.
            selectedMapName = GameInstance.CurrentRoom.GetProperty<string>(ERoomProperties.mapName);
            selectedMapPlayerCount = GameInstance.CurrentRoom.GetProperty<int>(ERoomProperties.mapPlayerCount);
            selectedMapDesc = Loc.@get(MapStorage.GetMapInfo(selectedMultiplayerMapIndex, MapStorage.EMapType.Standard).description);

			UIControl.RegisterControl("MENU", new MainMenuLabel(new Rect(150, 150 + 10, 350, 20), 0.5f, () => Loc.@get("maps")));

			// The list box gets three callbacks: a selection handler, a predicate that marks the
			// selected entry, and a third whose lambda returns GalaxyAtWarClient.IsMasterClient,
			// so it answers true only on the master client.
			UIControl.RegisterControl("MENU", new MainMenuMapListBox(new Rect(150 + 10, 150 + 50, 330, 400), MapStorage.StandardMapInfos,  new System.Action<string, bool>((mapName, selected) =>
			{
				 // Only selection events change anything; a call with selected false leaves the
				 // fields as they were. Name, description, player count and index are all
				 // refreshed from the same MapStorage entry so they stay matched.
				 if(selected)
				{
                    selectedMapName = mapName;                    
                    int index = MapStorage.GetMapIndex(mapName, MapStorage.EMapType.Standard);
                    selectedMapDesc = Loc.@get(MapStorage.GetMapInfo(index, MapStorage.EMapType.Standard).description);
                    selectedMapPlayerCount = MapStorage.GetMapInfo(index, MapStorage.EMapType.Standard).numPlayers;
                    selectedMultiplayerMapIndex = index;
				}
			}),
			(mapName) =>
			{
				// The predicate compares against the shared field, so the highlighted entry
				// follows selectedMapName whenever it changes.
				return selectedMapName == mapName;
			},
			(mapName) =>
			{
				return GalaxyAtWarClient.IsMasterClient;
			},
			0.5f));
			
		// "MAP" holds only the right-panel title and description, so the redraw below can dismiss
		// and rebuild it alone without touching the "MENU" controls.
		UIControl.SetLayerOrder("MAP", 1);
		UIControl.RegisterControl("MAP", new MainMenuLabel(new Rect(150 + 0 + 374, 150 + 10, 350, 20), selectedMapName, 0.3f));
			UIControl.RegisterControl("MAP", new MainMenuLabel(new Rect(150 + 10 + 374, 150 + 50, 330, 350), selectedMapDesc, "MainMenu: Status Label", 0.3f));
						
			// Back dismisses "MAP" at once, but it passes the switch to state_InRoom as the action
			// of the "MENU" dismissal rather than switching here.
			UIControl.RegisterControl("MENU", new MainMenuButton(new Rect(150 + 10 + 374, 150 + 414, 120, 44), Loc.@get("back"), 0.9f, new System.Action(() =>
            {
                UIControl.DismissLayerGroup("MAP");
                UIControl.DismissSingleLayerAndPerformAction("MENU", new Action(()=>
                {
                    stateMachine.SwitchState(new StateMachine.State(state_InRoom));
                }));
            })));
	
            // Apply publishes the selection only in online multiplayer; offline nothing is
            // written. It then switches to state_InRoom directly, without a deferred action.
            UIControl.RegisterControl("MENU", new MainMenuButton(new Rect(150 + 10 + 374 + 130, 150 + 414, 200, 44), Loc.@get("apply"), 0.9f, new System.Action(() =>
            {
                //confirm changed
                UIControl.DismissLayerGroup("MAP");
                UIControl.DismissLayerGroup("MENU");
                
                //set the new room properties
                if (GalaxyAtWarClient.ConnectionMode == EConnectionMode.Online_MultiPlayer)
                {
                    // Arguments go as alternating key/value pairs, with keys taken from the enum
                    // names. aiPlayersCount is reset to 0 whenever a map is applied.
                    GameInstance.CurrentRoom.SetCustomProperties(
                    Utilities.PHash(ERoomProperties.mapName.ToString(), selectedMapName,
                    ERoomProperties.mapDesc.ToString(), selectedMapDesc,
                    ERoomProperties.mapPlayerCount.ToString(), selectedMapPlayerCount,
                    ERoomProperties.aiPlayersCount.ToString(), 0));
                }
                
                stateMachine.SwitchState(new StateMachine.State(state_InRoom));

            })));
        }
        // These checks run on every call, not only on entry. A disconnect is tested first, so it
        // wins over a missing room and leads to state_droppedFromRoom. Leaving the room while
        // still connected returns to the lobby through the "MENU" dismissal action.
        if (GameInstance.State == ClientState.Disconnected)
        {
            UIControl.DismissLayerGroup("MAP");
            UIControl.DismissLayerGroup("MENU");

            stateMachine.SwitchState(new StateMachine.State(state_droppedFromRoom));
        }
        else if (GameInstance.CurrentRoom == null)
        {
            UIControl.DismissLayerGroup("MAP");
            UIControl.DismissSingleLayerAndPerformAction("MENU", new Action(()=>
             {                 
                stateMachine.SwitchState(new StateMachine.State(state_Lobby));
            }));
        }
        // This is the redraw check. When a list selection or the room sync changes
        // selectedMapName, the "MAP" labels are rebuilt with a capitalized title and a sound
        // plays. displayedMapName then catches up, so each change triggers the redraw once.
        if(GameInstance.CurrentRoom != null)
        {
            int  map_index = MapStorage.GetMapIndex(selectedMapName, MapStorage.EMapType.Standard);

            if (displayedMapName != selectedMapName)
            {
				UIControl.DismissLayerGroup("MAP");
				UIControl.RegisterControl("MAP", new MainMenuLabel(new Rect(150 + 0 + 374, 150 + 10, 350, 20), Utilities.CapitilizeString(selectedMapName), 0.2f));
				UIControl.RegisterControl("MAP", new MainMenuLabel(new Rect(150 + 10 + 374, 150 + 50, 330, 350), selectedMapDesc, "MainMenu: Status Label", 0.2f));				
				SoundsManager.TriggerOneShotEvent("Menu:Room:MapChanged");
				displayedMapName = selectedMapName;
            }          
        }
        // On exit the state only plays a sound. Its controls are dismissed by the button handlers
        // or the disconnect/room checks before they switch.
        if(stateMachine.ExitState)
        {
            SoundsManager.TriggerOneShotEvent("Menu:TransitionOut");
        }
    }

    /// <summary>
    /// This is the single-player form of the selector, with the same layout. It works on the
    /// singlePlayerSelection_* fields and reads no room. It copies the choice into
    /// selectedSinglePlayerMapIndex only on Apply, so Back keeps the previous map.
    /// </summary>
    private void state_singlePlayerMapSelection()
    {
        if (stateMachine.EnterState)
        {
            viewState = UIViewState.SinglePlayerScreen;
            SoundsManager.TriggerOneShotEvent("Menu:TransitionIn");

            displayedMapName = selectedMapName;

            //get map info
            singlePlayerSelection_MapIndex = MapStorage.GetMapIndex(selectedMapName, MapStorage.EMapType.Standard);

			UIControl.RegisterControl("MENU", new MainMenuBox(new Rect(150, 150 + 0, 350, 468), 0.1f));
			UIControl.RegisterControl("MENU", new MainMenuBox(new Rect(150 + 0 + 374, 150 + 0, 350, 468), 0.1f));

            // The name is taken from the MapStorage entry found by index, so later comparisons
            // with list entries use the stored map name.
            singlePlayerSelection_MapName = MapStorage.GetMapInfo(singlePlayerSelection_MapIndex, MapStorage.EMapType.Standard).name;
            singlePlayerSelection_MapDesc = Loc.@get(MapStorage.GetMapInfo(singlePlayerSelection_MapIndex, MapStorage.EMapType.Standard).description);
						
			UIControl.RegisterControl("MENU", new MainMenuLabel(new Rect(150, 150 + 10, 350, 20), 0.5f, () => Loc.@get("maps")));

			UIControl.RegisterControl("MENU", new MainMenuMapListBox(new Rect(150 + 10, 150 + 50, 330, 400), MapStorage.StandardMapInfos,  new System.Action<string, bool>((mapName, selected) =>
			{
				 // A selection updates only the name and description. The index is recomputed from
				 // the name on every call just below.
				 if(selected)
				{
                    singlePlayerSelection_MapName = mapName;                    
                    int index = MapStorage.GetMapIndex(mapName, MapStorage.EMapType.Standard);
                    singlePlayerSelection_MapDesc = Loc.@get(MapStorage.GetMapInfo(index, MapStorage.EMapType.Standard).description);
				}
			}),
			(mapName) =>
			{
				return singlePlayerSelection_MapName == mapName;
			},
			(mapName) =>
			{
				// In single player every entry's third predicate returns true, unlike the room
				// selector where it depends on IsMasterClient.
				return true;
			},
			0.5f));
            
            UIControl.SetLayerOrder("MAP", 1);
			
			UIControl.RegisterControl("MAP", new MainMenuLabel(new Rect(150 + 0 + 374, 150 + 10, 350, 20), singlePlayerSelection_MapName, 0.3f));

			UIControl.RegisterControl("MAP", new MainMenuLabel(new Rect(150 + 10 + 374, 150 + 50, 330, 350), singlePlayerSelection_MapDesc, "MainMenu: Status Label", 0.3f));
						
			UIControl.RegisterControl("MENU", new MainMenuButton(new Rect(150 + 10 + 374, 150 + 414, 120, 44), Loc.@get("back"), 0.9f, new System.Action(() =>
            {
                UIControl.DismissLayerGroup("MAP");
                UIControl.DismissSingleLayerAndPerformAction("MENU", new Action(()=>
                {
                    stateMachine.SwitchState(new StateMachine.State(state_singlePlayer));
                }));
            })));
	
            UIControl.RegisterControl("MENU", new MainMenuButton(new Rect(150 + 10 + 374 + 130, 150 + 414, 200, 44), Loc.@get("apply"), 0.9f, new System.Action(() =>
            {
                //confirm changed
                UIControl.DismissLayerGroup("MAP");
                UIControl.DismissLayerGroup("MENU");
                // Because the index is recomputed from singlePlayerSelection_MapName on each call,
                // this copies the most recently selected map.
                selectedSinglePlayerMapIndex = singlePlayerSelection_MapIndex;
                stateMachine.SwitchState(new StateMachine.State(state_singlePlayer));

            })));
        }
        // This recomputation runs on every call, outside the entry block, so
        // singlePlayerSelection_MapIndex tracks the selected name.
        singlePlayerSelection_MapIndex = MapStorage.GetMapIndex(singlePlayerSelection_MapName, MapStorage.EMapType.Standard);
        if (displayedMapName != singlePlayerSelection_MapName)
        {
			UIControl.DismissLayerGroup("MAP");
			UIControl.RegisterControl("MAP", new MainMenuLabel(new Rect(150 + 0 + 374, 150 + 10, 350, 20), Utilities.CapitilizeString(singlePlayerSelection_MapName), 0.2f));
			UIControl.RegisterControl("MAP", new MainMenuLabel(new Rect(150 + 10 + 374, 150 + 50, 330, 350), singlePlayerSelection_MapDesc, "MainMenu: Status Label", 0.2f));
			SoundsManager.TriggerOneShotEvent("Menu:Room:MapChanged");
			displayedMapName = singlePlayerSelection_MapName;
        }
        // On exit only the transition sound is played; the buttons have already dismissed "MAP"
        // and "MENU".
        if (stateMachine.ExitState)
        {
            SoundsManager.TriggerOneShotEvent("Menu:TransitionOut");
        }
    }

    #endregion 

    #region States
    /// <summary>
    /// Entry sets the loading view, starts the "Game" music and loads "TheGame" from the fade's
    /// completion callback. Each call then compares the loaded level name case-insensitively,
    /// because the third argument of string.Compare is true.
    /// </summary>
    private void state_loadingGame()
    {
        if (stateMachine.EnterState)
        {
            viewState = UIViewState.LoadingGameScreen;
            SoundsManager.TriggerMusicEvent("Game");
            FadeController.FadeToBlack(() =>
            {
                Application.LoadLevel("TheGame");
            });
        }
        if (string.Compare(Application.loadedLevelName, "TheGame", true) == 0)
        {
            // A non-empty GalaxyAtWarCore.missionName routes to the mission briefing; an empty or
            // null name goes straight to waiting for the game start.
            if (!string.IsNullOrEmpty(GalaxyAtWarCore.missionName))
            {
                stateMachine.SwitchState(new StateMachine.State(state_inMissionBriefing));
            }
            else
            {
                stateMachine.SwitchState(new StateMachine.State(state_waitingForGameStart));
            }
        }
    }

    /// <summary>
    /// Restarting forces offline single-player mode, then reloads the mission named by
    /// missionNameToRestart. The core mission and map names are set before CreateMissionActors and
    /// the level load.
    /// </summary>
    private void state_restartingMission()
    {
        if (stateMachine.EnterState)
        {
            GalaxyAtWarClient.Instance.SetConnectionMode(EConnectionMode.Offline_SinglePlayer);

            MissionInfo info = MissionStorage.GetMissionInfoByName(missionNameToRestart);
            GalaxyAtWarCore.missionName = info.name;
            GalaxyAtWarCore.mapName = info.map;
            // The opponent difficulty is passed one lower, so a stored value of 1 becomes 0.
            GameInstance.CreateMissionActors(info.opponentDifficulty - 1);
            viewState = UIViewState.LoadingGameScreen;
            SoundsManager.TriggerMusicEvent("Game");
            FadeController.FadeToBlack(() =>
            {
                Application.LoadLevel("TheGame");
            });
        }
        // A mission is always set by this point, so the only exit is the briefing once "TheGame"
        // is loaded.
        if (string.Compare(Application.loadedLevelName, "TheGame", true) == 0)
        {
            stateMachine.SwitchState(new StateMachine.State(state_inMissionBriefing));

        }
    }

    /// <summary>
    /// This state loads the mission after progressingFromMission, in offline single-player mode.
    /// </summary>
    private void state_progressingMission()
    {
        if (stateMachine.EnterState)
        {
			GalaxyAtWarClient.Instance.SetConnectionMode(EConnectionMode.Offline_SinglePlayer);
            int currentMissionIndex = MissionStorage.GetMissionIndex(progressingFromMission);
            // Worked case: a current index of 2 loads mission index 3. A current index of 4 gives
            // 5, which sends the state to the main menu instead.
            if ((currentMissionIndex + 1) != 5)
            {
                MissionInfo info = MissionStorage.GetMissionByIndex(currentMissionIndex + 1);
                GalaxyAtWarCore.mapName = info.map;
                GalaxyAtWarCore.missionName = info.name;
                GameInstance.CreateMissionActors(info.opponentDifficulty - 1);
                viewState = UIViewState.LoadingGameScreen;
                SoundsManager.TriggerMusicEvent("Game");
                FadeController.FadeToBlack(() =>
                {
                    Application.LoadLevel("TheGame");
                });
            }
            else
            {
                stateMachine.SwitchState(new StateMachine.State(state_mainMenu));
                // Returning here skips the level-name check below for this call.
                return;
            }
            
        }
        if (string.Compare(Application.loadedLevelName, "TheGame", true) == 0)
        {
            stateMachine.SwitchState(new StateMachine.State(state_inMissionBriefing));

        }
    }

	/// <summary>
	/// Entry starts a 30 second TimeoutGuard countdown, and exit stops it so it does not keep
	/// running into the next state.
	/// </summary>
	private void state_waitingForGameStart()
	{
		if (stateMachine.EnterState)
		{
			viewState = UIViewState.WaitingForGameStartScreen;
            TimeoutGuard.StartCountdown(30f);
		}

        // Online, the checks run in order: disconnect, master client gone, game started, timeout.
        // The first match wins, so a GameStarted that arrives on the same call as the timeout
        // still goes to the player display.
        if (GalaxyAtWarClient.ConnectionMode == EConnectionMode.Online_MultiPlayer)
        {
            if (GalaxyAtWarClient.Instance.State == ClientState.Disconnected)
            {
                stateMachine.SwitchState(new StateMachine.State(state_droppedFromGame));
            }
            else if (!GalaxyAtWarClient.MasterClientPresent)
            {
                stateMachine.SwitchState(new StateMachine.State(state_masterClientLeftRoom));
            }
            else if (GalaxyAtWarClient.ReadinessState == ReadinessState.GameStarted)
            {
                stateMachine.SwitchState(new StateMachine.State(state_multiShowPlayers));
            }
            else if (TimeoutGuard.IsTimeout())
            {
                stateMachine.SwitchState(new StateMachine.State(state_droppedFromGame));
            }
        }
        else
        {
            // Offline there is no timeout or connection check. GameStarted goes straight to the
            // objective screen and skips the player display.
            if (GalaxyAtWarClient.ReadinessState == ReadinessState.GameStarted)
            {
                stateMachine.SwitchState(new StateMachine.State(state_inGameObjective));
            }
        }

        if (stateMachine.ExitState)
        {
            TimeoutGuard.StopCountdown();
        }
	}

    /// <summary>
    /// Entry builds one panel per shown actor in a two-column grid, plus a countdown. Once
    /// TimeInState passes timeToStart the group is dismissed and the objective screen follows.
    /// </summary>
    private void state_multiShowPlayers()
    {
        if (stateMachine.EnterState)
        {
			
			
            viewState = UIViewState.MultiShowPlayers;

            Vector2 boxSize = new Vector2(350, 150);
            Vector2 smallBoxSize = new Vector2(boxSize.x / 2, boxSize.y / 2);

            // The list holds non-spectator human players cast to GalaxyAtWarPlayer, ordered by ID.
            var players = GameInstance.CurrentRoom.Players.Values
                .OrderBy(p => p.ID)  // ensures same order on all clients
                .Select(p => p as GalaxyAtWarPlayer).Where(p => !p.IsSpectator).ToList();
            int aiPlayerCount = GameInstance.CurrentRoom.GetProperty<int>(ERoomProperties.aiPlayersCount);
            // totalPlayers counts the humans in that list plus the room's aiPlayersCount property.
            int totalPlayers = players.Count + aiPlayerCount;
			
			float startLocX = 150;
			float startLocY = 150;
			float depth = 0;
			
			depth += 0.010f;
			
            UIControl.RegisterControl("MULTI_ShowPlayers", new MainMenuLabel(new Rect(435, 20, 150, 150), "PLAYERS", "MainMenu: Stats Header Big", depth));
			
            for (int i = 0; i <= totalPlayers; i++)
            {
                // The actor is picked by position in the client's Actors key collection, not from
                // the players list. Human details are found by matching Actor.ID in the inner
                // loop.
                GalaxyAtWarActor actor = GalaxyAtWarClient.Instance.GetActorById(GalaxyAtWarClient.Instance.Actors.Keys.ElementAt(i));
                float rating = 0;
                // Defaults are rank "9", rating 0 and a blank name; these remain if no player in
                // the list matches the actor.
                string rank = "9";
                int difficulty = 0;
                string rankName = " ";
                string name = " ";
               


				difficulty = actor.MyDifficultyIndex;

                // An actor gets a panel if it is human or its difficulty index is 0 or more. A
                // non-human with a negative index gets no panel and does not advance the grid
                // position.
                if (difficulty >= 0 || actor.IsHuman)
                {
                    if (actor.IsHuman)
                    {
                        for (int j = 0; j < players.Count; j++)
                        {
                            if (players[j].Actor.ID == actor.ID)
                            {
                                rating = players[j].GetProperty<int>(EPlayerProperties.Rating);
                                // The rating is cast to int for the rank lookups. The rank string
                                // also becomes part of the style name "MainMenu: Rank N" for the
                                // badge label.
                                rank = SCServiceManager.Interface.GetNumberRank((int)rating).ToString();
                                rankName = SCServiceManager.Interface.GetRankName((int)rating).ToString();
                                name = players[j].Name;
                            }
                        }
                    }
                    else
                    {
                        // An AI actor's name comes from its difficulty index.
                        name = AIManager.GetNameForDifficultyIndex(actor.MyDifficultyIndex);
                    }
					
					UIControl.RegisterControl("MULTI_ShowPlayers", new MainMenuBox(new Rect(startLocX, startLocY, boxSize.x, boxSize.y), depth));					
					
                    UIControl.RegisterControl("MULTI_ShowPlayers", new MultiActorBox(new Rect(startLocX + 425, startLocY, 50f, 150f), actor, depth));

					if (actor.IsHuman)
					{
						UIControl.RegisterControl("MULTI_ShowPlayers", new MainMenuLabel(new Rect(startLocX + 5, startLocY + 35, 150, 150), rankName, "MainMenu: Stats Label", depth));
						UIControl.RegisterControl("MULTI_ShowPlayers", new MainMenuLabel(new Rect(startLocX + 40, startLocY + 25, 80, 80), "", "MainMenu: Rank " + rank, depth));
                        UIControl.RegisterControl("MULTI_ShowPlayers", new MainMenuLabel(new Rect(startLocX + 160, startLocY + 10, 150, 150), Loc.@get("rating") + ":", "MainMenu: Stats Label Gray", depth));
                        UIControl.RegisterControl("MULTI_ShowPlayers", new MainMenuLabel(new Rect(startLocX + 160, startLocY + 30, 150, 150), rating.ToString(), "MainMenu: Player Box Name", depth));
                        UIControl.RegisterControl("MULTI_ShowPlayers", new MainMenuLabel(new Rect(startLocX + 160, startLocY - 25, 150, 150), name, "MainMenu: Player Box Name", depth));										
					}
					
					if (!actor.IsHuman && difficulty >= 0)
					{
						UIControl.RegisterControl("MULTI_ShowPlayers", new MainMenuLabel(new Rect(startLocX + 100, startLocY, 150, 150), name, "MainMenu: Player Box Name", depth));										
					}					
                    
					// Grid trace: x=150 moves to 524 (150+374). Since 524 is not below 524, the
					// next panel resets x to 150 and moves y down 174, which is the 150 box height
					// plus a 24 gap. Rows therefore start at y=150, 324, 498.
					if(startLocX < 524)
					{
						startLocX += 374;
					}
					else
					{
						startLocX = 150;
						startLocY += 174;
					}
				}
            }
            // The countdown is given timeToStart, the same value the exit check below uses.
            UIControl.RegisterControl("MULTI_ShowPlayers", new CountDownToStartGame(new Rect(475, 635, 150, 150), Loc.@get("game_starts_in") + ":", timeToStart, 0.1f));
        }
        if (stateMachine.TimeInState > timeToStart)
        {
            UIControl.DismissLayerGroup("MULTI_ShowPlayers");
            stateMachine.SwitchState(new StateMachine.State(state_inGameObjective));
        }

    }

    /// <summary>
    /// Entry updates ratings for online non-spectators, then shows the objective label. The polling
    /// leaves on a disconnect (online only), when the master client is gone, after 7 seconds, or
    /// once a mission is running. Each path dismisses "INGAME" first.
    /// </summary>
    private void state_inGameObjective()
    {
        if (stateMachine.EnterState)
        {
            viewState = UIViewState.InGameObjectiveScreen;

            if (GalaxyAtWarClient.ConnectionMode == EConnectionMode.Online_MultiPlayer)
            {
                if (GameInstance.CurrentRoom != null && !GalaxyAtWarClient.IsSpectator)
                {
                    //get the ratings of the playing (non-spectator) players, highest first
                    List<int> playerRatings = GameInstance.CurrentRoom.Players
                         .Values
                         .Where(p => (!(p as GalaxyAtWarPlayer).IsSpectator))
                         .OrderByDescending(p => (p as GalaxyAtWarPlayer).GetProperty<int>(EPlayerProperties.Rating))
                         .Select(p => (p as GalaxyAtWarPlayer).GetProperty<int>(EPlayerProperties.Rating)).ToList();
                    
                    // Ratings are sorted highest first, so First() is the top rating. The pool
                    // sums the negated CalculateRatingChange of each rating against that top
                    // rating, with arguments 30 and 0f. This includes the top player's own entry,
                    // and the int cast truncates each change toward zero.
                    if(playerRatings.Count >0)
                    {
                        //the highest rating is the top player
                        int highestRank = playerRatings.First();

                        int poolRank = 0;
                        foreach (var rank in playerRatings)
                        {
                            poolRank += (-(int)ELORating.CalculateRatingChange(rank, highestRank, 30, 0f)); //adjustment to positive not negative
                        }
                        print("highestRank:" + highestRank + " poolRank:" + poolRank);
                        ProfilesManager.GetActiveProfile().PoolRank = poolRank;

                        // The active profile's MultiplayerRating is changed once, when entering
                        // this screen, by CalculateRatingChange against the top rating with the
                        // same arguments. The sign follows whatever that call returns.
                        ProfilesManager.GetActiveProfile().MultiplayerRating += (int)ELORating.CalculateRatingChange(ProfilesManager.GetActiveProfile().MultiplayerRating, highestRank, 30, 0f);
                    }
                }
            }

            // The objective label is shown only to non-spectators when no mission is running. In a
            // mission game, the MissionManager.IsRunning check below leaves the state instead.
            if (!GalaxyAtWarClient.IsSpectator && !MissionManager.IsRunning())
            {
                string objectiveStringKey = Loc.@get("inGameObjective_01");
                UIControl.RegisterControl("INGAME.OBJECTIVE", new MainMenuProfileLabel(new Rect(300, 200, 424, 50), objectiveStringKey, "InGame: Objective Label", true, true, Color.white, false, 0, 2f));
            }
        }
        if (GalaxyAtWarClient.ConnectionMode == EConnectionMode.Online_MultiPlayer && GalaxyAtWarClient.Instance.State == ClientState.Disconnected)
        {
            UIControl.DismissLayerGroup("INGAME");
            stateMachine.SwitchState(new StateMachine.State(state_droppedFromGame));
        }
        else if (!GalaxyAtWarClient.MasterClientPresent)
        {
            UIControl.DismissLayerGroup("INGAME");
            stateMachine.SwitchState(new StateMachine.State(state_masterClientLeftRoom));
        }
        else if (stateMachine.TimeInState > 7)
        {
            UIControl.DismissLayerGroup("INGAME");
            stateMachine.SwitchState(new StateMachine.State(state_InGame));
        }
        else if (MissionManager.IsRunning())
        {
            UIControl.DismissLayerGroup("INGAME");
            stateMachine.SwitchState(new StateMachine.State(state_InGame));
        }
    }

	/// <summary>
	/// Entry pauses the game timer, pushes an input blockade and builds the briefing panel. Exit
	/// resumes the timer, pops the blockade and starts the mission, so the push and pop stay paired
	/// and the mission begins only when the briefing is left.
	/// </summary>
	private void state_inMissionBriefing()
	{
		if (stateMachine.EnterState)
		{
            Debug.Log("state_inMissionBriefing");
            viewState = UIViewState.InGameObjectiveScreen;
            
            GalaxyAtWarTimer.Pause();
			GalaxyAtWarInput.PushBlockade();
            // Depth rises by 0.01 per layer: box 0, name labels 0.01, image 0.02, description
            // 0.03, Proceed button 0.04.
            float depth = 0;
            UIControl.RegisterControl("INGAME.BRIEFING", new MainMenuBox(new Rect(337, 150, 350, 468), depth));

            MissionInfo thisMission = MissionStorage.GetMissionInfoByName(GalaxyAtWarCore.missionName);            
            Texture2D mission_briefing_image = MissionStorage.GetSplashArtByName(thisMission.splashName);

            depth += 0.01f;
			
			// The title and mission number sit in their own group with order 3, so they draw above
			// the "INGAME.BRIEFING" controls.
			UIControl.SetLayerOrder("INGAME.BRIEFING_NAME", 3); //on top
			
			UIControl.RegisterControl("INGAME.BRIEFING_NAME", new MainMenuLabel(new Rect(407, 196, 350, 20), Loc.@get(thisMission.name), depth));
			// The mission number shown is the index plus one, so index 0 displays as mission 1.
			UIControl.RegisterControl("INGAME.BRIEFING_NAME", new MainMenuLabel(new Rect(615, 178, 350, 20), Loc.@get("mission") + " " + (MissionStorage.GetMissionIndex(thisMission.name) + 1), "MainMenu: Mission Description", depth));
			
            depth += 0.01f;
            UIControl.RegisterControl("INGAME.BRIEFING", new MainMenuTexture(new Rect(337 + 10, 157, 330, 143), mission_briefing_image, depth));
            depth += 0.01f;
            UIControl.RegisterControl("INGAME.BRIEFING", new MainMenuRichTextLabel(new Rect(342 + 10, 320, 320, 250), Loc.@get(thisMission.description), "MainMenu: Mission Description", depth));
            
            depth += 0.01f;
            // The button's condition lambda always returns true. Proceed dismisses both briefing
            // groups, then moves to waiting for the game start, which triggers this state's exit
            // block.
            UIControl.RegisterControl("INGAME.BRIEFING", new MainMenuButton(new Rect(337 + 10, 564, 330, 44), Loc.@get("proceed"), depth, () => { return true; }, new Action(() =>
            {
                UIControl.DismissLayerGroup("INGAME.BRIEFING");
				UIControl.DismissLayerGroup("INGAME.BRIEFING_NAME");
                stateMachine.SwitchState(new StateMachine.State(state_waitingForGameStart));
            })));

        }
        if (stateMachine.ExitState)
        {
            GalaxyAtWarTimer.Resume();
            GalaxyAtWarInput.PopBlockade();
            MissionManager.StartMission();
        }
    }

    /// <summary>
    /// Entry starts the master server connection and shows a status label.
    /// </summary>
    private void state_connectingToMasterServer()
    {
        if (stateMachine.EnterState)
        {
            viewState = UIViewState.ConnectingToMasterServerScreen;
            GameInstance.ConnectToMasterServer();
            UIControl.RegisterControl("MENU", new MainMenuProfileLabel(new Rect(420, 343, 184, 30), Loc.@get("connec_to_server"), "MainMenu: Status Label", true, true, Color.white, false, 0, 0));
        }

        // The lobby is entered only once ClientState is JoinedLobby and more than 2 seconds have
        // passed, so the label stays up at least that long. A disconnect is checked on every call
        // and can fire before 2 seconds.
        if (stateMachine.TimeInState > 2 && GameInstance.State == ClientState.JoinedLobby)
        {
            UIControl.DismissLayerGroup("MENU");
            stateMachine.SwitchState(new StateMachine.State(state_Lobby));
        }
        else if (GameInstance.State == ClientState.Disconnected)
        {
            UIControl.DismissLayerGroup("MENU");
            stateMachine.SwitchState(new StateMachine.State(state_cannotJoinLobby));
        }
    }

    /// <summary>
    /// The four error dialogs share one layout and each calls ConnectToMasterServer again on entry.
    /// Their only exit is OK, which goes to the main menu; none of them polls the connection. This
    /// one reports that the lobby could not be joined.
    /// </summary>
    private void state_cannotJoinLobby()
    {
        if (stateMachine.EnterState)
        {
            viewState = UIViewState.ConnectingToMasterServerScreen;
            GameInstance.ConnectToMasterServer();

            // Layout trace: the box is 324 by 170 at (350,300). The label is inset 10 to 304 wide,
            // and the second label sits 50 lower. The button's top is 300+170-50=420.
            Rect rectBox = new Rect(350, 300, 350 - 26, 170);
            Rect rectLabel = new Rect(rectBox.x + 10, rectBox.y + 10, rectBox.width - 20, 30);
            Rect rectButton = new Rect(rectBox.x + 10, (rectBox.y + rectBox.height) - 50, rectBox.width - 20, 40);

            UIControl.RegisterControl("MENU", new MainMenuBox(rectBox, 0));
            UIControl.RegisterControl("MENU", new MainMenuLabel(rectLabel, 0, () => Loc.@get("network_error")));
            rectLabel.y += 50;
            UIControl.RegisterControl("MENU", new MainMenuProfileLabel(rectLabel, Loc.@get("could_not_connect_to_server") + " \n " + Loc.@get("please_try_again_later"), "MainMenu: Status Label", true, true, Color.white, false, 0, 0));
            UIControl.RegisterControl("MENU", new MainMenuButton(rectButton, Loc.@get("ok"), 0, new System.Action(() =>
            {
                UIControl.DismissLayerGroup("MENU");
                stateMachine.SwitchState(new StateMachine.State(state_mainMenu));
            })));
        }
    }

    /// <summary>
    /// Same dialog as state_cannotJoinLobby, with the message key for a room that could not be
    /// created.
    /// </summary>
    private void state_cannotCreateRoom()
    {
        if (stateMachine.EnterState)
        {
            viewState = UIViewState.ConnectingToMasterServerScreen;
            GameInstance.ConnectToMasterServer();

            Rect rectBox = new Rect(350, 300, 350 - 26, 170);
            Rect rectLabel = new Rect(rectBox.x + 10, rectBox.y + 10, rectBox.width - 20, 30);
            Rect rectButton = new Rect(rectBox.x + 10, (rectBox.y + rectBox.height) - 50, rectBox.width - 20, 40);

            UIControl.RegisterControl("MENU", new MainMenuBox(rectBox, 0));
            UIControl.RegisterControl("MENU", new MainMenuLabel(rectLabel, 0, () => Loc.@get("network_error")));
            rectLabel.y += 50;
            UIControl.RegisterControl("MENU", new MainMenuProfileLabel(rectLabel, Loc.@get("could_not_create_room") + " \n " + Loc.@get("please_try_again_later"), "MainMenu: Status Label", true, true, Color.white, false, 0, 0));
            UIControl.RegisterControl("MENU", new MainMenuButton(rectButton, Loc.@get("ok"), 0, new System.Action(() =>
            {
                UIControl.DismissLayerGroup("MENU");
                stateMachine.SwitchState(new StateMachine.State(state_mainMenu));
            })));
        }
    }

    /// <summary>
    /// Same dialog again, with the message key for a room that could not be joined.
    /// </summary>
    private void state_cannotJoinRoom()
    {
        if (stateMachine.EnterState)
        {
            viewState = UIViewState.ConnectingToMasterServerScreen;
            GameInstance.ConnectToMasterServer();

            Rect rectBox = new Rect(350, 300, 350 - 26, 170);
            Rect rectLabel = new Rect(rectBox.x + 10, rectBox.y + 10, rectBox.width - 20, 30);
            Rect rectButton = new Rect(rectBox.x + 10, (rectBox.y + rectBox.height) - 50, rectBox.width - 20, 40);

            UIControl.RegisterControl("MENU", new MainMenuBox(rectBox, 0));
            UIControl.RegisterControl("MENU", new MainMenuLabel(rectLabel, 0, () => Loc.@get("network_error")));
            rectLabel.y += 50;
            UIControl.RegisterControl("MENU", new MainMenuProfileLabel(rectLabel, Loc.@get("could_not_join_room") + "\n " + Loc.@get("please_try_again_later"), "MainMenu: Status Label", true, true, Color.white, false, 0, 0));
            UIControl.RegisterControl("MENU", new MainMenuButton(rectButton, Loc.@get("ok"), 0, new System.Action(() =>
            {
                UIControl.DismissLayerGroup("MENU");
                stateMachine.SwitchState(new StateMachine.State(state_mainMenu));
            })));
        }
    }

    /// <summary>
    /// Same dialog, used when the connection to the server was lost while in the lobby.
    /// </summary>
    private void state_droppedFromLobby()
    {
        if (stateMachine.EnterState)
        {
            viewState = UIViewState.ConnectingToMasterServerScreen;
            GameInstance.ConnectToMasterServer();

            Rect rectBox = new Rect(350, 300, 350 - 26, 170);
            Rect rectLabel = new Rect(rectBox.x + 10, rectBox.y + 10, rectBox.width - 20, 30);
            Rect rectButton = new Rect(rectBox.x + 10, (rectBox.y + rectBox.height) - 50, rectBox.width - 20, 40);

            UIControl.RegisterControl("MENU", new MainMenuBox(rectBox, 0));
            UIControl.RegisterControl("MENU", new MainMenuLabel(rectLabel, 0, () => Loc.@get("network_error")));
            rectLabel.y += 50;
            UIControl.RegisterControl("MENU", new MainMenuProfileLabel(rectLabel, Loc.@get("connection_to_server_lost") + "\n " + Loc.@get("please_try_again_later"), "MainMenu: Status Label", true, true, Color.white, false, 0, 0));
            UIControl.RegisterControl("MENU", new MainMenuButton(rectButton, Loc.@get("ok"), 0, new System.Action(() =>
            {
                UIControl.DismissLayerGroup("MENU");
                stateMachine.SwitchState(new StateMachine.State(state_mainMenu));
            })));
        }
    }

    #endregion
}

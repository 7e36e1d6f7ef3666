/*
 * Builds and runs the in-game and single-player screens of the GameUI state machine. Each state
 * method is polled repeatedly: its EnterState branch registers controls once into named layer
 * groups ("INGAME", "MENU", "MAP"), and the rest of the body checks keys and game flags to choose
 * the next state. Setup leads to loading via state_singlePlayer. In game, state_InGame hands off
 * to pause, options, summary, mission-finished or network-error states, and pause and options
 * return to it. Every state that calls GalaxyAtWarInput.PushBlockade on entry pops it in its
 * ExitState branch. Every transition dismisses the current layer group before SwitchState, because
 * controls stay registered until dismissed.
 */
using System;
using System.Linq;
using ExitGames.Client.Photon.LoadBalancing;
using UnityEngine;

public partial class GameUI : MonoBehaviour
{
    /// <summary>
    /// Shows the game HUD. The controls are registered only on entry, so each return from pause
    /// re-registers them. This is why every exit path first dismisses the "INGAME" group.
    /// </summary>
    private void state_InGame()
    {
        if (stateMachine.EnterState)
        {
            viewState = UIViewState.InGameScreen;

            // No HUD is built for an online game that is already disconnected. The disconnect
            // check further down then switches to state_droppedFromGame on the same call.
            if(GalaxyAtWarClient.ConnectionMode != EConnectionMode.Online_MultiPlayer ||
               GalaxyAtWarClient.Instance.State != ClientState.Disconnected)
            {
                
                // The styles are looked up once on entry and captured by the HUD lambdas below.
                // They are shared objects, so a lambda that changes one must put it back.
                GUIStyle statusLabelStyle = UIControl.Skin.GetStyle("MainMenu: Status Label");
                GUIStyle inGameFloatingHudStyle = UIControl.Skin.GetStyle("Ingame: Floating Hud");
                GUIStyle inGameFloatingHudLabelStyle = UIControl.Skin.GetStyle("Ingame: Floating Hud Label");
                GUIStyle inGameSpeedButtonStyle = UIControl.Skin.GetStyle("InGame: SpeedButton");

                // These two sizes are captured by every HUD closure and define the slot grid. For
                // example, the menu button sits at x = Screen.width - 60 and is 24 pixels tall.
                int buttonHeight = 24;
                int buttonWidth = 60;
            
                // The rectangle is a lambda, so it is re-evaluated when drawn and follows screen
                // resizes. Clicking dismisses the HUD and opens the pause menu, which later
                // re-enters state_InGame and rebuilds the HUD.
                UIControl.RegisterControl("INGAME", new FloatingButton(() => new Rect(Screen.width - buttonWidth, 0, buttonWidth, buttonHeight), Loc.Get("menu"), 0.0f, () =>
                {                
                    UIControl.DismissLayerGroup("INGAME");
                    stateMachine.SwitchState(state_InGamePause);
                }));

                if (GalaxyAtWarClient.ConnectionMode == EConnectionMode.Online_MultiPlayer)
                {
                    // Traffic stats are switched on just before adding the HUD that reads
                    // loadBalancingPeer.RoundTripTime.
                    GalaxyAtWarClient.Instance.loadBalancingPeer.TrafficStatsEnabled = true;

                    // This latency readout sits near the bottom-right corner, 225 pixels in from
                    // the right edge, in a 150x20 box.
                    UIControl.RegisterControl("INGAME", new FloatingHud(0.0f, 
                                                                        () => new Rect(Screen.width - 225, Screen.height - 20, 150, 20),
                                                                        (rect) =>
                                                                          {
                                                                              Color color = Color.white;
                                                                              // The colour thresholds are above 500 ms for red,
                                                                              // 151 to 500 ms for yellow, and white otherwise. A
                                                                              // round trip of 200 ms shows yellow, and 150 ms
                                                                              // stays white.
                                                                              if (GalaxyAtWarClient.Instance.loadBalancingPeer.RoundTripTime > 500)
                                                                              {
                                                                                  color = Color.red;
                                                                              }
                                                                              else if (GalaxyAtWarClient.Instance.loadBalancingPeer.RoundTripTime > 150)
                                                                              {
                                                                                  color = Color.yellow;
                                                                              }

                                                                              // The alpha is lowered to 0.6 so the readout stays
                                                                              // faint over the game view.
                                                                              color.a = 0.6f;


                                                                              // The alignment is switched to right-aligned only
                                                                              // for this print and restored afterwards. Other
                                                                              // controls using "MainMenu: Status Label" would
                                                                              // otherwise inherit MiddleRight.
                                                                              TextAnchor oldAnchor = statusLabelStyle.alignment;
                                                                              statusLabelStyle.alignment = TextAnchor.MiddleRight;
                                                                              Utilities.PrintOutlineString(rect,
                                                                                                           string.Format("{0} ms [{1}]",
                                                                                                                           GalaxyAtWarClient.Instance.loadBalancingPeer.RoundTripTime,
                                                                                                                           GalaxyAtWarClient.IsMasterClient ? Loc.Get("host") : Loc.Get("client")),
                                                                                                           color, statusLabelStyle);
                                                                              statusLabelStyle.alignment = oldAnchor;

                                                                          }));

                }

                // This is the top-left strip. With ShowOwnership on it is 60 * 8 + 30 = 510 pixels
                // wide; otherwise it only covers the 60-pixel command-point slot.
                UIControl.RegisterControl("INGAME", new FloatingHud(0.0f, () => new Rect(0, 0, GalaxyAtWarDebug.ShowOwnership ? buttonWidth * 8 + 30 : buttonWidth, buttonHeight),
                                                                      (rect) =>
                                                                        {
                                                                            // Spectators skip the command-point slot. They still
                                                                            // get the ownership columns through the check below.
                                                                            if (!GalaxyAtWarClient.IsSpectator)
                                                                            {
                                                                                Color teamColor = GalaxyAtWarVisualizator.GetActorColor(GalaxyAtWarClient.LocalHumanActorID);


                                                                                Color usageColor = Color.white;
                                                                                // The usage text turns red when
                                                                                // CommandPointsEfficiency drops below 1.0. At
                                                                                // exactly 1.0 it stays white.
                                                                                if (GalaxyAtWarClient.LocalHumanActor.CommandPointsEfficiency < 1.0f)
                                                                                {
                                                                                    usageColor = Color.red;
                                                                                }

                                                                                // GUI.color is global immediate-mode state. It tints
                                                                                // the box and the supply icon here and is reset to
                                                                                // white once the readout is drawn, so later drawing
                                                                                // is not tinted.
                                                                                GUI.color = teamColor;

                                                                                // The empty box carries TooltipSystem.GuiTooltip as
                                                                                // its tooltip. The listener ties hovering over it to
                                                                                // the "ViewCommandPoints" key.
                                                                                TooltipSystem.OnGUI_TooltipListener(() => GUI.Box(new Rect(rect.x, rect.y, buttonWidth, buttonHeight), new GUIContent(string.Empty, TooltipSystem.GuiTooltip), inGameFloatingHudStyle), "ViewCommandPoints");

                                                                                GUI.DrawTexture(new Rect(rect.x + 5, rect.y + 4, supplyIcon.width, supplyIcon.height), supplyIcon);
                                                                                // The text is usage/total, for example "12/20". Its
                                                                                // colour comes from the efficiency check above.
                                                                                Utilities.PrintOutlineString(new Rect(rect.x + 30, rect.y + 2, 50, 20), GalaxyAtWarClient.LocalHumanActor.CommandPointsUsage + "/" + GalaxyAtWarClient.LocalHumanActor.CommandPoints, usageColor, inGameFloatingHudLabelStyle);
                                                                                GUI.color = Color.white;
                                                                            }

                                                                            // Three column groups follow: planets, fleets and
                                                                            // defences. Each group has a tooltip box followed by
                                                                            // one icon and number per actor.
                                                                            if (GalaxyAtWarDebug.ShowOwnership || GalaxyAtWarClient.IsSpectator)
                                                                            {
                                                                                // The groups start 30 pixels to the right of the
                                                                                // command-point slot, whether or not that slot was
                                                                                // drawn.
                                                                                float placeCoord = rect.x + buttonWidth + 30;
                                                                                int numActors = GalaxyAtWarClient.Instance.Actors.Keys.Count;
                                                                                
                                                                                 // Each tooltip box is 44 pixels per actor wide,
                                                                                 // while the content inside uses 10 pixels of padding
                                                                                 // plus 40 per actor. With 4 actors the box spans 176
                                                                                 // pixels, the content ends at 170, and the next box
                                                                                 // starts at 180.
                                                                                 TooltipSystem.OnGUI_TooltipListener(() => GUI.Box(new Rect(placeCoord, rect.y, numActors * 44, buttonHeight), new GUIContent(string.Empty, TooltipSystem.GuiTooltip), inGameFloatingHudStyle), "ViewPlanetCount");
                                                                                placeCoord += 10;

                                                                                // Actors are taken by position from Actors.Keys. The
                                                                                // same traversal is used in all three loops, so an
                                                                                // actor keeps the same column in each group.
                                                                                for (int index = 0; index < GalaxyAtWarClient.Instance.Actors.Keys.Count; index++)
                                                                                {
                                                                                    GalaxyAtWarActor actor = GalaxyAtWarClient.Instance.GetActorById(GalaxyAtWarClient.Instance.Actors.Keys.ElementAt(index));

                                                                                    // The icon is tinted in the actor's colour and the
                                                                                    // tint is cleared before the number is printed, so
                                                                                    // the numbers are always white.
                                                                                    GUI.color = actor.MyColor;

                                                                                    GUI.DrawTexture(new Rect(placeCoord + 2, rect.y + 8, planetIcon.width, planetIcon.height), planetIcon);
                                                                                    GUI.color = Color.white;
                                                                                    Utilities.PrintOutlineString(new Rect(placeCoord + 16, rect.y + 2, 50, 20), actor.CommandPointsProvidedByPlanets.ToString(), Color.white, inGameFloatingHudLabelStyle);

                                                                                    // The step is 60 - 60 / 3 = 40 pixels with integer
                                                                                    // division. This matches the 40 pixels per actor
                                                                                    // assumed above.
                                                                                    placeCoord += buttonWidth - (buttonWidth / 3);
                                                                                }

                                                                                // A 10-pixel gap separates the groups, and another
                                                                                // 10 pixels of padding opens the next box.
                                                                                placeCoord += 10;
                                                                                TooltipSystem.OnGUI_TooltipListener(() => GUI.Box(new Rect(placeCoord, rect.y, numActors * 44, buttonHeight), new GUIContent(string.Empty, TooltipSystem.GuiTooltip), inGameFloatingHudStyle), "ViewFleetCount");
                                                                                placeCoord += 10;

                                                                                for (int index = 0; index < GalaxyAtWarClient.Instance.Actors.Keys.Count; index++)
                                                                                {
                                                                                    GalaxyAtWarActor actor = GalaxyAtWarClient.Instance.GetActorById(GalaxyAtWarClient.Instance.Actors.Keys.ElementAt(index));

                                                                                    GUI.color = actor.MyColor;

                                                                                    // Fleet icons are drawn at placeCoord with no +2
                                                                                    // offset and 5 pixels down. This lines them up
                                                                                    // differently from the planet icons, while the
                                                                                    // number still goes at +16.
                                                                                    GUI.DrawTexture(new Rect(placeCoord, rect.y + 5, fleetIcon.width, fleetIcon.height), fleetIcon);
                                                                                    GUI.color = Color.white;
                                                                                    Utilities.PrintOutlineString(new Rect(placeCoord + 16, rect.y + 2, 50, 20), actor.FleetCount.ToString(), Color.white, inGameFloatingHudLabelStyle);

                                                                                    placeCoord += buttonWidth - (buttonWidth / 3);
                                                                                }

                                                                                placeCoord += 10;
                                                                                TooltipSystem.OnGUI_TooltipListener(() => GUI.Box(new Rect(placeCoord, rect.y, numActors * 44, buttonHeight), new GUIContent(string.Empty, TooltipSystem.GuiTooltip), inGameFloatingHudStyle), "ViewDefenceCount");
                                                                                placeCoord += 10;

                                                                                for (int index = 0; index < GalaxyAtWarClient.Instance.Actors.Keys.Count; index++)
                                                                                {
                                                                                    GalaxyAtWarActor actor = GalaxyAtWarClient.Instance.GetActorById(GalaxyAtWarClient.Instance.Actors.Keys.ElementAt(index));

                                                                                    GUI.color = actor.MyColor;

                                                                                    // Defence icons use a 6-pixel vertical offset. Apart
                                                                                    // from that, the layout is the same as the fleet
                                                                                    // column.
                                                                                    GUI.DrawTexture(new Rect(placeCoord, rect.y + 6, defenceIcon.width, defenceIcon.height), defenceIcon);
                                                                                    GUI.color = Color.white;
                                                                                    Utilities.PrintOutlineString(new Rect(placeCoord + 16, rect.y + 2, 50, 20), actor.DefenceCount.ToString(), Color.white, inGameFloatingHudLabelStyle);

                                                                                    placeCoord += buttonWidth - (buttonWidth / 3);
                                                                                }
                                                                            }
                                                                        }));

                if (GalaxyAtWarClient.ConnectionMode == EConnectionMode.Online_MultiPlayer)
                {
                    // This control is anchored to the bottom-right 60x24 slot and draws the
                    // players-online icon there for non-spectators.
                    UIControl.RegisterControl("INGAME", new FloatingHud(0.0f, () => new Rect(Screen.width - buttonWidth, Screen.height - buttonHeight, 510, buttonHeight),
                                                                          (rect) =>
                                                                          {
                                                                              if (!GalaxyAtWarClient.IsSpectator)
                                                                              {
                                                                                  // The tooltip box covers the 60-pixel slot and uses
                                                                                  // the "ViewPlayersOnline" key.
                                                                                  TooltipSystem.OnGUI_TooltipListener(() => GUI.Box(new Rect(rect.x, rect.y, buttonWidth, buttonHeight), new GUIContent(string.Empty, TooltipSystem.GuiTooltip), inGameFloatingHudStyle), "ViewPlayersOnline");
                                                                                  GUI.DrawTexture(new Rect(rect.x, rect.y, playersColorIcon.width, playersColorIcon.height), playersColorIcon);
                                                                              }
                                                                          }));
                }

                // The speed selector is a 90-pixel strip placed directly left of the menu button,
                // at x = Screen.width - 150.
                UIControl.RegisterControl("INGAME", new FloatingHud(0.0f, () => new Rect(Screen.width - buttonWidth - buttonWidth * 1.5f, 0, buttonWidth * 1.5f, buttonHeight),
                                                                      (rect) =>
                                                                      {
                                                                          // Spectators get no speed buttons at all. The early
                                                                          // return happens before any GUI call.
                                                                          if (GalaxyAtWarClient.IsSpectator)
                                                                          {
                                                                              return;
                                                                          }

                                                               
                                                                          // The strip is cut into three 30-pixel buttons.
                                                                          // rect.x moves 30 pixels after each one. On a
                                                                          // 1280-pixel screen the buttons sit at x = 1130,
                                                                          // 1160 and 1190, and the menu button at 1220.
                                                                          rect.width = buttonWidth / 2;
                                                                          for (int i = 0; i < 3; ++i)
                                                                          {
                                                                              if (!GalaxyAtWarClient.IsSpectator)
                                                                              {
                                                                                  // The loop index doubles as the speed value. Button
                                                                                  // i sets GameSpeedIndex to (ESpeedIndex)i, so the
                                                                                  // enum's first three values must map to 0, 1 and 2.
                                                                                  if (GUI.Button(rect, string.Empty, inGameSpeedButtonStyle))
                                                                                  {
                                                                                      GalaxyAtWarInput.StartGUIAction();
                                                                                      GalaxyAtWarClient.Instance.GameSpeedIndex = (GalaxyAtWarClient.ESpeedIndex)i;
                                                                                  }

                                                                                  // The arrow of the active speed is drawn at alpha
                                                                                  // 0.7 and the others at 0.4.
                                                                                  GUI.color = new Color(1,
                                                                                                        1,
                                                                                                        1,
                                                                                                        i == (int)GalaxyAtWarClient.Instance.GameSpeedIndex ?
                                                                                                        0.7f : 0.4f);

                                                                                  // speedArrows is indexed by the loop index, so it
                                                                                  // needs at least three textures.
                                                                                  Texture2D speedArrowTexture = GalaxyAtWarVisualizator.Instance.speedArrows[i];
                                                                                  // The arrow is centred in the button. For a 30-pixel
                                                                                  // button and a 16-pixel texture it starts 7 pixels
                                                                                  // in.
                                                                                  GUI.DrawTexture(new Rect(rect.x + rect.width / 2 - speedArrowTexture.width / 2,
                                                                                                           rect.y + rect.height / 2 - speedArrowTexture.height / 2,
                                                                                                           speedArrowTexture.width,
                                                                                                           speedArrowTexture.height),
                                                                                                  speedArrowTexture);


                                                                                  GUI.color = Color.white;

                                                                                  // For each speed, every non-spectator player whose
                                                                                  // SpeedIndex property equals i gets a 2-pixel colour
                                                                                  // strip at the button's left edge. The strips are
                                                                                  // stacked rightwards, so two players on speed 1
                                                                                  // produce strips at x and x + 2.
                                                                                  if (GameInstance.CurrentRoom != null)
                                                                                  {
                                                                                      Rect speedPlayerRect = rect;
                                                                                      speedPlayerRect.width = 2;

                                                                                      foreach (GalaxyAtWarPlayer player in GameInstance.CurrentRoom.Players.Values)
                                                                                      {
                                                                                          if (player.IsSpectator)
                                                                                          {
                                                                                              continue;
                                                                                          }

                                                                                          if (player.GetProperty<int>(EPlayerProperties.SpeedIndex) != i)
                                                                                          {
                                                                                              continue;
                                                                                          }

                                                                                          // The strip colour comes from the player's actor ID,
                                                                                          // matching the team colours used elsewhere in the
                                                                                          // HUD.
                                                                                          GUI.color = GalaxyAtWarVisualizator.GetActorColor(player.Actor.ID);
                                                                                          GUI.DrawTexture(speedPlayerRect, GalaxyAtWarVisualizator.Instance.whitePixel);
                                                                                          GUI.color = Color.white;
                                                                                          speedPlayerRect.x += 2;
                                                                                      }
                                                                                  }
                                                                              }
                                                                              rect.x += buttonWidth / 2;
                                                                          }
                                                                      }));
            }

        }

        // The 0.3-second guard stops the Escape release that closed the pause menu from reopening
        // it once control has returned here.
        if (Input.GetKeyUp(KeyCode.Escape) && stateMachine.TimeInState > 0.3f)
        {
            UIControl.DismissLayerGroup("INGAME");
            stateMachine.SwitchState(state_InGamePause);
        }

        // The checks run in a fixed order: an online disconnect wins over game end, and game end
        // wins over minimising. Each branch dismisses the HUD before switching state.
        if (GalaxyAtWarClient.ConnectionMode == EConnectionMode.Online_MultiPlayer && GalaxyAtWarClient.Instance.State == ClientState.Disconnected)
        {
            UIControl.DismissLayerGroup("INGAME");
            stateMachine.SwitchState(state_droppedFromGame);
        }
        else if (GalaxyAtWarClient.IsGameFinished || GalaxyAtWarClient.IsDefeated)
        {
            UIControl.DismissLayerGroup("INGAME");
            // A running mission goes to the mission result screen. Any other finished or defeated
            // game goes to the summary screen.
            if(MissionManager.IsRunning())
            {
                stateMachine.SwitchState(state_inGameMissionFinished);                
            }
            else
            {
                stateMachine.SwitchState(state_summaryScreen);
            }
        }
        else if (GalaxyAtWarClient.ConnectionMode == EConnectionMode.Offline_SinglePlayer && isMinimized)
        {
            // Only offline single-player games pause when the window is minimised. Entering
            // state_InGamePause is also what stops the game timer in that mode.
            UIControl.DismissLayerGroup("INGAME");
            stateMachine.SwitchState(state_InGamePause);
        }
    }

    /// <summary>
    /// Shows a network error after losing an online game. It starts reconnecting to the master
    /// server on entry, and its OK button fades to black before going to the main menu.
    /// </summary>
    private void state_droppedFromGame()
    {
        if (stateMachine.EnterState)
        {
            // Depth 100 here is reset to -100 on exit. This lifts the fade layer while the error
            // box is shown.
            FadeController.SetDepth(100);
            // Input to the game is blocked while this state is active. The matching PopBlockade is
            // in the ExitState branch.
            GalaxyAtWarInput.PushBlockade();

            viewState = UIViewState.ConnectingToMasterServerScreen;
            GameInstance.ConnectToMasterServer();

            // The box is 324x170 at (350, 300). The title sits 10 pixels inside it, and the
            // button's top edge is 50 pixels above the box's bottom edge, at y = 420.
            Rect box = new Rect(350, 300, 648 / 2, 340 / 2);
            Rect labelRect = new Rect(box.x + 10, box.y + 10, box.width - 20, 30);
            Rect buttonRect = new Rect(box.x + 10, box.y + box.height - 50, box.width - 20, 40);

            UIControl.RegisterControl("MENU", new MainMenuBox(box, 0));
            UIControl.RegisterControl("MENU", new MainMenuLabel(labelRect, 0, new Func<string>(() =>
            {
                return "NETWORK ERROR";
            })));

            // The message label reuses labelRect moved 50 pixels down, below the title.
            labelRect.y += 50;
            UIControl.RegisterControl("MENU", new MainMenuProfileLabel(labelRect, string.Concat(Loc.Get("disconnected_from_the_game"), " \n ", Loc.Get("please_check_your_internet_connection")), "MainMenu: Status Label"));
            UIControl.RegisterControl("MENU", new MainMenuButton(buttonRect, Loc.Get("ok"), 0, () =>
                {
                    UIControl.DismissLayerGroup("MENU");
                    // The state switch is deferred until the fade to black finishes, so the main
                    // menu is entered behind a black screen.
                    FadeController.FadeToBlack(() => stateMachine.SwitchState(state_mainMenu));
                }));
        }

        if (stateMachine.ExitState)
        {
            FadeController.SetDepth(-100);
            GalaxyAtWarInput.PopBlockade();
            // The timer is resumed unconditionally here, unlike the pause and options states,
            // which resume it only offline.
            GalaxyAtWarTimer.Resume();
            // Leaving goes through _cleanupAndFadeFromBlack, after the blockade and timer are
            // restored.
            _cleanupAndFadeFromBlack();
        }
    }

    /// <summary>
    /// Handles a spectator who has left the room. It blocks input and fades to black straight into
    /// the main menu, with no screen of its own besides the view state.
    /// </summary>
    private void state_spectatorLeft()
    {
        if(stateMachine.EnterState)
        {
            GalaxyAtWarInput.PushBlockade();
            viewState = UIViewState.SpectatorLeftScreen;
            // The main-menu switch runs from the fade callback. ExitState then pops the blockade
            // and calls the cleanup.
            FadeController.FadeToBlack(() => stateMachine.SwitchState(state_mainMenu));
        }
        if(stateMachine.ExitState)
        {
            GalaxyAtWarInput.PopBlockade();
            _cleanupAndFadeFromBlack();
        }
    }

    /// <summary>
    /// Shows the pause menu. Offline the game timer is paused; online it keeps running and only the
    /// local view is blocked.
    /// </summary>
    private void state_InGamePause()
    {
        if (stateMachine.EnterState)
        {
            viewState = UIViewState.InGamePauseScreen;
            if (GalaxyAtWarClient.ConnectionMode == EConnectionMode.Offline_SinglePlayer)
            {
                GalaxyAtWarTimer.Pause();
            }
            // The tactical selection is released before input is blocked, so no selection is left
            // active under the menu.
            GalaxyAtWarTacticalView.ReleaseSelection();
            GalaxyAtWarInput.PushBlockade();

            // Rows are 55 pixels apart, and each later row's appear delay grows by 0.1. The label
            // is at y = 200, Resume at 255 and Options at 310. The last button gets an extra half
            // step, putting it at 392.5.
            Vector2 buttonSize = new Vector2(340, 50);
            float labelOffset = 55.0f;
            float offset = 0.1f;

            float paramX = 342;
            float paramY = 200;

            UIControl.RegisterControl("MENU", new MainMenuLabel(new Rect(paramX, paramY, buttonSize.x, buttonSize.y), offset, () => "SPACECOM"));
            paramY += labelOffset;
            offset += 0.1f;
            // Resume dismisses the menu and re-enters state_InGame, which rebuilds its HUD on
            // entry.
            UIControl.RegisterControl("MENU", new MainMenuButton(new Rect(paramX, paramY, buttonSize.x, buttonSize.y), Loc.Get("resume"), offset, () =>
                {
                    UIControl.DismissLayerGroup("MENU");
                    stateMachine.SwitchState(state_InGame);
                }));

            paramY += labelOffset;
            offset += 0.1f;
            // Going to options runs this state's ExitState first, so offline the timer resumes and
            // is paused again by state_InGameOptions on entry.
            UIControl.RegisterControl("MENU", new MainMenuButton(new Rect(paramX, paramY, buttonSize.x, buttonSize.y), Loc.Get("options"), offset, () =>
                {
                    UIControl.DismissLayerGroup("MENU");
                    stateMachine.SwitchState(state_InGameOptions);
                }));

            paramY += labelOffset * 1.5f;
            offset += 0.1f;

            // Spectators get an Exit button and players get Surrender in the same slot.
            if (GalaxyAtWarClient.IsSpectator)
            {
                UIControl.RegisterControl("MENU", new MainMenuButton(new Rect(paramX, paramY, buttonSize.x, buttonSize.y), Loc.Get("exit"), offset, () =>
                {
                    UIControl.DismissLayerGroup("MENU");
                    if (GalaxyAtWarClient.ConnectionMode == EConnectionMode.Online_MultiPlayer)
                    {
                        // The switch to state_spectatorLeft happens only when OpLeaveRoom returns
                        // true. Offline, the button only dismisses the menu.
                        if (GalaxyAtWarClient.Instance.OpLeaveRoom())
                        {
                            stateMachine.SwitchState(state_spectatorLeft);
                        }
                    }
                }));
            }
            else
            {
                UIControl.RegisterControl("MENU", new MainMenuButton(new Rect(paramX, paramY, buttonSize.x, buttonSize.y), Loc.Get("surrender"), offset, () =>
                {
                    UIControl.DismissLayerGroup("MENU");
                    if (GalaxyAtWarClient.ConnectionMode == EConnectionMode.Online_MultiPlayer)
                    {
                        // The master client applies the surrender itself. Any other client sends a
                        // "MultiOrderLeaveGame" message, hashed with Hash64bit, to the master
                        // client with its actor ID.
                        if (GalaxyAtWarClient.IsMasterClient)
                        {
                            GalaxyAtWarCore.MasterClient_Surrender(GalaxyAtWarClient.LocalHumanActorID);
                        }
                        else
                        {
                            GalaxyAtWarClient.Instance.SendMultiMessage(GalaxyAtWarClient.MasterClientId, Utilities.Hash64bit("MultiOrderLeaveGame"), GalaxyAtWarClient.LocalHumanActorID);
                        }
                    }
                    else
                    {
                        // Offline, the local game applies the surrender directly, the same way the
                        // master client does online.
                        GalaxyAtWarCore.MasterClient_Surrender(GalaxyAtWarClient.LocalHumanActorID);
                    }
                    // After surrendering the player goes back to state_InGame. Its IsDefeated and
                    // IsGameFinished checks then decide which result screen follows.
                    stateMachine.SwitchState(state_InGame);

                }));
            }
        }

        // Escape works the same as Resume. The 0.3-second guard mirrors the one in state_InGame,
        // so a single key release cannot bounce between the two states.
        if ((Input.GetKeyUp(KeyCode.Escape) && stateMachine.TimeInState > 0.3f))
        {
            UIControl.DismissLayerGroup("MENU");
            stateMachine.SwitchState(state_InGame);
        }


        // The exit restores what entry changed: the input blockade, and offline the game timer.
        if (stateMachine.ExitState)
        {
            GalaxyAtWarInput.PopBlockade();
            if (GalaxyAtWarClient.ConnectionMode == EConnectionMode.Offline_SinglePlayer)
            {
                GalaxyAtWarTimer.Resume();
            }
        }
    }

    /// <summary>
    /// Shows the in-game options. Edits collect in newSettings and are committed only by Apply. The
    /// volume sliders also change SoundsManager levels live, and Back does not revert those.
    /// </summary>
    private void state_InGameOptions()
    {
        if (stateMachine.EnterState)
        {
            viewState = UIViewState.InGameOptionScreen;
            if (GalaxyAtWarClient.ConnectionMode == EConnectionMode.Offline_SinglePlayer)
            {
                GalaxyAtWarTimer.Pause();
            }
            GalaxyAtWarInput.PushBlockade();

            // The slider and toggle callbacks below write into this newSettings object. The active
            // settings change only at SetSettings under Apply.
            Settings newSettings = new Settings(SettingsManager.GetSettings());

            Vector2 buttonSize = new Vector2(340, 50);
            float labelOffset = 55.0f;
            float offset = 0.1f;

            float paramX = 342;
            float paramY = 200;

            UIControl.RegisterControl("MENU", new MainMenuLabel(new Rect(paramX, paramY, buttonSize.x, buttonSize.y), offset, () => Utilities.CapitilizeString(Loc.Get("options"))));
            paramY += labelOffset;
            offset += 0.1f;


            // The first lambda gives the slider its starting index: the position of the saved
            // width and height in Resolutions, or 0 when the saved resolution is not listed.
            UIControl.RegisterControl("MENU", new MainMenuResolutionSlider(new Rect(paramX, paramY, buttonSize.x, buttonSize.y), Loc.Get("resolution"), offset, () =>
                {
                    int width = SettingsManager.GetSettings().resolutionWidth;
                    int height = SettingsManager.GetSettings().resolutionHeight;

                    for (int i = 0; i < MainMenuResolutionSlider.Resolutions.Length; ++i)
                    {
                        // Both height and width must match. For example, a saved 1920x1080 matches
                        // only an entry with exactly those values.
                        if (MainMenuResolutionSlider.Resolutions[i].height == height &&
                            MainMenuResolutionSlider.Resolutions[i].width == width)
                        {
                            return i;
                        }
                    }

                    return 0;
                }, (res) =>
                    {
                        newSettings.resolutionWidth = res.width;
                        newSettings.resolutionHeight = res.height;
                    }));

            paramY += labelOffset;
            offset += 0.1f;


            // The toggle starts from ResolutionController.IsFullScreen(), the current window
            // state, rather than the saved isFullscreen value.
            UIControl.RegisterControl("MENU", new MainMenuFullscreenToggle(new Rect(paramX, paramY, buttonSize.x, buttonSize.y), Loc.Get("fullscreen"), offset, ResolutionController.IsFullScreen(), (v) =>
                {
                    newSettings.isFullscreen = v;
                }));

            paramY += labelOffset;
            offset += 0.1f;

            UIControl.RegisterControl("MENU", new MainMenuVolumeSlider(new Rect(paramX, paramY, buttonSize.x, buttonSize.y), Loc.Get("music_volume"), offset, SettingsManager.GetSettings().musicVolume, (v) =>
                {
                    newSettings.musicVolume = v;
                    // Music volume is applied immediately so the change can be heard while the
                    // slider moves.
                    SoundsManager.SetMusicVolume(v);
                }));
            paramY += labelOffset;
            offset += 0.1f;

            UIControl.RegisterControl("MENU", new MainMenuVolumeSlider(new Rect(paramX, paramY, buttonSize.x, buttonSize.y), Loc.Get("sound_volume"), offset, SettingsManager.GetSettings().soundVolume, (v) =>
                {
                    newSettings.soundVolume = v;

                    SoundsManager.SetSoundVolume(v);
                    // Each change of the sound slider plays a test sound at the new level. The
                    // single-instance trigger is used for it.
                    SoundsManager.TriggerOneShotSingleInstanceEvent("Options:SoundVolumeTest");
                }));
            paramY += labelOffset;
            offset += 0.1f;

            // Back and Apply share the last row, each 165 pixels wide. Apply starts at paramX +
            // 175, leaving a 10-pixel gap.
            UIControl.RegisterControl("MENU", new MainMenuButton(new Rect(paramX, paramY, buttonSize.x / 2 - 5, buttonSize.y), Loc.Get("back"), offset,
                delegate
                {
                    UIControl.DismissLayerGroup("MENU");
                    stateMachine.SwitchState(state_InGamePause);
                }));

            UIControl.RegisterControl("MENU", new MainMenuButton(new Rect(paramX + buttonSize.x / 2 + 5, paramY, buttonSize.x / 2 - 5, buttonSize.y), Loc.Get("apply"), offset,
                delegate
                {
                    // The settings are committed before the menu is dismissed. The pause state is
                    // then re-entered.
                    SettingsManager.SetSettings(newSettings);
                    UIControl.DismissLayerGroup("MENU");
                    stateMachine.SwitchState(state_InGamePause);
                }));
        }

        if (stateMachine.ExitState)
        {
            GalaxyAtWarInput.PopBlockade();
            if (GalaxyAtWarClient.ConnectionMode == EConnectionMode.Offline_SinglePlayer)
            {
                GalaxyAtWarTimer.Resume();
            }
        }
    }

    /// <summary>
    /// Sets up a single-player game: the player slot, one difficulty row per AI slot, the map
    /// description, and Change map, Back and Start buttons.
    /// </summary>
    private void state_singlePlayer()
    {
        if (stateMachine.EnterState)
        {
            viewState = UIViewState.SinglePlayerScreen;
            SoundsManager.TriggerOneShotEvent("Menu:TransitionIn");

            // The map name and description come from the standard map at
            // selectedSinglePlayerMapIndex. The description is a localisation key passed through
            // Loc.Get.
            selectedMapName = MapStorage.GetMapInfo(selectedSinglePlayerMapIndex, MapStorage.EMapType.Standard).name;
            selectedMapDesc = Loc.Get(MapStorage.GetMapInfo(selectedSinglePlayerMapIndex, MapStorage.EMapType.Standard).description);

            GalaxyAtWarCore.mapName = selectedMapName;
            // mapName is set and missionName is cleared, so the game started here is a plain map
            // game rather than a mission.
            GalaxyAtWarCore.missionName = null;

            // Each later group of controls gets 0.01 more delay, so the controls appear one after
            // another.
            float delay = 0;

            UIControl.RegisterControl("MENU", new MainMenuBox(new Rect(150, 150, 350, 468), delay));
            UIControl.RegisterControl("MENU", new MainMenuBox(new Rect(524, 150, 350, 468), delay));

            delay += 0.01f;
            UIControl.RegisterControl("MENU", new MainMenuLabel(new Rect(150, 160, 350, 20), delay, () => Loc.Get("players")));
   
   
            // The client is put in offline single-player mode before the AI slots are built. There
            // is one slot fewer than GameMaxPlayersCount, because the local profile takes the
            // first place.
            GalaxyAtWarClient.Instance.SetConnectionMode(EConnectionMode.Offline_SinglePlayer);
            difficultyDescriptors = new DifficultyDescriptor[GalaxyAtWarClient.GameMaxPlayersCount - 1];

            delay += 0.01f;
            UIControl.RegisterControl("MENU", new MainMenuSinglePlayerBox(new Rect(160, 200, 330, 40), ProfilesManager.GetActiveProfileNick(), delay));

            float buttonDifficultypos = 250f;
            for (int i = 0; i < difficultyDescriptors.Length; i++)
            {
                // idx is a per-iteration copy, so each arrow's callback changes its own row rather
                // than the final loop value.
                int idx = i; // local variable for capture
                difficultyDescriptors[idx] = new DifficultyDescriptor();
                // AI actor IDs start at 4. With three slots they are 4, 5 and 6.
                difficultyDescriptors[idx].actorId = (ActorId)(4 + i);

                delay += 0.01f;
                UIControl.RegisterControl("MENU", new MainMenuCustomButton(
                    new Rect(160, buttonDifficultypos, 29, 40),
                    Skin.GetStyle("MainMenu: Left Arrow"),
                    string.Empty,
                    null,
                    delay,
                    () =>
                        {
                            // The left arrow clamps at -1, the value that the start button's
                            // predicate treats as an unused slot. With a maximum of 3, pressing
                            // left on 0 gives -1, and pressing it again stays at -1.
                            int index = Mathf.Clamp(difficultyDescriptors[idx].difficultyIndex - 1, -1, AIManager.GetMaxDifficultyIndex());
                            if (index != difficultyDescriptors[idx].difficultyIndex)
                            {
                                difficultyDescriptors[idx].difficultyIndex = index;
                            }
                        }
                    ));
                // The difficulty box receives the descriptor object itself, so it reflects index
                // changes made by the arrows.
                UIControl.RegisterControl("MENU", new MainMenuDifficultyBox(new Rect(195, buttonDifficultypos, 260, 40), difficultyDescriptors[idx], delay));

                UIControl.RegisterControl("MENU", new MainMenuCustomButton(
                    new Rect(461, buttonDifficultypos, 29, 40),
                    Skin.GetStyle("MainMenu: Right Arrow"),
                    string.Empty,
                    null,
                    delay,
                    () =>
                        {
                            // The right arrow clamps from 0 up to
                            // AIManager.GetMaxDifficultyIndex(). Pressing it on an unused slot
                            // (-1) gives 0, and pressing it at the maximum changes nothing.
                            int index = Mathf.Clamp(difficultyDescriptors[idx].difficultyIndex + 1, 0, AIManager.GetMaxDifficultyIndex());
                            if (index != difficultyDescriptors[idx].difficultyIndex)
                            {
                                difficultyDescriptors[idx].difficultyIndex = index;
                            }
                        }
                    ));
                // Rows are spaced 50 pixels apart, starting at y = 250.
                buttonDifficultypos += 50;
            }


            UIControl.RegisterControl("MENU", new MainMenuButton(new Rect(160, 564, 330, 44), Loc.Get("change_map"), delay, () =>
                {
                    UIControl.DismissLayerGroup("MAP");
                    // The MAP labels are dismissed at once. The MENU layer is dismissed through
                    // DismissSingleLayerAndPerformAction, and its action switches to map
                    // selection.
                    UIControl.DismissSingleLayerAndPerformAction("MENU", () => stateMachine.SwitchState(state_singlePlayerMapSelection));

                }));

            delay += 0.01f;
            // The MAP layer gets order 1, and its labels show the selected map's name and
            // description in the right-hand box.
            UIControl.SetLayerOrder("MAP", 1);
            UIControl.RegisterControl("MAP", new MainMenuLabel(new Rect(524, 160, 350, 20), selectedMapName, delay));
            UIControl.RegisterControl("MAP", new MainMenuLabel(new Rect(534, 200, 330, 350), selectedMapDesc, "MainMenu: Status Label", delay));

            delay += 0.01f;
            UIControl.RegisterControl("MENU", new MainMenuButton(new Rect(534, 564, 120, 44), Loc.Get("back"), delay, () =>
                {
                    UIControl.DismissLayerGroup("MAP");
                    UIControl.DismissLayerGroup("MENU");

                    // Back calls GameInstance.Cleanup after dismissing both groups and before
                    // returning to the main menu.
                    GameInstance.Cleanup();

                    stateMachine.SwitchState(state_mainMenu);
                }));

            delay += 0.01f;
            // The first lambda decides whether Start is usable: at least one AI slot must have a
            // difficulty of 0 or more.
            UIControl.RegisterControl("MENU", new MainMenuButton(new Rect(664, 564, 200, 44), Loc.Get("start_game"), delay, () => difficultyDescriptors.Where(p => p.difficultyIndex >= 0).Count() > 0,() =>
                {
                    // The other menu groups are dismissed directly. MENU goes last, through its
                    // action callback, which starts the game.
                    UIControl.DismissLayerGroup("FLUFF");
                    UIControl.DismissLayerGroup("PROFILE_INFO");
                    UIControl.DismissLayerGroup("MAP");
                    UIControl.DismissLayerGroup("LOGO");
                    UIControl.DismissSingleLayerAndPerformAction("MENU", () =>
                        {
                            // The map name is stored again and the single-player actors are
                            // created from the difficulty descriptors. The state then switches to
                            // loading.
                            GalaxyAtWarCore.mapName = selectedMapName;
                            GameInstance.CreateSinglePlayerActors(difficultyDescriptors);
                            stateMachine.SwitchState(state_loadingGame);
                        });

                }));
        }

        if (stateMachine.ExitState)
        {
            // The transition-out sound is paired with the transition-in sound played on entry.
            SoundsManager.TriggerOneShotEvent("Menu:TransitionOut");
        }
    }
}

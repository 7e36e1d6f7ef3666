/*
 * Menu and lobby screens of the game UI. Each screen is a method that the shared stateMachine
 * calls repeatedly while it is active. The EnterState block runs once to register controls in the
 * "MENU" layer group, later calls poll timers or the network client, and ExitState handles
 * teardown such as sounds or fade depth. Every transition here dismisses "MENU" together with
 * SwitchState, so the next screen starts on an empty layer. Creating and joining a room go through
 * GameInstance and then wait for the client to report Joined or Disconnected. The lobby keeps
 * seven room boxes and refills them from the room list about once a second, filtered by the search
 * text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using ExitGames.Client.Photon.LoadBalancing;
using MCDebug;
using UnityEngine;
using Random = UnityEngine.Random;

public partial class GameUI : MonoBehaviour
{
    #region States

    #region Error Screens
    /// <summary>
    /// Error screen for a lost room connection. It starts reconnecting to the master server at once
    /// and only tells the user, whose OK button returns to the main menu.
    /// </summary>
    private void state_droppedFromRoom()
    {
        if (stateMachine.EnterState)
        {
            viewState = UIViewState.ConnectingToMasterServerScreen;
            // The reconnect starts on entry, before the user acknowledges, so it runs while the
            // message is shown.
            GameInstance.ConnectToMasterServer();

            // Fixed layout: a 324x170 box at (350,300). The title sits at y 310, the message at y
            // 360 after the shift below, and the 40-high button at y 420, 10 px above the box
            // bottom.
            Rect boxRect = new Rect(350, 300, 324, 170);
            Rect labelRect = new Rect(boxRect.x + 10, boxRect.y + 10, boxRect.width - 20, 30);
            Rect okButtonRect = new Rect(boxRect.x + 10, boxRect.y + boxRect.height - 50, boxRect.width - 20, 40f);

            UIControl.RegisterControl("MENU", new MainMenuBox(boxRect, 0f));

            UIControl.RegisterControl("MENU", new MainMenuLabel(labelRect, 0f, () => Loc.get("network_error")));

            labelRect.y += 50;
            UIControl.RegisterControl("MENU", new MainMenuProfileLabel(labelRect, Loc.get("connection_to_server_lost") + "\n" + Loc.get("please_try_again_later"), "MainMenu: Status Label", true));

            UIControl.RegisterControl("MENU", new MainMenuButton(okButtonRect, Loc.get("ok"), 0f, () =>
            {
                UIControl.DismissLayerGroup("MENU");
                stateMachine.SwitchState(state_mainMenu);
            }));
        }
    }

    /// <summary>
    /// Credits screen built from mainMenuCreditsText, one text line per entry, stacked downward
    /// from a running offset.
    /// </summary>
    private void state_credits()
    {
        if (stateMachine.EnterState)
        {
            viewState = UIViewState.CreditsScreen;
            SoundsManager.TriggerOneShotEvent("Menu:TransitionIn");

            // Each line's first character marker picks its kind. A '!' line is a header, an '@'
            // line is an image name, an empty line is a gap, and anything else is a plain label.
            var lines = mainMenuCreditsText.text.Split('\n');
            float top = 0f;
            // Depth grows with every entry, so later entries are registered above earlier ones.
            var depth = 0.1f;

            GUIStyle creditsHeaderStyle = Skin.GetStyle("MainMenu: Credits Header");
            GUIStyle creditsLabelStyle = Skin.GetStyle("MainMenu: Credits Label");
            GUIStyle creditsBoxStyle = Skin.GetStyle("MainMenu: Box");
            GUIStyle creditsButtonStyle = Skin.GetStyle("MainMenu: Button");

            // The version label uses RegisterSingleControl, unlike the other credits controls.
            UIControl.RegisterSingleControl("MENU", new FloatingHud
            (
                depth,
                () => new Rect(
                    Screen.width - 250,
                    Screen.height - 70,
                    200f,
                    20f),
                r =>
                {
                    var text = string.Format("SPACECOM " + Loc.get("version") + " 1.{0}", Version.valueShort);
                    Utilities.PrintOutlineString(r, text, Color.white, Skin.GetStyle("MainMenu: Version Label"));

                }));

            // Background panel, 500x570, centred horizontally; its top edge is 20 px above where
            // the first credits line is placed.
            UIControl.RegisterControl("MENU", new FloatingHud
            (
                0f,
                () => new Rect(
                    Screen.width / 2 - 250,
                    Screen.height / 2 - 220,
                    500f,
                    570f),
                r =>
                {
                    GUI.Box(r, string.Empty, creditsBoxStyle);

                }));


            for (int i = 0; i < lines.Length; i++)
            {
                // The current offset is copied into a per-iteration local because the rect lambdas
                // run later, at draw time. Reading top there would give its final value and put
                // every line at the bottom.
                var localTop = top;
                var text = lines[i];
                // Strips carriage returns left by "\r\n" line endings, so they do not show up in
                // the text or stop an empty line from counting as a gap.
                text = text.Replace("\r", string.Empty);

                // Header
                if (text.Contains("!"))
                {
                    text = text.Replace("!", string.Empty);

                    UIControl.RegisterControl("MENU", new FloatingHud
                        (
                            depth,
                            () => {
                                // Width is measured from the style on each draw and the rect is
                                // centred on the current screen size, so entries stay centred
                                // after a resize.
                                var size = creditsHeaderStyle.CalcSize(new GUIContent(text)).x;
                                return new Rect(
                                    Screen.width / 2 - size / 2,
                                    Screen.height / 2 - 200 + localTop,
                                    size,
                                    15f);
                            },
                            r =>
                            {
                                Utilities.PrintOutlineString(r, text, Color.white, creditsHeaderStyle);

                            }));
                    // Headers advance 25 px and raise depth by 0.1, where other entries use 0.01.
                    // For example, a header then a label puts the label at localTop 25, i.e.
                    // Screen.height/2 - 175.
                    top += 25f;
                    depth += 0.1f;
                }
                else if (text.Contains("@"))
                {
                    // Image
                    text = text.Replace("@", string.Empty);

                    // An image is drawn only when exactly one texture in creditsBrandings has that
                    // name. With no match or several matches, the line is skipped and the offset
                    // does not move.
                    var imgs = creditsBrandings.Where(t => t.name == text);
                    if (imgs.Count() == 1)
                    {
                        var img = imgs.First();
                        var imgWidth = (float)img.width;
                        var imgHeight = (float)img.height;

                        UIControl.RegisterControl("MENU", new FloatingHud
                            (
                                depth,
                                () => new Rect(
                                    Screen.width / 2 - imgWidth / 2,
                                    Screen.height / 2 - 200 + localTop,
                                    imgWidth,
                                    imgHeight),
                                r =>
                                {
                                    GUI.DrawTexture(r, img);

                                }));
                        // Images advance by their own pixel height plus 5 px, so a 60-high logo
                        // pushes the next line down 65 px.
                        top += imgHeight + 5f;
                        depth += 0.01f;
                    }
                }
                else if (string.IsNullOrEmpty(text))
                {
                    // Blank lines only add 20 px of spacing and register nothing.
                    top += 20f;
                    depth += 0.01f;
                }
                else
                {
                    UIControl.RegisterControl("MENU", new FloatingHud
                        (
                            depth,
                            () =>
                            {
                                var size = creditsLabelStyle.CalcSize(new GUIContent(text)).x;
                                return new Rect(
                                    Screen.width / 2 - size / 2,
                                    Screen.height / 2 - 200 + localTop,
                                    size,
                                    15f);
                            },
                            r =>
                            {
                                Utilities.PrintOutlineString(r, text, Color.white, creditsLabelStyle);

                            }));
                    top += 20;
                    depth += 0.01f;
                }
            }

            // The OK button's y works out to Screen.height/2 + 280. That is 30 px above its
            // 40-high bottom and 70 px above the panel bottom at Screen.height/2 + 350.
            UIControl.RegisterControl("MENU", new FloatingHud
            (
                depth,
                () => new Rect(
                    Screen.width / 2 - 220,
                    Screen.height / 2 - 220 + 570 - 40 - 30,
                    440,
                    40),
                r =>
                {
                    if (GUI.Button(r, Loc.get("ok"), creditsButtonStyle))
                    {
                        UIControl.DismissLayerGroup("MENU");
                        stateMachine.SwitchState(state_mainMenu);
                    }

                }));
        }
        // Plays the matching transition-out sound when leaving credits, which pairs with the
        // transition-in played on entry.
        if (stateMachine.ExitState)
        {
            SoundsManager.TriggerOneShotEvent("Menu:TransitionOut");
        }
    }


    /// <summary>
    /// Shown when the host has left. It leaves the room right away, and its OK button goes back to
    /// the lobby rather than the main menu.
    /// </summary>
    private void state_masterClientLeftRoom()
    {
        if (stateMachine.EnterState)
        {
            viewState = UIViewState.MasterClientLeftTheRoomScreen;
            GameInstance.OpLeaveRoom();

            Rect boxRect = new Rect(350, 300, 324, 170);
            Rect labelRect = new Rect(boxRect.x + 10, boxRect.y + 10, boxRect.width - 20, 30);
            Rect okButtonRect = new Rect(boxRect.x + 10, boxRect.y + boxRect.height - 50, boxRect.width - 20, 40f);

            UIControl.RegisterControl("MENU", new MainMenuBox(boxRect, 0f));

            UIControl.RegisterControl("MENU", new MainMenuLabel(labelRect, 0f, () => Loc.get("room_closed")));

            labelRect.y += 50;
            UIControl.RegisterControl("MENU", new MainMenuProfileLabel(labelRect, Loc.get("game_host_has_left_the_game.") + "\n" + Loc.get("Please_select_another_game_or_create_new_one."), "MainMenu: Status Label"));

            UIControl.RegisterControl("MENU", new MainMenuButton(okButtonRect, Loc.get("ok"), 0f, () =>
            {
                UIControl.DismissLayerGroup("MENU");
                stateMachine.SwitchState(state_Lobby);
            }));

            // Fade depth is raised to 100 while this message is up and lowered again on exit. The
            // same pairing appears in state_nameRoom.
            FadeController.SetDepth(100);
        }
        if (stateMachine.ExitState)
        {
            FadeController.SetDepth(-100);
        }
    }

    #endregion

    /// <summary>
    /// Prompts for a room name. roomName is cleared on entry and updated by the input field on each
    /// edit, and creation proceeds only once it is non-empty.
    /// </summary>
    private void state_nameRoom()
    {
        if (stateMachine.EnterState)
        {
            roomName = String.Empty;
            SoundsManager.TriggerOneShotEvent("Menu:TransitionIn");

            var depth = 0.1f;
            var left = 350f;
            var top = 300f;

            // Layout from (350,300): box 400x170, title at y 310, input at y 360, and two 180-wide
            // buttons at y 420, Back at x 360 and Accept at x 560.
            Rect boxRect = new Rect(left, top, 400, 170);


            UIControl.RegisterControl("MENU", new MainMenuBox(boxRect, 0f));

            top += 10;

            UIControl.RegisterControl("MENU", new MainMenuLabel(
                new Rect(left + 10, top, boxRect.width - 20, 30),
                depth,
                () => Loc.get("enter_room_name")));

            top += 50;

            depth += 0.1f;

            // The last lambda fires when the field is submitted. It applies the same non-empty
            // check as the Accept button, so either one can start creation.
            UIControl.RegisterControl("MENU", new MainMenuProfileNameInput(
                new Rect(left + 10, top, boxRect.width - 20, 30),
                string.Empty,
                depth, newValue => roomName = newValue,
                () =>
                {
                    // An empty name does nothing and the prompt stays open.
                    if (roomName.Length > 0)
                    {
                        UIControl.DismissLayerGroup("MENU");
                        stateMachine.SwitchState(state_creatingRoom);
                    }
                }));


            Rect goBackButtonRect = new Rect(boxRect.x + 10, boxRect.y + boxRect.height - 50, boxRect.width / 2 - 20, 40f);
            Rect acceptButtonRect = new Rect(boxRect.x + 10 + boxRect.width / 2, boxRect.y + boxRect.height - 50, boxRect.width / 2 - 20, 40f);

            UIControl.RegisterControl("MENU", new MainMenuButton(goBackButtonRect, Loc.get("back"), 0f, () =>
            {
                UIControl.DismissLayerGroup("MENU");
                stateMachine.SwitchState(state_Lobby);
            }));

            UIControl.RegisterControl("MENU", new MainMenuButton(acceptButtonRect, Loc.get("accept"), 0f, () =>
            {
                if (roomName.Length > 0)
                {
                    UIControl.DismissLayerGroup("MENU");
                    stateMachine.SwitchState(state_creatingRoom);
                }
            }));
            FadeController.SetDepth(100);
        }
        if (stateMachine.ExitState)
        {
            FadeController.SetDepth(-100);
        }
    }

    /// <summary>
    /// Sends a create-room request once on entry, then polls on each call until the client has
    /// joined or disconnected.
    /// </summary>
    private void state_creatingRoom()
    {
        if (stateMachine.EnterState)
        {
            viewState = UIViewState.CreatingRoom;

            // This status label stays on screen for the whole wait, because the layer is dismissed
            // only on success or failure.
            UIControl.RegisterControl("MENU", new MainMenuProfileLabel(new Rect(420, 343, 184, 30), Loc.get("starting_new_game"), "MainMenu: Status Label", true));

            // The room's custom properties use ERoomProperties names as string keys. The
            // start/run/finish flags begin false, and the map fields come from the first standard
            // map (index 0).
            Hashtable roomProperties = new Hashtable();
            roomProperties.Add(ERoomProperties.isGameRunning.ToString(), false);
            roomProperties.Add(ERoomProperties.isGameStarted.ToString(), false);
            roomProperties.Add(ERoomProperties.isGameFinished.ToString(), false);
            roomProperties.Add(ERoomProperties.mapName.ToString(), MapStorage.GetMapInfo(0, MapStorage.EMapType.Standard).name);
            roomProperties.Add(ERoomProperties.mapDesc.ToString(), MapStorage.GetMapInfo(0, MapStorage.EMapType.Standard).description);
            roomProperties.Add(ERoomProperties.mapPlayerCount.ToString(), MapStorage.GetMapInfo(0, MapStorage.EMapType.Standard).numPlayers);
            
            // The owner's multiplayer record is copied into the room so lobby entries can show it.
            roomProperties.Add(ERoomProperties.ownerSessionsCount.ToString(), ProfilesManager.GetActiveProfile().MultiplayerGamesStarted);
            roomProperties.Add(ERoomProperties.ownerVictoriesCount.ToString(), ProfilesManager.GetActiveProfile().MultiplayerGamesWon);
            roomProperties.Add(ERoomProperties.ownerDefeatsCount.ToString(), ProfilesManager.GetActiveProfile().MultiplayerGamesLost);

            roomProperties.Add(ERoomProperties.readableName.ToString(), roomName);
            roomProperties.Add(ERoomProperties.version.ToString(), Version.valueLobby);
            // A password key is added only when roomPassword differs from the empty string, so a
            // room without one carries no password entry.
            if (roomPassword != String.Empty)
            {
                roomProperties.Add(ERoomProperties.roomPassword.ToString(), roomPassword);
            }

            // Every ERoomProperties name is passed as a lobby-visible property, which is what lets
            // the lobby read readableName, isGameRunning, aiPlayersCount and mapPlayerCount from
            // RoomInfo.
            GameInstance.OpCreateRoom(
                Utilities.GenerateId(),
                true,
                true,
                6, // MaxPlayer
                roomProperties, // Room's custom properties  
                Enum.GetNames(typeof(ERoomProperties))); // Room's propsInLobby
        }

        // Success needs both Joined and more than 2 seconds in this state. A fast join still
        // waits, so the status label stays visible for at least two seconds. The Disconnected
        // branch has no such delay.
        if (stateMachine.TimeInState > 2f && (GameInstance.State == ClientState.Joined))
        {
            UIControl.DismissLayerGroup("MENU");
            stateMachine.SwitchState(state_InRoom);
            Chat.PostSystemMessage(Loc.get("welcome_to_room") + " " + GameInstance.CurrentRoom.GetProperty<string>(ERoomProperties.readableName) + ". " + Loc.get("enter_to_chat"));
            // The player's rating is published as a custom property only after joining, because it
            // attaches to the player inside the room.
            GalaxyAtWarClient.LocalGalaxyAtWarPlayer.SetCustomProperties(Utilities.PHash(EPlayerProperties.Rating.ToString(), (ProfilesManager.GetActiveProfile().MultiplayerRating)));
        }
        else if (GameInstance.State == ClientState.Disconnected)
        {
            UIControl.DismissLayerGroup("MENU");
            stateMachine.SwitchState(state_cannotCreateRoom);
        }
    }

    /// <summary>
    /// Joins the room chosen in the lobby by its id (roomNameToJoin) and shows its readable name
    /// while waiting. The polling matches state_creatingRoom.
    /// </summary>
    private void state_joiningRoom()
    {
        if (stateMachine.EnterState)
        {
            // Reuses the CreatingRoom view state for the joining screen.
            viewState = UIViewState.CreatingRoom;
            UIControl.RegisterControl("MENU", new MainMenuProfileLabel(new Rect(420, 343, 184, 30), Loc.get("joining_game") + " '" + roomToJoinReadableName + "'...", "MainMenu: Status Label", true));
            GameInstance.OpJoinRoom(roomNameToJoin);
        }

        if (stateMachine.TimeInState > 2f && (GameInstance.State == ClientState.Joined))
        {
            UIControl.DismissLayerGroup("MENU");
            GalaxyAtWarClient.LocalGalaxyAtWarPlayer.SetCustomProperties(Utilities.PHash(EPlayerProperties.Rating.ToString(), (ProfilesManager.GetActiveProfile().MultiplayerRating)));
            // A room whose game has already started sends the player to state_droppedFromGame
            // instead of the room screen, so no welcome message is posted.
            if (GalaxyAtWarClient.IsGameStarted)
            {
                stateMachine.SwitchState(state_droppedFromGame);
            }
            else
            {
                stateMachine.SwitchState(state_InRoom);
                Chat.PostSystemMessage(Loc.get("welcome_to_room") + " " + GameInstance.CurrentRoom.GetProperty<string>(ERoomProperties.readableName) + ". " + Loc.get("enter_to_chat"));
            }
        }
        else if (GameInstance.State == ClientState.Disconnected)
        {
            UIControl.DismissLayerGroup("MENU");
            stateMachine.SwitchState(state_cannotJoinRoom);
        }
    }


    /// <summary>
    /// Lobby screen. On entry it resets the player's ready flag, switches to online multiplayer,
    /// and builds the profile and rank header, the search field and seven room boxes. Every later
    /// call counts toward a list refresh and checks for disconnection.
    /// </summary>
    private void state_Lobby()
    {
        if (stateMachine.EnterState)
        {

            viewState = UIViewState.LobbyScreen;
            SoundsManager.TriggerOneShotEvent("Menu:TransitionIn");

            // Uses CacheProperties, not SetCustomProperties, for the ready flag, since the player
            // is not in a room here.
            GalaxyAtWarClient.LocalGalaxyAtWarPlayer.CacheProperties(Utilities.PHash(EPlayerProperties.IsReadyToStart.ToString(), false));
            GalaxyAtWarClient.Instance.SetConnectionMode(EConnectionMode.Online_MultiPlayer);
            
            GalaxyAtWarCore.missionName = null;

            Vector2 size = new Vector2(400, 50);
            var depth = 0.1f;
            var left = 512 - size.x / 2;
            var top = 230f;
            roomNameSearch = string.Empty;
            
            // try catch for rank management
            float rankProgres = 0.0f;
            
            // Fallback values if the rank service throws. The labels then show "?" and "-1", the
            // progress bar stays empty, and the icon style becomes "MainMenu: Rank ?".
            string rankName = "?";
            string rankNumber = "?";
            int next = -1, previous = -1;
            // All five rank queries share one try block, so a throw in any of them leaves the
            // values from the calls after it at their fallbacks.
            try 
            {
            	rankName = SCServiceManager.Interface.GetRankName(ProfilesManager.GetActiveProfile().MultiplayerRating);
                rankProgres = SCServiceManager.Interface.GetRankProgress(ProfilesManager.GetActiveProfile().MultiplayerRating);
                rankNumber = SCServiceManager.Interface.GetNumberRank(ProfilesManager.GetActiveProfile().MultiplayerRating).ToString();
                next = SCServiceManager.Interface.GetNextRankVal(ProfilesManager.GetActiveProfile().MultiplayerRating);
                previous = SCServiceManager.Interface.GetPreviousRankVal(ProfilesManager.GetActiveProfile().MultiplayerRating);
            }
            catch (Exception e)
            {
                MCDebug.Logger.LogError<SCServiceManagerChannel>("Exception: " + e.Message);
            }


            UIControl.RegisterControl("MENU", new MainMenuBox(new Rect(left, 150, size.x, 80), depth));

            UIControl.RegisterControl("MENU", new MainMenuLabel(new Rect(left, top - 90, size.x, size.y), depth, () => ProfilesManager.GetActiveProfileNick()));

            UIControl.RegisterControl("MENU", new MainMenuLabel(new Rect(left + 10, 180, 100, 20), rankName, "MainMenu: Ranking Name Label", depth));
            

            // RANK
            UIControl.RegisterControl ("MENU", new MainMenuLabel(new Rect(605, 180, 100, 20), rankNumber, "MainMenu: Ranking Number Label", depth));
            
            // rank icon
            UIControl.RegisterControl ("MENU", new MainMenuLabel(new Rect(660, 160, 40, 40), string.Empty, "MainMenu: Rank " + rankNumber, depth));
           
			//lower: rating
            UIControl.RegisterControl("MENU", new MainMenuLabel(new Rect(left + 10, 210, 34, 20), previous.ToString(), "MainMenu: Ranking Value Label", depth));
            UIControl.RegisterControl ("MENU", new MainMenuLabel(new Rect(left, 210, size.x/2 + 40, 20), Loc.get("rating") + " " + ProfilesManager.GetActiveProfile ().MultiplayerRating.ToString (), "MainMenu: Ranking Number Label", depth));
            UIControl.RegisterControl("MENU", new MainMenuLabel(new Rect(605, 210, 100, 20), next.ToString(), "MainMenu: Ranking Number Label", depth));

            // BAR
            GUIStyle statsProgressBox1Style = Skin.GetStyle("MainMenu: Stats Progress Box1");
            GUIStyle statsProgressBox2Style = Skin.GetStyle("MainMenu: Stats Progress Box2");
            depth += .01f;
            // The progress bar is two boxes on the same rect at the same depth: a full 380 px
            // background and a fill of 380 * rankProgres. A progress of 0.5 gives a 190 px fill.
            UIControl.RegisterControl ("MENU", new FloatingHud
                                       (
                                       depth,
                                       () => new Rect (
                                       Screen.width / 2f - 190, Screen.height / 2 - 172 - 10,
                                       380, 10),
                                       r =>
                                       {
                GUI.Box (r, string.Empty, statsProgressBox1Style);
			}));

            UIControl.RegisterControl ("MENU", new FloatingHud
                                       (
                                       depth,
                                       () => new Rect (
                                       Screen.width / 2f - 190, Screen.height / 2 - 172 - 10,
                                       380 * rankProgres, 10),
                                       r =>
                                       {
                GUI.Box (r, string.Empty, statsProgressBox2Style);
			}));


            // Fixed pool of seven room boxes, filled in place by the refresh below rather than
            // recreated.
            lobbyRoomControls = new MainMenuLobbyGameBox[7];

            // The side text is registered in the "FLUFF" group, which is not dismissed with "MENU"
            // on the transitions in this screen.
            UIControl.RegisterSingleControl("FLUFF", new MainMenuProfileLabel(new Rect(20, 220, 512, 512), generateFluffText(), "MainMenu: Profile Label", true, false, Color.white, true, depth, 10f));

            UIControl.RegisterControl("MENU", new MainMenuLabel(new Rect(left, top - 13.5f, size.x, size.y), depth, () => Loc.get("av_games")));

            // Player counts are read once when the lobby opens and are not refreshed with the room
            // list.
            UIControl.RegisterControl("MENU", new MainMenuLabel(new Rect(left + 80, top + 23, size.x, size.y), GameInstance.PlayersInRoomsCount + " players in game, " + GameInstance.PlayersOnMasterCount + " players in lobby", "MainMenu: Status Label", 0.1f));
            top += 20f;

            
            // Typing updates roomNameSearch, which the next refresh uses to filter the boxes.
            UIControl.RegisterControl("MENU", new MainMenuMultiLobbySearchInput
                (
                    new Rect(left, top + 25, size.x, 25),
                    roomNameSearch, depth,
                    text => roomNameSearch = text
                    )
            );
            
            
            // Box positions: top reaches 250 after the search row, so the boxes sit at y 305, 360
            // and so on up to 635. The Back and New Game buttons then land at y 690.
            for (var i = 0; i < 7; i++)
            {
                top += 55f;
                depth += .1f;

                // Each box starts with null room data and gets a room only from the timed refresh.
                // Its click handler stores the room id and readable name for state_joiningRoom.
                var lbButton = new MainMenuLobbyGameBox
                    (
                        new Rect(left, top, size.x, size.y),
                        null,
                        info =>
                        {
                            roomNameToJoin = info.Name;
                            roomToJoinReadableName = info.GetProperty<string>(ERoomProperties.readableName);
                            stateMachine.SwitchState(state_joiningRoom);
                            UIControl.DismissLayerGroup("MENU");
                        },
                        depth);

                UIControl.RegisterControl("MENU", lbButton);
                lobbyRoomControls[i] = lbButton;
            }

            depth += .1f;
            top += 55f;

            UIControl.RegisterControl("MENU", new MainMenuButton(new Rect(
                left,
                top,
                size.x / 2 - 5,
                size.y), Loc.get("back"), depth, () =>
                {
                    UIControl.DismissLayerGroup("MENU");
                    stateMachine.SwitchState(state_mainMenu);
                }));

            UIControl.RegisterControl("MENU", new MainMenuButton(new Rect(
                left + size.x / 2 + 5,
                top,
                size.x / 2 - 5,
                size.y), Loc.get("new_game"), depth, () =>
                {
                    // DismissSingleLayerAndPerformAction runs the map check after dismissing. With
                    // no standard maps it logs an error and re-enters the lobby, which rebuilds
                    // the screen.
                    UIControl.DismissSingleLayerAndPerformAction("MENU", () =>
                    {
                        if (MapStorage.StandardMapInfos.Length == 0)
                        {
                            Debug.LogError("No maps in " + Application.dataPath + "/Maps folder! Cannot start the game.");
                            stateMachine.SwitchState(state_Lobby);
                        }
                        else
                        {
                            stateMachine.SwitchState(state_nameRoom);
                        }
                    });
                }));
        }

        // timeToRefresh accumulates frame time and is reset to 0, not reduced by 1, once it passes
        // one second. The room list is therefore re-read at most about once a second.
        timeToRefresh += Time.deltaTime;
        if (timeToRefresh > 1f)
        {
            timeToRefresh = 0;


            var roomList = GameInstance.RoomInfoList.Values.ToList();
            Debug.Log("allRoomList " + roomList.Count);

            var currentRooms = new List<RoomInfo>();
            var currentRoomsSearch = new List<RoomInfo>();
            // A room is listed only if it is not running and its humans plus AI are below the
            // map's player count. With 3 humans and 2 AI on a 6-player map, 5 < 6, so it is
            // listed; one more AI makes it 6 and hides it.
            for (var i = 0; i < roomList.Count; i++)
            {
                bool isRunning = roomList[i].GetProperty<bool>(ERoomProperties.isGameRunning);
                int playersInRoomm = roomList[i].PlayerCount;
                int aiPlayerCount = roomList[i].GetProperty<int>(ERoomProperties.aiPlayersCount);
                int maxPlayers = roomList[i].GetProperty<int>(ERoomProperties.mapPlayerCount);
                if (playersInRoomm + aiPlayerCount < maxPlayers && !isRunning && !isRunning)
                {
                    currentRooms.Add(roomList[i]);
                }
            }

            // Mathf.Max(7, 5) is 7, the size of lobbyRoomControls, so every slot is written. Extra
            // rooms beyond seven are not shown, and unused slots are set to null.
            int maxRooms = Mathf.Max(7, 5);
            if (roomNameSearch == string.Empty)
            {
                for (var i = 0; i < maxRooms; i++)
                {
                    if (i < currentRooms.Count)
                    {
                        lobbyRoomControls[i].myRoomInfo = currentRooms[i];
                    }
                    else
                    {
                        lobbyRoomControls[i].myRoomInfo = null;
                    }
                }
            }

            // With search text, only rooms whose readable name contains it are kept. The match is
            // a case-insensitive substring test under the current culture, so "war" matches
            // "Galaxy War". The first seven matches fill the slots.
            if (roomNameSearch != string.Empty)
            {
                for (var i = 0; i < currentRooms.Count; i++)
                {
                    if (currentRooms[i].GetProperty<string>(ERoomProperties.readableName).IndexOf(roomNameSearch, 0, StringComparison.CurrentCultureIgnoreCase) != -1)
                    {
                        currentRoomsSearch.Add(currentRooms[i]);
                    }
                }
                for (var i = 0; i < Mathf.Max(7, 5); i++)
                {
                    if (i < currentRoomsSearch.Count)
                    {
                        lobbyRoomControls[i].myRoomInfo = currentRoomsSearch[i];
                    }
                    else
                    {
                        lobbyRoomControls[i].myRoomInfo = null;
                    }
                }
            }
        }
        // Checked on every call, including the entry call, so a lost connection leaves the lobby
        // for the dropped-from-lobby screen at once.
        if (GameInstance.State == ClientState.Disconnected)
        {
            UIControl.DismissLayerGroup("MENU");
            stateMachine.SwitchState(state_droppedFromLobby);
        }

        if (stateMachine.ExitState)
        {
            SoundsManager.TriggerOneShotEvent("Menu:TransitionOut");
        }
    }
    #endregion
}

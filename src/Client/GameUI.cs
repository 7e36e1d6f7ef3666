/*
 * Builds three menu screens of a state machine: the profile list, the options screen and the
 * multiplayer room lobby. Each state method tests stateMachine.EnterState to create its controls
 * once and stateMachine.ExitState to play the transition-out sound. Controls are registered into
 * named layer groups such as "MENU" and "MAP". Button callbacks dismiss those groups and then call
 * SwitchState, which hands control to the next state. Apart from its setup, state_InRoom also runs
 * on every call: it follows the room's custom properties, moves players and AI slots between six
 * boxes, and leaves the room screen on disconnect, room loss, master-client loss or game start.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MCDebug;
using UnityEngine;
using ELPlayer = ExitGames.Client.Photon.LoadBalancing.Player;

public partial class GameUI : MonoBehaviour
{
    /// <summary>
    /// On entering, lists profile slots 0 to 2, one row each, moving every row 55 units down and
    /// raising z by 0.1. The first empty slot gets a new-profile button and ends the loop, so at
    /// most one creation button appears and no slot after a gap is read. With two profiles, the
    /// rows sit at y 255 and 310, the new-profile button at 365 and Back at 420. With three
    /// profiles, Back also lands at 420.
    /// </summary>
    private void state_profilesScreen()
    {
        if (stateMachine.EnterState)
        {
            viewState = UIViewState.ProfilesScreen;

            Vector2 buttonSize = new Vector2(340, 50);
            float layer;
            float zStep = 0.1f;

            float xStart = 342;
            float yStart = 200;
            SoundsManager.TriggerOneShotEvent("Menu:TransitionIn");

            UIControl.RegisterControl("MENU", new MainMenuLabel(new Rect(xStart, yStart, buttonSize.x, buttonSize.y), zStep, () => Loc.get("profiles")));
            for (int i = 0; i < 3; ++i)
            {
                yStart += 55;
                zStep += 0.1f;
                // The profile variable is declared inside the loop body, so each button's delegate
                // captures its own profile rather than the last one.
                PlayerProfile profile = ProfilesManager.GetProfile(i);
                if (profile == null)
                {
                    UIControl.RegisterControl("MENU", new MainMenuButton(new Rect(xStart, yStart, buttonSize.x, buttonSize.y),
                        "[" + Loc.get("new_profile") + "]", zStep, delegate()
                    {
                        UIControl.DismissLayerGroup("MENU");
                        stateMachine.SwitchState(state_enterProfileName);
                    }));
                    break;
                }
                UIControl.RegisterControl("MENU", new MainMenuButton(new Rect(xStart, yStart, buttonSize.x, buttonSize.y),
                    profile.Nick, zStep, delegate()
                {
                    // The profile is activated by its nick, and PROFILE_INFO is dismissed together
                    // with MENU before returning to the main menu.
                    ProfilesManager.SetActiveProfile(profile.Nick);
                    UIControl.DismissLayerGroup("MENU");
                    UIControl.DismissLayerGroup("PROFILE_INFO");
                    stateMachine.SwitchState(state_mainMenu);
                }));
                // A delete button appears only when more than one profile exists, so the only
                // remaining profile gets no delete button. It is a square of the button height
                // (50), placed 5 units right of the profile button at x 687.
                if (ProfilesManager.GetNumProfiles() > 1)
                {
                    UIControl.RegisterControl("MENU", new MainMenuCustomButton(new Rect(xStart + buttonSize.x + 5, yStart, buttonSize.y, buttonSize.y),
                        this.lobbySkin.GetStyle("MainMenu: Delete Profile Button"), string.Empty, skullIcon, zStep, delegate()
                    {
                        // The nick is stored in a field before the switch, so it is still
                        // available once this callback has returned.
                        profileToDelete = profile.Nick;
                        UIControl.DismissLayerGroup("MENU");
                        stateMachine.SwitchState(state_deleteProfile);
                    }));
                }
            }
            zStep += 0.1f;
            yStart += 55;
            UIControl.RegisterControl("MENU", new MainMenuButton(new Rect(xStart, yStart, buttonSize.x, buttonSize.y),
                    Loc.get("back"), zStep, delegate()
            {
                UIControl.DismissLayerGroup("MENU");
                UIControl.DismissLayerGroup("PROFILE_INFO");
                stateMachine.SwitchState(state_mainMenu);
            }));
        }
        if (stateMachine.ExitState)
        {
            SoundsManager.TriggerOneShotEvent("Menu:TransitionOut");
        }
    }
    
    /// <summary>
    /// On entering, builds the options controls. Every control writes into newSettings, and the
    /// stored settings change only when Apply runs. The volume sliders also change the live volumes
    /// for preview, so Back puts those volumes back from the stored settings.
    /// </summary>
    private void state_optionsScreen()
    {
        if (stateMachine.EnterState)
        {
            viewState = UIViewState.OptionsScreen;

            // Edits collect in this separate Settings object, built from the current ones, until
            // Apply passes it to SettingsManager.SetSettings.
            Settings newSettings = new Settings(SettingsManager.GetSettings());

            Vector2 buttonSize = new Vector2(340, 50);
            float layer;
            float zStep = 0.1f;

            float xStart = 342;
            float yStart = 200;
            SoundsManager.TriggerOneShotEvent("Menu:TransitionIn");

            UIControl.RegisterControl("MENU", new MainMenuLabel(new Rect(xStart, yStart, buttonSize.x, buttonSize.y), zStep, () => Loc.get("options").ToUpper()));
            yStart += 55;
            zStep += 0.1f;
            // The initial-index lambda scans Resolutions for an exact width and height match with
            // the stored settings. If the stored resolution is not in the list, it falls back to
            // index 0. The change callback writes only into newSettings.
            UIControl.RegisterControl("MENU", new MainMenuResolutionSlider(new Rect(xStart, yStart, buttonSize.x, buttonSize.y), Loc.get("resolution"), zStep, () =>
            {
                int width = SettingsManager.GetSettings().resolutionWidth;
                int height = SettingsManager.GetSettings().resolutionHeight;
                for (int i = 0; i < MainMenuResolutionSlider.Resolutions.Length; ++i)
                {
                    if (MainMenuResolutionSlider.Resolutions[i].height == height
                        && MainMenuResolutionSlider.Resolutions[i].width == width)
                        return i;
                }
                return 0;
            }, (res) =>
            {
                newSettings.resolutionWidth = res.width;
                newSettings.resolutionHeight = res.height;
            }));
            yStart += 55;
            zStep += 0.1f;
            // The toggle's starting value comes from ResolutionController.IsFullScreen(), not from
            // the stored settings.
            UIControl.RegisterControl("MENU", new MainMenuFullscreenToggle(new Rect(xStart, yStart, buttonSize.x, buttonSize.y), Loc.get("fullscreen"), zStep, ResolutionController.IsFullScreen(), (f) => newSettings.isFullscreen = f));
            yStart += 55;
            zStep += 0.1f;
            // Music volume is applied at once so the player hears the change before choosing Apply
            // or Back.
            UIControl.RegisterControl("MENU", new MainMenuVolumeSlider(new Rect(xStart, yStart, buttonSize.x, buttonSize.y), Loc.get("music_volume"), zStep, SettingsManager.GetSettings().musicVolume, (f) => { newSettings.musicVolume = f; SoundsManager.SetMusicVolumeInstantly(f); }));
            yStart += 55;
            zStep += 0.1f;
            // Each sound-volume change also plays a single-instance test event, so dragging the
            // slider does not stack copies of the sound.
            UIControl.RegisterControl("MENU", new MainMenuVolumeSlider(new Rect(xStart, yStart, buttonSize.x, buttonSize.y), Loc.get("sound_volume"), zStep, SettingsManager.GetSettings().soundVolume, (f) => { newSettings.soundVolume = f; SoundsManager.SetSoundVolume(f); SoundsManager.TriggerOneShotSingleInstanceEvent("Options:SoundVolumeTest"); }));
            yStart += 55;
            zStep += 0.1f;
            // The state switch is passed as the action to DismissSingleLayerAndPerformAction
            // instead of being called right away.
            UIControl.RegisterControl("MENU", new MainMenuButton(new Rect(xStart, yStart, buttonSize.x, buttonSize.y), Loc.get("reset_profile"), zStep, () => UIControl.DismissSingleLayerAndPerformAction("MENU", () => stateMachine.SwitchState(state_resetProfiles))));
            yStart += 55;
            zStep += 0.1f;
            // Back and Apply share one row, each 165 wide (340/2 - 5). Apply starts at x 517,
            // leaving a 10-unit gap.
            UIControl.RegisterControl("MENU", new MainMenuButton(new Rect(xStart, yStart, buttonSize.x / 2 - 5, buttonSize.y), Loc.get("back"), zStep, delegate()
            {
                // Reverts the volumes that the sliders previewed, because newSettings is simply
                // dropped here.
                SoundsManager.SetMusicVolume(SettingsManager.GetSettings().musicVolume);
                SoundsManager.SetSoundVolume(SettingsManager.GetSettings().soundVolume);
                UIControl.DismissLayerGroup("MENU");
                stateMachine.SwitchState(state_mainMenu);
            }));
            UIControl.RegisterControl("MENU", new MainMenuButton(new Rect(xStart + buttonSize.x / 2 + 5, yStart, buttonSize.x / 2 - 5, buttonSize.y), Loc.get("apply"),
                zStep, delegate()
            {
                // This is the only place where the edited settings are committed.
                SettingsManager.SetSettings(newSettings);
                UIControl.DismissLayerGroup("MENU");
                stateMachine.SwitchState(state_mainMenu); 
            }));
        }
        if (stateMachine.ExitState)
        {
            SoundsManager.TriggerOneShotEvent("Menu:TransitionOut");
        }
    }
    /// <summary>
    /// Does nothing on entry and has no exit handling.
    /// </summary>
    private void state_InTest()
    {
        if (stateMachine.EnterState)
        {
        }
    }

    /// <summary>
    /// Runs the room lobby. On entering, it reads the room's map properties, clears the local ready
    /// flag and builds the rank panel, six player boxes and the buttons. Master clients get Back,
    /// Change Map, Add AI and Start; other clients get Back and Ready. Every call after that checks
    /// the connection and room state, then matches the boxes to the current players and AI count.
    /// It also watches for a running game or a changed map.
    /// </summary>
    private void state_InRoom()
    {
        if (stateMachine.EnterState)
        {
            viewState = UIViewState.RoomScreen;
            float layer;

            SoundsManager.TriggerOneShotEvent("Menu:TransitionIn");
            selectedMapName = GameInstance.CurrentRoom.GetProperty<string>(ERoomProperties.mapName);
            selectedMapDesc = GameInstance.CurrentRoom.GetProperty<string>(ERoomProperties.mapDesc);
            selectedMapPlayerCount = GameInstance.CurrentRoom.GetProperty<int>(ERoomProperties.mapPlayerCount);
            // Setting displayedMapName to the same map here stops the map-change block below from
            // running on the first call.
            displayedMapName = selectedMapName;

            // Entering a room always resets this player's ready flag to false.
            GameInstance.LocalPlayer.SetCustomProperties(Utilities.PHash(EPlayerProperties.IsReadyToStart.ToString(), false));

            selectedMultiplayerMapIndex = MapStorage.GetMapIndex(selectedMapName, MapStorage.EMapType.Standard);

            UIControl.DismissLayerGroup("FLUFF");

            layer = 0;

            // These placeholders ("?" and -1) are what the labels show if the rank service throws
            // below.
            String rankName = "?";
            String strRankNumber = "?";
            int nextRankScore = -1;
            int prevRankScore = -1;

            float rankProgress = 0f;
            
            try
            {
                rankName = SCServiceManager.Interface.GetRankName(ProfilesManager.GetActiveProfile().MultiplayerRating);
                rankProgress = SCServiceManager.Interface.GetRankProgress(ProfilesManager.GetActiveProfile().MultiplayerRating);
                int rankNumer = SCServiceManager.Interface.GetNumberRank(ProfilesManager.GetActiveProfile().MultiplayerRating);
                strRankNumber = rankNumer.ToString();

                nextRankScore = SCServiceManager.Interface.GetNextRankVal(ProfilesManager.GetActiveProfile().MultiplayerRating);
                prevRankScore = SCServiceManager.Interface.GetPreviousRankVal(ProfilesManager.GetActiveProfile().MultiplayerRating);
            }
            catch (Exception e)
            {
                // The exception is only logged; the panel is still built using whatever values
                // were set before the failure.
                MCDebug.Logger.LogError<SCServiceManagerChannel>("Exception: " + e.Message);
            }
            
            UIControl.RegisterControl("MENU", new MainMenuBox(new Rect(150, 150, 350, 80), layer));

            UIControl.RegisterControl("MENU", new MainMenuLabel(new Rect(150, 150, 350, 30), layer, () => ProfilesManager.GetActiveProfileNick()));

            UIControl.RegisterControl("MENU", new MainMenuLabel(new Rect(160, 180, 100, 20), rankName, "MainMenu: Ranking Name Label", layer));
            UIControl.RegisterControl("MENU", new MainMenuLabel(new Rect(495, 180, 1, 20), strRankNumber, "MainMenu: Ranking Number Label", layer));
            
            // show small rank icon
            UIControl.RegisterControl("MENU", new MainMenuLabel(new Rect(450, 160, 40, 40), String.Empty, "MainMenu: Rank " + strRankNumber, layer));

            UIControl.RegisterControl("MENU", new MainMenuLabel(new Rect(160, 210, 34, 20), prevRankScore.ToString(), "MainMenu: Ranking Value Label", layer));
            UIControl.RegisterControl("MENU", new MainMenuLabel(new Rect(225, 210, 150, 20), Loc.get("rating") + " " + ProfilesManager.GetActiveProfile().MultiplayerRating, "MainMenu: Ranking Number Label", layer));
            UIControl.RegisterControl("MENU", new MainMenuLabel(new Rect(495, 210, 1, 20), nextRankScore.ToString(), "MainMenu: Ranking Number Label", layer));

            GUIStyle statsProgressBox1Style = Skin.GetStyle("MainMenu: Stats Progress Box1");
            GUIStyle statsProgressBox2Style = Skin.GetStyle("MainMenu: Stats Progress Box2");
            layer += 0.01f;
            
            // The rectangle lambda is evaluated by the HUD, so the bar follows the current screen
            // size. Box1 draws the full 330-wide track. The next HUD draws the fill at 330 ×
            // rankProgress, so a progress of 0.25 gives 82.5.
            UIControl.RegisterControl("MENU", new FloatingHud(layer, () => new Rect(Screen.width / 2f - 350, Screen.height / 2 - 172 - 10, 330, 10), (r) =>
            {
                GUI.Box(r, String.Empty, statsProgressBox1Style);
            }));

            UIControl.RegisterControl("MENU", new FloatingHud(layer, () => new Rect(Screen.width / 2f - 350, Screen.height / 2 - 172 - 10, 330 * rankProgress, 10), (r) =>
            {
                GUI.Box(r, String.Empty, statsProgressBox2Style);
            }));

            UIControl.RegisterControl("MENU", new MainMenuBox(new Rect(150, 240, 350, 378), layer));

            UIControl.RegisterControl("MENU", new MainMenuBox(new Rect(524, 150, 350, 468), layer));

            layer += 0.1f;

            // The room name is read once on entry, so the label lambda returns a fixed string.
            string roomName = Loc.get("room_name") + ": " + GalaxyAtWarClient.Instance.CurrentRoom.GetProperty<string>(ERoomProperties.readableName);
            UIControl.RegisterControl("MENU", new MainMenuLabel(new Rect(150, 247, 350, 20), layer, () => roomName));

            // Creates six boxes at y = 275 + 50·i. The second argument holds i >=
            // GameMaxPlayersCount, the same test later stored in isSpectatorBox. With a maximum of
            // 4, boxes 4 and 5 get true.
            playerBoxControls = new MainMenuPlayerBox[6];
            for (int i = 0; i < 6; ++i)
            {
                playerBoxControls[i] = new MainMenuPlayerBox(new Rect(160, 185 + i * 50 + 90, 330, 40), i >= GalaxyAtWarClient.GameMaxPlayersCount, null, layer);
                // A copy of i is needed because a C# for-loop variable is shared by all closures
                // made in the loop.
                int boxIndex = i;
                // Ignores its difficulty argument and republishes every AI box's aiDifficultyIndex
                // in box order as aiPlayer0_Index, aiPlayer1_Index and so on. This is the same
                // order the AI pass below reads them back in.
                playerBoxControls[i].setDifficultyLevelHandler = new Action<int>((int difficulty) =>
                {
                    int countAi = 0;
                    for (int j = 0; j < 6; ++j)
                    {
                        if (playerBoxControls[j].isAIActorBox)
                            GalaxyAtWarClient.Instance.CurrentRoom.SetCustomProperties(Utilities.PHash(String.Format("aiPlayer{0}_Index", countAi++), playerBoxControls[j].aiDifficultyIndex));
                    }
                });
                // Clears this box's AI flag first so the renumbering skips it, then decrements
                // aiPlayersCount. With AI in boxes 2, 3 and 4, removing box 3 writes box 2 as
                // aiPlayer0 and box 4 as aiPlayer1, and the count drops from 3 to 2.
                playerBoxControls[i].removeAiActorHandler = new Action(() =>
                {
                    playerBoxControls[boxIndex].isAIActorBox = false;
                    int countAi = 0;
                    for (int j = 0; j < 6; ++j)
                    {
                        if (playerBoxControls[j].isAIActorBox)
                            GalaxyAtWarClient.Instance.CurrentRoom.SetCustomProperties(Utilities.PHash(String.Format("aiPlayer{0}_Index", countAi++), playerBoxControls[j].aiDifficultyIndex));
                    }
                    int currentAiCount = GalaxyAtWarClient.Instance.CurrentRoom.GetProperty<int>(ERoomProperties.aiPlayersCount);
                    GalaxyAtWarClient.Instance.CurrentRoom.SetCustomProperties(Utilities.PHash(ERoomProperties.aiPlayersCount.ToString(), --currentAiCount));
                });
                UIControl.RegisterControl("MENU", playerBoxControls[i]);
            }

            if (GalaxyAtWarClient.IsMasterClient)
            {
                // The enable predicate counts non-spectator players plus aiPlayersCount against
                // GameMaxPlayersCount. With a maximum of 6, three humans and two AI give 5 < 6, so
                // the button is enabled. The click itself rechecks only the AI count.
                UIControl.RegisterControl("MENU", new MainMenuButton(new Rect(160, 570, 160, 40), Loc.get("add_ai"), layer, () => Enumerable.Where(GameInstance.CurrentRoom.Players.Values, p => { return !((p as GalaxyAtWarPlayer).IsSpectator); }).Count() + GameInstance.CurrentRoom.GetProperty<int>(ERoomProperties.aiPlayersCount) < GalaxyAtWarClient.GameMaxPlayersCount,
                    delegate()
                    {
                        int currentAiCount = GameInstance.CurrentRoom.GetProperty<int>(ERoomProperties.aiPlayersCount);
                        if (currentAiCount < GalaxyAtWarClient.GameMaxPlayersCount)
                            GalaxyAtWarClient.Instance.CurrentRoom.SetCustomProperties(Utilities.PHash(ERoomProperties.aiPlayersCount.ToString(), ++currentAiCount));
                    }
                    ));
            }
            
            layer += 0.1f;

            // Orders the MAP group relative to other groups, so the map labels draw at layer order
            // 1.
            UIControl.SetLayerOrder("MAP", 1);
            UIControl.RegisterControl("MAP", new MainMenuLabel(new Rect(524, 160, 350, 20), selectedMapName, layer));
            UIControl.RegisterControl("MAP", new MainMenuLabel(new Rect(534, 200, 330, 350), Loc.get(MapStorage.GetMapInfo(selectedMultiplayerMapIndex, MapStorage.EMapType.Standard).description), "MainMenu: Status Label", layer));

            layer += 0.1f;
            if (GalaxyAtWarClient.IsMasterClient)
            {
                UIControl.RegisterControl("MENU", new MainMenuButton(new Rect(534, 514, 120, 44), Loc.get("back"), layer, delegate()
                {
                    UIControl.DismissLayerGroup("MAP");
                    // Leaving the room and returning to the lobby is passed as the dismissal's
                    // action.
                    UIControl.DismissSingleLayerAndPerformAction("MENU", delegate()
                    {
                        GameInstance.OpLeaveRoom();
                        stateMachine.SwitchState(state_Lobby);
                    });
                }));
                UIControl.RegisterControl("MENU", new MainMenuButton(new Rect(664, 514, 200, 44), Loc.get("change_map"), layer, delegate()
                {
                    UIControl.DismissLayerGroup("MAP");
                    UIControl.DismissSingleLayerAndPerformAction("MENU", delegate()
                    {
                        stateMachine.SwitchState(state_InRoomMapSelection);
                    });
                }));
                // Pressing Start limits the AI count so that humans plus AI fit
                // GameMaxPlayersCount, then sets isGameRunning and clears isGameStarted and
                // isGameFinished. For example, a maximum of 6 with 5 humans and 3 AI stores 1 AI.
                // The third lambda is true only when exactly one non-spectator is not ready and
                // there are at least two non-spectators. For example, 4 humans with 3 ready gives
                // true.
                UIControl.RegisterControl("MENU", new MainMenuMapToggle(new Rect(534, 564, 330, 44), Loc.get("start_game"), layer, (val) =>
                {
                    IEnumerable<ELPlayer> currentHumanPlayerList = GameInstance.CurrentRoom.Players.Values.Where(p => { return !(p as GalaxyAtWarPlayer).IsSpectator; });
                    int currentAiCount = GameInstance.CurrentRoom.GetProperty<int>(ERoomProperties.aiPlayersCount);
                    if (currentHumanPlayerList.Count() + currentAiCount > GalaxyAtWarClient.GameMaxPlayersCount)
                    {
                        currentAiCount = (int)(GalaxyAtWarClient.GameMaxPlayersCount - currentHumanPlayerList.Count());
                    }
                    GameInstance.CurrentRoom.SetCustomProperties(
                        Utilities.PHash(ERoomProperties.isGameRunning.ToString(), true,
                        ERoomProperties.isGameStarted.ToString(), false,
                        ERoomProperties.isGameFinished.ToString(), false,
                        ERoomProperties.aiPlayersCount.ToString(), currentAiCount));
                }, 
                    () => GameInstance != null && GameInstance.LocalPlayer != null && (GameInstance.LocalPlayer as GalaxyAtWarPlayer).IsReadyToStart,
                    () => 
                    {
                        IEnumerable<ELPlayer> currentHumanPlayerList = GameInstance.CurrentRoom.Players.Values.Where(p => { return !((p as GalaxyAtWarPlayer).IsSpectator); });
                        IEnumerable<ELPlayer> currentReadyPlayerList = GameInstance.CurrentRoom.Players.Values.Where(p => { return (p as GalaxyAtWarPlayer).IsReadyToStart && !((p as GalaxyAtWarPlayer).IsSpectator); });
                        return currentHumanPlayerList.Count() == currentReadyPlayerList.Count() + 1 && currentHumanPlayerList.Count() >= 2;
                    }
                ));
            }
            else
            {
                UIControl.RegisterControl("MENU", new MainMenuButton(new Rect(534, 564, 120, 44), Loc.get("back"), layer, delegate()
                {
                    UIControl.DismissLayerGroup("MAP");
                    UIControl.DismissSingleLayerAndPerformAction("MENU", delegate()
                    {
                        GameInstance.OpLeaveRoom();
                        stateMachine.SwitchState(state_Lobby);
                    });
                }));
                // Toggling writes the local player's IsReadyToStart property. The third lambda is
                // false when this client is a spectator.
                UIControl.RegisterControl("MENU", new MainMenuMapToggle(new Rect(664, 564, 200, 44), Loc.get("ready"), layer, (val) =>
                {
                    GameInstance.LocalPlayer.SetCustomProperties(Utilities.PHash(EPlayerProperties.IsReadyToStart.ToString(), val));
                }, () => GameInstance != null && GameInstance.LocalPlayer != null && (GameInstance.LocalPlayer as GalaxyAtWarPlayer).IsReadyToStart, () => !GalaxyAtWarClient.IsSpectator));
            }
        }

        // These checks run on every call, in priority order: disconnected, then no room, then
        // master client gone. SwitchState does not return, so the room block further down still
        // runs in this call whenever CurrentRoom is non-null.
        if (GameInstance.State == ExitGames.Client.Photon.LoadBalancing.ClientState.Disconnected)
        {
            UIControl.DismissLayerGroup("MAP");
            UIControl.DismissLayerGroup("MENU");
            stateMachine.SwitchState(state_droppedFromRoom);
        }
        else if (GameInstance.CurrentRoom == null)
        {
            UIControl.DismissLayerGroup("MAP");
            UIControl.DismissLayerGroup("MENU");
            stateMachine.SwitchState(state_Lobby);
        }
        else if (!GalaxyAtWarClient.MasterClientPresent)
        {
            UIControl.DismissLayerGroup("MAP");
            UIControl.DismissLayerGroup("MENU");
            stateMachine.SwitchState(state_masterClientLeftRoom);
        }
        else if(GameInstance.CurrentRoom != null)
        {
            // Players are sorted by ID so they fill empty boxes in a stable order.
            List<GalaxyAtWarPlayer> currentPlayers = GameInstance.CurrentRoom.Players.Values.OrderBy(p => p.ID).Select(p => p as GalaxyAtWarPlayer).ToList();

            int currentAiCount = GameInstance.CurrentRoom.GetProperty<int>(ERoomProperties.aiPlayersCount);
            int aiCounter = 0;
            // First pass: a box keeps its player only if that player is still in the room and
            // their spectator status matches the box type; otherwise the box is emptied. Kept
            // players are removed from currentPlayers, leaving only players that still need a box.
            for (int i = 0; i < playerBoxControls.Length; ++i)
            {
                if (playerBoxControls[i].myPlayerInfo != null)
                {
                    playerBoxControls[i].isAIActorBox = false;
                    if (!currentPlayers.Contains(playerBoxControls[i].myPlayerInfo))
                        playerBoxControls[i].myPlayerInfo = null;
                    else if (currentPlayers.Contains(playerBoxControls[i].myPlayerInfo) && playerBoxControls[i].myPlayerInfo.IsSpectator != playerBoxControls[i].isSpectatorBox)
                        playerBoxControls[i].myPlayerInfo = null;

                    else
                        currentPlayers.Remove(playerBoxControls[i].myPlayerInfo);
                }
            }

            if (currentPlayers.Count > 0)
            {
                // Boxes still flagged as AI from the previous call are not offered to humans here.
                // The AI pass below sets those flags again.
                List<MainMenuPlayerBox> available = playerBoxControls.Where(p => p.myPlayerInfo == null && !p.isSpectatorBox && !p.isAIActorBox).ToList();
                List<MainMenuPlayerBox> availableSpec = playerBoxControls.Where(p => p.myPlayerInfo == null && p.isSpectatorBox == true).ToList();
                
                for (int i = 0; i < currentPlayers.Count; ++i)
                {
                    GalaxyAtWarPlayer p = currentPlayers[i];
                    // Non-spectators fill free player boxes in box order. A player left over after
                    // the boxes run out is not shown in this call.
                    if (!p.IsSpectator && available.Count > 0)
                    {
                        MainMenuPlayerBox box = available[0];
                        box.myPlayerInfo = p;
                        available.RemoveAt(0);
                    }
                    else if (p.IsSpectator && availableSpec.Count > 0)
                    {
                        MainMenuPlayerBox box = availableSpec.Take(1).First();
                        box.myPlayerInfo = p;
                    }
                }                
            }

            // Empty player boxes, in box order, become AI boxes until aiPlayersCount is used up.
            // Each reads its difficulty from aiPlayer{n}_Index. For example, with a count of 2 and
            // boxes 2 and 3 empty, box 2 reads aiPlayer0_Index and box 3 reads aiPlayer1_Index.
            for (int i = 0; i < playerBoxControls.Length; ++i)
            {
                if (playerBoxControls[i].myPlayerInfo == null && !playerBoxControls[i].isSpectatorBox && currentAiCount > 0)
                {
                    playerBoxControls[i].isAIActorBox = true;
                    int aiDifficulty = GalaxyAtWarClient.Instance.CurrentRoom.GetProperty<int>(String.Format("aiPlayer{0}_Index", aiCounter++));
                    playerBoxControls[i].aiDifficultyIndex = aiDifficulty;
                    --currentAiCount;
                }                    
                else
                    playerBoxControls[i].isAIActorBox = false;
            }
        }

        // Refreshes the map properties on every call, so changes made by the master client show up
        // here.
        if (GameInstance.CurrentRoom != null)
        {
            List<GalaxyAtWarPlayer> currentPlayers = GameInstance.CurrentRoom.Players.Values.OrderBy(p => p.ID).Select(p => p as GalaxyAtWarPlayer).ToList();

            selectedMapName = GameInstance.CurrentRoom.GetProperty<string>(ERoomProperties.mapName);
            selectedMapDesc = Loc.get(GameInstance.CurrentRoom.GetProperty<string>(ERoomProperties.mapDesc));
            selectedMapPlayerCount = GameInstance.CurrentRoom.GetProperty<int>(ERoomProperties.mapPlayerCount);

            selectedMultiplayerMapIndex = MapStorage.GetMapIndex(selectedMapName, MapStorage.EMapType.Standard);

            // Once the room reports a running game, every menu group is dismissed and the state
            // moves to loading.
            if (GameInstance.CurrentRoom.IsGameRunning())
            {
                UIControl.DismissLayerGroup("MENU");
                UIControl.DismissLayerGroup("FLUFF");
                UIControl.DismissLayerGroup("MAP");
                UIControl.DismissLayerGroup("LOGO");
                UIControl.DismissLayerGroup("PROFILE_INFO");
                stateMachine.SwitchState(state_loadingGame);
            }

            // When the room's map differs from the one shown, every player's ready flag is
            // cleared, the MAP labels are rebuilt at layer 0.2 and a change sound plays.
            if (displayedMapName != selectedMapName)
            {
                foreach (GalaxyAtWarPlayer p in currentPlayers)
                {
                    p.SetCustomProperties(Utilities.PHash(EPlayerProperties.IsReadyToStart.ToString(), false));
                }

                UIControl.DismissLayerGroup("MAP");

                UIControl.RegisterControl("MAP", new MainMenuLabel(new Rect(524, 160, 350, 20), Utilities.CapitilizeString(selectedMapName), 0.2f));
                UIControl.RegisterControl("MAP", new MainMenuLabel(new Rect(534, 200, 330, 350), selectedMapDesc, "MainMenu: Status Label", 0.2f));

                SoundsManager.TriggerOneShotEvent("Menu:Room:MapChanged");

                displayedMapName = selectedMapName;

                // Matches each box's spectator flag to the current GameMaxPlayersCount.
                // isPlayerFlag holds i >= GameMaxPlayersCount, the value stored in isSpectatorBox.
                // When a box changes type and holds the local player, a request is sent to the
                // master client to move that player. For example, if the maximum drops from 6 to
                // 4, a local non-spectator in box 4 sends the downgrade message.
                for (int i = 0; i < playerBoxControls.Length; ++i)
                {
                    bool isSpectatorFlag = playerBoxControls[i].isSpectatorBox;
                    bool isPlayerFlag = (i >= GalaxyAtWarClient.GameMaxPlayersCount);
                    
                    if (isSpectatorFlag != isPlayerFlag)
                    {
                        if (playerBoxControls[i].myPlayerInfo != null)
                        {
                            GalaxyAtWarPlayer player = playerBoxControls[i].myPlayerInfo;
                            if (player.IsLocal)
                            {
                                // The message ID is the 64-bit hash of the message name, and the
                                // player's ID is the payload.
                                if (!player.IsSpectator)
                                    GalaxyAtWarClient.Instance.SendMultiMessage(GalaxyAtWarClient.MasterClientId, Utilities.Hash64bit("MultiDowngradeFromPlayerToSpectator"), player.ID);
                                else
                                    GalaxyAtWarClient.Instance.SendMultiMessage(GalaxyAtWarClient.MasterClientId, Utilities.Hash64bit("MultiPromoteFromSpectatorToPlayer"), player.ID);
                            }
                        }
                        playerBoxControls[i].isSpectatorBox = isPlayerFlag;
                    }                    
                }
            }
        }

        // Exit plays the transition-out sound. Dismissing the groups is left to the callbacks and
        // checks above.
        if (stateMachine.ExitState)
        {
            SoundsManager.TriggerOneShotEvent("Menu:TransitionOut");
        }
    }
}

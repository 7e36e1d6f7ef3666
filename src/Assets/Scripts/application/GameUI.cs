/*
 * Builds and tears down three screens of the game UI as state-machine handlers: the campaign
 * mission picker, the end-of-game statistics table and the end-of-mission result panel. Each
 * handler registers its widgets into named layer groups through UIControl when
 * stateMachine.EnterState is set, and undoes its input and timer changes when ExitState is set.
 * Button and list callbacks capture locals and the shared fields selectedMissionIndex,
 * selectedMissionName, missionNameToRestart and progressingFromMission. Every exit path dismisses
 * the groups it owns before switching state, often after a fade to black.
 */
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using System.Linq;
using System;
using Debug = UnityEngine.Debug;

public partial class GameUI : UnityEngine.MonoBehaviour
{
    /// <summary>
    /// Campaign screen state handler: on entry it totals the active profile's progress, draws the
    /// player box, the mission list and the selected mission's details, and wires the back and
    /// start buttons; on exit it only plays the leave sound.
    /// </summary>
    void state_campaign()
    {
        
        // Only the entry frame builds controls; later calls with neither flag set do nothing here,
        // so the registered controls and their callbacks drive the screen from then on.
        if (stateMachine.EnterState)
        {
            viewState = UIViewState.CampaignScreen;
            SoundsManager.TriggerOneShotEvent("Menu:TransitionIn");
            PlayerProfile playerProfile = ProfilesManager.GetActiveProfile();
            // These three counters are summed over every mission in storage and shown in the
            // player info box.
            int optionalObjectivesCount = 0;
            int playerMissionsEfficiencies = 0;
            int playerMissionsCompleted = 0;
           
            //compute player some stats
            {
                // A count of finished missions, not the highest finished index; the enabled
                // predicate given to the list box compares mission indices against it, so with 3
                // finished missions indices 0 through 3 are selectable.
                int maxEnabledMission = 0;
                for (int i = 0; i < MissionStorage.GetMissionCount(); ++i)
                {
                    MissionInfo mi = MissionStorage.GetMissionByIndex(i);

                    int playerMissionEfficiency = -1;
                    // The efficiency value is only added when the mission is finished, so
                    // unfinished missions add nothing to the efficiency total.
                    bool playerMissionDone = playerProfile.IsMissionFinished(mi.name, out playerMissionEfficiency);
                    if (playerMissionDone)
                    {
                        playerMissionsCompleted++;
                        maxEnabledMission++;
                        playerMissionsEfficiencies += playerMissionEfficiency;
                    }
                    // Optional objectives are counted for every mission, finished or not, so the
                    // efficiency ratio is measured against the whole campaign.
                    optionalObjectivesCount += mi.numOptionalObjectives;
                }
                // Selection is reset on every entry, so the screen always opens with the first
                // mission shown.
                selectedMissionIndex = 0;
                //player completed 33 out of 80
                float playerProgress = (float)playerMissionsCompleted / (float)MissionStorage.GetMissionCount();
                // Float division does not throw: with 5 optional objectives met out of 20 this
                // gives 0.25, and a total of zero gives NaN instead of an exception.
                float playerEfficiency = (float)playerMissionsEfficiencies / (float)optionalObjectivesCount;

                // Keeps the index within 0 to count-1 before it is used to look up the mission by
                // index.
                selectedMissionIndex = Mathf.Clamp(selectedMissionIndex, 0, MissionStorage.GetMissionCount() - 1);

                // The list box's is-selected callback compares against this name, so it must be
                // set before the list is registered.
                selectedMissionName = MissionStorage.GetMissionByIndex(selectedMissionIndex).name;
                // Each group of controls gets a slightly larger delay value passed to its
                // constructor, raised by 0.01 between groups.
                float delay = 0;

                //left player info box
                UIControl.RegisterControl("MENU", new MainMenuBox(new Rect(150, 150, 350, 90), delay));
                    // The count labels are built once from the totals above and are not refreshed
                    // while the screen is open.
                    UIControl.RegisterControl("MENU", new MainMenuLabel(new Rect(162, 187, 100, 20), string.Format(Loc.get("missions_completed") + " {0}/{1}", playerMissionsCompleted, MissionStorage.GetMissionCount()), "MainMenu: Missions Label", delay));
                    UIControl.RegisterControl("MENU", new MainMenuLabel(new Rect(162, 217, 100, 20), string.Format(Loc.get("optional_objectives").ToUpper() + " {0}/{1}", playerMissionsEfficiencies, optionalObjectivesCount), "MainMenu: Mission Efficiency Label", delay));
                    // The lambdas return the captured locals computed above, so the bar reads
                    // fixed values for this visit to the screen.
                    UIControl.RegisterControl("MENU", new MainMenuMissionProgress(new Rect(160, 208, 330, 10), () => { return playerProgress; }, () => { return playerEfficiency; }, delay));
                //left box
                UIControl.RegisterControl("MENU", new MainMenuBox(new Rect(150, 264, 350, 354), delay));

                //right box
                UIControl.RegisterControl("MENU", new MainMenuBox(new Rect(524, 150, 350, 468), delay));
                delay += 0.01f;
                
                //make left and right labels (orders + profile)
                UIControl.RegisterControl("MENU", new MainMenuLabel(new Rect(150, 160, 350, 20), delay, () => { return ProfilesManager.GetActiveProfileNick(); }));
                delay += 0.01f;
                UIControl.RegisterControl("MENU", new MainMenuLabel(new Rect(150, 264, 350, 20), delay, () => { return Loc.get("orders"); }));
                // The client is put in offline single-player mode as soon as the campaign screen
                // opens; the start action sets it again just before loading.
                GalaxyAtWarClient.Instance.SetConnectionMode(EConnectionMode.Offline_SinglePlayer);
                delay += 0.01f;
                //window in the back contains the description
                UIControl.SetLayerOrder("MISSION", 1);
                //make the window in the foreground that contains the mission name
                UIControl.SetLayerOrder("MISSION_NAME", 2);
                // Mission numbers are shown 1-based, so index 0 is labelled as mission 1.
                UIControl.RegisterControl("MISSION_NAME", new MainMenuLabel(new Rect(790, 180, 350, 20), Loc.get("mission") + " " + (selectedMissionIndex + 1), "MainMenu: Mission Description", delay));
                UIControl.RegisterControl("MISSION_NAME", new MainMenuLabel(new Rect(590, 198, 350, 20), Loc.get(selectedMissionName), delay));
                
                //window in the back contains the description
                UIControl.SetLayerOrder("MISSION", 1);
                // Splash art is looked up by the mission's splashName, not by its name.
                Texture2D texture = MissionStorage.GetSplashArtByName(MissionStorage.GetMissionByIndex(selectedMissionIndex).splashName);

                // Kept in a local so the selection callback can place replacement descriptions in
                // the same rectangle.
                Rect descriptionRect = new Rect(539, 320, 320, 230);
                //make the info that could be changed
                UIControl.RegisterControl("MISSION", new MainMenuTexture(new Rect(534, 160, 330, 143), texture, delay));
                UIControl.RegisterControl("MISSION", new MainMenuRichTextLabel(descriptionRect, Loc.get(MissionStorage.GetMissionByIndex(selectedMissionIndex).description), "MainMenu: Mission Description", delay));
                delay += 0.01f;
                // The list box receives the mission list and four callbacks: selection changed,
                // is-selected, is-enabled and the efficiency to show for each mission name.
                UIControl.RegisterControl("MENU", new MainMenuCampaignListBox
                    (new Rect(160, 314, 330, 290)
                    , MissionStorage.MissionInfos
                    , (string missionName, bool selected) =>
                        {
                            // Deselect notifications are ignored; only a newly selected mission
                            // updates the detail panel.
                            if (selected)
                            {
                                selectedMissionName = missionName;
                                int selectedIndex = MissionStorage.GetMissionIndex(selectedMissionName);
                                // The detail controls are rebuilt only when the index changes, so
                                // clicking the current mission again does not flicker the panel.
                                if (selectedIndex != selectedMissionIndex)
                                {
                                    // The MISSION group holds the splash texture and description,
                                    // so dismissing it clears the old mission before the new ones
                                    // are registered.
                                    UIControl.DismissLayerGroup("MISSION");
                                    // delay is a captured variable, so at click time it holds its
                                    // final value after all increments on entry, about 0.06, not
                                    // the value it had when the list box was built.
                                    UIControl.RegisterControl("MISSION_NAME", new MainMenuLabel(new Rect(790, 180, 350, 20), Loc.get("mission") + " " + (selectedIndex + 1), "MainMenu: Mission Description", delay));
                                    UIControl.RegisterControl("MISSION_NAME", new MainMenuLabel(new Rect(590, 198, 350, 20), Loc.get(selectedMissionName), delay));


                                    Texture2D text = MissionStorage.GetSplashArtByName(MissionStorage.GetMissionByIndex(selectedIndex).splashName);
                                    //make the info that could be changed
                                    UIControl.RegisterControl("MISSION", new MainMenuTexture(new Rect(534, 160, 330, 143), text, delay));
                                    UIControl.RegisterControl("MISSION", new MainMenuRichTextLabel(descriptionRect, Loc.get(MissionStorage.GetMissionByIndex(selectedIndex).description), "MainMenu: Mission Description", delay));
                                }
                                // Stored after the comparison above so the next click compares
                                // against the mission now on display.
                                selectedMissionIndex = selectedIndex;
                            }
                        }
                    , (string missionName) => { return selectedMissionName == missionName; }
                    , (string missionName) => { int missionIndex = MissionStorage.GetMissionIndex(missionName); return missionIndex <= maxEnabledMission; }
                    , (string missionName) => { int missionEfficiency = -1; ProfilesManager.GetActiveProfile().IsMissionFinished(missionName, out missionEfficiency); return missionEfficiency; }, delay));
                delay += 0.01f;
                // Back removes all three groups this screen registered and cleans up the game
                // instance before returning to the main menu state.
                UIControl.RegisterControl("MENU", new MainMenuButton(new Rect(534, 564, 120, 44), Loc.get("back"), delay, () =>
                    {
                        UIControl.DismissLayerGroup("MISSION");
                        UIControl.DismissLayerGroup("MENU");
                        UIControl.DismissLayerGroup("MISSION_NAME");
                        GameInstance.Cleanup();
                        stateMachine.SwitchState(state_back: new StateMachine.State(state_mainMenu));
                    }));
                delay += 0.01f;
                // The first delegate is the enable predicate and always returns true, so the start
                // button is never disabled.
                UIControl.RegisterControl("MENU", new MainMenuButton(new Rect(664, 564, 200, 44), Loc.get("start_game"), delay, () => { return true; }, () =>
                {
                    

                    // These groups are dismissed immediately, while MENU is dismissed through the
                    // call below that runs the start action afterwards.
                    UIControl.DismissLayerGroup("FLUFF");
                    UIControl.DismissLayerGroup("PROFILE_INFO");
                    UIControl.DismissLayerGroup("MISSION");
                        UIControl.DismissLayerGroup("LOGO");
                    // The action runs once MENU is dismissed; it must set missionName before
                    // looking up the mission info, since the lookup reads
                    // GalaxyAtWarCore.missionName.
                    UIControl.DismissSingleLayerAndPerformAction("MENU", () =>
                        {
                            GalaxyAtWarClient.Instance.SetConnectionMode(EConnectionMode.Offline_SinglePlayer);
                            GalaxyAtWarCore.missionName = selectedMissionName;
                            MissionInfo missionInfo = MissionStorage.GetMissionInfoByName(GalaxyAtWarCore.missionName);
                            GalaxyAtWarCore.mapName = missionInfo.map;
                            // opponentDifficulty is shifted down by one, so a mission with
                            // difficulty 1 passes 0.
                            GameInstance.CreateMissionActors(missionInfo.opponentDifficulty - 1);
                            stateMachine.SwitchState(state_loadingGame);
                        });
                }));
            }
        }
        // Exit only plays the leave sound; removing the layer groups is done by the buttons that
        // switch state.
        if (stateMachine.ExitState)
        {
            SoundsManager.TriggerOneShotEvent("Menu:TransitionOut");
        }
    }

    /// <summary>
    /// End-of-game summary state handler: it freezes input and the timer, records multiplayer
    /// results, then draws one column of bars per actor for ten statistics and highlights the
    /// winner.
    /// </summary>
    void state_summaryScreen()
    {
        if (stateMachine.EnterState)
        {
            // PushBlockade and Pause are paired with PopBlockade and Resume in the exit block, so
            // they stay balanced only if this state is left through the state machine.
            GalaxyAtWarInput.PushBlockade();
            GalaxyAtWarTimer.Pause();
            GalaxyAtWarTacticalView.ReleaseSelection();
            viewState = UIViewState.GameSummaryScreen;
            
            // Profile statistics and rating change only for online multiplayer games.
            if (GalaxyAtWarClient.ConnectionMode == EConnectionMode.Online_MultiPlayer)
            {
                ProfilesManager.GetActiveProfile().UpdateMultiplayerStats();

                // Only the winning local player gains rating, by the profile's PoolRank; the
                // profile is saved before the new rating is sent to the service interface.
                if (GalaxyAtWarClient.LocalHumanActorID == GalaxyAtWarClient.WinnerId)
                {
                    ProfilesManager.GetActiveProfile().MultiplayerRating += ProfilesManager.GetActiveProfile().PoolRank;
                }
                ProfilesManager.SaveProfiles();
                SCServiceManager.Interface.UserRank = ProfilesManager.GetActiveProfile().MultiplayerRating;
            }

            // Achievement collection is finalised for every game, online or offline.
            CollectorAchievements.OnFinish();

            GalaxyAtWarActor[] actors = GalaxyAtWarClient.Instance.Actors.Values.ToArray();
            // false sorts before true, so humans come first, then non-neutral AI actors, with the
            // neutral actor last; LINQ orderby is stable, so ties keep the order of the actors
            // array.
            var comparer = from p in actors
                           orderby (!p.IsHuman), (p.ID == ActorId.Neutral)
                           select p;
            // The panel is widened by 150 and moved left by 75 for each actor beyond three,
            // keeping its centre at x 512: 3 actors give x 155 and width 714, 4 give x 80 and
            // width 864.
            Vector2 position = new Vector2((float)(155 - (comparer.Count() - 3) * 75), 150);
            Vector2 size = new Vector2((float)(264 + 150 * comparer.Count()), 468);

            // buttonPosition is the bottom-right corner of the panel; the main menu button and
            // winner text are placed relative to it.
            Vector2 buttonPosition = position + size;

            float depth = 0.0f;

            UIControl.RegisterControl("SUMMARY", new MainMenuLabel(new Rect(150, 100, 724, 20), 0.0f, () => { return Loc.get("game_summary"); }));
            depth += 0.01f;
            UIControl.RegisterControl("SUMMARY", new MainMenuBox(new Rect(position.x, position.y, size.x, size.y), 0.1f));
            // Row labels start 70 below the panel top and are 30 apart; with the panel at y 150
            // the ten rows run from 220 to 490.
            float y = position.y + 70;
            float x = position.x + 50;

            depth += 0.01f;
            UIControl.RegisterControl("SUMMARY", new MainMenuLabel(new Rect(x, y, 150, 20), Loc.get("fleets_produced"), "Summary: Row Label", depth));
            depth += 0.01f;
            y += 30;
            UIControl.RegisterControl("SUMMARY", new MainMenuLabel(new Rect(x, y, 150, 20), Loc.get("fleets_destroyed"), "Summary: Row Label", depth));
            depth += 0.01f;
            y += 30;
            UIControl.RegisterControl("SUMMARY", new MainMenuLabel(new Rect(x, y, 150, 20), Loc.get("fleets_lost"), "Summary: Row Label", depth));
            depth += 0.01f;
            y += 30;
            UIControl.RegisterControl("SUMMARY", new MainMenuLabel(new Rect(x, y, 150, 20), Loc.get("armies_destroyed"), "Summary: Row Label", depth));
            depth += 0.01f;
            y += 30;
            UIControl.RegisterControl("SUMMARY", new MainMenuLabel(new Rect(x, y, 150, 20), Loc.get("armies_lost"), "Summary: Row Label", depth));
            depth += 0.01f;
            y += 30;
            UIControl.RegisterControl("SUMMARY", new MainMenuLabel(new Rect(x, y, 150, 20), Loc.get("damage_dealt"), "Summary: Row Label", depth));
            depth += 0.01f;
            y += 30;
            UIControl.RegisterControl("SUMMARY", new MainMenuLabel(new Rect(x, y, 150, 20), Loc.get("damage_received"), "Summary: Row Label", depth));
            depth += 0.01f;
            y += 30;
            UIControl.RegisterControl("SUMMARY", new MainMenuLabel(new Rect(x, y, 150, 20), Loc.get("resources_delivered"), "Summary: Row Label", depth));
            depth += 0.01f;
            y += 30;
            UIControl.RegisterControl("SUMMARY", new MainMenuLabel(new Rect(x, y, 150, 20), Loc.get("resources_lost"), "Summary: Row Label", depth));
            depth += 0.01f;
            y += 30;
            UIControl.RegisterControl("SUMMARY", new MainMenuLabel(new Rect(x, y, 150, 20), Loc.get("systems_destroyed"), "Summary: Row Label", depth));

            y = position.y + 100;
            x = position.x + 300;
            int actorIndex = 0;
            // comparer is a deferred query, so each Count() above and this foreach re-run the
            // ordering over the actors array.
            foreach (GalaxyAtWarActor actor in comparer)
            {
                y = (position.y + 70);
                // Columns are 150 apart starting 250 right of the panel edge; with 3 actors at x
                // 155 they sit at 405, 555 and 705.
                x = (position.x + 250 + (150 * actorIndex++));

                float w = 120;
                
                depth += 0.01f;
                // The actor name is drawn one row above the first bar, which is also where the
                // winner box starts.
                float barStart = y - 30;

                GalaxyAtWarAnalytics a = GalaxyAtWarAnalytics.GetForActor(actor.ID);
                Color color = actor.MyColor;

                UIControl.RegisterControl("SUMMARY", new MainMenuLabel(new Rect(x, barStart, w, 20), actor.Name, "Summary: Player Name Label", depth));

                int produced = a.CreatedSiegeFleets + a.CreatedInvasionFleets + a.CreatedBattleFleets;
                // Each row's maximum starts from this actor's own value and is then taken over all
                // actors, so every bar is scaled against the largest value in its row.
                int maxProduced = produced;
                depth += 0.01f;
                // The maxima loop over the unsorted actors array; the order does not change the
                // maximum.
                for (int i = 0; i < actors.Length; ++i)
                {
                    GalaxyAtWarAnalytics other = GalaxyAtWarAnalytics.GetForActor(actors[i].ID);
                    maxProduced = Mathf.Max(maxProduced, other.CreatedSiegeFleets + other.CreatedInvasionFleets + other.CreatedBattleFleets);
                }
                UIControl.RegisterControl("SUMMARY", new MainMenuSummaryProgress(new Rect(x, y, w, 20), color, produced, maxProduced, depth));

                int destroyed = a.DestroyedBattleFleets + a.DestroyedSiegeFleets + a.DestroyedInvasionFleets;
                int maxDestroyed = destroyed;
                for (int i = 0; i < actors.Length; ++i)
                {
                    GalaxyAtWarAnalytics other = GalaxyAtWarAnalytics.GetForActor(actors[i].ID);
                    maxDestroyed = Mathf.Max(maxDestroyed, other.DestroyedBattleFleets + other.DestroyedSiegeFleets + other.DestroyedInvasionFleets);
                }
                depth += 0.01f;
                y += 30;
                UIControl.RegisterControl("SUMMARY", new MainMenuSummaryProgress(new Rect(x, y, w, 20), color, destroyed, maxDestroyed, depth));

                int lost = a.LostInvasionFleets + a.LostSiegeFleets + a.LostBattleFleets;
                int maxLost = lost;
                for (int i = 0; i < actors.Length; ++i)
                {
                    GalaxyAtWarAnalytics other = GalaxyAtWarAnalytics.GetForActor(actors[i].ID);
                    maxLost = Mathf.Max(maxLost, other.LostInvasionFleets + other.LostSiegeFleets + other.LostBattleFleets);
                }
                depth += 0.01f;
                y += 30;
                UIControl.RegisterControl("SUMMARY", new MainMenuSummaryProgress(new Rect(x, y, w, 20), color, lost, maxLost, depth));

                int armiesDestroyed = a.ArmiesDestroyed;
                int maxArmiesDestroyed = armiesDestroyed;
                for (int i = 0; i < actors.Length; ++i)
                {
                    GalaxyAtWarAnalytics other = GalaxyAtWarAnalytics.GetForActor(actors[i].ID);
                    maxArmiesDestroyed = Mathf.Max(maxArmiesDestroyed, other.ArmiesDestroyed);
                }
                depth += 0.01f;
                y += 30;
                UIControl.RegisterControl("SUMMARY", new MainMenuSummaryProgress(new Rect(x, y, w, 20), color, armiesDestroyed, maxArmiesDestroyed, depth));

                int armiesLost = a.ArmiesLost;
                int maxArmiesLost = armiesLost;
                for (int i = 0; i < actors.Length; ++i)
                {
                    GalaxyAtWarAnalytics other = GalaxyAtWarAnalytics.GetForActor(actors[i].ID);
                    maxArmiesLost = Mathf.Max(maxArmiesLost, other.ArmiesLost);
                }
                depth += 0.01f;
                y += 30;
                UIControl.RegisterControl("SUMMARY", new MainMenuSummaryProgress(new Rect(x, y, w, 20), color, armiesLost, maxArmiesLost, depth));

                int dmgDone = a.LandDamageDealt + a.SpaceDamageDealt;
                int maxDmgDone = dmgDone;
                for (int i = 0; i < actors.Length; ++i)
                {
                    GalaxyAtWarAnalytics other = GalaxyAtWarAnalytics.GetForActor(actors[i].ID);
                    maxDmgDone = Mathf.Max(maxDmgDone, other.LandDamageDealt + other.SpaceDamageDealt);
                }
                depth += 0.01f;
                y += 30;
                UIControl.RegisterControl("SUMMARY", new MainMenuSummaryProgress(new Rect(x, y, w, 20), color, dmgDone, maxDmgDone, depth));

                int dmgReceived = a.LandDamageReceived + a.SpaceDamageReceived;
                int maxDmgReceived = dmgReceived;
                for (int i = 0; i < actors.Length; ++i)
                {
                    GalaxyAtWarAnalytics other = GalaxyAtWarAnalytics.GetForActor(actors[i].ID);
                    maxDmgReceived = Mathf.Max(maxDmgReceived, other.LandDamageReceived + other.SpaceDamageReceived);
                }
                depth += 0.01f;
                y += 30;
                UIControl.RegisterControl("SUMMARY", new MainMenuSummaryProgress(new Rect(x, y, w, 20), color, dmgReceived, maxDmgReceived, depth));

                // Delivered resources are created minus lost transport fleets, so this value and
                // its maximum can be negative.
                int deliveredResources = a.CreatedTransportFleets - a.LostTransportFleets;
                int maxDeliveredResources = deliveredResources;
                for (int i = 0; i < actors.Length; ++i)
                {
                    GalaxyAtWarAnalytics other = GalaxyAtWarAnalytics.GetForActor(actors[i].ID);
                    maxDeliveredResources = Mathf.Max(maxDeliveredResources, other.CreatedTransportFleets - other.LostTransportFleets);
                }
                depth += 0.01f;
                y += 30;
                UIControl.RegisterControl("SUMMARY", new MainMenuSummaryProgress(new Rect(x, y, w, 20), color, deliveredResources, maxDeliveredResources, depth));

                int lostResources = a.LostTransportFleets;
                int maxLostResources = lostResources;
                for (int i = 0; i < actors.Length; ++i)
                {
                    GalaxyAtWarAnalytics other = GalaxyAtWarAnalytics.GetForActor(actors[i].ID);
                    maxLostResources = Mathf.Max(maxLostResources, other.LostTransportFleets);
                }
                depth += 0.01f;
                y += 30;
                UIControl.RegisterControl("SUMMARY", new MainMenuSummaryProgress(new Rect(x, y, w, 20), color, lostResources, maxLostResources, depth));

                int systemsDestroyed = a.PlanetSystemsDestroyed;
                int maxSystemsDestroyed = systemsDestroyed;
                for (int i = 0; i < actors.Length; ++i)
                {
                    GalaxyAtWarAnalytics other = GalaxyAtWarAnalytics.GetForActor(actors[i].ID);
                    maxSystemsDestroyed = Mathf.Max(maxSystemsDestroyed, other.PlanetSystemsDestroyed);
                }
                depth += 0.01f;
                y += 30;
                UIControl.RegisterControl("SUMMARY", new MainMenuSummaryProgress(new Rect(x, y, w, 20), color, systemsDestroyed, maxSystemsDestroyed, depth));

                // Only the winning actor's column gets the surrounding box and the win message.
                if (actor.ID == GalaxyAtWarClient.WinnerId)
                {
                    depth += 0.01f;
                    // Height spans from 10 above the name to the bottom of the last bar: with the
                    // name at 190 and the last bar at 490 the box runs from 180 with height 340.
                    UIControl.RegisterControl("SUMMARY", new MainMenuBox(new Rect(x - 10, barStart - 10, w + 20, (y + 30) - (barStart - 10)), depth, "Summary: Winner Box"));
                    depth += 0.01f;
                    // The win message is placed 60 above the panel bottom, below the last
                    // statistics row.
                    UIControl.RegisterControl("SUMMARY", new MainMenuProfileLabel(new Rect(position.x + 50, buttonPosition.y - 60, 300, 20), actor.Name + " " + Loc.get("has_won_the_game"), "MainMenu: Chat Text", true, true, Color.white, false, depth, 0.0f));
                }
            }
            depth += 0.01f;
            // The summary group is removed before the fade, and the state switches to the main
            // menu only in the fade callback.
            UIControl.RegisterControl("SUMMARY", new MainMenuButton(new Rect(buttonPosition.x - 200, buttonPosition.y - 50, 180, 40), "MAIN MENU", depth, () =>
                {
                    UIControl.DismissLayerGroup("SUMMARY");
                    FadeController.FadeToBlack(() => 
                    {
                        stateMachine.SwitchState(new StateMachine.State(state_mainMenu));
                    });
                }));
        }
        // Undoes the entry block's input blockade and timer pause, then runs the shared cleanup
        // and fade from black.
        if (stateMachine.ExitState)
        {
            GalaxyAtWarInput.PopBlockade();
            GalaxyAtWarTimer.Resume();
            _cleanupAndFadeFromBlack();
        }
    }
    /// <summary>
    /// Mission result state handler: it freezes play, shows main and optional objective outcomes
    /// sized to fit their text, records the result in the profile on success, and offers restart,
    /// main menu and, on success, continue.
    /// </summary>
    void state_inGameMissionFinished()
    {
        if (stateMachine.EnterState)
        {
            // Writes the state name to the Unity console each time this screen is entered.
            print("state_inGameMissionFinished");
            GalaxyAtWarInput.PushBlockade();
            GalaxyAtWarTimer.Pause();
            GalaxyAtWarTacticalView.ReleaseSelection();
            viewState = UIViewState.InGameMissionFinishedScreen;
            List<GoalPresentationInfo> goalInfo = MissionManager.GetMissionGoalsPresentationInfo();
            List<GoalPresentationInfo> optionalGoalInfo = MissionManager.GetOptionalGoalsPresentationInfo();
            // Height grows 20 per objective line; with 3 main and 2 optional goals on success it
            // is 210 + 100 + 150 = 460.
            int height = 210 + (goalInfo.Count + optionalGoalInfo.Count) * 20;


            // The extra 150 covers the optional objectives heading, its spacing and the
            // effectiveness boxes, which are drawn only on success.
            if (optionalGoalInfo.Count > 0 && MissionManager.Success)
            {
                height += 150;
            }
            // Styles are fetched from the visualizator's skin by name, so a renamed style in the
            // skin changes these lookups.
            GUIStyle completedTitleStyle = GalaxyAtWarVisualizator.Skin.GetStyle("Mission Summary: Completed Title");
            GUIStyle failedTitleStyle = GalaxyAtWarVisualizator.Skin.GetStyle("Mission Summary: Failed Title");
            GUIStyle subtitleStyle = GalaxyAtWarVisualizator.Skin.GetStyle("Mission Summary: Subtitle");
            GUIStyle objCompletedStyle = GalaxyAtWarVisualizator.Skin.GetStyle("Mission Summary: Objective Completed");
            GUIStyle objFailedStyle = GalaxyAtWarVisualizator.Skin.GetStyle("Mission Summary: Objective Failed");
            GUIStyle posBoxStyle = GalaxyAtWarVisualizator.Skin.GetStyle("Mission Summary: Efficiency Box Positive");
            GUIStyle negBoxStyle = GalaxyAtWarVisualizator.Skin.GetStyle("Mission Summary: Efficiency Box Negative");
            // Width is at least 400 and grows to the widest caption plus 20.
            float biggestString = 400;
            for (int i = 0; i < goalInfo.Count; ++i)
            {
                GoalPresentationInfo gpi = goalInfo[i];
                // Main captions are measured after localisation, matching how they are drawn
                // below.
                biggestString = Mathf.Max(biggestString, objCompletedStyle.CalcSize(new GUIContent(Loc.get(gpi.caption))).x + 20);
            }
            if (optionalGoalInfo.Count > 0 && MissionManager.Success)
            {
                for (int i = 0; i < optionalGoalInfo.Count; ++i)
                {
                    GoalPresentationInfo gpi = optionalGoalInfo[i];
                    // Optional captions are measured raw, matching how they are drawn in the
                    // optional objectives loop.
                    biggestString = Mathf.Max(biggestString, objCompletedStyle.CalcSize(new GUIContent(gpi.caption)).x + 20);
                }
            }


            Vector2 size = new Vector2(biggestString, height);



            // Centres the panel on 512, 384; a 400 by 460 panel lands at 312, 154.
            Vector2 position = new Vector2(512 - size.x / 2, 384 - size.y / 2);

            Vector2 buttonPosition = position + size;

            float depth = 0.0f;

            UIControl.RegisterControl("SUMMARY", new MainMenuBox(new Rect(position.x, position.y, size.x, size.y), 0.1f));
            float y = position.y + 10;
            float x = position.x + 50;
            // The text width leaves the 50-pixel left inset on both sides, so it equals size.x
            // minus 100.
            float maxWidth = (size.x - (x - position.x) * 2);
            depth += 0.01f;
            if (MissionManager.Success)
            {
                UIControl.RegisterControl("SUMMARY", new MainMenuLabel(new Rect(x, y, maxWidth, 20), Loc.get("mission_completed"), completedTitleStyle, 0.0f));
            }
            else
            {
                UIControl.RegisterControl("SUMMARY", new MainMenuLabel(new Rect(x, y, maxWidth, 20), Loc.get("mission_failed"), failedTitleStyle, 0.0f));
            }
            depth += 0.01f;
            y += 25;
            // Seconds are truncated to whole numbers before building the TimeSpan.
            TimeSpan t = new TimeSpan(0, 0, (int)MissionManager.MissionTime);

            // The m specifier is the minutes component only, so 125.7 seconds shows 2:05 and hours
            // are dropped, making 3725 seconds also show 2:05.
            string elapsedTime = string.Format("{0:m\\:ss}", t);

            UIControl.RegisterControl("SUMMARY", new MainMenuLabel(new Rect(x, y, maxWidth, 20), string.Format(Loc.get("elapsed_time") + " " + elapsedTime), subtitleStyle, depth));
            y += 50;
            depth += 0.01f;
            UIControl.RegisterControl("SUMMARY", new MainMenuLabel(new Rect(x, y, maxWidth, 20), Loc.get("main_objectives"), subtitleStyle, depth));


            // Each main objective is drawn on its own 20-pixel line in the completed or failed
            // style.
            for (int i = 0; i < goalInfo.Count; ++i)
            {
                y += 20;
                depth += 0.01f;
                GoalPresentationInfo
                    gpi = goalInfo[i];
                UIControl.RegisterControl("SUMMARY", new MainMenuLabel(new Rect(x, y, maxWidth, 20), Loc.get(gpi.caption), gpi.accomplished ? objCompletedStyle : objFailedStyle, depth));
            }

            // Stays 0 when the mission failed or has no optional goals; this count is what gets
            // recorded in the profile.
            int numOptionalAccomplished = 0;
            if (optionalGoalInfo.Count > 0 && MissionManager.Success)
            {
                y += 50;
                depth += 0.01f;
                UIControl.RegisterControl("SUMMARY", new MainMenuLabel(new Rect(x, y, maxWidth, 20), Loc.get("optional_objectives").ToUpper(), subtitleStyle, depth));

                for (int i = 0; i < optionalGoalInfo.Count; ++i)
                {

                    y += 20;
                    depth += 0.01f;
                    GoalPresentationInfo
                        gpi = optionalGoalInfo[i];
                    UIControl.RegisterControl("SUMMARY", new MainMenuLabel(new Rect(x, y, maxWidth, 20), gpi.caption, gpi.accomplished ? objCompletedStyle : objFailedStyle, depth));
                    if (gpi.accomplished)
                        ++numOptionalAccomplished;
                }
                y += 50;
                depth += 0.01f;
                UIControl.RegisterControl("SUMMARY", new MainMenuLabel(new Rect(x, y, maxWidth, 20), Loc.get("mission_effectiveness"), subtitleStyle, depth));
                y += 30;
                depth += 0.01f;
                float effBoxWidth = 100;
                // Starts one and a half box widths plus a gap left of centre, so three 100-wide
                // boxes with 10-pixel gaps span centre minus 160 to centre plus 160.
                x = position.x + size.x / 2 - effBoxWidth / 2 - effBoxWidth - 10;
                for (int i = 0; i < optionalGoalInfo.Count; ++i)
                {
                    // The first numOptionalAccomplished boxes are positive and the rest negative,
                    // so the boxes show a count, not which goals were met.
                    UIControl.RegisterControl("SUMMARY", new MainMenuBox(new Rect(x, y, effBoxWidth, 20), depth, i < numOptionalAccomplished ? posBoxStyle : negBoxStyle));
                    x += effBoxWidth + 10;
                }
            }
            if (MissionManager.Success)
            {
                Debug.Log("MissionManager.MissionName " + MissionManager.MissionName);
                // Profiles are saved only when SetMissionFinished returns true.
                if (ProfilesManager.GetActiveProfile().SetMissionFinished(MissionManager.MissionName, numOptionalAccomplished))
                    ProfilesManager.SaveProfiles();
                depth += 0.01f;
                x = position.x + 10;
                // Restart stores the current mission name for the restarting state, then removes
                // both the in-game HUD and the summary before fading.
                UIControl.RegisterControl("SUMMARY", new MainMenuButton(new Rect(x, buttonPosition.y - 75, 150, 30), Loc.get("restart"), depth, () =>
                    {
                        missionNameToRestart = GalaxyAtWarCore.missionName;
                        UIControl.DismissLayerGroup("INGAME");
                        UIControl.DismissLayerGroup("SUMMARY");
                        FadeController.FadeToBlack(() =>
                            {
                                stateMachine.SwitchState(state_back: new StateMachine.State(state_restartingMission));
                            });
                    }));

                // Shares the restart button's x and sits 35 below it in the left column.
                UIControl.RegisterControl("SUMMARY", new MainMenuButton(new Rect(x, buttonPosition.y - 40, 150, 30), Loc.get("main_menu"), depth, () =>
                    {
                        UIControl.DismissLayerGroup("INGAME");
                        UIControl.DismissLayerGroup("SUMMARY");
                        FadeController.FadeToBlack(() =>
                            {
                                stateMachine.SwitchState(state_back: new StateMachine.State(state_mainMenu));
                            });
                    }));
                // Moves right past the 150-wide button column and a 10-pixel gap for the continue
                // button.
                x += 150 + 10;

                // Continue is 65 tall, spanning both left-hand button rows, and fills the
                // remaining width minus 180.
                UIControl.RegisterControl("SUMMARY", new MainMenuButton(new Rect(x, buttonPosition.y - 75, size.x - 20 - 160, 65), Loc.get("continue"), depth, () =>
                    {
                        // Continue records the finished mission for the progressing state and
                        // dismisses only SUMMARY, unlike restart and main menu.
                        progressingFromMission = GalaxyAtWarCore.missionName;
                        UIControl.DismissLayerGroup("SUMMARY");
                        FadeController.FadeToBlack(() =>
                            {
                                stateMachine.SwitchState(state_back: new StateMachine.State(state_progressingMission));
                            });
                    }));
            }
            else
            {
                // On failure only main menu and restart are offered, side by side, each 185 wide
                // with a 10-pixel gap.
                depth += 0.01f;
                x = position.x + 10;
                UIControl.RegisterControl("SUMMARY", new MainMenuButton(new Rect(x, buttonPosition.y - 50, 185, 40), Loc.get("main_menu"), depth, () =>
                    {
                        UIControl.DismissLayerGroup("INGAME");
                        UIControl.DismissLayerGroup("SUMMARY");
                        FadeController.FadeToBlack(() =>
                            {
                                stateMachine.SwitchState(state_back: new StateMachine.State(state_mainMenu));
                            });
                    }));
                x += 185 + 10;
                UIControl.RegisterControl("SUMMARY", new MainMenuButton(new Rect(x, buttonPosition.y - 50, 185, 40), Loc.get("restart"), depth, () =>
                    {
                        missionNameToRestart = GalaxyAtWarCore.missionName;
                        UIControl.DismissLayerGroup("INGAME");
                        UIControl.DismissLayerGroup("SUMMARY");
                        FadeController.FadeToBlack(() =>
                            {
                                stateMachine.SwitchState(state_back: new StateMachine.State(state_restartingMission));
                            });
                    }));
            }
            // Achievement collection is finalised on both success and failure, after the profile
            // update above.
            CollectorAchievements.OnFinish();
        }
        // Mirrors the entry block: the input blockade is popped and the timer resumed before the
        // shared cleanup and fade from black.
        if (stateMachine.ExitState)
        {
            GalaxyAtWarInput.PopBlockade();
            GalaxyAtWarTimer.Resume();
            _cleanupAndFadeFromBlack();
        }
    }
}

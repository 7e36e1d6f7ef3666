/*
 * UI driver that fetches friend leaderboard data and shows it as paged label rows with arrow
 * buttons. It also steps the network client, game core, state machine and UI controls each frame.
 * It tears a game session down and loads the "Empty" scene. When disconnected, it draws a dialog
 * whose exit button performs a similar teardown and reconnects.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using MCDebug;

public partial class GameUI : MonoBehaviour
{
    /// <summary>
    /// Requests leaderboard entries and, in the callback, cuts the returned string into pages of
    /// ten entries. It renders the first page. When there is more than one page, it registers four
    /// arrow buttons that switch pages through LeaderboardPagination.
    /// </summary>
    private void GetLeaderboard(bool friends = false)
    {
        // Clears buttons from any earlier request, so repeated calls do not stack them.
        UIControl.DismissLayerGroup("PAGINATION_BUTTONS");

        Vector2 boxSize = new Vector2(900, 600);
        Vector2 boxPadding = new Vector2(10, 10);
        float delay = 0f;
        float lineHeight = 20f;


        GUIStyle statsButtonArrowRightmostStyle = Skin.GetStyle("MainMenu: Stats Button Arrow Rightmost");
        GUIStyle statsButtonArrowLeftmostStyle = Skin.GetStyle("MainMenu: Stats Button Arrow Leftmost");
        GUIStyle statsButtonArrowRightStyle = Skin.GetStyle("MainMenu: Stats Button Arrow Right");
        GUIStyle statsButtonArrowLeftStyle = Skin.GetStyle("MainMenu: Stats Button Arrow Left");

        try
        {
            SCServiceManager.Interface.LeaderboardEntriesForFriends((string str) =>
            {

                if (str != "-1")
                {
                    // Captured by all four button closures, so they share one page index for as
                    // long as the buttons exist.
                    int pageCurrent = 0;

                    string[] stringArray = str.Split(stringSeparators01, StringSplitOptions.None);
                    List<string> listPage = new List<string>();
                    int counter = 0;
                    int counter2 = 0;
                    string pageSting = string.Empty;


                    foreach (string s in stringArray)
                    {
                        // Each entry is rejoined with the first separator, so a page keeps the
                        // same format that LeaderboardPagination splits again.
                        pageSting += s + stringSeparators01[0];
                        counter++;
                        counter2++;
                        // A page closes after ten entries or at the last entry; 23 entries give
                        // pages of 10, 10 and 3.
                        if (counter2 == 10 || counter == stringArray.Length)
                        {
                            pageSting = pageSting.Remove(pageSting.Length - 11);
                            listPage.Add(pageSting);
                            pageSting = string.Empty;
                            counter2 = 0;
                        }
                    }

                    // Split always yields at least one element, so listPage has at least one page
                    // here.
                    LeaderboardPagination(listPage[pageCurrent], delay);

                    if (listPage.Count > 1)
                    {
                        // The buttons use their own layer group and order, separate from the 1211
                        // that LeaderboardPagination sets for the row labels.
                        UIControl.SetLayerOrder("PAGINATION_BUTTONS", 1215);
                        float linePaginationButtons = 21f;

                         
                        // Each button's delay grows by 0.01, so the four appear staggered.
                        delay += 0.01f;
                        UIControl.RegisterControl("PAGINATION_BUTTONS", new FloatingHud(delay, () => {
                        
                            // The buttons sit around the point Screen.width/2 + 203, offset by
                            // −100, −50, +50 and +100. Their y is Screen.height/2 − 300 + 10 +
                            // 20·21, which is Screen.height/2 + 130, and each is 44×44.
                            return
                                new Rect
                                (
                                    Screen.width / 2f + boxSize.x / 4f - 22 - 100,
                                    Screen.height / 2 - boxSize.y / 2f + boxPadding.y + lineHeight *
                                    linePaginationButtons, 44, 44
                                );

                        }, (rect) => {

                            if (GUI.Button(rect, string.Empty, statsButtonArrowLeftmostStyle))
                            {
                                pageCurrent = 0;
                                // Page switches redraw with a 0.25 s delay instead of the
                                // accumulated startup delay.
                                LeaderboardPagination(listPage[pageCurrent], 0.25f);
                            }

                        }));

                        delay += 0.01f;
                        UIControl.RegisterControl("PAGINATION_BUTTONS", new FloatingHud(delay, () => {

                            return
                                new Rect
                                (
                                    Screen.width / 2f + boxSize.x / 4f - 22 - 50,
                                    Screen.height / 2 - boxSize.y / 2f + boxPadding.y + lineHeight *
                                    linePaginationButtons, 44, 44
                                );

                        }, (rect) => {

                            if (GUI.Button(rect, string.Empty, statsButtonArrowLeftStyle))
                            {
                                pageCurrent--;
                                if (pageCurrent < 0)
                                {
                                    // Going left from the first page wraps around to the last
                                    // page.
                                    pageCurrent = listPage.Count - 1;
                                }
                                LeaderboardPagination(listPage[pageCurrent], 0.25f);
                            }

                        }));


                        delay += 0.01f;
                        UIControl.RegisterControl("PAGINATION_BUTTONS", new FloatingHud(delay, () => {

                            return
                                new Rect
                                (
                                    Screen.width / 2f + boxSize.x / 4f - 22 + 50,
                                    Screen.height / 2 - boxSize.y / 2f + boxPadding.y + lineHeight *
                                    linePaginationButtons, 44, 44
                                );

                        }, (rect) => {

                            if (GUI.Button(rect, string.Empty, statsButtonArrowRightStyle))
                            {
                                pageCurrent++;
                                if (pageCurrent > listPage.Count - 1)
                                {
                                    // Going right from the last page wraps around to the first
                                    // page.
                                    pageCurrent = 0;
                                }
                                LeaderboardPagination(listPage[pageCurrent], 0.25f);
                            }

                        }));


                        delay += 0.01f;
                        UIControl.RegisterControl("PAGINATION_BUTTONS", new FloatingHud(delay, () => {

                            return
                                new Rect
                                (
                                    Screen.width / 2f + boxSize.x / 4f - 22 + 100,
                                    Screen.height / 2 - boxSize.y / 2f + boxPadding.y + lineHeight *
                                    linePaginationButtons, 44, 44
                                );
                        }, (rect) => {

                            if (GUI.Button(rect, string.Empty, statsButtonArrowRightmostStyle))
                            {
                                pageCurrent = listPage.Count - 1;
                                LeaderboardPagination(listPage[pageCurrent], 0.25f);
                            }

                        }));
                    }
                    else
                    {
                        UIControl.DismissLayerGroup("PAGINATION_BUTTONS");
                    }

                }
                else
                {
                    // A "-1" reply renders the empty-board message through an empty page string.
                    Debug.Log("str:" + str);
                    LeaderboardPagination(string.Empty, delay);
                }
            }
            , friends);
        }
        catch (Exception ex)
        {
            MCDebug.Logger.LogError<SCServiceManagerChannel>("Exception: " + ex.Message);
        }
    }


    /// <summary>
    /// Replaces the displayed rows with one page. An empty page shows the localized
    /// "no_friend_leaderboard" text. Otherwise each line is split by stringSeparators02 and gets
    /// four labels in a row: field 0 with a period, a 27×27 icon whose style comes from the rank
    /// computed from field 2, field 1, and field 2.
    /// </summary>
    private void LeaderboardPagination(string pageContent, float delay)
    {
        UIControl.SetLayerOrder("FRIEND_LEADERBOARDS", 1211);
        // Dismissing the group first makes each call replace the previous page's labels instead of
        // adding to them.
        UIControl.DismissLayerGroup("FRIEND_LEADERBOARDS");


        GUIStyle statsLabelStyle = Skin.GetStyle("MainMenu: Stats Label");
        GUIStyle statsLabelDarkStyle = Skin.GetStyle("MainMenu: Stats Label Gray");

        Vector2 boxSize = new Vector2(900, 600);
        // With the 900×600 box this evaluates to (522, 245).
        Vector2 boxOrigin = new Vector2(boxSize.x / 2f + 72, boxSize.y / 2f - 55);

        float lineHeight = 24f;
        string text;
        Vector2 size;
        GUIStyle style;

        if (pageContent == string.Empty)
        {
            style = Skin.GetStyle("MainMenu: Stats Label Gray");
            text = Loc.get("no_friend_leaderboard");
            size = style.CalcSize(new GUIContent(text));
            UIControl.RegisterControl("FRIEND_LEADERBOARDS", new MainMenuLabel(new Rect(boxOrigin.x, boxOrigin.y, 400, 100), text,
                                 style.name, delay));
            return;
        }

        string[] leaderboardLines = pageContent.Split(stringSeparators01, StringSplitOptions.None);
        int counter = 0;

        foreach (String s in leaderboardLines)
        {
            string[] lineSplit = s.Split(stringSeparators02, StringSplitOptions.None);
            // The counter is incremented before use, so the first row is one line down, at y = 245
            // + 24 = 269.
            counter++;
            delay += 0.01f;

            // If field 2 is missing or not a number, rank keeps this text, and the style lookup
            // below uses "MainMenu: Rank " followed by it.
            string rank = "RANK ";
            try
            {
                rank = SCServiceManager.Interface.GetNumberRank(Convert.ToInt32(lineSplit[2])).ToString();
            }
            catch (Exception ex)
            {
                MCDebug.Logger.LogError<SCServiceManagerChannel>("Exception: " + ex.Message);
            }
            style = statsLabelDarkStyle;
            text = lineSplit[0] + ".";
            size = style.CalcSize(new GUIContent(text));
            UIControl.RegisterControl("FRIEND_LEADERBOARDS", new MainMenuLabel(new Rect(boxOrigin.x, boxOrigin.y + lineHeight * counter, size.x, size.y), text,
                                     style.name, delay));
            try
            {
                style = Skin.GetStyle("MainMenu: Rank " + rank);
                text = string.Empty;
                // If the lookup throws, style still holds the gray style set for this row's first
                // label.
                size = style.CalcSize(new GUIContent(text));
            }
            catch (Exception)
            {
                Debug.Log("Error on stats 01");
                text = string.Empty;
            }
            // The icon label has empty text, so only its style is drawn, 4 px higher to align with
            // the text.
            UIControl.RegisterControl("FRIEND_LEADERBOARDS", new MainMenuLabel(new Rect(boxOrigin.x + 35, boxOrigin.y + lineHeight * counter - 4, 27, 27), text,
                                                              style.name, delay));
            try
            {
                style = statsLabelStyle;
                text = lineSplit[1];
                // A missing field is caught here; text becomes empty and size keeps the value
                // measured for the previous label.
                size = style.CalcSize(new GUIContent(text));
            }
            catch (Exception)
            {
                Debug.Log("Error on stats 02");
                text = string.Empty;
            }

            UIControl.RegisterControl("FRIEND_LEADERBOARDS", new MainMenuLabel(new Rect(boxOrigin.x + 60, boxOrigin.y + lineHeight * counter, size.x, size.y), text,
                                                              style.name, delay));

            try
            {
                style = statsLabelDarkStyle;
                text = lineSplit[2];
                size = style.CalcSize(new GUIContent(text));
            }
            catch (Exception)
            {
                Debug.Log("Error on stats 03");
                text = string.Empty;
            }

            // Field 2 goes in the far column, 370 px right of the origin.
            UIControl.RegisterControl("FRIEND_LEADERBOARDS", new MainMenuLabel(new Rect(boxOrigin.x + 370, boxOrigin.y + lineHeight * counter, size.x, size.y), text,
                                                             style.name, delay));
        }
    }



    /// <summary>
    /// Turns off visualization rendering and releases every MonoSingleton. It hands system,
    /// warp-line, fleet-group and transport visualizations back to the Recycler with the prefab
    /// matching each type, then cleans up the static game systems. It loads the "Empty" scene and
    /// leaves the room.
    /// </summary>
    void _cleanupAndFadeFromBlack()
    {
        Visualization.AllowRendering(false);
        foreach(var mono in FindObjectsOfType(typeof(MonoSingleton))) {
            ((MonoSingleton)mono).ReleaseInstance();
        }

        var systemVisList = new List<Visualization>();
        Visualization.GetAllByType<PlanetSystemVisualization>(ref systemVisList);
        foreach (var sysVis in systemVisList)
        {
            var go = ((Component)sysVis).gameObject;
            Recycler.Free(Recycler.instance.systemPrefab, ref go);
        }
        // The list is reused, and clearing it between passes means each pass frees only objects
        // collected for its own type with that type's prefab.
        systemVisList.Clear();

        Visualization.GetAllByType<WarpBetween>(ref systemVisList);
        foreach (var sysVis in systemVisList)
        {
            var go = ((Component)sysVis).gameObject;
            Recycler.Free(Recycler.instance.warpLinePrefab, ref go);
        }
        systemVisList.Clear();

        Visualization.GetAllByType<FleetGroupVisualization>(ref systemVisList);
        foreach (var sysVis in systemVisList)
        {
            var go = ((Component)sysVis).gameObject;
            Recycler.Free(Recycler.instance.fleetGroupPrefab, ref go);
        }
        systemVisList.Clear();

        Visualization.GetAllByType<TransportVisualization>(ref systemVisList);
        foreach (var sysVis in systemVisList)
        {
            var go = ((Component)sysVis).gameObject;
            Recycler.Free(Recycler.instance.transportFleetPrefab, ref go);
        }

        // The pooled objects are handed back before Visualization.Cleanup and the manager
        // disposals run.
        Visualization.Cleanup();
        GalaxyAtWarObject.Cleanup();
        LogisticsManager.Dispose();
        AIManager.Dispose();
        MissionManager.Dispose();
        GalaxyAtWarCore.Dispose();

        Application.LoadLevel("Empty");
        GalaxyAtWarClient.Instance.OpLeaveRoom();
        GalaxyAtWarClient.Instance.Cleanup();
    }

    /// <summary>
    /// Services the load-balancing client only once its state leaves Uninitialized, but calls its
    /// Update whenever an instance exists. Then it services the core, the state machine and all UI
    /// controls.
    /// </summary>
    void Update()
    {
        if (GameInstance != null)
        {
            if (GameInstance.State != ExitGames.Client.Photon.LoadBalancing.ClientState.Uninitialized)
            {
                GameInstance.Service();
            }

            GameInstance.Update();
        }

        GalaxyAtWarCore.Service();

        if (stateMachine != null)
        {
            stateMachine.Update();
        }

        UIControl.UpdateAll();
    }

    /// <summary>
    /// All immediate-mode drawing goes through UIControl.
    /// </summary>
    void OnGUI()
    {
        UIControl.OnGUIAll();

    }

    /// <summary>
    /// Draws a "disconnected" box and label while the visualizator exists. The exit button appears
    /// only once AnalyticsManager reports ready. Besides tearing down the session, exit reconnects
    /// the client and resumes GalaxyAtWarTimer.
    /// </summary>
    void OnGUIGameDisconnected()
    {

        if (GalaxyAtWarVisualizator.Instance != null)
        {
            // A 400×150 box centered on screen, filled with the visualizator's blackPixel texture.
            GUI.Box(new Rect(Screen.width / 2 - 200, Screen.height / 2 - 50, 400, 150), GalaxyAtWarVisualizator.Instance.blackPixel);
            GUI.Label(new Rect(0, 0, Screen.width, Screen.height), Loc.get("disconnected"), GalaxyAtWarVisualizator.Skin.GetStyle("Connection Status Label"));
            if (AnalyticsManager.IsReady())
            {
                if (GUI.Button(new Rect(Screen.width / 2 - 100, Screen.height / 2 + 50, 200, 25), Loc.get("exit")))
                {
                    Visualization.AllowRendering(false);
                    foreach (var mono in FindObjectsOfType(typeof(MonoSingleton)))
                    {
                        ((MonoSingleton)mono).ReleaseInstance();
                    }
                    Visualization.Cleanup();
                    GalaxyAtWarObject.Cleanup();
                    LogisticsManager.Dispose();
                    AIManager.Dispose();

                    GalaxyAtWarCore.Dispose();

                    Application.LoadLevel("Empty");
                    GalaxyAtWarClient.Instance.OpLeaveRoom();
                    GalaxyAtWarClient.Instance.Cleanup();
                    GalaxyAtWarClient.Instance.Connect();
                    GalaxyAtWarTimer.Resume();
                }
            }
        }
    }

}

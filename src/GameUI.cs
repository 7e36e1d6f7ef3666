/*
 * Builds the main menu's statistics screen when the state machine enters this state. It reads the
 * active profile, totals campaign progress over every stored mission, and registers many controls
 * under the "STATS" layer group. Each FloatingHud pairs a lambda that returns a rectangle with a
 * delegate that draws into that rectangle. Text is turned into strings once at entry and captured
 * by those lambdas, while positions are recomputed from Screen.width and Screen.height each time a
 * rectangle lambda runs. Rank data comes from SCServiceManager.Interface, with each call in its
 * own try/catch and fallback, and the back button dismisses the layer groups and returns to the
 * main menu state.
 */
using ElsaRo = MCDebug;
using System;
using UnityEngine;
public partial class GameUI : MonoBehaviour
{
    /// <summary>
    /// All reading and registration happen in the EnterState branch, and the ExitState branch only
    /// plays a sound. Between entry and exit, the screen's behaviour lives in the lambdas
    /// registered here, including the back and leaderboard buttons.
    /// </summary>
    private void state_stats()
    {
		if (stateMachine.EnterState)
		{
			// Pairs with the "Menu:TransitionOut" event that is fired when the state exits.
			SoundsManager.TriggerOneShotEvent("Menu:TransitionIn");
			PlayerProfile activeProfile = ProfilesManager.GetActiveProfile();
			// The same three layer groups are the ones the back button dismisses, so a group added
			// here also needs a matching DismissLayerGroup call there.
			UIControl.SetLayerOrder("STATS", 1210);
			UIControl.SetLayerOrder("FRIEND_LEADERBOARDS", 1211);
			UIControl.SetLayerOrder("PAGINATION_BUTTONS", 1215);

			// Styles are looked up by name once at entry and captured by the lambdas below. The
			// rank icon style is the exception: its name depends on data, so it is looked up
			// inside its draw delegate.
			GUIStyle buttonStyle = Skin.GetStyle("MainMenu: Button");
			GUIStyle boxStyle = Skin.GetStyle("MainMenu: Box");
			GUIStyle headerStyleBig = Skin.GetStyle("MainMenu: Stats Header Big");
			GUIStyle headerStyle = Skin.GetStyle("MainMenu: Stats Header");
			GUIStyle labelStyle = Skin.GetStyle("MainMenu: Stats Label");
			GUIStyle labelStyleGray = Skin.GetStyle("MainMenu: Stats Label Gray");
			GUIStyle progressStyle1 = Skin.GetStyle("MainMenu: Stats Progress Box1");
			GUIStyle progressStyle2 = Skin.GetStyle("MainMenu: Stats Progress Box2");

			// The panel is a fixed 900 by 600 box centred on the screen, split into a left and a
			// right half with 10-pixel padding. For a 1920 by 1080 screen the outer box starts at
			// (510, 240).
			Vector2 sizeBox = new Vector2(900f, 600f);
			Vector2 sizePad = new Vector2(10f, 10f);
			// Screen.height / 2 is integer division, unlike Screen.width / 2f, so an odd height
			// such as 1081 gives 540. For 1920 by 1080 this rectangle is x 520, y 250, width 430
			// (450 minus 20) and height 580.
			Rect rectBoxLeft = new Rect(Screen.width / 2f - sizeBox.x / 2 + sizePad.x, Screen.height / 2 - sizeBox.y / 2 + sizePad.y, sizeBox.x / 2 - sizePad.x * 2, sizeBox.y - sizePad.y * 2);
			// The width is half of the left box minus 10 (sizePad.x * 2 / 2) minus another 10: 215
			// - 10 - 10 = 195. That puts the right edge of the left value column at 520 + 195 + 10
			// = 725 for 1920 by 1080.
			Rect rectBoxLeftSmallFloatLeft = new Rect(Screen.width / 2f - sizeBox.x / 2 + sizePad.x, Screen.height / 2 - sizeBox.y / 2 + sizePad.y, rectBoxLeft.width / 2 - sizePad.x * 2 / 2 - 10, 20F);
			// The + rectBoxLeft.width - rectBoxLeft.width terms cancel, so x is the left box's x
			// plus half its width plus 10. For 1920 by 1080 that is 520 + 215 + 10 = 745, with a
			// width of 215 - 10 = 205.
			Rect rectBoxLeftSmallFloatRight = new Rect(Screen.width / 2f - sizeBox.x / 2 + sizePad.x + rectBoxLeft.width - rectBoxLeft.width + rectBoxLeft.width / 2 + 10, Screen.height / 2 - sizeBox.y / 2 + sizePad.y, rectBoxLeft.width / 2 - 10, 20F);
			// The right half starts 10 pixels right of screen centre, so for 1920 by 1080 it is at
			// x 970 with the same 430 by 580 size as the left half.
			Rect rectBoxRight = new Rect(Screen.width / 2f + sizePad.x, Screen.height / 2 - sizeBox.y / 2 + sizePad.y, sizeBox.x / 2 - sizePad.x * 2, sizeBox.y - sizePad.y * 2);
			Rect rectProgressBar = new Rect(rectBoxRight.x, rectBoxRight.y, rectBoxRight.width, 20f);
			// The four corner rectangles split the right box width into 10%, 50%, 20% and 20%
			// slices laid end to end. For a width of 430 they start at 970, 1013, 1228 and 1314.
			Rect rectRankCornerLeft = new Rect(rectProgressBar.x, rectProgressBar.y, rectBoxRight.width * 0.1f, rectProgressBar.height);
			Rect rectRankCornerMid = new Rect(rectRankCornerLeft.x + rectRankCornerLeft.width, rectBoxRight.y, rectBoxRight.width * 0.5f, rectRankCornerLeft.height);
			Rect rectRankCornerMidSmallLeft = new Rect(rectRankCornerMid.x + rectRankCornerMid.width, rectBoxRight.y, rectBoxRight.width * 0.2f, rectRankCornerLeft.height);
			Rect rectRankCornerMidSmallRight = new Rect(rectRankCornerMidSmallLeft.x + rectRankCornerMidSmallLeft.width, rectBoxRight.y, rectBoxRight.width * 0.2f, rectRankCornerLeft.height);
			// This is the full width of the rank progress bar, 430 pixels. The filled part is this
			// value multiplied by the rank progress fraction.
			float widthProgressBar = rectBoxRight.width;
			// Every text row below sits at top of box + padding + lineHeight * mul. For 1920 by
			// 1080, row mul 9 is at 240 + 10 + 180 = 430.
			float lineHeight = 20f;

			// These floats are passed as the first FloatingHud argument. The code raises them in
			// steps of 0.01 so that each newly registered control gets a larger value than the
			// ones before it.
			float orderGray = 0f;
			float orderOutline = orderGray;

			// The copied rectangles below are the corner slices moved down by two to five line
			// heights.
			float orderBoxHeader = orderOutline + 0.01f;
			Rect rectHeaderLeft = rectRankCornerLeft;
			rectHeaderLeft.y += lineHeight * 2;
			Rect rectHeaderMid = rectRankCornerMid;
			rectHeaderMid.y += lineHeight * 3;
			Rect rectHeaderMidSmallLeft = rectRankCornerMidSmallLeft;
			rectHeaderMidSmallLeft.y += lineHeight * 4;
			Rect rectHeaderMidSmallRight = rectRankCornerMidSmallRight;
			rectHeaderMidSmallRight.y += lineHeight * 5;

			// Starts at 0.02 and is raised by 0.01 before nearly every control from here on.
			float orderBoxStats = orderBoxHeader + 0.01f;

			// Large Box
			UIControl.RegisterControl("STATS", new FloatingHud(orderGray, () =>
			{
				// This is the outer 900 by 600 background box. It gets the smallest order value
				// (0), while every other control gets a larger value.
				return new Rect(Screen.width / 2f - sizeBox.x / 2, Screen.height / 2f - sizeBox.y / 2, sizeBox.x, sizeBox.y);
			}, delegate (Rect r)
			{
				GUI.Box(r, string.Empty, boxStyle);
			}));

			// Profile Name
			orderOutline += 0.01f;
			// The headline combines the localized text with the profile's Nick, read once at
			// entry, so it stays fixed until the state is entered again.
			string strProfileHeadline = Loc.get("profile") + " " + activeProfile.Nick;
			UIControl.RegisterControl("STATS", new FloatingHud(orderOutline, () =>
			{
				Vector2 v2 = headerStyleBig.CalcSize(new GUIContent(strProfileHeadline));
				// The headline is centred horizontally by subtracting half its measured width from
				// screen centre, and sits on the first padded row of the box.
				return new Rect(Screen.width / 2f - v2.x / 2, Screen.height / 2 - sizeBox.y / 2 + sizePad.y, v2.x, v2.y);
			}, delegate (Rect r)
			{
				GUI.Label(r, strProfileHeadline, headerStyleBig);
			}));

			orderBoxHeader += 0.01f;

			string strLeftProgressDesc = Loc.get("missions");
			UIControl.RegisterControl("STATS", new FloatingHud(orderBoxHeader, () =>
			{
				float mul = 2f;
				Vector2 v2 = headerStyle.CalcSize(new GUIContent(strLeftProgressDesc));
				// Row mul 2 is in the left column, so on a 1080-pixel-high screen it is drawn at y
				// 290.
				return new Rect(Screen.width / 2f - sizeBox.x / 2 + sizePad.x, Screen.height / 2 - sizeBox.y / 2 + sizePad.y + (lineHeight * mul), v2.x, v2.y);
			}, delegate (Rect r)
			{
				GUI.Label(r, strLeftProgressDesc, headerStyle);
			}));

			// The mission tally below reads this profile reference, while the multiplayer figures
			// read activeProfile. Both come from the same GetActiveProfile call.
			PlayerProfile profile = ProfilesManager.GetActiveProfile();

			int maxEfficiency = 0,
				playerEfficiency = 0,
				playerMissionsFinished = 0;

			// GetMissionCount is called again on each pass, and again below for the ratios and the
			// clamp.
			for (int i = 0; i < MissionStorage.GetMissionCount(); i++)
			{
				MissionInfo mi = MissionStorage.GetMissionByIndex(i);
				int efficientObjectives = -1;
				// The out parameter is always assigned by the call, so the -1 initializer is
				// replaced before it is read. Only finished missions add to the finished count and
				// to the earned objective total.
				if (profile.IsMissionFinished(mi.name, out efficientObjectives))
				{
					playerMissionsFinished++;
					playerEfficiency += efficientObjectives;
				}
				// Every mission's optional objectives count toward the maximum, finished or not.
				// So the efficiency ratio is measured against the whole campaign, not only the
				// missions that were played.
				maxEfficiency += mi.numOptionalObjectives;
			}

			// The selected mission starts at the number of finished missions and is then clamped.
			// With 10 missions of which all 10 are finished, it becomes 10 and the clamp turns it
			// into 9, the last valid index.
			selectedMissionIndex = playerMissionsFinished;
			// Both ratios use float division, so a zero denominator gives NaN or infinity rather
			// than an exception. With 10 missions, 4 finished, and 5 of 30 optional objectives
			// earned, progress is 0.4 and efficiency is about 0.167.
			float playerProgress = (float)playerMissionsFinished / (float)MissionStorage.GetMissionCount();
			float playerEfficinecy = (float)playerEfficiency / (float)maxEfficiency;
			selectedMissionIndex = Mathf.Clamp(selectedMissionIndex, 0, MissionStorage.GetMissionCount() - 1);
			// This sets class-level selection fields as a side effect of opening the stats screen.
			// It uses the clamped index.
			selectedMissionName = MissionStorage.GetMissionByIndex(selectedMissionIndex).name;

			orderBoxStats += 0.01f;

			// Format index 1 (the upper-cased localized text) comes first, followed by
			// earned/maximum, giving "<TEXT> 5/30" for the example numbers. These MainMenuLabel
			// rectangles are given as fixed numbers rather than being computed from Screen.
			UIControl.RegisterControl("STATS", new MainMenuLabel(new Rect(70f, 171f, 100f, 20f), string.Format("{1} {0}/{2}", playerEfficiency, Loc.get("optional_objectives").ToUpper(), maxEfficiency), "MainMenu: Mission Efficiency Label", orderBoxStats));

			// This shows finished/total, for example "<text> 4/10", using the same GetMissionCount
			// value as the progress ratio.
			UIControl.RegisterControl("STATS", new MainMenuLabel(new Rect(300f, 171f, 100f, 20f), string.Format("{0} {1}/{2}", Loc.get("missions_completed"), playerMissionsFinished, MissionStorage.GetMissionCount()), "MainMenu: Missions Label", orderBoxStats));
			// The lambdas return the two ratios captured at entry, so the bar does not change
			// until the state is entered again.
			UIControl.RegisterControl("STATS", new MainMenuMissionProgress(new Rect(72f, 162f, 430f, 10f), () => playerProgress, () => playerEfficinecy, orderBoxStats));

			orderBoxStats += 0.01f;
			string strGeneralStatistic = Loc.get("multiplayer_stats");
			// This header sits at row mul 6 in the left column. Row mul 7 is left empty before the
			// first statistic.
			UIControl.RegisterControl("STATS", new FloatingHud(orderBoxStats, () =>
			{
				float mul = 6f;
				Vector2 v2 = headerStyle.CalcSize(new GUIContent(strGeneralStatistic));
				return new Rect(Screen.width / 2f - sizeBox.x / 2 + sizePad.x, Screen.height / 2 - sizeBox.y / 2 + sizePad.y + (lineHeight * mul), v2.x, v2.y);
			}, delegate (Rect r)
			{
				GUI.Label(r, strGeneralStatistic, headerStyle);
			}));

			orderBoxStats += 0.01f;
			string strEfficiency = Loc.get("efficiency");
			UIControl.RegisterControl("STATS", new FloatingHud(orderBoxStats, () =>
			{
				float mul = 8f;
				// The efficiency sub-header uses the normal label style, while the statistic names
				// below it use the gray style.
				Vector2 v2 = labelStyle.CalcSize(new GUIContent(strEfficiency));
				return new Rect(Screen.width / 2f - sizeBox.x / 2 + sizePad.x, Screen.height / 2 - sizeBox.y / 2 + sizePad.y + (lineHeight * mul), v2.x, v2.y);
			}, delegate (Rect r)
			{
				GUI.Label(r, strEfficiency, labelStyle);
			}));

			orderBoxStats += 0.01f;
			// Each statistic is registered as two controls on the same row: a gray name and a
			// right-aligned value. The value string is read from the profile once at entry.
			string strDamageDealt = Loc.get("damage_dealt");
			UIControl.RegisterControl("STATS", new FloatingHud(orderBoxStats, () =>
			{
				float mul = 9f;
				Vector2 v2 = labelStyleGray.CalcSize(new GUIContent(strDamageDealt));
				return new Rect(Screen.width / 2f - sizeBox.x / 2 + sizePad.x, Screen.height / 2 - sizeBox.y / 2 + sizePad.y + (lineHeight * mul), v2.x, v2.y);
			}, delegate (Rect r)
			{
				GUI.Label(r, strDamageDealt, labelStyleGray);
			}));

			orderBoxStats += 0.01f;
			string strDamageDealtValue = activeProfile.MultiplayerDamageDealt.ToString();
			UIControl.RegisterControl("STATS", new FloatingHud(orderBoxStats, () =>
			{
				float mul = 9f;
				Vector2 v2 = labelStyle.CalcSize(new GUIContent(strDamageDealtValue));
				// The value is right-aligned against the left column edge. With x = box left + 20
				// + 195 - text width, a 30-pixel number on a 1920-wide screen starts at 695 and
				// ends at 725.
				return new Rect(Screen.width / 2f - sizeBox.x / 2 + sizePad.x * 2 + rectBoxLeftSmallFloatLeft.width - v2.x, Screen.height / 2 - sizeBox.y / 2 + sizePad.y + (lineHeight * mul), v2.x, v2.y);
			}, delegate (Rect r)
			{
				GUI.Label(r, strDamageDealtValue, labelStyle);
			}));

			orderBoxStats += 0.01f;
			string strVictories = Loc.get("victories");
			UIControl.RegisterControl("STATS", new FloatingHud(orderBoxStats, () =>
			{
				float mul = 9f;
				Vector2 v2 = labelStyleGray.CalcSize(new GUIContent(strVictories));
				// The second column's names start at box left + 20 + 215 + 10, which is 755 on a
				// 1920-wide screen.
				return new Rect(Screen.width / 2f - sizeBox.x / 2 + sizePad.x * 2 + rectBoxLeft.width / 2 + 10, Screen.height / 2 - sizeBox.y / 2 + sizePad.y + (lineHeight * mul), v2.x, v2.y);
			}, delegate (Rect r)
			{
				GUI.Label(r, strVictories, labelStyleGray);
			}));

			orderBoxStats += 0.01f;
			string strVictoriesValue = activeProfile.MultiplayerGamesWon.ToString();
			UIControl.RegisterControl("STATS", new FloatingHud(orderBoxStats, () =>
			{
				float mul = 9f;
				Vector2 v2 = labelStyle.CalcSize(new GUIContent(strVictoriesValue));
				// The second column's values end at box left + 10 + 215 + 10 + 205, which is 950
				// on a 1920-wide screen and matches the right edge of the left half.
				return new Rect(Screen.width / 2f - sizeBox.x / 2 + sizePad.x + rectBoxLeft.width / 2 + 10 + rectBoxLeftSmallFloatRight.width - v2.x, Screen.height / 2 - sizeBox.y / 2 + sizePad.y + (lineHeight * mul), v2.x, v2.y);
			}, delegate (Rect r)
			{
				GUI.Label(r, strVictoriesValue, labelStyle);
			}));

			orderBoxStats += 0.01f;
			string strDamageReceived = Loc.get("damage_received");
			UIControl.RegisterControl("STATS", new FloatingHud(orderBoxStats, () =>
			{
				// Damage received and losses share row mul 10, in the same two-column pattern as
				// row mul 9.
				float mul = 10f;
				Vector2 v2 = labelStyleGray.CalcSize(new GUIContent(strDamageReceived));
				return new Rect(Screen.width / 2f - sizeBox.x / 2 + sizePad.x, Screen.height / 2 - sizeBox.y / 2 + sizePad.y + (lineHeight * mul), v2.x, v2.y);
			}, delegate (Rect r)
			{
				GUI.Label(r, strDamageReceived, labelStyleGray);
			}));

			orderBoxStats += 0.01f;
			string strDamageReceivedValue = activeProfile.MultiplayerDamageReceived.ToString();
			UIControl.RegisterControl("STATS", new FloatingHud(orderBoxStats, () =>
			{
				float mul = 10f;
				Vector2 v2 = labelStyle.CalcSize(new GUIContent(strDamageReceivedValue));
				return new Rect(Screen.width / 2f - sizeBox.x / 2 + sizePad.x * 2 + rectBoxLeftSmallFloatLeft.width - v2.x, Screen.height / 2 - sizeBox.y / 2 + sizePad.y + (lineHeight * mul), v2.x, v2.y);
			}, delegate (Rect r)
			{
				GUI.Label(r, strDamageReceivedValue, labelStyle);
			}));

			orderBoxStats += 0.01f;
			string strLosses = Loc.get("losses");
			UIControl.RegisterControl("STATS", new FloatingHud(orderBoxStats, () =>
			{
				float mul = 10f;
				Vector2 v2 = labelStyleGray.CalcSize(new GUIContent(strLosses));
				return new Rect(Screen.width / 2f - sizeBox.x / 2 + sizePad.x * 2 + rectBoxLeft.width / 2 + 10, Screen.height / 2 - sizeBox.y / 2 + sizePad.y + (lineHeight * mul), v2.x, v2.y);
			}, delegate (Rect r)
			{
				GUI.Label(r, strLosses, labelStyleGray);
			}));

			orderBoxStats += 0.01f;
			string strLossesValue = activeProfile.MultiplayerGamesLost.ToString();
			UIControl.RegisterControl("STATS", new FloatingHud(orderBoxStats, () =>
			{
				float mul = 10f;
				Vector2 v2 = labelStyle.CalcSize(new GUIContent(strLossesValue));
				return new Rect(Screen.width / 2f - sizeBox.x / 2 + sizePad.x + rectBoxLeft.width / 2 + 10 + rectBoxLeftSmallFloatRight.width - v2.x, Screen.height / 2 - sizeBox.y / 2 + sizePad.y + (lineHeight * mul), v2.x, v2.y);
			}, delegate (Rect r)
			{
				GUI.Label(r, strLossesValue, labelStyle);
			}));

			orderBoxStats += 0.01f;
			string strResourcesDelivered = Loc.get("resources_delivered");
			UIControl.RegisterControl("STATS", new FloatingHud(orderBoxStats, () =>
			{
				// From row mul 11 on, the resource rows use only the left column.
				float mul = 11f;
				Vector2 v2 = labelStyleGray.CalcSize(new GUIContent(strResourcesDelivered));
				return new Rect(Screen.width / 2f - sizeBox.x / 2 + sizePad.x, Screen.height / 2 - sizeBox.y / 2 + sizePad.y + (lineHeight * mul), v2.x, v2.y);
			}, delegate (Rect r)
			{
				GUI.Label(r, strResourcesDelivered, labelStyleGray);
			}));

			orderBoxStats += 0.01f;
			string strResourcesDeliveredValue = activeProfile.MultiplayerResourcesDelivered.ToString();
			UIControl.RegisterControl("STATS", new FloatingHud(orderBoxStats, () =>
			{
				float mul = 11f;
				Vector2 v2 = labelStyle.CalcSize(new GUIContent(strResourcesDeliveredValue));
				return new Rect(Screen.width / 2f - sizeBox.x / 2 + sizePad.x * 2 + rectBoxLeftSmallFloatLeft.width - v2.x, Screen.height / 2 - sizeBox.y / 2 + sizePad.y + (lineHeight * mul), v2.x, v2.y);
			}, delegate (Rect r)
			{
				GUI.Label(r, strResourcesDeliveredValue, labelStyle);
			}));

			orderBoxStats += 0.01f;
			string strResourcesLost = Loc.get("resources_lost");
			UIControl.RegisterControl("STATS", new FloatingHud(orderBoxStats, () =>
			{
				float mul = 12f;
				Vector2 v2 = labelStyleGray.CalcSize(new GUIContent(strResourcesLost));
				return new Rect(Screen.width / 2f - sizeBox.x / 2 + sizePad.x, Screen.height / 2 - sizeBox.y / 2 + sizePad.y + (lineHeight * mul), v2.x, v2.y);
			}, delegate (Rect r)
			{
				GUI.Label(r, strResourcesLost, labelStyleGray);
			}));

			orderBoxStats += 0.01f;
			string strResourcesLostdValue = activeProfile.MultiplayerResourcesLost.ToString();
			UIControl.RegisterControl("STATS", new FloatingHud(orderBoxStats, () =>
			{
				float mul = 12f;
				Vector2 v2 = labelStyle.CalcSize(new GUIContent(strResourcesLostdValue));
				return new Rect(Screen.width / 2f - sizeBox.x / 2 + sizePad.x * 2 + rectBoxLeftSmallFloatLeft.width - v2.x, Screen.height / 2 - sizeBox.y / 2 + sizePad.y + (lineHeight * mul), v2.x, v2.y);
			}, delegate (Rect r)
			{
				GUI.Label(r, strResourcesLostdValue, labelStyle);
			}));

			orderBoxStats += 0.01f;
			string strUnits = Loc.get("units");
			UIControl.RegisterControl("STATS", new FloatingHud(orderBoxStats, () =>
			{
				// The units group header starts at row mul 14, leaving row mul 13 empty as a gap
				// after the resource rows.
				float mul = 14f;
				Vector2 v2 = labelStyle.CalcSize(new GUIContent(strUnits));
				return new Rect(Screen.width / 2f - sizeBox.x / 2 + sizePad.x, Screen.height / 2 - sizeBox.y / 2 + sizePad.y + (lineHeight * mul), v2.x, v2.y);
			}, delegate (Rect r)
			{
				GUI.Label(r, strUnits, labelStyle);
			}));

			orderBoxStats += 0.01f;
			string strFleetProduced = Loc.get("fleet_produced");
			UIControl.RegisterControl("STATS", new FloatingHud(orderBoxStats, () =>
			{
				// Fleet rows take the left column and station and shield rows take the right
				// column, from row mul 15 to row mul 19.
				float mul = 15f;
				Vector2 v2 = labelStyleGray.CalcSize(new GUIContent(strFleetProduced));
				return new Rect(Screen.width / 2f - sizeBox.x / 2 + sizePad.x, Screen.height / 2 - sizeBox.y / 2 + sizePad.y + (lineHeight * mul), v2.x, v2.y);
			}, delegate (Rect r)
			{
				GUI.Label(r, strFleetProduced, labelStyleGray);
			}));

			orderBoxStats += 0.01f;
			string strFleetProducedValue = activeProfile.MultiplayerFleetProduced.ToString();
			UIControl.RegisterControl("STATS", new FloatingHud(orderBoxStats, () =>
			{
				float mul = 15f;
				Vector2 v2 = labelStyle.CalcSize(new GUIContent(strFleetProducedValue));
				return new Rect(Screen.width / 2f - sizeBox.x / 2 + sizePad.x * 2 + rectBoxLeftSmallFloatLeft.width - v2.x, Screen.height / 2 - sizeBox.y / 2 + sizePad.y + (lineHeight * mul), v2.x, v2.y);
			}, delegate (Rect r)
			{
				GUI.Label(r, strFleetProducedValue, labelStyle);
			}));

			orderBoxStats += 0.01f;
			string strStationsProduced = Loc.get("stations_produced");
			UIControl.RegisterControl("STATS", new FloatingHud(orderBoxStats, () =>
			{
				float mul = 15f;
				Vector2 v2 = labelStyleGray.CalcSize(new GUIContent(strStationsProduced));
				return new Rect(Screen.width / 2f - sizeBox.x / 2 + sizePad.x * 2 + rectBoxLeft.width / 2 + 10, Screen.height / 2 - sizeBox.y / 2 + sizePad.y + (lineHeight * mul), v2.x, v2.y);
			}, delegate (Rect r)
			{
				GUI.Label(r, strStationsProduced, labelStyleGray);
			}));

			orderBoxStats += 0.01f;
			string strStationsProducedValue = activeProfile.MultiplayerStationsProduced.ToString();
			UIControl.RegisterControl("STATS", new FloatingHud(orderBoxStats, () =>
			{
				float mul = 15f;
				Vector2 v2 = labelStyle.CalcSize(new GUIContent(strStationsProducedValue));
				return new Rect(Screen.width / 2f - sizeBox.x / 2 + sizePad.x + rectBoxLeft.width / 2 + 10 + rectBoxLeftSmallFloatRight.width - v2.x, Screen.height / 2 - sizeBox.y / 2 + sizePad.y + (lineHeight * mul), v2.x, v2.y);
			}, delegate (Rect r)
			{
				GUI.Label(r, strStationsProducedValue, labelStyle);
			}));

			orderBoxStats += 0.01f;
			string strFleetDestroyed = Loc.get("fleet_destroyed");
			UIControl.RegisterControl("STATS", new FloatingHud(orderBoxStats, () =>
			{
				float mul = 16f;
				Vector2 v2 = labelStyleGray.CalcSize(new GUIContent(strFleetDestroyed));
				return new Rect(Screen.width / 2f - sizeBox.x / 2 + sizePad.x, Screen.height / 2 - sizeBox.y / 2 + sizePad.y + (lineHeight * mul), v2.x, v2.y);
			}, delegate (Rect r)
			{
				GUI.Label(r, strFleetDestroyed, labelStyleGray);
			}));

			orderBoxStats += 0.01f;
			string strFleetDestroyedValue = activeProfile.MultiplayerFleetDestroyed.ToString();
			UIControl.RegisterControl("STATS", new FloatingHud(orderBoxStats, () =>
			{
				float mul = 16f;
				Vector2 v2 = labelStyle.CalcSize(new GUIContent(strFleetDestroyedValue));
				return new Rect(Screen.width / 2f - sizeBox.x / 2 + sizePad.x * 2 + rectBoxLeftSmallFloatLeft.width - v2.x, Screen.height / 2 - sizeBox.y / 2 + sizePad.y + (lineHeight * mul), v2.x, v2.y);
			}, delegate (Rect r)
			{
				GUI.Label(r, strFleetDestroyedValue, labelStyle);
			}));

			orderBoxStats += 0.01f;
			string strStationsLost = Loc.get("stations_lost");
			UIControl.RegisterControl("STATS", new FloatingHud(orderBoxStats, () =>
			{
				float mul = 16f;
				Vector2 v2 = labelStyleGray.CalcSize(new GUIContent(strStationsLost));
				return new Rect(Screen.width / 2f - sizeBox.x / 2 + sizePad.x * 2 + rectBoxLeft.width / 2 + 10, Screen.height / 2 - sizeBox.y / 2 + sizePad.y + (lineHeight * mul), v2.x, v2.y);
			}, delegate (Rect r)
			{
				GUI.Label(r, strStationsLost, labelStyleGray);
			}));

			orderBoxStats += 0.01f;
			string strStationsLostValue = activeProfile.MultiplayerStationsLost.ToString();
			UIControl.RegisterControl("STATS", new FloatingHud(orderBoxStats, () =>
			{
				float mul = 16f;
				Vector2 v2 = labelStyle.CalcSize(new GUIContent(strStationsLostValue));
				return new Rect(Screen.width / 2f - sizeBox.x / 2 + sizePad.x + rectBoxLeft.width / 2 + 10 + rectBoxLeftSmallFloatRight.width - v2.x, Screen.height / 2 - sizeBox.y / 2 + sizePad.y + (lineHeight * mul), v2.x, v2.y);
			}, delegate (Rect r)
			{
				GUI.Label(r, strStationsLostValue, labelStyle);
			}));

			orderBoxStats += 0.01f;
			string strFleetLost = Loc.get("fleet_lost");
			UIControl.RegisterControl("STATS", new FloatingHud(orderBoxStats, () =>
			{
				float mul = 17f;
				Vector2 v2 = labelStyleGray.CalcSize(new GUIContent(strFleetLost));
				return new Rect(Screen.width / 2f - sizeBox.x / 2 + sizePad.x, Screen.height / 2 - sizeBox.y / 2 + sizePad.y + (lineHeight * mul), v2.x, v2.y);
			}, delegate (Rect r)
			{
				GUI.Label(r, strFleetLost, labelStyleGray);
			}));

			orderBoxStats += 0.01f;
			string strFleetLostValue = activeProfile.MultiplayerFleetsLost.ToString();
			UIControl.RegisterControl("STATS", new FloatingHud(orderBoxStats, () =>
			{
				float mul = 17f;
				Vector2 v2 = labelStyle.CalcSize(new GUIContent(strFleetLostValue));
				return new Rect(Screen.width / 2f - sizeBox.x / 2 + sizePad.x * 2 + rectBoxLeftSmallFloatLeft.width - v2.x, Screen.height / 2 - sizeBox.y / 2 + sizePad.y + (lineHeight * mul), v2.x, v2.y);
			}, delegate (Rect r)
			{
				GUI.Label(r, strFleetLostValue, labelStyle);
			}));

			orderBoxStats += 0.01f;
			string strShieldsProduced = Loc.get("shields_produced");
			UIControl.RegisterControl("STATS", new FloatingHud(orderBoxStats, () =>
			{
				float mul = 17f;
				Vector2 v2 = labelStyleGray.CalcSize(new GUIContent(strShieldsProduced));
				return new Rect(Screen.width / 2f - sizeBox.x / 2 + sizePad.x * 2 + rectBoxLeft.width / 2 + 10, Screen.height / 2 - sizeBox.y / 2 + sizePad.y + (lineHeight * mul), v2.x, v2.y);
			}, delegate (Rect r)
			{
				GUI.Label(r, strShieldsProduced, labelStyleGray);
			}));

			orderBoxStats += 0.01f;
			string strShieldsProducedValue = activeProfile.MultiplayerShieldsProduced.ToString();
			UIControl.RegisterControl("STATS", new FloatingHud(orderBoxStats, () =>
			{
				float mul = 17f;
				Vector2 v2 = labelStyle.CalcSize(new GUIContent(strShieldsProducedValue));
				return new Rect(Screen.width / 2f - sizeBox.x / 2 + sizePad.x + rectBoxLeft.width / 2 + 10 + rectBoxLeftSmallFloatRight.width - v2.x, Screen.height / 2 - sizeBox.y / 2 + sizePad.y + (lineHeight * mul), v2.x, v2.y);
			}, delegate (Rect r)
			{
				GUI.Label(r, strShieldsProducedValue, labelStyle);
			}));

			orderBoxStats += 0.01f;
			string strArmiesDestroyed = Loc.get("armies_destroyed");
			UIControl.RegisterControl("STATS", new FloatingHud(orderBoxStats, () =>
			{
				// Row mul 18 pairs armies destroyed (left) with shields lost (right).
				float mul = 18f;
				Vector2 v2 = labelStyleGray.CalcSize(new GUIContent(strArmiesDestroyed));
				return new Rect(Screen.width / 2f - sizeBox.x / 2 + sizePad.x, Screen.height / 2 - sizeBox.y / 2 + sizePad.y + (lineHeight * mul), v2.x, v2.y);
			}, delegate (Rect r)
			{
				GUI.Label(r, strArmiesDestroyed, labelStyleGray);
			}));
			orderBoxStats += 0.01f;
			string strArmiesDestroyedValue = activeProfile.MultiplayerArmiesDestroyed.ToString();
			UIControl.RegisterControl("STATS", new FloatingHud(orderBoxStats, () =>
			{
				float mul = 18f;
				Vector2 v2 = labelStyle.CalcSize(new GUIContent(strArmiesDestroyedValue));
				return new Rect(Screen.width / 2f - sizeBox.x / 2 + sizePad.x * 2 + rectBoxLeftSmallFloatLeft.width - v2.x, Screen.height / 2 - sizeBox.y / 2 + sizePad.y + (lineHeight * mul), v2.x, v2.y);
			}, delegate (Rect r)
			{
				GUI.Label(r, strArmiesDestroyedValue, labelStyle);
			}));

			orderBoxStats += 0.01f;
			string strShieldsLost = Loc.get("shields_lost");
			UIControl.RegisterControl("STATS", new FloatingHud(orderBoxStats, () =>
			{
				float mul = 18f;
				Vector2 v2 = labelStyleGray.CalcSize(new GUIContent(strShieldsLost));
				return new Rect(Screen.width / 2f - sizeBox.x / 2 + sizePad.x * 2 + rectBoxLeft.width / 2 + 10, Screen.height / 2 - sizeBox.y / 2 + sizePad.y + (lineHeight * mul), v2.x, v2.y);
			}, delegate (Rect r)
			{
				GUI.Label(r, strShieldsLost, labelStyleGray);
			}));

			orderBoxStats += 0.01f;
			string strShieldsLostValue = activeProfile.MultiplayerShieldsLost.ToString();
			UIControl.RegisterControl("STATS", new FloatingHud(orderBoxStats, () =>
			{
				float mul = 18f;
				Vector2 v2 = labelStyle.CalcSize(new GUIContent(strShieldsLostValue));
				return new Rect(Screen.width / 2f - sizeBox.x / 2 + sizePad.x + rectBoxLeft.width / 2 + 10 + rectBoxLeftSmallFloatRight.width - v2.x, Screen.height / 2 - sizeBox.y / 2 + sizePad.y + (lineHeight * mul), v2.x, v2.y);
			}, delegate (Rect r)
			{
				GUI.Label(r, strShieldsLostValue, labelStyle);
			}));

			orderBoxStats += 0.01f;
			string strArmiesLost = Loc.get("armies_lost");
			UIControl.RegisterControl("STATS", new FloatingHud(orderBoxStats, () =>
			{
				// Row mul 19 has only the left column filled.
				float mul = 19f;
				Vector2 v2 = labelStyleGray.CalcSize(new GUIContent(strArmiesLost));
				return new Rect(Screen.width / 2f - sizeBox.x / 2 + sizePad.x, Screen.height / 2 - sizeBox.y / 2 + sizePad.y + (lineHeight * mul), v2.x, v2.y);
			}, delegate (Rect r)
			{
				GUI.Label(r, strArmiesLost, labelStyleGray);
			}));
			orderBoxStats += 0.01f;
			string strArmiesLostValue = activeProfile.MultiplayerArmiesLost.ToString();
			UIControl.RegisterControl("STATS", new FloatingHud(orderBoxStats, () =>
			{
				float mul = 19f;
				Vector2 v2 = labelStyle.CalcSize(new GUIContent(strArmiesLostValue));
				return new Rect(Screen.width / 2f - sizeBox.x / 2 + sizePad.x * 2 + rectBoxLeftSmallFloatLeft.width - v2.x, Screen.height / 2 - sizeBox.y / 2 + sizePad.y + (lineHeight * mul), v2.x, v2.y);
			}, delegate (Rect r)
			{
				GUI.Label(r, strArmiesLostValue, labelStyle);
			}));

			orderBoxStats += 0.01f;
			string strTerritoryControl = Loc.get("territory_control");
			UIControl.RegisterControl("STATS", new FloatingHud(orderBoxStats, () =>
			{
				// The territory header is at row mul 21, leaving row mul 20 empty. The systems
				// rows that follow use only the left column, rows mul 22 to 24.
				float mul = 21f;
				Vector2 v2 = labelStyle.CalcSize(new GUIContent(strTerritoryControl));
				return new Rect(Screen.width / 2f - sizeBox.x / 2 + sizePad.x, Screen.height / 2 - sizeBox.y / 2 + sizePad.y + (lineHeight * mul), v2.x, v2.y);
			}, delegate (Rect r)
			{
				GUI.Label(r, strTerritoryControl, labelStyle);
			}));

			orderBoxStats += 0.01f;
			string strSystemsCaptured = Loc.get("systems_captured");
			UIControl.RegisterControl("STATS", new FloatingHud(orderBoxStats, () =>
			{
				float mul = 22f;
				Vector2 v2 = labelStyleGray.CalcSize(new GUIContent(strSystemsCaptured));
				return new Rect(Screen.width / 2f - sizeBox.x / 2 + sizePad.x, Screen.height / 2 - sizeBox.y / 2 + sizePad.y + (lineHeight * mul), v2.x, v2.y);
			}, delegate (Rect r)
			{
				GUI.Label(r, strSystemsCaptured, labelStyleGray);
			}));

			orderBoxStats += 0.01f;
			string strSystemsCapturedValue = activeProfile.MultiplayerSystemsCaptured.ToString();
			UIControl.RegisterControl("STATS", new FloatingHud(orderBoxStats, () =>
			{
				float mul = 22f;
				Vector2 v2 = labelStyle.CalcSize(new GUIContent(strSystemsCapturedValue));
				return new Rect(Screen.width / 2f - sizeBox.x / 2 + sizePad.x * 2 + rectBoxLeftSmallFloatLeft.width - v2.x, Screen.height / 2 - sizeBox.y / 2 + sizePad.y + (lineHeight * mul), v2.x, v2.y);
			}, delegate (Rect r)
			{
				GUI.Label(r, strSystemsCapturedValue, labelStyle);
			}));

			orderBoxStats += 0.01f;
			string strSystemsDestroyed = Loc.get("systems_destroyed");
			UIControl.RegisterControl("STATS", new FloatingHud(orderBoxStats, () =>
			{
				float mul = 23f;
				Vector2 v2 = labelStyleGray.CalcSize(new GUIContent(strSystemsDestroyed));
				return new Rect(Screen.width / 2f - sizeBox.x / 2 + sizePad.x, Screen.height / 2 - sizeBox.y / 2 + sizePad.y + (lineHeight * mul), v2.x, v2.y);
			}, delegate (Rect r)
			{
				GUI.Label(r, strSystemsDestroyed, labelStyleGray);
			}));

			orderBoxStats += 0.01f;
			string strSystemsDestroyedValue = activeProfile.MultiplayerSystemsDestroyed.ToString();
			UIControl.RegisterControl("STATS", new FloatingHud(orderBoxStats, () =>
			{
				float mul = 23f;
				Vector2 v2 = labelStyle.CalcSize(new GUIContent(strSystemsDestroyedValue));
				return new Rect(Screen.width / 2f - sizeBox.x / 2 + sizePad.x * 2 + rectBoxLeftSmallFloatLeft.width - v2.x, Screen.height / 2 - sizeBox.y / 2 + sizePad.y + (lineHeight * mul), v2.x, v2.y);
			}, delegate (Rect r)
			{
				GUI.Label(r, strSystemsDestroyedValue, labelStyle);
			}));

			orderBoxStats += 0.01f;
			string strSystemsLost = Loc.get("systems_lost");
			UIControl.RegisterControl("STATS", new FloatingHud(orderBoxStats, () =>
			{
				float mul = 24f;
				Vector2 v2 = labelStyleGray.CalcSize(new GUIContent(strSystemsLost));
				return new Rect(Screen.width / 2f - sizeBox.x / 2 + sizePad.x, Screen.height / 2 - sizeBox.y / 2 + sizePad.y + (lineHeight * mul), v2.x, v2.y);
			}, delegate (Rect r)
			{
				GUI.Label(r, strSystemsLost, labelStyleGray);
			}));

			orderBoxStats += 0.01f;
			string strSystemsLostValue = activeProfile.MultiplayerSystemsLost.ToString();
			UIControl.RegisterControl("STATS", new FloatingHud(orderBoxStats, () =>
			{
				float mul = 24f;
				Vector2 v2 = labelStyle.CalcSize(new GUIContent(strSystemsLostValue));
				return new Rect(Screen.width / 2f - sizeBox.x / 2 + sizePad.x * 2 + rectBoxLeftSmallFloatLeft.width - v2.x, Screen.height / 2 - sizeBox.y / 2 + sizePad.y + (lineHeight * mul), v2.x, v2.y);
			}, delegate (Rect r)
			{
				GUI.Label(r, strSystemsLostValue, labelStyle);
			}));

			orderBoxStats += 0.01f;
			// From here the controls fill the right half: the rank name, the next-rank icon, the
			// progress bar, and the rank boundary numbers.
			string strRighrProgressDesc = string.Empty;
			try
			{
				// Each service call is wrapped on its own, so a failure in one rank lookup still
				// leaves the other rank controls registered with their fallback values.
				strRighrProgressDesc = SCServiceManager.Interface.GetRankName(ProfilesManager.GetActiveProfile().MultiplayerRating);
			}
			catch (Exception e)
			{
				// If the lookup throws, the header shows "?" and the exception message is logged
				// on the SCServiceManagerChannel channel.
				strRighrProgressDesc = "?";
				ElsaRo.Logger.LogError<SCServiceManagerChannel>("Exception: " + e.Message);
			}

			UIControl.RegisterControl("STATS", new FloatingHud(orderBoxStats, () =>
			{
				float mul = 2f;
				Vector2 v2 = headerStyle.CalcSize(new GUIContent(strRighrProgressDesc));
				return new Rect(Screen.width / 2f + sizePad.x, Screen.height / 2 - sizeBox.y / 2 + sizePad.y + (lineHeight * mul), v2.x, v2.y);
			}, delegate (Rect r)
			{
				GUI.Label(r, strRighrProgressDesc, headerStyle);
			}));

			string strRightProgressDescRight = string.Empty;
			try
			{
				// This takes the next rank value for the current rating, converts it with
				// GetNumberRank, and appends the result to the empty string. If either call
				// throws, the string keeps its previous value and the error is logged.
				strRightProgressDescRight += SCServiceManager.Interface.GetNumberRank(SCServiceManager.Interface.GetNextRankVal(ProfilesManager.GetActiveProfile().MultiplayerRating));
			}
			catch (Exception e)
			{
				ElsaRo.Logger.LogError<SCServiceManagerChannel>("Exception: " + e.Message);
			}

			orderBoxStats += 0.01f;
			UIControl.RegisterControl("STATS", new FloatingHud(orderBoxStats, () =>
			{
				float mul = 2f;
				Vector2 v2 = labelStyleGray.CalcSize(new GUIContent(strRightProgressDescRight));
				// The x position uses the measured text width, but the rectangle is a fixed 27 by
				// 27 square. On a 1920-wide screen it sits at 1400 minus the text width minus 10.
				return new Rect(Screen.width / 2f + sizeBox.x / 2 - sizePad.x - v2.x - 10, Screen.height / 2 - sizeBox.y / 2 + sizePad.y + (lineHeight * mul), 27f, 27f);
			}, delegate (Rect r)
			{
				// The style name is built from the captured string on every draw, and the label
				// has no text. The icon therefore comes entirely from the skin style named
				// "MainMenu: Rank " followed by that string.
				GUI.Label(r, string.Empty, Skin.GetStyle("MainMenu: Rank " + strRightProgressDescRight));
			}));

			orderBoxStats += 0.01f;
			UIControl.RegisterControl("STATS", new FloatingHud(orderBoxStats, () =>
			{
				// This is the background of the rank bar, at row 3.5 (y 320 on a 1080-pixel-high
				// screen), full width and 10 pixels high.
				return new Rect(Screen.width / 2f + sizePad.x, Screen.height / 2 - sizeBox.y / 2 + sizePad.y + (lineHeight * 3.5f), widthProgressBar, 10f);
			}, delegate (Rect r)
			{
				GUI.Box(r, string.Empty, progressStyle1);
			}));

			float rankProgresPercent = 0f;
			try
			{
				// If the call throws, the fraction stays 0, so the filled bar has zero width.
				rankProgresPercent = SCServiceManager.Interface.GetRankProgress(ProfilesManager.GetActiveProfile().MultiplayerRating);
			}
			catch (Exception e)
			{
				ElsaRo.Logger.LogError<SCServiceManagerChannel>("Exception: " + e.Message);
			}
			// The fill reuses the background's order value rather than a higher one. It is
			// registered right after the background.
			UIControl.RegisterControl("STATS", new FloatingHud(orderBoxStats, () =>
			{
				// The fill width is the full bar width times the fraction: a fraction of 0.25 on a
				// 430-pixel bar gives 107.5 pixels.
				return new Rect(Screen.width / 2f + sizePad.x, Screen.height / 2 - sizeBox.y / 2 + sizePad.y + (lineHeight * 3.5f), widthProgressBar * rankProgresPercent, 10f);
			}, delegate (Rect r)
			{
				GUI.Box(r, string.Empty, progressStyle2);
			}));

			string strRankPrevious = "?";
			try
			{
				// The previous rank value is left-aligned at the start of the right half, on row
				// mul 4 below the bar.
				strRankPrevious = SCServiceManager.Interface.GetPreviousRankVal(ProfilesManager.GetActiveProfile().MultiplayerRating).ToString();
			}
			catch (Exception e)
			{
				ElsaRo.Logger.LogError<SCServiceManagerChannel>("Exception: " + e.Message);
			}
			orderBoxStats += 0.01f;
			UIControl.RegisterControl("STATS", new FloatingHud(orderBoxStats, () =>
			{
				float mul = 4f;
				Vector2 v2 = labelStyleGray.CalcSize(new GUIContent(strRankPrevious));
				return new Rect(Screen.width / 2f + sizePad.x, Screen.height / 2 - sizeBox.y / 2 + sizePad.y + (lineHeight * mul), v2.x, v2.y);
			}, delegate (Rect r)
			{
				GUI.Label(r, strRankPrevious, labelStyleGray);
			}));

			orderBoxStats += 0.01f;
			// The current rating is read from the profile, not from the service, so it shows even
			// when the rank calls fail.
			string strRankCurrent = Loc.get("rating") + " " + activeProfile.MultiplayerRating.ToString();
			UIControl.RegisterControl("STATS", new FloatingHud(orderBoxStats, () =>
			{
				float mul = 4f;
				Vector2 v2 = labelStyleGray.CalcSize(new GUIContent(strRankCurrent));
				// The rating text is centred at screen centre + 225, which is the middle of the
				// right half (1185 on a 1920-wide screen).
				return new Rect(Screen.width / 2f + sizeBox.x / 4 - v2.x / 2, Screen.height / 2 - sizeBox.y / 2 + sizePad.y + (lineHeight * mul), v2.x, v2.y);
			}, delegate (Rect r)
			{
				GUI.Label(r, strRankCurrent, labelStyleGray);
			}));

			string strRankNext = "?";
			try
			{
				strRankNext = SCServiceManager.Interface.GetNextRankVal(ProfilesManager.GetActiveProfile().MultiplayerRating).ToString();
			}
			catch (Exception e)
			{
				ElsaRo.Logger.LogError<SCServiceManagerChannel>("Exception: " + e.Message);
			}

			orderBoxStats += 0.01f;
			UIControl.RegisterControl("STATS", new FloatingHud(orderBoxStats, () =>
			{
				float mul = 4f;
				Vector2 v2 = labelStyleGray.CalcSize(new GUIContent(strRankNext));
				// The next rank value is right-aligned against the padded right edge of the box,
				// at 1400 on a 1920-wide screen. This places it opposite the previous value on the
				// same row.
				return new Rect(Screen.width / 2f + sizeBox.x / 2 - sizePad.x - v2.x, Screen.height / 2 - sizeBox.y / 2 + sizePad.y + (lineHeight * mul), v2.x, v2.y);
			}, delegate (Rect r)
			{
				GUI.Label(r, strRankNext, labelStyleGray);
			}));

			string strRankDesc = string.Empty;
			orderBoxStats += 0.01f;
			UIControl.RegisterControl("STATS", new FloatingHud(orderBoxStats, () =>
			{
				float mul = 5f;
				Vector2 v2 = labelStyleGray.CalcSize(new GUIContent(strRankDesc));
				return new Rect(Screen.width / 2f + sizePad.x, Screen.height / 2 - sizeBox.y / 2 + sizePad.y + (lineHeight * mul), v2.x, v2.y);
			}, delegate (Rect r)
			{
				GUI.Label(r, strRankDesc, labelStyleGray);
			}));

			orderBoxStats += 0.01f;
			UIControl.RegisterControl("STATS", new FloatingHud(orderBoxStats, () =>
			{
				// The back button is 150 by 40, centred horizontally, with its bottom 20 pixels
				// above the box's lower edge. On a 1920 by 1080 screen it sits at (885, 780).
				return new Rect(Screen.width / 2f - 75, Screen.height / 2 + sizeBox.y / 2 - sizePad.y - 40 - 10, 150f, 40f);
			}, delegate (Rect r)
			{
				if (GUI.Button(r, Loc.get("back"), buttonStyle))
				{
					// The three layer groups are dismissed before the state switch, so nothing
					// registered in this state is left on screen once the main menu state runs.
					UIControl.DismissLayerGroup("PAGINATION_BUTTONS");
					UIControl.DismissLayerGroup("FRIEND_LEADERBOARDS");
					UIControl.DismissLayerGroup("STATS");
					this.stateMachine.SwitchState(new StateMachine.State(this.state_mainMenu));
				}
			}));

			GUIStyle slbOn = Skin.GetStyle("Leaderboard Button On");
			GUIStyle slbOff = Skin.GetStyle("Leaderboard Button Off");
			// slbGlobal and slbFriends are locals captured by both button closures. Setting them
			// in one button's handler changes the style the other button uses on its next draw.
			GUIStyle slbGlobal = slbOn;
			GUIStyle slbFriends = slbOff;

			// Both leaderboard buttons use a fixed order value of 0.05 instead of the running
			// counter.
			UIControl.RegisterControl("STATS", new FloatingHud(0.05f, () =>
			{
				// The global button starts at the right half's x, on row mul 6, with a width of a
				// quarter of the box minus padding (215). The friends button sits directly to its
				// right, at 1185 on a 1920-wide screen.
				return new Rect(Screen.width / 2f + sizePad.x, Screen.height / 2 - sizeBox.y / 2 + sizePad.y + (lineHeight * 6f), sizeBox.x / 4 - sizePad.x, 40f);
			}, delegate (Rect r)
			{
				if (GUI.Button(r, Loc.get("global"), slbGlobal))
				{
					slbGlobal = slbOn;
					slbFriends = slbOff;
					// The argument false is passed for the global button and true for the friends
					// button.
					GetLeaderboard(false);
				}
			}));

			UIControl.RegisterControl("STATS", new FloatingHud(0.05f, () =>
			{
				return new Rect(Screen.width / 2f + sizePad.x + (sizeBox.x / 4 - sizePad.x), Screen.height / 2 - sizeBox.y / 2 + sizePad.y + (lineHeight * 6f), sizeBox.x / 4 - sizePad.x, 40f);
			}, delegate (Rect r)
			{
				if (GUI.Button(r, Loc.get("friends"), slbFriends))
				{
					slbGlobal = slbOff;
					slbFriends = slbOn;

					GetLeaderboard(true);
				}
			}));

			// The leaderboard is requested once at entry with false, the same argument the global
			// button passes. This matches slbGlobal starting with the on style.
			GetLeaderboard(false);
		}
		if (this.stateMachine.ExitState)
		{
			// This is the only work done when the state exits.
			SoundsManager.TriggerOneShotEvent("Menu:TransitionOut");
		}
    }
}

/*
 * Draws an on-screen debug panel with three tabs for exercising SCServiceManager.Interface:
 * account info and actions, a randomized ELO calculation, and a friends leaderboard. OnGUI does
 * nothing until Interface is set. The selected tab lives in currentStateGUI. Pressing ELO or
 * LEADERBOARD also runs that tab's action at once, and the results are kept in labelELO and
 * leaderboardContent for later frames.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// debug GUI for SCServiceManager
/// </summary>
public class Test_SCService : MonoBehaviour 
{
	enum StateGUI
	{
		START,
		ELO,
		LEADERBOARD,
	}
	/// <summary>
	/// Defaults to START, the first enum value, so the account tab shows first.
	/// </summary>
	StateGUI currentStateGUI;
	
	string leaderboardContent;
	void Start()
	{
   	}

	void SetRandomProperties()
	{
		SCServiceManager.Interface.UserRank = SCServiceUtilities.random.Next(500, 2800);
		SCServiceManager.Interface.Profile= SCServiceUtilities.RandomString(1600);
	}

	void GetLeaderboard()
	{
		// The callback saves the returned text so the LEADERBOARD tab can show it on later GUI
		// passes.
		SCServiceManager.Interface.LeaderboardEntriesForFriends((str)=>
		{
			print("return: "+str);
			leaderboardContent = str;
		}, false);
	}

    void OnGUI()
    {
		if(SCServiceManager.Interface == null)
			return;
    	
		GUI.color = Color.green;

		// Vertical offset that puts the tab button row at y = 360.
		int yy = 350;

		// The button of the tab already shown is disabled, so it cannot be pressed again.
		if(currentStateGUI==StateGUI.START)
			GUI.enabled = false;
		else
			GUI.enabled = true;
		if(GUI.Button(new Rect(10f,10f+yy, 120f, 20f),"START"))
		{
			currentStateGUI = StateGUI.START;
		}

		if(currentStateGUI==StateGUI.ELO)
			GUI.enabled = false;
		else
			GUI.enabled = true;
		if(GUI.Button(new Rect(130f,10f+yy, 120f, 20f),"ELO"))
		{
			currentStateGUI = StateGUI.ELO;

			TestRandomELO();
		}

		if(currentStateGUI==StateGUI.LEADERBOARD)
			GUI.enabled = false;
		else
			GUI.enabled = true;
		if(GUI.Button(new Rect(250f,10f+yy, 120f, 20f),"LEADERBOARD"))
		{
			currentStateGUI = StateGUI.LEADERBOARD;

			GetLeaderboard();
		}

		// Re-enabled so the tab content below stays clickable.
		GUI.enabled = true;

		GUI.color = Color.white;

		if(currentStateGUI==StateGUI.START)
		{
	        GUILayout.Label("UserName: "+SCServiceManager.Interface.UserName());
	        GUILayout.Label("UserRank: "+SCServiceManager.Interface.UserRank);
	        GUILayout.Label("UserSkill: "+SCServiceManager.Interface.UserSkill);
		    GUILayout.Label("Cloud: "+SCServiceManager.Interface.Profile);

			if(GUILayout.Button("unlock achivement -> ShockAndAwe"))
			{
				SCServiceManager.Interface.AchievementUnlock(PlatformServiceBase.AchivementType.ShockAndAwe);
			}

			GUILayout.Label("");

			if(GUILayout.Button("set random properties"))
			{
				SetRandomProperties();
			}

			if(GUILayout.Button("clear all data"))
			{
				SCServiceManager.Interface.ClearAllData();
			}
		}

		if(currentStateGUI==StateGUI.ELO)
		{
			GUILayout.Label(labelELO);

			if(GUI.Button(new Rect(10f,200f, 120f, 20f),"random elo"))
			{
				TestRandomELO();
			}
		}

		if(currentStateGUI==StateGUI.LEADERBOARD)
		{
			GUILayout.Label(leaderboardContent);

			if(GUILayout.Button("refresh leaderboard"))
			{
				GetLeaderboard();
			}
		}
    }

	/// <summary>
	/// Each row is {first value, win flag, rating, result slot}; the first TestRandomELO call
	/// clears these starting rows.
	/// </summary>
	List<int[]> listTestELO = new List<int[]>()
	{
		new int[]{12345,  0,  1400, 0},
		new int[]{51234,  0,  1300, 0},
		new int[]{45123,  1,  1200, 0},
		new int[]{34512,  0,  1600, 0},
	};
	string labelELO;
	
	void TestRandomELO()
	{
		listTestELO.Clear();

		int listCount = SCServiceUtilities.random.Next(2,5);
		// Only the row whose index equals winnerInList gets win = 1.
		int winnerInList = SCServiceUtilities.random.Next(0, listCount);

		int elo = 0;
		for(int i = 0, wait = listCount; i < wait; i++)
		{
			int win = 0;

			if(i == winnerInList)
				win = 1;

			elo = SCServiceUtilities.random.Next(600, 2400);

			// Column 3 starts at 0 and is shown after CountRankingForPlayers has processed the
			// list.
			listTestELO.Add(new int[]{10, win, elo, 0});
		}
		
		ELORating.CountRankingForPlayers(listTestELO);

		labelELO = string.Empty;
		
		int index = 0;
		foreach(int[] listElo in listTestELO)
		{
			index++;

			string win = string.Empty;
			if(listElo[1] == 1)
				win = " <<< win";
			
			// Numbering starts at 1, e.g. "Player_2 | 1750 | <column 3> <<< win" for the winning
			// row.
			labelELO += "Player_"+index+" | "+listElo[2]+" | "+listElo[3]+win+" \n";
		}

	}
}

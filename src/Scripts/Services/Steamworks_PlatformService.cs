/*
 * Implements the platform service on top of the ManagedSteam wrapper: Awake starts the native
 * Steam API once into a static shared by all instances, Update pumps it every frame, and Start
 * wires the stats and leaderboard handlers, requests current stats and looks up the GLOBAL
 * leaderboard. Achievements are set through a table of Steam names, the profile lives in one ASCII
 * cloud file, and the user rank is a stat that also pushes a leaderboard score. Leaderboard
 * requests store the caller's callback and answer later, when the downloaded entries arrive, with
 * one delimited string.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using UnityEngine;

using System.Linq;

public class PlatformServiceSteam : PlatformServiceBase
{

	/// <summary>
	/// Last startup message, printed at the end of Awake; it stays null on instances that find
	/// Steam already started.
	/// </summary>
	private string status;
	
	public PlatformServiceSteam()
	{
	    // Each achievement enum value needs an entry here; a missing one makes the lookups in
	    // UnlockAchievement, ClearAchievement and GetAchievement throw KeyNotFoundException.
	    AchivementSteamName = new Dictionary<AchivementType, string>() 
	    {
	        {AchivementType.ShockAndAwe, "shock_and_awe"},
	        {AchivementType.Fortificator, "fortificator"},
	        {AchivementType.Landgrab, "landgrab"},
	        {AchivementType.Reconnaissance, "reconnaissance"},
	        {AchivementType.TerritoryControl, "territory_control"},
	        {AchivementType.Multitasking, "multitasking"},
	        {AchivementType.ScorchedEarth, "scorched_earth"},
	        {AchivementType.FlawlessVicotory, "flawless_vicotory"},
	        {AchivementType.NotOneStepBack, "not_one_step_back"},
	        {AchivementType.AnyoneThere, "anyone_there"},
	        {AchivementType.NotBuiltPurpose, "not_built"},
	        {AchivementType.MasterAchiever, "master_achiever"},
	        {AchivementType.FullService, "full_service"},
	        {AchivementType.Completionist, "completionist"},
	        {AchivementType.BehindEnemyLines,  "behind_enemy_lines"},
	        {AchivementType.Aikido, "aikido"},
	        {AchivementType.JustAnOversight, "just_an_oversight"}
	    };

	    // One cloud file holds the whole profile string; ClearAllData deletes it.
	    cloudFileName = "cloudfile.dat";
	}
	
	//
	// Global variables
	//
	public static ManagedSteam.Steam SteamInterface { get; private set; }
	public static PlatformServiceSteam Static { get; private set; }
	
	private void Awake()
	{
		// Only the first instance starts Steam; later instances remove this component because the
		// API handle is a shared static.
		if (SteamInterface == null)
		{
			bool startupFailed = false;

			try 
			{
				SteamInterface = ManagedSteam.Steam.Initialize();
			}
			catch (ManagedSteam.Exceptions.AlreadyLoadedException e)
			{
				status = "The native dll is already loaded, this should not happen if ReleaseManagedResources is used and Steam.Initialize() is only called once.";
	            Debug.LogError(status, this);
				Debug.LogError(e.Message, this);
				startupFailed = true;
			}
			catch (ManagedSteam.Exceptions.SteamInitializeFailedException e)
	        {
            	status = "Could not initialize the native Steamworks API. This is usually caused by a missing steam_appid.txt file or if the Steam client is not running.";
	            Debug.LogError(status, this);
				Debug.LogError(e.Message, this);
				startupFailed = true;
	        }
			catch (ManagedSteam.Exceptions.SteamInterfaceInitializeFailedException e)
	        {
            	status = "Could not initialize the wanted versions of the Steamworks API. Make sure that you have the correct Steamworks SDK version. See the documentation for more info.";
	            Debug.LogError(status, this);
				Debug.LogError(e.Message, this);
				startupFailed = true;
	        }
			catch (DllNotFoundException e)
	        {
            	status = "Could not load a dll file. Make sure that the steam_api.dll/libsteam_api.dylib file is placed at the correct location. See the documentation for more info.";
	            Debug.LogError(status, this);
				Debug.LogError(e.Message, this);
				startupFailed = true;
	        }
	    
			// After any caught failure the static stays null, which makes Update skip pumping and
			// Start return before wiring anything.
			if (startupFailed)
			{
				SteamInterface = null;
			}
			else 
			{
				status = "Steamworks initialized and ready to use.";
			}
		}
		else
		{
			Destroy(this);
		}
		
		print(status);
	}
	
	private void Update()
	{
		// Asynchronous results for the handlers wired in Start are delivered through this
		// per-frame call.
		if (SteamInterface != null)
			SteamInterface.Update();
	}
	
	private void Start()
	{ 
		if( SteamInterface == null)
		{
			Debug.LogError("SteamInterface startup failed!");
			return;
		}
		
		// Handlers are attached before the requests below so the results those requests trigger
		// are not missed.
		SteamInterface.Stats.LeaderboardFindResult += HandleLeaderboardFindResult;
		SteamInterface.Stats.LeaderboardScoresDownloaded += HandleLeaderboardScoresDownloaded;
		SteamInterface.Stats.LeaderboardScoreUploaded += HandleLeaderboardScoreUploaded;
		SteamInterface.Stats.UserStatsReceived += HandleUserStatsReceived;
		SteamInterface.Stats.UserStatsStored += HandleUserStatsStored;
		
		SteamInterface.Stats.RequestCurrentStats();
		
		// Asynchronous: leaderboardHandle keeps its default value until
		// HandleLeaderboardFindResult runs, so rank uploads or entry requests made before that use
		// the default handle.
		InitLeaderboardHandle(); 
	}

	public override string PlatformName()
	{
		return "Steamworks";
	}

    public override string UserName()
    {
        return SteamInterface.Friends.GetPersonaName();
    }

	/// <summary>
	/// Removes the profile cloud file, then resets each achievement listed in the name table.
	/// </summary>
	public override void ClearAllData()
	{
		DeleteFile(cloudFileName);
		foreach (var item in AchivementSteamName)
		{
			ClearAchievement(item.Key);			
		}
	}
	
	public override void AchievementUnlock(AchivementType achType)
    {
         UnlockAchievement(achType);
    }

    public void UnlockAchievement(AchivementType achType)
    {
        // StoreStats runs only when SetAchievement succeeds; its outcome arrives later in
        // HandleUserStatsStored.
        if (SteamInterface.Stats.SetAchievement(AchivementSteamName[achType]))
        {
            Debug.Log("Achievement Status: Successfully got an achievement! " + achType.ToString());
            SteamInterface.Stats.StoreStats();
        }
    }

    /// <summary>
    /// Resets the achievement without calling StoreStats itself.
    /// </summary>
    public void ClearAchievement(AchivementType achType)
    {
        if (SteamInterface.Stats.ClearAchievement(AchivementSteamName[achType]))
        {
            Debug.Log("Achievement Status: Successfully cleared an achievement!");
        }
    }

    /// <summary>
    /// Only logs the state and returns nothing; when result is false no log is written, and sender
    /// carries the unlocked flag.
    /// </summary>
    public void GetAchievement(AchivementType achType)
    {
        ManagedSteam.StatsGetAchievementResult achievement;
        achievement = SteamInterface.Stats.GetAchievement(AchivementSteamName[achType]);

        if (achievement.result)
        {
            if (achievement.sender)
            {
                Debug.Log("Achievement Status: achievement is unlocked!");
            }
            else
            {
                Debug.Log("Achievement Status: achievement is locked!");
            }
        }
    }

	private Dictionary<AchivementType, string> AchivementSteamName;

	public string cloudFileName;
	
	/// <summary>
	/// Every get and set goes straight to Steam Cloud with no caching.
	/// </summary>
	public override string Profile {
		get {
			return ReadFile(cloudFileName);
		}
	 	set {
      		WriteFile(cloudFileName, value);
	    }
    }

    private void WriteFile(string fileName, string data)
    {
        // ASCII encoding replaces non-ASCII characters with '?', so such text does not survive a
        // write and read round trip.
        byte[] buffer = Encoding.ASCII.GetBytes(data);
        // Pinning stops the garbage collector from moving the buffer while native code reads it
        // through the raw pointer; finally releases the pin even if Write throws.
        var pinnedArray = GCHandle.Alloc(buffer, GCHandleType.Pinned);

        try
        {
            var pointer = Marshal.UnsafeAddrOfPinnedArrayElement(buffer, 0);
            SteamInterface.Cloud.Write(fileName, pointer, buffer.Length);
        }
        finally
        {
            pinnedArray.Free();
        }
    }

    private string ReadFile(string fileName)
    {
        var cloud = SteamInterface.Cloud;
        // Example: a 12-byte file gets a 13-byte block; if Read returns 12, byte 12 is set to
        // zero, ending the string for PtrToStringAnsi.
        int size = cloud.GetSize(fileName);

        var dataPtr = Marshal.AllocHGlobal(size + 1);
        int bytes = cloud.Read(fileName, dataPtr, size);
        // Clamping the terminator position to 0..size keeps a negative or oversized read count
        // inside the size+1 block.
        Marshal.WriteByte(dataPtr, Math.Max(0, Math.Min(bytes, size)), 0);
        // Reading stops at the first zero byte, so a profile containing a NUL comes back cut short
        // there.
        string data = Marshal.PtrToStringAnsi(dataPtr);
        Marshal.FreeHGlobal(dataPtr);

        return data;
    }
    public void DeleteFile(string fileName)
    {
        SteamInterface.Cloud.Delete(fileName);
        SteamInterface.Cloud.Forget(fileName);
    }

    public bool ExistsFile(string fileName)
    {
        return SteamInterface.Cloud.Exists(fileName);
    }


	public override int UserRank
	{		
		get
		{
			int val;
			// On a failed read it logs, asks the application to quit and returns -1;
			// Application.Quit does not stop this method and does nothing in the editor, so
			// callers still get -1.
			if (!SteamInterface.Stats.GetStat("RankStatInt", out val))
			{
				Debug.LogWarning("Failed to read RankStatInt");
				Application.Quit();
				
				return -1;
			}
			return val;
		}
		set
		{
	        int rank = value;
			
			// StoreStats below runs even when SetStat fails.
			if (!SteamInterface.Stats.SetStat("RankStatInt", rank))
	            Debug.LogWarning("Failed to write RankStatInt");
	
	        SteamInterface.Stats.StoreStats();
	        
	        // Sends the same value to the GLOBAL board with ForceUpdate, so the new score replaces
	        // the player's entry even when it is lower.
	        UploadLeaderboardMyScore(value);
		}
	}

	//
	// Steamworks Callbacks
	//
	void HandleUserStatsReceived(ManagedSteam.CallbackStructures.UserStatsReceived value)
	{
		// Reports only failures for this game's own stats, comparing the IDs as strings; successes
		// and other games' results are ignored.
		if (value.GameID.ToString() == SteamInterface.AppID.ToString() &&
			value.Result != ManagedSteam.SteamTypes.Result.OK)
		{
			Debug.LogError("Failed to download stats.");
			return;
		}
	}

	void HandleUserStatsStored(ManagedSteam.CallbackStructures.UserStatsStored value)
	{
		if (value.GameID.ToString() == SteamInterface.AppID.ToString())
		{
			if (value.Result == ManagedSteam.SteamTypes.Result.OK)
			{
				Debug.Log("Stats saved to the server successfully.");
			}
			else
			{
				Debug.LogWarning("Failed to save stats to the server.");
			}
		}
	}
	 
 
	/// <summary>
	/// Holds its default value until the find result arrives; each successful find overwrites it.
	/// </summary>
	private ManagedSteam.SteamTypes.LeaderboardHandle leaderboardHandle;

	/// <summary>
	/// Only the latest caller is kept: a second request before the first download finishes replaces
	/// it, and both downloads then report to the newer callback.
	/// </summary>
	private Action<string> callbackFunc;
 
	private void InitLeaderboardHandle()
	{
		SteamInterface.Stats.FindLeaderboard("GLOBAL");
	}
 
	private void HandleLeaderboardFindResult(ManagedSteam.CallbackStructures.LeaderboardFindResult value, bool ioFailure)
	{
		// On I/O failure or when the board is not found, the handle keeps its previous value.
		if (!ioFailure && value.LeaderboardFound != 0)
		{
			leaderboardHandle = value.Leaderboard;
			print("LeaderboardHandle: " + value.Leaderboard);
		}
	}
 
	private void UploadLeaderboardMyScore(int score)
	{
		SteamInterface.Stats.UploadLeaderboardScore(leaderboardHandle, ManagedSteam.SteamTypes.LeaderboardUploadScoreMethod.ForceUpdate, score,new int[1]);
    }
 
    private void HandleLeaderboardScoreUploaded(ManagedSteam.CallbackStructures.LeaderboardScoreUploaded value, bool ioFailure)
    {
        if (!ioFailure)
        {
            print("LeaderboardScoreUploaded: " + value.Score);
        }
    }
	
	//
	// request for leaderboard entries
	//
	public override void LeaderboardEntriesForFriends(Action<string> func, bool friends = false)
    {   
        // Stored first so HandleLeaderboardScoresDownloaded can deliver the formatted list to this
        // caller.
        callbackFunc = func;

        if (friends)
	    {
            List<ManagedSteam.SteamTypes.SteamID> sIdList = new List<ManagedSteam.SteamTypes.SteamID>();
            // The same flag is passed to the count and index lookups so indexes 0..friendCount-1
            // line up.
            ManagedSteam.SteamTypes.FriendFlags flag = (ManagedSteam.SteamTypes.FriendFlags)0xFFFF;

            int friendCount = SteamInterface.Friends.GetFriendCount(flag);
            // The local user's own ID goes first, so their entry is requested along with their
            // friends'.
            sIdList.Add(SteamInterface.User.GetSteamID());
            
            for (int i = 0; i < friendCount; i++)
            {
                ManagedSteam.SteamTypes.SteamID id = SteamInterface.Friends.GetFriendByIndex(i, flag);
                sIdList.Add(id);
            }
            // One request covers the user and every friend; the result arrives in
            // HandleLeaderboardScoresDownloaded.
            SteamInterface.Stats.DownloadLeaderboardEntriesForUsers(leaderboardHandle, sIdList.ToArray());
        }
        else
        {
            // Starting at 100 means a thrown SystemException still requests the first 100 entries;
            // otherwise the board's full entry count is used.
            var count = 100;            
            try{	            
                count = SteamInterface.Stats.GetLeaderboardEntryCount(leaderboardHandle);
            }
            catch (SystemException e)
            {
                Debug.Log(e);
            }            
            Debug.Log("Players on global leaderboard " + count);
            SteamInterface.Stats.DownloadLeaderboardEntries(leaderboardHandle, ManagedSteam.SteamTypes.LeaderboardDataRequest.Global, 0, count);
        }
    }

    static int Compare1(KeyValuePair<int, string> a, KeyValuePair<int, string> b)
    {
        // sorting descending by key
        return b.Key.CompareTo(a.Key);
    }
	
	void HandleLeaderboardScoresDownloaded(ManagedSteam.CallbackStructures.LeaderboardScoresDownloaded value, bool ioFailure)
	{
        // Nothing is built when no request has stored a callback yet.
        if (callbackFunc == null) return;
	    if (!ioFailure && value.EntryCount > 0)
	    {
            String listAll = String.Empty;
            // Each entry becomes rank, persona name and score joined by the separator and followed
            // by the end tag.
            String endTag = "[nowalinia]";
            String separator = "[odstep]";

            ManagedSteam.SteamTypes.LeaderboardEntry leaderboardEntry;
            Dictionary<int, string> dictUserName = new Dictionary<int, string>();
            var scoreKeyPairs = new List<KeyValuePair<int, string>>();

            for (int i = 0; i < value.EntryCount; i++)
            {
                // Entries that fail to read are skipped and add no text.
                bool successEntry = SteamInterface.Stats.GetDownloadedLeaderboardEntry(value.Entries, i, out leaderboardEntry, new int[1]);

                if (successEntry)
                {
                    // At the last index the end tag is cut to its first character, "[", which the
                    // Remove after the loop strips.
                    if (i == (value.EntryCount - 1)) endTag = endTag.Remove(endTag.Length - 10);
                    listAll += leaderboardEntry.Rank + separator + SteamInterface.Friends.GetFriendPersonaName(leaderboardEntry.User) + separator + leaderboardEntry.Score + endTag;
                }
            }
            // Example with two entries: "1[odstep]A[odstep]500[nowalinia]2[odstep]B[odstep]400["
            // becomes "...400", ending on the last score.
            listAll = listAll.Remove(listAll.Length - 1);
            callbackFunc(listAll);
	    }
	    else
	    {
	        // "-1" is also sent when the download had an I/O failure.
	        callbackFunc("-1"); // no user in list received
	    }	    
	}
	}

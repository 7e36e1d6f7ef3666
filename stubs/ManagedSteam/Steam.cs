// Stands in for Steam through the ManagedSteam wrapper: always initialised, persona name from SPACECOM_STEAM_NAME, no friends, stats, leaderboards and cloud files in the data folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ManagedSteam.SteamTypes;

namespace ManagedSteam.Exceptions
{
    // Caught by the game; the stand-in never fails to initialise.
    public class AlreadyLoadedException : Exception { }
    public class SteamInitializeFailedException : Exception { }
    public class SteamInterfaceInitializeFailedException : Exception { }
}

namespace ManagedSteam.SteamTypes
{
    public enum Result { OK = 1 }

    public enum FriendFlags { }

    public enum LeaderboardUploadScoreMethod { ForceUpdate }

    public enum LeaderboardDataRequest { Global }

    public struct SteamID
    {
        public ulong AsUInt64;

        public SteamID(ulong id) { AsUInt64 = id; }
        public override string ToString() { return AsUInt64.ToString(CultureInfo.InvariantCulture); }
    }

    public struct LeaderboardHandle
    {
        internal string Name;

        public override string ToString() { return Name ?? "invalid"; }
    }

    public struct LeaderboardEntriesHandle
    {
        internal LeaderboardEntry[] Entries;
    }

    public struct LeaderboardEntry
    {
        public SteamID User;
        public int Rank;
        public int Score;
    }
}

namespace ManagedSteam.CallbackStructures
{
    public struct UserStatsReceived
    {
        public ulong GameID;
        public Result Result;
    }

    public struct UserStatsStored
    {
        public ulong GameID;
        public Result Result;
    }

    public struct LeaderboardFindResult
    {
        public LeaderboardHandle Leaderboard;
        public byte LeaderboardFound;
    }

    public struct LeaderboardScoreUploaded
    {
        public int Score;
    }

    public struct LeaderboardScoresDownloaded
    {
        public LeaderboardEntriesHandle Entries;
        public int EntryCount;
    }
}

namespace ManagedSteam
{
    public struct StatsGetAchievementResult
    {
        public bool result;
        public bool sender;
    }

    public sealed class Steam
    {
        readonly List<Action> pending = new List<Action>();

        public uint AppID { get { return 480; } }
        public Stats Stats { get; private set; }
        public Friends Friends { get; private set; }
        public User User { get; private set; }
        public Cloud Cloud { get; private set; }

        Steam()
        {
            Friends = new Friends();
            User = new User(Friends.GetPersonaName());
            Stats = new Stats(this);
            Cloud = new Cloud();
        }

        // The game initialises once a run; each run (a new Session too) gets a Steam of its own persona name and data folder.
        public static Steam Initialize()
        {
            return new Steam();
        }

        // Raises the callbacks of the calls made since the last Update.
        public void Update()
        {
            Action[] callbacks;
            lock (pending)
            {
                callbacks = pending.ToArray();
                pending.Clear();
            }
            foreach (Action callback in callbacks) callback();
        }

        internal void Post(Action callback)
        {
            lock (pending) pending.Add(callback);
        }

        internal static string DataPath(string name)
        {
            string folder = Environment.GetEnvironmentVariable("SPACECOM_DATA");
            if (string.IsNullOrEmpty(folder)) folder = Path.Combine(Directory.GetCurrentDirectory(), "data");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, name);
        }
    }

    public sealed class Friends
    {
        internal static readonly Dictionary<ulong, string> KnownNames = new Dictionary<ulong, string>();

        public string GetPersonaName()
        {
            string name = Environment.GetEnvironmentVariable("SPACECOM_STEAM_NAME");
            return string.IsNullOrEmpty(name) ? "Commander" : name;
        }

        public int GetFriendCount(FriendFlags flags) { return 0; }

        public SteamID GetFriendByIndex(int index, FriendFlags flags) { return new SteamID(); }

        public string GetFriendPersonaName(SteamID user)
        {
            string name;
            lock (KnownNames) return KnownNames.TryGetValue(user.AsUInt64, out name) ? name : "[unknown]";
        }
    }

    public sealed class User
    {
        readonly SteamID id;

        // A stable id made from the persona name, so that each name keeps its own leaderboard entry.
        internal User(string personaName)
        {
            uint hash = 2166136261;
            foreach (char c in personaName) hash = (hash ^ c) * 16777619;
            id = new SteamID(76561197960265728UL + (hash & 0x7fffffff));
            lock (Friends.KnownNames) Friends.KnownNames[id.AsUInt64] = personaName;
        }

        public SteamID GetSteamID() { return id; }
    }

    // Achievements and int stats in steam_stats.txt ("achievement NAME" / "stat NAME VALUE" lines); each leaderboard in
    // steam_leaderboard_NAME.txt ("STEAMID<tab>SCORE<tab>NAME" lines), ranked by score, highest first.
    public sealed class Stats
    {
        readonly Steam steam;
        readonly HashSet<string> achievements = new HashSet<string>();
        readonly Dictionary<string, int> stats = new Dictionary<string, int>();

        public event Action<CallbackStructures.UserStatsReceived> UserStatsReceived;
        public event Action<CallbackStructures.UserStatsStored> UserStatsStored;
        public event Action<CallbackStructures.LeaderboardFindResult, bool> LeaderboardFindResult;
        public event Action<CallbackStructures.LeaderboardScoreUploaded, bool> LeaderboardScoreUploaded;
        public event Action<CallbackStructures.LeaderboardScoresDownloaded, bool> LeaderboardScoresDownloaded;

        internal Stats(Steam steam)
        {
            this.steam = steam;
            string path = Steam.DataPath("steam_stats.txt");
            if (!File.Exists(path)) return;
            foreach (string line in File.ReadAllLines(path))
            {
                string[] parts = line.Split(' ');
                int value;
                if (parts.Length == 2 && parts[0] == "achievement") achievements.Add(parts[1]);
                else if (parts.Length == 3 && parts[0] == "stat" && int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) stats[parts[1]] = value;
            }
        }

        public bool RequestCurrentStats()
        {
            steam.Post(() => { if (UserStatsReceived != null) UserStatsReceived(new CallbackStructures.UserStatsReceived { GameID = steam.AppID, Result = Result.OK }); });
            return true;
        }

        public bool SetAchievement(string name) { achievements.Add(name); return true; }

        public bool ClearAchievement(string name) { achievements.Remove(name); return true; }

        public StatsGetAchievementResult GetAchievement(string name)
        {
            return new StatsGetAchievementResult { result = true, sender = achievements.Contains(name) };
        }

        public bool GetStat(string name, out int value)
        {
            stats.TryGetValue(name, out value);
            return true;
        }

        public bool SetStat(string name, int value) { stats[name] = value; return true; }

        public bool StoreStats()
        {
            var lines = achievements.OrderBy(a => a, StringComparer.Ordinal).Select(a => "achievement " + a)
                .Concat(stats.OrderBy(s => s.Key, StringComparer.Ordinal).Select(s => "stat " + s.Key + " " + s.Value.ToString(CultureInfo.InvariantCulture)));
            File.WriteAllLines(Steam.DataPath("steam_stats.txt"), lines);
            steam.Post(() => { if (UserStatsStored != null) UserStatsStored(new CallbackStructures.UserStatsStored { GameID = steam.AppID, Result = Result.OK }); });
            return true;
        }

        public bool FindLeaderboard(string name)
        {
            var result = new CallbackStructures.LeaderboardFindResult { Leaderboard = new LeaderboardHandle { Name = name }, LeaderboardFound = 1 };
            steam.Post(() => { if (LeaderboardFindResult != null) LeaderboardFindResult(result, false); });
            return true;
        }

        public bool UploadLeaderboardScore(LeaderboardHandle leaderboard, LeaderboardUploadScoreMethod method, int score, int[] details)
        {
            bool failed = leaderboard.Name == null;
            if (!failed)
            {
                List<LeaderboardEntry> entries = Load(leaderboard);
                SteamID me = steam.User.GetSteamID();
                int index = entries.FindIndex(e => e.User.AsUInt64 == me.AsUInt64);
                // The game only forces the new score.
                if (index < 0) entries.Add(new LeaderboardEntry { User = me, Score = score });
                else entries[index] = new LeaderboardEntry { User = me, Score = score };
                File.WriteAllLines(BoardPath(leaderboard), entries.Select(e => e.User + "\t" + e.Score.ToString(CultureInfo.InvariantCulture) + "\t" + steam.Friends.GetFriendPersonaName(e.User)));
            }
            var result = new CallbackStructures.LeaderboardScoreUploaded { Score = score };
            steam.Post(() => { if (LeaderboardScoreUploaded != null) LeaderboardScoreUploaded(result, failed); });
            return !failed;
        }

        public int GetLeaderboardEntryCount(LeaderboardHandle leaderboard)
        {
            return leaderboard.Name == null ? 0 : Load(leaderboard).Count;
        }

        // Global: the entries ranked start..end (ranks count from 1).
        public bool DownloadLeaderboardEntries(LeaderboardHandle leaderboard, LeaderboardDataRequest request, int start, int end)
        {
            return Downloaded(leaderboard, Ranked(leaderboard).Where(e => e.Rank >= start && e.Rank <= end).ToList());
        }

        public bool DownloadLeaderboardEntriesForUsers(LeaderboardHandle leaderboard, SteamID[] users)
        {
            var wanted = new HashSet<ulong>(users.Select(u => u.AsUInt64));
            return Downloaded(leaderboard, Ranked(leaderboard).Where(e => wanted.Contains(e.User.AsUInt64)).ToList());
        }

        public bool GetDownloadedLeaderboardEntry(LeaderboardEntriesHandle entries, int index, out LeaderboardEntry entry, int[] details)
        {
            bool ok = entries.Entries != null && index >= 0 && index < entries.Entries.Length;
            entry = ok ? entries.Entries[index] : new LeaderboardEntry();
            return ok;
        }

        bool Downloaded(LeaderboardHandle leaderboard, List<LeaderboardEntry> entries)
        {
            bool failed = leaderboard.Name == null;
            var result = new CallbackStructures.LeaderboardScoresDownloaded { Entries = new LeaderboardEntriesHandle { Entries = entries.ToArray() }, EntryCount = entries.Count };
            steam.Post(() => { if (LeaderboardScoresDownloaded != null) LeaderboardScoresDownloaded(result, failed); });
            return !failed;
        }

        List<LeaderboardEntry> Ranked(LeaderboardHandle leaderboard)
        {
            if (leaderboard.Name == null) return new List<LeaderboardEntry>();
            List<LeaderboardEntry> entries = Load(leaderboard).OrderByDescending(e => e.Score).ToList();
            for (int i = 0; i < entries.Count; i++) entries[i] = new LeaderboardEntry { User = entries[i].User, Score = entries[i].Score, Rank = i + 1 };
            return entries;
        }

        static string BoardPath(LeaderboardHandle leaderboard)
        {
            return Steam.DataPath("steam_leaderboard_" + leaderboard.Name + ".txt");
        }

        static List<LeaderboardEntry> Load(LeaderboardHandle leaderboard)
        {
            var entries = new List<LeaderboardEntry>();
            string path = BoardPath(leaderboard);
            if (!File.Exists(path)) return entries;
            foreach (string line in File.ReadAllLines(path))
            {
                string[] parts = line.Split('\t');
                ulong id;
                int score;
                if (parts.Length < 2 || !ulong.TryParse(parts[0], out id) || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out score)) continue;
                entries.Add(new LeaderboardEntry { User = new SteamID(id), Score = score });
                if (parts.Length > 2)
                {
                    lock (Friends.KnownNames)
                    {
                        if (!Friends.KnownNames.ContainsKey(id)) Friends.KnownNames[id] = parts[2];
                    }
                }
            }
            return entries;
        }
    }

    // Cloud files are kept in the cloud folder under the data folder.
    public sealed class Cloud
    {
        static string FilePath(string name)
        {
            string folder = Steam.DataPath("cloud");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, Path.GetFileName(name));
        }

        public bool Write(string name, IntPtr data, int length)
        {
            var bytes = new byte[length];
            Marshal.Copy(data, bytes, 0, length);
            File.WriteAllBytes(FilePath(name), bytes);
            return true;
        }

        public int GetSize(string name)
        {
            string path = FilePath(name);
            return File.Exists(path) ? (int)new FileInfo(path).Length : 0;
        }

        public int Read(string name, IntPtr data, int length)
        {
            string path = FilePath(name);
            if (!File.Exists(path)) return 0;
            byte[] bytes = File.ReadAllBytes(path);
            int count = Math.Min(length, bytes.Length);
            Marshal.Copy(bytes, 0, data, count);
            return count;
        }

        public bool Delete(string name)
        {
            string path = FilePath(name);
            if (!File.Exists(path)) return false;
            File.Delete(path);
            return true;
        }

        public bool Forget(string name) { return true; }

        public bool Exists(string name) { return File.Exists(FilePath(name)); }
    }
}

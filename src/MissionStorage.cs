using UnityEngine;
using System.Collections.Generic;
using System;
using System.Linq;

/// <summary>
/// The campaign's missions, in order, from Resources/missions: records of "field: value" lines (MissionInfo fields)
/// separated by an empty line, "//" comments at the top. scenarioScript and opponentScript name text resources,
/// whose text replaces them.
/// </summary>
public static class MissionStorage {

    private static MissionInfo[] missions;

    public static MissionInfo[] MissionInfos {
        get {
            if (missions == null)
                missions = ReadMissions();
            return missions;
        }
    }

    public static int GetMissionCount() {
        return MissionInfos.Length;
    }

    public static MissionInfo GetMissionByIndex(int index) {
        return MissionInfos[index];
    }

    public static int GetMissionIndex(string missionName) {
        for (int i = 0; i < MissionInfos.Length; i++) {
            if (String.Compare(MissionInfos[i].name, missionName, StringComparison.OrdinalIgnoreCase) == 0)
                return i;
        }
        return -1;
    }

    public static MissionInfo GetMissionInfoByName(string missionName) {
        int index = GetMissionIndex(missionName);
        return index >= 0 ? MissionInfos[index] : null;
    }

    public static Texture2D GetSplashArtByName(string splashName) {
        return Resources.Load("Missions/" + splashName, typeof(Texture2D)) as Texture2D;
    }

    /// <summary>
    /// The picture shown with a tutorial goal, or null when the goal has none.
    /// </summary>
    public static Texture2D GetTutorialArtByName(string caption) {
        return Resources.LoadAll("Missions/Tutorial", typeof(Texture2D)).FirstOrDefault(t => t.name == caption) as Texture2D;
    }

    private static MissionInfo[] ReadMissions() {
        List<MissionInfo> result = new List<MissionInfo>();
        MissionInfo info = null;
        foreach (string line in ((TextAsset)Resources.Load("missions")).text.Split('\n')) {
            string l = line.Trim();
            if (l.StartsWith("//"))
                continue;
            if (l.Length == 0) {
                info = null;
                continue;
            }
            if (info == null) {
                info = new MissionInfo();
                result.Add(info);
            }
            int colon = l.IndexOf(':');
            info.SetProperty(new string[] { l.Substring(0, colon).Trim(), l.Substring(colon + 1).Trim() });
        }

        foreach (var mission in result) {
            mission.scenarioScript = ((TextAsset)Resources.Load(mission.scenarioScript)).text;
            mission.opponentScript = ((TextAsset)Resources.Load(mission.opponentScript)).text;
        }
        return result.ToArray();
    }
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// The players' profiles, kept in one JSON file in the data folder: {"ActiveProfile": nick, "Profiles": [profile, ...]}.
/// </summary>
public static class ProfilesManager
{
    private static List<PlayerProfile> profiles = new List<PlayerProfile>();
    private static PlayerProfile activeProfile;

    private static string FilePath
    {
        get { return Path.Combine(Application.persistentDataPath, "profiles.txt"); }
    }

    public static void Initialize()
    {
        profiles.Clear();
        activeProfile = null;

        if (!File.Exists(FilePath))
            return;

        JSon json = new JSon();
        if (!json.ParseJson(File.ReadAllText(FilePath)))
        {
            MCDebug.Logger.LogError<ProfilesChannel>("'" + FilePath + "' is invalid. Starting with no profiles.");
            return;
        }

        foreach (Hashtable entry in (ArrayList)json.Table["Profiles"])
            profiles.Add(PlayerProfile.FromHashtable(entry));

        activeProfile = FindProfile(json.Table["ActiveProfile"] as string);
        if (activeProfile == null && profiles.Count > 0)
            activeProfile = profiles[0];

        MCDebug.Logger.LogInfo<ProfilesChannel>(profiles.Count + " profile(s) loaded.");
    }

    public static void SaveProfiles()
    {
        ArrayList list = new ArrayList();
        foreach (PlayerProfile profile in profiles)
            list.Add(profile.ToHashtable());

        JSon json = new JSon();
        json.Set("ActiveProfile", GetActiveProfileNick());
        json.Set("Profiles", list);

        StringBuilder sb = new StringBuilder();
        json.WriteJson(ref sb);
        File.WriteAllText(FilePath, sb.ToString());
    }

    public static PlayerProfile GetActiveProfile()
    {
        return activeProfile;
    }

    public static string GetActiveProfileNick()
    {
        return activeProfile != null ? activeProfile.Nick : string.Empty;
    }

    public static PlayerProfile GetProfile(int index)
    {
        if (index < 0 || index >= profiles.Count)
            return null;
        return profiles[index];
    }

    public static int GetNumProfiles()
    {
        return profiles.Count;
    }

    public static bool HasProfile(string nick)
    {
        return FindProfile(nick) != null;
    }

    public static void CreateNewProfile(string nick)
    {
        activeProfile = new PlayerProfile(nick);
        profiles.Add(activeProfile);
        SaveProfiles();
    }

    public static void SetActiveProfile(string nick)
    {
        activeProfile = FindProfile(nick);
        SaveProfiles();
    }

    public static void DeleteProfile(string nick)
    {
        PlayerProfile profile = FindProfile(nick);
        profiles.Remove(profile);
        if (activeProfile == profile)
            activeProfile = profiles.Count > 0 ? profiles[0] : null;
        SaveProfiles();
    }

    /// <summary>
    /// Clears every profile's statistics and campaign progress; the profiles themselves stay.
    /// </summary>
    public static void ResetProfiles()
    {
        for (int i = 0; i < profiles.Count; ++i)
        {
            PlayerProfile fresh = new PlayerProfile(profiles[i].Nick);
            fresh.IsGameDeletedTor02 = profiles[i].IsGameDeletedTor02;
            if (activeProfile == profiles[i])
                activeProfile = fresh;
            profiles[i] = fresh;
        }
        SaveProfiles();
    }

    private static PlayerProfile FindProfile(string nick)
    {
        return profiles.Find(p => string.Compare(p.Nick, nick, StringComparison.OrdinalIgnoreCase) == 0);
    }
}

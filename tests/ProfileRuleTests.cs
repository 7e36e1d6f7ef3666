using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

/// <summary>What the menus rest on: profiles and settings kept across runs, the rank table, ELO.</summary>
public class ProfileRuleTests : GameTest
{
    // The profile's int fields but the tournament flag, which a reset keeps.
    static readonly FieldInfo[] Counters = typeof(PlayerProfile).GetFields().Where(f => f.FieldType == typeof(int) && f.Name != "IsGameDeletedTor02").ToArray();

    void Write(string file, string text) => File.WriteAllText(Path.Combine(DataFolder, file), text);

    static object[] Fields(PlayerProfile p) => typeof(PlayerProfile).GetFields().Select(f => f.GetValue(p)).ToArray();

    static string Mission(int index) => MissionStorage.GetMissionByIndex(index).name;

    // Every counter of the profile a value of its own, and two missions finished.
    static void Play(PlayerProfile profile, int seed)
    {
        foreach (var f in Counters) f.SetValue(profile, seed + Array.IndexOf(Counters, f));
        profile.SetMissionFinished(Mission(0), 0);
        profile.SetMissionFinished(Mission(1), 3);
    }

    [Fact]
    public void ProfilesReadBackAsTheyWereSaved()
    {
        ProfilesManager.CreateNewProfile("Zoë \"Ace\" \\ O'Neil");
        Play(ProfilesManager.GetProfile(0), 10);
        Play(ProfilesManager.GetProfile(1), 100);
        var saved = Enumerable.Range(0, 2).Select(i => Fields(ProfilesManager.GetProfile(i))).ToList();
        ProfilesManager.SaveProfiles();

        ProfilesManager.Initialize();
        Assert.Equal(2, ProfilesManager.GetNumProfiles());
        Assert.Equal("Zoë \"Ace\" \\ O'Neil", ProfilesManager.GetActiveProfileNick());
        for (int i = 0; i < 2; i++)
        {
            PlayerProfile read = ProfilesManager.GetProfile(i);
            Assert.Equal(saved[i], Fields(read));
            Assert.True(read.IsMissionFinished(Mission(1), out int optional) && optional == 3);
            Assert.True(read.IsMissionFinished(Mission(0), out optional) && optional == 0);
            Assert.False(read.IsMissionFinished(Mission(2), out optional));
            Assert.False(read.SetMissionFinished(Mission(1), 2));
        }
        Assert.True(ProfilesManager.HasProfile("zoË \"ACE\" \\ o'neil"));

        ProfilesManager.DeleteProfile(ProfilesManager.GetActiveProfileNick());
        ProfilesManager.Initialize();
        Assert.Equal((1, "Commander"), (ProfilesManager.GetNumProfiles(), ProfilesManager.GetActiveProfileNick()));
    }

    [Fact]
    public void ResetProfilesKeepsTheNicksAndClearsTheRest()
    {
        ProfilesManager.CreateNewProfile("Rookie");
        Play(ProfilesManager.GetProfile(0), 10);
        Play(ProfilesManager.GetProfile(1), 100);
        ProfilesManager.ResetProfiles();

        for (int pass = 0; pass < 2; pass++, ProfilesManager.Initialize())
        {
            Assert.Equal("Rookie", ProfilesManager.GetActiveProfileNick());
            var fresh = new PlayerProfile("x");
            for (int i = 0; i < 2; i++)
            {
                PlayerProfile p = ProfilesManager.GetProfile(i);
                Assert.Equal(i == 0 ? "Commander" : "Rookie", p.Nick);
                Assert.Equal(Counters.Select(f => f.GetValue(fresh)), Counters.Select(f => f.GetValue(p)));
                Assert.False(p.IsMissionFinished(Mission(1), out _));
            }
        }
    }

    [Fact]
    public void AFinishedMissionKeepsItsBestAndSaysWhenItChanged()
    {
        var profile = ProfilesManager.GetActiveProfile();
        Assert.False(profile.IsMissionFinished(Mission(0), out int optional));
        Assert.Equal(-1, optional);
        foreach (var (done, changed, best) in new[] { (1, true, 1), (0, false, 1), (1, false, 1), (3, true, 3) })
        {
            Assert.Equal(changed, profile.SetMissionFinished(Mission(0), done));
            Assert.True(profile.IsMissionFinished(Mission(0), out optional));
            Assert.Equal(best, optional);
        }
    }

    // A profile kept from before the tournament is reset once, after the notice.
    [Fact]
    public void AProfileFromBeforeTheTournamentIsResetOnce()
    {
        Write("profiles.txt", "{\"ActiveProfile\": \"Old\", \"Profiles\": [{\"Nick\": \"Old\", \"MultiplayerGamesWon\": 5, \"MultiplayerRating\": 1600}]}");
        Restart();
        Assert.True(Shows("Button", "OK") && !Shows("Button", "Missions"), Screen());
        Do("click OK", "wait 2");
        Assert.True(Shows("Button", "Missions"), Screen());
        Assert.Equal("Commander", ProfilesManager.GetActiveProfileNick());
        Assert.Equal((0, 1200, 1), (ProfilesManager.GetActiveProfile().MultiplayerGamesWon, ProfilesManager.GetActiveProfile().MultiplayerRating, ProfilesManager.GetActiveProfile().IsGameDeletedTor02));
        Restart();
        Assert.True(Shows("Button", "Missions") && !Shows("Button", "OK"), Screen());
    }

    [Fact]
    public void SettingsApplyWhatChangedAndReadBackAsSaved()
    {
        var settings = new Settings(SettingsManager.GetSettings()) { isFullscreen = true };
        SettingsManager.SetSettings(settings);
        Assert.Equal((1024, 768, true), (UnityEngine.Screen.width, UnityEngine.Screen.height, UnityEngine.Screen.fullScreen));
        settings.isFullscreen = false;
        settings.soundVolume = 0.3f;
        SettingsManager.SetSettings(settings);
        Assert.False(UnityEngine.Screen.fullScreen);

        SettingsManager.Initialize();
        var read = SettingsManager.GetSettings();
        Assert.Equal((1024, 768, false, 1f, 0.3f), (read.resolutionWidth, read.resolutionHeight, read.isFullscreen, read.musicVolume, read.soundVolume));
    }

    [Fact]
    public void RanksChangeAtTheirBoundaries()
    {
        PlatformServiceBase ranks = SCServiceManager.Interface;
        var table = new[]
        {
            // rating, rank, name, previous, next
            (500, 1, "Ensign", 1000, 1400), (1000, 1, "Ensign", 1000, 1400), (1399, 1, "Ensign", 1000, 1400),
            (1400, 2, "Lieutenant", 1400, 1700), (1999, 3, "Commander", 1700, 2000), (2000, 4, "Captain", 2000, 2400),
            (2400, 5, "Admiral", 2400, 2400), (9000, 5, "Admiral", 2400, 2400),
        };
        foreach (var (rating, rank, name, previous, next) in table)
        {
            Assert.Equal((rank, name, previous, next), (ranks.GetNumberRank(rating), ranks.GetRankName(rating), ranks.GetPreviousRankVal(rating), ranks.GetNextRankVal(rating)));
            float progress = ranks.GetRankProgress(rating);
            Assert.InRange(progress, 0f, 1f);
            Assert.Equal(rank == 5 ? 1f : rating <= previous ? 0f : (float)(rating - previous) / (next - previous), progress, 4);
        }
    }
}

public class EloTests
{
    [Fact]
    public void TheWinnerGainsWhatTheLoserLosesAndMoreForAnUpset()
    {
        Assert.Equal(15f, ELORating.CalculateRatingChange(1500, 1500, 30, 1f), 3);
        Assert.Equal(-15f, ELORating.CalculateRatingChange(1500, 1500, 30, 0f), 3);
        Assert.Equal(0f, ELORating.CalculateRatingChange(1500, 1500, 30, 0.5f), 3);
        foreach (var (a, b) in new[] { (1000, 1600), (1600, 1000), (1400, 1450) })
        {
            float win = ELORating.CalculateRatingChange(a, b, 30, 1f);
            Assert.InRange(win, 0f, 30f);
            Assert.Equal(win, -ELORating.CalculateRatingChange(b, a, 30, 0f), 3);
            Assert.Equal(a < b, win > 15f);
        }
    }
}

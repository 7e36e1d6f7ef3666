using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

/// <summary>The menu jobs besides play: options, statistics with the leaderboards, credits, profiles.</summary>
public class MenuTests : GameTest
{
    // The n-th control of a kind on the screen.
    (float x, float y, float w, float h) Place(string kind, int n = 0) => Rect(Game.Screen().Where(l => l.StartsWith(kind + " ")).ElementAt(n));

    // Clicks a slider at that fraction of its width.
    void Slide(int n, float fraction)
    {
        var r = Place("Slider", n);
        Do(string.Format(CultureInfo.InvariantCulture, "click {0} {1}", r.x + r.w * fraction, r.y + r.h / 2));
    }

    static float Volume(string name)
    {
        object sounds = typeof(SoundsManager).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        return (float)typeof(SoundsManager).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(sounds);
    }

    readonly string steamName = Environment.GetEnvironmentVariable("SPACECOM_STEAM_NAME");

    public override void Dispose()
    {
        Environment.SetEnvironmentVariable("SPACECOM_STEAM_NAME", steamName);
        base.Dispose();
    }

    [Fact]
    public void OptionsAreAppliedAndReadBackByTheNextRun()
    {
        // Back leaves the settings as they were, the volumes heard too.
        Do("click Options", "click Fullscreen");
        Slide(1, 0.25f);
        Slide(2, 0.5f);
        Assert.Equal((0.25f, 0.5f), (Volume("musicVolume"), Volume("soundVolume")));
        Do("click Back", "wait 2");
        Assert.Equal((1024, 768, false, 1f, 1f), (UnityEngine.Screen.width, UnityEngine.Screen.height, UnityEngine.Screen.fullScreen, Volume("musicVolume"), Volume("soundVolume")));

        Do("click Options", "click Fullscreen");
        Slide(0, 0.41f);   // the fifth of the eleven resolutions: 1280x1024
        Slide(1, 0.25f);
        Slide(2, 0.5f);
        Assert.True(Shows("Label", "1280x1024"), Screen());
        Do("click Apply", "wait 1");

        Assert.Equal((1280, 1024, true), (UnityEngine.Screen.width, UnityEngine.Screen.height, UnityEngine.Screen.fullScreen));
        Assert.Equal((0.25f, 0.5f), (Volume("musicVolume"), Volume("soundVolume")));

        Restart();
        Assert.Equal((1280, 1024, true), (UnityEngine.Screen.width, UnityEngine.Screen.height, UnityEngine.Screen.fullScreen));
        Assert.Equal((0.25f, 0.5f), (Volume("musicVolume"), Volume("soundVolume")));
        Do("click Options", "wait 1.5");
        Assert.True(Shows("Label", "1280x1024"), Screen());
        Assert.Contains(Game.Screen(), l => l.StartsWith("Toggle ") && l.EndsWith(" on"));
        Assert.Equal(new[] { "4", "0.25", "0.5" }, Game.Screen().Where(l => l.StartsWith("Slider ")).Select(l => l.Split('"')[1]));
    }

    [Fact]
    public void StatisticsShowTheProfileAndRankTheLeaderboards()
    {
        // Twelve other players on the global board; the player plays under a Steam name of their own.
        File.WriteAllLines(Path.Combine(DataFolder, "steam_leaderboard_GLOBAL.txt"),
            Enumerable.Range(1, 12).Select(i => (76561197960000000UL + (ulong)i) + "\t" + (2600 - i * 50) + "\tRival" + i));
        Environment.SetEnvironmentVariable("SPACECOM_STEAM_NAME", "Vega");
        Restart();
        PlayerProfile profile = ProfilesManager.GetActiveProfile();
        profile.MultiplayerGamesWon = 7;
        profile.MultiplayerSystemsCaptured = 42;
        profile.MultiplayerRating = 2075;
        profile.SetMissionFinished(MissionStorage.GetMissionByIndex(0).name, 2);
        ProfilesManager.SaveProfiles();

        Do("click Statistics", "wait 1");
        string stats = Screen();
        foreach (string shown in new[] { "Profile Vega", "Missions completed 1/5", "Rating 2075", "Captain", "2000", "2400", "7", "42" })
            Assert.True(Shows("Label", shown), shown + "\n" + stats);
        Assert.Contains("OPTIONAL OBJECTIVES 2/", stats);
        Assert.True(Shows("Label", "Rival1") && Shows("Label", "10.") && !Shows("Label", "11."), stats);
        // Friends: none, and the player has no score yet.
        Do("click Friends", "wait 1");
        Assert.True(Shows("Label", Loc.get("no_friend_leaderboard")) && !Shows("Label", "Rival1"), Screen());

        // The rating uploaded through the platform service: 11th, on the second page of the global board.
        SCServiceManager.Interface.UserRank = profile.MultiplayerRating;
        Do("click Global", "wait 1");
        var next = Place("Button \"\"", 2);
        Do(string.Format(CultureInfo.InvariantCulture, "click {0} {1}", next.x + next.w / 2, next.y + next.h / 2), "wait 1");
        Assert.True(Shows("Label", "11.") && Shows("Label", "Vega") && Shows("Label", "2075") && Shows("Label", "Rival11") && !Shows("Label", "Rival1"), Screen());
        // Friends: only the player.
        Do("click Friends", "wait 1");
        Assert.True(Shows("Label", "11.") && Shows("Label", "Vega") && !Shows("Label", "Rival11") && !Shows("Label", "1."), Screen());
        Do("click Back", "wait 1");
        Assert.True(Shows("Button", "Statistics"), Screen());
    }

    [Fact]
    public void CreditsShowTheTeamAndOkReturnsToTheMenu()
    {
        Do("click Credits", "wait 1");
        foreach (string shown in new[] { "GAME DESIGN", "THANK YOU FOR PLAYING", "SPACECOM version 1." + Version.valueShort })
            Assert.True(Screen().Contains("\"" + shown), shown + "\n" + Screen());
        Do("click OK", "wait 1");
        Assert.True(Shows("Button", "Credits") && !Shows("Label", "GAME DESIGN"), Screen());
    }

    [Fact]
    public void ProfilesAreCreatedChosenAndDeleted()
    {
        // A name needs 2 to 19 letters and no other profile of that name, with Apply and with Enter alike.
        Do("click Profiles", "click [New profile]", "wait 1");
        var field = Place("TextField");
        Do(string.Format(CultureInfo.InvariantCulture, "click {0} {1}", field.x + 10, field.y + 10), "key Return", "wait 1");
        Assert.Contains(Game.Screen(), l => l.StartsWith("Button \"Apply\"") && l.EndsWith(" disabled"));
        Assert.Equal(1, ProfilesManager.GetNumProfiles());
        Do("type Rookie", "click Apply", "wait 1");
        Assert.True(Shows("Button", "Commander") && Shows("Button", "Rookie"), Screen());

        Do("click Rookie", "wait 3");
        Assert.Contains("Welcome, Commander Rookie", Screen());

        // Deleting the profile in play leaves the other one, welcomed back in the menu.
        Do("click Profiles", "wait 3");
        var skull = Place("Button \"\"", 1);   // beside the second profile, Rookie
        Do(string.Format(CultureInfo.InvariantCulture, "click {0} {1}", skull.x + skull.w / 2, skull.y + skull.h / 2), "wait 1");
        Assert.Contains("Rookie", Screen());
        Do("click Apply", "wait 1");
        Assert.True(Shows("Button", "Commander") && !Shows("Button", "Rookie") && !Shows("Button", ""), Screen());
        Do("click Back", "wait 5");
        Assert.True(Screen().Contains("Welcome, Commander Commander") && !Screen().Contains("Rookie"), Screen());
        Assert.Equal(("Commander", 1), (ProfilesManager.GetActiveProfileNick(), ProfilesManager.GetNumProfiles()));
    }

    [Fact]
    public void ResetProfileFromOptionsClearsTheStatistics()
    {
        PlayerProfile profile = ProfilesManager.GetActiveProfile();
        profile.MultiplayerGamesWon = 5;
        profile.MultiplayerRating = 1500;
        profile.SetMissionFinished(MissionStorage.GetMissionByIndex(0).name, 1);
        ProfilesManager.SaveProfiles();
        Restart();

        Do("click Options", "click Reset profile", "wait 2", "click Apply", "wait 1");
        string stats = Screen();
        Assert.True(Shows("Label", "Profile Commander") && Shows("Label", "Missions completed 0/5") && Shows("Label", "Rating 1200"), stats);
        Assert.DoesNotContain("\"5\"", stats);
        // The menu's summary of the profile follows.
        Do("click Back", "wait 8");
        Assert.True(Screen().Contains("Victories: 0"), Screen());
    }
}

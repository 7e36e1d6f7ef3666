using System.Linq;
using Xunit;

/// <summary>The campaign's jobs, played through the start.</summary>
public class CampaignTests : CampaignTest
{
    [Fact]
    public void NewProfileOffersOnlyTheFirstMissionAndBriefsIt()
    {
        Do("click Missions");
        Assert.True(UntilShown("Start game", 5), Screen());
        foreach (string locked in new[] { "Border Watch", "Spearhead", "Lifeline", "Last Light" })
            Assert.True(Game.Screen().Any(l => l.StartsWith("Box \"" + locked + "\"") && l.EndsWith("disabled")), locked + "\n" + Screen());
        Assert.Contains("Missions completed 0/5", Screen());

        Do("click Border Watch", "wait 1");  // locked: the first stays chosen
        Assert.DoesNotContain("Hegemony raiders", Screen());

        Do("click Start game", "wait 2");
        Assert.True(Shows("Texture", "m01_splash") && Shows("Label", "First Command") && Shows("Button", "Proceed"), Screen());
        Assert.Contains("Commander, welcome to SPACECOM.", Screen());
        float time = GalaxyAtWarTimer.time;
        Do("wait 2");
        Assert.Equal(time, GalaxyAtWarTimer.time);  // the game waits for the briefing

        Do("click Proceed");
        Assert.True(UntilShown("Welcome, Commander", 5), Screen());
        Assert.True(Until(() => GalaxyAtWarTimer.time > time + 1, 2));
    }

    [Fact]
    public void TutorialPopupsAdvanceAsThePlayerFollowsThem()
    {
        Play("First Command");
        Assert.True(UntilShown("Welcome, Commander", 5), Screen());
        Do("click Proceed");
        Assert.True(UntilShown("Select a system", 5), Screen());

        Do("click 512 384");  // Haven
        Assert.True(UntilShown("Select a fleet group", 5), Screen());
        Do("click 554 384");  // its fleet group
        Assert.True(UntilShown("Select one fleet", 5), Screen());
        Do("click 678 465");  // the second battle fleet in the group's popup: the scout
        Assert.True(UntilShown("Move a fleet", 5), Screen());
        Do("drag 631 370 30 700", "rclick 844 384");  // the popup aside, then Lookout
        Assert.True(UntilShown("Select invasion fleets", 30), Screen());
        Assert.NotNull(Group(Sys("Lookout"), Me));
    }

    [Fact]
    public void ObjectivesPanelShowsTheGoalAndMovesOnWhenItIsMet()
    {
        Finished(1);
        Play("Border Watch");
        Do("click Proceed");
        Assert.True(Until(() => Game.Screen().Contains(Panel("Take Bastion")), 10), Screen());

        PlanetSystem keep = Sys("Keep"), bastion = Sys("Bastion");
        var troops = Fleets(keep, Me, EFleetType.Invasion);
        Move(keep, bastion, troops);
        Assert.True(Until(() => Fleets(bastion, Me, EFleetType.Invasion).Length == troops.Length, 120));
        Invade(bastion, troops);
        Assert.True(Until(() => bastion.OwnerId == Me, 120));
        Assert.True(UntilShown("Defences", 5), Screen());
        Assert.True(Until(() => Game.Screen().Contains(Panel("Fortify Bastion")), 30), Screen());
    }

    [Fact]
    public void AccomplishedMissionShowsItsResultAndContinueBriefsTheNext()
    {
        AccomplishFirstMission();
        Assert.True(UntilShown("Continue", 5) && Shows("Label", "Mission completed"), Screen());
        string screen = Screen();
        foreach (string goal in new[] { "Take Lookout", "Build invasion fleets", "Secure the valley" })
            Assert.Contains("Label \"" + goal + "\"", screen);
        Assert.Contains("Deploy no more than 8 fleets", screen);
        Assert.Contains("Finish the mission in under 25 minutes", screen);
        Assert.Contains("Mission effectiveness", screen);
        Assert.True(ProfilesManager.GetActiveProfile().IsMissionFinished("m01_first_command", out int optional));
        Assert.Equal(2, optional);

        Do("click Continue");
        Assert.True(UntilShown("Proceed", 10) && Shows("Label", "Border Watch") && Shows("Label", "Mission 2") && Shows("Texture", "m02_splash") && Shows("Button", "Proceed"), Screen());
        Assert.Contains("Hegemony raiders gather", Screen());
    }

    [Fact]
    public void FinishingTheFirstMissionUnlocksTheSecond()
    {
        AccomplishFirstMission();
        Do("click Main menu", "click Missions");
        Assert.True(UntilShown("Start game", 5), Screen());
        Assert.True(Shows("Toggle", "First Command") && Shows("Toggle", "Border Watch"), Screen());
        Assert.True(Game.Screen().Any(l => l.StartsWith("Box \"Spearhead\"") && l.EndsWith("disabled")), Screen());
        Assert.Contains("Missions completed 1/5", Screen());
        Assert.Contains("OPTIONAL OBJECTIVES 2/11", Screen());
    }

    [Fact]
    public void MissionFailsWhenItsGoalRunsOutOfTimeAndRestartBriefsItAgain()
    {
        Finished(2);
        Play("Spearhead");
        float start = GalaxyAtWarTimer.time;  // the timed goal starts after the briefing's Proceed
        Do("click Proceed");
        Assert.True(UntilShown("Raze the Relay", 10), Screen());
        Do("click 949 12");  // the fastest game speed
        Assert.True(Until(() => !MissionManager.IsMissionActive(), 660));
        // AccomplishInTime(600): the Relay stands, so the mission fails once the ten minutes are over, not before.
        Assert.InRange(GalaxyAtWarTimer.time - start, 600, 620);
        Assert.Equal(MissionManager.FailReason.ObjectiveFailed, MissionManager.FailureReason);
        Assert.True(UntilShown("Restart", 5) && Shows("Label", "Mission failed"), Screen());
        Assert.True(Shows("Label", "Raze the Relay") && !Shows("Button", "Continue"), Screen());

        Do("click Restart");
        Assert.True(UntilShown("Proceed", 10) && Shows("Label", "Spearhead") && Shows("Texture", "m03_splash") && Shows("Button", "Proceed"), Screen());
        Do("click Proceed");
        Assert.True(UntilShown("Menu", 10) && MissionManager.IsMissionActive(), Screen());
    }

    /// <summary>All the fleets from one system to the other, then the invasion there, to its end.</summary>
    void Capture(PlanetSystem from, PlanetSystem target)
    {
        Move(from, target, Group(from, Me).GetFleets());
        Assert.True(Until(() => Group(target, Me) != null && Group(target, Me).IsInOrbit(), 60));
        Invade(target, Fleets(target, Me, EFleetType.Invasion));
        Assert.True(Until(() => target.OwnerId == Me && (target.invasion == null || MissionManager.Success), 120), target.name);
    }

    /// <summary>The caption in the objectives panel (its rect is fixed at 0,100 300x45).</summary>
    static string Panel(string caption) => "Label \"" + caption + "\" 10,105 255x45";

    /// <summary>Mission 1 played to its end: the tutorial through the panels, then the long goals through the orders
    /// the panels give.</summary>
    void AccomplishFirstMission()
    {
        Play("First Command");
        PlanetSystem haven = Sys("Haven"), lookout = Sys("Lookout"), foundry = Sys("Foundry"), meadow = Sys("Meadow");
        Do("click Proceed", "wait 1", "click 512 384", "wait 1", "click 554 384", "wait 1", "click 678 465", "wait 1",
            "drag 631 370 30 700", "rclick 844 384");
        Assert.True(Until(() => Group(lookout, Me) != null, 60));
        Do("wait 1", "click 554 384", "wait 1", "click 631 532", "click 678 532", "wait 1");
        var troops = Fleets(haven, Me, EFleetType.Invasion).Where(f => GalaxyAtWarTacticalView.IsFleetSelected(f)).ToArray();
        Move(haven, lookout, troops);
        Assert.True(Until(() => Fleets(lookout, Me, EFleetType.Invasion).Length == 2, 60));
        Invade(lookout, troops);
        Assert.True(Until(() => lookout.OwnerId == Me && lookout.invasion == null, 120));
        for (int i = 0; i < 5; i++) Produce(haven, ProductionTask.ProductionType.BuildInvasionFleet);
        Capture(lookout, meadow);
        Assert.True(Until(() => Fleets(haven, Me, EFleetType.Invasion).Length >= 4, 300));
        Capture(haven, foundry);
        Assert.True(Until(() => MissionManager.Success, 200), Screen());
    }
}

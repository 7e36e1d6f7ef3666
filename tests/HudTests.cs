using System.Linq;
using UnityEngine;
using Xunit;

public class HudTests : SkirmishGame
{
    [Fact]
    public void SpeedButtonsSetHowFastTheGameClockRuns()
    {
        StartDuel();
        float Clock(string button)
        {
            Do("click " + button, "wait 0.2");
            float start = GalaxyAtWarTimer.time;
            Do("wait 2");
            return GalaxyAtWarTimer.time - start;
        }
        Assert.Equal(4f, Clock("919 12"), 1);
        Assert.Equal(10f, Clock("949 12"), 1);
        Assert.Equal(2f, Clock("889 12"), 1);
    }

    [Fact]
    public void HoverShowsTooltips()
    {
        StartDuel();
        Do("move 30 12", "wait 0.2");
        Expect("Label", "Fleet limit");
        Assert.True(Shows("Label", "Remaining fleet limit"), Screen());
        Do("move 700 60", "wait 0.2");
        Assert.False(Shows("Label", "Fleet limit"), Screen());

        Do("click " + Xy(At("PlanetSystem", Hub(Me).name)));
        Expect("Label", "Shipyard");
        Do("wait 0.5");
        var panel = Game.Screen().ToList();
        string produceBattleFleet = panel.Skip(panel.FindIndex(l => l.StartsWith("Label \"Shipyard\""))).First(l => l.StartsWith("Button"));
        Do("move " + Xy(CentreOf(produceBattleFleet)), "wait 0.2");
        Expect("Label", "Battle fleet\\nCost: 4\\n(click to start deployment)");
    }

    [Fact]
    public void FleetsArrivingRaiseANotificationThatTakesTheCameraThere()
    {
        StartDuel();
        var there = Hub(Me).connections[0].to;
        Do("click " + Xy(At("FleetGroup", "3")), "rclick " + Xy(At("PlanetSystem", there.name)));
        string note = "Fleets arrived at " + there.name;
        Assert.True(Until(() => Shows("Label", note), 60), Screen());
        // (Its text types out with a blinking caret: clicked where it shows.)
        Do(Nowhere, "click " + Xy(Centre("Label", note)), "wait 2");
        Assert.True(Vector2.Distance(At("PlanetSystem", there.name), new Vector2(512, 384)) < 20, Screen());
        Assert.True(Until(() => !Shows("Label", note), 2), Screen());
    }

    [Fact]
    public void LosingASystemPostsASystemMessage()
    {
        StartDuel();
        var lost = GalaxyAtWarCore.planetSystems.First(s => s.OwnerId == Me && !s.mainSystem);
        // The master's word when an invasion takes a system.
        lost.MasterClient_ChangeOwnership(Opponents[0].ID);
        string message = "Enemy invasion forces in control of " + lost.name + ". Ground defences defeated, system lost.";
        Expect("Label", message);
        Assert.True(Centre("Label", message).y > 700, "bottom left: " + Screen());
        Do("wait 15");
        Assert.True(Shows("Label", message), Screen());
        Do("wait 6");
        Assert.False(Shows("Label", message), Screen());
    }

    [Fact]
    public void MusicAndSoundsPlayTheEventsOfTheGame()
    {
        StartDuel();
        Assert.True(Playing("Game"));
        Assert.False(Playing("Menu"));
        Assert.False(Playing("GUI:SelectEntity"));
        Do("click " + Xy(At("FleetGroup", "3")));
        Assert.True(Playing("GUI:SelectEntity"));
        Do("rclick " + Xy(At("PlanetSystem", Hub(Me).connections[0].to.name)));
        Assert.True(Playing("OrderAffirmation"));
        Do("key Escape", "click Resume");
        Assert.True(Playing("GUI:Click"));
    }
}

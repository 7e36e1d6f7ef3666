using System.Linq;
using Xunit;

public class SkirmishTests : SkirmishGame
{
    [Fact]
    public void SkirmishPlayedToVictoryEndsOnTheSummaryAndCountsTheSession()
    {
        Do("click Skirmish");
        Settle();
        Assert.True(Shows("Label", "Crossroads"), Screen());
        Assert.Equal(3, Game.Screen().Count(l => l.StartsWith("Label \"Trivial AI\"")));
        Do("click Change map", "click Duel", "click Apply");
        Settle();
        Assert.True(Shows("Label", "Duel") && Shows("Button", "Start game"), Screen());
        Assert.Equal(1, Game.Screen().Count(l => l.StartsWith("Label \"Trivial AI\"")));

        // The slot's arrows: up a level, down to an empty slot (no game without an opponent), up again.
        Do("click 475 270");
        Expect("Label", "Easy AI");
        Do("click 174 270", "click 174 270");
        Expect("Label", "Empty");
        Assert.Contains("Button \"Start game\" 664,564 200x44 disabled", Screen());
        Do("click 475 270", "click Start game");
        Assert.True(Until(() => Shows("Button", "Menu") && Owned(Me) != null, 30), Screen());
        var ai = Opponents.Single();
        Assert.Equal("Trivial AI", ai.Name);

        // The master's word when an invasion takes a system: the opponent loses its only main system.
        Hub(ai.ID).MasterClient_ChangeOwnership(Me);
        Expect("Label", "Game summary");
        Expect("Label", "Commander has won the game");
        Do("click MAIN MENU");
        Assert.True(Until(() => Screen().Contains("Sessions: 1\\n"), 10), Screen());

        // The counters were saved: a new start reads them back.
        Restart();
        Assert.True(Until(() => Screen().Contains("Sessions: 1\\n"), 10), Screen());
    }
}

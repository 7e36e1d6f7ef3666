using System.Linq;
using Xunit;

public class VictoryRulesTests : SkirmishGame
{
    // Systems change hands by the master's word, as when an invasion ends (PlanetInvasion) or a siege razes one.
    void Take(PlanetSystem system, ActorId by)
    {
        system.MasterClient_ChangeOwnership(by);
        Do("wait 0.5");
    }

    [Fact]
    public void AnActorWithoutMainSystemsIsDefeatedAndTheLastUndefeatedWins()
    {
        // Crossroads with two opponents: the third slot emptied with its left arrow; its seat stays neutral.
        Do("click Skirmish");
        Expect("Label", "Crossroads");
        Settle();
        Do("click 174 370", "click Start game");
        Assert.True(Until(() => Shows("Button", "Menu") && Owned(Me) != null, 30), Screen());
        GalaxyAtWarActor me = Actor(Me), first = Opponents[0], second = Opponents[1];
        PlanetSystem myHub = Hub(Me), firstHub = Hub(first.ID), secondHub = Hub(second.ID), emptySeat = Hub(ActorId.Neutral);

        Take(GalaxyAtWarCore.planetSystems.First(s => s.OwnerId == second.ID && !s.mainSystem), Me);
        Take(emptySeat, Me);
        Take(myHub, first.ID);
        Assert.False(me.IsDefeated || first.IsDefeated || second.IsDefeated, "everyone still holds a main system");

        Take(firstHub, Me);
        Assert.False(first.IsDefeated, "it holds the hub it took");
        Take(myHub, Me);
        Assert.True(first.IsDefeated);
        Assert.False(GalaxyAtWarClient.IsGameFinished);

        Take(secondHub, Me);
        Assert.True(second.IsDefeated);
        Assert.True(GalaxyAtWarClient.IsGameFinished);
        Assert.Equal(Me, GalaxyAtWarClient.WinnerId);
        Expect("Label", "Commander has won the game");
    }
}

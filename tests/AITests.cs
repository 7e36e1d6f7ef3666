using System.Collections.Generic;
using System.Linq;
using Xunit;

public class AITests : SkirmishGame
{
    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    [InlineData(3)]
    [InlineData(4)]
    public void EveryDifficultyProducesAndMovesFleets(int difficulty)
    {
        StartDuel(difficulty);
        var ai = Opponents.Single();
        Assert.Equal(difficulty, ai.MyDifficultyIndex);
        bool produced = false, moved = false;
        PlanetSystem.FleetProductionCompleted += (system, fleet) => produced |= system.OwnerId == ai.ID;
        Assert.True(Until(() => (moved |= ai.fleetGroups.Any(g => !g.IsInOrbit())) && produced, 120), "moved " + moved + ", produced " + produced);
    }

    /// <summary>The bot orders the fleet types by the shares it aims at, less those it has: a siege fleet of its own
    /// does not turn every order into another siege fleet.</summary>
    [Fact]
    public void TheBotBuildsTheMixItAimsAtBesideASiegeFleet()
    {
        StartDuel(3);
        var ai = Opponents.Single();
        Give(ai.ID, Hub(ai.ID), EFleetType.Siege, 1);
        var built = new List<EFleetType>();
        PlanetSystem.FleetProductionCompleted += (system, fleet) => { if (system.OwnerId == ai.ID) built.Add(fleet.FleetType); };
        Assert.True(Until(() => built.Count >= 3, 600), string.Join(" ", built));
        Assert.Contains(built, t => t != EFleetType.Siege);
    }
}

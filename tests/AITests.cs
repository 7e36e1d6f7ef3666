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
}

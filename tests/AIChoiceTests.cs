using System.Collections;
using System.Linq;
using Xunit;

public class AIChoiceTests : SkirmishGame
{
    [Fact]
    public void TheBotInvadesTheCheapestSystemItCanGarrisonAndBringsIdleFleetsHome()
    {
        StartDuel(2);
        var ai = Opponents.Single();
        var hub = Hub(ai.ID);

        // Its two invasion fleets go for a neutral system of one army: the repair yard, nearer by cost, needs a third
        // fleet; of the two one-army systems two jumps away, the one with resources is worth more.
        FleetGroup invasion = null;
        Assert.True(Until(() => (invasion = ai.fleetGroups.FirstOrDefault(g => !g.IsInOrbit() && g.GetFleets().All(f => f.FleetType == EFleetType.Invasion))) != null, 20));
        var target = GalaxyAtWarObject.GetById<PlanetSystem>((int)invasion.travelPath[invasion.travelPath.Count - 1]);
        Assert.Equal(3, invasion.travelPath.Count);
        Assert.Equal(ActorId.Neutral, target.OwnerId);
        Assert.Equal(PlanetSystemType.Resources, target.systemType);
        Assert.Single(target.armies);

        // Its battle fleet, ordered (as a move order is carried out) to a system of its own, is brought back home.
        var battle = hub.fleetGroups[ai.ID].GetFleets().First(f => f.FleetType == EFleetType.Battle);
        var away = hub.connections.Select(c => c.to).First(s => s.OwnerId == ai.ID);
        LogisticsManager.FindPathBetween(hub.Id, away.Id, ai.ID, out int[] path, out _);
        FleetGroup.MultiOrderMoveFleetsDockedToSystemToAnotherSystem(ai.ID, hub.Id, away.Id, new ArrayList { battle.Id }, new ArrayList(path));
        Assert.True(Until(() => battle.myFleetGroup != null && battle.myFleetGroup.IsInOrbit() && battle.myFleetGroup.homeSystemId == away.Id, 60), "arrived");
        Assert.True(Until(() => battle.myFleetGroup != null && battle.myFleetGroup.IsInOrbit() && battle.myFleetGroup.homeSystemId == hub.Id, 60), "back home");
    }
}

using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Xunit;

/// <summary>The rules of battles, invasions, sieges, pathfinding and production, set up in a skirmish through the
/// master's own calls and the orders the panels send.</summary>
public class MechanicsRuleTests : MechanicsTest
{
    static Fleet FleetById(object id) => GalaxyAtWarObject.GetById<Fleet>((int)id);
    static PlanetSystem Shielded => GalaxyAtWarCore.planetSystems.Single(s => s.hasKineticShield && s.OwnerId == ActorId.Neutral);

    [Fact]
    public void BattleHitsShieldsThenTheStationThenFleetsAndTheStrongerSideWins()
    {
        StartDuel();
        // the enemy holds the shielded system, with a station and a fleet; six of our fleets are there too
        PlanetSystem field = Shielded;
        field.MasterClient_ChangeOwnership(Foe);
        Broadcast("MultiPlanetSystemCreateOrbitalStation", field.Id, Foe, true);
        Fleet theirs = FleetById(Give(Foe, field, EFleetType.Battle, 1)[0]);
        ArrayList ours = Give(Me, field, EFleetType.Battle, 6);
        field.MasterClient_StartBattleIfConditionsMet();
        Assert.Equal(new[] { Me, Foe }, field.battle.playersInBattle);

        bool inOrder = true;
        Assert.True(Until(() =>
        {
            bool stationHit = field.battleStationHitPoints < GalaxyAtWarRules.PlanetSystemBattleStationHitPoints;
            inOrder &= field.kineticShieldsHitPoints == 0 || !stationHit && theirs.Condition == theirs.ConditionMax;
            inOrder &= field.battleStationHitPoints == 0 || theirs.Condition == theirs.ConditionMax;
            return field.battle == null;
        }, 120), "the battle did not end");
        Assert.True(inOrder, "the shield, then the station, then the fleet");

        Assert.Null(GalaxyAtWarObject.GetById<Fleet>(theirs.Id));
        Assert.False(field.fleetGroups.ContainsKey(Foe));
        Assert.False(field.hasKineticShield);
        Assert.False(field.hasBattleStation);
        Assert.Equal(Foe, field.OwnerId);
        Fleet[] survivors = Fleets(field, Me);
        Assert.NotEmpty(survivors);
        Assert.All(survivors, f => Assert.True(f.Condition > 0));
        Assert.Equal(ours.Count - survivors.Length, ours.Cast<int>().Count(id => GalaxyAtWarObject.GetById<Fleet>(id) == null));
        Assert.Contains(survivors, f => f.Rank > 1);  // three kills, three promotions
    }

    [Fact]
    public void InvasionGoesToTheSurvivorAndArmiesBecomeFleetsAgain()
    {
        StartDuel();
        PlanetSystem taken = GalaxyAtWarCore.planetSystems.First(s => s.OwnerId == ActorId.Neutral && s.CurrentSystemClass == 1 && Near(s).Any(n => n.OwnerId == Me));
        PlanetSystem held = GalaxyAtWarCore.planetSystems.First(s => s.OwnerId == ActorId.Neutral && s.CurrentSystemClass == 2 && Near(s).Any(n => n.OwnerId == Me));
        ArrayList many = Give(Me, taken, EFleetType.Invasion, 3), one = Give(Me, held, EFleetType.Invasion, 1);
        Order("MultiOrderStartInvasion", Me, taken.Id, many);
        Order("MultiOrderStartInvasion", Me, held.Id, one);
        Assert.Null(Group(taken, Me));  // the fleets landed as armies

        // what each fleet's army had last, while the invasions go on
        var armies = new Dictionary<int, (int condition, int rank)>();
        var defenders = new Dictionary<int, int>();
        Assert.True(Until(() =>
        {
            foreach (var invasion in new[] { taken.invasion, held.invasion }.Where(i => i != null))
                foreach (Army army in invasion.armyIds.Cast<int>().Select(id => GalaxyAtWarObject.GetById<Army>(id)))
                    if (army.unloadedFromFleetId != -1) armies[army.unloadedFromFleetId] = (army.Condition, army.Rank);
                    else defenders[army.Id] = army.Condition;
            return taken.invasion == null && held.invasion == null;
        }, 90), "the invasions did not end");

        // three against one: the system is ours; the armies are their fleets again, as they came out
        Assert.Equal(Me, taken.OwnerId);
        Assert.Empty(taken.armies);
        foreach (int id in many)
        {
            Fleet fleet = GalaxyAtWarObject.GetById<Fleet>(id);
            if (armies[id].condition == 0) { Assert.Null(fleet); continue; }
            Assert.Equal(armies[id], (fleet.Condition, fleet.Rank));
            Assert.True(Group(taken, Me).HasFleet(id));
        }
        Assert.Contains(armies.Values, a => a.rank > 1);

        // garrisoned: more fleets than the system has room for are refused, none lost; those that fit become armies
        Fleet[] landed = Fleets(taken, Me);
        Assert.True(landed.Length > taken.CurrentSystemClass);
        Order("MultiOrderGarrisonSystemWithFleets", taken.Id, Ids(landed));
        Assert.Equal(landed.Length, Fleets(taken, Me).Length + taken.armies.Count);
        Order("MultiOrderGarrisonSystemWithFleets", taken.Id, Ids(landed.Where(f => taken.fleetGroups[Me].HasFleet(f.Id)).Take(1)));
        Assert.Single(taken.armies);
        Army garrison = GalaxyAtWarObject.GetById<Army>(taken.armies[0]);
        Assert.Equal((Me, GalaxyAtWarRules.ArmyMaximumCondition), (garrison.OwnerId, garrison.Condition));
        Assert.Equal(landed.Length - 1, Fleets(taken, Me).Length);

        // one against two: the fleet is lost; the garrison holds, its fallen removed, the rest healed
        Assert.Equal(ActorId.Neutral, held.OwnerId);
        Assert.Null(FleetById(one[0]));
        Assert.Equal(defenders.Where(a => a.Value > 0).Select(a => a.Key).OrderBy(id => id), held.armies.OrderBy(id => id));
        Assert.All(held.armies, id => Assert.Equal(GalaxyAtWarRules.ArmyMaximumCondition, GalaxyAtWarObject.GetById<Army>(id).Condition));
    }

    [Fact]
    public void SiegeLowersTheClassPerDestroyedInfrastructureAndAtZeroTheSystemIsNeutralAndNothing()
    {
        StartDuel();
        PlanetSystem colony = Near(Home).First(s => s.OwnerId == Me && s.CurrentSystemClass == 2);
        int points = Actor(Me).CommandPoints;

        // the enemy besieges one of our systems; it abandons once one class of it is destroyed
        ArrayList siege = Give(Foe, colony, EFleetType.Siege, 1);
        Order("MultiOrderStartSiege", Foe, colony.Id, siege);
        Assert.False(colony.fleetGroups.ContainsKey(Foe));
        Assert.True(Until(() => colony.siege.classConditions.Take(2).Contains(0), 60), "no class destroyed");
        Order("MultiOrderFinishSiege", Foe, colony.Id);
        Assert.Null(colony.siege);
        Assert.Equal(1, colony.CurrentSystemClass);
        Assert.Single(colony.armies);
        Assert.Equal(Me, colony.OwnerId);
        Assert.True(Group(colony, Foe).HasFleet((int)siege[0]));
        Assert.Equal(2, FleetById(siege[0]).Rank);
        Assert.Equal(points - 1, Actor(Me).CommandPoints);
        Assert.True(Until(() => Shows("Label", Actor(Me).CommandPointsUsage + "/" + (points - 1)), 1), Screen());

        // besieged again, to the end
        Order("MultiOrderStartSiege", Foe, colony.Id, Give(Foe, colony, EFleetType.Siege, 1));
        Assert.True(Until(() => colony.CurrentSystemClass == 0, 60), "not destroyed");
        Assert.Null(colony.siege);
        Assert.Equal(ActorId.Neutral, colony.OwnerId);
        Assert.Equal(PlanetSystemType.Nothing, colony.systemType);
        Assert.Empty(colony.armies);
        Assert.Equal(points - 2, Actor(Me).CommandPoints);
    }

    [Theory]
    [InlineData("enemy system")]
    [InlineData("battle")]
    [InlineData("enemy fleets")]
    [InlineData("invasion")]
    public void PathfindingGoesAroundWhatTheFlagsAvoid(string hazard)
    {
        StartDuel();
        // the short way from home to the shielded system passes a neutral system; something happens there
        PlanetSystem from = Home, to = Shielded;
        Assert.True(LogisticsManager.FindPathBetween(from.Id, to.Id, Me, SafetyFlags.AvoidEverything, true, out int[] path, out _));
        PlanetSystem midway = GalaxyAtWarObject.GetById<PlanetSystem>(path[path.Length - 2]);
        SafetyFlags flags = SafetyFlags.AvoidNothing;
        switch (hazard)
        {
            case "enemy system": midway.MasterClient_ChangeOwnership(Foe); flags = SafetyFlags.AvoidEnemySystems; break;
            case "battle": Give(Me, midway, EFleetType.Battle, 1); Give(Foe, midway, EFleetType.Battle, 1); midway.MasterClient_StartBattleIfConditionsMet(); flags = SafetyFlags.AvoidBattles; break;
            case "enemy fleets": Give(Foe, midway, EFleetType.Battle, 1); flags = SafetyFlags.AvoidFleets; break;
            case "invasion": Order("MultiOrderStartInvasion", Foe, midway.Id, Give(Foe, midway, EFleetType.Invasion, 1)); flags = SafetyFlags.AvoidInvasions; break;
        }

        // demanding a path safe as the flag says, it goes around; without the flag the short way is taken
        Assert.True(LogisticsManager.FindPathBetween(from.Id, to.Id, Me, flags, true, out path, out float around));
        Assert.DoesNotContain(midway.Id, path);
        Assert.Equal(to.Id, path.Last());
        Assert.All(path.Zip(path.Skip(1)), p => Assert.True(GalaxyAtWarObject.GetById<PlanetSystem>(p.First).HasConnectionTo(GalaxyAtWarObject.GetById<PlanetSystem>(p.Second))));
        Assert.True(LogisticsManager.FindPathBetween(from.Id, to.Id, Me, SafetyFlags.AvoidNothing, true, out path, out float through));
        Assert.Contains(midway.Id, path);
        Assert.True(through < around);
        // the destination itself is never avoided
        Assert.True(LogisticsManager.FindPathBetween(from.Id, midway.Id, Me, flags, true, out path, out _));
        Assert.Equal(midway.Id, path.Last());
    }

    [Fact]
    public void PathfindingFindsNoSafePathWhenEveryWayIsUnsafe()
    {
        StartDuel();
        PlanetSystem from = Home, to = Shielded;
        // enemy fleets on every way out of our space
        foreach (PlanetSystem exit in GalaxyAtWarCore.planetSystems.Where(s => s.OwnerId == ActorId.Neutral && Near(s).Any(n => n.OwnerId == Me)))
            Give(Foe, exit, EFleetType.Battle, 1);

        Assert.False(LogisticsManager.FindPathBetween(from.Id, to.Id, Me, SafetyFlags.AvoidFleets, true, out _, out _));
        Assert.False(LogisticsManager.DoesPathExist(from.Id, to.Id, Me, SafetyFlags.AvoidFleets, true));
        // not demanding safety, the unsafe way is taken
        Assert.True(LogisticsManager.FindPathBetween(from.Id, to.Id, Me, SafetyFlags.AvoidFleets, false, out int[] path, out _));
        Assert.Equal(to.Id, path.Last());
        Assert.True(LogisticsManager.DoesPathExist(from.Id, to.Id, Me, SafetyFlags.AvoidEnemySystems, true));
    }

    [Fact]
    public void ProductionQueueTakesOneDefenceOfAKindAndFiveOrders()
    {
        StartDuel();
        PlanetSystem home = Home;
        // orders as the panel sends them: a second shield is refused, queued or in production; a second fleet is not
        foreach (var type in new[] { ProductionTask.ProductionType.ConstructKineticShield, ProductionTask.ProductionType.ConstructKineticShield,
                                     ProductionTask.ProductionType.BuildBattleFleet, ProductionTask.ProductionType.BuildBattleFleet })
            Order("MultiOrderPlanetSystemScheduleProduction", Me, home.Id, (int)type);
        Do("wait 0.1");
        Order("MultiOrderPlanetSystemScheduleProduction", Me, home.Id, (int)ProductionTask.ProductionType.ConstructKineticShield);
        Assert.Equal((int)ProductionTask.ProductionType.ConstructKineticShield, home.currentProductionTask.productionType);
        Assert.Equal(new[] { 0, 0 }, home.productionQueue.Select(t => t.productionType));
        Assert.Equal(GalaxyAtWarRules.GetResourceCost(ProductionTask.ProductionType.ConstructKineticShield), home.currentProductionTask.neededResources);

        // the panel takes orders until the queue is full
        ClickSystem(home);
        for (int i = 0; i < 4; i++) Click(ButtonAfter("Shipyard", 1));
        Assert.Equal(GalaxyAtWarRules.PlanetSystemProductionQueueMaxSize, home.productionQueue.Count);
        Assert.All(Enumerable.Range(0, 3), i => Assert.False(ButtonAfter("Shipyard", i).Enabled));
        Assert.False(ButtonAfter("Colony", 1).Enabled);
    }

    [Fact]
    public void ProductionConsumesItsCostAndSlowsWhenCommandPointsAreOverused()
    {
        StartDuel();
        PlanetSystem home = Home;
        var analytics = GalaxyAtWarAnalytics.GetForActor(Me);
        int cost = GalaxyAtWarRules.GetResourceCost(ProductionTask.ProductionType.BuildBattleFleet);

        float Produce()
        {
            int fleets = Fleets(home, Me).Length, delivered = analytics.ResourcesDelivered;
            float start = Time;
            Order("MultiOrderPlanetSystemScheduleProduction", Me, home.Id, 0);
            Assert.True(Until(() => Fleets(home, Me).Length > fleets, 600), "production stalled");
            Assert.Equal(cost, analytics.ResourcesDelivered - delivered);
            return Time - start;
        }

        float spare = Produce();
        Assert.True(Actor(Me).CommandPointsEfficiency > 1);
        Give(Me, home, EFleetType.Battle, 10);
        Assert.True(Actor(Me).CommandPointsEfficiency < 1);
        Assert.True(Until(() => Shows("Label", Actor(Me).CommandPointsUsage + "/" + Actor(Me).CommandPoints), 1), Screen());
        float overused = Produce();
        Assert.True(overused > 3 * spare, $"{spare} s with points to spare, {overused} s overused");
    }
}

using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Xunit;

/// <summary>The in-game jobs, played in a skirmish with the system panel, the fleet popup and the map.</summary>
public class MechanicsJobTests : MechanicsTest
{
    static int[] Queue(PlanetSystem s) => s.productionQueue.Select(t => t.productionType).ToArray();
    static int Count(PlanetSystem s, EFleetType type) => Fleets(s, Me, type).Length;

    [Fact]
    public void ProducesFromTheSystemPanelCancelsAndDequeues()
    {
        StartDuel();
        PlanetSystem home = Home, yarrow = Near(home).First(s => s.OwnerId == Me);
        int battle = Count(home, EFleetType.Battle), invasion = Count(home, EFleetType.Invasion), siege = Count(home, EFleetType.Siege);

        // shield, then battle, invasion, siege and battle fleets: the shield in production, the fleets queued
        ClickSystem(home);
        Click(ButtonAfter("Colony", 1));
        foreach (int i in new[] { 0, 1, 2, 0 }) Click(ButtonAfter("Shipyard", i));
        Assert.Equal(5, home.currentProductionTask.productionType);
        Assert.Equal(new[] { 0, 1, 2, 0 }, Queue(home));
        Assert.Equal(5, Items().SkipWhile(i => i.Text != "Production queue").Count(i => i.Kind == "Button" && i.W == 30 && i.H == 30));

        Click(ButtonAfter("Production queue", 4));  // the last queued: dequeued
        Assert.Equal(new[] { 0, 1, 2 }, Queue(home));
        Click(ButtonAfter("Production queue", 0));  // the one in production: cancelled, the next one starts
        Assert.Equal(0, home.currentProductionTask.productionType);
        Assert.Equal(new[] { 1, 2 }, Queue(home));
        Click(ButtonAfter("Colony", 1));

        Assert.True(Until(() => home.currentProductionTask == null && home.productionQueue.Count == 0, 300), "production stalled");
        Assert.Equal(battle + 1, Count(home, EFleetType.Battle));
        Assert.Equal(invasion + 1, Count(home, EFleetType.Invasion));
        Assert.Equal(siege + 1, Count(home, EFleetType.Siege));
        Assert.True(home.hasKineticShield);

        // a station and troops where an army was lost
        Broadcast("MultiBatchDestroyArmies", new ArrayList { yarrow.armies[0] });
        ClickSystem(yarrow);
        Click(ButtonAfter("Colony", 0));
        Click(ButtonAfter("Colony", 2));
        Assert.False(ButtonAfter("Colony", 2).Enabled);  // the free place is taken by the troops in the queue
        Assert.True(Until(() => yarrow.currentProductionTask == null && yarrow.productionQueue.Count == 0, 300), "production stalled");
        Assert.True(yarrow.hasBattleStation);
        Assert.Equal(yarrow.CurrentSystemClass, yarrow.armies.Count);
        Assert.Equal(Me, GalaxyAtWarObject.GetById<Army>(yarrow.armies.Last()).OwnerId);
    }

    [Fact]
    public void ProductionFarFromResourcesMakesATransportTravel()
    {
        StartDuel();
        PlanetSystem home = Home;
        ClickSystem(home);
        Click(ButtonAfter("Shipyard", 0));

        // a resource system of ours extracts for the production ...
        Assert.True(Until(() => GalaxyAtWarCore.planetSystems.Any(s => s.extractionTask != null && s.OwnerId == Me), 10));
        PlanetSystem source = GalaxyAtWarCore.planetSystems.First(s => s.extractionTask != null && s.OwnerId == Me);
        Assert.Equal(PlanetSystemType.Resources, source.systemType);
        ClickSystem(source);
        Assert.True(Shows("Label", "Resources"), Screen());
        Assert.True(Shows("Label", "Extracting resources for " + home.name), Screen());

        // ... and sends what it extracted in a transport that travels to the production
        TransportFleet transport = null;
        Assert.True(Until(() => (transport = Transports().FirstOrDefault(t => t.SystemId == source.Id)) != null, 20));
        Assert.Equal(home.Id, transport.DestinationId);
        float progress = transport.travelProgress;
        var task = home.currentProductionTask;
        int before = task.processedResources + task.resourcesWaitingToBeProcessed;
        Do("wait 1");
        Assert.True(transport.travelProgress > progress);
        Assert.True(Until(() => !Transports().Contains(transport), 20), "the transport never arrived");
        Assert.True(task.processedResources + task.resourcesWaitingToBeProcessed >= before + transport.ResourceLoad);

        Assert.True(Until(() => home.currentProductionTask == null, 120), "production stalled");
        Assert.Equal(4, Fleets(home, Me).Length);
    }

    static List<TransportFleet> Transports()
    {
        var list = new List<GalaxyAtWarObject>();
        GalaxyAtWarObject.GetAllByType<TransportFleet>(ref list);
        return list.Cast<TransportFleet>().ToList();
    }

    [Fact]
    public void FleetsMeetingDefencesFightAndTheRetreatButtonWithdrawsThem()
    {
        StartDuel();
        PlanetSystem shielded = GalaxyAtWarCore.planetSystems.Single(s => s.hasKineticShield);
        Move(Group(Home, Me), shielded);

        Assert.True(Until(() => shielded.battle != null, 60), "no battle");
        Assert.Equal(new[] { Me, shielded.OwnerId }, shielded.battle.playersInBattle);
        Assert.True(Until(() => shielded.kineticShieldsHitPoints < GalaxyAtWarRules.PlanetSystemKineticShieldsHitPoints, 20), "no shot hit");

        ClickSystem(shielded);
        Assert.True(Shows("Label", "Space battle"), Screen());
        Do("click Retreat");
        Assert.True(Until(() => !shielded.fleetGroups.ContainsKey(Me), 10), "the fleets did not leave");
        Assert.True(Until(() => Near(shielded).Any(s => Group(s, Me) != null), 30), "the fleets did not reach a neighbour");
        Assert.Equal(3, Near(shielded).Sum(s => Fleets(s, Me).Length));
        Assert.True(Until(() => shielded.battle == null, 10), "the battle did not end");
        Assert.True(shielded.hasKineticShield);
    }

    [Fact]
    public void InvadeCapturesASystemAndUnloadGarrisonsIt()
    {
        StartDuel();
        PlanetSystem target = GalaxyAtWarCore.planetSystems.First(s => s.OwnerId == ActorId.Neutral && s.CurrentSystemClass == 1 && Near(s).Any(n => n.OwnerId == Me));
        Give(Me, Home, EFleetType.Invasion, 1);
        Move(Group(Home, Me), target);
        Assert.True(Until(() => Group(target, Me) != null, 60), "the fleets did not arrive");

        Do("wait 1");  // the group settles at its parking place beside the system
        ClickGroup(Group(target, Me));
        Click(ButtonAfter("Invasion fleets", 0));  // the popup's INVADE
        Assert.NotNull(target.invasion);
        Assert.True(Until(() => target.OwnerId == Me && target.invasion == null, 60), "not captured");
        Assert.Empty(target.armies);
        int landed = Fleets(target, Me).Count(f => f.FleetType == EFleetType.Invasion);
        Assert.True(landed >= 2);

        ClickSystem(target);
        Do("click Unload");
        Assert.Single(target.armies);
        Assert.Equal(Me, GalaxyAtWarObject.GetById<Army>(target.armies[0]).OwnerId);
        Assert.Equal(landed - 1, Fleets(target, Me).Count(f => f.FleetType == EFleetType.Invasion));
    }

    [Fact]
    public void DestroyBombardsASystemAndAbandonEndsTheSiege()
    {
        StartDuel();
        PlanetSystem target = GalaxyAtWarCore.planetSystems.First(s => s.OwnerId == ActorId.Neutral && s.CurrentSystemClass == 2 && Near(s).Any(n => n.OwnerId == Me));
        Give(Me, Home, EFleetType.Siege, 1);
        Move(Group(Home, Me), target);
        Assert.True(Until(() => Group(target, Me) != null, 60), "the fleets did not arrive");

        ClickSystem(target);
        Do("click Destroy");
        Assert.NotNull(target.siege);
        Assert.True(Until(() => target.siege.classConditions.Take(2).Contains(0), 60), "no class destroyed");
        Do("click ABANDON");
        Assert.Null(target.siege);
        Assert.Equal(1, target.CurrentSystemClass);
        Assert.Single(Fleets(target, Me), f => f.FleetType == EFleetType.Siege);

        Do("click Destroy");
        Assert.True(Until(() => target.CurrentSystemClass == 0, 60), "not destroyed");
        Assert.Equal(PlanetSystemType.Nothing, target.systemType);
        Do("wait 0.5");
        Assert.True(Shows("Box", "Destroyed"), Screen());
    }

    [Fact]
    public void FleetsWearDownInEnemySpaceAndARepairYardRestoresThem()
    {
        StartDuel();
        PlanetSystem yard = GalaxyAtWarCore.planetSystems.First(s => s.systemType == PlanetSystemType.RepairYard && Near(s).Any(n => n.OwnerId == Me));
        PlanetSystem enemy = Near(Home).SelectMany(Near).First(s => s.OwnerId == ActorId.Neutral && s != yard && s.systemType != PlanetSystemType.RepairYard);
        // the enemy has taken a system near us, we a repair yard
        enemy.MasterClient_ChangeOwnership(Foe);
        yard.MasterClient_ChangeOwnership(Me);

        Move(Group(Home, Me), enemy);
        Assert.True(Until(() => Group(enemy, Me) != null, 60), "the fleets did not arrive");
        Assert.True(Until(() => Fleets(enemy, Me).All(f => f.Condition < f.ConditionMax), 25), "no attrition");

        Move(Group(enemy, Me), yard);
        Assert.True(Until(() => Group(yard, Me) != null, 60), "the fleets did not arrive");
        ClickSystem(yard);
        Assert.True(Shows("Label", "Repair yard"), Screen());
        Assert.True(Until(() => Fleets(yard, Me).All(f => f.Condition == f.ConditionMax), 60), "not repaired");
    }

    [Fact]
    public void AnEnemySystemOutOfSightIsHiddenUntilAFleetIsAdjacent()
    {
        StartDuel();
        // a neutral system next to ours, and one out of sight beyond it that the enemy has taken
        PlanetSystem outpost = GalaxyAtWarCore.planetSystems.First(s => s.OwnerId == ActorId.Neutral && !s.hasKineticShield
            && Near(s).Any(n => n.OwnerId == Me) && Near(s).Any(n => n.OwnerId == ActorId.Neutral && Near(n).All(m => m.OwnerId != Me)));
        PlanetSystem far = Near(outpost).First(n => n.OwnerId == ActorId.Neutral && Near(n).All(m => m.OwnerId != Me));
        far.MasterClient_ChangeOwnership(Foe);
        var view = Visualization.GetById<PlanetSystemVisualization>(far.Id);
        Assert.False(view.IsVisible);
        ClickSystem(far);
        Assert.False(Shows("Label", far.name), Screen());

        Move(Group(Home, Me), outpost);
        Assert.True(Until(() => Group(outpost, Me) != null, 60), "the fleets did not arrive");
        Assert.True(view.IsVisible);
        ClickSystem(far);
        Assert.True(Shows("Label", far.name), Screen());

        Move(Group(outpost, Me), Home);
        Assert.False(view.IsVisible);
    }
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.StandIn;
using Xunit;

/// <summary>The rules the campaign rests on: the mission data, the scenario commands and their parser, the objectives,
/// the optional objectives and the opponent behaviours. Most run a test mission on the first mission's map (Cradle:
/// the player holds Haven, Wellspring and Orchard; Lookout, then Foundry and Meadow lie towards the enemy's Spire).</summary>
public class MissionRuleTests : CampaignTest
{
    readonly StringWriter log = new StringWriter();
    readonly List<MissionGoal> goals = new List<MissionGoal>();

    public MissionRuleTests()
    {
        Engine.Log = log;
        MissionManager.NewMissionGoalStarted += goals.Add;
    }

    public override void Dispose()
    {
        base.Dispose();
        Engine.Log = null;
    }

    string Errors => string.Join("\n", log.ToString().Split('\n').Where(l => l.StartsWith("[Error]") || l.Contains("[MissionsChannel]") && l.StartsWith("[Warning]")));

    /// <summary>The first mission with these scripts in place of its own.</summary>
    void PlayTestMission(string scenario, string opponent = "")
    {
        MissionInfo mission = MissionStorage.GetMissionByIndex(0);
        mission.scenarioScript = scenario;
        mission.opponentScript = opponent;
        Play("First Command");
    }

    static ObjectiveResult Check(MissionGoal goal, string objective) => goal.objectives.Single(o => o.name == objective).Check();

    [Fact]
    public void TheFiveMissionsLoadAndEveryCommandOfTheirScriptsRunsWithoutAnError()
    {
        Assert.Equal(5, MissionStorage.GetMissionCount());
        Finished(4);
        for (int i = 0; i < 5; i++)
        {
            MissionInfo mission = MissionStorage.GetMissionByIndex(i);
            Assert.Equal(i, MissionStorage.GetMissionIndex(mission.name));
            foreach (string key in new[] { mission.name, mission.description })
                Assert.NotEqual(key, Loc.get(key));
            var scenario = MissionManager.ParseScript(mission.scenarioScript);
            foreach (var goal in scenario.Where(l => l[0] == "BeginGoal"))
                Assert.All(goal.Skip(2), key => Assert.NotEqual(key, Loc.get(key)));

            // Without its waits the scenario runs through in one tick: every command meets the mission's map at once.
            mission.scenarioScript = string.Join("\n", mission.scenarioScript.Split('\n').Where(l => !l.StartsWith("WaitFor")));
            int exceptions = Engine.Exceptions.Count;
            Play(Loc.get(mission.name));
            Assert.True(Until(() => MissionManager.Success, 5), mission.name + "\n" + Errors);
            Assert.Equal(exceptions, Engine.Exceptions.Count);
            var systems = GalaxyAtWarCore.planetSystems.Select(s => s.name).ToList();
            foreach (var line in MissionManager.ParseScript(mission.opponentScript).Where(l => l[0] == "Systems"))
                Assert.All(line.Skip(1), name => Assert.Contains(name, systems));
            Do("click Main menu");
            Assert.True(UntilShown("Missions", 5), Screen());
        }
        Assert.Equal("", Errors);
    }

    [Fact]
    public void TheParserSkipsTopCommentsAndBlankLinesKeepsQuotedSeparatorsAndReportsWhatItCannotRun()
    {
        PlayTestMission(
            "// A test mission: the comments at the top are skipped\n" +
            "// BeginGoal(mission, commented_out)\n" +
            "BeginGoal(mission, \"Hold, then (advance)\", \"one | two, three\")\n" +
            "Frobnicate(1)\n" +
            "   \t\n" +
            "WaitForSeconds(3)\n" +
            "CaptureSystemObjective(lookout_taken)\n" +
            "WaitForAllObjectives(lookout_taken)\n",
            "BehaviorPatrol\nFleets(battle)\n  \nSystems(Mender)\nDuration(5)\nTeleport(Haven)\nEndBehavior\n");

        var goal = Assert.Single(goals);
        Assert.Equal("Hold, then (advance)", goal.shortName);
        Assert.Equal("one | two, three", goal.description);
        Assert.Contains("Unrecognized command Frobnicate", log.ToString());
        Assert.Contains("Command 'Teleport' is not recognized", log.ToString());
        Assert.Contains("Could not parse opponent script", log.ToString());
        Assert.True(MissionManager.IsMissionActive());

        // The objective short of its system is reported and fails the mission.
        Assert.True(Until(() => !MissionManager.IsMissionActive(), 10));
        Assert.Contains("CaptureSystemObjective had invalid number of arguments", log.ToString());
        Assert.Equal(MissionManager.FailReason.ObjectiveFailed, MissionManager.FailureReason);
        Assert.True(UntilShown("Mission failed", 5), Screen());
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void WaitForAnyEndsOnOneObjectiveAndWaitForAllOnEvery()
    {
        var finished = new List<string>();
        MissionManager.MissionGoalFinished += g => finished.Add(g.shortName);
        PlayTestMission(
            "BeginGoal(mission, any_goal)\n" +
            "CaptureSystemObjective(wellspring_held, Wellspring)\n" +
            "CaptureSystemObjective(lookout_taken, Lookout)\n" +
            "WaitForAnyObjective(lookout_taken, wellspring_held)\n" +
            "BeginGoal(mission, all_goal)\n" +
            "CaptureSystemObjective(wellspring_held, Wellspring)\n" +
            "CaptureSystemObjective(lookout_taken, Lookout)\n" +
            "WaitForAllObjectives(wellspring_held, lookout_taken)\n");

        Assert.Equal(new[] { "any_goal" }, finished);
        PlanetSystem haven = Sys("Haven"), lookout = Sys("Lookout");
        var troops = Fleets(haven, Me, EFleetType.Invasion);
        Move(haven, lookout, troops);
        Assert.True(Until(() => Fleets(lookout, Me, EFleetType.Invasion).Length == troops.Length, 60));
        Assert.Equal(new[] { "any_goal" }, finished);
        Assert.True(MissionManager.IsMissionActive());

        Invade(lookout, troops);
        Assert.True(Until(() => MissionManager.Success, 120));
        Assert.Equal(new[] { "any_goal", "all_goal" }, finished);
    }

    [Fact]
    public void SignalsStartTheOpponentBehavioursThatWaitForThem()
    {
        PlayTestMission(
            "BeginGoal(mission, signal_goal)\n" +
            "Signal(now)\n" +
            "DelayedSignal(later, 30)\n" +
            "CaptureSystemObjective(spire_taken, Spire)\n" +
            "WaitForAllObjectives(spire_taken)\n",
            "BehaviorPatrol\nFleets(siege)\nSystems(Mender, Drift, Ridge)\nDuration(100)\nStartOnSignal(now)\nEndBehavior\n" +
            "BehaviorPatrol\nFleets(siege, siege)\nSystems(Ash, Cinder)\nDuration(100)\nStartOnSignal(later)\nEndBehavior\n" +
            "BehaviorPatrol\nFleets(siege, siege, siege, siege)\nSystems(Ash, Cinder)\nDuration(100)\nStartOnSignal(never)\nEndBehavior\n");
        float start = GalaxyAtWarTimer.time;
        Func<int> sieges = () => GalaxyAtWarClient.Instance.GetActorById(Foe).fleetGroups.Sum(g => g.GetFleets().Count(f => f.FleetType == EFleetType.Siege));

        // The bot builds no siege fleets (the first mission's opponent builds invasion fleets only): these are the behaviours'.
        Assert.True(Until(() => sieges() > 0, 5));
        Assert.Equal(1, sieges());
        Assert.False(Until(() => sieges() > 1, start + 25 - GalaxyAtWarTimer.time));
        Assert.True(Until(() => sieges() > 1, 10));
        Assert.Equal(3, sieges());
        Assert.False(Until(() => sieges() > 3, 20));
    }

    [Fact]
    public void ConstructionObjectivesCountWhatIsBuiltInTheirSystem()
    {
        PlayTestMission(
            "BeginGoal(mission, build_goal)\n" +
            "ConstructKineticShieldInSystemObjective(shield, Wellspring)\n" +
            "ConstructBattleStationInSystemObjective(station, Wellspring)\n" +
            "ConstructFleetsInSystemObjective(battle_built, 1, battle, Haven)\n" +
            "ConstructFleetsInSystemObjective(siege_built, 1, siege, Haven)\n" +
            "ConstructFleetsInSystemObjective(orchard_built, 1, any, Orchard)\n" +
            "ConstructArmiesInSystemObjective(recruited, 1, Wellspring)\n" +
            "CaptureSystemObjective(spire_taken, Spire)\n" +
            "WaitForAllObjectives(spire_taken)\n");
        var goal = Assert.Single(goals);
        PlanetSystem haven = Sys("Haven"), wellspring = Sys("Wellspring");
        Assert.All(goal.objectives.Take(6), o => Assert.Equal(ObjectiveResult.InProgress, o.Check()));

        Produce(wellspring, ProductionTask.ProductionType.ConstructKineticShield);
        Produce(wellspring, ProductionTask.ProductionType.RecruitTroops);
        Produce(haven, ProductionTask.ProductionType.BuildBattleFleet);
        Assert.True(Until(() => wellspring.hasKineticShield && wellspring.productionQueue.Count == 0 && wellspring.currentProductionTask == null
            && haven.currentProductionTask == null, 300), "production stalled");
        // A shield is no battle station; a battle fleet is no siege fleet; what Haven builds is not Orchard's.
        Assert.Equal(ObjectiveResult.Success, Check(goal, "shield"));
        Assert.Equal(ObjectiveResult.InProgress, Check(goal, "station"));
        Assert.Equal(ObjectiveResult.Success, Check(goal, "battle_built"));
        Assert.Equal(ObjectiveResult.InProgress, Check(goal, "siege_built"));
        Assert.Equal(ObjectiveResult.InProgress, Check(goal, "orchard_built"));
        Assert.Equal(ObjectiveResult.Success, Check(goal, "recruited"));

        Produce(wellspring, ProductionTask.ProductionType.ConstructBattleStation);
        Assert.True(Until(() => Check(goal, "station") == ObjectiveResult.Success, 300));
        Assert.True(wellspring.hasBattleStation);
    }

    [Fact]
    public void OwnershipAndFleetObjectivesFollowTheGameStateBothWays()
    {
        PlayTestMission(
            "PickFriendlyFleetAtSystem(Haven, battle, scout, 1)\n" +
            "BeginGoal(mission, watch_goal)\n" +
            "CaptureSystemObjective(lookout_taken, Lookout)\n" +
            "ConquerSystemObjective(lookout_conquered, Lookout)\n" +
            "DestroySystemObjective(lookout_destroyed, Lookout)\n" +
            "MoveFleetToSystemObjective(scout_moved, scout, Lookout)\n" +
            "MoveAtLeastFleetCountToSystemObjective(troops_moved, invasion, 2, Lookout)\n" +
            "FleetIsAliveCheck(scout_alive, scout)\n" +
            "DestroyAllEnemyFleetsAtSystemObjective(lookout_clear, Lookout)\n" +
            "SystemOwnedByPlayerCheck(orchard_owned, Orchard)\n" +
            "HaveAtLeastArmyCountInSystemObjective(orchard_garrison, 1, Orchard)\n" +
            "CaptureSystemObjective(spire_taken, Spire)\n" +
            "WaitForAllObjectives(spire_taken)\n");
        var goal = Assert.Single(goals);
        Func<string> results = () => string.Join(" ", goal.objectives.Select(o => o.name + "=" + o.Check()));
        Assert.Equal("lookout_taken=InProgress lookout_conquered=InProgress lookout_destroyed=InProgress scout_moved=InProgress " +
            "troops_moved=InProgress scout_alive=Success lookout_clear=Success orchard_owned=Success orchard_garrison=Success spire_taken=InProgress", results());

        PlanetSystem haven = Sys("Haven"), lookout = Sys("Lookout"), orchard = Sys("Orchard");
        var scout = Fleets(haven, Me, EFleetType.Battle)[1];
        var troops = Fleets(haven, Me, EFleetType.Invasion).Take(2).ToArray();
        Move(haven, lookout, troops.Append(scout).ToArray());
        Assert.True(Until(() => Group(lookout, Me) != null && Group(lookout, Me).IsInOrbit(), 60));
        Invade(lookout, troops);
        Assert.True(Until(() => lookout.OwnerId == Me && lookout.invasion == null, 120));
        Assert.Equal("lookout_taken=Success lookout_conquered=Success lookout_destroyed=InProgress scout_moved=Success " +
            "troops_moved=Success scout_alive=Success lookout_clear=Success orchard_owned=Success orchard_garrison=Success spire_taken=InProgress", results());

        // An enemy task force destroys the scout at Lookout; another invades Orchard, as the opponent's behaviours do.
        PlanetSystem foundry = Sys("Foundry");
        LogisticsManager.FindPathBetween(foundry.Id, lookout.Id, Foe, SafetyFlags.AvoidNothing, false, out int[] path, out float _);
        FleetGroup.MultiOrderMoveFleetsDockedToSystemToAnotherSystem(Foe, foundry.Id, lookout.Id, Give(Foe, foundry, EFleetType.Battle, 4), new ArrayList(path));
        var invaders = Give(Foe, orchard, EFleetType.Invasion, 6);
        PlanetInvasion.MultiOrderStartInvasion(Foe, orchard.Id, invaders);
        Assert.True(Until(() => orchard.invasion != null && lookout.battle != null, 30));
        Assert.Equal(ObjectiveResult.InProgress, Check(goal, "lookout_clear"));
        Assert.Equal(ObjectiveResult.InProgress, Check(goal, "orchard_garrison"));
        Assert.True(Until(() => !GalaxyAtWarObject.Exists<Fleet>(scout.Id) && orchard.OwnerId == Foe, 120), results());
        Assert.Equal("lookout_taken=Success lookout_conquered=Success lookout_destroyed=InProgress scout_moved=Failure " +
            "troops_moved=InProgress scout_alive=Failure lookout_clear=InProgress orchard_owned=Failure orchard_garrison=InProgress spire_taken=InProgress", results());
        Assert.True(MissionManager.IsMissionActive());
    }

    [Fact]
    public void OptionalObjectivesAreJudgedFromTheAnalyticsWhenTheMissionEnds()
    {
        var optional = new List<OptionalObjective>();
        MissionManager.NewOptionalObjective += optional.Add;
        PlayTestMission(
            "LoseAtMostFleetsCount(0)\n" +
            "ProduceAtMostFleetsCount(0)\n" +
            "ConquerAtLeastSystemsCount(1)\n" +
            "FinishMissionInLessThanMinutes(30)\n" +
            "BeginGoal(mission, capture_goal)\n" +
            "CaptureSystemObjective(lookout_taken, Lookout)\n" +
            "WaitForAllObjectives(lookout_taken)\n");
        // Only the first three are kept.
        Assert.Equal(new[] { "Don't lose any fleets", "Don't deploy any fleets", "Capture or destroy at least 1 systems" },
            optional.Select(o => o.GetCaption()));
        Assert.Contains("Trying to register optional objective 'Finish the mission in under 30 minutes'", log.ToString());
        Func<string> cached = () => string.Join(" ", optional.Select(o => o.GetCachedResult()));

        PlanetSystem haven = Sys("Haven"), lookout = Sys("Lookout");
        Produce(haven, ProductionTask.ProductionType.BuildBattleFleet);
        Assert.True(Until(() => Fleets(haven, Me, EFleetType.Battle).Length == 3, 120));
        var troops = Fleets(haven, Me, EFleetType.Invasion);
        Move(haven, lookout, troops);
        Assert.True(Until(() => Fleets(lookout, Me, EFleetType.Invasion).Length == troops.Length, 60));
        // While the mission runs nothing is won yet; a count already over its limit is lost.
        Assert.Equal("InProgress Failure InProgress", cached());

        Invade(lookout, troops);
        Assert.True(Until(() => lookout.OwnerId == Me && MissionManager.Success, 120));
        Assert.Equal("Success Failure Success", cached());
        Assert.True(UntilShown("Continue", 5), Screen());
        Assert.True(Shows("Label", "Don't deploy any fleets") && !Shows("Label", "Finish the mission in under 30 minutes"), Screen());
        Assert.True(ProfilesManager.GetActiveProfile().IsMissionFinished("m01_first_command", out int done));
        Assert.Equal(2, done);
    }

    /// <summary>Each behaviour alone, with siege fleets: the first mission's opponent builds none of its own.</summary>
    [Theory]
    [InlineData("BehaviorPatrol\nFleets(siege, siege)\nSystems(Mender, Drift, Ridge)\nDuration(5)\nEndBehavior\n")]
    [InlineData("BehaviorAttackSystems\nFleets(siege, siege, siege)\nSystems(Lookout)\nDuration(5)\nEndBehavior\n")]
    [InlineData("BehaviorAttackFleets\nFleets(siege, siege)\nSystems(Lookout, Wellspring, Orchard, Haven)\nDuration(5)\nEndBehavior\n")]
    public void OpponentBehavioursDoWhatTheirNamesSay(string behaviour)
    {
        PlayTestMission("BeginGoal(mission, hold_goal)\nCaptureSystemObjective(spire_taken, Spire)\nWaitForAllObjectives(spire_taken)\n", behaviour);
        Func<PlanetSystem, bool> sieges = s => Fleets(s, Foe, EFleetType.Siege).Length > 0;
        if (behaviour.StartsWith("BehaviorPatrol"))
        {
            // Patrols go from one of their systems to another, and nowhere else.
            var stops = new List<string>();
            Until(() =>
            {
                var at = GalaxyAtWarCore.planetSystems.FirstOrDefault(s => sieges(s) && Group(s, Foe).IsInOrbit());
                if (at != null && (stops.Count == 0 || stops.Last() != at.name)) stops.Add(at.name);
                return stops.Count >= 4;
            }, 200);
            Assert.True(stops.Count >= 4, string.Join(" ", stops));
            Assert.All(stops, s => Assert.Contains(s, new[] { "Mender", "Drift", "Ridge" }));
        }
        else if (behaviour.StartsWith("BehaviorAttackSystems"))
        {
            PlanetSystem lookout = Sys("Lookout");
            Assert.True(Until(() => lookout.siege != null, 200));
            Assert.Equal(Foe, lookout.siege.attackerId);
        }
        else
        {
            // The player's fleets are at Haven only.
            Assert.True(Until(() => sieges(Sys("Haven")), 200));
            Assert.DoesNotContain(GalaxyAtWarCore.planetSystems, s => s.name != "Haven" && sieges(s) && new[] { "Lookout", "Wellspring", "Orchard" }.Contains(s.name) && Group(s, Foe).IsInOrbit());
        }
    }

    /// <summary>Behaviours whose first search finds nothing wait and search again (no fault on leaving the search):
    /// the hunters find no fleet of the player's in Lookout and Wellspring, the strike no system in Ash, its own.</summary>
    [Fact]
    public void BehavioursThatFindNoTargetWaitThenActOnTheOneThatAppears()
    {
        PlayTestMission("BeginGoal(mission, hold_goal)\nCaptureSystemObjective(spire_taken, Spire)\nWaitForAllObjectives(spire_taken)\n",
            "BehaviorAttackSystems\nFleets(siege, siege)\nSystems(Ash)\nDuration(5)\nEndBehavior\n" +
            "BehaviorAttackFleets\nFleets(battle, battle)\nSystems(Lookout, Wellspring)\nIdle(5)\nEndBehavior\n");
        PlanetSystem haven = Sys("Haven"), wellspring = Sys("Wellspring"), ash = Sys("Ash");
        int exceptions = Engine.Exceptions.Count;
        Assert.True(Until(() => log.ToString().Contains("AttackFleets Behavior: Could not find") && log.ToString().Contains("AICaptureOrDestroySystemBehavior: Could not find"), 30), "no empty search");
        Do("wait 10");
        Assert.Equal(exceptions, Engine.Exceptions.Count);

        // A fleet of the player's comes to Wellspring; Ash is lost to the neutrals.
        Move(haven, wellspring, Fleets(haven, Me, EFleetType.Battle)[0]);
        ash.MasterClient_ChangeOwnership(ActorId.Neutral);
        bool fought = false, besieged = false;
        Assert.True(Until(() => (fought |= wellspring.battle != null) & (besieged |= ash.siege?.attackerId == Foe), 200), $"battle {fought}, siege {besieged}");
        Assert.Equal(exceptions, Engine.Exceptions.Count);
    }
}

/*
 * Runs a scripted mission as a list of text commands, one step at a time. InitializeMission turns
 * the scenario script into rows of string tokens and subscribes to PlanetSystem production events.
 * Each call to Service then looks up the current command by name in commandBlueprints and runs its
 * handler. A handler returns InProgress to hold the script on that command, Finished to move on,
 * or Failed to end the mission. Handlers share static state: the dataSet goal stack, which holds
 * the objectives and timers of each goal; name-to-id bindings for fleets; and the list of optional
 * objectives. EndMission sets the outcome flags that Success and FailureReason report.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using MCDebug;

/// <summary>
/// All state is static, so only one mission runs at a time, and every handler works on whatever
/// goal is on top of dataSet's goal stack.
/// </summary>
public class MissionManager
{
    /// <summary>
    /// Limit used by RegisterOptionalObjective; a fourth registration is logged and dropped.
    /// </summary>
    public const int MAX_OPTIONAL_OBJECTIVES = 3;

    /// <summary>
    /// Per-mission store holding the goal stack, finished goals, per-goal timers and the
    /// script-name-to-id maps for fleets and fleet groups; Cleanup sets it to null and
    /// InitializeMission creates a new one.
    /// </summary>
    private static ScenarioDataSet dataSet;
    /// <summary>
    /// Non-null from InitializeMission until Cleanup, which is what IsRunning reports; its scenario
    /// array is the command list Service walks.
    /// </summary>
    private static Scenario currentScenario;
    private static List<OptionalObjective> optionalObjectives;
    /// <summary>
    /// Null until InitializeMission supplies a name, and cleared again by Cleanup.
    /// </summary>
    private static string missionName = null;
    /// <summary>
    /// Index into currentScenario.scenario of the command Service runs next; reaching the array
    /// length ends the mission as accomplished.
    /// </summary>
    private static int currentCommand = 0;
    /// <summary>
    /// Gates Service; InitializeMission sets it true and EndMission sets it false, so once a
    /// mission ends no further commands run.
    /// </summary>
    private static bool missionActive = false;
    /// <summary>
    /// Read by Success together with missionActive and failReason; EndMission writes it directly
    /// from its success argument.
    /// </summary>
    public static bool missionAccomplished = false;
    /// <summary>
    /// Lookup table Service searches by command name; Cleanup builds it again, and when two entries
    /// share a name the first one wins.
    /// </summary>
    private static List<CommandBlueprint> commandBlueprints;
    /// <summary>
    /// A plain delegate field rather than an event, so any code can replace its whole invocation
    /// list; Signal calls it synchronously for undelayed signals.
    /// </summary>
    public static Action<string> SignalEvent;
    /// <summary>
    /// Tracks the command being run; Service's loop keeps going while this is not InProgress, so
    /// several instant commands can run in one Service call.
    /// </summary>
    private static CommandState cmdState;
    /// <summary>
    /// Cleanup does not reset this; EndMission overwrites it each time a mission ends.
    /// </summary>
    private static FailReason failReason = FailReason.None;

    /// <summary>
    /// Raised by BeginGoal for "mission" goals, after the goal is pushed, so handlers can read it
    /// as the current goal.
    /// </summary>
    public static event Action<MissionGoal> NewMissionGoalStarted;
    public static event Action<MissionGoal> NewTutorialGoalStarted;
    /// <summary>
    /// Raised by finishGoal before the goal is popped.
    /// </summary>
    public static event Action<MissionGoal> MissionGoalFinished;
    public static event Action<MissionGoal> TutorialGoalFinished;
    public static event Action<OptionalObjective> NewOptionalObjective;

    public static event Action MissionAccomplishedEvent;
    public static event Action MissionFailedEvent;

    /// <summary>
    /// Registers every script command. The string is the name Service matches against each parsed
    /// command's first token. The list must already exist: Cleanup creates it before calling the
    /// parameterless overload. The optional-objective entries go into the same list, so the script
    /// calls them like any other command.
    /// </summary>
    public static void InitCmdPlayers(ref List<CommandBlueprint> output)
    {
        output.Add(new CommandBlueprint("BeginGoal", 3, cmd_beginGoal));

        output.Add(new CommandBlueprint("SelectFleetObjective", 2, cmd_selectFleetObjective));
        output.Add(new CommandBlueprint("SelectFleetGroupObjective", 2, cmd_selectFleetGroupObjective));
        output.Add(new CommandBlueprint("SelectSystemObjective", 2, cmd_selectSystemObjective));
        output.Add(new CommandBlueprint("SelectAtLeastFleetCountAtSystemObjective", 4, cmd_selectAtLeastFleetCountAtSystemObjective));

        output.Add(new CommandBlueprint("CaptureSystemObjective", 2, cmd_captureSystemObjective));
        output.Add(new CommandBlueprint("DestroySystemObjective", 2, cmd_destroySystemObjective));
        output.Add(new CommandBlueprint("ConquerSystemObjective", 2, cmd_conquerSystemObjective));
        output.Add(new CommandBlueprint("MoveAtLeastFleetCountToSystemObjective", 4, cmd_moveAtLeastFleetCountToSystemObjective));
        output.Add(new CommandBlueprint("HaveAtLeastArmyCountInSystemObjective", 3, cmd_haveAtLeastArmyCountInSystemObjective));
        output.Add(new CommandBlueprint("ConstructFleetsInSystemObjective", 4, cmd_constructFleetsInSystemObjective)); 
        output.Add(new CommandBlueprint("ConstructKineticShieldInSystemObjective", 2, cmd_constructKineticShieldInSystemObjective)); 
        output.Add(new CommandBlueprint("ConstructBattleStationInSystemObjective", 2, cmd_constructBattleStationInSystemObjective));
        output.Add(new CommandBlueprint("ConstructArmiesInSystemObjective", 3, cmd_constructArmiesInSystemObjective));

        output.Add(new CommandBlueprint("MoveFleetToSystemObjective", 3, cmd_moveFleetToSystemObjective));
        output.Add(new CommandBlueprint("DestroyFleetObjective", 2, cmd_destroyFleetObjective));
        output.Add(new CommandBlueprint("DestroyAllEnemyFleetsAtSystemObjective", 2, cmd_destroyAllEnemyFleetsAtSystemObjective));

        output.Add(new CommandBlueprint("SystemOwnedByPlayerCheck", 2, cmd_systemOwnedByPlayerCheck));
        output.Add(new CommandBlueprint("FleetIsAliveCheck", 2, cmd_fleetIsAliveCheck));

        // The two Wait commands take a variable list of objective names, so they use the
        // constructor without a number.
        output.Add(new CommandBlueprint("WaitForAllObjectives", cmd_waitForAllObjectives));
        output.Add(new CommandBlueprint("WaitForAnyObjective", cmd_waitForAnyObjective));
        output.Add(new CommandBlueprint("WaitForSeconds", 1, cmd_waitForSeconds));
        output.Add(new CommandBlueprint("CheckInTime", 1, cmd_checkInTime));
        output.Add(new CommandBlueprint("AccomplishInTime", 1, cmd_accomplishInTime));
        output.Add(new CommandBlueprint("AccomplishAndDontFailInTime", 1, cmd_accomplishAndDontFailInTime));

        output.Add(new CommandBlueprint("Signal", 1, cmd_signal));
        output.Add(new CommandBlueprint("DelayedSignal", 2, cmd_delayedSignal));

        output.Add(new CommandBlueprint("PickFriendlyFleetAtSystem", cmd_pickFriendlyFleetAtSystem));
        output.Add(new CommandBlueprint("PickFriendlyFleetGroupAtSystem", 2, cmd_pickFriendlyFleetGroupAtSystem));
        output.Add(new CommandBlueprint("PickHostileFleetAtSystem", 3, cmd_pickHostileFleetAtSystem));

        output.Add(new OptionalObjectiveBlueprint("LoseAtMostFleetsCount", 1, cmd_loseAtMostFleetsCount));
        output.Add(new OptionalObjectiveBlueprint("LoseAtMostSystemsCount", 1, cmd_loseAtMostSystemsCount));
        output.Add(new OptionalObjectiveBlueprint("FinishMissionInLessThanMinutes", 1, cmd_finishMissionInLessThanMinutes));
        output.Add(new OptionalObjectiveBlueprint("ConquerOnlyTheseSystems", cmd_conquerOnlyTheseSystems));
        output.Add(new OptionalObjectiveBlueprint("ConquerAtLeastSystemsCount", 1, cmd_conquerAtLeastSystemsCount));
        output.Add(new OptionalObjectiveBlueprint("LoseAtMostTransportsCount", 1, cmd_loseAtMostTransportsCount));
        output.Add(new OptionalObjectiveBlueprint("FinishWithAtLeastSystemsCount", 1, cmd_finishWithAtLeastSystemsCount));
        output.Add(new OptionalObjectiveBlueprint("ProduceAtMostFleetsCount", 1, cmd_produceAtMostFleetsCount));
        output.Add(new OptionalObjectiveBlueprint("DenyEnemyAtLeastSystemsCount", 1, cmd_denyEnemyAtLeastSystemsCount));
    }

    /// <summary>
    /// Fills the static blueprint table; it depends on Cleanup having assigned a fresh list first.
    /// </summary>
    public static void InitCmdPlayers()
    {
        InitCmdPlayers(ref commandBlueprints);
    }

    /// <summary>
    /// Attributes are (type, shortName[, description]). With fewer than two attributes no goal is
    /// pushed and the command still reports Finished. With an unknown type the goal is still pushed
    /// but the command fails, and Service then ends the mission as failed.
    /// </summary>
    private static CmdResultType cmd_beginGoal(string[] attr)
    {
        var result = CmdResultType.Finished;

        // BeginGoal(missionType, shortname, description)
        if (attr.Length >= 2)
        {
            MissionGoal goal = new MissionGoal();
            goal.type = attr[0];
            goal.shortName = attr[1];
            if (attr.Length >= 3)
                goal.description = attr[2];

            // Objective and timer commands that follow in the script all attach to this goal,
            // because they write through dataSet.CurrentGoal; a goal therefore has to begin before
            // its objectives are declared.
            dataSet.goalStack.Push(goal);

            switch (attr[0])
            {
                case "mission":
                    if (NewMissionGoalStarted != null)
                        NewMissionGoalStarted(goal);
                    break;
                case "tutorial":
                case "interactive":
                    // "interactive" shares the tutorial path, but the Wait commands use
                    // needsUserInput to hold a Finished result as InProgress until something
                    // clears the flag.
                    if (attr[0] == "interactive")
                        goal.needsUserInput = true;
                    if (NewTutorialGoalStarted != null)
                        NewTutorialGoalStarted(goal);
                    break;
                default:
                    Logger.LogError("BeginGoal: unknown goal type - " + attr[0]);
                    result = CmdResultType.Failed;
                    break;
            }
        }

        return result;
    }

    /// <summary>
    /// Attributes are (objectiveName, attr[1] passed through unchanged, minimum fleet count, system
    /// name). A system name not found in GalaxyAtWarCore.planetSystems, or a count that is not an
    /// integer, fails the command.
    /// </summary>
    private static CmdResultType cmd_selectAtLeastFleetCountAtSystemObjective(string[] attr)
    {
        var result = CmdResultType.Finished;

        if (attr.Length == 4)
        {
            var system = GalaxyAtWarCore.planetSystems.Find(ps => ps.name == attr[3]);

            if (system != null)
            {
                int fleetAmount = 0;
                if (int.TryParse(attr[2], out fleetAmount))
                {
                    // The objective keeps only the system's Id, not the PlanetSystem object.
                    SelectAtLeastFleetCountAtSystemObjective obj = new SelectAtLeastFleetCountAtSystemObjective(attr[0], attr[1], fleetAmount, system.Id);
                    dataSet.CurrentGoal.objectives.Add(obj);
                }
                else
                {
                    Logger.LogError<MissionsChannel>("SelectAtLeastFleetCountAtSystemObjective: argument 3 was not valid. Expected a number, got - " + attr[2]);
                    result = CmdResultType.Failed;
                }
            }
            else
            {
                Logger.LogError<MissionsChannel>("SelectAtLeastFleetCountAtSystemObjective: Could not find system named: " + attr[1]);
                result = CmdResultType.Failed;
            }
        }
        else
        {
            Logger.LogError<MissionsChannel>("SelectAtLeastFleetCountAtSystemObjective had invalid number of arguments. Needs 4, got " + attr.Length);
            result = CmdResultType.Failed;
        }

        return result;
    }

    /// <summary>
    /// Attributes are (objectiveName, fleet script name). getFleetID returns -1 for a name it
    /// cannot resolve, and that case fails the command.
    /// </summary>
    private static CmdResultType cmd_selectFleetObjective(string[] attr)
    {
        var result = CmdResultType.Finished;

        if (attr.Length == 2)
        {
            int fleetId = dataSet.getFleetID(attr[1]);

            if (fleetId != -1)
            {
                SelectFleetObjective obj = new SelectFleetObjective(attr[0], fleetId);
                dataSet.CurrentGoal.objectives.Add(obj);
            }
            else
            {
                Logger.LogError<MissionsChannel>("SelectFleetObjective: Could not find fleet with Id: " + fleetId + " defined as " + attr[1]);
                result = CmdResultType.Failed;
            }
        }
        else
        {
            Logger.LogError<MissionsChannel>("SelectFleetObjective had invalid number of arguments. Needs 2, got " + attr.Length);
            result = CmdResultType.Failed;
        }

        return result;
    }

    /// <summary>
    /// Same shape as cmd_selectFleetObjective, but resolved against fleet-group names; an
    /// unresolved name or a wrong argument count is only logged, and the command still returns
    /// Finished.
    /// </summary>
    private static CmdResultType cmd_selectFleetGroupObjective(string[] attr)
    {
        var result = CmdResultType.Finished;

        if (attr.Length == 2)
        {
            int groupId = dataSet.getFleetGroupID(attr[1]);
            if (groupId != -1)
            {
                SelectFleetGroupObjective obj = new SelectFleetGroupObjective(attr[0], groupId);
                dataSet.CurrentGoal.objectives.Add(obj);
            }
            else
            {
                Logger.LogError<MissionsChannel>("SelectFleetGroupObjective: Could not find fleet group with Id: " + groupId + " defined as " + attr[1]);
            }
        }
        else
        {
            Logger.LogError<MissionsChannel>("SelectFleetGroupObjective had invalid number of arguments. Needs 2, got " + attr.Length);
        }

        return result;
    }
    
    /// <summary>
    /// Unlike the other system lookups, which take the first match with Find, this one requires
    /// exactly one system with the name, so two systems sharing a name fail the command just as a
    /// missing name does.
    /// </summary>
    private static CmdResultType cmd_selectSystemObjective(string[] attr)
    {
        var result = CmdResultType.Finished;

        if (attr.Length == 2)
        {
            var system = GalaxyAtWarCore.planetSystems.Where(s => s.name == attr[1]);
            if (system.Count() == 1)
            {
                SelectSystemObjective obj = new SelectSystemObjective(attr[0], system.First().Id);
                dataSet.CurrentGoal.objectives.Add(obj);
            }
            else
            {
                Logger.LogError<MissionsChannel>("SelectSystemObjective: Could not find system: " + attr[1]);
                result = CmdResultType.Failed;
            }
        }
        else 
        {
            Logger.LogError<MissionsChannel>("SelectSystemObjective had invalid number of arguments. Needs 2, got " + attr.Length);
            result = CmdResultType.Failed;
        }

        return result;
    }

    /// <summary>
    /// The objective is bound to the local human actor's id at the moment the command runs, so the
    /// capture is judged for that player.
    /// </summary>
    private static CmdResultType cmd_captureSystemObjective(string[] attr)
    {
        var result = CmdResultType.Finished;

        if (attr.Length == 2)
        {
            var system = GalaxyAtWarCore.planetSystems.Find(ps => ps.name == attr[1]);
            if (system != null)
            {
                CaptureSystemObjective obj = new CaptureSystemObjective(attr[0], system.Id, GalaxyAtWarClient.LocalHumanActorID);
                dataSet.CurrentGoal.objectives.Add(obj);
            }
            else
            {
                Logger.LogError<MissionsChannel>("CaptureSystemObjective: Could not find system named '" + attr[1] + "'");
                result = CmdResultType.Failed;
            }
        }
        else
        {
            Logger.LogError<MissionsChannel>("CaptureSystemObjective had invalid number of arguments. Needs 2, got " + attr.Length);
            result = CmdResultType.Failed;
        }

        return result;
    }

    /// <summary>
    /// A missing system or a wrong argument count is only logged here; the result stays Finished,
    /// so the script moves on without the objective.
    /// </summary>
    private static CmdResultType cmd_destroySystemObjective(string[] attr)
    {
        var result = CmdResultType.Finished;

         if (attr.Length == 2)
        {
            var system = GalaxyAtWarCore.planetSystems.Find(ps => ps.name == attr[1]);
            if (system != null)
            {
                DestroySystemObjective obj = new DestroySystemObjective(attr[0], system.Id);
                dataSet.CurrentGoal.objectives.Add(obj);
            }
            else
            {
                Logger.LogError<MissionsChannel>("DestroySystemObjective: Could not find system named '" + attr[1] + "'");
            }
        }
        else
        {
            Logger.LogError<MissionsChannel>("DestroySystemObjective had invalid number of arguments. Needs 2, got " + attr.Length);
        }

        return result;
    }

    /// <summary>
    /// Attributes are (objectiveName, system name); either a missing system or a wrong argument
    /// count fails the command.
    /// </summary>
    private static CmdResultType cmd_conquerSystemObjective(string[] attr)
    {
        var result = CmdResultType.Finished;

        if (attr.Length == 2)
        {
            var system = GalaxyAtWarCore.planetSystems.Find(ps => ps.name == attr[1]);
            if (system != null)
            {
                ConquerSystemObjective obj = new ConquerSystemObjective(attr[0], system.Id);
                dataSet.CurrentGoal.objectives.Add(obj);
            }
            else
            {
                Logger.LogError<MissionsChannel>("ConquerSystemObjective: Could not find system named '" + attr[1] + "'");
                result = CmdResultType.Failed;
            }
        }
        else
        {
            Logger.LogError<MissionsChannel>("ConquerSystemObjective had invalid number of arguments. Needs 2, got " + attr.Length);
            result = CmdResultType.Failed;
        }

        return result;
    }

    /// <summary>
    /// Attributes are (objectiveName, fleet script name, system name); the system is checked before
    /// the fleet name is resolved.
    /// </summary>
    private static CmdResultType cmd_moveFleetToSystemObjective(string[] attr)
    {
        var result = CmdResultType.Finished;

        // MoveFleetToSystem(fleetname, systemName)
        if (attr.Length == 3)
        {
            var system = GalaxyAtWarCore.planetSystems.Find(ps => ps.name == attr[2]);
            if (system != null)
            {
                // The id from getFleetID is passed on as is, without the -1 check that
                // cmd_selectFleetObjective makes.
                int fleetId = dataSet.getFleetID(attr[1]);
                MoveFleetToSystemObjective obj = new MoveFleetToSystemObjective(attr[0], fleetId, system.Id);
                dataSet.CurrentGoal.objectives.Add(obj);
            }
            else
            {
                Logger.LogError<MissionsChannel>("MoveFleetToSystem: Could not find system named '" + attr[1] + "'");
                result = CmdResultType.Failed;
            }
        }
        else
        {
            Logger.LogError<MissionsChannel>("MoveFleetToSystem had invalid number of arguments. Needs 3, got " + attr.Length);
            result = CmdResultType.Failed;
        }

        return result;
    }

    /// <summary>
    /// Attributes are (objectiveName, fleet name, minimum count, system name); the fleet name is
    /// handed to the objective as a string, not resolved to an id here.
    /// </summary>
    private static CmdResultType cmd_moveAtLeastFleetCountToSystemObjective(string[] attr)
    {
        var result = CmdResultType.Finished;

        if (attr.Length == 4)
        {
            var system = GalaxyAtWarCore.planetSystems.Find(ps => ps.name == attr[3]);
            if (system != null)
            {
                string fleetName = attr[1];

                int MinimalFleetCount = 0;
                if (!int.TryParse(attr[2], out MinimalFleetCount))
                {
                    Logger.LogError<MissionsChannel>("MoveAtLeastFleetCountToSystem: argument 3 was not valid, expected a number - got  '" + attr[2] + "'");
                    result = CmdResultType.Failed;
                }
                else
                {
                    MoveAtLeastFleetCountToSystemObjective obj = new MoveAtLeastFleetCountToSystemObjective(attr[0], fleetName, MinimalFleetCount, system.Id);
                    dataSet.CurrentGoal.objectives.Add(obj);
                }
            }
            else
            {
                Logger.LogError<MissionsChannel>("MoveAtLeastFleetCountToSystem: Could not find system named '" + attr[1] + "'");
                result = CmdResultType.Failed;
            }
        }
        else
        {
            Logger.LogError<MissionsChannel>("MoveFleetToSystem had invalid number of arguments. Needs 4, got " + attr.Length);
            result = CmdResultType.Failed;
        }

        return result;        
    }

    /// <summary>
    /// Attributes are (objectiveName, minimum army count, system name); a count that does not parse
    /// as an integer fails the command.
    /// </summary>
    private static CmdResultType cmd_haveAtLeastArmyCountInSystemObjective(string[] attr)
    {
        var result = CmdResultType.Finished;

        if (attr.Length == 3)
        {
            var system = GalaxyAtWarCore.planetSystems.Find(ps => ps.name == attr[2]);
            if (system != null)
            {
                int minCount = 0;
                if (!int.TryParse(attr[1], out minCount))
                {
                    Logger.LogError<MissionsChannel>("HaveAtLeastArmyCountInSystemObjective: argument 2 was not valid, expected a number - got  '" + attr[1] + "'");
                    result = CmdResultType.Failed;
                }
                else
                {
                    HaveAtLeastArmyCountInSystemObjective obj = new HaveAtLeastArmyCountInSystemObjective(attr[0], minCount, system.Id);
                    dataSet.CurrentGoal.objectives.Add(obj);
                }
            }
            else
            {
                Logger.LogError<MissionsChannel>("HaveAtLeastArmyCountInSystemObjective: Could not find system named '" + attr[2] + "'");
                result = CmdResultType.Failed;
            }
        }
        else
        {
            Logger.LogError<MissionsChannel>("HaveAtLeastArmyCountInSystemObjective had invalid number of arguments. Needs 3, got " + attr.Length);
            result = CmdResultType.Failed;
        }

        return result;
    }

    /// <summary>
    /// Attributes are (objectiveName, number to build, fleet name, system name). Note the count
    /// comes before the name here, which is the reverse of MoveAtLeastFleetCountToSystem.
    /// </summary>
    private static CmdResultType cmd_constructFleetsInSystemObjective(string[] attr)
    {
        var result = CmdResultType.Finished;

        if (attr.Length == 4)
        {
            var system = GalaxyAtWarCore.planetSystems.Find(ps => ps.name == attr[3]);
            if (system != null)
            {
                string fleetName = attr[2];

                int fleetsToConstruct = 0;
                if (!int.TryParse(attr[1], out fleetsToConstruct))
                {
                    Logger.LogError<MissionsChannel>("ConstructFleetsInSystemObjective: argument 2 was not valid, expected a number - got  '" + attr[1] + "'");
                    result = CmdResultType.Failed;
                }
                else
                {
                    // Progress on this kind of objective can arrive through
                    // HandleFleetProductionCompleted, which forwards each PlanetSystem production
                    // event to the current goal's objectives.
                    ConstructFleetsInSystemObjective obj = new ConstructFleetsInSystemObjective(attr[0], system.Id, fleetName, fleetsToConstruct);
                    dataSet.CurrentGoal.objectives.Add(obj); 
                }
            }
            else
            {
                Logger.LogError<MissionsChannel>("ConstructFleetsInSystemObjective: Could not find system named '" + attr[3] + "'");
                result = CmdResultType.Failed;
            }
        }
        else
        {
            Logger.LogError<MissionsChannel>("ConstructFleetsInSystemObjective had invalid number of arguments. Needs 4, got " + attr.Length);
            result = CmdResultType.Failed;
        }

        return result;  
    }

    /// <summary>
    /// Attributes are (objectiveName, number of armies, system name); progress events reach it
    /// through HandleArmyProductionCompleted.
    /// </summary>
    private static CmdResultType cmd_constructArmiesInSystemObjective(string[] attr)
    {
        var result = CmdResultType.Finished;

        if (attr.Length == 3)
        {
            var system = GalaxyAtWarCore.planetSystems.Find(ps => ps.name == attr[2]);
            if (system != null)
            {
                int armiesToConstruct = 0;
                if (!int.TryParse(attr[1], out armiesToConstruct))
                {
                    Logger.LogError<MissionsChannel>("ConstructArmiesInSystemObjective: argument 2 was not valid, expected a number - got  '" + attr[1] + "'");
                    result = CmdResultType.Failed;
                }
                else
                {
                    ConstructArmiesInSystemObjective obj = new ConstructArmiesInSystemObjective(attr[0], system.Id, armiesToConstruct);
                    dataSet.CurrentGoal.objectives.Add(obj); 
                }
            }
            else
            {
                Logger.LogError<MissionsChannel>("ConstructArmiesInSystemObjective: Could not find system named '" + attr[2] + "'");
                result = CmdResultType.Failed;
            }
        }
        else
        {
            Logger.LogError<MissionsChannel>("ConstructArmiesInSystemObjective had invalid number of arguments. Needs 4, got " + attr.Length);
            result = CmdResultType.Failed;
        }

        return result;  
    }

    /// <summary>
    /// A missing system or a wrong argument count is only logged and the command still finishes,
    /// whereas the battle-station variant below fails the command in the same cases.
    /// </summary>
    private static CmdResultType cmd_constructKineticShieldInSystemObjective(string[] attr)
    {
        var result = CmdResultType.Finished;

        if (attr.Length == 2)
        {
            var system = GalaxyAtWarCore.planetSystems.Find(ps => ps.name == attr[1]);
            if (system != null)
            {
                ConstructKineticShieldInSystemObjective obj = new ConstructKineticShieldInSystemObjective(attr[0], system.Id);
                dataSet.CurrentGoal.objectives.Add(obj);
            }
            else
            {
                Logger.LogError<MissionsChannel>("ConstructKineticShieldInSystemObjective: Could not find system named '" + attr[1] + "'");
            }
        }
        else
        {
            Logger.LogError<MissionsChannel>("ConstructKineticShieldInSystemObjective had invalid number of arguments. Needs 2, got " + attr.Length);
        }

        return result;
    }
    
    private static CmdResultType cmd_constructBattleStationInSystemObjective(string[] attr)
    {
        var result = CmdResultType.Finished;

        if (attr.Length == 2)
        {
            var system = GalaxyAtWarCore.planetSystems.Find(ps => ps.name == attr[1]);
            if (system != null)
            {
                ConstructBattleStationInSystemObjective obj = new ConstructBattleStationInSystemObjective(attr[0], system.Id);
                dataSet.CurrentGoal.objectives.Add(obj);
            }
            else
            {
                Logger.LogError<MissionsChannel>("ConstructBattleStationInSystemObjective: Could not find system named '" + attr[1] + "'");
                result = CmdResultType.Failed;
            }
        }
        else
        {
            Logger.LogError<MissionsChannel>("ConstructBattleStationInSystemObjective had invalid number of arguments. Needs 2, got " + attr.Length);
            result = CmdResultType.Failed;
        }

        return result;    
    }

    /// <summary>
    /// Attributes are (objectiveName, fleet script name); any two-argument call adds the objective
    /// with whatever id getFleetID returns, and other argument counts are only logged.
    /// </summary>
    private static CmdResultType cmd_destroyFleetObjective(string[] attr)
    {
        var result = CmdResultType.Finished;

        if (attr.Length == 2)
        {
            int fleetId = dataSet.getFleetID(attr[1]);
            DestroyFleetObjective obj = new DestroyFleetObjective(attr[0], fleetId);
            dataSet.CurrentGoal.objectives.Add(obj);
        }
        else
        {
            Logger.LogError<MissionsChannel>("DestroyFleetObjective had invalid number of arguments. Needs 2, got " + attr.Length);
        }

        return result;
    }

    /// <summary>
    /// Attributes are (objectiveName, system name); the objective stores only the system Id.
    /// </summary>
    private static CmdResultType cmd_destroyAllEnemyFleetsAtSystemObjective(string[] attr)
    {
        var result = CmdResultType.Finished;

        if (attr.Length == 2)
        {
            var system = GalaxyAtWarCore.planetSystems.Find(ps => ps.name == attr[1]);
            if (system != null)
            {
                int sysId = system.Id;
                DestroyAllEnemyFleetsAtSystemObjective obj = new DestroyAllEnemyFleetsAtSystemObjective(attr[0], sysId);
                dataSet.CurrentGoal.objectives.Add(obj);
            }
            else
            {
                Logger.LogError<MissionsChannel>("DestroyAllEnemyFleetsAtSystem could not find system " + attr[1]);
                result = CmdResultType.Failed;
            }
        }
        else
        {
            Logger.LogError<MissionsChannel>("DestroyAllEnemyFleetsAtSystem had invalid number of arguments. Needs 2, got " + attr.Length);
            result = CmdResultType.Failed;
        }

        return result;
    }

    /// <summary>
    /// Builds a check-style objective that a Wait command can poll by its name, like the other
    /// objectives.
    /// </summary>
    private static CmdResultType cmd_systemOwnedByPlayerCheck(string[] attr)
    {
        var result = CmdResultType.Finished;

        if (attr.Length == 2)
        {
            var system = GalaxyAtWarCore.planetSystems.Find(ps => ps.name == attr[1]);
            if (system != null)
            {
                int sysId = system.Id;
                SystemOwnedByPlayerCheck obj = new SystemOwnedByPlayerCheck(attr[0], sysId);
                dataSet.CurrentGoal.objectives.Add(obj);
            }
            else
            {
                Logger.LogError<MissionsChannel>("SystemOwnedByPlayerCheck could not find system " + attr[1]);
                result = CmdResultType.Failed;
            }
        }
        else
        {
            Logger.LogError<MissionsChannel>("SystemOwnedByPlayerCheck had invalid number of arguments. Needs 2, got " + attr.Length);
            result = CmdResultType.Failed;
        }
        return result;
    }

    /// <summary>
    /// If the named fleet does not exist when this command runs, the command returns Failed at once
    /// without logging, and Service then ends the mission with ObjectiveFailed.
    /// </summary>
    private static CmdResultType cmd_fleetIsAliveCheck(string[] attr)
    {
        var result = CmdResultType.Finished;
        if (attr.Length == 2)
        {
            int fleetId = dataSet.getFleetID(attr[1]);
            if (!GalaxyAtWarObject.Exists<Fleet>(fleetId))
            {
                return CmdResultType.Failed;
            }
            FleetIsAliveCheck obj = new FleetIsAliveCheck(attr[0], fleetId);
            dataSet.CurrentGoal.objectives.Add(obj);
        }
        else
        {
            Logger.LogError<MissionsChannel>("FleetIsAliveCheck had invalid number of arguments. Needs 2, got " + attr.Length);
            result = CmdResultType.Failed;
        }
        return result;
    }

    /// <summary>
    /// Raises the finish event that matches the goal type, then moves the goal from goalStack to
    /// finishedGoals. Handlers therefore run while the goal is still current. A goal of an unknown
    /// type raises no event but is still moved.
    /// </summary>
    private static void finishGoal()
    {
        var goal = dataSet.CurrentGoal;
        switch(goal.type)
        {
            case "mission":
                if (MissionGoalFinished != null)
                    MissionGoalFinished(goal);
                break;

            case "tutorial":
            case "interactive":
                if (TutorialGoalFinished != null)
                    TutorialGoalFinished(goal);
                break;
        }

        dataSet.goalStack.Pop();
        dataSet.finishedGoals.Push(goal);
    }

    /// <summary>
    /// Returns true when a timer decides the outcome on its own, so the caller skips objective
    /// checks. The order sets the priority: an exceeded accomplish timer fails the goal even if the
    /// accomplish-and-don't-fail timer has also run out. While a check-after time is set and not
    /// yet elapsed, objectives are not evaluated at all.
    /// </summary>
    private static bool checkTimers(ref CmdResultType outcome)
    {
        if (dataSet.CurrentGoal.IsAccomplishTimerExceeded())
        {
            outcome = CmdResultType.Failed;
            return true;
        }
        if (dataSet.CurrentGoal.IsAccomplishAndDontFailTimerExceeded())
        {
            outcome = CmdResultType.Finished;
            return true;
        }
        if (dataSet.CurrentGoal.IsCheckAfterTimeSet() && !dataSet.CurrentGoal.HasCheckAfterTimeElapsed())
        {
            outcome = CmdResultType.InProgress;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Each attribute names an objective of the current goal, and each is checked on every call.
    /// One failure outweighs any number of successes: with a Success and b Failure the result is
    /// Failed. With nothing settled the command stays InProgress, unless the goal's check-after
    /// time has elapsed, which turns it into Failed.
    /// </summary>
    private static CmdResultType cmd_waitForAnyObjective(string[] attr)
    {
        CmdResultType result = CmdResultType.InProgress;
        if (checkTimers(ref result))
        {
            // An accomplish-and-don't-fail timeout counts as success, so the goal must be closed
            // here before returning.
            if (result == CmdResultType.Finished)
                finishGoal();
            return result;
        }

        int failedCount = 0;
        int passedCount = 0;
        foreach (string objName in attr)
        {
            var objective = dataSet.CurrentGoal.objectives.Find(obj => obj.name == objName);
            if (objective != null)
            {
                var check = objective.Check();
                if (check == ObjectiveResult.Failure)
                    failedCount++;
                if (check == ObjectiveResult.Success)
                    passedCount++;
            }
            else
            {
                // A name that matches no objective counts as a failure, so a typo in the script
                // fails the mission rather than waiting forever.
                Logger.LogError<MissionsChannel>("Objective '" + objName + "' was not found, and will be treated as Failed objective."); 
                failedCount++;
            }
        }

        if (failedCount > 0)
            result = CmdResultType.Failed;
        else if (passedCount > 0)
            result = CmdResultType.Finished;

        else if (dataSet.CurrentGoal.HasCheckAfterTimeElapsed())
        {
            result = CmdResultType.Failed;
            Logger.LogInfo<MissionsChannel>("WaitForAnyObjective: goal was in state InProgress, changed to Failed by CheckAferTime, which timer was exhausted.");
        }

        // A success is held back as InProgress for interactive goals and while an
        // accomplish-and-don't-fail timer is still running; in the latter case the goal completes
        // later through checkTimers once that timer is exceeded.
        if (result == CmdResultType.Finished)
        {
            if (dataSet.CurrentGoal.needsUserInput)
                result = CmdResultType.InProgress;
            if (dataSet.CurrentGoal.IsAccomplishAndDontFailTimerSet() && !dataSet.CurrentGoal.IsAccomplishAndDontFailTimerExceeded())
                result = CmdResultType.InProgress;
        }

        if (result == CmdResultType.Finished)
            finishGoal();

        return result;
    }

    /// <summary>
    /// Same flow as cmd_waitForAnyObjective, but success needs every named objective to report
    /// Success. With three names, two Success and one still pending, the result stays InProgress.
    /// With no names at all, passedCount 0 equals attr.Length 0, so the command finishes at once
    /// unless a timer intervenes.
    /// </summary>
    private static CmdResultType cmd_waitForAllObjectives(string[] attr)
    {
        var result = CmdResultType.InProgress;
        if (checkTimers(ref result))
        {
            if (result == CmdResultType.Finished)
                finishGoal();
            return result;
        }

        int failedCount = 0;
        int passedCount = 0;
        foreach (string objName in attr)
        {
            var objective = dataSet.CurrentGoal.objectives.Find(obj => obj.name == objName);
            if (objective != null)
            {
                var check = objective.Check();
                if (check == ObjectiveResult.Failure)
                    failedCount++;
                if (check == ObjectiveResult.Success)
                    passedCount++;
            }
            else
            {
                Logger.LogError<MissionsChannel>("Objective '" + objName + "' was not found, and will be treated as Failed objective."); 
                failedCount++;
            }
        }

        if (failedCount > 0)
            result = CmdResultType.Failed;
        else if (passedCount == attr.Length)
            result = CmdResultType.Finished;

        else if (dataSet.CurrentGoal.HasCheckAfterTimeElapsed())
        {
            result = CmdResultType.Failed;
            Logger.LogInfo<MissionsChannel>("WaitForAnyObjective: goal was in state InProgress, changed to Failed by CheckAferTime, which timer was exhausted.");
        }

        if (result == CmdResultType.Finished)
        {
            if (dataSet.CurrentGoal.needsUserInput)
                result = CmdResultType.InProgress;
            if (dataSet.CurrentGoal.IsAccomplishAndDontFailTimerSet() && !dataSet.CurrentGoal.IsAccomplishAndDontFailTimerExceeded())
                result = CmdResultType.InProgress;
        }

        if (result == CmdResultType.Finished)
            finishGoal();

        return result;
    }
  
    /// <summary>
    /// Compares the current goal's timeInGoal, which Service advances, with attr[0]. This command
    /// does not finish the goal; it only holds the script until the time is reached. float.Parse
    /// throws on text that is not a number.
    /// </summary>
    private static CmdResultType cmd_waitForSeconds(string[] attr)
    {
        var result = CmdResultType.InProgress;
        if (attr.Length >= 0)
        {
            float sec = float.Parse(attr[0]);
            if (dataSet.CurrentGoal.timeInGoal >= sec)
                result = CmdResultType.Finished;
        }

        return result;
    }

    /// <summary>
    /// Stores the limit on the current goal only when it is a "mission" goal. Every path returns
    /// Finished, so a malformed timer line is logged and skipped rather than failing the mission.
    /// </summary>
    private static CmdResultType cmd_accomplishInTime(string[] attr)
    {
        CmdResultType result = CmdResultType.Finished;

        if (attr.Length == 1)
        {
            int seconds = 0;
            if (int.TryParse(attr[0], out seconds) == true)
            {
                if (dataSet.CurrentGoal.type == "mission")
                    dataSet.CurrentGoal.accomplishInTime = seconds;
                else
                    Logger.LogError<MissionsChannel>("AccomplishInTime: only mission goals can have timers set.");
            }
            else
                Logger.LogError<MissionsChannel>("AccomplishInTime: invalid argument, expected a number - got " + attr[0]);
        }
        else
            Logger.LogError<MissionsChannel>("AccomplishInTime: invalid number of arguments, expected 1 - got " + attr.Length);

        return result;
    }


    /// <summary>
    /// Stores the limit that checkTimers later reads through IsAccomplishAndDontFailTimerExceeded;
    /// as with AccomplishInTime, bad input is logged and the script continues.
    /// </summary>
    private static CmdResultType cmd_accomplishAndDontFailInTime(string[] attr)
    {
        CmdResultType result = CmdResultType.Finished;

        if (attr.Length == 1)
        {
            int seconds = 0;
            if (int.TryParse(attr[0], out seconds) == true)
            {
                if (dataSet.CurrentGoal.type == "mission")
                    dataSet.CurrentGoal.accomplishAndDontFailTime = seconds;
                else
                    Logger.LogError<MissionsChannel>("AccomplishAndDontFailInTime: only mission goals can have timers set.");
            }
            else
                Logger.LogError<MissionsChannel>("AccomplishAndDontFailInTime: invalid argument, expected a number - got " + attr[0]);
        }
        else
            Logger.LogError<MissionsChannel>("AccomplishAndDontFailInTime: invalid number of arguments, expected 1 - got " + attr.Length);

        return result;        
    }

    /// <summary>
    /// Stores checkInTime on mission goals only; the log text uses the name SetWaitDuration, while
    /// the script command is registered as CheckInTime.
    /// </summary>
    private static CmdResultType cmd_checkInTime(string[] attr)
    {
        CmdResultType result = CmdResultType.Finished;

        if (attr.Length == 1)
        {
            int seconds = 0;
            if (int.TryParse(attr[0], out seconds) == true)
            {
                if (dataSet.CurrentGoal.type == "mission")
                    dataSet.CurrentGoal.checkInTime = seconds;
                else
                    Logger.LogError<MissionsChannel>("SetWaitDuration: only mission goals can have timers set.");
            }
            else
                Logger.LogError<MissionsChannel>("SetWaitDuration: invalid argument, expected a number - got " + attr[0]); 
        }
        else
            Logger.LogError<MissionsChannel>("SetWaitDuration: invalid number of arguments, expected 1 - got " + attr.Length);

        return result;
    }

    /// <summary>
    /// Extra attributes beyond the first are ignored; with none, the command fails and so ends the
    /// mission.
    /// </summary>
    private static CmdResultType cmd_signal(string[] attr)
    {
        var result = CmdResultType.InProgress;
        if (attr.Length >= 1)
        {
            Signal(attr[0], 0);
            result = CmdResultType.Finished;
        }
        else
        {
            Logger.LogError<MissionsChannel>("Signal: incorrect argument count, should be 1 - got: " + attr.Length); 
            result = CmdResultType.Failed;
        }
        return result;
    }

    /// <summary>
    /// The delay is stored in the current goal's scheduledSignals, and Service fires it once that
    /// goal's timeInGoal is greater than the delay. The count starts when the goal begins, not when
    /// this command runs: DelayedSignal(x, 5) issued 3 seconds into a goal fires about 2 seconds
    /// later.
    /// </summary>
    private static CmdResultType cmd_delayedSignal(string[] attr)
    {
        var result = CmdResultType.InProgress;
        if (attr.Length == 2)
        {
            string name = attr[0];
            int delayTime = 0;
            if (int.TryParse(attr[1], out delayTime))
            {
                Signal(name, delayTime);
                result = CmdResultType.Finished;
            }
            else
            {
                Logger.LogError<MissionsChannel>("DelayedSignal: invalid argument, expected number - got " + attr[1]); 
                result = CmdResultType.Failed;
            }
        }
        else
        {
            Logger.LogError<MissionsChannel>("DelayedSignal: incorrect argument count, should be 2 - got: " + attr.Length); 
            result = CmdResultType.Failed;
        }
        return result;
    }

    /// <summary>
    /// Attributes are (system name, script name). Binds the local human actor's fleet group at that
    /// system to the script name, and a later pick under the same name replaces the earlier
    /// binding. Every path returns Finished, including too few arguments.
    /// </summary>
    private static CmdResultType cmd_pickFriendlyFleetGroupAtSystem(string[] attr)
    {
        var result = CmdResultType.Finished;
        if (attr.Length >= 2)
        {
            var system = GalaxyAtWarCore.planetSystems.Find(ps => ps.name == attr[0]);
            if (system != null)
            {
                if (system.fleetGroups.ContainsKey(GalaxyAtWarClient.LocalHumanActorID))
                {
                    var pair = system.fleetGroups[GalaxyAtWarClient.LocalHumanActorID];
                    if (dataSet.fleetGroups.ContainsKey(attr[1]))
                        dataSet.fleetGroups[attr[1]] = pair.Id;
                    else
                        dataSet.fleetGroups.Add(attr[1], pair.Id);
                }
                else
                {
                    Logger.LogError<MissionsChannel>("PickFriendlyFleetGroupAtSystem: There is no friendly fleet group at system " + attr[0]);
                }
            }
            else
            {
                Logger.LogError<MissionsChannel>("PickFriendlyFleetGroupAtSystem: Could not find system named '" + attr[0] + "'");
            }
        }
        return result;
    }

    /// <summary>
    /// Attributes are (system name, type filter, script name[, index]). The index counts only
    /// fleets that pass the filter, in the order GetFleets returns them. Example: fleets battle A,
    /// siege B, battle C with filter "battle" and index 1 give C. Errors are only logged, and the
    /// command always finishes.
    /// </summary>
    private static CmdResultType cmd_pickFriendlyFleetAtSystem(string[] attr)
    {
        var result = CmdResultType.Finished;
        if (attr.Length >= 3)
        {
            var system = GalaxyAtWarCore.planetSystems.Find(ps => ps.name == attr[0]);
            if (system != null)
            {
                if (system.fleetGroups.ContainsKey(GalaxyAtWarClient.LocalHumanActorID))
                {
                    var fleetGrp = system.fleetGroups[GalaxyAtWarClient.LocalHumanActorID];

                    EFleetType type = EFleetType.Battle;
                    // A type string not listed leaves type as Battle with any false, so it behaves
                    // like "battle".
                    switch (attr[1])
                    {
                        case "battle":
                            type = EFleetType.Battle;
                            break;
                        case "siege":
                            type = EFleetType.Siege;
                            break;
                        case "invasion":
                            type = EFleetType.Invasion; 
                            break;
                        case "any":
                            break;
                    }
                    bool any = attr[1] == "any";
                    var availableFleets = fleetGrp.GetFleets().Where(f => f.FleetType == type || any);
                    int index = 0;
                    if (attr.Length >= 4)
                        int.TryParse(attr[3], out index);
                    if (availableFleets.Count() > 0)
                    {
                        if (index < availableFleets.Count())
                        {
                            var fleet = availableFleets.ElementAt(index);

                            if (dataSet.fleets.ContainsKey(attr[2]))
                                dataSet.fleets[attr[2]] = fleet.Id;
                            else
                                dataSet.fleets.Add(attr[2], fleet.Id);
                        }
                        else
                        {
                            Logger.LogError<MissionsChannel>("Invalid index when trying to pick a fleet (" + index + "), when there are only + " + availableFleets.Count() + " fleets at system " + attr[0] );
                        }
                    }
                    else
                    {   
                        Logger.LogError<MissionsChannel>("No fleet of type " + attr[1] + " at system " + attr[0]);
                    }
                }
                else
                {
                    Logger.LogError<MissionsChannel>("There is no friendly fleet group at system " + attr[0]);
                }
            }
            else
            {
                Logger.LogError<MissionsChannel>("DestroySystemObjective: Could not find system named '" + attr[0] + "'");
            }
        }
        return result;
    }

    /// <summary>
    /// Attributes are (system name, type filter, script name). Picks the first fleet of the first
    /// actor at the system that is neither the local human nor Neutral. The fleet goes into the
    /// same dataSet.fleets map that friendly picks use.
    /// </summary>
    private static CmdResultType cmd_pickHostileFleetAtSystem(string[] attr)
    {
        CmdResultType result = CmdResultType.Finished;
        if (attr.Length >= 3)
        {
            var system = GalaxyAtWarCore.planetSystems.Find(ps => ps.name == attr[0]);
            if (system != null)
            {
                // Select hostile actorId
                ActorId hostile = ActorId.Neutral;
                // Walks fleetGroups in its enumeration order and stops at the first qualifying
                // actor, so with several hostile actors present only one of them is considered.
                for (int i = 0; i < system.fleetGroups.Count; i++)
                {
                    if (system.fleetGroups.ElementAt(i).Key != GalaxyAtWarClient.LocalHumanActorID)
                    {
                        if (system.fleetGroups.ElementAt(i).Key != ActorId.Neutral)
                        {
                            hostile = system.fleetGroups.ElementAt(i).Key;
                            break;
                        }
                    }
                }
                // When no other actor has a group here, hostile is still Neutral, so a neutral
                // group at the system, if there is one, is the one searched.
                if (system.fleetGroups.ContainsKey(hostile))
                {
                    var fleetGrp = system.fleetGroups[hostile];

                    EFleetType type = EFleetType.Battle;
                    switch (attr[1])
                    {
                        case "battle":
                            type = EFleetType.Battle;
                            break;
                        case "siege":
                            type = EFleetType.Siege;
                            break;
                        case "invasion":
                            type = EFleetType.Invasion; 
                            break;
                        case "any":
                            break;
                    }
                    bool any = attr[1] == "any";
                    var availableFleets = fleetGrp.GetFleets().Where(f => f.FleetType == type || any);
                    if (availableFleets.Count() > 0)
                    {
                        var fleet = availableFleets.First();

                        if (dataSet.fleets.ContainsKey(attr[2]))
                            dataSet.fleets[attr[2]] = fleet.Id;
                        else
                            dataSet.fleets.Add(attr[2], fleet.Id);
                    }
                    else
                    {   
                        Logger.LogError<MissionsChannel>("No fleet of type " + attr[1] + " at system " + attr[0]);
                    }
                }
                else
                {
                    Logger.LogError<MissionsChannel>("There is no hostile fleet group at system " + attr[0]);
                }
            }
            else
            {
                Logger.LogError<MissionsChannel>("DestroySystemObjective: Could not find system named '" + attr[0] + "'");
            }
        }
        return result;
    }

    /// <summary>
    /// Optional-objective commands share one pattern: parse attr[0] as an integer and register the
    /// objective. On a parse failure they only warn, and they always return Finished so the main
    /// script continues. attr[0] is indexed without a length check.
    /// </summary>
    private static CmdResultType cmd_loseAtMostFleetsCount(string[] attr)
    {
        int fleetsCount = 0;
        if (int.TryParse(attr[0], out fleetsCount))
        {
            RegisterOptionalObjective(new LoseAtMostFleetsCountObjective(fleetsCount));
        }
        else
        {
            Logger.LogWarning<MissionsChannel>("LoseAtMostFleetsCountObjective: Could not parse argument 1, expected a number - got " + attr[0]);
        } 
        return CmdResultType.Finished;
    }

    private static CmdResultType cmd_loseAtMostSystemsCount(string[] attr)
    {
        int systemsCount = 0;
        if (int.TryParse(attr[0], out systemsCount))
        {
            RegisterOptionalObjective(new LoseAtMostSystemsCountObjective(systemsCount));
        }
        else
        {
            Logger.LogWarning<MissionsChannel>("LoseAtMostSystemsCountObjective: Could not parse argument 1, expected a number - got " + attr[0]);
        } 
        return CmdResultType.Finished;
    }

    private static CmdResultType cmd_finishMissionInLessThanMinutes(string[] attr)
    {
        int minutes = 0;
        if (int.TryParse(attr[0], out minutes))
        {
            RegisterOptionalObjective(new FinishMissionInLessThanMinutesObjective(minutes));
        }
        else
        {
            Logger.LogWarning<MissionsChannel>("FinishMissionInLessThanMinutesObjective: Could not parse argument 1, expected a number - got " + attr[0]);
        } 
        return CmdResultType.Finished;
    }

    /// <summary>
    /// Passes the whole attribute array to the objective, so every attribute is taken as an allowed
    /// system name.
    /// </summary>
    private static CmdResultType cmd_conquerOnlyTheseSystems(string[] attr)
    {
        RegisterOptionalObjective(new ConquerOnlyTheseSystemsObjective(attr));
        return CmdResultType.Finished;
    }

    private static CmdResultType cmd_conquerAtLeastSystemsCount(string[] attr)
    {
        int count = 0;
        if (int.TryParse(attr[0], out count))
        {
            RegisterOptionalObjective(new ConquerAtLeastSystemsCountObjective(count));
        }
        else
        {
            Logger.LogWarning<MissionsChannel>("ConquerAtLeastSystemsCountObjective: Could not parse argument 1, expected a number - got " + attr[0]);
        }
        return CmdResultType.Finished;
    }

    private static CmdResultType cmd_loseAtMostTransportsCount(string[] attr)
    {
        int count = 0;
        if (int.TryParse(attr[0], out count))
        {
            RegisterOptionalObjective(new LoseAtMostTransportsCountObjective(count)); 
        }
        else
        {
            Logger.LogWarning<MissionsChannel>("LoseAtMostTransportsCountObjective: Could not parse argument 1, expected a number - got " + attr[0]);
        }
        return CmdResultType.Finished;
    }

    private static CmdResultType cmd_finishWithAtLeastSystemsCount(string[] attr)
    {
        int count = 0;
        if (int.TryParse(attr[0], out count))
        {
            RegisterOptionalObjective(new FinishWithAtLeastSystemsCountObjective(count));
        }
        else
        {
            Logger.LogWarning<MissionsChannel>("FinishWithAtLeastSystemsCountObjective: Could not parse argument 1, expected a number - got " + attr[0]);
        }
        return CmdResultType.Finished;
    }

    private static CmdResultType cmd_produceAtMostFleetsCount(string[] attr)
    {
        int count = 0;
        if (int.TryParse(attr[0], out count))
        {
            RegisterOptionalObjective(new ProduceAtMostFleetsCountObjective(count));
        }
        else
        {
            Logger.LogWarning<MissionsChannel>("ProduceAtMostFleetsCountObjective: Could not parse argument 1, expected a number - got " + attr[0]);
        }        
        return CmdResultType.Finished;
    }

    private static CmdResultType cmd_denyEnemyAtLeastSystemsCount(string[] attr)
    {
        int count = 0;
        if (int.TryParse(attr[0], out count))
        {
            RegisterOptionalObjective(new DenyEnemyAtLeastSystemsCount(count));
        }
        else
        {
            Logger.LogWarning<MissionsChannel>("DenyEnemyAtLeastSystemsCount: Could not parse argument 1, expected a number - got " + attr[0]);
        }
        return CmdResultType.Finished;
    }

    /// <summary>
    /// Reads the global game timer, which Cleanup does not reset, so the value is not measured from
    /// the start of the mission.
    /// </summary>
    public static float MissionTime
    {
        get {
            return GalaxyAtWarTimer.time;
        }
    }

    public static string MissionName
    {
        get {
            return missionName;
        }
    }

    /// <summary>
    /// Resets the per-mission fields and builds the command table again. The PlanetSystem event
    /// subscriptions are not touched here; only Dispose removes them. failReason and cmdState also
    /// keep their old values until EndMission and Service overwrite them.
    /// </summary>
    private static void Cleanup()
    {
        currentScenario = null;
        dataSet = null;
        missionName = null;
        currentCommand = 0;
        missionActive = false;
        missionAccomplished = false;
        commandBlueprints = new List<CommandBlueprint>();
        optionalObjectives = new List<OptionalObjective>();
        InitCmdPlayers();
    }

    /// <summary>
    /// Unsubscribes only when IsRunning, because the handlers are added in InitializeMission, which
    /// also sets currentScenario. Afterwards it clears only the accomplished and failed listeners;
    /// the goal and optional-objective events keep their subscribers.
    /// </summary>
    public static void Dispose()
    {
        if (IsRunning())
        {
            PlanetSystem.FleetProductionCompleted -= HandleFleetProductionCompleted;
            PlanetSystem.ArmyProductionCompleted -= HandleArmyProductionCompleted;
            PlanetSystem.BattleStationCreated -= HandleBattleStationCreated;
            PlanetSystem.KineticShieldCreated -= HandleKineticShieldCreated;
        }

        Cleanup();

        MissionAccomplishedEvent = null;
        MissionFailedEvent = null;
    }

    /// <summary>
    /// Calling this again without Dispose in between adds the four PlanetSystem handlers a second
    /// time, because Cleanup does not remove them. The mission is active as soon as this returns. A
    /// failed opponent parse only produces a warning.
    /// </summary>
    public static void InitializeMission(string _missionName, string scenarioScript, string opponentScript)
    {
        Cleanup();

        // Writes the entire scenario script to the missions log channel.
        Logger.LogInfo<MissionsChannel>(scenarioScript);
        missionName = _missionName;

        string[][] parsedScript = ParseScript(scenarioScript);
        currentScenario = new Scenario();
        currentScenario.Parse(parsedScript);
        dataSet = new ScenarioDataSet();
        missionActive = true;
        missionAccomplished = false;

        string[][] parsedOpponent = ParseScript(opponentScript);
        if (!AIManager.ParseMissionOpponent(parsedOpponent))
        {
            Logger.LogWarning<MissionsChannel>("Could not parse opponent script.");
        }

        PlanetSystem.FleetProductionCompleted += HandleFleetProductionCompleted;
        PlanetSystem.ArmyProductionCompleted += HandleArmyProductionCompleted;
        PlanetSystem.BattleStationCreated += HandleBattleStationCreated;
        PlanetSystem.KineticShieldCreated += HandleKineticShieldCreated;
    }

    /// <summary>
    /// Splits on '\n' and keeps only lines that ParseLine turns into at least one token. Comment
    /// lines and blank lines are dropped, so output rows do not line up with source line numbers.
    /// ParseLine runs twice per line, once to size the array and once to fill it, so both passes
    /// must agree.
    /// </summary>
    public static string[][] ParseScript(string input)
    {  
        string[] lines = input.Split(new char[] {'\n'}, System.StringSplitOptions.RemoveEmptyEntries);

        int Size = lines.Select(l => ParseLine(l)).Count(p => p != null && p.Count() > 0);
        string[][] output = new string[Size][];

        int i = 0;
        foreach (var l in lines)
        {
            var parsedLine = ParseLine(l);
            if (parsedLine != null)
            {
                if (parsedLine.Count() > 0)
                {
                    output[i++] = parsedLine;
                }
            }
        }
        return output;
    }

    /// <summary>
    /// Tokenises one script line. A line whose first non-space text is "//" returns null. Comma,
    /// parentheses and pipe split tokens outside double quotes, and each token is trimmed of tabs,
    /// spaces, quotes and semicolons. Example: BeginGoal("mission", "Take", "Capture it"); gives
    /// BeginGoal, mission, Take, Capture it; the trailing ";" trims to nothing and is dropped.
    /// </summary>
    public static string[] ParseLine(string l)
    {
        if (l.TrimStart(' ').StartsWith("//"))
            return null;

        System.Collections.Generic.List<string> output = new System.Collections.Generic.List<string>();
        int previous = 0;
        bool strMode = false;

        char[] STR = {',', '(', ')', '|'};
        char[] RMCH = {'\t',' ', '\"', ';'};
        
        // A line made only of tabs, spaces, quotes and semicolons counts as blank and yields null,
        // the same as a comment line.
        if (l.Trim(RMCH).Length == 0)
            return null;

        for (int i = 0; i < l.Length; i++)
        {
            // A backslash makes the loop skip the next character, so an escaped quote or separator
            // neither toggles quoting nor splits; the backslash itself stays in the token text.
            if (l[i] == '\\')
                i++;

            else if (l[i] == '\"' && strMode == false)
                strMode = true;

            else if (l[i] == '\"' && strMode == true)
                strMode = false;

            else if (strMode == false && System.Array.Exists(STR, cc => cc == l[i]))
            {
                string element = l.Substring(previous, i - previous).Trim(RMCH);
                if (!string.IsNullOrEmpty(element))
                    output.Add(element);
                previous = i + 1;
            }
        }

        // The text after the last separator becomes a final token if anything is left after
        // trimming, so a command with no parentheses yields a single token.
        string last = l.Substring(previous).Trim(RMCH);
        if (last != string.Empty)
            output.Add(last);

        return output.ToArray();
    }

    public static bool IsRunning()
    {
        return currentScenario != null;
    }

    public static bool IsMissionActive()
    {   
        return missionActive;
    }

    /// <summary>
    /// Only the objectives of the goal on top of the stack are asked; objectives of goals lower in
    /// the stack are ignored. The answer is false before InitializeMission and after EndMission.
    /// </summary>
    public static bool IsObjectiveContext(int objectId)
    {
        if (!IsRunning())
            return false;

        if (!IsMissionActive())
            return false;

        MissionGoal goal = dataSet.CurrentGoal;
        if (goal == null)
            return false;
        
        foreach (var o in goal.objectives)
        {
            if (o.IsPresentInContext(objectId))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Registration and the NewOptionalObjective event happen together: a rejected fourth objective
    /// raises no event and is never checked by Service or EndMission.
    /// </summary>
    public static void RegisterOptionalObjective(OptionalObjective obj)
    {
        if (optionalObjectives.Count >= MAX_OPTIONAL_OBJECTIVES)
        {
            Logger.LogWarning<MissionsChannel>("Trying to register optional objective '" + obj.GetCaption() + "', but "
                + optionalObjectives.Count.ToString() + " objectives has already been registered.");
            return;
        }
        else
            optionalObjectives.Add(obj);

        if (NewOptionalObjective != null)
            NewOptionalObjective(obj);
    }

    /// <summary>
    /// A delay of 0 calls SignalEvent at once and is lost if no handler is attached. Any other
    /// delay is queued on the current goal, so it needs a goal to exist and fires only while that
    /// goal is still on the stack when Service runs.
    /// </summary>
    public static void Signal(string signalName, int delay = 0)
    {
        if (delay == 0)
        {
            if (SignalEvent != null)
            {
                SignalEvent(signalName);
            }
        }
        else
        {
            dataSet.CurrentGoal.scheduledSignals.Add(signalName, delay);
        }
    }

    private static void SetFailReason(FailReason reason)
    {
        failReason = reason;
    }

    /// <summary>
    /// True only after the mission has ended through EndMission with success; while a mission is
    /// active this is always false.
    /// </summary>
    public static bool Success
    {
        get {
            // A local constant compared with missionAccomplished, so the test is the same as
            // requiring missionAccomplished to be true.
            bool accomplished = true;
            return !missionActive && failReason == FailReason.None && missionAccomplished == accomplished;
        }
    }

    public static FailReason FailureReason
    {
        get {
            return failReason;
        }
    }

    public static void FailMission(FailReason reason)
    {
        // The false argument marks failure, which raises MissionFailedEvent and leaves Success
        // false.
        EndMission(false /* <= failed! */, reason);
    }

    public static void AccomplishMission()
    {
        EndMission(true, FailReason.None);
    }

    /// <summary>
    /// Sets the outcome flags before raising the event, so handlers can read Success and
    /// FailureReason. Optional results are cached after the event, so handlers still see the values
    /// from the last Service pass. Nothing stops it from being called again after a mission has
    /// ended.
    /// </summary>
    private static void EndMission(bool success, FailReason reason)
    {
        missionAccomplished = success; 
        missionActive = false;
        SetFailReason(reason);
        if (success && MissionAccomplishedEvent != null)
            MissionAccomplishedEvent();
        if (!success && MissionFailedEvent != null)
            MissionFailedEvent();

        foreach (var objective in optionalObjectives)
        {
            ObjectiveResult result = objective.Check();
            objective.CacheResult(result);
        }
    }

    /// <summary>
    /// InitializeMission already sets missionActive, so this only matters after something has set
    /// it false, for example EndMission.
    /// </summary>
    public static void StartMission()
    {
        if (!missionActive)
            missionActive = true;
    }

    /// <summary>
    /// None is 0, the default value, and Success requires failReason to equal None.
    /// </summary>
    public enum FailReason
    {
        None = 0,
        OutOfTime,
        HubLost,
        ObjectiveFailed,
        UserRequest
    }

    /// <summary>
    /// Called once per update. It refreshes the cached optional results, applies the debug flags,
    /// then runs commands in order. Commands that finish let the loop go straight on to the next
    /// one in the same call. The loop stops at the first InProgress result, at a failure, or when
    /// the script ends.
    /// </summary>
    public static void Service()
    {
        if (!missionActive)
            return;

        foreach (var objective in optionalObjectives)
        {
            ObjectiveResult result = objective.Check();
            objective.CacheResult(result);
        }

        if (GalaxyAtWarDebug.AccomplishMission)
        {
            // Moving the index to the end makes the loop below end the mission as accomplished,
            // without running the remaining commands.
            currentCommand = currentScenario.scenario.Length;
            GalaxyAtWarDebug.AccomplishMission = false;
        }

        if (GalaxyAtWarDebug.FailMission)
        {
            GalaxyAtWarDebug.FailMission = false;
            EndMission(false, FailReason.ObjectiveFailed);
            return;
        }

        do 
        {
            if (currentCommand == currentScenario.scenario.Length)
            {
                EndMission(true, FailReason.None);
                break;
            }

            ScenarioCommand cmd = currentScenario.scenario[currentCommand];

            // Marks the start of a fresh command after the previous one completed; the state is
            // otherwise only read by the loop condition.
            if (cmdState == CommandState.Completed)
            {
                cmdState = CommandState.Started;
            }

            var blueEnum = commandBlueprints.Where(c => c.name == cmd.name);
            if (blueEnum.Count() == 0)
            {
                Logger.LogError<MissionsChannel>("Unrecognized command " + cmd.name + ". Skipping...");
                // continue goes to the while test, so after skipping an unknown command the loop
                // carries on only if cmdState is not InProgress; otherwise the next command runs
                // on the following Service call.
                currentCommand++; 
                continue;
            }
            CommandBlueprint blueprint = blueEnum.First();
            // The handler receives the parsed attributes without the command name, which is why
            // each handler starts indexing at attr[0].
            CmdResultType outcome = blueprint.commandRef(cmd.attr);

            // Time is added to every goal on the stack, not just the current one, on each pass
            // through the loop, so scheduled signals of goals lower in the stack keep counting.
            foreach (var _goal in dataSet.goalStack)
            {
                _goal.timeInGoal += GalaxyAtWarTimer.deltaTime;

                // A signal fires on the first pass where its delay is strictly below timeInGoal.
                // The names are copied to an array first, because the loop below removes entries
                // from the same collection.
                string[] signals =_goal.scheduledSignals.Where(signalPair => signalPair.Value < _goal.timeInGoal).Select(signalPair => signalPair.Key).ToArray();

                for (int i = 0; i < signals.Length; i++)
                {
                    Signal(signals[i], 0);
                    _goal.scheduledSignals.Remove(signals[i]);
                }
            }

            switch (outcome)
            {
                case CmdResultType.InProgress:
                    cmdState = CommandState.InProgress;
                    break;

                case CmdResultType.Finished:
                    cmdState = CommandState.Completed;
                    currentCommand++;
                    break;

                // Any failing command, including a bad argument to an objective command, ends the
                // whole mission with ObjectiveFailed.
                case CmdResultType.Failed:
                    Logger.LogInfo<MissionsChannel>("Mission failed at command " + cmd.name);
                    cmdState = CommandState.Failed;
                    EndMission(false, FailReason.ObjectiveFailed);
                    return;
            }
        }
        while (cmdState != CommandState.InProgress);
    }

     /// <summary>
     /// Lists finished mission goals as accomplished, then open mission goals from the stack as not
     /// accomplished. Tutorial and interactive goals are left out of both.
     /// </summary>
     public static List<GoalPresentationInfo> GetMissionGoalsPresentationInfo()
    {
        List<GoalPresentationInfo> result = new List<GoalPresentationInfo>();

        foreach (var finished in dataSet.finishedGoals)
        {
            if (finished.type == "mission")
            {
                GoalPresentationInfo info = new GoalPresentationInfo();
                info.caption = finished.shortName;
                info.accomplished = true;
                result.Add(info);
            }
        }

        foreach (var goal in dataSet.goalStack)
        {
            if (goal.type == "mission")
            {
                GoalPresentationInfo info = new GoalPresentationInfo();
                info.caption = goal.shortName;
                info.accomplished = false;
                result.Add(info);
            }
        }

        return result;
    }

    /// <summary>
    /// Calls Check live on each objective instead of using the cached result, so the list reflects
    /// the present game state even after the mission has ended.
    /// </summary>
    public static List<GoalPresentationInfo> GetOptionalGoalsPresentationInfo()
    {
        List<GoalPresentationInfo> result = new List<GoalPresentationInfo>();

        foreach (var optObj in optionalObjectives)
        {
            GoalPresentationInfo info = new GoalPresentationInfo();
            info.caption = optObj.GetCaption();
            info.accomplished = optObj.Check() == ObjectiveResult.Success;
            result.Add(info);
        }

        return result;
    }

    /// <summary>
    /// Production events reach only the objectives of the current goal, so an objective in a goal
    /// lower in the stack misses any production that happens while a nested goal is active.
    /// </summary>
    private static void HandleFleetProductionCompleted(PlanetSystem system, Fleet fleet)
    {
        foreach(var so in dataSet.CurrentGoal.objectives)
        {
            so.HandleFleetProducedInSystem(system, fleet);
        }
    }
    
    private static void HandleArmyProductionCompleted(PlanetSystem system, Army army)
    {
        foreach(var so in dataSet.CurrentGoal.objectives)
        {
            so.HandleArmyProducedInSystem(system, army);
        }
    }

    private static void HandleKineticShieldCreated(PlanetSystem system)
    {
        foreach(var so in dataSet.CurrentGoal.objectives)
        {
            so.HandleKineticShieldsProducedInSystem(system);
        }
    }
    
    private static void HandleBattleStationCreated(PlanetSystem system)
    {
        foreach(var so in dataSet.CurrentGoal.objectives)
        {
            so.HandleBattleStationProducedInSystem(system);
        }
    }
}

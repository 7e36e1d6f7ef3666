/*
 * Provides the game's AI layer: static queries that bots use to inspect planet systems and fleet
 * groups, path and travel-time helpers, a difficulty descriptor, and AIManager, which runs the
 * bots. InitializeAIs must run first, because it scans for bot classes and records their
 * difficulty levels. Start then creates one bot per non-human, non-neutral actor and routes fleet
 * creation and destruction events to the owning bot. Service ticks the bots and hands queued
 * mission behaviors to a single bot, and Dispose unsubscribes the events. Mission opponent scripts
 * are parsed line by line into those queued behaviors.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

public static class AIInterface
{
    /// <summary>
    /// Sums fleets over every actor's fleet group in the system; groups holding 2 and 3 fleets give
    /// 5, and a system with no fleet groups gives 0.
    /// </summary>
    public static int GetPlanetSystemTotalFleetCount(PlanetSystem system)
    {
        int totalFleetCount = 0;
        foreach(KeyValuePair<ActorId,FleetGroup> keyValuePair in system.fleetGroups)
        {
            totalFleetCount += keyValuePair.Value.Fleets.Length;
        }
        return totalFleetCount;
    }
    /// <summary>
    /// Same sum as above, but the fleet group keyed by the excepted actor is skipped.
    /// </summary>
    public static int GetPlanetSystemTotalFleetCountExceptActor(PlanetSystem system, ActorId exception)
    {
        int totalFleetCount = 0;
        foreach(KeyValuePair<ActorId,FleetGroup> keyValuePair in system.fleetGroups)
        {
            if(keyValuePair.Key == exception) continue;
            totalFleetCount += keyValuePair.Value.Fleets.Length;
        }
        return totalFleetCount;
    }
    /// <summary>
    /// productionType is stored as an int, so each enum value is cast before comparing. With no
    /// current task the system counts as not producing defences.
    /// </summary>
    public static bool GetIsSystemProducingDefences(PlanetSystem system)
    {
        if(system.currentProductionTask != null)
        {
            return 
            system.currentProductionTask.productionType == (int)ProductionTask.ProductionType.ConstructKineticShield
            ||
            system.currentProductionTask.productionType == (int)ProductionTask.ProductionType.ConstructBattleStation
            ||
            system.currentProductionTask.productionType == (int)ProductionTask.ProductionType.RecruitTroops;
        }
        return false;
    }
    /// <summary>
    /// A system with no invasion is never reported as invaded.
    /// </summary>
    public static bool GetIsPlanetSystemBeingInvadedByActor(PlanetSystem system, ActorId actor)
    {
        if(system.invasion == null) return false;
        return system.invasion.attackerId == actor;
    }
    /// <summary>
    /// Counts one per fleet of every other actor present, without checking whether that actor is
    /// hostile, then adds 3 each for a battle station and a kinetic shield. Example: groups of 2
    /// and 1 fleets plus both defences give 3 + 3 + 3 = 9.
    /// </summary>
    public static int GetFleetCountNeededToDestroyDefendersInSystem(PlanetSystem system, ActorId actor)
    {
        int fleetNeeded = 0;
        foreach(KeyValuePair<ActorId,FleetGroup> keyValuePair in system.fleetGroups)
        {
            if(keyValuePair.Key == actor) continue;
            fleetNeeded += keyValuePair.Value.Fleets.Length;
        }
        if(system.hasBattleStation) fleetNeeded += 3;
        if(system.hasKineticShield) fleetNeeded += 3;
        return fleetNeeded;
    }
    /// <summary>
    /// Fleets holds ints, so it is matched against the id list by value. The scan returns at the
    /// first match, and an empty group gives false.
    /// </summary>
    public static bool GetFleetGroupContainsAnyFleetFromTheList(FleetGroup fleetGroup, IEnumerable<int> list)
    {
        for(int i=0; i<fleetGroup.Fleets.Length; i++)
        {
            if(list.Contains(fleetGroup.Fleets[i])) return true;
        }
        return false;
    }
    /// <summary>
    /// A homeSystemId of -1 means the group has no home system; it is then treated as not in
    /// battle.
    /// </summary>
    public static bool GetIsFleetGroupInBattle(FleetGroup fleetGroup)
    {
        if(fleetGroup.homeSystemId == -1) return false;
        PlanetSystem homeSystem = GalaxyAtWarObject.GetById<PlanetSystem>(fleetGroup.homeSystemId);
        return homeSystem.battle != null;
    }
    /// <summary>
    /// Same -1 guard as above; otherwise the group's home system type decides the result.
    /// </summary>
    public static bool GetIsFleetGroupInRepairYard(FleetGroup fleetGroup)
    {
        if(fleetGroup.homeSystemId == -1) return false;
        PlanetSystem homeSystem = GalaxyAtWarObject.GetById<PlanetSystem>(fleetGroup.homeSystemId);
        return homeSystem.systemType == PlanetSystemType.RepairYard;
    }
    /// <summary>
    /// A fleet without a group is reported as not in orbit.
    /// </summary>
    public static bool GetIsFleetInOrbit(Fleet fleet)
    {
        if(fleet.myFleetGroup == null) return false;
        return fleet.myFleetGroup.IsInOrbit();
    }
    /// <summary>
    /// Friendly means the group and its home system have the same owner.
    /// </summary>
    public static bool GetIsFleetGroupInFriendlySystem(FleetGroup fleetGroup)
    {
        if(fleetGroup.homeSystemId == -1) return false;
        PlanetSystem homeSystem = GalaxyAtWarObject.GetById<PlanetSystem>(fleetGroup.homeSystemId);
        return fleetGroup.OwnerId == homeSystem.OwnerId;
    }
    /// <summary>
    /// A home system whose CurrentSystemClass is 0 counts as destroyed.
    /// </summary>
    public static bool GetIsFleetGroupInDestroyedSystem(FleetGroup fleetGroup)
    {
        if(fleetGroup.homeSystemId == -1) return false;
        PlanetSystem homeSystem = GalaxyAtWarObject.GetById<PlanetSystem>(fleetGroup.homeSystemId);
        return homeSystem.CurrentSystemClass == 0;
    }
    /// <summary>
    /// Reads the visibility flag of the system's visualization object rather than computing it from
    /// ownership, as IsSystemVisibleToActor does.
    /// </summary>
    public static bool IsSystemVisibleToPlayer(PlanetSystem system)
    {
        PlanetSystemVisualization planetSystemVisualization = Visualization.GetById<PlanetSystemVisualization>(system.Id) as PlanetSystemVisualization;
        return planetSystemVisualization.IsVisible;
    }
    /// <summary>
    /// Visible if the actor owns the system or has a fleet group there, or if either holds for any
    /// system one connection away. Systems further away are not considered.
    /// </summary>
    public static bool IsSystemVisibleToActor(PlanetSystem system, GalaxyAtWarActor actor)
    {
        if(system.OwnerId == actor.ID) return true;
        if(system.fleetGroups.ContainsKey(actor.ID)) return true;
        foreach(SpaceConnection connection in system.connections)
        {
            if(connection.to.OwnerId == actor.ID) return true;
            if(connection.to.fleetGroups.ContainsKey(actor.ID)) return true;
        }
        return false;
    }
}
/// <summary>
/// Tasks form a tree through subTasks.
/// </summary>
public class AITask
{
    public List<AITask> subTasks = new List<AITask>();
}
public class AITaskMoveTo:AITask
{

}
public class AIProxy
{
    public AITask myTask;
}
public class AIFleetProxy
{
    public Fleet myFleet;

    public AIFleetProxy(Fleet fleet)
    {
        myFleet = fleet;
    }
}
public class AISystemProxy
{
    public PlanetSystem mySystem;

    public AISystemProxy(PlanetSystem system)
    {
        mySystem = system;
    }
}
/// <summary>
/// Marks an AIBotBase subclass for registration by InitializeAIs. The name passed in is looked up
/// through Loc.get in the constructor, so the stored name is already localized.
/// </summary>
public class ArtifficialPlayerAttribute : System.Attribute
{
    public int difficultyLevel;
    public string name;

    public ArtifficialPlayerAttribute(int level, string name)
    {
        difficultyLevel = level;
        this.name = Loc.get(name);
    }
}

/// <summary>
/// Serves as the channel type argument in MCDebug.Logger calls such as LogError&lt;AI&gt;.
/// </summary>
[MCDebug.RegisterInDebugMenu]
public class AI : MCDebug.LoggerChannel
{
}

public static class AIUtilities
{ 
	/// <summary>
	/// The path is an ArrayList of boxed int system ids. The first id is accepted without a check,
	/// and every later id must be connected to the one before it. An empty path counts as
	/// consistent.
	/// </summary>
	public static bool IsPathConsistent(System.Collections.ArrayList path)
	{
		PlanetSystem prevSystem = null;
        foreach(int systemId in path)
        {
			PlanetSystem system = GalaxyAtWarObject.GetById<PlanetSystem>(systemId);
			bool connectionFound = prevSystem == null;
			if(prevSystem != null &&  prevSystem.HasConnectionTo(system)) 
            {
				connectionFound = true;
			} 
			
            if(!connectionFound) 
            {
				return false;
			}
			prevSystem = system;
		}
		return true;
	}
    /// <summary>
    /// Unconnected systems give float.MaxValue. Otherwise time is distance divided by base speed
    /// times connection speed times ownership bonus: distance 10, base speed 2, connection 1 and
    /// bonus 1.25 give 10 / 2.5 = 4.
    /// </summary>
    public static float CalculateTravelTimeBetweenConnectedSystems(ActorId actorId, PlanetSystem p1, PlanetSystem p2)
    {
        float distance = 0f;
        if(!p1.HasConnectionTo(p2, out distance)) return float.MaxValue;
        float speedCoef = GalaxyAtWarRules.FleetGroupSpeed * p1.GetConnectionSpeed(p2) * p1.GetSpeedBonusForOwnershipTo(p2, actorId);
        return distance / speedCoef;
    }
    /// <summary>
    /// Adds up the per-hop times along the path. An empty or one-element path costs 0, and a broken
    /// link logs an error and returns float.MaxValue.
    /// </summary>
    public static float CalculateTravelTimeForPath(ActorId actorId, System.Collections.ArrayList path)
    {
        float time = 0f;
		PlanetSystem prevSystem = null;
        foreach(int systemId in path)
        {
			PlanetSystem system = GalaxyAtWarObject.GetById<PlanetSystem>(systemId);
			bool connectionFound = prevSystem == null;
			if(prevSystem != null &&  prevSystem.HasConnectionTo(system)) 
            {
				connectionFound = true;
                time += CalculateTravelTimeBetweenConnectedSystems(actorId, prevSystem, system);
			} 
			
            if(!connectionFound) 
            {
                 MCDebug.Logger.LogError<AI>("Path not consistent!");
                 return float.MaxValue;
			}
			prevSystem = system;
		}
		return time;
    }
    /// <summary>
    /// Returns the pathfinder's cost for the full route without avoiding anything; the path it
    /// finds is discarded. Returns float.MaxValue when no route exists.
    /// </summary>
    public static float CalculateTravelCostBetweenSystems(ActorId actorId, PlanetSystem s1, PlanetSystem s2)
    {
        int[] path = null;
        float cost = 0f;
        if(LogisticsManager.FindPathBetween(s1.Id, s2.Id, actorId, SafetyFlags.AvoidNothing, false, out path, out cost))
        {
            return cost;
        }
        return float.MaxValue;
    }
}
/// <summary>
/// Pairs an actor with a difficulty index and resolves its display name and validity through
/// AIManager's registry.
/// </summary>
public class DifficultyDescriptor
{
    public ActorId actorId;
    public int difficultyIndex;

    public string DifficultyName
    {
        get
        {
            // Returns an empty string when no registered bot type has this index.
            return AIManager.GetNameForDifficultyIndex(difficultyIndex);
        }
    }
    public bool IsValid
    {
        get
        {
            // Valid range is 0 to the highest registered level, inclusive. The maximum is only
            // raised by InitializeAIs, so before that runs only index 0 passes.
            return difficultyIndex >= 0 && difficultyIndex <= AIManager.GetMaxDifficultyIndex();
        }
    }
    public Color MyColor
    {
        get
        {
            return GalaxyAtWarActor.GetColor(actorId);
        }
    }
}

public class AIManager
{
    /// <summary>
    /// Singleton set by Start and cleared by Dispose; most static methods read bots and behaviors
    /// through it.
    /// </summary>
    private static AIManager instance;

    private List<AIBotBase> aiBots = new List<AIBotBase>();
    private List<AIMissionBehavior> aiBehaviors = new List<AIMissionBehavior>();

    /// <summary>
    /// Shared registry filled by InitializeAIs; it lives independently of the singleton instance.
    /// </summary>
    private static  Dictionary<ArtifficialPlayerAttribute, System.Type> playerTypes = new Dictionary<ArtifficialPlayerAttribute, System.Type>();
    /// <summary>
    /// Holds the highest difficulty level seen. Clearing playerTypes does not reset it.
    /// </summary>
    private static int maxDifficultyIndex = 0;

    public static void InitializeAIs()
    {
        playerTypes.Clear();
        // Scans the calling assembly, so bot classes must live in the assembly that calls this
        // method.
        System.Reflection.Assembly assembly = System.Reflection.Assembly.GetCallingAssembly();
        System.Type[] allTypes = assembly.GetTypes();
        foreach(System.Type type in allTypes)
        {
            // Only public classes deriving from AIBotBase with exactly one attribute, inherited
            // ones included, are registered.
            if(type.IsClass && type.IsPublic && type.IsSubclassOf(typeof(AIBotBase)))
            {
                object[] attributes = type.GetCustomAttributes(typeof(ArtifficialPlayerAttribute), true);
                if(attributes.Length == 1)
                {
                    ArtifficialPlayerAttribute attribute = attributes[0] as ArtifficialPlayerAttribute;
                    // Keys are attribute objects, so two types sharing a level are both added;
                    // later lookups by level return whichever enumerates first.
                    playerTypes.Add(attribute, type);
                    maxDifficultyIndex = Mathf.Max(maxDifficultyIndex, attribute.difficultyLevel);
                }
            }
        }
    }
    public static string GetNameForDifficultyIndex(int difficultyIndex)
    {
        foreach(KeyValuePair<ArtifficialPlayerAttribute, System.Type> keyValuePair in playerTypes)
        {
            if(keyValuePair.Key.difficultyLevel == difficultyIndex)
            {
                return keyValuePair.Key.name;
            }
        }
        return string.Empty;
    }
    public static int GetMaxDifficultyIndex()
    {
        return maxDifficultyIndex;
    }
    /// <summary>
    /// The matching type is created with an ActorId constructor argument, so every registered bot
    /// needs such a constructor. An unknown level falls back to a simple bot.
    /// </summary>
    public static AIBotBase CreateBotForDifficultyLevel(ActorId id, int difficultyLevel)
    {
        foreach(KeyValuePair<ArtifficialPlayerAttribute, System.Type> keyValuePair in playerTypes)
        {
            if(keyValuePair.Key.difficultyLevel == difficultyLevel)
            {
                return System.Activator.CreateInstance(keyValuePair.Value, new object[]{id}) as AIBotBase;
            }
        }
        return new AISimpleBot(id, "Dumbot");
    }
    /// <summary>
    /// A second call logs an error and keeps the existing instance.
    /// </summary>
    public static void Start()
    {
        if(instance != null)
        {
            Debug.LogError("AIManager already created!");
            return;
        }
        instance = new AIManager();
        foreach(GalaxyAtWarActor actor in GalaxyAtWarClient.Instance.Actors.Values)
        {
            if(actor.IsHuman) continue;
            if(actor.ID != ActorId.Neutral)
            {
                AIBotBase bot = AIManager.CreateBotForDifficultyLevel(actor.ID, actor.MyDifficultyIndex);
                instance.aiBots.Add(bot);
                foreach(Fleet fleet in actor.fleets)
                {
                    // The bot was just added to aiBots, so GetBot finds it. Fleets that exist
                    // before Start are fed in here; later ones arrive through the events
                    // subscribed below.
                    HandleFleetCreated(fleet);
                }
                MCDebug.Logger.LogInfo<AI>("Registering ai bot: " + actor.ID);
            }
        }
		Fleet.OnCreated += HandleFleetCreated;
        Fleet.OnDestroyed += HandleFleetDestroyed;
    }
	private static void HandleFleetCreated(Fleet fleet)
    {
        AIBotBase bot = GetBot(fleet.OwnerId);
		if(bot != null) bot.AddFleet(fleet);
	}
    private static void HandleFleetDestroyed(Fleet fleet)
    {
        AIBotBase bot = GetBot(fleet.OwnerId);
		if(bot != null) bot.RemoveFleet(fleet);
	}
    /// <summary>
    /// Returns a bot only when exactly one matches. Owners without a bot, such as humans and
    /// neutral, get null, so their fleet events are ignored.
    /// </summary>
    private static AIBotBase GetBot(ActorId actorId)
    {
        IEnumerable<AIBotBase> result = instance.aiBots.Where(p => p.actorId == actorId);
        if(result.Count() == 1) return result.First();
        return null;
    }
    /// <summary>
    /// Unsubscribes the same handlers Start attached; dropping the instance also drops its bots and
    /// queued behaviors.
    /// </summary>
    public static void Dispose()
    {
		Fleet.OnCreated -= HandleFleetCreated;
        Fleet.OnDestroyed -= HandleFleetDestroyed;
        instance = null;
    }
    /// <summary>
    /// Does work only on the master client while a game is running and not finished. Each
    /// undefeated bot updates at most once per game-timer second: with a stamp of 10.0, time 10.9
    /// skips and 11.2 updates and restamps.
    /// </summary>
    public static void Service()
    {
        if(instance == null) return;
        if(!GalaxyAtWarClient.IsGameRunning || GalaxyAtWarClient.IsGameFinished) return;
        if(GalaxyAtWarClient.IsMasterClient)
        {
            foreach(AIBotBase player in instance.aiBots)
            {
                if(player.actorRef.IsDefeated) continue;
                if(GalaxyAtWarTimer.time - player.checkTimeStamp > 1f)
                {
                    player.checkTimeStamp = GalaxyAtWarTimer.time;
                    player.Update();
                }
            }
            // Queued behaviors are handed out only while a mission runs and exactly one bot
            // exists. Inactive ones, such as those waiting on StartOnSignal, stay queued.
            if(MissionManager.IsRunning())
            {
                foreach(AIMissionBehavior behavior in instance.aiBehaviors)
                {
                    if(behavior.isActive && instance.aiBots.Count == 1)
                    {
                        AIBotBase bot = instance.aiBots[0];
                        if(behavior.Initialize(bot))
                        {
                            bot.AddBehavior(behavior);
                            MCDebug.Logger.LogInfo<AI>("Behavior " + behavior.GetType().Name + " installed on bot " + bot.Name);
                        }
                        // The behavior leaves the queue even if Initialize failed. The break is
                        // needed because the list was modified during the foreach, and it limits
                        // installs to one per Service call.
                        instance.aiBehaviors.Remove(behavior);
                        break;
                    }
                }
            }
        }
    }
    /// <summary>
    /// The first token is the command and the rest are its arguments. Behavior commands open a
    /// behavior and need none open; property commands need one open; EndBehavior queues it. Returns
    /// false to abort parsing on errors, while warnings still return true.
    /// </summary>
    public static bool ParseOpponenScriptLine(ref string[] line, ref AIMissionBehavior currentBehavior)
    {
        string[] args = line.Length > 0 ? line.Skip(1).ToArray() : null;

        string command = line[0];

        switch(command)
        {
            case "BehaviorPatrol":
                if(currentBehavior != null)
                {
                    Debug.LogError("'BehaviorPatrol' called when current behavior is already defined! Aborting.");
                    return false;
                }
                currentBehavior = new AIPatrolBehavior();
                break;
            case "BehaviorAttackSystem":
            // Both spellings create the same behavior.
            case "BehaviorAttackSystems":
                if(currentBehavior != null)
                {
                    Debug.LogError(command + " called when current behavior is already defined! Aborting.");
                    return false;
                }
                currentBehavior = new AICaptureOrDestroySystemBehavior();
                break;
            case "BehaviorAttackFleets":
                if(currentBehavior != null)
                {
                    Debug.LogError("'BehaviorAttackFleets' called when current behavior is already defined! Aborting.");
                    return false;
                }
                currentBehavior = new AIDestroyFleetsBehavior();
                break;
            case "Fleets":
                if(currentBehavior == null)
                {
                    Debug.LogError("'Fleets' called when current behavior is not defined! Aborting.");
                    return false;
                }
                // Arguments are appended, so repeated Fleets lines accumulate.
                for(int i=0; args != null && i<args.Length; i++)
                {
                    currentBehavior.definition.fleets.Add(args[i]);
                }
                break;
            case "Systems":
                if(currentBehavior == null)
                {
                    Debug.LogError("'Systems' called when current behavior is not defined! Aborting.");
                    return false;
                }
                for(int i=0; args != null && i<args.Length; i++)
                {
                    currentBehavior.definition.systems.Add(args[i]);
                }
                break;
            case "IdleDuration":
            case "Duration":
            case "Idle":
                if(currentBehavior == null)
                {
                    Debug.LogError("'IdleDuration' called when current behavior is not defined! Aborting.");
                    return false;
                }
                // Only the first argument is kept, as a raw string.
                currentBehavior.definition.Duration = args[0];
                break;
            case "StartOnSignal":
                if(currentBehavior == null)
                {
                    Debug.LogWarning("'StartOnSignal' called when current behavior is not defined... Ignoring command.");
                }
                else if(args.Length == 1)
                {
                    currentBehavior.definition.startOnSignal = args[0];
                    // Leaves the behavior inactive, so Service skips it until something sets
                    // isActive again.
                    currentBehavior.isActive = false;
                }
                else Debug.LogError("'StartOnSignal' invalid number of arguments, expected 1 - got: " + args.Length + ".");
                break;
            case "StopOnSignal":
                if(currentBehavior == null)
                {
                    Debug.LogWarning("'StopOnSignal' called when current behavior is not defined... Ignoring command.");
                }
                else if(args.Length == 1)
                {
                    currentBehavior.definition.stopOnSignal = args[0];
                }
                else Debug.LogError("'StopOnSignal' invalid number of arguments, expected 1 - got: " + args.Length + ".");
                break;
            case "StopOnFleetsLost":
                if(currentBehavior == null)
                {
                    Debug.LogWarning("'StopOnFleetsLost' called when current behavior is not defined... Ignoring command.");
                }
                else if(args.Length == 1)
                {
                    // Only the exact lowercase "true", "1" or "yes" set the flag; any other value
                    // leaves the default.
                    if(args[0] == "true" || args[0] == "1" || args[0] == "yes")
                    {
                        currentBehavior.definition.stopOnFleetsLost = true;
                    }
                }
                else MCDebug.Logger.LogError<AI>("'StopOnFleetsLost' invalid number of arguments, expected 1 - got: " + args.Length + ".");
                break;
            case "EndBehavior":
                if(currentBehavior == null)
                {
                    Debug.LogWarning("'EndBehavior' called when current behavior is not defined...");
                }
                // The behavior is queued only when the manager instance exists. currentBehavior is
                // reset in every case, so the next behavior command can open a new one.
                if(currentBehavior != null && instance != null)
                {
                    instance.aiBehaviors.Add(currentBehavior);
                }
                currentBehavior = null;
                break;
            default:
                Debug.LogError("Command '" + command + "' is not recognized...");
                return false;
        }
        return true;
    }
    /// <summary>
    /// Clears previously queued behaviors, then parses lines in order, carrying the open behavior
    /// across lines. Parsing stops at the first failing line, leaving behaviors already queued in
    /// place. A behavior never closed by EndBehavior is not queued.
    /// </summary>
    public static bool ParseMissionOpponent(string[][] script)
    {
        instance.aiBehaviors.Clear();
        AIMissionBehavior currentBehavior = null;
        for(int i=0; i<script.Length; i++)
        {
            string[] line = script[i];
            if(!ParseOpponenScriptLine(ref line, ref currentBehavior)) return false;
        }
        return true;
    }

    /// <summary>
    /// Calls each bot's own OnGUI to draw its debug information and does nothing before Start.
    /// </summary>
    public static void GUI_DumpDebugInfo()
    {
        if(instance == null
        || instance.aiBots == null 
        ) return;
        foreach(AIBotBase bot in instance.aiBots)
        {
            bot.OnGUI();
        }
    }
}

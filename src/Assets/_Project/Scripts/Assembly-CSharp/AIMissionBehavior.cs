/*
 * Runs a scripted AI mission for a bot. The base class reads its setup in Initialize: it looks up
 * the named systems and parses the duration. Mission signals switch isActive on and off. Think
 * drops fleet ids that no longer exist, and IsAbleToPerform reports whether the mission should
 * keep running. Subclasses spawn fleets with SpawnFleetAtSystem and use
 * DetermineFleetStationingSystem to find where those fleets are docked. AIPatrolBehavior cycles
 * between an idle state and a moving state: idle spawns fleets when none exist, waits a random
 * duration, then picks a target and orders the move; moving waits until a fleet reports a home
 * system.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
public class AIMissionBehavior
{
    public class Definition
    {
		/// <summary>
		/// Either "min-max" or a single number, parsed into dataSet.duration by Initialize.
		/// </summary>
		public string Duration;
		/// <summary>
		/// Each entry is a fleet type name or "any", optionally followed by ":N%" as a spawn
		/// chance, e.g. "battle:30%".
		/// </summary>
		public List<string> fleets = new List<string>();
        /// <summary>
        /// System names, matched against GalaxyAtWarCore.planetSystems by name; unknown names are
        /// silently dropped.
        /// </summary>
        public List<string> systems = new List<string>();
        public string startOnSignal;
        public string stopOnSignal;
        public bool stopOnFleetsLost;
    }

    public class DataSet
    {
        /// <summary>
        /// Ids of fleets owned by this mission; Think removes ids whose fleets no longer exist.
        /// </summary>
        public List<int> fleets = new List<int>();
        public List<PlanetSystem> systems = new List<PlanetSystem>();

		public class Duration
		{
			public int min;
			public int max;
		};

		public Duration duration = new Duration();
		/// <summary>
		/// Highest fleet count ever seen by Think; a nonzero value separates "all fleets lost" from
		/// "never spawned".
		/// </summary>
		public int maxFleetsEverSpawnedCount;
    };

    protected AIBotBase botRef;

    public float actionTimestamp;
	public Definition definition = new Definition();
	public DataSet dataSet = new DataSet();
	/// <summary>
	/// Starts true, so startOnSignal only has an effect after stopOnSignal has switched the mission
	/// off.
	/// </summary>
	public bool isActive = true;
	public float actionInterval = 1.0f;


    public AIMissionBehavior()
    {
        // The subscription is made at construction, so signals reach the instance even before
        // Initialize runs.
        MissionManager.SignalEvent += HandleSignal;
    }
    public virtual bool Initialize(AIBotBase bot)
    {
        botRef = bot;
        // Resulting order follows planetSystems, not the order of the definition.
        var systems = GalaxyAtWarCore.planetSystems.Where(p => definition.systems.Contains(p.name));
        dataSet.systems.AddRange(systems);

        // parse duration
        var values = definition.Duration.Split('-');
        if (values.Length > 2)
        {
            MCDebug.Logger.LogError<AI>("Invalid duration definition - should be min-max, or val, got: " + definition.Duration);
            return false;
        }
        if (values.Length == 2)
        {
            // On failure the out fields may already hold 0, but the method returns false anyway.
            if (!int.TryParse(values[0], out dataSet.duration.min) || !int.TryParse(values[1], out dataSet.duration.max))
            {
                MCDebug.Logger.LogError<AI>("Invalid duration definition format - min, max or val should be numbers: " + definition.Duration);
                return false;
            }
        }
        else if (values.Length == 1)
        {
            int val = 0;
            if (!int.TryParse(values[0], out val))
            {
                MCDebug.Logger.LogError<AI>("Invalid duration definition format - min and max should be numbers: " + definition.Duration);
                return false;
            }
            dataSet.duration.min = dataSet.duration.max = val;
        }
        return true;
    }
    private void Cleanup()
    {
        MissionManager.SignalEvent -= HandleSignal;
    }

    private void HandleSignal(string signalName)
    {
        // Only the signal that matches the current state is checked, so one signal toggles
        // isActive at most once per raise.
        if (isActive == false)
        {
            if (definition.startOnSignal == signalName)
            {
                isActive = true;
            }
        }
        else if (isActive == true)
        {
            if (definition.stopOnSignal == signalName)
            {
                isActive = false;
            }
        }
    }

    public virtual void Think()
    {
        // clean up non existent fleets
        for (int i = 0; i < dataSet.fleets.Count; i++)
        {
            if (GalaxyAtWarObject.Exists<Fleet>(dataSet.fleets[i]) == false)
            {
                // The decrement keeps i on the element that moved into the removed slot.
                dataSet.fleets.RemoveAt(i--);
            }
        }
        dataSet.maxFleetsEverSpawnedCount = Mathf.Max(dataSet.maxFleetsEverSpawnedCount, dataSet.fleets.Count);
    }
    public virtual bool IsAbleToPerform()
    {
        if (isActive == false)
        {
            return false;
        }

        // A mission that has never had fleets stays able, even with stopOnFleetsLost set.
        if (definition.stopOnFleetsLost && dataSet.maxFleetsEverSpawnedCount > 0 && dataSet.fleets.Count == 0)
        {
            return false;
        }
        return true;
    }

    protected Fleet SpawnFleetAtSystem(PlanetSystem system, string fleetStr)
    {
        // "battle:30%" gives type "battle" and chance 30; without a colon the fleet always spawns.
        string[] x = fleetStr.Split(':');
        string fleetType = x[0];
        if (x.Length > 1)
        {
            string percentage = x[1].Replace("%", string.Empty);
            int val = 0;
            if (int.TryParse(percentage, out val) == false)
            {
                MCDebug.Logger.LogError<AI>("SpawnFleetAtSystem: invalid percentage definition - " + x[1] + ". Aborting spawn.");
                return null;
            }
            // Random.Range(0, 100) yields 0..99. The spawn goes ahead when the roll is at most
            // val, so 30% passes on 31 of 100 rolls, 100% always passes and 0% passes only on a
            // roll of 0.
            if (UnityEngine.Random.Range(0, 100) > val)
            {
                return null;
            }
        }

        EFleetType type = EFleetType.Battle;
        if (fleetType == "any")
        {
            // Rolls 0..39 give Battle (40%), 40..79 give Invasion (40%), and 80..99 give Siege
            // (20%).
            int random = UnityEngine.Random.Range(0, 100);
            if (random < 40)
            {
                type = EFleetType.Battle;
            }
            else if (random < 80)
            {
                type = EFleetType.Invasion;
            }
            else
            {
                type = EFleetType.Siege;
            }
        }
        else
        {
            try
            {
                // The parse ignores case; an unknown name throws, and the spawn is skipped with a
                // warning.
                type = (EFleetType)Enum.Parse(typeof(EFleetType), fleetType, true);
            }
            catch (Exception ex)
            {
                MCDebug.Logger.LogWarning<AI>("Could not spawn fleet of type " + fleetType + " at system " + system.name + ". " + ex.Message + "  Continuing.");
                return null;
            }
        }

        string msg = string.Empty;
        switch (type)
        {
            case EFleetType.Siege:
                msg = "MultiCreateSiegeFleet";
                break;
            case EFleetType.Battle:
                msg = "MultiCreateBattleFleet";
                break;
            case EFleetType.Invasion:
                msg = "MultiCreateInvasionFleet";
                break;
        }
        // The id and name are reserved here and passed in the broadcast, so the new fleet can be
        // read back by that id.
        int newFleetId = GalaxyAtWarObject.GetNextId<Fleet>();
        string newFleetName = GalaxyAtWarObject.GenerateName<Fleet>();
        GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit(msg), newFleetId, newFleetName, 1, botRef.actorId);
        
        // The lookup expects the broadcast to have created the fleet by the time it returns; the
        // fleet is then docked in the given system.
        Fleet newFleet = GalaxyAtWarObject.GetById<Fleet>(newFleetId);
        system.MasterClient_AddFleets(new System.Collections.ArrayList { newFleet.Id });
        return newFleet;
    }

    /// <summary>
    /// Returns the home system shared by all fleets that have one. Fleets with homeSystemId -1 are
    /// skipped. Homes A, -1, A give A; homes A, B give null; an empty list gives null.
    /// </summary>
    protected PlanetSystem DetermineFleetStationingSystem()
    {
        PlanetSystem checkerSystem = null;
        foreach (int fleetId in dataSet.fleets)
        {
            Fleet fleet = GalaxyAtWarObject.GetById<Fleet>(fleetId);
            if (fleet.myFleetGroup.homeSystemId == -1)
            {
                continue;
            }
            if (checkerSystem != null && fleet.myFleetGroup.homeSystem != checkerSystem)
            {
                return null;
            }
            checkerSystem = fleet.myFleetGroup.homeSystem;
        }
        return checkerSystem;
    }
    public virtual void OnGUI()
    {
    }

}

/// <summary>
/// Patrols the configured systems with spawned fleets, driven by a state machine built in
/// Initialize; Think must not run before Initialize.
/// </summary>
public class AIPatrolBehavior : AIMissionBehavior
{
    StateMachine stateMachine;
    PlanetSystem currentSystem = null;
    PlanetSystem targetSystem = null;
    /// <summary>
    /// Random.Range with ints excludes max, so min 3 and max 7 give 3..6, and equal bounds give
    /// exactly min.
    /// </summary>
    int currentIdleDuration;

    /// <summary>
    /// Used only for the OnGUI readout.
    /// </summary>
    enum DebugState
    {
        Waiting,
        Moving,
    }
    private DebugState _state;

    public AIPatrolBehavior()
    {        
    }
    public override bool Initialize(AIBotBase bot)
    {
        if (base.Initialize(bot) == false)
        {
            return false;
        }
        stateMachine = new StateMachine(state_Idle);
        return true;
    }
    public override void Think()
    {
        base.Think();
        // The state machine receives the time elapsed since actionTimestamp.
        stateMachine.Update(GalaxyAtWarTimer.time - actionTimestamp);
    }

    private void state_Idle()
    {
        if (stateMachine.ExitState)
            return;
        if (stateMachine.EnterState)
        {
            _state = DebugState.Waiting;
            // pick duration
            currentIdleDuration = UnityEngine.Random.Range(dataSet.duration.min, dataSet.duration.max);
            
            if (dataSet.fleets.Count == 0)
            {
                // Leaves this tick; on later ticks the zero-fleet branch below restarts idle, so a
                // finished mission keeps cycling without spawning.
                if (definition.stopOnFleetsLost && dataSet.maxFleetsEverSpawnedCount > 0)
                {
                    // this mission should not spawn anything
                    return;
                }

                // pick system to spawn a fleet in
                var candidates = dataSet.systems.Where(p => AIInterface.IsSystemVisibleToPlayer(p) == false);
                if (candidates.Count() == 0)
                {
                    candidates = botRef.actorRef.allSystems.Where(p => AIInterface.IsSystemVisibleToPlayer(p) == false);
                }

                if (candidates.Count() == 0)
                {
                    MCDebug.Logger.LogWarning<AI>("AIPatrolBehavior: Cannot find suitable system for spawn. Aborting spawn.");
                }
                else
                {
                    currentSystem = candidates.ElementAt(UnityEngine.Random.Range(0, candidates.Count()));

                    // spawn fleets
                    for (int i = 0; i < definition.fleets.Count; i++)
                    {
                        Fleet fleet = SpawnFleetAtSystem(currentSystem, definition.fleets[i]);
                        if (fleet != null)
                        {
                            dataSet.fleets.Add(fleet.Id);
                        }
                    }
                }
            }
        }
        
        if (stateMachine.TimeInState > currentIdleDuration)
        {
            if (dataSet.fleets.Count == 0)
            {
                // Re-entering idle retries spawning and draws a new duration.
                stateMachine.SwitchState(state_Idle);
                return;
            }
                     
            // A new target is chosen only when none exists or the fleets have reached it. The
            // return delays the move by one tick, and TimeInState stays above the duration, so the
            // next tick proceeds to the move.
            if (targetSystem == null || currentSystem == targetSystem)
            {
                // pick one of next systems and move there
                var candidates = dataSet.systems.Where(p => currentSystem != p);
                if (candidates.Count() > 0)
                {
                    targetSystem = candidates.ElementAt(UnityEngine.Random.Range(0, candidates.Count()));
                }
                else
                {
                    MCDebug.Logger.LogWarning<AI>("Could not find appriopriate target system. Fleets will stay in " + currentSystem.name + " until destroyed...");
                    targetSystem = null; 
                    stateMachine.SwitchState(state_Idle);
                }
                return;
            }

            // Re-reads where the fleets are actually docked instead of trusting currentSystem.
            currentSystem = DetermineFleetStationingSystem();
            if (currentSystem == null)
            {
                MCDebug.Logger.LogWarning<AI>("[Bot " + botRef.actorId + "] Patrol behavior: could not determine current system! Forgetting fleets...");
                dataSet.fleets.Clear();
                stateMachine.SwitchState(state_Idle);
                return;
            }

            // find path from current to target
            int[] path;
            float invRiskLevel;
            // The move is ordered only when the current system has no battle, siege or invasion
            // and a path exists. Otherwise idle retries on every tick, because TimeInState remains
            // past the duration.
            if (currentSystem.battle == null && currentSystem.siege == null && currentSystem.invasion == null && LogisticsManager.FindPathBetween(currentSystem.Id, targetSystem.Id, botRef.actorId, SafetyFlags.AvoidNothing, false, out path, out invRiskLevel))
            {
                FleetGroup.MultiOrderMoveFleetsDockedToSystemToAnotherSystem(botRef.actorId, currentSystem.Id, targetSystem.Id, new System.Collections.ArrayList(dataSet.fleets), new System.Collections.ArrayList(path));
                MCDebug.Logger.LogInfo<AI>("[Bot " + botRef.actorId + "] Patrol behavior: fleets moving from system " + currentSystem.name + " to system " + targetSystem.name + ".");
                stateMachine.SwitchState(state_moving);
            }
        }               
    }
    private void state_moving()
    {
        if (stateMachine.EnterState)
        {
            _state = DebugState.Moving;
            // check if fleets arrived at destination
            for (int i = 0; i < dataSet.fleets.Count; i++)
            {
                Fleet fleet = null;
                // Any tracked fleet docked anywhere counts as arrived. If that is not
                // targetSystem, idle re-issues a move to the same target.
                if (GalaxyAtWarObject.TryGetById<Fleet>(dataSet.fleets[i], ref fleet) && fleet.myFleetGroup.homeSystemId != -1)
                {
                    currentSystem = fleet.myFleetGroup.homeSystem;
                    stateMachine.SwitchState(state_Idle);
                    return;
                }
            }
        }

        // Re-entering the state raises EnterState again, so the arrival check repeats about once
        // per time unit.
        if (stateMachine.TimeInState > 1.0f)
        {
            // some ordering failed, fleets are not arriving. Retry
            stateMachine.SwitchState(state_moving);
        }
    }

    /// <summary>
    /// Shows the debug state and target system name in two label columns.
    /// </summary>
    public override void OnGUI()
    {
        GUILayout.BeginHorizontal(GalaxyAtWarVisualizator.SelectionBoxStyle);
        
        GUILayout.BeginVertical();        
        GUILayout.Label("State");
        GUILayout.Label("Target System");        
        GUILayout.EndVertical();

        GUILayout.BeginVertical();
        GUILayout.Label(_state.ToString());
        GUILayout.Label(targetSystem != null ? targetSystem.name : "null");
        GUILayout.EndVertical();

        GUILayout.EndHorizontal();
    }
}

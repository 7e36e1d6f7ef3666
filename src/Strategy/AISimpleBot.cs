/*
 * Drives one computer-controlled actor by turning the current galaxy state into production,
 * defence, movement, invasion and siege orders. Think sets the hub system once, recounts owned
 * system and fleet types, updates every AITask and drops the finished ones. The Move_ methods then
 * sort candidate systems with a virtual cost function, find a path from the hub with
 * LogisticsManager, dispatch fleets and record an AITask, which keeps the same system from being
 * picked again while the task lives. Three fleet lists mark fleets already ordered to capture,
 * destroy or repair, and a timestamp dictionary feeds those cost functions. The Move_ methods
 * dereference hubSystem, which only Think assigns, so Think has to run before them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class AISimpleBot : AIBotBase
{
    /// <summary>
    /// Display name returned by the Name override; set once in the constructor.
    /// </summary>
    public string botName;

    /// <summary>
    /// Invasion fleets dispatched by Move_SendFleetsToCaptureSystem; Move_CaptureSystem prunes
    /// fleets that sit in orbit at a friendly or destroyed system, and IsFleetAssignedOrder reads
    /// this list so those fleets are not reassigned meanwhile.
    /// </summary>
    protected List<Fleet> fleetsSentToCaptureSystem = new List<Fleet>();
    /// <summary>
    /// Siege and escort fleets dispatched by Move_SendFleetsToDestroySystem; pruned the same way in
    /// Move_DestroySystem and read by IsFleetAssignedOrder.
    /// </summary>
    protected List<Fleet> fleetsSentToDestroySystem = new List<Fleet>();
    /// <summary>
    /// Damaged fleets ordered toward a repair yard; entries leave once HasMaxCondition holds, or
    /// straight away when no path to a yard was found for their source system.
    /// </summary>
    protected List<Fleet> fleetsSentToRepair = new List<Fleet>();

    /// <summary>
    /// Running capture, destroy, defend and attack tasks; Think updates and prunes them, and the
    /// Move_ methods query them through CheckTasks to skip systems that already have a task of the
    /// same type.
    /// </summary>
    private List<AITask> currentTasks = new List<AITask>();
    /// <summary>
    /// Central system that every dispatch starts from; chosen once in Think and kept for the bot's
    /// lifetime.
    /// </summary>
    protected PlanetSystem hubSystem;
    /// <summary>
    /// Game time at which each system was last picked as a target; turned into an elapsed time by
    /// GetDurationSinceSystemOfInterest for the cost functions.
    /// </summary>
    protected Dictionary<PlanetSystem, float> systemsOfInteresTimestamps = new Dictionary<PlanetSystem, float>();
    /// <summary>
    /// Owned-system counts by type, refreshed on every Think; the capture cost function scales by
    /// them and Move_SendFleetsToRepair does nothing while repairYardsCount is zero.
    /// </summary>
    private int repairYardsCount;
    private int resourceSystemsCount;
    private int shipYardsCount;

    /// <summary>
    /// Owned-fleet counts by type, refreshed on every Think.
    /// </summary>
    private int battleFleetsCount;
    private int invasionFleetsCount;
    private int siegeFleetsCount;

    /// <summary>
    /// One running goal: a target system plus the fleet ids sent there, with a start time and
    /// expected travel time used to decide when the goal is over.
    /// </summary>
    protected class AITask
    {
        public enum TaskType
        {
            CaptureSystem,
            DestroySystem,
            DefendTerritory,
            AttackEnemyFleets
        }

        /// <summary>
        /// Shared state of a task; built through CreateContext so the owner, target and minimum
        /// duration are always filled in.
        /// </summary>
        public class TaskContext
        {
            public AISimpleBot botRef;
            public List<int> fleets;
            public int fleetGroupId;
            public PlanetSystem system;
            public float timestamp;
            public float estimatedDuration;

            /// <summary>
            /// Starts with an empty fleet list, the current game time as start and a 60 time-unit
            /// default duration, which CreateContext replaces.
            /// </summary>
            public TaskContext()
            {
                fleets = new List<int>();
                timestamp = GalaxyAtWarTimer.time;
                estimatedDuration = 60.0f;
            }
        }

        public readonly TaskType type;
        private TaskContext context;

        public AITask(TaskType type, TaskContext context)
        {
            this.type = type;
            this.context = context;
        }

        /// <summary>
        /// Floor for estimatedDuration applied in CreateContext, so a task lasts at least this long
        /// after dispatch before the timeout check in IsFinished can end it.
        /// </summary>
        public static float MinimumTaskDuration = 30.0f;

        /// <summary>
        /// Drops ids of fleets that no longer exist, so IsFinished sees an empty list once all sent
        /// fleets are gone and its fleets[0] lookup points to a live fleet.
        /// </summary>
        public void Update()
        {
            // for now, check if fleets are dsetroyed
            for (int i = 0; i < context.fleets.Count; i++)
            {
                if (!GalaxyAtWarObject.Exists<Fleet>(context.fleets[i]))
                {
                    // Post-decrement keeps the index on the element that shifted into this slot;
                    // for ids [4, 7, 9] with 7 gone, i goes back from 1 to 0, the loop raises it
                    // to 1 again and id 9 is checked next instead of being skipped.
                    context.fleets.RemoveAt(i--);
                }
            }
        }

        /// <summary>
        /// Decides per task type whether the goal is over; it is called right after Update, so the
        /// fleet list holds only existing fleets.
        /// </summary>
        public bool IsFinished()
        {
            switch (this.type)
            {
                case TaskType.CaptureSystem:
                    {
                        // All sent fleets are gone, so the invasion cannot go on.
                        if (context.fleets.Count == 0)
                        {
                            return true;
                        }

                        // The system already belongs to the bot, so the capture has succeeded.
                        if (context.system.OwnerId == context.botRef.actorId)
                        {
                            return true;
                        }

                        if (context.system.CurrentSystemClass == 0)
                        {
                        // cant invade empty systems!
                        return true;
                        }

                        // Only the first remaining fleet is checked; while its group's home system
                        // is not the target the fleets are still on their way, so the task stays
                        // open whatever the elapsed time.
                        var fleetId = this.context.fleets[0];
                        Fleet fleet = GalaxyAtWarObject.GetById<Fleet>(fleetId);
                        // A fleet without a group skips this check and falls through to the
                        // timeout test.
                        if (fleet.myFleetGroup != null && fleet.myFleetGroup.homeSystemId != this.context.system.Id)
                        {
                            return false;
                        }

                        // Once at the target, the task ends only when the expected duration has
                        // passed and no invasion is active; e.g. start 100, duration 45, time 150
                        // gives 50 > 45, so the task ends if invasion is null.
                        if (GalaxyAtWarTimer.time - this.context.timestamp > this.context.estimatedDuration)
                        {
                            if (context.system.invasion == null)
                            {
                                return true;
                            }
                        }
                        break;
                    }

                // Same sequence as capture, but the final test waits for the siege to be over
                // instead of an invasion.
                case TaskType.DestroySystem:
                    {
                        if (context.fleets.Count == 0)
                        {
                            return true;
                        }

                        // An owned system is no longer a destroy target, so the task ends.
                        if (context.system.OwnerId == context.botRef.actorId)
                        {
                            return true;
                        }

                        if (context.system.CurrentSystemClass == 0)
                        {
                        // cant destroy empty systems!
                        return true;
                        }

                        var fleetId = this.context.fleets[0];
                        Fleet fleet = GalaxyAtWarObject.GetById<Fleet>(fleetId);
                        if (fleet.myFleetGroup != null && fleet.myFleetGroup.homeSystemId != this.context.system.Id)
                        {
                            return false;
                        }

                        // Ends once the time is up and no siege runs in the target, e.g. when the
                        // siege has finished or never started.
                        if (GalaxyAtWarTimer.time - this.context.timestamp > this.context.estimatedDuration)
                        {
                            if (context.system.siege == null)
                            {
                                return true;
                            }
                        }
                        break;
                    }

                // Defend and attack tasks share one rule: finished when all fleets are gone, or
                // when the fleets are at the target, the time is up and no battle runs there.
                case TaskType.DefendTerritory:
                case TaskType.AttackEnemyFleets:
                    {
                        if (context.fleets.Count == 0)
                        {
                            return true;
                        }

                        var fleetId = this.context.fleets[0];
                        Fleet fleet = GalaxyAtWarObject.GetById<Fleet>(fleetId);
                        if (fleet.myFleetGroup != null && fleet.myFleetGroup.homeSystemId != this.context.system.Id)
                        {
                            return false;
                        }

                        if (GalaxyAtWarTimer.time - this.context.timestamp > this.context.estimatedDuration)
                        {
                            if (context.system.battle == null)
                            {
                                return true;
                            }
                        }
                        break;
                    }
            }
            // Reached when a case breaks without a decision: the fleets are at the target but the
            // time is not up yet or the invasion, siege or battle still runs.
            return false;
        }
        /// <summary>
        /// Lets CheckTasks callers test whether this task already targets a given system.
        /// </summary>
        public bool GetAimsSystem(int systemId)
        {
            return this.context.system.Id == systemId;
        }

        /// <summary>
        /// Builds a context from a dispatch; with a path cost of 40 and a hypothetical
        /// FleetGroupSpeed of 2 the estimate is 20, which the Math.Max raises to 30.
        /// </summary>
        public static TaskContext CreateContext(AISimpleBot owner, PlanetSystem system, int[] fleetIds, float estimatedDuration)
        {
            TaskContext context = new TaskContext();
            context.system = system;
            context.botRef = owner;
            // The ids are copied into the context's own list, which Update then shrinks as fleets
            // are destroyed.
            context.fleets.AddRange(fleetIds);
            context.estimatedDuration = Math.Max(estimatedDuration, MinimumTaskDuration);

            return context;
        }
    }

    public AISimpleBot(ActorId actorId, string name)
        : base(actorId)
    {
        this.botName = name;
    }

    protected void AddNewTask(AITask task)
    {
        this.currentTasks.Add(task);
    }

    /// <summary>
    /// Returns true as soon as any task satisfies the predicate; with no tasks it returns false.
    /// </summary>
    protected bool CheckTasks(Func<AITask, bool> func)
    {
        foreach (AITask task in this.currentTasks)
        {
            if (func(task))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A fleet counts as ordered while it is in any of the three dispatch lists, regardless of
    /// which one.
    /// </summary>
    protected bool IsFleetAssignedOrder(Fleet fleet)
    {
        return this.fleetsSentToRepair.Contains(fleet) 
            || this.fleetsSentToDestroySystem.Contains(fleet)
            || this.fleetsSentToCaptureSystem.Contains(fleet);
    }

    /// <summary>
    /// Elapsed game time since the system was last picked. For a system never picked it returns
    /// float.MinValue, so 10 minus that value is huge and the Mathf.Clamp in the cost functions
    /// caps the factor at 10, the same factor as for a system picked just now.
    /// </summary>
    protected float GetDurationSinceSystemOfInterest(PlanetSystem system)
    { 
        if (this.systemsOfInteresTimestamps.ContainsKey(system))
        {
            return GalaxyAtWarTimer.time - this.systemsOfInteresTimestamps[system];
        }

        return float.MinValue;
    }

    /// <summary>
    /// Records the current time as the last pick; the dictionary indexer overwrites a timestamp for
    /// a known system, Add is used only for a new key.
    /// </summary>
    protected void PickSystemOfInterest(PlanetSystem system)
    {
        if (this.systemsOfInteresTimestamps.ContainsKey(system))
        {
            this.systemsOfInteresTimestamps[system] = GalaxyAtWarTimer.time;
        }
        else
        { 
            this.systemsOfInteresTimestamps.Add(system, GalaxyAtWarTimer.time);
        }
    }

    public override string Name
    {
        get
        {
            return this.botName;
        }
    }

    /// <summary>
    /// After the base handling, drops the fleet by Id from all three dispatch lists so no list
    /// keeps a fleet that left this actor.
    /// </summary>
    public override void RemoveFleet(Fleet fleet)
    {
        base.RemoveFleet(fleet);

        this.fleetsSentToDestroySystem.RemoveWhere(_fleet => fleet.Id == _fleet.Id);
        this.fleetsSentToCaptureSystem.RemoveWhere(_fleet => fleet.Id == _fleet.Id);
        this.fleetsSentToRepair.RemoveWhere(_fleet => fleet.Id == _fleet.Id);
    }

    /// <summary>
    /// Runs once per decision step and has to precede the Move_ methods, which read the hub and the
    /// counters set here.
    /// </summary>
    protected override void Think()
    {
        // findout the hub system
        if (this.hubSystem == null)
        {
            // Without an entry in mainSystems the hub is a random owned system;
            // UnityEngine.Random.Range with int arguments excludes the upper bound, so the index
            // stays below allSystems.Count.
            if (!GalaxyAtWarCore.mainSystems.ContainsKey(this.actorId))
            {
                this.hubSystem = this.actorRef.allSystems[UnityEngine.Random.Range(0, this.actorRef.allSystems.Count)];
            }
            else
            {
                // With an entry, the first listed main system becomes the hub.
                var systemIds = GalaxyAtWarCore.mainSystems[this.actorId];

                var systemId = systemIds[0];
                this.hubSystem = GalaxyAtWarObject.GetById<PlanetSystem>(systemId);
            }
        }

        // systems count
        this.repairYardsCount = this.actorRef.allSystems.Where(p => p.systemType == PlanetSystemType.RepairYard).Count();
        // The three system counts are recomputed from scratch, so systems gained or lost since the
        // last step are reflected.
        this.resourceSystemsCount = this.actorRef.allSystems.Where(p => p.systemType == PlanetSystemType.Resources).Count();
        this.shipYardsCount = this.actorRef.allSystems.Where(p => p.systemType == PlanetSystemType.Shipyard).Count();

        // fleets count
        this.battleFleetsCount = this.actorRef.fleets.Where(p => p.FleetType == EFleetType.Battle).Count(); ;
        // Fleet counts are recomputed from the actor's fleet list in the same way.
        this.invasionFleetsCount = this.actorRef.fleets.Where(p => p.FleetType == EFleetType.Invasion).Count();
        this.siegeFleetsCount = this.actorRef.fleets.Where(p => p.FleetType == EFleetType.Siege).Count();

        // update tasks, and remove finished ones
        foreach (AITask task in this.currentTasks)
        {
            // Update runs over every task before IsFinished, so the pruning step sees fleet lists
            // that no longer hold destroyed fleets.
            task.Update();
        }

        // Finished tasks leave the list here, which makes their target system selectable again by
        // the CheckTasks filters in the Move_ methods.
        this.currentTasks.RemoveWhere(t => t.IsFinished());
    }

    /// <summary>
    /// Starts one fleet build in each owned shipyard that is not blocked, has class above zero and
    /// is idle, with the type chosen by SelectBuildFleetOrder.
    /// </summary>
    protected void Move_ProduceFleets()
    {
        PlanetSystem[] availableSystems = GalaxyAtWarCore.planetSystems.Where(
            system => system.OwnerId == this.actorId &&
                      system.isBlocked == false &&
                      system.currentProductionTask == null &&
                      system.CurrentSystemClass > 0 &&
                      system.systemType == PlanetSystemType.Shipyard).ToArray();

        MCDebug.Logger.LogInfo<AI>("[Bot " + this.actorId + "] Production systems available: " + availableSystems.Length);

        if (availableSystems.Length > 0)
        {
            // iterator over the systems capable of production
            for (int i = 0; i < availableSystems.Length; i++)
            {
                // Repeats the idle check made in the filter above before scheduling production in
                // this system.
                if (availableSystems[i].currentProductionTask == null)
                {
                    MCDebug.Logger.LogInfo<AI>("[Bot " + this.actorId + "] Starting production in : " + availableSystems[i].name);

                    // first select the fleet type
                    var fleetType = this.SelectBuildFleetOrder();
                    switch (fleetType)
                    {
                        case EFleetType.Siege:
                            // The fleet type enum value is passed as the integer production type.
                            availableSystems[i].OrderScheduleProduction((int)EFleetType.Siege);
                            break;
                        case EFleetType.Battle:
                            availableSystems[i].OrderScheduleProduction((int)EFleetType.Battle);
                            break;
                        case EFleetType.Invasion:
                            availableSystems[i].OrderScheduleProduction((int)EFleetType.Invasion);
                            break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Target share of each fleet type in production: 25% battle, 70% invasion, 5% siege; any other
    /// type gets 0. Subclasses can override to change the mix.
    /// </summary>
    protected virtual float GetFleetTypePercentage(EFleetType type)
    {
        switch (type)
        {
            case EFleetType.Battle:
                return 0.25f;
            case EFleetType.Invasion:
                return 0.70f;
            case EFleetType.Siege:
                return 0.05f;
        }

        return 0.0f;
    }

    /// <summary>
    /// Picks the fleet type to build from one roll rndPercentage in 0..99 compared against
    /// thresholds built from the target shares and, once fleets exist, the current fleet shares.
    /// </summary>
    protected virtual EFleetType SelectBuildFleetOrder()
    {
        float battlePercentage = this.GetFleetTypePercentage(EFleetType.Battle);
        float invansionPercentage = this.GetFleetTypePercentage(EFleetType.Invasion);

        int rndPercentage = UnityEngine.Random.Range(0, 100);

        IEnumerable<Fleet> invFleets = this.actorRef.fleets.Where(f => f.FleetType == EFleetType.Invasion);
        IEnumerable<Fleet> batFleets = this.actorRef.fleets.Where(f => f.FleetType == EFleetType.Battle);
        IEnumerable<Fleet> sieFleets = this.actorRef.fleets.Where(f => f.FleetType == EFleetType.Siege);

        int amount = invFleets.Count() + batFleets.Count() + sieFleets.Count();

        // With no fleets the roll is split by the target shares alone: above about 95 gives Siege,
        // above 25 gives Invasion, otherwise Battle, so rolls 0..25 give Battle, 26..95 Invasion
        // and 96..99 Siege.
        if (amount == 0)
        {
            if (rndPercentage > ((battlePercentage + invansionPercentage) * 100.0f))
            {
                return EFleetType.Siege;
            }
            else if (rndPercentage > (battlePercentage * 100.0f))
            {
                return EFleetType.Invasion;
            }

            return EFleetType.Battle;
        }

        // current fleets percentage
        float currInvFleetPercentage = invFleets.Count() / (float)amount;
        float currBatFleetPercentage = batFleets.Count() / (float)amount;

        //reove the percenatage of the fleets that we already have to fixate the new numbers and thus add variation for the results!
        if (rndPercentage > ((currInvFleetPercentage + currBatFleetPercentage) * (battlePercentage + invansionPercentage) * 100.0f))
        {
            return EFleetType.Siege;
        }
        else if (rndPercentage > (currInvFleetPercentage * invansionPercentage * 100.0f))
        {
            return EFleetType.Battle;
        }

        return EFleetType.Invasion;
    }

    /// <summary>
    /// Orders at most one defence build per call, and only while no owned system is already
    /// producing defences.
    /// </summary>
    protected void Move_ProduceDefences()
    {
        IEnumerable<PlanetSystem> systemsProcudingDefneces = this.actorRef.allSystems.Where(p => AIInterface.GetIsSystemProducingDefences(p));
        if (systemsProcudingDefneces.Count() == 0)
        {
            // Idle, unblocked owned systems sorted by CalculateSystemToBuildDefenceInCost,
            // cheapest first.
            IEnumerable<PlanetSystem> availableSystems = this.actorRef.allSystems
                                                            .Where(system => system.isBlocked == false &&
                                                                             system.currentProductionTask == null)
                                                            .OrderBy(system => this.CalculateSystemToBuildDefenceInCost(system));

            if (availableSystems.Count() > 0)
            {
                // Only the five cheapest candidates are considered.
                int maxCount = Mathf.Min(availableSystems.Count(), 5);

                IEnumerable<PlanetSystem> selectedElements = availableSystems.Take(maxCount);

                // The first candidate lacking a battle station gets one; failing that, the first
                // lacking a kinetic shield gets that; a candidate with both is skipped, and the
                // loop stops after one order.
                for (int i = 0; i < maxCount; i++)
                {
                    var element = selectedElements.ElementAt(i);

                    if (!element.hasBattleStation)
                    {
                        element.OrderScheduleProduction((int)ProductionTask.ProductionType.ConstructBattleStation);
                        MCDebug.Logger.LogInfo<AI>("[Bot " + this.actorId + "] System " + element.name + " selected to construct battle station.");
                        break;
                    }
                    else if (!element.hasKineticShield)
                    {
                        element.OrderScheduleProduction((int)ProductionTask.ProductionType.ConstructKineticShield);
                        MCDebug.Logger.LogInfo<AI>("[Bot " + this.actorId + "] System " + element.name + " selected to construct kinetic shields.");
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Ranking weight for defence placement, lower first. The hub starts at 0.1 instead of 1, each
    /// defence already present multiplies by 100, and repair yards and shipyards multiply by 0.1,
    /// resources by 0.3; e.g. a hub shipyard with nothing built scores 0.01, while a plain system
    /// with a battle station scores 100.
    /// </summary>
    protected virtual float CalculateSystemToBuildDefenceInCost(PlanetSystem s)
    {
        float cost = 1.0f;

        if (s == this.hubSystem)
        {
            cost = 0.1f;
        }

        if (s.hasBattleStation)
        {
            cost *= 100.0f;
        }

        if (s.hasKineticShield)
        {
            cost *= 100.0f;
        }

        switch (s.systemType)
        {
            case PlanetSystemType.RepairYard:
                cost *= 0.1f;
                break;
            case PlanetSystemType.Resources:
                cost *= 0.3f;
                break;
            case PlanetSystemType.Shipyard:
                cost *= 0.1f;
                break;
        }

        return cost;
    }

    //
    // Cheats related to fleet creation and movements
    //
    protected void Cheat_CreateFleetMove()
    {
        // The step runs with a chance equal to CommandPointsEfficiency: with an efficiency of 0.4,
        // rolls from 0.4 up return early.
        float efficiency = UnityEngine.Random.Range(0.0f, 1.0f);
        if (efficiency >= this.actorRef.CommandPointsEfficiency)
        {
            return;
        }

        // Only an owned system hidden from the player receives the new fleet; the first such
        // system is used.
        IEnumerable<PlanetSystem> availableSystems = this.actorRef.allSystems.Where(p => AIInterface.IsSystemVisibleToPlayer(p) == false);
        if (availableSystems.Count() > 0)
        {
            PlanetSystem sys = availableSystems.First();

            string msgName = string.Empty;
            // The fleet type comes from the same weighted roll used for normal production and
            // selects the message name.
            var fleetType = this.SelectBuildFleetOrder();
            switch(fleetType)
            {
                case EFleetType.Siege:
                    msgName = "MultiCreateSiegeFleet";
                    break;
                case EFleetType.Battle:
                    msgName = "MultiCreateBattleFleet";
                    break;
                case EFleetType.Invasion:
                    msgName = "MultiCreateInvasionFleet";
                    break;
            }

            // create the fleet
            int newFleetId = GalaxyAtWarObject.GetNextId<Fleet>();
            string newFleetName = GalaxyAtWarObject.GenerateName<Fleet>();
            GalaxyAtWarClient.Instance.BroadcastMultiMessage(
                Utilities.Hash64bit(msgName),
                new object[] { newFleetId, newFleetName, 1, this.actorId });

            // The fleet is looked up by the reserved id right after the broadcast and added to the
            // chosen system.
            Fleet f = GalaxyAtWarObject.GetById<Fleet>(newFleetId);
            sys.MasterClient_AddFleets(new System.Collections.ArrayList { f.Id });
        }
    }

    //
    // Basic Moves
    //

    protected void Move_ReturnFleetsToHub()
    {
        // Fleets eligible to go home: in orbit, not on a mission, docked outside the hub, group
        // not fighting and not already in a dispatch list.
        IEnumerable<Fleet> availableFleets = this.actorRef.fleets.Where(
            p => AIInterface.GetIsFleetInOrbit(p) &&
                !this.IsFleetAssignedToMissionBehavior(p) &&
                 p.myFleetGroup.homeSystemId != this.hubSystem.Id &&
                !AIInterface.GetIsFleetGroupInBattle(p.myFleetGroup) &&
                !this.IsFleetAssignedOrder(p));

        if (availableFleets.Count() > 0)
        {
            // foundFleets groups fleet ids by source system and freePathsFound stores one path per
            // source, so all fleets in one system move as one order.
            Dictionary<int, List<int>> foundFleets = new Dictionary<int, List<int>>();
            Dictionary<int, System.Collections.ArrayList> freePathsFound = new Dictionary<int, System.Collections.ArrayList>();

            // iterate over available fleets and find if the contain systems closer to homesystem, return these system ids
            foreach (Fleet f in availableFleets)
            {
                PlanetSystem homeSystem = GalaxyAtWarObject.GetById<PlanetSystem>(f.myFleetGroup.homeSystemId);

                if (!foundFleets.ContainsKey(homeSystem.Id))
                {
                    foundFleets.Add(homeSystem.Id, new List<int>());
                }

                foundFleets[homeSystem.Id].Add(f.Id);
                if (!freePathsFound.ContainsKey(homeSystem.Id))
                {
                    int[] path;
                    float fCost;
                    // The path must avoid battle stations, shields, enemy fleets, battles and
                    // sieges; a source with no such path gets no entry and its fleets stay put
                    // this step.
                    if (LogisticsManager.FindPathBetween(homeSystem.Id, this.hubSystem.Id, this.actorId,
                        SafetyFlags.AvoidBattleStations | SafetyFlags.AvoidKineticShields | SafetyFlags.AvoidEnemyFleets | SafetyFlags.AvoidBattles | SafetyFlags.AvoidSieges,
                        false, out path, out fCost))
                    {
                            freePathsFound.Add(homeSystem.Id, new System.Collections.ArrayList(path));
                    }
                }
            }

            foreach (var kvp in foundFleets)
            {
                int sourceId = kvp.Key;
                if (freePathsFound.ContainsKey(sourceId) == false)
                {
                    continue;
                }

                System.Collections.ArrayList path = freePathsFound[sourceId];
                // The last element of the path is taken as the destination of the move order.
                int destinationSystemId = (int)path[path.Count - 1];

                FleetGroup.MultiOrderMoveFleetsDockedToSystemToAnotherSystem(
                    this.actorId,
                    sourceId,
                    destinationSystemId,
                    new System.Collections.ArrayList(kvp.Value),
                    path);

            }
        }
    }

    /// <summary>
    /// Starts invasions with idle invasion fleets outside the hub, then unloads invasion fleets
    /// into owned systems that have fewer armies than their class.
    /// </summary>
    protected void Move_CaptureSystem()
    {
        // Fleets sent to capture leave this list once they sit in orbit at a friendly or destroyed
        // system, which makes them eligible for IsFleetAssignedOrder checks again.
        this.fleetsSentToCaptureSystem.RemoveWhere(
            f => AIInterface.GetIsFleetInOrbit(f) && (AIInterface.GetIsFleetGroupInFriendlySystem(f.myFleetGroup) || 
                                                      AIInterface.GetIsFleetGroupInDestroyedSystem(f.myFleetGroup))
        );

        // Stays -1 when the bot has no group at the hub or the hub is blocked, in which case the
        // filter below excludes no group as the hub group.
        int hubFleetGroupId = -1;
        if (this.hubSystem.fleetGroups.ContainsKey(this.actorId) && this.hubSystem.isBlocked == false)
        {
            hubFleetGroupId = this.hubSystem.fleetGroups[this.actorId].Id;
        }

        // get all fleet invasion that are available to do something and start an invasion there!
        var invFleets = this.actorRef.fleets.Where(
            f => f.FleetType == EFleetType.Invasion && AIInterface.GetIsFleetInOrbit(f) &&
                !AIInterface.GetIsFleetGroupInBattle(f.myFleetGroup) &&
                 !AIInterface.GetIsFleetGroupInDestroyedSystem(f.myFleetGroup) &&
                  f.myFleetGroup.Id != hubFleetGroupId && !IsFleetAssignedToMissionBehavior(f)).ToList();

        if (invFleets.Count > 0)
        {
            var planetWithFleets = new Dictionary<PlanetSystem, List<Fleet>>();
            for (int i = 0; i < invFleets.Count; i++)
            {
                var fleet = invFleets[i];
                var fleetGroup = fleet.myFleetGroup;
                PlanetSystem plSystem = GalaxyAtWarObject.GetById<PlanetSystem>(fleetGroup.homeSystemId);
                // A key is added for every home system, even one that fails the next test and
                // therefore keeps an empty list.
                if (!planetWithFleets.ContainsKey(plSystem))
                {
                    planetWithFleets.Add(plSystem, new List<Fleet>());
                }

                // Only fleets in a foreign system with no battle, invasion or siege count toward
                // an invasion there.
                if (plSystem.OwnerId != this.actorId && plSystem.battle == null &&
                    plSystem.invasion == null && plSystem.siege == null)
                {
                    planetWithFleets[plSystem].Add(fleet);
                }
            }

            foreach (var kvp in planetWithFleets)
            {
                var plSystemLocal = kvp.Key;
                var fleetsList = kvp.Value;

                // An invasion starts only when fleets outnumber the defending armies: 3 armies
                // need at least 4 fleets; an empty list never passes.
                if (fleetsList.Count > plSystemLocal.armies.Count)
                {
                    PlanetInvasion.MultiOrderStartInvasion(
                    this.actorId,
                    plSystemLocal.Id,
                    new System.Collections.ArrayList(fleetsList.Select(p => p.Id).ToArray()));
                }
            }
        }

        // invasion fleets that are in the target system, garrison the planet!
        Fleet[] availableFleetsToGarrison = this.actorRef.fleets.Where(fleet =>
            AIInterface.GetIsFleetInOrbit(fleet) && 
            fleet.FleetType == EFleetType.Invasion &&
            GalaxyAtWarObject.GetById<PlanetSystem>(fleet.myFleetGroup.homeSystemId).battle == null &&
            !IsFleetAssignedToMissionBehavior(fleet)).ToArray();

        if (availableFleetsToGarrison.Length > 0)
        {
            var planetWithFleets = new Dictionary<PlanetSystem, System.Collections.ArrayList>();
            for (int i = 0; i < availableFleetsToGarrison.Length; i++)
            {
                PlanetSystem system = GalaxyAtWarObject.GetById<PlanetSystem>(availableFleetsToGarrison[i].myFleetGroup.homeSystemId);
                // Only owned systems below their army capacity take troops.
                if (system.OwnerId == this.actorId && system.armies.Count < system.CurrentSystemClass)
                {
                    if (!planetWithFleets.ContainsKey(system))
                    {
                        planetWithFleets.Add(system, new System.Collections.ArrayList());
                    }

                    // Caps the fleets per system at the free capacity: class 3 with 1 army accepts
                    // at most 2 fleets.
                    if (planetWithFleets[system].Count < (system.CurrentSystemClass - system.armies.Count))
                    {
                        planetWithFleets[system].Add(availableFleetsToGarrison[i].Id);
                    }
                }
            }

            foreach (var kvp in planetWithFleets)
            {
                kvp.Key.MasterClient_GarrisonSystemWithFleets(kvp.Value);

                MCDebug.Logger.LogInfo<AI>("[Bot " + this.actorId + "] Unloading troops at " + kvp.Key.name + ".");
            }
        }
    }

    /// <summary>
    /// Starts sieges with idle siege fleets that sit in foreign, intact systems, after pruning
    /// fleets that finished their destroy trip.
    /// </summary>
    protected void Move_DestroySystem()
    { 
        // herein if we have a fleet that just arrived to its destination system, remove it from the buffer list of fleets that were sent to destroy systems
        this.fleetsSentToDestroySystem.RemoveWhere(
            f =>
                AIInterface.GetIsFleetInOrbit(f) && (
                AIInterface.GetIsFleetGroupInFriendlySystem(f.myFleetGroup) ||
                AIInterface.GetIsFleetGroupInDestroyedSystem(f.myFleetGroup))
        );

        int hubFleetGroupId = -1;
        if (this.hubSystem.fleetGroups.ContainsKey(this.actorId) && this.hubSystem.isBlocked == false)
        {
            hubFleetGroupId = this.hubSystem.fleetGroups[this.actorId].Id;
        }

        // get all fleet siege that are available to do something and start an siege there!
        var siegeFleets = this.actorRef.fleets.Where(
            f => f.FleetType == EFleetType.Siege && AIInterface.GetIsFleetInOrbit(f) &&
                !AIInterface.GetIsFleetGroupInFriendlySystem(f.myFleetGroup) &&
                !AIInterface.GetIsFleetGroupInDestroyedSystem(f.myFleetGroup) &&
                !AIInterface.GetIsFleetGroupInBattle(f.myFleetGroup) &&
                 f.myFleetGroup.Id != hubFleetGroupId && !IsFleetAssignedToMissionBehavior(f)).ToList();

        if (siegeFleets.Count > 0)
        {
            var planetWithFleets = new Dictionary<PlanetSystem, List<Fleet>>();
            for (int i = 0; i < siegeFleets.Count; i++)
            {
                var fleet = siegeFleets[i];
                var fleetGroup = fleet.myFleetGroup;
                PlanetSystem plSystem = GalaxyAtWarObject.GetById<PlanetSystem>(fleetGroup.homeSystemId);
                if (!planetWithFleets.ContainsKey(plSystem))
                {
                    planetWithFleets.Add(plSystem, new List<Fleet>());
                }

                // Only systems that are not owned by the bot and have no battle, invasion or siege
                // collect fleets.
                if (plSystem.OwnerId != this.actorId && plSystem.battle == null && 
                    plSystem.invasion == null && plSystem.siege == null)
                {
                    planetWithFleets[plSystem].Add(fleet);
                }
            }

            // No fleet-count threshold applies here, unlike invasion: each collected system is
            // passed to MultiOrderStartSiege with its list.
            foreach (var kvp in planetWithFleets)
            {
                var plSystemLocal = kvp.Key;
                var fleetsList = kvp.Value;

                PlanetSiege.MultiOrderStartSiege(
                    this.actorId,
                    plSystemLocal.Id,
                    new System.Collections.ArrayList(fleetsList.Select(p => p.Id).ToArray()));
            }
        }
    }
    protected void Move_SendFleetsToRepair()
    {
        // herein if we have a fleet that got fully repaired, remove it from the buffer list of fleets that were sent to repair
        this.fleetsSentToRepair.RemoveWhere(_fleet => _fleet.HasMaxCondition);

        // first verify if we have any available repair yard
        if (repairYardsCount > 0)
        {
            // Damaged fleets in orbit, not fighting, not already in a repair yard, not ordered
            // elsewhere and not on a mission.
            IEnumerable<Fleet> fleets = this.actorRef.fleets.Where(
                    p => p.Condition < p.ConditionMax &&
                         AIInterface.GetIsFleetInOrbit(p) &&
                         AIInterface.GetIsFleetGroupInBattle(p.myFleetGroup) == false &&
                         AIInterface.GetIsFleetGroupInRepairYard(p.myFleetGroup) == false &&
                         IsFleetAssignedOrder(p) == false &&
                         IsFleetAssignedToMissionBehavior(p) == false);

            if (fleets.Count() > 0)
            {
                Dictionary<int, List<int>> foundFleets = new Dictionary<int, List<int>>();
                Dictionary<int, System.Collections.ArrayList> freePathsFound = new Dictionary<int, System.Collections.ArrayList>();
                // iterate over available fleets and find if the contain systems closer to homesystem, return these system ids

                foreach (Fleet f in fleets)
                {
                    PlanetSystem homeSystem = GalaxyAtWarObject.GetById<PlanetSystem>(f.myFleetGroup.homeSystemId);

                    // Unblocked owned repair yards sorted by travel cost from this fleet's home
                    // system, nearest first.
                    var repairYards = this.actorRef.allSystems.Where(p => p.systemType == PlanetSystemType.RepairYard && 
                                                                          p.isBlocked == false).
                                                               OrderBy(p => AIUtilities.CalculateTravelCostBetweenSystems(this.actorId, homeSystem, p));
                    if (!foundFleets.ContainsKey(homeSystem.Id))
                    {
                        foundFleets.Add(homeSystem.Id, new List<int>());
                    }

                    foundFleets[homeSystem.Id].Add(f.Id);
                    // The fleet is marked as sent before a path is known; it is unmarked below if
                    // its source system gets no path.
                    this.fleetsSentToRepair.Add(f);

                    if (repairYards.Count() > 0)
                    {
                        // filter distinct closest systems and merge repair yards using a single route
                        PlanetSystem closestSystem = repairYards.First();

                        // One path per source system: the first fleet processed there decides it,
                        // and the other fleets share it since they have the same home system.
                        if (!freePathsFound.ContainsKey(homeSystem.Id))
                        {
                            int[] path;
                            float fCost;
                            // The repair path avoids shields, enemy fleets, battles and sieges,
                            // but unlike the return-to-hub path does not avoid battle stations.
                            if (LogisticsManager.FindPathBetween(homeSystem.Id, closestSystem.Id, this.actorId,
                                SafetyFlags.AvoidKineticShields | SafetyFlags.AvoidEnemyFleets | SafetyFlags.AvoidBattles | SafetyFlags.AvoidSieges,
                                true, out path, out fCost))
                            {
                                freePathsFound.Add(homeSystem.Id, new System.Collections.ArrayList(path));
                            }
                        }
                    }
                }

                foreach (var kvp in foundFleets)
                {
                    int sourceId = kvp.Key;
                    if (freePathsFound.ContainsKey(sourceId) == false)
                    {
                        // remove fleets from this group because we didnt find any route for it!
                        foreach (int fleetId in kvp.Value)
                        {
                            this.fleetsSentToRepair.RemoveWhere(fleet => fleet.Id == fleetId);
                        }
                        continue;
                    }

                    System.Collections.ArrayList path = freePathsFound[sourceId];
                    // The last path element, the chosen repair yard, becomes the move destination.
                    int destinationSystemId = (int)path[path.Count - 1];

                    FleetGroup.MultiOrderMoveFleetsDockedToSystemToAnotherSystem(
                        this.actorId, 
                        sourceId, 
                        destinationSystemId,
                        new System.Collections.ArrayList(kvp.Value), 
                        path);

                }
            }
        }
    }

    /// <summary>
    /// Sends invasion fleets from the hub toward the cheapest capturable system, at most one
    /// dispatch per call and only while the bot has an unblocked group at the hub.
    /// </summary>
    protected void Move_SendFleetsToCaptureSystem()
    {
        int hubFleetGroupId = -1;
        if (this.hubSystem.fleetGroups.ContainsKey(this.actorId) && this.hubSystem.isBlocked == false)
        {
            hubFleetGroupId = this.hubSystem.fleetGroups[this.actorId].Id;
        }

        // get all systems that we can conquer where there are not battles in the same system with other actors or an incoming invasion from other actor
        if (hubFleetGroupId != -1)
        {
            hubFleetGroupId = this.hubSystem.fleetGroups[this.actorId].Id;
            // Hub invasion fleets not on a mission; fleets already in a dispatch list are not
            // excluded by this filter.
            var availableInvFleets = this.hubSystem.fleetGroups[this.actorId].GetFleets(fleet => fleet.FleetType == EFleetType.Invasion && !IsFleetAssignedToMissionBehavior(fleet));
            // Candidates are visible systems with class above zero, not owned by the bot and not
            // targeted by a running capture task.
            var conquestableSystems = GalaxyAtWarCore.planetSystems.Where(system => (
                                                                                    system.OwnerId != actorId && 
                                                                                    system.CurrentSystemClass > 0 && 
                                                                                    AIInterface.IsSystemVisibleToActor(system, this.actorRef) &&
                                                                                        !CheckTasks(t => t.type == AITask.TaskType.CaptureSystem && t.GetAimsSystem(system.Id)))).ToList();

            if (conquestableSystems.Count > 0)
            {
                // Sorted ascending by capture cost; the comparison calls the cost function for
                // both systems each time, so it is evaluated many times per sort.
                conquestableSystems.Sort((s1, s2) => CalculateSystemToCaptureCost(s1).CompareTo(CalculateSystemToCaptureCost(s2)));

                string systemNames = string.Empty;
                for (int i = 0; i < conquestableSystems.Count; i++)
                {
                    systemNames += conquestableSystems[i].name + ((i == conquestableSystems.Count - 1) ? string.Empty : ", ");
                }

                
                MCDebug.Logger.LogInfo<AI>("[Bot " + this.actorId + "] Systems to capture collection:[" + systemNames + "]");

                // Only the five cheapest candidates are tried, in cost order.
                int maxSystemsToTry = Mathf.Min(conquestableSystems.Count, 5);
                var selectedSystems = conquestableSystems.Take(maxSystemsToTry);

                for (int i = 0; i < maxSystemsToTry; i++)
                {
                    var system = selectedSystems.ElementAt(i);
                    // The dispatch needs more invasion fleets at the hub than the target has
                    // armies, matching the threshold Move_CaptureSystem uses to start the
                    // invasion.
                    if (availableInvFleets.Length > system.armies.Count)
                    {

                        int[] path;
                        float cost;
                        // GetSafetyFlagsRandom may relax the path to AvoidNothing depending on
                        // difficulty; if no path is found the next candidate is tried.
                        if (LogisticsManager.FindPathBetween(this.hubSystem.Id, system.Id, this.actorId,
                            GetSafetyFlagsRandom(SafetyFlags.AvoidBattleStations | SafetyFlags.AvoidKineticShields | SafetyFlags.AvoidEnemyFleets, SafetyFlags.AvoidNothing),
                            true, out path, out cost))
                        {
                            // Sends one fleet more than the defending armies: 2 armies send 3
                            // fleets.
                            int[] invFleetsIds = availableInvFleets.Take(system.armies.Count + 1).Select(fId => fId.Id).ToArray();
                            FleetGroup.MultiOrderMoveFleetsDockedToSystemToAnotherSystem(this.actorId, this.hubSystem.Id,
                                system.Id, new System.Collections.ArrayList(invFleetsIds), new System.Collections.ArrayList(path));

                            // Marking the system here raises its capture cost for a while, and the
                            // fleets join the capture list so IsFleetAssignedOrder reports them.
                            this.PickSystemOfInterest(system);

                            foreach (int fleetId in invFleetsIds)
                            {
                                Fleet fleet = GalaxyAtWarObject.GetById<Fleet>(fleetId);
                                this.fleetsSentToCaptureSystem.Add(fleet);
                            }

                            // Expected travel time is path cost over fleet group speed;
                            // CreateContext raises it to at least MinimumTaskDuration.
                            float duration = (float)cost / GalaxyAtWarRules.FleetGroupSpeed;
                            this.AddNewTask(new AITask(AITask.TaskType.CaptureSystem, AITask.CreateContext(this, system, invFleetsIds, duration)));
                            MCDebug.Logger.LogInfo<AI>("[Bot " + this.actorId + "] Selected system " + system.name + " to capture.");
                            // The first successful dispatch ends the loop.
                            break;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Ranking weight for capture targets, lower first, built as a product of factors. Example:
    /// travel cost 2 gives 10, 2 armies multiply by 1.6 to 16, a never-picked system multiplies by
    /// 10 to 160, and a non-neutral owner multiplies by 10 again to 1600.
    /// </summary>
    protected virtual float CalculateSystemToCaptureCost(PlanetSystem s)
    {
        float cost = 1.0f;

        float travelCost = AIUtilities.CalculateTravelCostBetweenSystems(this.actorId, this.hubSystem, s);
        cost *= travelCost * 5.0f;
        cost *= (1.0f + s.armies.Count * 0.3f);
        // Elapsed time since the last pick, subtracted from 10 and clamped to 1..10: picked 4 time
        // units ago gives 6, 9 or more ago gives 1, and never picked gives 10.
        cost *= Mathf.Clamp(10.0f - this.GetDurationSinceSystemOfInterest(s), 1.0f, 10.0f);

        if (s.OwnerId != ActorId.Neutral)
        {
            cost *= 10.0f;
        }
        // Another actor's fleet groups in the system, without one of the bot's, multiply the cost
        // by 10.
        if (s.fleetGroups.Count > 0 && !s.fleetGroups.ContainsKey(this.actorId))
        {
            cost *= 10.0f;
        }
        if (s.hasKineticShield || s.hasBattleStation)
        {
            cost *= 100.0f;
        }

        // Type weights depend on what the bot already owns: repair yards by 0.5 plus the yard
        // count, resources by 0.7 times the resource count, which is 0 with no resource systems
        // and sorts them first, and shipyards by 1 plus half the shipyard count.
        switch (s.systemType)
        {
            case PlanetSystemType.RepairYard:
                cost *= 0.5f + repairYardsCount;
                break;
            case PlanetSystemType.Resources:
                cost *= resourceSystemsCount * 0.7f;
                break;
            case PlanetSystemType.Shipyard:
                cost *= 1 + shipYardsCount * 0.5f;
                break;
            default:
                cost *= 2.0f;
                break;
        }

        return cost;
    }


    /// <summary>
    /// Sends one siege fleet plus battle escorts from the hub toward the cheapest system owned by
    /// another actor whose defenders need no fleets to destroy; at most one dispatch per call.
    /// </summary>
    protected void Move_SendFleetsToDestroySystem()
    {
        int hubFleetGroupId = -1;
        if (this.hubSystem.fleetGroups.ContainsKey(this.actorId) && this.hubSystem.isBlocked == false)
        {
            hubFleetGroupId = this.hubSystem.fleetGroups[this.actorId].Id;
        }

        // get all systems that we can destroy
        if (hubFleetGroupId != -1)
        {
            hubFleetGroupId = this.hubSystem.fleetGroups[this.actorId].Id;
            // Only siege fleets at full condition, not on a mission and not already ordered
            // qualify; without one nothing happens.
            var availableSiegeFleets =
                this.hubSystem.fleetGroups[this.actorId].GetFleets(
                    fleet => !IsFleetAssignedToMissionBehavior(fleet) && fleet.FleetType == EFleetType.Siege && !IsFleetAssignedOrder(fleet) && fleet.HasMaxCondition);

            if (availableSiegeFleets.Length > 0)
            {

                // Escort candidates: battle fleets at the hub in full condition and not already
                // ordered.
                var availableBattleFleets =
                    this.hubSystem.fleetGroups[this.actorId].GetFleets(
                        fleet => fleet.FleetType == EFleetType.Battle && !IsFleetAssignedOrder(fleet) && fleet.HasMaxCondition);

                // Candidates are visible, non-neutral systems of other actors with class above
                // zero and no running destroy task.
                var destroyableSystems =
                    GalaxyAtWarCore.planetSystems.Where(
                        system => 
                            system.OwnerId != actorId && 
                            system.OwnerId != ActorId.Neutral && // dont want to spend fleet crews for that!
                            system.CurrentSystemClass > 0 && 
                            AIInterface.IsSystemVisibleToActor(system, actorRef) &&
                            CheckTasks(t => t.type == AITask.TaskType.DestroySystem && t.GetAimsSystem(system.Id)) == false).ToList();

                if (destroyableSystems.Count > 0)
                {
                    destroyableSystems.Sort(
                        (s1, s2) =>
                            this.CalculateSystemToDestroyCost(s1).CompareTo(this.CalculateSystemToDestroyCost(s2)));

                    string systemNames = string.Empty;
                    for (int i = 0; i < destroyableSystems.Count; i++)
                    {
                        systemNames += destroyableSystems[i].name + ((i == destroyableSystems.Count - 1) ? string.Empty : ", ");
                    }

                    MCDebug.Logger.LogInfo<AI>("[Bot " + this.actorId + "] Systems to destroy collection:[" + systemNames + "]");

                    // Every sorted candidate is tried in order, not just the first five, until one
                    // has no defenders needing fleets and a path.
                    for (int i = 0; i < destroyableSystems.Count; i++)
                    {
                        var system = destroyableSystems[i];
                        if (AIInterface.GetFleetCountNeededToDestroyDefendersInSystem(system, actorId) == 0)
                        {
                            int selectedSiegeFleetId = availableSiegeFleets[0].Id;

                            List<int> selectedFleetIds = new List<int>();
                            selectedFleetIds.Add(selectedSiegeFleetId);

                            // Escorts are capped by the system class: class 3 with 5 escorts
                            // available sends 3, class 3 with 1 available sends 1.
                            int battleFleetsCount = Mathf.Min(availableBattleFleets.Length, system.CurrentSystemClass);
                            if (battleFleetsCount > 0)
                            {
                                var selBattleFleetIds =
                                    availableBattleFleets.Select(fId => fId.Id).Take(battleFleetsCount);
                                selectedFleetIds.AddRange(selBattleFleetIds);
                            }

                            int[] path;
                            float cost;
                            // AvoidEverything is used without random relaxation; if no path exists
                            // the next candidate is tried.
                            if (LogisticsManager.FindPathBetween(this.hubSystem.Id, system.Id, this.actorId,
                                SafetyFlags.AvoidEverything, true, out path, out cost))
                            {
                                var fleetIdsArray = selectedFleetIds.ToArray();
                                FleetGroup.MultiOrderMoveFleetsDockedToSystemToAnotherSystem(this.actorId, this.hubSystem.Id,
                                    system.Id, new System.Collections.ArrayList(fleetIdsArray), new System.Collections.ArrayList(path));

                                this.PickSystemOfInterest(system);

                                foreach (int fleetId in selectedFleetIds)
                                {
                                    Fleet fleet = GalaxyAtWarObject.GetById<Fleet>(fleetId);
                                    this.fleetsSentToDestroySystem.Add(fleet);
                                }

                                // Same duration estimate as for capture, with the same lower bound
                                // applied in CreateContext.
                                float duration = (float)cost / GalaxyAtWarRules.FleetGroupSpeed;
                                this.AddNewTask(new AITask(AITask.TaskType.DestroySystem, AITask.CreateContext(this, system, fleetIdsArray, duration)));
                                MCDebug.Logger.LogInfo<AI>("[Bot " + this.actorId + "] Selected system " + system.name + " to destroy.");
                                break;
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Ranking weight for destroy targets: travel cost times system class times the recency factor,
    /// then 0.5 for the hub, 10 for foreign fleet groups, 100 for shields or a battle station, and
    /// a type factor. Example: travel 3, class 2, never picked gives 60, and as a shipyard 30.
    /// </summary>
    protected virtual float CalculateSystemToDestroyCost(PlanetSystem s)
    {
        float cost = 1.0f;

        float travelCost = AIUtilities.CalculateTravelCostBetweenSystems(this.actorId, this.hubSystem, s);
        cost *= travelCost;
        cost *= s.CurrentSystemClass;
        cost *= Mathf.Clamp(10.0f - this.GetDurationSinceSystemOfInterest(s), 1.0f, 10.0f);

        if (s == this.hubSystem)
        {
            cost *= 0.5f;
        }

        // try to avoid heavily defensive systems!
        if (s.fleetGroups.Count > 0 && !s.fleetGroups.ContainsKey(this.actorId))
        {
            cost *= 10.0f;
        }
        if (s.hasKineticShield || s.hasBattleStation)
        {
            cost *= 100.0f;
        }


        switch (s.systemType)
        {
            case PlanetSystemType.Shipyard:
            case PlanetSystemType.RepairYard:
                cost *= 0.5f;
                break;
            case PlanetSystemType.Resources:
                cost *= 0.75f;
                break;
            default:
                cost *= 2.0f;
                break;
        }

        return cost;
    }

    /// <summary>
    /// Sends battle fleets from the hub to one blocked system the bot owns, or a blocked neutral
    /// system bordering an owned one.
    /// </summary>
    protected void Move_DefendTerritory()
    {
        FleetGroup fleetGroup = null;
        if (this.hubSystem.fleetGroups.ContainsKey(this.actorId) && this.hubSystem.isBlocked == false)
        {
            fleetGroup = this.hubSystem.fleetGroups[this.actorId];
            Fleet[] availableFleets = fleetGroup.GetFleets();

            // Battle fleets at the hub, in orbit, not on a mission and not already ordered.
            var availableFleetsInHub = availableFleets.Where(p => p.FleetType == EFleetType.Battle &&
                                                                !IsFleetAssignedToMissionBehavior(p) &&
                                                                !IsFleetAssignedOrder(p) && 
                                                                 AIInterface.GetIsFleetInOrbit(p));

            if (availableFleetsInHub.Count() > 0)
            {
                // The && binds tighter than ||, so the test reads: owned, or neutral with a
                // connection to an owned system; then blocked, not being invaded by the bot, and
                // without a running defend task.
                var systemsToDefend = GalaxyAtWarCore.planetSystems.Where(s => (s.OwnerId == this.actorId ||
                                                                                s.OwnerId == ActorId.Neutral && s.connections.Any(c => c.to.OwnerId == actorId)) &&
                                                                                s.isBlocked == true &&
                                                                                AIInterface.GetIsPlanetSystemBeingInvadedByActor(s, this.actorId) == false &&
                                                                                this.CheckTasks(t => t.type == AITask.TaskType.DefendTerritory && t.GetAimsSystem(s.Id)) == false).ToList();

                if (systemsToDefend.Count > 0)
                {
                    systemsToDefend.Sort((s1, s2) => CalculateSystemToDefendCost(s1).CompareTo(CalculateSystemToDefendCost(s2)));

                    for (int i = 0; i < systemsToDefend.Count; i++)
                    {
                        var system = systemsToDefend[i];
                        int fleetsNeeded = AIInterface.GetFleetCountNeededToDestroyDefendersInSystem(system, this.actorId);
                        // Sends as many fleets as are needed, or fewer if the hub has fewer: 4
                        // needed with 2 available sends 2.
                        int fleetsToSend = Mathf.Min(availableFleetsInHub.Count(), fleetsNeeded);
                        if (fleetsToSend > 0)
                        {
                            int[] path;
                            float cost;
                            // The path avoids nothing, and this move does not record the system in
                            // the interest timestamps.
                            if (LogisticsManager.FindPathBetween(this.hubSystem.Id, system.Id, this.actorId,
                                SafetyFlags.AvoidNothing, false, out path, out cost))
                            {
                                int[] selectedFleetIds = availableFleetsInHub.Select(fId => fId.Id).Take(fleetsToSend).ToArray();
                                FleetGroup.MultiOrderMoveFleetsDockedToSystemToAnotherSystem(this.actorId, this.hubSystem.Id,
                                    system.Id, new System.Collections.ArrayList(selectedFleetIds), new System.Collections.ArrayList(path));

                                float duration = (float)cost / GalaxyAtWarRules.FleetGroupSpeed;
                                this.AddNewTask(new AITask(AITask.TaskType.DefendTerritory, AITask.CreateContext(this, system, selectedFleetIds, duration)));

                                MCDebug.Logger.LogInfo<AI>("[Bot " + this.actorId + "] Selected system " + system.name + " to defend.");
                            }

                            // The loop stops at the first system that needs fleets, whether or not
                            // a path was found.
                            break;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Ranking weight for defence targets: travel cost, times 0.7 for owned systems, times 0.5 for
    /// repair yards and shipyards or 0.75 for resources, so nearby owned yards come first.
    /// </summary>
    protected virtual float CalculateSystemToDefendCost(PlanetSystem s)
    {
        float cost = 1.0f;

        float travelCost = AIUtilities.CalculateTravelCostBetweenSystems(this.actorId, this.hubSystem, s);
        cost *= travelCost;

        if (s.OwnerId == this.actorId)
        {
            cost *= 0.7f;
        }

        switch (s.systemType)
        {
            case PlanetSystemType.RepairYard:
                cost *= 0.5f;
                break;
            case PlanetSystemType.Resources:
                cost *= 0.75f;
                break;
            case PlanetSystemType.Shipyard:
                cost *= 0.5f;
                break;
        }

        return cost;
    }


    /// <summary>
    /// Sends battle fleets from the hub to one enemy-held position among the three cheapest, and
    /// only when the hub has enough fleets for it.
    /// </summary>
    protected void Move_AttackEnemyUnits()
    {
        FleetGroup fleetGroup = null;
        if (this.hubSystem.fleetGroups.ContainsKey(this.actorId) && this.hubSystem.isBlocked == false)
        {
            fleetGroup = this.hubSystem.fleetGroups[this.actorId];
            // Hub battle fleets not on a mission; unlike Move_DefendTerritory, fleets in dispatch
            // lists are not excluded here.
            Fleet[] availableFleets = fleetGroup.GetFleets(fleet => !IsFleetAssignedToMissionBehavior(fleet));
            IEnumerable<Fleet> availableFleetsInHub = availableFleets.Where(p => p.FleetType == EFleetType.Battle);

            if (availableFleetsInHub.Count() > 0)
            {
                // Targets are visible systems not owned by the bot that are unsafe under
                // AvoidEverything, need fleets to clear and have no running attack task.
                var systemsToAttack = GalaxyAtWarCore.planetSystems.Where(s => s.OwnerId != this.actorId && 
                                                               PlanetSystem.IsSystemSafeForActor(s, this.actorId, SafetyFlags.AvoidEverything) == false &&
                                                               AIInterface.GetFleetCountNeededToDestroyDefendersInSystem(s, this.actorId) > 0 &&
                                                               AIInterface.IsSystemVisibleToActor(s, this.actorRef) &&
                                                               this.CheckTasks(t => t.type == AITask.TaskType.AttackEnemyFleets && t.GetAimsSystem(s.Id)) == false).ToList();
                

                systemsToAttack.Sort((s1, s2) => CalculateSystemToAttackCost(s1).CompareTo(CalculateSystemToAttackCost(s2)));

                int systemsAttempts = Mathf.Min(3, systemsToAttack.Count);
                for (int i = 0; i < systemsAttempts; i++)
                {
                    var system = systemsToAttack.ElementAt(i);
                    int fleetsNeeded = AIInterface.GetFleetCountNeededToDestroyDefendersInSystem(system, this.actorId);

                    // Unlike defence, the system is attacked only when the hub has at least as
                    // many battle fleets as needed.
                    if (fleetsNeeded > 0 && availableFleetsInHub.Count() >= fleetsNeeded)
                    {
                        int[] path;
                        float cost;
                        if (LogisticsManager.FindPathBetween(this.hubSystem.Id, system.Id, this.actorId,
                            GetSafetyFlagsRandom(SafetyFlags.AvoidBattleStations | SafetyFlags.AvoidKineticShields, SafetyFlags.AvoidNothing), false, out path, out cost))
                        {
                            // Take asks for one fleet more than needed but returns only what
                            // exists: 3 needed with 4 available sends 4, with 3 available sends 3.
                            int[] selectedFleetIds = availableFleetsInHub.Select(fId => fId.Id).Take(fleetsNeeded + 1).ToArray();
                            FleetGroup.MultiOrderMoveFleetsDockedToSystemToAnotherSystem(this.actorId, this.hubSystem.Id,
                                system.Id, new System.Collections.ArrayList(selectedFleetIds), new System.Collections.ArrayList(path));

                            this.PickSystemOfInterest(system);

                            float duration = (float)cost / GalaxyAtWarRules.FleetGroupSpeed;
                            this.AddNewTask(new AITask(AITask.TaskType.AttackEnemyFleets, AITask.CreateContext(this, system, selectedFleetIds, duration)));
                        }
                        // Returns after the first system with enough fleets, whether or not the
                        // path was found.
                        return;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Ranking weight for attack targets: travel cost times fleets needed times the recency factor,
    /// then 0.5 for repair yards and shipyards or 0.75 for resources. Example: travel 2, 3 fleets
    /// needed, never picked gives 60, and as a shipyard 30.
    /// </summary>
    protected virtual float CalculateSystemToAttackCost(PlanetSystem s)
    {
        float cost = 1.0f;

        float travelCost = AIUtilities.CalculateTravelCostBetweenSystems(this.actorId, this.hubSystem, s);
        cost *= travelCost;

        cost *= AIInterface.GetFleetCountNeededToDestroyDefendersInSystem(s, this.actorId);
        cost *= Mathf.Clamp(10.0f - this.GetDurationSinceSystemOfInterest(s), 1.0f, 10.0f);

        switch (s.systemType)
        {
            case PlanetSystemType.RepairYard:
                cost *= 0.5f;
                break;
            case PlanetSystemType.Resources:
                cost *= 0.75f;
                break;
            case PlanetSystemType.Shipyard:
                cost *= 0.5f;
                break;
        }

        return cost;
    }

    /// <summary>
    /// Returns the default flags or, with a chance that rises with the difficulty index, the
    /// replacement flags. With rndyInt from 0..9, index 0 switches only on 9 (10%), 1 on 8..9
    /// (20%), 2 on 6..9 (40%), 3 on 4..9 (60%) and 4 on 2..9 (80%); any other index keeps the
    /// default.
    /// </summary>
    private SafetyFlags GetSafetyFlagsRandom(SafetyFlags defSafetyFlag, SafetyFlags newSafetyFlags)
    {
        var difficultyIndex = actorRef.MyDifficultyIndex;
        var rndyInt =  UnityEngine.Random.Range(0, 10);

        var flags = defSafetyFlag;
        if (difficultyIndex == 0 && rndyInt > 8)
        {
            flags = newSafetyFlags;
        }
        if (difficultyIndex == 1 && rndyInt > 7)
        {
            flags = newSafetyFlags;
        }
        if (difficultyIndex == 2 && rndyInt > 5)
        {
            flags = newSafetyFlags;
        }
        if (difficultyIndex == 3 && rndyInt > 3)
        {
            flags = newSafetyFlags;
        }
        if (difficultyIndex == 4 && rndyInt > 1)
        {
            flags = newSafetyFlags;
        }
        return flags;
    }
}

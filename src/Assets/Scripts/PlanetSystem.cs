/*
 * Models one star system on the galaxy map and runs its per-tick simulation: blocking by enemies,
 * repair of structures and docked fleets, resource extraction, production of fleets, armies and
 * structures, and indicator heats. Linked objects such as tasks, battles, invasions and sieges are
 * held as integer ids, with -1 for none, and resolved through cached getters. Orders and
 * master-client decisions become broadcast messages whose names match the static NetExport
 * handlers at the bottom, and those handlers make the matching state changes. Methods guarded by
 * MasterClientAssertion belong to the master client, while the Client_ and Multi handlers change
 * local state directly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Builds on GalaxyAtWarObject, using its Id, GetById lookup, Tick and Serialize/Deserialize hooks.
/// Every network handler below finds its system by id.
/// </summary>
public class PlanetSystem : GalaxyAtWarObject
{
    #region synced data
    // planet operations
    [MultiField]
    public int extractionTaskId;
    /// <summary>
    /// Holds the object last resolved from extractionTaskId. The id, with -1 meaning no task, is
    /// the value that counts; this reference only saves repeated GetById lookups.
    /// </summary>
    ExtractionTask cachedExtractionTask;
    /// <summary>
    /// Reconciles the cache with the id on each read: it drops the cache when the id is -1, and
    /// refetches when nothing is cached for a real id or the cached task's Id differs. For example,
    /// if the id moves from 5 to 7, cached task 5 fails the Id check and task 7 is fetched. If
    /// GetById returns null for a real id, the next read tries again.
    /// </summary>
    public ExtractionTask extractionTask
    {
        get
        {
            if (cachedExtractionTask != null && extractionTaskId == -1)
                cachedExtractionTask = null;
            else if (cachedExtractionTask == null && extractionTaskId != -1
                  || cachedExtractionTask != null && cachedExtractionTask.Id != extractionTaskId)
                cachedExtractionTask = GalaxyAtWarObject.GetById<ExtractionTask>(extractionTaskId);
            return cachedExtractionTask;
        }
    }
    [MultiField]
    public int currentProductionTaskId;
    ProductionTask cachedProductionTask;
    /// <summary>
    /// Same id-and-cache scheme as the extraction task. The current task is the one being worked
    /// on, kept apart from the waiting productionQueue.
    /// </summary>
    public ProductionTask currentProductionTask
    {
        get
        {
            if (cachedProductionTask != null && currentProductionTaskId == -1)
                cachedProductionTask = null;
            else if (cachedProductionTask == null && currentProductionTaskId != -1
                  || cachedProductionTask != null && cachedProductionTask.Id != currentProductionTaskId)
                cachedProductionTask = GalaxyAtWarObject.GetById<ProductionTask>(currentProductionTaskId);
            return cachedProductionTask;
        }
    }
    /// <summary>
    /// Tasks waiting to start, in order. Tick moves the head into currentProductionTaskId one task
    /// at a time through the fetch message.
    /// </summary>
    public List<ProductionTask> productionQueue;
    // properties
    [MultiField]
    public PlanetSystemType systemType;
    [MultiField]
    public string name;
    [MultiField]
    public Vector3 position;
    /// <summary>
    /// Outgoing links to neighbouring systems. Connect adds one on each side, and the lookup
    /// methods scan this list linearly.
    /// </summary>
    public List<SpaceConnection> connections;
    [MultiField]
    public bool mainSystem;
    /// <summary>
    /// Current garrison capacity. MasterClient_GarrisonSystemWithFleets rejects any batch that
    /// would push the army count above it.
    /// </summary>
    [MultiField]
    int currentSystemClass;
    /// <summary>
    /// Set by the constructor to the same value as currentSystemClass, and exposed only through a
    /// read-only property.
    /// </summary>
    [MultiField]
    int initialSystemClass; // a.k.a. garrison capacity
        // for master client: just settable
        // for client: gettable/settable, but since every client handles changes themselves, the update is local for every individual client
    string systemClassString;
    /// <summary>
    /// Marks systemClassString as stale. CurrentSystemClassStr rebuilds the string only while this
    /// is true, so the integer is not formatted on every read.
    /// </summary>
    bool systemClassStrNeedsUpdate = true;

    // fleets in system
    public Dictionary<ActorId, FleetGroup> fleetGroups = new Dictionary<ActorId, FleetGroup>();


    // battle
    [MultiField]
    public int battleId;
    FleetBattle cachedBattle;
    /// <summary>
    /// Same -1-means-none cache scheme for the battle fought here. Tick and the safety checks read
    /// it through this getter.
    /// </summary>
    public FleetBattle battle
    {
        get
        {
            if (cachedBattle != null && battleId == -1)
                cachedBattle = null;
            else if (cachedBattle == null && battleId != -1
                  || cachedBattle != null && cachedBattle.Id != battleId)
                cachedBattle = GalaxyAtWarObject.GetById<FleetBattle>(battleId);
            return cachedBattle;
        }
    }

    // invasion
    [MultiField]
    public int invasionId;
    PlanetInvasion cachedInvasion;
    /// <summary>
    /// Same cache scheme for an invasion in progress; its presence blocks the system in Tick.
    /// </summary>
    public PlanetInvasion invasion
    {
        get
        {
            if (cachedInvasion != null && invasionId == -1)
                cachedInvasion = null;
            else if (cachedInvasion == null && invasionId != -1
                  || cachedInvasion != null && cachedInvasion.Id != invasionId)
                cachedInvasion = GalaxyAtWarObject.GetById<PlanetInvasion>(invasionId);
            return cachedInvasion;
        }
    }

    // siege
    [MultiField]
    public int siegeId;
    PlanetSiege cachedSiege;
    /// <summary>
    /// Same cache scheme for a siege; its presence blocks the system, and IsSystemSafeForActor
    /// compares its attacker with the actor.
    /// </summary>
    public PlanetSiege siege
    {
        get
        {
            if (cachedSiege != null && siegeId == -1)
                cachedSiege = null;
            else if (cachedSiege == null && siegeId != -1
                  || cachedSiege != null && cachedSiege.Id != siegeId)
                cachedSiege = GalaxyAtWarObject.GetById<PlanetSiege>(siegeId);
            return cachedSiege;
        }
    }


    // planet structures
    [MultiField]
    public bool hasBattleStation;
    /// <summary>
    /// Current station health, capped at GalaxyAtWarRules.PlanetSystemBattleStationHitPoints; each
    /// repair message restores one point.
    /// </summary>
    [MultiField]
    public int battleStationHitPoints;
    /// <summary>
    /// Seconds accumulated toward the next repair point while the system is unblocked and the
    /// station is damaged. The repair handler resets it to 0.
    /// </summary>
    [MultiField]
    public float battleStationRepairDuration;
    [MultiField]
    public float battleStationHitTimeStamp;
    [MultiField]
    public bool hasKineticShield;
    [MultiField]
    public int kineticShieldsHitPoints;
    /// <summary>
    /// Shield repair time accrues the same way as the station's, one point per full rules duration.
    /// </summary>
    [MultiField]
    public float kineticShieldsRepairDuration;
    [MultiField]
    public float kineticShieldsHitTimeStamp;

    // heats for indicators
    public float ownPresenceHeat;
    public float totalPresenceHeat;
    public float warfareHeat;
    public float ownLogisticsHeat;
    public float totalLogisticsHeat;
    /// <summary>
    /// Seconds of repair time accumulated per fleet id at a repair yard. An entry is created at 0
    /// when a damaged fleet starts repairing and is removed once a repair message zeroes it.
    /// </summary>
    public Dictionary<int, float> fleetRepairTime;

    /// <summary>
    /// Ids of armies stationed here. Their count is checked against CurrentSystemClass when
    /// garrisoning.
    /// </summary>
    [MultiField]
    public List<int> armies = new List<int>();

    bool previousBlockedState;
    /// <summary>
    /// Recomputed at the start of every Tick: true while a siege, an invasion or another actor's
    /// non-empty fleet group is present. Blocking pauses structure repair, yard repair, extraction,
    /// and the start and progress of production.
    /// </summary>
    public bool isBlocked;
    [MultiField]
    ActorId ownerId;
    #endregion

    #region events
    /// <summary>
    /// Static hooks shared by all systems, so a listener subscribes once and receives the affected
    /// system or its id. OwnershipChanged passes the previous owner.
    /// </summary>
    public static Action<PlanetSystem, ActorId> OwnershipChanged;
    public static Action<PlanetSystem> BattleStationCreated;
    public static Action<PlanetSystem> BattleStationProduced;
    public static Action<PlanetSystem> BattleStationDestroyed;
    public static Action<PlanetSystem> KineticShieldCreated;
    public static Action<PlanetSystem> KineticShieldProduced;
    public static Action<PlanetSystem> KineticShieldDestroyed;
    public static Action<int> SystemDestroyed;
    public static Action<int> OnFleetGroupDocked;
    public static Action<int> OnFleetGroupUndocked;
    public static Action<PlanetSystem, Fleet> FleetProductionCompleted;
    public static Action<PlanetSystem, Army> ArmyProductionCompleted;
    /// <summary>
    /// Raised both by Create and by OnDeserializationComplete, so listeners see systems made
    /// locally and systems received through deserialization.
    /// </summary>
    public static Action<PlanetSystem> OnCreated;
    #endregion

    /// <summary>
    /// Prepares empty collections and sets every linked object id to -1. The cached getters then
    /// report no task, battle, invasion or siege until Deserialize or the handlers fill them in.
    /// </summary>
    public PlanetSystem() // base constructor called from deserializer
    {
        connections = new List<SpaceConnection>();
        fleetGroups = new Dictionary<ActorId, FleetGroup>();
        productionQueue = new List<ProductionTask>();
        fleetRepairTime = new Dictionary<int, float>();
        invasionId = battleId = siegeId = -1;
        extractionTaskId = currentProductionTaskId = -1;
    }

    /// <summary>
    /// Builds a new system with both class fields set to systemClass and all linked ids at -1. The
    /// caller assigns Id afterwards, as Create does.
    /// </summary>
    public PlanetSystem(string name, bool isMain, float x, float y, ActorId ownerId, int systemClass, PlanetSystemType type) // base constructor for master client
    {
        this.name = name;
        position.x = x;
        position.y = y;
        position.z = 0;
        // Gives each system a random depth from -275 to 274, since Unity's integer Range excludes
        // its upper bound. This depth also enters the 3D distances that Connect computes.
        position.z = UnityEngine.Random.Range(-275, 275);
        mainSystem = isMain;
        connections = new List<SpaceConnection>();
        this.ownerId = ownerId;
        productionQueue = new List<ProductionTask>();
        fleetGroups = new Dictionary<ActorId, FleetGroup>();
        fleetRepairTime = new Dictionary<int, float>();
        initialSystemClass = currentSystemClass = systemClass;
        systemType = type;
        invasionId = battleId = siegeId = -1;
        extractionTaskId = currentProductionTaskId = -1;
    }
    #region serialization
    /// <summary>
    /// Writes the collections that are not plain fields as flat ArrayLists, each led by its entry
    /// count so Deserialize knows how many items follow. Queue and connection entries take one id
    /// each, while repair times and fleet groups take two values per entry. For example, a queue of
    /// tasks 4 and 9 becomes [2, 4, 9], and a repair table {12: 3.5} becomes [1, 12, 3.5].
    /// </summary>
    protected override void Serialize(Hashtable table)
    {
        base.Serialize(table);
        ArrayList productionInformation = new ArrayList();
        productionInformation.Add(productionQueue.Count);
        for (int i = 0; i < productionQueue.Count; i++)
        {
            productionInformation.Add(productionQueue[i].Id);
        }
        table["ProductionQueueArray"] = productionInformation;
        ArrayList fleetRepairInformation = new ArrayList();
        fleetRepairInformation.Add(fleetRepairTime.Count);
        foreach (var pair in fleetRepairTime)
        {
            fleetRepairInformation.Add(pair.Key);
            fleetRepairInformation.Add(pair.Value);
        }
        table["FleetRepairTimeArray"] = fleetRepairInformation;
        ArrayList connectionsArray = new ArrayList();
        connectionsArray.Add(connections.Count);
        foreach (var connection in connections)
        {
            connectionsArray.Add(connection.Id);
        }
        table["ConnectionsArray"] = connectionsArray;
        ArrayList fleetGroupsArray = new ArrayList();
        fleetGroupsArray.Add(fleetGroups.Count);
        foreach (var pair in fleetGroups)
        {
            // ActorId is written as its integer value, and Deserialize casts it back.
            fleetGroupsArray.Add((int)pair.Key);
            fleetGroupsArray.Add(pair.Value.Id);
        }
        table["FleetGroupsArray"] = fleetGroupsArray;
    }

    /// <summary>
    /// Rebuilds the collections only when the base reports that it applied an update, and reads
    /// each list in the layout Serialize wrote: the count first, then the entries. Ids are turned
    /// back into objects with GetById, so the referenced tasks, connections and fleet groups have
    /// to be registered already.
    /// </summary>
    protected override bool Deserialize(Hashtable table)
    {
        bool didUpdate = base.Deserialize(table);
        if (didUpdate)
        {
            ArrayList productionInformation = table["ProductionQueueArray"] as ArrayList;
            for (int queueCount = productionInformation.TakeFirst<int>(), queueIdx = 0; queueIdx < queueCount; queueIdx ++)
            {
                ProductionTask prodTask = GalaxyAtWarObject.GetById<ProductionTask>(productionInformation.TakeFirst<int>());
                productionQueue.Add(prodTask);
            }
            ArrayList fleetRepairInformation = table["FleetRepairTimeArray"] as ArrayList;
            // Each repair entry is an int fleet key followed by a float time.
            for (int repairPairCount = fleetRepairInformation.TakeFirst<int>(), pairIdx = 0; pairIdx < repairPairCount; pairIdx ++)
            {
                int key = fleetRepairInformation.TakeFirst<int>();
                float value = fleetRepairInformation.TakeFirst<float>();
                fleetRepairTime.Add(key, value);
            }
            ArrayList connectionsArray = table["ConnectionsArray"] as ArrayList;
            // Connections and fleet groups are rebuilt from new collections, while the production
            // queue and repair table above are appended to the existing ones.
            connections = new List<SpaceConnection>();
            for (int connectionsCount = connectionsArray.TakeFirst<int>(), connectionIdx = 0; connectionIdx < connectionsCount; connectionIdx++)
            {
                SpaceConnection connection = GalaxyAtWarObject.GetById<SpaceConnection>((int)connectionsArray[connectionIdx]);
                connections.Add(connection);
            }
            ArrayList fleetGroupsArray = table["FleetGroupsArray"] as ArrayList;
            fleetGroups = new Dictionary<ActorId, FleetGroup>();
            for (int fleetGroupsCount = fleetGroupsArray.TakeFirst<int>(), fleetGroupIdx = 0; fleetGroupIdx < fleetGroupsCount; fleetGroupIdx++)
            {
                ActorId actorId = (ActorId)fleetGroupsArray.TakeFirst<int>();
                int fleetGroupID = fleetGroupsArray.TakeFirst<int>();
                FleetGroup fleetGroup = GalaxyAtWarObject.GetById<FleetGroup>(fleetGroupID);
                // A group id that does not resolve is logged and skipped, so the other actors'
                // groups are still restored and no null is stored.
                if (fleetGroup == null)
                {
                    Debug.LogError("FleetGroup for actor " + actorId + " was null, when trying to deserialize PlanetSystem");
                    continue;
                }
                fleetGroups.Add(actorId, fleetGroup);
            }
        }
        return didUpdate;
    }
    #endregion
    #region properties
    public ActorId OwnerId
    {
        get { return ownerId; }
    }
    /// <summary>
    /// Only Resources systems extract, at the fixed rules level. Every other type yields 0, which
    /// makes AbleToExtract false.
    /// </summary>
    public int Extraction
    {
        get
        {
            if (systemType == PlanetSystemType.Resources)
                return GalaxyAtWarRules.PlanetSystemExtractionLevel;
            return 0;
        }
    }
    public int InitialSystemClass
    {
        get { return initialSystemClass; }
    }
    /// <summary>
    /// The setter fires systemClassChanged only when the value actually differs. It also marks the
    /// cached string stale in that case.
    /// </summary>
    public int CurrentSystemClass 
    {
        get { return currentSystemClass; } 
        set
        {
            bool isChanged = value != currentSystemClass;
            currentSystemClass = value;
            if (isChanged && systemClassChanged != null)
                systemClassChanged();
            systemClassStrNeedsUpdate = isChanged;
        }
    }
    /// <summary>
    /// Formats the class lazily: the string is rebuilt on the first read after a change and reused
    /// until the next change.
    /// </summary>
    public string CurrentSystemClassStr
    {
        get
        {
            if (systemClassStrNeedsUpdate)
            {
                systemClassString = currentSystemClass.ToString();
                systemClassStrNeedsUpdate = false;
            }
            return systemClassString;
        }
    }

    /// <summary>
    /// Instance callback, unlike the static events, invoked by the CurrentSystemClass setter.
    /// </summary>
    public System.Action systemClassChanged;

    /// <summary>
    /// A new extraction can start only when no task is running, the Extraction level is positive
    /// and the system is not blocked.
    /// </summary>
    public bool AbleToExtract
    {
        get { return extractionTask == null && Extraction > 0 && !isBlocked; }
    }

    /// <summary>
    /// These counters read from the running extraction task and fall back to 0 when there is none.
    /// </summary>
    public int ResourcesExtracted
    {
        get { return extractionTask == null ? 0 : extractionTask.extractedResources; }
    }

    public int ResourcesWaitingToBeSend
    {
        get { return extractionTask == null ? 0 : extractionTask.resourcesWaitingToBeSent; }
    }

    public int ResourcesSent
    {
        get { return extractionTask == null ? 0 : extractionTask.sentResources; }
    }
    #endregion
    #region public query methods
    /// <summary>
    /// Reports whether the type is queued or is the task being produced. The enum is cast to int
    /// because tasks store productionType as an int.
    /// </summary>
    public bool HasTaskTypeOnProductionQueue(ProductionTask.ProductionType type)
    {
        return productionQueue.FindIndex(task => task.productionType == (int)type) != -1 ||
            currentProductionTask != null &&
            currentProductionTask.productionType == (int)type;
    }

    /// <summary>
    /// Counts queued tasks of the type, plus one if the current task matches. For example, two
    /// queued troop tasks and a current troop task give 3.
    /// </summary>
    public int GetNumTaskTypeOnProductionQueue(ProductionTask.ProductionType type)
    {
        var tasks = productionQueue.Where(t => t.productionType == (int)type);
        var numTasks = tasks.Count();
        var numCurrentTasks = currentProductionTask != null && currentProductionTask.productionType == (int)type ? 1 : 0;
        return numTasks + numCurrentTasks;
    }
    #endregion
    #region creation
    /// <summary>
    /// Master-side factory: builds the system, assigns the given id, stations the listed armies
    /// here, and then raises OnCreated.
    /// </summary>
    public static PlanetSystem Create(int planetSystemId, string name, bool mainSystem, float x, float y, ActorId ownerId, int systemClass, PlanetSystemType type, ArrayList armies)
    {
        PlanetSystem system = new PlanetSystem(name, mainSystem, x, y, ownerId, systemClass, type);
        system.Id = planetSystemId;
        if (system.armies != null)
        {
            // Each id in armies has to resolve to an Army. Its stationingInSystemId is pointed at
            // this system before the id is recorded.
            foreach (int armyId in armies)
            {
                Army army = GalaxyAtWarObject.GetById<Army>(armyId);
                army.stationingInSystemId = system.Id;
                system.armies.Add(armyId);
            }
        }

        if (OnCreated != null)
            OnCreated(system);

        return system;
    }

    /// <summary>
    /// Raises OnCreated for systems built through deserialization, after the base has finished, so
    /// listeners see the full state.
    /// </summary>
    public override void OnDeserializationComplete()
    {
        base.OnDeserializationComplete();
        if (OnCreated != null)
            OnCreated(this);
    }

    /// <summary>
    /// Links two systems in both directions with the same straight-line distance and quality, so
    /// each side finds the other in its own list. For example, positions (0,0,0) and (3,4,0) get
    /// distance 5 in both entries.
    /// </summary>
    public void Connect(PlanetSystem ps, int quality)
    {
        float distance = Vector3.Distance(position, ps.position);
        connections.Add(new SpaceConnection(ps.Id, distance, quality));
        ps.connections.Add(new SpaceConnection(Id, distance, quality));
    }
    #endregion
    #region connection methods
    /// <summary>
    /// Linear scan comparing each connection's target with ps; returns false when no link exists.
    /// </summary>
    public bool HasConnectionTo(PlanetSystem ps)
    {
        foreach (var connection in connections)
        {
            if (connection.to == ps)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the stored connection distance, or float.MaxValue when the systems are not linked,
    /// so unlinked systems compare as infinitely far apart.
    /// </summary>
    public float GetDistanceTo(PlanetSystem ps)
    {
        foreach (var connection in connections)
        {
            if (connection.to == ps)
                return connection.distance;
        }
        return float.MaxValue;
    }

    /// <summary>
    /// Does both lookups above in one scan. distance is float.MaxValue when there is no link.
    /// </summary>
    public bool HasConnectionTo(PlanetSystem ps, out float distance)
    {
        foreach (var connection in connections)
        {
            if (connection.to == ps)
            {
                distance = connection.distance;
                return true;
            }
        }
        distance = float.MaxValue;
        return false;
    }

    /// <summary>
    /// Grants the friendly-connection speed bonus only when both ends have the same owner and
    /// actorId is that owner. Any other linked pair gets 1, and an unlinked pair logs an error and
    /// gets float.MaxValue.
    /// </summary>
    public float GetSpeedBonusForOwnershipTo(PlanetSystem ps, ActorId actorId)
    {
        foreach (var connection in connections)
        {
            if (connection.to == ps)
            {
                if (ownerId == connection.to.ownerId && actorId == ownerId)
                    return GalaxyAtWarRules.FleetFriendlyConnectionSpeedBonus;
                return 1;
            }
        }
        Debug.LogError("Systems " + name + " and " + ps.name + " are not connected!");
        return float.MaxValue;
    }

    /// <summary>
    /// Returns the connection's weight, or 0 when the systems are not linked.
    /// </summary>
    public float GetConnectionSpeed(PlanetSystem ps)
    {
        foreach (var connection in connections)
        {
            if (connection.to == ps)
            {
                return connection.weight;
            }
        }
        return 0;
    }

    /// <summary>
    /// Returns the fraction of one condition point repaired so far. For example, 6 seconds against
    /// a 12-second repair duration gives 0.5; fleets without an entry report 0.
    /// </summary>
    public float GetRepairProgress(int fleetId)
    {
        if (!fleetRepairTime.ContainsKey(fleetId))
            return 0;
        return fleetRepairTime[fleetId] / GalaxyAtWarRules.FleetSingleConditionRepairDuration;
    }
    #endregion
    #region task scheduling
    /// <summary>
    /// Creates the task for the system's current owner under the given id and appends it to the
    /// queue. It starts only when Tick fetches it from the head.
    /// </summary>
    public void ScheduleProduction(int productionType, int neededResources, int taskId)
    {
        ProductionTask task = ProductionTask.CreateTask(ownerId, taskId, productionType, neededResources, Id);
        productionQueue.Add(task);
    }

    /// <summary>
    /// Master only: sets the current production task's waiting-resources count to count through a
    /// broadcast. When there is no current task, nothing is sent.
    /// </summary>
    public void DeliverResources(int requestId, int count)
    {
        GalaxyAtWarClient.MasterClientAssertion();
        if (currentProductionTask != null)
            GalaxyAtWarClient.Instance.BroadcastMultiMessage(
                Utilities.Hash64bit("MultiProductionTaskWaitingResourcesSet"),
                currentProductionTask.Id, count);
    }

    /// <summary>
    /// Creates an extraction task for count resources bound for forSystemId and stores its id. The
    /// extractionTask getter resolves it on its next read, and Tick then advances it.
    /// </summary>
    public void ExtractResources(int count, int forSystemId, int requestId, int taskId)
    {
        extractionTaskId = ExtractionTask.CreateTask(ownerId, requestId, taskId, count, Id, forSystemId).Id;
    }
    #endregion
    #region fleet methods
    /// <summary>
    /// Runs every simulation step on each client. Blocking is recomputed first because every later
    /// stage checks isBlocked; then come structure repair, yard repair, extraction, production
    /// start, production progress and heat updates. Local timers advance on every client, but
    /// decisions that change shared state are broadcast only by the master client.
    /// </summary>
    protected override void Tick()
    {
        base.Tick();

        // timeToAdd collects active seconds only when the local human owns this system, and
        // gameTimeToAdd collects them for everyone. Both feed the logistics heats at the end.
        float timeToAdd = 0;
        float gameTimeToAdd = 0;
        bool isEnemyPresent = false;
        int numEnemyFleets = 0;
        // Counts fleets in groups belonging to actors other than the owner. Any non-empty foreign
        // group marks an enemy presence; empty groups do not count.
        foreach (KeyValuePair<ActorId, FleetGroup> fleetGroupPair in fleetGroups)
        {
            if (fleetGroupPair.Key != ownerId && fleetGroupPair.Value.Fleets.Length > 0)
            {
                numEnemyFleets += fleetGroupPair.Value.Fleets.Length;
                isEnemyPresent = true;
            }
        }
        // The system is blocked while a siege, an invasion or an enemy fleet is present, and
        // unblocked otherwise.
        if (siege != null || invasion != null || isEnemyPresent)
        {
            if (!isBlocked)
            {
                isBlocked = true;
            }
        }
        else if (!isEnemyPresent && siege == null && invasion == null)
        {
            if (isBlocked)
            {
                isBlocked = false;
            }
        }
        // Structure repair accrues only while the system is unblocked and the structure is
        // damaged. Once the duration reaches the rules limit, the master broadcasts one repair,
        // whose handler adds a hit point and resets the timer, so one point returns per full
        // duration.
        if (!isBlocked && hasBattleStation && battleStationHitPoints < GalaxyAtWarRules.PlanetSystemBattleStationHitPoints)
        {
            battleStationRepairDuration += GalaxyAtWarTimer.deltaTime;
            if (GalaxyAtWarClient.IsMasterClient && battleStationRepairDuration >= GalaxyAtWarRules.PlanetSystemBattleStationRepairDuration)
                GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiPlanetSystemRepairStation"), Id);
        }
        // Kinetic shields follow the same one-point-per-duration repair.
        if (!isBlocked && hasKineticShield && kineticShieldsHitPoints < GalaxyAtWarRules.PlanetSystemKineticShieldsHitPoints)
        {
            kineticShieldsRepairDuration += GalaxyAtWarTimer.deltaTime;
            if (GalaxyAtWarClient.IsMasterClient && kineticShieldsRepairDuration >= GalaxyAtWarRules.PlanetSystemKineticShieldsRepairDuration)
                GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiPlanetSystemRepairKineticShields"), Id);
        }

        // A repair yard mends the owner's docked fleets while it is unblocked.
        if (systemType == PlanetSystemType.RepairYard && fleetGroups.ContainsKey(OwnerId) && !isBlocked)
        {
            ArrayList toRepair = new ArrayList();
            // The break below stops at the first damaged fleet, so only one fleet is worked on per
            // tick and fleets are mended one at a time in group order.
            foreach (int fleetId in fleetGroups[OwnerId].Fleets)
            {
                Fleet f = GalaxyAtWarObject.GetById<Fleet>(fleetId);
                if (f.Condition < f.ConditionMax)
                {
                    if (GalaxyAtWarClient.LocalHumanActorID == OwnerId)
                        timeToAdd += GalaxyAtWarTimer.deltaTime;
                    gameTimeToAdd += GalaxyAtWarTimer.deltaTime;
                    // A fleet that starts repairing gets a fresh entry at 0. If it has attrition,
                    // the master also broadcasts an attrition level of 0 for it.
                    if (!fleetRepairTime.ContainsKey(f.Id))
                    {
                        fleetRepairTime.Add(f.Id, 0);
                        if (f.attritionLevel > 0 && GalaxyAtWarClient.IsMasterClient)
                            GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiFleetUpdateAttritionLevel"), f.Id, 0f);
                    }
                    // Once the accumulated time reaches one repair duration, the master queues the
                    // fleet. The consume handler then adds one condition point and zeroes its
                    // timer.
                    fleetRepairTime[f.Id] += GalaxyAtWarTimer.deltaTime;
                    if (GalaxyAtWarClient.IsMasterClient && fleetRepairTime[f.Id] >= GalaxyAtWarRules.FleetSingleConditionRepairDuration)
                        toRepair.Add(f.Id);
                    break;
                }
            }
            if (GalaxyAtWarClient.IsMasterClient && toRepair.Count > 0)
                GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiPlanetSystemConsumeRepairPoints"), Id, toRepair);
        }

        // A blocked system ends its extraction through LogisticsManager. Otherwise, the time since
        // the task's timestamp, scaled by the owner's command point efficiency, is checked against
        // the single extraction duration.
        if (extractionTask != null)
        {
            if (isBlocked)
            {
                LogisticsManager.HandleExtractionFinished(extractionTask);
            }
            else
            {
                if (GalaxyAtWarClient.LocalHumanActorID == OwnerId)
                    timeToAdd += GalaxyAtWarTimer.deltaTime;
                gameTimeToAdd += GalaxyAtWarTimer.deltaTime;
                float extractionTime = GalaxyAtWarTimer.time - extractionTask.extractionTimeStamp;
                float extractionLimit = GalaxyAtWarRules.PlanetSystemSingleExtractionDuration;
                GalaxyAtWarActor actor = GalaxyAtWarClient.Instance.GetActorById(OwnerId);
                // Efficiency scales elapsed time. For example, 15 seconds at efficiency 0.5 count
                // as 7.5, so a 10-second extraction needs more than 20 real seconds.
                extractionTime *= actor.CommandPointsEfficiency;

                if (extractionTime > extractionLimit)
                {
                    // Advancing the timestamp by exactly one duration, rather than setting it to
                    // now, carries any extra elapsed time over to the next unit. Each unit raises
                    // both the extracted count and the waiting count.
                    extractionTask.extractionTimeStamp += extractionLimit;
                    extractionTask.extractedResources++;
                    extractionTask.resourcesWaitingToBeSent++;
                    // When the receiver is this system, waiting resources count as sent at once.
                    // The master reports the delivery and finishes the task once the needed amount
                    // has been sent.
                    if (extractionTask.receiverSystemId == Id)
                    {
                        // we operate on planet itself
                        if (GalaxyAtWarClient.IsMasterClient)
                            LogisticsManager.HandleResourcesDelivered(extractionTask.requestId, -1, extractionTask.resourcesWaitingToBeSent, false);
                        extractionTask.sentResources += extractionTask.resourcesWaitingToBeSent;
                        extractionTask.resourcesWaitingToBeSent = 0;
                        if (GalaxyAtWarClient.IsMasterClient && extractionTask.sentResources >= extractionTask.neededResources)
                        {
                            LogisticsManager.HandleExtractionFinished(extractionTask);
                        }
                    }
                    else
                    {
                        // we need a transport to other system
                        if (GalaxyAtWarClient.IsMasterClient)
                        {
                            // A transport leaves once every needed resource has been extracted or
                            // the waiting pile fills a transport.
                            if (extractionTask.extractedResources >= extractionTask.neededResources || extractionTask.resourcesWaitingToBeSent >= GalaxyAtWarRules.TransportFleetCapacity)
                            {
                                int[] path;
                                float pathDistance;
                                // This system has to pass every safety check, and a path to the
                                // receiver that avoids enemy systems and invasions has to exist;
                                // otherwise the extraction is ended instead.
                                if (IsSystemSafeForActor(this, OwnerId, SafetyFlags.AvoidEverything) && LogisticsManager.FindPathBetween(Id, extractionTask.receiverSystemId, OwnerId, SafetyFlags.AvoidEnemySystems | SafetyFlags.AvoidInvasions, false, out path, out pathDistance))
                                {
                                    int id = GalaxyAtWarObject.GetNextId<TransportFleet>();
                                    // A transport carries at most TransportFleetCapacity. For
                                    // example, 7 waiting with a capacity of 5 sends 5 and sets the
                                    // waiting count to 2.
                                    int transportedResourcesCount = Mathf.Clamp(extractionTask.resourcesWaitingToBeSent, 0, GalaxyAtWarRules.TransportFleetCapacity);
                                    LogisticsManager.HandleResourceInSpace(extractionTask.requestId, id, transportedResourcesCount);
                                    // path[1] is the first hop, and its distance, connection speed
                                    // and ownership bonus from this system travel with the
                                    // creation message.
                                    PlanetSystem nextSystem = GalaxyAtWarObject.GetById<PlanetSystem>(path[1]);
                                    float distance = GetDistanceTo(nextSystem);
                                    float connSpeed = GetConnectionSpeed(nextSystem);
                                    float speedBonus = GetSpeedBonusForOwnershipTo(nextSystem, OwnerId);
                                    GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiCreateTransportFleet"), OwnerId, id, Id, path[1], distance, connSpeed, speedBonus, extractionTask.receiverSystemId, transportedResourcesCount, extractionTask.Id, extractionTask.requestId);
                                    // The increase in sent resources and the new waiting count are
                                    // broadcast rather than set here, so every client applies the
                                    // same values.
                                    GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiExtractionTaskSentResourcesIncrease"), extractionTask.Id, transportedResourcesCount);
                                    GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiExtractionTaskWaitingResourcesSet"), extractionTask.Id, extractionTask.resourcesWaitingToBeSent - transportedResourcesCount);
                                    if (extractionTask.sentResources >= extractionTask.neededResources)
                                    {
                                        LogisticsManager.HandleExtractionFinished(extractionTask);
                                    }
                                }
                                else
                                {
                                    LogisticsManager.HandleExtractionFinished(extractionTask);
                                }
                            }
                        }
                    }
                }
            }
        }

        // start producing on current task
        if (GalaxyAtWarClient.IsMasterClient && currentProductionTask == null && productionQueue.Count > 0 && !isBlocked)
        {
            // list changed because of communication lag. Send only one task per tick, and wait for the network result
            GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiPlanetSystemFetchNewProductionTaskFromQueue"), Id, productionQueue[0].Id);
            // ask for resources
            LogisticsManager.RequestResources(currentProductionTask.ownerId, currentProductionTask.Id, currentProductionTask.systemId, currentProductionTask.neededResources);
        }

        // production ticking
        if (currentProductionTask != null)
        {
            // Production pauses while the system is blocked, or while an unfinished task has no
            // resources waiting to be processed. Resetting the timestamp to now keeps idle time
            // from counting toward the next unit.
            if (isBlocked || (!currentProductionTask.IsCompleted() && currentProductionTask.resourcesWaitingToBeProcessed == 0))
            {
                currentProductionTask.productionTimeStamp = GalaxyAtWarTimer.time;
            }
            else
            {
                if (GalaxyAtWarClient.LocalHumanActorID == OwnerId)
                    timeToAdd += GalaxyAtWarTimer.deltaTime;
                gameTimeToAdd += GalaxyAtWarTimer.deltaTime;
                // Fleet tasks use their own duration, and elapsed time is scaled by the owner's
                // efficiency as in extraction.
                float productionTime = GalaxyAtWarTimer.time - currentProductionTask.productionTimeStamp;
                float productionLimit = GalaxyAtWarRules.IsFleet((ProductionTask.ProductionType)currentProductionTask.productionType) ?
                    GalaxyAtWarRules.PlanetSystemSingleFleetProductionDuration : GalaxyAtWarRules.PlanetSystemSingleProductionDuration;
                GalaxyAtWarActor actor = GalaxyAtWarClient.Instance.GetActorById(OwnerId);
                productionTime *= actor.CommandPointsEfficiency;

                // Each full duration processes one waiting resource. The timestamp then resets to
                // now, so leftover time is dropped, unlike in extraction: with a 10-second limit,
                // 12 scaled seconds process one unit and the extra 2 are lost.
                if (productionTime > productionLimit)
                {
                    if (currentProductionTask.resourcesWaitingToBeProcessed > 0)
                    {
                        currentProductionTask.processedResources++;
                        currentProductionTask.resourcesWaitingToBeProcessed--;
                    }
                    currentProductionTask.productionTimeStamp = GalaxyAtWarTimer.time;
                }


                // On completion, the master broadcasts the message matching
                // MultiPlanetSystemProductionCompleted, whose handler deletes the task and clears
                // currentProductionTaskId. The product is then created for the system's owner.
                if (GalaxyAtWarClient.IsMasterClient && currentProductionTask.IsCompleted())
                {
                    // we finished production. do what we need
                    ProductionTask.ProductionType productionType = (ProductionTask.ProductionType)currentProductionTask.productionType;
                    GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiPlanetSystemProductionCompleted"), Id, currentProductionTask.Id);
                    switch (productionType)
                    {
                        case ProductionTask.ProductionType.BuildBattleFleet:
                            // Each fleet case reserves the next fleet id, broadcasts the fleet's
                            // creation, looks the fleet up by that id, docks it here through
                            // MasterClient_AddFleets, and reports the finished fleet. The lookup
                            // expects the created fleet to be available locally by then.
                            int tfId = GalaxyAtWarObject.GetNextId<Fleet>();
                            string tfName = GalaxyAtWarObject.GenerateName<Fleet>();
                            GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiCreateBattleFleet"), tfId, tfName, 1, ownerId);
                            Fleet bf = GalaxyAtWarObject.GetById<Fleet>(tfId);
                            MasterClient_AddFleets(new ArrayList(new int[] { bf.Id }));
                            GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiPlanetSystemFleetProductionFinished"), Id, bf.Id, ownerId);
                            break;
                        case ProductionTask.ProductionType.BuildInvasionFleet:
                            int iffId = GalaxyAtWarObject.GetNextId<Fleet>();
                            string iffName = GalaxyAtWarObject.GenerateName<Fleet>();
                            GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiCreateInvasionFleet"), iffId, iffName, 1, ownerId);
                            Fleet invf = GalaxyAtWarObject.GetById<Fleet>(iffId);
                            MasterClient_AddFleets(new ArrayList(new int[] { invf.Id }));
                            GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiPlanetSystemFleetProductionFinished"), Id, invf.Id, ownerId);
                            break;
                        case ProductionTask.ProductionType.BuildSiegeFleet:
                            int sfId = GalaxyAtWarObject.GetNextId<Fleet>();
                            string sfName = GalaxyAtWarObject.GenerateName<Fleet>();
                            GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiCreateSiegeFleet"), sfId, sfName, 1, ownerId);
                            Fleet sf = GalaxyAtWarObject.GetById<Fleet>(sfId);
                            MasterClient_AddFleets(new ArrayList(new int[] { sf.Id }));
                            GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiPlanetSystemFleetProductionFinished"), Id, sf.Id, ownerId);
                            break;
                        case ProductionTask.ProductionType.RecruitTroops:
                            // Troops become a new army at maximum condition, installed here
                            // through MasterClient_AddArmies, which accepts only armies that are
                            // not stationed anywhere yet.
                            int aId = GalaxyAtWarObject.GetNextId<Army>();
                            GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiCreateArmy"), aId, ownerId, GalaxyAtWarRules.ArmyMaximumCondition, 1, -1);
                            Army army = GalaxyAtWarObject.GetById<Army>(aId);
                            MasterClient_AddArmies(new ArrayList(new int[] { army.Id }));
                            GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiPlanetSystemArmyProductionFinished"), Id, army.Id, ownerId);
                            break;
                        case ProductionTask.ProductionType.ConstructBattleStation:
                            // Structures are created by broadcast with produced set to true, so
                            // the Produced event fires along with Created.
                            GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiPlanetSystemCreateOrbitalStation"), Id, ownerId, true);
                            break;
                        case ProductionTask.ProductionType.ConstructKineticShield:
                            GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiPlanetSystemCreateKineticShields"), Id, ownerId, true);
                            break;
                    }
                }
            }
        }

        //Test Logistics heat algorithm
        if (fleetGroups.ContainsKey(GalaxyAtWarClient.LocalHumanActorID))
        {
            // Presence heat grows by fleet count times seconds. For example, 3 local fleets over
            // 0.5 seconds add 1.5.
            ownPresenceHeat += fleetGroups[GalaxyAtWarClient.LocalHumanActorID].Fleets.Length * GalaxyAtWarTimer.deltaTime;
        }
        foreach (var pair in fleetGroups)
        {
            totalPresenceHeat += pair.Value.Fleets.Length * GalaxyAtWarTimer.deltaTime;
        }

        // While a battle, invasion or siege is active, warfare heat grows by deltaTime squared
        // each tick.
        warfareHeat += GalaxyAtWarTimer.deltaTime * (battle != null || invasion != null || siege != null ? GalaxyAtWarTimer.deltaTime : 0);
        // Logistics heats grow by deltaTime times the active seconds gathered above, where each
        // active stage added one deltaTime. For example, a 0.1-second tick with extraction and
        // production both active gives 0.2 and adds 0.02.
        ownLogisticsHeat += GalaxyAtWarTimer.deltaTime * timeToAdd;
        totalLogisticsHeat += GalaxyAtWarTimer.deltaTime * gameTimeToAdd;
    }

    #endregion

    #region order methods to master client for task-related things
    /// <summary>
    /// Master only: validates a scheduling request and broadcasts it with the rules cost and a
    /// newly reserved task id. A type not allowed in multiples is silently refused when one is
    /// already current or queued.
    /// </summary>
    public void OrderScheduleProduction(int productionType)
    {
        GalaxyAtWarClient.MasterClientAssertion();

        // check permission
        // if task of this type is currently in progress - deny
        var type = (ProductionTask.ProductionType)productionType;
        if (!GalaxyAtWarRules.AreMultipleTypesPermittedOnQueue(type))
        {
            if (currentProductionTask != null && currentProductionTask.productionType == productionType)
                return;
            foreach (var prodTask in productionQueue)
            {
                if (prodTask.productionType == productionType)
                    return;
            }
        }
        // check cost
        int cost = GalaxyAtWarRules.GetResourceCost(type);
        // The id is reserved here so that every client creates the task under the same id.
        int productionId = GalaxyAtWarObject.GetNextId<ProductionTask>();
        GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiPlanetSystemScheduleProduction"), Id, productionType, cost, productionId);
    }

    /// <summary>
    /// Master only: asks all clients to drop the task at taskIndex, sending its id too so each
    /// receiver can check that the index still points at the same task.
    /// </summary>
    public void OrderRemoveTaskFromQueue(int taskIndex)
    {
        GalaxyAtWarClient.MasterClientAssertion();

        // NOTE: this function blindly assumes that getting the task Id for the specified index will uniquely identify the production task
        // this is important because it's possible to submit (and synchronize) task A for deletion, and task B for deletion at the same time
        // this means at the start of the block below, all clients will have the same production queue, but at the end of it, they'll all
        // have different ones, and likely diverge from each other as a result.

        // prevent cases where we try to remove a task that doesn't exist anymore because somebody else removed tasks at the same time (this can happen because we don't 
        // synchronize ordered actions on the master client but directly on all clients), causing the list of tasks to be different at a given index for different clients
        if (productionQueue.Count > taskIndex)
            GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiPlanetSystemRemoveTaskFromQueue"), Id, productionQueue[taskIndex].Id, taskIndex);
    }


    /// <summary>
    /// Master only: releases the current task's reservations and cancels only that task. Queued
    /// tasks stay, and the next one is fetched on a later tick.
    /// </summary>
    public void OrderCancelProduction()
    {
        GalaxyAtWarClient.MasterClientAssertion();

        if (currentProductionTask != null)
        {
            // remove reservations from planet systems
            LogisticsManager.AbandonProductionTask(currentProductionTask);
            GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiPlanetSystemCurrentProductionCancelled"), Id, currentProductionTask.Id);
        }
    }
    #endregion
    #region master client synced methods
    /// <summary>
    /// Empty groups are collected first and destroyed after the loop, so no destruction happens
    /// while the dictionary is being enumerated.
    /// </summary>
    public void MasterClient_RemoveEmptyFleetGroups()
    {
        GalaxyAtWarClient.MasterClientAssertion();
        List<FleetGroup> toDestroy = new List<FleetGroup>();
        foreach (KeyValuePair<ActorId, FleetGroup> pair in fleetGroups)
        {
            var fleetGroup = pair.Value;
            if (fleetGroup.Fleets.Length == 0)
                toDestroy.Add(fleetGroup);
        }
        for (int i = 0; i < toDestroy.Count; i++)
            GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiFleetGroupDestroy"), toDestroy[i].Id);
    }

    /// <summary>
    /// Announces the destruction, then passes the system through the ownership and type changes.
    /// Those cancel running production and extraction before the system becomes neutral and of type
    /// Nothing.
    /// </summary>
    public void MasterClient_Destroy()
    {
        GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiPlanetSystemDestroyed"), Id);
        MasterClient_ChangeOwnership(ActorId.Neutral);
        MasterClient_ChangeType(PlanetSystemType.Nothing);
    }

    /// <summary>
    /// Turns invasion fleets into armies stationed here. Every check runs before any broadcast: a
    /// non-empty list, free capacity, a single shared fleet group and only invasion fleets, so a
    /// rejected batch changes nothing.
    /// </summary>
    public void MasterClient_GarrisonSystemWithFleets(ArrayList fleetIds)
    {
        GalaxyAtWarClient.MasterClientAssertion();

        if (fleetIds.Count == 0)
        {
            MCDebug.Logger.LogError("Cannot garrison system " + name + " with 0 fleets.");
            return;
        }
        ArrayList armyIds = new ArrayList();
        int groupId = -1;
        ArrayList fleetIdsToRemoveFromGroup = new ArrayList();
        // The capacity check counts current armies plus the new ones. For example, a class-3
        // system holding 2 armies refuses 2 fleets because 4 exceeds 3.
        if (armies.Count + fleetIds.Count > CurrentSystemClass)
        {
            MCDebug.Logger.LogError("Cannot garrison system " + name + " as it its garrison capacity is exhausted.");
            return;
        }
        foreach (int fleetId in fleetIds)
        {
            Fleet fleet = GalaxyAtWarObject.GetById<Fleet>(fleetId);
            if (groupId != -1 && groupId != fleet.myFleetGroup.Id)
            {
                MCDebug.Logger.Assert("Trying to garrison system " + name + " with fleets from different groups!");
                return;
            }
            if (fleet.FleetType != EFleetType.Invasion)
            {
                MCDebug.Logger.Assert("Trying to garrison system " + name + " with non-invasion fleets!");
                return;
            }
            groupId = fleet.myFleetGroup.Id;

        }
        // Each fleet gets a newly reserved army id, created for the fleet's owner at maximum
        // condition and carrying the fleet's Rank.
        foreach (int fleetId in fleetIds)
        {
            int armyId = GalaxyAtWarObject.GetNextId<Army>();
            Fleet fleet = GalaxyAtWarObject.GetById<Fleet>(fleetId);
            GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiCreateArmy"), armyId, fleet.OwnerId, GalaxyAtWarRules.ArmyMaximumCondition, fleet.Rank, -1);
            armyIds.Add(armyId);
            fleetIdsToRemoveFromGroup.Add(fleetId);
        }
        // In order, the fleets leave their group, become armies, and the armies are installed; any
        // group left empty is removed afterwards.
        if (armyIds.Count > 0)
        {
            if (groupId != -1)
            {
                GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiFleetGroupRemoveFleets"), groupId, fleetIdsToRemoveFromGroup);
            }
            GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiBatchFleetsBecameArmies"), fleetIdsToRemoveFromGroup);
            GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiBatchInstallArmiesInSystem"), armyIds, Id);
            MasterClient_RemoveEmptyFleetGroups();
        }
    }

    /// <summary>
    /// Removes the station locally: clears the flag and the repair timer so a later station starts
    /// fresh, counts the loss for the owner and raises BattleStationDestroyed.
    /// </summary>
    public void Client_DestroyBattleStation()
    {
        hasBattleStation = false;
        battleStationRepairDuration = 0;
        GalaxyAtWarAnalytics.GetForActor(OwnerId).BattleStationsLost++;
        if (BattleStationDestroyed != null)
            BattleStationDestroyed(this);
    }

    /// <summary>
    /// Same local removal for the kinetic shield, with its own timer, loss counter and event.
    /// </summary>
    public void Client_DestroyKineticShield()
    {
        hasKineticShield = false;
        kineticShieldsRepairDuration = 0;
        GalaxyAtWarAnalytics.GetForActor(OwnerId).KineticShieldsLost++;
        if (KineticShieldDestroyed != null)
            KineticShieldDestroyed(this);
    }

    /// <summary>
    /// Collects empty groups the same way as MasterClient_RemoveEmptyFleetGroups, but calls the
    /// destroy handler directly instead of broadcasting.
    /// </summary>
    public void Client_RemoveEmptyFleetGroups()
    {
        GalaxyAtWarClient.MasterClientAssertion();
        List<FleetGroup> toDestroy = new List<FleetGroup>();
        foreach (KeyValuePair<ActorId, FleetGroup> pair in fleetGroups)
        {
            var fleetGroup = pair.Value;
            if (fleetGroup.Fleets.Length == 0)
                toDestroy.Add(fleetGroup);
        }
        for (int i = 0; i < toDestroy.Count; i++)
            FleetGroup.MultiFleetGroupDestroy(toDestroy[i].Id);
    }

    /// <summary>
    /// Groups the fleets by owner. Each owner's fleets are either added to that owner's group
    /// docked here, or placed in a new group docked to this system under a reserved id. For
    /// example, fleets from two actors where only one has a group here produce one add message and
    /// one create message.
    /// </summary>
    public void MasterClient_AddFleets(ArrayList fleets)
    {
        GalaxyAtWarClient.MasterClientAssertion();

        Dictionary<ActorId, ArrayList> actorFleets = new Dictionary<ActorId, ArrayList>();
        foreach (int fleetID in fleets)
        {
            Fleet fleet = GalaxyAtWarObject.GetById<Fleet>(fleetID);
            if (!actorFleets.ContainsKey(fleet.OwnerId))
                actorFleets.Add(fleet.OwnerId, new ArrayList());
            actorFleets[fleet.OwnerId].Add(fleet.Id);
        }
        foreach (KeyValuePair<ActorId, ArrayList> actorFleetsPair in actorFleets)
        {
            if (fleetGroups.ContainsKey(actorFleetsPair.Key))
                GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiAddFleetsToGroup"), fleetGroups[actorFleetsPair.Key].Id, actorFleetsPair.Value);
            else
            {
                int id = GalaxyAtWarObject.GetNextId<FleetGroup>();
                ActorId owner = actorFleetsPair.Key;
                GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiCreateFleetGroupDockedToSystem"), id, owner, actorFleetsPair.Value, Id);
            }
        }
    }

    /// <summary>
    /// Mirrors MasterClient_AddFleets: groups fleets by owner, removes them from each owner's
    /// docked group, logs owners who have no group here, and then removes groups left empty.
    /// </summary>
    public void MasterClient_RemoveFleets(ArrayList fleets)
    {
        GalaxyAtWarClient.MasterClientAssertion();
        Dictionary<ActorId, ArrayList> actorFleets = new Dictionary<ActorId, ArrayList>();
        foreach (int fleetID in fleets)
        {
            Fleet fleet = GalaxyAtWarObject.GetById<Fleet>(fleetID);
            if (!actorFleets.ContainsKey(fleet.OwnerId))
                actorFleets.Add(fleet.OwnerId, new ArrayList());
            actorFleets[fleet.OwnerId].Add(fleet.Id);
        }
        foreach (KeyValuePair<ActorId, ArrayList> actorFleetsPair in actorFleets)
        {
            if (fleetGroups.ContainsKey(actorFleetsPair.Key))
                GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiFleetGroupRemoveFleets"), fleetGroups[actorFleetsPair.Key].Id, actorFleetsPair.Value);
            else MCDebug.Logger.LogError<Logic>("Cannot remove actor " + actorFleetsPair.Key.ToString() + " fleets from system " + name + " as the actor does not have fleet group at that system.");
        }
        MasterClient_RemoveEmptyFleetGroups();
    }

    /// <summary>
    /// Starts at most one battle and none while one is running. Two or more groups always fight; a
    /// single group fights only if it belongs to someone other than the owner and the system has a
    /// station with hit points left.
    /// </summary>
    public void MasterClient_StartBattleIfConditionsMet()
    {
        GalaxyAtWarClient.MasterClientAssertion();
        if (battle != null)
            return;
        // should be multiple groups
        bool shouldStartBattle = (fleetGroups.Count >= 2);
        // should be station with > 0 hp and one non-owner group
        bool shouldStartBattleWithStation = false;
        if (hasBattleStation && battleStationHitPoints > 0 && fleetGroups.Count == 1)
        {
            foreach (var pair in fleetGroups)
            {
                if (pair.Key != ownerId)
                    shouldStartBattleWithStation = true;
            }
        }

        if (shouldStartBattle || shouldStartBattleWithStation)
        {
            int battleId = GalaxyAtWarObject.GetNextId<FleetBattle>();
            GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiStartBattle"), battleId, Id);
        }
    }

    /// <summary>
    /// Before the ownership message goes out, running production is abandoned and cancelled
    /// together with the queue, any extraction is ended, and a main system's change is passed to
    /// GalaxyAtWarCore, so the old owner's tasks do not carry over.
    /// </summary>
    public void MasterClient_ChangeOwnership(ActorId newOwnership)
    {
        GalaxyAtWarClient.MasterClientAssertion();
        if (currentProductionTask != null)
        {
            // remove reservations from planet systems
            LogisticsManager.AbandonProductionTask(currentProductionTask);
            GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiPlanetSystemProductionCancelled"), Id, currentProductionTask.Id);
        }
        if (extractionTask != null)
        {
            LogisticsManager.HandleExtractionFinished(extractionTask);
        }
        if (mainSystem)
            GalaxyAtWarCore.HandleMainSystemChangedOwnership(Id, newOwnership);
        GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiSystemChangedOwnership"), Id, newOwnership);
    }

    /// <summary>
    /// Installs only armies that exist and are not stationed anywhere. Others are logged and
    /// skipped, and nothing is sent if none qualify.
    /// </summary>
    public void MasterClient_AddArmies(ArrayList armyIds)
    {
        GalaxyAtWarClient.MasterClientAssertion();
        ArrayList validIds = new ArrayList();
        foreach (int armyId in armyIds)
        {
            Army army = GalaxyAtWarObject.GetById<Army>(armyId);
            if (army != null)
            {
                if (army.stationingInSystemId == -1)
                    validIds.Add(armyId);
                else
                    MCDebug.Logger.LogWarning("Cannot add army " + armyId + " to system " + name + " as the army is stationed in another system.");
            }
            else
                MCDebug.Logger.LogWarning("Cannot add army " + armyId + " to system " + name + " as the army does not exist.");
        }
        if (validIds.Count > 0)
            GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiBatchInstallArmiesInSystem"), validIds, Id);
    }

    /// <summary>
    /// Ends production, together with its queue, and extraction the same way as an ownership
    /// change, then broadcasts the new type.
    /// </summary>
    public void MasterClient_ChangeType(PlanetSystemType type)
    {
        GalaxyAtWarClient.MasterClientAssertion();
        if (currentProductionTask != null)
        {
            // remove reservations from planet systems
            LogisticsManager.AbandonProductionTask(currentProductionTask);
            GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiPlanetSystemProductionCancelled"), Id, currentProductionTask.Id);
        }
        if (extractionTask != null)
        {
            LogisticsManager.HandleExtractionFinished(extractionTask);
        }
        GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiSystemChangedType"), Id, (int)type);
    }
    /// <summary>
    /// Removes the owner's entry only when the docked group is this exact group by id, then clears
    /// its home system and repairing flag and raises OnFleetGroupUndocked. A mismatch is logged and
    /// leaves the system unchanged.
    /// </summary>
    public void Client_UndockFleetGroup(FleetGroup fleetGroup)
    {
        if (fleetGroups.ContainsKey(fleetGroup.OwnerId))
        {
            if (fleetGroups[fleetGroup.OwnerId].Id == fleetGroup.Id)
            {
                fleetGroups.Remove(fleetGroup.OwnerId);
                fleetGroup.homeSystemId = -1;
                fleetGroup.repairing = false;
                if (OnFleetGroupUndocked != null)
                    OnFleetGroupUndocked(Id);
            }
            else
            {
                Debug.LogError("Cannot undock fleet group " + fleetGroup.Id + " from system " + name + ", as the group docked here has id " + fleetGroups[fleetGroup.OwnerId].Id);
            }
        }
        else
        {
            Debug.LogError("Cannot undock fleet group " + fleetGroup.Id + " as there are no fleet groups for this player at the system " + name);
        }
    }
    #endregion

    /// <summary>
    /// Checks each requested flag in turn and returns false at the first one that applies. With no
    /// flags set, every system counts as safe.
    /// </summary>
    public static bool IsSystemSafeForActor(PlanetSystem system, ActorId actorId, SafetyFlags safetyFlags)
    {
        // Enemy systems are those owned by another actor that is not neutral.
        if ((safetyFlags & SafetyFlags.AvoidEnemySystems) != 0 &&
              system.OwnerId != actorId &&
              system.OwnerId != ActorId.Neutral) return false;
        if ((safetyFlags & SafetyFlags.AvoidBattles) != 0 && system.battle != null) return false;

        // During an invasion, the system is unsafe for the owner when the owner takes part, and
        // unsafe for an outsider who takes no part. It stays safe for an owner who is not involved
        // and for a non-owner who is.
        if ((safetyFlags & SafetyFlags.AvoidInvasions) != 0 && system.invasion != null) {
            if (system.invasion.IsActorInInvasion(actorId) && system.OwnerId == actorId ||
            !system.invasion.IsActorInInvasion(actorId) && system.OwnerId != actorId)
                return false;
        } 
        
        // A siege makes the system unsafe for everyone except its attacker.
        if ((safetyFlags & SafetyFlags.AvoidSieges) != 0 && system.siege != null && system.siege.attackerId != actorId) return false;
        // Fleets count as a danger when any group is present and none belongs to the actor. For
        // example, a system holding only the actor's group passes, while one holding only a
        // neutral group fails.
        if ((safetyFlags & SafetyFlags.AvoidFleets) != 0 &&
              system.fleetGroups.Count > 0 && !system.fleetGroups.ContainsKey(actorId)) return false;
        if ((safetyFlags & SafetyFlags.AvoidNeutralFleets) != 0 &&
            system.fleetGroups.Count > 0 && system.fleetGroups.ContainsKey(ActorId.Neutral)) return false;
        // Defences matter only in systems the actor does not own.
        if ((safetyFlags & SafetyFlags.AvoidDefences) != 0 &&
            system.OwnerId != actorId &&
            (system.hasKineticShield || system.hasBattleStation)) return false;

        return true;
    }

    /// <summary>
    /// Goes through CurrentSystemClass so the change callback and the string cache update.
    /// </summary>
    public void Client_SetSystemClass(int newClass)
    {
        CurrentSystemClass = newClass; 
    }

    #region network methods
    /// <summary>
    /// Applies an ownership change: stores the new owner, raises OwnershipChanged with the previous
    /// owner, counts a loss and a capture, and adds the system name to the new owner's conquered
    /// list only once.
    /// </summary>
    [NetExport]
    public static void MultiSystemChangedOwnership(int systemId, ActorId ownerId)
    {
        PlanetSystem system = GalaxyAtWarObject.GetById<PlanetSystem>(systemId);
        ActorId oldId = system.OwnerId;
        system.ownerId = ownerId;
        if (OwnershipChanged != null)
            OwnershipChanged(system, oldId);
        GalaxyAtWarAnalytics.GetForActor(oldId).PlanetSystemsLost++;
        GalaxyAtWarAnalytics.GetForActor(ownerId).PlanetSystemsCaptured++;

        ArrayList systemsConquered = GalaxyAtWarAnalytics.GetForActor(ownerId).SystemsConquered;
        if (!systemsConquered.Contains(system.name))
        {
            systemsConquered.Add(system.name);
        }
    }

    [NetExport]
    public static void MultiSystemChangedType(int systemId, int type)
    {
        PlanetSystem system = GalaxyAtWarObject.GetById<PlanetSystem>(systemId);
        system.systemType = (PlanetSystemType)type;
    }

    /// <summary>
    /// Moves the queue head into the current slot only if the head still has the announced id. An
    /// empty queue or a different head is logged and ignored, so clients do not start different
    /// tasks.
    /// </summary>
    [NetExport]
    public static void MultiPlanetSystemFetchNewProductionTaskFromQueue(int systemId, int taskId)
    {
        PlanetSystem system = GalaxyAtWarObject.GetById<PlanetSystem>(systemId);
        if (system.productionQueue.Count == 0)
        {
            Debug.LogError("Cannot fetch production task from empty queue in system " + system.Id);
            return;
        }
        if (system.productionQueue[0].Id != taskId)
        {
            Debug.LogError("Production task id mismatch, when processing 'fetch' message in system " + system.Id);
            return;
        }
        system.currentProductionTaskId = system.productionQueue[0].Id;
        system.productionQueue.RemoveAt(0);
    }

    /// <summary>
    /// Deletes the finished task and clears the current slot, after checking that it is the task
    /// named in the message.
    /// </summary>
    [NetExport]
    public static void MultiPlanetSystemProductionCompleted(int systemId, int taskId)
    {
        PlanetSystem system = GalaxyAtWarObject.GetById<PlanetSystem>(systemId);
        if (system.currentProductionTask == null)
        {
            Debug.LogError("Cannot finish production task in system " + system.Id + ", as this system does not have production task.");
            return;
        }
        if (system.currentProductionTask.Id != taskId)
        {
            Debug.LogError("Production task id mismatch, when processing 'complete' message in system " + system.Id);
            return;
        }
        GalaxyAtWarObject.DeleteById<ProductionTask>(taskId);
        system.currentProductionTaskId = -1;
    }

    /// <summary>
    /// Sent on ownership and type changes: deletes the current task and every queued task, then
    /// empties the queue.
    /// </summary>
    [NetExport]
    public static void MultiPlanetSystemProductionCancelled(int systemId, int taskId)
    {
        PlanetSystem system = GalaxyAtWarObject.GetById<PlanetSystem>(systemId);
        if (system.currentProductionTask == null)
        {
            Debug.LogError("Cannot finish production task in system " + system.Id + ", as this system does not have production task.");
            return;
        }
        if (system.currentProductionTask.Id != taskId)
        {
            Debug.LogError("Production task id mismatch, when processing 'complete' message in system " + system.Id);
            return;
        }
        GalaxyAtWarObject.DeleteById<ProductionTask>(taskId);
        system.currentProductionTaskId = -1;
        for (int i = 0; i < system.productionQueue.Count; i++)
            GalaxyAtWarObject.DeleteById<ProductionTask>(system.productionQueue[i].Id);
        system.productionQueue.Clear();
    }

    /// <summary>
    /// Sent by OrderCancelProduction: deletes only the current task and leaves the queue untouched.
    /// </summary>
    [NetExport]
    public static void MultiPlanetSystemCurrentProductionCancelled(int systemId, int taskId)
    {
        PlanetSystem system = GalaxyAtWarObject.GetById<PlanetSystem>(systemId);
        if (system.currentProductionTask == null)
        {
            Debug.LogError("Cannot finish production task in system " + system.Id + ", as this system does not have production task.");
            return;
        }
        if (system.currentProductionTask.Id != taskId)
        {
            Debug.LogError("Production task id mismatch, when processing 'complete' message in system " + system.Id);
            return;
        }
        GalaxyAtWarObject.DeleteById<ProductionTask>(taskId);
        system.currentProductionTaskId = -1;
    }

    /// <summary>
    /// Deletes the extraction task if it matches taskId and clears the id. With no task, the
    /// message does nothing.
    /// </summary>
    [NetExport]
    public static void MultiPlanetSystemAbortExtractionTask(int systemId, int taskId)
    {
        PlanetSystem system = GalaxyAtWarObject.GetById<PlanetSystem>(systemId);
        if (system.extractionTask != null)
        {
            if (system.extractionTask.Id != taskId)
            {
                Debug.LogError("Extraction task Id does not match!");
                return;
            }
            GalaxyAtWarObject.DeleteById<ExtractionTask>(system.extractionTask.Id);
            system.extractionTaskId = -1;
        }
    }

    /// <summary>
    /// Creates a full-health station unless one already exists, counts it for the system's owner,
    /// raises BattleStationCreated, and also raises BattleStationProduced when produced is true.
    /// </summary>
    [NetExport]
    public static void MultiPlanetSystemCreateOrbitalStation(int systemId, ActorId ownerId, bool produced)
    {
        PlanetSystem system = GalaxyAtWarObject.GetById<PlanetSystem>(systemId);
        if (system.hasBattleStation)
        {
            Debug.LogError("System " + system.name + " already has orbital station!");
            return;
        }
        system.hasBattleStation = true;
        system.battleStationHitPoints = GalaxyAtWarRules.PlanetSystemBattleStationHitPoints;
        GalaxyAtWarAnalytics.GetForActor(system.ownerId).BattleStationsBuilt++;
        if (BattleStationCreated != null)
            BattleStationCreated(system);
        if (produced && BattleStationProduced != null)
            BattleStationProduced(system);
    }

    /// <summary>
    /// Creates full-health kinetic shields unless present, counts them for the owner and raises the
    /// Created event, plus the Produced event when produced is true.
    /// </summary>
    [NetExport]
    public static void MultiPlanetSystemCreateKineticShields(int systemId, ActorId ownerId, bool produced)
    {
        PlanetSystem system = GalaxyAtWarObject.GetById<PlanetSystem>(systemId);
        if (system.hasKineticShield)
        {
            Debug.LogError("System " + system.name + " already has kinetic shields!");
            return;
        }
        system.hasKineticShield = true;
        system.kineticShieldsHitPoints = GalaxyAtWarRules.PlanetSystemKineticShieldsHitPoints;
        GalaxyAtWarAnalytics.GetForActor(system.ownerId).KineticShieldsBuilt++;
        if (KineticShieldCreated != null)
            KineticShieldCreated(system);
        if (produced && KineticShieldProduced != null)
            KineticShieldProduced(system);
    }

    /// <summary>
    /// Resets the repair timer first, then adds one hit point up to the maximum. A system without a
    /// station only logs an error.
    /// </summary>
    [NetExport]
    public static void MultiPlanetSystemRepairStation(int systemId)
    {
        PlanetSystem system = GalaxyAtWarObject.GetById<PlanetSystem>(systemId);
        system.battleStationRepairDuration = 0;
        if (!system.hasBattleStation)
        {
            Debug.LogError("System " + system.name + " cannot repair the station, as it does not have it!");
            return;
        }
        if (system.battleStationHitPoints < GalaxyAtWarRules.PlanetSystemBattleStationHitPoints)
            system.battleStationHitPoints++;
    }

    /// <summary>
    /// Same single-point repair for kinetic shields, with the timer reset before the check.
    /// </summary>
    [NetExport]
    public static void MultiPlanetSystemRepairKineticShields(int systemId)
    {
        PlanetSystem system = GalaxyAtWarObject.GetById<PlanetSystem>(systemId);
        system.kineticShieldsRepairDuration = 0;
        if (!system.hasKineticShield)
        {
            Debug.LogError("System " + system.name + " cannot repair the kinetic shields, as it does not have it!");
            return;
        }
        if (system.kineticShieldsHitPoints < GalaxyAtWarRules.PlanetSystemKineticShieldsHitPoints)
            system.kineticShieldsHitPoints++;
    }

    /// <summary>
    /// Adds one condition point to each listed fleet that is still in its owner's group here and
    /// still damaged, and zeroes its repair time. Any other fleet is logged.
    /// </summary>
    [NetExport]
    public static void MultiPlanetSystemConsumeRepairPoints(int systemId, ArrayList fleets)
    {
        PlanetSystem system = GalaxyAtWarObject.GetById<PlanetSystem>(systemId);

        foreach (int fleetId in fleets)
        {
            Fleet fleet = GalaxyAtWarObject.GetById<Fleet>(fleetId);
            if (system.fleetGroups.ContainsKey(fleet.OwnerId))
            {
                if (system.fleetGroups[fleet.OwnerId].HasFleet(fleet.Id))
                {
                    if (fleet.Condition < fleet.ConditionMax)
                    {
                        fleet.Condition++;
                        system.fleetRepairTime[fleet.Id] = 0;
                        GalaxyAtWarAnalytics.GetForActor(system.ownerId).FleetHitPointsRepaired++;
                    }
                    else
                    {
                        Debug.LogError("Fleet " + fleet.Id + " condition is not less than max condition");

                    }
                }
                else
                {
                    Debug.LogError("Fleet group " + fleet.myFleetGroup.Id + " does not contain fleet " + fleet.Id);

                }
            }
            else
            {
                Debug.LogError("System " + system.name + " does not contain gleet group " + fleet.myFleetGroup.Id);
            }

        }
        // Entries at exactly 0, including those just repaired, are removed, so a fleet that is
        // still damaged gets a fresh entry on the next yard tick.
        system.fleetRepairTime.RemoveWhere((int i, float f) => { return f == 0; });
    }

    /// <summary>
    /// Master-side order: refuses while a battle, siege or invasion is running, or when no fleets
    /// are given, then hands off to MasterClient_GarrisonSystemWithFleets for the remaining checks.
    /// </summary>
    [NetExport]
    public static void MultiOrderGarrisonSystemWithFleets(int systemId, ArrayList fleetIds)
    {
        GalaxyAtWarClient.MasterClientAssertion();
        PlanetSystem system = GalaxyAtWarObject.GetById<PlanetSystem>(systemId);
        if (system.battle != null)
        {
            Debug.LogError("Cannot unload troops in system " + system.name + ", as battle is ongoing.");
            return;
        }
        if (system.siege != null)
        {
            Debug.LogError("Cannot unload troops in system " + system.name + ", as siege is ongoing.");
            return;
        }
        if (system.invasion != null)
        {
            Debug.LogError("Cannot unload troops in system " + system.name + ", as invasion is ongoing.");
            return;
        }               
        if (fleetIds.Count == 0)
        {
            Debug.LogError("Cannot garrison system " + system.name + " with 0 fleets!");
            return;
        }
        system.MasterClient_GarrisonSystemWithFleets(fleetIds);
    }

    /// <summary>
    /// These order handlers run on the master and forward to the matching Order method of the
    /// system.
    /// </summary>
    [NetExport]
    public static void MultiOrderPlanetSystemScheduleProduction(ActorId playerId, int systemId, int productionType)
    {
        GalaxyAtWarClient.MasterClientAssertion();
        PlanetSystem system = GalaxyAtWarObject.GetById<PlanetSystem>(systemId);
        system.OrderScheduleProduction(productionType);
    }

    [NetExport]
    public static void MultiOrderRemoveTaskFromQueue(ActorId playerId, int systemId, int taskIndex)
    {
        GalaxyAtWarClient.MasterClientAssertion();
        PlanetSystem system = GalaxyAtWarObject.GetById<PlanetSystem>(systemId);
        system.OrderRemoveTaskFromQueue(taskIndex);
    }

    [NetExport]
    public static void MultiOrderCancelProduction(ActorId playerId, int systemId)
    {
        GalaxyAtWarClient.MasterClientAssertion();
        PlanetSystem system = GalaxyAtWarObject.GetById<PlanetSystem>(systemId);
        system.OrderCancelProduction();
    }

    /// <summary>
    /// Removes the task only if the index is in range and still holds taskId. A concurrent removal
    /// that shifted the queue makes this message do nothing instead of deleting another task.
    /// </summary>
    [NetExport]
    public static void MultiPlanetSystemRemoveTaskFromQueue(int systemId, int taskId, int taskIndex)
    {
        PlanetSystem system = GalaxyAtWarObject.GetById<PlanetSystem>(systemId);
        if (system.productionQueue.Count > taskIndex)
        {
            ProductionTask task = system.productionQueue[taskIndex];
            if (task.Id == taskId)
            {
                GalaxyAtWarObject.DeleteById<ProductionTask>(taskId);
                system.productionQueue.RemoveAt(taskIndex);
            }
        }
    }

    /// <summary>
    /// Only raises SystemDestroyed; the ownership and type messages sent alongside make the state
    /// changes.
    /// </summary>
    [NetExport]
    public static void MultiPlanetSystemDestroyed(int systemId)
    {
        if (PlanetSystem.SystemDestroyed != null)
            PlanetSystem.SystemDestroyed(systemId);
    }

    /// <summary>
    /// Counts the produced fleet by type for the owner and raises FleetProductionCompleted.
    /// </summary>
    [NetExport]
    public static void MultiPlanetSystemFleetProductionFinished(int systemId, int fleetId, ActorId ownerId)
    {
        PlanetSystem system = GalaxyAtWarObject.GetById<PlanetSystem>(systemId);
        Fleet f = GalaxyAtWarObject.GetById<Fleet>(fleetId);
        switch (f.FleetType)
        {
            case EFleetType.Battle:
                GalaxyAtWarAnalytics.GetForActor(ownerId).ProducedBattleFleets++;
                break;
            case EFleetType.Invasion:
                GalaxyAtWarAnalytics.GetForActor(ownerId).ProducedInvasionFleets++;
                break;
            case EFleetType.Siege:
                GalaxyAtWarAnalytics.GetForActor(ownerId).ProducedSiegeFleets++;
                break;
        }
        if (FleetProductionCompleted != null)
            FleetProductionCompleted(system, f);
    }

    /// <summary>
    /// Resolves the system and army and raises ArmyProductionCompleted; it does not count armies
    /// for analytics.
    /// </summary>
    [NetExport]
    public static void MultiPlanetSystemArmyProductionFinished(int systemId, int armyId, ActorId ownerId)
    {
        PlanetSystem system = GalaxyAtWarObject.GetById<PlanetSystem>(systemId);
        Army a = GalaxyAtWarObject.GetById<Army>(armyId);
        if (ArmyProductionCompleted != null)
            ArmyProductionCompleted(system, a);
    }
    #endregion
    /// <summary>
    /// Debug labels: production shows processed / waiting / needed resources, extraction shows
    /// waiting / sent / needed, followed by one line per queued task.
    /// </summary>
    public void GUI_DebugInfo()
    {
        if (currentProductionTask != null)
            GUILayout.Label("Production: " + currentProductionTask.processedResources + " / " +
                currentProductionTask.resourcesWaitingToBeProcessed + " / " +
                currentProductionTask.neededResources);
        if (extractionTask != null)
            GUILayout.Label("Extraction: " + extractionTask.resourcesWaitingToBeSent + " / " + extractionTask.sentResources + " / " + extractionTask.neededResources);
        if (productionQueue.Count > 0)
        {
            GUILayout.Label("--- Queue ---");
            foreach (var task in productionQueue)
            {
                GUILayout.Label("[production for " + task.neededResources + "]");
            }
        }
    }
}

/*
 * Tracks a group of fleets owned by one actor that is either docked at a planet system or
 * travelling along a path of systems, and keeps attrition, repair status and movement progress up
 * to date each tick. Ordinary instance methods change local state only. The static NetExport
 * handlers apply broadcast messages on every client, while the MasterClient_ methods and the order
 * handlers run on the master client to validate requests and broadcast those messages. On arrival
 * the master client alone decides whether the group passes a waypoint or stops, and whether it
 * docks, merges into the owner's existing group, or starts or joins a battle. Shared state lives
 * in each system's fleetGroups dictionary, keyed by owner, and in each fleet's myFleetGroupId
 * back-reference.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A group holds fleet ids rather than fleet objects and resolves them through GetById each time
/// they are needed. A homeSystemId of -1 means not docked, and a travel id of -1 means not
/// travelling.
/// </summary>
public class FleetGroup : GalaxyAtWarObject
{
    #region Fields
    //Docked to System
    [MultiField]
    public int homeSystemId;
    /// <summary>
    /// Filled lazily by the homeSystem getter and reloaded whenever homeSystemId no longer matches
    /// its Id.
    /// </summary>
    private PlanetSystem cachedHomeSystem;
    //Travel Between
    [MultiField]
    public int travelFromSystemId;
    private PlanetSystem cachedTravelFromSystem;
    [MultiField]
    public int travelToSystemId;
    private PlanetSystem cachedTravelToSystem;
    [MultiField]
    public ArrayList travelPath;
    [MultiField]
    public float travelDistance;
    [MultiField]
    public float travelSpeedMultiplier; //Multiplied to speed.
    [MultiField]
    public float travelSpeedConnectionBonus;
    //Movement
    [MultiField]
    public float travelProgress; //0.0f to travelDistance 
    [MultiField]
    public float movementEta;
    //Attrition
    [MultiField]
    public float attritionInfluence;
    [MultiField]
    public bool repairing;

    /// <summary>
    /// Key under which the group is stored in a system's fleetGroups, so each owner can have only
    /// one group docked per system.
    /// </summary>
    [MultiField] private ActorId ownerId;
    /// <summary>
    /// The Add methods do not check for duplicates, while RemoveFleet expects each id to appear
    /// exactly once.
    /// </summary>
    [MultiField] private List<int> fleets = new List<int>();
    #endregion

    /// <summary>
    /// Raised by both factory methods and after deserialization, so listeners see every group
    /// however it came into being.
    /// </summary>
    public static event Action<FleetGroup> OnCreated;
    public event Action onDestroyed;
    public event Action onJoinedBattle;
    public event Action onMovementStarted;
    public event Action onPathChanged;
    /// <summary>
    /// Receives the arrival system id, or -1 when the group is destroyed while still travelling.
    /// </summary>
    public event Action<int> onMovementFinished;
    public event Action onWaypointReached;
    public event Action onAttritionChanged;
    public event Action onRepairStatusChanged;

    public static event Action<FleetGroup> OnJoinedBattle;
    public static event Action<FleetGroup> OnAboutToDestroy;
    public static event Action<FleetGroup, Fleet> OnFleetRemovedFromGroup;
    public static event Action<FleetGroup, PlanetSystem> FeedbackInBattleInSystem;
    public static event Action<FleetGroup, PlanetSystem> FeedbackArrivedToSystem;
    public static event Action<PlanetSystem> FeedbackDestroyedInBattle;

    /// <summary>
    /// Lazy lookup. If homeSystemId changes from 3 to 5, the cached system's Id 3 no longer matches
    /// and system 5 is fetched. If it becomes -1, the cache is cleared and null is returned.
    /// </summary>
    public PlanetSystem homeSystem
    {
        get
        {
            if (cachedHomeSystem != null && homeSystemId == -1)
            {
                cachedHomeSystem = null;
            }
            else if ((homeSystemId != -1 && cachedHomeSystem == null) || (cachedHomeSystem != null && homeSystemId != cachedHomeSystem.Id))
            {
                cachedHomeSystem = GetById<PlanetSystem>(homeSystemId) as PlanetSystem;
            }

            return cachedHomeSystem;
        }
    }
    /// <summary>
    /// Uses the same caching rule as homeSystem, keyed on travelFromSystemId.
    /// </summary>
    public PlanetSystem travelFromSystem
    {
        get
        {
            if (cachedTravelFromSystem != null && travelFromSystemId == -1)
            {
                cachedTravelFromSystem = null;
            }
            else if ((travelFromSystemId != -1 && cachedTravelFromSystem == null) || (cachedTravelFromSystem != null && travelFromSystemId != cachedTravelFromSystem.Id))
            {
                cachedTravelFromSystem = GetById<PlanetSystem>(travelFromSystemId) as PlanetSystem;
            }

            return cachedTravelFromSystem;
        }
    }
    /// <summary>
    /// Uses the same caching rule as homeSystem, keyed on travelToSystemId.
    /// </summary>
    public PlanetSystem travelToSystem
    {
        get
        {
            if (cachedTravelToSystem != null && travelToSystemId == -1)
            {
                cachedTravelToSystem = null;
            }
            else if ((travelToSystemId != -1 && cachedTravelToSystem == null) || (cachedTravelToSystem != null && travelToSystemId != cachedTravelToSystem.Id))
            {
                cachedTravelToSystem = GetById<PlanetSystem>(travelToSystemId) as PlanetSystem;
            }

            return cachedTravelToSystem;
        }
    }

    /// <summary>
    /// Only allocates an empty path. The system ids keep the int default of 0 instead of -1.
    /// </summary>
    public FleetGroup()
    {
        travelPath = new ArrayList();
    }

    /// <summary>
    /// Used by both factory methods. Setting every system id to -1 starts the group neither docked
    /// nor travelling until the factory fills them in.
    /// </summary>
    private FleetGroup(ActorId ownerId)
    {
        homeSystemId = travelToSystemId = travelFromSystemId = -1;
        this.ownerId = ownerId;
        travelPath = new ArrayList();
    }

    /// <summary>
    /// Raises the same creation event as the factory methods once the deserialized fields are in
    /// place.
    /// </summary>
    public override void OnDeserializationComplete()
    {
        base.OnDeserializationComplete();
        if (OnCreated != null)
        {
            //Game Logic:
            OnCreated(this);
        }
    }

    #region Properties
    public ActorId OwnerId
    {
        get { return ownerId; }
    }
    /// <summary>
    /// Returns a copy, so callers such as MultiFleetGroupTransferFleets can iterate it while the
    /// list changes.
    /// </summary>
    public int[] Fleets
    {
        get { return fleets.ToArray(); }
    }
    #endregion

    public bool IsInOrbit()
    {
        return homeSystemId != -1;
    }

    /// <summary>
    /// Docks the new group only if the owner has no group in the system yet. Otherwise it logs an
    /// error and the group is still returned and announced, but with homeSystemId left at -1.
    /// </summary>
    public static FleetGroup CreateFleetGroupDockedToSystem(int fleetGroupId, ActorId ownerId, int systemId)
    {
        FleetGroup fleetGroup = new FleetGroup(ownerId);
        fleetGroup.Id = fleetGroupId;

        PlanetSystem sys = GetById<PlanetSystem>(systemId) as PlanetSystem;
        if (sys.fleetGroups.ContainsKey(fleetGroup.OwnerId))
        {
            Debug.LogError("Cannot park fleet " + fleetGroupId + " in system " + systemId + ", as there is already fleet " + sys.fleetGroups[fleetGroup.ownerId].Id + " parked here!");
        }
        else
        {
            sys.fleetGroups.Add(fleetGroup.OwnerId, fleetGroup);
            fleetGroup.homeSystemId = systemId;
        }


        if (OnCreated != null)
        {
            OnCreated(fleetGroup);
        }

        // The docked event fires only when the registration above succeeded, which is what the
        // homeSystemId comparison detects.
        if (fleetGroup.homeSystemId == systemId && PlanetSystem.OnFleetGroupDocked != null)
        {
            PlanetSystem.OnFleetGroupDocked(sys.Id);
        }

        return fleetGroup;
    }

    /// <summary>
    /// The path must hold at least two ids, because element 0 becomes the departure and element 1
    /// the next system. The path object is stored as given rather than copied, and movementEta is
    /// not computed here.
    /// </summary>
    public static FleetGroup CreateFleetGroupEnroute(int fleetGroupId, ActorId ownerId, ArrayList path, float progress, float distance, float speedMult, float connectionBonus)
    {
        FleetGroup fleetGroup = new FleetGroup(ownerId);
        fleetGroup.Id = fleetGroupId;

        fleetGroup.travelFromSystemId = (int)path[0];
        fleetGroup.travelToSystemId = (int)path[1];

        fleetGroup.travelProgress = progress;
        fleetGroup.travelDistance = distance;
        fleetGroup.travelSpeedMultiplier = speedMult;
        fleetGroup.travelSpeedConnectionBonus = connectionBonus;
        fleetGroup.travelPath = path;

        if (OnCreated != null)
        {
            //Game Logic:
            OnCreated(fleetGroup);
        }

        return fleetGroup;
    }

    /// <summary>
    /// Resolves every id in list order, so the result lines up with Fleets.
    /// </summary>
    public Fleet[] GetFleets()
    {
        List<Fleet> list = new List<Fleet>();

        for (int n = 0; n < fleets.Count; n++)
        {
            list.Add(GetById<Fleet>(fleets[n]) as Fleet);
        }

        return list.ToArray();
    }

    /// <summary>
    /// The inner break adds a fleet at most once even if a type is repeated in the arguments. With
    /// no types given, the result is empty.
    /// </summary>
    public Fleet[] GetFleetsOfType(params EFleetType[] types)
    {
        List<Fleet> list = new List<Fleet>();

        for (int n = 0; n < fleets.Count; n++)
        {
            Fleet fleet = GetById<Fleet>(fleets[n]) as Fleet;
            for (int i = 0; i < types.Length; i++)
            {
                if (fleet.FleetType == types[i])
                {
                    list.Add(fleet);
                    break;
                }
            }
        }

        return list.ToArray();
    }

    public Fleet[] GetFleets(Func<Fleet, bool> condition)
    {
        List<Fleet> list = new List<Fleet>();

        for (int n = 0; n < fleets.Count; n++)
        {
            Fleet fleet = GetById<Fleet>(fleets[n]) as Fleet;
            if (condition(fleet))
            {
                list.Add(fleet);
            }
        }

        return list.ToArray();
    }

    /// <summary>
    /// If no path is found, nothing is broadcast and the order is silently dropped. The path is
    /// sent as an ArrayList because the message handlers read boxed ints from it.
    /// </summary>
    public void MasterClient_MoveBetween(PlanetSystem fromSystem, PlanetSystem toSystem)
    {
        GalaxyAtWarClient.MasterClientAssertion();
        int[] path;
        float totalDist;
        if (LogisticsManager.FindPathBetween(fromSystem.Id, toSystem.Id, OwnerId, out path, out totalDist))
        {
            GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiFleetGroupStartMovement"), Id, new ArrayList(path));
        }
    }
    /// <summary>
    /// Broadcasts the caller's path without searching or checking it. The receiving handler reads
    /// path[0] as the departure and path[1] as the next system.
    /// </summary>
    public void MasterClient_MoveBetweenUsingPath(PlanetSystem fromSystem, PlanetSystem toSystem, int[] path)
    {
        GalaxyAtWarClient.MasterClientAssertion();
        GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiFleetGroupStartMovement"), Id, new ArrayList(path));
    }

    /// <summary>
    /// Sets the fleet's back-reference and appends the id. It raises no event and does not check
    /// for duplicates.
    /// </summary>
    public void AddFleet(Fleet fleet)
    {
        fleet.myFleetGroupId = Id;
        fleets.Add(fleet.Id);
    }
    /// <summary>
    /// Unlike the id-based overloads, this one needs no lookup because it receives the fleet
    /// objects themselves.
    /// </summary>
    public void AddFleets(ICollection<Fleet> fleets)
    {
        foreach (Fleet fleet in fleets)
        {
            fleet.myFleetGroupId = Id;
            this.fleets.Add(fleet.Id);
            MCDebug.Logger.LogInfo<FleetManipulation>("Adding fleet to FleetGroup (" + Id + ", " + fleet.Id + ")");
        }
    }
    public void AddFleets(ICollection<int> fleets)
    {
        foreach (int fleetId in fleets)
        {
            Fleet fleet = GetById<Fleet>(fleetId) as Fleet;
            fleet.myFleetGroupId = Id;
            this.fleets.Add(fleetId);
            MCDebug.Logger.LogInfo<FleetManipulation>("Adding fleet to FleetGroup (" + Id + ", " + fleetId + ")");
        }
    }
    /// <summary>
    /// Overload used by the network handlers. Every element must be a boxed int, or the foreach
    /// cast throws.
    /// </summary>
    public void AddFleets(ArrayList fleets)
    {
        foreach (int fleetId in fleets)
        {
            Fleet fleet = GetById<Fleet>(fleetId) as Fleet;
            fleet.myFleetGroupId = Id;
            this.fleets.Add(fleetId);
            MCDebug.Logger.LogInfo<FleetManipulation>("Adding fleet to FleetGroup (" + Id + ", " + fleetId + ")");
        }
    }

    /// <summary>
    /// RemoveAll reports how many copies were removed. Only exactly one counts as success, so an id
    /// listed twice is removed completely yet the method still returns false and asserts.
    /// </summary>
    public bool RemoveFleet(Fleet fleet)
    {
        int removed = fleets.RemoveAll(id => id == fleet.Id);
        if (removed == 1)
        {
            // Clears the fleet's back-reference only if it still points at this group, so a fleet
            // already reassigned elsewhere keeps its new group.
            if (fleet.myFleetGroup.Id == Id)
            {
                fleet.myFleetGroupId = -1;
            }

            if (OnFleetRemovedFromGroup != null)
            {
                OnFleetRemovedFromGroup(this, fleet);
            }
            return true;
        }
        else
        {
            MCDebug.Logger.Assert("RemoveFleet returned " + removed + " for fleet " + fleet.Id);
            return false;
        }
    }

    public bool HasFleet(int fleetId)
    {
        return fleets.Contains(fleetId);
    }

    /// <summary>
    /// Listeners are told in this order: movement end with -1 if travelling, the static pre-destroy
    /// event, removal from the registry, then onDestroyed. Finally the instance subscribers are
    /// dropped. Undocking from a system is not done here; MultiFleetGroupDestroy does it first.
    /// </summary>
    public void DestroyMe()
    {
        if (travelFromSystemId != -1 && travelToSystemId != -1)
        {
            if (onMovementFinished != null)
            {
                onMovementFinished(-1);
            }
            // Clearing the travel ids stops Tick and GetAttritionInfluence from treating the group
            // as moving.
            travelFromSystemId = travelToSystemId = -1;
        }

        if (OnAboutToDestroy != null)
        {
            OnAboutToDestroy(this);
        }

        DeleteById<FleetGroup>(Id);
        if (onDestroyed != null)
        {
            onDestroyed();
        }
        onDestroyed = null;
    }

    #region GameLogic
    protected override void Tick()
    {
        base.Tick();

        // Recomputed every tick, but onAttritionChanged fires only when the value actually
        // changes, for example from -1 to 0 when a battle starts in the home system.
        float previousAttritionInfluence = attritionInfluence;
        attritionInfluence = GetAttritionInfluence();
        if (attritionInfluence != previousAttritionInfluence && onAttritionChanged != null)
        {
            onAttritionChanged();
        }

        PlanetSystem sys = null;
        if (homeSystemId != -1)
        {
            sys = GetById<PlanetSystem>(homeSystemId) as PlanetSystem;
        }

        bool wasRepairing = repairing;
        repairing = false;

        // Iterates over a copy so the loop is unaffected if the fleet list changes during it.
        int[] fleetsArray = fleets.ToArray();
        foreach (var fleetId in fleetsArray)
        {
            Fleet fleet = GetById<Fleet>(fleetId) as Fleet;
            // For example, a level of 2 with deltaTime 0.5 and influence +1 becomes 2.5. The value
            // is kept within 0 and FleetMaxAttritionLevel.
            float newLevel = Mathf.Clamp(fleet.attritionLevel + GalaxyAtWarTimer.deltaTime * attritionInfluence, 0.0f, GalaxyAtWarRules.FleetMaxAttritionLevel);

            fleet.attritionLevel = newLevel;
            // Only the master client broadcasts, and only when a fleet sits at the maximum, so
            // every client ends with the same capped value.
            if (fleet.attritionLevel == GalaxyAtWarRules.FleetMaxAttritionLevel && GalaxyAtWarClient.IsMasterClient)
            {
                GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiFleetUpdateAttritionLevel"), fleetId, newLevel);
            }

            if (sys != null && sys.fleetRepairTime.ContainsKey(fleetId))
            {
                repairing = true;
            }
        }
        if (wasRepairing != repairing && onRepairStatusChanged != null)
        {
            onRepairStatusChanged();
        }

        // Every client advances progress locally, but only the master client decides arrival and
        // broadcasts the outcome.
        if (travelFromSystemId != -1 && travelToSystemId != -1)
        {
            // For example, with a base speed of 2, a multiplier of 1.5, a bonus of 1 and deltaTime
            // 0.1, progress grows by 0.3 this tick.
            travelProgress += GalaxyAtWarTimer.deltaTime * GalaxyAtWarRules.FleetGroupSpeed * travelSpeedMultiplier * travelSpeedConnectionBonus;
            movementEta -= GalaxyAtWarTimer.deltaTime;

            if (GalaxyAtWarClient.IsMasterClient)
            {
                if (travelProgress >= travelDistance)
                {
                    PlanetSystem targetSystem = travelToSystem;
                    bool hasBattleStation = false;
                    bool hasEnemyFleet = false;

                    // Reaching a system ends any siege or invasion led by a different attacker.
                    if (targetSystem.siege != null && targetSystem.siege.attackerId != OwnerId)
                    {
                        targetSystem.siege.MasterClient_FinishSiege();
                    }
                    if (targetSystem.invasion != null && targetSystem.invasion.attackerId != OwnerId)
                    {
                        targetSystem.invasion.MasterClient_FinishInvasion();
                    }

                    // Any group whose owner key differs from this owner counts as an enemy fleet.
                    foreach (var fg in targetSystem.fleetGroups)
                    {
                        ActorId playerId = fg.Key;
                        if (playerId != OwnerId)
                        {
                            hasEnemyFleet = true;
                            break;
                        }
                    }

                    // A battle station or kinetic shield counts as a defence only while it has hit
                    // points and belongs to another owner.
                    if (
                        (targetSystem.hasBattleStation && targetSystem.battleStationHitPoints > 0 && targetSystem.OwnerId != OwnerId)
                        ||
                        (targetSystem.hasKineticShield && targetSystem.kineticShieldsHitPoints > 0 && targetSystem.OwnerId != OwnerId)
                    )
                    {
                        hasBattleStation = true;
                    }

                    //Group has arrived to destination: Reached a waypoint:
                    if (targetSystem.battle == null && !hasBattleStation && !hasEnemyFleet && travelPath.Count > 2)
                    {
                        GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiFleetGroupWaypointReached"), Id);
                        return;
                    }
                    else
                    {
                        // In every other case movement ends here, even if the path has more legs,
                        // so a contested or defended system stops the group.
                        GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiFleetGroupMovementFinished"), Id, targetSystem.Id);
                    }

                    // Holds the id of the group that will hold the fleets after any merge. The
                    // feedback message below uses it.
                    int remainingFleetGroupId = Id;

                    // Docks if the owner has no group here. Otherwise it moves the fleets into the
                    // existing group and destroys this one, keeping one group per owner per
                    // system.
                    if (!targetSystem.fleetGroups.ContainsKey(OwnerId))
                    {
                        GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiFleetGroupDockToSystem"), Id, targetSystem.Id);
                    }
                    else
                    {
                        GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiFleetGroupTransferFleets"), Id, targetSystem.fleetGroups[OwnerId].Id);
                        GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiFleetGroupDestroy"), Id);
                        remainingFleetGroupId = targetSystem.fleetGroups[OwnerId].Id;
                    }

                    // In both branches the join-battle events are raised on this group, even when
                    // its fleets were just merged into another group.
                    if (targetSystem.battle != null)
                    {
                        if (onJoinedBattle != null)
                        {
                            onJoinedBattle();
                        }
                        if (OnJoinedBattle != null)
                        {
                            OnJoinedBattle(this);
                        }
                    }
                    else if (hasEnemyFleet || hasBattleStation)
                    {
                        // The battle id is reserved locally and then broadcast, so every client
                        // creates the battle under the same id.
                        int battleId = GetNextId<FleetBattle>();
                        GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiStartBattle"), battleId, targetSystem.Id);

                        if (onJoinedBattle != null)
                        {
                            onJoinedBattle();
                        }
                        if (OnJoinedBattle != null)
                        {
                            OnJoinedBattle(this);
                        }
                    }

                    if (targetSystem.battle != null)
                    {
                        GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiFeedbackFleetGroupInBattleInSystem"), remainingFleetGroupId, targetSystem.Id);
                    }
                    else
                    {
                        GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiFeedbackFleetGroupArrivedToSystem"), remainingFleetGroupId, targetSystem.Id);
                    }
                }
            }
        }
    }

    /// <summary>
    /// When docked and no battle is under way: an own system gives -1, an enemy-owned system gives
    /// +1, and a neutral one gives 0. When travelling, both ends must share an owner. Own territory
    /// gives -1, another non-neutral owner gives +1, and mixed ownership gives 0. A group neither
    /// docked nor travelling gets 0.
    /// </summary>
    private float GetAttritionInfluence()
    {
        float result = 0.0f;
        if (homeSystemId != -1)
        {
            PlanetSystem sys = GetById<PlanetSystem>(homeSystemId) as PlanetSystem;
            if (sys.battle == null)
            {
                if (sys.OwnerId == ownerId)
                {
                    result = -1.0f;
                }
                else if (sys.OwnerId != ownerId && sys.OwnerId != ActorId.Neutral)
                {
                    result = 1.0f;
                }
            }
        }
        else if (travelFromSystemId != -1 && travelToSystemId != -1)
        {
            PlanetSystem sysFrom = travelFromSystem;
            PlanetSystem sysTo = travelToSystem;
            if (sysFrom.OwnerId == sysTo.OwnerId && sysFrom.OwnerId == ownerId)
            {
                result = -1.0f;
            }
            else if (sysFrom.OwnerId == sysTo.OwnerId && sysFrom.OwnerId != ownerId && sysFrom.OwnerId != ActorId.Neutral)
            {
                result = 1.0f;
            }
        }

        return result;
    }

    /// <summary>
    /// Starts a fresh leg at progress 0, using the connection speed between path[0] and path[1] as
    /// the multiplier.
    /// </summary>
    private void Client_RecalculateTravelAttributes(ArrayList path)
    {
        int sysTo = (int)path[1];
        PlanetSystem sys2 = GetById<PlanetSystem>(sysTo) as PlanetSystem;
        int sysFrom = (int)path[0];
        PlanetSystem sys1 = GetById<PlanetSystem>(sysFrom) as PlanetSystem;

        Client_RecalculateTravelAttributes(path, 0.0f, sys1.GetConnectionSpeed(sys2));
    }
    /// <summary>
    /// Rebuilds every leg field from the path's first two ids, then recomputes movementEta over the
    /// whole stored path.
    /// </summary>
    private void Client_RecalculateTravelAttributes(ArrayList path, float progress, float speedMult)
    {
        int sysTo = (int)path[1];
        PlanetSystem sys2 = GetById<PlanetSystem>(sysTo) as PlanetSystem;
        int sysFrom = (int)path[0];
        PlanetSystem sys1 = GetById<PlanetSystem>(sysFrom) as PlanetSystem;

        travelProgress = progress;
        travelSpeedMultiplier = speedMult;
        travelSpeedConnectionBonus = sys1.GetSpeedBonusForOwnershipTo(sys2, ownerId);
        travelDistance = sys1.GetDistanceTo(sys2);
        travelFromSystemId = sysFrom;
        travelToSystemId = sysTo;
        travelPath = path;

        movementEta = LogisticsManager.CalculatePathFollowTimeForGroup(this, travelPath);
    }
    #endregion

    #region NetMessages
    /// <summary>
    /// Travel attributes are set from the path before undocking. Undocking happens only if the
    /// lookup of the former home system returned one.
    /// </summary>
    [NetExport]
    public static void MultiFleetGroupStartMovement(int groupId, ArrayList path)
    {
        FleetGroup group = GetById<FleetGroup>(groupId) as FleetGroup;

        int from = group.homeSystemId;
        PlanetSystem sys = GetById<PlanetSystem>(from) as PlanetSystem;
        group.Client_RecalculateTravelAttributes(path);
        if (sys != null)
        {
            sys.Client_UndockFleetGroup(group);
        }
        if (group.onMovementStarted != null)
        {
            group.onMovementStarted();
        }

        GalaxyAtWarVisualizator.UpdateVisibility();
    }

    /// <summary>
    /// Removing element 0 makes the old destination the new start. For example, [4, 7, 9] becomes
    /// [7, 9], and the group begins leg 7 to 9 at progress 0.
    /// </summary>
    [NetExport]
    public static void MultiFleetGroupWaypointReached(int groupId)
    {
        FleetGroup group = GetById<FleetGroup>(groupId) as FleetGroup;

        group.travelPath.RemoveAt(0);
        group.Client_RecalculateTravelAttributes(group.travelPath);

        if (group.onWaypointReached != null)
        {
            group.onWaypointReached();
        }

        GalaxyAtWarVisualizator.UpdateVisibility();
    }

    /// <summary>
    /// Removes the fleet from the group and destroys it only when asked. The group itself is kept
    /// even if it is now empty.
    /// </summary>
    [NetExport]
    public static void MultiFleetGroupRemoveFleet(int fleetGroupId, int fleetId, bool destroyFleet)
    {
        MCDebug.Logger.LogInfo<FleetManipulation>("RemoveFleet from Group(" + fleetGroupId + ", " + fleetId + ", " + destroyFleet + ")");
        FleetGroup group = GetById<FleetGroup>(fleetGroupId) as FleetGroup;
        Fleet fleet = GetById<Fleet>(fleetId) as Fleet;

        group.RemoveFleet(fleet);
        if (destroyFleet)
        {
            fleet.Client_DestroyFleet(true);
        }
    }

    /// <summary>
    /// Detaches the fleets without destroying them, as done before they are put into a new en-route
    /// group.
    /// </summary>
    [NetExport]
    public static void MultiFleetGroupRemoveFleets(int fleetGroupId, ArrayList fleets)
    {
        FleetGroup group = GetById<FleetGroup>(fleetGroupId) as FleetGroup;

        foreach (int fleetId in fleets)
        {
            Fleet fleet = GetById<Fleet>(fleetId) as Fleet;
            group.RemoveFleet(fleet);
            MCDebug.Logger.LogInfo<FleetManipulation>("RemoveFleet from Group(" + group.Id + ", " + fleetId + ")");
        }
    }

    /// <summary>
    /// Only clears the travel state. Docking arrives as a separate message that Tick broadcasts
    /// right after this one.
    /// </summary>
    [NetExport]
    public static void MultiFleetGroupMovementFinished(int fleetGroupId, int systemId)
    {
        FleetGroup group = GetById<FleetGroup>(fleetGroupId) as FleetGroup;

        group.Client_MovementFinished(systemId);
    }

    [NetExport]
    public static void MultiFeedbackFleetGroupInBattleInSystem(int fleetGroupId, int systemId)
    {
        FleetGroup group = GetById<FleetGroup>(fleetGroupId) as FleetGroup;
        PlanetSystem sys = GetById<PlanetSystem>(systemId) as PlanetSystem;

        // Feedback is raised only on the client whose local human owns the group.
        if (FeedbackInBattleInSystem != null && group.OwnerId == GalaxyAtWarClient.LocalHumanActorID)
        {
            FeedbackInBattleInSystem(group, sys);
        }
    }

    [NetExport]
    public static void MultiFeedbackFleetGroupDestroyedInBattle(ActorId ownerId, int systemId)
    {
        PlanetSystem sys = GetById<PlanetSystem>(systemId) as PlanetSystem;

        if (FeedbackDestroyedInBattle != null && ownerId == GalaxyAtWarClient.LocalHumanActorID)
        {
            FeedbackDestroyedInBattle(sys);
        }
    }

    [NetExport]
    public static void MultiFeedbackFleetGroupArrivedToSystem(int fleetGroupId, int systemId)
    {
        FleetGroup group = GetById<FleetGroup>(fleetGroupId) as FleetGroup;
        PlanetSystem sys = GetById<PlanetSystem>(systemId) as PlanetSystem;

        if (FeedbackArrivedToSystem != null && group.OwnerId == GalaxyAtWarClient.LocalHumanActorID)
        {
            FeedbackArrivedToSystem(group, sys);
        }
    }

    /// <summary>
    /// Replaces only the path. The current leg's progress, distance and speeds stay as they are,
    /// which is why senders put the current leg's start at index 0. movementEta is not recomputed.
    /// </summary>
    [NetExport]
    public static void MultiFleetGroupChangePath(int fleetGroupId, ArrayList path)
    {
        FleetGroup group = GetById<FleetGroup>(fleetGroupId) as FleetGroup;

        group.travelPath = path;

        if (group.onPathChanged != null)
        {
            group.onPathChanged();
        }
    }

    [NetExport]
    public static void MultiFleetGroupDockToSystem(int fleetGroupId, int systemId)
    {
        FleetGroup fleetGroup = GetById<FleetGroup>(fleetGroupId) as FleetGroup;

        PlanetSystem sys = GetById<PlanetSystem>(systemId) as PlanetSystem;
        // Enforces the same one-group-per-owner rule as creation. On a clash it logs and leaves
        // the group undocked.
        if (sys.fleetGroups.ContainsKey(fleetGroup.OwnerId))
        {
            Debug.LogError("Cannot park fleet " + fleetGroupId + " in system " + systemId + ", as there is already fleet " + sys.fleetGroups[fleetGroup.ownerId].Id + " parked here!");
            return;
        }
        sys.fleetGroups.Add(fleetGroup.OwnerId, fleetGroup);
        fleetGroup.homeSystemId = systemId;

        if (PlanetSystem.OnFleetGroupDocked != null)
        {
            PlanetSystem.OnFleetGroupDocked(sys.Id);
        }
    }

    [NetExport]
    public static void MultiFleetGroupTransferFleets(int fromFleetGroupId, int toFleetGroupId)
    {
        FleetGroup fromGroup = GetById<FleetGroup>(fromFleetGroupId) as FleetGroup;
        FleetGroup toGroup = GetById<FleetGroup>(toFleetGroupId) as FleetGroup;

        // Copies ids and repoints each fleet's back-reference, but does not empty the source
        // group. Tick sends the destroy message for it right after.
        toGroup.AddFleets(fromGroup.Fleets);
    }

    /// <summary>
    /// Trims fleetsArray in place to the fleets actually docked. If every docked fleet is selected,
    /// the whole group moves. If some are, they are split into a new en-route group. If none are,
    /// it logs an error.
    /// </summary>
    private static void MoveDockedFleetsToAnotherSystem(ActorId ownerId, PlanetSystem system, int destinationSystemId, ArrayList fleetsArray, ArrayList sentPath)
    {
        FleetGroup movingFleetGroup = null;
        FleetGroup dockedFleetGroup = null;

        if (system.fleetGroups.ContainsKey(ownerId))
        {
            dockedFleetGroup = system.fleetGroups[ownerId];
            // This is the live list, not a copy, so the count comparison below uses the group's
            // current size.
            List<int> fleetsDockedHere = dockedFleetGroup.fleets;

            for (int n = 0; n < fleetsArray.Count; n++)
            {
                int fleetId = (int)fleetsArray[n];
                if (!fleetsDockedHere.Contains(fleetId))
                {
                    Debug.LogWarning("Fleet " + fleetId + " does not belong to group docked to system " + system.name);
                    fleetsArray.RemoveAt(n);
                    // Stepping n back after RemoveAt stops the next element from being skipped.
                    // With [3, 8, 5] and 8 foreign, n returns to 0 and then 1, so 5 is still
                    // checked.
                    n--;
                }
            }

            if (fleetsArray.Count == fleetsDockedHere.Count)
            {
                movingFleetGroup = dockedFleetGroup;
            }
            else if (fleetsArray.Count == 0)
            {
                Debug.LogError("No fleets for actor " + ownerId + " docked to system " + system.name);
                return;
            }
        }
        else
        {
            Debug.LogError("No fleet group for player " + ownerId + " docked to system " + system.name);
            return;
        }

        if (movingFleetGroup == null)
        {
            int sentFromSysId = dockedFleetGroup.homeSystemId;
            int[] path;
            float totalDist = 0.0f;
            // A path supplied with the order wins over a search. The searched path starts at the
            // docked group's home system.
            if (sentPath.Count > 0)
            {
                path = new int[sentPath.Count];
                sentPath.CopyTo(path);
                totalDist = 1.0f;
            }
            else if (LogisticsManager.FindPathBetween(sentFromSysId, destinationSystemId, dockedFleetGroup.OwnerId, out path, out totalDist))
            {
            }

            if (path.Length > 0)
            {
                ArrayList sentPathNew = new ArrayList(path);
                // The fleets are detached from the docked group before the new group is created
                // with them, so no fleet is listed in both.
                GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiFleetGroupRemoveFleets"), dockedFleetGroup.Id, fleetsArray);

                int nextFleetGroupId = GetNextId<FleetGroup>();
                // The new group starts at progress 0 on the first leg, path[0] to path[1], so the
                // path must start at the departure system.
                PlanetSystem sys1 = GetById<PlanetSystem>(path[0]) as PlanetSystem;
                PlanetSystem sys2 = GetById<PlanetSystem>(path[1]) as PlanetSystem;
                float distance = sys1.GetDistanceTo(sys2);
                float ownershipBonus = sys1.GetSpeedBonusForOwnershipTo(sys2, dockedFleetGroup.ownerId);
                float speedConnection = sys1.GetConnectionSpeed(sys2);

                GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiCreateFleetGroupEnroute"), nextFleetGroupId, ownerId, fleetsArray, sentPathNew, (float)0.0f, distance, speedConnection, ownershipBonus);
                movingFleetGroup = GetById<FleetGroup>(nextFleetGroupId) as FleetGroup;
            }
        }
        else
        {
            PlanetSystem destinationSystem = GetById<PlanetSystem>(destinationSystemId) as PlanetSystem;
            if (sentPath.Count > 0)
            {
                int[] path = new int[sentPath.Count];
                sentPath.CopyTo(path);
                movingFleetGroup.MasterClient_MoveBetweenUsingPath(system, destinationSystem, path);
            }
            else
            {
                movingFleetGroup.MasterClient_MoveBetween(system, destinationSystem);
            }
        }
    }

    [NetExport]
    public static void MultiOrderMoveFleetsDockedToSystemToAnotherSystem(ActorId ownerId, int systemId, int destinationSystemId, ArrayList fleetsArray, ArrayList sentPath)
    {
        GalaxyAtWarClient.MasterClientAssertion();

        if (fleetsArray.Count == 0)
        {
            Debug.LogError("Fleet array is empty!");
            return;
        }

        if (systemId == destinationSystemId)
        {
            Debug.LogError("Cannot move to the same system!");
            return;
        }

        // Despite its name, this variable holds the system the fleets leave, looked up from
        // systemId.
        PlanetSystem destinationSys = GetById<PlanetSystem>(systemId) as PlanetSystem;

        if (destinationSys.battle != null)
        {
            Debug.LogError("Cannot move from system with battle!");
            return;
        }

        MoveDockedFleetsToAnotherSystem(ownerId, destinationSys, destinationSystemId, fleetsArray, sentPath);
    }

    /// <summary>
    /// The opposite of the normal move order: a battle must be under way in the system. An empty
    /// path is passed, so a route is always searched.
    /// </summary>
    public static void MasterClient_EscapeFromBattle(ActorId ownerId, int systemId, int destinationSystemId, ArrayList fleetsArray)
    {
        GalaxyAtWarClient.MasterClientAssertion();

        if (fleetsArray.Count == 0)
        {
            Debug.LogError("Fleet array is empty!");
            return;
        }

        if (systemId == destinationSystemId)
        {
            Debug.LogError("Cannot move to the same system!");
            return;
        }

        PlanetSystem destinationSys = GetById<PlanetSystem>(systemId) as PlanetSystem;

        if (destinationSys.battle == null)
        {
            Debug.LogError("Cannot escape from battle in system " + destinationSys.name + " as there is no battle in that system!");
            return;
        }

        MoveDockedFleetsToAnotherSystem(ownerId, destinationSys, destinationSystemId, fleetsArray, new ArrayList());
    }

    /// <summary>
    /// Validates ownership and membership, then either splits off the chosen fleets into a new
    /// group or reroutes the whole group. Both cases keep the current leg.
    /// </summary>
    [NetExport]
    public static void MultiOrderChangePathForFleetsEnroute(ActorId ownerId, int groupId, int destinationSystemId, ArrayList fleetsArray, ArrayList sentPath)
    {
        GalaxyAtWarClient.MasterClientAssertion();

        if (fleetsArray.Count == 0)
        {
            Debug.LogError("Fleet array is empty!");
            return;
        }

        FleetGroup movingFleetGroup = GetById<FleetGroup>(groupId) as FleetGroup;

        int oldTravelFromSysId = movingFleetGroup.travelFromSystemId;
        int oldTravelToSysId = movingFleetGroup.travelToSystemId;
        float oldProgress = movingFleetGroup.travelProgress;
        float oldSpeedMult = movingFleetGroup.travelSpeedMultiplier;
        float oldConnBonus = movingFleetGroup.travelSpeedConnectionBonus;
        float oldDistance = movingFleetGroup.travelDistance;

        if (movingFleetGroup.ownerId == ownerId)
        {
            List<int> fleetsOfMovingGroup = movingFleetGroup.fleets;

            for (int n = 0; n < fleetsArray.Count; n++)
            {
                int fleetId = (int)fleetsArray[n];
                if (!fleetsOfMovingGroup.Contains(fleetId))
                {
                    Debug.LogWarning("Fleet " + fleetId + " does not belong to fleet group " + groupId);
                    fleetsArray.RemoveAt(n);
                    n--;
                }
            }

            if (fleetsArray.Count == 0)
            {
                Debug.LogError("No fleets for actor " + ownerId + " belong to group " + groupId);
                return;
            }
        }
        else
        {
            Debug.LogError("No fleet group for player " + ownerId + " belong to group " + groupId);
            return;
        }

        //Split
        if (movingFleetGroup.Fleets.Length > fleetsArray.Count)
        {
            int[] path;
            float totalDist = 0.0f;
            if (sentPath.Count > 0)
            {
                path = new int[sentPath.Count];
                sentPath.CopyTo(path);
                totalDist = 1.0f;
            }
            else if (LogisticsManager.FindPathBetween(oldTravelToSysId, destinationSystemId, movingFleetGroup.OwnerId, out path, out totalDist))
            {
            }

            if (path.Length > 0)
            {
                ArrayList sentPathNew = new ArrayList(path);
                sentPathNew.Insert(0, oldTravelFromSysId);
                GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiFleetGroupRemoveFleets"), movingFleetGroup.Id, fleetsArray);

                int nextFleetGroupId = GetNextId<FleetGroup>();
                GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiCreateFleetGroupEnroute"), nextFleetGroupId, ownerId, fleetsArray, sentPathNew, oldProgress, oldDistance, oldSpeedMult, oldConnBonus);
                movingFleetGroup = GetById<FleetGroup>(nextFleetGroupId) as FleetGroup;
            }

        }
        //Full new assignment only
        else
        {
            int[] path;
            float totalDist = 0.0f;
            if (sentPath.Count > 0)
            {
                path = new int[sentPath.Count];
                sentPath.CopyTo(path);
                totalDist = 1.0f;
            }
            else if (LogisticsManager.FindPathBetween(oldTravelToSysId, destinationSystemId, movingFleetGroup.OwnerId, out path, out totalDist))
            {
            }

            if (path.Length > 0)
            {
                ArrayList sentPathNew = new ArrayList(path);
                sentPathNew.Insert(0, oldTravelFromSysId);
                // Rerouting the whole group only replaces its path. The current leg continues
                // unchanged.
                GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiFleetGroupChangePath"), movingFleetGroup.Id, sentPathNew);
            }
        }
    }

    [NetExport]
    public static void MultiCreateFleetGroupDockedToSystem(int fleetGroupId, ActorId ownerId, ArrayList fleets, int systemId)
    {
        // The group is created and announced before its fleets are added, so OnCreated handlers
        // see it empty.
        FleetGroup fleetGroup = FleetGroup.CreateFleetGroupDockedToSystem(fleetGroupId, ownerId, systemId);
        fleetGroup.AddFleets(fleets);
    }

    [NetExport]
    public static void MultiCreateFleetGroupEnroute(int fleetGroupId, ActorId ownerId, ArrayList fleets, ArrayList path, float progress, float distance, float speedMult, float connectionBonus)
    {
        FleetGroup fleetGroup = FleetGroup.CreateFleetGroupEnroute(fleetGroupId, ownerId, path, progress, distance, speedMult, connectionBonus);
        fleetGroup.AddFleets(fleets);

        // Raised after the fleets are added, so start-of-movement listeners see the full group.
        if (fleetGroup.onMovementStarted != null)
        {
            fleetGroup.onMovementStarted();
        }
    }

    [NetExport]
    public static void MultiAddFleetsToGroup(int fleetGroupId, ArrayList fleets)
    {
        FleetGroup group = GetById<FleetGroup>(fleetGroupId) as FleetGroup;
        group.AddFleets(fleets);
    }

    [NetExport]
    public static void MultiFleetGroupDestroy(int id)
    {
        MCDebug.Logger.LogInfo<FleetManipulation>("Destroy FleetGroup (" + id + ")");
        FleetGroup fleetGroup = GetById<FleetGroup>(id) as FleetGroup;

        // Undocks before DestroyMe so the system's fleetGroups no longer holds a deleted group.
        if (fleetGroup.homeSystemId != -1)
        {
            PlanetSystem sys = GetById<PlanetSystem>(fleetGroup.homeSystemId) as PlanetSystem;
            sys.Client_UndockFleetGroup(fleetGroup);
        }

        fleetGroup.DestroyMe();
    }
    #endregion

    /// <summary>
    /// Clears only the travel ids. travelPath keeps its old content, and homeSystemId is set
    /// separately by the dock message.
    /// </summary>
    public void Client_MovementFinished(int arrivedToSystemId)
    {
        travelFromSystemId = travelToSystemId = -1;

        if (onMovementFinished != null)
        {
            onMovementFinished(arrivedToSystemId);
        }
    }
}

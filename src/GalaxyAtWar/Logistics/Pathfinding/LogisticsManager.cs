/*
 * Supplies resources to production tasks for every actor. New requests go into a per-actor waiting
 * queue. Service, on the master client, moves them one at a time into an assigned queue and fills
 * them by choosing owned extracting systems and broadcasting extraction tasks. Routes come from an
 * A*-style search over system connections that weighs distance, ownership speed bonuses and safety
 * penalties, and results are cached per owner until a loss in space or an ownership change clears
 * every cache. Transport fleet events (resources in space, delivered or lost) update each
 * request's counters, and those counters decide when Service tears a request down. Shared state
 * lives in the singleton built by Start, which must run after the actor list is filled and before
 * the queue and cache methods are used.
 */
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using UnityEngine;

// Managers resource's logistics, all systems should request resources through it.
public class LogisticsManager
{
    /// <summary>
    /// When true, GUI_DumpDebugInfo draws the logistics state, but only on the master client and
    /// only while the singleton exists.
    /// </summary>
    public static bool DumpDebugInfo = false;

    /// <summary>
    /// Records a system where transported resources were lost and when it happened. Service drops
    /// the entry once LogisticsPathFinding_SystemCasualityDuration has passed since timestamp, and
    /// a new loss at the same system refreshes timestamp instead of adding a second entry.
    /// </summary>
    private struct CasualityNode
    {
        public int systemId;
        public float timestamp;

        public CasualityNode(int systemId, float timeStamp)
        {
            this.systemId = systemId;
            this.timestamp = timeStamp;
        }
    }

    /// <summary>
    /// One search node in FindPathBetween. Nodes live in the shared nodes list and refer to each
    /// other by position in it, so arrivedFromIndex is the parent's index in nodes, or -1 for the
    /// start node.
    /// </summary>
    private struct PathNode
    {
        public PlanetSystem system;
        /// <summary>
        /// Sum of edge costs from the start, after ownership bonuses and unsafe penalties have been
        /// applied.
        /// </summary>
        public float costFromStart;
        /// <summary>
        /// Straight-line distance from this system to the destination, used as the search
        /// heuristic.
        /// </summary>
        public float costToEnd;

        public int arrivedFromIndex;

        public PathNode(PlanetSystem thisSystem, float costFromStart, float costToEnd, int arrivedFromIndex)
        {
            this.system = thisSystem;
            this.costFromStart = costFromStart;
            this.costToEnd = costToEnd;
            this.arrivedFromIndex = arrivedFromIndex;
        }

        public float TotalCost
        {
            get
            {
                // Example: a node 30 units of path cost into the route and 12 units from the goal
                // scores 42. The open list is sorted by this value.
                return costToEnd * DESTINATION_COST_FACTOR + costFromStart;
            }
        }
        public override string ToString()
        {
            return string.Format("[{0}, CostFromStart={1}, CostToEnd={2}, TotalCost={3}]", system.name, 
                costFromStart,
                costToEnd,
                TotalCost);
        }
    }
    
    /// <summary>
    /// A stored search result. A lookup matches only when fromSystemId, destinationId, safetyFlags
    /// and pathMustBeSafe are all equal, so one pair of systems can have several entries for
    /// different safety settings.
    /// </summary>
    private struct PathCacheEntry
    {
        public int fromSystemId;
        public int destinationId;
        public float pathCost;
        public int[] path;
        public SafetyFlags safetyFlags;
        public bool pathMustBeSafe;
    }

    /// <summary>
    /// Weight on the heuristic, both in TotalCost and in the candidate cost compared during
    /// expansion.
    /// </summary>
    const float DESTINATION_COST_FACTOR = 1.0f;

    /// <summary>
    /// Multiplier on an edge entering an unsafe system when the search may pass through it. For
    /// example, 10 units of distance count as 5000.
    /// </summary>
    const float UNSAFE_SYSTEM_PENALITY_FACTOR = 500.0f;

    const float SYSTEM_WITH_CASUALITY_PENALITY_FACTOR = 1000.0f;

    /// <summary>
    /// Minimum time per actor between two passes of the resource-finding step in Service.
    /// </summary>
    const float TASK_CHECK_INTERVAL = 1.0f; // seconds

    /// <summary>
    /// Singleton holding every queue and cache. The queue and cache methods read it without a null
    /// check, while Service and GUI_DumpDebugInfo return quietly when it is null.
    /// </summary>
    static LogisticsManager instance;

    /// <summary>
    /// Statistics counters. pathRequests is incremented on every FindPathBetween call, including
    /// cache hits, and resourceRequests on every SolveResourceRequest call.
    /// </summary>
    int pathRequests;
    int resourceRequests;

    /// <summary>
    /// Accumulated PerfTimer readings for searches that ran or took the same-system shortcut, and
    /// for resource solving.
    /// </summary>
    long pathfindingTime;
    long resourceRequestsProcessingTime;

    public LogisticsManager()
    {
        
    }

    /// <summary>
    /// Creates the singleton and gives every current actor an empty waiting list, assigned list,
    /// cache list and check time.
    /// </summary>
    public static void Start()
    {
        // A second call logs an error and keeps the existing state untouched.
        if (instance != null)
        {
            Debug.LogError("LogisticsManager already created!");
            return;
        }

        instance = new LogisticsManager();

        // Only actors present now get entries. The dictionary indexers used elsewhere throw
        // KeyNotFoundException for any actor added later.
        foreach (var actor in GalaxyAtWarClient.Instance.Actors.Values)
        {
            if (!instance.tasksWaiting.ContainsKey(actor.ID))
                instance.tasksWaiting.Add(actor.ID, new List<ResourceRequest>());
            if (!instance.tasksAssigned.ContainsKey(actor.ID))
                instance.tasksAssigned.Add(actor.ID, new List<ResourceRequest>());
            if (!instance.pathCache.ContainsKey(actor.ID))
                instance.pathCache.Add(actor.ID, new List<PathCacheEntry>());
            if (!instance.lastTimeCheck.ContainsKey(actor.ID))
                instance.lastTimeCheck.Add(actor.ID, 0.0f);
        }

        // Every ownership change clears all cached paths, because the speed bonus and safety
        // checks used by the search depend on who owns each system.
        PlanetSystem.OwnershipChanged += OnSystemOwnershipChanged;
    }
    /// <summary>
    /// Clears the singleton so that a later Start builds a new one with empty queues and caches.
    /// </summary>
    public static void Dispose()
    {
        instance = null;
    }

    /*
        GUI
    */

    public static void GUI_DumpDebugInfo()
    {
        // Uses Unity's immediate-mode GUILayout, so it must be called from an OnGUI pass.
        if (DumpDebugInfo)
        {
            if (instance != null)
            {
                if (GalaxyAtWarClient.IsMasterClient)
                {
                    GUI.color = new Color(1.0f, 1.0f, 1.0f, 0.7f);
                    GUILayout.Label("::: LOGISTICS INFO :::");

                    foreach (var casuality in instance.registeredCasualities)
                    {
                        var system = GalaxyAtWarObject.GetById<PlanetSystem>(casuality.systemId);
                        // Remaining block time is the duration minus the time since the loss. For
                        // example, a duration of 30 with a loss 12 seconds ago shows 18.
                        GUILayout.Label("System " + system.name + " blocked for transportation for " + (GalaxyAtWarRules.LogisticsPathFinding_SystemCasualityDuration - (GalaxyAtWarTimer.time - casuality.timestamp)));
                    }

                    foreach (var actor in GalaxyAtWarClient.Instance.Actors.Values)
                    {
                        GUILayout.Label(actor.Name + (actor.ID == GalaxyAtWarClient.LocalHumanActorID ? "(me)" : string.Empty) + " assigned requests:");
                        foreach (var waitingTask in instance.tasksAssigned[actor.ID])
                        {
                            
                            var system = GalaxyAtWarObject.GetById<PlanetSystem>(waitingTask.systemId);
                            GUILayout.Label("\t" + system.name + " needs " + waitingTask.count + " resources. " + waitingTask.extractionTasks.Count + " systems assigned to extract resources.");
                        }
                    }

                    foreach (var actor in GalaxyAtWarClient.Instance.Actors.Values)
                    {
                        GUILayout.Label(actor.Name + (actor.ID == GalaxyAtWarClient.LocalHumanActorID ? "(me)" : string.Empty) + " waiting requests:");
                        foreach (var waitingTask in instance.tasksWaiting[actor.ID])
                        {
                            var system = GalaxyAtWarObject.GetById<PlanetSystem>(waitingTask.systemId);
                            GUILayout.Label("\t" + system.name + " needs " + waitingTask.count + " resources. " + waitingTask.extractionTasks.Count + " systems assigned to extract resources.");
                        }
                    }

                    // The last section describes the production task of the single selected
                    // system. It stops early if nothing is selected, the selection isn't a planet
                    // system, or the system has no current production task.
                    var selectedSystem = GalaxyAtWarTacticalView.GetSingleSelection();
                    if (selectedSystem == null)
                        return;

                    var planetSystem = selectedSystem as PlanetSystemVisualization;
                    if (planetSystem == null)
                        return;

                    if (planetSystem.myPlanetSystem.currentProductionTask == null)
                        return;

                    var prodTask = GalaxyAtWarObject.GetById<ProductionTask>(planetSystem.myPlanetSystem.currentProductionTask.Id);
                    
                    // The matching assigned request is found through productionTaskId in the
                    // system owner's assigned list.
                    foreach (var requestTask in instance.tasksAssigned[planetSystem.myPlanetSystem.OwnerId])
                    {
                        if (requestTask.productionTaskId == prodTask.Id)
                        {
                            
                            GUILayout.Label("::: LOGISTICS in " + planetSystem.myPlanetSystem.name + ":::");

                            GUILayout.Label("Request: needs " + requestTask.count + " resources. Delivered: " + requestTask.resourcesDelivered +
                                ", InSpace: " + requestTask.resourcesInSpace + ", Lost: " + requestTask.resourcesLost);
                            GUILayout.Label("Production: needs " + prodTask.neededResources + " resources. Processed: " + prodTask.processedResources +
                                ", Waiting: " + prodTask.resourcesWaitingToBeProcessed);
                            
                            foreach (int extractionTaskId in requestTask.extractionTasks)
                            {
                                var extractionTask = GalaxyAtWarObject.GetById<ExtractionTask>(extractionTaskId);
                                var system = GalaxyAtWarObject.GetById<PlanetSystem>(extractionTask.systemId);

                                // N is needed, EX is extracted, W is waiting to be sent, and S is
                                // sent, for each extraction task of the request.
                                GUILayout.Label(" {"+system.name+"} N:" + extractionTask.neededResources + "|EX:" + extractionTask.extractedResources + "|W:" + extractionTask.resourcesWaitingToBeSent +
                                    "|S:" + extractionTask.sentResources);
                            }
                        }
                    }

                    GUI.color = Color.white;
                }
            }
        }
    }

    /*
        Instance
    */

    List<int> open = new List<int>(20);
    /// <summary>
    /// Scratch state for FindPathBetween, cleared at the start of each search. open and closed hold
    /// indices into nodes, and pathList collects the route backwards. Because these are shared, a
    /// search must not start while another is running.
    /// </summary>
    List<int> closed = new List<int>(20);
    List<PathNode> nodes = new List<PathNode>(20);
    List<int> pathList = new List<int>(20);


    // Cache is invalidated on casuality blocking / new system conquer
    Dictionary<ActorId, List<PathCacheEntry>> pathCache = new Dictionary<ActorId, List<PathCacheEntry>>(100);
    /// <summary>
    /// Loss records refreshed by HandleResourcesLostInSpace and expired by Service.
    /// </summary>
    List<CasualityNode> registeredCasualities = new List<CasualityNode>();

    /// <summary>
    /// A request starts in tasksWaiting, moves to tasksAssigned through
    /// MultiLogisticsAssignResourceTask, and leaves through the two removal messages.
    /// </summary>
    Dictionary<ActorId, List<ResourceRequest>> tasksWaiting = new Dictionary<ActorId, List<ResourceRequest>>();
    Dictionary<ActorId, List<ResourceRequest>> tasksAssigned = new Dictionary<ActorId, List<ResourceRequest>>();
    
    /// <summary>
    /// Time of each actor's last resource-finding pass. It starts at 0, so the first pass happens
    /// once the timer exceeds TASK_CHECK_INTERVAL.
    /// </summary>
    Dictionary<ActorId, float> lastTimeCheck = new Dictionary<ActorId, float>();
    /// <summary>
    /// Reused output of SolveResourceRequest. It is cleared on every call, so the dictionary handed
    /// out stays valid only until the next call.
    /// </summary>
    Dictionary<int, int> resourceTaskSolution = new Dictionary<int, int>();

    /// <summary>
    /// Scans the owner's entries one by one and returns the first full match. The owner must have a
    /// cache list from Start, or the indexer throws.
    /// </summary>
    private static bool FindCachedPath(int fromSystemId, int destinationId, ActorId ownerId, SafetyFlags safetyFlags, bool breakIfNotSafe, out int[] path, out float pathCost)
    {
        path = null;
        pathCost = 0.0f;

        var ownerPaths = instance.pathCache[ownerId];
        foreach (var pathElement in ownerPaths)
        {
            if (pathElement.fromSystemId == fromSystemId && pathElement.destinationId == destinationId)
            {
                if (safetyFlags != pathElement.safetyFlags)
                    continue;

                if (breakIfNotSafe != pathElement.pathMustBeSafe)
                    continue;

                // Hands back a copy so that a caller editing its path cannot change the cached
                // entry.
                path = new int[pathElement.path.Length];
                pathElement.path.CopyTo(path, 0);
                pathCost = pathElement.pathCost;

                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Appends a copy of the path with no duplicate check. FindPathBetween only calls it after a
    /// cache miss.
    /// </summary>
    private static void PushPathToCache(int fromSystemId, int destinationId, ActorId ownerId, SafetyFlags safetyFlags, bool pathMustBeSafe, int[] path, float pathCost)
    {
        var ownerPaths = instance.pathCache[ownerId];

        PathCacheEntry entry = new PathCacheEntry();
        entry.fromSystemId = fromSystemId;
        entry.destinationId = destinationId;
        entry.path = new int[path.Length];
        entry.safetyFlags = safetyFlags;
        entry.pathMustBeSafe = pathMustBeSafe;

        path.CopyTo(entry.path, 0);
        entry.pathCost = pathCost;

        ownerPaths.Add(entry);
    }

    /// <summary>
    /// Empties every actor's list but keeps the keys, so later lookups still find an (empty) list.
    /// </summary>
    private static void InvalidatePathCache()
    {
        foreach (var ownerPaths in instance.pathCache)
        {
            ownerPaths.Value.Clear();
        }
    }

    /// <summary>
    /// Edge cost and heuristic alike are the straight-line distance between system positions.
    /// </summary>
    static float CalcCost(PlanetSystem a, PlanetSystem b)
    {
        return Vector2.Distance(a.position, b.position);
    }

    /// <summary>
    /// Answers only whether a route exists and discards the route itself. A successful search that
    /// met no unsafe system is still cached, so a later FindPathBetween with the same arguments is
    /// a cache hit.
    /// </summary>
    public static bool DoesPathExist(int fromSystemId, int destinationId, ActorId ownerId, SafetyFlags safetyFlags, bool pathMustBeSafe)
    {
        int[] path;
        float pathCost;

        if (FindCachedPath(fromSystemId, destinationId, ownerId, safetyFlags, pathMustBeSafe, out path, out pathCost))
            return true;


        return FindPathBetween(fromSystemId, destinationId, ownerId, safetyFlags, pathMustBeSafe, out path, out pathCost);
    }

    /// <summary>
    /// Convenience overload using SafetyFlags.AvoidNothing and allowing unsafe systems.
    /// </summary>
    public static bool FindPathBetween(int fromSystemId, int destinationId, ActorId ownerId, out int[] path, out float pathCost)
    {
        return FindPathBetween(fromSystemId, destinationId, ownerId, SafetyFlags.AvoidNothing, false, out path, out pathCost);
    }

    /// <summary>
    /// On success, path lists system ids from start to destination inclusive, and pathCost is the
    /// summed edge cost without the heuristic. On failure, path is null and pathCost is 0.
    /// </summary>
    public static bool FindPathBetween(int fromSystemId, int destinationId, ActorId ownerId, SafetyFlags safetyFlags, bool pathMustBeSafe, out int[] path, out float pathCost)
    {
        instance.pathRequests++;
        PerfTimer.BeginSingle();

        pathCost = 0.0f;
        path = null;

        // A cache hit returns a fresh copy with its stored cost, without searching.
        if (FindCachedPath(fromSystemId, destinationId, ownerId, safetyFlags, pathMustBeSafe, out path, out pathCost))
            return true;

        instance.open.Clear();
        instance.closed.Clear();
        instance.pathList.Clear();
        instance.nodes.Clear();


        // if we are setting same system as destination, make a short-circuit
        if (fromSystemId == destinationId)
        {
            // Same-system requests return a two-element path repeating the id, so callers reading
            // path[1] get the start system itself. This result is not cached.
            path = new int[] { fromSystemId, destinationId };
            pathCost = 0.0f;

            instance.pathfindingTime += PerfTimer.EndSingle();
            return true;
        }

        var startPlanet = GalaxyAtWarObject.GetById<PlanetSystem>(fromSystemId);
        var endPlanet = GalaxyAtWarObject.GetById<PlanetSystem>(destinationId);
        
        PathNode startNode = new PathNode(startPlanet, 0.0f, CalcCost(startPlanet, endPlanet), -1);
        instance.open.Add(instance.nodes.Count);
        instance.nodes.Add(startNode);

        // successfulPathfindingTracked is the index of the best destination node reached so far.
        // securityAfterFindingPath lets the loop pop a few more nodes after the first arrival, in
        // case a cheaper arrival follows.
        int successfulPathfindingTracked = -1;
        int securityAfterFindingPath = 3;

        bool isValidPath = true;

        while (instance.open.Count > 0)
        {
            // open is re-sorted ascending by TotalCost after each expansion, so index 0 is always
            // the cheapest candidate.
            int nodeIndex = instance.open[0];
            var node = instance.nodes[nodeIndex];
            instance.open.RemoveAt(0);

            if (successfulPathfindingTracked != -1)
            {
                // Once the destination has been reached, each later pop decrements the counter
                // from 3 to 2 to 1 to 0. The pop that reaches 0 breaks before processing, so at
                // most two more nodes are examined.
                if ((--securityAfterFindingPath) == 0)
                    break;
            }

            // Destination nodes are never expanded. A later arrival replaces the tracked one only
            // with a strictly lower TotalCost; otherwise it just falls through to closed.
            if (node.system.Id == destinationId)
            {
                if (successfulPathfindingTracked != -1)
                {
                    if (node.TotalCost < instance.nodes[successfulPathfindingTracked].TotalCost)
                    {
                        successfulPathfindingTracked = nodeIndex;
                        continue;
                    }
                }                    
                else
                {
                    successfulPathfindingTracked = nodeIndex;
                    continue;
                }
            }
            else
            {

                var processedSystem = node.system;
                foreach (var connection in processedSystem.connections)
                {
                    var toSystem = connection.to;

                    float cost = CalcCost(processedSystem, toSystem);

                    if (ownerId != ActorId.Neutral)
                    {
                        // The ownership bonus divides the edge cost. For example, a bonus of 2
                        // turns a distance of 10 into 5, and a neutral owner uses raw distance.
                        cost /= processedSystem.GetSpeedBonusForOwnershipTo(toSystem, ownerId);
                    }

                    // if destination is not safe, we need to check if we are able to reach it safely.
                    if (!PlanetSystem.IsSystemSafeForActor(toSystem, ownerId, safetyFlags) && toSystem != endPlanet)
                    {                        
                        // The destination itself is exempt from this check. When a safe path is
                        // required the edge is dropped; otherwise it is penalized and isValidPath
                        // is cleared, which keeps this search's result out of the cache even if
                        // the penalized system is not on the returned route.
                        if (pathMustBeSafe)
                            continue;
                        else
                            cost *= UNSAFE_SYSTEM_PENALITY_FACTOR;

                        isValidPath = false;
                    }                       

                    float costToEnd = CalcCost(toSystem, endPlanet);

                    // Built the same way as the TotalCost of the node that would be created, so it
                    // can be compared directly with existing nodes' TotalCost.
                    float newCost = node.costFromStart + cost + (DESTINATION_COST_FACTOR * costToEnd);
                    // A closed or open node for the same system with a strictly lower TotalCost
                    // blocks the new one. Otherwise the new node is added and the older ones stay,
                    // so one system can appear in several nodes.
                    int alreadyClosedNodeIdIndex = instance.closed.FindIndex((n) => { return instance.nodes[n].system.Id == toSystem.Id; });
                    if (alreadyClosedNodeIdIndex != -1)
                    {
                        if (instance.nodes[instance.closed[alreadyClosedNodeIdIndex]].TotalCost < newCost)
                            continue;

                    }
                    int alreadyOpenNodeIdIndex = instance.open.FindIndex((n) => { return instance.nodes[n].system.Id == toSystem.Id; });
                    if (alreadyOpenNodeIdIndex != -1)
                    {
                        if (instance.nodes[instance.open[alreadyOpenNodeIdIndex]].TotalCost < newCost)
                            continue;

                    }

                    var thisSystem = toSystem;
                    // The parent index is recorded here so the route can be rebuilt by walking
                    // back from the destination.
                    var nextNode = new PathNode(thisSystem, node.costFromStart + cost, CalcCost(thisSystem, endPlanet), nodeIndex);

                    instance.open.Add(instance.nodes.Count);
                    instance.nodes.Add(nextNode);
                }
            }

            // The popped node is marked processed, and then open is re-sorted, since new nodes
            // were appended unsorted.
            instance.closed.Add(nodeIndex);

            instance.open.Sort((a, b) =>
                    {
                        var nodeA = instance.nodes[a];
                        var totalCostA = nodeA.TotalCost;

                        return (totalCostA.CompareTo(instance.nodes[b].TotalCost));
                    });
        }

        if (successfulPathfindingTracked != -1)
        {
            var trackedNode = instance.nodes[successfulPathfindingTracked];
            // The reported cost is the destination node's accumulated edge cost; its heuristic
            // there is zero distance anyway.
            pathCost = trackedNode.costFromStart;

            // Follows arrivedFromIndex back until the start system is reached, then reverses to
            // get start-to-destination order.
            while (trackedNode.system.Id != startPlanet.Id)
            {
                instance.pathList.Add(trackedNode.system.Id);
                trackedNode = instance.nodes[trackedNode.arrivedFromIndex];
            }
            instance.pathList.Add(startPlanet.Id);
            instance.pathList.Reverse();

            path = instance.pathList.ToArray();
           
            // Only searches that never penalized an unsafe system are cached.
            if (isValidPath)
                PushPathToCache(fromSystemId, destinationId, ownerId, safetyFlags, pathMustBeSafe, path, pathCost);

            instance.pathfindingTime += PerfTimer.EndSingle();
            return true;
        }

        instance.pathfindingTime += PerfTimer.EndSingle();
        // Reached when open empties without any arrival, for example when a safe path is required
        // and every route crosses unsafe systems.
        return false;

    }
    // given a fleetgroup that is about to follow a path, calculate how much time it will take.

    public static float CalculatePathFollowTimeForGroup(FleetGroup fleetGroup, ArrayList path)
    {
        // Sums distance divided by speed for each consecutive pair, with speed being
        // FleetGroupSpeed times the connection speed times the owner bonus. Example: distance 20,
        // fleet speed 2, connection 1 and bonus 2 give 5 for that leg.
        float timeForPath = 0.0f;

        // Entries must be boxed ints. A path with fewer than two entries yields 0.
        for (int i = 0; i < path.Count-1; i++)
        {
            var system = GalaxyAtWarObject.GetById<PlanetSystem>((int)path[i]);
            var nextSystem = GalaxyAtWarObject.GetById<PlanetSystem>((int)path[i + 1]);

            float connectionSpeed = system.GetConnectionSpeed(nextSystem);
            float ownerBonus = system.GetSpeedBonusForOwnershipTo(nextSystem, fleetGroup.OwnerId);

            float distance = system.GetDistanceTo(nextSystem);

            float speed = GalaxyAtWarRules.FleetGroupSpeed * connectionSpeed * ownerBonus;

            timeForPath += distance / speed;
        }

        return timeForPath;
    }

    // allows to request x amount of resources for production task
    public static ResourceRequest RequestResources(ActorId ownerId, int productionTaskId, int systemId, int count)
    {
        // Master-only. The id is reserved here and the request itself is built by
        // MultiLogisticsCreateResourceRequest under that id, landing in the owner's waiting queue.
        GalaxyAtWarClient.MasterClientAssertion();

        int requestId = GalaxyAtWarObject.GetNextId<ResourceRequest>();

        GalaxyAtWarClient.Instance.BroadcastMultiMessage(
            Utilities.Hash64bit("MultiLogisticsCreateResourceRequest"),
            requestId,
            ownerId,
            systemId,
            productionTaskId,
            count);

        // Looked up by the reserved id after the broadcast.
        var request = GalaxyAtWarObject.GetById<ResourceRequest>(requestId);

        return request;
    }


    // Sets up transports to fullfiil all requests.
    public static void Service()
    {
        // Per frame, on the master client only: expires loss records, then for each actor tears
        // down finished or aborted requests, promotes one waiting request, or, at most once per
        // TASK_CHECK_INTERVAL, starts extraction for assigned requests that are short of
        // resources.
        if (instance == null)
            return;

        if (GalaxyAtWarClient.IsMasterClient)
        {
            // Example: with a duration of 30 and a timestamp of 100, the record is removed once
            // the timer passes 130.
            instance.registeredCasualities.RemoveAll((n) => { return (GalaxyAtWarTimer.time - n.timestamp) > GalaxyAtWarRules.LogisticsPathFinding_SystemCasualityDuration; });


            foreach (var actor in GalaxyAtWarClient.Instance.Actors.Values)
            {
                var assignedTasks = instance.tasksAssigned[actor.ID];
                for (int i = 0; i < assignedTasks.Count; i++)
                {
                    var assignedTask = assignedTasks[i];
                    // A request is torn down once delivered resources reach count or it was
                    // flagged by AbandonProductionTask. Its extraction tasks are aborted, its
                    // transport fleets are told the cargo is not needed, and its removal is
                    // broadcast.
                    if (assignedTask.resourcesDelivered >= assignedTask.count || assignedTask.abortRequest)
                    {
                        for (int k = 0; k < assignedTask.extractionTasks.Count; k++)
                        {
                            var extractionTask = GalaxyAtWarObject.GetById<ExtractionTask>(assignedTask.extractionTasks[k]);

                            GalaxyAtWarClient.Instance.BroadcastMultiMessage(
                                Utilities.Hash64bit("MultiPlanetSystemAbortExtractionTask"),
                                extractionTask.systemId,
                                extractionTask.Id);

                        }

                        for (int k = 0; k < assignedTask.transportFleets.Count; k++)
                        {
                            GalaxyAtWarClient.Instance.BroadcastMultiMessage(
                                Utilities.Hash64bit("MultiTransportFleetResourcesNotNeededAnymore"),
                                assignedTask.transportFleets[k]);
                        }


                        GalaxyAtWarClient.Instance.BroadcastMultiMessage(
                            Utilities.Hash64bit("MultiLogisticsRemoveAssignedResourceRequest"),
                            actor.ID,
                            assignedTask.Id
                            );

                    }
                }

                var waitingTasks = instance.tasksWaiting[actor.ID];
                for (int i = 0; i < waitingTasks.Count; i++)
                {
                    var waitingTask = waitingTasks[i];
                    // Waiting requests have no fleets tracked, so an abort only cancels extraction
                    // tasks and broadcasts removal.
                    if (waitingTask.abortRequest)
                    {
                        for (int k = 0; k < waitingTask.extractionTasks.Count; k++)
                        {
                            var extractionTask = GalaxyAtWarObject.GetById<ExtractionTask>(waitingTask.extractionTasks[k]);

                            GalaxyAtWarClient.Instance.BroadcastMultiMessage(
                                Utilities.Hash64bit("MultiPlanetSystemAbortExtractionTask"),
                                extractionTask.systemId,
                                extractionTask.Id);

                        }


                        GalaxyAtWarClient.Instance.BroadcastMultiMessage(
                            Utilities.Hash64bit("MultiLogisticsRemoveWaitingResourceRequest"),
                            actor.ID,
                            waitingTask.Id
                            );

                    }
                }


                // Only the first waiting request is promoted per actor per call. While any request
                // is waiting, that actor's resource-finding step is skipped.
                ResourceRequest task = null;

                if (waitingTasks.Count > 0)
                {
                    task = waitingTasks[0];
                }

                if (task != null)
                {
                    GalaxyAtWarClient.Instance.BroadcastMultiMessage(
                        Utilities.Hash64bit("MultiLogisticsAssignResourceTask"),
                        actor.ID,
                        task.Id
                        );
                }
                else if ((GalaxyAtWarTimer.time - instance.lastTimeCheck[actor.ID]) > TASK_CHECK_INTERVAL)
                {
                    instance.lastTimeCheck[actor.ID] = GalaxyAtWarTimer.time;

                    // assignedTasks is this same list, so sorting by processTimeStamp makes
                    // requests served longest ago get the first chance.
                    instance.tasksAssigned[actor.ID].Sort((r1, r2) => { return r1.processTimeStamp.CompareTo(r2.processTimeStamp); });

                    bool canKeepTryingToFindSomeResources = true;
                    while (canKeepTryingToFindSomeResources)
                    {
                        canKeepTryingToFindSomeResources = false;
                        foreach (var assignedTask in assignedTasks)
                        {
                            // Each extraction task counts as one pending unit. Example: count 5, 2
                            // delivered, 1 in space and 1 extraction task give 4, which is below
                            // 5, so one more unit is sought.
                            if (assignedTask.resourcesDelivered + assignedTask.resourcesInSpace + assignedTask.extractionTasks.Count < assignedTask.count)
                            {
                                Dictionary<int, int> solution = null;

                                // Each pass asks for a single resource per short request.
                                if (instance.SolveResourceRequest(actor.ID, 1, assignedTask.systemId, out solution))
                                {
                                    foreach (var takenSolution in solution)
                                    {
                                        // One extraction task per chosen source system. Its id is
                                        // added to the request so the next shortfall check counts
                                        // it.
                                        int extractionTaskId = GalaxyAtWarObject.GetNextId<ExtractionTask>();

                                        GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiPlanetSystemExtractResources"),
                                            takenSolution.Key,
                                            assignedTask.systemId,
                                            takenSolution.Value,
                                            assignedTask.Id,
                                            extractionTaskId);

                                        assignedTask.extractionTasks.Add(extractionTaskId);
                                    }

                                    assignedTask.processTimeStamp = GalaxyAtWarTimer.time;
                                }
                                else
                                {
                                    // A failed attempt is stamped in checkTimeStamp, and
                                    // processTimeStamp is left unchanged.
                                    assignedTask.checkTimeStamp = GalaxyAtWarTimer.time;
                                    canKeepTryingToFindSomeResources = false;
                                }
                            }
                        }   
                    }
                    
                }
            }
        }
    }

    /// <summary>
    /// Chooses source systems for resourceCount resources sent to targetSystemId, returning a map
    /// from source system id to amount. It returns false, with an empty map, when no system
    /// qualifies.
    /// </summary>
    bool SolveResourceRequest(ActorId ownerId, int resourceCount, int targetSystemId, out Dictionary<int, int> solution)
    {
        instance.resourceRequests++;
        PerfTimer.BeginSingle();

        resourceTaskSolution.Clear();
        solution = resourceTaskSolution;
                
        // Routes avoid systems the actor doesn't own and also take the target's safety into
        // account.
        const SafetyFlags PATH_FINDING_SAFETY_CHECK = SafetyFlags.AvoidIfNotOwner | SafetyFlags.ConsiderTargetSafety;

        List<PlanetSystem> consideredSystems = new List<PlanetSystem>();

        for (int i = 0; i < GalaxyAtWarCore.planetSystems.Count; i++)
        {
            var candidateSystem = GalaxyAtWarCore.planetSystems[i];

            // A source must be safe under AvoidEverything, owned by the actor, able to extract,
            // and connected to the target by some route.
            if (PlanetSystem.IsSystemSafeForActor(candidateSystem, ownerId, SafetyFlags.AvoidEverything) &&
                candidateSystem.OwnerId == ownerId &&
                candidateSystem.AbleToExtract &&
                DoesPathExist(candidateSystem.Id, targetSystemId, ownerId,
                PATH_FINDING_SAFETY_CHECK,
                false))
            {
                consideredSystems.Add(candidateSystem);
            }
        }


        if (consideredSystems.Count == 0)
        {
            instance.resourceRequestsProcessingTime += PerfTimer.EndSingle();
            return false;
        }

        float[] obtainLock = new float[consideredSystems.Count];        // how long does it takes to a system to have enough saved resources to create a given amount of transports.

        // The transport capacity never shrinks, so every chunk except possibly the last one is a
        // full transport.
        int resourcesLeft = resourceCount;
        int capacityLeft = GalaxyAtWarRules.TransportFleetCapacity;
        float[] costsToEnd = new float[consideredSystems.Count];

        for (int i = 0; i < consideredSystems.Count; i++)
        {
            float cost = 0.0f;
            int[] path = null;
            if (FindPathBetween(consideredSystems[i].Id, targetSystemId, ownerId, PATH_FINDING_SAFETY_CHECK, false, out path, out cost))
                costsToEnd[i] = cost;
            else
                costsToEnd[i] = float.MaxValue;
        }

        while (resourcesLeft > 0)
        {
            // Example: with capacity 10 and 25 resources, the chunks are 10, 10 and 5.
            int transportToBeCreated = Mathf.Min(capacityLeft, resourcesLeft);

            float[] newCosts = new float[consideredSystems.Count];
            float minCost = float.MaxValue;
            int minCostCandidateIndex = -1;

            for (int i = 0; i < consideredSystems.Count; i++)
            {
                
                // Estimated time is extraction time for the chunk, plus travel time, plus time the
                // source is already committed. Example: chunk 10 with Extraction 5 gives 2, path
                // cost 40 at speed 20 gives 2, and no lock gives 4 in total.
                newCosts[i] = (float)transportToBeCreated / (float)consideredSystems[i].Extraction + costsToEnd[i] / GalaxyAtWarRules.TransportFleetSpeed + obtainLock[i];

                if (newCosts[i] < minCost)
                {
                    minCost = newCosts[i];
                    minCostCandidateIndex = i;
                }
            }

            if (solution.ContainsKey(consideredSystems[minCostCandidateIndex].Id))
                solution[consideredSystems[minCostCandidateIndex].Id] += transportToBeCreated;
            else
                solution.Add(consideredSystems[minCostCandidateIndex].Id, transportToBeCreated);

            // The chosen source's committed time grows, so the next chunk may go to a different
            // system. For example, Extraction 5 after a chunk of 10 gains 2.
            obtainLock[minCostCandidateIndex] += (float)transportToBeCreated / (float)consideredSystems[minCostCandidateIndex].Extraction;
            resourcesLeft -= transportToBeCreated;
        }

        instance.resourceRequestsProcessingTime += PerfTimer.EndSingle();


        return true;
    }

    /// <summary>
    /// A requestId of -1 is ignored entirely. A live request records the delivery and passes the
    /// resources to its requesting system.
    /// </summary>
    public static void HandleResourcesDelivered(int requestId, int transportFleetId, int resourceCount, bool fromSpace)
    {
        if (requestId != -1)
        {
            var request = GalaxyAtWarObject.GetById<ResourceRequest>(requestId);

            if(request != null)
            {
                request.resourcesDelivered += resourceCount;

                // Only deliveries that travelled through space move resources out of
                // resourcesInSpace and drop the fleet from the request.
                if (fromSpace)
                {
                    request.resourcesInSpace -= resourceCount;
                    request.transportFleets.RemoveAll((t) => { return t == transportFleetId; });
                }

                var requestingSystem = GalaxyAtWarObject.GetById<PlanetSystem>(request.systemId);
                requestingSystem.DeliverResources(request.Id, resourceCount);
            }
            else
            {
                // the request is not needed anymore, but resources are still arriving somewhere. Deliver them to the fleet destination.

                TransportFleet transportFleet = GalaxyAtWarObject.GetById<TransportFleet>(transportFleetId);
                var destinationSystem = GalaxyAtWarObject.GetById<PlanetSystem>(transportFleet.destinationId);

                // With no destination system found, the resources are dropped.
                if (destinationSystem != null)
                {
                    destinationSystem.DeliverResources(-1, resourceCount);
                }
            }
        }
    }

    /// <summary>
    /// Refreshes or adds the loss record for systemId, then clears every actor's path cache before
    /// updating the request.
    /// </summary>
    public static void HandleResourcesLostInSpace(int requestId, int transportFleetId, int resourceCount, int systemId)
    {
        // if there any registered casuality, it's time to reset it's timestamp a reset cache.

        int casualityNodeIndex = instance.registeredCasualities.FindIndex((c) => { return c.systemId == systemId; });

        if(casualityNodeIndex != -1)
        {
            var node = instance.registeredCasualities[casualityNodeIndex];
            node.timestamp = GalaxyAtWarTimer.time;

            instance.registeredCasualities[casualityNodeIndex] = node;
        }
        else
        {
            instance.registeredCasualities.Add(new CasualityNode(systemId, GalaxyAtWarTimer.time));            
        }

        // All owners' caches are cleared, not only the owner that lost resources.
        InvalidatePathCache();

        // The loss moves the amount from in-space to lost and detaches the fleet. A missing
        // request or -1 leaves only the loss record change.
        if (requestId != -1)
        {
            var request = GalaxyAtWarObject.GetById<ResourceRequest>(requestId);

            if (request != null)
            {
                request.resourcesLost += resourceCount;
                request.resourcesInSpace -= resourceCount;

                request.transportFleets.RemoveAll((t) => { return t == transportFleetId; });
            }
        }
    }

    /// <summary>
    /// Counterpart of the two handlers above: the amount counts as in space and the fleet is
    /// attached to the request until delivery or loss.
    /// </summary>
    public static void HandleResourceInSpace(int requestId, int transportFleetId, int resourceCount)
    {

        if (requestId != -1)
        {
            var request = GalaxyAtWarObject.GetById<ResourceRequest>(requestId);

            if(request != null)
            {
                request.resourcesInSpace += resourceCount;
                request.transportFleets.Add(transportFleetId);
            }
        }
    }

    /*
        Network props
    */

    [NetExport]
    public static void MultiPlanetSystemExtractResources(int extractionSystemId, int targetSystemId, int resourceCount, int requestId, int taskId)
    {
        // Target of the MultiPlanetSystemExtractResources broadcast from Service. It forwards to
        // the source system.
        PlanetSystem system = GalaxyAtWarObject.GetById<PlanetSystem>(extractionSystemId);
        system.ExtractResources(resourceCount, targetSystemId, requestId, taskId);
    }

    [NetExport]
    public static void MultiPlanetSystemScheduleProduction(int productionSystemId, int productionType, int resourceCount, int taskId)
    {
        // Forwards the scheduled production to the producing system.
        PlanetSystem system = GalaxyAtWarObject.GetById<PlanetSystem>(productionSystemId);
        system.ScheduleProduction(productionType, resourceCount, taskId);
    }

    /// <summary>
    /// Removes the finished task from its request so it no longer counts toward the shortfall in
    /// Service, then broadcasts an abort for it. If the request no longer exists, nothing happens.
    /// </summary>
    public static void HandleExtractionFinished(ExtractionTask task)
    {
        var request = GalaxyAtWarObject.GetById<ResourceRequest>(task.requestId);
        if (request != null)
        {
            request.extractionTasks.Remove(task.Id);
            GalaxyAtWarClient.Instance.BroadcastMultiMessage(
                                Utilities.Hash64bit("MultiPlanetSystemAbortExtractionTask"),
                                task.systemId,
                                task.Id);
        }
    }

    [NetExport]
    public static void MultiCreateTransportFleet(ActorId ownerId,
                                                 int fleetId,
                                                 int systemId,
                                                 int nextWaypointId,
                                                 float distance,
                                                 float speedMultiplier,
                                                 float connectionBonus,
                                                 int destinationId,
                                                 int resourceCount,
                                                 int extractionTaskId,
                                                 int resourceRequestId)
    {

        // Forwards the creation parameters unchanged.
        TransportFleet.CreateTransportFleet(ownerId,
            fleetId,
            systemId,
            nextWaypointId,
            distance,
            speedMultiplier,
            connectionBonus,
            destinationId,
            resourceCount,
            extractionTaskId,
            resourceRequestId);
    }

    [NetExport]
    public static void MultiTransportFleetChangedOwnershipAndDestination(ActorId ownerId, 
                                                 int fleetId, 
                                                 int systemId, 
                                                 int nextWaypointId, 
                                                 float distance, 
                                                 float speedMultiplier, 
                                                 float connectionBonus, 
                                                 int destinationId,
                                                 int resourceRequestId)
    {
        // Forwards the new owner, route leg and request unchanged;
        // TryToAcquireTransportFleetByActor broadcasts this message.
        TransportFleet.ChangeTransportFleetOwnerAndDestination(
            ownerId,
            fleetId,
            systemId,
            nextWaypointId,
            distance,
            speedMultiplier,
            connectionBonus,
            destinationId,
            resourceRequestId
            );
    }

    [NetExport]
    public static void MultiLogisticsRemoveWaitingResourceRequest(ActorId actorId, int resourceRequestId)
    {
        // The request object is looked up before anything is removed, then taken out of the
        // waiting queue, its extraction ids cleared, and the object deleted.
        var request = GalaxyAtWarObject.GetById<ResourceRequest>(resourceRequestId);
        var waitingQueue = instance.tasksWaiting[actorId];

        waitingQueue.RemoveWhere((r) => { return r.Id == resourceRequestId; });
        request.extractionTasks.Clear();
        GalaxyAtWarObject.DeleteById<ResourceRequest>(request.Id);
    }

    [NetExport]
    public static void MultiLogisticsRemoveAssignedResourceRequest(ActorId actorId, int resourceRequestId)
    {
        // Same steps as the waiting variant, applied to the assigned queue.
        var request = GalaxyAtWarObject.GetById<ResourceRequest>(resourceRequestId);
        var waitingQueue = instance.tasksAssigned[actorId];

        waitingQueue.RemoveWhere((r) => { return r.Id == resourceRequestId; });
        request.extractionTasks.Clear();
        GalaxyAtWarObject.DeleteById<ResourceRequest>(request.Id);
    }

    [NetExport]
    public static void MultiLogisticsAssignResourceTask(ActorId actorId, int resourceRequestId)
    {
        // The request is appended to the assigned queue before it is removed from waiting; Service
        // re-sorts the assigned queue later.
        var request = GalaxyAtWarObject.GetById<ResourceRequest>(resourceRequestId);
        
        var assignedQueue = instance.tasksAssigned[actorId];
        var waitingQueue = instance.tasksWaiting[actorId];

        assignedQueue.Add(request);
        waitingQueue.RemoveWhere((r) => { return r.Id == resourceRequestId; });
    }

    [NetExport]
    public static void MultiLogisticsCreateResourceRequest(int requestId,
        ActorId actorId,
        int systemId,
        int productionTaskId,
        int count)
    {
        // New requests always start in the actor's waiting queue.
        var request = ResourceRequest.Create(requestId, systemId, productionTaskId, count);

        var collection = instance.tasksWaiting[actorId];

        collection.Add(request);
    }

    public static void AbandonProductionTask(ProductionTask task)
    {
        // Only flags matching requests in both queues. The extraction aborts, fleet notices and
        // removals happen in the next master Service pass.
        var waitingCollection = instance.tasksWaiting[task.ownerId];
        var assignedCollection = instance.tasksAssigned[task.ownerId];

        for (int i = 0; i < waitingCollection.Count; i++)
        {
            if (waitingCollection[i].productionTaskId == task.Id)
                waitingCollection[i].abortRequest = true;
        }

        for (int i = 0; i < assignedCollection.Count; i++)
        {
            if (assignedCollection[i].productionTaskId == task.Id)
                assignedCollection[i].abortRequest = true;
        }
    }

    private static void OnSystemOwnershipChanged(PlanetSystem system, ActorId previousOwner)
    {
        // Paths depend on ownership through both the speed bonus and the safety checks, so no
        // cached entry is kept.
        InvalidatePathCache();
    }

    // returns if new transport fleet for such system has a new owner
    public static bool TryToAcquireTransportFleetByActor(ActorId actorId, int systemId, int transportId)
    {
        // Redirects a transport fleet at systemId to the actor's cheapest reachable open request,
        // broadcasting the new owner and first leg. It returns false when no request is reachable.
        var assignedCollection = instance.tasksAssigned[actorId];

        // Only requests that still need resources and are not aborted are candidates.
        var requests = assignedCollection.Where((r) => { return r.resourcesDelivered < r.count && r.abortRequest == false;});

        int[] bestPath = null;
        float bestCost = float.MaxValue;
        ResourceRequest bestRequest = null;

        foreach (var request in requests)
        {
            int[] path;
            float cost;

            // Paths here may cross unsafe systems at a penalty while still considering the
            // target's safety.
            if (FindPathBetween(systemId, request.systemId, actorId, SafetyFlags.ConsiderTargetSafety, false, out path, out cost))
            {
                if (cost < bestCost)
                {
                    bestPath = path;
                    bestCost = cost;
                    bestRequest = request;
                }
            }
        }
        
        // bestCost stays at float.MaxValue only when no candidate had a route.
        if (bestCost != float.MaxValue)
        {
            PlanetSystem startSystem = GalaxyAtWarObject.GetById<PlanetSystem>(systemId);
            // bestPath[1] is the first hop. For a fleet already at the request's system, the
            // shortcut path makes it the same system.
            PlanetSystem nextSystem = GalaxyAtWarObject.GetById<PlanetSystem>(bestPath[1]);

            float distance = startSystem.GetDistanceTo(nextSystem);
            float connectionBonus = startSystem.GetConnectionSpeed(nextSystem);
            float speedFactor = startSystem.GetSpeedBonusForOwnershipTo(nextSystem, actorId);


            GalaxyAtWarClient.Instance.BroadcastMultiMessage(
                Utilities.Hash64bit("MultiTransportFleetChangedOwnershipAndDestination"),
                actorId,
                transportId,
                systemId,
                nextSystem.Id,
                distance,
                connectionBonus,
                speedFactor,
                bestRequest.systemId,
                bestRequest.Id);


            return true;
        }

        return false;
    }
};

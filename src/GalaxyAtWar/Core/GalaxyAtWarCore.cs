/*
 * Static hub for a networked galaxy strategy game. It holds the shared map state (planet systems,
 * segment-to-system lists, each actor's main systems, universe bounds) and advances every game
 * object type on timer ticks. The sending side builds a map from MapInfo in LoadAndSendMap and
 * broadcasts it. Receivers rebuild the world in MultiMapSetup or MultiGameSetup, then start in
 * MultiStartGame or MultiGameInProgressJoined. mainSystems is filled during setup and updated by
 * HandleMainSystemChangedOwnership, which broadcasts a defeat when an actor's list empties.
 * Dispose clears the containers between games.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Vectrosity;

public class GalaxyAtWarCore
{
    /// <summary>
    /// When non-empty, MultiStartGame loads the mission with this name and subscribes to its
    /// accomplished and failed events.
    /// </summary>
    public static string mapName;
    public static string missionName;

    /// <summary>
    /// Holds the systems in the order the setup messages list them. Its Count is the divisor for
    /// universeCenter.
    /// </summary>
    public static List<PlanetSystem> planetSystems = new List<PlanetSystem>();
    /// <summary>
    /// Keyed by the raw vertex segmentId, including negative ids. Each value lists the ids of the
    /// systems in that segment, filled by LoadAndSendMap.
    /// </summary>
    public static Dictionary<int, List<int>> mapSegments = new Dictionary<int, List<int>>();
    /// <summary>
    /// Per non-neutral actor, the ids of the main systems it currently holds. An actor whose list
    /// becomes empty is removed and broadcast as defeated.
    /// </summary>
    public static Dictionary<ActorId, List<int>> mainSystems = new Dictionary<ActorId, List<int>>();

    /// <summary>
    /// Mean of all system positions. It is recomputed by both setup methods and used as the camera
    /// target when joining a game in progress.
    /// </summary>
    public static Vector2 universeCenter;
    /// <summary>
    /// Component-wise minimum of system positions, while universeBottomRight holds the maximum.
    /// Both are seeded with float.MaxValue extremes, so the first position sets both.
    /// </summary>
    public static Vector2 universeTopLeft;
    public static Vector2 universeBottomRight;

    /// <summary>
    /// Fired when the local player wins, surrenders, is defeated or disconnects. The win and
    /// disconnect paths set it to null after firing.
    /// </summary>
    public static event System.Action GameFinished;

    public static void Service()
    {
        // Nothing advances unless the game timer reports a tick, so all objects and managers share
        // one cadence. Fleets update first, then systems, then battles, invasions and sieges, then
        // the managers.
        if (GalaxyAtWarTimer.Tick())
        {
            GalaxyAtWarObject.Tick<Fleet>();
            GalaxyAtWarObject.Tick<FleetGroup>();
            GalaxyAtWarObject.Tick<TransportFleet>();
            GalaxyAtWarObject.Tick<PlanetSystem>();
            GalaxyAtWarObject.Tick<FleetBattle>();
            GalaxyAtWarObject.Tick<PlanetInvasion>();
            GalaxyAtWarObject.Tick<PlanetSiege>();
            LogisticsManager.Service();
            AIManager.Service();
            MissionManager.Service();
            CollectorAchievements.OnTick();
        }
    }

    public static void Dispose()
    {
        // Universe bounds are not reset here; each setup method resets them before accumulating
        // positions.
        planetSystems.Clear();
        mapSegments.Clear();
        mainSystems.Clear();
        GameFinished = null;
        missionName = null;
        mapName = null;
    }

    #region Detect Connection Loss/Lost Players

    public static void HandleMainSystemChangedOwnership(int systemId, ActorId newOwnership)
    {
        // Ownership bookkeeping and defeat decisions run only on the master client, and the
        // results reach others by broadcast.
        GalaxyAtWarClient.MasterClientAssertion();
        // The system's current OwnerId is treated as the previous owner, and the id is stripped
        // from that owner's list. RemoveAll drops every duplicate of the id.
        if (mainSystems.ContainsKey(((PlanetSystem)GalaxyAtWarObject.GetById<PlanetSystem>(systemId)).OwnerId))
            mainSystems[((PlanetSystem)GalaxyAtWarObject.GetById<PlanetSystem>(systemId)).OwnerId].RemoveAll(i => i == systemId);
        // Neutral never gets a list, so a capture by neutral only removes the id.
        if (newOwnership != ActorId.Neutral)
        {
            if (!mainSystems.ContainsKey(newOwnership))
                mainSystems.Add(newOwnership, new List<int>());
            mainSystems[newOwnership].Add(systemId);
        }

        // Finds the first non-neutral actor with an empty list, so at most one defeat is handled
        // per call. Example: A holds [3] and B holds [7]. A takes 7, leaving B empty and A with
        // [3, 7], so B is removed and broadcast as defeated.
        ActorId defeatedActorId = ActorId.Neutral;
        foreach (var mainSystem in mainSystems)
        {
            if (mainSystem.Key == ActorId.Neutral)
                continue;

            if (mainSystem.Value.Count == 0)
            {
                defeatedActorId = mainSystem.Key;
                break;
            }
        }

        if (defeatedActorId != ActorId.Neutral)
        {
            // Removing the entry stops the same actor from being reported again on later calls.
            mainSystems.Remove(defeatedActorId);
            MasterClient_PlayerDefeated(defeatedActorId);
        }
    }

    public static void MasterClient_PlayerDefeated(ActorId defeatedActorId)
    {
        GalaxyAtWarClient.MasterClientAssertion();
        // Broadcasts the hashed message name under which every client, including this one, runs
        // the MultiGamePlayerDefeated handler below.
        GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiGamePlayerDefeated"), defeatedActorId);
    }

    public static void MasterClient_PlayerDropped(ActorId playerLeftId)
    {
        GalaxyAtWarClient.MasterClientAssertion();
        GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiGamePlayerDropped"), playerLeftId);
    }

    public static void MasterClient_Surrender(ActorId actorId)
    {
        GalaxyAtWarClient.MasterClientAssertion();
        // The surrender counter only rises in online multiplayer, but the profile is saved in
        // every mode.
        if (GalaxyAtWarClient.ConnectionMode == EConnectionMode.Online_MultiPlayer)
        {
            ProfilesManager.GetActiveProfile().MultiplayerGamesSurrendered++;
        }
        ProfilesManager.SaveProfiles();
        GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiGamePlayerSurrendered"), actorId);
    }

    public static void MasterClient_ResolveGameFinish()
    {
        // While a mission runs, the outcome comes from the mission's accomplished and failed
        // handlers instead.
        if (MissionManager.IsRunning())
            return;
        // This is a lazy query, so Count() and First() each enumerate Actors again. Example:
        // Neutral, A (defeated) and B give {B}, and B is declared the winner. With zero, two or
        // more actors left, nothing happens.
        var remainingActors = GalaxyAtWarClient.Instance.Actors.Where(p => !p.Value.IsDefeated && p.Key != ActorId.Neutral).Select(p => p.Key);
        if (remainingActors.Count() == 1)
        {
            GalaxyAtWarClient.IsGameFinished = true;
            GalaxyAtWarClient.WinnerId = remainingActors.First();
            GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiGamePlayerWon"), remainingActors.First());
        }
    }

    public static void HandleMissionAccomplished()
    {
        // On mission success the local human is the winner.
        GalaxyAtWarClient.IsGameFinished = true;
        GalaxyAtWarClient.WinnerId = GalaxyAtWarClient.LocalHumanActorID;
        GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiGamePlayerWon"), GalaxyAtWarClient.WinnerId);
        // Unsubscribing pairs with the += in MultiStartGame, so a repeated event does not
        // broadcast a second win.
        MissionManager.MissionAccomplishedEvent -= HandleMissionAccomplished;
    }

    public static void HandleMissionFailed()
    {
        GalaxyAtWarClient.IsGameFinished = true;
        // The winner is the first non-neutral, non-human actor. First throws if no such actor
        // exists.
        GalaxyAtWarClient.WinnerId = GalaxyAtWarClient.Instance.Actors.Values
            .Where(p => p.ID != ActorId.Neutral && !p.IsHuman)
            .Select(p => p.ID)
            .First();
        GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiGamePlayerWon"), GalaxyAtWarClient.WinnerId);
        MissionManager.MissionFailedEvent -= HandleMissionFailed;
    }

    #endregion

    #region Load Maps

    public static void LoadAndSendMap(MapInfo mapInfo)
    {
        var verts = new List<MapVertex>(mapInfo.verts);
        // Neutral is excluded from segment allocation.
        GalaxyAtWarActor[] actors = GalaxyAtWarClient.Instance.Actors.Values.Where(p => p.ID != ActorId.Neutral).ToArray();

        // Seeds Unity's generator from the elapsed time truncated to whole seconds, so the
        // allocation order varies with load time.
        UnityEngine.Random.seed = (int)UnityEngine.Time.time;
        var allocLoop = new List<GalaxyAtWarActor>();
        // Range(0, 6) yields 0 to 5, so a roll of 4 or 5 appends the actor and 0 to 3 puts it in
        // front. Example: A, B, C rolling 5, 1, 2 give [A], then [B, A], then [C, B, A], so
        // segment 0 goes to C.
        for (int i = 0; i < actors.Length; i++)
        {
            if (UnityEngine.Random.Range(0, 6) > 3)
                allocLoop.Add(actors[i]);
            else
                allocLoop.Insert(0, actors[i]);
        }

        int numActors = allocLoop.Count;

        GalaxyAtWarActor missionPlayer = null;
        // In missions the human is taken out of the rotation and only gets vertices flagged
        // ownedByHuman. Without a human actor, the method returns before any id is reserved or any
        // message is sent.
        if (mapInfo.isMission)
        {
            missionPlayer = allocLoop.Find(a => a.IsHuman);
            if (missionPlayer == null)
            {
                UnityEngine.Debug.LogError("No human actor systems found in map. Cannot continue..." + mapInfo.name);
                return;
            }
            allocLoop.Remove(missionPlayer);
            numActors = allocLoop.Count;
        }

        // Each system is written flat as id, owner, name, isHub, position, class and type, then
        // one army id per class level. MultiMapSetup reads this with the same offsets, so both
        // must change together.
        var systemParams = new ArrayList();
        var systemIds = new List<int>();
        for (int i = 0; i < verts.Count; i++)
        {
            int nextSystemId = GalaxyAtWarObject.GetNextId<PlanetSystem>();
            systemParams.Add(nextSystemId);
            // A class of zero or below leaves the system unowned (-1), and the army loop below
            // adds no ids.
            if (verts[i].systemClass <= 0)
            {
                systemParams.Add(-1);
            }
            else if (numActors <= 1)
            {
                //assume any segment is valid and everything is owned by the same actor, or human if they own it
                int segment = verts[i].segmentId;
                // With one actor only segment 0 qualifies, because segment < 1. With zero actors
                // (a mission with only the human) no segment qualifies, so allocLoop[0] is never
                // read.
                if (verts[i].ownedByHuman)
                    systemParams.Add(missionPlayer.ID);
                else if (segment >= 0 && segment < numActors)
                    systemParams.Add(allocLoop[0].ID);
                else
                    systemParams.Add(-1);
            }
            else if (numActors >= 2)
            {
                // The segment index picks the actor in shuffled order. Example: with 3 actors,
                // segment 2 goes to allocLoop[2], while segment 4 or -1 stays unowned.
                int segment = verts[i].segmentId;
                if (verts[i].ownedByHuman)
                    systemParams.Add(missionPlayer.ID);
                else if (segment >= 0 && segment < numActors)
                    systemParams.Add(allocLoop[segment].ID);
                else
                    systemParams.Add(-1);
            }
            systemParams.Add(verts[i].name);
            systemParams.Add(verts[i].isHub);
            systemParams.Add(verts[i].position);
            systemParams.Add(verts[i].systemClass);
            systemParams.Add(verts[i].type);

            // One army id is reserved per class level before any army exists, so every receiver
            // creates the armies under the same ids.
            for (int j = 0; j < verts[i].systemClass; j++)
            {
                int armyId = GalaxyAtWarObject.GetNextId<Army>();
                systemParams.Add(armyId);
            }

            // Every vertex is recorded here, owned or not.
            int id = verts[i].segmentId;
            if (!mapSegments.ContainsKey(id))
                mapSegments.Add(id, new List<int>());
            mapSegments[id].Add(nextSystemId);
            systemIds.Add(nextSystemId);
        }

        var connectionParams = new ArrayList();
        // Connections are stored as vertex indices and are translated to system ids. Each listed
        // direction produces its own triple with type 2, so a pair listed on both vertices is sent
        // twice.
        for (int i = 0; i < verts.Count; i++)
        {
            for (int j = 0; j < verts[i].connections.Count; j++)
            {
                connectionParams.Add(systemIds[i]);
                connectionParams.Add(systemIds[verts[i].connections[j]]);
                connectionParams.Add(2);
            }
        }

        GalaxyAtWarClient.Instance.BroadcastMultiMessage(ReadinessState.LevelLoaded,
            false, Utilities.Hash64bit("MultiMapSetup"), systemParams, connectionParams);


        for (int i = 0; i < verts.Count; i++)
        {
            var battleFleetIds = new ArrayList();

            // The system is read back by id right after the broadcast, so it must already exist
            // locally. Its OwnerId is the owner assigned above.
            var planetSystem = GalaxyAtWarObject.GetById<PlanetSystem>(systemIds[i]);

            // Battle, siege and invasion fleets are each created with count 1 under the system's
            // owner. All three kinds are collected in the same battleFleetIds list for grouping.
            for (int k = 0; k < verts[i].battleFleets; k++)
            {
                int fleetId = GalaxyAtWarObject.GetNextId<Fleet>();
                string fleetName = GalaxyAtWarObject.GenerateName<Fleet>();
                GalaxyAtWarClient.Instance.BroadcastMultiMessage(ReadinessState.LevelLoaded, false, Utilities.Hash64bit("MultiCreateBattleFleet"),
                        fleetId, fleetName, 1, planetSystem.OwnerId);
                battleFleetIds.Add(fleetId);
            }

            for (int k = 0; k < verts[i].siegeFleets; k++)
            {
                int fleetId = GalaxyAtWarObject.GetNextId<Fleet>();
                string fleetName = GalaxyAtWarObject.GenerateName<Fleet>();
                GalaxyAtWarClient.Instance.BroadcastMultiMessage(ReadinessState.LevelLoaded, false, Utilities.Hash64bit("MultiCreateSiegeFleet"),
                        fleetId, fleetName, 1, planetSystem.OwnerId);
                battleFleetIds.Add(fleetId);
            }

            for (int k = 0; k < verts[i].invasionFleets; k++)
            {
                int fleetId = GalaxyAtWarObject.GetNextId<Fleet>();
                string fleetName = GalaxyAtWarObject.GenerateName<Fleet>();
                GalaxyAtWarClient.Instance.BroadcastMultiMessage(ReadinessState.LevelLoaded, false, Utilities.Hash64bit("MultiCreateInvasionFleet"),
                        fleetId, fleetName, 1, planetSystem.OwnerId);
                battleFleetIds.Add(fleetId);
            }

            if (verts[i].hasStation)
            {
                GalaxyAtWarClient.Instance.BroadcastMultiMessage(ReadinessState.LevelLoaded, false, Utilities.Hash64bit("MultiPlanetSystemCreateOrbitalStation"),
                planetSystem.Id, planetSystem.OwnerId, false);
            }

            if (verts[i].hasShield)
            {
                GalaxyAtWarClient.Instance.BroadcastMultiMessage(ReadinessState.LevelLoaded, false, Utilities.Hash64bit("MultiPlanetSystemCreateKineticShields"),
                planetSystem.Id, planetSystem.OwnerId, false);
            }

            // Sorts the new fleets into lists keyed by each fleet's OwnerId.
            var fleetGroups = new Dictionary<ActorId, ArrayList>();
            foreach (int fleetId in battleFleetIds)
            {
                var fleet = GalaxyAtWarObject.GetById<Fleet>(fleetId);
                if (!fleetGroups.ContainsKey(fleet.OwnerId))
                {
                    fleetGroups.Add(fleet.OwnerId, new ArrayList());
                }
                fleetGroups[fleet.OwnerId].Add(fleet.Id);
            }

            foreach (var fleetGroup in fleetGroups)
            {
                // Fleets join an existing group that the system has for that owner. Otherwise a
                // new group id is reserved, and a group docked to this system is created.
                if (planetSystem.fleetGroups.ContainsKey(fleetGroup.Key))
                {
                    GalaxyAtWarClient.Instance.BroadcastMultiMessage(ReadinessState.LevelLoaded, false, Utilities.Hash64bit("MultiAddFleetsToGroup"),
                        planetSystem.fleetGroups[fleetGroup.Key].Id, fleetGroup.Value);
                }
                else
                {
                    int fleetGroupId = GalaxyAtWarObject.GetNextId<FleetGroup>();
                    var fleetGroupOwnerId = fleetGroup.Key;
                    GalaxyAtWarClient.Instance.BroadcastMultiMessage(ReadinessState.LevelLoaded, false, Utilities.Hash64bit("MultiCreateFleetGroupDockedToSystem"),
                        fleetGroupId, fleetGroupOwnerId, fleetGroup.Value, planetSystem.Id);
                }
            }
        }
    }

    [NetExport]
    public static void MultiMapSetup(ArrayList planetSystems, ArrayList connections)
    {
        universeCenter = Vector2.zero;
        // The Vector3 extremes convert implicitly to Vector2. Top-left starts at +max and
        // bottom-right at -max, so Min and Max take the first position.
        universeTopLeft = Vector3.one * float.MaxValue;
        universeBottomRight = -Vector3.one * float.MaxValue;
        var k = 0;
        // The stride is 7 fixed fields plus k army ids, and k is reset and then set to armyCount
        // for each record. Example: a class-2 system at j=0 has armies at indices 7 and 8, and the
        // next record starts at 9.
        for (int j = 0; j < planetSystems.Count; j = 7 + k + j)
        {
            k = 0;
            var id = (int)planetSystems[j];
            // An owner of -1 from LoadAndSendMap is cast directly to ActorId.
            ActorId ownerId = (ActorId)(int)planetSystems[j + 1];
            var name = (string)planetSystems[j + 2];
            bool isMain = (bool)planetSystems[j + 3];
            Vector2 position = (Vector2)planetSystems[j + 4];
            universeCenter += position;
            universeTopLeft.x = Mathf.Min(position.x, universeTopLeft.x);
            universeTopLeft.y = Mathf.Min(position.y, universeTopLeft.y);
            universeBottomRight.x = Mathf.Max(position.x, universeBottomRight.x);
            universeBottomRight.y = Mathf.Max(position.y, universeBottomRight.y);
            var armyCount = (int)planetSystems[j + 5];
            var planetSystemType = (int)planetSystems[j + 6];
            var armies = new ArrayList();
            for (int i = 0; i < armyCount; i++)
            {
                var armyId = (int)planetSystems[j + 7 + i];
                // Armies are created at full condition and stationed here before the system that
                // lists them exists.
                var army = Army.CreateArmy(armyId, ownerId, GalaxyAtWarRules.ArmyMaximumCondition, 1, -1);
                army.stationingInSystemId = id;
                armies.Add(armyId);

            }
            var planetSystem = PlanetSystem.Create(id, name, isMain, position.x, position.y, ownerId, armyCount, (PlanetSystemType)planetSystemType, armies);
            GalaxyAtWarCore.planetSystems.Add(planetSystem);
            k += armyCount;
            // Only owned hub systems are tracked as main systems. Neutral hubs are ignored.
            if (isMain && ownerId != ActorId.Neutral)
            {
                if (!mainSystems.ContainsKey(ownerId))
                {
                    mainSystems.Add(ownerId, new List<int>());
                }
                mainSystems[ownerId].Add(id);
            }
        }
        // planetSystems is not cleared here, so the mean covers only this map when the list was
        // empty beforehand. With no systems, the 0/0 division gives NaN components.
        universeCenter /= GalaxyAtWarCore.planetSystems.Count;
        // Reads the id1, id2, type triples written by LoadAndSendMap and calls Connect once per
        // triple.
        for (int i = 0; i < connections.Count; i += 3)
        {
            var id1 = (int)connections[i];
            var id2 = (int)connections[i + 1];
            var type = (int)connections[i + 2];
            var s1 = GalaxyAtWarObject.GetById<PlanetSystem>(id1);
            var s2 = GalaxyAtWarObject.GetById<PlanetSystem>(id2);
            s1.Connect(s2, type);
        }

        GalaxyAtWarVisualizator.Instance.DrawMap();
        GalaxyAtWarVisualizator.UpdateVisibility();

        // Non-master online clients report readiness once the map is built and drawn.
        if (GalaxyAtWarClient.ConnectionMode == EConnectionMode.Online_MultiPlayer && !GalaxyAtWarClient.IsMasterClient)
        {
            GalaxyAtWarClient.Instance.SendReadiness(ReadinessState.MapCreated);
        }
    }

    #endregion

    #region Setup & Start Game

    [NetExport]
    public static void MultiGameSetup(ArrayList analytics, ArrayList planetSystems, ArrayList armies,
        ArrayList connections, ArrayList fleetGroups, ArrayList fleets,
        ArrayList transportFleets, ArrayList extractionTasks, ArrayList resourceRequests,
        ArrayList productionTasks, ArrayList fleetBattles, ArrayList planetInvasions,
        ArrayList planetSieges)
    {
        universeCenter = Vector2.zero;
        universeTopLeft = Vector3.one * float.MaxValue;
        universeBottomRight = -Vector3.one * float.MaxValue;
        // Null analytics entries are skipped. Each remaining entry is stored under the actor id
        // read from its own "ActorId" key.
        foreach (Hashtable analyticsHash in analytics)
        {
            if (analyticsHash == null)
                continue;
            var actorId = (ActorId)(int)analyticsHash["ActorId"];
            var actorAnalytics = GalaxyAtWarAnalytics.FromHashtable(analyticsHash);
            GalaxyAtWarAnalytics.SetForActor(actorId, actorAnalytics);
        }

        // Objects are built by type in a fixed order: armies, connections, fleets, fleet groups
        // and production tasks first, then planet systems, then transports, requests, extraction
        // tasks and the three combat kinds.
        var objectsToDeserialize = new List < GalaxyAtWarObject>();
        objectsToDeserialize.AddRange(GalaxyAtWarObject.DeserializeObjectsOfType<Army>(armies));
        objectsToDeserialize.AddRange(GalaxyAtWarObject.DeserializeObjectsOfType<SpaceConnection>(connections));
        objectsToDeserialize.AddRange(GalaxyAtWarObject.DeserializeObjectsOfType<Fleet>(fleets));
        objectsToDeserialize.AddRange(GalaxyAtWarObject.DeserializeObjectsOfType<FleetGroup>(fleetGroups));
        objectsToDeserialize.AddRange(GalaxyAtWarObject.DeserializeObjectsOfType<ProductionTask>(productionTasks));

        // Systems go through CreateObject one by one, so main-system lists and bounds are gathered
        // in the same pass, as in MultiMapSetup.
        foreach (Hashtable str in planetSystems)
        {
            var planetSystem = GalaxyAtWarObject.CreateObject<PlanetSystem>(str);
            GalaxyAtWarCore.planetSystems.Add(planetSystem);
            if (planetSystem.mainSystem && planetSystem.OwnerId != ActorId.Neutral)
            {
                if (!mainSystems.ContainsKey(planetSystem.OwnerId))
                {
                    mainSystems.Add(planetSystem.OwnerId, new List<int>());
                }
                mainSystems[planetSystem.OwnerId].Add(planetSystem.Id);
            }
            objectsToDeserialize.Add(planetSystem);
            universeCenter += planetSystem.position.xyAsVector2();
            universeTopLeft.x = Mathf.Min(planetSystem.position.x, universeTopLeft.x);
            universeTopLeft.y = Mathf.Min(planetSystem.position.y, universeTopLeft.y);
            universeBottomRight.x = Mathf.Max(planetSystem.position.x, universeBottomRight.x);
            universeBottomRight.y = Mathf.Max(planetSystem.position.y, universeBottomRight.y);
        }
        universeCenter /= GalaxyAtWarCore.planetSystems.Count;
        objectsToDeserialize.AddRange(GalaxyAtWarObject.DeserializeObjectsOfType<TransportFleet>(transportFleets));
        objectsToDeserialize.AddRange(GalaxyAtWarObject.DeserializeObjectsOfType<ResourceRequest>(resourceRequests));
        objectsToDeserialize.AddRange(GalaxyAtWarObject.DeserializeObjectsOfType<ExtractionTask>(extractionTasks));
        objectsToDeserialize.AddRange(GalaxyAtWarObject.DeserializeObjectsOfType<FleetBattle>(fleetBattles));
        objectsToDeserialize.AddRange(GalaxyAtWarObject.DeserializeObjectsOfType<PlanetInvasion>(planetInvasions));
        objectsToDeserialize.AddRange(GalaxyAtWarObject.DeserializeObjectsOfType<PlanetSiege>(planetSieges));

        // The map is drawn before OnDeserializationComplete runs on the objects, and visibility is
        // updated only after all of them have finished.
        GalaxyAtWarVisualizator.Instance.DrawMap();

        // Completion runs in the order collected above.
        foreach (var obj in objectsToDeserialize)
        {
            obj.OnDeserializationComplete();
        }

        GalaxyAtWarVisualizator.UpdateVisibility();

        if (GalaxyAtWarClient.ConnectionMode == EConnectionMode.Online_MultiPlayer && !GalaxyAtWarClient.IsMasterClient)
        {
            GalaxyAtWarClient.Instance.SendReadiness(ReadinessState.MapCreated);
            // Only non-master online clients clear the filtered-method cache at this point.
            GalaxyAtWarClient.Instance.ClearFilteredMethodsCache();
        }
    }

    [NetExport]
    public static void MultiStartGame(float timeScale)
    {
        // Starts both the logistics and AI managers. A mid-game joiner starts only logistics.
        LogisticsManager.Start();
        AIManager.Start();

        if (!string.IsNullOrEmpty(missionName))
        {
            var mission = MissionStorage.GetMissionInfoByName(missionName);
            MissionManager.InitializeMission(mission.name, mission.scenarioScript, mission.opponentScript);
            MissionManager.MissionAccomplishedEvent += HandleMissionAccomplished;
            MissionManager.MissionFailedEvent += HandleMissionFailed;
        }
        GalaxyAtWarVisualizator.UpdateVisibility();

        // Applies the time scale sent by the master.
        UnityEngine.Time.timeScale = timeScale;
        PlanetSystem system = null;
        // Picks the local human's system with the highest CurrentSystemClass, keeping the first on
        // ties. If the player owns none, the camera stays put.
        foreach (var ps in GalaxyAtWarCore.planetSystems)
        {
            if (GalaxyAtWarClient.LocalHumanActorID == ps.OwnerId)
            {
                if (system == null)
                    system = ps;
                else if (system.CurrentSystemClass < ps.CurrentSystemClass)
                    system = ps;
            }
        }

        Visualization.AllowRendering(true);
        if (system != null)
            GalaxyAtWarTacticalView.MoveCameraToPosition(system.position, false);

        AnalyticsManager.SendEventNow(new GameStartedEvent());
        FadeController.FadeFromBlack(null);

        // The started counter rises in every connection mode, unlike the online-only counters
        // elsewhere.
        ProfilesManager.GetActiveProfile().MultiplayerGamesStarted++;
        ProfilesManager.SaveProfiles();

        GalaxyAtWarClient.Instance.HandleGameStarted();
    }

    [NetExport]
    public static void MultiGameInProgressJoined( float time )
    {
        // Syncs the timer to the sent time before starting logistics, then flushes the filtered
        // methods, centres the camera and reports GameStarted readiness.
        GalaxyAtWarTimer.SetTime(time);
        LogisticsManager.Start();
        GalaxyAtWarVisualizator.UpdateVisibility();
        GalaxyAtWarClient.Instance.FlushFilteredMethods();
        Visualization.AllowRendering(true);
        GalaxyAtWarTacticalView.MoveCameraToPosition(universeCenter, false);
        FadeController.FadeFromBlack(null);
        GalaxyAtWarClient.Instance.SendReadiness(ReadinessState.GameStarted);
    }
    #endregion

    #region Lost/Drop Player Handling
    [NetExport]
    public static void MultiGamePlayerWon(ActorId winnerId)
    {
        // Every client records the winner, including those that did not win.
        GalaxyAtWarClient.WinnerId = winnerId;
        AnalyticsManager.SendEventNow(new GameFinishedEvent());
        AnalyticsManager.SendEventNow(new GameplayEvent());
        AnalyticsManager.SendEventNow(new HeatMapEvent());
        if (winnerId == GalaxyAtWarClient.LocalHumanActorID)
        {
            Chat.PostSystemMessage(Loc.get("you_have_won_the_game"));
            if (GalaxyAtWarClient.ConnectionMode == EConnectionMode.Online_MultiPlayer)
            {
                ProfilesManager.GetActiveProfile().MultiplayerGamesWon++;
            }

            ProfilesManager.SaveProfiles();
            // Firing and then clearing stops a later win or disconnect from firing the same
            // handlers again.
            if (GameFinished != null)
                GameFinished();

            GameFinished = null;
            return;
        }
        else if (winnerId != ActorId.Invalid)
        {
            var actor = GalaxyAtWarClient.Instance.GetActorById(winnerId);
            if (actor != null)
                Chat.PostSystemMessage(actor.Name + " " + Loc.get("has_won_the_game"));
        }
    }

    /// <summary>
    /// Fires GameFinished and clears it before counting the disconnect, which is counted only in
    /// online multiplayer.
    /// </summary>
    public static void MultiGamePlayerDisconnected()
    {
        if (GameFinished != null)
            GameFinished();
        GameFinished = null;

        if (GalaxyAtWarClient.ConnectionMode == EConnectionMode.Online_MultiPlayer)
        {
            ProfilesManager.GetActiveProfile().MultiplayerGameDisconnects++;
        }

        ProfilesManager.SaveProfiles();
    }

    [NetExport]
    public static void MultiOrderLeaveGame(ActorId actorLeft)
    {
        // On the master, a player leaving is handled as that actor's surrender.
        GalaxyAtWarClient.MasterClientAssertion();
        MasterClient_Surrender(actorLeft);
    }

    [NetExport]
    public static void MultiGamePlayerSurrendered(ActorId actorLeft)
    {
        var actor = GalaxyAtWarClient.Instance.GetActorById(actorLeft);
        // Marking the actor defeated removes it from the remaining actors counted by
        // MasterClient_ResolveGameFinish.
        actor.IsDefeated = true;
        Chat.PostSystemMessage(string.Format("{0} " + Loc.get("has_surrendered"), actor.Name));

        // For the local player a loss is counted unless they are spectating or offline.
        // GameFinished is fired but not cleared here.
        if (GalaxyAtWarClient.LocalHumanActorID == actorLeft)
        {
            if (!GalaxyAtWarClient.IsSpectator && GalaxyAtWarClient.ConnectionMode == EConnectionMode.Online_MultiPlayer)
            {
                ProfilesManager.GetActiveProfile().MultiplayerGamesLost++;
            }

            ProfilesManager.SaveProfiles();
            if (GameFinished != null)
                GameFinished();
        }
    }

    [NetExport]
    public static void MultiGamePlayerDefeated(ActorId actorLeft)
    {
        var actor = GalaxyAtWarClient.Instance.GetActorById(actorLeft);
        // This is the same flag MasterClient_ResolveGameFinish filters on, so a defeated actor can
        // no longer win.
        actor.IsDefeated = true;
        Chat.PostSystemMessage(string.Format("{0} " + Loc.get("has_been_defeated"), actor.Name));

        if (GalaxyAtWarClient.LocalHumanActorID == actorLeft)
        {
            if (!GalaxyAtWarClient.IsSpectator && GalaxyAtWarClient.ConnectionMode == EConnectionMode.Online_MultiPlayer)
            {
                ProfilesManager.GetActiveProfile().MultiplayerGamesLost++;
            }

            ProfilesManager.SaveProfiles();
            if (GameFinished != null)
                GameFinished();
        }
    }

    [NetExport]
    public static void MultiGamePlayerDropped(ActorId actorLeft)
    {
        // A dropped actor only gets a chat line. It is not marked defeated, so it still counts as
        // remaining when the winner is resolved.
        var actor = GalaxyAtWarClient.Instance.GetActorById(actorLeft);
        Chat.PostSystemMessage(string.Format("{0} " + Loc.get("has_left_the_game"), actor.Name));
    }

    #endregion
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Created when a player sends an army down to a planet for invasion.
/// Responsible for:
///  - Serializing which player armies are present in the invasion
///  - Supplying the clients with information about the invasion through batched messages.
///  - Message Packaging
///    - Sends MultiArmyApplyDamageAndReduceChargeLevel and MultiPromoteArmies messages from the current information about the invasion
///  - Tracks the number of points each player in the invasion has.
/// </summary>
public class PlanetInvasion : GalaxyAtWarObject
{
    /// <summary>
    /// Places the local human first; every other pair compares equal.
    /// </summary>
    static Comparison<ActorId> playerInInvasionUILocalPlayerFirstSorter = (ActorId aid1, ActorId aid2) =>
    {
        if(aid1 == GalaxyAtWarClient.LocalHumanActorID) { return -1; }
        if(aid2 == GalaxyAtWarClient.LocalHumanActorID) { return 1;}
        return 0;
    };

    /// <summary>
    /// The phase is sent as its int value in MultiPlanetInvasionChangeSubPhase, so member order is
    /// part of the message format.
    /// </summary>
    public enum SubPhase
    {
        Fighting,
        Finishing
    }

    public static event Action<int> OnStarted;
    public event Action onFinished;

    [MultiField]
    public int planetSystemId;
    [MultiField]
    public ActorId attackerId;

    // synchronization for armies
    [MultiField]
    public List<ActorId> playersInInvasion = new List<ActorId>();
    [MultiField]
    public float invasionSubPhaseSwitchTime;
    [MultiField]
    public SubPhase invasionSubPhase;

    // for each player in the invasion, store a timestamp for each shot that player's armies fired.
    public Dictionary<ActorId, List<float>> shotTimeStamps = new Dictionary<ActorId, List<float>>();

    [MultiField]
    public int attackerArmiesCount = 0;
    // how many armies defending the planet has.
    [MultiField]
    public int defenderArmiesCount = 0;
    [MultiField]
    public ArrayList armyIds;
    public Dictionary<ActorId, int> playerPoints = new Dictionary<ActorId, int>();
    public Dictionary<ActorId, float> playerRatios = new Dictionary<ActorId, float>();

    public PlanetInvasion() {}
    /// <summary>
    /// A Neutral attacker is logged but the invasion is still constructed; this happens when
    /// CreateInvasion receives no armies.
    /// </summary>
    PlanetInvasion(int planetSystemId, ActorId attackerId)
    {
        if(attackerId == ActorId.Neutral)
        {
            Debug.LogError("Invalid attackerId when starting invasion");
        }

        this.planetSystemId = planetSystemId;
        this.attackerId = attackerId;
        invasionSubPhase = SubPhase.Fighting;
    }

    protected override void Serialize(Hashtable table)
    {
        // shotTimeStamps has no MultiField attribute, so it is written separately in the flat
        // layout below.
        GalaxyAtWarObject.SerializeObject(this, table);
        SerializeShotTimeStamps(ref shotTimeStamps, table);
    }

    // its static as the End-of-Battle codepath serializes a fake instance of a PlanetInvasion to send to spectators
    // via saved string or network.
    public static void SerializeShotTimeStamps(ref Dictionary<ActorId, List<float>> shotTimeStamps,
        Hashtable table)
    {
        // Layout example: {A: [1.5, 2.0], B: []} is written as [2, A, 2, 1.5, 2.0, B, 0]. The
        // leading entry count lets the reader detect a mismatched number of entries.
        ArrayList shotTimeStampsArray = new ArrayList();
        int shotTimeStampsCount = shotTimeStamps.Count;
        shotTimeStampsArray.Add(shotTimeStampsCount);
        foreach(KeyValuePair<ActorId, List<float>> kv in shotTimeStamps)
        {
            shotTimeStampsArray.Add(kv.Key);
            shotTimeStampsArray.Add(kv.Value.Count);
            for(int i = 0; i < kv.Value.Count; ++i)
            {
                shotTimeStampsArray.Add(kv.Value[i]);
            }
        }
        table["shotTimeStampsArray"] = shotTimeStampsArray;
    }

    protected override bool Deserialize(Hashtable table)
    {
        bool res = base.Deserialize(table);
        // Shot timestamps are read only when the base fields deserialized.
        if(res)
        {
            res &= DeserializeShotTimeStamps(ref shotTimeStamps, table);
        }
        return res;
    }

    public static bool DeserializeShotTimeStamps(ref Dictionary<ActorId, List<float>> shotTimeStamps,
        Hashtable table)
    {
        // deserialize shotTimeStamps
        Dictionary<ActorId, List<float>> newShootTimeStamps = new Dictionary<ActorId, List<float>>();
        ArrayList shotTimeStampsArray = table["shotTimeStampsArray"] as ArrayList;
        if(shotTimeStampsArray == null)
        {
            Debug.LogError("Could not deserialize shotTimeStamps from serialization table.");
            return false;
        }
        // The layout is the one written by SerializeShotTimeStamps: [entryCount, actor, n, t1..tn,
        // actor, n, ...]. The while loop ends only because each TakeFirst shrinks the list, and a
        // repeated actor id makes Dictionary.Add throw.
        int shotTimeStampsCount = shotTimeStampsArray.TakeFirst<int>();
        while ( shotTimeStampsArray.Count > 0 )
        {
            // take player id
            ActorId actorId = (ActorId)shotTimeStampsArray.TakeFirst<int>();
            int cnt = shotTimeStampsArray.TakeFirst<int>();

            // take out the array of shot timestamps
            List<float> shots = new List<float>();
            for(int i = 0; i < cnt; ++i)
            {
                shots.Add(shotTimeStampsArray.TakeFirst<float>());
            }

            newShootTimeStamps.Add(actorId, shots);
        }

        // The caller's dictionary is replaced before the count check, so a mismatch still leaves
        // the entries read so far in place while returning false.
        shotTimeStamps = newShootTimeStamps;
        if(shotTimeStamps.Count != shotTimeStampsCount)
        {
            Debug.LogError("Inconsistent shotTimeStampsArray when deserializing object.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Creates the invasion of a planet system with the given armies.
    /// </summary>
    /// <param name="invasionId">Id of the new invasion</param>
    /// <param name="systemId">Id of the invaded planet system</param>
    /// <param name="armies">Ids of all armies taking part in the invasion</param>
    public static PlanetInvasion CreateInvasion(int invasionId, int systemId, ArrayList armies)
    {
        ActorId attackerId = ActorId.Neutral;
        PlanetSystem planetSystem = GalaxyAtWarObject.GetById<PlanetSystem>(systemId);

        // The attacker is the owner of the first army in the list. MultiOrderStartInvasion places
        // the new invading armies before the planet's existing ones, and that order decides who
        // counts as attacker. Armies of the planet owner may be mixed in; any other owner only
        // logs an error and still joins.
        foreach(int armyId in armies)
        {
            Army army = GalaxyAtWarObject.GetById<Army>(armyId);

            if(attackerId == ActorId.Neutral)
            {
                attackerId = army.OwnerId;
            }
            else if(attackerId != army.OwnerId && army.OwnerId != planetSystem.OwnerId)
            {
                Debug.LogError("Invalid army owner (armies of different players present) when starting invasion! " +
                    army.OwnerId);
            }

            // at the the beginning of the invasion, all the armies begin charging
            army.chargeLevel = 0.0f;
        }

        PlanetInvasion invasion = new PlanetInvasion(systemId, attackerId);
        invasion.Id = invasionId;
        // The list is stored, not copied, so MultiPlanetInvasionAddArmies appends to the same
        // ArrayList the caller passed in.
        invasion.armyIds = armies;
        planetSystem.invasionId = invasion.Id;

        if(OnStarted != null)
        {
            OnStarted(invasionId);
        }

        return invasion;
    }

    protected override void Tick()
    {
        base.Tick();

        PlanetSystem planetSystem = GalaxyAtWarObject.GetById<PlanetSystem>(planetSystemId);

        // Build team lists, count armies
        Dictionary<ActorId, List<Army>> armiesPerPlayer = new Dictionary<ActorId, List<Army>>();

        // Both counts are rebuilt from scratch each tick. Any living army not owned by attackerId
        // counts as defending, including armies of a third player who joined later.
        defenderArmiesCount = attackerArmiesCount = 0;

        foreach(int armyId in armyIds)
        {
            Army army = GalaxyAtWarObject.GetById<Army>(armyId);

            // Add player to participants in the invasion, if not already
            if(!playersInInvasion.Contains(army.OwnerId))
            {
                playersInInvasion.Add(army.OwnerId);
            }

            // check if we need to create a team for the player owning that army
            if(!armiesPerPlayer.ContainsKey(army.OwnerId))
            {
                armiesPerPlayer.Add(army.OwnerId, new List<Army>());
            }

            armiesPerPlayer[army.OwnerId].Add(army);

            // count the armies
            if(army.Condition > 0)
            {
                if(attackerId == army.OwnerId)
                {
                    ++attackerArmiesCount;
                }
                else
                {
                    ++defenderArmiesCount;
                }
            }
        }

        if(!GalaxyAtWarClient.IsSpectator)
        {
            // This only changes display order. List.Sort is not stable, so players other than the
            // local one can change relative order between ticks.
            playersInInvasion.Sort(playerInInvasionUILocalPlayerFirstSorter);
        }

        // --- Issue messages with army fire reports per given team. ----
        // For each team in the invasion
        foreach(ActorId actorId in playersInInvasion)
        {
            // check if we have any shot ready
            int firedArmiesCount = 0;
            
            // ignore teams for which we don't have fire reports
            if(!shotTimeStamps.ContainsKey(actorId))
            {
                continue;
            }

            List<float> timestamps = shotTimeStamps[actorId];

            // Landed shots are marked and removed on every client, not only the master, so each
            // client keeps its own shot list in step. A landed shot is marked by writing 0, and
            // every 0 entry is removed after the master block, so a timestamp of exactly 0 always
            // counts as spent.
            for(int i = 0; i < timestamps.Count; ++i)
            {
                if( GalaxyAtWarTimer.time - timestamps[i] >= GalaxyAtWarRules.ArmyShotFlightDuration)
                {
                    timestamps[i] = 0;
                    firedArmiesCount++;
                }
            }

            // send the shots if we're the master client
            if(GalaxyAtWarClient.IsMasterClient)
            {
                if(firedArmiesCount > 0)
                {
                    int armyHits = 0;

                    // test which of the fired shots hit
                    for(int i = 0; i < firedArmiesCount; ++i)
                    {
                        // Could this Army's shot hit?
                        if(Utilities.GetRandomInt(1, 10) >= GalaxyAtWarRules.ArmyAccuracyTestTreshold)
                        {
                            armyHits++;
                        }
                    }

                    List<Army> friendlyArmies = new List<Army>();
                    List<Army> enemyArmies = new List<Army>();
                    
                    // Enemies are the living armies of every other player, so with several
                    // invaders each one also shoots at the others, not only at the planet owner.
                    foreach(KeyValuePair<ActorId, List<Army>> kv in armiesPerPlayer)
                    {
                        // Build array of armies of the player we're trying to calculate shots for
                        if(kv.Key == actorId)
                        {
                            friendlyArmies = kv.Value;
                        }
                        // Build an array of all other armies
                        else
                        {
                            foreach(Army army in kv.Value)
                            {
                                if(army.Condition > 0)
                                {
                                    enemyArmies.Add(army);
                                }
                            }
                        }
                    }

                    // Build array of armies of the player ready for promotion
                    List<Army> readyToBePromoted = friendlyArmies.Where(f => f.Condition > 0 &&
                                                                             f.Rank < GalaxyAtWarRules.FleetMaxRank &&
                                                                             GalaxyAtWarTimer.time - f.RankChangeTimeStamp > GalaxyAtWarRules.RankPromotionCooldown).ToList();

                    ArrayList promotedArmies = new ArrayList();
                    // Distribute shots
                    for(; armyHits > 0; --armyHits)
                    {
                        if(enemyArmies.Count == 0) { break; }
                        int randomueArmyIndex = UnityEngine.Random.Range(0, enemyArmies.Count);
                        var targetArmy = enemyArmies[randomueArmyIndex];
                        GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiArmyApplyDamageAndReduceChargeLevel"),
                            targetArmy.Id, 1, actorId);

                        if(targetArmy.Condition == 0)
                        {
                            enemyArmies.RemoveAt(randomueArmyIndex);
                            if(readyToBePromoted.Count() > 0)
                            {
                                var randomHiddenArmyIndex = UnityEngine.Random.Range(0, readyToBePromoted.Count());
                                var hiddenArmy = readyToBePromoted.ElementAt(randomHiddenArmyIndex);
                                readyToBePromoted.RemoveAt(randomHiddenArmyIndex);
                                promotedArmies.Add(hiddenArmy.Id);
                            }
                        }
                    }

                    if(promotedArmies.Count > 0)
                    {
                        GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiPromoteArmies"), promotedArmies);
                    }

                }
            }

            // Remove the fired shots
            shotTimeStamps[actorId].RemoveAll(f => f == 0);
        }

        // Shots already in flight are resolved above in both phases. Only Fighting charges armies,
        // recomputes points and adds new shots.
        switch(invasionSubPhase)
        {
            case SubPhase.Fighting:
                // record how many points each player had this tick
                foreach(ActorId actorId in playersInInvasion)
                {
                    // add player points
                    if(!playerPoints.ContainsKey(actorId))
                    {
                        // Resetting here also guarantees the key exists for the += below, because
                        // every army owner was added to playersInInvasion earlier in this tick.
                        playerPoints.Add(actorId, 0);
                    }
                    else
                    {
                        playerPoints[actorId] = 0;
                    }

                    // make sure we have slot for followup shot timestamps
                    // and cleanup the ones no longer needed
                    if(!shotTimeStamps.ContainsKey(actorId))
                    {
                        shotTimeStamps.Add(actorId, new List<float>());
                    }
                    shotTimeStamps[actorId].RemoveAll(f => f == 0);
                }

                List<Army> chargedArmies = new List<Army>();

                // Compute points, trigger chargeLevel
                foreach(var kv in armiesPerPlayer)
                {
                    foreach(Army army in kv.Value)
                    {
                        if(army.Condition > 0)
                        {
                            // Handle playerPoints
                            playerPoints[army.OwnerId] += army.Condition;

                            // Handle chargeLevels
                            army.chargeLevel += GalaxyAtWarTimer.deltaTime;
                            if(GalaxyAtWarClient.IsMasterClient)
                            {
                                // The rank bonus lowers the threshold proportionally: with 4.0
                                // required and a 0.25 bonus, an army counts as charged from 3.0.
                                // Charge grows on every client, but only the master picks the
                                // shooters. The level returns to 0 when MultiInvasionAddShots is
                                // applied.
                                float bonusMult = GalaxyAtWarRules.GetChargeLevelBonusForRank(army.Rank);
                                float required = GalaxyAtWarRules.ArmyChargeLevelRequiredToShoot;
                                // if chargeLevel is high enough, add it to chargedArmies for MultiInvasionAddShots
                                if(army.chargeLevel >= required - (required * bonusMult))
                                {
                                    chargedArmies.Add(army);
                                }
                            }
                        }
                    }
                }

                // Calculate player ratio and store it in playerRatios
                int totalPoints = 0;
                foreach(var kv in playerPoints)
                {
                    totalPoints += kv.Value;    
                }

                foreach(ActorId actorId in playersInInvasion)
                {
                    if(!playerRatios.ContainsKey(actorId))
                    {
                        playerRatios.Add(actorId, 0);
                    }

                    if(totalPoints > 0)
                    {
                        playerRatios[actorId] = (float)playerPoints[actorId] / (float)totalPoints;
                    }
                    else
                    {
                        playerRatios[actorId] = 0.0f;
                    }
                }

                if(GalaxyAtWarClient.IsMasterClient)
                {
                    if(chargedArmies.Count > 0)
                    {
                        ArrayList chargedArmyIds = new ArrayList();
                        foreach(Army chargedArmy in chargedArmies)
                        {
                            chargedArmyIds.Add(chargedArmy.Id);
                        }
                        GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiInvasionAddShots"),
                            Id, chargedArmyIds);                       
                    }


                    // check if we need to abort or do something else
                    List<ActorId> invasionFaction = new List<ActorId>();

                    // count up by teams 
                    foreach(var kv in armiesPerPlayer)
                    {
                        if(invasionFaction.Contains(kv.Key))
                        {
                            continue;
                        }

                        // check if army team has any remaining armies
                        foreach(Army army in kv.Value)
                        {
                            if(army.Condition > 0 && !invasionFaction.Contains(kv.Key))
                            {
                                invasionFaction.Add(kv.Key);
                                break;
                            }
                        }
                    }

                    // if less than 2 teams left, we can't keep on invading,
                    // switch to the Finishing phase after which we call MasterClient_FinishInvasion
                    if(invasionFaction.Count <= 1)
                    {
                        // check if attacker won
                        if(invasionFaction.Count == 1 && invasionFaction[0] != planetSystem.OwnerId)
                        {
                            planetSystem.MasterClient_ChangeOwnership(invasionFaction[0]);
                        }
                        MasterClient_SwitchPhase(SubPhase.Finishing);
                    }
                }
                break;
            case SubPhase.Finishing:
                // check if we finished the finishing phase
                if(GalaxyAtWarTimer.time - invasionSubPhaseSwitchTime >= GalaxyAtWarRules.PlanetInvasionFinishingDuration)
                {
                    if(GalaxyAtWarClient.IsMasterClient)
                    {
                        MasterClient_FinishInvasion();
                    }
                }
                else // we didn't finish the finishing phase, check if one of the aborted armies can come back in.
                {
                    // check if we need to abort or do something else
                    List<ActorId> invasionFaction = new List<ActorId>();

                    // count up by teams 
                    foreach(var kv in armiesPerPlayer)
                    {
                        if(invasionFaction.Contains(kv.Key))
                        {
                            continue;
                        }

                        // check if army team has any remaining armies
                        foreach(Army army in kv.Value)
                        {
                            if(army.Condition > 0 && !invasionFaction.Contains(kv.Key))
                            {
                                invasionFaction.Add(kv.Key);
                                break;
                            }
                        }
                    }

                    // If armies that joined during Finishing leave two or more factions alive
                    // again, fighting resumes.
                    if(invasionFaction.Count > 1)
                    {
                        MasterClient_SwitchPhase(SubPhase.Fighting);
                    }
                }
                break;
            }
        }

    public void MasterClient_SwitchPhase(SubPhase subPhase)
    {
        GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiPlanetInvasionChangeSubPhase"),
            this.Id, (int)subPhase);
    }

    public void MasterClient_FinishInvasion()
    {
        GalaxyAtWarClient.MasterClientAssertion();
        PlanetSystem planetSystem = GalaxyAtWarObject.GetById<PlanetSystem>(planetSystemId);

        ArrayList invadingFleetIds = new ArrayList();
        ArrayList invadingFleetConditions = new ArrayList();
        ArrayList invadingFleetRanks = new ArrayList();
        ArrayList destroyedFleetIds = new ArrayList();
        ArrayList destroyedArmyIds = new ArrayList();

        // Armies unloaded from a fleet are always destroyed. A survivor hands its condition and
        // rank back to that fleet, which is returned to the system, while a dead one takes its
        // fleet with it. Armies without a source fleet stay on the planet unless their condition
        // is 0.
        foreach(int armyId in armyIds)
        {
            Army army = GalaxyAtWarObject.GetById<Army>(armyId);

            // see if the army has any original army it should go back into.
            if(army.unloadedFromFleetId != -1)
            {
                Fleet invadingFleet = GalaxyAtWarObject.GetById<Fleet>(army.unloadedFromFleetId);
                if(army.Condition > 0)
                {
                    invadingFleetIds.Add(invadingFleet.Id);
                    invadingFleetConditions.Add(army.Condition);
                    invadingFleetRanks.Add(army.Rank);
                }
                else
                {
                    destroyedFleetIds.Add(invadingFleet.Id);
                }

                destroyedArmyIds.Add(armyId);
            }

            else if(army.Condition == 0)
            {
                // army doesn't have an original fleet, but might
                // have been destroyed during the invasion
                destroyedArmyIds.Add(armyId);
            }
        }
        // The fleet id, condition and rank lists are index-aligned, and the batch handlers pair
        // them by position, so they must be filled together. The finished message goes last; its
        // handler heals the planet's remaining armies and deletes the invasion.
        GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiBatchSetFleetCondition"), invadingFleetIds, invadingFleetConditions);
        GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiBatchSetFleetRanks"), invadingFleetIds, invadingFleetRanks);
        GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiBatchDestroyFleets"), destroyedFleetIds);
        GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiBatchDestroyArmies"), destroyedArmyIds);
        planetSystem.MasterClient_AddFleets(invadingFleetIds);
        GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiPlanetInvasionFinished"), this.Id);

        // cleanup, may be necessary if we modified fleetsOrbiting in this method.
        planetSystem.MasterClient_RemoveEmptyFleetGroups();
    }

    public bool IsActorInInvasion(ActorId actorId)
    {
        return playersInInvasion.Contains(actorId);
    }

    public void MasterClient_AddArmiesFromFleets(ArrayList fleetIds)
    {
        GalaxyAtWarClient.MasterClientAssertion();

        ArrayList newArmyIds = new ArrayList();

        // Each fleet leaves its group and is replaced by a new army carrying its owner, condition,
        // rank and fleet id.
        foreach(int fleetId in fleetIds)
        {
            Fleet fleet = GalaxyAtWarObject.GetById<Fleet>(fleetId);

            // Remove fleet from their respective group
            GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiFleetGroupRemoveFleet"),
                fleet.myFleetGroup.Id, fleet.Id, false);
            
            // Generate list of fleet ids aboard, issue MultiCreateArmy messages
            int newArmyId = GalaxyAtWarObject.GetNextId<Army>();
            GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiCreateArmy"),
                newArmyId, fleet.OwnerId, fleet.Condition, fleet.Rank, fleet.Id);

            newArmyIds.Add(newArmyId);
        }

        // Nothing is broadcast for an empty list.
        if(newArmyIds.Count > 0)
        {
            // Send the ids of the armies to be added to the invasion to all clients
            GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiPlanetInvasionAddArmies"), 
                this.Id, newArmyIds);
        }
    }

    #region Messages

    [NetExport]
    public static void MultiPlanetInvasionAddArmies(int invasionId, ArrayList armyIds)
    {
        PlanetInvasion invasion = GalaxyAtWarObject.GetById<PlanetInvasion>(invasionId);
        invasion.armyIds.AddRange(armyIds);
    }

    [NetExport]
    public static void MultiPlanetInvasionChangeSubPhase(int invasionId, int subPhaseInt)
    {
        PlanetInvasion invasion = GalaxyAtWarObject.GetById<PlanetInvasion>(invasionId);
        invasion.invasionSubPhase = (SubPhase)subPhaseInt;
        invasion.invasionSubPhaseSwitchTime = GalaxyAtWarTimer.time;
    }

    [NetExport]
    public static void MultiBatchSetFleetCondition(ArrayList fleets, ArrayList fleetCondition)
    {
        // The two lists are parallel, and fleets.Count drives the loop, so fleetCondition must be
        // at least as long.
        for(int i = 0; i < fleets.Count; ++i)
        {
            Fleet invadingFleet = GalaxyAtWarObject.GetById<Fleet>((int)fleets[i]);
            invadingFleet.Condition = (int)fleetCondition[i];
        }
    }

    [NetExport]
    public static void MultiBatchSetFleetRanks(ArrayList fleets, ArrayList fleetRanks)
    {
        for(int i = 0; i < fleets.Count; ++i)
        {
            Fleet invadingFleet = GalaxyAtWarObject.GetById<Fleet>((int)fleets[i]);
            invadingFleet.Client_SetRank((int)fleetRanks[i]);
        }
    }

    [NetExport]
    public static void MultiBatchDestroyFleets(ArrayList destroyedFleets)
    {
        for(int i = 0; i < destroyedFleets.Count; ++i)
        {
            Fleet fleetToDestroy = GalaxyAtWarObject.GetById<Fleet>((int)destroyedFleets[i]);
            fleetToDestroy.Client_DestroyFleet(true);
        }
    }

    [NetExport]
    public static void MultiBatchFleetsBecameArmies(ArrayList destroyedFleets)
    {
        for(int i = 0; i < destroyedFleets.Count; ++i)
        {
            Fleet fleetToDestroy = GalaxyAtWarObject.GetById<Fleet>((int)destroyedFleets[i]);
            fleetToDestroy.Client_DestroyFleet(false);
        }
    }

    [NetExport]
    public static void MultiPlanetInvasionFinished(int planetInvasionId)
    {
        PlanetInvasion planetInvasion = GalaxyAtWarObject.GetById<PlanetInvasion>(planetInvasionId);
        PlanetSystem planetSystem = GalaxyAtWarObject.GetById<PlanetSystem>(planetInvasion.planetSystemId);
        if(planetInvasion.onFinished != null)
        {
            planetInvasion.onFinished();
        }
        // The handlers are cleared after one call so they run only once, before the invasion
        // object is deleted.
        planetInvasion.onFinished = null;
        
        // -1 marks the system as having no invasion.
        planetSystem.invasionId = -1;

        // Some armies may not have been fully healed, couldve been forced to leave the battle
        // or just lost. Heal all armies in planetSystem.armies list.
        foreach(int armyId in planetSystem.armies)
        {
            Army abandonedArmy = GalaxyAtWarObject.GetById<Army>(armyId);
            abandonedArmy.Condition = abandonedArmy.ConditionMax;
            abandonedArmy.chargeLevel = 0;
        }

        // destroy it on ourselves
        GalaxyAtWarObject.DeleteById<PlanetInvasion>(planetInvasionId);
    }

    [NetExport]
    public static void MultiPlanetInvasionAborted(int planetInvasionId)
    {
        // This does the same cleanup as MultiPlanetInvasionFinished, but without healing the
        // planet's armies.
        PlanetInvasion planetInvasion = GalaxyAtWarObject.GetById<PlanetInvasion>(planetInvasionId);
        PlanetSystem planetSystem = GalaxyAtWarObject.GetById<PlanetSystem>(planetInvasion.planetSystemId);

        if(planetInvasion.onFinished != null)
        {
            planetInvasion.onFinished();
        }
        planetInvasion.onFinished = null;

        planetSystem.invasionId = -1;

        GalaxyAtWarObject.DeleteById<PlanetInvasion>(planetInvasionId);
    }

    [NetExport]
    public static void MultiStartInvasion(int invasionId, int systemId, ArrayList armies)
    {
        PlanetSystem system = GalaxyAtWarObject.GetById<PlanetSystem>(systemId);
        system.invasionId = PlanetInvasion.CreateInvasion(invasionId, systemId, armies).Id;
    }

    [NetExport]
    public static void MultiOrderStartInvasion(ActorId ownerId, int systemId, ArrayList invasionFleets)
    {
        // This runs on the master only. The guards are checked in this order: destroyed system,
        // battle or siege, existing invasion (turned into a join), no fleets for the owner, empty
        // fleet list, own system.
        GalaxyAtWarClient.MasterClientAssertion();
        PlanetSystem system = GalaxyAtWarObject.GetById<PlanetSystem>(systemId);

        // Check if we can be here at all
        if(system.CurrentSystemClass <= 0)
        {
            Debug.LogError("Cannot invade destroyed system (" + system.name + ")");
            return;
        }

        if(system.battle != null || system.siege != null)
        {
            Debug.LogError("Cannot start invasion on planet with battle, siege present!");
            return;
        }

        if(system.invasion != null)
        {
            MultiOrderJoinInvasion(ownerId, system.invasion.Id, systemId, invasionFleets);
            return;
        }

        // Order from other player to invade a planet
        if(!system.fleetGroups.ContainsKey(ownerId))
        {
            Debug.LogError("There are no fleets orbiting system " + systemId);
            return;
        }

        if(invasionFleets.Count == 0)
        {
            Debug.LogError("There are no invasion fleets orbiting system " + systemId);
            return;
        }

        // issue multi-messages removing the docked fleets, adding the armies to the system armies list
        if(ownerId != system.OwnerId)
        {
            ArrayList newArmyIds = new ArrayList();
            foreach(int id in invasionFleets)
            {
                Fleet invadingFleet = GalaxyAtWarObject.GetById<Fleet>(id);

                // Remove fleet from their respective group
                GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiFleetGroupRemoveFleet"),
                    invadingFleet.myFleetGroup.Id, invadingFleet.Id, false);
                
                // Generate list of fleet ids aboard, issue MultiCreateArmy messages
                int newArmyId = GalaxyAtWarObject.GetNextId<Army>();
                GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiCreateArmy"),
                    newArmyId, invadingFleet.OwnerId, invadingFleet.Condition, invadingFleet.Rank, invadingFleet.Id);

                newArmyIds.Add(newArmyId);
            }
            // cleanup, may be necessary if we modified fleetsOrbiting in this method.
            system.MasterClient_RemoveEmptyFleetGroups();

            // append defending armies (these exist already)
            foreach(int armyId in system.armies)
            {
                newArmyIds.Add(armyId);
            }

            // only one per system allowed, this is checked above
            int invasionId = GalaxyAtWarObject.GetNextId<PlanetInvasion>();

            GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiStartInvasion"),
                invasionId, systemId, newArmyIds);
        }
        else
        {
            Debug.LogError("Cannot invade own system: " + system.name);
        }
    }

    [NetExport]
    public static void MultiOrderJoinInvasion(ActorId ownerId, int invasionId, int systemId, ArrayList fleetIds)
    {
        GalaxyAtWarClient.MasterClientAssertion();
        PlanetSystem system = GalaxyAtWarObject.GetById<PlanetSystem>(systemId);

        // Make sure the system we are joining wasn't captured just now, if it was, abort.
        if(system.OwnerId == ownerId)
        {
            Debug.LogError("Cannot invade own system: " + system.name);
            return;
        }

        // Some other invasion might have happened before him, check
        if(system.invasion == null)
        {
            Debug.LogError("No invasion in system " + system.name + "! Cannot join invasion.");
            return;
        }

        // Every fleet is checked before any is converted, so a single bad fleet rejects the whole
        // join instead of converting part of it.
        foreach(int fleetId in fleetIds)
        {
            Fleet fleet = GalaxyAtWarObject.GetById<Fleet>(fleetId);
            // assert resources at system
            if(fleet.myFleetGroup == null)
            {
                Debug.LogError("Cannot join invasion: Fleet " + fleetId +
                    " is not docked to any system!");
                return;
            }

            // assert fleet is at system
            if(!system.fleetGroups.ContainsKey(fleet.OwnerId))
            {
                Debug.LogError("Cannot join invasion: Fleet " + fleetId +
                    " is not part of any fleet group at system " + systemId);
                return;
            }
        }

        system.invasion.MasterClient_AddArmiesFromFleets(fleetIds);

        // cleanup, may be necessary if we modified fleetsOrbiting in this method.
        system.MasterClient_RemoveEmptyFleetGroups();
    }

    [NetExport]
    public static void MultiInvasionAddShots(int invasionId, ArrayList shots)
    {
        PlanetInvasion invasion = GalaxyAtWarObject.GetById<PlanetInvasion>(invasionId);
        foreach(int armyId in shots)
        {
            Army invadingArmy = GalaxyAtWarObject.GetById<Army>(armyId);
            // Each client stamps the shot with its own time when it applies this message. The
            // indexer needs an existing list for the owner; the Fighting phase of Tick creates one
            // for every player in the invasion, and an owner without one throws
            // KeyNotFoundException.
            invasion.shotTimeStamps[invadingArmy.OwnerId].Add(GalaxyAtWarTimer.time);
            invadingArmy.chargeLevel = 0;
        }
    }

    #endregion
}

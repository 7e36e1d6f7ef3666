/*
 * Runs the bombardment of a planet system by siege fleets, with the state kept in step across
 * networked clients. On the master client, MultiOrderStartSiege checks the order and broadcasts
 * MultiStartPlanetSiege, so each client builds the same PlanetSiege through CreateSiege. Each Tick
 * charges the fleets. On the master, charged fleets launch bombs, and bombs that have flown long
 * enough hit a random surviving class. Each destroyed class can promote one fleet. The siege ends
 * through MasterClient_FinishSiege, and MultiPlanetSiegeFinished then sets the new system class,
 * raises onFinished and deletes the siege.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class PlanetSiege : GalaxyAtWarObject
{
	// Serialized properties
	[MultiField]
	public int planetSystemId;
	[MultiField]
	public int siegeStartedWithSystemClass;
	/// <summary>
	/// Tick ends the siege as soon as the planet's current owner differs from this snapshot.
	/// </summary>
	[MultiField]
	public ActorId planetOwnerAtSiegeStart;
	[MultiField]
	public ActorId attackerId;
	/// <summary>
	/// Ids of the bombarding fleets; every loop over it casts entries to int, so only int ids may
	/// be added.
	/// </summary>
	[MultiField]
	public ArrayList fleets;
	/// <summary>
	/// Fraction of the active classes' total condition destroyed so far; Tick recomputes it.
	/// </summary>
	[MultiField]
	public float SiegeProgress; 
	/// <summary>
	/// One entry per launched bomb holding its launch time; zero marks a bomb that has already
	/// landed, and entries are never removed, so bomb indices stay valid for
	/// MultiPlanetSiegeBombHits.
	/// </summary>
	[MultiField]
	public List<float> bombTimeStamps = new List<float>();
	/// <summary>
	/// Remaining condition for each class slot, starting at SiegeInfrastructureMaxCondition; only
	/// the first CurrentSystemClass slots are targeted or counted.
	/// </summary>
	[MultiField]
	public List<int> classConditions = new List<int>();
	/// <summary>
	/// Time each class slot was last hit, or zero if it has not been hit.
	/// </summary>
	[MultiField]
	public List<float> classHitTimeStamps = new List<float>();

	/// <summary>
	/// Raised with the siege id each time CreateSiege runs, on every client that runs it.
	/// </summary>
	public static event Action<int> OnStarted;
	/// <summary>
	/// Invoked once by MultiPlanetSiegeFinished and then cleared.
	/// </summary>
	public event Action onFinished;
	
	
	public PlanetSiege()
	{

	}

	/// <summary>
	/// Fills classConditions and classHitTimeStamps with one entry per possible class level, so any
	/// class index below the maximum can be indexed directly.
	/// </summary>
	private PlanetSiege(ActorId attackerId, int planetSystemId)
	{
		this.planetSystemId = planetSystemId;
		this.attackerId = attackerId;
		classConditions = new List<int>(GalaxyAtWarRules.PlanetSystemMaximumClassLevel);
		classConditions.AddRange(Enumerable.Repeat(GalaxyAtWarRules.SiegeInfrastructureMaxCondition, GalaxyAtWarRules.PlanetSystemMaximumClassLevel));
		classHitTimeStamps = new List<float>(GalaxyAtWarRules.PlanetSystemMaximumClassLevel);
		classHitTimeStamps.AddRange(Enumerable.Repeat(0f, GalaxyAtWarRules.PlanetSystemMaximumClassLevel));
		this.SiegeProgress = 0;
		
	}

	
	/// <summary>
	/// Runs on every client through MultiStartPlanetSiege, so all clients snapshot the same
	/// starting class and owner and register the same siege id.
	/// </summary>
	public static PlanetSiege CreateSiege(int siegeId, ActorId attackerId, int systemId, ArrayList fleets)
	{
		PlanetSiege siege = new PlanetSiege(attackerId, systemId);
		siege.Id = siegeId;
		PlanetSystem planetSystem =  GalaxyAtWarObject.GetById<PlanetSystem>(systemId);
		siege.siegeStartedWithSystemClass = planetSystem.CurrentSystemClass;
		siege.fleets = fleets;
		siege.planetOwnerAtSiegeStart = planetSystem.OwnerId;	
		foreach (int fleetId in fleets)
		{
			Fleet fleet = GalaxyAtWarObject.GetById<Fleet>(fleetId);
			// Every fleet restarts charging from zero, with its maximum set to the bombard
			// threshold.
			fleet.maxChargeLevel = GalaxyAtWarRules.SiegeFleetChargeLevelRequiredToBombard;
			fleet.chargeLevel = 0;
		}

		// Links the planet to this siege; MultiPlanetSiegeFinished sets it back to -1.
		planetSystem.siegeId = siege.Id;

		if (OnStarted != null)
		{
			OnStarted(siegeId);
		}

		return siege;
	}

	/// <summary>
	/// All clients advance fleet charge and SiegeProgress; only the master decides launches, hits,
	/// promotions and the end.
	/// </summary>
	protected override void Tick()
	{
		base.Tick();

		PlanetSystem planet = GalaxyAtWarObject.GetById<PlanetSystem>(this.planetSystemId);		
		
		ArrayList readyFleetIds = new ArrayList();
		// Total condition of the active classes when they are undamaged; for example, max
		// condition 3 and class 2 give 6.
		int absoluteConditionLowerLimit = GalaxyAtWarRules.SiegeInfrastructureMaxCondition * planet.CurrentSystemClass;
		
		List<Fleet> fleetEntries = new List<Fleet>();
		foreach (int fleetId in fleets)
		{
			Fleet fleet = GalaxyAtWarObject.GetById<Fleet>(fleetId);
			fleet.chargeLevel += GalaxyAtWarTimer.deltaTime;
			fleetEntries.Add(fleet);
			// The threshold shrinks with rank: a requirement of 10 with a rank bonus of 0.2 means
			// a fleet is ready at charge 8.
			if(GalaxyAtWarClient.IsMasterClient
				// charge
				&& GalaxyAtWarRules.SiegeFleetChargeLevelRequiredToBombard - (GalaxyAtWarRules.SiegeFleetChargeLevelRequiredToBombard * GalaxyAtWarRules.GetChargeLevelBonusForRank(fleet.Rank)) <= fleet.chargeLevel)
			{			
				readyFleetIds.Add(fleet.Id);
			}
		}

		// Example: conditions [3,1,3] with class 2 sum to 4, so progress is 1 - 4/6 ≈ 0.33.
		int currentInfraCondition = classConditions
			.Select((condition, idx) => { return idx < planet.CurrentSystemClass ? condition : 0; })
			.Sum();
	
		SiegeProgress = 1f - currentInfraCondition / (float) absoluteConditionLowerLimit;																						

		if(GalaxyAtWarClient.IsMasterClient)
		{

			bool isSiegedByOtherPlayers = false;
			// Any fleet group key other than the attacker's means another player has fleets at the
			// system.
			foreach (var fleetGroupKey in planet.fleetGroups.Keys)
			{
				if (fleetGroupKey != attackerId)
				{
					isSiegedByOtherPlayers = true;
				}
			}
			
			// Any of these ends the siege and returns the fleets to the planet, after which a
			// battle may start among the fleets present.
			if(planet.battle != null
				// siege is contested
				|| isSiegedByOtherPlayers
				// siege is no longer viable
				|| planet.OwnerId != planetOwnerAtSiegeStart
				|| fleets.Count == 0)
			{
				// siege is completed
				MasterClient_FinishSiege();
			    planet.MasterClient_StartBattleIfConditionsMet();
			}							
			else
			{
				// place bombs on timer
				int numBombsToDrop = 0;
				List<int> dropBombIndex = new List<int>();
				// A bomb lands once it has been in flight longer than the flight duration; its
				// slot is zeroed here so it is not counted again, and its index is kept to name it
				// in the hit message.
				for(int i = 0; i < bombTimeStamps.Count; i++)
				{
					if(bombTimeStamps[i] != 0 && GalaxyAtWarTimer.time - bombTimeStamps[i] > GalaxyAtWarRules.SiegeFleetBombFlightDuration)
					{
						numBombsToDrop++;
						bombTimeStamps[i] = 0;
						dropBombIndex.Add(i);
					}
				}

				// check if bombs hit
                List<int> targetCloseToTargetClassIndices = new List<int>();
				// Hit candidates are active classes that still have condition left.
				for(int i = 0; i < planet.CurrentSystemClass; i++)
				{
					if(classConditions[i] > 0)
					{
						targetCloseToTargetClassIndices.Add(i);
					}
				}
							
				// Promotion candidates are fleets that are alive, below max rank and past the
				// cooldown since their last rank change.
				List<Fleet> chargingNonMaxRankFleets = fleetEntries.Where(f => f.Condition > 0 && f.Rank < GalaxyAtWarRules.FleetMaxRank
					&& GalaxyAtWarTimer.time - f.RankChangeTimeStamp > GalaxyAtWarRules.RankPromotionCooldown).ToList();

				ArrayList promoteFleetIds = new ArrayList();
				
				
				// Each landed bomb is resolved in turn; when no target remains, the rest land
				// without effect, since their slots were already zeroed.
				for(; numBombsToDrop > 0; numBombsToDrop--)
				{
					if(targetCloseToTargetClassIndices.Count == 0)
					{
						// bombs were in flight, when last class target was destroyed
						break;
					}
					
					// randomly select a target class
					int targetIndex = UnityEngine.Random.Range(0, targetCloseToTargetClassIndices.Count);
					int toTargetClassIndex = targetCloseToTargetClassIndices[targetIndex];
					// multicast hit, to apply damage
					GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiPlanetSiegeBombHits"),
						new object[]
						{
							Id,  
							dropBombIndex[0], 
							toTargetClassIndex			
						});
					
					// Indices are used in order, so each hit message names a different landed
					// bomb.
					dropBombIndex.RemoveAt(0);
					
					// If the target's condition now reads zero or less, it is dropped from the
					// candidates, so later bombs this tick choose among the remaining classes.
					if(classConditions[targetCloseToTargetClassIndices[targetIndex]] <= 0)						
					{
						targetCloseToTargetClassIndices.RemoveAt(targetIndex);
						
						if(chargingNonMaxRankFleets.Count() > 0)
						{					
							// every time a target is destroyed, randomly select one of the bombarding fleets to be promoted!
			                int selectedRandomFleetIndex = UnityEngine.Random.Range(0,chargingNonMaxRankFleets.Count());
							Fleet selectedFleet = chargingNonMaxRankFleets.ElementAt(selectedRandomFleetIndex);
							// Removing the chosen fleet means no fleet is promoted twice in one
							// tick.
							chargingNonMaxRankFleets.RemoveAt(selectedRandomFleetIndex);
			                promoteFleetIds.Add(selectedFleet.Id);
						}
					}
				}

			   if(promoteFleetIds.Count > 0)
			   {
				   GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiFleetPromoteFleets"), new object[] 
				   { 
					   promoteFleetIds
				   }); 
			   }
			
				// Fleets that reached the threshold this tick launch bombs, which land on a later
				// tick after the flight duration.
				if(readyFleetIds.Count > 0)
				{
					GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiPlanetSiegeDropBombs"),
						new object[]
						{
							Id,
							readyFleetIds					
						}
					);
				}
			
				// if target class reaches 0, defeat and destroy system
				if(targetCloseToTargetClassIndices.Count == 0)
				{
					planet.MasterClient_Destroy();
					MasterClient_FinishSiege();
					planet.MasterClient_StartBattleIfConditionsMet(); 
				}
			}
						
		}
	
	}

	/// <summary>
	/// Zeroes fleet charges, hands the fleets back to the planet and counts the surviving classes
	/// as the new class. Armies beyond that count are destroyed, then the finish is broadcast.
	/// </summary>
	public void MasterClient_FinishSiege()
	{
		Fleet.MasterClient_SetChargeLevels(fleets, 0, 0);
		
		PlanetSystem planet =  GalaxyAtWarObject.GetById<PlanetSystem>(this.planetSystemId);
		planet.MasterClient_AddFleets(fleets);
		
		int cleanClassCount = 0;
		// Counts surviving slots, not their positions: class 3 with conditions [2,0,1] gives 2.
		for(int i = 0; i < planet.CurrentSystemClass; i++)
		{
			if(classConditions[i] > 0)
			{
				cleanClassCount++;					
			}							
		}
		
		ArrayList armiesToDestroy = new ArrayList();

		// destroy armies found after clean classes
		for (int i = 0; i < planet.armies.Count; i++)
		{
			// With 2 clean classes and 4 armies, armies at indices 2 and 3 are destroyed.
			if (i >= cleanClassCount)
			{
				armiesToDestroy.Add(planet.armies[i]);
			}
		}
		
		GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiBatchDestroyArmies"), new object[] 
			{ 
				armiesToDestroy				
			}
		);

		// finalize siege.        
		GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiPlanetSiegeFinished"),
			new object[]
			{
				Id, cleanClassCount
			});
        
	}
	
	[NetExport]
	public static void MultiPlanetSiegeDropBombs(int planetSiegeId, ArrayList bombardingFleetIds)
	{
		PlanetSiege planetSiege = GalaxyAtWarObject.GetById<PlanetSiege>(planetSiegeId);
		
		foreach (int fleetId in bombardingFleetIds)
		{
			Fleet fleet = GalaxyAtWarObject.GetById<Fleet>(fleetId);
			fleet.chargeLevel = 0;
			planetSiege.bombTimeStamps.Add(GalaxyAtWarTimer.time);									
		}
	}	
	
	[NetExport]
	public static void MultiPlanetSiegeBombHits(int planetSiegeId, int bombIndex, int classIndexHit)
	{
		PlanetSiege planetSiege = GalaxyAtWarObject.GetById<PlanetSiege>(planetSiegeId);		
		planetSiege.classConditions[classIndexHit] -= 1;
		planetSiege.classHitTimeStamps[classIndexHit] = GalaxyAtWarTimer.time;
		planetSiege.bombTimeStamps[bombIndex] = 0;								
	}	
	
	[NetExport]
	public static void MultiPlanetSiegeFinished(int planetSiegeId, int newClass)
	{ 
	    PlanetSiege siege = GalaxyAtWarObject.GetById<PlanetSiege>(planetSiegeId);
	    PlanetSystem planet = GalaxyAtWarObject.GetById<PlanetSystem>(siege.planetSystemId);

		// A new class of 0 means the system was destroyed: it is recorded in the analytics, and
		// the name is added to the attacker's conquered list only once.
		if(newClass == 0)
		{
			GalaxyAtWarAnalytics.GetForActor(planet.siege.attackerId).PlanetSystemsDestroyed++;
			GalaxyAtWarAnalytics.GetForActor(planet.OwnerId).PlanetSystemsLost++;
			var analytics = GalaxyAtWarAnalytics.GetForActor(planet.siege.attackerId);
			ArrayList attackerSystemsConquered = analytics.SystemsConquered;
			if (!attackerSystemsConquered.Contains(planet.name))
			{
				attackerSystemsConquered.Add(planet.name);
			}

		}

		// The class is set and onFinished runs while the siege is still registered; the siege is
		// deleted last.
		planet.Client_SetSystemClass(newClass);	
	    
	    if(siege.onFinished != null)
	    {
		    siege.onFinished();
	    }

		siege.onFinished = null;
	    planet.siegeId = -1;		
		GalaxyAtWarObject.DeleteById<PlanetSiege>(planetSiegeId);
	}
	
	
	[NetExport]
	public static void MultiStartPlanetSiege(int siegeId, ActorId attackerId, int systemId, ArrayList fleets)
	{
		CreateSiege(siegeId, attackerId, systemId, fleets);		
	}
	 
	[NetExport]
	public static void MultiOrderStartSiege(ActorId ownerId, int systemId, ArrayList siegeFleets)
	{		
	    PlanetSystem planet = GalaxyAtWarObject.GetById<PlanetSystem>(systemId);

		if(planet.CurrentSystemClass <= 0)
		{
			Debug.LogError("Cannot start siege of destroyed system (" + planet.name + ")");
			return;
		}

		if(planet.battle != null || planet.invasion != null)
		{
			Debug.LogError("Cannot start siege on planet with battle, invasion or siege present!");
			return;
		}

		if(planet.siege != null)
		{
			MultiOrderJoinSiege(ownerId, systemId, siegeFleets);			
			return;
		}

		if(!planet.fleetGroups.ContainsKey(ownerId))
		{
			Debug.LogError("There are no fleets orbiting system " + planet.name);
			return;
		}

		if(siegeFleets.Count <= 0 )
		{
			Debug.LogError("There are no siege fleets orbiting system " + planet.name);
			return;
		}


		if(ownerId == planet.OwnerId)
		{			
			Debug.LogError("Cannot siege own system: " + planet.name);
			return;
		}
		
		foreach (int fleetId in siegeFleets)
		{	
			Fleet fleet = GalaxyAtWarObject.GetById<Fleet>(fleetId);

			if (fleet == null || fleet.Condition == 0)
			{
				Debug.LogError("Fleet " + fleetId + " is destroyed, and cannot start siege at system " + planet.name + "!");
				return;
			}

			if(fleet.FleetType != EFleetType.Siege)
			{
				Debug.LogError("Fleet " + fleet.Id + " is of type " + fleet.FleetType + " and cannot start siege at system " + planet.name + "!");
				return;
			}

			// The fleet must be in the ordering player's group that is docked at this system.
			if(fleet.myFleetGroup == null || fleet.myFleetGroup.homeSystemId != systemId || fleet.myFleetGroup != planet.fleetGroups[ownerId])
			{
				Debug.LogError("Fleet " + fleet.Id + " does not belong to a fleet group of player " + ownerId.ToString() + " docked to system " + planet.name + " and cannot start siege!");
				return;
			}
						
		}

		int siegeId = GalaxyAtWarObject.GetNextId<PlanetSiege>();
		
		GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiStartPlanetSiege"),
			new object[]
			{
				siegeId,
				ownerId,
				systemId,
				siegeFleets
			});

		// Fleets leave the planet's orbit once the siege is broadcast, and any groups left empty
		// are removed.
		planet.MasterClient_RemoveFleets(siegeFleets);
		planet.MasterClient_RemoveEmptyFleetGroups();		
	}
	
	[NetExport]
	public static void MultiOrderFinishSiege(ActorId playerId, int systemId)
	{
	    PlanetSystem planet = GalaxyAtWarObject.GetById<PlanetSystem>(systemId);
		if (planet.siege == null)
		{
			return;
		}
		if (planet.siege.attackerId != playerId)
		{
			MCDebug.Logger.LogError<Logic>("Player " + playerId.ToString() + " cannot finish siege on system " + planet.name + " as it was not started by him!");			
			return;
		}
		
		planet.siege.MasterClient_FinishSiege();
	}
	
	[NetExport]
	public static void MultiOrderJoinSiege(ActorId playerId, int systemId, ArrayList fleetIds)
	{		
		GalaxyAtWarClient.MasterClientAssertion();
		
	    PlanetSystem planet = GalaxyAtWarObject.GetById<PlanetSystem>(systemId);
	
		if(planet == null)
		{
			Debug.LogError("System with id " + systemId + " not found. Cannot join siege.");
			return;
		}
			
		if(planet.siege == null)
		{
			Debug.LogError("There is no siege in system " + planet.name  + ", which could be joined.");
			return;
		}
		
		if(playerId == planet.OwnerId)
		{			
			Debug.LogError("Cannot siege own system: " + planet.name);
			return;
		}
		
		foreach (int fleetId in fleetIds)
		{	
			Fleet fleet = GalaxyAtWarObject.GetById<Fleet>(fleetId);
			if(fleet.myFleetGroup == null)
			{
				Debug.LogError("Fleet " + fleet.Id + " does not belong to any fleet group! Cannot join siege with this fleet.");
				return;
			}
			
			if(fleet.myFleetGroup.homeSystemId != systemId)
			{
				Debug.LogError("Fleet " + fleet.Id + " belongs to fleet group that is not docked to system " + planet.name + " and cannot join siege in this system!");
				return;
			}

			if(fleet.OwnerId != playerId)
			{
				Debug.LogError("Fleet " + fleet.Id + " does not belong to player " + playerId.ToString() + " and cannot join siege in this system!");
				return;
			}
			
			if (fleet.Condition == 0)
			{
				Debug.LogError("Fleet " + fleet.Id + " was destroyed and thus cannot siege system " + planet.name + "!");
				return;
			}
			
		}

			planet.MasterClient_RemoveFleets(fleetIds);
			GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiPlanetSiegeFleetJoined"),
				new object[] { planet.siege.Id, fleetIds });

	}
	
	[NetExport]
	public static void MultiPlanetSiegeFleetJoined(int siegeId, ArrayList fleetIds)
	{
		PlanetSiege siege = GalaxyAtWarObject.GetById<PlanetSiege>(siegeId);
		foreach (int fleetId in fleetIds)
		{
			siege.fleets.Add(fleetId);
			Fleet fleet = GalaxyAtWarObject.GetById<Fleet>(fleetId);
			fleet.maxChargeLevel = GalaxyAtWarRules.SiegeFleetChargeLevelRequiredToBombard;
			fleet.chargeLevel = 0;
		}
	}
}

/// <summary>
/// Logger channel used by MultiOrderFinishSiege's error message, listed in the debug menu through
/// the attribute.
/// </summary>
[MCDebug.RegisterInDebugMenu]
public class Logic : MCDebug.LoggerChannel
{
}

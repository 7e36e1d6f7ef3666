/*
 * Fleet state for battle, siege and invasion types, plus handlers that change charge, attrition,
 * rank and existence on each client. A fleet belongs to a FleetGroup by id, and the group object
 * is cached and re-fetched when that id changes. Creation through a Create factory or
 * deserialization raises the static OnCreated event. Client_DestroyFleet raises both destroy
 * events, deletes the fleet, records losses and releases its name. Attrition damage flows from
 * MultiFleetUpdateAttritionLevel down to group and system cleanup when a group's last fleet dies.
 */
using System;
using System.Collections;
using UnityEngine;

public class Fleet : GalaxyAtWarObject
{
	[MultiField]
	public string Name;
	[MultiField]
	public int Condition;
	
	/// <summary>
	/// Set once in the constructor from the starting condition, so each fleet type keeps its own
	/// cap.
	/// </summary>
	[MultiField]
	private int conditionMax;
	
	[MultiField]
	private ActorId ownerId;
	[MultiField]
	public float attritionLevel;
	[MultiField]
	public float attritionLevelTimeStamp;
	[MultiField]
	public float hitTimeStamp;
	
	[MultiField]
	public float chargeLevel;
	[MultiField]
	public float maxChargeLevel;
	
	/// <summary>
	/// Reset to 0 together with chargeLevel in Client_BattleLeft.
	/// </summary>
	[MultiField]
	public float withdrawCounter;
	
	// Cached values
	[MultiField]
	public int myFleetGroupId;
	private FleetGroup cachedFleetGroup;
	
	[MultiField]
	public float RankChangeTimeStamp;
	
	[MultiField]
	public EFleetType FleetType;
	
	[MultiField]
	public int Rank = 1; //rank level 
	
	
	
	public FleetGroup myFleetGroup
	{
		get
		{
			// If the cache is set and the id matches, the cached object is returned without a
			// lookup.
			if (cachedFleetGroup != null && myFleetGroupId == -1)
			{
				cachedFleetGroup = null; // just remove cached value if we know that there's no fleet group
			}
			else if ((cachedFleetGroup == null && myFleetGroupId != -1) || (cachedFleetGroup != null && cachedFleetGroup.Id != myFleetGroupId))
			{
				// Only look up object when the cached group is null OR the cached id and the actual cached value differ
				cachedFleetGroup = GalaxyAtWarObject.GetById<FleetGroup>(myFleetGroupId);
			}
			return cachedFleetGroup;
		}
	}
	
	public static event System.Action<Fleet> OnCreated;
	public static event System.Action<Fleet> OnDestroyed;
	
	public event System.Action onDestroyed;
	
	public Fleet()
	{
		// -1 marks a fleet in no group, for which myFleetGroup returns null.
		myFleetGroupId = -1;
	}
	
	public Fleet(ActorId ownerId, int condition, int rank, EFleetType type)
	{
		this.ownerId = ownerId;
		// Condition starts full, so HasMaxCondition stays true until the first hit.
		conditionMax = Condition = condition;
		Rank = rank;
		FleetType = type;
		myFleetGroupId = -1;
	}
	
	public override void OnDeserializationComplete()
	{
		base.OnDeserializationComplete();
		// Fleets built by deserialization rather than a Create factory still raise OnCreated here.
		if (OnCreated != null)
		{
			OnCreated(this);
		}
	}
	
	public ActorId OwnerId
	{
		get
		{
			return ownerId;
		}
	}
	
	public int ConditionMax
	{
		get
		{
			return conditionMax;
		}
	}
	
	public bool HasMaxCondition
	{
		get
		{
			return Condition == conditionMax;
		}
	}
	
	public static Fleet CreateBattleFleet(int fleetId, string name, int rank, ActorId ownerId)
	{
		// The three factories differ only in maximum condition, type and analytics counter.
		// OnCreated fires after Id and Name are set, so handlers can read them.
		Fleet fleet = new Fleet(ownerId, GalaxyAtWarRules.BattleFleetMaximumCondition, rank, EFleetType.Battle);
		fleet.Id = fleetId;
		fleet.Name = name;
		if (OnCreated != null)
		{
			OnCreated(fleet);
		}
		GalaxyAtWarAnalytics.GetForActor(ownerId).CreatedBattleFleets+=1;
		return fleet;
	}
	
	public static Fleet CreateSiegeFleet(int fleetId, string name, int rank, ActorId ownerId)
	{
		Fleet fleet = new Fleet(ownerId, GalaxyAtWarRules.SiegeFleetMaximumCondition, rank, EFleetType.Siege);
		fleet.Id = fleetId;
		fleet.Name = name;
		if (OnCreated != null)
		{
			OnCreated(fleet);
		}
		GalaxyAtWarAnalytics.GetForActor(ownerId).CreatedSiegeFleets+=1;
		return fleet;
	}
	
	public static Fleet CreateInvasionFleet(int fleetId, string name, int rank, ActorId ownerId)
	{
		Fleet fleet = new Fleet(ownerId, GalaxyAtWarRules.InvasionFleetMaximumCondition, rank, EFleetType.Invasion);
		fleet.Id = fleetId;
		fleet.Name = name;
		if (OnCreated != null)
		{
			OnCreated(fleet);
		}
		GalaxyAtWarAnalytics.GetForActor(ownerId).CreatedInvasionFleets+=1;
		return fleet;
	}
	
	public float GetChargeLevelProgress(bool withBonus)
	{
		// Battle, siege and invasion compute the same ratio plus an optional rank bonus; other
		// types return 0. Example: charge 30 of max 60 gives 0.5. maxChargeLevel comes from
		// MultiFleetSetChargeLevels.
		switch (FleetType)
		{
			case EFleetType.Battle:
				return chargeLevel / maxChargeLevel + (withBonus ? GalaxyAtWarRules.GetChargeLevelBonusForRank(Rank) : 0);
			
			case EFleetType.Siege:
			case EFleetType.Invasion:
				return chargeLevel / maxChargeLevel + (withBonus ? GalaxyAtWarRules.GetChargeLevelBonusForRank(Rank) : 0);
			
			default:
				return 0;
		}
	}
	
	public float GetChargeLevelBonus()
	{
		return GalaxyAtWarRules.GetChargeLevelBonusForRank(Rank);
	}
	
	public void Client_BattleLeft()
	{
		withdrawCounter = 0;
		chargeLevel = 0;
	}
	
	public void Client_ActorDestroyedFleet(ActorId actorId)
	{
		// Counts the owner's loss through Client_DestroyFleet first, then credits the destroying
		// actor by fleet type.
		Client_DestroyFleet(true);
		
		if (FleetType == EFleetType.Battle)
		{
			GalaxyAtWarAnalytics.GetForActor(actorId).DestroyedBattleFleets+=1;
		}
		else if (FleetType == EFleetType.Siege)
		{
			GalaxyAtWarAnalytics.GetForActor(actorId).DestroyedSiegeFleets+=1;
		}
		else if (FleetType == EFleetType.Invasion)
		{
			GalaxyAtWarAnalytics.GetForActor(actorId).DestroyedInvasionFleets+=1;
		}
	}
	
	public void Client_DestroyFleet(bool useAnalytics = true)
	{
		// Both events fire before DeleteById, so handlers still see the fleet registered with its
		// fields intact.
		if (OnDestroyed != null)
		{
			OnDestroyed(this);
		}
		
		if (onDestroyed != null)
		{
			onDestroyed();
		}
		
		GalaxyAtWarObject.DeleteById<Fleet>(Id);
		
		if (useAnalytics)
		{
			if (FleetType == EFleetType.Battle)
			{
				GalaxyAtWarAnalytics.GetForActor(ownerId).LostBattleFleets += 1;
			}
			else if (FleetType == EFleetType.Siege)
			{
				GalaxyAtWarAnalytics.GetForActor(ownerId).LostSiegeFleets += 1;
			}
			else if (FleetType == EFleetType.Invasion)
			{
				GalaxyAtWarAnalytics.GetForActor(ownerId).LostInvasionFleets += 1;
			}
		}

		// The name is released last, after the events and analytics have used the fleet.
		GalaxyAtWarObject.ReleaseName<Fleet>(Name);
	}
	
	/************************
	 * RPROs and RPCs
	***********************/
	
	
	
	
	public void Client_SetRank(int rank)
	{
		if (rank <= GalaxyAtWarRules.FleetMaxRank)
		{
			Rank = rank;
			RankChangeTimeStamp = GalaxyAtWarTimer.time;
		}
	}
	
	public static void MasterClient_SetChargeLevels(ArrayList fleets, float chargeLevel, float chargeLevelMax)
	{
		// Only the master client may issue this. The broadcast reaches MultiFleetSetChargeLevels
		// through the hash of its name.
		GalaxyAtWarClient.MasterClientAssertion();
		GalaxyAtWarClient.Instance.BroadcastMultiMessage("MultiFleetSetChargeLevels".Hash64bit(), fleets, chargeLevel, chargeLevelMax);
	}
	
	[NetExport]
	public static void MultiFleetSetChargeLevels(ArrayList arrayList, float chargeLevel, float chargeLevelMax)
	{
		foreach (int fleetId in arrayList)
		{
			var fleet = GalaxyAtWarObject.GetById<Fleet>(fleetId);
			if (fleet == null)
			{
				continue;
			}
			// Every listed fleet gets the same charge and maximum; unknown ids are skipped.
			fleet.chargeLevel = chargeLevel;
			fleet.maxChargeLevel = chargeLevelMax;
		}
	}
	
	[NetExport]
	public static void MultiFleetUpdateAttritionLevel(int fleetId, float newAttritionLevel)
	{
		var fleet = GalaxyAtWarObject.GetById<Fleet>(fleetId);
		if (fleet == null)
		{
			return;
		}
		fleet.attritionLevel = newAttritionLevel;
		fleet.attritionLevelTimeStamp = GalaxyAtWarTimer.time;
		// Damage triggers only when the level equals the maximum exactly. The level then resets to
		// 0 and condition drops by 1.
		if (fleet.attritionLevel == GalaxyAtWarRules.FleetMaxAttritionLevel)
		{
			fleet.attritionLevel = 0;
			fleet.Condition -= 1;
			fleet.hitTimeStamp = GalaxyAtWarTimer.time;
			GalaxyAtWarAnalytics.GetForActor(fleet.OwnerId).AttritionDamageReceived += 1;
			var fleetGroup = fleet.myFleetGroup;
			ActorId destroyerId = ActorId.Neutral;
			// Credit for attrition goes to the owner of the group's home system. When the group
			// has no home (-1), it goes to the owner of the system it is travelling from.
			if (fleetGroup.homeSystemId != -1)
			{
				var homeSystem = GalaxyAtWarObject.GetById<PlanetSystem>(fleetGroup.homeSystemId);
				GalaxyAtWarAnalytics.GetForActor(homeSystem.OwnerId).AttritionDamageDealt += 1;
				destroyerId = homeSystem.OwnerId;
			}
			else
			{
				var travelFromSystem = GalaxyAtWarObject.GetById<PlanetSystem>(fleetGroup.travelFromSystemId);
				GalaxyAtWarAnalytics.GetForActor(travelFromSystem.OwnerId).AttritionDamageDealt += 1;
				destroyerId = travelFromSystem.OwnerId;
			}
			if (fleet.Condition == 0)
			{
				// Removing the fleet from the group first makes Fleets.Length reflect the loss
				// before the empty check.
				fleetGroup.RemoveFleet(fleet);
				CollectorAchievements.OnBehindEnemyLines();
				fleet.Client_ActorDestroyedFleet(destroyerId);
				if (fleetGroup.Fleets.Length == 0)
				{
					// An empty group at a home system is cleaned up by that system, while a group
					// with no home system destroys itself.
					if (fleetGroup.homeSystemId != -1)
					{
						var homeSystem = GalaxyAtWarObject.GetById<PlanetSystem>(fleetGroup.homeSystemId);
						homeSystem.Client_RemoveEmptyFleetGroups();
					}
					else
					{
						fleetGroup.DestroyMe();
					}
				}
			}
		}
	}
		
	[NetExport]
	public static void MultiFleetPromoteFleets(ArrayList fleetIds)
	{
		foreach (int id in fleetIds)
		{
			var fleet = GalaxyAtWarObject.GetById<Fleet>(id);
			if (fleet == null)
			{
				continue;
			}
			// No cap check here, since Client_SetRank drops any rank past FleetMaxRank.
			fleet.Client_SetRank(fleet.Rank + 1);
		}
	}
}

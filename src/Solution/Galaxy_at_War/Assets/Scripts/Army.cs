/*
 * Land army state plus NetExport handlers that create, station, damage, promote and destroy armies
 * by id on each client. A system tracks its garrison as a list of army ids, and
 * stationingInSystemId points back to that system. The install and batch-destroy handlers keep
 * both sides in step. Handlers skip ids that no longer resolve instead of failing.
 */
using System.Collections;
using UnityEngine;
public class Army : GalaxyAtWarObject
{
	[MultiField]
	public int Condition;
	[MultiField]
	private ActorId ownerId;
	[MultiField]
	public float hitTimeStamp;
	
	[MultiField]
	public float chargeLevel;
	[MultiField]
	public float RankChangeTimeStamp;
	
	
	[MultiField]
	public int unloadedFromFleetId = -1;
	
	/// <summary>
	/// -1 means not stationed, and MultiBatchDestroyArmies then leaves every system list untouched.
	/// </summary>
	[MultiField]
	public int stationingInSystemId = -1;
	
	
	[MultiField]
	public int Rank = 1;
	
	public Army()
	{
	}
	
	public Army(ActorId ownerId, int condition, int rank)
	{
		this.ownerId = ownerId;
		this.Condition = condition;
		Rank = rank;
	}
	
	public ActorId OwnerId
	{
		get
		{
			return ownerId;
		}
	}
	
	/// <summary>
	/// The maximum is one global rule for all armies, unlike Fleet, which stores its own per
	/// instance.
	/// </summary>
	public int ConditionMax
	{
		get
		{
			return GalaxyAtWarRules.ArmyMaximumCondition;
		}
	}
	
	public static Army CreateArmy(int armyId, ActorId ownerId, int condition, int rank, int fleetId)
	{
		return new Army(ownerId, condition, rank) { Id = armyId, unloadedFromFleetId = fleetId };
	}
	
	public float GetChargeLevelProgress(bool withBonus)
	{
		// Example: charge 50 of a required 100 with a rank bonus of 0.1 gives 0.6 with the bonus
		// and 0.5 without, so the result can exceed 1.
		return chargeLevel / GalaxyAtWarRules.ArmyChargeLevelRequiredToShoot + (withBonus ? GalaxyAtWarRules.GetChargeLevelBonusForRank(Rank) : 0);
	}
	
	public float GetChargeLevelBonus()
	{
		return GalaxyAtWarRules.GetChargeLevelBonusForRank(Rank);
	}
	
	/************************
	 * RPRO
	***********************/
	[NetExport]
	public static void MultiCreateArmy(int armyId, ActorId ownerId, int condition, int rank, int fleetId)
	{
		Army.CreateArmy(armyId, ownerId, condition, rank, fleetId);
	}
	
	[NetExport]
	public static void MultiArmyDestroyed(int armyId)
	{
		Army.DeleteById<Army>(armyId);
	}
		
	[NetExport]
	public static void MultiBatchInstallArmiesInSystem(ArrayList armies, int systemId)
	{
		var system = GalaxyAtWarObject.GetById<PlanetSystem>(systemId);
		if (system == null)
		{
			MCDebug.Logger.LogError("System " + systemId + " does not exist!");
			return;
		}
		// Capacity is the system class. With class 5 and 3 armies stationed, a batch of 3 is
		// rejected whole and none is installed. Ids that then fail lookup still counted toward
		// this check.
		if (system.armies.Count + armies.Count > system.CurrentSystemClass)
		{
			MCDebug.Logger.LogError("System " + system.name + " does not have enough space for " + armies.Count + " additional armies!");
			return;
		}
		foreach (int armyId in armies)
		{
			var army = GalaxyAtWarObject.GetById<Army>(armyId);
			if (army == null)
			{
				continue;
			}
			// Both the back-reference and the system list are set, so MultiBatchDestroyArmies can
			// later find and clean the system.
			army.stationingInSystemId = systemId;
			system.armies.Add(armyId);
		}
	}

	[NetExport]
	public static void MultiBatchDestroyArmies(ArrayList armies)
	{
		foreach (int armyId in armies)
		{
			var army = GalaxyAtWarObject.GetById<Army>(armyId);
			if (army == null)
			{
				continue;
			}
			if (army.stationingInSystemId != -1)
			{
				var system = GalaxyAtWarObject.GetById<PlanetSystem>(army.stationingInSystemId);
				if (system != null)
				{
					// Every copy of the id is removed from the garrison before the army is
					// deleted, so the system keeps no id of a deleted army.
					system.armies.RemoveAll(a => a == army.Id);
				}
			}
			GalaxyAtWarObject.DeleteById<Army>(armyId);
		}
	}
	
	[NetExport]
	public static void MultiArmyApplyDamageAndReduceChargeLevel(int armyId, int damage, ActorId attackerId)
	{
		var army = GalaxyAtWarObject.GetById<Army>(armyId);
		if (army != null)
		{
			army.Condition -= damage;
			army.hitTimeStamp = GalaxyAtWarTimer.time;
			// A hit drains charge by a fixed amount, clamped to stay between 0 and the shooting
			// threshold.
			army.chargeLevel = Mathf.Clamp(army.chargeLevel - GalaxyAtWarRules.ArmyShotChargeLevelReductionOnHit, 0, GalaxyAtWarRules.ArmyChargeLevelRequiredToShoot);
			// Analytics count one per hit, whatever the damage size.
			GalaxyAtWarAnalytics.GetForActor(army.OwnerId).LandDamageReceived += 1;
			GalaxyAtWarAnalytics.GetForActor(attackerId).LandDamageDealt += 1;
			// Kill stats are recorded only when condition equals exactly 0 after the subtraction.
			if (army.Condition == 0)
			{
				GalaxyAtWarAnalytics.GetForActor(attackerId).ArmiesDestroyed += 1;
				GalaxyAtWarAnalytics.GetForActor(army.OwnerId).ArmiesLost += 1;
			}
		}
	}
	
	[NetExport]
	public static void MultiPromoteArmies(ArrayList armyIds)
	{
		foreach (int id in armyIds)
		{
			var planetSystemArmy = GalaxyAtWarObject.GetById<Army>(id);
			// Army ranks are capped by the fleet rank limit, both here and in Client_SetRank.
			if (planetSystemArmy != null && planetSystemArmy.Rank < GalaxyAtWarRules.FleetMaxRank)
			{
				planetSystemArmy.Client_SetRank(planetSystemArmy.Rank + 1);
			}
		}
	}
	
	public void Client_SetRank(int rank)
	{
		// Ranks above the cap are ignored without notice. The timestamp records when the rank last
		// changed.
		if (rank <= GalaxyAtWarRules.FleetMaxRank)
		{
			Rank = rank;
			RankChangeTimeStamp = GalaxyAtWarTimer.time;
		}
	}
}

/*
 * Runs one space battle inside a planet system and keeps it in step across clients. StartBattle
 * builds the battle, and Tick then runs on each client: it counts down withdrawals, charges fleets
 * and the battle station, and recomputes each player's share of strength. On the master client
 * Tick also picks which fleets fire, resolves arriving shots into hits and decides sub-phase
 * changes, each sent as a broadcast message that a NetExport Multi* handler below applies. The
 * chargeLevels, withdrawCounters and shotTimeStamps dictionaries carry this shared state and are
 * serialized by hand. The battle moves from Fighting to Finishing when at most one side can still
 * fight, returns to Fighting if a second side reappears, and after BattleFinishingDuration the
 * master broadcasts MultiBattleFinished, which deletes the battle.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class FleetBattle : GalaxyAtWarObject
{
	/// <summary>
	/// Seconds left before each withdrawing fleet, keyed by fleet id, leaves the battle. A fleet
	/// that has an entry here stops charging and earning points until MultiFleetBattleFleetLeft
	/// removes it.
	/// </summary>
	public Dictionary<int, float> withdrawCounters;

	/// <summary>
	/// Charge time gathered toward the next shot. Fleets are keyed by fleet id, and the battle
	/// station is keyed by its planet system's id.
	/// </summary>
	public Dictionary<int, float> chargeLevels;

	[MultiField]
	public int systemId;

	/// <summary>
	/// Game time of the last sub-phase change. The Finishing sub-phase measures
	/// BattleFinishingDuration from it.
	/// </summary>
	[MultiField]
	public float battleSubPhaseSwitchTime;

	[MultiField]
	public FleetBattle.SubPhase battleSubPhase;

	/// <summary>
	/// Players taking part. In the shown code players are only ever added, never removed. Unless
	/// the client is a spectator, StartBattle puts the local player first.
	/// </summary>
	[MultiField]
	public List<ActorId> playersInBattle = new List<ActorId>();

	/// <summary>
	/// Per player, the times at which that player's shots were fired. Arrived shots are set to 0
	/// and dropped on the next Tick.
	/// </summary>
	public Dictionary<ActorId, List<float>> shotTimeStamps = new Dictionary<ActorId, List<float>>();

	/// <summary>
	/// Recomputed on every Tick from zero as the sum of living fleet conditions plus the station's
	/// hit points for its owner.
	/// </summary>
	public Dictionary<ActorId, int> playerPoints = new Dictionary<ActorId, int>();

	/// <summary>
	/// Each player's share of the summed points, from 0 to 1.
	/// </summary>
	public Dictionary<ActorId, float> playerRatios = new Dictionary<ActorId, float>();

	public FleetBattle()
	{
		withdrawCounters = new Dictionary<int, float>();
		chargeLevels = new Dictionary<int, float>();
	}

	/// <summary>
	/// These dictionaries carry no MultiField attribute, so they are written into the table here
	/// after the base fields.
	/// </summary>
	protected override void Serialize(Hashtable table)
	{
		base.Serialize(table);
		PlanetInvasion.SerializeShotTimeStamps(ref shotTimeStamps, table);
		FleetBattle.SerializeIntFloatDictionary(chargeLevels, "chargeLevelsArray", table);
		FleetBattle.SerializeIntFloatDictionary(withdrawCounters, "withdrawCountersArray", table);
	}

	/// <summary>
	/// Each step runs only if every earlier step succeeded, so the first failure leaves the later
	/// dictionaries untouched and returns false.
	/// </summary>
	protected override bool Deserialize(Hashtable table)
	{
		bool deserialized = base.Deserialize(table);
		if (deserialized)
		{
			deserialized &= PlanetInvasion.DeserializeShotTimeStamps(ref shotTimeStamps, table);
		}
		if (deserialized)
		{
			deserialized &= FleetBattle.DeserializeIntFloatDictionary(chargeLevels, "chargeLevelsArray", table);
		}
		if (deserialized)
		{
			deserialized &= FleetBattle.DeserializeIntFloatDictionary(withdrawCounters, "withdrawCountersArray", table);
		}
		return deserialized;
	}

	/// <summary>
	/// Flattens the dictionary into alternating key and value entries. For example, {5: 1.5, 9: 0}
	/// becomes [5, 1.5, 9, 0].
	/// </summary>
	public static void SerializeIntFloatDictionary(Dictionary<int, float> dict, string name, Hashtable table)
	{
		ArrayList values = new ArrayList();
		foreach (KeyValuePair<int, float> pair in dict)
		{
			values.Add(pair.Key);
			values.Add(pair.Value);
		}
		table[name] = values;
	}

	/// <summary>
	/// Reads back the flat list written by SerializeIntFloatDictionary. It replaces the
	/// dictionary's contents and expects the entries to be boxed as an int key followed by a float
	/// value.
	/// </summary>
	public static bool DeserializeIntFloatDictionary(Dictionary<int, float> dict, string name, Hashtable table)
	{
		ArrayList values = table[name] as ArrayList;
		// An odd count cannot form key and value pairs, so the dictionary is left unchanged and
		// false is returned.
		if ((values.Count & 1) == 1)
		{
			MCDebug.Logger.LogError<Serialization>("Inconsistent data while deserializing field " + name + " of type Dictionary<int, float>");
			return false;
		}
		dict.Clear();
		for (int i = 0; i < values.Count; i += 2)
		{
			int key = (int)values[i];
			float value = (float)values[i + 1];
			dict.Add(key, value);
		}
		return true;
	}

	/// <summary>
	/// Builds a battle in the Fighting sub-phase. Every player with a fleet group in the system
	/// takes part, and each gets an empty shot list.
	/// </summary>
	public static FleetBattle StartBattle(int battleId, int systemId)
	{
		FleetBattle fleetBattle = new FleetBattle();
		PlanetSystem planetSystem = GalaxyAtWarObject.GetById<PlanetSystem>(systemId);
		foreach (KeyValuePair<ActorId, FleetGroup> fleetGroupPair in planetSystem.fleetGroups)
		{
			fleetBattle.playersInBattle.Add(fleetGroupPair.Key);
		}
		// The system owner defends with a station or shield even without any fleets present.
		if (!fleetBattle.playersInBattle.Contains(planetSystem.OwnerId) && (planetSystem.hasBattleStation || planetSystem.hasKineticShield))
		{
			fleetBattle.playersInBattle.Add(planetSystem.OwnerId);
		}
		foreach (ActorId player in fleetBattle.playersInBattle)
		{
			fleetBattle.shotTimeStamps.Add(player, new List<float>());
		}
		if (!GalaxyAtWarClient.IsSpectator)
		{
			// The comparer returns -1 when only the first player is local and 1 when only the
			// second is. That moves the local player to the front. List.Sort is not stable, so the
			// order of the other players may change.
			fleetBattle.playersInBattle.Sort((ActorId aid1, ActorId aid2) => (aid1 != GalaxyAtWarClient.LocalHumanActorID) ? ((aid2 != GalaxyAtWarClient.LocalHumanActorID) ? 0 : 1) : -1);
		}
		fleetBattle.battleSubPhaseSwitchTime = GalaxyAtWarTimer.time;
		fleetBattle.Id = battleId;
		fleetBattle.systemId = planetSystem.Id;
		fleetBattle.battleSubPhase = FleetBattle.SubPhase.Fighting;
		if (FleetBattle.OnStarted != null)
		{
			FleetBattle.OnStarted(battleId);
		}
		return fleetBattle;
	}

	/// <summary>
	/// Runs once per frame on each client. The shared charge, withdraw and ratio bookkeeping runs
	/// everywhere, while shooting, hits, escapes and sub-phase decisions run only on the master
	/// client and reach the others as broadcasts.
	/// </summary>
	protected override void Tick()
	{
		base.Tick();
		PlanetSystem planetSystem = GalaxyAtWarObject.GetById<PlanetSystem>(this.systemId);
		// Players whose fleets arrive after the battle has started join it here.
		foreach (KeyValuePair<ActorId, FleetGroup> fleetGroupPair in planetSystem.fleetGroups)
		{
			if (!this.playersInBattle.Contains(fleetGroupPair.Key))
			{
				this.playersInBattle.Add(fleetGroupPair.Key);
			}
		}
		foreach (ActorId player in this.playersInBattle)
		{
			// Points are rebuilt from zero on every Tick, while ratios keep their last value until
			// they are recomputed below.
			if (!this.playerPoints.ContainsKey(player))
			{
				this.playerPoints.Add(player, 0);
			}
			else
			{
				this.playerPoints[player] = 0;
			}
			if (!this.playerRatios.ContainsKey(player))
			{
				this.playerRatios.Add(player, 0f);
			}
		}
		// During Finishing there is no charging or shooting. Only the master acts, and every
		// client returns at the end of this block.
		if (this.battleSubPhase == FleetBattle.SubPhase.Finishing)
		{
			if (GalaxyAtWarClient.IsMasterClient)
			{
				// For example, with a duration of 3 and a switch at time 100, cleanup runs on the
				// first Tick after time 103.
				if (GalaxyAtWarTimer.time - this.battleSubPhaseSwitchTime > GalaxyAtWarRules.BattleFinishingDuration)
				{
					// Fleets with zero condition are gathered first and then removed by broadcast,
					// so the fleet collections are not changed while they are being iterated.
					List<Fleet> destroyedFleets = new List<Fleet>();
					foreach (KeyValuePair<ActorId, FleetGroup> fleetGroupPair in planetSystem.fleetGroups)
					{
						foreach (int fleetId in fleetGroupPair.Value.Fleets)
						{
							Fleet fleet = GalaxyAtWarObject.GetById<Fleet>(fleetId);
							if (fleet.Condition == 0)
							{
								destroyedFleets.Add(fleet);
							}
						}
					}
					for (int i = 0; i < destroyedFleets.Count; i++)
					{
						Fleet destroyedFleet = destroyedFleets[i];
						GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiFleetGroupRemoveFleet"), new object[]
						{
							destroyedFleet.myFleetGroup.Id,
							destroyedFleet.Id,
							true
						});
					}
					GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiBattleFinished"), new object[]
					{
						this.Id
					});
					// After empty groups are removed, a participant with no fleet group left in
					// the system is reported as having lost its fleet group in this battle.
					planetSystem.MasterClient_RemoveEmptyFleetGroups();
					foreach (ActorId player in this.playersInBattle)
					{
						if (!planetSystem.fleetGroups.ContainsKey(player))
						{
							GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiFeedbackFleetGroupDestroyedInBattle"), new object[]
							{
								player,
								planetSystem.Id
							});
						}
					}
					return;
				}
				// While finishing, a side counts as still fighting if the owner's station has hit
				// points or the side has at least one fleet with condition above 0.
				List<ActorId> fightingPlayers = new List<ActorId>();
				if (planetSystem.hasBattleStation && planetSystem.battleStationHitPoints > 0)
				{
					fightingPlayers.Add(planetSystem.OwnerId);
				}
				foreach (ActorId player in this.playersInBattle)
				{
					if (planetSystem.fleetGroups.ContainsKey(player))
					{
						foreach (int fleetId in planetSystem.fleetGroups[player].Fleets)
						{
							Fleet fleet = GalaxyAtWarObject.GetById<Fleet>(fleetId);
							if (fleet.Condition > 0 && !fightingPlayers.Contains(player))
							{
								fightingPlayers.Add(player);
								break;
							}
						}
					}
				}
				// Two or more fighting sides send the battle back to Fighting, which is sub-phase
				// 0.
				if (fightingPlayers.Count > 1)
				{
					GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiBattleChangeSubPhase"), new object[]
					{
						this.Id,
						0
					});
				}
			}
			return;
		}
		List<Fleet> withdrawnFleets = new List<Fleet>();
		List<int> fleetsReadyToShoot = new List<int>();
		bool stationReadyToShoot = false;
		if (this.battleSubPhase != FleetBattle.SubPhase.Finishing)
		{
			foreach (KeyValuePair<ActorId, FleetGroup> fleetGroupPair in planetSystem.fleetGroups)
			{
				foreach (int fleetId in fleetGroupPair.Value.Fleets)
				{
					Fleet fleet = GalaxyAtWarObject.GetById<Fleet>(fleetId);
					// A withdrawing fleet only counts down. The master collects every fleet whose
					// counter has reached exactly 0 so it can leave below.
					if (this.withdrawCounters.ContainsKey(fleetId))
					{
						// Both the battle's counter and the fleet's own copy are reduced and
						// clamped to the range 0 to BattleWithdrawDuration.
						this.withdrawCounters[fleetId] = Mathf.Clamp(this.withdrawCounters[fleetId] - GalaxyAtWarTimer.deltaTime, 0f, GalaxyAtWarRules.BattleWithdrawDuration);
						fleet.withdrawCounter = Mathf.Clamp(fleet.withdrawCounter - GalaxyAtWarTimer.deltaTime, 0f, GalaxyAtWarRules.BattleWithdrawDuration);
						if (GalaxyAtWarClient.IsMasterClient && this.withdrawCounters[fleetId] == 0f)
						{
							withdrawnFleets.Add(fleet);
						}
					}
					else
					{
						// The first time a fleet is seen, its charge starts at 0 and its maximum
						// is set by its type.
						if (!this.chargeLevels.ContainsKey(fleetId))
						{
							this.chargeLevels.Add(fleetId, 0f);
							fleet.chargeLevel = 0f;
							fleet.maxChargeLevel = ((fleet.FleetType != EFleetType.Battle) ? GalaxyAtWarRules.StandardFleetChargeLevelRequiredToShoot : GalaxyAtWarRules.BattleFleetChargeLevelRequiredToShoot);
						}
						// Only fleets with condition above 0 add points and charge. Destroyed
						// fleets stay in their groups until cleanup, but they contribute nothing.
						if (fleet.Condition > 0)
						{
							this.playerPoints[fleet.OwnerId] += fleet.Condition;
							this.chargeLevels[fleetId] += GalaxyAtWarTimer.deltaTime;
							fleet.chargeLevel += GalaxyAtWarTimer.deltaTime;
							if (GalaxyAtWarClient.IsMasterClient)
							{
								// Rank lowers the charge needed to fire by a fraction. For
								// example, a requirement of 10 with a bonus of 0.2 gives 10 - 2 =
								// 8.
								float rankBonus = GalaxyAtWarRules.GetChargeLevelBonusForRank(fleet.Rank);
								float requiredCharge = GalaxyAtWarRules.StandardFleetChargeLevelRequiredToShoot;
								if (fleet.FleetType == EFleetType.Battle)
								{
									requiredCharge = GalaxyAtWarRules.BattleFleetChargeLevelRequiredToShoot;
								}
								// A fleet is listed on every Tick while it is over the threshold,
								// until MultiBattleAddShots resets its charge to 0.
								if (this.chargeLevels[fleetId] >= requiredCharge - requiredCharge * rankBonus)
								{
									fleetsReadyToShoot.Add(fleet.Id);
								}
							}
						}
					}
				}
			}
			// The station's charge lives in chargeLevels under the system id. It builds up only
			// while the station has hit points.
			if (planetSystem.hasBattleStation)
			{
				if (!this.chargeLevels.ContainsKey(planetSystem.Id))
				{
					this.chargeLevels.Add(planetSystem.Id, 0f);
				}
				if (planetSystem.battleStationHitPoints > 0)
				{
					this.playerPoints[planetSystem.OwnerId] += planetSystem.battleStationHitPoints;
					this.chargeLevels[planetSystem.Id] += GalaxyAtWarTimer.deltaTime;
					if (GalaxyAtWarClient.IsMasterClient && this.chargeLevels[planetSystem.Id] >= GalaxyAtWarRules.PlanetSystemBattleStationChargeLevelRequiredToShoot)
					{
						stationReadyToShoot = true;
					}
				}
			}
		}
		// Sums the points of every player in playerPoints.
		int totalPoints = 0;
		foreach (KeyValuePair<ActorId, int> pointsPair in this.playerPoints)
		{
			totalPoints += pointsPair.Value;
		}
		foreach (ActorId player in this.playersInBattle)
		{
			if (!this.playerRatios.ContainsKey(player))
			{
				this.playerRatios.Add(player, 0f);
			}
			if (!this.shotTimeStamps.ContainsKey(player))
			{
				this.shotTimeStamps.Add(player, new List<float>());
			}
			// For example, points of 30 and 10 give ratios of 0.75 and 0.25. When the total is
			// zero, every ratio becomes 0.
			if (totalPoints > 0)
			{
				this.playerRatios[player] = (float)this.playerPoints[player] / (float)totalPoints;
			}
			else
			{
				this.playerRatios[player] = 0f;
			}
			// Removes shots that were marked as arrived with 0 on an earlier Tick.
			this.shotTimeStamps[player].RemoveAll((float f) => f == 0f);
		}
		if (GalaxyAtWarClient.IsMasterClient)
		{
			// Fleets that escape are grouped per owner. escapeTargets remembers each owner's
			// chosen system so that all of that owner's fleets flee to one place.
			Dictionary<ActorId, ArrayList> escapingFleets = new Dictionary<ActorId, ArrayList>();
			Dictionary<ActorId, int> escapeTargets = new Dictionary<ActorId, int>();
			foreach (Fleet withdrawnFleet in withdrawnFleets)
			{
				GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiFleetBattleFleetLeft"), new object[]
				{
					this.Id,
					withdrawnFleet.Id
				});
				int escapeSystemId = -1;
				if (escapeTargets.ContainsKey(withdrawnFleet.OwnerId))
				{
					escapeSystemId = escapeTargets[withdrawnFleet.OwnerId];
				}
				else
				{
					// A neighbour owned by the fleet's owner is taken at once. Otherwise the last
					// neutral neighbour in the list is used, and -1 means there is nowhere to go.
					for (int i = 0; i < planetSystem.connections.Count; i++)
					{
						if (planetSystem.connections[i].to.OwnerId == withdrawnFleet.OwnerId)
						{
							escapeSystemId = planetSystem.connections[i].to.Id;
							break;
						}
						if (planetSystem.connections[i].to.OwnerId == ActorId.Neutral)
						{
							escapeSystemId = planetSystem.connections[i].to.Id;
						}
					}
				}
				// A withdrawn fleet that has no destination, or has condition 0, is removed rather
				// than escaping.
				if (escapeSystemId != -1 && withdrawnFleet.Condition > 0)
				{
					if (!escapingFleets.ContainsKey(withdrawnFleet.OwnerId))
					{
						escapingFleets.Add(withdrawnFleet.OwnerId, new ArrayList());
					}
					escapingFleets[withdrawnFleet.OwnerId].Add(withdrawnFleet.Id);
					if (!escapeTargets.ContainsKey(withdrawnFleet.OwnerId))
					{
						escapeTargets.Add(withdrawnFleet.OwnerId, escapeSystemId);
					}
				}
				else
				{
					GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiFleetGroupRemoveFleet"), new object[]
					{
						withdrawnFleet.myFleetGroup.Id,
						withdrawnFleet.Id,
						true
					});
				}
			}
			foreach (KeyValuePair<ActorId, ArrayList> escapePair in escapingFleets)
			{
				int targetSystemId = escapeTargets[escapePair.Key];
				// Sends one escape call per owner, carrying all of that owner's fleet ids.
				FleetGroup.MasterClient_EscapeFromBattle(escapePair.Key, this.systemId, targetSystemId, escapePair.Value);
			}
			List<ActorId> activePlayers = new List<ActorId>();
			// The owner stays active while its station or its shield still has hit points.
			if (planetSystem.hasBattleStation && planetSystem.battleStationHitPoints > 0 || planetSystem.hasKineticShield && planetSystem.kineticShieldsHitPoints > 0)
			{
				activePlayers.Add(planetSystem.OwnerId);
			}
			// Keeps each participant's fleet objects, including dead ones. Shot resolution uses
			// this to find the shooter's own fleets and the enemy targets.
			Dictionary<ActorId, List<Fleet>> fleetsByPlayer = new Dictionary<ActorId, List<Fleet>>();
			foreach (ActorId player in this.playersInBattle)
			{
				if (planetSystem.fleetGroups.ContainsKey(player))
				{
					int[] fleets = planetSystem.fleetGroups[player].Fleets;
					List<Fleet> playerFleets = new List<Fleet>();
					for (int i = 0; i < fleets.Length; i++)
					{
						int fleetId = fleets[i];
						Fleet fleet = GalaxyAtWarObject.GetById<Fleet>(fleetId);
						playerFleets.Add(fleet);
						if (fleet.Condition > 0 && !activePlayers.Contains(player))
						{
							activePlayers.Add(player);
						}
					}
					fleetsByPlayer.Add(player, playerFleets);
				}
			}
			// With at most one active side left, the battle switches to Finishing, which is
			// sub-phase 1.
			if (this.battleSubPhase != FleetBattle.SubPhase.Finishing && activePlayers.Count <= 1)
			{
				GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiBattleChangeSubPhase"), new object[]
				{
					this.Id,
					1
				});
			}
			// All fleets that are ready to fire are sent in a single message.
			if (fleetsReadyToShoot.Count > 0)
			{
				ArrayList shots = new ArrayList();
				foreach (int fleetId in fleetsReadyToShoot)
				{
					shots.Add(fleetId);
				}
				GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiBattleAddShots"), new object[]
				{
					this.Id,
					shots
				});
			}
			if (stationReadyToShoot)
			{
				GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiBattleAddStationShot"), new object[]
				{
					this.Id,
					planetSystem.Id
				});
				stationReadyToShoot = false;
			}
			// For each shooter, a shot arrives once it has been in flight for
			// BattleFleetShotFlightDuration. An arrived shot is marked 0, which counts it once,
			// and is purged on the next Tick.
			foreach (ActorId shooter in this.playersInBattle)
			{
				int arrivedShots = 0;
				List<float> timeStamps = this.shotTimeStamps[shooter];
				for (int i = 0; i < timeStamps.Count; i++)
				{
					if (GalaxyAtWarTimer.time - timeStamps[i] >= GalaxyAtWarRules.BattleFleetShotFlightDuration)
					{
						timeStamps[i] = 0f;
						arrivedShots++;
					}
				}
				if (arrivedShots > 0)
				{
					int hits = 0;
					for (int i = 0; i < arrivedShots; i++)
					{
						// An arrived shot counts as a hit when Utilities.K(1, 10) is at least
						// BattleFleetAccuracyTestTreshold.
						if (Utilities.K(1, 10) >= GalaxyAtWarRules.BattleFleetAccuracyTestTreshold)
						{
							hits++;
						}
					}
					List<Fleet> ownFleets = new List<Fleet>();
					List<Fleet> enemyFleets = new List<Fleet>();
					foreach (KeyValuePair<ActorId, List<Fleet>> playerFleetsPair in fleetsByPlayer)
					{
						if (playerFleetsPair.Key == shooter)
						{
							ownFleets = playerFleetsPair.Value;
						}
						else
						{
							foreach (Fleet enemyFleet in playerFleetsPair.Value)
							{
								if (enemyFleet.Condition > 0)
								{
									enemyFleets.Add(enemyFleet);
								}
							}
						}
					}
					// These are the fleets that can earn a promotion: alive, below the maximum
					// rank and past the promotion cooldown. Each fleet is taken out of the pool
					// when picked, so it is promoted at most once per batch of arrivals.
					List<Fleet> promotableFleets = Enumerable.ToList<Fleet>(Enumerable.Where<Fleet>(ownFleets, (Fleet f) => f.Condition > 0 && f.Rank < GalaxyAtWarRules.FleetMaxRank && GalaxyAtWarTimer.time - f.RankChangeTimeStamp > GalaxyAtWarRules.RankPromotionCooldown));
					ArrayList promotedFleetIds = new ArrayList();
					while (hits > 0)
					{
						// Hits go first to an enemy kinetic shield that still has hit points.
						// Next, an enemy station with hit points is hit if there are no enemy
						// fleets, otherwise with a chance of 1 in n for n living enemy fleets (for
						// example, 1 in 4). Failing both, a random enemy fleet is hit.
						if (planetSystem.hasKineticShield && planetSystem.kineticShieldsHitPoints > 0 && planetSystem.OwnerId != shooter)
						{
							GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiApplyDamageToKineticShields"), new object[]
							{
								planetSystem.Id,
								this.Id,
								1,
								shooter
							});
							hits--;
							// Bringing the shield down rewards one randomly chosen promotable
							// fleet.
							if (planetSystem.kineticShieldsHitPoints == 0 && Enumerable.Count<Fleet>(promotableFleets) > 0)
							{
								int index = UnityEngine.Random.Range(0, Enumerable.Count<Fleet>(promotableFleets));
								Fleet promotedFleet = Enumerable.ElementAt<Fleet>(promotableFleets, index);
								promotableFleets.RemoveAt(index);
								promotedFleetIds.Add(promotedFleet.Id);
							}
						}
						else
						{
							if (planetSystem.hasBattleStation && planetSystem.battleStationHitPoints > 0 && planetSystem.OwnerId != shooter && (enemyFleets.Count == 0 || UnityEngine.Random.Range(0, enemyFleets.Count) == 0))
							{
								GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiApplyDamageToOrbitalStation"), new object[]
								{
									planetSystem.Id,
									this.Id,
									1,
									shooter
								});
								hits--;
								// Destroying the station likewise promotes one randomly chosen
								// promotable fleet.
								if (planetSystem.battleStationHitPoints == 0 && Enumerable.Count<Fleet>(promotableFleets) > 0)
								{
									int index2 = UnityEngine.Random.Range(0, Enumerable.Count<Fleet>(promotableFleets));
									Fleet promotedFleet2 = Enumerable.ElementAt<Fleet>(promotableFleets, index2);
									promotableFleets.RemoveAt(index2);
									promotedFleetIds.Add(promotedFleet2.Id);
								}
							}
							else
							{
								// With no shield, station or living enemy fleet left to hit, the
								// remaining hits are dropped.
								if (enemyFleets.Count == 0)
								{
									break;
								}
								int index3 = UnityEngine.Random.Range(0, enemyFleets.Count);
								Fleet targetFleet = enemyFleets[index3];
								GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiFleetApplyDamageAndReduceChargeLevel"), new object[]
								{
									targetFleet.Id,
									this.Id,
									1,
									shooter
								});
								// A destroyed target leaves the target list so later hits pick
								// other fleets, and the kill promotes one random eligible fleet.
								if (targetFleet.Condition == 0)
								{
									enemyFleets.RemoveAt(index3);
									if (Enumerable.Count<Fleet>(promotableFleets) > 0)
									{
										int index4 = UnityEngine.Random.Range(0, Enumerable.Count<Fleet>(promotableFleets));
										Fleet promotedFleet3 = Enumerable.ElementAt<Fleet>(promotableFleets, index4);
										promotableFleets.RemoveAt(index4);
										promotedFleetIds.Add(promotedFleet3.Id);
									}
								}
								hits--;
							}
						}
					}
					// All promotions from this shooter's hits are sent together in one message.
					if (promotedFleetIds.Count > 0)
					{
						GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiFleetPromoteFleets"), new object[]
						{
							promotedFleetIds
						});
					}
				}
			}
			// Active sides are counted again after the damage, with the same rules as before.
			activePlayers.Clear();
			if (planetSystem.hasBattleStation && planetSystem.battleStationHitPoints > 0 || (planetSystem.hasKineticShield && planetSystem.kineticShieldsHitPoints > 0))
			{
				activePlayers.Add(planetSystem.OwnerId);
			}
			foreach (KeyValuePair<ActorId, List<Fleet>> playerFleetsPair in fleetsByPlayer)
			{
				if (!activePlayers.Contains(playerFleetsPair.Key))
				{
					foreach (Fleet fleet in playerFleetsPair.Value)
					{
						if (fleet.Condition > 0 && !activePlayers.Contains(playerFleetsPair.Key))
						{
							activePlayers.Add(playerFleetsPair.Key);
							break;
						}
					}
				}
			}
			if (activePlayers.Count <= 1)
			{
				GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiBattleChangeSubPhase"), new object[]
				{
					this.Id,
					1
				});
			}
		}
	}

	/// <summary>
	/// Only valid on the master client. Retreat is allowed if any neighbouring system is neutral or
	/// owned by the player. In that case each of the player's fleets that is not already
	/// withdrawing starts withdrawing.
	/// </summary>
	public void OrderWithdrawFromBattle(ActorId playerId)
	{
		GalaxyAtWarClient.MasterClientAssertion();
		PlanetSystem planetSystem = GalaxyAtWarObject.GetById<PlanetSystem>(this.systemId);
		bool canRetreat = false;
		foreach (SpaceConnection connection in planetSystem.connections)
		{
			if (connection.to.OwnerId == ActorId.Neutral || connection.to.OwnerId == playerId)
			{
				canRetreat = true;
				break;
			}
		}
		if (canRetreat)
		{
			FleetGroup fleetGroup = planetSystem.fleetGroups[playerId];
			int[] fleets = fleetGroup.Fleets;
			for (int i = 0; i < fleets.Length; i++)
			{
				int id = fleets[i];
				Fleet fleet = GalaxyAtWarObject.GetById<Fleet>(id);
				if (!this.withdrawCounters.ContainsKey(fleet.Id))
				{
					GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit("MultiFleetBattleFleetWithdrawing"), new object[]
					{
						this.Id,
						fleet.Id
					});
				}
			}
			return;
		}
		Debug.Log("Retreat unavailable, no friendly / neutral system to retreat to.");
	}

	/// <summary>
	/// Starts a fleet's withdrawal at the full BattleWithdrawDuration and clears the fleet's
	/// displayed charge. A fleet that is already withdrawing is logged as an error and left
	/// unchanged.
	/// </summary>
	[NetExport]
	public static void MultiFleetBattleFleetWithdrawing(int battleId, int fleetId)
	{
		FleetBattle fleetBattle = GalaxyAtWarObject.GetById<FleetBattle>(battleId);
		if (fleetBattle.withdrawCounters.ContainsKey(fleetId))
		{
			Debug.LogError("Fleet " + fleetId + " is already withdrawing!");
			return;
		}
		fleetBattle.withdrawCounters.Add(fleetId, GalaxyAtWarRules.BattleWithdrawDuration);
		Fleet fleet = GalaxyAtWarObject.GetById<Fleet>(fleetId);
		fleet.chargeLevel = 0f;
		fleet.withdrawCounter = GalaxyAtWarRules.BattleWithdrawDuration;
	}

	/// <summary>
	/// Ends the withdrawal bookkeeping and lets the fleet leave the battle.
	/// </summary>
	[NetExport]
	public static void MultiFleetBattleFleetLeft(int battleId, int fleetId)
	{
		FleetBattle fleetBattle = GalaxyAtWarObject.GetById<FleetBattle>(battleId);
		if (fleetBattle.withdrawCounters.ContainsKey(fleetId))
		{
			fleetBattle.withdrawCounters.Remove(fleetId);
		}
		Fleet fleet = GalaxyAtWarObject.GetById<Fleet>(fleetId);
		fleet.Client_BattleLeft();
	}

	[NetExport]
	public static void MultiOrderLeaveBattle(ActorId playerId, int battleId)
	{
		FleetBattle fleetBattle = GalaxyAtWarObject.GetById<FleetBattle>(battleId);
		fleetBattle.OrderWithdrawFromBattle(playerId);
	}

	/// <summary>
	/// Lowers the fleet's condition and its charge by damage times
	/// BattleFleetShotChargeLevelReductionOnHit, clamped to the range 0 to the battle-fleet
	/// threshold. For example, damage 1 with a factor of 2 takes a charge of 5 down to 3. It also
	/// updates the analytics of both players, and on a kill counts the destroyed fleet by type.
	/// </summary>
	[NetExport]
	public static void MultiFleetApplyDamageAndReduceChargeLevel(int fleetId, int battleId, int damage, ActorId attackerId)
	{
		float maxChargeLevel = GalaxyAtWarRules.BattleFleetChargeLevelRequiredToShoot;
		Fleet fleet = GalaxyAtWarObject.GetById<Fleet>(fleetId);
		FleetBattle fleetBattle = GalaxyAtWarObject.GetById<FleetBattle>(battleId);
		if (fleet != null)
		{
			fleet.Condition -= damage;
			fleet.hitTimeStamp = GalaxyAtWarTimer.time;
			fleet.chargeLevel = Mathf.Clamp(fleet.chargeLevel - (float)damage * GalaxyAtWarRules.BattleFleetShotChargeLevelReductionOnHit, 0f, maxChargeLevel);
			GalaxyAtWarAnalytics.GetForActor(fleet.OwnerId).SpaceDamageReceived += damage;
			GalaxyAtWarAnalytics.GetForActor(attackerId).SpaceDamageDealt += damage;
			if (fleet.Condition == 0)
			{
				if (fleet.FleetType == EFleetType.Battle)
				{
					GalaxyAtWarAnalytics.GetForActor(attackerId).DestroyedBattleFleets++;
				}
				else if (fleet.FleetType == EFleetType.Invasion)
				{
					GalaxyAtWarAnalytics.GetForActor(attackerId).DestroyedInvasionFleets++;
				}
				else if (fleet.FleetType == EFleetType.Siege)
				{
					GalaxyAtWarAnalytics.GetForActor(attackerId).DestroyedSiegeFleets++;
				}
				PlanetSystem planetSystem = GalaxyAtWarObject.GetById<PlanetSystem>(fleetBattle.systemId);
				// Only the local player's own losses raise GameplayEvent_FleetLost.
				if (fleet.OwnerId == GalaxyAtWarClient.LocalHumanActorID && FleetBattle.GameplayEvent_FleetLost != null)
				{
					FleetBattle.GameplayEvent_FleetLost(planetSystem);
				}
			}
		}
		// The battle's own copy of the charge is reduced in the same way, so the next shot is
		// delayed.
		fleetBattle.chargeLevels[fleetId] = Mathf.Clamp(fleetBattle.chargeLevels[fleetId] - (float)damage * GalaxyAtWarRules.BattleFleetShotChargeLevelReductionOnHit, 0f, maxChargeLevel);
	}

	/// <summary>
	/// Damages the battle station and delays its next shot by cutting its charge, clamped to the
	/// station threshold. GameplayEvent_StationDestroyed is raised once its hit points are 0 or
	/// below.
	/// </summary>
	[NetExport]
	public static void MultiApplyDamageToOrbitalStation(int systemId, int battleId, int damage, ActorId attackerId)
	{
		float maxChargeLevel = GalaxyAtWarRules.PlanetSystemBattleStationChargeLevelRequiredToShoot;
		PlanetSystem planetSystem = GalaxyAtWarObject.GetById<PlanetSystem>(systemId);
		planetSystem.battleStationHitPoints -= damage;
		planetSystem.battleStationHitTimeStamp = GalaxyAtWarTimer.time;
		GalaxyAtWarAnalytics.GetForActor(planetSystem.OwnerId).SpaceDamageReceived += damage;
		GalaxyAtWarAnalytics.GetForActor(attackerId).SpaceDamageDealt += damage;
		FleetBattle fleetBattle = GalaxyAtWarObject.GetById<FleetBattle>(battleId);
		fleetBattle.chargeLevels[systemId] = Mathf.Clamp(fleetBattle.chargeLevels[systemId] - (float)damage * GalaxyAtWarRules.BattleFleetShotChargeLevelReductionOnHit, 0f, maxChargeLevel);
		if (planetSystem.battleStationHitPoints <= 0 && FleetBattle.GameplayEvent_StationDestroyed != null)
		{
			FleetBattle.GameplayEvent_StationDestroyed(planetSystem);
		}
	}

	/// <summary>
	/// Damages the kinetic shield, which has no charge. GameplayEvent_ShieldDestroyed is raised
	/// once its hit points are 0 or below.
	/// </summary>
	[NetExport]
	public static void MultiApplyDamageToKineticShields(int systemId, int battleId, int damage, ActorId attackerId)
	{
		PlanetSystem planetSystem = GalaxyAtWarObject.GetById<PlanetSystem>(systemId);
		planetSystem.kineticShieldsHitPoints -= damage;
		planetSystem.kineticShieldsHitTimeStamp = GalaxyAtWarTimer.time;
		GalaxyAtWarAnalytics.GetForActor(planetSystem.OwnerId).SpaceDamageReceived += damage;
		GalaxyAtWarAnalytics.GetForActor(attackerId).SpaceDamageDealt += damage;
		if (planetSystem.kineticShieldsHitPoints <= 0 && FleetBattle.GameplayEvent_ShieldDestroyed != null)
		{
			FleetBattle.GameplayEvent_ShieldDestroyed(planetSystem);
		}
	}

	[NetExport]
	public static void MultiStartBattle(int battleId, int systemId)
	{
		PlanetSystem planetSystem = GalaxyAtWarObject.GetById<PlanetSystem>(systemId);
		FleetBattle fleetBattle = FleetBattle.StartBattle(battleId, systemId);
		planetSystem.battleId = fleetBattle.Id;
		CollectorAchievements.OnBattle(battleId, true);
	}

	[NetExport]
	public static void MultiBattleChangeSubPhase(int battleId, int subPhase)
	{
		FleetBattle fleetBattle = GalaxyAtWarObject.GetById<FleetBattle>(battleId);
		fleetBattle.battleSubPhase = (FleetBattle.SubPhase)subPhase;
		fleetBattle.battleSubPhaseSwitchTime = GalaxyAtWarTimer.time;
	}

	[NetExport]
	public static void MultiBattleAddShots(int battleId, ArrayList shots)
	{
		FleetBattle fleetBattle = GalaxyAtWarObject.GetById<FleetBattle>(battleId);
		foreach (int current in shots)
		{
			Fleet fleet = GalaxyAtWarObject.GetById<Fleet>(current);
			fleetBattle.shotTimeStamps[fleet.OwnerId].Add(GalaxyAtWarTimer.time);
			fleetBattle.chargeLevels[fleet.Id] = 0f;
			fleet.chargeLevel = 0f;
		}
	}

	[NetExport]
	public static void MultiBattleAddStationShot(int battleId, int systemId)
	{
		FleetBattle fleetBattle = GalaxyAtWarObject.GetById<FleetBattle>(battleId);
		PlanetSystem planetSystem = GalaxyAtWarObject.GetById<PlanetSystem>(systemId);
		fleetBattle.shotTimeStamps[planetSystem.OwnerId].Add(GalaxyAtWarTimer.time);
		fleetBattle.chargeLevels[planetSystem.Id] = 0f;
	}

	[NetExport]
	public static void MultiBattleFinished(int battleId)
	{
		FleetBattle fleetBattle = GalaxyAtWarObject.GetById<FleetBattle>(battleId);
		PlanetSystem planetSystem = GalaxyAtWarObject.GetById<PlanetSystem>(fleetBattle.systemId);
		CollectorAchievements.OnBattle(battleId, false);
		if (FleetBattle.FeedbackBattleFinished != null)
		{
			FleetBattle.FeedbackBattleFinished(fleetBattle);
		}
		if (planetSystem.hasBattleStation && planetSystem.battleStationHitPoints == 0)
		{
			planetSystem.Client_DestroyBattleStation();
		}
		if (planetSystem.hasKineticShield && planetSystem.kineticShieldsHitPoints == 0)
		{
			planetSystem.Client_DestroyKineticShield();
		}
		foreach (KeyValuePair<ActorId, FleetGroup> fleetGroupPair in planetSystem.fleetGroups)
		{
			if (fleetBattle.playersInBattle.Contains(fleetGroupPair.Key))
			{
				foreach (int fleetId in fleetGroupPair.Value.Fleets)
				{
					Fleet fleet = GalaxyAtWarObject.GetById<Fleet>(fleetId);
					fleet.Client_BattleLeft();
				}
			}
		}
		if (fleetBattle.onFinished != null)
		{
			fleetBattle.onFinished();
		}
		fleetBattle.onFinished = null;
		planetSystem.battleId = -1;
		GalaxyAtWarObject.DeleteById<FleetBattle>(battleId);
	}

	/// <summary>
	/// Raised by StartBattle with the battle id.
	/// </summary>
	public static event Action<int> OnStarted;

	/// <summary>
	/// Invoked once by MultiBattleFinished and then cleared.
	/// </summary>
	public event Action onFinished;

	public static event Action<PlanetSystem> GameplayEvent_FleetLost;

	public static event Action<PlanetSystem> GameplayEvent_StationDestroyed;

	public static event Action<PlanetSystem> GameplayEvent_ShieldDestroyed;

	public static event Action<FleetBattle> FeedbackBattleFinished;

	/// <summary>
	/// The integer values 0 and 1 sent by MultiBattleChangeSubPhase map onto these members in
	/// order.
	/// </summary>
	public enum SubPhase
	{
		Fighting,
		Finishing
	}
}

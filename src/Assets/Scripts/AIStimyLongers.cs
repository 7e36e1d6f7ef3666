/*
 * Easy AI bot, registered with index 1 and key "easy_ai", that registers more moves than the
 * trivial bot, including defences, attacks, territory defence and a cheat fleet move. It splits
 * builds 20/80 between battle and invasion and ranks capture targets with the same cost formula.
 */
using UnityEngine;

[ArtifficialPlayer(1, "easy_ai")]
public class AIStimyLongers : AISimpleBot
{

	public AIStimyLongers(ActorId actorId) : base(actorId, "Easy AI")
	{
		RegisterAction(Move_CaptureSystem, 0);
		RegisterAction(Move_DestroySystem, 0);
		RegisterAction(Move_ReturnFleetsToHub, 5);
		RegisterAction(Move_ProduceFleets, 10);
		RegisterAction(Move_ProduceDefences, 180);
		// The cheat interval shrinks as the galaxy grows: 50 systems give 210, 100 give 105. With
		// no systems, the float division yields infinity rather than throwing.
		float timeStamp = 10500.0f / GalaxyAtWarCore.planetSystems.Count;
		RegisterAction(Cheat_CreateFleetMove, timeStamp);
		RegisterAction(Move_SendFleetsToDestroySystem, 2);
		RegisterAction(Move_SendFleetsToCaptureSystem, 7);
		RegisterAction(Move_AttackEnemyUnits, 20);
		RegisterAction(Move_DefendTerritory, 15);
	}

	/// <summary>
	/// Siege and any other type fall to the default of 0.
	/// </summary>
	protected override float GetFleetTypePercentage(EFleetType type)
	{
		switch (type)
		{
			case EFleetType.Battle:
				return 0.2f;
			case EFleetType.Invasion:
				return 0.8f;
			default:
				return 0f;
		}
	}

	protected override float CalculateSystemToCaptureCost(PlanetSystem system)
	{
		float cost = 1f + AIInterface.GetFleetCountNeededToDestroyDefendersInSystem(system, actorId);
		cost *= AIUtilities.CalculateTravelCostBetweenSystems(actorId, hubSystem, system);
		return cost * (1f + system.armies.Count * 0.3f);
	}
}

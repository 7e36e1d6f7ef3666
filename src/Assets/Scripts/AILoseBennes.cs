/*
 * Trivial AI bot, registered with index 0 and key "trivial_ai", that only builds invasion fleets
 * and ranks capture targets by defenders, distance from its hub and garrison size.
 */
using UnityEngine;

[ArtifficialPlayer(0, "trivial_ai")]
public class AILoseBennes : AISimpleBot
{

	public AILoseBennes(ActorId actorId) : base(actorId, "Trivial AI")
	{
		RegisterAction(Move_CaptureSystem, 0);
		RegisterAction(Move_DestroySystem, 0);
		RegisterAction(Move_ReturnFleetsToHub, 5);
		RegisterAction(Move_ProduceFleets, 10);
		RegisterAction(Move_CaptureSystem, 0);
		RegisterAction(Move_SendFleetsToCaptureSystem, 10);
	}

	protected override EFleetType SelectBuildFleetOrder()
	{
		return EFleetType.Invasion;
	}

	protected override float CalculateSystemToCaptureCost(PlanetSystem system)
	{
		float cost = 1f + AIInterface.GetFleetCountNeededToDestroyDefendersInSystem(system, actorId);
		cost *= AIUtilities.CalculateTravelCostBetweenSystems(actorId, hubSystem, system);
		// Example: 2 fleets needed, travel cost 3 and 2 stationed armies give (1+2)*3*(1+0.6) =
		// 14.4.
		return cost * (1f + system.armies.Count * 0.3f);
	}
}

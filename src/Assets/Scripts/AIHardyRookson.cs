/*
 * Sets up a bot by registering base-class actions, each paired with a number, in its constructor.
 * Only the number for the fleet-creation cheat depends on the galaxy, shrinking as the
 * planet-system count grows.
 */
using UnityEngine;

[ArtifficialPlayer(4, "expert_ai")]
public class AIHardyRookson : AISimpleBot
{

	public AIHardyRookson(ActorId actorId) : base(actorId, "Expert AI")
	{
		RegisterAction(Move_CaptureSystem, 0);
		RegisterAction(Move_DestroySystem, 0);
		RegisterAction(Move_ReturnFleetsToHub, 5);
		RegisterAction(Move_ProduceFleets, 10);
		RegisterAction(Move_ProduceDefences, 90);
		// With 50 systems this is 105. This is float division, so zero systems gives infinity
		// rather than an exception.
		float timeStamp = 5250.0f / GalaxyAtWarCore.planetSystems.Count;
		RegisterAction(Cheat_CreateFleetMove, timeStamp);
		RegisterAction(Move_SendFleetsToRepair, 2);
		RegisterAction(Move_SendFleetsToDestroySystem, 2);
		RegisterAction(Move_SendFleetsToCaptureSystem, 2);
		RegisterAction(Move_AttackEnemyUnits, 2);
		RegisterAction(Move_DefendTerritory, 3);
	}
}

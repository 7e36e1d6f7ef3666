/*
 * Registers the same eleven actions as the expert bot with larger numbers for repair,
 * destroy-system and attack moves; the cheat's number is 7000 divided by planet-system count.
 */
using UnityEngine;

[ArtifficialPlayer(3, "hard_ai")]
public class AIJerryCoopet : AISimpleBot
{

	public AIJerryCoopet(ActorId actorId) : base(actorId, "Hard AI")
	{
		RegisterAction(Move_CaptureSystem, 0);
		RegisterAction(Move_DestroySystem, 0);
		RegisterAction(Move_ReturnFleetsToHub, 5);
		RegisterAction(Move_ProduceFleets, 10);
		RegisterAction(Move_ProduceDefences, 90);
		// With 50 systems this gives 140, compared with 105 for the expert bot.
		float timeStamp = 7000.0f / GalaxyAtWarCore.planetSystems.Count;
		RegisterAction(Cheat_CreateFleetMove, timeStamp);
		RegisterAction(Move_SendFleetsToRepair, 5);
		RegisterAction(Move_SendFleetsToDestroySystem, 15);
		RegisterAction(Move_SendFleetsToCaptureSystem, 2);
		RegisterAction(Move_AttackEnemyUnits, 5);
		RegisterAction(Move_DefendTerritory, 3);
	}
}

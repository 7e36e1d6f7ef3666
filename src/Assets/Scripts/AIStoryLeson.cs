/*
 * Registers the other bots' actions except Move_SendFleetsToDestroySystem, using larger numbers,
 * and overrides the base class's fleet-type percentages.
 */
using UnityEngine;

[ArtifficialPlayer(2, "medium_ai")]
public class AIStoryLeson : AISimpleBot
{

	public AIStoryLeson(ActorId actorId) : base(actorId, "Medium AI")
	{
		RegisterAction(Move_CaptureSystem, 0);
		RegisterAction(Move_DestroySystem, 0);
		RegisterAction(Move_ReturnFleetsToHub, 5);
		RegisterAction(Move_ProduceFleets, 10);
		RegisterAction(Move_ProduceDefences, 90);
		// With 50 systems this gives 175, the largest of the three bots' values for this cheat.
		float timeStamp = 8750.0f / GalaxyAtWarCore.planetSystems.Count;
		RegisterAction(Cheat_CreateFleetMove, timeStamp);
		RegisterAction(Move_SendFleetsToRepair, 8);
		RegisterAction(Move_SendFleetsToCaptureSystem, 3);
		RegisterAction(Move_AttackEnemyUnits, 7);
		RegisterAction(Move_DefendTerritory, 7);
	}

	/// <summary>
	/// Battle and Invasion together make 1.0 (0.4 + 0.6); every other fleet type returns 0.
	/// </summary>
	protected override float GetFleetTypePercentage(EFleetType type)
	{
		switch (type)
		{
			case EFleetType.Battle:
				return 0.4f;
			case EFleetType.Invasion:
				return 0.6f;
			default:
				return 0f;
		}
	}
}

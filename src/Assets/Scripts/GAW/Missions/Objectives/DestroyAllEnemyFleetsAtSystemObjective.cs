/*
 * Succeeds once the stored system's fleet groups contain no key other than the local human actor.
 * It stays in progress while any other actor has a group there, and fails if the system is
 * missing.
 */
using System.Collections.Generic;

public class DestroyAllEnemyFleetsAtSystemObjective : ScenarioObjective
{
	protected int systemId;
	
	public DestroyAllEnemyFleetsAtSystemObjective(string name, int systemId)
		: base(name)
	{
		this.systemId = systemId;
	}

	public override ObjectiveResult Check()
	{
		PlanetSystem system = GalaxyAtWarObject.GetById<PlanetSystem>(systemId);
		if(system != null)
		{
			foreach (KeyValuePair<ActorId, FleetGroup> pair in system.fleetGroups)
			{
				if(pair.Key == GalaxyAtWarClient.LocalHumanActorID)
				{
					continue;
				}
				else
				{
					return ObjectiveResult.InProgress;
				}
			}

			return ObjectiveResult.Success;
		}

		return ObjectiveResult.Failure;
	}

	/// <summary>
	/// Matches only fleet ids in other actors' groups, so the system id itself and the player's own
	/// fleets are never in context.
	/// </summary>
	public override bool IsPresentInContext (int objectId)
	{
		PlanetSystem system = GalaxyAtWarObject.GetById<PlanetSystem>(systemId);
		if(system != null)
		{
			foreach (KeyValuePair<ActorId, FleetGroup> pair in system.fleetGroups)
			{
				if(pair.Key == GalaxyAtWarClient.LocalHumanActorID)
				{
					continue;
				}
				else
				{
					foreach (int id in pair.Value.Fleets)
					{
						if(id == objectId)
							return true;
					}
				}
			}
		}

		return false;
	}

}

/// <summary>
/// Counts armies produced in one system while the local human owns it, and succeeds once that count
/// reaches the target and the player still owns the system. The count lives in this object, so it
/// grows only through HandleArmyProducedInSystem calls and is never reset or reduced here.
/// </summary>
public class ConstructArmiesInSystemObjective : ScenarioObjective	
{
	protected int systemId;

	protected int constructed;
	protected int needed;

	public ConstructArmiesInSystemObjective(string name, int systemId, int needed)
		: base(name)
	{
		this.systemId = systemId;
		constructed = 0;
		this.needed = needed;
	}

	public override void HandleArmyProducedInSystem(PlanetSystem system, Army army)
	{
		if(system.Id == systemId && system.OwnerId == GalaxyAtWarClient.LocalHumanActorID)
		{
			constructed++;
		}
	}

	public override ObjectiveResult Check()
	{
		PlanetSystem system = GalaxyAtWarObject.GetById<PlanetSystem>(systemId);
		if(system == null)
			return ObjectiveResult.Failure;

		if(system.OwnerId == GalaxyAtWarClient.LocalHumanActorID && constructed >= needed)
			return ObjectiveResult.Success;

		return ObjectiveResult.InProgress;
	}

	public override bool IsPresentInContext(int objectId)
	{
		return systemId == objectId;
	}
}

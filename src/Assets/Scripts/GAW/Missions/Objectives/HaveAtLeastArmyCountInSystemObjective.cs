/// <summary>
/// Succeeds when the local human owns the stored system and it holds at least the required number
/// of armies. A missing system fails.
/// </summary>
public class HaveAtLeastArmyCountInSystemObjective : ScenarioObjective
{
	protected int armyCount;
	protected int systemId;

	public HaveAtLeastArmyCountInSystemObjective(string name, int armyCount, int systemId)
		: base(name)
	{
		this.armyCount = armyCount;
		this.systemId = systemId;
	}

	public override ObjectiveResult Check()
	{
		PlanetSystem system = GalaxyAtWarObject.GetById<PlanetSystem>(systemId);
		if(system == null)
			return ObjectiveResult.Failure;
		
		// While an invasion is set, the result stays in progress even if ownership and army count
		// already qualify.
		if(system.invasion != null)
			return ObjectiveResult.InProgress;

		if(system.OwnerId == GalaxyAtWarClient.LocalHumanActorID && 
			system.armies.Count >= armyCount )
			return ObjectiveResult.Success;
		
		return ObjectiveResult.InProgress;
	}

	public override bool IsPresentInContext(int objectId)
	{
		return systemId == objectId;
	}
}

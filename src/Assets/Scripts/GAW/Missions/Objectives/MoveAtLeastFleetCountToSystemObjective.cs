/// <summary>
/// Succeeds when the local human's fleet group in the stored system holds at least the required
/// count of fleets of a named type. A missing system fails, and having no group there keeps it in
/// progress.
/// </summary>
public class MoveAtLeastFleetCountToSystemObjective : ScenarioObjective
{
	protected string fleetType;
	protected int fleetCount;
	protected int systemId;

	public MoveAtLeastFleetCountToSystemObjective(string name, string fleetType, int fleetCount, int systemId)
		: base(name)
	{
		this.fleetType = fleetType;
		this.fleetCount = fleetCount;
		this.systemId = systemId;
	}

	public override ObjectiveResult Check()
	{
		PlanetSystem system = GalaxyAtWarObject.GetById<PlanetSystem>(systemId);
		if(system == null)
			return ObjectiveResult.Failure;
		
		if( system.fleetGroups.ContainsKey(GalaxyAtWarClient.LocalHumanActorID) == false )
			return ObjectiveResult.InProgress;
		
		FleetGroup fleetGroup = system.fleetGroups[GalaxyAtWarClient.LocalHumanActorID];
		EFleetType[] requiredTypes = null;
		// "battle", "siege" and "invasion" each pick one type, and any other string counts all
		// three. For example, with an unknown string, one battle fleet and one siege fleet meet a
		// count of two. A count of zero succeeds as soon as a group exists.
		switch (fleetType)
		{
		case "battle":
			requiredTypes = new EFleetType[] { EFleetType.Battle };
			break;
		case "siege":
			requiredTypes = new EFleetType[] { EFleetType.Siege };
			break;
		case "invasion":
			requiredTypes = new EFleetType[] { EFleetType.Invasion };
			break;
		default:
			requiredTypes = new EFleetType[] { EFleetType.Battle, EFleetType.Invasion, EFleetType.Siege };
			break;
		}

		if(fleetGroup.GetFleetsOfType(requiredTypes).Length >= fleetCount )
			return ObjectiveResult.Success;
		
		return ObjectiveResult.InProgress;
	}

	public override bool IsPresentInContext(int objectId)
	{
		return systemId == objectId;
	}
}

/// <summary>
/// Counts fleets produced in one system while the local human owns it, filtered by a type string.
/// It succeeds once the count reaches the target with the system still player-owned. A missing
/// system fails, and anything else stays in progress.
/// </summary>
public class ConstructFleetsInSystemObjective : ScenarioObjective	
{
	protected int systemId;

	protected string type;
	protected int constructed;
	protected int needed;
	
	public ConstructFleetsInSystemObjective(string name, int systemId, string fleetType, int needed)
		: base(name)
	{
		this.systemId = systemId;
		this.type = fleetType;
		this.constructed = 0;
		this.needed = needed;
	}

	public override void HandleFleetProducedInSystem(PlanetSystem system, Fleet fleet)
	{
		if(system.Id == systemId && system.OwnerId == GalaxyAtWarClient.LocalHumanActorID)
		{
			// The type string must match exactly: "any" counts every fleet and the three named
			// types count only fleets of that type. Any other string logs an error for each
			// produced fleet and never counts, so Check stays in progress.
			switch (type)
			{
			case "any":
				constructed++;
				break;
			case "battle":
				if (fleet.FleetType == EFleetType.Battle)
					constructed++;
				break;
			case "siege":
				if (fleet.FleetType == EFleetType.Siege)
					constructed++;
				break;
			case "invasion":
				if (fleet.FleetType == EFleetType.Invasion)
					constructed++;
				break;
			default:
				MCDebug.Logger.LogError<MissionsChannel>("ConstructFleetInSystemObjective: unknown fleet type: '" + type + "'.");
				break;
			}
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

/// <summary>
/// Counts how many of the local human's fleets of a named type in the stored system are selected in
/// the tactical view, and succeeds once that count reaches the target. A missing system fails, and
/// no player group there keeps it in progress.
/// </summary>
public class SelectAtLeastFleetCountAtSystemObjective : ScenarioObjective	
{
	protected int systemId;
	protected int fleetCount;
	protected string fleetType;

	public SelectAtLeastFleetCountAtSystemObjective(string name, string fleetType, int fleetCount, int systemId)
		: base(name)
	{
		this.systemId = systemId;
		this.fleetCount = fleetCount;
		this.fleetType = fleetType;
	}

	public override ObjectiveResult Check()
	{
		PlanetSystem system = GalaxyAtWarObject.GetById<PlanetSystem>(systemId);
		if(system == null)
			return ObjectiveResult.Failure;
		
		if(system.fleetGroups.ContainsKey(GalaxyAtWarClient.LocalHumanActorID) == false)
			return ObjectiveResult.InProgress;
		
		FleetGroup fleetGroup = system.fleetGroups[GalaxyAtWarClient.LocalHumanActorID];
		if(fleetGroup == null)
			return ObjectiveResult.InProgress;
		
		EFleetType[] requiredTypes = null;
		// Any string other than the three named types falls back to counting all three fleet
		// types.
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

		int selectedCount = 0;
		Fleet[] fleets = fleetGroup.GetFleetsOfType(requiredTypes);
		// Selection is read afresh on each call: three matching fleets with two selected meet a
		// count of two but not three, and deselecting drops back to in progress.
		foreach (Fleet fleet in fleets)
		{
			if( GalaxyAtWarTacticalView.IsFleetSelected(fleet.Id) )
				selectedCount ++;
		}

		if( selectedCount >= fleetCount )
			return ObjectiveResult.Success;
		
		return ObjectiveResult.InProgress;
	}

	public override bool IsPresentInContext(int objectId)
	{
		PlanetSystem system = GalaxyAtWarObject.GetById<PlanetSystem>(systemId);
		if(system != null && system.fleetGroups.ContainsKey(GalaxyAtWarClient.LocalHumanActorID))
		{
			FleetGroup fleetGroup = system.fleetGroups[GalaxyAtWarClient.LocalHumanActorID];
			// Both the player's fleet group id and the ids of its fleets count as in context, but
			// the system id itself does not.
			if(fleetGroup.Id == objectId)
				return true;
			
			foreach (int fleetId in fleetGroup.Fleets)
			{
				if(fleetId == objectId)
					return true;
			}
		}
		return false;
	}
}

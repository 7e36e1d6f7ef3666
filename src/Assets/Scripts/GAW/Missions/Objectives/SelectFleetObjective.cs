public class SelectFleetObjective : FleetObjectiveBase
{
	public SelectFleetObjective(string name, int fleetId)
		: base(name, fleetId)
	{
	}

	public override ObjectiveResult Check()
	{
		if(GalaxyAtWarObject.Exists<Fleet>(fleetId) == false)
			return ObjectiveResult.Failure;

		if(GalaxyAtWarTacticalView.IsFleetSelected(fleetId))
			return ObjectiveResult.Success;

		return ObjectiveResult.InProgress;
	}
}

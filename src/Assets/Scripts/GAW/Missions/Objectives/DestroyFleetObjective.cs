public class DestroyFleetObjective : FleetObjectiveBase
{
	public DestroyFleetObjective(string name, int fleetId)
		: base(name, fleetId)
	{
	}

	public override ObjectiveResult Check()
	{
		if(GalaxyAtWarObject.Exists<Fleet>(fleetId))
			return ObjectiveResult.InProgress;

		return ObjectiveResult.Success;
	}
}

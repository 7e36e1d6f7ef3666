/// <summary>
/// Reports success while the fleet with the stored id can still be looked up and failure once the
/// lookup returns null; it never matches any object in context.
/// </summary>
public class FleetIsAliveCheck : ScenarioObjective
{
	protected int fleetId;

	public FleetIsAliveCheck(string name, int fleetId)
		: base(name)
	{
		this.fleetId = fleetId;
	}

	public override ObjectiveResult Check()
	{
		Fleet fleet = GalaxyAtWarObject.GetById<Fleet>(fleetId);
		if(fleet == null)
			return ObjectiveResult.Failure;

		return ObjectiveResult.Success;
	}

	public override bool IsPresentInContext(int objectId)
	{
		return false;
	}
}

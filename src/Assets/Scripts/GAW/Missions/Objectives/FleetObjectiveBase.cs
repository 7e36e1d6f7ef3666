/// <summary>
/// A scenario objective bound to one fleet id, which counts as present in a context only when the
/// given object id equals that id.
/// </summary>
public class FleetObjectiveBase : ScenarioObjective
{
	protected int fleetId;

	public FleetObjectiveBase(string name, int fleetId)
		: base(name)
	{
		this.fleetId = fleetId;
	}

	public override bool IsPresentInContext(int objectId)
	{
		return fleetId == objectId;
	}
}

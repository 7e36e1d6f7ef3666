/// <summary>
/// Succeeds when the stored fleet's group has the stored system as its home system, fails once the
/// fleet can no longer be looked up, and otherwise stays in progress. Both ids count as in context.
/// </summary>
public class MoveFleetToSystemObjective : ScenarioObjective
{
	protected int fleetId;
	protected int systemId;
	
	public MoveFleetToSystemObjective(string name, int fleetId, int systemId)
		: base(name)
	{
		this.fleetId = fleetId;
		this.systemId = systemId;
	}

	public override ObjectiveResult Check()
	{
		Fleet fleet = GalaxyAtWarObject.GetById<Fleet>(fleetId);
		if(fleet == null)
			return ObjectiveResult.Failure;

		if( fleet.myFleetGroup.homeSystemId == systemId )
			return ObjectiveResult.Success;
		
		return ObjectiveResult.InProgress;
	}

	public override bool IsPresentInContext(int objectId)
	{
		return fleetId == objectId || systemId == objectId;
	}
}

/// <summary>
/// Stays in progress until the stored system's owner equals the actor given at construction, then
/// succeeds; it never reports failure and matches context only for that system id.
/// </summary>
public class CaptureSystemObjective : ScenarioObjective
{
	private int systemId;
	private ActorId desiredOwnerId;

	public CaptureSystemObjective(string name, int systemId, ActorId desiredOwnerId)
		: base(name)
	{
		this.systemId = systemId;
		this.desiredOwnerId = desiredOwnerId;
	}

	public override ObjectiveResult Check()
	{
		PlanetSystem system = GalaxyAtWarObject.GetById<PlanetSystem>(systemId);
		return system.OwnerId == desiredOwnerId ? ObjectiveResult.Success : ObjectiveResult.InProgress;
	}

	public override bool IsPresentInContext(int objectId)
	{
		return systemId == objectId;
	}
}

/// <summary>
/// Succeeds only while the stored system exists and is owned by the local human actor; a missing
/// system or any other owner gives failure, never in-progress.
/// </summary>
public class SystemOwnedByPlayerCheck : ScenarioObjective
{
	protected int systemId;

	public SystemOwnedByPlayerCheck(string name, int systemId)
		: base(name)
	{
		this.systemId = systemId;
	}

	public override ObjectiveResult Check()
	{
		PlanetSystem system = GalaxyAtWarObject.GetById<PlanetSystem>(systemId);
		if(system != null && system.OwnerId == GalaxyAtWarClient.LocalHumanActorID)
			return ObjectiveResult.Success;

		return ObjectiveResult.Failure;
	}

	public override bool IsPresentInContext(int objectId)
	{
		return objectId == systemId;
	}
}

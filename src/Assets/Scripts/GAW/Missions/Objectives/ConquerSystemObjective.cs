/// <summary>
/// Succeeds when the stored system's current class is zero or the local human actor owns it, and
/// otherwise stays in progress; it never reports failure.
/// </summary>
public class ConquerSystemObjective : ScenarioObjective
{
	private int systemId;

	public ConquerSystemObjective(string name, int systemId)
		: base(name)
	{
		this.systemId = systemId;
	}

	public override ObjectiveResult Check()
	{
		PlanetSystem system = GalaxyAtWarObject.GetById<PlanetSystem>(systemId);
		if (system.CurrentSystemClass == 0 || system.OwnerId == GalaxyAtWarClient.LocalHumanActorID)
			return ObjectiveResult.Success;

		return ObjectiveResult.InProgress;
	}

	public override bool IsPresentInContext(int objectId)
	{
		return systemId == objectId;
	}
}

/// <summary>
/// Stays in progress until the stored system's current class reaches zero, then succeeds; it never
/// reports failure and matches context only for that system id.
/// </summary>
public class DestroySystemObjective : ScenarioObjective
{
	private int systemId;

	public DestroySystemObjective(string name, int systemId)
		: base(name)
	{
		this.systemId = systemId;
	}

	public override ObjectiveResult Check()
	{
		PlanetSystem system = GalaxyAtWarObject.GetById<PlanetSystem>(systemId);
		return system.CurrentSystemClass == 0 ? ObjectiveResult.Success : ObjectiveResult.InProgress;
	}

	public override bool IsPresentInContext(int objectId)
	{
		return systemId == objectId;
	}
}

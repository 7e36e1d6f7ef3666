/// <summary>
/// Reports Success while the tactical view's single selection is the visualization registered under
/// the stored system id, and InProgress otherwise, so it never fails; it is present only in that
/// id's context.
/// </summary>
public class SelectSystemObjective : ScenarioObjective
{
	private int systemId;

	public SelectSystemObjective(string name, int systemId)
		: base(name)
	{
		this.systemId = systemId;
	}

	public override ObjectiveResult Check()
	{
		PlanetSystemVisualization visualization = Visualization.GetById<PlanetSystemVisualization>(systemId) as PlanetSystemVisualization;
		return GalaxyAtWarTacticalView.GetSingleSelection() == visualization ? ObjectiveResult.Success : ObjectiveResult.InProgress;
	}

	public override bool IsPresentInContext(int objectId)
	{
		return systemId == objectId;
	}
}

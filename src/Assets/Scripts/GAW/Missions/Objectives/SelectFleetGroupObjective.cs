/*
 * Succeeds when the tactical view's single selection is the stored fleet group, fails once that
 * group can no longer be looked up, and otherwise stays in progress.
 */
using UnityEngine;

public class SelectFleetGroupObjective : ScenarioObjective
{
	protected int fleetGroupId;

	public SelectFleetGroupObjective(string name, int fleetGroupId)
		: base(name)
	{
		this.fleetGroupId = fleetGroupId;
	}

	public override ObjectiveResult Check()
	{
		FleetGroup fleetGroup = GalaxyAtWarObject.GetById<FleetGroup>(fleetGroupId);
		if(fleetGroup == null)
			return ObjectiveResult.Failure;

		// A null selection, or one whose object id differs from the group id, leaves the objective
		// in progress.
		Visualization selected = GalaxyAtWarTacticalView.GetSingleSelection();
		if(selected != null && selected.ObjectId == fleetGroupId)
			return ObjectiveResult.Success;
		
		return ObjectiveResult.InProgress;
	}

	public override bool IsPresentInContext(int objectId)
	{
		return fleetGroupId == objectId;
	}
}

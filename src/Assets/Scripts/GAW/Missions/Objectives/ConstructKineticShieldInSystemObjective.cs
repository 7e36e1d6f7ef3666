/// <summary>
/// Succeeds when the local human owns the stored system and either a kinetic shield was reported
/// built there under their ownership or the system has one now. A missing system fails, and
/// anything else stays in progress.
/// </summary>
public class ConstructKineticShieldInSystemObjective : ScenarioObjective
{
	protected int systemId;
	
	protected bool constructed;
	
	public ConstructKineticShieldInSystemObjective(string name, int systemId)
		: base(name)
	{
		this.systemId = systemId;
		constructed = false;
	}
	
	public override void HandleKineticShieldsProducedInSystem(PlanetSystem system)
	{
		if(system.Id == systemId && system.OwnerId == GalaxyAtWarClient.LocalHumanActorID)
		{
			constructed = true;
		}
	}
	
	public override ObjectiveResult Check()
	{
		PlanetSystem system = GalaxyAtWarObject.GetById<PlanetSystem>(systemId);
		if(system == null)
			return ObjectiveResult.Failure;

		if(system.OwnerId == GalaxyAtWarClient.LocalHumanActorID)
		{
			// The flag keeps success even after the shield is gone, as long as ownership holds.
			if(constructed)
				return ObjectiveResult.Success;
			if(system.hasKineticShield)
				return ObjectiveResult.Success;
		}
		return ObjectiveResult.InProgress;
	}
	
	public override bool IsPresentInContext(int objectId)
	{
		return systemId == objectId;
	}
}

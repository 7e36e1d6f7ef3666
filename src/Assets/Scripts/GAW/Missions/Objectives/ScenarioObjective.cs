/// <summary>
/// Gives a mission objective a read-only name and no-op hooks: by default it is present in no
/// object context and ignores fleet, army, kinetic shield and battle station production.
/// </summary>
public class ScenarioObjective : MissionObjective
{
    public readonly string name = null;

    public ScenarioObjective(string name)
    {
        this.name = name;
    }

    public virtual bool IsPresentInContext(int objectId) { return false; }
    public virtual void HandleFleetProducedInSystem(PlanetSystem system, Fleet fleet) { }
    public virtual void HandleArmyProducedInSystem(PlanetSystem system, Army army) { }
    public virtual void HandleKineticShieldsProducedInSystem(PlanetSystem system) { }
    public virtual void HandleBattleStationProducedInSystem(PlanetSystem system) { }
}

public class MissionObjective : IObjective
{
	/*
	 * MissionObjective::Check() will fail by default, implementations should always override this behavior since user defined mission would fail otherwise.
	 */
	public virtual ObjectiveResult Check() { return ObjectiveResult.Failure; }

    public virtual string GetCaption() { return string.Empty; }
    public virtual string GetDescription() { return string.Empty; }
	public virtual string GetStatus() { return string.Empty; }

    public virtual bool GetNeedsUserInput() { return false; }
    public virtual void HandleUserInput() { }
}

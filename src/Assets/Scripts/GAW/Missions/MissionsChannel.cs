/// <summary>
/// Derives from MCDebug.LoggerChannel without adding members; its constructor only calls the base
/// constructor.
/// </summary>
public class MissionsChannel : MCDebug.LoggerChannel
{
	public MissionsChannel()
		: base()
	{
	}

}

/*
 * A named command with string attributes plus sub-command id, delay and state.
 */
using System.Linq;

public class ScenarioCommand
{
	public string name;
	public string[] attr;
	public int subCommandId = -1;
	public float subCommandDelay = 0f;
	public CommandState subCommandState = CommandState.NeverProcessed;

	public ScenarioCommand(string _id, string[] _attr)
	{
		name = _id;
		// Null and empty attributes are dropped; a null array makes Where throw.
		attr = _attr.Where(s => !string.IsNullOrEmpty(s)).ToArray();
	}

	public ScenarioCommand()
	{
		
	}
}

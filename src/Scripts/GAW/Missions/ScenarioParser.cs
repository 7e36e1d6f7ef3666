/*
 * Turns rows of string tokens into commands, taking the first token as the name and the rest as
 * attributes.
 */
using System.Linq;

public class Scenario
{
	public ScenarioCommand[] scenario;
	public ScenarioCommand[] subScenario;

	public Scenario()
	{
	}

	public void Parse(string[][] text)
	{
		scenario = new ScenarioCommand[text.Length];
		// Sized like scenario, but Parse leaves every element null.
		subScenario = new ScenarioCommand[text.Length];
		for (int i = 0; i < text.Length; i++)
		{
			string[] line = text[i];

			int parserPosition = 0;

			scenario[i] = new ScenarioCommand();
			// An empty row makes this index throw.
			scenario[i].name = line[parserPosition];
			// Unlike the two-argument constructor, empty tokens are kept here.
			scenario[i].attr = line.Skip(1).ToArray();
		}
	}
}

using System.Collections.Generic;

/// <summary>
/// The running scenario's state: the goals begun and finished, and the fleets and fleet groups picked by alias.
/// </summary>
public class ScenarioDataSet
{
    public Stack<MissionGoal> goalStack = new Stack<MissionGoal>();
    public Stack<MissionGoal> finishedGoals = new Stack<MissionGoal>();

    public Dictionary<string, int> fleets = new Dictionary<string, int>();
    public Dictionary<string, int> fleetGroups = new Dictionary<string, int>();

    /// <summary>
    /// The innermost goal begun and not finished yet, or null.
    /// </summary>
    public MissionGoal CurrentGoal
    {
        get {
            return goalStack.Count > 0 ? goalStack.Peek() : null;
        }
    }

    public int getFleetID(string alias)
    {
        int id;
        return fleets.TryGetValue(alias, out id) ? id : -1;
    }

    public int getFleetGroupID(string alias)
    {
        int id;
        return fleetGroups.TryGetValue(alias, out id) ? id : -1;
    }
}

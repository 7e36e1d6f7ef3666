using System;
using System.Collections.Generic;

/// <summary>
/// A goal begun by BeginGoal: its objectives and timers. Caption and description are Loc keys,
/// localized by ObjectivesUI and TutorialPopup. Timers count seconds in the goal; 0 means not set.
/// </summary>
public class MissionGoal : IObjective
{
    public string type;
    public string shortName;
    public string description;
    public bool needsUserInput;
    public List<ScenarioObjective> objectives = new List<ScenarioObjective>();
    public float timeInGoal;
    public Dictionary<string, int> scheduledSignals = new Dictionary<string, int>();

    public int accomplishInTime;
    public int accomplishAndDontFailTime;
    public int checkInTime;

    #region Timers

    public bool IsAccomplishTimerExceeded()
    {
        return accomplishInTime > 0 && timeInGoal > accomplishInTime;
    }

    public bool IsAccomplishAndDontFailTimerSet()
    {
        return accomplishAndDontFailTime > 0;
    }

    public bool IsAccomplishAndDontFailTimerExceeded()
    {
        return IsAccomplishAndDontFailTimerSet() && timeInGoal > accomplishAndDontFailTime;
    }

    public bool IsCheckAfterTimeSet()
    {
        return checkInTime > 0;
    }

    public bool HasCheckAfterTimeElapsed()
    {
        return IsCheckAfterTimeSet() && timeInGoal >= checkInTime;
    }

    #endregion

    #region IObjective

    public ObjectiveResult Check()
    {
        ObjectiveResult result = ObjectiveResult.Success;
        foreach (var objective in objectives)
        {
            ObjectiveResult check = objective.Check();
            if (check == ObjectiveResult.Failure)
                return ObjectiveResult.Failure;
            if (check == ObjectiveResult.InProgress)
                result = ObjectiveResult.InProgress;
        }
        return result;
    }

    public string GetCaption()
    {
        return shortName;
    }

    public string GetDescription()
    {
        return description ?? string.Empty;
    }

    /// <summary>
    /// The time left on the goal's timer, or null when the goal has none.
    /// </summary>
    public string GetStatus()
    {
        int timer = accomplishInTime > 0 ? accomplishInTime : (accomplishAndDontFailTime > 0 ? accomplishAndDontFailTime : checkInTime);
        if (timer <= 0)
            return null;

        TimeSpan timeLeft = TimeSpan.FromSeconds(Math.Max(0, (int)(timer - timeInGoal)));
        return string.Format(Loc.get("time_remaining") + " {0:m\\:ss}", timeLeft);
    }

    public bool GetNeedsUserInput()
    {
        return needsUserInput;
    }

    public void HandleUserInput()
    {
        needsUserInput = false;
    }

    #endregion
}

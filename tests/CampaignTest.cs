using System.Collections;
using System.Linq;
using Xunit;

/// <summary>The campaign played through the start: the mission list, the briefing, the game; helpers to read the
/// mission's state and to give the orders the panels give.</summary>
public abstract class CampaignTest : GameTest
{
    /// <summary>Frames until the screen shows the text (a label or a button), for at most that many seconds.</summary>
    protected bool UntilShown(string text, float seconds) => Until(() => Game.Screen().Any(l => l.Contains("\"" + text + "\"")), seconds);

    /// <summary>The profile has finished the missions before this one, as the result screen records them.</summary>
    protected static void Finished(int missions)
    {
        for (int i = 0; i < missions; i++) ProfilesManager.GetActiveProfile().SetMissionFinished(MissionStorage.GetMissionByIndex(i).name, 0);
        ProfilesManager.SaveProfiles();
    }

    /// <summary>From the main menu: Missions, the mission, Start game, then Proceed on the briefing.</summary>
    protected void Play(string mission)
    {
        Do("click Missions", "click " + mission, "click Start game", "click Proceed");
        Assert.True(UntilShown("Menu", 10), UnityEngine.StandIn.Engine.Exceptions.LastOrDefault() + "\n" + Screen());
        Do("wait 1");  // the briefing slides out
    }

    protected static void Move(PlanetSystem from, PlanetSystem to, params Fleet[] fleets)
    {
        LogisticsManager.FindPathBetween(from.Id, to.Id, Me, SafetyFlags.AvoidNothing, false, out int[] path, out float _);
        Order("MultiOrderMoveFleetsDockedToSystemToAnotherSystem", Me, from.Id, to.Id, new ArrayList(fleets.Select(f => f.Id).ToArray()), new ArrayList(path));
    }

    protected static void Invade(PlanetSystem at, params Fleet[] fleets) =>
        Order("MultiOrderStartInvasion", Me, at.Id, new ArrayList(fleets.Select(f => f.Id).ToArray()));

    protected static void Produce(PlanetSystem at, ProductionTask.ProductionType what) =>
        Order("MultiOrderPlanetSystemScheduleProduction", Me, at.Id, (int)what);
}

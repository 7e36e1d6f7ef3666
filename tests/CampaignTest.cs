using System;
using System.Collections;
using System.Linq;
using SpaceCom.Host;
using Xunit;

/// <summary>The campaign played through the start: the mission list, the briefing, the game; helpers to read the
/// mission's state and to give the orders the panels give.</summary>
public abstract class CampaignTest : GameTest
{
    protected static ActorId Me => GalaxyAtWarClient.LocalHumanActorID;
    protected static ActorId Foe => GalaxyAtWarClient.Instance.Actors.Keys.First(a => a != ActorId.Neutral && a != Me);
    protected static PlanetSystem Sys(string name) => GalaxyAtWarCore.planetSystems.Single(s => s.name == name);
    protected static FleetGroup Group(PlanetSystem s, ActorId owner) => s.fleetGroups.TryGetValue(owner, out var g) ? g : null;
    protected static Fleet[] Fleets(PlanetSystem s, ActorId owner, EFleetType type) =>
        (Group(s, owner)?.GetFleets() ?? new Fleet[0]).Where(f => f.FleetType == type).ToArray();

    /// <summary>Frames until the condition holds, for at most that many seconds of game time (and as many frames, the
    /// game's clock stopping on the result screen).</summary>
    protected bool Until(Func<bool> condition, float seconds)
    {
        float end = GalaxyAtWarTimer.time + seconds;
        for (int i = 0; !condition() && GalaxyAtWarTimer.time < end && i < seconds / Session.Step && !Game.Ended; i++) Game.Frames(1);
        return condition();
    }

    /// <summary>Frames until the screen shows the text (a label or a button), at most that many seconds of real frames.</summary>
    protected bool UntilShown(string text, float seconds)
    {
        for (int i = 0; i < seconds * 30 && !Game.Ended; i++, Game.Frames(1))
            if (Game.Screen().Any(l => l.Contains("\"" + text + "\""))) return true;
        return false;
    }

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

    /// <summary>An order to the master, as the panels send it.</summary>
    protected static void Order(string message, params object[] args) =>
        GalaxyAtWarClient.Instance.SendMultiMessage(GalaxyAtWarClient.MasterClientId, Utilities.Hash64bit(message), args);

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

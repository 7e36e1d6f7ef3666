using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using SpaceCom.Host;
using Xunit;

// One Session of the game runs at a time in a process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A test that plays the game through the start, as a player does, with a data folder of its own.</summary>
public abstract class GameTest : IDisposable
{
    protected readonly string DataFolder = Path.Combine(Path.GetTempPath(), "spacecom-test-" + Guid.NewGuid().ToString("N"));
    protected Session Game;

    protected GameTest()
    {
        Directory.CreateDirectory(DataFolder);
        Environment.SetEnvironmentVariable("SPACECOM_DATA", DataFolder);
        Game = new Session();
        Game.Start();
        UnityEngine.Random.seed = 1;  // the same maps, sides and rolls at every run
    }

    /// <summary>Runs the commands, one a line; fails on a command the start refuses.</summary>
    protected void Do(params string[] commands)
    {
        foreach (string command in commands)
        {
            var answer = Game.Run(command);
            Assert.False(answer.Any(l => l.StartsWith("error:")), command + ": " + string.Join("\n", answer));
        }
    }

    protected string Screen() => string.Join("\n", Game.Screen());

    protected bool Shows(string kind, string text) => Game.Screen().Any(l => l.StartsWith(kind + " \"" + text + "\""));

    /// <summary>Frames until the condition holds, for at most that many seconds (game time runs at the frames' pace).</summary>
    protected bool Until(Func<bool> condition, float seconds)
    {
        for (int i = 0; i < seconds / Session.Step && !condition() && !Game.Ended; i++) Game.Frames(1);
        return condition();
    }

    /// <summary>Ends this run of the game and starts a new one on the same data folder.</summary>
    protected void Restart()
    {
        Game.Dispose();
        Game = new Session();
        Game.Start();
    }

    /// <summary>The rect of a control listed by the screen (kind "text" x,y wxh).</summary>
    protected static (float x, float y, float w, float h) Rect(string line)
    {
        var parts = line.Substring(line.LastIndexOf('"') + 2).Split(' ');
        var at = parts[0].Split(',');
        var size = parts[1].Split('x');
        return (float.Parse(at[0], CultureInfo.InvariantCulture), float.Parse(at[1], CultureInfo.InvariantCulture),
            float.Parse(size[0], CultureInfo.InvariantCulture), float.Parse(size[1], CultureInfo.InvariantCulture));
    }

    protected static ActorId Me => GalaxyAtWarClient.LocalHumanActorID;
    protected static ActorId Foe => GalaxyAtWarClient.Instance.Actors.Keys.First(a => a != ActorId.Neutral && a != Me);
    protected static GalaxyAtWarActor Actor(ActorId id) => GalaxyAtWarClient.Instance.GetActorById(id);
    protected static PlanetSystem Sys(string name) => GalaxyAtWarCore.planetSystems.Single(s => s.name == name);
    protected static FleetGroup Group(PlanetSystem s, ActorId owner) => s.fleetGroups.TryGetValue(owner, out var g) ? g : null;
    protected static Fleet[] Fleets(PlanetSystem s, ActorId owner) => Group(s, owner)?.GetFleets() ?? new Fleet[0];
    protected static Fleet[] Fleets(PlanetSystem s, ActorId owner, EFleetType type) => Fleets(s, owner).Where(f => f.FleetType == type).ToArray();

    protected static void Broadcast(string message, params object[] args) =>
        GalaxyAtWarClient.Instance.BroadcastMultiMessage(Utilities.Hash64bit(message), args);

    /// <summary>An order to the master, as the panels send it.</summary>
    protected static void Order(string message, params object[] args) =>
        GalaxyAtWarClient.Instance.SendMultiMessage(GalaxyAtWarClient.MasterClientId, Utilities.Hash64bit(message), args);

    /// <summary>New fleets docked at a system, made as a finished production or an opponent behaviour makes them.</summary>
    protected static ArrayList Give(ActorId owner, PlanetSystem at, EFleetType type, int count)
    {
        var ids = new ArrayList();
        for (int i = 0; i < count; i++)
        {
            int id = GalaxyAtWarObject.GetNextId<Fleet>();
            Broadcast("MultiCreate" + type + "Fleet", id, GalaxyAtWarObject.GenerateName<Fleet>(), 1, owner);
            ids.Add(id);
        }
        at.MasterClient_AddFleets(ids);
        return ids;
    }

    public virtual void Dispose()
    {
        Game.Dispose();
        try { Directory.Delete(DataFolder, true); } catch (IOException) { }
    }
}

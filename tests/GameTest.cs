using System;
using System.Collections.Generic;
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

    public virtual void Dispose()
    {
        Game.Dispose();
        try { Directory.Delete(DataFolder, true); } catch (IOException) { }
    }
}

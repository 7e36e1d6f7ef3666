using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

/// <summary>A test of online play: the game-server stand-in and other games run as child processes beside the game
/// in this process; all of them are ended in Dispose.</summary>
public abstract class NetTest : GameTest
{
    // tests/bin/<configuration>/<framework>: the start is built beside the tests, the server stand-in in its own folder.
    static readonly DirectoryInfo Output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
    static readonly string ServerDll = Path.Combine(Output.Parent.Parent.Parent.Parent.FullName, "stubs", "PhotonServer", "bin",
        Output.Parent.Name, Output.Name, "PhotonServer.dll");

    readonly List<Process> children = new List<Process>();
    readonly List<GameProcess> games = new List<GameProcess>();
    protected readonly int ServerPort = FreePort();

    protected NetTest()
    {
        Environment.SetEnvironmentVariable("SPACECOM_SERVER", "localhost:" + ServerPort);
    }

    protected static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    protected Process StartServer()
    {
        var server = Process.Start(new ProcessStartInfo("dotnet", "\"" + ServerDll + "\" " + ServerPort) { RedirectStandardOutput = true });
        children.Add(server);
        Assert.StartsWith("PhotonServer listening", server.StandardOutput.ReadLine());
        return server;
    }

    protected GameProcess StartGame(string steamName, params (string key, string value)[] settings)
    {
        var game = new GameProcess(Path.Combine(Output.FullName, "spacecom.dll"), steamName, ServerPort, settings);
        games.Add(game);
        return game;
    }

    /// <summary>Runs this game and the given ones a tenth of a second at a time, in step, until the condition holds.
    /// Game time runs at most ten times as fast as real time, so that a message on its way over the network does
    /// not leave a game waiting for it long enough to give up (the games' timeouts are in game time).</summary>
    protected void Until(Func<bool> condition, string what, params GameProcess[] others) => Until(condition, what, true, others);

    /// <summary>The same, with this game held still: only the given ones run.</summary>
    protected void UntilOthers(Func<bool> condition, string what, params GameProcess[] others) => Until(condition, what, false, others);

    void Until(Func<bool> condition, string what, bool runThis, GameProcess[] others)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(clock.Elapsed.TotalSeconds < 30, "never: " + what + "\n" + Screen() + string.Concat(others.Select(o => "\n---- " + o.Name + "\n" + o.Screen())));
            if (runThis) Do("wait 0.1");
            foreach (var other in others) other.Do("wait 0.1");
            Thread.Sleep(10);
        }
    }

    protected bool ScreenHas(string text) => Screen().Contains(text);

    public override void Dispose()
    {
        foreach (var game in games) game.Dispose();
        foreach (var child in children)
        {
            try { child.Kill(true); child.WaitForExit(5000); } catch (InvalidOperationException) { }
            child.Dispose();
        }
        Environment.SetEnvironmentVariable("SPACECOM_SERVER", null);
        base.Dispose();
    }
}

/// <summary>Another game: the start as a child process with a data folder, Steam name and debug build of its own,
/// driven through its input and output as a player types commands.</summary>
public sealed class GameProcess : IDisposable
{
    readonly Process process;
    readonly BlockingCollection<string> output = new BlockingCollection<string>();
    public readonly string Name, DataFolder = Path.Combine(Path.GetTempPath(), "spacecom-test-" + Guid.NewGuid().ToString("N"));

    public GameProcess(string startDll, string steamName, int serverPort, (string key, string value)[] settings)
    {
        Name = steamName;
        Directory.CreateDirectory(DataFolder);
        var info = new ProcessStartInfo("dotnet", "\"" + startDll + "\"")
        {
            WorkingDirectory = DataFolder, RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
        };
        info.Environment["SPACECOM_DATA"] = DataFolder;
        info.Environment["SPACECOM_LOG"] = LogFile;
        info.Environment["SPACECOM_STEAM_NAME"] = steamName;
        info.Environment["SPACECOM_DEBUG_BUILD"] = "1";  // lets several copies run at once
        info.Environment["SPACECOM_SERVER"] = "localhost:" + serverPort;
        foreach (var (key, value) in settings) info.Environment[key] = value;
        process = Process.Start(info);
        process.OutputDataReceived += (_, e) => { if (e.Data != null) output.Add(e.Data); else output.CompleteAdding(); };
        process.BeginOutputReadLine();
    }

    public string LogFile => Path.Combine(DataFolder, "log.txt");

    public string Log()
    {
        using var reader = new StreamReader(new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return reader.ReadToEnd();
    }

    /// <summary>Runs the commands; answers their output lines, once the game has run them all (an unknown command,
    /// sent last, marks the end: the start answers it with its usage). Fails on a command the start refuses.</summary>
    public IReadOnlyList<string> Do(params string[] commands)
    {
        foreach (string command in commands) process.StandardInput.WriteLine(command);
        process.StandardInput.WriteLine("?");
        process.StandardInput.Flush();
        var answer = new List<string>();
        while (true)
        {
            Assert.True(output.TryTake(out string line, 60000), Name + " did not answer " + string.Join(", ", commands));
            if (line.StartsWith("error: usage")) return answer;
            Assert.False(line.StartsWith("error:"), Name + ": " + line);
            answer.Add(line);
        }
    }

    public string Screen() => string.Join("\n", Do("screen"));

    public bool Shows(string kind, string text) => Do("screen").Any(l => l.StartsWith(kind + " \"" + text + "\""));

    public void Dispose()
    {
        try { process.Kill(true); process.WaitForExit(5000); } catch (InvalidOperationException) { }
        process.Dispose();
        try { Directory.Delete(DataFolder, true); } catch (IOException) { }
    }
}

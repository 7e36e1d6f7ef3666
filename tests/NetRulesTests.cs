using System.IO;
using System.Linq;
using UnityEngine.StandIn;
using Xunit;

public class NetRulesTests : NetTest
{
    // What this game logs (its writes are synchronised on the writer).
    readonly StringWriter logged = new StringWriter();
    readonly TextWriter log;

    public NetRulesTests() => Engine.Log = log = TextWriter.Synchronized(logged);

    string Logged()
    {
        lock (log) return logged.ToString();
    }

    // Alice hosts and Bob plays; this game, a third player in the room, becomes a spectator when the host picks a
    // two-player map, and joins the game once it runs: it gets the game through MultiGameSetup, holds back the
    // broadcasts that come after it (its readiness is below their filter) and runs them once the host flushes them.
    [Fact]
    public void ASpectatorJoinsARunningGameFromItsSnapshotAndRunsTheHeldBackBroadcastsAfterTheFlush()
    {
        StartServer();
        var alice = StartGame("Alice");
        var bob = StartGame("Bob");
        Do("click Multiplayer");
        alice.Do("click Multiplayer");
        bob.Do("click Multiplayer");
        Until(() => alice.Shows("Button", "New game") && bob.Shows("Button", "New game") && Shows("Button", "New game"), "the lobby", alice, bob);
        alice.Do("click New game", "wait 3", "type Alpha Base", "key Return");
        Until(() => bob.Shows("Label", "Alpha Base") && Shows("Label", "Alpha Base"), "the room in the lobby", alice, bob);
        bob.Do("click Alpha Base");
        Until(() => alice.Screen().Contains("Player Bob has joined"), "Bob in the room", alice, bob);
        Do("click Alpha Base");
        Until(() => alice.Screen().Contains("Player Commander has joined") && Shows("Label", "Room name: Alpha Base"), "this game in the room", alice, bob);
        alice.Do("click Change map", "wait 2", "click Duel", "click Apply");
        Until(() => GalaxyAtWarClient.IsSpectator && Shows("Label", "Spectator") && bob.Shows("Label", "Duel"), "this game a spectator", alice, bob);
        bob.Do("click Ready");
        Until(() => alice.Shows("Toggle", "Start game"), "start allowed", alice, bob);
        alice.Do("click Start game");

        // Alice and Bob play; this game is held still. At the start each camera shows its player's home system.
        UntilOthers(() => alice.Screen().Contains("ms [Host]") && bob.Screen().Contains("ms [Client]"), "Alice and Bob in game", alice, bob);
        string aliceHome = SystemAt(alice, "512,384"), bobHome = SystemAt(bob, "512,384");
        alice.Do("wait 3");
        bob.Do("wait 3");

        // This game loads the level; the host sends it the game as it is.
        Until(() => GalaxyAtWarClient.ReadinessState == ReadinessState.LevelLoaded, "the level loaded");
        int me = GalaxyAtWarClient.Instance.LocalPlayer.ID;
        UntilOthers(() => alice.Log().Contains("Sending RPC event to player " + me + ": MultiGameSetup"), "the snapshot sent", alice, bob);

        // Then Alice sends her fleet from her home to the nearest system: the host runs the broadcast at once.
        var screen = alice.Do("screen");
        string group = screen.First(l => l.StartsWith("FleetGroup "));
        string target = screen.Where(l => l.StartsWith("PlanetSystem ") && Name(l) != aliceHome)
            .OrderBy(l => Distance(At(l), (512, 384))).First();
        alice.Do("click " + At(group).x + " " + At(group).y, "rclick " + At(target).x + " " + At(target).y, "wait 0.2");
        Assert.Contains("Broadcasting RPC event MultiFleetGroupStartMovement", alice.Log());
        Assert.DoesNotContain(group, alice.Do("screen"));

        // This game builds the map from the snapshot, and holds the broadcast back: its fleet is still at home.
        Until(() => Logged().Contains("Method MultiFleetGroupStartMovement not allowed to invoke due to filterLevel"), "the broadcast held back");
        Assert.Equal(ReadinessState.MapCreated, GalaxyAtWarClient.ReadinessState);
        var duel = MapStorage.StandardMapInfos.Single(m => m.name == "Duel");
        Assert.Equal(duel.verts.Select(v => v.name).OrderBy(n => n), GalaxyAtWarCore.planetSystems.Select(s => s.name).OrderBy(n => n));
        Assert.Equal("Alice", Owner(aliceHome));
        Assert.Equal("Bob", Owner(bobHome));
        FleetGroup fleet = Sys(aliceHome).fleetGroups.Values.Single();
        Assert.Equal(Sys(aliceHome).Id, fleet.homeSystemId);

        // The host answers the spectator's readiness with MultiGameInProgressJoined: the held-back broadcast runs.
        UntilOthers(() => alice.Log().Contains("Sending RPC event to player " + me + ": MultiGameInProgressJoined"), "the host's go", alice, bob);
        Until(() => GalaxyAtWarClient.ReadinessState == ReadinessState.GameStarted, "the game joined");
        Assert.Equal(-1, fleet.homeSystemId);
        Assert.Equal(Sys(Name(target)).Id, (int)fleet.travelPath[fleet.travelPath.Count - 1]);
        Assert.Equal(new[] { "Alice", "Bob" }, GalaxyAtWarClient.Instance.Actors.Values.Where(a => a.IsHuman).Select(a => a.Name).OrderBy(n => n));

        // And it watches the game on, past the players' screen; watching stakes none of its rating.
        Until(() => ScreenHas("ms [Client]"), "the spectator in game", alice, bob);
        Assert.Equal(1200, ProfilesManager.GetActiveProfile().MultiplayerRating);
    }

    static string Owner(string system) => GalaxyAtWarClient.Instance.GetActorById(Sys(system).OwnerId).Name;

    static string SystemAt(GameProcess game, string at) => Name(game.Do("screen").Single(l => l.StartsWith("PlanetSystem ") && l.EndsWith(" " + at)));

    static string Name(string line) => line.Split('"')[1];

    static (int x, int y) At(string line)
    {
        var xy = line.Substring(line.LastIndexOf(' ') + 1).Split(',');
        return (int.Parse(xy[0]), int.Parse(xy[1]));
    }

    static double Distance((int x, int y) a, (int x, int y) b) => System.Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));

    public override void Dispose()
    {
        Engine.Log = null;
        base.Dispose();
    }
}

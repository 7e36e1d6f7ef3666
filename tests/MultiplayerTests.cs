using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Xunit;

public class MultiplayerTests : NetTest
{
    // Two games against one server: this one hosts (Steam name Commander), Bob plays from a second process.
    [Fact]
    public void TwoGamesMeetInTheLobbyPlayAnOnlineGameAndRateIt()
    {
        using var analytics = new AnalyticsListener();
        var hosts = ("SPACECOM_HOSTS", "analytics.example=127.0.0.1:" + analytics.Port);
        Environment.SetEnvironmentVariable(hosts.Item1, hosts.Item2);
        StartServer();
        var bob = StartGame("Bob", hosts);

        // Both connect and reach the lobby; this game creates a room.
        Do("click Multiplayer");
        bob.Do("click Multiplayer");
        Until(() => Shows("Button", "New game") && bob.Shows("Button", "New game"), "both in the lobby", bob);
        Do("click New game", "wait 3", "type Alpha Base", "key Return");
        Until(() => Shows("Label", "Room name: Alpha Base"), "the room", bob);

        // Bob's lobby lists it with its map and players; the search box filters the list by name, whatever the case.
        Until(() => bob.Shows("Label", "Alpha Base") && bob.Shows("Label", "Crossroads") && bob.Shows("Label", "1/4 players"), "the room in Bob's lobby", bob);
        bob.Do("type ALPHAX", "wait 1.2");
        Assert.False(bob.Shows("Label", "Alpha Base"));
        bob.Do("key Backspace", "wait 1.2");
        Assert.True(bob.Shows("Label", "Alpha Base"), bob.Screen());

        // Bob joins: each sees the other in the room.
        bob.Do("click Alpha Base");
        Until(() => ScreenHas("Player Bob has joined the game.") && bob.Shows("Label", "Room name: Alpha Base") && bob.Shows("Label", "Commander"), "Bob in the room", bob);

        // The host adds an AI and raises its difficulty (the arrow right of its slot): Bob's room shows it.
        Do("click Add AI", "wait 0.5");
        var arrow = Game.Screen().Where(l => l.StartsWith("Button \"\" ")).Select(Rect).OrderBy(r => r.x).Last();
        Do("click " + (arrow.x + arrow.w / 2) + " " + (arrow.y + arrow.h / 2), "wait 0.5");
        Until(() => bob.Shows("Label", "Easy AI"), "the AI slot in Bob's room", bob);

        // Bob ready: the host may start. A map change (to the two-player Duel) drops the AI and Bob's readiness.
        bob.Do("click Ready");
        Until(() => Shows("Toggle", "Start game"), "start allowed", bob);
        Do("click Change map", "wait 2", "click Duel", "click Apply");
        Until(() => bob.Shows("Label", "Duel") && !bob.Shows("Label", "Easy AI") && Shows("Box", "Start game"), "the map change on both", bob);

        // Ready again, start, and both games play.
        bob.Do("click Ready");
        Until(() => Shows("Toggle", "Start game"), "start allowed again", bob);
        Do("click Start game");
        Until(() => ScreenHas("ms [Host]") && bob.Screen().Contains("ms [Client]"), "both in game", bob);

        // Bob surrenders from his pause menu; the host runs his order and wins. Both show the summary.
        bob.Do("wait 1", "key Escape", "click Surrender");
        Until(() => ScreenHas("Commander has won the game") && bob.Screen().Contains("Commander has won the game"), "the summary on both", bob);

        // The rating stake of the start goes to the winner (1200 - 15 + 30); the loser keeps his loss.
        Do("click MAIN MENU");
        bob.Do("click MAIN MENU");
        Until(() => ScreenHas("Victories: 1") && ScreenHas("Rating: 1215") && bob.Screen().Contains("Rating: 1185"), "the ratings", bob);

        // The winner's Steam stats got the achievement and its rating is on the global leaderboard; both games sent
        // GameStarted, then GameFinished with the winner's name, to the analytics host.
        Assert.Contains("achievement not_one_step_back", File.ReadAllLines(Path.Combine(DataFolder, "steam_stats.txt")));
        Assert.Contains(File.ReadAllLines(Path.Combine(DataFolder, "steam_leaderboard_GLOBAL.txt")), l => l.EndsWith("\t1215\tCommander"));
        string bobStats = Path.Combine(bob.DataFolder, "steam_stats.txt");
        Assert.DoesNotContain("achievement", File.Exists(bobStats) ? File.ReadAllText(bobStats) : "");
        bool Sent(string player, string other) => analytics.Events.Any(e => e.Contains("\"Event Type\":\"GameStartedEvent\"")
            && e.Contains("\"Map Name\":\"Duel\"") && e.Contains("\"Player Name\":\"" + player + "\"") && e.Contains("\"Other Players\":[\"" + other + "\"]"));
        Until(() => Sent("Commander", "Bob") && Sent("Bob", "Commander"), "GameStarted from both games at the analytics host", bob);
        bool Finished(string player) => analytics.Events.Any(e => e.Contains("\"Event Type\":\"GameFinishedEvent\"")
            && e.Contains("\"Player Name\":\"" + player + "\"") && e.Contains("\"Winner Name\":\"Commander\""));
        Until(() => Finished("Commander") && Finished("Bob"), "GameFinished with the winner from both games", bob);
    }

    // With no server: the connection fails; with a server that goes away: the lobby is lost. Both end at the menu.
    [Fact]
    public void AServerAwayShowsTheNetworkErrors()
    {
        Do("click Multiplayer");
        Until(() => ScreenHas("Could not connect to the server.") && Shows("Button", "OK"), "could not connect");
        Do("click OK");
        Until(() => Shows("Button", "Multiplayer"), "the main menu");

        var server = StartServer();
        Do("click Multiplayer");
        Until(() => Shows("Button", "New game"), "the lobby");
        server.Kill(true);
        Until(() => ScreenHas("Connection to the server lost.") && Shows("Button", "OK"), "the lost connection");
        Do("click OK");
        Until(() => Shows("Button", "Multiplayer"), "the main menu");
    }

    public override void Dispose()
    {
        Environment.SetEnvironmentVariable("SPACECOM_HOSTS", null);
        base.Dispose();
    }

    /// <summary>The analytics host on loopback: collects the "event" field of each form posted to it.</summary>
    sealed class AnalyticsListener : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public readonly int Port = FreePort();
        public readonly ConcurrentQueue<string> Events = new ConcurrentQueue<string>();

        public AnalyticsListener()
        {
            listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    foreach (var field in body.Split('&').Where(f => f.StartsWith("event=")))
                        Events.Enqueue(WebUtility.UrlDecode(field.Substring(6)));
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => listener.Close();
    }
}

using System.Globalization;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>A test that plays a skirmish: set up and started through the menus, then read on the screen and in the game.</summary>
public abstract class SkirmishGame : GameTest
{
    /// <summary>From the main menu: the Duel map (you and one AI) at the difficulty set with the slot's arrows, started.</summary>
    protected void StartDuel(int difficulty = 0)
    {
        Do("click Skirmish", "click Change map", "click Duel", "click Apply");
        Settle();
        for (int i = 0; i < difficulty; i++) Do("click 475 270");
        Do("click Start game");
        Assert.True(Until(() => Shows("Button", "Menu") && Owned(Me) != null, 30), Screen());
        Do("wait 1");
    }

    /// <summary>A click on empty space of the map, away from the systems and the panels.</summary>
    protected const string Nowhere = "click 700 60";

    protected static GalaxyAtWarActor[] Opponents => GalaxyAtWarClient.Instance.Actors.Values.Where(a => !a.IsHuman && a.ID != ActorId.Neutral).ToArray();

    /// <summary>The actor's hub (its first main system).</summary>
    protected static PlanetSystem Hub(ActorId id) => GalaxyAtWarCore.planetSystems.FirstOrDefault(s => s.OwnerId == id && s.mainSystem);

    protected static PlanetSystem Owned(ActorId owner) => GalaxyAtWarCore.planetSystems.FirstOrDefault(s => s.OwnerId == owner);

    /// <summary>Where the screen shows a map object (e.g. PlanetSystem "Zenith").</summary>
    protected Vector2 At(string kind, string text)
    {
        string line = Game.Screen().LastOrDefault(l => l.StartsWith(kind + " \"" + text + "\" ")) ?? throw new Xunit.Sdk.XunitException(kind + " " + text + " not in view\n" + Screen());
        var xy = line.Substring(line.LastIndexOf(' ') + 1).Split(',');
        return new Vector2(float.Parse(xy[0], CultureInfo.InvariantCulture), float.Parse(xy[1], CultureInfo.InvariantCulture));
    }

    /// <summary>The centre of the control whose text starts so.</summary>
    protected Vector2 Centre(string kind, string text) =>
        CentreOf(Game.Screen().LastOrDefault(l => l.StartsWith(kind + " \"" + text)) ?? throw new Xunit.Sdk.XunitException(text + " not shown\n" + Screen()));

    /// <summary>The centre of a control listed by the screen (kind "text" x,y wxh).</summary>
    protected static Vector2 CentreOf(string line)
    {
        var r = Rect(line);
        return new Vector2(r.x + r.w / 2, r.y + r.h / 2);
    }

    protected static string Xy(Vector2 p) => (int)p.x + " " + (int)p.y;

    /// <summary>Waits until the controls on the screen have kept still for a third of a second (menus slide in).</summary>
    protected void Settle()
    {
        string last = null;
        for (int i = 0, still = 0; i < 90 && still < 10; i++)
        {
            string now = string.Join("|", Game.Screen().Where(l => l.StartsWith("Button") || l.StartsWith("Toggle")));
            still = now == last ? still + 1 : 0;
            last = now;
            Do("wait 0.03");
        }
    }

    /// <summary>Waits (at most 5 s) for the screen to show that text; fails if it does not.</summary>
    protected void Expect(string kind, string text) => Assert.True(Until(() => Shows(kind, text), 5), kind + " \"" + text + "\" not shown\n" + Screen());

    /// <summary>Whether a sound or music of the event plays now.</summary>
    protected static bool Playing(string soundEvent) =>
        UnityEngine.Object.FindObjectsOfType(typeof(SoundEventComponent)).Cast<SoundEventComponent>().Any(s => s.EventName == soundEvent && s.Source.isPlaying)
        || UnityEngine.Object.FindObjectsOfType(typeof(MusicEventComponent)).Cast<MusicEventComponent>().Any(m => m.EventName == soundEvent && m.Source.isPlaying);
}

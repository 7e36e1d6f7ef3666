using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>A skirmish on the Duel map against one AI, started through the menus; helpers to find what the screen shows
/// and to set a game up through the master's own calls and messages.</summary>
public abstract class MechanicsTest : GameTest
{
    protected record Item(string Kind, string Text, int X, int Y, int W, int H, string Flags)
    {
        public bool Enabled => !Flags.Contains("disabled");
    }

    static readonly Regex Line = new Regex("^(\\w+) \"((?:[^\"\\\\]|\\\\.)*)\" (-?\\d+),(-?\\d+)(?: (\\d+)x(\\d+))?(.*)$");

    protected static PlanetSystem Home => GalaxyAtWarObject.GetById<PlanetSystem>(GalaxyAtWarCore.mainSystems[Me][0]);
    protected static IEnumerable<PlanetSystem> Near(PlanetSystem s) => s.connections.Select(c => c.to);
    protected static float Time => GalaxyAtWarTimer.time;

    /// <summary>Skirmish, Duel, started; once the HUD shows, the whole map zoomed out into view.</summary>
    protected void StartDuel()
    {
        Do("click Skirmish", "click Change map", "click Duel", "click Apply", "click Start game");
        Assert.True(Until(() => Shows("Button", "Menu"), 30), Screen());
        int dx = Home.position.x > GalaxyAtWarCore.universeCenter.x ? 250 : -250;
        Do("scroll -10", $"drag {512 - dx} 300 {512 + dx} 300 right");
    }

    protected List<Item> Items() => Game.Screen().Select(l => Line.Match(l)).Where(m => m.Success).Select(m => new Item(
        m.Groups[1].Value, m.Groups[2].Value, int.Parse(m.Groups[3].Value), int.Parse(m.Groups[4].Value),
        m.Groups[5].Success ? int.Parse(m.Groups[5].Value) : 0, m.Groups[6].Success ? int.Parse(m.Groups[6].Value) : 0, m.Groups[7].Value)).ToList();

    protected void Click(Item item, string verb = "click") => Do($"{verb} {item.X + item.W / 2} {item.Y + item.H / 2}");

    protected Item Find(string kind, string text)
    {
        var item = Items().LastOrDefault(i => i.Kind == kind && i.Text == text);
        Assert.True(item != null, kind + " " + text + " is not on the screen\n" + Screen());
        return item;
    }

    /// <summary>Selects a system (its panel opens) or gives the selected fleets the order to go there.</summary>
    protected void ClickSystem(PlanetSystem s, string verb = "click")
    {
        if (verb == "click") CloseSelection();
        Click(Find("PlanetSystem", s.name), verb);
        Do("wait 0.5");  // the panel opens
    }

    /// <summary>Selects a fleet group where the map draws it (its popup opens).</summary>
    protected void ClickGroup(FleetGroup g)
    {
        CloseSelection();
        var at = UnityEngine.Camera.main.WorldToScreenPoint(Visualization.GetById<FleetGroupVisualization>(g.Id).transform.position);
        Do($"click {(int)at.x} {UnityEngine.Screen.height - (int)at.y}", "wait 0.5");
    }

    /// <summary>Closes the open system panel or fleet popup (clicks on the map inside it are its own).</summary>
    protected void CloseSelection()
    {
        var items = Items();
        int pin = items.FindIndex(i => i.Kind == "Toggle" && i.W == 8);
        if (pin >= 0 && items[pin + 1].Kind == "Button" && items[pin + 1].W == 8) Click(items[pin + 1]);
    }

    /// <summary>Selects the group, drags its popup aside by the title and sends it to the system with a right click.</summary>
    protected void Move(FleetGroup g, PlanetSystem to)
    {
        ClickGroup(g);
        var title = Find("Label", "Task force");
        Do($"drag {title.X + 20} {title.Y + 5} 30 700");
        ClickSystem(to, "rclick");
    }

    /// <summary>The index-th button drawn after the label: the panels' sections, each a caption then its buttons.</summary>
    protected Item ButtonAfter(string label, int index)
    {
        var items = Items();
        int at = items.FindLastIndex(i => i.Kind == "Label" && i.Text == label);
        Assert.True(at >= 0, label + " is not on the screen\n" + Screen());
        return items.Skip(at + 1).Where(i => i.Kind == "Button").ElementAt(index);
    }

    protected static ArrayList Ids(IEnumerable<Fleet> fleets) => new ArrayList(fleets.Select(f => f.Id).ToArray());
}

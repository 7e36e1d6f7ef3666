using System.Linq;
using UnityEngine;
using Xunit;

public class TacticalViewTests : SkirmishGame
{
    [Fact]
    public void ClickAndBoxSelectOpenTheSystemPanelAndTheFleetPopup()
    {
        StartDuel();
        string hub = Hub(Me).name;
        Do("click " + Xy(At("PlanetSystem", hub)));
        Expect("Label", hub);
        Expect("Label", "Defences");
        Assert.True(Shows("Label", "Shipyard"), Screen());

        Do(Nowhere);
        Assert.True(Until(() => !Shows("Label", "Defences"), 2), Screen());

        Do("click " + Xy(At("FleetGroup", "3")));
        Expect("Label", "Task force");
        Expect("Label", "Near " + hub);
        Assert.True(Shows("Label", "Battle fleets") && Shows("Label", "Invasion fleets"), Screen());
        Do(Nowhere);
        Assert.True(Until(() => !Shows("Label", "Task force"), 2), Screen());

        // A box around your fleet group selects it; a box around nothing selects nothing.
        var group = At("FleetGroup", "3");
        Do("drag " + Xy(group + new Vector2(-25, -25)) + " " + Xy(group + new Vector2(25, 25)));
        Expect("Label", "Task force");
        Do("drag 640 40 760 100");
        Assert.True(Until(() => !Shows("Label", "Task force"), 2), Screen());
    }

    [Fact]
    public void RightClickMovesTheSelectedFleetsAndShiftQueuesWaypoints()
    {
        StartDuel();
        var hub = Hub(Me);
        var near = hub.connections.Select(c => c.to).OrderBy(s => s.name).ToArray();
        PlanetSystem waypoint = near[0], target = near[1];
        Do("click " + Xy(At("FleetGroup", "3")));
        Expect("Label", "Task force");

        // With Shift held a right click only adds a waypoint: the fleets stay.
        Do("key down LeftShift", "rclick " + Xy(At("PlanetSystem", waypoint.name)), "key up LeftShift", "wait 2");
        Assert.True(Shows("Label", "Near " + hub.name), Screen());

        // The next right click sends them, through the waypoint, to the system clicked.
        Do("rclick " + Xy(At("PlanetSystem", target.name)));
        Expect("Label", "Moving to " + target.name);
        var departures = new System.Collections.Generic.List<int>();
        Assert.True(Until(() =>
        {
            foreach (var g in Actor(Me).fleetGroups.Where(g => !g.IsInOrbit()))
                if (departures.Count == 0 || departures[departures.Count - 1] != g.travelFromSystemId) departures.Add(g.travelFromSystemId);
            return Actor(Me).fleetGroups.Any(g => g.IsInOrbit() && g.homeSystemId == target.Id);
        }, 150), Screen());
        Assert.Equal(hub.Id, departures[0]);
        Assert.Equal(waypoint.Id, departures[1]);
        Expect("Label", "Near " + target.name);
    }

    [Fact]
    public void RightDragPansScrollZoomsAndTabFlattensTheMap()
    {
        StartDuel();
        var hub = Hub(Me);
        string next = hub.connections[0].to.name;
        var before = At("PlanetSystem", hub.name);
        Do("drag 700 100 600 150 right", "wait 0.5");
        var panned = At("PlanetSystem", hub.name);
        Assert.True(panned.x < before.x - 50 && panned.y > before.y + 25, before + " dragged left and down: " + panned);

        float Span() => Vector2.Distance(At("PlanetSystem", hub.name), At("PlanetSystem", next));
        float near = Span();
        Do("scroll -3", "wait 1");
        Assert.True(Span() < near * 0.8f, "zoomed out: " + Span() + " from " + near);
        Do("scroll 3", "wait 1");
        Assert.True(System.Math.Abs(Span() - near) < 2, "zoomed in again: " + Span() + " from " + near);

        // Flat: every system on one plane; Tab again: back to depth.
        var systems = GalaxyAtWarCore.planetSystems.Select(s => Visualization.GetById<PlanetSystemVisualization>(s.Id).transform).ToArray();
        float deep = systems[0].position.z;
        Do("key Tab", "wait 1");
        Assert.All(systems, t => Assert.Equal(systems[0].position.z, t.position.z));
        Assert.NotEqual(deep, systems[0].position.z);
        Do("key Tab", "wait 1");
        Assert.Equal(deep, systems[0].position.z, 1);
    }
}

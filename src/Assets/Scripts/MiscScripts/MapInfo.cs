/*
 * Serializable data holders for a map: MapInfo holds map-level settings, a MapSize and an array of
 * MapVertex entries, each with a position, flags, fleet counts and integer connection indices.
 */
using UnityEngine;
using System.Collections.Generic;

#region map info
[System.Serializable]
public class MapInfo {
    public string name;
    public string description;
    public int numPlayers;
    public int numPlanets;
    public bool isMission;

    [SerializeField]
    public MapVertex[] verts;

    [SerializeField]
    public MapSize size;
}

[System.Serializable]
public class MapVertex {
    public string id;
    public Vector2 position;
    public string name;
    public bool isHub;
    public bool isGate;
    public int segmentId;
    public List<int> connections = new List<int>();
    public int systemClass = 1;
    public int type;
    public int battleFleets;
    public int siegeFleets;
    public int invasionFleets;
    public bool ownedByHuman;
    public bool hasStation;
    public bool hasShield;

    /// <summary>
    /// Computed from the connections list, so it follows any additions or removals.
    /// </summary>
    public int numConnections {
        get { return connections.Count; }
    }
}
#endregion

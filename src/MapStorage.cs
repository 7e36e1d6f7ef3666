/*
 * Exposes the scene's mission and standard map lists through static accessors and turns GraphML
 * map text into a list of MapVertex objects. Awake stores the component in a static field that the
 * static members read, so they cannot be used before Awake has run. ReadMapContents makes one pass
 * over the graph, reading each node's position, colour group, label-encoded attributes and shape.
 * It collects edges by source id and resolves edge targets to list indices once all nodes are
 * known.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using System.Xml;
using System.Linq;

public class MapStorage : MonoBehaviour {

    /// <summary>
    /// Set in Awake; if a scene has more than one MapStorage, the last one to wake replaces the
    /// others.
    /// </summary>
    private static MapStorage Instance;

    public enum EMapType {
        Mission = 1,
        Standard = 2,
    }

    [SerializeField]
    public MapInfo[] missionMaps;

    [SerializeField]
    public MapInfo[] standardMaps;

    public static MapInfo[] StandardMapInfos {
        get { return Instance.standardMaps; }
    }
    public static MapInfo[] MissionMapInfos {
        get { return Instance.missionMaps; }
    }

    void Awake() {
        Instance = this;
    }

    public static MapInfo GetMapInfo(int index, EMapType mapType = EMapType.Standard) {
        // The index is zero-based into the chosen array and is not range-checked, so an
        // out-of-range index throws IndexOutOfRangeException; only mapType values other than the
        // two named ones return null.
        if (mapType == EMapType.Mission)
            return Instance.missionMaps[index];
        else if (mapType == EMapType.Standard)
            return Instance.standardMaps[index];
        else
            return null;
    }

    public static int GetMapIndex(string selectedMapName, EMapType mapType = EMapType.Standard) {
        // mapType must be Mission or Standard; for any other value mapInfoArr stays null when the
        // loop reads its Length.
        MapInfo[] mapInfoArr = null;
        if (mapType == EMapType.Mission)
            mapInfoArr = Instance.missionMaps;
        else if (mapType == EMapType.Standard)
            mapInfoArr = Instance.standardMaps;

        // Matching ignores case and returns the first hit, so "alpha" finds a map named "Alpha";
        // -1 means no match.
        for (int i = 0; i < mapInfoArr.Length; i++) {
            if (String.Compare(mapInfoArr[i].name, selectedMapName, StringComparison.OrdinalIgnoreCase) == 0)
                return i;
        }

        return -1;
    }

    public static List<MapVertex> ReadMapContents(string mapName, string mapTextBuffer) {
        List<MapVertex> vertices = new List<MapVertex>();

        System.IO.StringReader stream = new System.IO.StringReader(mapTextBuffer);
        XmlDocument xml = new XmlDocument();
        // A null resolver keeps XmlDocument from fetching external DTDs or entities while loading.
        xml.XmlResolver = null;
        xml.Load(stream);

        XmlNode graphMLNode = xml.FirstChild;
        // Skips leading declarations and comments until the graphml element; if there is none,
        // NextSibling becomes null and the loop throws.
        while (graphMLNode.Name != "graphml")
            graphMLNode = graphMLNode.NextSibling;

        XmlNode graph = graphMLNode.FirstChild;
        while (graph.Name != "graph")
            graph = graph.NextSibling;

        // verticesById gives lookup by GraphML id, and vertices keeps file order, which decides
        // the indices; connectionsByVertexId holds edges by source id until every node is read, so
        // edges may appear before their nodes.
        Dictionary<string, MapVertex> verticesById = new Dictionary<string, MapVertex>();
        Dictionary<string, List<string>> connectionsByVertexId = new Dictionary<string, List<string>>();

        // Maps each fill colour to a segment number in order of first appearance.
        Dictionary<string, int> segmentIds = new Dictionary<string, int>();
        int segmentIdIndex = 0;
        foreach (XmlNode node in graph.ChildNodes) {
            if (node.Name == "node") {
                string nodeId = node.Attributes["id"].Value;
                MapVertex nodeInfo = new MapVertex();
                nodeInfo.id = nodeId;
                // A repeated node id makes Dictionary.Add throw ArgumentException.
                verticesById.Add(nodeId, nodeInfo);
                vertices.Add(nodeInfo);
                for (int i = 0; i < node.ChildNodes.Count; i++) {
                    XmlNode a = node.ChildNodes[i];
                    // Geometry, fill, label and shape are read only from the data child keyed d6;
                    // each child of the node is expected to carry a key attribute.
                    if (a.Attributes["key"].Value == "d6") {
                        XmlNode geo = a["y:ShapeNode"]["y:Geometry"];
                        // y is negated to flip the vertical axis, then both coordinates are
                        // tripled: x=100, y=50 gives (300, -150). InvariantCulture keeps the
                        // decimal point independent of the system locale.
                        nodeInfo.position = new Vector2(float.Parse(geo.Attributes["x"].Value, System.Globalization.CultureInfo.InvariantCulture), -float.Parse(geo.Attributes["y"].Value, System.Globalization.CultureInfo.InvariantCulture));
                        nodeInfo.position *= 3f;
                        XmlNode f = a["y:ShapeNode"]["y:Fill"];
                        // Example: fills #FF0000, #00FF00, #FF0000 give segments 0, 1, 0; a white
                        // or missing colour gives -1, and black gives -2 and marks the node
                        // human-owned. Known colours are checked first, which never catches white
                        // or black because those are never added to segmentIds.
                        if (f.Attributes["color"] != null && segmentIds.ContainsKey(f.Attributes["color"].Value))
                            nodeInfo.segmentId = segmentIds[f.Attributes["color"].Value];
                        else if (f.Attributes["color"] == null || f.Attributes["color"].Value == "#FFFFFF") {
                            nodeInfo.segmentId = -1;
                        } else if (f.Attributes["color"].Value == "#000000") {
                            nodeInfo.segmentId = -2;//player planets
                            nodeInfo.ownedByHuman = true;
                        } else {
                            segmentIds.Add(f.Attributes["color"].Value, segmentIdIndex);
                            nodeInfo.segmentId = segmentIdIndex;
                            segmentIdIndex++;
                        }

                        XmlNode label = a["y:ShapeNode"]["y:NodeLabel"];
                        string nodeLabel = label.InnerText;
                        // Example: the label "Sol* (3) [station:battle:2]" splits into "Sol* ",
                        // "3", " ", "station", "battle", "2", "". The name becomes Sol with isHub
                        // set, the class becomes 3, hasStation is set and battleFleets rises by 2.
                        // Blank tokens are skipped but still count toward j, so the class must
                        // come right after the name.
                        string[] tokens = nodeLabel.Split('(', ')', '[', ']', ':');

                        // A label with no delimiter yields a single token and leaves name, class
                        // and flags unset.
                        if (tokens.Length > 1) {
                            string prevFleetToken = null;
                            for (int j = 0; j < tokens.Length; j++) {
                                string token = tokens[j];
                                if (!string.IsNullOrEmpty(token) && token.Trim() != string.Empty) {
                                    if (j == 0) {
                                        nodeInfo.name = token.Trim();
                                        if (nodeInfo.name.Contains("*")) {
                                            nodeInfo.name = nodeInfo.name.Replace("*", string.Empty).Trim();
                                            nodeInfo.isHub = true;
                                        }
                                    } else if (j == 1)//class level
                                      {
                                        try {
                                            // Class values are clamped to
                                            // 0..PlanetSystemMaximumClassLevel; a non-numeric
                                            // token is logged and leaves systemClass unchanged.
                                            int parsedClassLevel = Mathf.Clamp(int.Parse(token), 0, GalaxyAtWarRules.PlanetSystemMaximumClassLevel);
                                            nodeInfo.systemClass = parsedClassLevel;
                                        } catch (Exception e) {
                                            Debug.LogError("Token parsing problem: " + token + ". Map: " + mapName + ", Node: " + nodeLabel + ". " + e.Message);
                                        }
                                    } else if (prevFleetToken == null)//parsing custom attributes
                                      {
                                        // station and shield are matched case-insensitively and
                                        // set flags; any other token is taken as a fleet keyword
                                        // whose count is the next non-blank token.
                                        switch (token.ToLower()) {
                                            case "station":
                                                nodeInfo.hasStation = true;
                                                continue;
                                            case "shield":
                                                nodeInfo.hasShield = true;
                                                continue;
                                            default:
                                                prevFleetToken = token;
                                                break;
                                        }

                                    } else {
                                        // The keyword is compared case-sensitively, unlike station
                                        // and shield, and an unknown keyword consumes its count
                                        // without effect. Repeated keywords add up. int.Parse here
                                        // is outside any try, so a non-numeric count throws out of
                                        // ReadMapContents.
                                        switch (prevFleetToken) {
                                            case "battle":
                                                nodeInfo.battleFleets += int.Parse(token);
                                                break;
                                            case "siege":
                                                nodeInfo.siegeFleets += int.Parse(token);
                                                break;
                                            case "invasion":
                                                nodeInfo.invasionFleets += int.Parse(token);
                                                break;
                                        }

                                        prevFleetToken = null;
                                    }
                                }
                            }
                        }

                        // Shape names map to numeric type codes, and any shape not listed gets 3.
                        string shape = a["y:ShapeNode"]["y:Shape"].Attributes["type"].Value;
                        switch (shape) {
                            case "triangle":
                            case "trapezoid2":
                            case "diamond":
                                nodeInfo.type = 0;
                                break;
                            case "ellipse":
                                nodeInfo.type = 2;
                                break;
                            case "octagon":
                                nodeInfo.type = 1;
                                break;
                            default:
                                nodeInfo.type = 3;
                                break;
                        }
                    }
                }

            } else if (node.Name == "edge") {
                string source = node.Attributes["source"].Value;
                string target = node.Attributes["target"].Value;

                // Only the source vertex records the edge, so connections are one-way as written
                // in the file; an edge listed twice is added twice.
                if (!connectionsByVertexId.ContainsKey(source))
                    connectionsByVertexId[source] = new List<string>();

                connectionsByVertexId[source].Add(target);

            }
        }

        // Target ids are resolved to indices in vertices by linear search, and a target that is
        // not a node becomes -1; a source id that is not a node makes the verticesById lookup
        // throw KeyNotFoundException.
        foreach (KeyValuePair<string, List<string>> pair in connectionsByVertexId) {
            foreach (var connectedNodeId in pair.Value) {
                int targetVertIndex = -1;
                for (int i = 0; i < vertices.Count; i++) {
                    if (vertices[i].id == connectedNodeId) {
                        targetVertIndex = i;
                        break;
                    }
                }
                verticesById[pair.Key].connections.Add(targetVertIndex);
            }
        }

        return vertices;
    }
}

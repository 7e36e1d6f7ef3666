/*
 * Drives the tactical galaxy map. It takes pointer, zoom and flat-toggle events from
 * GalaxyAtWarInput, keeps the selected visualizations and fleet groups, and turns right-clicks on
 * planet systems into move orders sent to the master client. Awake subscribes the input and
 * FleetGroup handlers, Start caches the main camera, and ReleaseInstance removes the same
 * handlers. Selection changes pass through SelectOne, MultiSelect, ReleaseSelection and the
 * add/remove helpers, which keep selectedVisualizations, selectedFleetGroups and the
 * onWaypointReached subscriptions in step. Route previews are VectorLine splines whose depth
 * Update re-projects every frame; Update also eases zoom and camera height, and LateUpdate clamps
 * the camera to the universe bounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Vectrosity;

// This script performs a lot of the logic of the tactical view of the game.
public class GalaxyAtWarTacticalView : MonoSingleton
{
    private const float transitionDuration = 0.6f;
    
    /// <summary>
    /// Seconds the flatness blend in state_flatView and state_deepView takes to go from its
    /// starting value to 1 or 0.
    /// </summary>
    private const float FlatDepthState_ChangeDuration = 0.5f;
    /// <summary>
    /// The z that ModifyPositionDepth gives every position once flatnessPercentage is exactly 1,
    /// and the far end of its blend otherwise.
    /// </summary>
    private const float FlatState_DistanceFromCamera = 300.0f;
    /// <summary>
    /// Depth added per world unit of xy distance from the camera in the deep view, so systems
    /// farther from the screen centre sit deeper.
    /// </summary>
    private const float DeepState_DepthMultiplier = 0.32f;
    /// <summary>
    /// Subtracted from the deep-view depth, so a position at zero distance from the camera gets z =
    /// -90 when flatness is 0.
    /// </summary>
    private const float DeepState_CloseToCameraFactor = 90.0f;

    /// <summary>
    /// Ids of individual fleets picked inside a selected group. While it is empty,
    /// HandlePlanetSystemAction orders every fleet of the group; otherwise it sends these ids. It
    /// is cleared after an order and by ReleaseSelection.
    /// </summary>
    public List<int /* Fleet Ids */> fleetSelection = new List<int>();

    /// <summary>
    /// The single live instance that every static member reads; Awake sets it and ReleaseInstance
    /// sets it back to null.
    /// </summary>
    static GalaxyAtWarTacticalView instance;

    Vector3 targetViewCamFocusPoint;
    Vector3 initialViewCamPos;
    Quaternion initialViewCamRot;
    Quaternion initialViewGridRot;

    /// <summary>
    /// 1 when fully zoomed out and 0 when fully zoomed in; Update sets it to 1 - currentZoomLevel
    /// and derives camera height and orthographic size from it.
    /// </summary>
    float strategicViewInfluence = 0.0f;
    /// <summary>
    /// Set by OnGUI while a single selection's popup is drawn; RemoveVisualizationFromSelection
    /// reads it to decide whether the popup gets a closing animation.
    /// </summary>
    bool drawingFloatingPopup = false;
    bool draggingFloatingPopup = false;
    bool draggingTutorialPopup = false;
    /// <summary>
    /// A right drag becomes a pan only after the pointer has moved more than 5 pixels from
    /// viewportMovementAnchorPoint; these fields track that threshold.
    /// </summary>
    bool movingViewport = false;
    Vector2 viewportMovementAnchorPoint = Vector2.zero;
    Vector2 viewportMovementCurrentPoint = Vector2.zero;
    /// <summary>
    /// A left drag uses the same 5-pixel threshold, measured in screen pixels between the anchor
    /// and current corner, before box selection starts.
    /// </summary>
    bool selectingWithBox = false;
    Vector2 selectionBoxAnchorPoint = Vector2.zero;
    Vector2 selectionBoxCurrentPoint = Vector2.zero;

    /// <summary>
    /// flatView is the toggle target and flatnessPercentage the animated blend (0 deep, 1 flat)
    /// that ModifyPositionDepth reads. initialFlatness stores the value when a blend starts, so a
    /// toggle during a transition continues from the current value.
    /// </summary>
    bool flatView;
    float flatnessPercentage;
    float initialFlatness;
    StateMachine flatToggleMachine;

    Transform cameraTransform;
    Camera mainCamera;
    /// <summary>
    /// Filled in Start from the children of #World/#ZoomInfluencedRenderers; Update writes
    /// TacticalFocusFactor into their material alpha. The array starts empty so Update still runs
    /// when that object is absent.
    /// </summary>
    MeshRenderer[] zoomInfluencedRenderers = new MeshRenderer[0];

	int numActions = 0;
    float timePassed;
	/// <summary>
	/// Receives HandleHoverOn and HandleHoverOff only through _setHoveredVisualization, which keeps
	/// the calls paired.
	/// </summary>
	Visualization hoveredVisualization;
	/// <summary>
	/// Fleet group visualizations currently inside the drag box. Each holds a highlight until it
	/// leaves the box or the button is released.
	/// </summary>
	List<Visualization> hilightedVisualizations = new List<Visualization>();
	Visualization focusedVisualization;
	List<Visualization> selectedVisualizations = new List<Visualization>();
    /// <summary>
    /// Visualizations whose popup is shrinking after deselection, mapped to the Time.time of
    /// removal; OnGUI drops each entry after 0.2 s.
    /// </summary>
    Dictionary<Visualization, float> previouselySelectedVisualizations = new Dictionary<Visualization, float>();
	/// <summary>
	/// Mirrors the fleet group entries of selectedVisualizations; every group added here also has
	/// _onWaypointReached subscribed.
	/// </summary>
	List<FleetGroup> selectedFleetGroups = new List<FleetGroup>();

	/// <summary>
	/// Hover preview lines and the system-id path each line was built from. Entry a of one list
	/// belongs to entry a of the other, and Update depends on that pairing.
	/// </summary>
	List<VectorLine> gotoTargetsVisualization = new List<VectorLine>();
	List<int[]> gotoTargetPaths = new List<int[]>();

    /// <summary>
    /// waypoints holds the systems clicked with Shift held. waypointsPath is the hop-by-hop chain
    /// between them, with pathfinding filling in the systems between. waypointVisualizations holds
    /// one ring per waypoint, followed by at most one path line.
    /// </summary>
    List<int> waypoints = new List<int>();
    List<VectorLine> waypointVisualizations = new List<VectorLine>();
    List<int> waypointsPath = new List<int>();
	
    /// <summary>
    /// Per selected fleet group, the line and path from its current or destination system to
    /// waypoints[0]; both dictionaries use the same keys.
    /// </summary>
    Dictionary<FleetGroupVisualization, VectorLine> firstWaypointGotoLines = new Dictionary<FleetGroupVisualization, VectorLine>();
    Dictionary<FleetGroupVisualization, int []> firstWaypointGotoPaths = new Dictionary<FleetGroupVisualization, int []>();
    
	/// <summary>
	/// Runs the animated camera move started by MoveCameraToPosition and otherwise stays in
	/// state_idle.
	/// </summary>
	StateMachine cameraRepositionMachine;
	Vector3 initialCameraPosition;
	Vector3 targetCameraPosition;
    /// <summary>
    /// Time.time of the last selection change; OnGUI measures the popup's opening animation from
    /// it.
    /// </summary>
    float visualizationSelectionTimeStamp = 0.0f;

	////////////////////////// camera dynamics

    float targetZoomLevel = 0.8f;
    /// <summary>
    /// Zoom in [0,1], where 1 is closest. HandleZoomInOut moves the target, and Update eases
    /// currentZoomLevel halfway towards it each frame.
    /// </summary>
    float currentZoomLevel;

    public Material pathMaterial;

	#region TACTICAL VIEW LOGIC

    /// <summary>
    /// On entry, stores the current flatness and then blends it to 1 over
    /// FlatDepthState_ChangeDuration. For example, starting at 0.4, the value after 0.25 s is 0.7.
    /// </summary>
    void state_flatView()
    {
        if (flatToggleMachine.EnterState)
            initialFlatness = flatnessPercentage;

        flatnessPercentage = Mathf.Lerp(initialFlatness, 1.0f, Mathf.Clamp01(flatToggleMachine.TimeInState / FlatDepthState_ChangeDuration));
    }

    /// <summary>
    /// Mirror of state_flatView that blends towards 0. For example, starting at 1, the value after
    /// 0.25 s is 0.5.
    /// </summary>
    void state_deepView()
    {
        if (flatToggleMachine.EnterState)
            initialFlatness = flatnessPercentage;

        flatnessPercentage = Mathf.Lerp(initialFlatness, 0.0f, Mathf.Clamp01(flatToggleMachine.TimeInState / FlatDepthState_ChangeDuration));
    }

    /// <summary>
    /// Sends HoverOff to the old visualization before HoverOn to the new one; passing null only
    /// clears the hover.
    /// </summary>
    void _setHoveredVisualization(Visualization visualization)
    {
		if (hoveredVisualization != null)
			hoveredVisualization.HandleHoverOff();
		hoveredVisualization = visualization;
		if (hoveredVisualization != null)
			hoveredVisualization.HandleHoverOn();
    }
    
    /// <summary>
    /// Rewrites a list of waypoint system ids into a connected route that starts at the group's
    /// home system when in orbit, or at its travel destination otherwise. A waypoint that
    /// neighbours the previous system is appended directly. Otherwise the owner's route from
    /// FindPathBetween is appended. A repeat of the previous system is skipped. When no route
    /// exists, an error is logged, nothing is appended, and the next leg still starts from that
    /// waypoint. The ref argument is replaced by a new list.
    /// </summary>
    void _prepareWaypointsForFleetGroup(FleetGroupVisualization fgv, ref System.Collections.ArrayList waypoints)
    {
        // An empty list is returned untouched, so the order is sent with an empty path.
        if (waypoints.Count == 0)
            return;

		FleetGroup fg = fgv.myFleetGroupObject;
        List<int> prepareWaypointsPath = new List<int>();
        if (waypoints.Count > 0)
        {
            int lastWP = fg.homeSystemId;
            if (!fg.IsInOrbit())
                lastWP = fg.travelToSystemId;

            PlanetSystem lastWPObject = GalaxyAtWarObject.GetById<PlanetSystem>(lastWP);
            prepareWaypointsPath.Add(lastWPObject.Id);
            
            for (int a = 0; a < waypoints.Count; a++)
            {
                int nextWP = (int)waypoints[a];

                PlanetSystem nextWPObject = GalaxyAtWarObject.GetById<PlanetSystem>(nextWP);
                if (lastWPObject == nextWPObject)
                    continue;

                if (lastWPObject.HasConnectionTo(nextWPObject))
                {
                    lastWPObject = nextWPObject;
                    prepareWaypointsPath.Add(lastWPObject.Id);
				}
                else
				{
					int[] path;
					float length;
					if (LogisticsManager.FindPathBetween(lastWPObject.Id, nextWPObject.Id, fgv.myFleetGroupObject.OwnerId, out path, out length))
					{
						// Starts at 1 because path[0] is the previous system, already in the list;
						// for example, path {A, B, C} appends B and C.
						for (int s = 1; s < path.Length; s++)
							prepareWaypointsPath.Add(path[s]);
					}
					else
					{
						MCDebug.Logger.LogError("Cannot travel from system " + lastWPObject.name + " to system " + nextWPObject.name + "! Path does not exist!");
					}
                    lastWPObject = nextWPObject;
                }
            }
        }
        waypoints = new System.Collections.ArrayList(prepareWaypointsPath.ToArray());
    }
    
    /// <summary>
    /// For each selected fleet group, builds a preview from its current or destination system to
    /// the first waypoint. A direct connection gives one hop; otherwise the local player's
    /// pathfinding route is used. Dictionary.Add throws on a repeated key, so callers run
    /// _clearGotoLinesToFirstWaypoint first.
    /// </summary>
    void _createGotoLinesToFirstWaypoint()
    {
        if (waypoints.Count == 0)
            return;
            
		for (int a = 0; a < selectedFleetGroups.Count; a++)
		{
			FleetGroup fg = selectedFleetGroups[a];

			int lastWP = fg.homeSystemId;
			if (!fg.IsInOrbit())
				lastWP = fg.travelToSystemId;

			PlanetSystem lastWPObject = (PlanetSystem)GalaxyAtWarObject.GetById<PlanetSystem>(lastWP);
			PlanetSystem nextWPObject = (PlanetSystem)GalaxyAtWarObject.GetById<PlanetSystem>(waypoints[0]);
			List<int> nextPath = new List<int>();
			nextPath.Add(lastWP);
			FleetGroupVisualization fgv = Visualization.GetById<FleetGroupVisualization>(fg.Id) as FleetGroupVisualization;
			
			if (lastWPObject.HasConnectionTo(nextWPObject))
			{
				nextPath.Add(nextWPObject.Id);
			}
			else
			{
				int[] path;
				float length;
				// When no route is found, nextPath keeps only the start system id.
				if (LogisticsManager.FindPathBetween(lastWP, nextWPObject.Id, GalaxyAtWarClient.LocalHumanActorID, out path, out length))
				{
					for (int a2 = 1; a2 < path.Length; a2++)
						nextPath.Add(path[a2]);
				}
			}
			
			VectorLine nextWaypointsVisualization = _makeLine(fgv, nextPath.ToArray());
			firstWaypointGotoLines.Add(fgv, nextWaypointsVisualization);
			firstWaypointGotoPaths.Add(fgv, nextPath.ToArray());
		}
    }
    
    /// <summary>
    /// Destroys every first-waypoint line and empties both dictionaries together, so their keys
    /// stay matched.
    /// </summary>
    void _clearGotoLinesToFirstWaypoint()
    {
		foreach (KeyValuePair<FleetGroupVisualization, VectorLine> kvp in firstWaypointGotoLines)
		{
			VectorLine toDestroy = kvp.Value;
			VectorLine.Destroy(ref toDestroy);
		}
		firstWaypointGotoLines.Clear();
		firstWaypointGotoPaths.Clear();
    }
    
	/// <summary>
	/// Resetting the timestamp makes OnGUI replay the popup's opening scale animation.
	/// </summary>
	void _visualizationSelectionChanged()
	{
		visualizationSelectionTimeStamp = Time.time;
	}

    /// <summary>
    /// Appends a clicked system to the waypoints and extends waypointsPath to reach it: a neighbour
    /// is added as is, otherwise the route is added without its first element. If no route exists,
    /// the method returns before changing any list. Clicking the current last waypoint again adds
    /// it to waypoints but nothing to the path. All waypoint visuals are then rebuilt: one ring per
    /// waypoint and one spline along waypointsPath.
    /// </summary>
    void _addWaypoint(PlanetSystemVisualization psv)
    {
        if (waypoints.Count > 0)
        {
            PlanetSystem lastWPObject = (PlanetSystem)GalaxyAtWarObject.GetById<PlanetSystem>(waypoints[waypoints.Count-1]);
            PlanetSystem nextWPObject = (PlanetSystem)GalaxyAtWarObject.GetById<PlanetSystem>(psv.ObjectId);
            if (lastWPObject != nextWPObject)
            {
                if (lastWPObject.HasConnectionTo(nextWPObject))
				{
                    waypointsPath.Add(psv.ObjectId);
				}
                else
				{
					int[] path;
					float length;
					if (LogisticsManager.FindPathBetween(lastWPObject.Id, nextWPObject.Id, GalaxyAtWarClient.LocalHumanActorID, out path, out length))
					{
						for (int i = 1; i < path.Length; i++)
							waypointsPath.Add(path[i]);
					}
					else
					{
						MCDebug.Logger.LogError("Cannot travel from system " + lastWPObject.name + " to system " + nextWPObject.name + "! Path does not exist!");
						return;
					}
				}
            }
        }
        else
		{
            // The first waypoint starts the path on its own; _prepareWaypointsForFleetGroup
            // prepends each group's own position later.
            waypointsPath.Add(psv.ObjectId);
		}

        waypoints.Add(psv.ObjectId);

        // first the points
        foreach (VectorLine vl in waypointVisualizations)
        {
            VectorLine toDestroy = vl;
            VectorLine.Destroy(ref toDestroy);
        }
        waypointVisualizations.Clear();

        // Rings for every waypoint are rebuilt each call because the loop above destroyed the
        // previous ones.
        for (int k = 0; k < waypoints.Count; k++)
        {

			PlanetSystem p = (PlanetSystem)GalaxyAtWarObject.GetById<PlanetSystem>(waypoints[k]);

            // 32 points spaced 360/31 degrees apart, so point 31 lands at 360° and closes the ring
            // on point 0. The radius grows with system class: class 0 gives 15 and class 2 gives
            // 39.
            Vector3[] points = new Vector3[32];
			
			float fullCircleDegrees = 360f;
			float anglePerPoint = fullCircleDegrees / 31f;

            for (int i = 0; i < 32; i++)
            {
                Vector3 point = Vector3.zero;
				point.x = p.position.x + Mathf.Sin(anglePerPoint * i * Mathf.Deg2Rad) * (15f + p.InitialSystemClass * 12);
                point.y = p.position.y + Mathf.Cos(anglePerPoint * i * Mathf.Deg2Rad) * (15f + p.InitialSystemClass  * 12);

                points[i] = point;
            }

            VectorLine circleWaypointVisualization;
            circleWaypointVisualization = new VectorLine("waypoint", points, GalaxyAtWarVisualizator.Instance.gotoHoverMaterial, 3.0f, LineType.Continuous);
            circleWaypointVisualization.vectorObject.AttachTo(GalaxyAtWarVisualizator.WorldTransform);

            waypointVisualizations.Add(circleWaypointVisualization);
        }
        // then a line
        if (waypointsPath.Count > 1)
        {
			// Each hop adds two points set in by 20 + 12 × class from both systems, so the line
			// stops at each rim. Before every hop except the last, 11 points arc around the middle
			// system for a smooth turn. That makes 13 points per hop, which Update's index mapping
			// expects.
			List<Vector3> toBuildSpline = new List<Vector3>();
			for (int i = 0; i < waypointsPath.Count - 1; i++)
			{
				PlanetSystem p1 = (PlanetSystem)GalaxyAtWarObject.GetById<PlanetSystem>(waypointsPath[i]);
				PlanetSystem p2 = (PlanetSystem)GalaxyAtWarObject.GetById<PlanetSystem>(waypointsPath[i + 1]);
				
				Vector3 vectorPP1 = (p2.position - p1.position).xyAsVector2().normalized;
				toBuildSpline.Add(p1.position + vectorPP1 * (20f + p1.InitialSystemClass * 12));
				toBuildSpline.Add(p2.position - vectorPP1 * (20f + p2.InitialSystemClass * 12));
				if (i + 2 < waypointsPath.Count)
				{
					PlanetSystem p3 = (PlanetSystem)GalaxyAtWarObject.GetById<PlanetSystem>(waypointsPath[i + 2]);
					
					Vector3 vectorPP2 = (p3.position - p2.position).xyAsVector2().normalized;
					// forwardAfter points back from p2 towards p1, and turnAngle is the signed
					// angle to the outgoing direction, with the sign taken from the cross
					// product's z. Steps 1 to 11 of turnAngle/12 place the arc points strictly
					// between the entry and exit points. For a straight route, the dot product is
					// -1, turnAngle is 180° (Mathf.Sign(0) is 1), and the steps are 15° apart.
					Vector3 forwardAfter = -vectorPP1;
					Vector3 forwardBefore = vectorPP2;
					float dotProd = Vector3.Dot(forwardAfter, forwardBefore);
					Vector3 crossProd = Vector3.Cross(forwardAfter, forwardBefore);
					float turnAngle = Mathf.Acos(dotProd) * Mathf.Rad2Deg * Mathf.Sign(crossProd.z);
					float curveAngle = turnAngle / 12;
					for (int ss = 1; ss < 12; ++ss)
					{
						Vector3 nPoint = Quaternion.Euler(0f, 0f, curveAngle * ss) * forwardAfter;
						toBuildSpline.Add(p2.position + nPoint * (20f + p2.InitialSystemClass * 12));
					}
				}
			}

			VectorLine waypointPathVisualizer = new VectorLine("WaypointLine", new Vector3[toBuildSpline.Count], GalaxyAtWarVisualizator.Instance.gotoHoverMaterial, 3.0f, LineType.Continuous);
			waypointPathVisualizer.MakeSpline(toBuildSpline.ToArray());
			// The texture scale is 100 divided by the line length, so it changes inversely with
			// how long the line is.
			waypointPathVisualizer.SetTextureScale(100f / waypointPathVisualizer.GetLength());
			waypointPathVisualizer.vectorObject.AttachTo(GalaxyAtWarVisualizator.WorldTransform);
			waypointVisualizations.Add(waypointPathVisualizer);
        }
    }

    /// <summary>
    /// Clears all waypoint state at once: the first-waypoint lines, the rings and path line, and
    /// both id lists.
    /// </summary>
    void _clearWaypointsVisuals()
    {
        _clearGotoLinesToFirstWaypoint();
        foreach (VectorLine vl in waypointVisualizations)
        {
            VectorLine toDestroy = vl;
            VectorLine.Destroy(ref toDestroy);
        }
        waypointVisualizations.Clear();
        waypoints.Clear();
        waypointsPath.Clear();
    }
    
    /// <summary>
    /// Destroys the hover preview lines and empties gotoTargetPaths in the same call, so the two
    /// lists stay index-paired for Update.
    /// </summary>
    void _clearGotoLines()
    {
        for (int a = 0; a < gotoTargetsVisualization.Count; a++)
        {
            VectorLine toDelete = instance.gotoTargetsVisualization[a];
            VectorLine.Destroy(ref toDelete);
        }

        gotoTargetsVisualization.Clear();

        gotoTargetPaths.Clear();
    }
    
    /// <summary>
    /// Turns a system-id path into a spline VectorLine attached to the world transform. It uses the
    /// same rim offsets and 11-point corner arcs as the waypoint line. The caller owns the returned
    /// line and must release it with VectorLine.Destroy.
    /// </summary>
    VectorLine _makeLine(FleetGroupVisualization fleetGroupVisualization, int[] path)
    {
		List<Vector3> toBuildSpline = new List<Vector3>();
		for (int i = 0; i < path.Length - 1; i++)
		{
			PlanetSystem p = (PlanetSystem)GalaxyAtWarObject.GetById<PlanetSystem>(path[i]);
			PlanetSystem n = (PlanetSystem)GalaxyAtWarObject.GetById<PlanetSystem>(path[i + 1]);
			Vector3 vectorPN = (n.position - p.position).xyAsVector2().normalized;
			toBuildSpline.Add(p.position + vectorPN * (20f + p.InitialSystemClass * 12));
			toBuildSpline.Add(n.position - vectorPN * (20f + n.InitialSystemClass * 12));
			if (i + 2 < path.Length)
			{
				PlanetSystem nn = (PlanetSystem)GalaxyAtWarObject.GetById<PlanetSystem>(path[i + 2]);
				
				Vector3 vectorNP = (nn.position - n.position).xyAsVector2().normalized;
				Vector3 forwardAfter = -vectorPN;
				Vector3 forwardBefore = vectorNP;
				float dotProd = Vector3.Dot(forwardAfter, forwardBefore);
				Vector3 crossProd = Vector3.Cross(forwardAfter, forwardBefore);
				float turnAngle = Mathf.Acos(dotProd) * Mathf.Rad2Deg * Mathf.Sign(crossProd.z);
				float curveAngle = turnAngle / 12;

				for (int ss = 1; ss < 12; ++ss)
				{
					Vector3 nPoint = Quaternion.Euler(0f, 0f, curveAngle * ss) * forwardAfter;
					toBuildSpline.Add(n.position + nPoint * (20f + n.InitialSystemClass * 12));
				}
			}
		}

		VectorLine gotoPathVisualizer = new VectorLine("GoToLine", new Vector3[toBuildSpline.Count], GalaxyAtWarVisualizator.Instance.gotoHoverMaterial, 3.0f, LineType.Continuous);
		gotoPathVisualizer.MakeSpline(toBuildSpline.ToArray());
		gotoPathVisualizer.SetTextureScale(100f / gotoPathVisualizer.GetLength());
		gotoPathVisualizer.vectorObject.AttachTo(GalaxyAtWarVisualizator.WorldTransform);
		return gotoPathVisualizer;
    }
    
    /// <summary>
    /// Builds hover preview lines from each selected fleet group to the hovered planet system. The
    /// start is the last waypoint if there is one, else the group's home or destination system. A
    /// line is made only for the local player's groups, a planet-system target and a found route of
    /// non-zero length, so hovering the start system shows nothing.
    /// </summary>
    void _createGotoLinesForVisualization(Visualization visualization)
    {
        int targetId = -1;

        PlanetSystemVisualization psv = visualization as PlanetSystemVisualization;
        if (psv != null)
            targetId = psv.ObjectId;

        // A single selection and a multi-selection go through the same per-group steps; an empty
        // selection builds no lines.
        if (instance.selectedVisualizations.Count == 1)
        {
            FleetGroupVisualization fgv = instance.selectedVisualizations[0] as FleetGroupVisualization;
            if (fgv.myFleetGroupObject.OwnerId == GalaxyAtWarClient.LocalHumanActorID && targetId != -1)
            {
                int lastWP = fgv.myFleetGroupObject.homeSystemId;
                if (!fgv.myFleetGroupObject.IsInOrbit())
                    lastWP = fgv.myFleetGroupObject.travelToSystemId;

                if (waypoints.Count > 0)
                    lastWP = waypoints[waypoints.Count - 1];

				int[] path;
				float length;
				if (LogisticsManager.FindPathBetween(lastWP, targetId, GalaxyAtWarClient.LocalHumanActorID, out path, out length) && length != 0)
				{
					VectorLine fleetGroupGotoLine = _makeLine(fgv, path);
					gotoTargetsVisualization.Add(fleetGroupGotoLine);
					gotoTargetPaths.Add(path);
				}
            }
        }
        else if (instance.selectedVisualizations.Count > 1)
        {
            for (int a = 0; a < instance.selectedVisualizations.Count; a++)
            {
                FleetGroupVisualization fgv = instance.selectedVisualizations[a] as FleetGroupVisualization;

                if (fgv.myFleetGroupObject.OwnerId == GalaxyAtWarClient.LocalHumanActorID && targetId != -1)
                {
                    int lastWP = fgv.myFleetGroupObject.homeSystemId;
                    if (!fgv.myFleetGroupObject.IsInOrbit())
                        lastWP = fgv.myFleetGroupObject.travelToSystemId;

                    if (waypoints.Count > 0)
                        lastWP = waypoints[waypoints.Count - 1];

					int[] path;
					float length;
					if (LogisticsManager.FindPathBetween(lastWP, targetId, GalaxyAtWarClient.LocalHumanActorID, out path, out length) && length != 0)
					{
						VectorLine fleetGroupGotoLine = _makeLine(fgv, path);
						gotoTargetsVisualization.Add(fleetGroupGotoLine);
						gotoTargetPaths.Add(path);
					}
                }
            }
        }
    }

	/// <summary>
	/// Called by a selected fleet group on reaching a waypoint; all previews are rebuilt so they
	/// start from the group's new position.
	/// </summary>
	void _onWaypointReached()
	{
        _clearGotoLines();
        _clearGotoLinesToFirstWaypoint();
		_createGotoLinesForVisualization(hoveredVisualization);
        _createGotoLinesToFirstWaypoint();
	}
	
	/// <summary>
	/// When a selected group is about to be destroyed, previews are cleared before it is deselected
	/// and rebuilt only if other groups remain selected.
	/// </summary>
	void _onFleetGroupDestroyed(FleetGroup fleetGroup)
	{
		if (selectedFleetGroups.Contains(fleetGroup))
		{
			_clearGotoLines();
			_clearGotoLinesToFirstWaypoint();
			DeselectOne(Visualization.GetById<FleetGroupVisualization>(fleetGroup.Id));
			if (selectedFleetGroups.Count > 0)
			{
				_createGotoLinesForVisualization(hoveredVisualization);
				_createGotoLinesToFirstWaypoint();
			}
		}
	}
	
	/// <summary>
	/// Removes a fleet that leaves its group from the per-fleet selection, with no click sound.
	/// </summary>
	void _onFleetRemovedFromGroup(FleetGroup fleetGroup, Fleet fleet)
	{
		if (IsFleetSelected(fleet))
		{
			ToggleFleetSelection(fleet, false);
		}
	}
	
	/// <summary>
	/// A selected group entering battle is deselected and previews are rebuilt. If nothing remains
	/// selected, the selection is empty and the waypoints were cleared, so both builders produce
	/// nothing.
	/// </summary>
	void _onJoinedBattle(FleetGroup fleetGroup)
	{
        if (selectedFleetGroups.Contains(fleetGroup))
        {
            _clearGotoLines();
            _clearGotoLinesToFirstWaypoint();
            DeselectOne(Visualization.GetById<FleetGroupVisualization>(fleetGroup.Id));
            _createGotoLinesForVisualization(hoveredVisualization);
            _createGotoLinesToFirstWaypoint();
        }
	}

	/// <summary>
	/// Registers this object as the instance, subscribes every input and FleetGroup handler, and
	/// starts the flat toggle in the deep state. ReleaseInstance removes the same set of handlers.
	/// </summary>
	void Awake()
    {
		if (instance != null)
		{
			MCDebug.Logger.LogError("GalaxyAtWarTacticalView::Awake - trying to create second instance!");
			gameObject.SetActive(false);
		}
		instance = this;

		// attach handlers
		GalaxyAtWarInput.HoverOn += HandleHoverOn;
		GalaxyAtWarInput.HoverOff += HandleHoverOff;
		GalaxyAtWarInput.FocusChanged += HandleFocusChanged;
        GalaxyAtWarInput.LeftClick += HandleLeftClick;
        GalaxyAtWarInput.RightClick += HandleRightClick;
        GalaxyAtWarInput.LeftDrag += HandleLeftDrag;
        GalaxyAtWarInput.RightDrag += HandleRightDrag;
        GalaxyAtWarInput.LeftPress += HandleLeftPress;
        GalaxyAtWarInput.LeftRelease += HandleLeftRelease;
        GalaxyAtWarInput.RightPress += HandleRightPress;
        GalaxyAtWarInput.RightRelease += HandleRightRelease;
		GalaxyAtWarInput.ZoomInOut += HandleZoomInOut;
        GalaxyAtWarInput.FlatToggle += HandleFlatToggle;
        
		FleetGroup.OnAboutToDestroy += _onFleetGroupDestroyed;
        FleetGroup.OnJoinedBattle += _onJoinedBattle;
		FleetGroup.OnFleetRemovedFromGroup += _onFleetRemovedFromGroup;

        // Starting in state_deepView with flatnessPercentage at 0 puts every position in the deep
        // layout from the first frame.
        flatToggleMachine = new StateMachine(state_deepView);
    }

	/// <summary>
	/// The camera is looked up here, not in Awake, so cameraTransform and mainCamera are null until
	/// Start has run.
	/// </summary>
	void Start()
    {
        cameraTransform = Camera.main.transform;
        mainCamera = Camera.main;
		cameraRepositionMachine = new StateMachine(state_idle);

        // Create a list of objects that will blend in when tactical view is activated
        GameObject rootZoomInfluencedRenderers = GameObject.Find("#World/#ZoomInfluencedRenderers");
        if (rootZoomInfluencedRenderers != null)
        {
            zoomInfluencedRenderers = rootZoomInfluencedRenderers.GetComponentsInChildren<MeshRenderer>();
        }
    }

    #endregion
	
	#region INPUT HANDLERS

    /// <summary>
    /// A press inside the tutorial popup or the single selection's popup starts dragging that
    /// popup, clears hover and previews, and returns true. Any other press becomes the anchor of a
    /// possible box selection and returns false.
    /// </summary>
    bool HandleLeftPress(Visualization visualization, Vector2 position)
    {
        if (TutorialPopup.IsInsideFloatingPopup(Utilities.ScreenToGuiPosition(position)))
        {
            draggingTutorialPopup = true;
			_setHoveredVisualization(null);
			_clearGotoLines();
            return true;
        }
        else if (selectedVisualizations.Count == 1 && selectedVisualizations[0].IsInsideFloatingPopup(Utilities.ScreenToGuiPosition(position)))
        {
            draggingFloatingPopup = true;
			_setHoveredVisualization(null);
			_clearGotoLines();
            return true;
        }

        selectionBoxCurrentPoint = selectionBoxAnchorPoint = position;
        return false;
    }

    /// <summary>
    /// A right press only records the anchor for a possible pan.
    /// </summary>
    bool HandleRightPress(Visualization visualization,  Vector2 position)
    {
        viewportMovementAnchorPoint = viewportMovementCurrentPoint = position;
        return true;
    }

    /// <summary>
    /// Ends a popup drag, or finishes a box selection by removing the highlights and selecting the
    /// boxed groups through MultiSelect; a plain click returns false.
    /// </summary>
    bool HandleLeftRelease(Visualization visualization, Vector2 position)
    {
        if (draggingFloatingPopup)
        {
            draggingFloatingPopup = false;
            return true;
        }
        else if (draggingTutorialPopup)
        {
            draggingTutorialPopup = false;
            return true;
        }
        else if (selectingWithBox)
        {
            selectingWithBox = false;
            selectionBoxAnchorPoint = selectionBoxCurrentPoint = Vector2.zero;

            // The foreach casts each entry to FleetGroupVisualization; HandleLeftDrag only ever
            // puts fleet group visualizations in this list.
            foreach (FleetGroupVisualization fgv in hilightedVisualizations)
                fgv.HandleHilightLost();

            // well, end and select stuff
            MultiSelect(hilightedVisualizations);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Ends a pan and resets both points; a right release without a pan returns false.
    /// </summary>
    bool HandleRightRelease(Visualization visualization, Vector2 position)
    {
        if (movingViewport)
        {
            movingViewport = false;
            viewportMovementAnchorPoint = viewportMovementCurrentPoint = Vector2.zero;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Drag deltas move whichever popup is being dragged, with y negated because GUI y grows
    /// downwards. Otherwise they move the box corner. Once the corner is more than 5 pixels from
    /// the anchor, box selection starts for non-spectators. From then on, each drag re-tests the
    /// local player's fleet groups against the box by screen position, skipping groups whose home
    /// system has a battle.
    /// </summary>
    bool HandleLeftDrag(Vector2 delta)
    {
        if (draggingFloatingPopup)
        {
            selectedVisualizations[0].MoveSelectionPopup(new Vector3(delta.x, -delta.y, 0));
            return true;
        }
        else if (draggingTutorialPopup)
        {
            TutorialPopup.GUI_MovePopup(new Vector3(delta.x, -delta.y, 0));
            return true;
        }
        else
        {
            selectionBoxCurrentPoint = selectionBoxCurrentPoint + delta;

            if (!selectingWithBox)
            {
                if (!GalaxyAtWarClient.IsSpectator && Vector2.Distance(selectionBoxAnchorPoint, selectionBoxCurrentPoint) > 5)
                {
                    selectingWithBox = true;
					_setHoveredVisualization(null);
					_clearGotoLines();
                }
            }
            else
            {
                // Builds the rectangle from two corners in either order; for example, anchor
                // (100,50) and current (40,90) give x 40, y 50, width 60 and height 40.
                Rect selectionRect = new Rect(
                    Mathf.Min(selectionBoxAnchorPoint.x, selectionBoxCurrentPoint.x),
                    Mathf.Min(selectionBoxAnchorPoint.y, selectionBoxCurrentPoint.y),
                    Mathf.Abs(selectionBoxAnchorPoint.x - selectionBoxCurrentPoint.x),
                    Mathf.Abs(selectionBoxAnchorPoint.y - selectionBoxCurrentPoint.y));

				GalaxyAtWarActor localActor = GalaxyAtWarClient.LocalHumanActor;
                List<Visualization> toSelect = new List<Visualization>();

                foreach (FleetGroup fg in localActor.fleetGroups)
                {
                    FleetGroupVisualization fgv = Visualization.GetById<FleetGroupVisualization>(fg.Id) as FleetGroupVisualization;
                    if (fgv.myFleetGroupObject.homeSystemId != -1)
                    {
                        PlanetSystem ps = (PlanetSystem)GalaxyAtWarObject.GetById<PlanetSystem>(fgv.myFleetGroupObject.homeSystemId);
                        if (ps.battle != null)
                            continue;
                    }

                    Vector2 screenPosition = mainCamera.WorldToScreenPoint(fgv.transform.position).xyAsVector2();
                    if (selectionRect.Contains(screenPosition))
                    {
                        toSelect.Add(fgv);
                        // Highlight gain and loss are sent only to groups entering or leaving the
                        // box, not to those already inside.
                        if (!hilightedVisualizations.Contains(fgv))
                        {
                            fgv.HandleHilightGain();
                        }
                    }
                }

                foreach (FleetGroupVisualization fgv in hilightedVisualizations)
                {
                    if (!toSelect.Contains(fgv))
                    {
                        fgv.HandleHilightLost();
                    }
                }

                hilightedVisualizations.Clear();
                hilightedVisualizations.AddRange(toSelect);

                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Accumulates the drag until it passes 5 pixels; the drag that crosses the threshold does not
    /// move the camera yet.
    /// </summary>
    bool HandleRightDrag(Vector2 delta)
    {
        viewportMovementCurrentPoint = viewportMovementCurrentPoint + delta;

        if (!movingViewport)
        {
            if (Vector2.Distance(viewportMovementAnchorPoint, viewportMovementCurrentPoint) > 5)
            {
                movingViewport = true;
            }
        }
        else
        {
            // Moves the camera opposite to the pointer, scaled by orthographicSize/384. At size
            // 768, a 10-pixel drag moves 20 world units before clamping.
            Vector3 desiredPosition = cameraTransform.position - delta.AsVector3() * (mainCamera.orthographicSize / 384.0f);
            ClampCameraPosition(ref desiredPosition);
            cameraTransform.position = desiredPosition;
            return true;
        }
        return false;
    }

    void ClampCameraPosition(ref Vector3 position)
    {
        // Although this might seem odd, we don't contain the camera transform inside the map, but we contain the visible viewport.
        // This calculates the offset of the origin of camera space in viewport space
        Vector3 cameraViewport = mainCamera.ViewportToWorldPoint(Vector3.zero);
        // The clamp range on each axis is the universe bounds shifted by the offset from the
        // camera's position to the viewport's (0,0) world point, so the range changes with
        // orthographic size.
        Vector3 offset = cameraViewport - cameraTransform.position;
        offset.z = 0.0f;
        position.x = Mathf.Clamp(position.x, GalaxyAtWarCore.universeTopLeft.x + offset.x, GalaxyAtWarCore.universeBottomRight.x - offset.x);
        position.y = Mathf.Clamp(position.y, GalaxyAtWarCore.universeTopLeft.y + offset.y, GalaxyAtWarCore.universeBottomRight.y - offset.y);
    }

    /// <summary>
    /// Ignored over the single selection's popup; otherwise replaces the selection with the clicked
    /// visualization, or clears it when the click hit nothing.
    /// </summary>
    bool HandleLeftClick(Visualization visualization, Vector2 position)
    {
        if (selectedVisualizations.Count == 1 && selectedVisualizations[0].IsInsideFloatingPopup(Utilities.ScreenToGuiPosition(position)))
            return false;

        SelectOne(visualization);
        return true;
    }

    /// <summary>
    /// Forwards the click to the visualization's HandleRMB through HandleAction; the popup area is
    /// excluded in the same way as for left clicks.
    /// </summary>
    bool HandleRightClick(Visualization visualization, Vector2 position)
    {
        if (selectedVisualizations.Count == 1 && selectedVisualizations[0].IsInsideFloatingPopup(Utilities.ScreenToGuiPosition(position)))
            return false;

        if (visualization != null)
            HandleAction(visualization, position);
        return true;
    }

    /// <summary>
    /// Ignored during box selection, popup dragging or over the popup. Otherwise sets the hover
    /// and, for non-spectators with selected fleet groups, adds preview lines. Returns false in
    /// every case.
    /// </summary>
    bool HandleHoverOn(Visualization visualization, Vector2 position)
    {
        if (selectingWithBox || draggingFloatingPopup || (selectedVisualizations.Count == 1 && selectedVisualizations[0].IsInsideFloatingPopup(Utilities.ScreenToGuiPosition(position))))
            return false;

        if (visualization != null)
		{
			_setHoveredVisualization(visualization);

			if (!GalaxyAtWarClient.IsSpectator)
			{
				if (selectedFleetGroups.Count > 0)
				{
					_createGotoLinesForVisualization(visualization);
				}
			}
        }
		
        return false;
    }

    /// <summary>
    /// Leaving a visualization clears the hover and every preview line.
    /// </summary>
    bool HandleHoverOff(Visualization visualization, Vector2 position)
    {
        if (selectingWithBox || draggingFloatingPopup)
            return false;

        if (visualization != null)
        {
			_setHoveredVisualization(null);
			_clearGotoLines();
			return true;
        }
        return false;
    }

    bool HandleFocusChanged(Visualization focusedVisualization, Vector2 position)
    {
        SetFocus(focusedVisualization);
        return true;
    }
    
    bool HandleScreenTap(Visualization visualization, Vector2 position)
    {
        return true;
    }
	
    /// <summary>
    /// The delta is added and clamped to [0,1]; for example, a target of 0.8 with a delta of 0.3
    /// gives 1.
    /// </summary>
    bool HandleZoomInOut(float delta, Vector2 position)
    {
        targetZoomLevel = Mathf.Clamp01(targetZoomLevel + delta);
        return true;
    }

    /// <summary>
    /// Flips the target and switches state, so the blend restarts from the current flatness.
    /// </summary>
    void HandleFlatToggle()
    {
        flatView = !flatView;

        if (flatView)
            flatToggleMachine.SwitchState(state_flatView);
        else
            flatToggleMachine.SwitchState(state_deepView);
    }

    #endregion

	#region SELECTION HANDLING

    /// <summary>
    /// A one-item list goes through SelectOne and gets the same sounds. Otherwise the selection is
    /// released and each item whose HandleSelected returns true is added. The select sound plays
    /// once for a non-empty list even if no item accepted, and an empty list only clears the
    /// selection.
    /// </summary>
    public void MultiSelect(IList<Visualization> vlist)
    {
        if (vlist.Count == 1)
        {
            SelectOne(vlist[0]);
        }
        else
        {
            ReleaseSelection();
            foreach (Visualization v in vlist)
            {
                if (v.HandleSelected())
                    AddVisualizationToSelection(v);
            }

			if (vlist.Count > 0)
				SoundsManager.TriggerOneShotEvent("GUI:SelectEntity");
        }
    }

    public static void HandleAction(Visualization v, Vector2 pos)
    {
		if (v != null)
			v.HandleRMB();
    }
    
    /// <summary>
    /// A right-click on a planet system while fleet groups are selected adds the system as a
    /// waypoint. With left Shift held the method stops there, so more waypoints can be queued.
    /// Otherwise the route is copied and the visuals cleared. Each selected group owned by the
    /// local player then gets an order: a docked group moves from its home system, and a group
    /// underway changes its route.
    /// </summary>
    public static void HandlePlanetSystemAction(PlanetSystemVisualization system)
    {
        if (GalaxyAtWarClient.IsSpectator)
            return;

        // Returns when nothing is selected or the single selection is not a fleet group; a
        // multi-selection passes, and entries that are not fleet groups are skipped below.
        if (instance.selectedVisualizations.Count == 0 || (instance.selectedVisualizations.Count == 1 && !(instance.selectedVisualizations[0] is FleetGroupVisualization)))
            return;

        instance._clearGotoLines();
        instance._addWaypoint(system);
        // The first waypoint also gets lines from each group to it.
        if (instance.waypoints.Count == 1)
        {
            instance._clearGotoLinesToFirstWaypoint();
            instance._createGotoLinesToFirstWaypoint();
        }

        if (Input.GetKey(KeyCode.LeftShift))
            return;

        // The copy is taken before _clearWaypointsVisuals empties waypointsPath.
        int[] myWaypointsPath = new int[instance.waypointsPath.Count];
        instance.waypointsPath.CopyTo(myWaypointsPath);

        instance._clearWaypointsVisuals();
        for (int i = 0; i < instance.selectedVisualizations.Count; i++)
        {
            FleetGroupVisualization fgv = instance.selectedVisualizations[i] as FleetGroupVisualization;
            if (fgv != null && fgv.myFleetGroupObject.OwnerId == GalaxyAtWarClient.LocalHumanActorID)
            {
                // lastWP is the home system for a docked group and -1 otherwise. A docked group
                // clicked onto its own system gets no order, while a group underway always gets
                // one.
                int lastWP = -1;
                if (fgv.myFleetGroupObject.IsInOrbit())
                    lastWP = fgv.myFleetGroupObject.homeSystemId;
                else
                    lastWP = -1;
                
                System.Collections.ArrayList myFleets = new System.Collections.ArrayList();
                if (instance.fleetSelection.Count == 0)
                {
                    myFleets.AddRange(fgv.myFleetGroupObject.Fleets);
                }
                else
                {
                    for (int a = 0; a < instance.fleetSelection.Count; a++)
                        myFleets.Add(instance.fleetSelection[a]);
                }
                
                // Each group gets its own copy of the route, which _prepareWaypointsForFleetGroup
                // prefixes with that group's position.
                System.Collections.ArrayList myPath = new System.Collections.ArrayList(myWaypointsPath);
                
                instance._prepareWaypointsForFleetGroup(fgv, ref myPath);
                
                if (lastWP != system.ObjectId)
                {
                    if (fgv.myFleetGroupObject.IsInOrbit())
					{
                        // The message is identified by the 64-bit hash of its name and addressed
                        // to the master client.
                        GalaxyAtWarClient.Instance.SendMultiMessage(GalaxyAtWarClient.MasterClientId, Utilities.Hash64bit("MultiOrderMoveFleetsDockedToSystemToAnotherSystem"), new object[]{GalaxyAtWarClient.LocalHumanActorID, lastWP, system.ObjectId, myFleets, myPath});
					}
                    else
					{
                        GalaxyAtWarClient.Instance.SendMultiMessage(GalaxyAtWarClient.MasterClientId, Utilities.Hash64bit("MultiOrderChangePathForFleetsEnroute"), new object[]{GalaxyAtWarClient.LocalHumanActorID, fgv.myFleetGroupObject.Id, system.ObjectId, myFleets, myPath});
					}
					SoundsManager.TriggerOneShotEvent("OrderAffirmation");
                }
                instance.fleetSelection.Clear();
            }
        }
    }
    
    /// <summary>
    /// Adds the fleet id when absent and removes it when present, so a second call undoes the
    /// first.
    /// </summary>
    public static void ToggleFleetSelection(Fleet fleet, bool withSound)
    {
        if (instance.fleetSelection.Contains(fleet.Id))
        {
            instance.fleetSelection.Remove(fleet.Id);
        }
        else
        {
            instance.fleetSelection.Add(fleet.Id);
        }
		
		if (withSound)
            SoundsManager.TriggerOneShotEvent("GUI:Click");
    }

    public static int GetFleetSelectionCount()
    {
        return instance.fleetSelection.Count;
    }

    public static bool IsFleetSelected(Fleet fleet)
    {
        return instance.fleetSelection.Contains(fleet.Id);
    }

    public static bool IsFleetSelected(int fleetId)
    {
        return instance.fleetSelection.Contains(fleetId);
    }

    /// <summary>
    /// Clears the focus only when the given visualization holds it, sending HandleFocusLost first
    /// if it is not null.
    /// </summary>
    public static void KillFocus(Visualization visualization)
    {
        if (instance.focusedVisualization == visualization)
        {
            if (instance.focusedVisualization != null)
                instance.focusedVisualization.HandleFocusLost();

            instance.focusedVisualization = null;
        }
    }

    /// <summary>
    /// True while any visualization is selected.
    /// </summary>
    public static bool isOpenWindows()
    {
        if (instance.selectedVisualizations.Count > 0)
        {
            return true;
        }
        return false;
    }

	/// <summary>
	/// Sends HandleDeselected to each selected visualization, then removes them one at a time so
	/// each fleet group unsubscribes from onWaypointReached. Waypoints, previews and the per-fleet
	/// selection are then cleared. With nothing selected, nothing is cleared.
	/// </summary>
	public static void ReleaseSelection()
	{
        if (instance.selectedVisualizations.Count > 0)
        {
            foreach (Visualization v in instance.selectedVisualizations)
                v.HandleDeselected();

            while (instance.selectedVisualizations.Count > 0)
                instance.RemoveVisualizationFromSelection(instance.selectedVisualizations[0]);

            instance._clearWaypointsVisuals();
            instance._clearGotoLines();
            instance.fleetSelection.Clear();
        }
	}	
    #endregion
    
    #region UPDATE, LATEUPDATE AND RENDERING
	/// <summary>
	/// Polls input first, then sets every preview line point's z to the depth of its planet system
	/// and redraws, so the lines follow the current depth. It then eases the zoom, steps both state
	/// machines, places the camera from the zoom, and writes the focus factor into material alpha.
	/// </summary>
	private void Update()
	{
		GalaxyAtWarInput.Update();
		for (int a = 0; a < gotoTargetsVisualization.Count; a++)
		{
			int iter = 0;
			VectorLine line = gotoTargetsVisualization[a];
			Vector3[] points = line.points3;
			int[] path = gotoTargetPaths[a];
			for (int i = 0; i < points.Length; i++)
			{
                // Maps a point index to a path index, assuming 13 points per hop: point 0 maps to
                // path[0], points 1–13 to path[1], and points 14–26 to path[2], matching how the
                // splines are built.
                int pathIter = (i % 13 == 0) ? iter++ : iter;
                PlanetSystemVisualization p1 = Visualization.GetById<PlanetSystemVisualization>(path[pathIter]) as PlanetSystemVisualization;
                points[i].z = p1.transform.position.z;
            }
			line.points3 = points;
			line.Draw3D();
		}
        
        for (int a = 0; a < waypointVisualizations.Count; a++)
        {
            VectorLine line = waypointVisualizations[a];
            // The first waypoints.Count entries are rings, each set to its system's depth; a later
            // entry is the path line along waypointsPath.
            if (a < waypoints.Count)
            {
                Vector3[] points = line.points3;
                PlanetSystemVisualization p1 = Visualization.GetById<PlanetSystemVisualization>(waypoints[a]) as PlanetSystemVisualization;
                for (int i = 0; i < points.Length; i++)
                {
                    points[i].z = p1.transform.position.z;
                }
                line.points3 = points;
                line.Draw3D();
            }
            else
            {
                Vector3[] points = line.points3;
                int iter = 0;
                for (int i = 0; i < points.Length; i++)
                {
                    int pathIter = (i % 13 == 0) ? iter++ : iter;
                    PlanetSystemVisualization p1 = Visualization.GetById<PlanetSystemVisualization>(waypointsPath[pathIter]) as PlanetSystemVisualization;
                    points[i].z = p1.transform.position.z;
                }
                line.points3 = points;
                line.Draw3D();
            }
        }
        
		foreach (KeyValuePair<FleetGroupVisualization, VectorLine> kvp in firstWaypointGotoLines)
		{
            VectorLine fline = kvp.Value;
            Vector3[] points = fline.points3;
            int[] path = firstWaypointGotoPaths[kvp.Key];
            int iter = 0;
            for (int i = 0; i < points.Length; i++)
            {
                int pathIter = (i % 13 == 0) ? iter++ : iter;
                PlanetSystemVisualization p1 = Visualization.GetById<PlanetSystemVisualization>(path[pathIter]) as PlanetSystemVisualization;
                points[i].z = p1.transform.position.z;
            }
            fline.points3 = points;
            fline.Draw3D();
		}

        // Halves the remaining distance each frame; from 0 towards 0.8 the values are 0.4, 0.6 and
        // then 0.7.
        currentZoomLevel = Mathf.Lerp(currentZoomLevel, targetZoomLevel, 0.5f);
        
        cameraRepositionMachine.Update();
        flatToggleMachine.Update();

        strategicViewInfluence = 1.0f - currentZoomLevel;

        Vector3 cameraPos = cameraTransform.position;
        // At zoom 1 the camera sits at z -900 with size 490; at zoom 0 it sits at z -4000 with
        // size 1500. At influence 0.5, z is -2450 and the size 995.
        float futureZ = Mathf.Lerp(-900.0f, -4000.0f, strategicViewInfluence);
        float futureOrtho = Mathf.Lerp(490.0f, 1500.0f, strategicViewInfluence);
        cameraTransform.position = new Vector3(cameraPos.x, cameraPos.y, futureZ);
        mainCamera.orthographicSize = futureOrtho;
        
        // Alpha gets more transparency as the focus distance is reduced
        for (int a = 0; a < zoomInfluencedRenderers.Length; ++a)
        {
            // sharedMaterial is changed, so every renderer using that material takes the new
            // alpha.
            Color newColor = zoomInfluencedRenderers[a].sharedMaterial.color;
            newColor.a = TacticalFocusFactor;
            zoomInfluencedRenderers[a].sharedMaterial.color = newColor;
        }
    }
	
    /// <summary>
    /// Runs after Update, so Update reads the focus factor computed in the previous frame. The
    /// camera is clamped after any movement made this frame.
    /// </summary>
    void LateUpdate()
	{
        calculateTacticalFocusFactor();

        Vector3 futureCamPosition = cameraTransform.position;
		ClampCameraPosition(ref futureCamPosition);
        cameraTransform.position = futureCamPosition;
    }
	
	/// <summary>
	/// Draws the selection box, the single selection's popup with its opening animation, the
	/// shrinking popups of recently deselected visualizations, and the tutorial popup. renderPopup
	/// is passed on as whether input is not blocked.
	/// </summary>
	void OnGUI()
	{
        GUI.depth = 100;
        bool renderPopup = !GalaxyAtWarInput.IsBlocked();

        drawingFloatingPopup = false;
        if (selectingWithBox)
        {
            Vector3 anchor = Utilities.ScreenToGuiPosition(selectionBoxAnchorPoint);
            Vector3 curent = Utilities.ScreenToGuiPosition(selectionBoxCurrentPoint);
            
            GUI.Box(new Rect(
                Mathf.Min(anchor.x, curent.x),
                Mathf.Min(anchor.y, curent.y),
                Mathf.Abs(anchor.x - curent.x),
                Mathf.Abs(anchor.y - curent.y)), string.Empty, GalaxyAtWarVisualizator.SelectionBoxStyle);
        }

        if (instance.selectedVisualizations.Count == 1)
        {
            Vector3 position = Camera.main.WorldToScreenPoint(instance.selectedVisualizations[0].transform.position);
            float pivotX = position.x;
            float pivotY = Screen.height - position.y;

            // The width grows during the first 0.1 s and the height from 0.1 s to 0.2 s. At 0.15 s
            // the width is 1 and the height about 0.5.
            float scaleX = Mathf.Lerp(0.01f, 1.0f, Mathf.Clamp01(10.0f*(Time.time-visualizationSelectionTimeStamp+0.0f)));
            float scaleY = Mathf.Lerp(0.01f, 1.0f, Mathf.Clamp01(10.0f*(Time.time-visualizationSelectionTimeStamp-0.1f)));

            GUIUtility.ScaleAroundPivot(new Vector2(scaleX, scaleY), new Vector2(pivotX, pivotY));
            instance.selectedVisualizations[0].GUI_DrawSelected(renderPopup);
            // Resetting the matrix keeps the scale from affecting later GUI drawing.
            GUI.matrix = Matrix4x4.identity;
            drawingFloatingPopup = true;
        }

        if (instance.previouselySelectedVisualizations.Count > 0)
        {
            foreach (KeyValuePair<Visualization, float> selectionEntry in previouselySelectedVisualizations)
            {
                Visualization visualizationInstance = selectionEntry.Key;
                float selectionTimeStamp = selectionEntry.Value;

                float scaleX = Mathf.Lerp(1f, 0.01f, Mathf.Clamp01(10.0f*(Time.time-selectionTimeStamp+0.0f)));
                float scaleY = Mathf.Lerp(1f, 0.01f, Mathf.Clamp01(10.0f*(Time.time-selectionTimeStamp-0.1f)));

                // The scales are passed as (scaleY, scaleX), so the height shrinks during the
                // first 0.1 s and the width after it.
                GUIUtility.ScaleAroundPivot(new Vector2(scaleY, scaleX), (visualizationInstance.SelectionRect.center));
                visualizationInstance.GUI_DrawSelected(renderPopup);
                GUI.matrix = Matrix4x4.identity;
            }

            // Keys are copied because a Dictionary cannot change while it is being enumerated;
            // entries older than 0.2 s, when both scales are at their minimum, are removed.
            Visualization[] toRemove = new Visualization[previouselySelectedVisualizations.Count];
            previouselySelectedVisualizations.Keys.CopyTo(toRemove, 0);
            for (int a = 0; a < toRemove.Length; a++)
            {
                if (Time.time - previouselySelectedVisualizations[toRemove[a]] > 0.2f)
                    previouselySelectedVisualizations.Remove(toRemove[a]);
            }
        }

        TutorialPopup.GUI_DrawPopup(renderPopup);
    }
    #endregion

	#region VISUALIZATION MANAGEMENT

	/// <summary>
	/// Null clears the current focus through KillFocus; otherwise the visualization becomes focused
	/// and receives HandleFocusGain.
	/// </summary>
	public static void SetFocus(Visualization visualization)
    {
        if (visualization == null)
        {
            KillFocus(instance.focusedVisualization);
        }
        else
        {
            instance.focusedVisualization = visualization;
            visualization.HandleFocusGain();
        }
    }

    /// <summary>
    /// Records a fleet group and subscribes to its onWaypointReached.
    /// RemoveVisualizationFromSelection undoes both, so adds and removes must pair up or the
    /// handler would be attached twice.
    /// </summary>
    void AddVisualizationToSelection(Visualization visualization)
    {
        FleetGroupVisualization fgv = visualization as FleetGroupVisualization;
        if (fgv != null)
        {
            FleetGroup fg = fgv.myFleetGroupObject;
            selectedFleetGroups.Add(fg);
            fg.onWaypointReached += _onWaypointReached;
        }
        
        instance.selectedVisualizations.Add(visualization);
        _visualizationSelectionChanged();
    }

    /// <summary>
    /// Removes every matching entry. When the selection becomes empty, waypoints and previews are
    /// cleared, and a popup drawn last frame is queued for the closing animation.
    /// </summary>
    void RemoveVisualizationFromSelection(Visualization visualization)
    {
        FleetGroupVisualization fgv = visualization as FleetGroupVisualization;
        if (fgv != null)
        {
            selectedFleetGroups.RemoveAll(_fg => _fg.Id == fgv.ObjectId);
            FleetGroup fg = fgv.myFleetGroupObject;
            fg.onWaypointReached -= _onWaypointReached;
        }
		
        instance.selectedVisualizations.RemoveAll(v => v == visualization);

        if (selectedVisualizations.Count == 0)
        {
            _clearWaypointsVisuals();
            _clearGotoLines();

            if (drawingFloatingPopup && !previouselySelectedVisualizations.ContainsKey(visualization))
                previouselySelectedVisualizations.Add(visualization, Time.time);
        }

        // A popup drag ends here because the dragged popup may no longer belong to the selection.
        if (draggingFloatingPopup)
            draggingFloatingPopup = false;

		_visualizationSelectionChanged();
    }

    /// <summary>
    /// The deselect sound plays only when clicking on nothing while something is selected.
    /// Selecting the already-selected visualization releases and re-adds it, which replays the
    /// opening animation.
    /// </summary>
    void SelectOne(Visualization visualization)
    {
        if (visualization == null && selectedVisualizations.Count > 0)
            SoundsManager.TriggerOneShotEvent("GUI:DeselectEntity");

        ReleaseSelection();
        if (visualization != null && visualization.HandleSelected())
		{
            AddVisualizationToSelection(visualization);

			if (visualization != null)
				SoundsManager.TriggerOneShotEvent("GUI:SelectEntity");
		}
    }

    /// <summary>
    /// Removes the visualization from the selection before notifying it, the reverse of
    /// ReleaseSelection's order; unselected visualizations are ignored.
    /// </summary>
    public static void DeselectOne(Visualization visualization)
    {
        if (instance.selectedVisualizations.Contains(visualization))
        {
            instance.RemoveVisualizationFromSelection(visualization);
            visualization.HandleDeselected();
        }
    }
    
    public static Visualization GetSingleSelection()
    {
        // Returns null for no selection and for a multi-selection alike.
        return instance.selectedVisualizations.Count == 1 ? instance.selectedVisualizations[0] : null;
    }
    #endregion

    #region CAMERA CONTROL

    /// <summary>
    /// Keeps the camera's current local z and shifts y by z × tan(pitch), so a tilted camera looks
    /// at the point rather than hanging above it. For example, z -900 and a pitch of 20° give about
    /// -327.6, so y becomes position.y + 327.6.
    /// </summary>
    public static void MoveCameraToPosition(Vector3 position, bool animate)
    {
        float camAngle = Camera.main.transform.localEulerAngles.x;
        float localHeight = Camera.main.transform.localPosition.z;

        Vector3 pos = position;
        Vector3 outfinalpos = pos;
        outfinalpos.z = localHeight;
        float sinus = localHeight * Mathf.Tan((Mathf.Deg2Rad) * camAngle);
        outfinalpos.y = pos.y - sinus;

        if (animate)
        {
            instance.initialCameraPosition = Camera.main.transform.position;
            instance.targetCameraPosition = outfinalpos;
            instance.cameraRepositionMachine.SwitchState(instance.state_reposition);
        }
        else
        {
            Camera.main.transform.position = outfinalpos;
        }
    }

	void state_idle()
	{}
	
	/// <summary>
	/// t is three times the time in state, so the camera reaches the target after one third of a
	/// second. Within one unit of the target, the machine returns to idle.
	/// </summary>
	void state_reposition()
	{
		Camera.main.transform.position = Vector3.Lerp(initialCameraPosition, targetCameraPosition, cameraRepositionMachine.TimeInState*3f);
        if (Vector3.Distance(Camera.main.transform.position, targetCameraPosition) < 1.0f)
        {
            cameraRepositionMachine.SwitchState(state_idle);
        }
	}
    #endregion

    /// <summary>
    /// Unsubscribes the handlers added in Awake, clears the selection lists and popup flags, and
    /// destroys every line. It then clears the static instance and destroys the GameObject.
    /// </summary>
    public override void ReleaseInstance()
    {
		// detach handlers
		GalaxyAtWarInput.HoverOn -= HandleHoverOn;
		GalaxyAtWarInput.HoverOff -= HandleHoverOff;
		GalaxyAtWarInput.FocusChanged -= HandleFocusChanged;
        GalaxyAtWarInput.LeftClick -= HandleLeftClick;
        GalaxyAtWarInput.RightClick -= HandleRightClick;
        GalaxyAtWarInput.LeftDrag -= HandleLeftDrag;
        GalaxyAtWarInput.RightDrag -= HandleRightDrag;
        GalaxyAtWarInput.LeftPress -= HandleLeftPress;
        GalaxyAtWarInput.LeftRelease -= HandleLeftRelease;
        GalaxyAtWarInput.RightPress -= HandleRightPress;
        GalaxyAtWarInput.RightRelease -= HandleRightRelease;
		GalaxyAtWarInput.ZoomInOut -= HandleZoomInOut;
        GalaxyAtWarInput.FlatToggle -= HandleFlatToggle;
        
		FleetGroup.OnAboutToDestroy -= _onFleetGroupDestroyed;
        FleetGroup.OnJoinedBattle -= _onJoinedBattle;
		FleetGroup.OnFleetRemovedFromGroup -= _onFleetRemovedFromGroup;

		selectedVisualizations.Clear();
		previouselySelectedVisualizations.Clear();
        drawingFloatingPopup = false;
        draggingFloatingPopup = false;

        _clearGotoLines();
        _clearGotoLinesToFirstWaypoint();
        _clearWaypointsVisuals();

        instance = null;
        Destroy(gameObject);
    }

    private void calculateTacticalFocusFactor()
    {
        // Substract a fraction of it to offset the negative region... this makes the factor remains in 1.0 for a sufficiently far distance
        float constMultiplier = 20.00002f;
        // With a multiplier of about 20 and a weight of 1.25, the offset is about -12, so the
        // factor is clamp(20 × zoom - 12). That is 0 at zoom 0.6 and below, 1 at 0.65 and above,
        // and 0.5 at 0.625.
        float offsetWeight = 1.25f;

        float offset = 0.5f - 0.5f*constMultiplier*offsetWeight;
        
        _tacticalFocusFactor = Mathf.Clamp01(constMultiplier*ZoomFactor + offset);
    }

    public static void ModifyVisualizationDepth(Vector3 position, Transform transform)
    {
        ModifyPositionDepth(ref position);
        transform.position = position;
    }
    
    /// <summary>
    /// In the flat view z is fixed at 300. Otherwise z grows with the plain xy distance to the
    /// camera and is blended towards 300 by flatness. For example, at distance 500 with flatness 0,
    /// z = -90 + 160 = 70; with flatness 0.5, z is 185.
    /// </summary>
    public static void ModifyPositionDepth(ref Vector3 position)
    {
        if (instance.flatnessPercentage == 1.0f)
        {
            position.z = FlatState_DistanceFromCamera;
            return;
        }

        Vector2 tpos = position.xyAsVector2();
        Vector2 camPos = instance.cameraTransform.position.xyAsVector2();
        float sqDistanceToCamera = Vector2.Distance(tpos, camPos);
        position.z = Mathf.Lerp(-DeepState_CloseToCameraFactor + sqDistanceToCamera * DeepState_DepthMultiplier, FlatState_DistanceFromCamera, instance.flatnessPercentage);
    }

    public static float StrategicViewInfluence
    {
        get { return instance.strategicViewInfluence; }
    }

    public static float ZoomFactor
    {
        // Equals currentZoomLevel from the latest Update: 1 fully zoomed in and 0 fully zoomed
        // out.
        get { return 1.0f - instance.strategicViewInfluence; }
    }

    // Controls whether sub 3d components will be present or not
    float _tacticalFocusFactor;
    /// <summary>
    /// Stays in [0,1]; it is written only in LateUpdate by calculateTacticalFocusFactor.
    /// </summary>
    public static float TacticalFocusFactor
    {
        get { return instance._tacticalFocusFactor; }
    }
}

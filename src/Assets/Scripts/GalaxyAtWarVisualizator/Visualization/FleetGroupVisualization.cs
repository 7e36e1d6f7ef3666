/*
 * Presents one fleet group on the galaxy map and in its selection popup. OnInitiallySynced looks
 * up the group model, subscribes to its events, finds the child labels and sprites, and builds a
 * ring line for mission objectives and a click selector for fleet tiles. Each Render call places
 * the group at a home system's parking spot or along its route through a MovementController, lays
 * out the labels in GUI-camera space, blends icon alpha and restyles the route lines that the
 * movement events rebuild. GUI_DrawSelected draws the popup, sends invade, unload or destroy
 * orders to the master client, and passes clicks on fleet tiles to the selector. Render calls
 * movementController without a null check in its parked and en-route branches, so SetupPosition
 * must have assigned it first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[RequireComponent(typeof(Collider))]
public class FleetGroupVisualization : FleetVisualization
{
    /// <summary>
    /// Group model looked up by objectId in OnInitiallySynced; every handler below reads fleets,
    /// owner, path and travel state from it.
    /// </summary>
    public FleetGroup myFleetGroupObject;
    /// <summary>
    /// Copy of the model's Id, set once the model is resolved.
    /// </summary>
    public int id;
    
    /// <summary>
    /// Recycled selector marker; non-null means this group is currently shown as selected, which
    /// Render checks before calling DeselectOne.
    /// </summary>
    private GameObject selectionObject;
    /// <summary>
    /// Hover and highlight markers are both spawned from fleetGroupHoverPrefab, so both are
    /// returned to that same pool.
    /// </summary>
    private GameObject hoverObject;
    private GameObject hilightObject;
    /// <summary>
    /// Plate label showing the fleet count; the three ETA labels below it share its colour and
    /// alpha.
    /// </summary>
    private tk2dTextMesh fleetPlateLabel;
    private tk2dTextMesh fleetETAmin;
    private tk2dTextMesh fleetETAsec;
    private tk2dTextMesh fleetETAmsec;
    private tk2dSprite icon;
    /// <summary>
    /// Second icon whose alpha is the complement of the main icon's tactical-focus alpha, so one
    /// fades in as the other fades out.
    /// </summary>
    private tk2dSprite replacementIcon;
    /// <summary>
    /// Mirrors whether labels and icon are active, so the enable and disable helpers only call
    /// SetActive on an actual change.
    /// </summary>
    private bool rendererEnabled;
	
	/// <summary>
	/// Static, so one pinned popup rectangle is shared by every fleet group; HandleDeselected saves
	/// into it and HandleSelected reads it while pinned.
	/// </summary>
	static Rect pinnedRect;

    /// <summary>
    /// Static pin toggle shared by all groups; the popup's toggle writes it and selection code
    /// reads it.
    /// </summary>
    private static bool isPinned = false;

    /// <summary>
    /// Yellow ring around the group, shown only while the group or one of its fleets is a mission
    /// objective.
    /// </summary>
    private Vectrosity.VectorLine missionObjectiveLine;

    /// <summary>
    /// One line per hop of the travel path; entry 0 is the hop nearest the group, and Render moves
    /// its start point to the group each frame.
    /// </summary>
    private List<Vectrosity.VectorLine> gotoLines = new List<Vectrosity.VectorLine>();
    private FleetSelectController fleetSelectController;

    private MovementController movementController;

    /// <summary>
    /// Screen-space rectangles of the fleet tiles drawn in the last popup pass, keyed by fleet Id,
    /// used to hit-test clicks after the popup group closes.
    /// </summary>
    private Dictionary<int, Rect> fleetRects = new Dictionary<int, Rect>();

    /// <summary>
    /// Two-state machine fed with GUI events over a fleet tile, which sends each press to either
    /// the single-click or the double-click callback with the tile's fleet id.
    /// </summary>
    class FleetSelectController
    {
        /// <summary>
        /// Starts in state_mouseUp; EnterState is used to run each state's one-time entry code.
        /// </summary>
        private StateMachine sm;
        /// <summary>
        /// Fleet id under the cursor for the current Update call.
        /// </summary>
        private int regionId;
        /// <summary>
        /// Fleet id recorded at the last mouse-down; -1 means none since the up state was entered.
        /// </summary>
        private int focusedRegionId;
        private bool repeated;
        /// <summary>
        /// Time.time of the last recorded mouse-down, compared against a 0.25 second window.
        /// </summary>
        private float lastTimeMouseDown;

        private Action<int> singleClick;
        private Action<int> doubleClick;

        public FleetSelectController(Action<int> singleClick, Action<int> doubleClick)
        {
            sm = new StateMachine(state_mouseUp);

            this.singleClick = singleClick;
            this.doubleClick = doubleClick;
        }

        /// <summary>
        /// On entry clears the repeat flag and focus; a mouse-down then records the region and time
        /// and moves to the down state.
        /// </summary>
        private void state_mouseUp()
        {
            if (sm.EnterState)
            {
                repeated = false;
                focusedRegionId = -1;
            }
            if (Event.current.type == EventType.mouseDown)
            {
                // A press is marked repeated only when focusedRegionId still equals the current
                // region and under 0.25 s have passed since the previous recorded press.
                if (focusedRegionId == regionId && (Time.time - lastTimeMouseDown) < 0.25f)
                {
                    repeated = true;
                }
                focusedRegionId = regionId;
                lastTimeMouseDown = Time.time;

                sm.SwitchState(state_mouseDown);
            }
        }

        /// <summary>
        /// Fires one callback on entry only, so further events while the button is held do not
        /// repeat it; a mouse-up returns to the up state.
        /// </summary>
        private void state_mouseDown()
        {
            if (sm.EnterState)
            {
                if (repeated)
                {
                    doubleClick(regionId);
                }
                else
                {
                    singleClick(regionId);
                }
            }
            if (Event.current.type == EventType.mouseUp)
            {
                sm.SwitchState(state_mouseUp);
            }
        }

        /// <summary>
        /// The region is stored before stepping the machine so the state methods read the fleet id
        /// of this event.
        /// </summary>
        public void Update(int regionId)
        {
            this.regionId = regionId;
            sm.Update();
        }
    }

    protected override void OnInitiallySynced()
    {
        base.OnInitiallySynced();
        // Everything below depends on the model; the handlers subscribed next route its events
        // into this view.
        myFleetGroupObject = GalaxyAtWarObject.GetById<FleetGroup>(objectId);

        myFleetGroupObject.onDestroyed += OnDestroyed;
        myFleetGroupObject.onMovementStarted += OnMovementStarted;
        myFleetGroupObject.onPathChanged += OnPathChanged;
        myFleetGroupObject.onWaypointReached += OnWaypointReached;
        myFleetGroupObject.onMovementFinished += OnMovementFinished;
        myFleetGroupObject.onAttritionChanged += OnAttritionChanged;
        myFleetGroupObject.onRepairStatusChanged += OnRepairStatusChanged;

        // The prefab must contain these child paths; if FindChild finds nothing, the GetComponent
        // call on its null result fails.
        fleetPlateLabel = transform.FindChild("Plate/Label").GetComponent<tk2dTextMesh>();
        fleetETAmin = transform.FindChild("Plate/LabelETAmin").GetComponent<tk2dTextMesh>();
        fleetETAsec = transform.FindChild("Plate/LabelETAsec").GetComponent<tk2dTextMesh>();
        fleetETAmsec = transform.FindChild("Plate/LabelETAmsec").GetComponent<tk2dTextMesh>();
        icon = transform.FindChild("Icon").GetComponent<tk2dSprite>();        
        replacementIcon = transform.FindChild("GUI_Replacement").GetComponent<tk2dSprite>();
        // Centre the replacement icon and hide it; Render later positions it and activates it only
        // when its alpha is above zero.
        replacementIcon.transform.localPosition = Vector3.zero;
        replacementIcon.gameObject.SetActive(false);

        // cache me
        id = myFleetGroupObject.Id;

        // set up the mission objective line
        var points = new Vector3[64];
		// Step is 40/7 ≈ 5.714 degrees, and 63 steps give exactly 360 degrees, so point 63 lands
		// on point 0 and the 64 points close a ring of radius 25 in the local XY plane.
		float step = 2.0f * 20.0f / 7.0f;

		for (var i = 0; i < 64; i++)
        {
            var p = Vector3.zero;
            p.x += Mathf.Sin(i * step * Mathf.Deg2Rad) * 25.0f;
            p.y += Mathf.Cos(i * step * Mathf.Deg2Rad) * 25.0f;

            points[i] = p;
        }

        missionObjectiveLine = new Vectrosity.VectorLine(
                "missionObjectiveLine",
                points,
                Color.yellow,
                GalaxyAtWarVisualizator.Instance.missionObjectiveLineMaterial,
                15.0f,
                Vectrosity.LineType.Continuous,
                Vectrosity.Joins.Weld);
        // Drawn attached to this transform so the ring follows the group; it starts hidden and
        // Render decides its visibility every frame.
        missionObjectiveLine.Draw3DAuto(transform);
        missionObjectiveLine.active = false;

        // The first callback handles a single click and toggles only the clicked fleet; the second
        // handles a double click.
        fleetSelectController = new FleetSelectController(
            fleetId =>
            {
                var fleet = GalaxyAtWarObject.GetById<Fleet>(fleetId);

                GalaxyAtWarInput.StartGUIAction();
                GalaxyAtWarTacticalView.ToggleFleetSelection(fleet, true);
            },
            fleetId =>
            {
                var fleet = GalaxyAtWarObject.GetById<Fleet>(fleetId);

                GalaxyAtWarInput.StartGUIAction();

                // The clicked fleet's current state is the target: each other fleet of the same
                // type, or every fleet while LeftShift is held, that differs from it is toggled.
                // Example: clicked Battle fleet selected, two other Battle fleets unselected, both
                // become selected, and Siege fleets stay as they are.
                var oldState = GalaxyAtWarTacticalView.IsFleetSelected(fleet);
                for (var i = 0; i < myFleetGroupObject.Fleets.Length; i++)
                {
                    var otherFleet = GalaxyAtWarObject.GetById<Fleet>(myFleetGroupObject.Fleets[i]);

                    var isSameType = otherFleet.FleetType == fleet.FleetType || Input.GetKey(KeyCode.LeftShift);

                    if (isSameType && GalaxyAtWarTacticalView.IsFleetSelected(otherFleet) != oldState)
                    {
                        GalaxyAtWarTacticalView.ToggleFleetSelection(otherFleet, false);
                    }
                }
            }
        );

		// Icon starts in the owner's colour at alpha 0; Render raises the alpha through the
		// tactical focus factor.
		Color orginal = GalaxyAtWarClient.Instance.GetActorById(myFleetGroupObject.OwnerId).MyColor;
		orginal.a = 0;
		icon.color = orginal;

        // Forced refresh builds the sprite and count from the current fleets; rendererEnabled is
        // then seeded from the icon's real state so the toggle guards start in step.
        UpdateIconAndPlate(true);
        rendererEnabled = icon.gameObject.activeSelf;
    }

    /// <summary>
    /// Returns every spawned marker to its pool, destroys the objective ring and all route lines,
    /// and re-centres the replacement icon before the object is reused.
    /// </summary>
    public override void OnAboutToFree()
    {
        base.OnAboutToFree();

        if (selectionObject != null)
        {
            Recycler.Free(Recycler.instance.fleetGroupSelectorPrefab, ref selectionObject);
        }

        if (hoverObject != null)
        {
            Recycler.Free(Recycler.instance.fleetGroupHoverPrefab, ref hoverObject);
        }

        if (hilightObject != null)
        {
            // The highlight marker came from the hover prefab in HandleHilightGain, so it goes
            // back to that pool.
            Recycler.Free(Recycler.instance.fleetGroupHoverPrefab, ref hilightObject);
        }

        if (missionObjectiveLine != null)
        {
            Vectrosity.VectorLine.Destroy(ref missionObjectiveLine);
        }

        replacementIcon.transform.localPosition = Vector3.zero;

        _clearGotoLines();
    }
    
    /// <summary>
    /// A group with both travel ends set counts as en route and takes priority over a home system;
    /// otherwise it is parked at the home system's parking lot.
    /// </summary>
    protected override void SetupPosition()
    {
        base.SetupPosition();

        if (myFleetGroupObject.travelFromSystemId != -1 && myFleetGroupObject.travelToSystemId != -1)
        {
            PlanetSystem aTravelFromSystem = myFleetGroupObject.travelFromSystem;
            PlanetSystem aTravelToSystem = myFleetGroupObject.travelToSystem;
            
            // The en-route controller starts from both system positions and the current
            // travelProgress, so a group synced mid-journey appears at its partway point.
            movementController = new MovementController(transform, aTravelFromSystem.position, aTravelToSystem.position, myFleetGroupObject.travelProgress);
        }
        else if (myFleetGroupObject.homeSystemId != -1)
        {
            var systemVisualization = Visualization.GetById<PlanetSystemVisualization>(myFleetGroupObject.homeSystemId) as PlanetSystemVisualization;
            movementController = new MovementController(transform, systemVisualization.FleetGroupParkingLot);
        }
        else
        {
            // Neither case holds, so movementController is left unchanged and the assertion logs
            // the inconsistent state.
            MCDebug.Logger.Assert("Fleet setup failed. Fleet " + myFleetGroupObject.Id + " is neither near system, nor enroute.");
        }
    }

    /// <summary>
    /// Returns this GameObject to the pool, removes the registry entry by objectId, then detaches
    /// the listed event handlers.
    /// </summary>
    protected void OnDestroyed()
    {
        // Recycler.Free takes a ref argument, and a property such as gameObject cannot be passed
        // by ref, so it is copied into a local first.
        GameObject go = gameObject;
        Recycler.Free(Recycler.instance.fleetGroupPrefab, ref go);

        Visualization.DeleteById<FleetGroupVisualization>(objectId);

        // unsubscribe
        myFleetGroupObject.onDestroyed -= OnDestroyed;
        myFleetGroupObject.onMovementStarted -= OnMovementStarted;
        myFleetGroupObject.onPathChanged -= OnPathChanged;
        myFleetGroupObject.onMovementFinished -= OnMovementFinished;
        myFleetGroupObject.onWaypointReached -= OnWaypointReached;
        myFleetGroupObject.onAttritionChanged -= OnAttritionChanged;
    }

    /// <summary>
    /// Builds one line per consecutive pair in travelPath. Example: path [3, 8, 5] gives group→8
    /// and 8→5. A path with fewer than two entries draws nothing.
    /// </summary>
    protected void OnMovementStarted()
    {
        GalaxyAtWarActor actor = GalaxyAtWarClient.Instance.GetActorById(myFleetGroupObject.OwnerId);
        Vector3 lastEnd = Vector3.zero;

        for (int i = 0; i < myFleetGroupObject.travelPath.Count - 1; i++)
        {
            int from = (int)myFleetGroupObject.travelPath[i];
            int to = (int)myFleetGroupObject.travelPath[i + 1];
            PlanetSystem aFirstSystem = GalaxyAtWarObject.GetById<PlanetSystem>(from);
            PlanetSystem aSecondSystem = GalaxyAtWarObject.GetById<PlanetSystem>(to);

            Vector3 pos1 = aFirstSystem.position;
            Vector3 pos2 = aSecondSystem.position;
            // The first hop starts at the group's current position rather than the first system,
            // so the line begins where the fleet is.
            if (i == 0)
            {
                lastEnd = pos2 = aSecondSystem.position;
                pos1 = transform.localPosition;
            }
            if (i == 1)
            {
                pos1 = lastEnd;
            }

            // Created transparent and then set to the owner's colour at alpha 0; Render applies
            // currentAlpha on the next frame.
            var result = new Vectrosity.VectorLine("gotoLine", new Vector3[2] { pos1, pos2 }, new Color(0, 0, 0, 0),
                GalaxyAtWarVisualizator.Instance.gotoLineMaterial,
                9f);
            result.Draw3DAuto(GalaxyAtWarVisualizator.WorldTransform);
            result.SetTextureScale(1f);
            Color color = actor.MyColor;
            color.a = 0;
            result.SetColor(color);
            gotoLines.Add(result);

            // For groups not owned by the local player, only the first hop is drawn, so the rest
            // of the route is not shown.
            if ( GalaxyAtWarClient.LocalHumanActorID != myFleetGroupObject.OwnerId)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Rebuilds the route lines from scratch for the new path.
    /// </summary>
    protected void OnPathChanged()
    {
        _clearGotoLines();
        OnMovementStarted();
    }

    /// <summary>
    /// Rebuilds the route lines like OnMovementStarted, but the first hop starts at the first path
    /// system and the colour takes currentAlpha at once; Render then moves that start point to the
    /// group.
    /// </summary>
    protected void OnWaypointReached()
    {
        _clearGotoLines();
        GalaxyAtWarActor actor = GalaxyAtWarClient.Instance.GetActorById(myFleetGroupObject.OwnerId);
        Vector3 lastEnd = Vector3.zero;

        for (int i = 0; i < myFleetGroupObject.travelPath.Count - 1; i++)
        {
            int from = (int)myFleetGroupObject.travelPath[i];
            int to = (int)myFleetGroupObject.travelPath[i + 1];
            PlanetSystem aFirstSystem = GalaxyAtWarObject.GetById<PlanetSystem>(from);
            PlanetSystem aSecondSystem = GalaxyAtWarObject.GetById<PlanetSystem>(to);

            Vector3 pos1 = aFirstSystem.position;
            Vector3 pos2 = aSecondSystem.position;
            if (i == 0)
            {
                lastEnd = pos2 = aSecondSystem.position;
            }
            if (i == 1)
            {
                pos1 = lastEnd;
            }

            var result = new Vectrosity.VectorLine("gotoLine", new Vector3[2] { pos1, pos2 }, GalaxyAtWarVisualizator.Instance.gotoLineMaterial,
                9f);
            result.Draw3DAuto(GalaxyAtWarVisualizator.WorldTransform);
            result.SetTextureScale(1f);
            Color color = actor.MyColor;
            color.a = currentAlpha;
            result.SetColor(color);
            gotoLines.Add(result);

            if ( GalaxyAtWarClient.LocalHumanActorID != myFleetGroupObject.OwnerId)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Attrition does not change the fleet count, so the refresh is forced.
    /// </summary>
    protected void OnAttritionChanged()
    {
        UpdateIconAndPlate(true);
    }

    protected void OnRepairStatusChanged()
    {
        UpdateIconAndPlate(true);
    }

    /// <summary>
    /// VectorLine.Destroy takes a ref, so each entry is copied to a local before destroying it; the
    /// list is then emptied in one step.
    /// </summary>
    void _clearGotoLines()
    {
        for (var i = 0; i < gotoLines.Count; i++)
        {
            var line = gotoLines[i];

            Vectrosity.VectorLine.Destroy(ref line);
        }

        gotoLines.Clear();
    }

    /// <summary>
    /// Reaching the end of the path leaves no route to draw.
    /// </summary>
    protected void OnMovementFinished(int systemId)
    {
        _clearGotoLines();
    }

    void _enableRenderer()
    {
        if (!rendererEnabled)
        {
            fleetPlateLabel.gameObject.SetActive(true);
            fleetETAmin.gameObject.SetActive(true);
            fleetETAsec.gameObject.SetActive(true);
            fleetETAmsec.gameObject.SetActive(true);
            icon.gameObject.SetActive(true);

            rendererEnabled = true;
        }
    }

    void _disableRenderer()
    {
        if (rendererEnabled)
        {
            fleetPlateLabel.gameObject.SetActive(false);
            fleetETAmin.gameObject.SetActive(false);
            fleetETAsec.gameObject.SetActive(false);
            fleetETAmsec.gameObject.SetActive(false);
            icon.gameObject.SetActive(false);
            
            rendererEnabled = false;
        }
    }

    /// <summary>
    /// Fleet count at the last icon refresh, 0 until the first one; Render compares it to skip
    /// rebuilding the sprite every frame.
    /// </summary>
    int prevFrameFleetCount;
    /// <summary>
    /// Builds the sprite name from type flags in the fixed order B, I, S. Example: Battle and Siege
    /// fleets give "FleetGroup_BS", only Invasion gives "FleetGroup_I", and an empty group gives
    /// "FleetGroup_". A change of fleet types at the same count refreshes only when forced.
    /// </summary>
    void UpdateIconAndPlate(bool force)
    {
        // update counter and icon only when fleet count in group changed
        if (force || myFleetGroupObject.Fleets.Length != prevFrameFleetCount)
        {
            var hasBattleship = false;
            var hasCapital = false;
            var hasCarrier = false;
            foreach (var id in myFleetGroupObject.Fleets)
            {
                var aFleet = GalaxyAtWarObject.GetById<Fleet>(id);
                if (aFleet.FleetType == EFleetType.Battle)
                {
                    hasBattleship = true;
                }
                if (aFleet.FleetType == EFleetType.Siege)
                {
                    hasCarrier = true;
                }
                if (aFleet.FleetType == EFleetType.Invasion)
                {
                    hasCapital = true;
                }
            }

            var iconSpriteName = string.Format("FleetGroup_{0}{1}{2}", 
                hasBattleship ? "B" : string.Empty, hasCapital ? "I" : string.Empty, hasCarrier ? "S" : string.Empty);

            // The built name must exist in the sprite collection for the icon to change.
            icon.spriteId = icon.GetSpriteIdByName(iconSpriteName);

            fleetPlateLabel.text = myFleetGroupObject.Fleets.Length.ToString();
            fleetPlateLabel.Commit();

            prevFrameFleetCount = myFleetGroupObject.Fleets.Length;
        }
    }

    /// <summary>
    /// Chooses between three cases: parked at a home system with fleets, en route with fleets, or
    /// neither. It then restyles the route lines, lays out labels and markers in GUI-camera space,
    /// and updates alpha, ETA text and the objective ring.
    /// </summary>
    protected override void Render()
    {
        base.Render();

        if (myFleetGroupObject.homeSystemId != -1 && myFleetGroupObject.Fleets.Length > 0)
        {
            // stationary render (at parking lot)
            var aHomeSystem = GalaxyAtWarObject.GetById<PlanetSystem>(myFleetGroupObject.homeSystemId);
            var aSystemVisualization = Visualization.GetById<PlanetSystemVisualization>(aHomeSystem.Id) as PlanetSystemVisualization;

            Vector3 parkingLot = aSystemVisualization.FleetGroupParkingLot;

            // A battle at the home system hides the group and disables its collider so it cannot
            // be clicked, and deselects it if it was selected.
            var battleInProgress = (aHomeSystem.battle != null);
            if (battleInProgress)
            {
                // in battle -> away and disable
                if (selectionObject != null)
                {
                    GalaxyAtWarTacticalView.DeselectOne(this);
                }
                _disableRenderer();
                collider.enabled = false;
            }
            else
            {
                // no battle in progress -> enable
                _enableRenderer();
                collider.enabled = true;

                // and check parking lot
                var systemFleetGroupCount = aHomeSystem.fleetGroups.Count;
                // The parking spot is adjusted only when exactly two groups share the system. A
                // group not owned by the system's non-neutral owner gets the spot mirrored through
                // the system centre, so the two groups sit on opposite sides.
                if (systemFleetGroupCount == 2)
                {
                    for (int i = 0; i < systemFleetGroupCount; i++)
                    {
                        if (aHomeSystem.OwnerId == ActorId.Neutral)
                        {
                            if (GalaxyAtWarClient.LocalHumanActorID != myFleetGroupObject.OwnerId)
                            {
                                parkingLot = aSystemVisualization.FleetGroupParkingLot;
                            }
                        }
                        else
                        {
                            if (aHomeSystem.OwnerId == myFleetGroupObject.OwnerId)
                            {
                                continue;
                            }
                            else
                            {
                                // Point reflection 2C − P. Example: centre (10,0,0) and parking
                                // lot (12,0,0) give (8,0,0).
                                parkingLot = 2 * aSystemVisualization.transform.position - aSystemVisualization.FleetGroupParkingLot;
                            }
                        }
                    }
                }
            }

            // Parked groups follow the chosen spot even while hidden by a battle.
            movementController.UpdateStationary(parkingLot);
        }
        else if (myFleetGroupObject.travelFromSystemId != -1 && myFleetGroupObject.travelToSystemId != -1 && myFleetGroupObject.Fleets.Length > 0)
        {
            // enroute render
            _enableRenderer();
            collider.enabled = true;
            
            // Distance, progress, speed multiplier and connection bonus go to the controller,
            // which places the group between the two systems.
            movementController.UpdateEnroute(
                myFleetGroupObject.travelFromSystem.position,
                myFleetGroupObject.travelToSystem.position,
                myFleetGroupObject.travelDistance,
                myFleetGroupObject.travelProgress,
                myFleetGroupObject.travelSpeedMultiplier,
                myFleetGroupObject.travelSpeedConnectionBonus);
        }
        else
        {
            // lost it completely
            _disableRenderer();
            collider.enabled = false;
            transform.localScale = Vector3.one;
    
            if (selectionObject != null)
            {
                GalaxyAtWarTacticalView.DeselectOne(this);
            }
        }

        Color col = GalaxyAtWarVisualizator.GetActorColor(myFleetGroupObject.OwnerId);

        // apply alpha from vis manager info
        col.a = currentAlpha;

        // Each point goes through ModifyPositionDepth on a local copy, is written back into the
        // array, and the array is reassigned to the line.
        for (int i = 0; i < gotoLines.Count; i++)
        {
            var lineObj = gotoLines[i];

            var points = lineObj.points3;
            for (int j = 0; j < points.Length; j++)
            {
                var point = points[j];

                GalaxyAtWarTacticalView.ModifyPositionDepth(ref point);

                points[j] = point;
            }

            lineObj.points3 = points;

            // The texture offset of −time × 0.3 scrolls the line pattern over time; at time 10 the
            // offset is −3.
            lineObj.SetTextureScale(5.0f, -GalaxyAtWarTimer.time * 0.3f);
            lineObj.SetColor(col);
        }

        if (gotoLines.Count > 0)
        {
            // The first hop's start follows the group's world position each frame, replacing
            // whatever start point it was built with.
            gotoLines[0].points3 = new [] { transform.position, gotoLines[0].points3[1]};
            gotoLines[0].SetTextureScale(5.0f, -GalaxyAtWarTimer.time * 0.3f);
        }

        // Animate stats
        float textSizeFactor = 2.65f - GalaxyAtWarTacticalView.ZoomFactor;
        
        // reposotion stats

        Vector3 fleetLabelPos = GalaxyAtWarVisualizator.Instance.GuiCamera.ScreenToWorldPoint(
                                    Camera.main.WorldToScreenPoint(transform.position) +
                                    ((Vector3.down * 0.7f + Vector3.right * 0.4f) * 22.0f * (1.0f - GalaxyAtWarTacticalView.StrategicViewInfluence)));
        // Offsets are in screen pixels from the projected group position: unit direction × 22 × (1
        // − StrategicViewInfluence). The plate sits 15.4 px down and 8.8 px right at zero
        // influence, and every offset collapses to the icon at full influence.
        Vector3 fleetETAposMin = GalaxyAtWarVisualizator.Instance.GuiCamera.ScreenToWorldPoint(
                                    Camera.main.WorldToScreenPoint(transform.position) +
                                    ((Vector3.down * textSizeFactor + Vector3.right * 0.17f) * 22.0f * (1.0f - GalaxyAtWarTacticalView.StrategicViewInfluence)));
        Vector3 fleetETAposSec = GalaxyAtWarVisualizator.Instance.GuiCamera.ScreenToWorldPoint(
                                    Camera.main.WorldToScreenPoint(transform.position) +
                                    ((Vector3.down * textSizeFactor + Vector3.right * -0.31f) * 22.0f * (1.0f - GalaxyAtWarTacticalView.StrategicViewInfluence)));
        Vector3 fleetETAposMsec = GalaxyAtWarVisualizator.Instance.GuiCamera.ScreenToWorldPoint(
                                    Camera.main.WorldToScreenPoint(transform.position) +
                                    ((Vector3.down * textSizeFactor + Vector3.right * 0.4f) * 22.0f * (1.0f - GalaxyAtWarTacticalView.StrategicViewInfluence)));

        // Pushing each label 5 + Id % 1000 along the GUI camera's forward gives groups different
        // depths. Example: Id 1234 gives 239.
        fleetPlateLabel.transform.position = fleetLabelPos +
                ((GalaxyAtWarVisualizator.Instance.GuiCamera.gameObject).transform.forward * (5.0f + (myFleetGroupObject.Id % 1000)));
        fleetPlateLabel.transform.rotation = Quaternion.identity;

        fleetETAmin.transform.position = fleetETAposMin +
                ((GalaxyAtWarVisualizator.Instance.GuiCamera.gameObject).transform.forward * (5.0f + (myFleetGroupObject.Id % 1000)));
        fleetETAmin.transform.rotation = Quaternion.identity;

        fleetETAsec.transform.position = fleetETAposSec +
                ((GalaxyAtWarVisualizator.Instance.GuiCamera.gameObject).transform.forward * (5.0f + (myFleetGroupObject.Id % 1000)));
        fleetETAsec.transform.rotation = Quaternion.identity;

        fleetETAmsec.transform.position = fleetETAposMsec +
                ((GalaxyAtWarVisualizator.Instance.GuiCamera.gameObject).transform.forward * (5.0f + (myFleetGroupObject.Id % 1000)));
        fleetETAmsec.transform.rotation = Quaternion.identity;

        // Icon alpha is TacticalFocusFactor × currentAlpha and is written only when it changes.
        float factor = GalaxyAtWarTacticalView.TacticalFocusFactor;
        Color c = icon.color;
        float newAlpha = factor * currentAlpha;
        if (c.a != newAlpha)
        {
            c.a = newAlpha;
            icon.color = c;
        }

        // All four labels take the plate's colour with the new alpha, and each needs Commit so
        // tk2d rebuilds its mesh with that colour.
        c = fleetPlateLabel.color;
        if (c.a != newAlpha)
        {
            c.a = newAlpha;
            fleetPlateLabel.color = c;
            fleetPlateLabel.Commit();
            fleetETAmin.color = c;
            fleetETAmin.Commit();
            fleetETAsec.color = c;
            fleetETAsec.Commit();
            fleetETAmsec.color = c;
            fleetETAmsec.Commit();
        }

        // Replacement alpha is (1 − factor) × currentAlpha. Example: factor 0.25 and alpha 1 give
        // 0.75 against the main icon's 0.25.
        Color replacementIconColor = icon.color;
        replacementIconColor.a = (1.0f - factor) * currentAlpha;
        if (replacementIcon.color != replacementIconColor)
        {
            replacementIcon.color = replacementIconColor;
        }

        // Active only when it has visible alpha and the main renderer is enabled, so it never
        // shows for a group hidden by battle or lost state.
        var newEnabledState = (replacementIcon.color.a > 0) && rendererEnabled;
        if (newEnabledState != replacementIcon.gameObject.activeSelf)
        {
            replacementIcon.gameObject.SetActive(newEnabledState);
        }
        replacementIcon.transform.position = GalaxyAtWarVisualizator.Instance.GuiCamera.ScreenToWorldPoint(Camera.main.WorldToScreenPoint(transform.position));
        replacementIcon.transform.rotation = transform.rotation;

        // Refreshes the icon and plate only if the fleet count changed since the last refresh.
        UpdateIconAndPlate(false);

        // update movement ETA
        var movementETA = TimeSpan.FromSeconds(myFleetGroupObject.movementEta);
        if (!myFleetGroupObject.IsInOrbit() && myFleetGroupObject.movementEta > 0)
        {
            fleetETAmin.text = ":";
            fleetETAsec.text = Mathf.Abs((int)movementETA.TotalSeconds).ToString();
            fleetETAmsec.text = Mathf.Abs(movementETA.Milliseconds).ToString();
        }
        else
        {
            fleetETAmin.text = string.Empty;
            fleetETAsec.text = string.Empty;
            fleetETAmsec.text = string.Empty;
        }

        // Active markers are kept over the icon's projected position each frame, with no rotation.
        if (selectionObject != null || hoverObject != null || hilightObject != null)
        {
            Vector3 iconPos = GalaxyAtWarVisualizator.Instance.GuiCamera.ScreenToWorldPoint(Camera.main.WorldToScreenPoint(transform.position));
            if (selectionObject != null)
            {
                selectionObject.transform.position = iconPos;
                selectionObject.transform.rotation = Quaternion.identity;
            }

            if (hoverObject != null)
            {
                hoverObject.transform.position = iconPos;
                hoverObject.transform.rotation = Quaternion.identity;
            }

            if (hilightObject != null)
            {
                hilightObject.transform.position = iconPos;
                hilightObject.transform.rotation = Quaternion.identity;
            }
        }

        // The ring counts as an objective if the group or any of its fleets is an objective
        // context, and it is hidden while the home system has a battle.
        bool isObjective = MissionManager.IsObjectiveContext(myFleetGroupObject.Id);
        foreach (int fleetId in myFleetGroupObject.Fleets)
        {
            if (MissionManager.IsObjectiveContext(fleetId)) isObjective = true;
        }
        bool isCurrentSystem = myFleetGroupObject.homeSystem != null && myFleetGroupObject.homeSystem.battle != null;
        
        missionObjectiveLine.active = isObjective && !isCurrentSystem;
        if (isObjective)
        {
            // The alpha pulses as currentAlpha × (sine2 × 0.5 + 0.5); for sine2 between −1 and 1
            // this spans 0 to currentAlpha.
            missionObjectiveLine.SetColor(new Color(1f, 1f, 0f, currentAlpha*(GalaxyAtWarTimer.sine2*0.5f+0.5f)));
        }
    }
    
    /// <summary>
    /// A right click on a parked group is forwarded as an action on its home system; en-route
    /// groups only get the base handling.
    /// </summary>
    public override void HandleRMB()
    {
        base.HandleRMB();
        if (myFleetGroupObject.homeSystemId != -1)
        {
            var aSystemVisualization = Visualization.GetById<PlanetSystemVisualization>(myFleetGroupObject.homeSystemId) as PlanetSystemVisualization;
            GalaxyAtWarTacticalView.HandlePlanetSystemAction(aSystemVisualization);
        }
    }

    /// <summary>
    /// The hover marker is spawned only while the group is visible, and HandleHoverOff returns it
    /// to the pool.
    /// </summary>
    public override void HandleHoverOn()
    {
        if (visible)
        {
            hoverObject = Recycler.Spawn(Recycler.instance.fleetGroupHoverPrefab);
            hoverObject.AttachTo(transform);
        }
    }

    public override void HandleHoverOff()
    {
        if (hoverObject != null)
        {
            Recycler.Free(Recycler.instance.fleetGroupHoverPrefab, ref hoverObject);
        }
    }

    /// <summary>
    /// The highlight uses the same prefab as hover and is also shown only while visible.
    /// </summary>
    public override void HandleHilightGain()
    {
        base.HandleHilightGain();
        if (visible)
        {
            hilightObject = Recycler.Spawn(Recycler.instance.fleetGroupHoverPrefab);
            hilightObject.AttachTo(transform);
        }
    }
    
    public override void HandleHilightLost()
    {
        base.HandleHilightLost();
        if (hilightObject != null)
        {
            Recycler.Free(Recycler.instance.fleetGroupHoverPrefab, ref hilightObject);
        }
    }

    /// <summary>
    /// Returns false without spawning anything when not visible. Otherwise it spawns the selector
    /// and places the popup.
    /// </summary>
    public override bool HandleSelected()
    {
        if (visible)
        {
            base.HandleSelected();
            selectionObject = Recycler.Spawn(Recycler.instance.fleetGroupSelectorPrefab);
            selectionObject.AttachTo(transform);

            if (!isPinned)
            {
                // Unpinned popups open 50 px right of the icon and 20 px above it, and
                // Screen.height − y turns bottom-up screen y into top-down GUI y. Example: screen
                // 1080 and icon at (400, 600) give (450, 460).
                var projectedPos = Camera.main.WorldToScreenPoint(transform.position);
                var posX = projectedPos.x + 50;
                var posY = Screen.height - projectedPos.y - 20;
                selectionRect = new Rect(posX, posY, 100, 100);
            }
            else
            {
                selectionRect = pinnedRect;
            }
            
            return true;
        }
        return false;
    }

    /// <summary>
    /// Saves the popup position while pinned, so the next selected group opens in the same place.
    /// </summary>
    public override void HandleDeselected()
    {
        if (selectionObject != null)
        {
            base.HandleDeselected();
            Recycler.Free(Recycler.instance.fleetGroupSelectorPrefab, ref selectionObject);
        }
        if (isPinned)
        {
            pinnedRect = selectionRect;
        }
    }

    private void OnGUI()
    {
    }

    /// <summary>
    /// Draws the popup each GUI pass. Width is fixed at 242, and height comes from the previous
    /// pass's measured content.
    /// </summary>
    public override void GUI_DrawSelected(bool enabled)
    {
        base.GUI_DrawSelected(enabled);

		if (!visible) return;

        float width = 242;
        selectionRect.width = width;

        selectionRect.height = selectionRectHeight;

        // Clamps the rectangle inside the screen. Example: x 1800 on a 1920-wide screen exceeds it
        // by 122, so x becomes 1678; the negative checks run last, so an oversized popup pins to
        // 0.
        if (selectionRect.x + width > Screen.width)
        {
            selectionRect.x = Screen.width - width;
        }
        if (selectionRect.y + selectionRectHeight > Screen.height)
        {
            selectionRect.y = Screen.height - selectionRectHeight;
        }
        if (selectionRect.x < 0)
        {
            selectionRect.x = 0;
        }
        if (selectionRect.y < 0)
        {
            selectionRect.y = 0;
        }

        /* UI Declarations here */

        string buttonPressed = string.Empty;
        float top = 5.0f;
        // Declared before the lambdas so they capture these variables; both are assigned further
        // down, before the first lambda call.
        PlanetSystem homeSystem = null;
        List<Fleet> allFleets = null;
        
        // Returns the rectangle height so callers can advance top by it.
        Func<Rect, string, GUIStyle, float> drawLabel = (rect, text, style) =>
        {
            GUI.Label(rect, text, style);
            return rect.height;
        };

        // Draws one tile inside the caller's GUI group, so coordinates are relative to the tile.
        // The input states are [selected, hovering], and the rectangle is returned unchanged in
        // size.
        Func<Fleet, bool[], PlanetSystem, Rect, Rect> drawSingleFleet = (fleet, inputStates, system, inputSize) =>
        {
            var isSelected = inputStates[0];
            var isHovering = inputStates[1];

            var actualWidth = inputSize.width;

            Texture2D iconTexture = null;
            Texture2D frameTexture = null;
            // Ranks index from 1, so Rank must be between 1 and the length of the rank texture
            // array.
            Texture2D rankTexture = GalaxyAtWarVisualizator.Instance.fleetPanel_ranksSmall[fleet.Rank - 1];

            if (fleet.FleetType == EFleetType.Battle)
            {
                iconTexture = GalaxyAtWarVisualizator.Instance.fleetPanel_icon_BattleFleet;
            }
            else if (fleet.FleetType == EFleetType.Siege)
            {
                iconTexture = GalaxyAtWarVisualizator.Instance.fleetPanel_icon_SiegeFleet;
            }
            else if (fleet.FleetType == EFleetType.Invasion)
            {
                iconTexture = GalaxyAtWarVisualizator.Instance.fleetPanel_icon_InvasionFleet;
            }

            // The four selected and hover combinations each pick one frame texture.
            if (isSelected && !isHovering)
            {
                frameTexture = GalaxyAtWarVisualizator.Instance.fleetPanel_fleetFrameSelectedNormal;
            }
            else if (!isSelected && !isHovering)
            {
                frameTexture = GalaxyAtWarVisualizator.Instance.fleetPanel_fleetFrameUnselectedNormal;
            }
            else if (isSelected && isHovering)
            {
                frameTexture = GalaxyAtWarVisualizator.Instance.fleetPanel_fleetFrameSelectedHover;
            }
            else if (!isSelected && isHovering)
            {
                frameTexture = GalaxyAtWarVisualizator.Instance.fleetPanel_fleetFrameUnselectedHover;
            }
            GUI.DrawTexture(new Rect(
                                0,
                                0,
                                frameTexture.width,
                                frameTexture.height), frameTexture);

            // The icon flashes white after a hit and returns to the owner colour over 0.5 s.
            // Example: 0.25 s after the hit, t = 0.5.
            var iconColor = Color.Lerp(Color.white, GalaxyAtWarVisualizator.GetActorColor(fleet.OwnerId),
                                       Mathf.Clamp01(GalaxyAtWarTimer.time - fleet.hitTimeStamp) * 2);
            GUI.color = iconColor;

            GUI.DrawTexture(new Rect(
                                15,
                                8,
                                iconTexture.width,
                                iconTexture.height), iconTexture);
            GUI.color = Color.white;

            // draw conditioned bar
            GUI.DrawTexture(new Rect(
                3,
                3,
                4,
                frameTexture.height - 6), GalaxyAtWarVisualizator.Instance.blackPixel);

            // Fits ConditionMax segments with 1 px gaps into the frame height minus 8. Example:
            // height 44 and max 4 give (44 − 8 − 4 + 1) / 4 = 8.25; segment i starts at 4 + i ×
            // 9.25, and the last ends at 40.
            float barHeight = (float)((float)(frameTexture.height - 8 - fleet.ConditionMax + 1) / (float)fleet.ConditionMax);
            for (int i = 0; i < fleet.ConditionMax; i++)
            {
                float actualFill = barHeight;

                // Segment i stands for condition level ConditionMax − i, so filled segments sit at
                // the bottom. The segment just above the current condition fills upward with
                // repair progress while the group is repairing.
                if ((fleet.ConditionMax - i == fleet.Condition + 1) && this.myFleetGroupObject.repairing)
                {  
                    // partially filled fleet (repairing)
                    var repairProgress = system.GetRepairProgress(fleet.Id);

                    actualFill = repairProgress * barHeight;

                    GUI.color = Color.gray;
                    GUI.DrawTexture(new Rect(
                                    4,
                                        4 + i * (1 + barHeight),
                                    2,
                                        (1 - repairProgress) * barHeight), GalaxyAtWarVisualizator.Instance.whitePixel);
                    GUI.color = Color.Lerp(Color.white, GalaxyAtWarVisualizator.Color_Positive, 0.5f + 0.5f * GalaxyAtWarTimer.sine4);

                }
                else if (fleet.ConditionMax - i == fleet.Condition && fleet.attritionLevel > 0)
                {
                    // partially filled fleet (attrition)
                    actualFill = (1 - fleet.attritionLevel / GalaxyAtWarRules.FleetMaxAttritionLevel) * barHeight;

                    GUI.color = Color.gray;
                    GUI.DrawTexture(new Rect(
                                    4,
                                        4 + i * (1 + barHeight),
                                    2,
                                        fleet.attritionLevel / GalaxyAtWarRules.FleetMaxAttritionLevel * barHeight), GalaxyAtWarVisualizator.Instance.whitePixel);
                    // The remaining fill pulses in the negative colour while the group is under
                    // attrition influence, and stays white otherwise.
                    if (this.myFleetGroupObject.attritionInfluence > 0)
                    {
                        GUI.color = Color.Lerp(Color.white, GalaxyAtWarVisualizator.Color_Negative, 0.5f + 0.5f * GalaxyAtWarTimer.sine4);
                    }
                    else if (this.myFleetGroupObject.attritionInfluence > 0)
                    {
                        GUI.color = Color.Lerp(Color.white, Color.gray, 0.5f + 0.5f * GalaxyAtWarTimer.sine4);
                    }
                    else
                    {
                        GUI.color = Color.white;
                    }

                }
                else if (fleet.ConditionMax - i > fleet.Condition)
                {
                    // empty fleet
                    GUI.color = Color.gray;
                }

                // Fill is bottom-aligned inside its segment by shifting down by barHeight −
                // actualFill.
                GUI.DrawTexture(new Rect(
                                    4,
                                        4 + i * (1 + barHeight) + barHeight - actualFill,
                                    2,
                                        actualFill), GalaxyAtWarVisualizator.Instance.whitePixel);
                GUI.color = Color.white;

            }

            // Rank badge at the top-right corner with a 2 px margin.
            GUI.DrawTexture(new Rect(
                frameTexture.width - rankTexture.width - 2,
                2,
                rankTexture.width,
                rankTexture.height), rankTexture);

            // draw status icons (ie. attrition, repair)
            float statusIconTop = 5;
            if (this.myFleetGroupObject.attritionInfluence > 0 && fleet.attritionLevel > 0)
            {
                // draw attrition icon
                GUI.color = GalaxyAtWarVisualizator.Color_Negative;
                GUI.DrawTexture(new Rect(
                    10,
                    statusIconTop,
                    GalaxyAtWarVisualizator.Instance.fleetPanel_attritionIcon.width,
                    GalaxyAtWarVisualizator.Instance.fleetPanel_attritionIcon.height), GalaxyAtWarVisualizator.Instance.fleetPanel_attritionIcon);
                statusIconTop += GalaxyAtWarVisualizator.Instance.fleetPanel_attritionIcon.height + 2;
            }

            if (this.myFleetGroupObject.repairing && system.GetRepairProgress(fleet.Id) > 0)
            {
                // draw repair icon
                GUI.color = GalaxyAtWarVisualizator.Color_Positive;
                GUI.DrawTexture(new Rect(
                    10,
                    statusIconTop,
                    GalaxyAtWarVisualizator.Instance.fleetPanel_repairIcon.width,
                    GalaxyAtWarVisualizator.Instance.fleetPanel_repairIcon.height), GalaxyAtWarVisualizator.Instance.fleetPanel_repairIcon);
                statusIconTop += GalaxyAtWarVisualizator.Instance.fleetPanel_repairIcon.height + 2;
            }

            GUI.color = Color.white;

            return new Rect(inputSize.x, inputSize.y, actualWidth, inputSize.height);
        };

        // Draws a short separator, the type name at x 30 and an optional button on the right, with
        // separator lines filling the gaps. It always returns a height of 15.
        Func<string /*fleetName*/, string /*buttonName*/, float /*top*/, float> drawFleetCaption = (fleetName, buttonName, _top) =>
        {
            GUI.Box(new Rect(5, _top + 6, 20, 3), String.Empty, GalaxyAtWarVisualizator
                    .PopupSeparatorStyle);
            
            GUI.Label(new Rect(30, _top, 100, 12), fleetName, GalaxyAtWarVisualizator.PanelsCaptionFontStyle);
            float nameSize;

            Vector2 nameSizeVec = GalaxyAtWarVisualizator.PanelsCaptionFontStyle.CalcSize(new GUIContent(fleetName));
            nameSize = nameSizeVec.x;


            if (!String.IsNullOrEmpty(buttonName))
            {
                float buttonWidth = GalaxyAtWarVisualizator.GenericButtonStyle.CalcSize(new GUIContent(buttonName)).x + 10f;

                TooltipSystem.OnGUI_TooltipListener(() =>
                {
                    if (GUI.Button(new Rect(width - 20f - buttonWidth, _top, buttonWidth, 16), new GUIContent(buttonName, TooltipSystem.GuiTooltip),
                            GalaxyAtWarVisualizator.GenericButtonStyle))
                    {
                        // buttonPressed holds the text shown on the button, which is what the
                        // switch after drawing compares against.
                        buttonPressed = buttonName;
                        SoundsManager.TriggerOneShotEvent("GUI:Click");
                    }

                }, "CommandFleetGroupOrder", new [] { homeSystem, (object)buttonName });

                // The line runs from 35 px past the name to 5 px before the button. Example: name
                // 50 and button 60 give x 85 and width 242 − 20 − 60 − 90 = 72.
                GUI.Box(new Rect(35 + nameSize, _top + 6, width - 20f - buttonWidth - (35 + nameSize + 5), 3), String.Empty, GalaxyAtWarVisualizator
                        .PopupSeparatorStyle);

                GUI.Box(new Rect(width - 20 + 5, _top + 6, 10, 3), String.Empty, GalaxyAtWarVisualizator
                        .PopupSeparatorStyle);

            }
            else
            {
                GUI.Box(new Rect(35 + nameSize, _top + 6, width - (35 + nameSize + 5), 3), String.Empty, GalaxyAtWarVisualizator.PopupSeparatorStyle);
            }

            return 15;
        };

        // Draws one fleet-type section and returns its height, or 0 with nothing drawn when the
        // group has no fleets of that type.
        Func<EFleetType, float, float> drawFleetType = (perk, _top) =>
        {
            var fleetsInGroup = allFleets.Where(f => f.FleetType == perk);

            if (fleetsInGroup.Count() == 0)
                return 0;

            string buttonName = null;
            // Order buttons appear only for a parked group of the local player at a system whose
            // class is above zero.
            if (this.myFleetGroupObject.homeSystemId != -1 &&
                homeSystem.CurrentSystemClass > 0 &&
                this.myFleetGroupObject.OwnerId == GalaxyAtWarClient.LocalHumanActorID)
            {
                if (homeSystem.OwnerId == this.myFleetGroupObject.OwnerId)
                {
                    // At an own system, UNLOAD is offered for invasion fleets while armies are
                    // below the system class and the system is not blocked.
                    if (perk == EFleetType.Invasion &&
                        homeSystem.armies.Count < homeSystem.CurrentSystemClass &&
                        !homeSystem.isBlocked)
                    {
                        buttonName = "UNLOAD";
                    }
                }
                else
                    if (homeSystem.battle == null)
                    {
                        if (perk == EFleetType.Invasion && homeSystem.siege == null)
                        {
                            buttonName = "INVADE";
                        }
                        if (perk == EFleetType.Siege && homeSystem.invasion == null)
                        {
                            buttonName = "DESTROY";
                        }
                    }
            }

            float actualHeight = 0;

            if (buttonName != null)
            {
                buttonName = Loc.get(buttonName);
            }
            var fleetTitleHeight = drawFleetCaption(GalaxyAtWarRules.GetFleetTypeName(perk, true), buttonName, _top);
            
            _top += fleetTitleHeight;
            actualHeight += fleetTitleHeight;

            int x = 0;
            int y = 0;

            _top += 5;

            // Tiles are 44 px with 3 px gaps, five per row, and the height includes the caption.
            // Example: 7 fleets give 15 + 47 + 47 = 109, and 5 fleets give 15 + 47 = 62 because no
            // wrap happens after the last one.
            for (int i = 0; i < fleetsInGroup.Count(); i++)
            {
                var fleet = fleetsInGroup.ElementAt(i);

                if (fleet.FleetType != perk)
                    continue;


                var rect = new Rect(
                        5 + x * (44 + 3),
                        _top, 44, 44);

                // The mouse position and the rectangle are both in popup-local coordinates here,
                // since the outer group is open.
                bool isHovering = rect.Contains(Event.current.mousePosition);

                TooltipSystem.OnGUI_TooltipListener(rect, "ViewFleetInFleetGroup",
                    new object[] { (object)fleet });

                GUI.BeginGroup(rect);
                {
                    rect = drawSingleFleet(fleet, new[] { GalaxyAtWarTacticalView.IsFleetSelected(fleet), isHovering}, homeSystem, rect);
                }
                GUI.EndGroup();

                // The rectangle is shifted into screen GUI space because the click hit test runs
                // after the popup group ends.
                rect.x += selectionRect.x;
                rect.y += selectionRect.y;

                // Add throws on a repeated key, so fleetRects must be cleared before the sections
                // are drawn, as happens above.
                fleetRects.Add(fleet.Id, rect);

                x++;

                if (x == 5 && fleet != fleetsInGroup.Last())
                {
                    y++;
                    x = 0;
                    _top += 44 + 3;
                    actualHeight += 44 + 3;
                }
            }
            return actualHeight + 44 + 3;
        };

        /* Drawing UI here */

        if (selectionRectHeight == 0)
        {
            GUI.BeginGroup
                (new Rect
                    (-1000, -1000, width, selectionRectHeight), GalaxyAtWarVisualizator.FleetPopup_ContentsBackgroundStyle);
        }
        else
        {
            GUI.BeginGroup
                (selectionRect, GalaxyAtWarVisualizator.FleetPopup_ContentsBackgroundStyle);
        }
        TooltipSystem.OnGUI_TooltipListener(() =>
        {
            // The pin toggle writes the static shared by every group.
            isPinned = GUI.Toggle(new Rect(selectionRect.width - 40, 6, 8, 8), isPinned, new GUIContent(String.Empty, TooltipSystem.GuiTooltip),
                                    GalaxyAtWarVisualizator.PopupPinnedStyle);
        }, "ViewFleetGroupPinWindow", new object[] {isPinned});

        // The close button deselects this group and plays the deselect sound.
        if (GUI.Button(new Rect(selectionRect.width - 25, 6, 8, 8), String.Empty, GalaxyAtWarVisualizator.PopupCloseButtonStyle))
        {
            GalaxyAtWarTacticalView.DeselectOne(this);
            SoundsManager.TriggerOneShotEvent("GUI:DeselectEntity");
        }

        top += drawLabel(new Rect(7, 1, width, 14), Loc.get("task_force"), GalaxyAtWarVisualizator.FleetNameOnPopupStyle);


        var battleshipCount = 0;
        var siegeShipCount = 0;
        var invasionShipCount = 0;

        // homeSystem must be set before the section lambdas run, since they read its class, owner,
        // armies and battle state.
        homeSystem = null;
        if (myFleetGroupObject.homeSystemId != -1)
        {
            homeSystem = GalaxyAtWarObject.GetById<PlanetSystem>(myFleetGroupObject.homeSystemId);
        }

        // Cleared before the sections refill it, so old tiles cannot receive clicks.
        fleetRects.Clear();
        Func<string /*fleetName*/, string /*buttonName*/, float /*top*/, float> drawFleetCaption2 = (fleetName, buttonName, _top) =>
        {
            return drawFleetCaption(fleetName, buttonName, _top);
        };

        var hasBattleship = false;
        var hasCarrier = false;
        var hasCapital = false;
        allFleets = new List<Fleet>();
        for (var i = 0; i < myFleetGroupObject.Fleets.Length; i++)
        {
            var fleetId = myFleetGroupObject.Fleets[i];
            var aFleet = GalaxyAtWarObject.GetById<Fleet>(fleetId);

            allFleets.Add(aFleet);

            if (aFleet.FleetType == EFleetType.Battle)
            {
                battleshipCount++;
                hasBattleship = true;
            }
            if (aFleet.FleetType == EFleetType.Siege)
            {
                hasCarrier = true;
                siegeShipCount++;
            }
            if (aFleet.FleetType == EFleetType.Invasion)
            {
                hasCapital = true;
                invasionShipCount++;
            }
        }

        // The status row appears only for the owner or a spectator, with icons laid left to right,
        // each advancing by its width plus 10.
        if (myFleetGroupObject.OwnerId == GalaxyAtWarClient.LocalHumanActorID || GalaxyAtWarClient.IsSpectator)
        {
            top += drawFleetCaption2("Status", string.Empty, top);
            var currentLeftPos = 15f;
            if (this.myFleetGroupObject.attritionInfluence > 0)
            {
                var attritionInfoImageRect = new Rect(
                    currentLeftPos,
                    top + 3,
                    GalaxyAtWarVisualizator.Instance.fleetPanel_icon_Status_Attrition.width,
                    GalaxyAtWarVisualizator.Instance.fleetPanel_icon_Status_Attrition.height);

                TooltipSystem.OnGUI_TooltipListener(attritionInfoImageRect, "ViewFleetGroupAttrition",
                    new object[] { this.myFleetGroupObject });

                // draw attrition info
                GUI.color = GalaxyAtWarVisualizator.Color_Negative;
                GUI.DrawTexture(
                    attritionInfoImageRect,
                    GalaxyAtWarVisualizator.Instance.fleetPanel_icon_Status_Attrition);
                currentLeftPos += GalaxyAtWarVisualizator.Instance.fleetPanel_icon_Status_Attrition.width + 10;
                GUI.color = Color.white;
            }

            if (this.myFleetGroupObject.repairing)
            {
                var repairInfoImageRect = new Rect(
                    currentLeftPos,
                    top + 3,
                    GalaxyAtWarVisualizator.Instance.fleetPanel_icon_Status_Repair.width,
                    GalaxyAtWarVisualizator.Instance.fleetPanel_icon_Status_Repair.height);

                TooltipSystem.OnGUI_TooltipListener(repairInfoImageRect, "ViewFleetGroupRepair",
                    new object[] { this.myFleetGroupObject });

                // draw repair info
                GUI.color = GalaxyAtWarVisualizator.Color_Positive;
                GUI.DrawTexture(
                    repairInfoImageRect,
                    GalaxyAtWarVisualizator.Instance.fleetPanel_icon_Status_Repair);
                GUI.color = Color.white;
                currentLeftPos += GalaxyAtWarVisualizator.Instance.fleetPanel_icon_Status_Repair.width + 10;
            }

            if (this.myFleetGroupObject.travelFromSystemId != -1 && this.myFleetGroupObject.travelToSystemId != -1 && this.myFleetGroupObject.travelSpeedConnectionBonus > 1)
            {
                var speedBonusInfoImageRect = new Rect(
                    currentLeftPos,
                    top + 5,
                    GalaxyAtWarVisualizator.Instance.fleetPanel_icon_Status_Speed.width,
                    GalaxyAtWarVisualizator.Instance.fleetPanel_icon_Status_Speed.height);

                TooltipSystem.OnGUI_TooltipListener(speedBonusInfoImageRect, "ViewFleetGroupSpeedBonus",
                    new object[] { this.myFleetGroupObject });

                // draw speed bonus info
                GUI.color = GalaxyAtWarVisualizator.Color_Positive;
                GUI.DrawTexture(
                    speedBonusInfoImageRect,
                    GalaxyAtWarVisualizator.Instance.fleetPanel_icon_Status_Speed);
                GUI.color = Color.white;
                currentLeftPos += GalaxyAtWarVisualizator.Instance.fleetPanel_icon_Status_Repair.width + 10;
            }

            // Location captions are right-aligned at width − 15 − text width.
            if (myFleetGroupObject.homeSystemId != -1)
            {
                string caption = Loc.get("near") + " " + homeSystem.name;
                float size = GalaxyAtWarVisualizator.PanelsCaptionFontStyle.CalcSize(new GUIContent(caption)).x;
                top += drawLabel(new Rect(
                             width - 15 - size,
                             top,
                             width - 10,
                             15),
                     caption,
                     GalaxyAtWarVisualizator.PanelsCaptionFontStyle
                );
            }
            else
                if (myFleetGroupObject.travelFromSystemId != -1 && myFleetGroupObject.travelToSystemId != -1)
                {
                    PlanetSystem destinationSystem = this.myFleetGroupObject.travelToSystem;
                    // For paths longer than two entries, the caption names the final system rather
                    // than the next hop.
                    if (this.myFleetGroupObject.travelPath.Count > 2)
                    {
                        destinationSystem = GalaxyAtWarObject.GetById<PlanetSystem>
                            ((int)this.myFleetGroupObject.travelPath[this.myFleetGroupObject.travelPath.Count - 1]) as PlanetSystem;


                    }

                    string caption = Loc.get("moving_to") + " " + destinationSystem.name;
                    float size = GalaxyAtWarVisualizator.PanelsCaptionFontStyle.CalcSize(new GUIContent(caption)).x;
                    top += drawLabel(new Rect(
                                width - 15 - size,
                                top,
                                width - 10,
                                15),
                        caption,
                        GalaxyAtWarVisualizator.PanelsCaptionFontStyle);
                }
            top += 5;
        }

        Func<EFleetType, float, float> drawFleetType2 = (perk, _top) =>
        {
            return drawFleetType(perk, _top);
        };

        /* draw each fleet type group here */



        top += 5;
        // Sections are drawn in a fixed order, with a 5 px gap after each non-empty one.
        top += drawFleetType2(EFleetType.Battle, top) + (hasBattleship ? 5 : 0.0f);
        top += drawFleetType2(EFleetType.Siege, top) + (hasCarrier ? 5 : 0.0f);
        top += drawFleetType2(EFleetType.Invasion, top) + (hasCapital ? 5 : 0.0f);

        GUI.EndGroup();


        // The white frame fades out over 1/3 s after selection and fades in over 1/6 s otherwise.
        // Example: 0.1 s after selection gives alpha 0.7.
        if (isSelected)
        {
            GUI.color = new Color(1, 1, 1,
                Mathf.Lerp(1,
                    0,
                    Mathf.Clamp01(3 * (Time.time - selectionChangeTime))
            ));

            GUI.Box(selectionRect, String.Empty, GalaxyAtWarVisualizator
                                                     .Popup_WhiteFrameStyle);
            GUI.color = Color.white;
        }
        else
        {
            GUI.color = new Color(1, 1, 1,
                Mathf.Lerp(0,
                    1,
                    Mathf.Clamp01(6 * (Time.time - selectionChangeTime))
            ));


            GUI.Box(selectionRect, String.Empty, GalaxyAtWarVisualizator
                                                              .Popup_WhiteFrameStyle);
            GUI.color = Color.white;
        }

        /* proceed button actions here */

        switch (buttonPressed)
        {
            // Uses the selected invasion fleets, or all invasion fleets if none are selected, and
            // starts an invasion or joins the running one.
            case "INVADE":
                var fleetsToInvade = allFleets.Where(f => f.FleetType == EFleetType.Invasion).Where(f => GalaxyAtWarTacticalView.IsFleetSelected(f));
                ArrayList invasionFleetIds = new ArrayList();

                if (fleetsToInvade.Count() == 0)
                    for (int i = 0; i < allFleets.Where(f => f.FleetType == EFleetType.Invasion).Count(); i++)
                        invasionFleetIds.Add(allFleets.Where(f => f.FleetType == EFleetType.Invasion).ElementAt(i).Id);
                else
                    for (int i = 0; i < fleetsToInvade.Count(); i++)
                        invasionFleetIds.Add(fleetsToInvade.ElementAt(i).Id);

                if (homeSystem.invasion == null)
                {
                    // Message ids are 64-bit hashes of the order names, sent to the master client.
                    GalaxyAtWarClient.Instance.SendMultiMessage(
                        GalaxyAtWarClient.MasterClientId,
                        Utilities.Hash64bit("MultiOrderStartInvasion"),
                        GalaxyAtWarClient.LocalHumanActorID,
                        myFleetGroupObject.homeSystemId,
                        invasionFleetIds
                        );
                }
                else
                {
                    GalaxyAtWarClient.Instance.SendMultiMessage(
                        GalaxyAtWarClient.MasterClientId,
                        Utilities.Hash64bit("MultiOrderJoinInvasion"),
                        GalaxyAtWarClient.LocalHumanActorID,
                        homeSystem.invasion.Id,
                        myFleetGroupObject.homeSystemId,
                        invasionFleetIds);
                }
                break;
            // Unloads at most the free garrison slots, which are the system class minus its
            // armies. Example: class 3, one army and four unselected invasion fleets send the
            // first two ids.
            case "UNLOAD":
                var fleetsToUnload = allFleets.Where(f => f.FleetType == EFleetType.Invasion).Where(f => GalaxyAtWarTacticalView.IsFleetSelected(f));
                ArrayList unloadingFleetIds = new ArrayList();

                if (fleetsToUnload.Count() == 0)
                    for (int i = 0;
                        i < Mathf.Min(
                            allFleets.Where(f => f.FleetType == EFleetType.Invasion).Count(),
                            homeSystem.CurrentSystemClass - homeSystem.armies.Count);
                        i++)
                        unloadingFleetIds.Add(allFleets.Where(f => f.FleetType == EFleetType.Invasion).ElementAt(i).Id);
                else
                    for (int i = 0;
                        i < Mathf.Min(
                            fleetsToUnload.Count(),
                            homeSystem.CurrentSystemClass - homeSystem.armies.Count);
                        i++)
                        unloadingFleetIds.Add(fleetsToUnload.ElementAt(i).Id);

				GalaxyAtWarClient.Instance.SendMultiMessage(
					GalaxyAtWarClient.MasterClientId,
					Utilities.Hash64bit("MultiOrderGarrisonSystemWithFleets"),
					myFleetGroupObject.homeSystemId,
					unloadingFleetIds);
                break;
            // Uses the selected siege fleets, or all siege fleets if none are selected, and starts
            // a siege or joins the running one.
            case "DESTROY":
                var fleetsToSiege = allFleets.Where(f => f.FleetType == EFleetType.Siege).Where(f => GalaxyAtWarTacticalView.IsFleetSelected(f));
                ArrayList siegeFleetIds = new ArrayList();

                if (fleetsToSiege.Count() == 0)
                    for (int i = 0; i < allFleets.Where(f => f.FleetType == EFleetType.Siege).Count(); i++)
                        siegeFleetIds.Add(allFleets.Where(f => f.FleetType == EFleetType.Siege).ElementAt(i).Id);
                else
                    for (int i = 0; i < fleetsToSiege.Count(); i++)
                        siegeFleetIds.Add(fleetsToSiege.ElementAt(i).Id);

                if (homeSystem.siege == null)
                {
                    GalaxyAtWarClient.Instance.SendMultiMessage(
                        GalaxyAtWarClient.MasterClientId,
                        Utilities.Hash64bit("MultiOrderStartSiege"),
                        GalaxyAtWarClient.LocalHumanActorID,
                        myFleetGroupObject.homeSystemId,
                        siegeFleetIds
                        );
                }
                else
                {
                    GalaxyAtWarClient.Instance.SendMultiMessage(
                        GalaxyAtWarClient.MasterClientId,
                        Utilities.Hash64bit("MultiOrderJoinSiege"),
                        GalaxyAtWarClient.LocalHumanActorID,
                        myFleetGroupObject.homeSystemId,
                        siegeFleetIds
                        );
                }   
                break;
        }

        // Stored for the next pass's screen clamping and group size, with 4 px of bottom padding.
        selectionRectHeight = top + 4;

        // fleet single select hancler
        if (myFleetGroupObject.OwnerId == GalaxyAtWarClient.LocalHumanActorID)
        {
            if (Event.current != null)
            {
                if (Event.current.type == EventType.mouseDown || Event.current.type == EventType.mouseUp || Event.current.type == EventType.Repaint)
                {
                    foreach (var fleetRect in fleetRects)
                    {
                        if (fleetRect.Value.Contains(Event.current.mousePosition))
                        {
                            fleetSelectController.Update(fleetRect.Key);
                            break;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// When an enemy group becomes visible to a non-spectator, an en-route group posts a system
    /// message, a red notification and a sound for its destination. A parked non-neutral group gets
    /// only a red notification for its home system.
    /// </summary>
    public override void BecomeFogOfWarVisible()
    {
        base.BecomeFogOfWarVisible();
        if (!GalaxyAtWarClient.IsSpectator && myFleetGroupObject.OwnerId != GalaxyAtWarClient.LocalHumanActorID && myFleetGroupObject.homeSystemId == -1 && myFleetGroupObject.travelToSystemId != -1)
        {
            PlanetSystem destination = myFleetGroupObject.travelToSystem;
            FeedbackUI.PostSystemMessage(Loc.get("substantial_enemy_task_force_reported") + " " + destination.name, GalaxyAtWarVisualizator.Color_Foe);
            var destinationVisualization = Visualization.GetById<PlanetSystemVisualization>(destination.Id) as PlanetSystemVisualization;
            Notifications.PushRed(Loc.get("enemy_task_force_moving_to") + " " + destination.name, destinationVisualization);
            SoundsManager.TriggerOneShotEvent("EnemyIsComing");
        }
        else if (!GalaxyAtWarClient.IsSpectator && myFleetGroupObject.OwnerId != GalaxyAtWarClient.LocalHumanActorID && myFleetGroupObject.homeSystemId != -1 &&
            myFleetGroupObject.OwnerId != ActorId.Neutral)
        {
            PlanetSystem taskForceDestination = GalaxyAtWarObject.GetById<PlanetSystem>(myFleetGroupObject.homeSystemId);
            PlanetSystemVisualization taskForceDestinationVisualization = Visualization.GetById<PlanetSystemVisualization>(taskForceDestination.Id) as PlanetSystemVisualization;
            Notifications.PushRed(Loc.get("enemy_task_force_near") + " " + taskForceDestination.name, taskForceDestinationVisualization);

        }
    }
}

/*
 * Draws one planet system on the galaxy map and builds its selection popup, turning the synced
 * PlanetSystem state into sprites, vector lines and IMGUI panels, and turning button presses into
 * order messages for the master client. OnInitiallySynced must run first: it looks up the
 * PlanetSystem, caches child objects, builds the orbit sprites and circle lines, picks the side
 * for the name plate, and takes the first snapshot of state. After that, each Render call
 * refreshes the cached snapshot while visible, animates orbits and the fog-of-war alpha, lays out
 * the plate, and ticks the gameplay-event text state machine. GUI_DrawSelected draws the popup top
 * to bottom and calls the Order* methods, which only send messages. The fog-of-war fields are
 * shared by BecomeFogOfWar* and Render, and the selector and hover objects come from the Recycler
 * and go back to it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Vectrosity;

/// <summary>
/// Map visual for one planet system. Most members read myPlanetSystem, so nothing but the sync
/// callback may run before OnInitiallySynced has assigned it.
/// </summary>
public class PlanetSystemVisualization : Visualization
{
    /// <summary>
    /// Length in seconds of a fog-of-war fade. Render lerps currentAlpha from initialAlpha to
    /// targetAlpha over this span, then snaps to the target.
    /// </summary>
    const float FOG_OF_WAR_TRANSITION_DURATION = 0.5f;

    /// <summary>
    /// The game-state object shown here. OnInitiallySynced resolves it from objectId, and every
    /// render and GUI path dereferences it.
    /// </summary>
    public PlanetSystem myPlanetSystem;

    // used to figure if anything changed
    public int cachedArmyCount;
    /// <summary>
    /// Owner snapshot taken by _cacheData. Render uses it for the owner colour, and to decide
    /// whether the function icon pulses and the under-attack alert fires for the local player.
    /// </summary>
    public ActorId cachedOwner;
    /// <summary>
    /// Class snapshot. Zero is drawn as destroyed: red star and planets at reduced alpha, and a red
    /// half-alpha replacement plate. Orbits at or above this index are drawn red.
    /// </summary>
    public int cachedClass;
    /// <summary>
    /// Together with cachedInvasion and cachedSiege, this turns on the battle marker and red battle
    /// circle when any of the three is true.
    /// </summary>
    public bool cachedBattle;
    public bool cachedInvasion;
    public bool cachedSiege;
    /// <summary>
    /// Station and shield snapshots decide whether the station and barrier SpriteControls are
    /// enabled.
    /// </summary>
    public bool cachedOrbitalStation;
    public bool cachedKineticShields;
    /// <summary>
    /// System type snapshot. Render uses it to pick the plate's function icon and the replacement
    /// plate sprite.
    /// </summary>
    public PlanetSystemType cachedSystemType;

    // cached stuff
    int system3dVisualizationIndex;
    /// <summary>
    /// Fixed layout: index 0 is the star, then for orbit k (1..4) the ring is at 2k-1 and its
    /// planet at 2k, nine entries in all. Render depends on these indexes (2+i*2 for planets,
    /// (i-1)/2 for the orbit), so entries must be added in this order.
    /// </summary>
    List<tk2dSprite> planetSystemSprites = new List<tk2dSprite>();
    /// <summary>
    /// Child sprite shown while a battle, siege or invasion is running. Its active state on the
    /// previous frame is also how Render detects the start of a conflict.
    /// </summary>
    tk2dSprite battleMarker;
    /// <summary>
    /// Game-timer time when the current fog-of-war fade began.
    /// </summary>
    float transitionStart;
    /// <summary>
    /// One rotating pivot per orbit. Each planet sprite is a child of its pivot, so turning the
    /// pivot moves the planet along the ring.
    /// </summary>
    UnityEngine.Transform[] orbitTransforms = new UnityEngine.Transform[ 4 ];
    UnityEngine.GameObject systemPlateObject;
    tk2dTextMesh systemPlateNameLabel;
    tk2dSprite systemPlateFunction;
    tk2dSprite systemPlateHub;
    tk2dSprite systemReplacementPlate;
    /// <summary>
    /// Barrier and station visuals. Render only writes Enabled when the value changes, and
    /// OnAboutToFree re-enables both before reuse.
    /// </summary>
    SpriteControl systemBarrier;
    SpriteControl battleStation;
    /// <summary>
    /// Unit direction from the system toward its name plate. It is chosen once in OnInitiallySynced
    /// to avoid connection lines, and its x sign decides whether the plate is laid out to the right
    /// or mirrored to the left.
    /// </summary>
    UnityEngine.Vector3 lineHelperDirection;
    VectorLine plateLineHelper;
    /// <summary>
    /// Static, so one pinned popup position is shared by every planet system visualization.
    /// HandleDeselected stores the rect, and HandleSelected reuses it while pinned.
    /// </summary>
    static UnityEngine.Rect pinnedRect;
    static bool isPinned = false;
    /// <summary>
    /// Popup width used by HandleSelected to place a new popup to the left of the system.
    /// GUI_DrawSelected uses its own constant of the same value.
    /// </summary>
    float popupWidth = 257.0f;
    /// <summary>
    /// Written by the repair-yard part of GUI_DrawSelected and read by Render to pulse the function
    /// icon. It keeps its last value while the popup is not drawn.
    /// </summary>
    bool isShipRepairing = false;

    VectorLine missionObjectiveLine;
    int[] preBattleParams;
    /// <summary>
    /// Sprite ids for a planet with and without a garrison, looked up by name once so Render can
    /// swap them cheaply.
    /// </summary>
    int planetWithGarrisonSpriteId;
    int planetWithNoGarrisonSpriteId;
    VectorLine battleLine;
    UnityEngine.GameObject selectorObject;
    UnityEngine.GameObject hoverObject;
    /// <summary>
    /// World point to the right of the system, offset by system class, computed once in
    /// OnInitiallySynced.
    /// </summary>
    public UnityEngine.Vector3 FleetGroupParkingLot;
    VectorLine focusLine;

    /// <summary>
    /// All three start at 0.2, the fogged level that BecomeFogOfWarInvisible also targets, so a new
    /// or reused instance begins faint until it becomes visible.
    /// </summary>
    float currentAlpha = 0.2f;
    float initialAlpha = 0.2f;
    float targetAlpha = 0.2f;

    /// <summary>
    /// Neutral grey for the name label and plate line. Only its rgb is used; the alpha is replaced
    /// every frame.
    /// </summary>
    UnityEngine.Color plateColor = new UnityEngine.Color(0.65f,0.65f,0.65f,0.0f);

    //States.
    tk2dTextMesh gameplayEventLabel;
    /// <summary>
    /// Text of the event being shown. Null or empty means no event is showing, and only then does
    /// TriggerGameplayEventVisualization accept new text.
    /// </summary>
    string geCurrent;
    /// <summary>
    /// Fade multiplier for the event label, 0..1. Render multiplies it by the fog alpha.
    /// </summary>
    float geAlpha;
    /// <summary>
    /// Drives the event label through invisible, appear, visible and disappear. Each state method
    /// is ticked once per Render, and the code treats EnterState as the first tick after a switch
    /// and TimeInState as seconds spent in the state.
    /// </summary>
    StateMachine gameplaySM;
    /// <summary>
    /// Resting state. On entry it hides the label, zeroes the fade and clears geCurrent, which is
    /// what lets a new gameplay event be accepted.
    /// </summary>
    void geState_invisible()
    {
        if(gameplaySM.EnterState)
        {
            gameplayEventLabel.gameObject.SetActive(false);
            geAlpha = 0;
            geCurrent = null;
        }
    }
    /// <summary>
    /// Typewriter reveal. On entry it centres the label under the system and clears it; then each
    /// tick shows TimeInState*15 characters and moves to visible once all are shown.
    /// </summary>
    void geState_appear()
    {
        if(gameplaySM.EnterState)
        {
            // Estimated rendered width of the full text. Shifting left by half of it centres the
            // label horizontally on the system.
            float estimatedOffset = gameplayEventLabel.GetEstimatedMeshBoundsForString(geCurrent).size.x;
            // Vertical drop grows with the starting class so the text clears the outer orbit:
            // class 2 gives 25+2*14 = 53 units below the centre.
            gameplayEventLabel.transform.localPosition = UnityEngine.Vector3.left * estimatedOffset/2.0f + UnityEngine.Vector3.down*(25+myPlanetSystem.InitialSystemClass*14);
            gameplayEventLabel.gameObject.SetActive(true);
            gameplayEventLabel.text = string.Empty;
            gameplayEventLabel.Commit();
            geAlpha = 1.0f;
        }

        // At 15 characters per second, a 30-character event is fully shown after 2 seconds; at 0.5
        // s, 7 characters are shown.
        float charsPerSecond = 15;
        float chars = gameplaySM.TimeInState * charsPerSecond;
        // Min keeps Substring within the string once the elapsed time would reveal more characters
        // than exist.
        string textToAppear = geCurrent.Substring(0,UnityEngine.Mathf.Min(geCurrent.Length,(int)chars));
        // Only rewrites and commits the mesh when the character count changed, so the text mesh is
        // not rebuilt on every tick.
        if(gameplayEventLabel.text.Length != textToAppear.Length)
        {
            gameplayEventLabel.text = textToAppear;
            gameplayEventLabel.Commit();
        }

        // Reference comparison is not needed here: string equality compares content, so this is
        // true once the whole text is shown.
        if(textToAppear == geCurrent)
            gameplaySM.SwitchState(geState_visible);
    }
    /// <summary>
    /// Holds the full text for 2 seconds before fading.
    /// </summary>
    void geState_visible()
    {
        if(gameplaySM.TimeInState > 2.0f)
            gameplaySM.SwitchState(geState_disappear);
    }
    /// <summary>
    /// Fades out over half a second: Lerp(1,0,t*2) is 0.5 at t=0.25 and reaches 0 at t=0.5, where
    /// Mathf.Lerp clamps, which triggers the return to invisible.
    /// </summary>
    void geState_disappear()
    {
        geAlpha = UnityEngine.Mathf.Lerp(1,0,gameplaySM.TimeInState*2.0f);
        if(geAlpha <= 0)
            gameplaySM.SwitchState(geState_invisible);
    }

    //public
    public bool IsConnectedToSystem( int id )
    {
        // Resolves the other system by id and asks the model whether a connection to it exists.
        return myPlanetSystem.HasConnectionTo(GalaxyAtWarObject.GetById<PlanetSystem>(id));
    }
    /// <summary>
    /// One-time setup after sync. It resolves the model, caches child components by path, builds
    /// the sprite list in fixed order, creates the lines, picks the plate direction and takes the
    /// first state snapshot. Render assumes all of this is done.
    /// </summary>
    protected override void OnInitiallySynced()
    {
        base.OnInitiallySynced();
        // Must come first; everything below reads myPlanetSystem.
        myPlanetSystem = GalaxyAtWarObject.GetById<PlanetSystem>(objectId);

        // take cached references
        battleMarker = transform.FindChild("BattleMarker").GetComponent<tk2dSprite>();
        systemPlateObject = transform.FindChild("SystemPlate").gameObject;
        systemPlateNameLabel = transform.FindChild("SystemPlate/Name").GetComponent<tk2dTextMesh>();
        systemPlateFunction = transform.FindChild("SystemPlate/Function").GetComponent<tk2dSprite>();
        systemPlateHub = transform.FindChild("SystemPlate/Hub").GetComponent<tk2dSprite>();
        gameplayEventLabel = transform.FindChild("GameplayEvent").GetComponent<tk2dTextMesh>();
        // The event label starts in the invisible state, which hides it and clears geCurrent on
        // the first tick.
        gameplaySM = new StateMachine(geState_invisible);
        systemReplacementPlate = transform.FindChild("GUI_Replacement").GetComponent<tk2dSprite>();
        systemBarrier = transform.FindChild("Shield").GetComponent<SpriteControl>();
        // Paths are relative to this object; a missing child makes FindChild return null, and the
        // call after it would then throw.
        battleStation = transform.FindChild("Station").GetComponent<SpriteControl>();

        // take star
        planetSystemSprites.Add(transform.FindChild("Star").GetComponent<tk2dSprite>());

        // setup orbits
        for( int i=1;i<=4;i++ )
        {
            // Random start angle per orbit so planets of different systems are not lined up.
            orbitTransforms[i-1] = transform.FindChild("Orbit" + i + "Pivot");
            orbitTransforms[i-1].localEulerAngles = new UnityEngine.Vector3(0,0,UnityEngine.Random.Range(0f,360f));

            // Ring then planet, matching the index layout documented on planetSystemSprites.
            planetSystemSprites.Add(transform.Find("Orbit" + i).GetComponent<tk2dSprite>());
            planetSystemSprites.Add(orbitTransforms[i-1].FindChild("Planet").GetComponent<tk2dSprite>());

            // Orbits above the current class are hidden here, using the two sprites just added
            // (Count-1 is the planet, Count-2 the ring). Orbit 1 is never hidden, so even class 0
            // keeps one orbit, which Render then tints red.
            if( i > 1 && myPlanetSystem.CurrentSystemClass < i )
            {
                orbitTransforms[i-1].gameObject.SetActive(false);
                planetSystemSprites[planetSystemSprites.Count-1].gameObject.SetActive(false);
                planetSystemSprites[planetSystemSprites.Count-2].gameObject.SetActive(false);
            }
        }

        // set fleet group parking lot
        float barX = UnityEngine.Mathf.Clamp( myPlanetSystem.CurrentSystemClass, 1, 4 );
        // Class is clamped to 1..4, so class 0 is treated as 1: class 0 or 1 gives 35+14 = 49
        // units right, class 3 gives 77.
        FleetGroupParkingLot = transform.position + UnityEngine.Vector3.right*(35+barX*14);

        // Fixed picking radius, independent of class.
        GetComponent<UnityEngine.SphereCollider>().radius = 25;

        // Both ids are looked up through the star sprite's collection and later assigned to planet
        // sprites, so both names must exist in that collection.
        planetWithGarrisonSpriteId = planetSystemSprites[0].GetSpriteIdByName("planet");
        planetWithNoGarrisonSpriteId = planetSystemSprites[0].GetSpriteIdByName("planet_no_garrison");

        // battle line
        UnityEngine.Vector3[] pts = new UnityEngine.Vector3[64];
        
        // Draw a circle
        float growth = 360.0f / 63.0f;
        // 64 points spaced 360/63 degrees apart: point 63 lands at 360 degrees, on top of point 0,
        // so the continuous line closes the circle.
        for( int i=0;i<64;i++ )
        {
            UnityEngine.Vector3 p = UnityEngine.Vector3.zero;
            // Battle circle radius is a fixed 90 units whatever the class.
            p.x += UnityEngine.Mathf.Sin( i * growth * UnityEngine.Mathf.Deg2Rad ) * 90;
            p.y += UnityEngine.Mathf.Cos( i * growth * UnityEngine.Mathf.Deg2Rad ) * 90;
            pts[i] = p;
        }

        // Draw3DAuto ties the line to this transform so it moves with the system without explicit
        // redraws. Render only toggles its active flag and colour.
        battleLine = new VectorLine( "battleLine", pts, UnityEngine.Color.red, GalaxyAtWarVisualizator.Instance.battleLineMaterial, 3, LineType.Continuous );
        battleLine.Draw3DAuto(this.transform);

        // mission objective line
        pts = new UnityEngine.Vector3[64];
        // Draw a circle
        for( int i=0;i<64;i++ )
        {
            UnityEngine.Vector3 p = UnityEngine.Vector3.zero;
            // Objective ring radius tracks class: class 2 gives 45+28 = 73 units, just outside the
            // outer orbit. It reuses growth, so this circle also closes.
            p.x += UnityEngine.Mathf.Sin( i * growth * UnityEngine.Mathf.Deg2Rad ) * (45+barX*14);
            p.y += UnityEngine.Mathf.Cos( i * growth * UnityEngine.Mathf.Deg2Rad ) * (45+barX*14);
            pts[i] = p;
        }

        // Weld joins smooth the thick 10-unit ring's corners.
        missionObjectiveLine = new VectorLine( "missionObjectiveLine", pts, UnityEngine.Color.yellow, GalaxyAtWarVisualizator.Instance.missionObjectiveLineMaterial, 10, LineType.Continuous, Joins.Weld );
        missionObjectiveLine.Draw3DAuto(this.transform);
        // Starts hidden; Render shows it only while MissionManager reports this system as an
        // objective context.
        missionObjectiveLine.active = false;

        // plate line helper
        pts = new UnityEngine.Vector3[3];
        // Three-point polyline with a zero-filled start: Render fills the points every frame with
        // a leader from the system plus an underline under the plate text.
        plateLineHelper = new VectorLine( "plateLine", pts, plateColor, GalaxyAtWarVisualizator.Instance.systemNameLineHelperMaterial, 2, LineType.Continuous );
        // Put on layer 8; Render sets the same layer again before each Draw3D.
        plateLineHelper.vectorObject.layer = 8;

        // determine the best side of the plate
        UnityEngine.Vector3[] directions = new UnityEngine.Vector3[]
        { 
            (UnityEngine.Vector3.right+UnityEngine.Vector3.up*2).normalized,
            (UnityEngine.Vector3.right+UnityEngine.Vector3.up).normalized,
            (UnityEngine.Vector3.right*2+UnityEngine.Vector3.up).normalized,
            (UnityEngine.Vector3.right*2+UnityEngine.Vector3.down).normalized, 
            (UnityEngine.Vector3.right+UnityEngine.Vector3.down).normalized, 
            (UnityEngine.Vector3.right+UnityEngine.Vector3.down*2).normalized,
            (UnityEngine.Vector3.left+UnityEngine.Vector3.down*2).normalized,
            (UnityEngine.Vector3.left+UnityEngine.Vector3.down).normalized,
            (UnityEngine.Vector3.left*2+UnityEngine.Vector3.down).normalized,
            (UnityEngine.Vector3.left*2+UnityEngine.Vector3.up).normalized,
            (UnityEngine.Vector3.left+UnityEngine.Vector3.up).normalized,
            (UnityEngine.Vector3.left+UnityEngine.Vector3.up*2).normalized,
        };

        // Fallback when every candidate is blocked: the first direction, up and to the right.
        lineHelperDirection = directions[0];
        // Tries the twelve candidates clockwise from upper right and takes the first one that no
        // connection line points along. A connection blocks a direction when |dot| > 0.95 (within
        // about 18 degrees) and the unit vectors are less than 0.5 apart. The distance test rules
        // out opposite directions, so only a connection on the same side blocks.
        for( int j=0;j<directions.Length;j++ )
        {
            bool isFree = true;
            for( int i=0;i<myPlanetSystem.connections.Count;i++ )
            {
                // Direction from this system to the connected system, normalised so the dot
                // product is a cosine.
                UnityEngine.Vector3 connectionDir = (myPlanetSystem.connections[i].to.position - myPlanetSystem.position).normalized;
                float dot = UnityEngine.Vector3.Dot( connectionDir, directions[j] );
                if( UnityEngine.Mathf.Abs(dot) > 0.95f && UnityEngine.Vector3.Distance(connectionDir,directions[j]) < 0.5f )
                {
                    isFree = false;
                    break;
                }
            }

            if( isFree )
            {
                lineHelperDirection = directions[j];
                break;
            }
        }

        // Picks the popup's fluff image once per instance so the picture stays the same each time
        // the popup opens.
        system3dVisualizationIndex = UnityEngine.Random.Range( 0, GalaxyAtWarVisualizator.Instance.planetSystemFluffTextures.Length-1 );

        // First snapshot, so Render has consistent cached values even before the system is first
        // visible.
        _cacheData();
    }
    /// <summary>
    /// Resets the instance before it is freed so a later OnInitiallySynced starts from scratch. It
    /// restores the alpha fields to their initial fog level, re-enables the barrier and station,
    /// and destroys or returns every line and pooled object it created.
    /// </summary>
    public override void OnAboutToFree()
    {
        base.OnAboutToFree();

        // Must be cleared, or the next OnInitiallySynced would append after stale entries and
        // break the fixed index layout.
        planetSystemSprites.Clear();
        battleStation.Enabled = true;
        systemBarrier.Enabled = true;

        transitionStart = 0;
        currentAlpha = 0.2f;
        initialAlpha = 0.2f;
        targetAlpha = 0.2f;

        // Each object exists only in some states (selected, hovered, created), so each is released
        // only if present. Destroy and Free take ref, so the field is passed by reference.
        if( selectionLine != null )
            VectorLine.Destroy(ref selectionLine);
        if( selectorObject != null )
            Recycler.Free( Recycler.instance.planetSystemSelectionPrefab, ref selectorObject );
        if( battleLine != null )
            VectorLine.Destroy(ref battleLine);
        if( hoverObject != null )
            Recycler.Free( Recycler.instance.planetSystemHoverPrefab, ref hoverObject );
        if( missionObjectiveLine != null )
            VectorLine.Destroy(ref missionObjectiveLine);
    }
    /// <summary>
    /// Copies the model fields that Render draws from. Called at init and on visible frames only,
    /// so a fogged system keeps showing the last state seen.
    /// </summary>
    void _cacheData()
    {
        cachedArmyCount = myPlanetSystem.armies.Count;
        cachedOrbitalStation = myPlanetSystem.hasBattleStation;
        cachedKineticShields = myPlanetSystem.hasKineticShield;
        cachedBattle = myPlanetSystem.battle != null;
        cachedInvasion = myPlanetSystem.invasion != null;
        cachedSiege = myPlanetSystem.siege != null;
        cachedOwner = myPlanetSystem.OwnerId;
        cachedClass = myPlanetSystem.CurrentSystemClass;
        cachedSystemType = myPlanetSystem.systemType;
    }
    /// <summary>
    /// Per-frame map update. It refreshes the snapshot when visible, then moves and recolours every
    /// map element from the snapshot and the fog alpha, and ticks the event state machine last.
    /// </summary>
    protected override void Render()
    {
        base.Render();
        
        // Hidden systems keep stale values on purpose of the visible check; the under-attack alert
        // below can therefore fire when a conflict becomes visible.
        if( visible )
            _cacheData();

        GalaxyAtWarTacticalView.ModifyVisualizationDepth( myPlanetSystem.position, this.transform );

        // rotate planets
        for( int i=0;i<4;i++ )
        {
            // Each orbit turns at 10/(i+1) degrees per second of game time: 10 for orbit 1 down to
            // 2.5 for orbit 4, so inner planets move faster.
            UnityEngine.Vector3 el = orbitTransforms[i].localEulerAngles;
            el.z += GalaxyAtWarTimer.deltaTime / (i+1) * 10;
            // Garrisons fill planets from the inside out: with 2 armies, orbits 1 and 2 show the
            // garrison sprite and orbits 3 and 4 do not.
            orbitTransforms[i].localEulerAngles = el;

            // set planets
            if( cachedArmyCount > i )
                planetSystemSprites[2+i*2].spriteId = planetWithGarrisonSpriteId;
            else
                planetSystemSprites[2+i*2].spriteId = planetWithNoGarrisonSpriteId;
        }

        // transition
        if( currentAlpha != targetAlpha )
        {
            // Time-based lerp from where the fade began: fading from 0.2 to 1, 0.25 s in gives
            // (0.25/0.5) = 0.5, so alpha 0.6.
            currentAlpha = UnityEngine.Mathf.Lerp( initialAlpha, targetAlpha, (GalaxyAtWarTimer.time-transitionStart)/FOG_OF_WAR_TRANSITION_DURATION );
            // Snaps exactly to the target so the inequality above stops the lerp once the fade is
            // done.
            if( GalaxyAtWarTimer.time-transitionStart >= FOG_OF_WAR_TRANSITION_DURATION )
                currentAlpha = targetAlpha;
        }

        // colors
        UnityEngine.Color color = UnityEngine.Color.white;
        // Owner colour from the cached owner; only its alpha is changed below.
        GalaxyAtWarActor owner = GalaxyAtWarClient.Instance.GetActorById( cachedOwner );
        color = owner.MyColor;
        color.a = currentAlpha;

        // Leader length from the system to the plate grows with starting class: class 3 gives
        // 10+45 = 55 world units.
        float distanceBetweenTitleAndSystem = 10+myPlanetSystem.InitialSystemClass*15;
        // World position projected through the main camera to the screen, then back through the
        // GUI camera, so plate elements live in GUI-camera space but track the system.
        UnityEngine.Vector3 textLabelPos = GalaxyAtWarVisualizator.Instance.GuiCamera.ScreenToWorldPoint( UnityEngine.Camera.main.WorldToScreenPoint(transform.position) );
        // Far end of the leader, projected the same way.
        UnityEngine.Vector3 endPos = GalaxyAtWarVisualizator.Instance.GuiCamera.ScreenToWorldPoint( UnityEngine.Camera.main.WorldToScreenPoint(transform.position+lineHelperDirection*distanceBetweenTitleAndSystem) );

        // Widths drive the plate layout: name, margin, function icon, margin3, hub. A zero width
        // removes that piece from the total.
        float nameWidth = systemPlateNameLabel.GetEstimatedMeshBoundsForString(myPlanetSystem.name).size.x;
        float functionwidth = 0;
        float margin = 3;
        float hubWidth = 0;
        float margin3 = 0;
        float textMargin = 3;
        bool showFunction = true;

        // Function icon and replacement sprite per system type. The default case hides the icon,
        // and its zero width drops it from the layout.
        switch( cachedSystemType )
        {
            case PlanetSystemType.Shipyard: 
                systemPlateFunction.spriteId = systemPlateFunction.GetSpriteIdByName( "ICO_Production" );
                systemReplacementPlate.spriteId = systemReplacementPlate.GetSpriteIdByName( "ReplacementShipyard" );
                functionwidth = systemPlateFunction.GetBounds().size.x;
                break;
            case PlanetSystemType.RepairYard:
                systemPlateFunction.spriteId = systemPlateFunction.GetSpriteIdByName( "ICO_Repair" );
                systemReplacementPlate.spriteId = systemReplacementPlate.GetSpriteIdByName( "ReplacementRepair" );
                functionwidth = systemPlateFunction.GetBounds().size.x;
                break;
            case PlanetSystemType.Resources: 
                systemPlateFunction.spriteId = systemPlateFunction.GetSpriteIdByName( "ICO_Resources" );
                systemReplacementPlate.spriteId = systemReplacementPlate.GetSpriteIdByName( "ReplacementResources" );
                functionwidth = systemPlateFunction.GetBounds().size.x;
                break;
            default: showFunction = false;
                     systemReplacementPlate.spriteId = systemReplacementPlate.GetSpriteIdByName( "ReplacementStar" );
                     functionwidth = 0;
                     break;
        }

        // A main system adds the hub icon and its 3-unit margin, and overrides the replacement
        // sprite chosen by the type switch.
        if( myPlanetSystem.mainSystem )
        {
            hubWidth = systemPlateHub.GetBounds().size.x;
            margin3 = 3;
            systemReplacementPlate.spriteId = systemReplacementPlate.GetSpriteIdByName( "ReplacementHub" );
        }

        // Applied to the plate offset, line widths and event label alpha so they scale with map
        // zoom.
        float zoomFactor = GalaxyAtWarTacticalView.ZoomFactor;
        // Plate sits 50*zoom past the leader end. When the direction points left, the plate is
        // shifted left by its total width so its right edge meets the leader: with name 60,
        // function 12 and margin 3, that is 75 units.
        systemPlateObject.transform.position = endPos + 50*zoomFactor*lineHelperDirection + (lineHelperDirection.x < 0 ? UnityEngine.Vector3.left*(nameWidth + functionwidth + margin + hubWidth + margin3) : UnityEngine.Vector3.zero);
        // Plate alpha is fog alpha times TacticalFocusFactor; the replacement plate below uses
        // (1-factor), so the two crossfade as focus changes.
        float alpha = currentAlpha * GalaxyAtWarTacticalView.TacticalFocusFactor;
        // Icons use the owner colour darkened to 70%, with alpha set from the plate alpha.
        UnityEngine.Color plateFunctionColor = color*0.7f;
        plateFunctionColor.a = alpha;

        // name
        if( systemPlateNameLabel.text != myPlanetSystem.name || systemPlateNameLabel.color.a != alpha )
        {
            // Only rewrites and commits when the text or alpha changed, to avoid rebuilding the
            // text mesh every frame.
            systemPlateNameLabel.text = myPlanetSystem.name;
            systemPlateNameLabel.color = new UnityEngine.Color(plateColor.r,plateColor.g,plateColor.b,alpha);
            systemPlateNameLabel.Commit();
        }
        // Plate pieces are mirrored so the hub is always nearest the system and the name farthest.
        // Pointing right: hub at 0, then function, then name. Pointing left: name at 0, then
        // function, then hub.
        systemPlateNameLabel.transform.localPosition = lineHelperDirection.x < 0 ? UnityEngine.Vector3.zero : UnityEngine.Vector3.right*(margin + functionwidth + margin3 + hubWidth);

        // hub
        if( systemPlateHub.gameObject.activeSelf != myPlanetSystem.mainSystem )
            systemPlateHub.gameObject.SetActive(myPlanetSystem.mainSystem);
        if( systemPlateHub.color != plateFunctionColor )
            systemPlateHub.color = plateFunctionColor;
        // Hub goes after name and function when mirrored; otherwise it is at the plate origin.
        systemPlateHub.transform.localPosition = lineHelperDirection.x < 0 ? (nameWidth+margin+functionwidth+margin3)*UnityEngine.Vector3.right : UnityEngine.Vector3.zero;

        // function
        if( systemPlateFunction.gameObject.activeSelf != showFunction )
            systemPlateFunction.gameObject.SetActive(showFunction);
        // Function icon follows the name when mirrored, or the hub and margin3 otherwise.
        systemPlateFunction.transform.localPosition = lineHelperDirection.x < 0 ? (nameWidth+margin)*UnityEngine.Vector3.right : (hubWidth+margin3)*UnityEngine.Vector3.right;

        // Only the local owner sees the activity pulse, for extraction, production or repair.
        if( cachedOwner == GalaxyAtWarClient.LocalHumanActorID )
        {
            // Alpha oscillates between 0.5 and 1 times the plate alpha; sin(8t) gives a period of
            // about 0.79 seconds.
            if (myPlanetSystem.extractionTask != null || myPlanetSystem.currentProductionTask != null || isShipRepairing)
                plateFunctionColor.a = (0.75f + UnityEngine.Mathf.Sin(GalaxyAtWarTimer.time * 8) * 0.25f) * alpha;
        }

        if( systemPlateFunction.color != plateFunctionColor )
            systemPlateFunction.color = plateFunctionColor;

        // Replacement plate sits on the system's projected centre, shown when the focus factor
        // hides the full plate.
        systemReplacementPlate.transform.position = textLabelPos;

        // replacement plate
        UnityEngine.Color replacementColor = color;
        float factor = 1;
        // Destroyed systems show the replacement in red at half strength.
        if( cachedClass == 0 )
        {
            replacementColor = UnityEngine.Color.red;
            factor = 0.5f;
        }

        // Inverse of the plate's focus factor: at factor 1 the replacement is invisible, at 0 it
        // shows at fog alpha.
        replacementColor.a = (1-GalaxyAtWarTacticalView.TacticalFocusFactor)*currentAlpha*factor;
        if( systemReplacementPlate.color != replacementColor )
            systemReplacementPlate.color = replacementColor;

        // plate line helper
        UnityEngine.Vector3[] pts = new UnityEngine.Vector3[]
        {
            endPos,
            endPos + lineHelperDirection*50*zoomFactor - UnityEngine.Vector3.up*textMargin,
            endPos + lineHelperDirection*50*zoomFactor - UnityEngine.Vector3.up*textMargin + UnityEngine.Vector3.right*UnityEngine.Mathf.Sign(lineHelperDirection.x)*(nameWidth + margin + functionwidth + hubWidth + margin3),
        };

        if( plateLineHelper.color != plateFunctionColor )
            plateLineHelper.SetColor( new UnityEngine.Color(plateColor.r,plateColor.g,plateColor.b,alpha) );

        // Leader from endPos out 50*zoom along the direction and dropped by textMargin, then a
        // horizontal run of the plate width toward the side given by the direction's x sign,
        // underlining the plate text.
        plateLineHelper.points3 = pts;
        // One width per segment, two segments for three points, scaled by zoom.
        plateLineHelper.SetWidths( new float[]{2*zoomFactor,2*zoomFactor} );
        // Layer is set again before drawing.
        plateLineHelper.vectorObject.layer = 8;
        plateLineHelper.Draw3D();

        // Selector and hover objects follow the system's projection into GUI-camera space each
        // frame.
        if( selectorObject != null )
            selectorObject.transform.position = GalaxyAtWarVisualizator.Instance.GuiCamera.ScreenToWorldPoint( UnityEngine.Camera.main.WorldToScreenPoint(transform.position) );

        if( hoverObject != null )
            hoverObject.transform.position = GalaxyAtWarVisualizator.Instance.GuiCamera.ScreenToWorldPoint( UnityEngine.Camera.main.WorldToScreenPoint(transform.position) );

        // planet sprites
        for( int i=0;i<planetSystemSprites.Count;i++ )
        {
            // Base colour for map sprites: owner rgb with plate alpha, which includes the focus
            // factor.
            float a = alpha;
            UnityEngine.Color bColor = new UnityEngine.Color(color.r,color.g,color.b,a);

            if(i==0) // star
            {
                // Star of a destroyed system is drawn red at reduced alpha instead of the owner
                // colour.
                if( cachedClass == 0 )
                    planetSystemSprites[i].color = new UnityEngine.Color(1,0,0,a*currentAlpha*0.5f);
                else
                    planetSystemSprites[i].color = bColor;
            }
            else
            {
                // Ring and planet share an orbit index: sprites 5 and 6 give (i-1)/2 = 2, orbit 3.
                // They are drawn in owner colour if the class is at least 3, otherwise red.
                int orbitIndex = (i-1)/2;
                if( orbitIndex < cachedClass )
                    planetSystemSprites[i].color = bColor;
                else
                    planetSystemSprites[i].color = new UnityEngine.Color(1,0,0,a*currentAlpha*0.5f);
            }
        }

        // battle marker
        if( cachedBattle || cachedSiege || cachedInvasion )
        {
            // The marker being inactive on the previous frame marks the first frame of a conflict,
            // so the notification and sound fire once per conflict and only for the local owner.
            if( !battleMarker.gameObject.activeSelf && myPlanetSystem.OwnerId==GalaxyAtWarClient.LocalHumanActorID )
            {
                Notifications.PushRed( myPlanetSystem.name + " " + Loc.get("is_under_attack"), this );
                
                // play under attack sound
                SoundsManager.TriggerOneShotEvent("UnderAttack");
            }

            // Marker and red circle follow the fog alpha while any conflict is active.
            battleMarker.gameObject.SetActive( true );
            battleLine.active = true;
            battleMarker.color = new UnityEngine.Color(1,1,1,currentAlpha);
            battleLine.SetColor(new UnityEngine.Color(1,0,0,currentAlpha));
        }
        else
        {
            battleMarker.gameObject.SetActive( false );
            battleLine.active = false;
        }

        // barrier
        bool showBarrier = cachedKineticShields;
        // Enabled is only written when it differs, to avoid toggling the control every frame.
        if( systemBarrier.Enabled != showBarrier )
            systemBarrier.Enabled = showBarrier;

        systemBarrier.CurrentColor = color;
        systemBarrier.VisibilityRatio = currentAlpha;

        // Barrier sprite chosen by starting class, e.g. "shield_2".
        if( systemBarrier.Enabled )
            systemBarrier.SpriteId = string.Format("shield_" + myPlanetSystem.InitialSystemClass);

        // station
        bool showStation = cachedOrbitalStation;
        if( battleStation.Enabled != showStation )
            battleStation.Enabled = showStation;

        battleStation.CurrentColor = color;
        battleStation.VisibilityRatio = currentAlpha;
        // Station is placed down and to the left, 10 units beyond the leader length: class 1 gives
        // 35 units out.
        battleStation.transform.position = transform.position + (UnityEngine.Vector3.left*2 + UnityEngine.Vector3.down).normalized*(distanceBetweenTitleAndSystem+10);

        // mission objective line
        bool isObjectiveOnContext = MissionManager.IsObjectiveContext(myPlanetSystem.Id);
        // Objective ring is shown only while this system is an objective context, and its yellow
        // follows the fog alpha.
        missionObjectiveLine.active = isObjectiveOnContext;
        if( isObjectiveOnContext )
            missionObjectiveLine.SetColor( new UnityEngine.Color(1,1,0,currentAlpha) );

        // gameplay event label
        if( gameplayEventLabel.color.a != geAlpha*currentAlpha )
        {
            UnityEngine.Color c = gameplayEventLabel.color;
            // Label alpha combines the event fade, the fog alpha and the zoom factor.
            c.a = geAlpha*currentAlpha*zoomFactor;
            gameplayEventLabel.color = c;
            gameplayEventLabel.Commit();
        }

        // tick
        gameplaySM.Update();
    }
    /// <summary>
    /// Right-click is forwarded to the tactical view with this system as the target.
    /// </summary>
    public override void HandleRMB()
    {
        base.HandleRMB();
        // The tactical view decides the action; this class only supplies itself.
        GalaxyAtWarTacticalView.HandlePlanetSystemAction( this );
    }
    /// <summary>
    /// Spawns the selection highlight and sets the popup's starting rect. A pinned popup reopens
    /// where it was last left.
    /// </summary>
    public override bool HandleSelected()
    {
        base.HandleSelected();

        selectorObject = Recycler.Spawn( Recycler.instance.planetSystemSelectionPrefab );
        selectorObject.AttachTo(this.gameObject);

        if( !isPinned )
        {
            // Screen space has y up from the bottom, while GUI rects have y down from the top,
            // hence the Screen.height flip below.
            UnityEngine.Vector3 pos = UnityEngine.Camera.main.WorldToScreenPoint( transform.position );
            // Popup opens left of the system: at screen (600,300) on a 1080-tall screen, left =
            // 600-70-257 = 273 and top = 1080-300-20 = 760. The 100x100 size is a placeholder;
            // GUI_DrawSelected sets the real size and clamps.
            float boxLeft = pos.x - 70 - popupWidth;
            float boxBottom = UnityEngine.Screen.height - pos.y - 20.0f;
            selectionRect = new UnityEngine.Rect( boxLeft, boxBottom, 100, 100 );
        }
        else
        {
            selectionRect = pinnedRect;
        }

        return true;
    }
    public override void HandleDeselected()
    {
        base.HandleDeselected();
        // Returns the selection highlight to the pool; ref clears the field.
        Recycler.Free(Recycler.instance.planetSystemSelectionPrefab,ref selectorObject);

        // Saves the popup rect, already clamped by GUI_DrawSelected, so the next selection of any
        // system reopens there.
        if( isPinned )
            pinnedRect = selectionRect;
    }
    /// <summary>
    /// Spawns a hover highlight attached to this object; Render keeps moving it to the projected
    /// centre.
    /// </summary>
    public override void HandleHoverOn()
    {
        hoverObject = Recycler.Spawn( Recycler.instance.planetSystemHoverPrefab );
        hoverObject.AttachTo(this.gameObject);
    }
    public override void HandleHoverOff()
    {
        // Null check because hover-off can arrive without a prior hover-on object.
        if( hoverObject != null )
            Recycler.Free(Recycler.instance.planetSystemHoverPrefab,ref hoverObject);    
    }
    /// <summary>
    /// Alerts the local player when one of their systems is razed.
    /// </summary>
    public void HandleSystemDestroyed()
    {
        if( myPlanetSystem.OwnerId == GalaxyAtWarClient.LocalHumanActorID )
            Notifications.PushRed( myPlanetSystem.name + " " + Loc.get("was_razed"), this );
    }
    /// <summary>
    /// Starts a fade back to the faint 0.2 level from the current alpha, so a fade cut short does
    /// not jump.
    /// </summary>
    public override void BecomeFogOfWarInvisible()
    {
        base.BecomeFogOfWarInvisible();

        initialAlpha = currentAlpha;
        targetAlpha = 0.2f;
        transitionStart = GalaxyAtWarTimer.time;
    }
    /// <summary>
    /// Starts a fade to full alpha from wherever the current fade stands.
    /// </summary>
    public override void BecomeFogOfWarVisible()
    {
        base.BecomeFogOfWarVisible();

        initialAlpha = currentAlpha;
        targetAlpha = 1;
        transitionStart = GalaxyAtWarTimer.time;
    }
    /// <summary>
    /// Shows a floating text event unless one is already running. Events that arrive meanwhile are
    /// dropped, not queued, until the invisible state clears geCurrent.
    /// </summary>
    public void TriggerGameplayEventVisualization( string text )
    {
        if (string.IsNullOrEmpty(geCurrent))
        {
            geCurrent = text;
            gameplaySM.SwitchState(geState_appear);
        }
    }
        

    /// <summary>
    /// Builds the popup with immediate-mode GUI, adding each section's height to top. The total is
    /// stored in selectionRectHeight and used by the clamp at the start of the next call, so the
    /// height follows content changes one call late.
    /// </summary>
    public override void GUI_DrawSelected(bool enabled)
    {
        base.GUI_DrawSelected( enabled );

        // Popups of fogged systems are not drawn.
        if( !visible )
            return;

        // Popup width; every section lays out against it.
        const float width = 257.0f;
        selectionRect.width = width;
        selectionRect.height = selectionRectHeight;

        // clamp to screen
        if( selectionRect.x + width > UnityEngine.Screen.width ) 
            selectionRect.x = UnityEngine.Screen.width-width;

        // Right and bottom are clamped before left and top, so on a screen smaller than the popup
        // the top-left corner stays visible.
        if( selectionRect.y + selectionRectHeight > UnityEngine.Screen.height )
            selectionRect.y = UnityEngine.Screen.height-selectionRectHeight;

        if( selectionRect.x < 0 )
            selectionRect.x = 0;

        if( selectionRect.y < 0 )
            selectionRect.y = 0;

        // Draws a label and returns its height so callers can add it to top.
        Func<UnityEngine.Rect,string, UnityEngine.GUIStyle,float> drawLabel = ( rect,text,style )=>
        {
            UnityEngine.GUI.Label(rect,text,style);
            return rect.height;
        };

        // Section header: short rule, caption, then a rule to the right edge. Always returns a
        // 20-unit row height.
        Func<string,float,float> drawDivisorLabel = ( name, _top )=>
        {
            UnityEngine.GUI.Box( new UnityEngine.Rect( 5, _top+6, 20, 3 ), string.Empty, GalaxyAtWarVisualizator.PopupSeparatorStyle );
            UnityEngine.GUI.Label( new UnityEngine.Rect( 30, _top, 100, 12 ), name, GalaxyAtWarVisualizator.PanelsCaptionFontStyle );
            float nameSize = GalaxyAtWarVisualizator.PanelsCaptionFontStyle.CalcSize(new UnityEngine.GUIContent(name)).x;
            UnityEngine.GUI.Box( new UnityEngine.Rect( 35+nameSize, _top+6, width - (35+nameSize+5), 3 ), string.Empty, GalaxyAtWarVisualizator.PopupSeparatorStyle );
            return 20;
        };

        // Header with a second caption right-aligned before a short right-hand rule and a rule
        // filling the gap between captions.
        Func<string,string,float,float> drawSplitDivisorLabel = (name1, name2, _top)=>
        {
            UnityEngine.GUI.Box( new UnityEngine.Rect( 5, _top+6, 20, 3 ), string.Empty, GalaxyAtWarVisualizator.PopupSeparatorStyle );
            UnityEngine.GUI.Label( new UnityEngine.Rect( 30, _top, 100, 12 ), name1, GalaxyAtWarVisualizator.PanelsCaptionFontStyle );
            float nameSize = GalaxyAtWarVisualizator.PanelsCaptionFontStyle.CalcSize(new UnityEngine.GUIContent(name1)).x;
            float name2Size = GalaxyAtWarVisualizator.PanelsCaptionFontStyle.CalcSize(new UnityEngine.GUIContent(name2)).x;
            UnityEngine.GUI.Box( new UnityEngine.Rect( width-25, _top+6, 20, 3 ), string.Empty, GalaxyAtWarVisualizator.PopupSeparatorStyle );
            UnityEngine.GUI.Label( new UnityEngine.Rect( width-25-name2Size, _top, name2Size, 12 ), name2, GalaxyAtWarVisualizator.PanelsCaptionFontStyle );
            UnityEngine.GUI.Box( new UnityEngine.Rect( 30+nameSize+5, _top+6, width - 25 - name2Size - 5-(30+nameSize+5), 3 ), string.Empty, GalaxyAtWarVisualizator.PopupSeparatorStyle );
            return 20;
        };

        // Header with buttons on the right. buttons and actions are parallel arrays of equal
        // length. Buttons are placed right to left from width-15, each as wide as its text plus
        // 10, with a 5 gap and rule pieces between; the caption rule stops at the leftmost button.
        // Buttons are disabled for spectators.
        Func<string,string[],float,Action[],float> drawDivisorLabelWithButton = (label,buttons,_top,actions)=>
        {
            UnityEngine.GUI.Box( new UnityEngine.Rect( width-5-10, _top+6, 10, 3 ), string.Empty, GalaxyAtWarVisualizator.PopupSeparatorStyle );
            // Start point 5 units left of the right-hand rule piece.
            float buttonOffset = width-20+5;

            for( int i=buttons.Length-1;i>=0;i-- )
            {
                string buttonName = buttons[i];
                Action buttonAction = actions[i];

                float buttonWidth = GalaxyAtWarVisualizator.GenericButtonStyle.CalcSize(new UnityEngine.GUIContent(buttonName)).x + 10;
                // For one button about 70 wide, the button's x is 242-75 = 167; after the 15 gap
                // below, the caption rule ends at 152+5.
                buttonOffset -= buttonWidth + 5;
                TooltipSystem.OnGUI_TooltipListener(()=>
                {
                    UnityEngine.GUI.enabled = !GalaxyAtWarClient.IsSpectator;
                    if( UnityEngine.GUI.Button( new UnityEngine.Rect(buttonOffset,_top,buttonWidth,16), new UnityEngine.GUIContent(buttonName,TooltipSystem.GuiTooltip), GalaxyAtWarVisualizator.GenericButtonStyle ) )
                    {
                        buttonAction();
                        SoundsManager.TriggerOneShotEvent("GUI:Click");
                    }
                    UnityEngine.GUI.enabled = true;
                }, "CommandFleetGroupOrder", myPlanetSystem, buttonName );

                buttonOffset -= 15;
                // Rule pieces go only between buttons, not after the leftmost.
                if( i > 0 )
                    UnityEngine.GUI.Box( new UnityEngine.Rect( buttonOffset,_top+6,10,3 ), string.Empty, GalaxyAtWarVisualizator.PopupSeparatorStyle ); 
            }

            UnityEngine.GUI.Box( new UnityEngine.Rect( 5, _top+6, 20, 3 ), string.Empty, GalaxyAtWarVisualizator.PopupSeparatorStyle );
            UnityEngine.GUI.Label( new UnityEngine.Rect( 30, _top, 100, 12 ), label, GalaxyAtWarVisualizator.PanelsCaptionFontStyle );
            float nameSize = GalaxyAtWarVisualizator.PanelsCaptionFontStyle.CalcSize(new UnityEngine.GUIContent(label)).x;
            UnityEngine.GUI.Box( new UnityEngine.Rect( 35+nameSize, _top+6, buttonOffset + 5 - (30+nameSize), 3 ), string.Empty, GalaxyAtWarVisualizator.PopupSeparatorStyle );
            return 20;
        };

        // Draws one fleet tile in coordinates local to an enclosing BeginGroup (origin 0,0). It
        // shows the type icon, one HP pip per condition point, rank, repair/attrition icons and a
        // charge bar. It returns the input rect unchanged.
        Func<Fleet,PlanetSystem,UnityEngine.Rect,UnityEngine.Rect> drawFleetButton = ( fleet,system,inputRect )=>
        {
            float returnedWidth = inputRect.width;

            UnityEngine.Texture2D fleetTypeTexture = null;
            FleetGroup fg = fleet.myFleetGroup;
            // Rank is used as a 1-based index into the rank textures.
            UnityEngine.Texture2D rankTexture = GalaxyAtWarVisualizator.Instance.fleetPanel_ranksSmall[ fleet.Rank - 1 ];

            if( fleet.FleetType == EFleetType.Battle )
                fleetTypeTexture = GalaxyAtWarVisualizator.Instance.fleetPanel_icon_BattleFleet;
            else if( fleet.FleetType == EFleetType.Siege )
                fleetTypeTexture = GalaxyAtWarVisualizator.Instance.fleetPanel_icon_SiegeFleet;
            else if( fleet.FleetType == EFleetType.Invasion )
                fleetTypeTexture = GalaxyAtWarVisualizator.Instance.fleetPanel_icon_InvasionFleet;

            UnityEngine.GUI.Box( new UnityEngine.Rect( 0, 0, inputRect.width, inputRect.height ), string.Empty, GalaxyAtWarVisualizator.SystemPanel_FleetBackgroundStyle );
            // Icon turns red on a hit and lerps back to the owner colour: Clamp01(dt)*2 is 0.5 a
            // quarter second after the hit and 1 at half a second; Color.Lerp clamps beyond that.
            UnityEngine.Color fleetColor = UnityEngine.Color.Lerp( UnityEngine.Color.red, GalaxyAtWarVisualizator.GetActorColor(fleet.OwnerId), UnityEngine.Mathf.Clamp01(GalaxyAtWarTimer.time-fleet.hitTimeStamp)*2 );
            // A destroyed fleet's icon is drawn faded. Otherwise a withdrawing fleet gets a
            // half-white overlay over the lower (1-cnt) of the tile: cnt 0.25 covers the bottom
            // 75%.
            if( fleet.Condition == 0 )
                fleetColor.a = 0.3f;
            else if( fleet.withdrawCounter > 0 )
            {
                UnityEngine.GUI.color = new UnityEngine.Color(1,1,1,0.5f);
                float cnt = fleet.withdrawCounter / GalaxyAtWarRules.BattleWithdrawDuration;
                UnityEngine.GUI.DrawTexture( new UnityEngine.Rect( 0,cnt*inputRect.height, inputRect.width, (1-cnt)*inputRect.height ), GalaxyAtWarVisualizator.Instance.whitePixel );
                UnityEngine.GUI.color = UnityEngine.Color.white;
            }

            UnityEngine.GUI.color = fleetColor;
            UnityEngine.GUI.DrawTexture( new UnityEngine.Rect( 7,3,18,22 ), fleetTypeTexture );
            UnityEngine.GUI.color = UnityEngine.Color.white;

            float hpBarXStart = 2;
            float hpBarYStart = 2;
            float hpWidth = 2;
            float totalHeight = inputRect.height - 6;
            // Pips stack vertically with 1-unit gaps: a 30-high tile leaves 24, and with 3 pips
            // each is (24-2)/3 = 7.33 high, at y = 2, 10.33, 18.67.
            float hpHeight = (totalHeight-fleet.ConditionMax+1) / fleet.ConditionMax;
            for( int i=0;i<fleet.ConditionMax;i++ )
            {
                float heightProgress = hpHeight;
                UnityEngine.Color barColor = UnityEngine.Color.Lerp( UnityEngine.Color.red, UnityEngine.Color.white, UnityEngine.Mathf.Clamp01(GalaxyAtWarTimer.time-fleet.hitTimeStamp)*2 );
                
                UnityEngine.GUI.color = barColor;

                // Pip i counts from the top, so ConditionMax-i counts up from the bottom and the
                // lowest Condition pips are full. The pip just above them (Condition+1) shows
                // repair progress: grey unfilled part above, flashing fill below while the group
                // repairs.
                if( fleet.ConditionMax-i == fleet.Condition+1 && fg != null && fg.repairing )
                {
                    // partially repaired
                    float cnt = system.GetRepairProgress( fleet.Id );
                    // Fill height is the fraction of the pip already repaired.
                    heightProgress = cnt * hpHeight;

                    UnityEngine.GUI.color = UnityEngine.Color.gray;
                    UnityEngine.GUI.DrawTexture( new UnityEngine.Rect( hpBarXStart, hpBarYStart+i*(1+hpHeight), hpWidth, (1-cnt) * hpHeight ), GalaxyAtWarVisualizator.Instance.whitePixel );                    

                    // flashing
                    UnityEngine.GUI.color = UnityEngine.Color.Lerp(barColor,GalaxyAtWarVisualizator.Color_Friend,0.5f+0.5f*GalaxyAtWarTimer.sine4);
                }
                else if( fleet.ConditionMax-i == fleet.Condition && fleet.attritionLevel > 0 )
                {
                    // partially damaged
                    heightProgress = (1-fleet.attritionLevel/GalaxyAtWarRules.FleetMaxAttritionLevel) * hpHeight;
                    UnityEngine.GUI.color = UnityEngine.Color.gray;
                    UnityEngine.GUI.DrawTexture( new UnityEngine.Rect( hpBarXStart, hpBarYStart + i*(1+hpHeight), hpWidth, (fleet.attritionLevel/GalaxyAtWarRules.FleetMaxAttritionLevel) * hpHeight ), GalaxyAtWarVisualizator.Instance.whitePixel );

                    // flashing
                    if( fg != null && fg.attritionInfluence > 0 )
                        UnityEngine.GUI.color = UnityEngine.Color.Lerp(barColor,UnityEngine.Color.red,0.5f+0.5f*GalaxyAtWarTimer.sine4);
                    else if( fg != null && fg.attritionInfluence > 0 )
                        UnityEngine.GUI.color = UnityEngine.Color.Lerp(barColor,UnityEngine.Color.gray,0.5f+0.5f*GalaxyAtWarTimer.sine4);
                    else
                        UnityEngine.GUI.color = barColor;
                }
                else if( fleet.ConditionMax-i > fleet.Condition )
                    UnityEngine.GUI.color = UnityEngine.Color.gray;

                // Fill is bottom-aligned within the pip slot by offsetting y by the unfilled part.
                UnityEngine.GUI.DrawTexture( new UnityEngine.Rect( hpBarXStart, hpBarYStart+i*(1+hpHeight) + hpHeight-heightProgress, hpWidth, heightProgress ), GalaxyAtWarVisualizator.Instance.whitePixel );
                UnityEngine.GUI.color = UnityEngine.Color.white;
            }

            UnityEngine.GUI.DrawTexture( new UnityEngine.Rect( inputRect.width - rankTexture.width -1, 1, rankTexture.width, rankTexture.height ), rankTexture );

            // label
            float yOffset = 1;
            // Status icons stack down the tile from yOffset; the attrition icon shows only when
            // the group has attrition influence and this fleet has attrition.
            if( fg != null && fg.attritionInfluence > 0 && fleet.attritionLevel > 0 )
            {
                UnityEngine.GUI.color = new UnityEngine.Color(1,0,0,0.5f);
                UnityEngine.GUI.DrawTexture( new UnityEngine.Rect( 10, yOffset, GalaxyAtWarVisualizator.Instance.fleetPanel_attritionIcon.width, GalaxyAtWarVisualizator.Instance.fleetPanel_attritionIcon.height ), GalaxyAtWarVisualizator.Instance.fleetPanel_attritionIcon );
                yOffset += GalaxyAtWarVisualizator.Instance.fleetPanel_attritionIcon.height + 2;
            }

            if( fg != null && fg.repairing && system.GetRepairProgress(fleet.Id) > 0 )
            {
                UnityEngine.GUI.color = new UnityEngine.Color(0,1,0,0.5f);
                UnityEngine.GUI.DrawTexture( new UnityEngine.Rect( 4, yOffset, GalaxyAtWarVisualizator.Instance.fleetPanel_repairIcon.width, GalaxyAtWarVisualizator.Instance.fleetPanel_repairIcon.height ), GalaxyAtWarVisualizator.Instance.fleetPanel_repairIcon );
                yOffset += GalaxyAtWarVisualizator.Instance.fleetPanel_repairIcon.height + 2;
            }

            // Charge bar along the bottom: grey for progress, then yellow for the bonus drawn over
            // it from the same left edge.
            if( fleet.GetChargeLevelProgress(false) > 0 )
            {
                UnityEngine.GUI.color = UnityEngine.Color.gray;
                UnityEngine.GUI.DrawTexture( new UnityEngine.Rect( 1, inputRect.height - 3, (inputRect.width-2)*fleet.GetChargeLevelProgress(true), 2), GalaxyAtWarVisualizator.Instance.whitePixel );
                UnityEngine.GUI.color = UnityEngine.Color.yellow;
                UnityEngine.GUI.DrawTexture( new UnityEngine.Rect( 1, inputRect.height - 3, (inputRect.width-2)*fleet.GetChargeLevelBonus(), 2), GalaxyAtWarVisualizator.Instance.whitePixel );
                UnityEngine.GUI.color = UnityEngine.Color.white;
            }

            UnityEngine.GUI.color = UnityEngine.Color.white;

            return new UnityEngine.Rect( inputRect.x,inputRect.y,returnedWidth,inputRect.height );
        };

        // Army tile, same layout as drawFleetButton without withdraw, repair or attrition states.
        Func<Army,PlanetSystem,UnityEngine.Rect,UnityEngine.Rect> drawArmy = ( army,system,inputRect )=>
        {
            float returnedWidth = inputRect.width;

            UnityEngine.Texture2D rankTexture = GalaxyAtWarVisualizator.Instance.fleetPanel_ranksSmall[ army.Rank - 1 ];
            UnityEngine.Texture2D fleetTypeTexture = GalaxyAtWarVisualizator.Instance.invasionPanel_icon_Army;

            UnityEngine.GUI.Box( new UnityEngine.Rect( 0, 0, inputRect.width, inputRect.height ), string.Empty, GalaxyAtWarVisualizator.SystemPanel_FleetBackgroundStyle );
            UnityEngine.Color fleetColor = UnityEngine.Color.Lerp( UnityEngine.Color.red, GalaxyAtWarVisualizator.GetActorColor(army.OwnerId), UnityEngine.Mathf.Clamp01(GalaxyAtWarTimer.time-army.hitTimeStamp)*2 );
            if( army.Condition == 0 )
                fleetColor.a = 0.3f;

            UnityEngine.GUI.color = fleetColor;
            UnityEngine.GUI.DrawTexture( new UnityEngine.Rect( 3,1,inputRect.width,inputRect.height ), fleetTypeTexture );
            UnityEngine.GUI.color = UnityEngine.Color.white;

            float hpBarXStart = 2;
            float hpBarYStart = 2;
            float hpWidth = 2;
            float totalHeight = inputRect.height - 6;
            // Same pip geometry as fleets: ConditionMax pips with 1-unit gaps, and pips above
            // Condition drawn grey.
            float hpHeight = (totalHeight-army.ConditionMax+1) / army.ConditionMax;
            for( int i=0;i<army.ConditionMax;i++ )
            {
                float heightProgress = hpHeight;
                UnityEngine.Color barColor = UnityEngine.Color.Lerp( UnityEngine.Color.red, UnityEngine.Color.white, UnityEngine.Mathf.Clamp01(GalaxyAtWarTimer.time-army.hitTimeStamp)*2 );
                
                UnityEngine.GUI.color = barColor;
                if( army.ConditionMax-i > army.Condition )
                    UnityEngine.GUI.color = UnityEngine.Color.gray;

                UnityEngine.GUI.DrawTexture( new UnityEngine.Rect( hpBarXStart, hpBarYStart+i*(1+hpHeight) + hpHeight-heightProgress, hpWidth, heightProgress ), GalaxyAtWarVisualizator.Instance.whitePixel );
                UnityEngine.GUI.color = UnityEngine.Color.white;
            }

            UnityEngine.GUI.DrawTexture( new UnityEngine.Rect( inputRect.width - rankTexture.width -1, 1, rankTexture.width, rankTexture.height ), rankTexture );

            if( army.GetChargeLevelProgress(false) > 0 )
            {
                UnityEngine.GUI.color = UnityEngine.Color.gray;
                UnityEngine.GUI.DrawTexture( new UnityEngine.Rect( 1, inputRect.height - 3, (inputRect.width-2)*army.GetChargeLevelProgress(true), 2), GalaxyAtWarVisualizator.Instance.whitePixel );
                UnityEngine.GUI.color = UnityEngine.Color.yellow;
                UnityEngine.GUI.DrawTexture( new UnityEngine.Rect( 1, inputRect.height - 3, (inputRect.width-2)*army.GetChargeLevelBonus(), 2), GalaxyAtWarVisualizator.Instance.whitePixel );
                UnityEngine.GUI.color = UnityEngine.Color.white;
            }

            UnityEngine.GUI.color = UnityEngine.Color.white;

            return new UnityEngine.Rect( inputRect.x,inputRect.y,returnedWidth,inputRect.height );
        };

        // begin content group
        UnityEngine.GUI.BeginGroup( selectionRect, GalaxyAtWarVisualizator.FleetPopup_ContentsBackgroundStyle );

        // Pin toggle writes the static isPinned directly, so pinning affects every system's popup.
        TooltipSystem.OnGUI_TooltipListener(()=>
        {
            isPinned = UnityEngine.GUI.Toggle( new UnityEngine.Rect(selectionRect.width - 8*5, 6, 8, 8 ), isPinned, new UnityEngine.GUIContent(string.Empty,TooltipSystem.GuiTooltip), GalaxyAtWarVisualizator.PopupPinnedStyle );
        }, "ViewPlanetSystemPinWindow", isPinned );

        // Close button deselects through the tactical view, which leads to HandleDeselected and
        // the release of the selector.
        if( UnityEngine.GUI.Button( new UnityEngine.Rect(selectionRect.width - 25, 6, 8, 8 ), string.Empty, GalaxyAtWarVisualizator.PopupCloseButtonStyle ) )
        {
            GalaxyAtWarTacticalView.DeselectOne( this );
            SoundsManager.TriggerOneShotEvent("GUI:DeselectEntity");
        }
        
        // Running y cursor for the whole popup, in coordinates local to the group.
        float top = 2;
        top += drawLabel( new UnityEngine.Rect( 5, top, width-10, 15 ), myPlanetSystem.name, GalaxyAtWarVisualizator.FleetNameOnPopupStyle );
        top += 5;

        UnityEngine.Texture2D systemTexture = null;
        // A living system shows its chosen fluff image; class 0 shows the destroyed image. Both
        // are tinted with the owner colour.
        if( myPlanetSystem.CurrentSystemClass > 0 )
            systemTexture = GalaxyAtWarVisualizator.Instance.planetSystemFluffTextures[system3dVisualizationIndex];
        else
            systemTexture = GalaxyAtWarVisualizator.Instance.planetSystemDestroyedTexture;

        UnityEngine.GUI.color = GalaxyAtWarVisualizator.GetActorColor(myPlanetSystem.OwnerId);
        // Drawn height follows the aspect ratio: 247 wide with a 512x256 texture gives a ratio of
        // 2 and 123.5 high.
        float systemTextureRatio = (float)systemTexture.width / (float)systemTexture.height;
        UnityEngine.GUI.DrawTexture( new UnityEngine.Rect(5,top,width-10,(width-10) / systemTextureRatio), systemTexture, UnityEngine.ScaleMode.ScaleToFit );
        UnityEngine.GUI.color = UnityEngine.Color.white;

        // Destroyed takes priority over blocked for the banner over the image.
        if( myPlanetSystem.CurrentSystemClass == 0 )
            UnityEngine.GUI.Box( new UnityEngine.Rect(5,top + systemTexture.height/2-5, width-10, 10), Loc.get("destroyed"), GalaxyAtWarVisualizator.SystemPanel_Blocked );
        else if( myPlanetSystem.isBlocked )
            UnityEngine.GUI.Box( new UnityEngine.Rect(5,top + systemTexture.height/2-5, width-10, 10), Loc.get("blocked"), GalaxyAtWarVisualizator.SystemPanel_Blocked );

        top += (width-10) / systemTextureRatio;

        // Defence, garrison and station rows exist only for systems that are still alive.
        if( myPlanetSystem.CurrentSystemClass > 0 )
        {
            // fleet invocation if there are fleets left in fleet group
            if( GalaxyAtWarClient.LocalHumanActorID == myPlanetSystem.OwnerId || GalaxyAtWarClient.IsSpectator )
            {
                // Owner and spectator branch. An UNLOAD button appears only for a non-spectator
                // owner with a free garrison slot, a non-blocked system and at least one invasion
                // fleet in their group here.
                Action invocationAction = null;

                if( !GalaxyAtWarClient.IsSpectator && myPlanetSystem.armies.Count < myPlanetSystem.CurrentSystemClass && !myPlanetSystem.isBlocked )
                {
                    // Fleet groups are keyed by actor id; the owner may have none here.
                    FleetGroup myFleetGroupObject = myPlanetSystem.fleetGroups.ContainsKey(myPlanetSystem.OwnerId) ? myPlanetSystem.fleetGroups[myPlanetSystem.OwnerId] : null;
    
                    if( myFleetGroupObject != null )
                    {
                        List<Fleet> myFleetGroup = new List<Fleet>();
                        for( int i=0;i<myFleetGroupObject.Fleets.Length;i++ )
                            myFleetGroup.Add(GalaxyAtWarObject.GetById<Fleet>(myFleetGroupObject.Fleets[i]));

                        // Lazy query over the list built above; the click closure evaluates it
                        // again when pressed, over the same captured list.
                        IEnumerable<Fleet> invasionFleets = myFleetGroup.Where(f=>f.FleetType==EFleetType.Invasion);
                        if( invasionFleets.Count() > 0 )
                        {
                            invocationAction = () =>
                            {
                                ArrayList armies = new ArrayList();
                                // Garrisons min(invasion fleets, free slots): class 3 with 1 army
                                // and 4 invasion fleets sends up to 2. Only fleets owned by the
                                // local player are added.
                                for( int i=0;i<UnityEngine.Mathf.Min(invasionFleets.Count(), myPlanetSystem.CurrentSystemClass - myPlanetSystem.armies.Count);i++ )
                                {
                                    if( invasionFleets.ElementAt(i).OwnerId == GalaxyAtWarClient.LocalHumanActorID )
                                        armies.Add(invasionFleets.ElementAt(i).Id);
                                }

                                // Nothing is sent if no fleet qualified; the group's home system
                                // id and the fleet ids go to the master client.
                                if( armies.Count > 0 )
                                    GalaxyAtWarClient.Instance.SendMultiMessage( GalaxyAtWarClient.MasterClientId, Utilities.Hash64bit("MultiOrderGarrisonSystemWithFleets"), myFleetGroupObject.homeSystemId, armies );
                            };
                        }
                    }
                }

                if( invocationAction != null )
                    top += drawDivisorLabelWithButton(Loc.get("defences"),new string[]{Loc.get("UNLOAD")},top,new Action[]{invocationAction} );
                else
                    top += drawDivisorLabel( Loc.get("defences"), top );
            }
            else
            {
                // Non-owner branch: offers INVADE or DESTROY to a local player who has fleets of
                // the matching type here.
                bool canSiege = false;
                bool canInvade = false;

                if( myPlanetSystem.fleetGroups.ContainsKey(GalaxyAtWarClient.LocalHumanActorID) )
                {
                    List<Fleet> invadeFleets = new List<Fleet>();
                    List<Fleet> siegeFleets = new List<Fleet>();

                    for( int i=0;i<myPlanetSystem.fleetGroups[GalaxyAtWarClient.LocalHumanActorID].Fleets.Length;i++ )
                    {
                        int fleetId = myPlanetSystem.fleetGroups[GalaxyAtWarClient.LocalHumanActorID].Fleets[i];
                        Fleet lf = GalaxyAtWarObject.GetById<Fleet>(fleetId);
                        if( lf.FleetType == EFleetType.Invasion )
                            invadeFleets.Add(lf);

                        if( lf.FleetType == EFleetType.Siege )
                            siegeFleets.Add(lf);
                    }

                    // Invasion needs an invasion fleet, no siege, no battle, a living system and
                    // no kinetic shield.
                    if( invadeFleets.Count > 0 && myPlanetSystem.siege == null && myPlanetSystem.battle == null && myPlanetSystem.CurrentSystemClass > 0 && myPlanetSystem.hasKineticShield == false )
                        canInvade = true;

                    // Siege needs a siege fleet, no invasion, battle or running siege, a living
                    // system and no kinetic shield.
                    if( siegeFleets.Count > 0 && myPlanetSystem.invasion == null && myPlanetSystem.battle == null && myPlanetSystem.CurrentSystemClass > 0 && myPlanetSystem.siege == null && myPlanetSystem.invasion == null && myPlanetSystem.hasKineticShield == false )
                        canSiege = true;
                }

                // Labels and delegates are added in pairs so each label's index matches its
                // action.
                List<string> actions = new List<string>();
                List<Action> actionDelegates = new List<Action>();

                if( canInvade )
                {
                    actions.Add(Loc.get("INVADE"));
                    actionDelegates.Add(OrderStartInvasionWithAllFleets);
                }
                if( canSiege )
                {
                    actions.Add(Loc.get("DESTROY"));
                    actionDelegates.Add(OrderStartSiegeWithAllFleets);
                }

                if(actions.Count > 0)
                    top += drawDivisorLabelWithButton(Loc.get("defences"),actions.ToArray(),top,actionDelegates.ToArray() );
                else
                    top += drawDivisorLabel( Loc.get("defences"), top );
            }

            // One garrison slot per class level, 27 apart with 30-wide icons, so neighbours
            // overlap by 3.
            float left = 5;
            for( int i=0;i<myPlanetSystem.CurrentSystemClass;i++ )
            {
                Army army = null;
                if( myPlanetSystem.armies.Count > i )
                {
                    int armyId = myPlanetSystem.armies[i];
                    army = GalaxyAtWarObject.GetById<Army>(armyId);
                }

                // Live armies are drawn in owner colour with their rank; empty slots and armies at
                // condition 0 are faint.
                if( army != null && army.Condition > 0 )
                {
                    UnityEngine.GUI.color = UnityEngine.Color.white;
                    UnityEngine.Texture2D rankTexture = GalaxyAtWarVisualizator.Instance.fleetPanel_ranksSmall[ army.Rank - 1 ];
                    UnityEngine.GUI.DrawTexture( new UnityEngine.Rect(left+30-rankTexture.width, top, rankTexture.width, rankTexture.height), rankTexture );

                    UnityEngine.GUI.color = GalaxyAtWarVisualizator.GetActorColor(myPlanetSystem.OwnerId);
                }
                else
                    UnityEngine.GUI.color = new UnityEngine.Color(1,1,1,0.2f);

                TooltipSystem.OnGUI_TooltipListener( new UnityEngine.Rect(left,top,30,31), "ViewDefences", "Army", myPlanetSystem, army );

                UnityEngine.GUI.DrawTexture( new UnityEngine.Rect(left,top,30,31), GalaxyAtWarVisualizator.Instance.systemPanel_icon_Population );
                UnityEngine.GUI.color = UnityEngine.Color.white;

                left += 27;
            }
            
            // orbital station
            UnityEngine.Rect orbitalStationRect = new UnityEngine.Rect( width-5-33-5-33, top, 32, 32 );
            // Station and shield icons sit at the right edge: station at width-76, shield at
            // width-38.
            if( myPlanetSystem.hasBattleStation )
                UnityEngine.GUI.color = GalaxyAtWarVisualizator.GetActorColor(myPlanetSystem.OwnerId);
            else
                UnityEngine.GUI.color = new UnityEngine.Color(1,1,1,0.2f);

            TooltipSystem.OnGUI_TooltipListener( orbitalStationRect, "ViewDefences", "BattleStation", myPlanetSystem, null );
            UnityEngine.GUI.DrawTexture( orbitalStationRect, GalaxyAtWarVisualizator.Instance.systemPanel_icon_BattleStation );
            UnityEngine.GUI.color = UnityEngine.Color.white;

            // kinetic offences
            UnityEngine.Rect kineticShieldsRect = new UnityEngine.Rect( width-5-33, top, 32, 32 );
            if( myPlanetSystem.hasKineticShield )
                UnityEngine.GUI.color = GalaxyAtWarVisualizator.GetActorColor(myPlanetSystem.OwnerId);
            else
                UnityEngine.GUI.color = new UnityEngine.Color(1,1,1,0.2f);

            TooltipSystem.OnGUI_TooltipListener( kineticShieldsRect, "ViewDefences", "KineticShield", myPlanetSystem, null );
            UnityEngine.GUI.DrawTexture( kineticShieldsRect, GalaxyAtWarVisualizator.Instance.systemPanel_icon_KineticShields );
            UnityEngine.GUI.color = UnityEngine.Color.white;

            // fleet invasion group
            if( !myPlanetSystem.fleetGroups.ContainsKey( myPlanetSystem.OwnerId ) )
            {
                // Owner has no fleet group here: faint icon 7 in the fleet-group slot to the left
                // of the station.
                UnityEngine.GUI.color = new UnityEngine.Color(1,1,1,0.2f);
                UnityEngine.Texture2D fleetGroupIcon = GalaxyAtWarVisualizator.Instance.fleetVariant_Icons[7];
                UnityEngine.Rect fleetGroupRect = new UnityEngine.Rect( width-5-(33+33+33), top+5, fleetGroupIcon.width*0.75f, fleetGroupIcon.height*0.75f );
    
                TooltipSystem.OnGUI_TooltipListener( fleetGroupRect, "ViewDefences", "FleetGroup", myPlanetSystem, null );
                UnityEngine.GUI.DrawTexture( fleetGroupRect, fleetGroupIcon );
                UnityEngine.GUI.color = UnityEngine.Color.white;
            }
            else
            {
                bool hasBattle = false;
                bool hasSiege = false;
                bool hasInvasion = false;
                FleetGroup fg = myPlanetSystem.fleetGroups[myPlanetSystem.OwnerId];
                int[] fleets = fg.Fleets;
                foreach( int fleetId in fleets )
                {
                    Fleet fl = GalaxyAtWarObject.GetById<Fleet>(fleetId);

                    if( fl.FleetType == EFleetType.Siege )
                        hasSiege = true;

                    if( fl.FleetType == EFleetType.Battle )
                        hasBattle = true;

                    if( fl.FleetType == EFleetType.Invasion )
                        hasInvasion = true;
                }

                // Fleet types present map to bits: battle 1, siege 2, invasion 4. Battle plus
                // invasion gives 5, indexing one of eight icons.
                int bitIndex = (hasBattle ? 1 : 0) | (hasSiege ? 2 : 0) | (hasInvasion ? 4 : 0);

                UnityEngine.Color c = GalaxyAtWarVisualizator.GetActorColor(myPlanetSystem.OwnerId);
                UnityEngine.GUI.color = c;
                // Catching here keeps an error in the icon lookup from skipping the rest of the
                // popup, including the EndGroup that closes the group opened above.
                try
                {
                    UnityEngine.Texture2D fleetGroupIcon = GalaxyAtWarVisualizator.Instance.fleetVariant_Icons[bitIndex];
                    UnityEngine.Rect fleetGroupRect = new UnityEngine.Rect( width-5-(33+33+33), top+5, fleetGroupIcon.width*0.75f, fleetGroupIcon.height*0.75f );
        
                    TooltipSystem.OnGUI_TooltipListener( fleetGroupRect, "ViewDefences", "FleetGroup", myPlanetSystem, fg );
                    UnityEngine.GUI.DrawTexture( fleetGroupRect, fleetGroupIcon );
                    UnityEngine.GUI.color = UnityEngine.Color.white;
                }
                catch( Exception ex ) 
                { 
                    UnityEngine.Debug.LogError( "Error " + ex );
                }
            }

            // Height of the defence icon row.
            top += 35;
        }
        
        // Colony controls are shown to the owner and spectators; buttons are disabled for
        // spectators through conditionE.
        if( myPlanetSystem.OwnerId == GalaxyAtWarClient.LocalHumanActorID || GalaxyAtWarClient.IsSpectator )
        {
            // production queue
            top += drawDivisorLabel( Loc.get("colony"), top );

            float left = 5;

            // production buttons
            bool conditionA = myPlanetSystem.productionQueue.Count < GalaxyAtWarRules.PlanetSystemProductionQueueMaxSize;
            // Shared gates: A queue not full, D system not blocked, E not a spectator. B and C are
            // set per button: B the item is still needed, C it is not already queued. The tooltip
            // receives A, B, C and E.
            bool conditionB = false;
            bool conditionC = false;
            bool conditionD = myPlanetSystem.isBlocked == false;
            bool conditionE = GalaxyAtWarClient.IsSpectator == false;
            bool allconditions = false;

            if( myPlanetSystem.hasBattleStation == false )
            {
                conditionB = true;
                if( !myPlanetSystem.HasTaskTypeOnProductionQueue( ProductionTask.ProductionType.ConstructBattleStation ) )
                    conditionC = true;
            }

            // Battle station button: only while no station exists and none is queued.
            allconditions = conditionA && conditionB && conditionC && conditionD && conditionE == true;
            UnityEngine.GUI.enabled = allconditions;
            TooltipSystem.OnGUI_TooltipListener( ()=>
            {
                if( UnityEngine.GUI.Button( new UnityEngine.Rect(left,top,44,44), new UnityEngine.GUIContent(GalaxyAtWarVisualizator.Instance.systemPanel_icon_ProduceDefence,TooltipSystem.GuiTooltip), GalaxyAtWarVisualizator.GenericButtonStyle ) )
                {
                    SoundsManager.TriggerOneShotEvent("GUI:Click");
                    OrderScheduleProduction((int)ProductionTask.ProductionType.ConstructBattleStation);
                }
            }, "CommandProduce", 
                ProductionTask.ProductionType.ConstructBattleStation, 
                conditionA, conditionB, conditionC, conditionE );
            // GUI.enabled is global IMGUI state and is reset after each button so later widgets
            // are not disabled.
            UnityEngine.GUI.enabled = true;

            conditionB = false;
            conditionC = false;
            // Shield button: same B and C rules, for the kinetic shield.
            if( myPlanetSystem.hasKineticShield == false )
            {
                conditionB = true;
                if( !myPlanetSystem.HasTaskTypeOnProductionQueue( ProductionTask.ProductionType.ConstructKineticShield ) )
                    conditionC = true;
            }

            allconditions = conditionA && conditionB && conditionC && conditionD && conditionE;
            UnityEngine.GUI.enabled = allconditions;
            TooltipSystem.OnGUI_TooltipListener( ()=>
            {
                if( UnityEngine.GUI.Button( new UnityEngine.Rect(left+49,top,44,44), new UnityEngine.GUIContent(GalaxyAtWarVisualizator.Instance.systemPanel_icon_ConstructKineticShields,TooltipSystem.GuiTooltip), GalaxyAtWarVisualizator.GenericButtonStyle ) )
                {
                    SoundsManager.TriggerOneShotEvent("GUI:Click");
                    OrderScheduleProduction((int)ProductionTask.ProductionType.ConstructKineticShield);
                }
            }, "CommandProduce", 
                ProductionTask.ProductionType.ConstructKineticShield, 
                conditionA, conditionB, conditionC, conditionE );
            UnityEngine.GUI.enabled = true;

            // recruit troops
            allconditions = false;
            conditionB = false;
            conditionC = false;
            // Recruit: B means a garrison slot is free; C counts queued recruits too. Class 3 with
            // 1 army and 1 queued gives 2 < 3, enabled; with 2 queued it is disabled.
            if( myPlanetSystem.armies.Count() < myPlanetSystem.CurrentSystemClass )
            {
                conditionB = true;
                int scheduledTroops = myPlanetSystem.GetNumTaskTypeOnProductionQueue(ProductionTask.ProductionType.RecruitTroops);
                if( scheduledTroops + myPlanetSystem.armies.Count() < myPlanetSystem.CurrentSystemClass )
                    conditionC = true;
            }

            allconditions = conditionA && conditionB && conditionC && conditionD && conditionE;
            UnityEngine.GUI.enabled = allconditions;
            TooltipSystem.OnGUI_TooltipListener( ()=>
            {
                if( UnityEngine.GUI.Button( new UnityEngine.Rect(left+49+49,top,44,44), new UnityEngine.GUIContent(GalaxyAtWarVisualizator.Instance.systemPanel_icon_RecruitTroops,TooltipSystem.GuiTooltip), GalaxyAtWarVisualizator.GenericButtonStyle ) )
                {
                    SoundsManager.TriggerOneShotEvent("GUI:Click");
                    OrderScheduleProduction((int)ProductionTask.ProductionType.RecruitTroops);
                }
            }, "CommandProduce", 
                ProductionTask.ProductionType.RecruitTroops, 
                conditionA, conditionB, conditionC, conditionE );
            UnityEngine.GUI.enabled = true;

            // Row height of the 44-unit buttons plus spacing.
            top += 50;
            
            // production switch
            if( myPlanetSystem.systemType == PlanetSystemType.Shipyard )
            {
                // Shipyards add three fleet buttons 49 apart, gated only by A, D and E. Their
                // enabled state stays set until the reset after the third.
                top += drawDivisorLabel( "Shipyard", top );

                allconditions = conditionE && conditionA && conditionD;
                UnityEngine.GUI.enabled = allconditions;
                TooltipSystem.OnGUI_TooltipListener( ()=>
                {
                    if( UnityEngine.GUI.Button( new UnityEngine.Rect(left,top,44,44), new UnityEngine.GUIContent(GalaxyAtWarVisualizator.Instance.fleetPanel_icon_BattleFleet,TooltipSystem.GuiTooltip), GalaxyAtWarVisualizator.GenericButtonStyle ) )
                    {
                        SoundsManager.TriggerOneShotEvent("GUI:Click");
                        OrderScheduleProduction((int)ProductionTask.ProductionType.BuildBattleFleet);
                    }
                }, "CommandProduceFleet", 
                    ProductionTask.ProductionType.BuildBattleFleet, 
                    conditionA, conditionE );

                TooltipSystem.OnGUI_TooltipListener( ()=>
                {
                    if( UnityEngine.GUI.Button( new UnityEngine.Rect(left+49,top,44,44), new UnityEngine.GUIContent(GalaxyAtWarVisualizator.Instance.fleetPanel_icon_InvasionFleet,TooltipSystem.GuiTooltip), GalaxyAtWarVisualizator.GenericButtonStyle ) )
                    {
                        SoundsManager.TriggerOneShotEvent("GUI:Click");
                        OrderScheduleProduction((int)ProductionTask.ProductionType.BuildInvasionFleet);
                    }
                }, "CommandProduceFleet", 
                    ProductionTask.ProductionType.BuildInvasionFleet, 
                    conditionA, conditionE );

                TooltipSystem.OnGUI_TooltipListener( ()=>
                {
                    if( UnityEngine.GUI.Button( new UnityEngine.Rect(left+98,top,44,44), new UnityEngine.GUIContent(GalaxyAtWarVisualizator.Instance.fleetPanel_icon_SiegeFleet,TooltipSystem.GuiTooltip), GalaxyAtWarVisualizator.GenericButtonStyle ) )
                    {
                        SoundsManager.TriggerOneShotEvent("GUI:Click");
                        OrderScheduleProduction((int)ProductionTask.ProductionType.BuildSiegeFleet);
                    }
                }, "CommandProduceFleet", 
                    ProductionTask.ProductionType.BuildSiegeFleet, 
                    conditionA, conditionE );

                UnityEngine.GUI.enabled = true;

                top += 50;
            }

            // production system
            if( myPlanetSystem.currentProductionTask != null )
            {
                // Queue section shows only while a task is running. The bar's full width is
                // width-62 = 195 units for left 14, a 30 button and a 15 bar margin.
                top += drawDivisorLabel( Loc.get("production_queue"), top );
                left = 14;
                float queueButtonSize = 30;
                float queueButtonTop = 0;
                float barWidth = 15;
                float barHeight = 10;

                if( myPlanetSystem.currentProductionTask != null )
                {
                    // Elapsed time is scaled by the owner's command point efficiency, so higher
                    // efficiency fills the bar faster.
                    float timeElapsed = GalaxyAtWarTimer.time - myPlanetSystem.currentProductionTask.productionTimeStamp;
                    // Blue portion: resources already processed, as a fraction of those needed.
                    float completedChunck = (float)myPlanetSystem.currentProductionTask.processedResources / (float)myPlanetSystem.currentProductionTask.neededResources;
                    // Yellow portion: resources waiting to be processed, clamped to the bar.
                    float nextChunk = UnityEngine.Mathf.Clamp01((float)myPlanetSystem.currentProductionTask.resourcesWaitingToBeProcessed / (float)myPlanetSystem.currentProductionTask.neededResources);
                    float productionTime = GalaxyAtWarRules.IsFleet((ProductionTask.ProductionType)myPlanetSystem.currentProductionTask.productionType) ? GalaxyAtWarRules.PlanetSystemSingleFleetProductionDuration : GalaxyAtWarRules.PlanetSystemSingleProductionDuration;
                    GalaxyAtWarActor myActor = GalaxyAtWarClient.Instance.GetActorById(myPlanetSystem.OwnerId);
                    timeElapsed *= myActor.CommandPointsEfficiency;

                    float nextUnitTime = 0;
                    if( myPlanetSystem.currentProductionTask.resourcesWaitingToBeProcessed > 0 )
                    {
                        // Progress through the current unit, as a fraction of the whole task. With
                        // 4 needed, 1 processed, 2 waiting and half a unit's time gone: blue ends
                        // at 0.25+0.125, yellow covers 0.5-0.125, and grey starts at 0.75.
                        nextUnitTime += UnityEngine.Mathf.Clamp01( timeElapsed / productionTime ) / myPlanetSystem.currentProductionTask.neededResources;
                    }

                    UnityEngine.GUI.DrawTexture( new UnityEngine.Rect( left+queueButtonSize+3, top, (completedChunck+nextUnitTime) * (width - (left+queueButtonSize+3+barWidth)), barHeight ), GalaxyAtWarVisualizator.Instance.tooltip_barBlue );
                    UnityEngine.GUI.DrawTexture( new UnityEngine.Rect( left+queueButtonSize+3 + (completedChunck+nextUnitTime) * (width - (left+queueButtonSize+3+barWidth)), top, (nextChunk - nextUnitTime) * (width - (left+queueButtonSize+3+barWidth)), barHeight ), GalaxyAtWarVisualizator.Instance.tooltip_barYellow );
                    UnityEngine.GUI.DrawTexture( new UnityEngine.Rect( left+queueButtonSize+3 + (completedChunck+nextChunk) * (width - (left+queueButtonSize+3+barWidth)), top, width-(left+queueButtonSize+3+barWidth) - (completedChunck+nextChunk) * (width - (left+queueButtonSize+3+barWidth)), barHeight ), GalaxyAtWarVisualizator.Instance.tooltip_barGray );
                    drawLabel( new UnityEngine.Rect( left+queueButtonSize+3, top, width - (left+queueButtonSize+3+barWidth), barHeight ), myPlanetSystem.currentProductionTask.processedResources + "/" + myPlanetSystem.currentProductionTask.neededResources, GalaxyAtWarVisualizator.SystemPanel_ProductionProgressLabel );
                }
                else
                {
                    UnityEngine.GUI.DrawTexture( new UnityEngine.Rect( left+queueButtonSize+3, top, width - (left+queueButtonSize+3+barWidth), barHeight ), GalaxyAtWarVisualizator.Instance.tooltip_barGray );
                }

                UnityEngine.GUI.enabled = true;
                // Icon for each production type; null for any type not listed.
                Func<ProductionTask.ProductionType,UnityEngine.Texture2D> productionTexture = (type)=>
                {
                    UnityEngine.Texture2D taskTexture = null;
                    switch( type )
                    {
                        case ProductionTask.ProductionType.BuildBattleFleet: taskTexture = GalaxyAtWarVisualizator.Instance.fleetPanel_icon_BattleFleet; break;
                        case ProductionTask.ProductionType.BuildInvasionFleet: taskTexture = GalaxyAtWarVisualizator.Instance.fleetPanel_icon_InvasionFleet; break;
                        case ProductionTask.ProductionType.BuildSiegeFleet: taskTexture = GalaxyAtWarVisualizator.Instance.fleetPanel_icon_SiegeFleet; break;
                        case ProductionTask.ProductionType.ConstructBattleStation: taskTexture = GalaxyAtWarVisualizator.Instance.systemPanel_icon_BattleStation; break;
                        case ProductionTask.ProductionType.ConstructKineticShield: taskTexture = GalaxyAtWarVisualizator.Instance.systemPanel_icon_KineticShields; break;
                        case ProductionTask.ProductionType.RecruitTroops: taskTexture = GalaxyAtWarVisualizator.Instance.systemPanel_icon_Population; break;
                    }
                    return taskTexture;
                };

                int queueCount = myPlanetSystem.productionQueue.Count;
                UnityEngine.GUI.DrawTexture( new UnityEngine.Rect( left+14, top+3, barWidth+1, barHeight-2 ), GalaxyAtWarVisualizator.Instance.systemPanel_productionBar_Queue_Line );

                // Button for the running task; clicking it sends a cancel order.
                if( myPlanetSystem.currentProductionTask != null )
                {
                    ProductionTask.ProductionType type = (ProductionTask.ProductionType)myPlanetSystem.currentProductionTask.productionType;
                    UnityEngine.Texture2D taskTexture = productionTexture(type);

                    UnityEngine.GUI.enabled = conditionE && conditionD;
                    queueButtonTop = 0;
                    TooltipSystem.OnGUI_TooltipListener( ()=>
                    {
                        if( UnityEngine.GUI.Button( new UnityEngine.Rect(left,top+14,queueButtonSize,queueButtonSize), new UnityEngine.GUIContent(taskTexture,TooltipSystem.GuiTooltip), GalaxyAtWarVisualizator.GenericButtonStyle ) )
                        {
                            SoundsManager.TriggerOneShotEvent("GUI:Click");
                            OrderCancelProduction();
                        } 
                    }, "CommandCancelProduction", myPlanetSystem );
                    UnityEngine.GUI.enabled = true;
                }
                else
                {
                    UnityEngine.GUI.enabled = false;
                    UnityEngine.GUI.Box( new UnityEngine.Rect(left,top+queueButtonTop,queueButtonSize,queueButtonSize), string.Empty, GalaxyAtWarVisualizator.GenericButtonStyle );
                    UnityEngine.GUI.enabled = true;
                }

                // The clicked index is recorded inside the loop and the order is sent once after
                // drawing.
                int taskIndexToRemove = -1;
                left += queueButtonSize+3;
                // One slot per possible queue entry: filled slots are dequeue buttons, empty ones
                // disabled boxes, all 33 apart.
                for( int i=0;i<GalaxyAtWarRules.PlanetSystemProductionQueueMaxSize;i++ )
                {
                    // show queue
                    queueButtonSize = 30;
                    queueButtonTop = 14;

                    if( queueCount > i )
                    {
                        ProductionTask.ProductionType type = (ProductionTask.ProductionType)myPlanetSystem.productionQueue[i].productionType;
                        UnityEngine.Texture2D taskTexture = productionTexture(type);

                        UnityEngine.GUI.enabled = conditionE && conditionD;
                        TooltipSystem.OnGUI_TooltipListener( ()=>
                        {
                            if( UnityEngine.GUI.Button( new UnityEngine.Rect(left,top+queueButtonTop,queueButtonSize,queueButtonSize), new UnityEngine.GUIContent(taskTexture,TooltipSystem.GuiTooltip), GalaxyAtWarVisualizator.GenericButtonStyle ) )
                            {
                                SoundsManager.TriggerOneShotEvent("GUI:Click");
                                taskIndexToRemove = i;
                            }
                        }, "CommandDequeue", myPlanetSystem, i );
                        UnityEngine.GUI.enabled = true;
                    }
                    else
                    {
                        UnityEngine.GUI.enabled = false;
                        TooltipSystem.OnGUI_TooltipListener( ()=>
                        {
                            UnityEngine.GUI.Box( new UnityEngine.Rect(left,top+queueButtonTop,queueButtonSize,queueButtonSize), new UnityEngine.GUIContent(string.Empty,TooltipSystem.GuiTooltip), GalaxyAtWarVisualizator.GenericButtonStyle );
                        }, "CommandDequeue", myPlanetSystem, i );
                        UnityEngine.GUI.enabled = true;
                    }

                    left += queueButtonSize + 3;
                }

                top += 50;

                if( taskIndexToRemove != -1 )
                    OrderRemoveTaskFromQueue( taskIndexToRemove );
            }

            // rep yard
            switch( myPlanetSystem.systemType )
            {
                // Repair yard: lists the local player's damaged fleets here and sets the pulse
                // flag read by Render.
                case PlanetSystemType.RepairYard:
                    if( myPlanetSystem.fleetGroups.ContainsKey( GalaxyAtWarClient.LocalHumanActorID ) )
                    {
                        if( myPlanetSystem.fleetGroups[GalaxyAtWarClient.LocalHumanActorID].Fleets.Length > 0 )
                        {
                            int row = 0;
                            int idx = 0;

                            List<Fleet> myFleetGroup = new List<Fleet>();
                            for( int i=0;i<myPlanetSystem.fleetGroups[GalaxyAtWarClient.LocalHumanActorID].Fleets.Length;i++ )
                                myFleetGroup.Add(GalaxyAtWarObject.GetById<Fleet>(myPlanetSystem.fleetGroups[GalaxyAtWarClient.LocalHumanActorID].Fleets[i]));

                            // Damaged means below maximum condition.
                            IEnumerable<Fleet> repairingFleets = myFleetGroup.Where(f=>f.Condition<f.ConditionMax);
                            if( repairingFleets.Count() > 0 )
                            {
                                isShipRepairing = true;
                                top += drawDivisorLabel( Loc.get("rep_yard"), top );

                                float yy = top;
                                float height = 33;
                                // Tiles 30 apart, 8 per row. A new row starts only if more fleets
                                // follow, so 8 fleets take one row and 10 take two (height 66).
                                for( int i=0;i<repairingFleets.Count();i++ )
                                {
                                    Fleet fleet = repairingFleets.ElementAt(i);
                                    if( fleet.Condition < fleet.ConditionMax )
                                    {
                                        UnityEngine.Rect buttonWell = new UnityEngine.Rect(5+idx*30,yy,30,30);
                                        TooltipSystem.OnGUI_TooltipListener(buttonWell, "ViewFleetInRepairYard", fleet );
                                        UnityEngine.GUI.BeginGroup(buttonWell);
                                        drawFleetButton(fleet,myPlanetSystem,buttonWell);
                                        UnityEngine.GUI.EndGroup();

                                        if( ++idx == 8 && fleet != repairingFleets.Last() )
                                        {
                                            row++;
                                            idx = 0;
                                            yy += 33;
                                            height += 33;
                                        }
                                    }
                                }

                                top += height;
                            }
                            else
                            {
                                isShipRepairing = false;
                            }
                        }
                    }
                    break;
                // Resource system: shows progress of the current extraction and which system
                // receives it.
                case PlanetSystemType.Resources:
                    // Extraction bar
                    if( myPlanetSystem.extractionTask != null )
                    {
                        GalaxyAtWarActor myActor = GalaxyAtWarClient.Instance.GetActorById(myPlanetSystem.OwnerId);
                        top += drawDivisorLabel( Loc.get("resources"), top );

                        float barProgress = 0;
                        string statusLabel = Loc.get("waiting_for_assignment");

                        if( myPlanetSystem.extractionTask != null )
                        {
                            float timeElapsed = GalaxyAtWarTimer.time - myPlanetSystem.extractionTask.extractionTimeStamp;
                            PlanetSystem extractingFor = GalaxyAtWarObject.GetById<PlanetSystem>(myPlanetSystem.extractionTask.receiverSystemId);
                            statusLabel = Loc.get("extracting_resources_for") + " " + extractingFor.name;
                            float extractionTime = GalaxyAtWarRules.PlanetSystemSingleExtractionDuration;
                            timeElapsed *= myActor.CommandPointsEfficiency;

                            // Same efficiency scaling as production: elapsed*efficiency/duration,
                            // clamped to 0..1 for the yellow fill.
                            barProgress = timeElapsed / extractionTime;
                            barProgress = UnityEngine.Mathf.Clamp01(barProgress);
                            UnityEngine.GUI.DrawTexture( new UnityEngine.Rect( 15, top, barProgress * (width-30), 23 ), GalaxyAtWarVisualizator.Instance.tooltip_barYellow );
                        }

                        // Grey fills the rest of the 227-unit bar.
                        UnityEngine.GUI.DrawTexture( new UnityEngine.Rect( 15 + barProgress * (width-30), top, width-30-barProgress * (width-30), 23 ), GalaxyAtWarVisualizator.Instance.tooltip_barGray );
                        drawLabel( new UnityEngine.Rect( 15, top, width-30, 23 ), statusLabel, GalaxyAtWarVisualizator.StatusFontStyle );
                        top += 30;
                    }
                    break;
            }
        }

        // fleet battle
        if( myPlanetSystem.battle != null )
        {
            // Battle panel for participants and spectators.
            if( myPlanetSystem.battle.playersInBattle.Contains(GalaxyAtWarClient.LocalHumanActorID) || GalaxyAtWarClient.IsSpectator )
            {
                UnityEngine.Texture2D currentBarTexture = null;
                string statusLabel = string.Empty;
                // Row kept for the header, drawn at the end once the retreat button's availability
                // is known.
                float yCorrectionOffset = top;
                top += 20;
                float subphaseProgress = UnityEngine.Mathf.Clamp01((GalaxyAtWarTimer.time-myPlanetSystem.battle.battleSubPhaseSwitchTime)/GalaxyAtWarRules.BattleFinishingDuration);

                // top progress bar
                if( myPlanetSystem.battle.battleSubPhase == FleetBattle.SubPhase.Fighting )
                {
                    // Thresholds are tested in order: 0.7 gives winning slightly, 0.3 losing
                    // slightly, 0.5 evenly matched, 1 enemy crushed.
                    if( myPlanetSystem.battle.playerRatios.ContainsKey( GalaxyAtWarClient.LocalHumanActorID ) )
                    {
                        float localPlayerRatio = myPlanetSystem.battle.playerRatios[ GalaxyAtWarClient.LocalHumanActorID ];

                        if( localPlayerRatio == 1 ) statusLabel = Loc.get("enemy_crushed");
                        else if( localPlayerRatio > 0.75f ) statusLabel = Loc.get("victory_at_hand");
                        else if( localPlayerRatio > 0.6 ) statusLabel = Loc.get("winning_slightly");
                        else if( localPlayerRatio < 0.25f ) statusLabel = Loc.get("imminent_defeat");
                        else if( localPlayerRatio < 0.4f ) statusLabel = Loc.get("loosing_slightly");
                        else if( localPlayerRatio == 0 ) statusLabel = Loc.get("everything_lost");
                        else statusLabel = Loc.get("evenly_matched");
                    }
                    else
                    {
                        statusLabel = Loc.get("space_battle_at") + " " + myPlanetSystem.name;
                    }

                    // Stacked bar from x 5: each player's segment is ratio*(width-10) wide in
                    // their colour, white for neutral.
                    int progress = 5;
                    for( int i=0;i<myPlanetSystem.battle.playersInBattle.Count;i++ )
                    {
                        ActorId actor = myPlanetSystem.battle.playersInBattle[i];
                        UnityEngine.Color actorColor = UnityEngine.Color.white;
                        if( actor != ActorId.Neutral )
                        {
                            GalaxyAtWarActor act = GalaxyAtWarClient.Instance.GetActorById(actor);
                            if( act != null )
                                actorColor = act.MyColor;
                        }

                        UnityEngine.GUI.color = actorColor;
                        int actorWidth = (int)(myPlanetSystem.battle.playerRatios[actor]*(width-10));
                        UnityEngine.GUI.DrawTexture( new UnityEngine.Rect( progress, top, actorWidth, 12 ), GalaxyAtWarVisualizator.Instance.tooltip_barGray );
                        progress += actorWidth;
                        UnityEngine.GUI.color = UnityEngine.Color.white;
                    }
                }
                else if( myPlanetSystem.battle.battleSubPhase == FleetBattle.SubPhase.Finishing )
                {
                    // Finishing phase: the bar shrinks from full to empty over
                    // BattleFinishingDuration while the label counts the seconds down.
                    currentBarTexture = GalaxyAtWarVisualizator.Instance.tooltip_barGray;
                    statusLabel = "Finishing in " + (GalaxyAtWarRules.BattleFinishingDuration*(1-subphaseProgress)).ToString("0") + " seconds";
                    subphaseProgress = UnityEngine.Mathf.Clamp01(1-subphaseProgress);
                    UnityEngine.GUI.DrawTexture( new UnityEngine.Rect( 5, top, subphaseProgress * (width-10), 12 ), currentBarTexture );
                }

                UnityEngine.GUI.Label( new UnityEngine.Rect( 15, top, width-30, 12 ), statusLabel, GalaxyAtWarVisualizator.StatusFontStyle );
                top += 25;

                // fleet disposition
                float topLimit = top;
                // Counts local fleets that could still retreat: owned, not already withdrawing,
                // and not destroyed.
                int fleetRow = 0;

                // Players alternate columns: even indexes grow leftward from x 125, odd ones
                // rightward from width-125. top advances only after each odd player, so each pair
                // shares a band and topLimit keeps the taller side.
                for( int i=0;i<myPlanetSystem.battle.playersInBattle.Count;i++ )
                {
                    float iterationTop = top;
                    ActorId actor = myPlanetSystem.battle.playersInBattle[i];

                    // kinetic shields
                    if( myPlanetSystem.OwnerId == actor && myPlanetSystem.hasKineticShield == true )
                    {
                        UnityEngine.Rect orbitalStationRect = new UnityEngine.Rect( 5, iterationTop, 120, 30 );
                        // Owner's kinetic shield panel, 120x30, in the player's column.
                        if( (i&1) == 1 )
                            orbitalStationRect.x = width-5 - 120;
                        else
                            orbitalStationRect.x = 5;

                        TooltipSystem.OnGUI_TooltipListener( orbitalStationRect, "ViewKineticShieldsInBattle", myPlanetSystem, myPlanetSystem.battle );

                        UnityEngine.GUI.BeginGroup( orbitalStationRect );
                        UnityEngine.GUI.Box( new UnityEngine.Rect(0,0,orbitalStationRect.width,orbitalStationRect.height), string.Empty, GalaxyAtWarVisualizator.SystemPanel_FleetBackgroundStyle );

                        UnityEngine.Color stationColor = GalaxyAtWarVisualizator.GetActorColor(myPlanetSystem.OwnerId);
                        // Turns red on a hit and recovers over half a second.
                        UnityEngine.Color hpColor = UnityEngine.Color.Lerp( UnityEngine.Color.red, stationColor, (GalaxyAtWarTimer.time-myPlanetSystem.kineticShieldsHitTimeStamp)*2 );
                        if( myPlanetSystem.kineticShieldsHitPoints == 0 )
                            hpColor.a = 0.3f;

                        UnityEngine.GUI.color = hpColor;
                        UnityEngine.GUI.DrawTexture( new UnityEngine.Rect( 1,1,28,28 ), GalaxyAtWarVisualizator.Instance.systemPanel_icon_KineticShields );
                        UnityEngine.GUI.color = UnityEngine.Color.white;

                        UnityEngine.Texture2D hpWhite = GalaxyAtWarVisualizator.Instance.fleetTooltip_shieldWhite;
                        UnityEngine.Texture2D hpNoWhite = GalaxyAtWarVisualizator.Instance.fleetTooltip_shieldGray;

                        int sec = 0;
                        int idx = 0;
                        // Pips are (120-32)/HP*2 wide and wrap every 10: with 20 hit points each
                        // is 8.8 wide, in two rows.
                        float hpWidth = (orbitalStationRect.width-32) / GalaxyAtWarRules.PlanetSystemKineticShieldsHitPoints * 2;
                        for( int j=0;j<GalaxyAtWarRules.PlanetSystemKineticShieldsHitPoints;j++ )
                        {
                            if( j < myPlanetSystem.kineticShieldsHitPoints )
                            {
                                UnityEngine.GUI.color = hpColor;
                                UnityEngine.GUI.DrawTexture( new UnityEngine.Rect( 28+idx*hpWidth, 5+sec*(3+hpWidth), hpWidth, hpWidth ), hpWhite );
                            }
                            else
                            {
                                UnityEngine.Color no = stationColor;
                                no.a = 0.3f;
                                UnityEngine.GUI.color = no;                        
                                UnityEngine.GUI.DrawTexture( new UnityEngine.Rect( 28+idx*hpWidth, 5+sec*(3+hpWidth), hpWidth, hpWidth ), hpNoWhite );
                            }
                    
                            UnityEngine.GUI.color = UnityEngine.Color.white;

                            if( ++idx == 10 )
                            {
                                sec++;
                                idx = 0;
                            }
                        }

                        UnityEngine.GUI.EndGroup();
                        iterationTop += 33;
                    }

                    // orbital station
                    int orbitalStationRow = 0;
                    int orbitalStationIndex = 0;
                    float fleetTop = iterationTop;
                    // Owner's battle station takes the first tile in the column; fleet tiles
                    // continue after it.
                    if( myPlanetSystem.OwnerId == actor && myPlanetSystem.hasBattleStation == true )
                    {
                        UnityEngine.Rect orbitalStationRect = new UnityEngine.Rect( 5+orbitalStationIndex*30, iterationTop, 30, 30 );
                        if( (i&1) == 1 )
                            orbitalStationRect.x = width-5 - 120 + 30*orbitalStationIndex;
                        else
                            orbitalStationRect.x = 125 - (orbitalStationIndex+1)*30;

                        TooltipSystem.OnGUI_TooltipListener( orbitalStationRect, "ViewBattleStationInBattle", myPlanetSystem, myPlanetSystem.battle );

                        UnityEngine.GUI.BeginGroup( orbitalStationRect );
                        UnityEngine.GUI.Box( new UnityEngine.Rect(0,0,orbitalStationRect.width,orbitalStationRect.height), string.Empty, GalaxyAtWarVisualizator.SystemPanel_FleetBackgroundStyle );

                        UnityEngine.Color stationColor = GalaxyAtWarVisualizator.GetActorColor(myPlanetSystem.OwnerId);
                        UnityEngine.Color hpColor = UnityEngine.Color.Lerp( UnityEngine.Color.red, stationColor, (GalaxyAtWarTimer.time-myPlanetSystem.battleStationHitTimeStamp)*2 );
                        if( myPlanetSystem.battleStationHitPoints == 0 )
                            hpColor.a = 0.3f;

                        UnityEngine.GUI.color = hpColor;
                        UnityEngine.GUI.DrawTexture( new UnityEngine.Rect( 3,1,28,28 ), GalaxyAtWarVisualizator.Instance.systemPanel_icon_BattleStation );
                        UnityEngine.GUI.color = UnityEngine.Color.white;

                        float hpBarXStart = 2;
                        float hpBarYStart = 2;
                        float hpWidth = 2;
                        float totalHeight = orbitalStationRect.height - 6;
                        // HP bar is the remaining station HP fraction, bottom-aligned.
                        float progress = (float)myPlanetSystem.battleStationHitPoints / (float)GalaxyAtWarRules.PlanetSystemBattleStationHitPoints;
                        UnityEngine.GUI.DrawTexture( new UnityEngine.Rect( hpBarXStart, hpBarYStart+(1-progress)*totalHeight, hpWidth, progress * totalHeight ), GalaxyAtWarVisualizator.Instance.whitePixel );

                        // One-unit charge line along the bottom while the station charges toward
                        // its shot.
                        if( myPlanetSystem.battle.chargeLevels.ContainsKey( myPlanetSystem.Id ) )
                        {
                            float chargeLevel = myPlanetSystem.battle.chargeLevels[myPlanetSystem.Id];
                            float chargeProgress = chargeLevel / GalaxyAtWarRules.PlanetSystemBattleStationChargeLevelRequiredToShoot;
                            if( chargeProgress > 0 )
                            {
                                UnityEngine.GUI.color = UnityEngine.Color.gray;
                                UnityEngine.GUI.DrawTexture( new UnityEngine.Rect( 0, orbitalStationRect.height-2, orbitalStationRect.width*chargeProgress, 1 ), GalaxyAtWarVisualizator.Instance.whitePixel );
                                UnityEngine.GUI.color = UnityEngine.Color.white;
                            }
                        }

                        UnityEngine.GUI.EndGroup();

                        orbitalStationIndex++;
                        fleetTop += 33;
                    }

                    FleetGroup fleetGroup = myPlanetSystem.fleetGroups.ContainsKey(actor) ? myPlanetSystem.fleetGroups[actor] : null;
                    if( fleetGroup != null )
                    {
                        List<Fleet> myFleets = new List<Fleet>();
                        for( int j=0;j<fleetGroup.Fleets.Length;j++ )
                            myFleets.Add(GalaxyAtWarObject.GetById<Fleet>(fleetGroup.Fleets[j]));

                        float renderHeight = iterationTop;
                        float renderTotalHeight = 33;
                        for( int j=0;j<myFleets.Count();j++ )
                        {
                            Fleet fleet = myFleets.ElementAt(j);
                            UnityEngine.Rect fleetWell = new UnityEngine.Rect(5+orbitalStationIndex*30,renderHeight,30,30);
                            if( (i&1) == 1 )
                                fleetWell.x = width-5 - 120 + 30*orbitalStationIndex;
                            else
                                fleetWell.x = 125 - (orbitalStationIndex+1)*30;

                            TooltipSystem.OnGUI_TooltipListener(fleetWell, "ViewFleetInBattle", fleet, myPlanetSystem.battle);
                            UnityEngine.GUI.BeginGroup(fleetWell);
                            drawFleetButton(fleet,myPlanetSystem,fleetWell);
                            UnityEngine.GUI.EndGroup();

                            // Wraps after four tiles, and only if more fleets follow, adding one
                            // 33-unit row.
                            if( ++orbitalStationIndex == 4 && fleet != myFleets.Last() )
                            {
                                orbitalStationRow++;
                                orbitalStationIndex = 0;
                                renderHeight += 33;
                                renderTotalHeight += 33;
                            }

                            if( fleet.OwnerId == GalaxyAtWarClient.LocalHumanActorID && !myPlanetSystem.battle.withdrawCounters.ContainsKey(fleet.Id) && fleet.Condition > 0 )
                                fleetRow++;
                        }

                        iterationTop += renderTotalHeight;
                    }
                    
                    // Highest bottom of this player's shield, station and fleet blocks so far.
                    topLimit = UnityEngine.Mathf.Max(new float[]{iterationTop,fleetTop,topLimit});
                    if( (i&1) == 1 )
                        top = topLimit;
                }

                top = topLimit;

                // battle button
                bool enableRetreat = false;
                // Retreat is offered when a local fleet can retreat and some connection leads to a
                // neutral system or one the local player owns.
                if( fleetRow > 0 )
                {
                    foreach(SpaceConnection connection in myPlanetSystem.connections)
                    {
                        if( connection.to.OwnerId == ActorId.Neutral || connection.to.OwnerId == GalaxyAtWarClient.LocalHumanActorID )
                        {
                            enableRetreat = true;
                            break;
                        }
                    }
                }

                if( enableRetreat )
                {
                    // Header is drawn at the saved row above the status bar.
                    drawDivisorLabelWithButton( Loc.get("space_battle"), new string[]{Loc.get("retreat")}, yCorrectionOffset, new Action[]{OrderRetreatFromBattle} );
                }
                else
                {
                    drawDivisorLabel( Loc.get("space_battle"), yCorrectionOffset );
                }
            }
        }

        // siege
        if( myPlanetSystem.siege != null )
        {
            // Siege panel for the attacker, the owner and spectators.
            if( myPlanetSystem.siege.attackerId == GalaxyAtWarClient.LocalHumanActorID
             || myPlanetSystem.OwnerId == GalaxyAtWarClient.LocalHumanActorID
             || GalaxyAtWarClient.IsSpectator )
            {
                float yCorrectionOffset = top;
                top += 20;
                string statusLabel = string.Empty;
                float siegeProgress = myPlanetSystem.siege.SiegeProgress;

                // Tested in order: 0.9 annihilation imminent, 0.7 extreme, 0.1 started, 0.3
                // slight, 0.5 heavy damage.
                if( siegeProgress > 0.8f )
                    statusLabel = Loc.get("annihilation_imminent");
                else if( siegeProgress > 0.6 )
                    statusLabel = Loc.get("extreme_damage");
                else if( siegeProgress < 0.15f )
                    statusLabel = Loc.get("bombardment_started");
                else if( siegeProgress < 0.4f )
                    statusLabel = Loc.get("slight_damage");
                else 
                    statusLabel = Loc.get("heavy_damage");

                // top bar (progress bar)
                float xValue = 15;
                // Red for progress, grey for the remainder, across 227 units.
                UnityEngine.GUI.DrawTexture( new UnityEngine.Rect( xValue, top, (width-30) * siegeProgress, 12 ), GalaxyAtWarVisualizator.Instance.tooltip_barRed );
                xValue += (width-30) * siegeProgress;
                UnityEngine.GUI.DrawTexture( new UnityEngine.Rect( xValue, top, (width-30) * (1-siegeProgress), 12 ), GalaxyAtWarVisualizator.Instance.tooltip_barGray );
                UnityEngine.GUI.color = UnityEngine.Color.white;
                UnityEngine.GUI.Label( new UnityEngine.Rect( 15, top, width-30, 12 ), statusLabel, GalaxyAtWarVisualizator.StatusFontStyle );
                top += 25;

                // fleet disposition
                float topLimit = top;
                int fleetIndex = 0;
                int fleetRow = 0;

                // show fleet bar
                float yy = top;
                float height = 33;
                // Attacking fleets in rows of three from x 15. A row is added only if more fleets
                // follow.
                for( int i=0;i<myPlanetSystem.siege.fleets.Count;i++ )
                {
                    int fleetId = (int)myPlanetSystem.siege.fleets[i];
                    Fleet fleet = GalaxyAtWarObject.GetById<Fleet>(fleetId);
                    UnityEngine.Rect buttonWell = new UnityEngine.Rect(15+fleetIndex*30,yy,30,30);
                    TooltipSystem.OnGUI_TooltipListener(buttonWell, "ViewFleetInSiege", fleet);
                    UnityEngine.GUI.BeginGroup(buttonWell);
                    drawFleetButton(fleet,myPlanetSystem,buttonWell);
                    UnityEngine.GUI.EndGroup();

                    if( ++fleetIndex == 3 && i != myPlanetSystem.siege.fleets.Count-1 )
                    {
                        fleetRow++;
                        fleetIndex = 0;
                        height += 33;
                        yy += 33;
                    }
                }

                yy = top + height;
                topLimit = UnityEngine.Mathf.Max(yy,topLimit);
                yy = top;

                // infrastructure
                for( int i=0;i<myPlanetSystem.CurrentSystemClass;i++ )
                {
                    // One infrastructure bar per class level, 120 wide, in the right column, 33
                    // apart.
                    UnityEngine.Rect infrastructureWell = new UnityEngine.Rect(width-15-120,yy,120,30);

                    UnityEngine.GUI.BeginGroup(infrastructureWell);
                    // Destroyed infrastructure gets a disabled-looking background.
                    UnityEngine.GUI.enabled = myPlanetSystem.siege.classConditions[i] > 0;
                    UnityEngine.GUI.Box( new UnityEngine.Rect(0,0,infrastructureWell.width,infrastructureWell.height), string.Empty, GalaxyAtWarVisualizator.SystemPanel_FleetBackgroundStyle );
                    UnityEngine.GUI.enabled = true;

                    UnityEngine.Color hitColor = GalaxyAtWarVisualizator.GetActorColor(myPlanetSystem.OwnerId);
                    // Hit flash fades from red over one second.
                    UnityEngine.Color fleetColor = UnityEngine.Color.Lerp( UnityEngine.Color.red, hitColor, GalaxyAtWarTimer.time-myPlanetSystem.siege.classHitTimeStamps[i] );
                    if( myPlanetSystem.siege.classConditions[i] == 0 )
                    {
                        fleetColor = hitColor;
                        fleetColor.a = 0.2f;
                    }

                    UnityEngine.GUI.color = UnityEngine.Color.red;
                    UnityEngine.GUI.DrawTexture( new UnityEngine.Rect(0,0,infrastructureWell.width,infrastructureWell.height), GalaxyAtWarVisualizator.Instance.infrastructureVariant_Icons[i] );
                    UnityEngine.GUI.color = fleetColor;

                    // Graphics.DrawTexture is used only during Repaint. It crops by a source rect
                    // and takes its colour as an argument instead of GUI.color. It draws the right
                    // condition/max of the icon: 3 of 4 starts at 30 of 120, 90 wide, with uv x
                    // 0.25..1, so damage eats the icon from the left.
                    if( UnityEngine.Event.current.type == UnityEngine.EventType.Repaint )
                    {
                        UnityEngine.Graphics.DrawTexture( 
                            new UnityEngine.Rect(infrastructureWell.width*(1-(float)myPlanetSystem.siege.classConditions[i]/(float)GalaxyAtWarRules.SiegeInfrastructureMaxCondition),0,infrastructureWell.width*myPlanetSystem.siege.classConditions[i]/GalaxyAtWarRules.SiegeInfrastructureMaxCondition, infrastructureWell.height), 
                            GalaxyAtWarVisualizator.Instance.infrastructureVariant_Icons[i],
                            new UnityEngine.Rect((1-(float)myPlanetSystem.siege.classConditions[i]/(float)GalaxyAtWarRules.SiegeInfrastructureMaxCondition),0,(float)myPlanetSystem.siege.classConditions[i]/(float)GalaxyAtWarRules.SiegeInfrastructureMaxCondition,1), 0, 0, 0, 0, fleetColor*0.7f
                        );
                    }

                    UnityEngine.GUI.color = UnityEngine.Color.white;
    
                    UnityEngine.GUI.EndGroup();

                    // Counts one row per infrastructure bar.
                    fleetRow++;
                    yy += 33;
                }
                

                // update final y
                topLimit = UnityEngine.Mathf.Max(yy,topLimit);
                top = topLimit;

                // Only the attacker gets the ABANDON button.
                if( myPlanetSystem.siege.attackerId == GalaxyAtWarClient.LocalHumanActorID ) 
                    drawDivisorLabelWithButton( "Siege", new string[]{"ABANDON"}, yCorrectionOffset, new Action[]{OrderFinishSiege} );
                else
                    drawDivisorLabel( "Siege", yCorrectionOffset );
            }
        }

        // invasion
        if( myPlanetSystem.invasion != null )
        {
            // Invasion panel for the attacker, the owner and spectators.
            if( myPlanetSystem.invasion.attackerId == GalaxyAtWarClient.LocalHumanActorID
             || myPlanetSystem.OwnerId == GalaxyAtWarClient.LocalHumanActorID
             || GalaxyAtWarClient.IsSpectator )
            {
                string statusLabel = string.Empty;

                // top bar (progress bar)
                if( myPlanetSystem.invasion.invasionSubPhase == PlanetInvasion.SubPhase.Fighting )
                {
                    if( myPlanetSystem.invasion.playerRatios.ContainsKey( GalaxyAtWarClient.LocalHumanActorID ) )
                    {
                        float localPlayerRatio = myPlanetSystem.invasion.playerRatios[ GalaxyAtWarClient.LocalHumanActorID ];
                        // Same order of thresholds as the battle panel, starting at 0.75 for
                        // victory at hand.
                        if( localPlayerRatio > 0.75f ) 
                            statusLabel = Loc.get("victory_at_hand");
                        else if( localPlayerRatio > 0.6 ) 
                            statusLabel = Loc.get("winning_slightly");
                        else if( localPlayerRatio < 0.25f ) 
                            statusLabel = Loc.get("imminent_defeat");
                        else if( localPlayerRatio < 0.4f ) 
                            statusLabel = Loc.get("loosing_slightly");
                        else statusLabel = Loc.get("evenly_matched");
                    }
                    else
                        statusLabel = Loc.get("ground_battle_at") + " " + myPlanetSystem.name;

                    // Stacked bar from x 15, each player's ratio times 227.
                    int progress = 15;
                    for( int i=0;i<myPlanetSystem.invasion.playersInInvasion.Count;i++ )
                    {
                        ActorId actor = myPlanetSystem.invasion.playersInInvasion[i];
                        UnityEngine.Color actorColor = GalaxyAtWarVisualizator.GetActorColor(actor);
                        UnityEngine.GUI.color = actorColor;
                        int actorWidth = (int)(myPlanetSystem.invasion.playerRatios[actor]*(width-30));
                        UnityEngine.GUI.DrawTexture( new UnityEngine.Rect( progress, top, actorWidth, 12 ), GalaxyAtWarVisualizator.Instance.tooltip_barGray );
                        progress += actorWidth;
                        UnityEngine.GUI.color = UnityEngine.Color.white;
                    }
                }
                else
                {
                    // Seconds remaining, clamped to 0..duration; the bar shrinks with it.
                    float countdown = UnityEngine.Mathf.Clamp(myPlanetSystem.invasion.invasionSubPhaseSwitchTime+GalaxyAtWarRules.PlanetInvasionFinishingDuration - GalaxyAtWarTimer.time,0f,GalaxyAtWarRules.PlanetInvasionFinishingDuration);
                    float progress = UnityEngine.Mathf.Clamp01(countdown / GalaxyAtWarRules.PlanetInvasionFinishingDuration);
                    statusLabel = Loc.get("finishing_in") + " " + countdown.ToString("0") + " " + Loc.get("seconds");
                    UnityEngine.GUI.DrawTexture( new UnityEngine.Rect( 15, top, progress * (width-30), 12 ), GalaxyAtWarVisualizator.Instance.tooltip_barGray );
                }

                UnityEngine.GUI.Label( new UnityEngine.Rect( 15, top, width-30, 12 ), statusLabel, GalaxyAtWarVisualizator.StatusFontStyle );
                top += 25;

                // fleet disposition
                float topLimit = top;
                // Each player's armies in the invasion, three per row. Even columns: 85, 50, 15.
                // Odd: width-120 plus 35 per army. Every player starts at the same top, and
                // topLimit keeps the tallest.
                for( int i=0;i<myPlanetSystem.invasion.playersInInvasion.Count;i++ )
                {
                    float iterationTop = top;
                    ActorId actor = myPlanetSystem.invasion.playersInInvasion[i];

                    int armyRow = 0;
                    int armyIndex = 0;

                    List<Army> armies = new List<Army>();
                    for( int j=0;j<myPlanetSystem.invasion.armyIds.Count;j++ )
                    {
                        Army army = GalaxyAtWarObject.GetById<Army>((int)myPlanetSystem.invasion.armyIds[j]);
                        if( army.OwnerId == actor )
                            armies.Add(army);
                    }

                    float renderHeight = iterationTop;
                    float renderTotalHeight = 35;
                    for( int j=0;j<armies.Count();j++ )
                    {
                        Army army = armies.ElementAt(j);
                        UnityEngine.Rect buttonWell = new UnityEngine.Rect(15+armyIndex*35,renderHeight,30,30);
                        if( (i&1) == 1 )
                            buttonWell.x = width-15 - 105 + armyIndex*35;
                        else
                            buttonWell.x = 120 - (1+armyIndex)*35;

                        TooltipSystem.OnGUI_TooltipListener(buttonWell, "ViewArmyInInvasion", army);
                        UnityEngine.GUI.BeginGroup(buttonWell);
                        drawArmy(army,myPlanetSystem,buttonWell);
                        UnityEngine.GUI.EndGroup();

                        if( ++armyIndex == 3 && army != armies.Last() )
                        {
                            armyRow++;
                            armyIndex = 0;
                            renderHeight += 35;
                            renderTotalHeight += 35;
                        }
                    }

                    iterationTop += renderTotalHeight;
                    topLimit = UnityEngine.Mathf.Max(iterationTop,topLimit);
                }
                top = topLimit;
            }
        }

        // end content group
        UnityEngine.GUI.EndGroup();

        // White frame flash: while selected it fades out over 1/3 second after the selection
        // change; otherwise it fades in over 1/6 second. Both use Unity time, not the game timer.
        if( isSelected )
        {
            UnityEngine.GUI.color = new UnityEngine.Color(1,1,1,UnityEngine.Mathf.Lerp(1,0,UnityEngine.Mathf.Clamp01(3*(UnityEngine.Time.time-selectionChangeTime))));
            UnityEngine.GUI.Box( selectionRect, string.Empty, GalaxyAtWarVisualizator.Popup_WhiteFrameStyle );
            UnityEngine.GUI.color = UnityEngine.Color.white;
        }
        else
        {
            UnityEngine.GUI.color = new UnityEngine.Color(1,1,1,UnityEngine.Mathf.Lerp(0,1,UnityEngine.Mathf.Clamp01(6*(UnityEngine.Time.time-selectionChangeTime))));
            UnityEngine.GUI.Box( selectionRect, string.Empty, GalaxyAtWarVisualizator.Popup_WhiteFrameStyle );
            UnityEngine.GUI.color = UnityEngine.Color.white;
        }

        // Height for the next call's clamp and size.
        selectionRectHeight = top+5;
    }
    /// <summary>
    /// Sends a join order if an invasion is already running here, otherwise a start order, with
    /// this one fleet.
    /// </summary>
    void OrderStartInvasion( int fleetId )
    {
        if( myPlanetSystem.invasion != null ) // join
            GalaxyAtWarClient.Instance.SendMultiMessage( GalaxyAtWarClient.MasterClientId, Utilities.Hash64bit("MultiOrderJoinInvasion"), GalaxyAtWarClient.LocalHumanActorID, myPlanetSystem.invasion.Id, myPlanetSystem.Id, new ArrayList(new int[]{ fleetId }) );
        else
            GalaxyAtWarClient.Instance.SendMultiMessage( GalaxyAtWarClient.MasterClientId, Utilities.Hash64bit("MultiOrderStartInvasion"), GalaxyAtWarClient.LocalHumanActorID, myPlanetSystem.Id, new ArrayList(new int[]{ fleetId }) );
    }
    /// <summary>
    /// Precondition: the local player has a fleet group here; canInvade guarantees it before this
    /// is offered. Sends all of their invasion fleets.
    /// </summary>
    void OrderStartInvasionWithAllFleets()
    {
        List<int> fleetList = new List<int>(myPlanetSystem.fleetGroups[GalaxyAtWarClient.LocalHumanActorID].Fleets);
        ArrayList aList = new ArrayList(fleetList.Where((int fleetId)=>{ return GalaxyAtWarObject.GetById<Fleet>(fleetId).FleetType == EFleetType.Invasion; }).ToArray());
        GalaxyAtWarClient.Instance.SendMultiMessage( GalaxyAtWarClient.MasterClientId, Utilities.Hash64bit("MultiOrderStartInvasion"), GalaxyAtWarClient.LocalHumanActorID, myPlanetSystem.Id, aList );
    }
    /// <summary>
    /// Same join-or-start choice as OrderStartInvasion, for a siege.
    /// </summary>
    void OrderStartSiege( int fleetId )
    {
        if( myPlanetSystem.siege != null ) // join
            GalaxyAtWarClient.Instance.SendMultiMessage( GalaxyAtWarClient.MasterClientId, Utilities.Hash64bit("MultiOrderJoinSiege"), GalaxyAtWarClient.LocalHumanActorID, myPlanetSystem.Id, new ArrayList(new int[]{ fleetId }) );
        else
            GalaxyAtWarClient.Instance.SendMultiMessage( GalaxyAtWarClient.MasterClientId, Utilities.Hash64bit("MultiOrderStartSiege"), GalaxyAtWarClient.LocalHumanActorID, myPlanetSystem.Id, new ArrayList(new int[]{ fleetId }) );
    }
    /// <summary>
    /// Siege counterpart of OrderStartInvasionWithAllFleets, offered only when canSiege held.
    /// </summary>
    void OrderStartSiegeWithAllFleets()
    {
        List<int> fleetList = new List<int>(myPlanetSystem.fleetGroups[GalaxyAtWarClient.LocalHumanActorID].Fleets);
        ArrayList aList = new ArrayList(fleetList.Where((int fleetId)=>{ return GalaxyAtWarObject.GetById<Fleet>(fleetId).FleetType == EFleetType.Siege; }).ToArray());
        GalaxyAtWarClient.Instance.SendMultiMessage( GalaxyAtWarClient.MasterClientId, Utilities.Hash64bit("MultiOrderStartSiege"), GalaxyAtWarClient.LocalHumanActorID, myPlanetSystem.Id, aList );
    }
    void OrderJoinSiege( int fleetId )
    {
        GalaxyAtWarClient.Instance.SendMultiMessage( GalaxyAtWarClient.MasterClientId, Utilities.Hash64bit("MultiOrderJoinSiege"), GalaxyAtWarClient.LocalHumanActorID, myPlanetSystem.Id, new ArrayList(new int[]{ fleetId }) );
    }
    /// <summary>
    /// Asks the master client to end the local player's siege here.
    /// </summary>
    void OrderFinishSiege()
    {
        GalaxyAtWarClient.Instance.SendMultiMessage( GalaxyAtWarClient.MasterClientId, Utilities.Hash64bit("MultiOrderFinishSiege"), GalaxyAtWarClient.LocalHumanActorID, myPlanetSystem.Id );
    }
    /// <summary>
    /// Needs a running battle; the retreat button is only drawn inside the battle section.
    /// </summary>
    void OrderRetreatFromBattle()
    {
        GalaxyAtWarClient.Instance.SendMultiMessage( GalaxyAtWarClient.MasterClientId, Utilities.Hash64bit("MultiOrderLeaveBattle"), GalaxyAtWarClient.LocalHumanActorID, myPlanetSystem.battle.Id );
    }
    /// <summary>
    /// Only the owner may dequeue, and only an index that is still inside the queue is sent.
    /// </summary>
    void OrderRemoveTaskFromQueue( int taskIndex )
    {
        if( myPlanetSystem.OwnerId != GalaxyAtWarClient.LocalHumanActorID )
            return;

        if( myPlanetSystem.productionQueue.Count > taskIndex )
            GalaxyAtWarClient.Instance.SendMultiMessage( GalaxyAtWarClient.MasterClientId, Utilities.Hash64bit("MultiOrderRemoveTaskFromQueue"), GalaxyAtWarClient.LocalHumanActorID, myPlanetSystem.Id, taskIndex );
    }
    /// <summary>
    /// Sends the production type as an int; the buttons that call it already check queue size,
    /// blocking and duplicates.
    /// </summary>
    void OrderScheduleProduction( int productionType )
    {
        if( myPlanetSystem.OwnerId == GalaxyAtWarClient.LocalHumanActorID )
            GalaxyAtWarClient.Instance.SendMultiMessage( GalaxyAtWarClient.MasterClientId, Utilities.Hash64bit("MultiOrderPlanetSystemScheduleProduction"), GalaxyAtWarClient.LocalHumanActorID, myPlanetSystem.Id, productionType );
    }
    /// <summary>
    /// Owner-only cancel of the running production task.
    /// </summary>
    void OrderCancelProduction()
    {
        if( myPlanetSystem.OwnerId == GalaxyAtWarClient.LocalHumanActorID )
            GalaxyAtWarClient.Instance.SendMultiMessage( GalaxyAtWarClient.MasterClientId, Utilities.Hash64bit("MultiOrderCancelProduction"), GalaxyAtWarClient.LocalHumanActorID, myPlanetSystem.Id );
    }    
}

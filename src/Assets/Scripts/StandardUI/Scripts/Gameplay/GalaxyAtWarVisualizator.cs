/*
 * Turns gameplay model events into visuals and player feedback. It holds the GUI skin, textures
 * and materials that other UI code reads through static accessors, spawns visualization objects
 * for planet systems, warp connections, fleet groups and transports, and keeps the fog-of-war
 * visibility lists. Awake caches the skin styles and then calls OnGameLevelLoaded, which
 * subscribes handlers to static model events. On the host or in single player it also starts a
 * coroutine that waits for the players, loads and sends the map and broadcasts the game start.
 * UpdateVisibility recomputes systems before fleet groups and transports, because the fleet and
 * transport checks read the system list. ReleaseInstance removes the subscriptions and destroys
 * the object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Static members read through the Instance field that Awake assigns, so the static accessors work
/// only between Awake and ReleaseInstance; before Awake they dereference a null Instance.
/// </summary>
public class GalaxyAtWarVisualizator : MonoSingleton<GalaxyAtWarVisualizator>
{
    /// <summary>
    /// Parent transform for every spawned visualization. OnGameLevelLoaded looks it up by the scene
    /// object name "#World", and WorldTransform looks it up again if it is still unset.
    /// </summary>
    private Transform worldRoot;
    private Transform mainCamera;

    /// <summary>
    /// Frame and time counters that Update accumulates for the whole life of this object, so FPS is
    /// a lifetime average rather than a per-frame rate.
    /// </summary>
    int numFrames;
    float timePassed;

    /// <summary>
    /// Average frame rate since the object was created, for example 600 frames over 20 seconds
    /// gives 30. Before the first Update both counters are zero, and the float division then yields
    /// NaN.
    /// </summary>
    public static float FPS
    {
        get
        {
            return Instance.numFrames / Instance.timePassed;
        }
    }

    /// <summary>
    /// Set in Start by finding the scene object named "GuiCamera", so it is null during Awake.
    /// </summary>
    public Camera GuiCamera;

    /// <summary>
    /// Assigned first thing in Awake and cleared in ReleaseInstance; all the static properties and
    /// static methods below go through it.
    /// </summary>
    public static GalaxyAtWarVisualizator Instance;

    //skins
    public GUISkin skin;
    /// <summary>
    /// Public fields are serialized by Unity, so these textures, materials and arrays get their
    /// values from the scene or prefab, not from code in this class.
    /// </summary>
    public Texture2D barBackground;
    public Texture2D barEfficiency;
    public Texture2D barDurability;    
    public Texture2D retreatButton;
    public Texture2D starEmpty;
    public Texture2D starFilled;

    public Texture2D systemPanel_planetIcon;
    public Texture2D systemPanel_commandPointsIcon;
    
    public Texture2D systemPanel_productionBarEmpty;
    public Texture2D systemPanel_productionBarResources;
    public Texture2D systemPanel_productionBarFill;
    public Texture2D systemPanel_productionBar_Cancel;
    public Texture2D systemPanel_productionBar_Queue_Line;

    public Texture2D systemPanel_extractionBarEmpty;
    public Texture2D systemPanel_extractionBarResources;
    public Texture2D systemPanel_extractionBarFill;

    public Texture2D systemPanel_icon_Population;
    public Texture2D systemPanel_icon_Production;
    public Texture2D systemPanel_icon_Resources;
    public Texture2D systemPanel_icon_Defense;
    public Texture2D systemPanel_icon_FleetProduction;
    public Texture2D systemPanel_icon_BattleStation;
    public Texture2D systemPanel_icon_KineticShields;

    public Texture2D systemPanel_icon_ProduceBattle;
    public Texture2D systemPanel_icon_ProduceSiege;
    public Texture2D systemPanel_icon_ProduceInvasion;
    public Texture2D systemPanel_icon_ProduceDefence;

    public Texture2D systemPanel_icon_ConstructKineticShields;
    public Texture2D systemPanel_icon_RecruitTroops;

    public Texture2D fleetPanel_fleetFrameUnselectedNormal;
    public Texture2D fleetPanel_fleetFrameSelectedNormal;
    public Texture2D fleetPanel_fleetFrameSelectedHover;
    public Texture2D fleetPanel_fleetFrameUnselectedHover;
    public Texture2D[] fleetPanel_healthBars_Battle;
    public Texture2D[] fleetPanel_healthBars_Invasion;
    public Texture2D[] fleetPanel_healthBars_Siege;
    public Texture2D[] fleetPanel_chargeBars;
    public Texture2D[] fleetPanel_attritionBars;
    public Texture2D fleetPanel_attritionIcon;
    public Texture2D fleetPanel_resourcesIcon;
    public Texture2D fleetPanel_repairIcon;

    public Texture2D fleetPanel_icon_BattleFleet;
    public Texture2D fleetPanel_icon_InvasionFleet;
    public Texture2D fleetPanel_icon_SiegeFleet;
    public Texture2D fleetPanel_icon_Status_Attrition;
    public Texture2D fleetPanel_icon_Status_Repair;
    public Texture2D fleetPanel_icon_Status_Speed;

    public Texture2D[] fleetPanel_ranks;
    public Texture2D[] fleetPanel_ranksSmall;
    public Texture2D[] fleetVariant_Icons;
    public Texture2D[] infrastructureVariant_Icons;


    public Texture2D invasionPanel_icon_Army;

    public Texture2D fleetPanel_repairButtonTexture;

    public Texture2D fleetTooltip_shieldWhite;
    public Texture2D fleetTooltip_shieldGray;
    
    public Texture2D tooltip_barBlue;
    public Texture2D tooltip_barRed;
    public Texture2D tooltip_barGray;
    public Texture2D tooltip_barYellow;
    public Texture2D tooltip_barGreen;

    public Texture2D tooltip_timeMarker;

    public Material gotoHoverMaterial;    
    public Material gotoCircleMaterial;
    public Material gotoLineMaterial;
    public Material etaLineMaterial;
    public Material connectionLineMaterial;
    public Material uiLineMaterial;
    public Material battleLineMaterial;
    public Material missionObjectiveLineMaterial;    
    public Material systemNameLineHelperMaterial;

    public Texture2D[] speedArrows;

    /// <summary>
    /// Feedback messages use Color_Foe for enemy actions against the local player and Color_Friend
    /// for a successful local invasion. The components are 0–255 values divided by 255 to fit
    /// Color's 0–1 range.
    /// </summary>
    public static Color Color_Friend = new Color(34 / 255.0f, 144 / 255.0f, 1.0f);
    public static Color Color_Foe = new Color(1.0f, 150 / 255.0f, 0.0f);
    public static Color Color_Neutral = Color.white;
    public static Color Color_Defeated = Color.white;
    public static Color Color_Spectator = Color.gray;

    //Fog of War colors
    public static Color Color_Positive = new Color(82 / 255f, 140 / 255f, 180 / 255f);
    public static Color Color_Negative = new Color(225 / 255f, 80 / 255f, 80 / 255f);

    /// <summary>
    /// Scans every actor for a matching ID and returns the colour of the first match. An unknown ID
    /// logs a warning and falls back to Color_Neutral (white) instead of throwing. A new array is
    /// built on each call.
    /// </summary>
    public static Color GetActorColor(ActorId actorId)
    {
        var players = GalaxyAtWarClient.Instance.Actors.Values.Where((GalaxyAtWarActor p) => p.ID == actorId).ToArray();

        if (players.Length == 0)
        {
            Debug.LogWarning("Actor " + actorId + " does not exist!");
            return Color_Neutral;
        }
        return players[0].MyColor;
    }

    public Texture2D[] planetSystemFluffTextures;
    public Texture2D planetSystemDestroyedTexture;

    
    /// <summary>
    /// Single-colour textures kept for drawing solid GUI rectangles.
    /// </summary>
    public Texture2D blackPixel;
    public Texture2D whitePixel;

    /// <summary>
    /// Filled by name from the skin in Awake, so these static styles are null until that Awake has
    /// run.
    /// </summary>
    public static GUIStyle SelectionBoxStyle;
    public static GUIStyle PanelsCaptionFontStyle;
    public static GUIStyle PopupSeparatorStyle;
    public static GUIStyle PopupCloseButtonStyle;
    public static GUIStyle PopupPinnedStyle;
    public static GUIStyle GenericButtonStyle;
    public static GUIStyle FleetPopup_ContentsBackgroundStyle;
    public static GUIStyle FleetNameOnPopupStyle;
    public static GUIStyle TutorialWindow_BackgroundStyle;
    public static GUIStyle StatusFontStyle;
    public static GUIStyle Popup_WhiteFrameStyle;
    public static GUIStyle SystemPanel_FleetBackgroundStyle;
    public static GUIStyle SystemPanel_Blocked;
    public static GUIStyle SystemPanel_ProductionProgressLabel;

    /// <summary>
    /// IDs of discovered systems, read by CheckIfDiscovered.
    /// </summary>
    private List<int> systemsDiscovered = new List<int>();

    /// <summary>
    /// Object IDs currently shown through fog of war, one list per object kind. An ID is added only
    /// when its visual is made visible and removed when it is hidden, so each list mirrors the
    /// visible state. Contains on these lists is a linear scan.
    /// </summary>
    private List<int> systemVisibilityMap = new List<int>();
    private List<int> fleetVisibilityMap = new List<int>();
    private List<int> transportVisibilityMap = new List<int>();
    public static bool isVisible = false;
    
    /// <summary>
    /// Static shortcuts so other UI code can read the serialized assets without holding a reference
    /// to this object.
    /// </summary>
    public static GUISkin Skin { get { return Instance.skin; } }
    public static Texture2D BarBackgroundTexture  { get { return Instance.barBackground;} }
    public static Texture2D BarDurabilityTexture { get { return Instance.barDurability; } }
    public static Texture2D BarEfficiencyTexture { get { return Instance.barEfficiency; } }
    

    public static Texture2D FleetPanelBackgroundNormalTexture { get { return Instance.fleetPanel_fleetFrameUnselectedNormal; } }
    public static Texture2D FleetPanelBackgroundSelectedTexture { get { return Instance.fleetPanel_fleetFrameSelectedNormal; } }
    public static Texture2D FleetPanelStarEmptyTexture { get { return Instance.starEmpty; } }
    public static Texture2D FleetPanelStarFilledTexture { get { return Instance.starFilled; } }
    public static Texture2D RetreatButtonTexture { get { return Instance.retreatButton; } }

    /// <summary>
    /// Finds the world root lazily in case it is read before OnGameLevelLoaded, then keeps the
    /// cached transform.
    /// </summary>
    public static Transform WorldTransform
    {
        get
        {
            if (Instance.worldRoot == null)
            {
                Instance.worldRoot = GameObject.Find("#World").transform;
            }
            return Instance.worldRoot;
        }
    }
      
    /// <summary>
    /// The order matters here. Instance must be set before the Skin property is read, because Skin
    /// goes through Instance.
    /// </summary>
    void Awake()
    {

        Instance = this;
        // Resets the game timer so the delta times that Update adds to timePassed start fresh for
        // this level.
        GalaxyAtWarTimer.Reset();
        // Vectrosity line drawing uses the main camera for its 3D lines, so it is set before any
        // line visual is spawned.
        Vectrosity.VectorLine.SetCamera3D(Camera.main);
        SelectionBoxStyle = Skin.GetStyle("Selection Box");
        PanelsCaptionFontStyle = Skin.GetStyle("Panels: CaptionFont");
        PopupSeparatorStyle = Skin.GetStyle("Popup Separator");
        PopupCloseButtonStyle = Skin.GetStyle("Popup Close Button");
        PopupPinnedStyle = Skin.GetStyle("Popup Pin Toggle");
        GenericButtonStyle = Skin.GetStyle("Generic Button");
        FleetPopup_ContentsBackgroundStyle = Skin.GetStyle("Fleet Popup: Contents Background");
        FleetNameOnPopupStyle = Skin.GetStyle("Fleet Name on Popup");
        TutorialWindow_BackgroundStyle = Skin.GetStyle("Tutorial Window: Background");
        StatusFontStyle = Skin.GetStyle("StatusFont");
        Popup_WhiteFrameStyle = Skin.GetStyle("Popup: White Frame");
        SystemPanel_FleetBackgroundStyle = Skin.GetStyle("SystemPanel: Fleet Background");
        SystemPanel_Blocked = Skin.GetStyle("System Panel: Blocked");
        SystemPanel_ProductionProgressLabel = Skin.GetStyle("System Panel: Production Progress Label");


        
        // Called from Awake so the model-event handlers are subscribed before any Start method
        // runs and before the map coroutine can create objects.
        OnGameLevelLoaded();
    }

    void Start()
    {
        // Uses the legacy camera accessor on the found GameObject. If no object named "GuiCamera"
        // exists, Find returns null and this line throws.
        GuiCamera = GameObject.Find("GuiCamera").camera;
        
    }

    /// <summary>
    /// Wires the static model events to this instance and starts the load handshake. Each
    /// subscription here has a matching removal in ReleaseInstance, because a static event would
    /// otherwise keep calling into a destroyed instance.
    /// </summary>
    void OnGameLevelLoaded()
    {
        worldRoot = GameObject.Find("#World").transform;

        TransportFleet.OnCreated += CreateTransportFleetVisualization;
        FleetGroup.OnCreated += CreateFleetGroupVisualization;
        FleetGroup.OnAboutToDestroy += OnAboutToDestroyFleetGroup;
        FleetGroup.FeedbackArrivedToSystem += HandleFleetGroupFeedbackArrivedToSystem;
        FleetGroup.FeedbackInBattleInSystem += HandleFleetGroupFeedbackInBattleInSystem;
        FleetGroup.FeedbackDestroyedInBattle += HandleFleetGroupFeedbackDestroyedInBattle;
        
        TransportFleet.OnAboutToDestroy += OnAboutToDestroyTransportFleet;
        TransportFleet.OnChangedOwnership += OnTransportChangedOwnership;

        PlanetSystem.OwnershipChanged += VisibilityNeedsUpdate;
        PlanetSystem.OnFleetGroupDocked += VisibilityNeedsUpdate;
        PlanetSystem.OnFleetGroupUndocked += VisibilityNeedsUpdate;

        PlanetSystem.SystemDestroyed += PopulationDestroyedFeedback;
        // PlanetInvasion.OnStarted and PlanetSiege.OnStarted each get two handlers. Delegates run
        // in subscription order, so visibility is updated before the start-feedback handlers below
        // fire.
        PlanetInvasion.OnStarted += VisibilityNeedsUpdate;
        PlanetSiege.OnStarted += VisibilityNeedsUpdate;


        PlanetSiege.OnStarted += SiegeStartedFeedback;
        PlanetInvasion.OnStarted += InvasionStartedFeedback;
        PlanetSystem.OwnershipChanged += OwnershipChangedFeedback;

        PlanetSystem.FleetProductionCompleted += FleetProductionCompleted;
        PlanetSystem.ArmyProductionCompleted += ArmyProductionCompleted;
        PlanetSystem.BattleStationProduced += BattleStationProductionCompleted;
        PlanetSystem.KineticShieldProduced += KineticShieldProductionCompleted;

        MissionManager.NewMissionGoalStarted += HandleNewMissionGoal;
        MissionManager.NewTutorialGoalStarted += HandleNewTutorialGoal;
        MissionManager.TutorialGoalFinished += HandleTutorialGoalFinished;
        MissionManager.MissionAccomplishedEvent += HandleMissionAccomplished;
        MissionManager.MissionFailedEvent += HandleMissionFailed;
        MissionManager.NewOptionalObjective += HandleAddOptionalObjective;

        FleetBattle.OnStarted += BattleStartedFeedback;
        FleetBattle.GameplayEvent_FleetLost += HandleGameplayEventFleetLost;
        FleetBattle.GameplayEvent_StationDestroyed += HandleGameplayEventStationDestroyed;
        FleetBattle.GameplayEvent_ShieldDestroyed += HandleGameplayEventShieldDestroyed;

        // Single player and the master client both run the map preparation. Any other client only
        // reports that its level is loaded, and the host's coroutine waits for that state.
        if (GalaxyAtWarClient.ConnectionMode == EConnectionMode.Offline_SinglePlayer)
        {
            StartCoroutine(PrepareMapCoroutineAndStartGame());
        }
        else if (GalaxyAtWarClient.IsMasterClient)
        {
            StartCoroutine(PrepareMapCoroutineAndStartGame());
        }
        else
        {
            GalaxyAtWarClient.Instance.SendReadiness(ReadinessState.LevelLoaded);
        }
    }

    /// <summary>
    /// Reacts to a system being destroyed, whoever owns it: it posts a system message, lets the
    /// system visual handle its destroyed state and raises a gameplay event at it. The visual is
    /// assumed to exist for the ID.
    /// </summary>
    private void PopulationDestroyedFeedback(int systemId)
    {
        var system = GalaxyAtWarObject.GetById<PlanetSystem>(systemId);
        FeedbackUI.PostSystemMessage(system.name + " " + Loc.get("reports_critical_damage"), Color.white);
        var viz = Visualization.GetById<PlanetSystemVisualization>(systemId) as PlanetSystemVisualization;
        viz.HandleSystemDestroyed();
        GameplayEvents.TriggerEvent(viz, Loc.get("system_destroyed"));
    }

    /// <summary>
    /// The text message goes only to the owner of the besieged system, but the gameplay event is
    /// raised at the system for every client.
    /// </summary>
    private void SiegeStartedFeedback(int siegeId)
    {
        var siege = GalaxyAtWarObject.GetById<PlanetSiege>(siegeId);
        var system = GalaxyAtWarObject.GetById<PlanetSystem>(siege.planetSystemId);
        if (system.OwnerId == GalaxyAtWarClient.LocalHumanActorID)
        {
            FeedbackUI.PostSystemMessage(Loc.get("enemy_forces_besieging") + " " + system.name + " " + Loc.get("heavy_losses"), Color_Foe);
        }

        var viz = Visualization.GetById<PlanetSystemVisualization>(system.Id) as PlanetSystemVisualization;
        GameplayEvents.TriggerEvent(viz, Loc.get("siege_started"));
    }

    /// <summary>
    /// Posts the message only when the local human actor is among the battle's participants; the
    /// event is raised regardless.
    /// </summary>
    private void BattleStartedFeedback(int battleId)
    {
        var battle = GalaxyAtWarObject.GetById<FleetBattle>(battleId);
        var system = GalaxyAtWarObject.GetById<PlanetSystem>(battle.systemId);
        if (battle.playersInBattle.Contains(GalaxyAtWarClient.LocalHumanActorID))
        {
            FeedbackUI.PostSystemMessage(Loc.get("a_large_battle_in") + " " + system.name + ". " + Loc.get("substantial_task_forces"), Color_Foe);
        }

        var viz = Visualization.GetById<PlanetSystemVisualization>(system.Id) as PlanetSystemVisualization;
        GameplayEvents.TriggerEvent(viz, Loc.get("battle_started"));
    }

    /// <summary>
    /// The defender gets a message when the invasion starts. For the attacker, a one-off handler is
    /// attached to the invasion's end instead.
    /// </summary>
    private void InvasionStartedFeedback(int invasionId)
    {
        var invasion = GalaxyAtWarObject.GetById<PlanetInvasion>(invasionId);
        var system = GalaxyAtWarObject.GetById<PlanetSystem>(invasion.planetSystemId);
        if (system.OwnerId == GalaxyAtWarClient.LocalHumanActorID)
        {
            FeedbackUI.PostSystemMessage(Loc.get("enemy_invasion_forces") + " " + system.name + ", " + Loc.get("enemy_ground_forces_landing"), Color_Foe);
        }

        if (invasion.attackerId == GalaxyAtWarClient.LocalHumanActorID)
        {
            // This closure captures invasion and system and reports success only when no defenders
            // remain and at least one attacker survived. For example, 0 defenders and 3 attackers
            // posts "secured", while 0 and 0 posts nothing.
            invasion.onFinished += () =>
            {
                if (invasion.defenderArmiesCount == 0 && invasion.attackerArmiesCount > 0)
	            {
                    FeedbackUI.PostSystemMessage(Loc.get("ground_forces_reporting") + " " + system.name + " " + Loc.get("secured"), Color_Friend);
	            }
            };
        }

        var viz = Visualization.GetById<PlanetSystemVisualization>(system.Id) as PlanetSystemVisualization;
        GameplayEvents.TriggerEvent(viz, Loc.get("invasion_started"));
    }

    /// <summary>
    /// Handles two cases. Losing a system posts a message, a red notification and a "system_lost"
    /// event, but only when the new owner is a real actor; a change to Neutral or Invalid posts
    /// nothing. Gaining a system posts a blue notification and a "system_captured" event.
    /// </summary>
    private void OwnershipChangedFeedback(PlanetSystem system, ActorId previousOwner)
    {
        var viz = Visualization.GetById<PlanetSystemVisualization>(system.Id) as PlanetSystemVisualization;
        if (previousOwner == GalaxyAtWarClient.LocalHumanActorID && system.OwnerId != ActorId.Neutral && system.OwnerId != ActorId.Invalid)
        {
            FeedbackUI.PostSystemMessage(Loc.get("enemy_invasion_forces_in_control") + " " + system.name + ". " + Loc.get("ground_defences_defeated_system"), Color_Foe);
            Notifications.PushRed(Loc.get("enemy_captured") + " " + system.name, viz);
            GameplayEvents.TriggerEvent(viz, Loc.get("system_lost"));
        }
        else if (previousOwner != GalaxyAtWarClient.LocalHumanActorID && system.OwnerId == GalaxyAtWarClient.LocalHumanActorID)
        {
            Notifications.PushBlue(Loc.get("system_") + " " + system.name + " " + Loc.get("captured_"), viz);
            GameplayEvents.TriggerEvent(viz, Loc.get("system_captured"));
        }
    }

    /// <summary>
    /// Each production handler reacts only for systems owned by the local human actor, pushing a
    /// notification that points at the system visual.
    /// </summary>
    private void FleetProductionCompleted(PlanetSystem system, Fleet fleet)
    {
        if (system.OwnerId == GalaxyAtWarClient.LocalHumanActorID)
        {
            var viz = Visualization.GetById<PlanetSystemVisualization>(system.Id) as PlanetSystemVisualization;
            Notifications.PushBlue(Loc.get("fleet_deployment_finished_in") + " " + system.name, viz);
            GameplayEvents.TriggerEvent(viz, Loc.get("production_finished"));
        }
    }

    private void ArmyProductionCompleted(PlanetSystem system, Army fleet)
    {
        if (system.OwnerId == GalaxyAtWarClient.LocalHumanActorID)
        {
            var viz = Visualization.GetById<PlanetSystemVisualization>(system.Id) as PlanetSystemVisualization;
            Notifications.PushBlue(Loc.get("ground_troops_deployed_in") + " " + system.name, viz);
            GameplayEvents.TriggerEvent(viz, Loc.get("production_finished"));
        }
    }

    /// <summary>
    /// Unlike the other production handlers, this one only pushes a notification and raises no
    /// gameplay event.
    /// </summary>
    private void BattleStationProductionCompleted(PlanetSystem system)
    {
        if (system.OwnerId == GalaxyAtWarClient.LocalHumanActorID)
        {
            var viz = Visualization.GetById<PlanetSystemVisualization>(system.Id) as PlanetSystemVisualization;
            Notifications.PushBlue(Loc.get("battle_station_deployment") + " " + system.name, viz);
        }
    }

    private void KineticShieldProductionCompleted(PlanetSystem system)
    {
        if (system.OwnerId == GalaxyAtWarClient.LocalHumanActorID)
        {
            var viz = Visualization.GetById<PlanetSystemVisualization>(system.Id) as PlanetSystemVisualization;
            Notifications.PushBlue(Loc.get("kinetic_shield_deployment_finished") + " " + system.name, viz);
            GameplayEvents.TriggerEvent(viz, Loc.get("production_finished"));
        }
    }

    /// <summary>
    /// Runs only on the host or in single player. It waits until every non-exempt player has loaded
    /// the level, resolves and sends the map, waits until every player has built it, and then
    /// broadcasts the start message.
    /// </summary>
    private System.Collections.IEnumerator PrepareMapCoroutineAndStartGame()
    {
        var players = GalaxyAtWarClient.GetPlayers();
        while (true)
        {
            bool allReady = true;
            foreach (GalaxyAtWarPlayer player in players)
            {
                // Master client, spectators and players with ID 50 or above are not waited for;
                // everyone else must have reported LevelLoaded.
                allReady &= player.IsMasterClient 
                            || player.IsSpectator 
                            || player.ID >= 50
                            || player.readinessState == ReadinessState.LevelLoaded;
            }
            // In Unity, yielding a plain float waits a single frame. Readiness is computed before
            // this yield, so the loop exits one frame after it sees all players ready.
            yield return 0.1f;

            if(allReady)
            {
                break;
            }
        }
            // Looks in the standard maps first and then in the mission maps. If neither has the
            // name, an error is logged and chosenMapInfo stays null, which is still passed to
            // LoadAndSendMap.
            string chosenMapName = GalaxyAtWarClient.MapName;
            int mapIndex = MapStorage.GetMapIndex(chosenMapName, MapStorage.EMapType.Standard);
            MapInfo chosenMapInfo = null;
            if(mapIndex == -1)
            {
                mapIndex = MapStorage.GetMapIndex(chosenMapName, MapStorage.EMapType.Mission);
                if (mapIndex == -1)
                {
                    MCDebug.Logger.LogError("Map " + chosenMapName + " was not found by MapStorage.");
                }
                else
                {
                    chosenMapInfo = MapStorage.MissionMapInfos[mapIndex];
                }
            }
            else
            {
                chosenMapInfo = MapStorage.StandardMapInfos[mapIndex];
            }

            // Actors are created before the map is loaded and sent.
            GalaxyAtWarClient.Instance.CreateMultiplayerActors();
            GalaxyAtWarCore.LoadAndSendMap(chosenMapInfo);

        while (true)
        {
            bool allReady = true;
            foreach (GalaxyAtWarPlayer player in players)
            {
                // This second wait has no exemption for high player IDs: every player other than
                // the master client and spectators must reach MapCreated.
                allReady &= player.IsMasterClient || player.IsSpectator || player.readinessState == ReadinessState.MapCreated;
            }

            yield return new WaitForSeconds(0.1f);
            

            if(allReady)
            {
                break;
            }
        }
        // Yields one more frame before the start broadcast.
        yield return 0;//wait for the other callbacks to process

        // The start message is keyed by a 64-bit hash of a fixed string and carries the client's
        // time scale, so every peer starts with the same speed.
        GalaxyAtWarClient.Instance.BroadcastMultiMessage(ReadinessState.MapCreated, false, Utilities.Hash64bit("MultiStartGame"), GalaxyAtWarClient.Instance.TimeScale);
        
    }
    
    /// <summary>
    /// Full recompute. Systems are done first because UpdateFleetVisibility and
    /// UpdateTransportVisibility decide partly from systemVisibilityMap, so reordering the loops
    /// would read stale system state.
    /// </summary>
    public static void UpdateVisibility()
    {
        for (int i = 0; i < GalaxyAtWarCore.planetSystems.Count; i++)
        {
            Instance.UpdateSystemVisibility(GalaxyAtWarCore.planetSystems[i]);
        }

        //Fleet visibility...
        List<GalaxyAtWarObject> fleets = new List<GalaxyAtWarObject>();
        // Fills the passed list with every live object of the requested type.
        GalaxyAtWarObject.GetAllByType<FleetGroup>(ref fleets);
        
        for (int i = 0; i < fleets.Count; i++)
        {
            Instance.UpdateFleetVisibility(fleets[i].Id);
        }

        List<GalaxyAtWarObject> transports = new List<GalaxyAtWarObject>();
        GalaxyAtWarObject.GetAllByType<TransportFleet>(ref transports);

        for (int i = 0; i < transports.Count; i++)
        {
            Instance.UpdateTransportVisibility(transports[i].Id);
        }
    }

    /// <summary>
    /// Recomputes a single fleet visual. FleetVisualization types other than fleet groups and
    /// transports are ignored.
    /// </summary>
    public static void UpdateVisibility(FleetVisualization fleet)
    {
        if (fleet is FleetGroupVisualization)
        {
            Instance.UpdateFleetVisibility(fleet.ObjectId);
        }
        else if (fleet is TransportVisualization)
        {
            Instance.UpdateTransportVisibility(fleet.ObjectId);
        }
    }

    /// <summary>
    /// Answers from the cached lists without recomputing, so the result reflects the last update
    /// pass. Other visualization subtypes return false.
    /// </summary>
    public static bool CheckVisibility(FleetVisualization fleet)
    {
        if (fleet is FleetGroupVisualization)
        {
            return Instance.fleetVisibilityMap.Contains(fleet.ObjectId);
        }
        else if (fleet is TransportVisualization)
        {
            return Instance.transportVisibilityMap.Contains(fleet.ObjectId);
        }

        return false;
    }

    public static bool CheckVisibility(PlanetSystemVisualization system)
    {
        return Instance.systemVisibilityMap.Contains(system.ObjectId);
    }

    public static bool CheckIfDiscovered(PlanetSystemVisualization system)
    {
        return Instance.systemsDiscovered.Contains(system.ObjectId);
    }

    /// <summary>
    /// Accumulates the FPS counters, and while the game is running but not yet started it logs a
    /// loading-timeout report naming the local player, their role and the current readiness state.
    /// </summary>
    void Update()
    {
        numFrames++;
        timePassed += GalaxyAtWarTimer.deltaTime;

        if (GalaxyAtWarClient.IsGameRunning && !GalaxyAtWarClient.IsGameStarted)
        {
            if (TimeoutGuard.IsTimeout())
            {
                string readinessState = GalaxyAtWarClient.ReadinessState.ToString();
                string localPlayerName = GalaxyAtWarClient.LocalPlayerName;
                string isMasterClientLabel = GalaxyAtWarClient.IsMasterClient ? "[Host]" : "[Client]";
                string isSpectatorLabel = GalaxyAtWarClient.IsSpectator ? "[Spectator]" : "[Player]";
                MCDebug.Logger.LogError<Multiplayer>(
                    string.Format("{0}{1}{2} encountered timeout when loading game. State: {3}.",
                    localPlayerName, isMasterClientLabel, isSpectatorLabel, readinessState));
            }
        }
    }

    /// <summary>
    /// Builds the static map. All system visuals are created first, because the second loop looks
    /// them up by ID to place and connect the warp lines.
    /// </summary>
    public void DrawMap()
    {
        // create the system visualisations
        foreach (PlanetSystem system in GalaxyAtWarCore.planetSystems)
        {
            CreatePlanetSystemVisualization(system);
        }

        List<KeyValuePair<Transform, Transform>> connections = new List<KeyValuePair<Transform, Transform>>();

        // create the warp lines
        foreach (PlanetSystem system in GalaxyAtWarCore.planetSystems)
        {
            foreach (SpaceConnection conn in system.connections)
            {
                Transform planetSystemTransform = Visualization.GetById<PlanetSystemVisualization>(system.Id).transform;
                Transform connectedToPlanetSystemTransform = Visualization.GetById<PlanetSystemVisualization>(conn.to.Id).transform;
                // Each connection is drawn once even if both systems list it. For example, A→B is
                // recorded when A is visited; later B→A matches the reversed pair and is skipped.
                // The pair search is linear, so this loop is quadratic in the number of
                // connections.
                if (connections.Contains(new KeyValuePair<Transform, Transform>(planetSystemTransform, connectedToPlanetSystemTransform))
                    || connections.Contains(new KeyValuePair<Transform, Transform>(connectedToPlanetSystemTransform, planetSystemTransform)))
                {
                    continue;
                }
                
                // Each warp line is spawned from the recycler at the source system's position
                // under the world root, takes the connection's ID and is linked between both
                // system visuals with the connection weight.
                GameObject newWarpLine = Recycler.Spawn(Recycler.instance.warpLinePrefab);
                newWarpLine.AttachTo(worldRoot, system.position);
                WarpBetween beam = newWarpLine.GetComponent<WarpBetween>();
                beam.SetId(conn.Id);
                beam.Connect(Visualization.GetById<PlanetSystemVisualization>(system.Id) as PlanetSystemVisualization, Visualization.GetById<PlanetSystemVisualization>(conn.to.Id) as PlanetSystemVisualization, conn.weight);
                connections.Add(new KeyValuePair<Transform,Transform>(planetSystemTransform, connectedToPlanetSystemTransform));
            }
        }
    }

    /// <summary>
    /// Drops the fleet's ID so a later visibility pass does not try to hide a visual that is being
    /// destroyed.
    /// </summary>
    void OnAboutToDestroyFleetGroup(FleetGroup fleetGroup)
    {
        fleetVisibilityMap.RemoveAll(_ => fleetGroup.Id == _);
    }

    /// <summary>
    /// Besides forgetting the ID, raises "transport_destroyed" at the transport's next waypoint; -1
    /// means there is no waypoint, and a missing visual is skipped.
    /// </summary>
    void OnAboutToDestroyTransportFleet(TransportFleet fleet)
    {
        transportVisibilityMap.RemoveAll(_ => fleet.Id == _);
        
        if (fleet.nextWaypointId != -1)
        {
            var system = Visualization.GetById<PlanetSystemVisualization>(fleet.nextWaypointId) as PlanetSystemVisualization;
            if (system != null)
            {
                GameplayEvents.TriggerEvent(system, Loc.get("transport_destroyed"));
            }
        }
    }

    /// <summary>
    /// When the new owner is not the local actor, only the ID is dropped; the visual is not hidden
    /// here. A later UpdateTransportVisibility that decides the transport is visible therefore
    /// calls BecomeFogOfWarVisible and re-adds it.
    /// </summary>
    void OnTransportChangedOwnership(TransportFleet fleet, ActorId newOwner)
    {
        if (newOwner != GalaxyAtWarClient.LocalHumanActorID)
        {
            transportVisibilityMap.RemoveAll(_ => fleet.Id == _);
        }

        if (fleet.nextWaypointId != -1)
        {
            var system = Visualization.GetById<PlanetSystemVisualization>(fleet.nextWaypointId) as PlanetSystemVisualization;
            if (system != null)
            {
                // Comparing newOwner with fleet.OwnerId treats OwnerId as still holding the
                // previous owner when this event fires; that is what tells a loss apart from a
                // capture.
                if (newOwner != GalaxyAtWarClient.LocalHumanActorID && fleet.OwnerId == GalaxyAtWarClient.LocalHumanActorID)
                {
                    GameplayEvents.TriggerEvent(system, Loc.get("transport_lost"));
                }
                else if (newOwner == GalaxyAtWarClient.LocalHumanActorID)
                {
                    GameplayEvents.TriggerEvent(system, Loc.get("transport_captured"));
                }
            }
        }
    }

    /// <summary>
    /// Spawns a recycled fleet-group visual under the world root and binds it by ID. It then runs a
    /// full UpdateVisibility rather than a single-fleet update, so systems are refreshed too.
    /// </summary>
    void CreateFleetGroupVisualization(FleetGroup fleetGroup)
    {
        GameObject fObj = Recycler.Spawn(Recycler.instance.fleetGroupPrefab);
        fObj.transform.parent = worldRoot;

        FleetGroupVisualization fgroup = fObj.GetComponent<FleetGroupVisualization>();
        fgroup.SetId(fleetGroup.Id);

        UpdateVisibility();
    }

    /// <summary>
    /// Spawns and binds a transport visual, then updates only this transport's visibility against
    /// the current system list.
    /// </summary>
    void CreateTransportFleetVisualization(TransportFleet fleet)
    {
        GameObject fObj = Recycler.Spawn(Recycler.instance.transportFleetPrefab);
        fObj.transform.parent = worldRoot;

        TransportVisualization transport = fObj.GetComponent<TransportVisualization>();
        transport.SetId(fleet.Id);
        
        UpdateTransportVisibility(fleet.Id);
    }

    /// <summary>
    /// Spawns a recycled system visual at the system's map position and binds it by ID.
    /// </summary>
    void CreatePlanetSystemVisualization(PlanetSystem system)
    {
        GameObject newSystem = Recycler.Spawn(Recycler.instance.systemPrefab);
        newSystem.AttachTo(worldRoot, system.position);

        PlanetSystemVisualization visualization = newSystem.GetComponent<PlanetSystemVisualization>();
        visualization.SetId(system.Id);
    }

    /// <summary>
    /// Two overloads adapt events with different signatures to the same full visibility pass; the
    /// arguments are ignored.
    /// </summary>
    void VisibilityNeedsUpdate(int a)
    {
        UpdateVisibility();
    }

    void VisibilityNeedsUpdate(PlanetSystem system, ActorId previousOwner)
    {
        UpdateVisibility();
    }

    /// <summary>
    /// Decides whether a system is visible to the local player and changes the visual only on a
    /// transition. The rules are checked in order: debug fog off, spectator, ownership, local
    /// fleets present, local siege or invasion, then a connected system owned by or holding local
    /// fleets, then local fleets in transit to or from it, then local transports in it or heading
    /// to it.
    /// </summary>
    void UpdateSystemVisibility(PlanetSystem system)
    {
        bool inMap = systemVisibilityMap.Contains(system.Id);
        bool shouldBeInMap = false;

        #region calculate visibility

        if (GalaxyAtWarDebug.DisableFogOfWar)
        {
            shouldBeInMap = true;
        }
        else
        {
            if (GalaxyAtWarClient.IsSpectator)
            {
                shouldBeInMap = true;
            }
            
            //We own the star system
            else if (system.OwnerId == GalaxyAtWarClient.LocalHumanActorID)
            {
                shouldBeInMap = true;
            }
            //We have fleets in star system
            else if (system.fleetGroups.ContainsKey(GalaxyAtWarClient.LocalHumanActorID))
            {
                shouldBeInMap = true;
            }
            //We are besieging/sieging
            else if (system.siege != null && system.siege.attackerId == GalaxyAtWarClient.LocalHumanActorID)
            {
                shouldBeInMap = true;
            }
            //We are invading
            else if (system.invasion != null && system.invasion.attackerId == GalaxyAtWarClient.LocalHumanActorID)
            {
                shouldBeInMap = true;
            }
            else
            {
                //Our planets or fleets are nearby
                foreach (var item in system.connections)
                {
                    if (item.to.OwnerId == GalaxyAtWarClient.LocalHumanActorID)
                    {
                        shouldBeInMap = true;
                        break;
                    }

                    if (item.to.fleetGroups.ContainsKey(GalaxyAtWarClient.LocalHumanActorID))
                    {
                        shouldBeInMap = true;
                        break;
                    }
                }

                if (!shouldBeInMap)
                {
                    //Fleet groups that are traveling through
                    var localHuman = GalaxyAtWarClient.Instance.GetActorById(GalaxyAtWarClient.LocalHumanActorID);
                    foreach (var fleetGroup in localHuman.fleetGroups)
                    {
                        // homeSystemId -1 marks a fleet group in transit, and such a group reveals
                        // both its origin and its destination.
                        if (fleetGroup.homeSystemId == -1)
                        {
                            if (fleetGroup.travelFromSystemId == system.Id || fleetGroup.travelToSystemId == system.Id)
                            {
                                shouldBeInMap = true;
                                break;
                            }
                        }
                    }
                }
                if (!shouldBeInMap)
                {
                    //Transport fleets in the system or on their way there
                    var localHuman = GalaxyAtWarClient.Instance.GetActorById(GalaxyAtWarClient.LocalHumanActorID);
                    foreach (var fleet in localHuman.transportFleets)
                    {
                        if (fleet.systemId == system.Id || fleet.nextWaypointId == system.Id)
                        {
                            shouldBeInMap = true;
                            break;
                        }
                    }
                }
            }

        }
        #endregion

        //Changing visibility!

        if (!shouldBeInMap)
        {
            if (inMap)
            {
                Visualization viz = Visualization.GetById<PlanetSystemVisualization>(system.Id);
                if (viz != null)
                {
                    viz.BecomeFogOfWarInvisible();
                    systemVisibilityMap.RemoveAll(arg => arg == system.Id);
                }
                else
                {
                    Debug.LogError("No visualization for system "+system.Id);
                }
            }
        }
        else
        {
            if (shouldBeInMap && !inMap)
            {
                Visualization viz = Visualization.GetById<PlanetSystemVisualization>(system.Id);
                if (viz != null)
                {
                    viz.BecomeFogOfWarVisible();
                    systemVisibilityMap.Add(system.Id);
                }
                else
                {
                    Debug.LogError("No visualization for system " + system.Id);
                }
            }
        }
    }

    /// <summary>
    /// A fleet group is visible if it is local, or while traveling if either endpoint is owned by
    /// or holds local fleets, or if both endpoints are visible systems. Docked groups follow their
    /// home system's visibility. A group with neither state stays hidden.
    /// </summary>
    void UpdateFleetVisibility(int fleetId)
    {
        FleetGroup fleet = GalaxyAtWarObject.GetById<FleetGroup>(fleetId);

        // Destroyed fleets are skipped with a warning, since their ID can still come from a stale
        // caller.
        if (fleet == null)
        {
            Debug.LogWarning("Trying to update visibility for fleet " + fleetId + " which is destroyed");
            return;
        }

        bool inMap = fleetVisibilityMap.Contains(fleetId);
        bool shouldBeInMap = false;

        #region calculate visibility
        if (GalaxyAtWarDebug.DisableFogOfWar)
        {
            shouldBeInMap = true;
        }
        else
        {
            if (GalaxyAtWarClient.IsSpectator)
            {
                shouldBeInMap = true;
            } //We own the fleet
            else if (fleet.OwnerId == GalaxyAtWarClient.LocalHumanActorID)
            {
                shouldBeInMap = true;
            } //We can see the whole connection
            else if (fleet.travelFromSystemId != -1 && fleet.travelToSystemId != -1) //traveling!
            {
                PlanetSystem traveling_to_system = fleet.travelToSystem;
                PlanetSystem traveling_away_system = fleet.travelFromSystem;
                // Example: if A is visible and B is not, a foreign fleet going from A to B stays
                // hidden unless the local player owns, or has fleets in, one of the two systems.
                shouldBeInMap =
                    traveling_to_system.OwnerId == GalaxyAtWarClient.LocalHumanActorID
                    || traveling_away_system.OwnerId == GalaxyAtWarClient.LocalHumanActorID
                    || traveling_to_system.fleetGroups.ContainsKey(GalaxyAtWarClient.LocalHumanActorID)
                    || traveling_away_system.fleetGroups.ContainsKey(GalaxyAtWarClient.LocalHumanActorID)
                    || (systemVisibilityMap.Contains(traveling_to_system.Id) && systemVisibilityMap.Contains(traveling_away_system.Id));
            } //We can see it's home system
            else if(fleet.homeSystemId != -1) //Is stationed in a system
            {
                PlanetSystem home_planetsystem = GalaxyAtWarObject.GetById<PlanetSystem>(fleet.homeSystemId);
                shouldBeInMap = systemVisibilityMap.Contains(home_planetsystem.Id);
            }
        }
        #endregion
        

        // Unlike the system update, a missing fleet visual is silently ignored and the list is
        // left unchanged.
        if (!shouldBeInMap)
        {
            if(inMap)
            {
                Visualization viz = Visualization.GetById<FleetGroupVisualization>(fleetId);
                if (viz != null)
                {
                    viz.BecomeFogOfWarInvisible();
                    fleetVisibilityMap.RemoveAll(arg => arg == fleetId);
                }
            }
        }
        else if (!inMap && shouldBeInMap)
        {
            Visualization viz = Visualization.GetById<FleetGroupVisualization>(fleetId);
            if (viz != null)
            {
                viz.BecomeFogOfWarVisible();
                fleetVisibilityMap.Add(fleetId);
            }
        }    
    }

    /// <summary>
    /// Decides transport visibility much like fleet groups, but the endpoints are the transport's
    /// current system and next waypoint, and either may be absent. A transport that no longer
    /// exists is skipped with no log.
    /// </summary>
    void UpdateTransportVisibility(int fleetId)
    {
        TransportFleet fleet = GalaxyAtWarObject.GetById<TransportFleet>(fleetId);
        if (fleet == null)
        {
            return;
        }

        bool inMap = transportVisibilityMap.Contains(fleetId);
        bool shouldBeInMap = false;

        #region calculate visibility
        if (GalaxyAtWarDebug.DisableFogOfWar)
        {
            shouldBeInMap = true;
        }
        else
        {
            if ((GalaxyAtWarClient.Instance.LocalPlayer as GalaxyAtWarPlayer).IsSpectator)
            {
                shouldBeInMap = true;
            } //We own the transport
            else if (fleet.OwnerId == GalaxyAtWarClient.LocalHumanActorID)
            {
                shouldBeInMap = true;
            }
            else
            {
                PlanetSystem system = GalaxyAtWarObject.GetById<PlanetSystem>(fleet.SystemId);
                PlanetSystem nextWaypoint = GalaxyAtWarObject.GetById<PlanetSystem>(fleet.NextWaypointId);
                // The last clause needs at least one endpoint to exist and every existing one to
                // be visible. For example, a visible system with no next waypoint makes the
                // transport visible, while no endpoints at all leave it hidden.
                shouldBeInMap =
                    (system != null && system.OwnerId == GalaxyAtWarClient.LocalHumanActorID)
                    || (nextWaypoint != null && nextWaypoint.OwnerId == GalaxyAtWarClient.LocalHumanActorID)
                    || (system != null && system.fleetGroups.ContainsKey(GalaxyAtWarClient.LocalHumanActorID))
                    || (nextWaypoint != null && nextWaypoint.fleetGroups.ContainsKey(GalaxyAtWarClient.LocalHumanActorID))
                    || ((system != null || nextWaypoint != null)
                        && (system == null || systemVisibilityMap.Contains(system.Id))
                        && (nextWaypoint == null || systemVisibilityMap.Contains(nextWaypoint.Id)));
            }
        }
        #endregion

        if (inMap && !shouldBeInMap)
        {
            Visualization viz = Visualization.GetById<TransportVisualization>(fleetId);
            if (viz != null)
            {
                viz.BecomeFogOfWarInvisible();
                // Remove is enough here because an ID is only added on the hidden-to-visible
                // transition, so it appears at most once.
                transportVisibilityMap.Remove(fleetId);
            }
        }
        else if (!inMap && shouldBeInMap)
        {
            Visualization viz = Visualization.GetById<TransportVisualization>(fleetId);
            if (viz != null)
            {
                viz.BecomeFogOfWarVisible();
                transportVisibilityMap.Add(fleetId);
            }
        }
    }

    /// <summary>
    /// Runs on every GUI event. It lets the logistics and AI managers draw their debug output and,
    /// when the debug flag is set, shows network traffic statistics, checking each object in the
    /// chain for null first.
    /// </summary>
    void OnGUI()
    {
        LogisticsManager.GUI_DumpDebugInfo();
        AIManager.GUI_DumpDebugInfo();
        
        if(GalaxyAtWarDebug.ShowNetworkTrafficStats && GalaxyAtWarClient.Instance != null && GalaxyAtWarClient.Instance.loadBalancingPeer != null)
        {
            if(GalaxyAtWarClient.Instance.loadBalancingPeer.TrafficStatsIncoming != null)
            {
                GUILayout.Label(Loc.get("traffic_incoming")+" "+GalaxyAtWarClient.Instance.loadBalancingPeer.TrafficStatsIncoming.ToString());
            }
            if(GalaxyAtWarClient.Instance.loadBalancingPeer.TrafficStatsOutgoing != null)
            {
                GUILayout.Label(Loc.get("traffic_outgoing")+" "+GalaxyAtWarClient.Instance.loadBalancingPeer.TrafficStatsOutgoing.ToString());
            }
        }
    }

    /// <summary>
    /// Reverses the subscriptions made in OnGameLevelLoaded, so the static events stop calling into
    /// this object before it is destroyed.
    /// </summary>
    public override void ReleaseInstance()
    {
        TransportFleet.OnCreated -= CreateTransportFleetVisualization;
        FleetGroup.OnCreated -= CreateFleetGroupVisualization;
        FleetGroup.OnAboutToDestroy -= OnAboutToDestroyFleetGroup;
        TransportFleet.OnAboutToDestroy -= OnAboutToDestroyTransportFleet;
        TransportFleet.OnChangedOwnership -= OnTransportChangedOwnership;

        PlanetSystem.OwnershipChanged -= VisibilityNeedsUpdate;
        PlanetSystem.OnFleetGroupDocked -= VisibilityNeedsUpdate;
        PlanetSystem.OnFleetGroupUndocked -= VisibilityNeedsUpdate;

        FleetGroup.FeedbackArrivedToSystem -= HandleFleetGroupFeedbackArrivedToSystem;
        FleetGroup.FeedbackInBattleInSystem -= HandleFleetGroupFeedbackInBattleInSystem;
        FleetGroup.FeedbackDestroyedInBattle -= HandleFleetGroupFeedbackDestroyedInBattle;

        PlanetSystem.SystemDestroyed -= PopulationDestroyedFeedback;
        PlanetInvasion.OnStarted -= VisibilityNeedsUpdate;
        PlanetSiege.OnStarted -= VisibilityNeedsUpdate;

        PlanetSiege.OnStarted -= SiegeStartedFeedback;
        PlanetInvasion.OnStarted -= InvasionStartedFeedback;
        FleetBattle.OnStarted -= BattleStartedFeedback;
        FleetBattle.GameplayEvent_FleetLost -= HandleGameplayEventFleetLost;
        FleetBattle.GameplayEvent_StationDestroyed -= HandleGameplayEventStationDestroyed;
        FleetBattle.GameplayEvent_ShieldDestroyed -= HandleGameplayEventShieldDestroyed;

        PlanetSystem.OwnershipChanged -= OwnershipChangedFeedback;

        PlanetSystem.FleetProductionCompleted -= FleetProductionCompleted;
        PlanetSystem.ArmyProductionCompleted -= ArmyProductionCompleted;
        PlanetSystem.BattleStationProduced -= BattleStationProductionCompleted;
        PlanetSystem.KineticShieldProduced -= KineticShieldProductionCompleted;

        MissionManager.NewMissionGoalStarted -= HandleNewMissionGoal;
        MissionManager.NewTutorialGoalStarted -= HandleNewTutorialGoal;
        MissionManager.TutorialGoalFinished -= HandleTutorialGoalFinished;
        MissionManager.MissionAccomplishedEvent -= HandleMissionAccomplished;
        MissionManager.MissionFailedEvent -= HandleMissionFailed;
        MissionManager.NewOptionalObjective -= HandleAddOptionalObjective;

        // Instance is cleared before the object is destroyed, so static accessors fail instead of
        // reaching a destroyed component.
        Instance = null;
        Destroy(gameObject);
    }

    /// <summary>
    /// These fleet and battle handlers read the system name through its visual, so they expect a
    /// visual to exist for the system.
    /// </summary>
    void HandleFleetGroupFeedbackInBattleInSystem(FleetGroup obj, PlanetSystem system)
    {
        var viz = Visualization.GetById<PlanetSystemVisualization>(system.Id) as PlanetSystemVisualization;
        Notifications.PushRed(Loc.get("fleets_in_battle_in") + " " + viz.myPlanetSystem.name, viz);
    }

    void HandleFleetGroupFeedbackArrivedToSystem(FleetGroup obj, PlanetSystem system)
    {
        var viz = Visualization.GetById<PlanetSystemVisualization>(system.Id) as PlanetSystemVisualization;
        Notifications.PushBlue(Loc.get("fleets_arrived_to") + " " + viz.myPlanetSystem.name, viz);
    }

    void HandleFleetGroupFeedbackDestroyedInBattle(PlanetSystem system)
    {
        var viz = Visualization.GetById<PlanetSystemVisualization>(system.Id) as PlanetSystemVisualization;
        Notifications.PushRed(Loc.get("Battle_lost_in") + " " + viz.myPlanetSystem.name, viz);
    }

    void HandleGameplayEventFleetLost(PlanetSystem system)
    {
        var viz = Visualization.GetById<PlanetSystemVisualization>(system.Id) as PlanetSystemVisualization;
        GameplayEvents.TriggerEvent(viz, Loc.get("fleet_lost"));
    }

    void HandleGameplayEventStationDestroyed(PlanetSystem system)
    {
        var viz = Visualization.GetById<PlanetSystemVisualization>(system.Id) as PlanetSystemVisualization;
        GameplayEvents.TriggerEvent(viz, Loc.get("station_destroyed"));
    }

    void HandleGameplayEventShieldDestroyed(PlanetSystem system)
    {
        var viz = Visualization.GetById<PlanetSystemVisualization>(system.Id) as PlanetSystemVisualization;
        GameplayEvents.TriggerEvent(viz, Loc.get("shield_destroyed"));
    }

    /// <summary>
    /// Mission handlers forward goals and objectives to the objectives UI and the tutorial popup.
    /// </summary>
    void HandleNewMissionGoal(MissionGoal newGoal)
    {
        ObjectivesUI.Set(newGoal);
    }

    void HandleNewTutorialGoal(MissionGoal newGoal)
    {
        TutorialPopup.ShowPopup(newGoal);
    }

    void HandleAddOptionalObjective(OptionalObjective newObjective)
    {
        ObjectivesUI.AddOptional(newObjective);
    }

    void HandleTutorialGoalFinished(MissionGoal finishedGoal)
    {
        TutorialPopup.HidePopup();
    }

    /// <summary>
    /// Both a won and a failed mission clear the objectives list in the same way.
    /// </summary>
    void HandleMissionAccomplished()
    {
        ObjectivesUI.Clear();
    }

    void HandleMissionFailed()
    {
        ObjectivesUI.Clear();
    }
}

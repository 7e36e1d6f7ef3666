/*
 * Shows hover tooltips for Unity immediate-mode GUI controls by finding static methods marked with
 * TooltipExportAttribute through reflection and calling them by a 64-bit hash of their name. At
 * Awake, each public static method in this assembly that carries the attribute is indexed as one
 * of two kinds. A text provider returns a string, which is drawn in a box near the cursor. A
 * custom-drawn provider draws itself and returns its own size. GUI code wraps a control in
 * OnGUI_TooltipListener; on a Repaint where that control set GUI.tooltip, the method name and
 * arguments are stored on the single instance, and this component's own Repaint then invokes the
 * provider, keeps the tooltip on screen and clears the request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using UnityEngine;

public class TooltipSystem : MonoBehaviour
{
    /// <summary>
    /// Text providers keyed by id, which is the hash of the method name or the attribute's nonzero
    /// Id; each returns the tooltip string.
    /// </summary>
    private Dictionary<ulong, MethodInfo> _textProviders;
    /// <summary>
    /// Custom-drawn providers under the same id scheme; each draws at GuiPositionForCustomTooltip
    /// and returns the size it needs as a Vector2.
    /// </summary>
    private Dictionary<ulong, MethodInfo> _customDrawnExports;
    /// <summary>
    /// Holds every registered id, true for a text provider and false for a custom-drawn one, so
    /// OnGUI knows which table to search.
    /// </summary>
    private Dictionary<ulong, bool> _eventDictionary;

    /// <summary>
    /// Method name of the pending request, set by a listener and cleared once OnGUI serves it; null
    /// or empty means no control reported a hover.
    /// </summary>
    private string eventKey;
    /// <summary>
    /// Hash of eventKey, computed by the listener and used as the lookup id.
    /// </summary>
    private ulong methodId;
    /// <summary>
    /// Arguments handed to the provider through MethodInfo.Invoke; their count and types must match
    /// the provider's parameters or the call throws.
    /// </summary>
    private object[] methodArgs;

#pragma warning disable 649
    /// <summary>
    /// Serialized field that is not assigned in code; Awake reads three named styles from it, so it
    /// must be set before Awake runs.
    /// </summary>
    public GUISkin tooltipSkin;
#pragma warning restore 649

    /// <summary>
    /// Last TooltipSystem to run Awake; the static listeners and providers read and write state
    /// through it, so they need Awake to have run first.
    /// </summary>
    private static TooltipSystem instance;
    /// <summary>
    /// Tooltip text attached to the invisible box in the Rect listener; only its being non-empty
    /// matters, because that is what makes GUI.tooltip non-empty on hover.
    /// </summary>
    public static string GuiTooltip = "t";

    /// <summary>
    /// Size returned by the previous custom-drawn call, read by providers to size their background
    /// box.
    /// </summary>
    private static Vector2 GuiSizeForCustomTooltip
    {
        get { return instance._customTooltipSize; }
    }

    /// <summary>
    /// A zero size marks the measuring pass, where providers compute their size without drawing;
    /// the size they return makes the following passes draw.
    /// </summary>
    private static bool IsLayoutPass
    {
        get { return instance._customTooltipSize == Vector2.zero; }
    }

    /// <summary>
    /// Size returned by the last custom-drawn provider call; reset to zero when no request is
    /// pending, so the next hover measures again.
    /// </summary>
    private Vector2 _customTooltipSize;

    private static Vector3 GuiPositionForCustomTooltip
    {
        get { return instance._guiPositionForCustomDrawnTooltips; }
    }

    /// <summary>
    /// Styles taken from tooltipSkin in Awake; static so the static provider methods can reach
    /// them.
    /// </summary>
    private static GUIStyle tooltipTextStyle;
    private static GUIStyle tooltipBgStyle;
    private static GUIStyle dummyStyle;
    private static GUIStyle commandPointsText;
    private static GUIStyle whiteBox;
    private static GUIStyle playerRank;
    /// <summary>
    /// Top-left corner where a custom-drawn provider draws, already offset from the cursor and
    /// pulled inside the screen edges.
    /// </summary>
    private Vector3 _guiPositionForCustomDrawnTooltips;
    /// <summary>
    /// Gap in GUI pixels between the cursor and the tooltip's corner.
    /// </summary>
    private Vector2 tooltipCursorOffset = new Vector2(15, 15);

    /// <summary>
    /// Fills the three lookup tables by scanning each type for public static methods with
    /// TooltipExportAttribute, reading only the first attribute found. Dictionary.Add throws on a
    /// repeated id, so two exported methods sharing a name, or an explicit Id equal to another id,
    /// stop the scan with an ArgumentException.
    /// </summary>
    public void InitializeTypes()
    {
        _textProviders = new Dictionary<ulong, MethodInfo>();
        _customDrawnExports = new Dictionary<ulong, MethodInfo>();
        _eventDictionary = new Dictionary<ulong, bool>();
        // Only the assembly that contains TooltipSystem is scanned; exports in other assemblies
        // are not registered.
        var assembly = Assembly.GetAssembly(GetType());
        foreach (var type in assembly.GetTypes())
            foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public))
            {
                var attributes = method.GetCustomAttributes(typeof (TooltipExportAttribute), false);
                if (attributes == null || attributes.Length == 0)
                    continue;
                // The default id is the hash of the bare method name, so the declaring type plays
                // no part in the lookup.
                var id = Utilities.Hash64bit(method.Name);
                TooltipExportAttribute tooltipExport = attributes[0] as TooltipExportAttribute;
                // A nonzero Id from the attribute replaces the name hash; zero means no Id was
                // given.
                if (tooltipExport.Id != 0UL)
                    id = tooltipExport.Id;
                if (tooltipExport.IsCustomDrawn)
                {
                    _customDrawnExports.Add(id, method);
                    _eventDictionary.Add(id, false);
                }
                else
                {
                    _textProviders.Add(id, method);
                    _eventDictionary.Add(id, true);
                }
            }
    }

    void Awake()
    {
        // Set before InitializeTypes and the style lookups so the static members work as soon as
        // Awake finishes.
        instance = this;
        InitializeTypes();
        tooltipTextStyle = tooltipSkin.GetStyle("Tooltip: Text");
        tooltipBgStyle = tooltipSkin.GetStyle("Tooltip: Background");
        dummyStyle = tooltipSkin.GetStyle("Tooltip: Dummy");
    }

    void Update()
    {
    }

    void OnGUI()
    {
        // A lower depth puts this GUI above OnGUI scripts with a higher depth, so the tooltip
        // covers the controls it describes.
        GUI.depth = -70;

        // Work happens only on Repaint; Layout and input events pass through untouched.
        if (Event.current.type == EventType.Repaint)
        {
            // Cursor position, passed through Utilities.ScreenToGuiPosition, from which the
            // tooltip is placed.
            Vector3 guiMousePos = Utilities.ScreenToGuiPosition(Input.mousePosition);
            // A request is pending only if a listener stored a method name since the last one was
            // served; otherwise the custom size is reset.
            if (!string.IsNullOrEmpty(eventKey))
            {
                // An id not registered at start-up is logged as an error, and the request is still
                // cleared below.
                if (_eventDictionary.ContainsKey(methodId))
                {
                    if (_eventDictionary[methodId])
                    {
                        // Filtering by key yields 1 match when the id exists and 0 otherwise; any
                        // count other than 1 logs an error.
                        var methods =
                            _textProviders.Where(m => m.Key == methodId).Select(m => m.Value);
                        if (methods.Count() == 1)
                        {
                            MethodInfo method = methods.First();
                            // The target is null because providers are static; a provider that
                            // returns null or an empty string shows no tooltip for this request.
                            string displayString = method.Invoke(null, methodArgs) as string;

                            if (!string.IsNullOrEmpty(displayString))
                            {
                                // Size of the unwrapped string in the text style; text containing
                                // \n gives a taller box.
                                float width = tooltipTextStyle.CalcSize(new GUIContent(displayString)).x;
                                float height = tooltipTextStyle.CalcSize(new GUIContent(displayString)).y;

                                // Pulls the tooltip back inside the right edge. Example:
                                // Screen.width 1920, cursor x 1800, text width 200 gives
                                // 1800+15+200 = 2015 > 1920, so x becomes 1920-200-15-10 = 1695,
                                // and the box drawn at 1710 with width 210 ends at 1920.
                                if (guiMousePos.x + tooltipCursorOffset.x + width > Screen.width)
                                {
                                    guiMousePos.x = Screen.width - width - tooltipCursorOffset.x - 10;
                                }

                                // The same clamp for the bottom edge, using the height.
                                if (guiMousePos.y + tooltipCursorOffset.y + height > Screen.height)
                                {
                                    guiMousePos.y = Screen.height - height - tooltipCursorOffset.y - 10;
                                }

                                // The background box is 10 pixels larger than the text in each
                                // direction and the label is inset by 5, leaving a 5-pixel border.
                                GUI.Box(new Rect(guiMousePos.x + tooltipCursorOffset.x, guiMousePos.y + tooltipCursorOffset.x,
                                    width + 10, height + 10), displayString,
                                    tooltipBgStyle);
                                GUI.Label(new Rect(guiMousePos.x + 5 + tooltipCursorOffset.x, guiMousePos.y + 5 + tooltipCursorOffset.x,
                                    width + 000, height), displayString,
                                    tooltipTextStyle);
                            }
                        }
                        else
                            Debug.LogError("Tooltip method " + eventKey + " not found!");
                    }
                    else
                    {
                        // Custom-drawn branch: the provider is called on every Repaint while the
                        // request lasts, using the size it returned on the previous call.
                        var methods =
                            _customDrawnExports.Where(m => m.Key == methodId).Select(m => m.Value);
                        if (methods.Count() == 1)
                        {
                            MethodInfo method = methods.First();

                                // On the first hover this size is zero, so the edge clamping only
                                // uses the real size once a measured size exists.
                                float width = _customTooltipSize.x;
                                float height = _customTooltipSize.y;

                                if (guiMousePos.x + tooltipCursorOffset.x + width > Screen.width)
                                {
                                    guiMousePos.x = Screen.width - width - tooltipCursorOffset.x - 10;
                                }

                                if (guiMousePos.y + tooltipCursorOffset.y + height > Screen.height)
                                {
                                    guiMousePos.y = Screen.height - height - tooltipCursorOffset.y - 10;
                                }

                                // Stored before the call because the provider reads its draw
                                // position back through GuiPositionForCustomTooltip.
                                _guiPositionForCustomDrawnTooltips = guiMousePos + tooltipCursorOffset.AsVector3();

                                // The returned size is used on the next pass; a provider that
                                // returns Vector2.zero keeps every pass a measuring pass, so
                                // nothing is drawn.
                                _customTooltipSize = (Vector2) method.Invoke(null, methodArgs);
                        }
                        else
                            Debug.LogError("Tooltip method " + eventKey + " not found!");
                    }
                }
                else
                    Debug.LogError("Tooltip method " + eventKey + " not found!");
                // Clearing consumes the request, so a tooltip stays visible only while a listener
                // reports the hover again on each Repaint.
                eventKey = null;
                methodId = 0UL;
            }
            else
            {
                // With no request this Repaint, the measured size is dropped so the next custom
                // tooltip starts with a measuring pass.
                _customTooltipSize = Vector2.zero;
            }
        }
    }

    /// <summary>
    /// Wraps any GUI drawing. On Repaint it clears GUI.tooltip, lets guiAction draw the controls,
    /// and if one of them set a tooltip because the cursor is over it, queues the named provider
    /// and its arguments on the instance. Only the method name reaches the lookup, hashed here, so
    /// an export registered under an explicit attribute Id is found only if that Id equals this
    /// hash.
    /// </summary>
    public static void OnGUI_TooltipListener(Action guiAction, string methodName, params object[] parameters)
    {
        // Clearing first keeps a tooltip left over from earlier controls from triggering this
        // listener.
        if (Event.current.type == EventType.Repaint)
            GUI.tooltip = string.Empty;
        guiAction();
        if (Event.current.type == EventType.Repaint)
        {
            // A mouse position of exactly zero is skipped as if no cursor were present.
            if (Event.current.mousePosition != Vector2.zero)
                if (!string.IsNullOrEmpty(GUI.tooltip))
                {
                    // A later listener in the same Repaint overwrites these fields, so the last
                    // hovered control wins.
                    instance.methodId = Utilities.Hash64bit(methodName);
                    instance.methodArgs = parameters;
                    instance.eventKey = methodName;
                }
        }
    }

    /// <summary>
    /// Same as the Action overload, but draws an invisible box over rect whose tooltip is
    /// GuiTooltip, so hovering over the area is what sets GUI.tooltip.
    /// </summary>
    public static void OnGUI_TooltipListener(Rect rect, string methodName, params object[] parameters)
    {
        if (Event.current.type == EventType.Repaint)
            GUI.tooltip = string.Empty;
        // The empty content with a tooltip string attaches only the hover text, drawn in the
        // skin's "Tooltip: Dummy" style.
        GUI.Box(rect, new GUIContent(string.Empty, GuiTooltip), dummyStyle);
        if (Event.current.type == EventType.Repaint)
        {
            if (Event.current.mousePosition != Vector2.zero)
                if (!string.IsNullOrEmpty(GUI.tooltip))
                {
                    instance.methodId = Utilities.Hash64bit(methodName);
                    instance.methodArgs = parameters;
                    instance.eventKey = methodName;
                }
        }
    }

    #region Tooltip message provider

    /// <summary>
    /// Deployment tooltip that appears only when all four conditions hold; otherwise the empty
    /// string makes OnGUI draw nothing. The text puts the product name, a localized cost line and a
    /// click hint on three lines.
    /// </summary>
    [TooltipExport]
    public static string CommandProduce(
        ProductionTask.ProductionType type,
        bool queueReady,
        bool hasSpace,
        bool notOnQueue,
        bool notASpectator)
    {
        bool productionEnabled = queueReady && hasSpace && notOnQueue && notASpectator;
        string productName = GalaxyAtWarRules.GetProductName(type);
        if (productionEnabled)
            return string.Format("{0}\n" + Loc.get("cost") + " {1}\n(" + Loc.get("click_to_start_deployment") + ")",
                productName, GalaxyAtWarRules.GetResourceCost(type));
        return string.Empty;
    }

    /// <summary>
    /// Fleet variant with only the queue and spectator checks and the same three-line text.
    /// </summary>
    [TooltipExport]
    public static string CommandProduceFleet(
        ProductionTask.ProductionType type,
        bool queueReady,
        bool notSpectator)
    {
        bool productionEnabled = queueReady && notSpectator;
        string productName = GalaxyAtWarRules.GetProductName(type);
        if (productionEnabled)
            return string.Format("{0}\n" + Loc.get("cost") + " {1}\n(" + Loc.get("click_to_start_deployment") + ")",
                productName, GalaxyAtWarRules.GetResourceCost(type));
        return string.Empty;
    }

    /// <summary>
    /// Chooses the text by order type; an unknown type returns an empty string, which shows no
    /// tooltip.
    /// </summary>
    [TooltipExport]
    public static string CommandFleetGroupOrder(PlanetSystem system, string orderType)
    {
        switch (orderType)
        {
            case "UNLOAD":
                return Loc.get("click_to_unload_ground_troops_in") + " " + system.name;
            case "ABANDON":
                return Loc.get("click_to_withdraw_fleets_and_end_the_siege");
            case "RETREAT":
                return Loc.get("click_to_start_withdrawal_from_the_battle") + " \n "
                       + Loc.get("it_will_take") + GalaxyAtWarRules.BattleWithdrawDuration
                       + Loc.get("secs_for_your_fleets_to_jump_out");
            case "INVADE":

                int selectedInvadingFleetsCount = 0;
                int allInvadingFleetCount = 0;
                // The local player's fleet group in this system; the power of each fleet is its
                // Condition plus its Rank.
                FleetGroup fleetGroup = system.fleetGroups[GalaxyAtWarClient.LocalHumanActorID];

                int selectedInvadingFleetPower = 0;
                int allInvadingFleetPower = 0;

                foreach (int fleetId in fleetGroup.Fleets)
                {
                    Fleet fleet = GalaxyAtWarObject.GetById<Fleet>(fleetId);
                    if (fleet.FleetType == EFleetType.Invasion)
                    {
                        if (GalaxyAtWarTacticalView.IsFleetSelected(fleet))
                        {
                            selectedInvadingFleetsCount++;
                            selectedInvadingFleetPower += fleet.Condition + fleet.Rank;
                        }
                        allInvadingFleetCount++;
                        allInvadingFleetPower += fleet.Condition + fleet.Rank;
                    }
                }

                // With no invasion fleet selected, the count and power fall back to all invasion
                // fleets in the group.
                if (selectedInvadingFleetsCount == 0)
                {
                    selectedInvadingFleetsCount = allInvadingFleetCount;
                    selectedInvadingFleetPower = allInvadingFleetPower;
                }

                int allArmyPower = 0;

                foreach (int armyId in system.armies)
                {
                    Army army = GalaxyAtWarObject.GetById<Army>(armyId);
                    allArmyPower += army.Condition + army.Rank;
                }

                // Success chance from 0 to 1: the power surplus over the defending armies, capped
                // at 100, divided by army power. Example: selected power 150 against armies of 100
                // gives (150-100)/100 = 0.5, shown as 50; 400 against 100 caps the surplus at 100,
                // giving 1. No armies gives 1, and a surplus of zero or less gives 0.
                float invadingForce = allArmyPower == 0 ? 1f : Mathf.Clamp01((float) (Mathf.Clamp(selectedInvadingFleetPower - allArmyPower, 0, 100))/allArmyPower);

                // The localized format takes the system name, the fleet count, the singular or
                // plural word and the percentage.
                return string.Format(Loc.get("click_to_invade")
                                     + "\n " + Loc.get("success_chance"), system.name,
                    selectedInvadingFleetsCount,
                    selectedInvadingFleetsCount > 1 ? Loc.get("fleets") : Loc.get("fleet"), invadingForce*100);
            case "SIEGE":

                // Same selection fallback as INVADE, but counting only siege fleets and with no
                // power figure.
                int selectedeSiegingFleetsCount = 0;
                int allSiegingFleetCount = 0;
                FleetGroup fleetGroup2 = system.fleetGroups[GalaxyAtWarClient.LocalHumanActorID];
                foreach (int fleetId in fleetGroup2.Fleets)
                {
                    Fleet fleet = GalaxyAtWarObject.GetById<Fleet>(fleetId);
                    if (fleet.FleetType == EFleetType.Siege)
                    {
                        if (GalaxyAtWarTacticalView.IsFleetSelected(fleet))
                            selectedeSiegingFleetsCount++;
                        allSiegingFleetCount++;
                    }
                }

                if (selectedeSiegingFleetsCount == 0)
                {
                    selectedeSiegingFleetsCount = allSiegingFleetCount;
                }

                return string.Format(Loc.get("click_to_begin_siege_of_with_siege"), system.name,
                    selectedeSiegingFleetsCount,
                    selectedeSiegingFleetsCount > 1 ? Loc.get("fleets") : Loc.get("fleet"));
            default:
                return string.Empty;
        }
    }

    [TooltipExport]
    public static string CommandDequeue(PlanetSystem system, int index)
    {
        // An index past the end of the queue returns null, so no tooltip shows for an empty slot.
        if (index >= system.productionQueue.Count)
            return null;
        ProductionTask productionTask = system.productionQueue[index];
        if (index < system.productionQueue.Count)
            return
                GalaxyAtWarRules.GetProductName((ProductionTask.ProductionType) productionTask.productionType) +
                "\n" + Loc.get("click_to_remove_from_queue");
        return null;
    }

    [TooltipExport]
    public static string CommandCancelProduction(PlanetSystem system)
    {
        // Null when nothing is being produced, which suppresses the tooltip.
        if (system.currentProductionTask == null)
            return null;
        ProductionTask productionTask = system.currentProductionTask;
        return
            GalaxyAtWarRules.GetProductName((ProductionTask.ProductionType) productionTask.productionType) +
            "\n" + Loc.get("click_to_abort_production");
    }

    /// <summary>
    /// Labels a defence slot only when the defence exists: a non-null object for armies and fleet
    /// groups, and the system flags for the station and the shield. Any other type gives null.
    /// </summary>
    [TooltipExport]
    public static string ViewDefences(string type, PlanetSystem system, GalaxyAtWarObject defenceObject)
    {
        switch (type)
        {
            case "Army":
                if (defenceObject == null)
                    return null;
                return Loc.get("ground_troops");

            case "BattleStation":
                if (!system.hasBattleStation)
                    return null;
                return string.Format(Loc.get("battle_station"));

            case "KineticShield":
                if (!system.hasKineticShield)
                    return null;
                return string.Format(Loc.get("kinetic_shield"));

            case "FleetGroup":
                if (defenceObject == null)
                    return null;
                return Loc.get("fleet_group_stationed_in_system");

            default:
                return null;
        }
    }

    [TooltipExport]
    public static string ViewFleetInFleetGroup(Fleet fleet)
    {
        // Type name, localized condition and rank lines, then a select or deselect hint only for
        // fleets owned by the local player.
        string result = GalaxyAtWarRules.GetFleetTypeName(fleet.FleetType, false);
        result += string.Format("\n" + Loc.get("condition"), fleet.Condition, fleet.ConditionMax);
        result += string.Format("\n" + Loc.get("rank"), fleet.Rank);
        if (fleet.OwnerId == GalaxyAtWarClient.LocalHumanActorID)
        {
            if (GalaxyAtWarTacticalView.IsFleetSelected(fleet))
                result += "\n" + Loc.get("click_to_deselect");
            else
                result += "\n" + Loc.get("click_to_select");
        }
        return result;
    }

    [TooltipExport]
    public static string ViewFleetInRepairYard(Fleet fleet)
    {
        string result = GalaxyAtWarRules.GetFleetTypeName(fleet.FleetType, false);
        // These two lines use fixed English format strings rather than Loc entries.
        result += string.Format("\nCondition: {0}/{1}", fleet.Condition, fleet.ConditionMax);
        result += string.Format("\nRank: {0}", fleet.Rank);
        return result;
    }

    [TooltipExport]
    public static string ViewFleetInBattle(Fleet fleet, FleetBattle battle)
    {
        string result = GalaxyAtWarRules.GetFleetTypeName(fleet.FleetType, false);
        result += string.Format("\n" + Loc.get("condition"), fleet.Condition, fleet.ConditionMax);
        result += string.Format("\n" + Loc.get("rank"), fleet.Rank);
        // The status checks run in order, so a fleet with a withdraw counter in this battle reads
        // as retreating even at zero condition.
        if (battle.withdrawCounters.ContainsKey(fleet.Id))
            result += "\n" + Loc.get("status_retreating");
        else if (fleet.Condition == 0)
            result += "\n" + Loc.get("status_destroyed");
        else
            result += "\n" + Loc.get("status_fighting");
        return result;
    }

    [TooltipExport]
    public static string ViewBattleStationInBattle(PlanetSystem system, FleetBattle battle)
    {
        // Condition shows current hit points against the rules' maximum; zero hit points reads as
        // destroyed.
        string result = Loc.get("battle_station");
        result += string.Format("\n" + Loc.get("condition"), system.battleStationHitPoints,
            GalaxyAtWarRules.PlanetSystemBattleStationHitPoints);
        if (system.battleStationHitPoints == 0)
            result += "\n" + Loc.get("status_destroyed");
        else
            result += "\n" + Loc.get("status_operational");
        return result;
    }

    [TooltipExport]
    public static string ViewKineticShieldsInBattle(PlanetSystem system, FleetBattle battle)
    {
        string result = Loc.get("kinetic_shield");
        result += string.Format("\n" + Loc.get("condition"), system.kineticShieldsHitPoints,
            GalaxyAtWarRules.PlanetSystemKineticShieldsHitPoints);
        if (system.kineticShieldsHitPoints == 0)
            result += "\n" + Loc.get("status_destroyed");
        else
            result += "\n" + Loc.get("status_operational");
        return result;
    }

    [TooltipExport]
    public static string ViewFleetInSiege(Fleet fleet)
    {
        string result = GalaxyAtWarRules.GetFleetTypeName(fleet.FleetType, false);
        result += string.Format("\n" + Loc.get("condition"), fleet.Condition, fleet.ConditionMax);
        result += string.Format("\n" + Loc.get("rank"), fleet.Rank);
        // Charge progress is multiplied by 100 for the percentage slot of the localized format.
        result += string.Format("\n" + Loc.get("status_besieging"), fleet.GetChargeLevelProgress(true)*100);
        return result;
    }

    [TooltipExport]
    public static string ViewArmyInInvasion(Army army)
    {
        string result = Loc.get("ground_troops");
        result += string.Format("\n" + Loc.get("condition"), army.Condition, army.ConditionMax);
        result += string.Format("\n" + Loc.get("rank"), army.Rank);
        if (army.Condition == 0)
            result += "\n" + Loc.get("status_destroyed");
        else
            result += "\n" + Loc.get("status_fighting");
        return result;
    }

    /// <summary>
    /// Custom-drawn summary of the local player's fleet limit: a title, one signed row for each
    /// nonzero source or use, a divider, the remaining points, and an efficiency line. Every draw
    /// call is skipped on the measuring pass, but the widths and the running top are computed
    /// either way, so the returned size matches the area a drawing pass covers.
    /// </summary>
    [TooltipExport(true)]
    public static Vector2 ViewCommandPoints()
    {
        // Spectators get a zero size, which keeps OnGUI in measuring passes and so shows nothing.
        if (GalaxyAtWarClient.IsSpectator) return Vector2.zero;

        Vector3 screenPos = GuiPositionForCustomTooltip;

        // Fetched from the visualizer's skin on first use and then shared by all custom-drawn
        // tooltips.
        if (commandPointsText == null)
            commandPointsText = GalaxyAtWarVisualizator.Skin.GetStyle("Tooltip: CommandPoints Text");

        // On the measuring pass width starts at zero; it only grows through Mathf.Max below, so it
        // settles on the widest row.
        bool layoutPass = IsLayoutPass;
        float width = GuiSizeForCustomTooltip.x;
        float height = GuiSizeForCustomTooltip.y;

        float margin = 10;

        int titleSize = 12;
        int numberSize = 15;
        int descSize = 11;
        int verticalOffset = numberSize + 3;

        if (!layoutPass)
            GUI.Box(new Rect(screenPos.x, screenPos.y, width, height), string.Empty, tooltipBgStyle);

        float left = screenPos.x + margin;
        float top = screenPos.y;

        commandPointsText.fontSize = titleSize;
        commandPointsText.alignment = TextAnchor.MiddleCenter;

        if (!layoutPass)
            GUI.Label(new Rect(screenPos.x, top, width, 25), Loc.get("fleet_limit_summary"), commandPointsText);
        top += 25;

        commandPointsText.alignment = TextAnchor.MiddleLeft;

        // Draws one row, in the positive color with a plus sign for gains or in the negative color
        // for uses, and returns the height it takes; the closure widens width to fit the
        // description.
        Func<int, string, float, float> drawRow =
                    (val, desc, _top) =>
                    {
                        // Zero values take no space, so missing sources leave no gaps.
                        if (val == 0) return 0;

                        string plus = "+";
                        GUI.color = GalaxyAtWarVisualizator.Color_Positive;
                        if (val < 0)
                        {
                            GUI.color = GalaxyAtWarVisualizator.Color_Negative;
                            plus = String.Empty;
                        }

                        commandPointsText.fontSize = numberSize;

                        if (!layoutPass)
                            GUI.Label(new Rect(left, _top, 50, 25), string.Format("{0}{1}", plus, val),
                                commandPointsText);

                        commandPointsText.fontSize = descSize;
                        GUI.color = Color.white;

                        if (!layoutPass)
                            GUI.Label(new Rect(left + 40, _top, width, 25), desc, commandPointsText);

                        // Example: a 100-pixel description makes width at least 50+10+100 = 160.
                        width = Mathf.Max(50 + margin + commandPointsText.CalcSize(new GUIContent(desc)).x, width);

                        return verticalOffset;
                    }
            ;

        top += drawRow(GalaxyAtWarRules.ActorBaseCommandPoints, Loc.get("base_limit"), top);

        top += drawRow(GalaxyAtWarClient.LocalHumanActor.CommandPointsProvidedByPlanets, Loc.get("from_planets"), top);

        // Uses are negated so they appear as negative rows in the negative color.
        top += drawRow(-GalaxyAtWarClient.LocalHumanActor.GetCommandPointsFleetUsageByType(EFleetType.Battle),
            Loc.get("from_battle_fleets"),
            top);

        top += drawRow(-GalaxyAtWarClient.LocalHumanActor.GetCommandPointsFleetUsageByType(EFleetType.Invasion),
            Loc.get("from_invasion_fleets"), top);

        top += drawRow(-GalaxyAtWarClient.LocalHumanActor.GetCommandPointsFleetUsageByType(EFleetType.Siege),
            Loc.get("from_siege_fleets"), top);

        top += drawRow(-GalaxyAtWarClient.LocalHumanActor.CommandPointsUsedByBattleStations,
            Loc.get("from_battle_stations"),
            top);

        top += drawRow(-GalaxyAtWarClient.LocalHumanActor.CommandPointsUsedByKineticShields,
            Loc.get("from_kinetic_shields"),
            top);


        // 10 pixels of space, a 1-pixel divider, then 5 more pixels before the remaining total.
        top += 10;

        GUI.DrawTexture(new Rect(left, top, width - 20, 1), GalaxyAtWarVisualizator.Instance.whitePixel);

        top += 5;

        commandPointsText.fontSize = numberSize;

        // Remaining points are total minus usage; zero shows in the positive color without a plus,
        // and a negative value shows in the negative color.
        int remCommandPoints = GalaxyAtWarClient.LocalHumanActor.CommandPoints -
                               GalaxyAtWarClient.LocalHumanActor.CommandPointsUsage;

        if (remCommandPoints > 0)
        {
            GUI.color = GalaxyAtWarVisualizator.Color_Positive;
            if (!layoutPass)
                GUI.Label(new Rect(left, top, width, 25), string.Format("+{0}", remCommandPoints), commandPointsText);
        }
        else if (remCommandPoints == 0)
        {
            GUI.color = GalaxyAtWarVisualizator.Color_Positive;
            if (!layoutPass)
                GUI.Label(new Rect(left, top, width, 25), string.Format("{0}", remCommandPoints), commandPointsText);
        }
        else if (remCommandPoints < 0)
        {
            GUI.color = GalaxyAtWarVisualizator.Color_Negative;
            if (!layoutPass)
                GUI.Label(new Rect(left, top, width, 25), string.Format("{0}", remCommandPoints), commandPointsText);
        }

        commandPointsText.fontSize = descSize;
        GUI.color = Color.white;

        string remDesc = Loc.get("remaining_fleet_limit");
        if (!layoutPass)
            GUI.Label(new Rect(left + 30, top, width, 25), remDesc, commandPointsText);

        width = Mathf.Max(40 + margin + commandPointsText.CalcSize(new GUIContent(remDesc)).x, width);

        top += verticalOffset;

        top += 10;

        // A single message row with a fixed height of 25; it also widens width to fit the text
        // plus a margin on each side.
        Func<string, Color, float, float> drawTextRow =
            (text, color, _top) =>
            {
                commandPointsText.fontSize = descSize;
                GUI.color = color;

                if (!layoutPass)
                    GUI.Label(new Rect(left, _top, width, 25), text, commandPointsText);

                width = Mathf.Max(2*margin + commandPointsText.CalcSize(new GUIContent(text)).x, width);

                return 25;
            }
            ;

        // Efficiency bands are tested in order and only the first match adds a line: 0 means
        // collection has halted, values below 0.33, 0.66 and 1 give warnings in the negative
        // color, and values above two thirds of the maximum bonus give a line in the positive
        // color.
        if (GalaxyAtWarClient.LocalHumanActor.CommandPointsEfficiency == 0)
        {
            top += drawTextRow(Loc.get("pro_res_coll_halted"), GalaxyAtWarVisualizator.Color_Negative, top);
            top += 10;
        }
        else if (GalaxyAtWarClient.LocalHumanActor.CommandPointsEfficiency <
                 0.33f)
        {
            top += drawTextRow(Loc.get("pro_res_coll_speed_hr"), GalaxyAtWarVisualizator.Color_Negative, top);
            top += 10;
        }
        else if (GalaxyAtWarClient.LocalHumanActor.CommandPointsEfficiency <
                 0.66f)
        {
            top += drawTextRow(Loc.get("pro_res_coll_speed_mr"), GalaxyAtWarVisualizator.Color_Negative, top);
            top += 10;
        }
        else if (GalaxyAtWarClient.LocalHumanActor.CommandPointsEfficiency <
                 1f)
        {
            top += drawTextRow(Loc.get("pro_res_coll_speed_sr"), GalaxyAtWarVisualizator.Color_Negative, top);
            top += 10;
        }
        else if (
            GalaxyAtWarClient.LocalHumanActor.CommandPointsEfficiency >
            GalaxyAtWarRules.MaximumCommandPointsEfficiencyBonus*2/3)
        {
            top += drawTextRow(Loc.get("pro_res_coll_speed_i"), GalaxyAtWarVisualizator.Color_Positive, top);
            top += 10;
        }
        else if (
            GalaxyAtWarClient.LocalHumanActor.CommandPointsEfficiency >
            GalaxyAtWarRules.MaximumCommandPointsEfficiencyBonus*3)
        {
            top += drawTextRow(Loc.get("pro_res_coll_speed_si"), GalaxyAtWarVisualizator.Color_Positive, top);
            top += 10;
        }

        // The height is measured from the tooltip's top, so it excludes the screen offset.
        return new Vector2(width, top - screenPos.y);
    }

    /// <summary>
    /// Custom-drawn list of actors, each with a marker in its color, skipping null actors and any
    /// actor whose name equals the localized neutral systems label.
    /// </summary>
    [TooltipExport(true)]
    public static Vector2 ViewPlayersOnline()
    {
        if (GalaxyAtWarClient.IsSpectator)
            return Vector2.zero;

        Vector3 screenPos = GuiPositionForCustomTooltip;

        if (whiteBox == null)
            whiteBox = UIControl.Skin.GetStyle("MainMenu: Box White Cover");
        if (commandPointsText == null)
            commandPointsText = GalaxyAtWarVisualizator.Skin.GetStyle("Tooltip: CommandPoints Text");

        bool layoutPass = IsLayoutPass;
        float width = GuiSizeForCustomTooltip.x;
        float height = GuiSizeForCustomTooltip.y;

        float margin = 15;

        string header = string.Empty;

        int numberSize = 12;
        int titleSize = 15;
        int descSize = 11;
        int verticalOffset = titleSize + 3;

        if (!layoutPass)
            GUI.Box(new Rect(screenPos.x, screenPos.y, width, height), string.Empty, tooltipBgStyle);

        float left = screenPos.x + margin;
        float top = screenPos.y;

        // Draws the name in white and a small box in the actor's color to its left; it returns 15,
        // and the caller adds 5 after each row.
        Func<string, Color, float, float> drawRow =
            (text, color, _top) =>
            {
                commandPointsText.fontSize = descSize;
                GUI.color = Color.white;

                if (!layoutPass)
                {
                    GUI.Label(new Rect(left + 15, _top, width, 25), text, commandPointsText);

                    GUI.color = color;
                    GUI.Label(new Rect(left - 8, _top + 9, 10, 10), string.Empty, whiteBox);

                }
                width = Mathf.Max(20 + margin + commandPointsText.CalcSize(new GUIContent(text)).x, width);

                return 15;
            }
            ;


        // Filled in step with the loop index, so actors[i] is the actor for the i-th key; null
        // entries are kept to preserve that pairing.
        List<GalaxyAtWarActor> actors = new List<GalaxyAtWarActor>();
        actors.Clear();

        for (int i = 0; i < GalaxyAtWarClient.Instance.Actors.Keys.Count; i++)
        {
            actors.Add(GalaxyAtWarClient.Instance.GetActorById(
                GalaxyAtWarClient.Instance.Actors.Keys.ElementAt(i)));
            if (actors[i] != null && actors[i].Name != Loc.get("neutral_systems"))
            {
                top += drawRow(actors[i].Name, actors[i].MyColor, top);
                top += 5;
            }
        }
        // Removes the gap added after the last row.
        top -= 5;

        // An empty row placed at y -100, off the top of the screen; it adds 15 to the height and
        // sets a minimum width of 20 plus the margin.
        top += drawRow(string.Empty, Color.white, -100);

        return new Vector2(width, top - screenPos.y);
    }

    /// <summary>
    /// Custom-drawn two-column table: actor names in their colors, marked when defeated, then each
    /// actor's CommandPointsProvidedByPlanets in a second column.
    /// </summary>
    [TooltipExport(true)]
    public static Vector2 ViewPlanetCount()
    {
        Vector3 screenPos = GuiPositionForCustomTooltip;

        bool layoutPass = IsLayoutPass;
        float top = screenPos.y + 5;
        float left = screenPos.x + 5;
        float width = GuiSizeForCustomTooltip.x;
        float height = GuiSizeForCustomTooltip.y;

        if (commandPointsText == null)
            commandPointsText = GalaxyAtWarVisualizator.Skin.GetStyle("Tooltip: CommandPoints Text");

        if (!layoutPass)
            GUI.Box(new Rect(screenPos.x, screenPos.y, width, height), string.Empty, tooltipBgStyle);

        // The title is centered and the old alignment is restored afterwards, because this style
        // is shared with the other custom tooltips.
        var oldAlign = commandPointsText.alignment;
        commandPointsText.alignment = TextAnchor.MiddleCenter;
        if (!layoutPass)
            GUI.Label(new Rect(screenPos.x, top, width, 15), Loc.get("planets"), commandPointsText);

        top += 20;
        commandPointsText.alignment = oldAlign;

        float maxLength = 0;

        // Each name's width is measured on both passes, so maxLength is known before the second
        // column is placed.
        foreach (var keyVal in GalaxyAtWarClient.Instance.Actors)
        {
            GUI.color = keyVal.Value.MyColor;
            string desc = keyVal.Value.Name + (keyVal.Value.IsDefeated ? " (" + Loc.get("defeated") + ")" : string.Empty);
            float desclength = commandPointsText.CalcSize(new GUIContent(desc)).x;
            if (!layoutPass)
                GUI.Label(new Rect(left, top, desclength, 15), desc, commandPointsText);
            top += 15;

            maxLength = Mathf.Max(maxLength, desclength);
            GUI.color = Color.white;
        }

        // The second column restarts at the first row (5 padding plus the 20-pixel title) and
        // begins 15 pixels to the right of the widest name.
        top = screenPos.y + 25;
        left = screenPos.x + 5 + maxLength + 15;

        float distmaxLength = 0;

        foreach (var keyVal in GalaxyAtWarClient.Instance.Actors)
        {
            GUI.color = keyVal.Value.MyColor;
            float distlength = commandPointsText.CalcSize(new GUIContent(keyVal.Value.CommandPointsProvidedByPlanets.ToString())).x;
            if (!layoutPass)
                GUI.Label(new Rect(left, top, distlength, 15), keyVal.Value.CommandPointsProvidedByPlanets.ToString(), commandPointsText);
            top += 15;

            distmaxLength = Mathf.Max(distmaxLength, distlength);
            GUI.color = Color.white;
        }

        // The size spans both columns plus 5 pixels of padding. Example with two actors: the rows
        // end at y+25+30, so the height is 60.
        return new Vector2(left + distmaxLength + 5 - screenPos.x, top - screenPos.y + 5);
    }

    /// <summary>
    /// Same layout as ViewPlanetCount, showing each actor's CommandPointsFleetUsage.
    /// </summary>
    [TooltipExport(true)]
    public static Vector2 ViewFleetCount()
    {
        Vector3 screenPos = GuiPositionForCustomTooltip;

        bool layoutPass = IsLayoutPass;
        float top = screenPos.y + 5;
        float left = screenPos.x + 5;
        float width = GuiSizeForCustomTooltip.x;
        float height = GuiSizeForCustomTooltip.y;

        if (commandPointsText == null)
            commandPointsText = GalaxyAtWarVisualizator.Skin.GetStyle("Tooltip: CommandPoints Text");

        if (!layoutPass)
            GUI.Box(new Rect(screenPos.x, screenPos.y, width, height), string.Empty, tooltipBgStyle);

        var oldAlign = commandPointsText.alignment;
        commandPointsText.alignment = TextAnchor.MiddleCenter;
        if (!layoutPass)
            GUI.Label(new Rect(screenPos.x, top, width, 15), Loc.get("fleets"), commandPointsText);

        top += 20;
        commandPointsText.alignment = oldAlign;

        float maxLength = 0;

        foreach (var keyVal in GalaxyAtWarClient.Instance.Actors)
        {
            GUI.color = keyVal.Value.MyColor;
            string desc = keyVal.Value.Name + (keyVal.Value.IsDefeated ? " (" + Loc.get("defeated") + ")" : string.Empty);
            float desclength = commandPointsText.CalcSize(new GUIContent(desc)).x;
            if (!layoutPass)
                GUI.Label(new Rect(left, top, desclength, 15), desc, commandPointsText);
            top += 15;

            maxLength = Mathf.Max(maxLength, desclength);
            GUI.color = Color.white;
        }

        top = screenPos.y + 25;
        left = screenPos.x + 5 + maxLength + 15;

        float distmaxLength = 0;

        foreach (var keyVal in GalaxyAtWarClient.Instance.Actors)
        {
            GUI.color = keyVal.Value.MyColor;
            float distlength = commandPointsText.CalcSize(new GUIContent(keyVal.Value.CommandPointsFleetUsage.ToString())).x;
            if (!layoutPass)
                GUI.Label(new Rect(left, top, distlength, 15), keyVal.Value.CommandPointsFleetUsage.ToString(), commandPointsText);
            top += 15;

            distmaxLength = Mathf.Max(distmaxLength, distlength);
            GUI.color = Color.white;
        }

        return new Vector2(left + distmaxLength + 5 - screenPos.x, top - screenPos.y + 5);
    }

    /// <summary>
    /// Same layout again, showing each actor's DefenceCount.
    /// </summary>
    [TooltipExport(true)]
    public static Vector2 ViewDefenceCount()
    {
        Vector3 screenPos = GuiPositionForCustomTooltip;

        bool layoutPass = IsLayoutPass;
        float top = screenPos.y + 5;
        float left = screenPos.x + 5;
        float width = GuiSizeForCustomTooltip.x;
        float height = GuiSizeForCustomTooltip.y;

        if (commandPointsText == null)
            commandPointsText = GalaxyAtWarVisualizator.Skin.GetStyle("Tooltip: CommandPoints Text");

        if (!layoutPass)
            GUI.Box(new Rect(screenPos.x, screenPos.y, width, height), string.Empty, tooltipBgStyle);

        var oldAlign = commandPointsText.alignment;
        commandPointsText.alignment = TextAnchor.MiddleCenter;
        if (!layoutPass)
            GUI.Label(new Rect(screenPos.x, top, width, 15), Loc.get("defences"), commandPointsText);

        top += 20;
        commandPointsText.alignment = oldAlign;

        float maxLength = 0;

        foreach (var keyVal in GalaxyAtWarClient.Instance.Actors)
        {
            GUI.color = keyVal.Value.MyColor;
            string desc = keyVal.Value.Name + (keyVal.Value.IsDefeated ? " (" + Loc.get("defeated") + ")" : string.Empty);
            float desclength = commandPointsText.CalcSize(new GUIContent(desc)).x;
            if (!layoutPass)
                GUI.Label(new Rect(left, top, desclength, 15), desc, commandPointsText);
            top += 15;

            maxLength = Mathf.Max(maxLength, desclength);
            GUI.color = Color.white;
        }

        top = screenPos.y + 25;
        left = screenPos.x + 5 + maxLength + 15;

        float distmaxLength = 0;

        foreach (var keyVal in GalaxyAtWarClient.Instance.Actors)
        {
            GUI.color = keyVal.Value.MyColor;
            float distlength = commandPointsText.CalcSize(new GUIContent(keyVal.Value.DefenceCount.ToString())).x;
            if (!layoutPass)
                GUI.Label(new Rect(left, top, distlength, 15), keyVal.Value.DefenceCount.ToString(), commandPointsText);
            top += 15;

            distmaxLength = Mathf.Max(distmaxLength, distlength);
            GUI.color = Color.white;
        }

        return new Vector2(left + distmaxLength + 5 - screenPos.x, top - screenPos.y + 5);
    }

    /// <summary>
    /// The system argument is not read; only razed chooses the text.
    /// </summary>
    [TooltipExport]
    public static string ViewPlanetInSystem(bool razed, PlanetSystem system)
    {
        if (!razed)
            return Loc.get("inhabited_planet");
        else
            return Loc.get("razed_planet");
    }

    [TooltipExport]
    public static string ViewFleetGroupAttrition(FleetGroup fleetGroup)
    {
        // Attrition relative to the rules' maximum level, multiplied by 100 for the percentage
        // slot of the localized format.
        float attritionLevel = fleetGroup.attritionInfluence/GalaxyAtWarRules.FleetMaxAttritionLevel;
        return string.Format(Loc.get("attrition_rate_high_from_enemy_territory"), attritionLevel*100);
    }

    [TooltipExport]
    public static string ViewFleetGroupRepair(FleetGroup fleetGroup)
    {
        return string.Format(Loc.get("repairing_fleets"));
    }

    [TooltipExport]
    public static string ViewFleetGroupSpeedBonus(FleetGroup fleetGroup)
    {
        // The connection bonus is multiplied by 100 for the percentage slot of the localized
        // format.
        return string.Format(Loc.get("movement_speed_increased_from_friendly_territory"),
            fleetGroup.travelSpeedConnectionBonus*100);
    }

    /// <summary>
    /// The pin hints for the two window types differ only in their localized keys; pinned chooses
    /// the release text.
    /// </summary>
    [TooltipExport]
    public static string ViewFleetGroupPinWindow(bool pinned)
    {
        if (pinned)
            return Loc.get("click_to_release_fleet_group_window_position");
        else
            return Loc.get("click_to_lock_fleet_group_window_position");
    }

    [TooltipExport]
    public static string ViewPlanetSystemPinWindow(bool pinned)
    {
        if (pinned)
            return Loc.get("click_to_release_planet_system_window_position");
        else
            return Loc.get("click_to_lock_planet_system_window_position");
    }

    #endregion
}

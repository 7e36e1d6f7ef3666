/*
 * Global static debug switches that any code can read or set; every one starts false.
 */
using UnityEngine;

public class GalaxyAtWarDebug
{
    public static bool DisableFogOfWar;
    public static bool DebugShowQuadTree;
    public static bool ShowNetworkTrafficStats;
    public static bool ShowOwnership = false;
    public static bool DebugMissionBehaviors;

    /// <summary>
    /// Mission outcome switches; nothing here stops both being true together.
    /// </summary>
    public static bool AccomplishMission;
    public static bool FailMission;

    public static void RegisterElements()
    {
    }
}

using System.Collections.Generic;
using System.Linq;

// Achievement hooks of the game: each achievement is unlocked through the platform service once a session.
public static class CollectorAchievements
{
    public const int MultitaskingBattles = 3;
    public const int LandgrabSystemsCaptured = 10;
    public const int ScorchedEarthSystemsDestroyed = 5;
    public const int FortificatorDefencesBuilt = 10;
    public const int FullServiceHitPointsRepaired = 20;

    // The local actor's battles under way: battle id -> the number of its fleets when the battle started.
    public static Dictionary<int, int> battleFleetGroups = new Dictionary<int, int>();

    private static HashSet<PlatformServiceBase.AchivementType> unlocked = new HashSet<PlatformServiceBase.AchivementType>();

    // Holding at least half of the map's systems.
    public static void OnTick()
    {
        ActorId localId = GalaxyAtWarClient.LocalHumanActorID;
        if (localId == ActorId.Invalid || unlocked.Contains(PlatformServiceBase.AchivementType.TerritoryControl))
            return;

        List<PlanetSystem> systems = GalaxyAtWarCore.planetSystems;
        if (systems.Count > 0 && systems.Count(s => s.OwnerId == localId) * 2 >= systems.Count)
            Unlock(PlatformServiceBase.AchivementType.TerritoryControl);
    }

    // A fleet worn down to nothing by attrition in enemy territory.
    public static void OnBehindEnemyLines()
    {
        Unlock(PlatformServiceBase.AchivementType.BehindEnemyLines);
    }

    // Multitasking: fighting several battles at once. Flawless victory: the only one left in a battle, no fleet lost.
    public static void OnBattle(int battleId, bool started)
    {
        ActorId localId = GalaxyAtWarClient.LocalHumanActorID;
        FleetBattle battle = GalaxyAtWarObject.GetById<FleetBattle>(battleId);
        PlanetSystem system = GalaxyAtWarObject.GetById<PlanetSystem>(battle.systemId);
        FleetGroup fleetGroup;
        system.fleetGroups.TryGetValue(localId, out fleetGroup);

        if (started)
        {
            if (fleetGroup == null)
                return;

            battleFleetGroups[battleId] = fleetGroup.Fleets.Length;
            if (battleFleetGroups.Count >= MultitaskingBattles)
                Unlock(PlatformServiceBase.AchivementType.Multitasking);
        }
        else if (battleFleetGroups.ContainsKey(battleId))
        {
            if (fleetGroup != null && system.fleetGroups.Count == 1 && fleetGroup.Fleets.Length >= battleFleetGroups[battleId])
                Unlock(PlatformServiceBase.AchivementType.FlawlessVicotory);

            battleFleetGroups.Remove(battleId);
        }
    }

    // The end of a game, from the local actor's statistics.
    public static void OnFinish()
    {
        ActorId localId = GalaxyAtWarClient.LocalHumanActorID;
        if (localId != ActorId.Invalid)
        {
            GalaxyAtWarAnalytics analytics = GalaxyAtWarAnalytics.GetForActor(localId);

            if (analytics.PlanetSystemsCaptured >= LandgrabSystemsCaptured)
                Unlock(PlatformServiceBase.AchivementType.Landgrab);
            if (analytics.PlanetSystemsDestroyed >= ScorchedEarthSystemsDestroyed)
                Unlock(PlatformServiceBase.AchivementType.ScorchedEarth);
            if (analytics.BattleStationsBuilt + analytics.KineticShieldsBuilt >= FortificatorDefencesBuilt)
                Unlock(PlatformServiceBase.AchivementType.Fortificator);
            if (analytics.FleetHitPointsRepaired >= FullServiceHitPointsRepaired)
                Unlock(PlatformServiceBase.AchivementType.FullService);
            if (GalaxyAtWarClient.WinnerId == localId && analytics.PlanetSystemsLost == 0)
                Unlock(PlatformServiceBase.AchivementType.NotOneStepBack);
        }

        battleFleetGroups.Clear();
    }

    // Spectators earn nothing.
    private static void Unlock(PlatformServiceBase.AchivementType achievement)
    {
        if (GalaxyAtWarClient.LocalHumanActorID == ActorId.Invalid || SCServiceManager.Interface == null || !unlocked.Add(achievement))
            return;

        SCServiceManager.Interface.AchievementUnlock(achievement);
    }
}

using UnityEngine;

// Tuning of the game. Times are in seconds of GalaxyAtWarTimer; distances in map units (yEd coordinates x3, 400-700 a link).
public static class GalaxyAtWarRules
{
    #region Fleets and armies
    public const int BattleFleetMaximumCondition = 5;
    public const int InvasionFleetMaximumCondition = 3;
    public const int SiegeFleetMaximumCondition = 3;
    public const int ArmyMaximumCondition = 3;
    public const int FleetMaxRank = 5;
    public const float RankPromotionCooldown = 10f;

    public const float FleetGroupSpeed = 35f;
    public const float FleetFriendlyConnectionSpeedBonus = 1.5f;
    public const float FleetMaxAttritionLevel = 10f;
    public const float FleetSingleConditionRepairDuration = 5f;

    public static readonly string[][] FleetGeneratorSegments =
    {
        new string[] { "Alpha", "Beta", "Gamma", "Delta", "Epsilon", "Zeta", "Eta", "Theta", "Iota", "Kappa", "Lambda", "Sigma", "Omega" },
        new string[] { "Squadron", "Wing", "Flotilla", "Armada", "Lancers", "Vanguard", "Guard", "Legion" }
    };
    #endregion

    #region Combat
    public const float BattleFleetChargeLevelRequiredToShoot = 3f;
    public const float StandardFleetChargeLevelRequiredToShoot = 5f;
    public const float PlanetSystemBattleStationChargeLevelRequiredToShoot = 2f;
    public const float BattleFleetShotFlightDuration = 1f;
    public const float BattleFleetShotChargeLevelReductionOnHit = 0.5f;
    public const int BattleFleetAccuracyTestTreshold = 5;
    public const float BattleFinishingDuration = 5f;
    public const float BattleWithdrawDuration = 5f;

    public const float ArmyChargeLevelRequiredToShoot = 2.5f;
    public const float ArmyShotFlightDuration = 0.75f;
    public const float ArmyShotChargeLevelReductionOnHit = 0.5f;
    public const int ArmyAccuracyTestTreshold = 4;
    public const float PlanetInvasionFinishingDuration = 5f;

    public const float SiegeFleetChargeLevelRequiredToBombard = 3f;
    public const float SiegeFleetBombFlightDuration = 1.5f;
    public const int SiegeInfrastructureMaxCondition = 4;

    public static float GetChargeLevelBonusForRank(int rank)
    {
        return Mathf.Clamp(rank - 1, 0, FleetMaxRank - 1) * 0.1f;
    }
    #endregion

    #region Planet systems
    public const int PlanetSystemMaximumClassLevel = 5;
    public const int PlanetSystemBattleStationHitPoints = 10;
    public const int PlanetSystemKineticShieldsHitPoints = 6;
    public const float PlanetSystemBattleStationRepairDuration = 3f;
    public const float PlanetSystemKineticShieldsRepairDuration = 2f;
    public const int PlanetSystemExtractionLevel = 1;
    public const float PlanetSystemSingleExtractionDuration = 3f;
    public const int PlanetSystemProductionQueueMaxSize = 5;
    public const float PlanetSystemSingleFleetProductionDuration = 4f;
    public const float PlanetSystemSingleProductionDuration = 5f;
    public const float PlanetSystemSingleProductionExcessBonus = 1f;
    #endregion

    #region Logistics
    public const int TransportFleetCapacity = 3;
    public const float TransportFleetSpeed = 40f;
    public const float LogisticsPathFinding_SystemCasualityDuration = 30f;
    #endregion

    #region Command points
    public const int ActorBaseCommandPoints = 5;
    public const float MaximumCommandPointsEfficiencyBonus = 1.5f;

    // Spare points speed production, extraction and transports up to the maximum bonus; each point overused slows them by a fifth.
    public static float CalculateCommandPoints(int spare)
    {
        if (spare >= 0)
            return Mathf.Min(1f + spare * 0.05f, MaximumCommandPointsEfficiencyBonus);
        return Mathf.Max(0f, 1f + spare * 0.2f);
    }

    public static int GetCommandPointsCost(EFleetType type)
    {
        return 1;
    }

    public static int GetCommandPointsCost(ProductionTask.ProductionType type)
    {
        return commandPointsCosts[(int)type];
    }
    #endregion

    #region Production
    // Indexed by ProductionTask.ProductionType: battle, invasion and siege fleet, troops, battle station, kinetic shield.
    private static readonly int[] commandPointsCosts = { 1, 1, 1, 0, 2, 2 };
    private static readonly int[] resourceCosts = { 4, 3, 4, 2, 6, 5 };
    private static readonly string[] productNames = { "battle_fleet", "invasion_fleet", "siege_fleet", "troops", "battle_station", "kinetic_shield" };

    public static int GetResourceCost(ProductionTask.ProductionType type)
    {
        return resourceCosts[(int)type];
    }

    public static bool IsFleet(ProductionTask.ProductionType type)
    {
        return type <= ProductionTask.ProductionType.BuildSiegeFleet;
    }

    public static bool AreMultipleTypesPermittedOnQueue(ProductionTask.ProductionType type)
    {
        return type <= ProductionTask.ProductionType.RecruitTroops;
    }

    public static string GetProductName(ProductionTask.ProductionType type)
    {
        return Loc.get(productNames[(int)type]);
    }

    public static string GetFleetTypeName(EFleetType type, bool plural)
    {
        return Loc.get(type.ToString().ToLower() + (plural ? "_fleets" : "_fleet"));
    }
    #endregion
}

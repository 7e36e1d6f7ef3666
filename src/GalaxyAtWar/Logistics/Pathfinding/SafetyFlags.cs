using System;

// IsSystemSafeForActor tests the seven single bits; the other names are unions of them.
[Flags]
public enum SafetyFlags
{
    AvoidNothing = 0,
    AvoidEnemySystems = 1,
    AvoidBattles = 2,
    AvoidInvasions = 4,
    AvoidSieges = 8,
    AvoidFleets = 16,
    AvoidNeutralFleets = 32,
    AvoidDefences = 64,
    AvoidEverything = 127,

    AvoidSystemEvents = AvoidBattles | AvoidInvasions | AvoidSieges,
    AvoidBattleStations = AvoidDefences,
    AvoidKineticShields = AvoidDefences,
    AvoidEnemyFleets = AvoidFleets,
    AvoidMoving = AvoidFleets,
    AvoidSurveyors = AvoidNeutralFleets,
    AvoidIfNotOwner = AvoidEnemySystems,
    ConsiderTargetSafety = AvoidSystemEvents
}

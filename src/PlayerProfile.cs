using System;
using System.Collections;
using System.Reflection;

public class PlayerProfile
{
    public string Nick;
    public int MultiplayerRating = 1200; // the starting rating of the rank table
    public int PoolRank;
    public int IsGameDeletedTor02;

    public int MultiplayerGamesStarted;
    public int MultiplayerGamesWon;
    public int MultiplayerGamesLost;
    public int MultiplayerGamesSurrendered;
    public int MultiplayerGameDisconnects;

    public int MultiplayerDamageDealt;
    public int MultiplayerDamageReceived;
    public int MultiplayerResourcesDelivered;
    public int MultiplayerResourcesLost;
    public int MultiplayerFleetProduced;
    public int MultiplayerStationsProduced;
    public int MultiplayerFleetDestroyed;
    public int MultiplayerStationsLost;
    public int MultiplayerFleetsLost;
    public int MultiplayerShieldsProduced;
    public int MultiplayerShieldsLost;
    public int MultiplayerArmiesDestroyed;
    public int MultiplayerArmiesLost;
    public int MultiplayerSystemsCaptured;
    public int MultiplayerSystemsDestroyed;
    public int MultiplayerSystemsLost;

    // mission name -> optional objectives done
    private Hashtable finishedMissions = new Hashtable();

    public PlayerProfile()
    {
    }

    public PlayerProfile(string nick)
    {
        Nick = nick;
        IsGameDeletedTor02 = 1; // a new profile has nothing from before the tournament to reset
    }

    public bool IsMissionFinished(string missionName, out int optionalDone)
    {
        optionalDone = -1;
        if (!finishedMissions.Contains(missionName))
            return false;

        optionalDone = Convert.ToInt32(finishedMissions[missionName]);
        return true;
    }

    public bool SetMissionFinished(string missionName, int optionalDone)
    {
        int previous;
        if (IsMissionFinished(missionName, out previous) && previous >= optionalDone)
            return false;

        finishedMissions[missionName] = optionalDone;
        return true;
    }

    /// <summary>
    /// Folds the finished game's analytics of the local actor into the counters, as the summary screen adds them up.
    /// </summary>
    public void UpdateMultiplayerStats()
    {
        GalaxyAtWarAnalytics a = GalaxyAtWarAnalytics.GetForActor(GalaxyAtWarClient.LocalHumanActorID);

        MultiplayerDamageDealt += a.LandDamageDealt + a.SpaceDamageDealt;
        MultiplayerDamageReceived += a.LandDamageReceived + a.SpaceDamageReceived;
        MultiplayerResourcesDelivered += a.CreatedTransportFleets - a.LostTransportFleets;
        MultiplayerResourcesLost += a.LostTransportFleets;
        MultiplayerFleetProduced += a.CreatedBattleFleets + a.CreatedSiegeFleets + a.CreatedInvasionFleets;
        MultiplayerStationsProduced += a.BattleStationsBuilt;
        MultiplayerFleetDestroyed += a.DestroyedBattleFleets + a.DestroyedSiegeFleets + a.DestroyedInvasionFleets;
        MultiplayerStationsLost += a.BattleStationsLost;
        MultiplayerFleetsLost += a.LostBattleFleets + a.LostSiegeFleets + a.LostInvasionFleets;
        MultiplayerShieldsProduced += a.KineticShieldsBuilt;
        MultiplayerShieldsLost += a.KineticShieldsLost;
        MultiplayerArmiesDestroyed += a.ArmiesDestroyed;
        MultiplayerArmiesLost += a.ArmiesLost;
        MultiplayerSystemsCaptured += a.PlanetSystemsCaptured;
        MultiplayerSystemsDestroyed += a.PlanetSystemsDestroyed;
        MultiplayerSystemsLost += a.PlanetSystemsLost;
    }

    public void UpdateIsGameDeleted()
    {
        IsGameDeletedTor02 = 1;
        ProfilesManager.SaveProfiles();
    }

    public Hashtable ToHashtable()
    {
        Hashtable table = new Hashtable();
        foreach (FieldInfo field in GetType().GetFields())
        {
            table[field.Name] = field.GetValue(this);
        }
        table["Missions"] = finishedMissions;
        return table;
    }

    public static PlayerProfile FromHashtable(Hashtable table)
    {
        PlayerProfile profile = new PlayerProfile();
        foreach (FieldInfo field in profile.GetType().GetFields())
        {
            if (table.Contains(field.Name))
                field.SetValue(profile, Convert.ChangeType(table[field.Name], field.FieldType));
        }
        if (table["Missions"] is Hashtable)
            profile.finishedMissions = (Hashtable)table["Missions"];
        return profile;
    }
}

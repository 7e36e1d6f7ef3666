/*
 * Optional objectives that grade the player against one limit each and produce the text for the
 * mission summary. Each constructor builds a localized caption from its limit, and each Check
 * reads current counts, mostly from the local human actor's analytics, rewrites status and returns
 * a result. Most return Success only once MissionManager.Success is set, InProgress while the
 * limit still holds, and Failure as soon as it is broken. Status is assigned only inside Check, so
 * GetStatus returns null until Check has run. CacheResult and GetCachedResult only store and
 * return a result supplied by the caller.
 */
using System.Collections.Generic;
using System.Linq;

public class OptionalObjective : MissionObjective
{
    /// <summary>
    /// The caption that will be displayed beside the checkbox on the mission summary popup.
    /// </summary>
    protected string caption;

	/// <summary>
	/// How close to completion the player is, the mission itself check whether an objective is successful.
	/// If it is successful or in progress, we don't really care.
	/// </summary>
	protected string status;
	
	/// <summary>
	/// The result of the check after the mission ends.
	/// </summary>
	protected ObjectiveResult cachedResult;

	/// <summary>
	/// Each subclass here sets caption in its constructor; the base class leaves it null.
	/// </summary>
	public override string GetCaption()
	{
		return caption;
	}
	
	public override string GetStatus()
	{
		return status;
	}

	/// <summary>
	/// Stores whatever the caller passes; nothing in this class calls Check to fill it, so until
	/// then it holds the enum's default value.
	/// </summary>
	public void CacheResult(ObjectiveResult result)
	{
		cachedResult = result;
	}

	public ObjectiveResult GetCachedResult()
	{
		return cachedResult;
	}
}

public class LoseAtMostFleetsCountObjective : OptionalObjective
{
    #region Member Variables

    /// <summary>
    /// Inclusive upper bound on lost battle, invasion and siege fleets combined.
    /// </summary>
    private int maxFleetsToLose;

    #endregion

    #region Constructors

    public LoseAtMostFleetsCountObjective(int fleetCount)
    {
        this.maxFleetsToLose = fleetCount;

        // Zero selects a separate caption string that takes no count argument.
        if (maxFleetsToLose == 0)
        {
            caption = Loc.get("dont_lose_any_fleets");
        }
        else
        {
            caption = string.Format(Loc.get("dont_lose_more_than_fleets"), maxFleetsToLose);
        }
    }

    #endregion

    #region OptionalObjective Overrides

    public override ObjectiveResult Check()
    {
        GalaxyAtWarAnalytics analytics = GalaxyAtWarAnalytics.GetForActor(GalaxyAtWarClient.LocalHumanActorID);
        // Transport fleet losses are not included here; a separate objective counts them.
        int lostFleets = analytics.LostBattleFleets + analytics.LostInvasionFleets + analytics.LostSiegeFleets;

        // The localized prefix is followed by "lost/limit", for example "2/3".
        status = string.Format(Loc.get("fleets_lost") + " {0}/{1}", lostFleets, maxFleetsToLose);

        // With a limit of 2, losing 2 fleets gives Success after the mission has succeeded and
        // InProgress before that, while losing 3 gives Failure whatever the mission state.
        if (lostFleets <= maxFleetsToLose)
        {
            return MissionManager.Success ? ObjectiveResult.Success : ObjectiveResult.InProgress;
        }
        else
        {
            return ObjectiveResult.Failure;
        }
    }

    #endregion
}

public class LoseAtMostSystemsCountObjective : OptionalObjective
{
    #region Member Variables

    /// <summary>
    /// Inclusive upper bound on planet systems lost.
    /// </summary>
    private int maxSystemsToLose;

    #endregion

    #region Constructors

    public LoseAtMostSystemsCountObjective(int systemCount)
    {
        this.maxSystemsToLose = systemCount;

        if (maxSystemsToLose == 0)
        {
            caption = Loc.get("dont_lose_any_systems");
        }
        else
        {
            caption = string.Format(Loc.get("dont_lose_more_than_systems"), maxSystemsToLose);
        }
    }

    #endregion

    #region OptionalObjective Overrides

    public override ObjectiveResult Check()
    {
        GalaxyAtWarAnalytics analytics = GalaxyAtWarAnalytics.GetForActor(GalaxyAtWarClient.LocalHumanActorID);
        int lostPlanetSystems = analytics.PlanetSystemsLost;

        status = string.Format(Loc.get("systems_lost") + " {0}/{1}", lostPlanetSystems, maxSystemsToLose);

        // The bound is inclusive: with a limit of 0, the first lost system yields Failure.
        if (lostPlanetSystems <= maxSystemsToLose)
        {
            return MissionManager.Success ? ObjectiveResult.Success : ObjectiveResult.InProgress;
        }
        else
        {
            return ObjectiveResult.Failure;
        }
    }

    #endregion
}

public class FinishMissionInLessThanMinutesObjective : OptionalObjective
{
    #region Member Variables

    /// <summary>
    /// Time limit in whole minutes, counted against GalaxyAtWarTimer.time.
    /// </summary>
    private int minutesCount;

    #endregion


    #region Constructors

    public FinishMissionInLessThanMinutesObjective(int minutes)
    {
        this.minutesCount = minutes;
        caption = string.Format(Loc.get("finish_mission_under_minutes"), minutesCount);
    }

    #endregion

    #region OptionalObjective Overrides

    public override ObjectiveResult Check()
    {
        var timeLimit = new System.TimeSpan(0, (int)minutesCount, 0);
        // The int cast drops fractions of a second, so 125.7 seconds counts as 125.
        var timeElapsed = new System.TimeSpan(0, 0, (int)GalaxyAtWarTimer.time);
        // Remaining = limit - elapsed; a 10 minute limit after 125 seconds leaves 7:55.
        timeLimit = timeLimit.Subtract(timeElapsed);

        // Clamped so the status shows 0:00 rather than a negative time.
        if (timeLimit.TotalSeconds < 0)
        {
            timeLimit = new System.TimeSpan(0);
        }

        // The escaped colon is printed literally; the m specifier gives only the minutes component
        // (0 to 59), so hours are not shown.
        status = string.Format(Loc.get("time_remaining") + " {0:m\\:ss}", timeLimit);

        // Exactly zero seconds remaining is a Failure: with a 5 minute limit, 300 elapsed seconds
        // already fail.
        if ((int)timeLimit.TotalSeconds > 0)
        {
            return MissionManager.Success ? ObjectiveResult.Success : ObjectiveResult.InProgress;
        }
        else
        {
            return ObjectiveResult.Failure;
        }
    }

    #endregion
}
public class ConquerOnlyTheseSystemsObjective : OptionalObjective
{
    #region Member Variables

    /// <summary>
    /// Names that must match the conquered set exactly, with nothing missing and nothing extra.
    /// </summary>
    private string[] systems;

    #endregion

    #region Constructors

    public ConquerOnlyTheseSystemsObjective(string[] _systemNames)
    {
        systems = _systemNames;

        // The caption is the localized prefix, a space, then the names joined with ", ".
        caption = Loc.get("capture_or_destroy_only:") + ' ';

        foreach (var name in _systemNames)
        {
            caption += name;

            // Compares by value, so an earlier duplicate of the last name also gets no separator;
            // with an empty array the loop never runs and the caption is the prefix plus a space.
            if (_systemNames.Last() != name)
            {
                caption += ", ";
            }
        }
    }

    #endregion

    #region OptionalObjective Overrides

    public override ObjectiveResult Check()
    {
        var analytics = GalaxyAtWarAnalytics.GetForActor(GalaxyAtWarClient.LocalHumanActorID);
        var conqueredSystems = analytics.SystemsConquered;

        // Copy of the conquered names, used for the matching below.
        List<string> systemsConqueredList = new List<string>();

        if (conqueredSystems.Count == 0)
        {
            status = Loc.get("no_systems_captured_or_destroyed");
        }
        else
        {
            status = Loc.get("systems_captured_or_destroyed") + ' ';

            foreach (string systemName in conqueredSystems)
            {
                status += systemName;

                // Adds a comma unless this name's last occurrence is the final element; for
                // ["A","B","A"] the text is "AB, A".
                if (conqueredSystems.LastIndexOf(systemName) < conqueredSystems.Count - 1)
                {
                    status += ", ";
                }

                systemsConqueredList.Add(systemName);
            }
        }

        // Set equality in both directions, ignoring duplicates; with both lists empty, both All
        // calls are true.
        if (systems.All(x => systemsConqueredList.Any(y => y == x)) && systemsConqueredList.All(x => systems.Any(y => y == x)))
        {
            return MissionManager.Success ? ObjectiveResult.Success : ObjectiveResult.InProgress;
        }
        else if (systemsConqueredList.All(x => systems.Any(y => y == x)) == false)
        {
            return ObjectiveResult.Failure;
        }

        // Reached when every conquered system is allowed but some listed system is still missing,
        // such as only A of A and B.
        return ObjectiveResult.InProgress;
    }

    #endregion
}

public class ConquerAtLeastSystemsCountObjective : OptionalObjective
{
    #region Member Variables

    private int systemsToConquer;

    #endregion

    #region Constructors

    public ConquerAtLeastSystemsCountObjective(int systemCount)
    {
        this.systemsToConquer = systemCount;
        caption = string.Format(Loc.get("capture_or_destroy_at_least_systems"), systemCount);
    }

    #endregion

    #region OptionalObjective Overrides

    public override ObjectiveResult Check()
    {
        GalaxyAtWarAnalytics analytics = GalaxyAtWarAnalytics.GetForActor(GalaxyAtWarClient.LocalHumanActorID);
        // Captured and destroyed systems both count toward the target.
        int conqueredSystems = analytics.PlanetSystemsCaptured + analytics.PlanetSystemsDestroyed;

        status = string.Format(Loc.get("systems_captured_or_destroyed") + ": {0}/{1}", conqueredSystems, systemsToConquer);

        // Unlike the other objectives, falling short fails only once the mission has succeeded:
        // with a target of 3 and 2 conquered, it stays InProgress until MissionManager.Success and
        // then fails, and reaching the target before success also stays InProgress.
        if (conqueredSystems >= systemsToConquer)
        {
            if (MissionManager.Success)
            {
                return ObjectiveResult.Success;
            }
        }
        else if (MissionManager.Success)
        {
            return ObjectiveResult.Failure;
        }

        return ObjectiveResult.InProgress;
    }

    #endregion
}

public class LoseAtMostTransportsCountObjective : OptionalObjective
{
    #region Member Variables

    private int transportToLose;

    #endregion

    #region Constructors

    public LoseAtMostTransportsCountObjective(int transportCount)
    {
        this.transportToLose = transportCount;

        if (transportToLose == 0)
        {
            caption = Loc.get("dont_lose_any_transport_fleets");
        }
        else
        {
            caption = string.Format(Loc.get("dont_lose_more_than_transport_fleets"), transportToLose);
        }
    }

    #endregion

    #region OptionalObjective Overrides

    public override ObjectiveResult Check()
    {
        GalaxyAtWarAnalytics analytics = GalaxyAtWarAnalytics.GetForActor(GalaxyAtWarClient.LocalHumanActorID);
        int lostTransports = analytics.LostTransportFleets;

        status = string.Format(Loc.get("transport_fleets_lost") + " {0}/{1}", lostTransports, transportToLose);

        // Excess losses are checked first, so they fail regardless of mission state; within the
        // limit the result depends only on MissionManager.Success.
        if (lostTransports > transportToLose)
        {
            return ObjectiveResult.Failure;
        }
        else if (MissionManager.Success)
        {
            return ObjectiveResult.Success;
        }

        return ObjectiveResult.InProgress;
    }

    #endregion
}

public class FinishWithAtLeastSystemsCountObjective : OptionalObjective
{
    #region Member Variables

    private int systemsOwned;

    #endregion

    #region Constructors

    public FinishWithAtLeastSystemsCountObjective(int systemCount)
    {
        this.systemsOwned = systemCount;
        caption = string.Format(Loc.get("finish_mission_with_more_than_systems"), systemCount);
    }

    #endregion

    #region OptionalObjective Overrides

    public override ObjectiveResult Check()
    {
        // Reads the actor's current systems rather than analytics, so the count can go down as
        // well as up.
        var analytics = GalaxyAtWarClient.LocalHumanActor;
        int ownedSystems = analytics.allSystems.Count;

        status = string.Format(Loc.get("systems_count") + " {0}/{1}", ownedSystems, systemsOwned);

        // Falling below the target gives Failure right away, but each call recounts, so a later
        // Check can return a different result if systems are regained.
        if (ownedSystems >= systemsOwned)
        {
            return MissionManager.Success ? ObjectiveResult.Success : ObjectiveResult.InProgress;
        }
        else
        {
            return ObjectiveResult.Failure;
        }
    }

    #endregion
}

public class ProduceAtMostFleetsCountObjective : OptionalObjective
{
    #region Member Variables

    /// <summary>
    /// Inclusive upper bound on battle, invasion and siege fleets produced.
    /// </summary>
    private int maxFleetsToProduce;

    #endregion

    #region Constructors

    public ProduceAtMostFleetsCountObjective(int fleetCount)
    {
        this.maxFleetsToProduce = fleetCount;

        if (maxFleetsToProduce == 0)
        {
            caption = Loc.get("Dont_deploy_any_fleets");
        }
        else
        {
            caption = string.Format(Loc.get("deploy_no_more_than_fleets"), maxFleetsToProduce);
        }
    }

    #endregion

    #region OptionalObjective Overrides

    public override ObjectiveResult Check()
    {
        var analytics = GalaxyAtWarAnalytics.GetForActor(GalaxyAtWarClient.LocalHumanActorID);

        // Transport fleets are not counted toward the deployed total.
        int deployed = analytics.ProducedBattleFleets + analytics.ProducedInvasionFleets + analytics.ProducedSiegeFleets;

        status = string.Format(Loc.get("fleets_deployed") + " {0}/{1}", deployed, maxFleetsToProduce);

        // With a limit of 0, the first deployed fleet gives Failure.
        if (deployed <= maxFleetsToProduce)
        {
            return MissionManager.Success ? ObjectiveResult.Success : ObjectiveResult.InProgress;
        }
        else
        {
            return ObjectiveResult.Failure;
        }
    }

    #endregion
}

public class DenyEnemyAtLeastSystemsCount : OptionalObjective
{
    #region Member Variables

    private int systemsDeniedCount;

    #endregion
    #region Constructors

    public DenyEnemyAtLeastSystemsCount(int systemCount)
    {
        this.systemsDeniedCount = systemCount;
        caption = string.Format(Loc.get("Dont_allow_the_enemy_to_have_more_than_systems"), systemsDeniedCount);

    }

    #endregion

    #region OptionalObjective Overrides

    public override ObjectiveResult Check()
    {
        // Remains int.MaxValue if no non-human, non-neutral actor exists, so the comparison below
        // then fails unless the limit is int.MaxValue.
        int enemySystems = int.MaxValue;

        foreach (var actor in GalaxyAtWarClient.Instance.Actors.Values)
        {
            // Only the first matching actor in the dictionary's enumeration order is counted; any
            // other enemies are ignored.
            if (actor.IsHuman == false && actor.ID != ActorId.Neutral)
            {
                enemySystems = actor.allSystems.Count;

                break;
            }
        }

        status = string.Format(Loc.get("enemy_systems_count") + " {0}/{1}", enemySystems, systemsDeniedCount);

        // This objective never returns Failure; it reports InProgress until the mission has
        // succeeded with the enemy at or under the limit.
        if (MissionManager.Success && enemySystems <= systemsDeniedCount)
        {
            return ObjectiveResult.Success;
        }

        return ObjectiveResult.InProgress;
    }

    #endregion
}

using System;
using UnityEngine;

public abstract class PlatformServiceBase : MonoBehaviour
{
    public enum AchivementType
    {
        ShockAndAwe,
        Fortificator,
        Landgrab,
        Reconnaissance,
        TerritoryControl,
        Multitasking,
        ScorchedEarth,
        FlawlessVicotory,
        NotOneStepBack,
        AnyoneThere,
        NotBuiltPurpose,
        MasterAchiever,
        FullService,
        Completionist,
        BehindEnemyLines,
        Aikido,
        JustAnOversight
    }

    // The lowest multiplayer rating of each rank, rank 1 first; a new profile starts at 1200, halfway through rank 1.
    // Rank n has the Loc key "rank_name_n" and the skin style "MainMenu: Rank n".
    private static readonly int[] rankRatings = { 1000, 1400, 1700, 2000, 2400 };

    public abstract string PlatformName();

    public abstract string UserName();

    public abstract void ClearAllData();

    public abstract void AchievementUnlock(AchivementType achType);

    public abstract string Profile { get; set; }

    public abstract int UserRank { get; set; }

    public abstract void LeaderboardEntriesForFriends(Action<string> func, bool friends = false);

    // The rank of the rating kept on the platform.
    public int UserSkill
    {
        get { return GetNumberRank(UserRank); }
    }

    public int GetNumberRank(int rating)
    {
        int rank = 1;
        while (rank < rankRatings.Length && rating >= rankRatings[rank])
            rank++;
        return rank;
    }

    public string GetRankName(int rating)
    {
        return Loc.get("rank_name_" + GetNumberRank(rating));
    }

    public int GetPreviousRankVal(int rating)
    {
        return rankRatings[GetNumberRank(rating) - 1];
    }

    // The rating of the next rank; the top rank's own.
    public int GetNextRankVal(int rating)
    {
        return rankRatings[Mathf.Min(GetNumberRank(rating), rankRatings.Length - 1)];
    }

    public float GetRankProgress(int rating)
    {
        int previous = GetPreviousRankVal(rating);
        int next = GetNextRankVal(rating);
        return next > previous ? Mathf.Clamp01((float)(rating - previous) / (next - previous)) : 1f;
    }
}

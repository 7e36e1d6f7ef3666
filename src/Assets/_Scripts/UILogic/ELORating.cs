using System.Collections.Generic;
using UnityEngine;

public static class ELORating
{
    // Elo: k * (score - expected score against the opponent); score 1 won, 0.5 drawn, 0 lost.
    public static float CalculateRatingChange(int rating, int opponentRating, int k, float score)
    {
        float expected = 1f / (1f + Mathf.Pow(10f, (opponentRating - rating) / 400f));
        return k * (score - expected);
    }

    // Rows {id, win, elo, delta}: each winner played each loser; fills delta.
    public static void CountRankingForPlayers(List<int[]> players)
    {
        foreach (int[] player in players)
        {
            float change = 0f;
            foreach (int[] opponent in players)
            {
                if (opponent[1] != player[1])
                    change += CalculateRatingChange(player[2], opponent[2], 30, player[1]);
            }
            player[3] = Mathf.RoundToInt(change);
        }
    }
}

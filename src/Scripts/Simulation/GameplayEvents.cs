/*
 * Forwards a gameplay event string to the given planet system visualization.
 */
using UnityEngine;

public class GameplayEvents
{
    public static void TriggerEvent(PlanetSystemVisualization visualization, string eventString)
    {
        visualization.TriggerGameplayEventVisualization(eventString);
    }
}

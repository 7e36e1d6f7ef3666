using UnityEngine;

// Base of the fleet visualizations (fleet groups and transports): fades them in and out with the fog of war.
public class FleetVisualization : Visualization
{
    const float FOG_OF_WAR_TRANSITION_DURATION = 0.5f;

    protected float currentAlpha = 0.0f;
    private float initialAlpha = 0.0f;
    private float targetAlpha = 0.0f;
    private float transitionStart;

    public override void OnAboutToFree()
    {
        base.OnAboutToFree();

        transitionStart = 0;
        currentAlpha = 0.0f;
        initialAlpha = 0.0f;
        targetAlpha = 0.0f;
    }

    protected override void Render()
    {
        base.Render();

        if (currentAlpha != targetAlpha)
        {
            currentAlpha = Mathf.Lerp(initialAlpha, targetAlpha, (GalaxyAtWarTimer.time - transitionStart) / FOG_OF_WAR_TRANSITION_DURATION);
            if (GalaxyAtWarTimer.time - transitionStart >= FOG_OF_WAR_TRANSITION_DURATION)
                currentAlpha = targetAlpha;
        }
    }

    public override void BecomeFogOfWarVisible()
    {
        base.BecomeFogOfWarVisible();

        initialAlpha = currentAlpha;
        targetAlpha = 1.0f;
        transitionStart = GalaxyAtWarTimer.time;
    }

    public override void BecomeFogOfWarInvisible()
    {
        base.BecomeFogOfWarInvisible();

        initialAlpha = currentAlpha;
        targetAlpha = 0.0f;
        transitionStart = GalaxyAtWarTimer.time;
    }
}

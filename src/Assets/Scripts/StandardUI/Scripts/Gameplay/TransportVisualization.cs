using UnityEngine;

// A transport fleet on the map: travels with its TransportFleet from system to system, fades with the fog of war
// and frees itself when the fleet is gone (delivered or destroyed).
public class TransportVisualization : FleetVisualization
{
    public TransportFleet myTransportFleet;

    private PlanetSystem travelFromSystem;
    private PlanetSystem travelToSystem;
    private MovementController movementController;
    private tk2dSprite icon;

    protected override void OnInitiallySynced()
    {
        base.OnInitiallySynced();
        myTransportFleet = GalaxyAtWarObject.GetById<TransportFleet>(objectId);

        myTransportFleet.onMovementStarted += OnMovementStarted;
        myTransportFleet.onWaypointChanged += OnMovementStarted;
        myTransportFleet.onDestinationReached += OnFleetGone;
        myTransportFleet.onDestroyed += OnFleetGone;

        icon = GetComponentInChildren<tk2dSprite>();
        _cacheTravel();
    }

    protected override void SetupPosition()
    {
        base.SetupPosition();

        movementController = new MovementController(transform, travelFromSystem.position, travelToSystem.position, myTransportFleet.travelProgress);
    }

    void _cacheTravel()
    {
        travelFromSystem = GalaxyAtWarObject.GetById<PlanetSystem>(myTransportFleet.SystemId);
        travelToSystem = GalaxyAtWarObject.GetById<PlanetSystem>(myTransportFleet.NextWaypointId);
    }

    // a new lane, or a new owner and destination
    protected void OnMovementStarted()
    {
        _cacheTravel();

        GalaxyAtWarVisualizator.UpdateVisibility(this);
        if (visible && !GalaxyAtWarVisualizator.CheckVisibility(this))
            BecomeFogOfWarInvisible();
    }

    protected void OnFleetGone()
    {
        myTransportFleet.onMovementStarted -= OnMovementStarted;
        myTransportFleet.onWaypointChanged -= OnMovementStarted;
        myTransportFleet.onDestinationReached -= OnFleetGone;
        myTransportFleet.onDestroyed -= OnFleetGone;

        GameObject go = gameObject;
        Recycler.Free(Recycler.instance.transportFleetPrefab, ref go);

        Visualization.DeleteById<TransportVisualization>(objectId);
    }

    protected override void Render()
    {
        base.Render();

        movementController.UpdateEnroute(
            travelFromSystem.position,
            travelToSystem.position,
            myTransportFleet.travelDistance,
            myTransportFleet.travelProgress,
            myTransportFleet.travelSpeedMultiplier,
            myTransportFleet.travelSpeedConnectionBonus);

        Color color = GalaxyAtWarVisualizator.GetActorColor(myTransportFleet.OwnerId);
        color.a = currentAlpha;
        icon.color = color;
    }
}

using UnityEngine;

// Places a fleet on the map, in its system's parking lot or on the lane it travels, at the depth of the tactical view.
// A change of place (leaving or entering the parking lot, a changed lane) is glided at the pace of the fleet.
public class MovementController
{
    private Transform transform;
    private Vector3 position;
    private float speed = GalaxyAtWarRules.FleetGroupSpeed;

    public MovementController(Transform transform, Vector3 from, Vector3 to, float progress)
    {
        this.transform = transform;
        position = Vector3.Lerp(from, to, progress / Vector3.Distance(from, to));
        _place();
    }

    public MovementController(Transform transform, Vector3 parkingLot)
    {
        this.transform = transform;
        position = parkingLot;
        _place();
    }

    public void UpdateStationary(Vector3 parkingLot)
    {
        _glideTo(parkingLot, speed);
    }

    // progress runs from 0 to distance
    public void UpdateEnroute(Vector3 from, Vector3 to, float distance, float progress, float speedMult, float connBonus)
    {
        speed = GalaxyAtWarRules.FleetGroupSpeed * speedMult * connBonus;

        // twice the fleet's pace, to catch up with its place on the lane
        _glideTo(Vector3.Lerp(from, to, progress / distance), 2.0f * speed);
    }

    void _glideTo(Vector3 target, float pace)
    {
        Vector3 offset = target - position;
        float step = pace * GalaxyAtWarTimer.deltaTime;
        position = offset.magnitude <= step ? target : position + offset.normalized * step;
        _place();
    }

    void _place()
    {
        Vector3 depthPosition = position;
        GalaxyAtWarTacticalView.ModifyPositionDepth(ref depthPosition);
        transform.position = depthPosition;
    }
}

using UnityEngine;
using Vectrosity;

// The warp lane between two planet systems on the map: a line from one system visualization to the other.
public class WarpBetween : Visualization
{
    private PlanetSystemVisualization fromSystem;
    private PlanetSystemVisualization toSystem;
    private VectorLine line;

    public void Connect(PlanetSystemVisualization from, PlanetSystemVisualization to, int weight)
    {
        fromSystem = from;
        toSystem = to;

        // faster lanes (higher weight) are drawn wider
        line = new VectorLine("warpLine", new Vector3[] { from.transform.position, to.transform.position },
            GalaxyAtWarVisualizator.Instance.connectionLineMaterial, 2.0f * Mathf.Max(1, weight), LineType.Continuous);
        line.vectorObject.AttachTo(GalaxyAtWarVisualizator.WorldTransform);
        line.Draw3D();
    }

    public override void OnAboutToFree()
    {
        base.OnAboutToFree();

        if (line != null)
            VectorLine.Destroy(ref line);
    }

    protected override void Render()
    {
        base.Render();

        // the systems change depth with the zoom and the flat/deep view
        Vector3[] points = line.points3;
        points[0] = fromSystem.transform.position;
        points[1] = toSystem.transform.position;
        line.points3 = points;
        line.Draw3D();
    }
}

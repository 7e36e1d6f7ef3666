// Stand-in for Vectrosity's VectorLine: keeps the points and colour of a line and its vectorObject; nothing is drawn.
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Vectrosity
{
    public enum LineType { Continuous }
    public enum Joins { Weld }

    public class VectorLine
    {
        Color _color;
        Vector2[] points2;

        public Vector3[] points3;
        public GameObject vectorObject { get; private set; }

        VectorLine(string name, Vector3[] points, Color color)
        {
            points3 = points; _color = color;
            vectorObject = new GameObject("Vector " + name);
        }
        public VectorLine(string name, Vector3[] points, Color color, Material material, float width, LineType lineType, Joins joins) : this(name, points, color) { }
        public VectorLine(string name, Vector3[] points, Color color, Material material, float width, LineType lineType) : this(name, points, color) { }
        public VectorLine(string name, Vector3[] points, Color color, Material material, float width) : this(name, points, color) { }
        public VectorLine(string name, Vector3[] points, Material material, float width, LineType lineType) : this(name, points, Color.white) { }
        public VectorLine(string name, Vector3[] points, Material material, float width) : this(name, points, Color.white) { }
        public VectorLine(string name, Vector2[] points, Material material, float width) : this(name, null, Color.white) { points2 = points; }

        public bool active { set { if (vectorObject != null) vectorObject.SetActive(value); } }
        public Color color => _color;
        public void SetColor(Color c) => _color = c;
        public void SetWidths(float[] w) { }
        public void SetTextureScale(float scale) { }
        public void SetTextureScale(float scale, float offset) { }

        public static void SetCamera3D(Camera cam) { }
        public static void Destroy(ref VectorLine line)
        {
            if (line == null) return;
            if (line.vectorObject != null) Object.Destroy(line.vectorObject);
            line = null;
        }

        public void Draw() { }
        public void Draw3D() { }
        public void Draw3DAuto(Transform t) { }

        public float GetLength()
        {
            float len = 0;
            if (points3 != null) for (int i = 1; i < points3.Length; i++) len += Vector3.Distance(points3[i - 1], points3[i]);
            else if (points2 != null) for (int i = 1; i < points2.Length; i++) len += Vector2.Distance(points2[i - 1], points2[i]);
            return len;
        }

        // Fills the line's points with a Catmull-Rom curve through the given points.
        public void MakeSpline(Vector3[] through)
        {
            if (points3 == null || points3.Length == 0 || through == null || through.Length == 0) return;
            int n = points3.Length, segs = Math.Max(1, through.Length - 1);
            for (int i = 0; i < n; i++)
            {
                float t = n == 1 ? 0 : (float)i / (n - 1) * segs;
                int s = Math.Min((int)t, segs - 1);
                float u = t - s;
                Vector3 p1 = through[Math.Min(s, through.Length - 1)], p2 = through[Math.Min(s + 1, through.Length - 1)];
                Vector3 p0 = s > 0 ? through[s - 1] : p1, p3 = s + 2 < through.Length ? through[s + 2] : p2;
                points3[i] = 0.5f * (2f * p1 + (p2 - p0) * u + (2f * p0 - 5f * p1 + 4f * p2 - p3) * (u * u) + (3f * p1 - p0 - 3f * p2 + p3) * (u * u * u));
            }
        }
    }
}

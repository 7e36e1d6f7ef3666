// Stand-in for UnityEngine's cameras, colliders, Physics.Raycast and renderers (projection and picking computed, nothing drawn).
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        internal static readonly List<Camera> all = new List<Camera>();
        const float Near = 0.3f;
        public float orthographicSize = 5f, depth;
        public Rect rect = new Rect(0, 0, 1, 1);
        public RenderTexture targetTexture;

        internal override void Attached() => all.Add(this);
        internal override void Detached() => all.Remove(this);

        // The enabled camera tagged MainCamera, else the first enabled one.
        public static Camera main
        {
            get
            {
                Camera first = null;
                foreach (var c in all)
                {
                    if (!c.enabled || c.dead || !c.gameObject.activeInHierarchy) continue;
                    if (c.gameObject.tag == "MainCamera") return c;
                    first ??= c;
                }
                return first;
            }
        }

        Rect PixelRect
        {
            get
            {
                float w = targetTexture != null ? targetTexture.width : Screen.width, h = targetTexture != null ? targetTexture.height : Screen.height;
                return new Rect(rect.x * w, rect.y * h, rect.width * w, rect.height * h);
            }
        }
        public float aspect => PixelRect.height > 0 ? PixelRect.width / PixelRect.height : 1f;

        // Orthographic projection. Camera space: x right, y up, z forward (distance in front of the camera).
        public Vector3 ViewportToWorldPoint(Vector3 vp) =>
            transform.position + transform.rotation * new Vector3((vp.x - 0.5f) * 2f * orthographicSize * aspect, (vp.y - 0.5f) * 2f * orthographicSize, vp.z);
        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            Vector3 v = Quaternion.Inverse(transform.rotation) * (world - transform.position);
            Rect p = PixelRect;
            return new Vector3(p.x + (v.x / (orthographicSize * aspect) * 0.5f + 0.5f) * p.width, p.y + (v.y / orthographicSize * 0.5f + 0.5f) * p.height, v.z);
        }
        public Vector3 ScreenToWorldPoint(Vector3 s)
        {
            Rect p = PixelRect;
            return ViewportToWorldPoint(new Vector3((s.x - p.x) / p.width, (s.y - p.y) / p.height, s.z));
        }
        public Ray ScreenPointToRay(Vector3 screen) => new Ray(ScreenToWorldPoint(new Vector3(screen.x, screen.y, Near)), transform.forward);
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider != null ? collider.transform : null;
    }

    public abstract class Collider : Component
    {
        internal static readonly List<Collider> all = new List<Collider>();
        public bool enabled = true;
        internal override void Attached() => all.Add(this);
        internal override void Detached() => all.Remove(this);
        internal abstract bool Hit(Ray ray, out float distance, out Vector3 normal);
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        internal override bool Hit(Ray ray, out float distance, out Vector3 normal)
        {
            distance = 0; normal = Vector3.zero;
            Vector3 s = transform.lossyScale;
            float r = radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            Vector3 c = transform.TransformPoint(center), oc = ray.origin - c;
            float b = Vector3.Dot(oc, ray.direction), q = oc.sqrMagnitude - r * r, disc = b * b - q;
            if (disc < 0) return false;
            float sq = Mathf.Sqrt(disc), t = -b - sq;
            if (t < 0) t = -b + sq;
            if (t < 0) return false;
            distance = t;
            normal = (ray.GetPoint(t) - c).normalized;
            return true;
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal override bool Hit(Ray ray, out float distance, out Vector3 normal)
        {
            distance = 0; normal = Vector3.zero;
            // Slab test in the collider's local space, distances measured back in world space.
            Vector3 o = transform.InverseTransformPoint(ray.origin) - center;
            Vector3 d = transform.InverseTransformPoint(ray.origin + ray.direction) - center - o;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; int axis = 0;
            for (int i = 0; i < 3; i++)
            {
                float half = Math.Abs(size[i]) * 0.5f;
                if (Math.Abs(d[i]) < 1e-9f) { if (o[i] < -half || o[i] > half) return false; continue; }
                float t1 = (-half - o[i]) / d[i], t2 = (half - o[i]) / d[i];
                if (t1 > t2) { float t = t1; t1 = t2; t2 = t; }
                if (t1 > tmin) { tmin = t1; axis = i; }
                tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            if (tmax < 0) return false;
            float tl = tmin >= 0 ? tmin : tmax;
            distance = tl;
            Vector3 ln = Vector3.zero; ln[axis] = -Math.Sign(d[axis]);
            normal = transform.TransformDirection(ln).normalized;
            return true;
        }
    }

    public static class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hit) => Raycast(ray, out hit, float.PositiveInfinity);

        // Nearest hit among the enabled sphere and box colliders of active objects.
        public static bool Raycast(Ray ray, out RaycastHit hit, float distance)
        {
            hit = new RaycastHit { distance = float.PositiveInfinity };
            foreach (var c in Collider.all.ToArray())
            {
                if (!c.enabled || c.dead || !c.gameObject.activeInHierarchy || c.gameObject.layer == 2) continue;
                if (c.Hit(ray, out float d, out Vector3 n) && d <= distance && d < hit.distance)
                    hit = new RaycastHit { collider = c, distance = d, point = ray.GetPoint(d), normal = n };
            }
            if (hit.collider != null) return true;
            hit = new RaycastHit();
            return false;
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public Material material { get => sharedMaterial ??= new Material((Shader)null) { name = "Default-Material" }; set => sharedMaterial = value; }
    }
    public class MeshRenderer : Renderer { }
}

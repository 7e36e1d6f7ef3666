// Stand-in for UnityEngine's cameras, colliders, Physics.Raycast and renderers (projection and picking computed, nothing drawn).
using System;
using System.Collections.Generic;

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

        // The active camera tagged MainCamera, else the first active one.
        public static Camera main
        {
            get
            {
                Camera first = null;
                foreach (var c in all)
                {
                    if (!c.gameObject.activeInHierarchy) continue;
                    if (c.gameObject.tag == "MainCamera") return c;
                    first ??= c;
                }
                return first;
            }
        }

        Rect PixelRect => new Rect(rect.x * Screen.width, rect.y * Screen.height, rect.width * Screen.width, rect.height * Screen.height);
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

    public class RenderTexture : Texture { }

    public struct RaycastHit
    {
        public Collider collider;
    }

    public abstract class Collider : Component
    {
        internal static readonly List<Collider> all = new List<Collider>();
        public bool enabled = true;
        internal override void Attached() => all.Add(this);
        internal override void Detached() => all.Remove(this);
        internal abstract bool Hit(Ray ray, out float distance);
    }

    public sealed class SphereCollider : Collider
    {
        public float radius = 0.5f;
        internal override bool Hit(Ray ray, out float distance)
        {
            distance = 0;
            Vector3 s = transform.lossyScale;
            float r = radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            Vector3 oc = ray.origin - transform.position;
            float b = Vector3.Dot(oc, ray.direction), q = oc.sqrMagnitude - r * r, disc = b * b - q;
            if (disc < 0) return false;
            float sq = Mathf.Sqrt(disc), t = -b - sq;
            if (t < 0) t = -b + sq;
            if (t < 0) return false;
            distance = t;
            return true;
        }
    }

    public static class Physics
    {
        // Nearest hit among the enabled sphere colliders of active objects.
        public static bool Raycast(Ray ray, out RaycastHit hit)
        {
            hit = new RaycastHit();
            float nearest = float.PositiveInfinity;
            foreach (var c in Collider.all.ToArray())
            {
                if (!c.enabled || !c.gameObject.activeInHierarchy || c.gameObject.layer == 2) continue;
                if (c.Hit(ray, out float d) && d < nearest) { nearest = d; hit.collider = c; }
            }
            return hit.collider != null;
        }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial;
    }
    public class MeshRenderer : Renderer { }
}

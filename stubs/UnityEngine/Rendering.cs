// Stand-in for the Unity engine's meshes, renderers, text, cameras and physics (UnityEngine).
// Nothing is drawn: the parts keep their settings so that a host can read them, and Physics
// casts rays against the world bounds of box and mesh colliders. Unity itself is not on these
// machines.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private int[][] _triangles = { new int[0] };
        /// <summary>
        /// Unity's vertices getter returns a copy of the array; here the stored array itself is
        /// returned, so writing into it changes the mesh.
        /// </summary>
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Bounds bounds { get; private set; }

        public int subMeshCount
        {
            get => _triangles.Length;
            set => System.Array.Resize(ref _triangles, value);
        }

        /// <summary>
        /// Unity's SetTriangles recalculates the bounds by default; this one never does, so bounds
        /// changes only through RecalculateBounds.
        /// </summary>
        public void SetTriangles(int[] triangles, int submesh) { _triangles[submesh] = triangles; }
        public int[] GetTriangles(int submesh) => _triangles[submesh] ?? new int[0];

        public void RecalculateBounds()
        {
            bounds = Physics.Enclose(vertices);
        }
    }

    public sealed class Material : Object { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public Material[] sharedMaterials { get; set; } = new Material[0];
        /// <summary>The world bounds of the mesh on the same object.</summary>
        public Bounds bounds => Physics.WorldBounds(transform, GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? default);
        public Material sharedMaterial
        {
            get => sharedMaterials.FirstOrDefault();
            set => sharedMaterials = new[] { value };
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { MiddleCenter }
    public enum TextAlignment { Center }

    public sealed class TextMesh : Component
    {
        public string text { get; set; } = string.Empty;
        public Color color { get; set; } = Color.white;
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public float lineSpacing { get; set; } = 1f;
        public FontStyle fontStyle { get; set; }
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public bool richText { get; set; } = true;
    }

    public struct Ray
    {
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
        public Vector3 origin { get; }
        public Vector3 direction { get; }
        public Vector3 GetPoint(float distance) => origin + direction * distance;
    }

    /// <summary>A 1920 x 1080 view with a 60 degree vertical field of view.</summary>
    public sealed class Camera : Behaviour
    {
        private const float Width = 1920f, Height = 1080f;
        private static readonly float Tangent = (float)System.Math.Tan(30.0 * System.Math.PI / 180.0);

        /// <summary>
        /// Unity starts this ray on the camera's near clip plane; here it starts at the camera's
        /// own position.
        /// </summary>
        public Ray ScreenPointToRay(Vector3 position) => new Ray(transform.position, transform.rotation * new Vector3(
            (position.x / Width * 2f - 1f) * Tangent * Width / Height, (position.y / Height * 2f - 1f) * Tangent, 1f));

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            return new Vector3((local.x / local.z / (Tangent * Width / Height) + 1f) * Width / 2f, (local.y / local.z / Tangent + 1f) * Height / 2f, local.z);
        }

        /// <summary>The first enabled camera on an active object.</summary>
        public static Camera main =>
            Object.Live.OfType<Camera>().FirstOrDefault(camera => camera.enabled && camera.gameObject.activeInHierarchy);
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        internal virtual Bounds? LocalBounds => null;
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds? LocalBounds => new Bounds(center, size);
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override Bounds? LocalBounds => sharedMesh?.bounds;
    }

    public sealed class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 velocity { get; set; }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
    }

    public static class Physics
    {
        /// <summary>Every layer but Ignore Raycast (layer 2).</summary>
        public const int DefaultRaycastLayers = ~(1 << 2);

        /// <summary>The nearest hit on the world bounds of enabled, non-trigger colliders of active objects.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            var found = false;
            direction = direction.normalized;
            foreach (var collider in Object.Live.OfType<Collider>())
            {
                // The queryTriggerInteraction argument is ignored and triggers are always skipped,
                // whereas Unity reports trigger hits when it is Collide.
                if (!collider.enabled || collider.isTrigger || !collider.gameObject.activeInHierarchy ||
                    (layerMask & (1 << collider.gameObject.layer)) == 0 || !(collider.LocalBounds is Bounds local)) continue;
                if (HitBox(WorldBounds(collider.transform, local), origin, direction, out var distance, out var normal) &&
                    distance <= maxDistance && (!found || distance < hitInfo.distance))
                {
                    found = true;
                    hitInfo = new RaycastHit { point = origin + direction * distance, normal = normal, distance = distance };
                }
            }
            return found;
        }

        internal static Bounds WorldBounds(Transform transform, Bounds local) => Enclose(Corners(local).Select(transform.TransformPoint));

        internal static IEnumerable<Vector3> Corners(Bounds box)
        {
            for (var i = 0; i < 8; i++)
                yield return new Vector3((i & 1) == 0 ? box.min.x : box.max.x, (i & 2) == 0 ? box.min.y : box.max.y, (i & 4) == 0 ? box.min.z : box.max.z);
        }

        internal static Bounds Enclose(IEnumerable<Vector3> points)
        {
            Bounds? result = null;
            foreach (var point in points)
            {
                var bounds = result ?? new Bounds(point, Vector3.zero);
                bounds.Encapsulate(point);
                result = bounds;
            }
            return result ?? default;
        }

        /// <summary>Slab test: the distance to the first face that the ray enters, and that face's normal.</summary>
        internal static bool HitBox(Bounds box, Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
        {
            float enter = 0f, exit = float.MaxValue;
            normal = Vector3.zero;
            distance = 0f;
            for (var axis = 0; axis < 3; axis++)
            {
                float o = Axis(origin, axis), d = Axis(direction, axis), lo = Axis(box.min, axis), hi = Axis(box.max, axis);
                if (System.Math.Abs(d) < 1e-8f)
                {
                    if (o < lo || o > hi) return false;
                    continue;
                }
                float near = (lo - o) / d, far = (hi - o) / d;
                if (near > far) (near, far) = (far, near);
                if (near > enter)
                {
                    enter = near;
                    normal = Vector3.zero;
                    if (axis == 0) normal.x = -System.Math.Sign(d); else if (axis == 1) normal.y = -System.Math.Sign(d); else normal.z = -System.Math.Sign(d);
                }
                exit = System.Math.Min(exit, far);
                if (enter > exit) return false;
            }
            // An origin inside a box gives a hit at distance 0 here, while Unity's raycasts do not
            // detect a collider that the origin is inside.
            distance = enter;
            return true;
        }

        private static float Axis(Vector3 v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;
    }
}

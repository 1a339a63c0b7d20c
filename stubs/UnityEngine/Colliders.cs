// Stand-in for UnityEngine's colliders and RaycastHit (Unity can't be had here): world shapes from the transform, tested by Physics.
namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public partial struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform
        {
            get
            {
                Rigidbody body = rigidbody;
                return body ? body.transform : collider ? collider.transform : null;
            }
        }

        public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null;
    }

    public partial class Collider : Component
    {
        public Collider()
        {
            Physics.Track(this);
        }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public float contactOffset { get; set; } = 0.01f;
        public LayerMask excludeLayers { get; set; }
        public int layerOverridePriority { get; set; }

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        public Bounds bounds => WorldBounds();

        public Vector3 ClosestPoint(Vector3 position)
        {
            return Closest(position);
        }

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            Vector3 direction = ray.direction.normalized;
            if (!enabled || !CastRay(ray.origin, direction, maxDistance, out float distance, out Vector3 normal))
            {
                return false;
            }
            hitInfo = new RaycastHit { point = ray.origin + direction * distance, normal = normal, distance = distance, collider = this };
            return true;
        }

        internal virtual bool GetShape(Vector3 position, Quaternion rotation, out Physics.Shape shape)
        {
            shape = default;
            return false;
        }

        internal bool GetShape(out Physics.Shape shape)
        {
            Transform t = transform;
            return GetShape(t.position, t.rotation, out shape);
        }

        internal virtual Bounds WorldBounds()
        {
            return GetShape(out Physics.Shape shape) ? shape.Bounds() : new Bounds(transform.position, Vector3.zero);
        }

        internal virtual Vector3 Closest(Vector3 point)
        {
            return GetShape(out Physics.Shape shape) ? shape.ClosestPoint(point) : point;
        }

        internal virtual bool CastRay(Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            return GetShape(out Physics.Shape shape) && shape.Ray(origin, direction, out distance, out normal) && distance <= maxDistance;
        }

        // The direction moves the query shape out of this collider.
        internal virtual bool Penetrate(Physics.Shape query, out Vector3 direction, out float depth)
        {
            direction = Vector3.zero;
            depth = 0f;
            if (!GetShape(out Physics.Shape shape))
            {
                return false;
            }
            Physics.Separate(query, shape, out direction, out float separation, out _);
            depth = -separation;
            return depth > 0f;
        }

        // Conservative advancement of the query shape along the unit direction until it touches this collider.
        internal virtual bool Sweep(Physics.Shape query, Vector3 direction, float maxDistance, out float distance, out Vector3 point, out Vector3 normal)
        {
            distance = 0f;
            point = Vector3.zero;
            normal = -direction;
            if (!GetShape(out Physics.Shape shape))
            {
                return false;
            }
            Physics.Separate(query, shape, out Vector3 n, out float gap, out Vector3 contact);
            if (gap <= 0f)
            {
                return true;
            }
            for (int i = 0; i < 100 && distance <= maxDistance; i++)
            {
                if (gap < 1e-3f)
                {
                    point = contact;
                    normal = n;
                    return true;
                }
                distance += gap;
                Physics.Separate(query.Moved(direction * distance), shape, out n, out gap, out contact);
            }
            return false;
        }

        internal static Vector3 AbsScale(Vector3 scale)
        {
            return new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
        }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool GetShape(Vector3 position, Quaternion rotation, out Physics.Shape shape)
        {
            Vector3 scale = transform.lossyScale;
            shape = Physics.Shape.Box(position + rotation * Vector3.Scale(center, scale), rotation, Vector3.Scale(size * 0.5f, AbsScale(scale)));
            return true;
        }
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override bool GetShape(Vector3 position, Quaternion rotation, out Physics.Shape shape)
        {
            Vector3 scale = transform.lossyScale;
            Vector3 abs = AbsScale(scale);
            Vector3 c = position + rotation * Vector3.Scale(center, scale);
            shape = Physics.Shape.Capsule(c, c, radius * Mathf.Max(abs.x, Mathf.Max(abs.y, abs.z)));
            return true;
        }
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal override bool GetShape(Vector3 position, Quaternion rotation, out Physics.Shape shape)
        {
            Vector3 scale = transform.lossyScale;
            Vector3 abs = AbsScale(scale);
            int axis = direction >= 0 && direction <= 2 ? direction : 1;
            float r = radius * Mathf.Max(abs[(axis + 1) % 3], abs[(axis + 2) % 3]);
            float half = Mathf.Max(0f, height * abs[axis] * 0.5f - r);
            Vector3 local = Vector3.zero;
            local[axis] = 1f;
            Vector3 offset = rotation * local * half;
            Vector3 c = position + rotation * Vector3.Scale(center, scale);
            shape = Physics.Shape.Capsule(c - offset, c + offset, r);
            return true;
        }
    }

    // A mesh collider is tested by its mesh's bounds, as an oriented box.
    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }

        /// <summary>
        /// The convex flag has no effect here and the box is the mesh's bounds, so hits can land
        /// where no triangle is; Unity collides with the mesh's triangles, or with their convex
        /// hull when convex is set.
        /// </summary>
        internal override bool GetShape(Vector3 position, Quaternion rotation, out Physics.Shape shape)
        {
            shape = default;
            if (!sharedMesh)
            {
                return false;
            }
            Bounds local = sharedMesh.bounds;
            Vector3 scale = transform.lossyScale;
            shape = Physics.Shape.Box(position + rotation * Vector3.Scale(local.center, scale), rotation, Vector3.Scale(local.extents, AbsScale(scale)));
            return true;
        }
    }

    // The stand-in's ground (Physics.GroundHeight) and water plane (Physics.WaterLevel).
    public partial class TerrainCollider : Collider
    {
        internal bool water;

        private float Height(float x, float z)
        {
            if (water)
            {
                return Physics.WaterLevel ?? float.NegativeInfinity;
            }
            return Physics.GroundHeight != null ? Physics.GroundHeight(x, z) : float.NegativeInfinity;
        }

        private Vector3 Normal(float x, float z)
        {
            if (water)
            {
                return Vector3.up;
            }
            const float e = 0.25f;
            float dx = Height(x + e, z) - Height(x - e, z);
            float dz = Height(x, z + e) - Height(x, z - e);
            return new Vector3(-dx, 2f * e, -dz).normalized;
        }

        /// <summary>
        /// The bounds are a fixed 20000 by 2000 by 20000 box (flat for water) around the surface
        /// height at the collider's position, whereas Unity takes a terrain collider's bounds from
        /// its terrain data's size.
        /// </summary>
        internal override Bounds WorldBounds()
        {
            Vector3 c = transform.position;
            float h = Height(c.x, c.z);
            return new Bounds(new Vector3(c.x, float.IsInfinity(h) ? 0f : h, c.z), new Vector3(20000f, water ? 0f : 2000f, 20000f));
        }

        internal override Vector3 Closest(Vector3 point)
        {
            float h = Height(point.x, point.z);
            return point.y > h ? new Vector3(point.x, h, point.z) : point;
        }

        // A ray from below the surface does not hit it; a ray from above marches to the crossing and refines it.
        internal override bool CastRay(Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.up;
            float gap = origin.y - Height(origin.x, origin.z);
            if (float.IsNaN(gap) || gap < 0f || float.IsInfinity(gap))
            {
                return false;
            }
            if (water)
            {
                if (direction.y >= 0f)
                {
                    return false;
                }
                distance = gap / -direction.y;
                return distance <= maxDistance;
            }
            float horizontal = Mathf.Sqrt(direction.x * direction.x + direction.z * direction.z);
            float limit = Mathf.Min(maxDistance, 20000f);
            float rate = Mathf.Max(0.05f, -direction.y + 2f * horizontal);
            float t = 0f;
            for (int i = 0; i < 10000 && t < limit; i++)
            {
                float step = Mathf.Max(0.05f, gap / rate);
                float next = Mathf.Min(t + step, limit);
                Vector3 p = origin + direction * next;
                float nextGap = p.y - Height(p.x, p.z);
                if (nextGap <= 0f)
                {
                    float lo = t, hi = next;
                    for (int k = 0; k < 24; k++)
                    {
                        float mid = (lo + hi) * 0.5f;
                        Vector3 m = origin + direction * mid;
                        if (m.y - Height(m.x, m.z) > 0f)
                        {
                            lo = mid;
                        }
                        else
                        {
                            hi = mid;
                        }
                    }
                    distance = hi;
                    Vector3 hit = origin + direction * hi;
                    normal = Normal(hit.x, hit.z);
                    return true;
                }
                t = next;
                gap = nextGap;
                if (direction.y >= 0f && gap > 5000f)
                {
                    break;
                }
            }
            return false;
        }

        // A shape is in the ground or water when its lowest point is below the surface.
        internal override bool Penetrate(Physics.Shape query, out Vector3 direction, out float depth)
        {
            Vector3 low = query.Support(Vector3.down);
            direction = Normal(low.x, low.z);
            depth = (Height(low.x, low.z) - low.y) * direction.y;
            return depth > 0f && !float.IsInfinity(depth);
        }

        internal override bool Sweep(Physics.Shape query, Vector3 direction, float maxDistance, out float distance, out Vector3 point, out Vector3 normal)
        {
            point = Vector3.zero;
            normal = -direction;
            distance = 0f;
            if (Penetrate(query, out _, out _))
            {
                return true;
            }
            Vector3 low = query.Support(Vector3.down);
            if (!CastRay(low, direction, maxDistance, out distance, out normal))
            {
                return false;
            }
            point = low + direction * distance;
            return true;
        }
    }
}

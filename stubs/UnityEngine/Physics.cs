// Stand-in for UnityEngine's Physics (Unity can't be had here): queries test the ground hook, the water plane and the scene's colliders; Simulate moves rigidbodies.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Physics
    {
        public const int IgnoreRaycastLayer = 4;
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        // Stand-in hooks, set by the Valheim stand-in: ground height at (x, z) (null = no ground) and the water level (null = no water).
        public static Func<float, float, float> GroundHeight;
        public static int GroundLayer = LayerMask.NameToLayer("terrain");
        public static float? WaterLevel;
        public static int WaterLayer = LayerMask.NameToLayer("Water");

        private static readonly List<Collider> all = new List<Collider>();
        private static readonly List<Collider> found = new List<Collider>();
        private static readonly List<RaycastHit> hits = new List<RaycastHit>();
        private static readonly List<Rigidbody> bodies = new List<Rigidbody>();
        private static readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>();
        private static readonly int[] layerIgnores = new int[32];
        private static readonly Vector3[] axes = new Vector3[24];
        private static TerrainCollider ground;
        private static TerrainCollider water;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        /// <summary>
        /// Made on first use and not taken from the scene as Unity terrain is. The layer is set on
        /// every read, so a later change to GroundLayer applies.
        /// </summary>
        public static TerrainCollider GroundCollider
        {
            get
            {
                if (!ground)
                {
                    ground = new GameObject("Terrain").AddComponent<TerrainCollider>();
                }
                ground.gameObject.layer = GroundLayer;
                return ground;
            }
        }

        public static TerrainCollider WaterCollider
        {
            get
            {
                if (!water)
                {
                    water = new GameObject("Water").AddComponent<TerrainCollider>();
                    water.water = true;
                }
                water.gameObject.layer = WaterLayer;
                return water;
            }
        }

        internal static void Track(Collider collider)
        {
            all.Add(collider);
        }

        internal static void Track(Rigidbody body)
        {
            bodies.Add(body);
        }

        private static bool Active(Collider c)
        {
            if (!c || !c.enabled)
            {
                return false;
            }
            return StandIn.Live(c.gameObject);
        }

        private static List<Collider> Gather(int mask, QueryTriggerInteraction query)
        {
            found.Clear();
            for (int i = all.Count - 1; i >= 0; i--)
            {
                Collider c = all[i];
                if (!c)
                {
                    all.RemoveAt(i);
                    continue;
                }
                // Scene TerrainColliders are never gathered. Only the ground and water made from
                // the hooks take their place, whereas Unity queries every active TerrainCollider.
                if (c is TerrainCollider || !Active(c) || (mask & (1 << c.gameObject.layer)) == 0 ||
                    (c.isTrigger && query == QueryTriggerInteraction.Ignore))
                {
                    continue;
                }
                found.Add(c);
            }
            if (GroundHeight != null && (mask & (1 << GroundLayer)) != 0)
            {
                found.Add(GroundCollider);
            }
            if (WaterLevel.HasValue && (mask & (1 << WaterLayer)) != 0)
            {
                found.Add(WaterCollider);
            }
            return found;
        }

        private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            hits.Clear();
            float length = direction.magnitude;
            if (length < 1e-6f)
            {
                return hits;
            }
            Vector3 d = direction / length;
            foreach (Collider c in Gather(layerMask, query))
            {
                if (c.CastRay(origin, d, maxDistance, out float distance, out Vector3 normal))
                {
                    hits.Add(new RaycastHit { point = origin + d * distance, normal = normal, distance = distance, collider = c });
                }
            }
            // Hits are sorted nearest first; Unity gives RaycastAll and RaycastNonAlloc results in
            // no set order.
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits;
        }

        private static int Copy(List<RaycastHit> from, RaycastHit[] results)
        {
            int count = Math.Min(from.Count, results.Length);
            from.CopyTo(0, results, 0, count);
            return count;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Copy(Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> list = Cast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction);
            hitInfo = list.Count > 0 ? list[0] : default;
            return list.Count > 0;
        }

        private static int Overlap(Shape shape, Collider[] results, int layerMask, QueryTriggerInteraction query)
        {
            int count = 0;
            foreach (Collider c in Gather(layerMask, query))
            {
                if (results != null && count >= results.Length)
                {
                    break;
                }
                if (!c.Penetrate(shape, out _, out _))
                {
                    continue;
                }
                if (results == null)
                {
                    return 1;
                }
                results[count++] = c;
            }
            return count;
        }

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layermask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Overlap(Shape.Box(center, orientation, halfExtents), null, layermask, queryTriggerInteraction) > 0;
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Overlap(Shape.Box(center, orientation, halfExtents), results, mask, queryTriggerInteraction);
        }

        // Shapes already overlapping at the start are hit at distance 0 with a zero point, as in Unity.
        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hits.Clear();
            Vector3 d = direction.normalized;
            if (d.sqrMagnitude > 0.5f)
            {
                Shape shape = Shape.Capsule(point1, point2, radius);
                foreach (Collider c in Gather(layerMask, queryTriggerInteraction))
                {
                    if (c.Sweep(shape, d, maxDistance, out float distance, out Vector3 point, out Vector3 normal))
                    {
                        hits.Add(new RaycastHit { point = point, normal = normal, distance = distance, collider = c });
                    }
                }
                // Sorted nearest first here as well, where Unity sets no order.
                hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            }
            return Copy(hits, results);
        }

        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            if (!colliderA || !colliderB)
            {
                return false;
            }
            bool hasA = colliderA.GetShape(positionA, rotationA, out Shape a);
            bool hasB = colliderB.GetShape(positionB, rotationB, out Shape b);
            bool found;
            if (hasA && hasB)
            {
                Separate(a, b, out direction, out float gap, out _);
                distance = -gap;
                found = distance > 0f;
            }
            else if (hasA && colliderB is TerrainCollider)
            {
                found = colliderB.Penetrate(a, out direction, out distance);
            }
            else if (hasB && colliderA is TerrainCollider)
            {
                found = colliderA.Penetrate(b, out direction, out distance);
                direction = -direction;
            }
            else
            {
                found = false;
            }
            if (!found)
            {
                direction = Vector3.zero;
                distance = 0f;
            }
            return found;
        }

        /// <summary>
        /// Does nothing here; Unity uses it to push pending Transform changes into the physics
        /// scene.
        /// </summary>
        public static void SyncTransforms()
        {
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore)
            {
                if (ignored.Count > 8192)
                {
                    ignored.RemoveWhere(pair => !pair.Item1 || !pair.Item2);
                }
                ignored.Add((collider1, collider2));
                ignored.Add((collider2, collider1));
            }
            else
            {
                ignored.Remove((collider1, collider2));
                ignored.Remove((collider2, collider1));
            }
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2)
        {
            return ignored.Contains((collider1, collider2));
        }

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            if ((uint)layer1 >= 32 || (uint)layer2 >= 32)
            {
                return;
            }
            if (ignore)
            {
                layerIgnores[layer1] |= 1 << layer2;
                layerIgnores[layer2] |= 1 << layer1;
            }
            else
            {
                layerIgnores[layer1] &= ~(1 << layer2);
                layerIgnores[layer2] &= ~(1 << layer1);
            }
        }

        public static bool GetIgnoreLayerCollision(int layer1, int layer2)
        {
            return (uint)layer1 < 32 && (uint)layer2 < 32 && (layerIgnores[layer1] & (1 << layer2)) != 0;
        }

        // Stand-in: the frame loop calls this once per fixed step, after FixedUpdate. Bodies that are not kinematic
        // move by their velocity (with gravity) and are then pushed out of the ground and the solid colliders they hit.
        public static void Simulate(float step)
        {
            for (int i = bodies.Count - 1; i >= 0; i--)
            {
                if (!bodies[i])
                {
                    bodies.RemoveAt(i);
                }
            }
            foreach (Rigidbody body in bodies.ToArray())
            {
                body.Integrate(step);
            }
            Resolve();
        }

        /// <summary>
        /// Unity's solver acts on both bodies of a contact, but here only the body being visited
        /// moves. The other collider is pushed, if at all, on its own turn and against the shapes
        /// recorded at the start of this pass.
        /// </summary>
        private static void Resolve()
        {
            var solids = new List<Collider>();
            var owners = new List<Rigidbody>();
            var boxes = new List<Bounds>();
            var shapes = new List<Shape>();
            bool any = false;
            foreach (Collider c in all)
            {
                if (c is TerrainCollider || c.isTrigger || !Active(c) || !c.GetShape(out Shape shape))
                {
                    continue;
                }
                Rigidbody owner = c.attachedRigidbody;
                any |= owner && !owner.isKinematic;
                solids.Add(c);
                owners.Add(owner);
                shapes.Add(shape);
                boxes.Add(shape.Bounds());
            }
            if (!any)
            {
                return;
            }
            for (int i = 0; i < solids.Count; i++)
            {
                Rigidbody body = owners[i];
                if (!body || body.isKinematic || !solids[i].GetShape(out Shape mine))
                {
                    continue;
                }
                int layer = solids[i].gameObject.layer;
                int exclude = solids[i].excludeLayers;
                if (GroundHeight != null && !GetIgnoreLayerCollision(layer, GroundLayer) && (exclude & (1 << GroundLayer)) == 0 &&
                    GroundCollider.Penetrate(mine, out Vector3 up, out float depth))
                {
                    body.Push(up, depth);
                    mine = mine.Moved(up * depth);
                }
                for (int j = 0; j < solids.Count; j++)
                {
                    Collider other = solids[j];
                    int otherLayer = other.gameObject.layer;
                    if (j == i || owners[j] == body || (exclude & (1 << otherLayer)) != 0 || (other.excludeLayers & (1 << layer)) != 0 ||
                        GetIgnoreLayerCollision(layer, otherLayer) || GetIgnoreCollision(solids[i], other) || !Touch(mine.Bounds(), boxes[j]))
                    {
                        continue;
                    }
                    Separate(mine, shapes[j], out Vector3 n, out float gap, out _);
                    if (gap < 0f)
                    {
                        // A moving body much heavier than the one it meets yields only its share by mass.
                        float share = owners[j] && !owners[j].isKinematic && owners[j].mass < body.mass ? owners[j].mass / (body.mass + owners[j].mass) : 1f;
                        // For example, a body of mass 4 meeting a moving body of mass 1 moves a
                        // fifth of the depth. On its own turn the lighter body gets share 1 and
                        // moves the whole depth measured against the heavier body's starting
                        // shape.
                        body.Push(n, -gap, share);
                        mine = mine.Moved(n * (-gap * share));
                    }
                }
            }
        }

        private static bool Touch(Bounds a, Bounds b)
        {
            Vector3 amin = a.min, amax = a.max, bmin = b.min, bmax = b.max;
            return amin.x <= bmax.x && bmin.x <= amax.x && amin.y <= bmax.y && bmin.y <= amax.y && amin.z <= bmax.z && bmin.z <= amax.z;
        }

        private static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len = Vector3.Dot(ab, ab);
            return len < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
        }

        private static void SegmentSegment(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
            float s = 0f, t = 0f;
            const float eps = 1e-12f;
            if (a <= eps && e > eps)
            {
                t = Mathf.Clamp01(f / e);
            }
            else if (a > eps)
            {
                float c = Vector3.Dot(d1, r);
                if (e <= eps)
                {
                    s = Mathf.Clamp01(-c / a);
                }
                else
                {
                    float b = Vector3.Dot(d1, d2);
                    float denom = a * e - b * b;
                    s = denom > eps ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f)
                    {
                        t = 0f;
                        s = Mathf.Clamp01(-c / a);
                    }
                    else if (t > 1f)
                    {
                        t = 1f;
                        s = Mathf.Clamp01((b - c) / a);
                    }
                }
            }
            c1 = p1 + d1 * s;
            c2 = p2 + d2 * t;
        }

        // True when the segment crosses the box (both points then lie on the entry); otherwise the closest points.
        private static bool SegmentBox(Vector3 p, Vector3 q, Shape box, out Vector3 onSegment, out Vector3 onBox)
        {
            Quaternion inverse = Quaternion.Inverse(box.rotation);
            Vector3 lp = inverse * (p - box.a), d = inverse * (q - box.a) - lp;
            float t0 = 0f, t1 = 1f;
            bool crosses = true;
            for (int i = 0; i < 3 && crosses; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-9f)
                {
                    crosses = Mathf.Abs(lp[i]) <= box.half[i];
                    continue;
                }
                float ta = (-box.half[i] - lp[i]) / d[i], tb = (box.half[i] - lp[i]) / d[i];
                t0 = Mathf.Max(t0, Mathf.Min(ta, tb));
                t1 = Mathf.Min(t1, Mathf.Max(ta, tb));
                crosses = t0 <= t1;
            }
            if (crosses)
            {
                onSegment = onBox = p + (q - p) * t0;
                return true;
            }
            // The distance to a box is convex along the segment: golden-section search.
            float lo = 0f, hi = 1f;
            for (int k = 0; k < 40; k++)
            {
                float m1 = hi - (hi - lo) * 0.618034f, m2 = lo + (hi - lo) * 0.618034f;
                if (OutsideBox(lp + d * m1, box.half) < OutsideBox(lp + d * m2, box.half))
                {
                    hi = m2;
                }
                else
                {
                    lo = m1;
                }
            }
            onSegment = p + (q - p) * ((lo + hi) * 0.5f);
            onBox = box.CoreClosest(onSegment);
            return false;
        }

        private static float OutsideBox(Vector3 local, Vector3 half)
        {
            float sum = 0f;
            for (int i = 0; i < 3; i++)
            {
                float over = Mathf.Abs(local[i]) - half[i];
                if (over > 0f)
                {
                    sum += over * over;
                }
            }
            return sum;
        }

        private static int AddAxis(int count, Vector3 axis)
        {
            if (axis.sqrMagnitude > 1e-10f && count < axes.Length)
            {
                axes[count++] = axis.normalized;
            }
            return count;
        }

        // Signed distance between two shapes (negative: depth of penetration), the direction that moves a away
        // from b, and the point of b nearest to a. Cores that meet are separated along the best of the SAT axes.
        internal static void Separate(Shape a, Shape b, out Vector3 direction, out float distance, out Vector3 pointB)
        {
            Vector3 pa = Vector3.zero, pb = Vector3.zero;
            bool meet = true;
            if (!a.box && !b.box)
            {
                SegmentSegment(a.a, a.b, b.a, b.b, out pa, out pb);
                meet = (pa - pb).sqrMagnitude < 1e-12f;
            }
            else if (a.box && !b.box)
            {
                meet = SegmentBox(b.a, b.b, a, out pb, out pa);
            }
            else if (!a.box)
            {
                meet = SegmentBox(a.a, a.b, b, out pa, out pb);
            }
            if (!meet)
            {
                Vector3 d = pa - pb;
                float length = d.magnitude;
                direction = d / length;
                distance = length - a.radius - b.radius;
                pointB = pb + direction * b.radius;
                return;
            }
            int count = 0;
            Vector3 da = a.box ? Vector3.zero : a.b - a.a, db = b.box ? Vector3.zero : b.b - b.a;
            for (int i = 0; i < 3; i++)
            {
                if (a.box)
                {
                    count = AddAxis(count, a.Axis(i));
                }
                if (b.box)
                {
                    count = AddAxis(count, b.Axis(i));
                }
                for (int j = 0; j < 3; j++)
                {
                    if (a.box && b.box)
                    {
                        count = AddAxis(count, Vector3.Cross(a.Axis(i), b.Axis(j)));
                    }
                }
                count = AddAxis(count, Vector3.Cross(da, b.box ? b.Axis(i) : Vector3.zero));
                count = AddAxis(count, Vector3.Cross(db, a.box ? a.Axis(i) : Vector3.zero));
            }
            count = AddAxis(count, Vector3.Cross(da, db));
            Vector3 segment = da.sqrMagnitude > db.sqrMagnitude ? da : db;
            count = AddAxis(count, Vector3.Cross(segment, Mathf.Abs(segment.normalized.y) < 0.9f ? Vector3.up : Vector3.right));
            count = AddAxis(count, Vector3.up);
            count = AddAxis(count, Vector3.right);
            count = AddAxis(count, Vector3.forward);
            float best = float.PositiveInfinity;
            direction = Vector3.up;
            for (int i = 0; i < count; i++)
            {
                a.Project(axes[i], out float minA, out float maxA);
                b.Project(axes[i], out float minB, out float maxB);
                float forward = maxB - minA, backward = maxA - minB;
                float push = Mathf.Min(forward, backward);
                if (push < best)
                {
                    best = push;
                    direction = forward <= backward ? axes[i] : -axes[i];
                }
            }
            distance = -best;
            pointB = b.ClosestPoint(a.Center);
        }

        // A sphere or capsule is a segment a-b with a radius; a box has its centre in a (= b), a rotation and half extents.
        internal struct Shape
        {
            public bool box;
            public Vector3 a, b;
            public Quaternion rotation;
            public Vector3 half;
            public float radius;

            public static Shape Box(Vector3 center, Quaternion rotation, Vector3 half)
            {
                return new Shape { box = true, a = center, b = center, rotation = rotation, half = half };
            }

            public static Shape Capsule(Vector3 a, Vector3 b, float radius)
            {
                return new Shape { a = a, b = b, rotation = Quaternion.identity, radius = radius };
            }

            public Vector3 Center => (a + b) * 0.5f;

            public Shape Moved(Vector3 offset)
            {
                Shape s = this;
                s.a += offset;
                s.b += offset;
                return s;
            }

            public Vector3 Axis(int i)
            {
                return rotation * (i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward);
            }

            public void Project(Vector3 n, out float min, out float max)
            {
                if (box)
                {
                    float c = Vector3.Dot(a, n);
                    float e = 0f;
                    for (int i = 0; i < 3; i++)
                    {
                        e += Mathf.Abs(Vector3.Dot(Axis(i), n)) * half[i];
                    }
                    min = c - e;
                    max = c + e;
                    return;
                }
                float da = Vector3.Dot(a, n), db = Vector3.Dot(b, n);
                min = Mathf.Min(da, db) - radius;
                max = Mathf.Max(da, db) + radius;
            }

            public Vector3 Support(Vector3 d)
            {
                if (box)
                {
                    Vector3 p = a;
                    for (int i = 0; i < 3; i++)
                    {
                        Vector3 axis = Axis(i);
                        p += axis * (Vector3.Dot(axis, d) >= 0f ? half[i] : -half[i]);
                    }
                    return p;
                }
                return (Vector3.Dot(a, d) >= Vector3.Dot(b, d) ? a : b) + d.normalized * radius;
            }

            public Vector3 CoreClosest(Vector3 p)
            {
                if (!box)
                {
                    return OnSegment(a, b, p);
                }
                Vector3 local = Quaternion.Inverse(rotation) * (p - a);
                for (int i = 0; i < 3; i++)
                {
                    local[i] = Mathf.Clamp(local[i], -half[i], half[i]);
                }
                return a + rotation * local;
            }

            public Vector3 ClosestPoint(Vector3 p)
            {
                Vector3 q = CoreClosest(p);
                Vector3 d = p - q;
                float length = d.magnitude;
                return length <= radius ? p : q + d * (radius / length);
            }

            public Bounds Bounds()
            {
                Bounds bounds = new Bounds();
                if (box)
                {
                    Vector3 e = Vector3.zero;
                    for (int i = 0; i < 3; i++)
                    {
                        Vector3 axis = Axis(i);
                        e += new Vector3(Mathf.Abs(axis.x), Mathf.Abs(axis.y), Mathf.Abs(axis.z)) * half[i];
                    }
                    bounds.SetMinMax(a - e, a + e);
                }
                else
                {
                    Vector3 r = new Vector3(radius, radius, radius);
                    bounds.SetMinMax(Vector3.Min(a, b) - r, Vector3.Max(a, b) + r);
                }
                return bounds;
            }

            // A ray that starts inside the shape does not hit it, as in Unity.
            public bool Ray(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
            {
                distance = 0f;
                normal = Vector3.zero;
                if (box)
                {
                    Quaternion inverse = Quaternion.Inverse(rotation);
                    Vector3 lo = inverse * (origin - a), ld = inverse * direction;
                    float t0 = float.NegativeInfinity, t1 = float.PositiveInfinity;
                    Vector3 face = Vector3.zero;
                    for (int i = 0; i < 3; i++)
                    {
                        if (Mathf.Abs(ld[i]) < 1e-9f)
                        {
                            if (Mathf.Abs(lo[i]) > half[i])
                            {
                                return false;
                            }
                            continue;
                        }
                        float ta = (-half[i] - lo[i]) / ld[i], tb = (half[i] - lo[i]) / ld[i];
                        if (Mathf.Min(ta, tb) > t0)
                        {
                            t0 = Mathf.Min(ta, tb);
                            face = Vector3.zero;
                            face[i] = ld[i] > 0f ? -1f : 1f;
                        }
                        t1 = Mathf.Min(t1, Mathf.Max(ta, tb));
                    }
                    if (t0 > t1 || t0 < 0f || float.IsInfinity(t0))
                    {
                        return false;
                    }
                    distance = t0;
                    normal = rotation * face;
                    return true;
                }
                if ((origin - OnSegment(a, b, origin)).sqrMagnitude <= radius * radius)
                {
                    return false;
                }
                float best = float.PositiveInfinity;
                Vector3 axisVector = b - a;
                float length = axisVector.magnitude;
                if (length > 1e-6f)
                {
                    Vector3 u = axisVector / length, m = origin - a;
                    Vector3 mp = m - u * Vector3.Dot(m, u), dp = direction - u * Vector3.Dot(direction, u);
                    float qa = Vector3.Dot(dp, dp), qb = 2f * Vector3.Dot(mp, dp), qc = Vector3.Dot(mp, mp) - radius * radius;
                    float disc = qb * qb - 4f * qa * qc;
                    if (qa > 1e-12f && disc >= 0f)
                    {
                        float t = (-qb - Mathf.Sqrt(disc)) / (2f * qa);
                        float s = Vector3.Dot(m + direction * t, u);
                        if (t >= 0f && s >= 0f && s <= length)
                        {
                            best = t;
                        }
                    }
                }
                best = Mathf.Min(best, SphereRay(a, origin, direction));
                best = Mathf.Min(best, SphereRay(b, origin, direction));
                if (float.IsInfinity(best))
                {
                    return false;
                }
                distance = best;
                Vector3 point = origin + direction * best;
                normal = (point - OnSegment(a, b, point)).normalized;
                return true;
            }

            private float SphereRay(Vector3 center, Vector3 origin, Vector3 direction)
            {
                Vector3 m = origin - center;
                float b = Vector3.Dot(m, direction), c = Vector3.Dot(m, m) - radius * radius;
                float disc = b * b - c;
                if (disc < 0f)
                {
                    return float.PositiveInfinity;
                }
                float t = -b - Mathf.Sqrt(disc);
                return t >= 0f ? t : float.PositiveInfinity;
            }
        }
    }
}

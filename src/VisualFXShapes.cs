using UnityEngine;

namespace JormungandrWorldSerpent
{
    /// <summary>
    /// Plain line shapes for world markers. A ring is a looped LineRenderer on the returned object,
    /// drawn in world space, so SetRing places it wherever its parent is.
    /// </summary>
    internal static class VisualFXShapes
    {
        private const int RingSegments = 64;
        private static Material material;

        internal static GameObject Ring(string name, Transform parent, Color color, float width)
        {
            var ring = new GameObject(name);
            ring.transform.SetParent(parent, false);
            var line = ring.AddComponent<LineRenderer>();
            if (material == null) { var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color"); if (shader != null) material = new Material(shader); }
            line.sharedMaterial = material; line.useWorldSpace = true; line.loop = true; line.positionCount = RingSegments;
            line.startWidth = line.endWidth = width; line.startColor = line.endColor = color;
            return ring;
        }

        internal static void SetRing(GameObject ring, Vector3 centre, float radius, float width)
        {
            var line = ring != null ? ring.GetComponent<LineRenderer>() : null;
            if (line == null) return;
            line.startWidth = line.endWidth = width;
            for (int i = 0; i < line.positionCount; i++)
            {
                float angle = i * 2f * Mathf.PI / line.positionCount;
                line.SetPosition(i, centre + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius));
            }
        }
    }
}

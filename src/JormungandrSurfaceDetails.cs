/*
 * Turns one named part's flat coordinate list and triangle indices into a Unity mesh. Each part
 * carries a bone index and a head flag. `MakeMesh` reads the coordinates as vertices, narrows neck
 * spike and occipital crest parts horizontally, then recalculates normals and bounds.
 */
using UnityEngine;

namespace JormungandrWorldSerpent
{
internal static partial class JormungandrSurfaceDetails
{
internal sealed class Part
{
    internal readonly string Name;
    internal readonly int Bone;
    internal readonly bool Head;
    internal readonly float[] Coordinates;
    internal readonly int[] Triangles;

    internal Part(string name, int bone, bool head, float[] coords, int[] triangles)
    {
        Name = name; Bone = bone; Head = head; Coordinates = coords; Triangles = triangles;
    }

    internal Mesh MakeMesh()
    {
        var mesh = new Mesh { name = "Jormungandr_v31_61_PreciseSurface_" + Name };
        // Coordinates are x, y, z triples, so integer division gives the vertex count: 9 floats
        // make 3 vertices, and any leftover floats are ignored.
        var vertices = new Vector3[Coordinates.Length / 3];
        for (var i = 0; i < vertices.Length; i++)
        {
            vertices[i] = new Vector3(Coordinates[i * 3], Coordinates[i * 3 + 1], Coordinates[i * 3 + 2]);
        }
        // Only neck spike and crest parts change: each vertex moves toward the part's centroid,
        // keeping 94% of its x offset and 96% of its z offset, while y stays as it is. A vertex
        // with x 10 and a centroid x of 0 ends at 9.4.
        if (Name.Contains("NECK_Spike_") || Name.Contains("NECK_OccipitalCrest_"))
        {
            var centroid = Vector3.zero;
            foreach (var vertex in vertices) { centroid += vertex; }
            centroid /= vertices.Length;
            for (var i = 0; i < vertices.Length; i++)
            {
                var vertex = vertices[i];
                vertex.x = Mathf.Lerp(centroid.x, vertex.x, .94f);
                vertex.z = Mathf.Lerp(centroid.z, vertex.z, .96f);
                vertices[i] = vertex;
            }
        }
        mesh.vertices = vertices;
        mesh.triangles = Triangles;
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }
}
}
}

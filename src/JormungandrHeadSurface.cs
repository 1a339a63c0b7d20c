/*
 * Supplies geometry helpers for the serpent head: substring tests that sort part names into crown
 * or jaw groups, a strict reader for an embedded binary table of contact parts, and a builder that
 * turns a point cloud into a convex mesh. ReadContactSkin checks every count, coordinate and index
 * before returning, and throws InvalidDataException at the first bad value, so callers get either
 * the whole list or an exception. ConvexPiece samples extreme points along a fixed set of
 * directions and seeds a tetrahedron from them. It then grows a hull one point at a time, using
 * Face to keep normals pointing away from the seed centroid and Edge to find the horizon of
 * removed faces.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace JormungandrWorldSerpent;

internal static class JormungandrHeadSurface
{
    /// <summary>
    /// The tests are ordinal and case-sensitive, so a name matches only when it contains one of
    /// these fragments exactly.
    /// </summary>
    internal static bool IsOversizedCrown(string name)
    {
        return name.Contains("GOLIATH_Crown_Shield") || name.Contains("V08_DorsalCrownShield");
    }

    internal static bool IsJawPart(string name)
    {
        return name.Contains("_JAW_") || name.Contains("TONGUE_")
            || name.Contains("GOLIATH_Mandible") || name.Contains("GOLIATH_HeavyChin");
    }

    internal static List<ContactPart> ReadContactSkin()
    {
        // A missing resource throws instead of yielding an empty list, and a truncated stream
        // makes the BinaryReader throw EndOfStreamException partway through.
        using var stream = typeof(JormungandrHeadSurface).Assembly.GetManifestResourceStream("Jormungandr.ContactSkin182")
            ?? throw new System.IO.InvalidDataException("Missing contact skin resource");
        using var reader = new System.IO.BinaryReader(stream);
        // The first eight bytes must equal the expected tag exactly, including its two trailing
        // zero bytes.
        if (System.Text.Encoding.ASCII.GetString(reader.ReadBytes(8)) != "JHS182\0\0") throw new System.IO.InvalidDataException("Contact skin header");
        int parts = reader.ReadInt32();
        // The count is limited to 20..1024 before the list is sized, which keeps a corrupt count
        // from driving a huge allocation.
        if (parts < 20 || parts > 1024) throw new System.IO.InvalidDataException("Contact skin count");
        var result = new List<ContactPart>(parts);
        for (int p = 0; p < parts; p++)
        {
            // Source is a length-prefixed BinaryReader string, Mount follows it, and then come the
            // vertex and index counts.
            var part = new ContactPart { Source = reader.ReadString(), Mount = reader.ReadInt32() };
            int vertices = reader.ReadInt32(), indices = reader.ReadInt32();
            // A part needs 4..128 vertices and 12..720 indices that form whole triangles, so 36
            // indices pass and 37 fail the modulo test; Mount may range from -2 to 81.
            if (part.Source.Length > 128 || part.Mount < -2 || part.Mount > 81
                || vertices < 4 || vertices > 128 || indices < 12 || indices > 720 || indices % 3 != 0) throw new System.IO.InvalidDataException("Contact skin part");
            part.Vertices = new Vector3[vertices];
            part.Triangles = new int[indices];
            for (int v = 0; v < vertices; v++)
            {
                var point = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                // Infinities pass the NaN test but exceed the 100 limit, so every accepted
                // coordinate is finite and within ±100.
                if (float.IsNaN(point.x) || float.IsNaN(point.y) || float.IsNaN(point.z)
                    || Mathf.Max(Mathf.Abs(point.x), Mathf.Max(Mathf.Abs(point.y), Mathf.Abs(point.z))) > 100f) throw new System.IO.InvalidDataException("Contact skin vertex");
                part.Vertices[v] = point;
            }
            for (int i = 0; i < indices; i++)
            {
                int index = reader.ReadInt32();
                // Indices are checked against this part's own vertex count, so a triangle can only
                // reference vertices of its own part.
                if (index < 0 || index >= vertices) throw new System.IO.InvalidDataException("Contact skin index");
                part.Triangles[i] = index;
            }
            result.Add(part);
        }
        // Any bytes after the last part make the whole resource invalid.
        if (stream.Position != stream.Length) throw new System.IO.InvalidDataException("Contact skin trailing data");
        return result;
    }

    internal sealed class ContactPart
    {
        internal string Source;
        internal int Mount;
        internal Vector3[] Vertices;
        internal int[] Triangles;
    }

    internal static Mesh ConvexPiece(List<Vector3> source, string name)
    {
        if (source.Count < 4) return null;
        var points = new List<Vector3>();
        // Picks the farthest source point along each of the 98 sampling directions and drops
        // duplicates, so there are at most 98 distinct candidates.
        foreach (Vector3 dir in SuportPointSupport())
        {
            Vector3 best = source[0];
            float bestDot = Vector3.Dot(best, dir);
            foreach (Vector3 point in source)
            {
                float dot = Vector3.Dot(point, dir);
                if (dot > bestDot) { best = point; bestDot = dot; }
            }
            if (!points.Contains(best)) points.Add(best);
        }
        if (points.Count < 4) return null;
        // The seed tetrahedron uses points[0], the candidate farthest from it, the one farthest
        // from that line, and the one farthest from that plane.
        int first = 0, second = 0, third = 0;
        for (int i = 1; i < points.Count; i++)
        {
            if ((points[i] - points[0]).sqrMagnitude > (points[first] - points[0]).sqrMagnitude) first = i;
        }
        Vector3 axis = (points[first] - points[0]).normalized;
        for (int i = 1; i < points.Count; i++)
        {
            if (Vector3.Cross(axis, points[i] - points[0]).sqrMagnitude > Vector3.Cross(axis, points[second] - points[0]).sqrMagnitude) second = i;
        }
        Vector3 normal = Vector3.Cross(axis, points[second] - points[0]).normalized;
        for (int i = 1; i < points.Count; i++)
        {
            if (Mathf.Abs(Vector3.Dot(normal, points[i] - points[0])) > Mathf.Abs(Vector3.Dot(normal, points[third] - points[0]))) third = i;
        }
        // Axis and normal are unit vectors, so this dot is the true distance from the seed plane.
        // A candidate set flatter than 0.035 is rejected, and so is the collinear case, where
        // second stays 0 and normal is zero.
        if (Mathf.Abs(Vector3.Dot(normal, points[third] - points[0])) < 0.035f) return null;
        // The centroid lies inside the seed tetrahedron, and every later face is oriented away
        // from it.
        Vector3 center = (points[0] + points[first] + points[second] + points[third]) * 0.25f;
        var faces = new List<Face>
        {
            new Face(0, first, second, points, center), new Face(0, first, third, points, center),
            new Face(0, second, third, points, center), new Face(first, second, third, points, center)
        };
        for (int p = 1; p < points.Count; p++)
        {
            if (p == first || p == second || p == third) continue;
            var edges = new HashSet<(int Start, int End)>();
            for (int f = faces.Count - 1; f >= 0; f--)
            {
                Face face = faces[f];
                // Faces that the point lies at least 0.004 in front of are visible and get
                // removed; a point behind every face adds nothing.
                if (Vector3.Dot(face.Normal, points[p] - points[face.A]) < 0.004f) continue;
                // An edge shared by two removed faces arrives once in each direction and cancels
                // out, leaving only the horizon loop.
                Edge(face.A, face.B, ref edges); Edge(face.B, face.C, ref edges); Edge(face.C, face.A, ref edges);
                faces.RemoveAt(f);
            }
            foreach (var edge in edges)
            {
                var next = new Face(edge.Start, edge.End, p, points, center);
                // A degenerate triangle normalizes to a zero vector, so the 0.5 threshold drops
                // it.
                if (next.Normal.sqrMagnitude > 0.5f) faces.Add(next);
            }
        }
        if (faces.Count < 4 || faces.Count > 240) return null;
        // Every candidate becomes a vertex, including any left inside the hull, so the face
        // indices map onto the points list directly.
        var ordered = new List<Vector3>(points);
        var triangles = new List<int>();
        foreach (Face face in faces) { triangles.Add(face.A); triangles.Add(face.B); triangles.Add(face.C); }
        var mesh = new Mesh { name = name };
        mesh.SetVertices(ordered);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Returns every integer vector on the surface of the 5×5×5 cube around the origin, which is
    /// 125 minus the 27 inner vectors, or 98. They are not unit length, but a positive scale leaves
    /// each argmax unchanged.
    /// </summary>
    private static List<Vector3> SuportPointSupport()
    {
        var directions = new List<Vector3>();
        for (int x = -2; x <= 2; x++)
        {
            for (int y = -2; y <= 2; y++)
            {
                for (int z = -2; z <= 2; z++)
                {
                    if (Mathf.Max(Mathf.Abs(x), Mathf.Max(Mathf.Abs(y), Mathf.Abs(z))) == 2) directions.Add(new Vector3(x, y, z));
                }
            }
        }
        return directions;
    }

    private struct Face
    {
        internal int A, B, C;
        internal Vector3 Normal;
        /// <summary>
        /// Swaps B and C when the normal points toward inside, so A, B, C wind with Normal facing
        /// away from the centroid.
        /// </summary>
        internal Face(int a, int b, int c, List<Vector3> points, Vector3 inside)
        {
            A = a; B = b; C = c;
            Normal = Vector3.Cross(points[b] - points[a], points[c] - points[a]).normalized;
            if (Vector3.Dot(Normal, inside - points[a]) > 0f) { B = c; C = b; Normal = -Normal; }
        }
    }

    /// <summary>
    /// Toggles a directed edge: adding (a,b) cancels an existing (b,a), which is the same edge seen
    /// from the neighbouring face.
    /// </summary>
    private static void Edge(int a, int b, ref HashSet<(int, int)> edges)
    {
        if (!edges.Remove((b, a))) edges.Add((a, b));
    }
}

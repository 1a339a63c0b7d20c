/*
 * Gives a set of serpent items custom art, and does nothing on a headless session. TryIcon maps an
 * item's prefab-name prefix to an embedded raw-pixel resource, builds a sprite once per resource
 * and caches it in icons. ScaleModel hides the item's existing attach model and builds a layered
 * replacement from four copies of the Kite mesh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Jotunn.Managers;
using UnityEngine;

namespace JormungandrWorldSerpent;

internal static class JormungandrInventoryArt
{
    private static readonly Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>();

    internal static bool TryIcon(ItemDrop item)
    {
        if (JormungandrNetworkSession.Headless || item == null) return false;
        string prefab = item.gameObject.name;
        // Prefixes are tried in order with ordinal comparison; a prefab that matches none returns
        // false and keeps its existing icons.
        string file = prefab.StartsWith("Jormungandr_WandererScaleFragment", StringComparison.Ordinal) ? "wanderer_scale_fragment"
            : prefab.StartsWith("Jormungandr_WandererOreLump", StringComparison.Ordinal) ? "wanderer_ore_lump"
            : prefab.StartsWith("Jormungandr_Schuppe", StringComparison.Ordinal) ? "scale"
            : prefab.StartsWith("Jormungandr_Tiefenschuppe", StringComparison.Ordinal) ? "depthscale"
            : prefab.StartsWith("Jormungandr_HornDerTiefe", StringComparison.Ordinal) ? "horn"
            : prefab.StartsWith("Jormungandr_Rufpfeife", StringComparison.Ordinal) ? "whistle" : null;
        if (file == null) return false;
        // The null test also catches a cached sprite whose Unity object has been destroyed, and
        // loads it again.
        if (!icons.TryGetValue(file, out Sprite icon) || icon == null)
        {
            using (Stream stream = typeof(Plugin).Assembly.GetManifestResourceStream("Jormungandr.Inventory." + file))
            {
                if (stream == null) return false;
                using (var reader = new BinaryReader(stream))
                {
                    // ReadBytes returns fewer bytes when the stream is short, so a resource under
                    // 262,144 bytes (256×256×4 RGBA32) fails; any extra bytes are ignored.
                    byte[] data = reader.ReadBytes(256 * 256 * 4);
                    if (data.Length != 256 * 256 * 4) return false;
                    var texture = new Texture2D(256, 256, TextureFormat.RGBA32, false) { name = "Jorm145_" + file };
                    texture.wrapMode = TextureWrapMode.Clamp;
                    texture.LoadRawTextureData(data);
                    // Uploads the texture without mipmaps and marks it no longer readable, which
                    // drops the CPU-side copy.
                    texture.Apply(false, true);
                    icon = Sprite.Create(texture, new Rect(0, 0, 256, 256), new Vector2(0.5f, 0.5f));
                    icons[file] = icon;
                }
            }
        }
        // Replaces the whole icon array with the one cached sprite, which every item using this
        // file shares.
        item.m_itemData.m_shared.m_icons = new[] { icon };
        return true;
    }

    internal static void ScaleModel(ItemDrop item)
    {
        if (JormungandrNetworkSession.Headless || item == null) return;
        Transform original = item.transform.Find("attach");
        if (original == null) return;
        // Falls back to the game's creature shader when Standard is not found; with neither
        // shader, the original model is left untouched.
        Shader shader = Shader.Find("Standard") ?? Shader.Find("Custom/Creature");
        if (shader == null) return;
        // The old child is renamed and a new one named attach is created, so later lookups by that
        // name find the replacement while the hidden original stays in place with its renderers
        // off.
        original.name = "native_scale_hidden";
        foreach (Renderer renderer in original.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
        var root = new GameObject("attach");
        root.transform.SetParent(item.transform, false);
        var teal = new Material(shader) { name = "Jorm scale teal", color = new Color(0.035f, 0.120f, 0.140f) };
        var ridge = new Material(shader) { name = "Jorm scale ridge", color = new Color(0.100f, 0.250f, 0.270f) };
        var wornBronze = new Material(shader) { name = "Jorm scale worn bronze", color = new Color(0.470f, 0.340f, 0.150f) };
        foreach (Material material in new[] { teal, ridge, wornBronze })
        {
            material.SetFloat("_Metallic", 0.28f);
            material.SetFloat("_Glossiness", 0.38f);
        }
        for (int layer = 0; layer < 4; layer++)
        {
            var piece = new GameObject("Kite scale ridge " + layer);
            piece.transform.SetParent(root.transform, false);
            // Each layer sits 0.055 higher and 0.060 further back and shrinks by 0.17, so layer 3
            // has a scale of 1 - 0.51 = 0.49.
            piece.transform.localPosition = new Vector3(0f, 0.055f * layer, -0.060f * layer);
            piece.transform.localScale = Vector3.one * (1f - 0.17f * layer);
            // Each layer gets its own new mesh.
            Mesh mesh = Kite();
            piece.AddComponent<MeshFilter>().sharedMesh = mesh;
            var rendererA = piece.AddComponent<MeshRenderer>();
            // Submesh 0 is teal on the bottom layer and ridge on the layers above; submesh 1 is
            // worn bronze on every layer.
            rendererA.sharedMaterials = new[] { layer == 0 ? teal : ridge, wornBronze };
        }
    }

    private static Mesh Kite()
    {
        // Eight points at y=0 outline the kite. The inner ring, at indices 8–15, is 0.88 times
        // that outline raised by 0.08, with an apex at index 16 and an underside point at 17.
        var outer = new List<Vector3>
        {
            new Vector3(0.00f, 0f, -0.95f), new Vector3(-0.38f, 0f, -0.38f), new Vector3(-0.55f, 0f, 0.23f), new Vector3(-0.32f, 0f, 0.63f),
            new Vector3(0.00f, 0f, 0.91f), new Vector3(0.32f, 0f, 0.63f), new Vector3(0.55f, 0f, 0.23f), new Vector3(0.38f, 0f, -0.38f)
        };
        var points = new List<Vector3>(outer);
        foreach (Vector3 point in outer) points.Add(point * 0.88f + Vector3.up * 0.080f);
        points.Add(new Vector3(0f, 0.240f, 0.050f));
        points.Add(new Vector3(0f, -0.080f, 0.050f));
        var triangles = new List<int>();
        var undersideTriangles = new List<int>();
        for (int edge = 0; edge < 8; edge++)
        {
            int next = (edge + 1) % 8;
            // Submesh 0 gets the top cone from the inner ring to the apex and the bottom cone from
            // the outer ring to index 17. The band between the two rings goes to submesh 1, two
            // triangles per side, which closes the shape.
            triangles.Add(8 + edge); triangles.Add(8 + next); triangles.Add(16);
            triangles.Add(edge); triangles.Add(17); triangles.Add(next);
            undersideTriangles.Add(edge); undersideTriangles.Add(next); undersideTriangles.Add(8 + next);
            undersideTriangles.Add(edge); undersideTriangles.Add(8 + next); undersideTriangles.Add(8 + edge);
        }
        var mesh = new Mesh { name = "Jorm145 layered closed kite scale" };
        mesh.SetVertices(points);
        mesh.subMeshCount = 2;
        mesh.SetTriangles(triangles, 0);
        mesh.SetTriangles(undersideTriangles, 1);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }
}

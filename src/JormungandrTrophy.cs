/*
 * Registers two trophy items cloned from the game's serpent trophy, a normal and a hatred variant.
 * On non-headless instances it swaps each one's visible model for a head cut from the boss model.
 * RegisterOne creates and adds the item first. TryBuildHead then bakes the boss's skinned meshes,
 * keeps the triangles near the head, tints them for the hatred variant, scales them to a fixed
 * size and hangs them under a new attach child. When that works, JormungandrTrophyDropVisual is
 * added so dropped copies place that child at their own scale and angle; otherwise the cloned
 * trophy model stays.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace JormungandrWorldSerpent;

internal static class JormungandrTrophy
{
    internal const string PrefabName = "Jormungandr_Kopftrophaee";
    internal const string HatePrefabName = "Jormungandr_HassKopftrophaee";
    /// <summary>
    /// Target size, in mesh units, for the larger of the head's width and height, before the drop
    /// visual scales it down.
    /// </summary>
    private const float MaxFrontSize = 12f;
    internal static string ForLoot(int scales) { return JormungandrPolishRules.TrophyForLoot(scales); }
    internal static void Register()
    {
        // Each variant is registered in its own try, so a failure in one is logged and the other
        // is still attempted.
        foreach (bool hatred in new[] { false, true })
        {
            try { RegisterOne(hatred); }
            catch (Exception e) { Debug.LogError("[Jörmungandr-Trophäe] hatred=" + hatred + " " + e); }
        }
    }
    private static void RegisterOne(bool hatred)
    {
        string name = hatred ? HatePrefabName : PrefabName;
        // Returns early when an item of this name is already registered, so a repeated Register
        // call adds nothing twice.
        if (ItemManager.Instance.GetItem(name) != null) return;
        CustomItem custom = new CustomItem(name, "TrophySerpent", new ItemConfig { Name = hatred ? "Trophäe: Hass des Meeres" : "Trophäe: Jörmungandr", Description = hatred ? "Der abgetrennte Kopf der wahren ZornS" : "Der abgetrennte Kopf der schlange", StackSize = 1 });
        ItemDrop item = custom.ItemDrop;
        if (item == null) throw new InvalidOperationException("Valheim-Schlangentrophäe fehlt.");
        // Turns off automatic pickup and automatic removal for the dropped trophy; Floating is
        // added only if the clone lacks it.
        item.m_autoPickup = false; item.m_autoDestroy = false;
        if (item.GetComponent<Floating>() == null) item.gameObject.AddComponent<Floating>();
        item.gameObject.AddComponent<JormungandrSurfaceLoot>();
        // The item is added before the head is built, so it stays registered with the cloned
        // trophy model if TryBuildHead fails.
        if (!ItemManager.Instance.AddItem(custom)) throw new InvalidOperationException("Trophäenregistrierung fehlgeschlagen: " + name);
        // Headless instances skip the mesh work, and the drop visual component goes only on items
        // whose head was built.
        bool isBossModel = !JormungandrNetworkSession.Headless && TryBuildHead(item.transform, hatred);
        if (isBossModel) item.gameObject.AddComponent<JormungandrTrophyDropVisual>();
        JormungandrWorldForge.ApplyModelIcon(custom.ItemDrop);
        JormungandrDiagnostics.Event("JORM_TROPHY_REGISTERED", "prefab=" + name + " hatred=" + hatred + " model=" + (isBossModel ? "boss_head" : "vanilla_fallback"));
    }
    private static bool TryBuildHead(Transform item, bool hatred)
    {
        // Baked meshes collect here until they are placed; any still listed when the method leaves
        // are destroyed in the finally block.
        List<HeadPart> sourceParts = new List<HeadPart>();
        GameObject source = null, rig = null;
        try
        {
            GameObject bossModel = HeadScalePreview.GetBossVisualPrefab();
            Transform anchor = item.Find("attach");
            if (bossModel == null || anchor == null) return false;
            // The boss copy is made under an inactive rig so it stays inactive while its meshes
            // are baked; destroying the rig in finally removes the copy.
            rig = new GameObject("Jormungandr Trophäen-Backpose"); rig.SetActive(false);
            source = UnityEngine.Object.Instantiate(bossModel, rig.transform, false);
            Transform spine = null, neck = null;
            foreach (Transform bone in source.GetComponentsInChildren<Transform>(true))
            {
                // SPINE_000 is taken as the head point and SPINE_001 as the neck, and both must be
                // found.
                if (bone.name == "SPINE_000") spine = bone;
                else if (bone.name == "SPINE_001") neck = bone;
            }
            if (spine == null || neck == null) return false;
            // The axis runs from neck to head, flattened to the horizontal; if the head sits
            // straight above the neck, the flattened vector is near zero and the build is refused.
            Vector3 head = spine.position; Vector3 backward = Vector3.ProjectOnPlane(head - neck.position, Vector3.up).normalized;
            if (backward.sqrMagnitude < 0.01f) return false;
            // The cut depth is 1.35 times the head-to-neck distance: with a distance of 2, any
            // triangle with a vertex more than 2.7 back toward the neck is dropped.
            Vector3 side = Vector3.Cross(Vector3.up, backward); float keep = Vector3.Distance(head, neck.position) * 1.35f;
            Bounds front = new Bounds(); bool hasFront = false;
            foreach (SkinnedMeshRenderer renderer in source.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (renderer.sharedMesh == null) continue;
                // BakeMesh captures the current pose; each vertex and normal is then taken to
                // world space and re-expressed around the head in a frame of side, world up and
                // neck-to-head axis.
                Mesh part = new Mesh(); renderer.BakeMesh(part);
                Vector3[] vertices = part.vertices, normals = part.normals;
                for (int i = 0; i < vertices.Length; i++)
                {
                    Vector3 local = renderer.transform.TransformPoint(vertices[i]) - head;
                    vertices[i] = new Vector3(Vector3.Dot(local, side), local.y, Vector3.Dot(local, backward));
                    if (i < normals.Length)
                    {
                        Vector3 normal = renderer.transform.TransformDirection(normals[i]);
                        normals[i] = new Vector3(Vector3.Dot(normal, side), normal.y, Vector3.Dot(normal, backward));
                    }
                }
                bool kept = false;
                for (int sub = 0; sub < part.subMeshCount; sub++)
                {
                    int[] old = part.GetTriangles(sub); List<int> indices = new List<int>();
                    for (int i = 0; i < old.Length; i += 3)
                    {
                        int a = old[i], b = old[i + 1], c = old[i + 2];
                        if (vertices[a].z < -keep || vertices[b].z < -keep || vertices[c].z < -keep) continue;
                        indices.Add(a); indices.Add(b); indices.Add(c);
                        // The bounds start at the first kept vertex rather than a default box,
                        // which would pull the origin into the size.
                        if (!hasFront)
                        {
                            front = new Bounds(vertices[a], Vector3.zero);
                            hasFront = true;
                        }
                        front.Encapsulate(vertices[a]); front.Encapsulate(vertices[b]); front.Encapsulate(vertices[c]);
                    }
                    // Vertex arrays keep their full length, so existing indices stay valid; a
                    // renderer with no triangles left in any submesh has its mesh destroyed and is
                    // skipped.
                    part.SetTriangles(indices, sub, false);
                    kept |= indices.Count > 0;
                }
                if (!kept) { UnityEngine.Object.Destroy(part); continue; }
                part.vertices = vertices;
                if (normals.Length == vertices.Length) part.normals = normals; else part.RecalculateNormals();
                Material[] materials = renderer.sharedMaterials;
                if (hatred)
                {
                    for (int i = 0; i < materials.Length; i++)
                    {
                        Material material = materials[i];
                        // Only materials passing NormalSkinMaterial are copied and tinted; the
                        // others stay shared with the boss.
                        if (material == null || !JormungandrSecretRules.NormalSkinMaterial(renderer.name, material.name)) continue;
                        Material trophy = new Material(material) { name = "Jorm149_HatredTrophy_" + material.name };
                        foreach (string property in new[] { "_Color", "_BaseColor", "_TintColor" })
                        {
                            if (!trophy.HasProperty(property)) continue;
                            Color color = material.GetColor(property);
                            // Brightness sets the shade: 0.3 per channel sums to 0.9, giving level
                            // 1 and the base dark red, while 0.1 per channel gives 0.33, clamped
                            // up to 0.38.
                            float level = Mathf.Clamp((color.r + color.g + color.b) / 0.9f, 0.38f, 1.2f);
                            Color darkBlood = new Color(0.19f, 0.055f, 0.075f) * level;
                            darkBlood.a = color.a;
                            trophy.SetColor(property, darkBlood);
                        }
                        materials[i] = trophy;
                    }
                }
                sourceParts.Add(new HeadPart { Mesh = part, Materials = materials });
            }
            if (!hasFront || sourceParts.Count == 0 || Mathf.Max(front.size.x, front.size.y) <= 0.01f) return false;
            // The larger of width and height is scaled to MaxFrontSize, so a 4 by 3 head gets
            // scale 3 and becomes 12 by 9; the anchor is the centre of the face at the neck-side
            // cut.
            float scale = MaxFrontSize / Mathf.Max(front.size.x, front.size.y), anchorZ = front.min.z;
            Vector3 anchorCenter = new Vector3(front.center.x, front.center.y, anchorZ);
            GameObject container = new GameObject("Jörmungandr-Kopf");
            container.transform.SetParent(item, false);
            // The 90 degree turn about x maps the neck-to-head axis onto local down, so the cut
            // face sits at the origin with the head below it; the drop visual turns it back.
            Quaternion transform = Quaternion.Euler(90f, 0f, 0f);
            foreach (HeadPart part in sourceParts)
            {
                Vector3[] vertices = part.Mesh.vertices;
                for (int i = 0; i < vertices.Length; i++) vertices[i] = transform * ((vertices[i] - anchorCenter) * scale);
                part.Mesh.vertices = vertices;
                Vector3[] normals = part.Mesh.normals;
                for (int i = 0; i < normals.Length; i++) normals[i] = transform * normals[i];
                if (normals.Length == vertices.Length) part.Mesh.normals = normals;
                else part.Mesh.RecalculateNormals();
                part.Mesh.RecalculateBounds();
                GameObject piece = new GameObject("Kopfoberfläche"); piece.transform.SetParent(container.transform, false);
                piece.AddComponent<MeshFilter>().sharedMesh = part.Mesh;
                piece.AddComponent<MeshRenderer>().sharedMaterials = part.Materials;
            }
            // Every renderer outside the new head is disabled, the cloned trophy model included.
            foreach (Renderer renderer in item.GetComponentsInChildren<Renderer>(true))
                if (!renderer.transform.IsChildOf(container.transform)) renderer.enabled = false;
            // Renaming the old anchor makes the new container the child that the lookup for attach
            // in JormungandrTrophyDropVisual finds.
            anchor.name = "vanilla_trophy_hidden"; container.name = "attach";
            JormungandrDiagnostics.Event("JORM_TROPHY_SIZE", "width=" + (front.size.x * scale) + " height=" + (front.size.y * scale) + " depth=" + (front.size.z * scale));
            // Clearing the list hands the meshes over to the new pieces, so the finally block does
            // not destroy them.
            sourceParts.Clear();
            return true;
        }
        catch (Exception e) { Debug.LogWarning("[Jörmungandr-Trophäe] Kopfmodell nicht extrahierbar: " + e); return false; }
        finally
        {
            if (rig != null) UnityEngine.Object.Destroy(rig);
            foreach (HeadPart part in sourceParts) UnityEngine.Object.Destroy(part.Mesh);
        }
    }
    /// <summary>
    /// Holds one baked, trimmed mesh with its material array until it is placed.
    /// </summary>
    private sealed class HeadPart { internal Mesh Mesh; internal Material[] Materials; }
}

public sealed class JormungandrTrophyDropVisual : MonoBehaviour
{
    /// <summary>
    /// Acts only on instances with a valid ZNetView. It shrinks the built head by 0.075, so a 12
    /// unit face becomes 0.9, undoes the 90 degree turn baked into the mesh, then offsets it.
    /// </summary>
    private void Start()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return;
        Transform head = transform.Find("attach");
        if (head == null) return;
        head.localScale = Vector3.one * 0.075f;
        head.localRotation = Quaternion.Euler(-90f, 0f, 0f);
        head.localPosition = new Vector3(0f, 0.38f, -0.4f);
    }
}

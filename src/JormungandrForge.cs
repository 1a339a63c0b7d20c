/*
 * Gives the placed forge model solid, usable surfaces. When the ZNetView is valid, Start walks the
 * model's renderers and keeps those whose names mark them as structural. For each one it adds a
 * MeshCollider child on the piece layer and tags it with an anvil, smelter or passive component.
 * Anvil contacts forward hover and interaction to the parent CraftingStation. Once any contact
 * exists, the preview box collider is switched off, and SchmiedeLava is attached to the model.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JormungandrWorldSerpent
{
    // ================================================================
    //  Jörmungandr – Weltenschmiede: Berechnung, Ort und Fertigung
    // ================================================================

    internal sealed class JormungandrForgePlacedContacts : MonoBehaviour
    {
        /// <summary>
        /// Start reads this model and the box collider below without null checks, so Initialize
        /// must set them before Start runs.
        /// </summary>
        [SerializeField]
        private GameObject visual;

        [SerializeField]
        private BoxCollider preview;

        internal void Initialize(GameObject model, BoxCollider contact)
        {
            visual = model;
            preview = contact;
        }

        /// <summary>
        /// Meshes baked here belong to this component and are destroyed with it. Meshes taken from
        /// a MeshFilter are shared and are never added to this list.
        /// </summary>
        private readonly List<Mesh> bakedHorns = new List<Mesh>();

        private void OnDestroy()
        {
            foreach (Mesh horns in this.bakedHorns)
                UnityEngine.Object.Destroy(horns);
        }

        private void Start()
        {
            ZNetView view = this.GetComponent<ZNetView>();
            // Without a valid network view, no contacts are built and SchmiedeLava is not added.
            if (view == null || !view.IsValid())
                return;
            int piece = LayerMask.NameToLayer("piece");
            int parts = 0;
            int anvils = 0;
            int horns = 0;

            foreach (Renderer renderer in this.visual
                .GetComponentsInChildren<Renderer>())
            {
                string rendererName = renderer.name;
                // Anvil and fangHorn names are subsets of structural. A renderer matching none of
                // the listed names gets no collider.
                bool anvil = rendererName.StartsWith("Amboss") ||
                    rendererName.StartsWith("Schuppeneinlage") ||
                    rendererName.StartsWith("Bronzebeschlag") ||
                    rendererName.StartsWith("Halbfertige Schuppenplatte") ||
                    rendererName.StartsWith("Gehämmerte Plattenhälfte");
                bool fangHorn = rendererName == "Fangzahn" ||
                    rendererName == "Gebrochener Fangzahn";
                bool structural = anvil || fangHorn ||
                    rendererName == "Bodenplatte" ||
                    rendererName.StartsWith("Basalt") ||
                    rendererName.StartsWith("Abgetretene Eingangsstufe") ||
                    rendererName.StartsWith("Tiefe Feuerschale") ||
                    rendererName.StartsWith("Geschwärztes Randsegment") ||
                    rendererName.StartsWith("Offene Lavarinnne") ||
                    rendererName.StartsWith("Kohlebrocken");
                if (!structural)
                    continue;
                // The evolved mouth intentionally stays animated. Bake
                // an identical rest-pose contact volume so Humanoid
                // floor tracing always hits static geometry instead of
                // the animated skinned horn itself.
                Mesh collision;
                // Only a fang horn on a SkinnedMeshRenderer with a mesh is baked. Every other
                // part, including a non-skinned fang, needs a MeshFilter or is skipped.
                if (fangHorn && renderer is SkinnedMeshRenderer skinned &&
                    skinned.sharedMesh)
                {
                    collision = new Mesh
                    {
                        name = rendererName + " – Kollisionsmesh"
                    };
                    // Passing false bakes without the renderer's scale. The contact child is
                    // parented to this renderer with an identity local pose, so it inherits the
                    // renderer's transform.
                    skinned.BakeMesh(collision, false);
                    this.bakedHorns.Add(collision);
                }
                else if (!renderer.TryGetComponent(out MeshFilter meshFilter))
                    continue;
                else
                    collision = meshFilter.sharedMesh;
                // Missing or empty meshes produce no contact and are not counted.
                if (!collision || collision.vertexCount == 0)
                    continue;

                GameObject contact = new GameObject(
                    rendererName + " – Kontakt") { layer = piece };
                contact.transform.SetParent(renderer.transform, false);
                MeshCollider collider = contact.AddComponent<MeshCollider>();
                // Native bounds-scaled contact faces can snap the player
                // through the floor of thin, curved plates and the
                // fang-only burrow. Keep a positive skin but cap it at
                // 5 mm instead of using the ordinary 3% scale.
                collider.contactOffset = 0.005f;
                collider.sharedMesh = collision;

                if (fangHorn)
                    horns += 1;
                // Bowl, rim and coal parts become smelters. Base plate, basalt, step, lava channel
                // and fang contacts stay passive.
                if (anvil)
                {
                    contact.AddComponent<JormungandrForgeAnvil>();
                    anvils += 1;
                }
                else if (rendererName.StartsWith("Tiefe Feuerschale") ||
                    rendererName.StartsWith("Geschwärztes Randsegment") ||
                    rendererName.StartsWith("Kohlebrocken"))
                    contact.AddComponent<JormungandrForgeSmelter>();
                else
                    contact.AddComponent<JormungandrForgePassiveContact>();
                // Counts built contacts only, so a model that yields none keeps its preview
                // collider enabled.
                parts += 1;
            }
            if (parts > 0)
                this.preview.enabled = false;
            this.visual.AddComponent<SchmiedeLava>();
            JormungandrDiagnostics.Event("FORGE_CONTACTS", "parts=" +
                parts + " anvil=" + anvils + " horns=" + horns);
        }
    }

    internal sealed class JormungandrForgeAnvil : MonoBehaviour, Hoverable,
        Interactable
    {
        /// <summary>
        /// Looked up on every call. Each forwarding method assumes a CraftingStation exists among
        /// the parents.
        /// </summary>
        private CraftingStation Station => this.GetComponentInParent<
            CraftingStation>();
        public string GetHoverName() => this.Station.GetHoverName();
        public float GetHoverOffset() => 0f;
        public string GetHoverText() => this.Station.GetHoverText();
        public bool Interact(Humanoid user, bool hold, bool alt) =>
            this.Station.Interact(user, hold, alt);
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) =>
            this.Station.UseItem(user, item);
    }

    internal sealed class JormungandrForgePassiveContact : MonoBehaviour,
        Hoverable, Interactable
    {
        /// <summary>
        /// Returns blank hover texts, and both interaction methods return false.
        /// </summary>
        public string GetHoverName() => "";
        public string GetHoverText() => "";
        public float GetHoverOffset() => 0f;
        public bool Interact(Humanoid user, bool hold, bool alt) => false;
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}

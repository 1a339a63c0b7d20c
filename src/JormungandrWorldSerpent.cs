/*
 * Intercepts item use for two custom horns through Harmony prefixes, recolors the world boss's
 * skin while it is in a hatred state, keeps a combat clock whose rate follows that state, and
 * destroys runtime-created assets with their owners. The storm horn path runs Handle, then either
 * sends a network input when this instance is a replica or calls Activate locally; Activate asks
 * the active boss to awaken hatred and routes the resulting message to the requesting player. The
 * summon horn registers its crafted item once vanilla prefabs exist and forwards owned-horn uses
 * to Plugin.TryUseCraftedHorn. Both Install methods must run before item use is expected to be
 * intercepted.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace JormungandrWorldSerpent
{
    /// <summary>
    /// Takes ownership of runtime-created art, a texture and an optional material, and destroys
    /// them when its GameObject is destroyed; Initialize must be called first or OnDestroy has
    /// nothing recorded to destroy.
    /// </summary>
    internal sealed class JormungandrEyeCleanup : MonoBehaviour
    {
        private UnityEngine.Object? artwork;
        private Material? material;
        private Texture2D? texture;

        internal void Initialize(UnityEngine.Object art, Texture2D pixels, Material? surface = null)
        {
            artwork = art;
            texture = pixels;
            material = surface;
        }

        private void OnDestroy()
        {
            UnityEngine.Object.Destroy(artwork);
            UnityEngine.Object.Destroy(texture);
            // The material is optional in Initialize, so it is destroyed only when one was
            // supplied.
            if (material != null) UnityEngine.Object.Destroy(material);
        }
    }

    internal static class JormungandrStormHorn
    {
        /// <summary>
        /// Unscaled time at which the storm horn may fire again; one value is shared by all hook
        /// routes, so a right-click and a use in quick succession count as one attempt.
        /// </summary>
        private static float nextUse;

        internal static void Install()
        {
            var harmony = new Harmony("custom.jormungandr.worldserpent.stormhorn146");
            foreach (Type type in new[] { typeof(Player), typeof(Humanoid), typeof(InventoryGui) })
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // InventoryGui is matched on OnRightClickItem and Player and Humanoid on
                    // UseItem; DeclaredOnly restricts each type to its own declarations, so an
                    // inherited method is not picked up again through the derived type.
                    if (method.Name != (type == typeof(InventoryGui) ? "OnRightClickItem" : "UseItem")) continue;
                    var parameters = method.GetParameters();
                    if (!Array.Exists(parameters, p => p.ParameterType == typeof(ItemDrop.ItemData))) continue;
                    // Overloads returning anything other than bool or void get an empty prefix
                    // name and are left unpatched.
                    string prefix = method.ReturnType == typeof(bool) ? "UseBool" : method.ReturnType == typeof(void) ? "UseVoid" : "";
                    if (prefix.Length > 0)
                        harmony.Patch(method, prefix: new HarmonyMethod(typeof(JormungandrStormHorn), prefix));
                }
        }

        /// <summary>
        /// Returns true when the call is consumed and the original must be skipped, false when the
        /// original should run. A non-horn item or another humanoid's use returns false; once it is
        /// the local player's horn, every later branch returns true so the item never reaches
        /// normal use.
        /// </summary>
        private static bool Handle(object instance, object[] args)
        {
            ItemDrop.ItemData? horn = null;
            foreach (object arg in args)
                if (arg is ItemDrop.ItemData item && item.m_dropPrefab && item.m_dropPrefab.name == "Jormungandr_Sturmhorn") horn = item;
            if (horn == null) return false;
            Player player = Player.m_localPlayer;
            // Only applies when the patched instance is a Humanoid; for InventoryGui calls the
            // check falls through to the local player.
            if (instance is Humanoid user && user != player) return false;
            // A dead player or a horn no longer in the inventory still consumes the call, just
            // without effect.
            if (player == null || player.GetHealth() <= 0f || !player.GetInventory().GetAllItems().Contains(horn)) return true;
            if (Time.unscaledTime < nextUse) return true;
            // The cooldown is set before the connection check, so a rejected attempt also blocks
            // retries: a use at 10.0 sets 12.0, and a call at 11.5 is swallowed silently.
            nextUse = Time.unscaledTime + 2f;
            if (!JormungandrNetworkSession.CanParticipate) { Reply("Die Verbindung zum Server ist noch nicht bereit."); return true; }
            // A replica only submits a "stormhorn" input; the authoritative side is expected to
            // call Activate with the sender's id and position.
            if (JormungandrNetworkSession.IsReplica) JormungandrNetworkSession.SubmitInput(JormungandrCoopRuntime.NewInput("stormhorn"));
            else Activate(player.GetPlayerID(), player.transform.position);
            return true;
        }

        /// <summary>
        /// Returning false from a Harmony prefix skips the original method, and __result is set
        /// true so the caller treats the use as successful.
        /// </summary>
        private static bool UseBool(object __instance, object[] __args, ref bool __result)
        {
            if (!Handle(__instance, __args)) return true;
            __result = true;
            return false;
        }

        private static bool UseVoid(object __instance, object[] __args) => !Handle(__instance, __args);

        /// <summary>
        /// A null message means AwakenHatred had nothing to report, so nothing is sent; with no
        /// active boss a fixed notice is used instead.
        /// </summary>
        internal static void Activate(long player, Vector3 point)
        {
            var boss = Plugin.Instance?.ActiveBoss;
            string? message = boss?.Emotes.AwakenHatred(boss, point) ?? (boss == null ? "Kein lebender Jörmungandr in Rufweite." : null);
            if (message == null) return;
            // The local player gets the message on the HUD; for a remote player, only the remote
            // controller publishes a "stormhornReply" event carrying that player's id and the
            // text.
            if (player == Player.m_localPlayer?.GetPlayerID()) Reply(message);
            else if (JormungandrNetworkSession.RemoteController)
            {
                var packet = JormungandrCoopRuntime.NewInput("stormhornReply");
                packet.Player = player;
                packet.Data = message;
                JormungandrNetworkSession.PublishEvent(packet);
            }
        }

        internal static void Reply(string message)
        {
            // The text is localized here, so Activate passes untranslated messages over the
            // network.
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, JormungandrLocalization.L(message));
        }

        internal static string Point(Vector3 p)
        {
            // Formats with "R" and the invariant culture so each component round-trips and uses a
            // dot separator on any locale: (1.5, 2, -3) becomes "1.5|2|-3|1|1".
            return string.Join("|", p.x.ToString("R", System.Globalization.CultureInfo.InvariantCulture), p.y.ToString("R", System.Globalization.CultureInfo.InvariantCulture), p.z.ToString("R", System.Globalization.CultureInfo.InvariantCulture), "1", "1");
        }
    }

    internal static class JormungandrCombatClock
    {
        /// <summary>
        /// 1.75 while the active boss is in sea hatred, otherwise 1.
        /// </summary>
        internal static float Rate => Plugin.Instance?.ActiveBoss?.Emotes.SeaHatred == true ? 1.75f : 1f;
        internal static double Now
        {
            get
            {
                JormungandrWorldBoss? observedBoss = Plugin.Instance?.ActiveBoss;
                // Compares by reference identity, so switching to a different boss or to none
                // replaces the timeline and Now restarts from a fresh one for each boss.
                if (!ReferenceEquals(current, observedBoss))
                {
                    current = observedBoss;
                    timeline = new JormCombatTimeline();
                }
                // Each read advances the shared timeline with the current game time and rate.
                return timeline.Advance(Time.timeAsDouble, Rate);
            }
        }
        private static JormungandrWorldBoss? current;
        private static JormCombatTimeline timeline = new();
    }

    internal sealed class JormungandrHatredSkin : MonoBehaviour
    {
        /// <summary>
        /// Original material to its hatred-tinted copy.
        /// </summary>
        private readonly Dictionary<Material, Material> copies = new();
        /// <summary>
        /// Original material to its jade-tinted copy.
        /// </summary>
        private readonly Dictionary<Material, Material> jadeCopies = new();
        /// <summary>
        /// Reverse map from every copy to its original, so a slot already holding one variant can
        /// be traced back and switched to the other.
        /// </summary>
        private readonly Dictionary<Material, Material> originals = new();
        private JormungandrWorldBoss? boss;
        private SkinnedMeshRenderer[] renderers = Array.Empty<SkinnedMeshRenderer>();
        private float nextScan;

        internal void Initialize(JormungandrWorldBoss owner, SkinnedMeshRenderer[] surfaces)
        {
            boss = owner;
            renderers = surfaces;
        }

        private void LateUpdate()
        {
            // Rescans at most four times per second of unscaled time, and only once the boss
            // reports Ready.
            if (boss == null || !boss.Ready || Time.unscaledTime < nextScan) return;
            nextScan = Time.unscaledTime + .25f;
            foreach (SkinnedMeshRenderer r in renderers)
            {
                if (!r) continue;
                // sharedMaterials returns an array copy in Unity, so edits take effect only when
                // it is assigned back below.
                Material[] materials = r.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < materials.Length; i++)
                {
                    Material? m = materials[i];
                    if (!m) continue;
                    // Resolving copies back to the original keeps the rule check and cache keys on
                    // the original material.
                    if (originals.TryGetValue(m, out Material original)) m = original;
                    if (!JormungandrSecretRules.NormalSkinMaterial(r.name, m.name)) continue;
                    var cache = boss.Emotes.SeaHatred ? copies : jadeCopies;
                    if (!cache.TryGetValue(m, out Material? hatred))
                    {
                        hatred = new(m) { name = (boss.Emotes.SeaHatred ? "Jorm146_HatredHide_" : "Jorm147_JadeHide_") + m.name };
                        Color target = boss.Emotes.SeaHatred ? new Color(.19f, .055f, .075f) : new Color(.15f, .30f, .24f);
                        foreach (string property in new[] { "_Color", "_BaseColor", "_TintColor" })
                            if (hatred.HasProperty(property))
                            {
                                Color second = m.GetColor(property);
                                // The tint is scaled by the source brightness: a source of (0.3,
                                // 0.3, 0.3) sums to 0.9 and gives tone 1.0; (0.1, 0.1, 0.1) gives
                                // 0.33, clamped to 0.38; white gives 3.33, clamped to 1.2. Alpha
                                // is kept from the source.
                                float tone = Mathf.Clamp((second.r + second.g + second.b) / .9f, .38f, 1.2f);
                                Color replacement = target * tone;
                                replacement.a = second.a;
                                hatred.SetColor(property, replacement);
                            }
                        cache.Add(m, hatred);
                        originals.Add(hatred, m);
                    }
                    materials[i] = hatred;
                    // Set for every eligible slot, even when it already held the same copy, so
                    // such renderers are reassigned on every scan.
                    changed = true;
                }
                if (changed) r.sharedMaterials = materials;
            }
        }

        private void OnDestroy()
        {
            // Only the copies are destroyed; the originals are not owned by this component.
            foreach (Material m in copies.Values) if (m) Destroy(m);
            foreach (Material m in jadeCopies.Values) if (m) Destroy(m);
        }
    }

    internal static class JormungandrSummonHorn
    {
        /// <summary>
        /// FindHorn matches prefab names that begin with this value, not only exact matches.
        /// </summary>
        internal const string HornName = "Jormungandr_HornDerTiefe";
        /// <summary>
        /// Makes Install idempotent, so the prefab event is subscribed and methods are patched
        /// once.
        /// </summary>
        private static bool installed;
        /// <summary>
        /// Frame of the last activation; a second hook firing in the same frame returns success
        /// without triggering the horn again.
        /// </summary>
        private static int lastUseFrame = -1;

        internal static void Install()
        {
            if (installed) return;
            installed = true;
            PrefabManager.OnVanillaPrefabsAvailable += RegisterContent;
            var harmony = new Harmony("custom.jormungandr.worldserpent.craftedhorn");
            foreach (MethodInfo method in typeof(InventoryGui).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (method.Name != "OnRightClickItem" || !HasItemParameter(method)) continue;
                // Each patch is wrapped separately so one failing overload does not stop the
                // remaining hooks.
                try
                {
                    string? prefix = method.ReturnType == typeof(bool) ? nameof(HornRightClickBoolPrefix) : method.ReturnType == typeof(void) ? nameof(HornRightClickVoidPrefix) : null;
                    if (prefix == null) continue;
                    harmony.Patch(method, prefix: new HarmonyMethod(typeof(JormungandrSummonHorn), prefix));
                    Debug.Log("[Horn der Tiefe] HORN_INPUT inventory hook: " + method);
                }
                catch (Exception e) { Debug.LogWarning("[Horn der Tiefe] GUI hook failed: " + e); }
            }
            foreach (Type type in new[] { typeof(Player), typeof(Humanoid) })
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (method.Name != "UseItem" || !HasItemParameter(method)) continue;
                    try
                    {
                        string? prefix = method.ReturnType == typeof(bool) ? nameof(HornUseBoolPrefix) : method.ReturnType == typeof(void) ? nameof(HornUseVoidPrefix) : null;
                        if (prefix == null) continue;
                        harmony.Patch(method, prefix: new HarmonyMethod(typeof(JormungandrSummonHorn), prefix));
                        Debug.Log("[Horn der Tiefe] HORN_INPUT native use hook: " + method);
                    }
                    catch (Exception exception) { Debug.LogWarning("[Horn der Tiefe] Use guard failed: " + exception); }
                }
            Debug.Log("[Weltenschmiede/Jotunn 0.12.39] Waiting for vanilla prefabs");
        }

        private static bool HasItemParameter(MethodInfo method)
        {
            foreach (ParameterInfo parameter in method.GetParameters())
                if (parameter.ParameterType == typeof(ItemDrop.ItemData)) return true;
            return false;
        }

        private static ItemDrop.ItemData? FindHorn(object[]? args)
        {
            // Returns the first argument whose prefab name starts with HornName.
            if (args == null) return null;
            foreach (object arg in args)
                if (arg is ItemDrop.ItemData item && item.m_dropPrefab != null && item.m_dropPrefab.name.StartsWith(HornName, StringComparison.Ordinal)) return item;
            return null;
        }

        private static bool IsOwnedHorn(ItemDrop.ItemData? item)
        {
            Player? player = Player.m_localPlayer;
            if (item == null || player == null) return false;
            Inventory? inventory = ((Humanoid)player).GetInventory();
            // Ownership means this exact item instance is in the local player's inventory.
            return inventory != null && inventory.GetAllItems().Contains(item);
        }

        private static bool ActivateHorn(ItemDrop.ItemData horn, string route)
        {
            Player? player = Player.m_localPlayer;
            // Rejects unless the horn is owned, the player is alive, and both the plugin and
            // network instance exist.
            if (!IsOwnedHorn(horn) || player == null || player.IsDead() || Plugin.Instance == null || ZNet.instance == null) return false;
            if (lastUseFrame == Time.frameCount) return true;
            lastUseFrame = Time.frameCount;
            Debug.Log("[Horn der Tiefe] HORN_INPUT route=" + route);
            // Plugin.TryUseCraftedHorn decides whether the summon is accepted; the horn sound
            // plays only on acceptance.
            bool accepted = Plugin.Instance.TryUseCraftedHorn();
            if (accepted) JormungandrAudio.PlayerSound("horn_call", player.transform.position);
            else Debug.Log("[Horn der Tiefe] HORN_INPUT rejected (see HUD)");
            return accepted;
        }

        private static bool HornRightClickBoolPrefix(object[]? __args, ref bool __result)
        {
            var horn = FindHorn(__args);
            // A horn that is not owned falls through to the original right-click handling.
            if (horn == null || !IsOwnedHorn(horn)) return true;
            __result = ActivateHorn(horn, "inventory_rightclick");
            return false;
        }

        private static bool HornRightClickVoidPrefix(object[]? __args)
        {
            var horn = FindHorn(__args);
            if (horn == null || !IsOwnedHorn(horn)) return true;
            ActivateHorn(horn, "inventory_rightclick");
            return false;
        }

        private static bool HornUseBoolPrefix(Humanoid __instance, object[]? __args, ref bool __result)
        {
            var horn = FindHorn(__args);
            if (horn == null) return true;
            // Any horn argument skips the original use, even for other humanoids; their result is
            // false, and ownership is checked only inside ActivateHorn.
            __result = __instance == Player.m_localPlayer && ActivateHorn(horn, "native_use");
            return false;
        }

        private static bool HornUseVoidPrefix(Humanoid __instance, object[]? __args)
        {
            var horn = FindHorn(__args);
            if (horn == null) return true;
            if (__instance == Player.m_localPlayer) ActivateHorn(horn, "native_use");
            return false;
        }

        private static void RegisterContent()
        {
            // Unsubscribes first so registration runs once even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterContent;
            try
            {
                // Crafted at that station from 8 bone fragments and 2 bronze, one per craft and
                // unstackable.
                var config = new ItemConfig { Name = "Horn der Tiefe", Description = "Jormungadr wird antworten", CraftingStation = "Jormungandr_Weltenschmiede_Rebuilt", Amount = 1, StackSize = 1 };
                config.AddRequirement("BoneFragments", 8);
                config.AddRequirement("Bronze", 2);
                var horn = new CustomItem(HornName, "TankardAnniversary", config);
                // Thrown into the catch below, so a missing base prefab is logged and the horn is
                // not added.
                if (horn.ItemDrop == null) throw new InvalidOperationException("TankardAnniversary prefab unavailable or missing ItemDrop");
                // Consumable type without durability and with a single quality level.
                horn.ItemDrop.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
                horn.ItemDrop.m_itemData.m_shared.m_useDurability = false;
                horn.ItemDrop.m_itemData.m_shared.m_maxQuality = 1;
                ItemManager.Instance.AddItem(horn);
                JormungandrWorldForge.ApplyModelIcon(horn.ItemDrop);
                Debug.Log("[Jormungandr] Registered reusable horn at workbench");
            }
            catch (Exception e) { Debug.LogError("[Jormungandr Horn] Registration failed: " + e); }
        }

    }
}

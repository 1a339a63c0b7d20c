/*
 * Runs a solo test that hits the local player once per entry of JormungandrAttackDamage.Profiles
 * and logs the health each hit removes. Start checks the SafetyReason preconditions, snapshots
 * equipped item durability and schedules the first hit. Tick, called repeatedly, then alternates
 * between firing one sample and waiting for it to settle. RecordLoss adds loss amounts for the
 * tracked player while a sample is open. A Harmony prefix stops armor wear on that player during a
 * run, and CheckEquipment restores any durability drop. All state is static, and Finish logs the
 * counts and clears the run's references.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using UnityEngine;

namespace JormungandrWorldSerpent;

internal static class JormungandrDamageRun
{
    /// <summary>
    /// Baselines are keyed by item instance, so an item that is swapped or re-created is missing
    /// from the map and fails CheckEquipment.
    /// </summary>
    private static readonly Dictionary<ItemDrop.ItemData, float> equippedDurability = new Dictionary<ItemDrop.ItemData, float>();
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    private static Player player;
    private static bool hatredRun, durabilityHookReady;
    private static ZNet world;
    /// <summary>
    /// index is the profile being tested and, once a run ends, the number of samples completed.
    /// positive and zero count samples with and without measurable loss.
    /// </summary>
    private static int index, positive, zero;
    private static bool sampleActive, dotPossible;
    /// <summary>
    /// nextAt is the earliest time the next hit may fire and sampleAt is when the current hit
    /// fired. before is health after the refill, immediate is the drop right after dispatch, and
    /// gross is the sum of RecordLoss amounts.
    /// </summary>
    private static float nextAt, sampleAt, before, immediate, gross;
    private static int lossEvents;
    private static string runId;

    /// <summary>
    /// If the method is missing or its shape differs, durabilityHookReady stays false and
    /// SafetyReason then refuses every start.
    /// </summary>
    internal static void InstallDurabilityGuard(HarmonyLib.Harmony harmony)
    {
        var method = HarmonyLib.AccessTools.Method(typeof(Player), "DamageArmorDurability");
        if (method == null || method.IsStatic || method.ReturnType != typeof(void))
        {
            Debug.LogWarning("[Jormungandr] F6_DMG_DURABILITY_GUARD unavailable; damage run disabled for safety.");
            return;
        }
        harmony.Patch(method, prefix: new HarmonyLib.HarmonyMethod(typeof(JormungandrDamageRun), nameof(BeforeArmorWear)));
        durabilityHookReady = true; Debug.Log("[Jormungandr] F6_DMG_DURABILITY_GUARD installed; solo damage run only.");
    }

    /// <summary>
    /// A Harmony prefix that returns false skips the original method. Armor wear is therefore
    /// skipped only while a run is active for the tracked player who is still the local player.
    /// </summary>
    private static bool BeforeArmorWear(Character __instance)
    {
        return !Running || (__instance != player) || player != Player.m_localPlayer;
    }

    private static void SnapshotEquipment(Player target)
    {
        equippedDurability.Clear();
        foreach (ItemDrop.ItemData item in target.GetInventory().GetAllItems())
            if (item != null && item.m_equipped) equippedDurability[item] = item.m_durability;
    }
    /// <summary>
    /// Any drop in durability is logged and restored to the baseline. For example, 98.5 against 100
    /// is set back to 100. The check fails if an equipped item is not in the snapshot, if
    /// durability rose more than 0.001 above its baseline, or if the equipped count differs, which
    /// catches unequipped items.
    /// </summary>
    private static bool CheckEquipment()
    {
        if (player == null || player.GetInventory() == null) return false;
        var items = player.GetInventory().GetAllItems(); int equipped = 0;
        foreach (ItemDrop.ItemData item in items)
        {
            if (item == null || !item.m_equipped) continue; equipped++;
            if (!equippedDurability.TryGetValue(item, out float baseline)) return false;
            if (item.m_durability < baseline)
            {
                JormungandrDiagnostics.Event("F6_DMG_DURABILITY_RESTORE", "run=" + runId + " item=" + item.m_shared.m_name + " before=" + Num(item.m_durability) + " restored=" + Num(baseline));
                item.m_durability = baseline;
            }
            else if (item.m_durability > baseline + 0.001f) return false;
        }
        return equipped == equippedDurability.Count;
    }

    private static string Num(float value)
    {
        // Invariant culture with three decimals, so 12.5 becomes "12.500" whatever the system
        // locale.
        return value.ToString("F3", Inv);
    }

    internal static bool Running { get; private set; }
    private static int Count => JormungandrAttackDamage.Profiles.Length;
    private static string Source(int i) => JormungandrAttackDamage.VariantSource(JormungandrAttackDamage.Profiles[i].Id, hatredRun);
    /// <summary>
    /// index + 1 is clamped to Count so the display never passes the total, and "Vorbereitung"
    /// shows between samples.
    /// </summary>
    internal static string Status => Running ? "DMG-Lauf " + Mathf.Min(index + 1, Count).ToString() + "/" + Count.ToString() + (sampleActive ? " | " + Source(index) + (dotPossible ? " | Folgeschaden" : "") : " | Vorbereitung") + " | F6: Abbrechen" : "";

    private static bool HasDamageOverTime(Player target)
    {
        // Effects are matched by runtime type name or, case-insensitively, by effect name, so an
        // effect counts as damage over time if either matches.
        var effects = ((Character)target).GetSEMan()?.GetStatusEffects(); if (effects == null) return false;
        foreach (var effect in effects)
        {
            if (effect == null) continue;
            string type = effect.GetType().Name;
            if (type == "SE_Poison" || type == "SE_Burning" || type == "SE_Spirit") return true;
            string name = effect.name;
            if (string.Equals(name, "Poison", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "Burning", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "Spirit", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "SpiritBurn", StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// Returns null when the run may proceed, otherwise a message for the player. With starting
    /// true, the same-player-and-world check is skipped because player and world are not yet set,
    /// but the player must be on the ground with no damage-over-time effect.
    /// </summary>
    private static string SafetyReason(Player target, bool starting)
    {
        if (!durabilityHookReady) return "Haltbarkeitsschutz nicht verfuegbar; siehe Log.";
        if (!Plugin.TestActionsEnabled || Plugin.CombatDebugEnabled?.Value != true || !JormungandrDiagnostics.Enabled) return "Devtools, F6 und Diagnose aktivieren.";
        var znet = ZNet.instance; if (znet == null || !znet.IsServer() || znet.IsDedicated() || znet.GetNrOfPlayers() != 1 || !JormungandrNetworkSession.CanSimulate) return "DMG-Lauf nur im echten Einzelspieler.";
        if (target == null || target != Player.m_localPlayer || target.IsDead()) return "Kein lebender lokaler Charakter.";
        if (!starting && (target != player || znet != world)) return "Charakter oder Welt gewechselt.";
        if (Plugin.Instance == null || Plugin.Instance.ActiveBoss != null || JormungandrRagnarok.Active?.Running == true) return "Boss und Ragnarok muessen inaktiv sein. Separate Testwelt verwenden.";
        if (!Plugin.TryGetTemporaryHealthCap(target, out float health) || health < 2000f || target.GetMaxHealth() < 2000f || target.GetHealth() < 1000f) return "F7 aktivieren: mindestens 2000 maximale und 1000 aktuelle HP erforderlich.";
        if (target.InGodMode() || target.InGhostMode() || target.IsDebugFlying() || target.IsSwimming()) return "Godmode, Ghostmode und Flug aus; sicher an Land stehen.";
        if (starting && (!target.IsOnGround() || HasDamageOverTime(target))) return "Erst sicheren Boden und Ende aktiver Gift-/Brand-/Geisteffekte abwarten.";
        return null;
    }

    internal static bool Start(out string reason, bool hatred = false)
    {
        if (Running) { reason = "DMG-Lauf laeuft bereits."; return false; }
        Player target = Player.m_localPlayer; reason = SafetyReason(target, true); if (reason != null) return false;
        // Equipment is snapshotted before Running is set, so the prefix and CheckEquipment use
        // this run's baseline. The first hit waits 3 seconds.
        player = target; world = ZNet.instance; index = positive = zero = 0; hatredRun = hatred; SnapshotEquipment(target); sampleActive = false; nextAt = Time.time + 3f;
        // The run id is the first 12 hex characters of a new GUID and tags every log event of this
        // run.
        runId = Guid.NewGuid().ToString("N").Substring(0, 12); Running = true;
        JormungandrDiagnostics.Event("F6_DMG_RUN_BEGIN", "run=" + runId + " profiles=" + Count.ToString() + " player=" + player.GetPlayerName() + " maxHp=" + Num(player.GetMaxHealth()) + " difficulty=Normal variant=" + (hatredRun ? "Hatred" : "MixedProfiles") + " geometry=false refillBetween=true durabilityGuard=true equipped=" + equippedDurability.Count.ToString());
        reason = "DMG-Lauf startet in 3 Sekunden. Still stehen; F6 bricht ab."; player.Message(MessageHud.MessageType.Center, reason); return true;
    }

    internal static bool IsTracking(Character target) => Running && sampleActive && target == player;
    internal static void RecordLoss(Character target, float amount)
    {
        // Amounts that are not positive are ignored. NaN fails amount > 0f and is also ignored, as
        // is infinity.
        if (IsTracking(target) && amount > 0f && !float.IsInfinity(amount)) { gross += amount; lossEvents++; }
    }

    /// <summary>
    /// When no sample is open, Tick waits for nextAt, refills health and fires one hit. While a
    /// sample is open, it waits for the hit to settle, then logs the result and moves to the next
    /// profile. The checks at the top abort the run before either branch.
    /// </summary>
    internal static void Tick()
    {
        if (!Running) return;
        string reason = SafetyReason(player, false); if (reason != null) { Stop(reason); return; }
        if (!CheckEquipment()) { Stop("Ausruestung geaendert oder gebrochen; erneut testen."); return; }
        float now = Time.time;
        if (sampleActive)
        {
            float elapsed = now - sampleAt; bool dot = HasDamageOverTime(player);
            // A damage-over-time effect still active 90 seconds after the hit ends the run instead
            // of letting it overlap the next sample.
            if (dot && elapsed >= 90f) { Stop("Folgeschaden nach 90 Sekunden noch aktiv; keine Ueberlagerung."); return; }
            // The wait is at least 1 second, or 2 seconds when the hit could cause damage over
            // time, and lasts until no such effect remains.
            if (elapsed < (dotPossible ? 2f : 1f) || dot) return;
            // The larger measure wins. For example, immediate 40 and gross 55 give 55. Anything
            // above 0.001 counts as HP_LOSS, otherwise the sample is REVIEW_ZERO.
            float loss = Mathf.Max(immediate, gross); bool hasFraction = loss > .001f;
            string result = hasFraction ? "HP_LOSS" : "REVIEW_ZERO";
            if (hasFraction) positive++; else zero++;
            JormungandrDiagnostics.Event("F6_DMG_RUN_SAMPLE", "run=" + runId + " index=" + (index + 1).ToString() + "/" + Count.ToString() + " source=" + Source(index) + " immediateHpLoss=" + Num(immediate) + " observedHpLoss=" + Num(loss) + " nativeLossEvents=" + lossEvents.ToString() + " netHpLoss=" + Num(before - player.GetHealth()) + " dotPossible=" + dotPossible.ToString() + " seconds=" + Num(elapsed) + " result=" + result);
            sampleActive = false; index++;
            // After the last profile the run completes. Otherwise the next hit fires 0.25 seconds
            // later.
            if (index >= Count) Finish(true, "completed"); else nextAt = now + .25f;
            return;
        }
        if (now < nextAt) return; if (HasDamageOverTime(player)) { Stop("Unerwarteter laufender Schadenseffekt vor Probe."); return; }
        try
        {
            // Health is refilled before each hit so every sample starts from maximum. A refill
            // that leaves less than 1000 ends the run.
            player.SetHealth(player.GetMaxHealth()); before = player.GetHealth(); if (before < 1000f) { Stop("HP-Auffuellen fehlgeschlagen."); return; }
            var profile = JormungandrAttackDamage.Profiles[index]; string source = Source(index);
            // The impact origin is 3 units in front of the player's center and is passed as both
            // points.
            Vector3 origin = player.GetCenterPoint() + player.transform.forward * 3f;
            HitData hit = JormungandrCombatController.BuildPlayerImpact(player, origin, origin, 0f, profile.Poison);
            JormungandrAttackDamage.Apply(hit, source, profile.Sample, profile.Poison);
            // The damage-over-time possibility is read from the hit after Apply has set its damage
            // values.
            dotPossible = hit.m_damage.m_poison > 0f || hit.m_damage.m_fire > 0f || hit.m_damage.m_spirit > 0f;
            // The accumulators are reset and sampleActive is set before dispatch, so IsTracking is
            // already true and RecordLoss can count loss reported during the hit itself.
            gross = 0f; immediate = 0f; lossEvents = 0; sampleAt = now; sampleActive = true;
            JormungandrDiagnostics.Event("F6_DMG_RUN_HIT", "run=" + runId + " index=" + (index + 1).ToString() + "/" + Count.ToString() + " source=" + source + " sample=" + Num(profile.Sample) + " geometry=false");
            JormungandrDiagnostics.DispatchCombatDamage(player, hit, source, "F6_DamageRun", double.NaN);
            // Clamped at zero so that healing during the hit does not produce a negative loss.
            immediate = Mathf.Max(0f, before - player.GetHealth());
            if (!CheckEquipment()) Stop("Ausruestung waehrend Treffer geaendert oder gebrochen.");
        }
        catch (Exception ex) { JormungandrDiagnostics.LogException("F6_DMG_RUN", ex); Stop("Fehler in der Schadensprobe; siehe Log."); }
    }

    /// <summary>
    /// Does nothing when no run is active, so repeated Stop calls log only one end event.
    /// </summary>
    internal static void Stop(string reason) { if (Running) Finish(false, reason); }
    private static void Finish(bool completed, string reason)
    {
        Running = false; sampleActive = false;
        // completed reports index, the number of samples that finished before the run ended.
        JormungandrDiagnostics.Event("F6_DMG_RUN_END", "run=" + runId + " status=" + (completed ? "COMPLETE" : "ABORTED") + " completed=" + index.ToString() + " expected=" + Count.ToString() + " hpLoss=" + positive.ToString() + " reviewZero=" + zero.ToString() + " reason=" + reason);
        if (player != null && player == Player.m_localPlayer && !player.IsDead()) player.Message(MessageHud.MessageType.Center, (completed ? "DMG-Lauf fertig: " : "DMG-Lauf abgebrochen: ") + index.ToString() + "/" + Count.ToString() + " | " + reason + " | F7 bleibt an; laufende Effekte abwarten.");
        // Clearing the snapshot and references means the next Start takes a fresh baseline.
        equippedDurability.Clear(); player = null; world = null;
    }
}

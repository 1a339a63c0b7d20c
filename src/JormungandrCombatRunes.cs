/*
 * Tracks the stamina a local player spends on bow draws and weapon attacks, and turns rune hits
 * into healing, stamina refunds and faster bow draws or crossbow reloads. Install hooks game
 * methods through Harmony. Prefixes push a SpendScope onto a thread-static stack, UseStamina adds
 * to the top scope, and finalizers pop it even when the patched method throws. A draw's cost moves
 * into the Shot made when Attack.Start succeeds, and that Shot is attached to the Attack and to
 * its bow projectiles. Hit handlers then expose the Shot so Reward can refund part of its cost
 * once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace JormungandrWorldSerpent
{
    internal static class JormungandrCombatRunes
    {
        /// <summary>
        /// Keys are held weakly, so entries for destroyed players, attacks and projectiles go away
        /// with them.
        /// </summary>
        private static readonly ConditionalWeakTable<Player, PlayerRunes> Players = new ConditionalWeakTable<Player, PlayerRunes>();
        private static readonly ConditionalWeakTable<Attack, Shot> Shots = new ConditionalWeakTable<Attack, Shot>();
        private static readonly ConditionalWeakTable<Projectile, Shot> Projectiles = new ConditionalWeakTable<Projectile, Shot>();

        /// <summary>
        /// Private game fields are looked up by name and may resolve to null; the methods that use
        /// them check for null or only run after a check has passed.
        /// </summary>
        private static readonly FieldInfo DrawTime = AccessTools.Field(typeof(Player), "m_attackDrawTime");
        private static readonly FieldInfo AttackCharacter = AccessTools.Field(typeof(Attack), "m_character");
        private static readonly FieldInfo ActionQueue = AccessTools.Field(typeof(Player), "m_actionQueue");
        private static readonly Type MinorAction = AccessTools.Inner(typeof(Player), "MinorActionData");
        private static readonly FieldInfo ReloadItem = MinorAction == null ? null : AccessTools.Field(MinorAction, "m_item");
        private static readonly FieldInfo ActionType = MinorAction == null ? null : AccessTools.Field(MinorAction, "m_type");

        /// <summary>
        /// The top of the SpendScope stack for this thread. Each scope links to the one it
        /// replaced, so nested patched calls unwind correctly.
        /// </summary>
        [ThreadStatic] private static SpendScope spending;
        /// <summary>
        /// The Shot of the projectile or attack whose hit handler is running, read by Reward and
        /// IsMelee; null outside those handlers.
        /// </summary>
        [ThreadStatic] private static Shot impact;
        [ThreadStatic] private static Shot meleeImpact;

        /// <summary>
        /// Each patch is applied on its own, so a missing method or a failed patch only logs a
        /// warning and leaves the other patches in place.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            Patch(typeof(Player), "UseStamina", prefix: nameof(TrackStamina));
            Patch(typeof(Player), "UpdateAttackBowDraw", prefix: nameof(BeginDraw), postfix: nameof(EndDraw), finalizer: nameof(CloseSpend));
            Patch(typeof(Attack), "Start", prefix: nameof(BeginAttack), postfix: nameof(EndAttack), finalizer: nameof(CloseSpend));
            Patch(typeof(Attack), "DoMeleeAttack", prefix: nameof(BeginMeleeImpact), finalizer: nameof(EndMeleeImpact));
            Patch(typeof(Attack), "Update", prefix: nameof(BeginBurst), finalizer: nameof(CloseSpend));
            Patch(typeof(Attack), "FireProjectileBurst", prefix: nameof(BeginBurst), finalizer: nameof(CloseSpend));
            Patch(typeof(Projectile), "Setup", postfix: nameof(TagProjectile));
            Patch(typeof(Projectile), "OnHit", prefix: nameof(BeginImpact), finalizer: nameof(EndImpact));
            Patch(typeof(Player), "UpdateActionQueue", transpiler: nameof(ReloadProgress));

            void Patch(Type type, string method, string prefix = null, string postfix = null, string finalizer = null, string transpiler = null)
            {
                MethodInfo source = AccessTools.Method(type, method);
                if (source == null) { Debug.LogWarning("[Jörmungandr Runen] Fehlende Methode: " + method); return; }
                try { harmony.Patch(source, prefix: H(prefix), postfix: H(postfix), transpiler: H(transpiler), finalizer: H(finalizer)); }
                catch (Exception exception) { Debug.LogWarning("[Jörmungandr Runen] " + method + ": " + exception.Message); }
            }
            HarmonyMethod H(string name) => name == null ? null : new HarmonyMethod(typeof(JormungandrCombatRunes), name);
        }

        /// <summary>
        /// Links the new scope to the current top and makes it the top. Callers return it as
        /// Harmony __state so CloseSpend pops exactly this scope.
        /// </summary>
        private static SpendScope Push(Player player, Shot shot = null) { return spending = new SpendScope { Previous = spending, Player = player, Shot = shot }; }
        /// <summary>
        /// Restores the scope that was current before the prefix ran and passes the exception
        /// through unchanged. A null state means the prefix pushed nothing.
        /// </summary>
        private static Exception CloseSpend(Exception __exception, SpendScope __state) { if (__state != null) spending = __state.Previous; return __exception; }
        /// <summary>
        /// Runs before the deduction, so the charge is capped at the stamina left: with 8 stamina
        /// and a request of 12, 8 is counted. Only positive charges for the scope's own player
        /// count.
        /// </summary>
        private static void TrackStamina(Player __instance, float __0)
        {
            if (spending == null || spending.Player != __instance || __0 <= 0f) return;
            float cost = Mathf.Min(__instance.GetStamina(), __0); spending.Cost += cost; if (spending.Shot != null) spending.Shot.Cost += cost;
        }
        private static bool IsBow(ItemDrop.ItemData item) { return item != null && item.m_shared.m_skillType == Skills.SkillType.Bows; }
        /// <summary>
        /// Only the local player drawing a bow is tracked. The accumulated draw cost restarts when
        /// the draw timer was not running or the weapon changed. The timer value before this update
        /// is kept for EndDraw.
        /// </summary>
        private static void BeginDraw(Player __instance, ItemDrop.ItemData weapon, out SpendScope __state)
        {
            __state = null; if (__instance != Player.m_localPlayer || !IsBow(weapon) || DrawTime == null) return;
            PlayerRunes r = Players.GetOrCreateValue(__instance); float old = (float)DrawTime.GetValue(__instance);
            if (old <= 0f || r.DrawWeapon != weapon) r.DrawCost = 0f; r.DrawWeapon = weapon; __state = Push(__instance); __state.DrawBefore = old;
        }
        /// <summary>
        /// A timer at or below zero means the draw ended without firing, so the cost is dropped.
        /// Otherwise this update's stamina is added to the draw cost. While the bow window is open,
        /// progress gains a quarter extra: moving from 0.4 to 0.5 becomes 0.525.
        /// </summary>
        private static void EndDraw(Player __instance, SpendScope __state)
        {
            if (__state == null) return; PlayerRunes r = Players.GetOrCreateValue(__instance); float now = (float)DrawTime.GetValue(__instance);
            if (now <= 0f) { r.DrawCost = 0f; return; } r.DrawCost += __state.Cost;
            if (now > Mathf.Max(0f, __state.DrawBefore) && Time.time < r.BowUntil)
                DrawTime.SetValue(__instance, now + (now - Mathf.Max(0f, __state.DrawBefore)) * .25f);
        }
        /// <summary>
        /// Start runs for every character, so the first argument is cast and anyone but the local
        /// player is skipped. A bow attack with the drawn weapon seeds its Shot with the draw cost;
        /// any other attack starts at zero and collects what Start spends.
        /// </summary>
        private static void BeginAttack(object __0, ItemDrop.ItemData weapon, out SpendScope __state)
        {
            __state = null; Player player = __0 as Player; if (player == null || player != Player.m_localPlayer || weapon == null) return;
            PlayerRunes r = Players.GetOrCreateValue(player); Shot shot = new Shot { Cost = IsBow(weapon) && r.DrawWeapon == weapon ? r.DrawCost : 0f }; __state = Push(player, shot);
        }
        /// <summary>
        /// Only a successful start keeps its Shot. Remove comes before Add because
        /// ConditionalWeakTable.Add throws on an existing key. Firing uses up the draw cost and
        /// closes the faster-draw window.
        /// </summary>
        private static void EndAttack(Attack __instance, bool __result, SpendScope __state)
        {
            if (!__result || __state == null) return; Shots.Remove(__instance); Shots.Add(__instance, __state.Shot);
            PlayerRunes r = Players.GetOrCreateValue(__state.Player); r.DrawCost = 0f; r.BowUntil = 0f;
        }
        /// <summary>
        /// Later updates and bursts of a tracked attack reopen a scope on the same Shot, so stamina
        /// spent and projectiles spawned there attach to it.
        /// </summary>
        private static void BeginBurst(Attack __instance, out SpendScope __state)
        {
            Shot shot; __state = Shots.TryGetValue(__instance, out shot) && AttackCharacter?.GetValue(__instance) is Player p ? Push(p, shot) : null;
        }
        /// <summary>
        /// A projectile is tagged only when its owner is the scope's player and it came from a bow,
        /// so its later hit can find the Shot's cost.
        /// </summary>
        private static void TagProjectile(Projectile __instance, Character owner, ItemDrop.ItemData item)
        {
            if (spending?.Shot == null || spending.Player != owner || !IsBow(item)) return; Projectiles.Remove(__instance); Projectiles.Add(__instance, spending.Shot);
        }
        /// <summary>
        /// Keeps the previous value and exposes the attack's Shot, or null if the attack is
        /// untracked, for the length of the melee hit. The finalizer restores it even when the call
        /// throws.
        /// </summary>
        private static void BeginMeleeImpact(Attack __instance, out Shot __state) { __state = meleeImpact; Shots.TryGetValue(__instance, out meleeImpact); }
        private static Exception EndMeleeImpact(Exception __exception, Shot __state) { meleeImpact = __state; return __exception; }
        private static void BeginImpact(Projectile __instance, out Shot __state) { __state = impact; Projectiles.TryGetValue(__instance, out impact); }
        private static Exception EndImpact(Exception __exception, Shot __state) { impact = __state; return __exception; }
        /// <summary>
        /// Finds the first load of m_time that is followed by argument 1 and an add. It inserts
        /// this and a call between them, so the added delta becomes ScaleReloadDelta(dt, player).
        /// If the pattern is absent, the method is left unchanged and a warning is logged.
        /// </summary>
        private static IEnumerable<CodeInstruction> ReloadProgress(IEnumerable<CodeInstruction> source)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(source); MethodInfo scale = AccessTools.Method(typeof(JormungandrCombatRunes), nameof(ScaleReloadDelta));
            for (int i = 0; i + 2 < code.Count; i++)
            {
                if (code[i].opcode != OpCodes.Ldfld || !(code[i].operand is FieldInfo field) || field.Name != "m_time" || code[i + 1].opcode != OpCodes.Ldarg_1 || code[i + 2].opcode != OpCodes.Add) continue;
                code.Insert(i + 2, new CodeInstruction(OpCodes.Ldarg_0)); code.Insert(i + 3, new CodeInstruction(OpCodes.Call, scale)); return code;
            }
            Debug.LogWarning("[Jörmungandr Runen] Nachladefortschritt nicht gefunden."); return code;
        }
        /// <summary>
        /// Returns dt times 1.5 only while the reload window is open and the first queued action is
        /// a Reload of a crossbow; otherwise dt passes through. If the inner type did not resolve,
        /// the fields are looked up on the queued object's own type.
        /// </summary>
        private static float ScaleReloadDelta(float dt, Player player)
        {
            if (!Players.TryGetValue(player, out PlayerRunes r) || Time.time >= r.ReloadUntil || !(ActionQueue?.GetValue(player) is System.Collections.IList queue) || queue.Count == 0) return dt;
            object head = queue[0]; FieldInfo itemField = ReloadItem ?? AccessTools.Field(head.GetType(), "m_item"), typeField = ActionType ?? AccessTools.Field(head.GetType(), "m_type");
            return typeField?.GetValue(head)?.ToString() == "Reload" && itemField?.GetValue(head) is ItemDrop.ItemData item && item.m_shared.m_skillType == Skills.SkillType.Crossbows ? dt * 1.5f : dt;
        }
        private static bool Magic(HitData hit) { return hit.m_skill == Skills.SkillType.ElementalMagic || hit.m_skill == Skills.SkillType.BloodMagic; }
        internal static bool Ranged(HitData hit) { return hit.m_ranged || hit.m_skill == Skills.SkillType.Bows || hit.m_skill == Skills.SkillType.Crossbows || Magic(hit); }
        /// <summary>
        /// Melee means a player attacker and a hit that is not ranged. On top of that, either a
        /// melee hit handler is running or the skill is one that Critical rates above 1.
        /// </summary>
        internal static bool IsMelee(HitData hit)
        {
            return hit.GetAttacker() is Player && !Ranged(hit) && (meleeImpact != null || Critical(hit) > 1f);
        }
        internal static float WeaponBonus(HitData hit) { return hit?.GetAttacker() is Player ? JormungandrPolishRules.WeaponBonus(hit.m_skill == Skills.SkillType.Bows, hit.m_skill == Skills.SkillType.Crossbows, Magic(hit)) : 1f; }
        /// <summary>
        /// Magic is tested before Ranged because Ranged also includes the magic skills. Non-player
        /// attackers and unlisted skills get 1.
        /// </summary>
        internal static float Critical(HitData hit)
        {
            if (!(hit.GetAttacker() is Player)) return 1f;
            if (Magic(hit)) return JormungandrPolishRules.RangedCritical(true);
            if (Ranged(hit)) return JormungandrPolishRules.RangedCritical(false);
            switch (hit.m_skill) { case Skills.SkillType.Swords: case Skills.SkillType.Knives: case Skills.SkillType.Clubs: case Skills.SkillType.Polearms: case Skills.SkillType.Spears: case Skills.SkillType.Axes: case Skills.SkillType.Unarmed: return 1.5f; default: return 1f; }
        }
        /// <summary>
        /// Effects apply only on the local player's client. For any other player, the reward is
        /// forwarded through the coop runtime after the sound plays.
        /// </summary>
        internal static void Reward(JormRune rune, HitData hit)
        {
            if (rune == JormRune.None || !(hit.GetAttacker() is Player player)) return;
            JormungandrAudio.Emit("rune_hit", hit.m_point, .7f, 1f);
            if (player != Player.m_localPlayer) { JormungandrCoopRuntime.SendRuneReward(player, rune, hit); return; }
            PlayerRunes r = Players.GetOrCreateValue(player);
            // At most once every 9 seconds, this heals 4% of max health. The number shown is the
            // health actually gained, so nothing is shown at full health.
            if (rune == JormRune.Healing && Time.time >= r.HealAt)
            {
                r.HealAt = Time.time + 9f; float old = player.GetHealth(); player.Heal(player.GetMaxHealth() * .04f, false); float healed = Mathf.Max(0f, player.GetHealth() - old);
                if (healed > 0f) DamageText.instance?.ShowText(DamageText.TextType.Heal, player.GetCenterPoint() + Vector3.up, healed, true);
            }
            if (rune != JormRune.Resource) return;
            // The refund is a quarter of the Shot's cost, capped at missing stamina and paid once
            // per Shot even if it comes to zero: a cost of 20 with 3 stamina missing refunds 3.
            if (IsMelee(hit) && meleeImpact != null && !meleeImpact.Refunded)
            {
                meleeImpact.Refunded = true; float refund = Mathf.Min(meleeImpact.Cost * .25f, player.GetMaxStamina() - player.GetStamina());
                if (refund > 0f) player.AddStamina(refund);
                JormungandrDiagnostics.Event("RUNE_MELEE", "staminaRefund=" + refund + " cost=" + meleeImpact.Cost);
            }
            // Opens the 3-second window that ScaleReloadDelta checks.
            if (hit.m_skill == Skills.SkillType.Crossbows) r.ReloadUntil = Time.time + 3f;
            else if (hit.m_skill == Skills.SkillType.Bows)
            {
                // A hit from an already refunded Shot changes nothing. Otherwise half the cost is
                // returned once, and the 5-second draw window opens even when no Shot was tracked.
                if (impact != null && impact.Refunded) return; if (impact != null) { impact.Refunded = true; player.AddStamina(impact.Cost * .5f); JormungandrDiagnostics.Event("RUNE_BOW", "staminaRefund=" + (impact.Cost * .5f)); } r.BowUntil = Time.time + 5f;
            }
        }
        /// <summary>
        /// Timers hold Time.time deadlines. DrawCost and DrawWeapon carry the current bow draw into
        /// the next attack.
        /// </summary>
        private sealed class PlayerRunes { internal float HealAt, BowUntil, ReloadUntil, DrawCost; internal ItemDrop.ItemData DrawWeapon; }
        /// <summary>
        /// The stamina charged to one attack, and whether its refund has been paid.
        /// </summary>
        private sealed class Shot { internal float Cost; internal bool Refunded; }
        private sealed class SpendScope { internal SpendScope Previous; internal Player Player; internal Shot Shot; internal float Cost, DrawBefore; }
    }

    /// <summary>
    /// Ascendant has the same value as Critical, so every comparison treats the two as one rune.
    /// </summary>
    internal enum JormRune { None = 0, Critical = 1, Resource = 2, Healing = 3, Ascendant = Critical }
}

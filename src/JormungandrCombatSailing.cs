using System;
using HarmonyLib;
using UnityEngine;

namespace JormungandrWorldSerpent
{
    /// <summary>
    /// The reader of Plugin.CombatTailwind: while a living boss is aggro or engaged, the ship the
    /// local player steers inside the combat arena sails with full wind straight astern. A ship
    /// whose sail force a prefix already replaced (the serpent boat, the raft) is left alone.
    /// </summary>
    internal static class JormungandrCombatSailing
    {
        private static Harmony patches;
        private static bool tailwind;

        internal static void Install()
        {
            // Install runs once; a second call does nothing while the patch exists.
            if (patches != null) return;
            try
            {
                var target = AccessTools.Method(typeof(Ship), nameof(Ship.GetSailForce));
                if (target == null || target.ReturnType != typeof(Vector3)) { Debug.LogWarning("[Jormungandr] COMBAT_TAILWIND unavailable"); return; }
                patches = new Harmony("custom.jormungandr.worldserpent.combat_sailing");
                patches.Patch(target, postfix: new HarmonyMethod(typeof(JormungandrCombatSailing), nameof(Tailwind)));
            }
            catch (Exception e) { Debug.LogWarning("[Jormungandr] COMBAT_TAILWIND " + e.Message); }
        }

        internal static void Uninstall() { patches?.UnpatchSelf(); patches = null; tailwind = false; }

        /// <summary>
        /// Full tailwind is the sail's whole push along the bow: m_sailForceFactor times the sail
        /// size the game passes first (1 when it passes none).
        /// </summary>
        private static void Tailwind(Ship __instance, object[] __args, bool __runOriginal, ref Vector3 __result)
        {
            if (!__runOriginal || Plugin.CombatTailwind == null || !Plugin.CombatTailwind.Value || !Active(__instance)) return;
            float sail = __args.Length > 0 && __args[0] is float size ? size : 1f;
            __result = __instance.transform.forward * __instance.m_sailForceFactor * sail;
        }

        private static bool Active(Ship ship)
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.GetControlledShip() != ship) return false;
            JormungandrWorldBoss boss = Plugin.Instance?.ActiveBoss;
            bool on = boss != null && boss.Ready && boss.SharedHealth?.Dead == false
                && (boss.Aggro || boss.Combat?.State == JormCombatState.Engaged) && boss.IsInsideCombatArena(ship.transform.position, true);
            // Logged on each change only, not every physics step.
            if (on != tailwind) { tailwind = on; JormungandrDiagnostics.Event("COMBAT_TAILWIND", "active=" + on + " ship=" + ship.name); }
            return on;
        }
    }
}

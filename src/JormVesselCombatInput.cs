/*
 * Keeps the local player seated on the serpent vessel when firing a bow or crossbow. Install finds
 * the needed parameters of Player.SetControls by type and name, then patches SetControls with a
 * prefix and a finalizer, and patches the parameterless AttachStop with a prefix. The SetControls
 * prefix marks the player in the shared guarded field only for qualifying attack input, and the
 * finalizer restores the previous value. Inside that window the AttachStop prefix skips the
 * detach.
 */
using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace JormungandrWorldSerpent
{
    // While seated on the vessel with a bow or crossbow, an attack must
    // not detach the local player from the vessel.
    internal static class JormVesselCombatInput
    {
        /// <summary>
        /// Indices into the SetControls argument array, set by Install. A value of -1 means not
        /// found, and Flag then reads that argument as false.
        /// </summary>
        private static int move = -1, attack = -1, hold = -1, jump = -1, crouch = -1, dodge = -1;
        /// <summary>
        /// Player whose SetControls call is currently running with detach suppression. It is null
        /// outside such a call.
        /// </summary>
        private static Player guarded;

        internal static bool IsRangedHeld(Player p)
        {
            // A null player, weapon or shared data falls back to the zero SkillType value instead
            // of throwing.
            Skills.SkillType kind = p?.GetCurrentWeapon()?.m_shared?.m_skillType ?? 0;
            return kind == Skills.SkillType.Bows || kind == Skills.SkillType.Crossbows;
        }

        private static int Find(ParameterInfo[] p, System.Type t, params string[] names)
        {
            // Returns the first parameter whose type matches exactly and whose name equals any
            // candidate, ignoring case. Returns -1 when none does.
            for (int i = 0; i < p.Length; i++)
                if (p[i].ParameterType == t)
                foreach (string name in names)
                    if (string.Equals(p[i].Name, name, System.StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        internal static void Install(Harmony patches)
        {
            try
            {
                MethodInfo setControls = AccessTools.Method(typeof(Player), "SetControls");
                MethodInfo detach = AccessTools.Method(typeof(Player), "AttachStop", System.Type.EmptyTypes);
                // Both methods are required; if either is absent, nothing is patched.
                if (setControls == null || detach == null) return;
                ParameterInfo[] pars = setControls.GetParameters();
                move = Find(pars, typeof(Vector3), "movedir", "moveDir");
                attack = Find(pars, typeof(bool), "attack");
                hold = Find(pars, typeof(bool), "attackHold");
                jump = Find(pars, typeof(bool), "jump");
                crouch = Find(pars, typeof(bool), "crouch");
                dodge = Find(pars, typeof(bool), "dodge");
                // Move, attack, attackHold and jump are mandatory. Crouch and dodge may be
                // missing, and their -1 index then always reads as unpressed.
                if (move < 0 || attack < 0 || hold < 0 || jump < 0)
                {
                    Debug.LogWarning("[Jormungandr/Vessel] Ranged input unavailable: unsupported native signature");
                    return;
                }
                // If patching SetControls fails after this, the AttachStop prefix stays installed
                // but guarded stays null, so it lets every detach through.
                patches.Patch(detach,
                    prefix: new HarmonyMethod(typeof(JormVesselCombatInput), nameof(AllowDetach)));
                patches.Patch(setControls,
                    prefix: new HarmonyMethod(typeof(JormVesselCombatInput), nameof(Begin)),
                    finalizer: new HarmonyMethod(typeof(JormVesselCombatInput), nameof(End)));
                Debug.Log("[Jormungandr/Vessel] Experimental seated ranged input installed");
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[Jormungandr/Vessel] Ranged input hook unavailable: " + e.Message);
            }
        }

        /// <summary>
        /// An index out of range or an argument that is not a bool counts as false.
        /// </summary>
        private static bool Flag(object[] args, int i) => i >= 0 && i < args.Length && args[i] is bool b && b;

        private static void Begin(Player __instance, object[] __args, out Player __state)
        {
            // Preserve one value per Harmony invocation; an unconditional
            // static reset would destroy the state of a nested call.
            __state = guarded;
            guarded = null;
            // Each failed check returns with guarded left null: network participation, the config
            // toggle, local and living player, the shortcut guard, a ranged weapon and a non-null
            // SeatedVessel.
            if (!JormungandrNetworkSession.CanParticipate || Plugin.ExperimentalSeatedRangedCombat?.Value != true ||
                __instance != Player.m_localPlayer || __instance.IsDead() || !LocalShortcutGuard.CanUseShortcuts() || !IsRangedHeld(__instance) ||
                JormungandrSerpentVessel.SeatedVessel(__instance) == null) return;
            // A move vector longer than 0.01 (squared 0.0001) is accepted only while the player's
            // controlled ship is the Ship on its seated vessel. Any jump, crouch or dodge also
            // leaves guarded null, as does input with neither attack nor attackHold.
            if (move < 0 || move >= __args.Length || !(__args[move] is Vector3 mount) ||
                (mount.sqrMagnitude > 0.0001f && __instance.GetControlledShip() != JormungandrSerpentVessel.SeatedVessel(__instance)?.GetComponent<Ship>()) ||
                Flag(__args, jump) || Flag(__args, crouch) || Flag(__args, dodge) ||
                (!Flag(__args, attack) && !Flag(__args, hold))) return;
            guarded = __instance;
        }

        /// <summary>
        /// Harmony runs this finalizer even when SetControls throws, so the guard never outlives
        /// the call. Returning __exception rethrows it unchanged, and a null stays null.
        /// </summary>
        private static System.Exception End(System.Exception __exception, Player __state)
        {
            guarded = __state;
            return __exception;
        }

        private static bool AllowDetach(Player __instance)
        {
            // Returning false from this prefix skips AttachStop. That happens only for the guarded
            // player while it is alive and SeatedVessel still returns a vessel.
            if (guarded == null || guarded != __instance || __instance.IsDead() || JormungandrSerpentVessel.SeatedVessel(__instance) == null)
                return true;
            JormungandrDiagnostics.Detail("VESSEL_RANGED_INPUT", "result=attack_detach_suppressed");
            return false;
        }
    }
}

/*
 * Binds and uses a per-world return point for a relic. Use stores the player's position and facing
 * in the player's custom data under a key built from the world UID, or, when a valid binding
 * exists and the player is not crouching, runs cooldown, world-key, inventory and distance checks
 * before calling TeleportTo. Read parses and range-checks the stored string, and Tooltip reports
 * the distance to it. Each refusal that has a reason shows a centered message and returns
 * Rejected.
 */
using System;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace JormungandrWorldSerpent
{
    internal static class JormungandrRelicHome
    {
        internal enum Result { Rejected, Bound, Teleported }
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Looked up only so ApiReady can confirm that a TeleportTo(Vector3, Quaternion, bool)
        /// returning bool exists. Use gates on that check and makes the call directly.
        /// </summary>
        private static readonly MethodInfo Teleport = AccessTools.Method(typeof(Player), "TeleportTo",
            new[] { typeof(Vector3), typeof(Quaternion), typeof(bool) });
        private const GlobalKeys PortalsForbiddenKey = (GlobalKeys)32;
        private const GlobalKeys BossPortalsForbiddenKey = (GlobalKeys)33;
        private const GlobalKeys BossActiveKey = (GlobalKeys)47;
        internal static bool ApiReady { get { return Teleport != null && Teleport.ReturnType == typeof(bool); } }

        private static string T(string de, string en)
        {
            return JormungandrWanderer.T(de, en);
        }

        private static Result Reject(Player p, string de, string en)
        {
            p.Message(MessageHud.MessageType.Center, T(de, en));
            return Result.Rejected;
        }

        private static string Key()
        {
            // Null without a network instance, which makes Read fail and Use reject. The world UID
            // suffix keeps the bindings of different worlds apart.
            return ZNet.instance == null ? null : "jorm_relic_home_v1_"
                + ZNet.instance.GetWorldUID().ToString(Inv);
        }

        private static bool Finite(float v)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }

        private static bool Read(Player p, string key, out Vector3 point, out float yaw)
        {
            point = Vector3.zero; yaw = 0f;
            string stored;
            if (key == null || !p || p.m_customData == null ||
                !p.m_customData.TryGetValue(key, out stored)) return false;
            // Format is x|y|z|yaw. Any other part count, or a value that is unparsable, non-finite
            // or out of range, counts as unbound. Example: "100|35.5|-200|90" is accepted.
            string[] parts = stored.Split('|');
            if (parts.Length != 4) return false;
            float[] v = new float[4];
            for (int i = 0; i < 4; i++)
                if (!float.TryParse(parts[i], NumberStyles.Float, Inv, out v[i])
                    || !Finite(v[i])) return false;
            if (Mathf.Abs(v[0]) > 11000f || Mathf.Abs(v[2]) > 11000f
                || Mathf.Abs(v[1]) > 2000f || Mathf.Abs(v[3]) > 360f) return false;
            point = new Vector3(v[0], v[1], v[2]); yaw = v[3];
            return true;
        }

        internal static string Tooltip(Player p)
        {
            Vector3 point; float yaw;
            if (!Read(p, Key(), out point, out yaw))
                return T("Rückkehrpunkt: Nicht gebunden", "Return point: Unbound");
            // Straight-line distance including height, rounded to whole metres.
            float dist = Vector3.Distance(p.transform.position, point);
            return T("Rückkehrpunkt gebunden: ", "Return point bound: ") + Mathf.RoundToInt(dist) + " m";
        }

        internal static Result Use(Player p, JormungandrChronicleRelics.Relic relic)
        {
            if (!p || p.IsDead() || !ApiReady || p.m_customData == null || ZNet.instance == null || ZoneSystem.instance == null) return Result.Rejected;
            if (!JormungandrRelicNetwork.LocalOwner(p))
                return Result.Rejected;
            if (p.IsTeleporting() || p.IsAttached() || p.GetControlledShip() != null || p.IsSleeping() || p.InAttack() || p.IsDebugFlying() || p.InInterior())
                return Reject(p, "Hier kannst du den Stein nicht benutzen.", "You cannot use the stone here.");
            if (JormungandrArena.HoldsPlayer(p))
                return Reject(p, "Die Weltenschlange hält dich fest.", "The World Serpent holds you here.");
            ZoneSystem z = ZoneSystem.instance; string key = Key(); if (key == null) return Result.Rejected;
            Vector3 saved; float yaw; bool hadBinding = Read(p, key, out saved, out yaw);
            // With no valid binding, or while crouching, the stone binds here instead of
            // teleporting. Crouching is how a player replaces an existing point. The cooldown is
            // not checked on this path.
            if (!hadBinding || p.IsCrouching())
            {
                Vector3 here = p.transform.position; float y = z.GetGroundHeight(here);
                // The player must be grounded, not swimming, on a heightmap, at least 0.15 above
                // water level, and from 0.5 below to 3 above the ground height.
                if (!p.IsOnGround() || p.IsSwimming() || Heightmap.FindHeightmap(here) == null
                    || !Finite(y) || !Finite(here.x) || !Finite(here.y) || !Finite(here.z)
                    || Mathf.Abs(here.x) > 11000f || Mathf.Abs(here.z) > 11000f || Mathf.Abs(here.y) > 2000f
                    || here.y < z.m_waterLevel + 0.15f || here.y < y - 0.5f || here.y > y + 3f)
                    return Reject(p, "Binde den Stein auf festem, trockenem Boden.", "Bind the stone on firm, dry ground.");
                float facing = p.transform.eulerAngles.y;
                // Written with round-trip "R" formatting in invariant culture, so Read parses the
                // same values back in any locale.
                p.m_customData[key] = string.Join("|", new[] { here.x.ToString("R", Inv), here.y.ToString("R", Inv), here.z.ToString("R", Inv), facing.ToString("R", Inv) });
                p.Message(MessageHud.MessageType.Center, T("Rückkehrpunkt gebunden.", "Return point bound."));
                JormungandrAudio.RelicSound("rune_activate", here, 0.85f, 1.15f);
                Debug.Log("[Jormungandr/Relics] RELIC_HOME_BOUND world=" + ZNet.instance.GetWorldUID() + " rebind=" + hadBinding);
                return Result.Bound;
            }
            // Only reached when teleporting, so the cooldown applies to returns only.
            double remaining = JormungandrChronicleRelics.Remaining(p, relic);
            if (remaining > 0) return Reject(p, "Relikt bereit in " + JormungandrChronicleRelics.FormatCooldown(remaining), "Relic ready in " + JormungandrChronicleRelics.FormatCooldown(remaining));
            if (z.GetGlobalKey(PortalsForbiddenKey)) return Reject(p, "Diese Welt verbietet Portale.", "This world forbids portals.");
            if (z.GetGlobalKey(BossPortalsForbiddenKey))
            {
                // With no event system instance, a boss fight is assumed, and the forbid key then
                // blocks the return.
                bool boss = RandEventSystem.instance == null || !string.IsNullOrEmpty(RandEventSystem.instance.GetBossEvent());
                float time; if (z.GetGlobalKey(BossActiveKey, out time) && time > 0f) boss = true;
                if (boss) return Reject(p, "Portale sind während des Bosskampfs gesperrt.", "Portals are blocked during boss combat.");
            }
            if (!p.IsTeleportable(false)) return Reject(p, "Dein Inventar enthält nicht teleportierbare Gegenstände.", "Your inventory contains items that cannot be teleported.");
            // A squared distance of 9 means within 3 m of the saved point.
            if ((p.transform.position - saved).sqrMagnitude < 9f)
                return Reject(p, "Du bist bereits an deinem Rückkehrpunkt.", "You are already at your return point.");
            // Targets a point 0.15 above the saved one, facing the stored yaw. A false result from
            // TeleportTo is reported as unavailable.
            if (!p.TeleportTo(saved + Vector3.up * 0.15f, Quaternion.Euler(0f, yaw, 0f), true))
                return Reject(p, "Heimkehr derzeit nicht möglich.", "Homecoming is currently unavailable.");
            Debug.Log("[Jormungandr/Relics] RELIC_HOME_TELEPORT_REQUEST world=" + ZNet.instance.GetWorldUID());
            return Result.Teleported;
        }
    }
}

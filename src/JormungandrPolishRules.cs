/*
 * Holds fixed numbers and pure formulas for equipment stats, rewards, carrying, cover timing and
 * other rules. Every method computes only from its arguments and keeps no state.
 */
using System;

namespace JormungandrWorldSerpent
{
    internal static class JormungandrPolishRules
    {
        internal const string HateRune = "Jormungandr_HassRune";
        internal const string VariantSuffix = "_Hass";
        internal const float MagnetRadius = 15f, CoverHealth = 100f, JumpReturnSeconds = 30f;
        internal const string HateVessel = "Jormungandr_HassSchlangenboot";

        /// <summary>
        /// Base damage by item name. Any name not listed returns 0, which also makes
        /// EquipmentBaseDamage 0.
        /// </summary>
        internal static float VanillaEquipmentDamage(string name)
        {
            switch (name)
            {
                case "Einhandschwert": return 286;
                case "Zweihandschwert": return 334;
                case "Dolchpaar": return 270;
                case "Einhandaxt": return 292;
                case "Streitaxt": return 302;
                case "Streitkolben": return 290;
                case "Kriegshammer": return 348;
                case "Speer": case "Atgeir": return 296;
                case "Bogen": return 235;
                case "Armbrust": return 374;
                case "Faustklingen": return 222;
                case "Sturmstab": case "Giftstab": return 360;
                case "Pfeil": return 100;
                case "Bolzen": return 92;
            }
            return 0;
        }

        /// <summary>
        /// 1.25 normally, 1.625 with hatred.
        /// </summary>
        internal static float EquipmentTier(bool hatred) { return 1.25f * (hatred ? 1.3f : 1f); }

        /// <summary>
        /// Slot 3 starts at 12 and other slots at 44, plus 2 per quality step above 1, with quality
        /// clamped to 1..4. Slot 0 at quality 4 with hatred gives (44 + 6) × 1.625 = 81.25.
        /// </summary>
        internal static float EquipmentArmor(int slot, bool hatred, int quality)
        {
            return ((slot == 3 ? 12f : 44f) + 2f * (Math.Max(1, Math.Min(4, quality)) - 1)) * EquipmentTier(hatred);
        }

        /// <summary>
        /// Same pattern with a base of 158 or 132 and 4 per quality step. A tower at quality 2
        /// without hatred gives 162 × 1.25 = 202.5.
        /// </summary>
        internal static float EquipmentBlock(bool tower, bool hatred, int quality)
        {
            return ((tower ? 158f : 132f) + 4f * (Math.Max(1, Math.Min(4, quality)) - 1)) * EquipmentTier(hatred);
        }

        /// <summary>
        /// Scales the table value by the tier, divides non-ammunition by 1.24, and divides the two
        /// staffs by projectiles times bursts, each at least 1. Giftstab with 3 projectiles and 2
        /// bursts gives 360 × 1.25 / 1.24 / 6 ≈ 60.48.
        /// </summary>
        internal static float EquipmentBaseDamage(string name, bool hatred, int projectiles = 1, int bursts = 1)
        {
            var ammunition = name == "Pfeil" || name == "Bolzen";
            var rapid = name == "Giftstab" || name == "Sturmstab" ? Math.Max(1, projectiles) * (float)Math.Max(1, bursts) : 1f;
            return VanillaEquipmentDamage(name) * EquipmentTier(hatred) / (ammunition ? 1 : 1.24f) / rapid;
        }

        /// <summary>
        /// Returns the pair for the first matching substring of the lowercased name, so order
        /// matters: sovereign bronze and ivory knochenfassung are tested before the plain bronze,
        /// ivory and knochen rules. Null or unmatched names give (0.06, 0.18).
        /// </summary>
        internal static System.ValueTuple<float, float> EquipmentFinish(string materialName)
        {
            var name = (materialName ?? "").ToLowerInvariant();
            if (name.Contains("schlangenpanzer") || name.Contains("bauchschuppen"))
            {
                return new System.ValueTuple<float, float>(0.12f, 0.12f);
            }
            if (name.Contains("sovereign bronze"))
            {
                return new System.ValueTuple<float, float>(0.4f, 0.18f);
            }
            if (name.Contains("ivory knochenfassung"))
            {
                return new System.ValueTuple<float, float>(0.02f, 0.15f);
            }
            if (name.Contains("leather") || name.Contains("leder"))
            {
                return new System.ValueTuple<float, float>(0.01f, 0.16f);
            }
            if (name.Contains("linen") || name.Contains("gewebe") || name.Contains("gewebt") || name.Contains("naht") || name.Contains("stitch") || name.Contains("seam"))
            {
                return new System.ValueTuple<float, float>(0f, 0.07f);
            }
            if (name.Contains("poliert") || name.Contains("kante") || name.Contains("wear"))
            {
                return new System.ValueTuple<float, float>(0.68f, 0.42f);
            }
            if (name.Contains("bronze") || name.Contains("brass") || name.Contains("zehenkappe"))
            {
                return new System.ValueTuple<float, float>(0.55f, 0.3f);
            }
            if (name.Contains("petrol"))
            {
                return new System.ValueTuple<float, float>(0.2f, 0.28f);
            }
            if (name.Contains("ivory") || name.Contains("knochen"))
            {
                return new System.ValueTuple<float, float>(0.04f, 0.24f);
            }
            if (name.Contains("shaft") || name.Contains("holz"))
            {
                return new System.ValueTuple<float, float>(0f, 0.13f);
            }
            return new System.ValueTuple<float, float>(0.06f, 0.18f);
        }

        /// <summary>
        /// Magic takes precedence over crossbow, and crossbow over bow. Bow alone gives 4.5, and
        /// none gives 1.
        /// </summary>
        internal static float WeaponBonus(bool bow, bool crossbow, bool magic) { return magic ? 1.5f : (crossbow ? 2.64f : (bow ? 1.5f * 3 : 1f)); }
        internal static float RangedCritical(bool magic) { return magic ? 2 : 3; }
        internal static bool AllowAttackLanding(bool attacking, bool returning) { return !attacking || returning; }
        /// <summary>
        /// depth + height + 1, clamped to 3..24.
        /// </summary>
        internal static float EscapeLimit(float depth, float height) { return Math.Min(24f, Math.Max(3f, depth + height + 1)); }
        internal static bool EvictMusic(string key, string incoming) { return key != incoming; }
        /// <summary>
        /// Inclusive bone range from -6 to 81.
        /// </summary>
        internal static bool HookSection(int bone) { return bone >= -6 && bone <= 81; }
        /// <summary>
        /// Squared horizontal distance up to 2.25, which is 1.5 units, and a vertical offset within
        /// 0.9.
        /// </summary>
        internal static bool CarryContact(float horizontalSquare, float vertical) { return horizontalSquare <= 1.5f * 1.5f && Math.Abs(vertical) <= 0.9f; }
        internal static bool CarryStep(float square, float normalY, float lost) { return square <= 20 * 20 && normalY >= 0.2f && lost <= 0.65f; }
        internal static bool EmoteSurface(bool riding, bool physicalSupport, bool recent, float elapsed) { return riding || physicalSupport || (recent && elapsed <= 0.65f); }
        internal static string TrophyForLoot(int scales) { return scales >= 50 ? "Jormungandr_HassKopftrophaee" : "Jormungandr_Kopftrophaee"; }
        internal static float VesselDamage(bool hateBoat, bool hateBoss) { return hateBoat ? (hateBoss ? 50 : 100) : (hateBoss ? 35 : 50); }
        /// <summary>
        /// Bit 8 marks the rune. Below 50 scale loot, no rune is needed.
        /// </summary>
        internal static bool RuneClaimed(int scaleLoot, int issued) { return scaleLoot < 50 || (issued & 8) != 0; }
        /// <summary>
        /// &amp;&amp; binds before ||. The reward is complete when bits 1, 2 and 4 are set and the
        /// rune rule holds, or when scale loot is 0 and bits 1 and 2 are set. With 60 scales,
        /// issued 7 is incomplete and issued 15 is complete.
        /// </summary>
        internal static bool RewardComplete(int scaleLoot, int issued) { return (issued & 7) == 7 && RuneClaimed(scaleLoot, issued) || scaleLoot == 0 && (issued & 3) == 3; }
        internal static bool OwnItem(string name) { return name != null && (name.StartsWith("JRM_", StringComparison.Ordinal) || name.StartsWith("Jormungandr_", StringComparison.Ordinal)); }
        internal static bool Variant(string name) { return name != null && name.EndsWith(VariantSuffix, StringComparison.Ordinal); }
        internal static bool Armor(string name, string normal) { return name == normal || name == normal + VariantSuffix; }
        internal static float BoatDamage(bool hatred) { return hatred ? 35 : 50; }
        /// <summary>
        /// Rage gives 180 s. Otherwise the phase, clamped to 1..5, gives (8 - phase) minutes: 420 s
        /// at phase 1 down to 180 s at phase 5. Hatred doubles either value.
        /// </summary>
        internal static double CoverInterval(int phase, bool rage, bool hatred) { return (rage ? 180 : (8 - Math.Max(1, Math.Min(5, phase))) * 60) * (hatred ? 2 : 1); }
        /// <summary>
        /// Green and blue must exceed red by 15 and 5 percent, lie within 0.18 of each other and
        /// both stay below 0.6. For example, (0.2, 0.4, 0.38) passes.
        /// </summary>
        internal static bool Petrol(float r, float g, float b) { return g > r * 1.15f && b > r * 1.05f && Math.Abs(g - b) < 0.18f && Math.Max(g, b) < 0.6f; }
        /// <summary>
        /// The distance is squared, so it is compared with 15² = 225.
        /// </summary>
        internal static bool CanMagnet(bool enabled, bool alive, bool hasSpace, bool hasWeight, float squaredDistance) { return enabled && alive && hasSpace && hasWeight && squaredDistance >= 0 && squaredDistance <= JormungandrPolishRules.MagnetRadius * JormungandrPolishRules.MagnetRadius; }
    }
}

/*
 * Turns item prefabs into fixed endgame gear by overwriting each item's shared data (quality cap,
 * durability, damage or armor, descriptions) and attaching status effects. Each effect is built by
 * Effect, which caches it by key in a static dictionary and registers it with Jotunn's ItemManager
 * only on first creation. Weapon damage is first laid out by the switch in ConfigureWeapon, then
 * rescaled by ApplyFixedWeaponBalance to a target from JormungandrPolishRules, and only after that
 * copied into per-level damage. Armor pieces share one set name and a four-piece set effect; the
 * two- and three-piece effects are created alongside them and later toggled per player by
 * UpdateSetEffects, which does nothing until ConfigureArmor has run. Install adds a Harmony prefix
 * on the recipe station level, and Uninstall removes it.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace JormungandrWorldSerpent
{
    internal static class JormungandrEquipmentStats
    {
        /// <summary>
        /// Written to every armor piece; together with m_setSize 4 it groups the pieces into one
        /// set.
        /// </summary>
        private const string SetName = "Weltenschlange";
        /// <summary>
        /// Created effects keyed by their internal name, so repeated configuration reuses one
        /// instance per key; UpdateSetEffects also reads the partial set effects from here.
        /// </summary>
        private static readonly Dictionary<string, SE_Stats> Effects = new();
        /// <summary>
        /// Kept so Uninstall can remove exactly the patches this instance applied.
        /// </summary>
        private static Harmony patches;

        /// <summary>
        /// Targets the int overload of Recipe.GetRequiredStationLevel, patched with
        /// ForgeUpgradeLevel as a prefix.
        /// </summary>
        internal static void Install()
        {
            patches = new Harmony("custom.jormungandr.worldserpent.equipment_stats");
            patches.Patch(AccessTools.Method(typeof(Recipe), nameof(Recipe.GetRequiredStationLevel), new[] { typeof(int) }),
                prefix: new HarmonyMethod(typeof(JormungandrEquipmentStats), nameof(ForgeUpgradeLevel)));
        }

        internal static void Uninstall()
        {
            // Null-conditional, so calling this before Install or twice does nothing extra.
            patches?.UnpatchSelf();
            patches = null;
        }

        /// <summary>
        /// Harmony prefix: returning true lets the original run, returning false skips it and keeps
        /// __result. Only recipes whose item prefab name starts with "JRM_" and whose station is
        /// named exactly "Jormungandr_Weltenschmiede_Rebuilt" get level 1 for every requested
        /// quality; the Unity bool checks also treat destroyed objects as missing.
        /// </summary>
        private static bool ForgeUpgradeLevel(Recipe __instance, ref int __result)
        {
            if (!__instance.m_item ||
                !__instance.m_craftingStation ||
                !__instance.m_item.name.StartsWith("JRM_", StringComparison.Ordinal) ||
                __instance.m_craftingStation.name != "Jormungandr_Weltenschmiede_Rebuilt")
                return true;
            __result = 1;
            return false;
        }

        private static SE_Stats Effect(string key, string label, string tooltip, float duration = 0f)
        {
            // A cached hit ignores the new label, tooltip and duration. Callers set stat fields
            // after this returns, so for shared keys the last caller's assignments win, such as
            // the icon of a shared hit effect.
            if (Effects.TryGetValue(key, out SE_Stats cached)) return cached;
            SE_Stats effect = ScriptableObject.CreateInstance<SE_Stats>();
            effect.name = key;
            effect.m_name = label;
            effect.m_tooltip = tooltip;
            // 0 for equip and set effects; hit and counter effects pass 4 or 5 seconds.
            effect.m_ttl = duration;
            Effects.Add(key, effect);
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false));
            return effect;
        }

        /// <summary>
        /// name selects the weapon kind and an unknown name throws; hatred selects the stronger
        /// variant here and in JormungandrPolishRules.
        /// </summary>
        internal static void ConfigureWeapon(ItemDrop item, string name, bool hatred = false)
        {
            var shared = item.m_itemData.m_shared;
            // Ammunition stays at quality 1 and keeps its durability settings; every other weapon
            // goes to quality 4 and cannot break.
            shared.m_maxQuality = name is "Pfeil" or "Bolzen" ? 1 : 4;
            if (name is not ("Pfeil" or "Bolzen"))
            {
                shared.m_useDurability = false;
                shared.m_canBeReparied = false;
            }
            shared.m_toolTier = 6;
            shared.m_movementModifier = name == "Turmschild" ? -0.05F : 0;
            // Clears every damage type so only those set in the switch remain.
            shared.m_damages = default;
            // The multipliers below then act on these copies instead of the attack objects read
            // from the prefab.
            shared.m_attack = shared.m_attack.Clone();
            shared.m_secondaryAttack = shared.m_secondaryAttack.Clone();
            // Picks the hit effect below; empty marks a shield, which gets no hit effect and takes
            // the shield branch.
            string element;
            switch (name)
            {
                case "Einhandschwert": shared.m_damages.m_slash = 200F; shared.m_damages.m_poison = 60F; element = "Gift"; break;
                case "Zweihandschwert": shared.m_damages.m_slash = 320F; shared.m_damages.m_lightning = 100F; element = "Blitz"; break;
                case "Dolchpaar": shared.m_damages.m_slash = 100F; shared.m_damages.m_pierce = 100F; shared.m_damages.m_poison = 50F; shared.m_backstabBonus = 6; element = "Gift"; break;
                case "Einhandaxt": shared.m_damages.m_slash = 220F; shared.m_damages.m_frost = 60F; shared.m_damages.m_chop = 100F; element = "Frost"; break;
                case "Streitaxt": shared.m_damages.m_slash = 300F; shared.m_damages.m_poison = 100F; shared.m_damages.m_chop = 140F; element = "Gift"; break;
                case "Streitkolben": shared.m_damages.m_blunt = 240F; shared.m_damages.m_frost = 80F; element = "Frost"; break;
                case "Kriegshammer": shared.m_damages.m_blunt = 350F; shared.m_damages.m_lightning = 100F; shared.m_attackForce = 250F; element = "Blitz"; break;
                case "Speer": shared.m_damages.m_pierce = 230F; shared.m_damages.m_poison = 70F; element = "Gift"; break;
                case "Atgeir": shared.m_damages.m_pierce = 280F; shared.m_damages.m_lightning = 80F; element = "Blitz"; break;
                // Multiplies the prefab's value: a 1.0 s minimum draw becomes 0.25 s with hatred
                // or 0.4 s without, matching the 75 % and 60 % text added further down.
                case "Bogen": shared.m_damages.m_pierce = 170F; shared.m_damages.m_frost = 60F; shared.m_attack.m_drawDurationMin *= hatred ? 0.25F : 0.4F; element = "Frost"; break;
                case "Armbrust": shared.m_damages.m_pierce = 310F; shared.m_damages.m_lightning = 80F; shared.m_attack.m_reloadTime *= hatred ? 0.2F : 0.35F; element = "Blitz"; break;
                case "Faustklingen": shared.m_damages.m_slash = 200F; shared.m_damages.m_lightning = 60F; element = "Blitz"; break;
                case "Giftstab": shared.m_damages.m_poison = 240F; shared.m_damages.m_spirit = 80F; element = "Gift"; break;
                case "Sturmstab": shared.m_damages.m_lightning = 240F; shared.m_damages.m_frost = 80F; element = "Blitz"; break;
                case "Pfeil": shared.m_damages.m_pierce = 100F; shared.m_damages.m_poison = 35F; element = "Gift"; break;
                case "Bolzen": shared.m_damages.m_pierce = 130F; shared.m_damages.m_lightning = 40F; element = "Blitz"; break;
                case "Rundschild": shared.m_blockPower = 480F; shared.m_blockPowerPerLevel = 25F; shared.m_timedBlockBonus = 2; shared.m_deflectionForce = 120F; element = ""; break;
                case "Turmschild": shared.m_blockPower = 650F; shared.m_blockPowerPerLevel = 30F; shared.m_deflectionForce = 180F; element = ""; break;
                default: throw new InvalidOperationException("Keine Endgame-Werte für " + name);
            }
            // The switch values only fix the ratio between damage types; the rebalance scales them
            // to the target total, and for shields replaces block power.
            ApplyFixedWeaponBalance(item, name, hatred);
            // Per-level damage is 8 % of the final base, so a 300 base gains 24 per quality step;
            // it must follow the rebalance to scale from the fixed value.
            shared.m_damagesPerLevel = shared.m_damages;
            shared.m_damagesPerLevel.Modify(0.08F);
            // 20 % cheaper attacks, as the "Waffe" equip effect's tooltip states.
            shared.m_attack.m_attackStamina *= 0.8F;
            shared.m_secondaryAttack.m_attackStamina *= 0.8F;
            shared.m_attack.m_drawStaminaDrain *= 0.8F;
            shared.m_attack.m_reloadStaminaDrain *= 0.8F;
            bool ammunition = name is "Pfeil" or "Bolzen";
            if (element.Length > 0)
            {
                // One hit effect per element, shared through the cache by every weapon of that
                // element; speed and armor values are reassigned with the same numbers on each
                // call.
                SE_Stats hit = Effect("JRM_Treffer_" + element,
                    element == "Gift" ? "Weltengift" : element == "Frost" ? "Tiefenfrost" : "Sturmbrand",
                    element == "Gift" ? "20 % langsamer, 15 % weniger Rüstung für 4 Sekunden." :
                    element == "Frost" ? "30 % langsamer für 4 Sekunden." : "15 % langsamer für 4 Sekunden.", 4F);
                hit.m_speedModifier = element == "Frost" ? -0.30F : element == "Gift" ? -0.20F : -0.15F;
                hit.m_armorMultiplier = element == "Gift" ? -0.15F : 0;
                shared.m_attackStatusEffect = hit;
                // Ammunition procs at 15 %, other weapons at 25 %, the same numbers the
                // description shows.
                shared.m_attackStatusEffectChance = ammunition ? 0.15F : 0.25F;
                shared.m_description = "Unzerstörbar. " + element + "schaden. " + (ammunition ? "15 %" : "25 %") +
                    " Chance auf " + hit.m_name + " bei einem Treffer.";
                hit.m_icon = item.m_itemData.GetIcon();
            }
            // For shields the description is replaced in the shield branch, which appends its own
            // hatred note at the end.
            if (hatred)
                shared.m_description += "\nHass des Meeres: 30 % mehr Grundschaden als die normale Ausführung.";
            if (ammunition) return; // Pfeile/Bolzen sind Verbrauchsgegenstände ohne Ausrüstungseffekt.
            bool magic = name is "Giftstab" or "Sturmstab";
            // Only shields have an empty element.
            bool shield = element.Length == 0;
            // Three equip effects keyed Magie, Schild or Waffe; every weapon of a group carries
            // the same instance.
            string basisKey = magic ? "Magie" : shield ? "Schild" : "Waffe";
            SE_Stats basis = Effect("JRM_Ausruestung_" + basisKey,
                magic ? "Eitr der Tiefe" : shield ? "Wacht der Weltenschlange" : "Kraft der Weltenschlange",
                magic ? "50 % schnellere Eitr-Regeneration. Stabangriffe kosten 30 % weniger Eitr." :
                shield ? "30 % weniger Ausdauerkosten beim Blocken." : "20 % weniger Ausdauerkosten für Angriffe.");
            basis.m_icon = item.m_itemData.GetIcon();
            if (magic)
            {
                // 1.5 regeneration and 0.7 cost, i.e. 50 % faster regeneration and 30 % less Eitr
                // per cast.
                basis.m_eitrRegenMultiplier = 1.5F;
                shared.m_attack.m_attackEitr *= 0.7F;
                shared.m_secondaryAttack.m_attackEitr *= 0.7F;
                shared.m_attack.m_drawEitrDrain *= 0.7F;
            }
            else if (shield)
            {
                basis.m_blockStaminaUseModifier = -0.30F;
                SE_Stats counter = Effect("JRM_Gegenschlag", "Gegenschlag der Weltenschlange", "35 % mehr Schaden für 5 Sekunden.", 5F);
                counter.m_modifyAttackSkill = (Skills.SkillType)999;
                // 1.35 raises damage by 35 % for the 5-second duration, granted on a perfect
                // block.
                counter.m_damageModifier = 1.35F;
                counter.m_icon = item.m_itemData.GetIcon();
                // Only the round shield gets the counter effect; the tower shield's field is set
                // to null.
                shared.m_perfectBlockStatusEffect = name == "Rundschild" ? counter : null;
                shared.m_description = "Unzerstörbar. 30 % weniger Blockkosten. " +
                    (name == "Rundschild" ? "Parierbonus x2. Perfektes Blocken gibt 5 Sekunden lang 35 % mehr Schaden." : "Massive Blockkraft.");
            }
            shared.m_equipStatusEffect = basis;
            if (name is "Bogen" or "Armbrust")
                shared.m_description += name == "Bogen" ? (hatred ? "\n75 % kürzere Mindestspannzeit." : "\n60 % kürzere Mindestspannzeit.") :
                    (hatred ? "\n80 % kürzere Nachladezeit." : "\n65 % kürzere Nachladezeit.");
            if (magic) shared.m_description += "\n30 % weniger Eitr-Kosten, 50 % schnellere Eitr-Regeneration.";
            if (shield && hatred) shared.m_description += "\nHass des Meeres: 30 % mehr Blockkraft als die normale Ausführung.";
        }

        /// <summary>
        /// Replaces the switch's absolute numbers with targets from JormungandrPolishRules, scaled
        /// by the variant's tier.
        /// </summary>
        private static void ApplyFixedWeaponBalance(ItemDrop item, string name, bool hatred)
        {
            var shared = item.m_itemData.m_shared;
            float tier = JormungandrPolishRules.EquipmentTier(hatred);
            bool ammunition = name is "Pfeil" or "Bolzen";
            bool magic = name is "Giftstab" or "Sturmstab";
            // Block power at quality 1, and per-level growth as quality 2 minus quality 1, so
            // growth is linear from those two points.
            if (name is "Rundschild" or "Turmschild")
            {
                shared.m_blockPower = JormungandrPolishRules.EquipmentBlock(name == "Turmschild", hatred, 1);
                shared.m_blockPowerPerLevel = JormungandrPolishRules.EquipmentBlock(name == "Turmschild", hatred, 2) - shared.m_blockPower;
                return;
            }
            // Staves pass their projectile and burst counts so the target can account for several
            // projectiles per cast; all other weapons pass 1.
            float baseDamage = JormungandrPolishRules.EquipmentBaseDamage(name, hatred,
                magic ? shared.m_attack.m_projectiles : 1, magic ? shared.m_attack.m_projectileBursts : 1);
            // Chop and pickaxe are removed from the total so only combat damage is compared with
            // the target.
            float currentDamage = shared.m_damages.GetTotalDamage() - shared.m_damages.m_chop - shared.m_damages.m_pickaxe;
            // The negated comparisons also reject NaN. Scaling applies one factor to every type:
            // target 400 on 200 slash plus 60 poison (260) gives about 1.538, so 307.7 slash and
            // 92.3 poison.
            if (!(currentDamage > 0) || !(baseDamage > 0))
                throw new InvalidOperationException("Kein fester Ausrüstungswert für " + name);
            shared.m_damages.Modify(baseDamage / currentDamage);
            // Replaces the scaled chop value. Dividing by 1.24 undoes three quality steps of 8 %,
            // so at quality 4 the one-handed axe chops 99 × tier.
            if (name is "Einhandaxt" or "Streitaxt")
                shared.m_damages.m_chop = (name == "Einhandaxt" ? 99F : 47.5F) * tier / 1.24F;
            // q4Combat applies the same 1.24 for weapons that reach quality 4 and 1 for
            // ammunition, which stays at quality 1.
            JormungandrDiagnostics.Event("EQUIPMENT_BALANCE",
                "prefab=" + item.name + " hatred=" + hatred + " baseCombat=" + baseDamage +
                " q4Combat=" + baseDamage * (ammunition ? 1F : 1.24F) + " q4CastBudget=" +
                JormungandrPolishRules.VanillaEquipmentDamage(name) * tier +
                " projectiles=" + (magic ? shared.m_attack.m_projectiles : 1) +
                " bursts=" + (magic ? shared.m_attack.m_projectileBursts : 1) + " fixed=true");
        }

        /// <summary>
        /// slot 0 to 3 indexes the titles and effects arrays below; armor is quality 1's value,
        /// with per-level growth from quality 2 minus quality 1.
        /// </summary>
        internal static void ConfigureArmor(ItemDrop item, int slot, bool hatred = false)
        {
            var shared = item.m_itemData.m_shared;
            shared.m_maxQuality = 4;
            shared.m_useDurability = false;
            shared.m_canBeReparied = false;
            shared.m_armor = JormungandrPolishRules.EquipmentArmor(slot, hatred, 1);
            shared.m_armorPerLevel = JormungandrPolishRules.EquipmentArmor(slot, hatred, 2) - shared.m_armor;
            shared.m_movementModifier = 0;
            shared.m_setName = SetName;
            shared.m_setSize = 4;
            // A fresh list per item, so the resistance added below stays on this piece only.
            shared.m_damageModifiers = new List<HitData.DamageModPair>();
            shared.m_description = "Unzerstörbar. Teil des Weltenschlangen-Sets.\n2 Teile: +25 % Ausdauer- und Eitr-Regeneration.\n3 Teile: 25 % Widerstand gegen Hieb-, Stich- und Schlagschaden.\n4 Teile: +25 % Schaden, 4 LP alle 2 Sekunden und +100 Traglast.";
            string[] titles = { "Blick der Tiefe", "Herz der Weltenschlange", "Schritt der Gezeiten", "Schwingen der Tiefe" };
            string[] effects =
            {
                "25 % schnellere Eitr-Regeneration. Giftwiderstand.",
                "50 % schnellere Lebensregeneration. Frostwiderstand.",
                "25 % schnellere Ausdauerregeneration. 50 % weniger Ausdauerkosten beim Schwimmen.",
                "8 % Bewegungsgeschwindigkeit. Kein Fallschaden."
            };
            // The key holds only the slot, so the normal and hatred variants of a slot share one
            // equip effect.
            SE_Stats basis = Effect("JRM_Ruestung_" + slot, titles[slot], effects[slot]);
            basis.m_icon = item.m_itemData.GetIcon();
            if (slot == 0) { basis.m_eitrRegenMultiplier = 1.25F; shared.m_damageModifiers.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Poison, m_modifier = HitData.DamageModifier.Resistant }); }
            else if (slot == 1) { basis.m_healthRegenMultiplier = 1.5F; shared.m_damageModifiers.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.Resistant }); }
            else if (slot == 2) { basis.m_staminaRegenMultiplier = 1.25F; basis.m_swimStaminaUseModifier = -0.5F; }
            else { basis.m_speedModifier = 0.08F; basis.m_fallDamageModifier = -1; }
            shared.m_equipStatusEffect = basis;
            shared.m_description += "\n" + effects[slot];
            if (hatred) shared.m_description += "\nHass des Meeres: 30 % mehr Rüstung als die normale Ausführung.";
            // Every piece points to the same four-piece effect.
            shared.m_setStatusEffect = FullSetEffect();
            // The two- and three-piece effects are not referenced by the item; creating them here
            // puts them in the cache where UpdateSetEffects looks them up.
            EnsurePartialSetEffects();
        }

        private static SE_Stats FullSetEffect()
        {
            SE_Stats full = Effect("JRM_Set_4", "Erbe der Weltenschlange",
                "25 % mehr Schaden, 4 LP alle 2 Sekunden und 100 zusätzliche Traglast.");
            full.m_modifyAttackSkill = (Skills.SkillType)999;
            // 1.25 raises damage by 25 %; 4 health every 2 seconds is the regeneration the text
            // names.
            full.m_damageModifier = 1.25F;
            full.m_healthPerTick = 4;
            full.m_tickInterval = 2;
            full.m_addMaxCarryWeight = 100;
            return full;
        }

        private static void EnsurePartialSetEffects()
        {
            SE_Stats twoPieces = Effect("JRM_Set_2", "Schuppenbund", "25 % schnellere Ausdauer- und Eitr-Regeneration.");
            twoPieces.m_staminaRegenMultiplier = twoPieces.m_eitrRegenMultiplier = 1.25F;
            SE_Stats threePieces = Effect("JRM_Set_3", "Panzer der Weltenschlange",
                "25 % Widerstand gegen Hieb-, Stich- und Schlagschaden.");
            threePieces.m_mods = new List<HitData.DamageModPair>
            {
                new HitData.DamageModPair { m_type = HitData.DamageType.Blunt, m_modifier = HitData.DamageModifier.SlightlyResistant },
                new HitData.DamageModPair { m_type = HitData.DamageType.Slash, m_modifier = HitData.DamageModifier.SlightlyResistant },
                new HitData.DamageModPair { m_type = HitData.DamageType.Pierce, m_modifier = HitData.DamageModifier.SlightlyResistant }
            };
        }

        /// <summary>
        /// pieces is the caller's count of worn set items; it returns early without a player or
        /// before the partial effects exist, and a dead player loses both.
        /// </summary>
        internal static void UpdateSetEffects(Player player, int pieces)
        {
            // Adds or removes only on change, keyed by name hash, so repeated calls with the same
            // count do nothing; the sound plays only when an effect is newly added on the local
            // player.
            void Toggle(SE_Stats effect, bool active)
            {
                int hash = effect.NameHash();
                bool current = player.GetSEMan().HaveStatusEffect(hash);
                if (active && !current)
                {
                    player.GetSEMan().AddStatusEffect(effect, false);
                    if (player == Player.m_localPlayer)
                        JormungandrAudio.Play("equipment_power", player.transform.position, 0.5F);
                }
                else if (!active && current) player.GetSEMan().RemoveStatusEffect(hash, false);
            }
            if (!player || !Effects.TryGetValue("JRM_Set_2", out SE_Stats two) ||
                !Effects.TryGetValue("JRM_Set_3", out SE_Stats three)) return;
            // Icons are refreshed from the chest piece prefab on each call; if that prefab is not
            // found they become null.
            ItemDrop visualSource = PrefabManager.Instance.GetPrefab("JRM_Brustpanzer")?.GetComponent<ItemDrop>();
            two.m_icon = three.m_icon = visualSource?.m_itemData.GetIcon();
            Toggle(two, pieces >= 2 && !player.IsDead());
            Toggle(three, pieces >= 3 && !player.IsDead());
        }
    }
}

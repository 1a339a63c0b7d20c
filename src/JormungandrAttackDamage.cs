/*
 * Turns boss attack ids into typed, scaled damage and lets that damage ignore part of the local
 * player's armor. Apply sets a HitData's damage types from a source id and base damage, using the
 * profile table, per-attack boosts and a hatred multiplier. Dispatch sends the hit to
 * Player.Damage; for boss sources on the local player, it first stores the player, hit, source and
 * penetration in thread-static fields. The Harmony postfix that Install attaches to GetBodyArmor
 * reads those fields and lowers the armor value, so it only has an effect while Dispatch's call is
 * running. Dispatch puts the earlier values back in a finally block, so a nested dispatch leaves
 * the outer one's state unchanged.
 */
namespace JormungandrWorldSerpent;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

internal static class JormungandrAttackDamage
{
    /// <summary>
    /// Multiplies every base damage before the per-attack boost and the profile split.
    /// </summary>
    internal const float DamageFactor = 3.0f;
    /// <summary>
    /// Armor-penetration fractions for physical and elemental damage. Penetration blends between
    /// them by the elemental share of a hit; the Hatred pair replaces them for ids starting with
    /// "Hass_".
    /// </summary>
    internal const float PhysicalPenetration = 0.30f;
    internal const float ElementalPenetration = 0.70f;
    internal const float HatredPhysicalPenetration = 0.45f;
    internal const float HatredElementalPenetration = 0.80f;
    /// <summary>
    /// Applied after the profile split: the direct factor scales blunt, slash, pierce, frost and
    /// lightning, and the dot factor scales fire, poison and spirit.
    /// </summary>
    private const float HatredDirectFactor = 1.5f;
    private const float HatredDotFactor = 1.25f;
    /// <summary>
    /// Added by VariantSource and removed again by ProfileId. A shared variant therefore uses its
    /// base attack's profile and boost, yet still starts with "Hass_" and counts as hatred.
    /// </summary>
    private const string SharedHatredPrefix = "Hass_Shared_";
    /// <summary>
    /// Set only while Dispatch's Damage call runs. Being thread-static, another thread's armor
    /// query never sees them.
    /// </summary>
    [ThreadStatic] private static Player activePlayer;
    [ThreadStatic] private static HitData activeHit;
    [ThreadStatic] private static string activeSource;
    [ThreadStatic] private static float activePenetration;
    /// <summary>
    /// Set by the armor postfix so that Dispatch can log whether the armor hook actually ran for
    /// this hit.
    /// </summary>
    [ThreadStatic] private static bool observedArmor;

    internal static bool IsHatredSource(string id) => !string.IsNullOrEmpty(id) && id.StartsWith("Hass_", StringComparison.Ordinal);

    internal static string VariantSource(string id, bool hatred)
    {
        // Returns the id unchanged when hatred is off, when it is empty, or when it already starts
        // with "Hass_", so the prefix never stacks. For example, "Fight_Spucken" with hatred
        // becomes "Hass_Shared_Fight_Spucken".
        if (!hatred || string.IsNullOrEmpty(id) || IsHatredSource(id)) return id;
        return SharedHatredPrefix + id;
    }

    private static string ProfileId(string id)
    {
        // Null and ids without the shared prefix pass through unchanged.
        if (id == null || !id.StartsWith(SharedHatredPrefix, StringComparison.Ordinal)) return id;
        return id.Substring(SharedHatredPrefix.Length);
    }

    /// <summary>
    /// Extra multipliers keyed by profile id, applied after DamageFactor. For example, Stirnrucken
    /// with base 14 becomes 14 * 3 * 1.75 = 73.5 before the split.
    /// </summary>
    private static readonly Dictionary<string, float> WeakAttackBoost = new(StringComparer.Ordinal)
    {
        { "Fight_Zone_Heckwasser", 1.50f }, { "Fight_Zone_UferloserBiss", 1.50f }, { "Fight_Zone_Stirnrucken", 1.75f }, { "Fight_Zone_Schwanzknick", 1.65f }, { "Fight_Zone_Schuppenschlag", 1.75f }, { "Fight_Zone_Bugbrecher", 1.25f }, { "Fight_Zone_Flankenstrom", 1.50f }, { "Fight_Zone_Nackenschwung", 1.50f }, { "Fight_Zone_Kielschlag", 1.15f }, { "Fight_Zone_Rueckenknick", 1.25f }, { "Fight_Zone_Schwanzfaecher", 1.15f }, { "Fight_Zone_Kieferruck", 1.75f }, { "Fight_Zone_Kammwelle", 1.25f }, { "Fight_Zone_Kronenwurf", 1.25f }, { "Fight_Zone_Bugwelle", 1.50f }, { "Fight_Zone_Scherenhieb", 1.50f }, { "Fight_Zone_Flossenschnitt", 1.50f }, { "Fight_Zone_Kieferfeger", 1.65f }, { "Fight_Zone_Spitzenstoß", 1.50f }, { "Fight_Zone_Rippenbogen", 1.50f }, { "Fight_Zone_Schwallwurf", 1.20f }, { "Fight_Zone_Schuppenfächer", 1.25f }, { "Fight_Zone_Heckhaken", 1.15f }, { "Fight_Zone_Vorbeibiss", 1.15f }, { "Fight_Zone_Wendegischt", 1.15f }, { "Fight_Zone_Bugschwall", 1.15f }, { "Fight_Zone_Nackenriss", 1.25f }, { "Body_Flankenschlag", 1.25f }, { "Tail_Abschuetteln", 1.25f }, { "Test_Fassrolle", 1.25f }, { "Fight_Spucken", 1.20f }, { "Fight_Coil_Dornstoss", 1.25f }, { "Fight_Dive_TailSweeps", 1.25f }, { "Fight_Dive_HeadCross", 1.15f }
    };

    /// <summary>
    /// Arguments are id, sample, poison flag, then percentages for blunt, slash, pierce, fire,
    /// frost, lightning, venom and spirit. A row whose percentages sum to 100 spreads the whole
    /// scaled amount across its types.
    /// </summary>
    internal static readonly Profile[] Profiles =
    {
        new("Fight_Zone_Heckwasser",16.0f,false,70,0,0,0,0,30,0,0), new("Fight_Zone_UferloserBiss",18.0f,false,25,35,40,0,0,0,0,0), new("Fight_Zone_Stirnrucken",14.0f,false,100,0,0,0,0,0,0,0), new("Fight_Zone_Schwanzknick",15.0f,false,80,20,0,0,0,0,0,0), new("Fight_Zone_Schuppenschlag",14.0f,false,0,50,50,0,0,0,0,0), new("Fight_Zone_Bugbrecher",23.0f,false,25,35,40,0,0,0,0,0), new("Fight_Zone_Flankenstrom",20.0f,false,70,0,0,0,30,0,0,0), new("Fight_Zone_Nackenschwung",19.0f,false,100,0,0,0,0,0,0,0), new("Fight_Zone_Kielschlag",25.0f,false,80,20,0,0,0,0,0,0), new("Fight_Zone_Rueckenknick",22.0f,false,100,0,0,0,0,0,0,0), new("Fight_Zone_Gegenstrom",29.0f,false,70,0,0,0,0,30,0,0), new("Fight_Zone_Schwanzfaecher",25.0f,false,20,80,0,0,0,0,0,0), new("Fight_Zone_Kieferruck",14.0f,false,100,0,0,0,0,0,0,0), new("Fight_Zone_Kammwelle",17.0f,false,70,0,0,0,0,30,0,0), new("Fight_Zone_Kronenwurf",24.0f,false,20,20,60,0,0,0,0,0), new("Fight_Zone_Bugwelle",16.0f,false,70,0,0,0,0,30,0,0), new("Fight_Zone_Scherenhieb",20.0f,false,20,80,0,0,0,0,0,0), new("Fight_Zone_Flossenschnitt",20.0f,false,20,80,0,0,0,0,0,0), new("Fight_Zone_Brandungsstoß",27.0f,false,70,0,0,0,0,30,0,0), new("Fight_Zone_Wirbelhieb",28.0f,false,100,0,0,0,0,0,0,0), new("Fight_Zone_Kieferfeger",15.0f,false,25,35,40,0,0,0,0,0), new("Fight_Zone_Spitzenstoß",16.0f,false,20,20,60,0,0,0,0,0), new("Fight_Zone_Rippenbogen",19.0f,false,100,0,0,0,0,0,0,0), new("Fight_Zone_Schwallwurf",20.0f,false,40,0,0,0,0,0,60,0), new("Fight_Zone_Schuppenfächer",21.0f,false,0,50,50,0,0,0,0,0), new("Fight_Zone_Flutring",22.0f,false,70,0,0,0,0,30,0,0), new("Fight_Zone_Augensturm",23.0f,false,0,0,0,0,0,70,0,30), new("Fight_Zone_Heckhaken",26.0f,false,80,20,0,0,0,0,0,0), new("Fight_Zone_Brecherkranz",31.0f,false,40,0,0,30,0,30,0,0), new("Fight_Zone_Vorbeibiss",27.0f,false,25,35,40,0,0,0,0,0), new("Fight_Zone_Wendegischt",24.0f,false,70,0,0,0,0,30,0,0), new("Fight_Zone_Kielwirbel",29.0f,false,80,20,0,0,0,0,0,0), new("Fight_Zone_Bugschwall",24.0f,false,70,0,0,0,0,30,0,0), new("Fight_Zone_Flankenbrecher",28.0f,false,100,0,0,0,0,0,0,0), new("Fight_Zone_Nackenriss",24.0f,false,20,80,0,0,0,0,0,0), new("Fight_Zone_Gischtbruch",32.0f,false,70,0,0,0,0,30,0,0), new("Head_Biss",64.0f,false,25,35,40,0,0,0,0,0), new("Head_Kopfstoss",32.0f,false,100,0,0,0,0,0,0,0), new("Body_Flankenschlag",22.0f,false,80,20,0,0,0,0,0,0), new("Body_Rueckenwelle",26.0f,false,70,0,0,0,0,30,0,0), new("Body_Bodyslam",52.0f,false,100,0,0,0,0,0,0,0), new("Tail_Hammerschlag",42.0f,false,80,20,0,0,0,0,0,0), new("Tail_Sichelschlag",38.0f,false,20,80,0,0,0,0,0,0), new("Tail_Abschuetteln",24.0f,false,80,20,0,0,0,0,0,0), new("Test_Fassrolle",24.0f,false,100,0,0,0,0,0,0,0), new("Fight_Spucken",23.0f,false,40,0,0,0,0,0,60,0), new("Rage_Salve",30.0f,false,40,0,0,0,0,0,60,0), new("Rage_Schnapper",38.0f,false,25,35,40,0,0,0,0,0), new("Rage_Kopfdurchbruch",36.0f,false,40,25,35,0,0,0,0,0), new("Rage_Walpeitsche",42.0f,false,80,20,0,0,0,0,0,0), new("Rage_Schwanzhiebe",34.0f,false,80,20,0,0,0,0,0,0), new("Fight_Kopfgift",42.0f,true,0,0,0,0,0,0,100,0), new("Fight_Wutgift",48.0f,true,0,0,0,0,0,0,100,0), new("Fight_Giftregen",48.0f,true,0,0,0,0,0,0,100,0), new("Fight_Kammhieb",33.0f,false,20,80,0,0,0,0,0,0), new("Fight_Nackenfalte",34.0f,false,100,0,0,0,0,0,0,0), new("Fight_Schwanzwurzel_Spitze",40.0f,false,20,20,60,0,0,0,0,0), new("Fight_Schwanzwurzel_Rueckhieb",42.0f,false,80,20,0,0,0,0,0,0), new("Fight_Rueckenschere",28.0f,false,20,80,0,0,0,0,0,0), new("Fight_Seitliche_Bugwelle",31.0f,false,70,0,0,0,0,30,0,0), new("Fight_Wiedereinstieg",34.0f,false,25,35,40,0,0,0,0,0), new("Fight_Schiffsvorstoss",43.0f,false,40,25,35,0,0,0,0,0), new("Fight_Letzter_Biss",52.0f,false,25,35,40,0,0,0,0,0), new("Fight_Achtzaehne",58.0f,false,40,0,0,30,0,30,0,0), new("Fight_Achtzaehne_Giftstachel",7.0f,true,0,0,0,0,0,0,100,0), new("Fight_Achtzaehne_Giftregen",48.0f,true,0,0,0,0,0,0,100,0), new("Fight_Spiralbiss",46.0f,false,25,35,40,0,0,0,0,0), new("Fight_Kopf_und_Schwanz_Kopf",35.0f,false,25,35,40,0,0,0,0,0), new("Fight_Kopf_und_Schwanz_Schwanz",38.0f,false,80,20,0,0,0,0,0,0), new("Fight_Fallender_Bogen",34.0f,false,70,0,0,0,0,30,0,0), new("Fight_Fallender_Bogen_Auftauchen",29.0f,false,70,0,0,0,0,30,0,0), new("Fight_Wandernde_Bruchstelle",24.0f,false,0,50,50,0,0,0,0,0), new("Fight_Letzter_Halt",25.0f,false,100,0,0,0,0,0,0,0), new("Fight_Bisssturz",64.0f,false,40,25,35,0,0,0,0,0), new("Fight_Coil_Spit",34.0f,false,40,0,0,0,0,0,60,0), new("Fight_Coil_Snap",38.0f,false,25,35,40,0,0,0,0,0), new("Fight_Coil_Doppelgischt",29.0f,false,40,0,0,0,0,0,60,0), new("Fight_Coil_Nackenpuls",28.0f,false,70,0,0,0,0,30,0,0), new("Fight_Coil_Gischtgabel",30.0f,false,70,0,0,0,0,30,0,0), new("Fight_Coil_Dornstoss",23.0f,false,20,20,60,0,0,0,0,0), new("Fight_Dive_HeadBurst",32.0f,false,40,25,35,0,0,0,0,0), new("Fight_Dive_Spit",34.0f,false,40,0,0,0,0,0,60,0), new("Fight_Dive_TailWhip",40.0f,false,80,20,0,0,0,0,0,0), new("Fight_Dive_TailSweeps",24.0f,false,80,20,0,0,0,0,0,0), new("Fight_Dive_Spuckfaecher",36.0f,false,40,0,0,0,0,0,60,0), new("Fight_Dive_RingCurrent",30.0f,false,70,0,0,0,30,0,0,0), new("Fight_Dive_TailSurge",35.0f,false,80,20,0,0,0,0,0,0), new("Fight_Dive_HeadCross",24.0f,false,70,0,0,0,0,30,0,0), new("Fight_Dive_TailDouble",28.0f,false,80,20,0,0,0,0,0,0), new("Fight_Auftauchring",39.0f,false,70,0,0,0,0,30,0,0), new("Fight_Weltenbrecher_Austritt",60.0f,false,40,0,0,30,0,30,0,0), new("Fight_Weltenbrecher_Eintritt",64.0f,false,40,0,0,30,0,30,0,0), new("Hass_Zornspeichel",25.0f,true,0,0,0,0,0,0,100,0), new("Hass_Nachbiss",40.0f,false,20,20,30,0,0,0,30,0), new("Hass_Gegenstrom",23.0f,false,70,0,0,0,0,30,0,0), new("Hass_Zornflanke",32.0f,false,20,40,20,0,0,20,0,0), new("Hass_Zornadern",25.0f,false,25,0,0,25,0,50,0,0), new("Hass_Hassbrand",38.0f,false,20,0,0,80,0,0,0,0), new("Hass_Dornensturm",27.0f,false,20,20,60,0,0,0,0,0), new("Hass_Kielbrecher",32.0f,false,100,0,0,0,0,0,0,0), new("Hass_Hasspuls",34.0f,false,25,0,0,25,0,50,0,0), new("Hass_Zornbruch",36.0f,false,20,40,20,0,0,20,0,0), new("Hass_Schraubenzorn",27.0f,false,20,40,20,0,0,20,0,0), new("Hass_Geissel",38.0f,false,80,20,0,0,0,0,0,0), new("Hass_TruegerischeRuhe",38.0f,false,0,0,0,0,0,50,0,50), new("Hass_Zornatem",25.0f,true,0,0,0,0,0,0,100,0), new("Hass_Zornblick",38.0f,false,0,0,0,0,0,70,0,30), new("Hass_BlindeWut",30.0f,false,25,0,0,25,0,50,0,0), new("Hass_Wundenzorn",22.0f,false,20,40,20,0,0,20,0,0), new("Hass_Meeresgift",56.0f,true,0,0,0,0,0,0,100,0), new("Hass_BrechendeKrone",25.0f,true,0,0,0,0,0,0,100,0), new("Hass_Schlund_Meeresstrahl",80.0f,false,0,0,0,0,0,50,0,50), new("Hass_Schlund_VoidOrb",65.0f,false,0,0,0,0,0,50,0,50)
    };

    /// <summary>
    /// Built during type initialization. A duplicate id in Profiles would make Dictionary.Add
    /// throw, which breaks the whole class.
    /// </summary>
    private static readonly Dictionary<string, Profile> byId = MakeIndex();
    /// <summary>
    /// Remembers ids already reported as missing a profile, so each one is logged only once.
    /// </summary>
    private static readonly HashSet<string> unknown = new(StringComparer.Ordinal);

    private static Dictionary<string, Profile> MakeIndex()
    {
        Dictionary<string, Profile> index = new(StringComparer.Ordinal);
        foreach (Profile p in Profiles) index.Add(p.Id, p);
        return index;
    }

    /// <summary>
    /// True for profiled ids and also for any id with a boss prefix, even if it has no profile.
    /// Such ids reach Apply's single-type fallback. Shared hatred variants match through the
    /// "Hass_" prefix.
    /// </summary>
    internal static bool IsBossSource(string id) =>
        !string.IsNullOrEmpty(id) && (byId.ContainsKey(id) || id.StartsWith("Fight_", StringComparison.Ordinal) || id.StartsWith("Hass_", StringComparison.Ordinal) || id.StartsWith("Rage_", StringComparison.Ordinal) || id.StartsWith("Body_", StringComparison.Ordinal) || id.StartsWith("Head_", StringComparison.Ordinal) || id.StartsWith("Tail_", StringComparison.Ordinal) || id == "Test_Fassrolle");

    /// <summary>
    /// Should run before Dispatch, because Dispatch computes penetration from whatever damage mix
    /// is on the hit. Example: "Hass_Shared_Fight_Spucken" with base 10 gives 30 * 1.2 = 36, split
    /// into 14.4 blunt and 21.6 poison; the hatred factors then make these 21.6 and 27.
    /// </summary>
    internal static void Apply(HitData hit, string id, float baseDamage, bool poison)
    {
        // The stripped id is used only for looking up the profile and boost. The hatred check
        // below uses the original id.
        string profileId = ProfileId(id);
        float amount = baseDamage * DamageFactor;
        if (!string.IsNullOrEmpty(profileId) && WeakAttackBoost.TryGetValue(profileId, out float boost)) amount *= boost;
        // The profile overwrites all eight damage types, so any damage already on the hit is
        // discarded.
        if (!string.IsNullOrEmpty(profileId) && byId.TryGetValue(profileId, out Profile profile)) profile.Apply(hit, amount);
        else
        {
            // The fallback writes only one type and leaves the hit's other damage fields as they
            // were.
            if (poison) hit.m_damage.m_poison = amount; else hit.m_damage.m_blunt = amount;
            // HashSet.Add returns false for an id already seen, so the event fires once per
            // missing id.
            if (unknown.Add(id)) JormungandrDiagnostics.Event("DAMAGE_PROFILE_MISSING", "source=" + id);
        }
        // Uses the original id, so shared variants, whose ProfileId has lost the prefix, are still
        // amplified.
        if (IsHatredSource(id))
        {
            hit.m_damage.m_blunt *= HatredDirectFactor;
            hit.m_damage.m_slash *= HatredDirectFactor;
            hit.m_damage.m_pierce *= HatredDirectFactor;
            hit.m_damage.m_frost *= HatredDirectFactor;
            hit.m_damage.m_lightning *= HatredDirectFactor;
            hit.m_damage.m_fire *= HatredDotFactor;
            hit.m_damage.m_poison *= HatredDotFactor;
            hit.m_damage.m_spirit *= HatredDotFactor;
        }
    }

    internal static string Describe(HitData hit)
    {
        // The raw figure is GetTotalDamage; the rest is the per-type breakdown, formatted with the
        // invariant culture so logs read the same on any locale.
        HitData.DamageTypes d = hit.m_damage;
        return string.Format(CultureInfo.InvariantCulture, "raw={0:F2} blunt={1:F2} slash={2:F2} pierce={3:F2} fire={4:F2} frost={5:F2} lightning={6:F2} poison={7:F2} spirit={8:F2}", hit.GetTotalDamage(), d.m_blunt, d.m_slash, d.m_pierce, d.m_fire, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit);
    }

    /// <summary>
    /// Example: 40 blunt and 60 poison gives an elemental share of 0.6, so the result is Lerp(0.30,
    /// 0.70, 0.6) = 0.54. The 0.001 floor stops a zero-damage hit from dividing by zero; that case
    /// gives share 0 and physical penetration.
    /// </summary>
    internal static float Penetration(HitData hit, string source)
    {
        HitData.DamageTypes d = hit.m_damage;
        float physical = d.m_blunt + d.m_slash + d.m_pierce;
        float elemental = d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
        float elementalShare = Mathf.Clamp01(elemental / Mathf.Max(0.001f, physical + elemental));
        bool hatred = IsHatredSource(source);
        float physicalPenetration = hatred ? HatredPhysicalPenetration : PhysicalPenetration;
        float elementalPenetration = hatred ? HatredElementalPenetration : ElementalPenetration;
        return Mathf.Lerp(physicalPenetration, elementalPenetration, elementalShare);
    }

    internal static void Install(Harmony harmony)
    {
        // Looks for the parameterless overload. If it is missing or does not return float, the
        // method logs a warning and returns without patching, so armor works as normal.
        MethodInfo target = AccessTools.Method(typeof(Player), nameof(Player.GetBodyArmor), Type.EmptyTypes);
        if (target == null || target.ReturnType != typeof(float))
        {
            Debug.LogWarning("[Jormungandr] DAMAGE_ARMOR_HOOK unavailable; native armor retained.");
            return;
        }
        // Priority.Last makes this postfix run after other postfixes on GetBodyArmor, so it
        // reduces their final value.
        HarmonyMethod postfix = new(typeof(JormungandrAttackDamage), nameof(AfterBodyArmor)) { priority = Priority.Last };
        harmony.Patch(target, postfix: postfix);
        Debug.Log("[Jormungandr] DAMAGE_ARMOR_HOOK installed; scoped boss impacts only.");
    }

    private static void AfterBodyArmor(Character __instance, ref float __result)
    {
        // Acts only during an active dispatch, only for the dispatched player, and only when that
        // player is the local player. The negated comparison also rejects NaN, and infinite armor
        // is left alone.
        if (activeHit == null || __instance != activePlayer || __instance != Player.m_localPlayer || !(__result >= 0f) || float.IsInfinity(__result)) return;
        float native = __result;
        // Example: native armor 50 with penetration 0.54 becomes 50 * 0.46 = 23.
        __result = native * (1f - activePenetration);
        observedArmor = true;
        JormungandrDiagnostics.Event("DAMAGE_ARMOR", "source=" + activeSource + " armor=" + native.ToString("F3", CultureInfo.InvariantCulture) + " effective=" + __result.ToString("F3", CultureInfo.InvariantCulture) + " penetration=" + activePenetration.ToString("F3", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Plain hits and hits on other players go straight to Damage without setting any scoped state,
    /// so the armor postfix ignores them.
    /// </summary>
    internal static void Dispatch(Player player, HitData hit, string source)
    {
        if (!IsBossSource(source) || player != Player.m_localPlayer)
        {
            player.Damage(hit);
            return;
        }
        // Saves the current scope so that a Damage call made while another dispatch is running can
        // restore the outer context afterwards.
        Player oldPlayer = activePlayer;
        HitData oldHit = activeHit;
        string oldSource = activeSource;
        float oldPenetration = activePenetration;
        bool oldObserved = observedArmor;
        // Health and the damage description are captured before the call, so the result event can
        // report before, after and the health lost.
        float before = player.GetHealth();
        string damage = Describe(hit);
        // Only feeds the log: it marks that fire, poison or spirit may go on dealing damage after
        // this call.
        bool dot = hit.m_damage.m_poison > 0 || hit.m_damage.m_fire > 0 || hit.m_damage.m_spirit > 0;
        activePlayer = player;
        activeHit = hit;
        activeSource = source;
        // Computed once from the hit's current damage mix and held constant for every armor query
        // during this Damage call.
        activePenetration = Penetration(hit, source);
        observedArmor = false;
        try
        {
            JormungandrDiagnostics.Event("DAMAGE_DISPATCH", "source=" + source + " " + damage + " blockable=" + hit.m_blockable.ToString() + " dodgeable=" + hit.m_dodgeable.ToString());
            player.Damage(hit);
            JormungandrDiagnostics.Event("DAMAGE_RESULT", "source=" + source + " before=" + before.ToString("F3", CultureInfo.InvariantCulture) + " after=" + player.GetHealth().ToString("F3", CultureInfo.InvariantCulture) + " hpLoss=" + (before - player.GetHealth()).ToString("F3", CultureInfo.InvariantCulture) + " armorObserved=" + observedArmor.ToString() + " dotPossible=" + dot.ToString());
        }
        finally
        {
            // Runs even if Damage throws, so stale state never leaks into later armor queries.
            activePlayer = oldPlayer;
            activeHit = oldHit;
            activeSource = oldSource;
            activePenetration = oldPenetration;
            observedArmor = oldObserved;
        }
    }

    /// <summary>
    /// Immutable damage split for one attack id; the eight shares are stored as fractions of the
    /// scaled amount.
    /// </summary>
    internal sealed class Profile
    {
        internal readonly string Id;
        internal readonly float Sample;
        internal readonly bool Poison;
        internal readonly float Blunt;
        internal readonly float Slash;
        internal readonly float Pierce;
        internal readonly float Fire;
        internal readonly float Frost;
        internal readonly float Lightning;
        internal readonly float Venom;
        internal readonly float Spirit;

        /// <summary>
        /// Divides each percentage by 100, so 70 blunt is stored as 0.7.
        /// </summary>
        internal Profile(string id, float sample, bool poison, float blunt, float slash, float pierce, float fire, float frost, float lightning, float venom, float spirit)
        {
            Id = id;
            Sample = sample;
            Poison = poison;
            Blunt = blunt / 100f;
            Slash = slash / 100f;
            Pierce = pierce / 100f;
            Fire = fire / 100f;
            Frost = frost / 100f;
            Lightning = lightning / 100f;
            Venom = venom / 100f;
            Spirit = spirit / 100f;
        }

        /// <summary>
        /// Overwrites every damage type, including setting unlisted types to zero. Venom is written
        /// into the hit's poison field.
        /// </summary>
        internal void Apply(HitData hit, float amount)
        {
            hit.m_damage.m_blunt = amount * Blunt;
            hit.m_damage.m_slash = amount * Slash;
            hit.m_damage.m_pierce = amount * Pierce;
            hit.m_damage.m_fire = amount * Fire;
            hit.m_damage.m_frost = amount * Frost;
            hit.m_damage.m_lightning = amount * Lightning;
            hit.m_damage.m_poison = amount * Venom;
            hit.m_damage.m_spirit = amount * Spirit;
        }
    }
}

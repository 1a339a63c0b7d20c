/*
 * Tags each projectile or area-effect hit with a per-source key, held in the thread-static Current
 * while the game's OnHit runs. Prefixes save the previous value as Harmony state and postfixes
 * restore it, so a nested hit leaves the outer key in place.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace JormungandrWorldSerpent;

internal static class JormungandrHitScopes
{
    /// <summary>
    /// Weak keys give each instance one random key for as long as it lives, without keeping the
    /// instance alive.
    /// </summary>
    private static readonly ConditionalWeakTable<object, Identity> identities = new ConditionalWeakTable<object, Identity>();
    [ThreadStatic] internal static string Current;

    internal static void Install(Harmony harmony)
    {
        harmony.Patch(AccessTools.Method(typeof(Projectile), "OnHit", new[] { typeof(Collider), typeof(Vector3), typeof(bool), typeof(Vector3) }),
            prefix: new HarmonyMethod(typeof(JormungandrHitScopes), nameof(ProjectileStart)),
            postfix: new HarmonyMethod(typeof(JormungandrHitScopes), nameof(Restore)));
        harmony.Patch(AccessTools.Method(typeof(Aoe), "OnHit", new[] { typeof(Collider), typeof(Vector3) }),
            prefix: new HarmonyMethod(typeof(JormungandrHitScopes), nameof(AoeStart)),
            postfix: new HarmonyMethod(typeof(JormungandrHitScopes), nameof(Restore)));
    }

    private static void ProjectileStart(Projectile __instance, out string __state)
    {
        __state = Current;
        Current = identities.GetValue(__instance, _ => new Identity()).Key;
    }

    private static void AoeStart(Aoe __instance, out string __state)
    {
        __state = Current;
        // Appending the frame count gives an area effect a new key each frame, while a projectile
        // keeps a single key.
        Current = identities.GetValue(__instance, _ => new Identity()).Key + "-" + Time.frameCount;
    }

    private static void Restore(string __state) { Current = __state; }

    private sealed class Identity
    {
        internal readonly string Key = Guid.NewGuid().ToString("N");
    }
}

/*
 * Two client-side helpers. HeadScalePreviewRouteFollower hands each LateUpdate to
 * HeadScalePreview.ApplyRouteInLateUpdate. JormPolishGlyph draws a toothed ring as a looping
 * 64-point LineRenderer. It is spawned for relic effects, or after melee hits by the local
 * player's own weapons through a Harmony postfix on Character.ApplyDamage. A glyph with a positive
 * duration grows, fades in and out, and destroys itself. One with zero duration persists at
 * activity-scaled alpha.
 */
using System;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace JormungandrWorldSerpent;

public sealed class HeadScalePreviewRouteFollower : MonoBehaviour
{
    /// <summary>
    /// Running in LateUpdate places the route after the frame's Update calls.
    /// </summary>
    private void LateUpdate() => HeadScalePreview.ApplyRouteInLateUpdate();
}

/// Cosmetic rotating ring glyph. It participates in no physics and destroys
/// only its own generated object.
public sealed class JormPolishGlyph : MonoBehaviour
{
    /// <summary>
    /// lastHit is shared by all glyphs and limits hit glyphs to one per .25 s. Its initial value of
    /// -99 lets the first hit through.
    /// </summary>
    private static Material material; private static float lastHit = -99f;
    private static readonly Color[] Colors = { new(.14f,.65f,.85f), new(1,.65f,.18f), new(.85f,.55f,.15f), new(.8f,.9f,1),
        new(.24f,.68f,.9f), new(.65f,.25f,1), new(.2f,.85f,.85f), new(.35f,.2f,.65f),
        new(.4f,.65f,1), new(.4f,.85f,1), new(.35f,.85f,.2f), new(1,.75f,.2f),
        new(.9f,.95f,1), new(.65f,.3f,.8f), new(.8f,.25f,.45f) };
    private float activity = 1f; private LineRenderer line; private float born, duration, radius, next; private int teeth; private Color tint;
    /// <summary>
    /// Returns null on headless hosts or when the sprite shader is missing. A null parent leaves
    /// the glyph at world position.
    /// </summary>
    internal static JormPolishGlyph Create(Transform parent, Vector3 position, float radius, Color tint, int teeth, float duration)
    {
        if (JormungandrNetworkSession.Headless) return null;
        if (!material) { Shader shader = Shader.Find("Sprites/Default"); if (!shader) return null; material = new Material(shader) { name = "Jormungandr polish glyph" }; }
        GameObject go = new("Jormungandr polish glyph"); if (parent) go.transform.SetParent(parent, false); go.transform.localPosition = position;
        var glyph = go.AddComponent<JormPolishGlyph>(); glyph.radius = radius; glyph.tint = tint; glyph.teeth = teeth; glyph.duration = duration; glyph.born = Time.time;
        glyph.line = go.AddComponent<LineRenderer>(); glyph.line.sharedMaterial = material; glyph.line.useWorldSpace = false; glyph.line.loop = true; glyph.line.positionCount = 64;
        glyph.line.widthMultiplier = .022f; glyph.line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; glyph.line.receiveShadows = false; return glyph;
    }
    /// <summary>
    /// Activity is clamped to 0–1. At or below .015 the line is disabled and Update stops
    /// redrawing, but a positive duration still expires.
    /// </summary>
    internal void SetActivity(float value, Color c) { activity = Mathf.Clamp01(value); tint = c; if (line) line.enabled = activity > .015f; }
    private void Update() {
        // Expiry is checked before the redraw throttle, so a glyph is destroyed on time even while
        // inactive.
        float phase = duration > 0 ? (Time.time - born) / duration : 0f; if (phase >= 1) { Destroy(gameObject); return; }
        if (!line || Time.time < next || activity < .015f) return; next = Time.time + .05f;
        // With positive duration, the ring grows from .3 to 1.35 times its radius. At phase .5
        // SmoothStep gives .5, so it is .825.
        float growth = duration > 0 ? Mathf.Lerp(.3f, 1.35f, Mathf.SmoothStep(0,1,phase)) : 1;
        // Alpha follows sin(π·phase), rising from 0 to full activity at mid-life and back to 0.
        // Persistent glyphs hold alpha at .65 × activity.
        Color c = tint; c.a = activity * (duration > 0 ? Mathf.Sin(Mathf.PI * Mathf.Clamp01(phase)) : 0.65f); line.startColor = line.endColor = c;
        // Radius varies between 90% and 100% with cos(angle × teeth), giving teeth bumps around
        // the ring. The line sits .015 above the glyph's origin.
        for (int i=0;i<64;i++) { float angle = i * Mathf.PI * 2 / 64; float r = radius * growth * (.9f + .1f * Mathf.Cos(angle * teeth)); line.SetPosition(i, new Vector3(Mathf.Cos(angle) * r, 0.015f, Mathf.Sin(angle) * r)); }
        // Turns 18 degrees per second around local Y, counted from birth.
        transform.localRotation = Quaternion.Euler(0, (Time.time - born) * 18f, 0);
    }
    /// <summary>
    /// Only one relic glyph per frame. n must index Colors, which has 15 entries. Tooth count is 3
    /// + n % 8, so n = 10 gives 5 teeth.
    /// </summary>
    internal static void Relic(Player p, int n) { if (lastRelicFrame == Time.frameCount) return; lastRelicFrame = Time.frameCount; Create(p.transform, Vector3.up * 0.12f, 1.15f, Colors[n], 3 + n % 8, 1.5f); }
    private static int lastRelicFrame = -1;
    /// <summary>
    /// Patches every instance ApplyDamage overload that takes a HitData. Failures are logged and
    /// leave hit glyphs disabled.
    /// </summary>
    internal static void Install() { if (JormungandrNetworkSession.Headless) return; try { foreach (var method in typeof(Character).GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)) { if (method.Name == "ApplyDamage" && Array.Exists(method.GetParameters(), x=>x.ParameterType == typeof(HitData))) new Harmony("custom.jormungandr.worldserpent.polishhit").Patch(method, postfix: new HarmonyMethod(typeof(JormPolishGlyph), nameof(Hit))); } } catch (Exception e) { Debug.LogWarning("[Jormungandr] Polish hit art unavailable: " + e.Message); } }
    /// <summary>
    /// Scans the patched call's arguments for the first HitData attacked by the local player. It
    /// returns without a glyph unless the current weapon's drop prefab starts with "JRM_" and the
    /// hit is melee. Names containing "Axt" get 4 teeth, "Speer" 3, and others 6. World rotation is
    /// reset to identity.
    /// </summary>
    private static void Hit(object[] __args) { if (Time.time - lastHit < .25f) return; foreach (object raw in __args) { if (raw is HitData hit && hit.GetAttacker() == Player.m_localPlayer && Player.m_localPlayer) { string prefab = Player.m_localPlayer.GetCurrentWeapon()?.m_dropPrefab?.name; if (string.IsNullOrEmpty(prefab) || !prefab.StartsWith("JRM_", StringComparison.Ordinal) || !JormungandrCombatRunes.IsMelee(hit)) return; lastHit = Time.time; var c = JormungandrHateContent.Variant(prefab) ? new Color(1,.12f,.25f) : new Color(.15f,.8f,.75f); var glyph = Create(null, hit.m_point, .55f, c, prefab.Contains("Axt") ? 4 : prefab.Contains("Speer") ? 3 : 6, .5f); if (glyph) glyph.transform.rotation = Quaternion.identity; return; } } }
}

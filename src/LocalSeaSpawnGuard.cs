/*
 * Decides where and facing which way the serpent may appear near the player, using only terrain
 * that is actually loaded for the nearby body. A stored patrol circle is checked first. Otherwise
 * the saved spot is tried, then turned headings, then displaced spots. Each candidate must have a
 * loaded deep head, nine loaded forward samples, seed approval, no loaded shallows along the body,
 * and enough straight clearance ahead. A false result with unconfirmed terrain means "wait"; a
 * confirmed shallow triggers the search for alternatives. A small input gate is also included.
 */
using System;
using UnityEngine;

namespace JormungandrWorldSerpent
{
    /// <summary>Validates that JÖRMUNGANDR's body inside Valheim loading bubbles
    /// cannot begin in shallow water. Uncertain terrain is skipped rather than
    /// treated as safe.</summary>
    internal static class LocalSeaSpawnGuard
    {
        /// <summary>
        /// The body corridor runs from 420 m behind the head to 320 m ahead, with lanes out to
        /// HalfBodyWidth on each side.
        /// </summary>
        private const float BodyBehind = 420f;
        private const float Ahead = 320f;
        private const float HalfBodyWidth = 50f;
        private const float MinimumRealDepth = 20f;
        private const float MinimumInitialClearance = 170f;
        private const int MinimumForwardLoadedSamples = 9;
        /// <summary>
        /// Headings are tried nearest first, alternating left and right.
        /// </summary>
        private static readonly float[] TurnOffsets = { 0f, -20f, 20f, -40f, 40f, -65f, 65f };
        private static readonly float[] FrontStations = { 20f, 50f, 80f };

        /// <summary>
        /// Returns the accepted position and heading with a status text in reason. On failure the
        /// outputs keep the saved values, and direction keeps the original unflattened vector.
        /// </summary>
        internal static bool TryResolve(Vector3 savedPosition, Vector3 savedDirection, bool requirePlayerClearance, out Vector3 position, out Vector3 direction, out string reason)
        {
            position = savedPosition;
            direction = savedDirection;
            reason = "Geladene Kuestengeometrie noch nicht vollstaendig verfuegbar.";
            if (ZoneSystem.instance == null || WorldGenerator.instance == null || Player.m_localPlayer == null) return false;
            float sea = ZoneSystem.instance.m_waterLevel;
            savedDirection.y = 0f;
            if (savedDirection.sqrMagnitude < 0.5f) return false;
            savedDirection.Normalize();
            OceanPatrolLoop.Course patrol;
            // A stored patrol circle takes priority, and its result is final, with no fallback to
            // the straight-line checks.
            if (OceanSighting.TryGetPatrolLoop(savedPosition, out patrol))
            {
                return ResolvePatrol(patrol, sea, out position, out direction, out reason);
            }
            int loaded, missing, forward;
            float initialClearance;
            bool unsafeLoaded;
            if (CheckCandidate(savedPosition, savedDirection, sea, requirePlayerClearance,
                out loaded, out missing, out unsafeLoaded, out forward, out initialClearance))
            {
                position = savedPosition; direction = savedDirection;
                reason = "v31.20 FAHRKORRIDOR OK: erste 80m real bestaetigt (" + forward.ToString()
                    + " Proben), Startfreiraum " + initialClearance.ToString("F0") + "m, insgesamt "
                    + loaded.ToString() + " echte/" + missing.ToString()
                    + " ungeladene Terrainproben; ferner Koerper per Seed + Echtgelaende geprueft.";
                return true;
            }
            // Without a confirmed shallow, failure only means terrain is not loaded yet, so
            // alternatives are not tried.
            if (!unsafeLoaded)
            {
                reason = "v31.20 Fahrkorridor noch nicht bestaetigt (" + forward.ToString()
                    + "/9 echte Vorwaertsproben, " + loaded.ToString() + " echte Terrainproben, Startfreiraum "
                    + (initialClearance > 0f ? initialClearance.ToString("F0") + "m" : "noch nicht gemessen")
                    + "); 3D bleibt fern.";
                return false;
            }
            Vector3 side = Vector3.Cross(Vector3.up, savedDirection).normalized;
            // The first heading that passes at the unchanged position is taken.
            for (int i = 0; i < TurnOffsets.Length; i++)
            {
                Vector3 d = Quaternion.AngleAxis(TurnOffsets[i], Vector3.up) * savedDirection;
                if (CheckCandidate(savedPosition, d, sea, requirePlayerClearance,
                    out loaded, out missing, out unsafeLoaded, out forward, out initialClearance))
                {
                    position = savedPosition; direction = d;
                    reason = "v31.20 sichere lokale Ausrichtung (" + forward + "/9 echte Vorwaertsproben, "
                        + initialClearance.ToString("F0") + "m Startfreiraum, " + loaded + " echte Proben).";
                    return true;
                }
            }
            // Paired arrays: sideways shifts of ±85 m and ±165 m, combined with no shift or an 80
            // m shift forward or back, each tried with headings of 0° and ±30°.
            float[] acrossOffsets = { 85f, -85f, 85f, -85f, 165f, -165f, 165f, -165f };
            float[] alongOffsets = { 0f, 0f, 80f, 80f, 0f, 0f, -80f, -80f };
            for (int p = 0; p < acrossOffsets.Length; p++)
            {
                Vector3 displaced = savedPosition + side * acrossOffsets[p] + savedDirection * alongOffsets[p];
                for (int i = 0; i < 3; i++)
                {
                    float angle = i == 0 ? 0f : (i == 1 ? -30f : 30f);
                    Vector3 d = Quaternion.AngleAxis(angle, Vector3.up) * savedDirection;
                    if (CheckCandidate(displaced, d, sea, requirePlayerClearance,
                        out loaded, out missing, out unsafeLoaded, out forward, out initialClearance))
                    {
                        position = displaced; direction = d;
                        reason = "v31.20 sichere lokale Ersatzposition (" + forward + "/9 echte Vorwaertsproben, "
                            + initialClearance.ToString("F0") + "m Startfreiraum, " + loaded + " echte Proben).";
                        return true;
                    }
                }
            }
            reason = "Geladene Untiefe/Kueste am Startplatz, bisher keine bestaetigte sichere Alternative. Fernzustand bleibt erhalten.";
            return false;
        }

        /// <summary>Places the serpent at the start of its stored patrol course.
        /// Loaded shallow terrain or missing forward heightmaps stop the restore.</summary>
        internal static bool TryResolveKnownPatrol(OceanPatrolLoop.Course patrol, out Vector3 position, out Vector3 direction, out string reason)
        {
            // Outputs start at the circle's start point and tangent, so they are usable even when
            // the method returns false.
            position = patrol.Position(0f); direction = patrol.Forward(0f);
            reason = "Welt-/Geländedaten noch nicht bereit.";
            if (ZoneSystem.instance == null || WorldGenerator.instance == null || Player.m_localPlayer == null) return false;
            return ResolvePatrol(patrol, ZoneSystem.instance.m_waterLevel, out position, out direction, out reason);
        }
        /// <summary>
        /// Requires the full circle to pass the seed check with 96 angular steps and 5 lanes. The
        /// head and all nine forward samples must be loaded and at least 20 m deep. Loaded shallows
        /// anywhere on the body arc reject; unloaded body samples count only as missing.
        /// </summary>
        private static bool ResolvePatrol(OceanPatrolLoop.Course patrol, float sea, out Vector3 position, out Vector3 direction, out string reason)
        {
            position = patrol.Position(0f); direction = patrol.Forward(0f);
            reason = "v31.24 LOOP: Echtgelaende am Kreisstart noch nicht geladen.";
            float seedMin;
            if (!OceanPatrolLoop.CheckSeed(patrol, 96, 5, out seedMin))
            {
                reason = "v31.24 LOOP: gespeicherter Rundkurs nicht mehr sicher."; return false;
            }
            int real = 0, missing = 0, forward = 0;
            float depth;
            // An unloaded head keeps the default reason and returns false, meaning the caller
            // should wait.
            if (!TryLoadedDepth(position, sea, out depth)) return false;
            if (depth < MinimumRealDepth) { reason = "v31.24 LOOP: Untiefe am Kopf bestaetigt."; return false; }
            real++;
            // The first 80 metres must be fully loaded; farther samples may
            // still be unloaded and only count as pending.
            float[] firstEighty = { 20f, 50f, 80f };
            for (int f = 0; f < firstEighty.Length; f++)
            {
                // Stations are shifted 10 m ahead, so the samples lie at 30, 60 and 90 m along the
                // arc, with lanes 25 m inward and outward.
                Vector3 center = patrol.Position(firstEighty[f] + 10f);
                Vector3 outward = (center - patrol.Center).normalized;
                for (int lane = -1; lane <= 1; lane++)
                {
                    if (!TryLoadedDepth(center + outward * (float)lane * 25f, sea, out depth)) missing++;
                    else
                    {
                        real++;
                        forward++;
                        if (depth < MinimumRealDepth) { reason = "v31.24 LOOP: reale Untiefe in den ersten 80m."; return false; }
                    }
                }
            }
            // Any unloaded forward sample blocks acceptance even though none was shallow.
            if (forward != 9) { reason = "v31.24 LOOP: echte Vorwaertsproben " + forward + "/9. Warte auf Heightmaps."; return false; }
            // Covers the arc from 420 m behind to 200 m ahead in 20 m steps, with five lanes 25 m
            // apart.
            for (int s = -21; s <= 10; s++)
            {
                float travelled = s * 20f;
                Vector3 center = patrol.Position(travelled);
                Vector3 outward = (center - patrol.Center).normalized;
                for (int lane = -2; lane <= 2; lane++)
                    if (!TryLoadedDepth(center + outward * (lane * 25f), sea, out depth)) missing++;
                    else { real++; if (depth < MinimumRealDepth) { reason = "v31.24 LOOP: geladene Untiefe auf dem Koerper/Rundkurs."; return false; } }
            }
            reason = "v31.24 KREIS FREI: 9/9 reale Vorwaertsproben, " + real + " geladen/" + missing + " ausstehend; Kreisradius " + patrol.Radius.ToString("F0") + "m, volle Bahn im Welt-Seed geprueft.";
            return true;
        }
        /// <summary>
        /// The checks run in order of cost and stop at the first failure. unsafeLoaded is set only
        /// when loaded terrain proves a shallow or land, so the caller can tell this apart from
        /// data not yet loaded.
        /// </summary>
        private static bool CheckCandidate(Vector3 position, Vector3 direction, float sea, bool requirePlayerClearance,
            out int loaded, out int missing, out bool unsafeLoaded, out int forwardLoaded, out float initialClearance)
        {
            loaded = missing = forwardLoaded = 0; unsafeLoaded = false; initialClearance = 0f;
            if (ZoneSystem.instance == null || WorldGenerator.instance == null || !OceanSighting.IsInsideSafeOcean(position, 8200f)) return false;
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.5f) return false;
            direction.Normalize();
            Vector3 side = Vector3.Cross(Vector3.up, direction).normalized;

            float depth;
            // An unloaded head counts as missing and returns without marking the spot unsafe.
            if (!TryLoadedDepth(position, sea, out depth)) { missing++; return false; }
            loaded++;
            if (depth < MinimumRealDepth) { unsafeLoaded = true; return false; }

            for (int s = 0; s < FrontStations.Length; s++)
            {
                Vector3 station = position + direction * (FrontStations[s] + 10f);
                for (int lane = -1; lane <= 1; lane++)
                {
                    if (!TryLoadedDepth(station + side * (lane * 25f), sea, out depth)) missing++;
                    else
                    {
                        loaded++; forwardLoaded++;
                        if (depth < MinimumRealDepth) { unsafeLoaded = true; return false; }
                    }
                }
            }
            // All nine forward samples must be loaded; fewer means the candidate is still
            // unconfirmed.
            if (forwardLoaded < MinimumForwardLoadedSamples) return false;
            if (!OceanSighting.ValidateSeedHomeCandidate(position, direction, requirePlayerClearance))
                return false;

            // 31 stations from -420 m to +320 m, about 24.7 m apart, each with lanes at 0, ±25 and
            // ±50 m.
            for (int s = 0; s <= 30; s++)
            {
                float d = -BodyBehind + (BodyBehind + Ahead) * s / 30f;
                Vector3 station = position + direction * d;
                for (int lane = -2; lane <= 2; lane++)
                {
                    if (!TryLoadedDepth(station + side * (lane * HalfBodyWidth * 0.5f), sea, out depth)) missing++;
                    else
                    {
                        loaded++;
                        if (depth < MinimumRealDepth) { unsafeLoaded = true; return false; }
                    }
                }
            }

            Vector3 clearanceStart = position + direction * 10f;
            // A straight course (no turn) starting 10 m ahead at the nominal turn rate and cruise
            // speed; stations therefore fall at 30, 60 … 330 m from the head.
            initialClearance = OceanCourseProbe.ClearanceDetailed(clearanceStart, direction, 0f, 0.55f, 3f, sea, out float shallowest, out bool allKnown, out var initialHazard);
            // A clearance of exactly 170 m is accepted when every sample was known, and rejected
            // when an unknown sample stopped the walk there.
            if (initialClearance < MinimumInitialClearance ||
                (!allKnown && initialClearance <= MinimumInitialClearance))
            {
                // Only a shallow hazard that is confirmed on loaded terrain marks the candidate
                // unsafe; seed-only hazards leave it merely unconfirmed.
                if (initialHazard.Found && TryLoadedDepth(initialHazard.Position, sea, out depth) && depth < MinimumRealDepth)
                    unsafeLoaded = true;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns false only when no heightmap is loaded there or the point is outside the 8,700 m
        /// bound. Land, unusable heights and depths over 120 m all return true with -1, which every
        /// caller treats as too shallow.
        /// </summary>
        private static bool TryLoadedDepth(Vector3 position, float sea, out float depth)
        {
            depth = 0f;
            if (ZoneSystem.instance == null || !OceanSighting.IsInsideSafeOcean(position, 8700f)) return false;
            position.y = sea;
            // Require an actually loaded heightmap and use that same terrain result.
            if (Heightmap.FindHeightmap(position) == null) return false;
            Heightmap.Biome biome = Heightmap.FindBiome(position);
            if (biome != Heightmap.Biome.Ocean)
            {
                // A real loaded land mass rejects the tile, but representing
                // it as "unknown" would make a genuine shore candidate endlessly
                // "not yet verified" whenever that area is currently unloaded.
                depth = -1f;
                return true;
            }
            float ground = ZoneSystem.instance.GetGroundHeight(position);
            if (float.IsNaN(ground) || float.IsInfinity(ground) || ground < -1000f || ground > 1000f)
            {
                depth = -1f; return true;
            }
            depth = sea - ground;
            // Over-deep water is also mapped to -1, so it fails the 20 m check just like land.
            if (depth > 120f) depth = -1f;
            return true;
        }
    }

    /// <summary>
    /// Returns false whenever any listed menu, console, chat focus or inventory is open, or when
    /// there is no local player or network instance.
    /// </summary>
    internal static class LocalShortcutGuard
    {
        internal static bool CanUseShortcuts()
        {
            if (JormungandrCombatDebugMenu.IsOpen || JormungandrDiagnosticMenu.BlockingInput) return false;
            if (Player.m_localPlayer == null || ZNet.instance == null) return false;
            if (Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus())) return false;
            if (Menu.IsVisible() || InventoryGui.IsVisible()) return false;
            return true;
        }
    }
}

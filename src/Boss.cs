/*
 * Scales the boss health pool by player count, packs a party-size marker into a saved state string
 * and reads it back, and decides which item recipes belong to a particular crafting station. Most
 * of the code estimates water depth ahead of the serpent. It walks a curved, rate-limited turn
 * forward in fixed steps and samples three lanes at each station. Depth comes from loaded
 * heightmaps where available and from the world generator's seed terrain otherwise. A separate
 * circular patrol course supplies exact positions and headings by distance travelled, checks a
 * whole circle against seed terrain, and scans loaded terrain ahead for the first confirmed
 * danger.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Reflection.Emit;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace JormungandrWorldSerpent
{
    /// <summary>World balance helpers: the solo HP pool plus moderate extras
    /// for additional players.</summary>
    public static class BossBalance
    {
        public const float SpawnPlayerRadius = 250f;
        public const float SoloHealth = 57400f;
        internal const float LegacySoloHealth = 47000f;
        public const float ExtraPlayerHealth = 0.37f;
        public const float MaximumScaledHealth = 100000000f;
        /// <summary>Solo pool plus one additional player contributing 37% of
        /// the first player's 57,400 HP.</summary>
        public const float CoopHealth = 78638f;
        public const float DefaultHealth = 57400f;
        /// <summary>
        /// Falls back to DefaultHealth for NaN, infinite or non-positive input, caps the solo pool
        /// at 1,000,000 and clamps players to 1..256, then multiplies by 1 + 0.37 per extra player.
        /// Example: 57,400 with 2 players gives 57,400 × 1.37 = 78,638, matching CoopHealth; 0 or
        /// negative players count as 1.
        /// </summary>
        public static float ForPlayers(float solo, int players)
        {
            if (float.IsNaN(solo) || float.IsInfinity(solo) || solo <= 0f) solo = DefaultHealth;
            double baseHealth = Math.Min(solo, 1000000f);
            int clampedPlayers = Math.Max(1, Math.Min(players, 256));
            // Monotonically 1.0, 1.37, 1.74, 2.11... multiplier for 1..256 players.
            return (float)Math.Min(MaximumScaledHealth, baseHealth * (1d + 0.37d * (clampedPlayers - 1)));
        }

        /// <summary>
        /// Produces the suffix that ExtractParty parses; zero or negative counts produce an empty
        /// string, so no marker is written.
        /// </summary>
        internal static string PartyState(int players)
        {
            return players <= 0 ? "" : "~PARTY145=" + players.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Uses the last marker in the string and always cuts it and everything after it from
        /// state, even when the number fails to parse. Example: "abc~PARTY145=3" leaves "abc" and
        /// returns 3, while "abc~PARTY145=x" leaves "abc" and returns 0.
        /// </summary>
        internal static int ExtractParty(ref string state)
        {
            int index = state.LastIndexOf("~PARTY145=", StringComparison.Ordinal);
            if (index < 0) return 0;
            string suffix = state.Substring(index + "~PARTY145=".Length);
            state = state.Substring(0, index);
            int players;
            // NumberStyles.None rejects signs, whitespace and separators, so only plain digits
            // parse; values outside 1..256 also return 0.
            return int.TryParse(suffix, NumberStyles.None, CultureInfo.InvariantCulture, out players) &&
                players >= 1 && players <= 256 ? players : 0;
        }

        internal static bool InternalAmmo(string item)
        {
            return item == "JRM_Pfeil" || item == "JRM_Bolzen" ||
                item == "JRM_Pfeil_Hass" || item == "JRM_Bolzen_Hass";
        }

        /// <summary>
        /// Accepts only stations whose name starts with the given prefix and items with one of the
        /// two prefixes, excluding the four ammunition names listed in InternalAmmo; a null station
        /// or item returns false.
        /// </summary>
        internal static bool OwnRecipe(string station, string item)
        {
            return station != null && station.StartsWith("Jormungandr_Weltenschmiede_Rebuilt", StringComparison.Ordinal) &&
                item != null && !InternalAmmo(item) &&
                (item.StartsWith("Jormungandr_", StringComparison.Ordinal) ||
                    item.StartsWith("JRM_", StringComparison.Ordinal));
        }
    }

    /// <summary>Reads water depth along a projected serpent course. Loaded
    /// heightmaps are preferred; the world seed is used only where allowed.</summary>
    internal static class OceanCourseProbe
    {
        /// <summary>
        /// With these values the probe samples stations at 20, 50, 80 … 320 m, which is 11 stations
        /// of three lanes each, 25 m apart sideways.
        /// </summary>
        internal const float LookAhead = 320f;
        internal const float FirstStep = 20f;
        internal const float Step = 30f;
        internal const float HalfWidth = 25f;
        internal const float MinimumDepth = 16f;
        internal const float CruiseSpeed = 3f;
        internal const float TightBendRadius = 105f;
        internal const float TurnRate = 0.55f;
        internal const float PreviewHeadLeadMeters = 10f;
        /// <summary>
        /// Describes where a clearance walk stopped; Found is set only for a known shallow sample,
        /// so an unknown sample leaves Found false but still fills Position, Distance and Lane.
        /// </summary>
        internal struct Hazard
        {
            internal bool Found;
            internal Vector3 Position;
            internal float Distance;
            internal float Depth;
            internal int Lane;
        }

        /// <summary>
        /// Returns false when depth cannot be known: outside the 8,700 m ocean bound, unusable
        /// ground height, or deeper than 120 m. Land counts as known and reports depth -1. Example:
        /// sea 30 over ground 10 gives depth 20.
        /// </summary>
        internal static bool TryDepth(Vector3 position, float seaLevel, out float depth)
        {
            depth = 0f;
            if (ZoneSystem.instance == null || !OceanSighting.IsInsideSafeOcean(position, 8700f)) return false;
            position.y = seaLevel;
            // Seed terrain is used only more than 225 m horizontally from the local player, or
            // when there is none; closer unloaded points stay unknown.
            bool farFromPlayer = Player.m_localPlayer == null ||
                Vector2.Distance(new Vector2(position.x, position.z),
                    new Vector2(Player.m_localPlayer.transform.position.x, Player.m_localPlayer.transform.position.z)) > 225f;
            float ground;
            if (Heightmap.FindHeightmap(position) != null)
            {
                if (Heightmap.FindBiome(position) != Heightmap.Biome.Ocean)
                {
                    // Land is reported as a known depth of -1, so callers treat it as shallow
                    // rather than as missing data.
                    depth = -1f; return true;
                }
                ground = ZoneSystem.instance.GetGroundHeight(position);
            }
            else if (farFromPlayer && WorldGenerator.instance != null)
            {
                Heightmap.Biome bm = WorldGenerator.instance.GetBiome(position.x, position.z, 0.02f, false);
                if (bm != Heightmap.Biome.Ocean) { depth = -1f; return true; }
                ground = WorldGenerator.instance.GetBiomeHeight(bm, position.x, position.z, out _, false, true);
            }
            else return false;
            // Heights outside ±1000 m are treated as unusable and the sample counts as unknown.
            if (float.IsNaN(ground) || float.IsInfinity(ground) || ground < -1000f || ground > 1000f) return false;
            depth = seaLevel - ground;
            // Depth is still written when it exceeds 120 m, but the false result makes callers
            // treat the sample as unknown.
            return depth <= 120f;
        }

        /// <summary>Cheap continuation check without state changes. Preview
        /// callers sample from the projected body head. Returns the distance
        /// to the first shallow or unknown sample.</summary>
        internal static float Clearance(Vector3 head, Vector3 forward, float desiredTurnDeg,
            float yawRateDegPerSecond, float expectedSpeed, float seaLevel,
            out float shallowestDepth, out bool allSamplesKnown)
        {
            Hazard ignored;
            return ClearanceDetailed(head, forward, desiredTurnDeg, yawRateDegPerSecond,
                expectedSpeed, seaLevel, out shallowestDepth, out allSamplesKnown, out ignored);
        }

        /// <summary>
        /// Marches along a predicted arc and returns the distance of the first station with an
        /// unknown or shallow sample. Hazard records which. The out values start at 10,000 m depth
        /// and "all known", and are lowered as samples arrive.
        /// </summary>
        internal static float ClearanceDetailed(Vector3 head, Vector3 forward, float desiredTurnDeg,
            float yawRateDegPerSecond, float expectedSpeed, float seaLevel,
            out float shallowestDepth, out bool allSamplesKnown, out Hazard hazard)
        {
            hazard = new Hazard();
            shallowestDepth = 10000f;
            allSamplesKnown = true;
            // Returns zero clearance with allSamplesKnown false when there is no zone system or no
            // usable horizontal heading.
            if (ZoneSystem.instance == null) { allSamplesKnown = false; return 0f; }
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.5f) { allSamplesKnown = false; return 0f; }
            forward.Normalize();

            Vector3 position = head;
            position.y = seaLevel;
            float yaw = 0f;
            float travelled = 0f;
            while (travelled < LookAhead)
            {
                // The first step is 20 m; later steps are 30 m, trimmed so the walk ends exactly
                // at LookAhead.
                float step = travelled < 0.01f ? FirstStep : Mathf.Min(Step, LookAhead - travelled);
                // The yaw change per step is the turn rate times the seconds needed to cover the
                // step. Example: 0.55°/s, a 30 m step at 3 m/s takes 10 s, so the yaw moves at
                // most 5.5° toward desiredTurnDeg. Speed is floored at 0.75 m/s.
                float targetYaw = Mathf.MoveTowards(yaw, desiredTurnDeg,
                    yawRateDegPerSecond * step / Mathf.Max(0.75f, expectedSpeed));
                // Moving along the average of the old and new yaw approximates the arc better than
                // using either end heading alone.
                Vector3 segment = Quaternion.AngleAxis((yaw + targetYaw) * 0.5f, Vector3.up) * forward;
                segment.y = 0f;
                segment.Normalize();
                position += segment * step;
                travelled += step;
                yaw = targetYaw;
                Vector3 headings = Quaternion.AngleAxis(yaw, Vector3.up) * forward;
                Vector3 right = Vector3.Cross(Vector3.up, headings).normalized;
                // Samples the centre line and one HalfWidth to each side, perpendicular to the
                // heading at the end of the step.
                for (int lane = -1; lane <= 1; lane++)
                {
                    Vector3 sample = position + right * (lane * HalfWidth);
                    float depth;
                    // An unknown sample stops the walk at once, so the returned distance is only
                    // how far depth was confirmed.
                    if (!TryDepth(sample, seaLevel, out depth)) { allSamplesKnown = false; hazard.Position = sample; hazard.Distance = travelled; hazard.Lane = lane; return travelled; }
                    shallowestDepth = Mathf.Min(shallowestDepth, depth);
                    if (depth < MinimumDepth) { hazard.Found = true; hazard.Position = sample; hazard.Distance = travelled; hazard.Depth = depth; hazard.Lane = lane; return travelled; }
                }
            }
            // 350 m, beyond every station distance, marks a route that passed all samples.
            return LookAhead + 30f;
        }

        /// <summary>
        /// Like TryDepth, but reports whether a loaded heightmap answered, and uses seed terrain
        /// for any unloaded point without the player-distance gate.
        /// </summary>
        internal static bool TryNavigationDepth(Vector3 position, float seaLevel, out float depth, out bool loadedTerrain)
        {
            depth = 0f; loadedTerrain = false;
            if (ZoneSystem.instance == null || !OceanSighting.IsInsideSafeOcean(position, 8700f)) return false;
            position.y = seaLevel;
            loadedTerrain = Heightmap.FindHeightmap(position) != null;
            if (loadedTerrain) return TryDepth(position, seaLevel, out depth);
            if (WorldGenerator.instance == null) return false;
            Heightmap.Biome biome = WorldGenerator.instance.GetBiome(position.x, position.z, 0.02f, false);
            if (biome != Heightmap.Biome.Ocean) { depth = -1f; return true; }
            Color unused;
            float ground = WorldGenerator.instance.GetBiomeHeight(biome, position.x, position.z, out unused, false, true);
            if (float.IsNaN(ground) || float.IsInfinity(ground) || ground < -1000f || ground > 1000f) return false;
            depth = seaLevel - ground;
            return depth <= 120f;
        }

        /// <summary>
        /// Clearance is where the walk stopped. FirstUnverified is the first station answered by
        /// seed terrain. The two danger fields split shallow hits by loaded or seed source. The
        /// counts tally samples by source.
        /// </summary>
        internal struct NavigationForecast
        {
            internal float Clearance;
            internal float FirstUnverified;
            internal float FirstConfirmedDanger;
            internal float FirstProjectedDanger;
            internal float MinimumDepth;
            internal int LoadedSamples;
            internal int SeedSamples;
            internal bool Unresolved;
            internal bool FullyPassable;
        }

        /// <summary>
        /// Runs the same arc walk as ClearanceDetailed but classifies samples by source instead of
        /// only returning a distance. Unresolved marks an unknown sample; FullyPassable is set only
        /// when all 33 samples were at least 16 m deep.
        /// </summary>
        internal static NavigationForecast ForecastRoute(Vector3 head, Vector3 forward,
            float desiredTurnDeg, float yawRateDegPerSecond, float expectedSpeed, float seaLevel)
        {
            NavigationForecast f = new NavigationForecast();
            f.Clearance = 0f; f.FirstUnverified = float.PositiveInfinity;
            f.FirstConfirmedDanger = f.FirstProjectedDanger = float.PositiveInfinity;
            f.MinimumDepth = 10000f;
            forward.y = 0f;
            if (ZoneSystem.instance == null || forward.sqrMagnitude < 0.5f) { f.Unresolved = true; return f; }
            forward.Normalize();
            Vector3 position = head; position.y = seaLevel;
            float yaw = 0f, travelled = 0f;
            while (travelled < LookAhead)
            {
                float step = travelled < 0.01f ? FirstStep : Mathf.Min(Step, LookAhead - travelled);
                float targetYaw = Mathf.MoveTowards(yaw, desiredTurnDeg,
                    yawRateDegPerSecond * step / Mathf.Max(0.75f, expectedSpeed));
                Vector3 segment = Quaternion.AngleAxis((yaw + targetYaw) * 0.5f, Vector3.up) * forward;
                segment.y = 0f; segment.Normalize(); position += segment * step;
                travelled += step; yaw = targetYaw;
                Vector3 heading = Quaternion.AngleAxis(yaw, Vector3.up) * forward;
                Vector3 right = Vector3.Cross(Vector3.up, heading).normalized;
                for (int lane = -1; lane <= 1; lane++)
                {
                    Vector3 sample = position + right * (lane * HalfWidth);
                    float depth; bool loaded;
                    if (!TryNavigationDepth(sample, seaLevel, out depth, out loaded)) { f.Unresolved = true; f.Clearance = travelled; return f; }
                    // Only seed-answered samples lower FirstUnverified; it stays infinite when
                    // every sample came from loaded terrain.
                    if (loaded) f.LoadedSamples++; else { f.SeedSamples++; f.FirstUnverified = Mathf.Min(f.FirstUnverified, travelled); }
                    f.MinimumDepth = Mathf.Min(f.MinimumDepth, depth);
                    // This compares against the class constant of 16 m, not the forecast's own
                    // MinimumDepth field.
                    if (depth < MinimumDepth)
                    {
                        if (loaded) f.FirstConfirmedDanger = travelled; else f.FirstProjectedDanger = travelled;
                        f.Clearance = travelled; return f;
                    }
                }
            }
            f.Clearance = LookAhead + 30f; f.FullyPassable = true; return f;
        }

        /// <summary>
        /// Maps how soon unverified terrain begins to a speed multiplier, slower when the route is
        /// unresolved or not all seed samples passed. Example: a resolved, passable route with seed
        /// terrain first at 80 m gives 0.82, and an infinite distance gives 1.
        /// </summary>
        internal static float ForecastCruiseFactor(float firstUnverified, bool allSeedSamplesPassable, bool unresolved)
        {
            if (unresolved || !allSeedSamplesPassable)
                return firstUnverified <= 50f ? 0.20f : firstUnverified <= 110f ? 0.40f : 0.65f;
            if (firstUnverified <= 50f) return 0.70f;
            if (firstUnverified <= 100f) return 0.82f;
            if (firstUnverified <= 150f) return 0.92f;
            return 1f;
        }

        /// <summary>
        /// Samples a 3 × 3 grid spaced 6 m along and across the direction and counts known and
        /// shallow samples; a near-zero direction leaves all counts at zero.
        /// </summary>
        internal static void CheckHazardNeighborhood(Vector3 position, Vector3 direction, float seaLevel,
            out int unsafeSamples, out int knownSamples, out float minimumDepth)
        {
            unsafeSamples = 0; knownSamples = 0; minimumDepth = 10000f;
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.1f) return;
            direction.Normalize();
            Vector3 side = Vector3.Cross(Vector3.up, direction).normalized;
            for (int row = -1; row <= 1; row++)
                for (int lane = -1; lane <= 1; lane++)
                {
                    float depth;
                    // Unknown samples are skipped, so knownSamples can be lower than nine.
                    if (!TryDepth(position + direction * (row * 6f) + side * (lane * 6f), seaLevel, out depth)) continue;
                    knownSamples++;
                    minimumDepth = Mathf.Min(minimumDepth, depth);
                    if (depth < MinimumDepth) unsafeSamples++;
                }
        }
    }

    /// <summary>Circular patrol course defined by a fixed centre, radius,
    /// turning sign and start angle.</summary>
    internal static class OceanPatrolLoop
    {
        internal struct Course
        {
            internal Vector3 Center;
            internal float Radius;
            internal int Sign;
            internal float StartAngle;
            /// <summary>
            /// Converts arc length to angle by dividing by the radius. Example: radius 400 and
            /// travelled 628 add about π/2, a quarter turn in the Sign direction.
            /// </summary>
            internal Vector3 Position(float travelled)
            {
                float angle = StartAngle + Sign * travelled / Radius;
                return new Vector3(Center.x + Mathf.Cos(angle) * Radius, Center.y,
                    Center.z + Mathf.Sin(angle) * Radius);
            }
            /// <summary>
            /// Returns the unit tangent of the circle at that arc length, with its direction
            /// flipped by Sign.
            /// </summary>
            internal Vector3 Forward(float travelled)
            {
                float angle = StartAngle + Sign * travelled / Radius;
                // Left turn for sign 1, right turn for sign -1.
                return new Vector3(-Mathf.Sin(angle) * Sign, 0f, Mathf.Cos(angle) * Sign);
            }
            // Rebase exact geometry without storing mutable per-tick coordinates.
            internal Course Rebase(float travelled)
            {
                Course rebased = this;
                rebased.StartAngle += Sign * travelled / Radius;
                return rebased;
            }
        }
        internal const float MinimumDepth = 20f;
        internal const float LateralMargin = 55f;
        // Largest first.
        internal static readonly float[] CandidateRadii =
        { 400f, 360f, 320f, 280f, 240f, 200f };
        /// <summary>
        /// Any non-negative sign, including zero, becomes 1.
        /// </summary>
        internal static Course Make(Vector3 center, float radius, int sign, float angle)
        {
            return new Course { Center = center, Radius = radius,
                Sign = sign < 0 ? -1 : 1, StartAngle = angle };
        }
        /// <summary>Seed-only: no chunk is queried or created here. Any biome,
        /// height, or target-distance uncertainty rejects the candidate.</summary>
        private static bool SeedDepth(Vector3 point, float sea, out float depth)
        {
            depth = 0f;
            if (WorldGenerator.instance == null || !OceanSighting.IsInsideSafeOcean(point, 8200f)) return false;
            Heightmap.Biome biome = WorldGenerator.instance.GetBiome(point.x, point.z, 0.02f, false);
            // Unlike TryDepth, land here rejects the point outright instead of reporting depth -1.
            if (biome != Heightmap.Biome.Ocean) return false;
            Color unusedColor;
            float ground = WorldGenerator.instance.GetBiomeHeight(biome, point.x, point.z, out unusedColor, false, true);
            if (float.IsNaN(ground) || float.IsInfinity(ground) || ground < -1000f || ground > 1000f) return false;
            depth = sea - ground;
            // Only depths from MinimumDepth (20 m) to 120 m pass.
            return depth >= MinimumDepth && depth <= 120f;
        }
        /// <summary>
        /// Checks a whole circle against seed terrain and fails on the first bad point. It also
        /// fails on radii outside 190–450 m, a sign other than ±1, or a centre outside the 8,200 m
        /// ocean bound. Minimum holds the shallowest depth seen.
        /// </summary>
        internal static bool CheckSeed(Course c, int angularSteps, int lanes, out float minimum)
        {
            minimum = 10000f;
            if (ZoneSystem.instance == null || WorldGenerator.instance == null ||
                c.Radius < 190f || c.Radius > 450f || (c.Sign != 1 && c.Sign != -1) ||
                !OceanSighting.IsInsideSafeOcean(c.Center, 8200f)) return false;
            float sea = ZoneSystem.instance.m_waterLevel;
            for (int i = 0; i < angularSteps; i++)
            {
                float angle = 2f * Mathf.PI * i / angularSteps;
                float cos = Mathf.Cos(angle), sin = Mathf.Sin(angle);
                for (int lane = 0; lane < lanes; lane++)
                {
                    // Spreads lanes evenly across ±LateralMargin around the radius. Example: 5
                    // lanes give offsets of -55, -27.5, 0, 27.5 and 55 m.
                    float l = lanes == 1 ? 0f : -LateralMargin + 2f * LateralMargin * lane / (lanes - 1f);
                    float r = c.Radius + l;
                    Vector3 p = new Vector3(c.Center.x + cos * r, sea, c.Center.z + sin * r);
                    float depth;
                    if (!SeedDepth(p, sea, out depth)) return false;
                    minimum = Mathf.Min(minimum, depth);
                }
            }
            return true;
        }
        /// <summary>
        /// Scans loaded terrain from 20 m ahead in 30 m steps, sampling the course line and 35 m
        /// inward and outward. It returns the first distance with land or unusable depth, and
        /// positive infinity when none is found or when ahead is under 20 m.
        /// </summary>
        internal static float FirstConfirmedDanger(Course c, float travelled, float ahead, float sea)
        {
            if (ZoneSystem.instance == null) return 0f;
            for (float p = MinimumDepth; p <= ahead; p += 30f)
            {
                Vector3 center = c.Position(travelled + p);
                Vector3 outward = center - c.Center; outward.y = 0f;
                // A sample at the circle centre has no outward direction and is reported as danger
                // at once.
                if (outward.sqrMagnitude < 0.01f) return p;
                outward.Normalize();
                for (int lane = -1; lane <= 1; lane++)
                {
                    Vector3 sample = center + outward * (lane * 35f); sample.y = sea;
                    // Unloaded samples are skipped, so only loaded terrain can produce a confirmed
                    // danger.
                    if (Heightmap.FindHeightmap(sample) == null) continue;
                    if (Heightmap.FindBiome(sample) != Heightmap.Biome.Ocean) return p;
                    float ground = ZoneSystem.instance.GetGroundHeight(sample);
                    float depth = sea - ground;
                    if (float.IsNaN(depth) || float.IsInfinity(depth) || depth < MinimumDepth || depth > 120f)
                        return p;
                }
            }
            return float.PositiveInfinity;
        }
    }
}

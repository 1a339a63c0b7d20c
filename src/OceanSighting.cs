/*
 * Finds one deep-ocean circular patrol route per world, stores it, and uses it as the only place
 * where a horn request can queue the boss encounter. The MonoBehaviour handles horn presses in
 * this order: it reports an already tracked boss, checks whether Plugin allows a new encounter,
 * waits for a route search that is still running, and otherwise commits the route start through
 * Plugin. The nested WorldHome keeps all route state in statics and runs a three-pass, time-sliced
 * search: grid centers, then coarse circle checks, then fine circle checks. The search only moves
 * forward when TickWorldHomeSearch is called. A found route is written to a hashed text cache
 * keyed by world UID, reloaded and checked again in later sessions, and can be exported as a coop
 * string or imported from one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Text;
using Jotunn.Managers;
using UnityEngine;

namespace JormungandrWorldSerpent
{
    /// <summary>
    /// Instance members handle horn requests and poll every few seconds for encounter resumption.
    /// The static members forward to the private WorldHome, so every instance sees the same route.
    /// </summary>
    public sealed class OceanSighting : MonoBehaviour
    {
        /// <summary>
        /// Set when a horn press arrives while the route search is still running. Update clears it
        /// and replays RequestHorn once WorldHome leaves its searching phases, so one press is
        /// enough.
        /// </summary>
        private bool pendingWorldHornRequest;

        internal const float BossLoadDistance = 650f;
        internal const float BossUnloadDistance = 1200f;
        /// <summary>
        /// Horizontal distance from the world origin, using x and z only. Grid samples, seed homes
        /// and ocean samples must lie inside it, and it also sets how many grid cells each search
        /// pass spans.
        /// </summary>
        internal const float WorldSafeHeadRadius = 8200f;
        /// <summary>
        /// Wider limit, used only by the aggro-restore branch of TryGetNearbyPatrol.
        /// </summary>
        internal const float WorldSafeSampleRadius = 8700f;
        /// <summary>
        /// SeedOcean rejects water deeper than this, as well as water shallower than 20.
        /// </summary>
        internal const float MaximumPlausibleOceanDepth = 120f;

        internal float HornCooldownRemaining
        {
            // Plugin's respawn timer in seconds, narrowed from double to float; 0 when no Plugin
            // instance exists.
            get { return (float)(Plugin.Instance != null ? Plugin.Instance.RespawnRemainingSeconds : 0d); }
        }

        /// <summary>
        /// Always false in this class.
        /// </summary>
        internal bool IsHornArrivalPending { get { return false; } }

        /// <summary>
        /// Returns true when a boss is already tracked, when the request is deferred behind the
        /// route search, or when the encounter is committed. Otherwise it returns false with
        /// failure feedback. The tracked-boss check comes before CanCreateHornEncounter, so a
        /// repeated press reports the existing boss instead of whatever reason Plugin would give
        /// for refusing a new one.
        /// </summary>
        internal bool RequestHorn()
        {
            if (Plugin.Instance == null
                || Player.m_localPlayer == null
                || !JormungandrNetworkSession.CanSimulate)
            {
                SpawnFeedback.Failed(
                    "HORN DER TIEFE",
                    "Die automatische Solo-Verbindung ist noch nicht bereit.");
                return false;
            }

            // The local player's position is used only for feedback and the resume call; the spawn
            // point comes from the world route.
            Vector3 player = Player.m_localPlayer.transform.position;

            // A desync/double-press must be idempotent, never a second commit.
            Vector3 activePosition;
            if (Plugin.Instance.TryGetTrackedBossPosition(out activePosition))
            {
                // Reports where the existing boss is and refreshes the map marker without queuing
                // anything.
                SpawnFeedback.Created("JÖRMUNGANDR - BEREITS IN DER WELT", player, activePosition);
                FarSerpentMapMarker.Tick();
                return true;
            }

            string reason;
            // Runs before the pending test, so a request Plugin refuses fails even while a search
            // is running.
            if (!Plugin.Instance.CanCreateHornEncounter(out reason))
            {
                SpawnFeedback.Failed("HORN DER TIEFE", reason);
                return false;
            }

            // A repeated press during the search only reports progress. The flag from the first
            // press already schedules the replay.
            if (pendingWorldHornRequest)
            {
                SpawnFeedback.Pending(
                    "HORN DER TIEFE",
                    "Der Tiefseeplatz wird bereits gesucht. " + WorldHomeSearchProgress);
                return true;
            }

            Vector3 position;
            Vector3 direction;
            // TryChooseSeaSpawn fails either because the search is still running or because it
            // ended without a route. Only the first case is deferred.
            if (!TryChooseSeaSpawn(player, out position, out direction))
            {
                if (IsWorldHomeSearchPending)
                {
                    pendingWorldHornRequest = true;
                    SpawnFeedback.Pending(
                        "HORN DER TIEFE",
                        "Tiefseeplatz wird gesucht. Der Boss wird danach automatisch erzeugt und markiert.");
                    return true;
                }

                // TryChooseSeaSpawn set this reason just above, and it already includes search
                // progress or the final failure text.
                SpawnFeedback.Failed("HORN DER TIEFE", LastSpawnFailureReason);
                return false;
            }

            return CommitHornSpawn(player, position, direction);
        }

        /// <summary>
        /// Checks CanCreateHornEncounter again right before queuing. The reason string starts with
        /// a fallback, which is shown when no Plugin instance exists. After a successful queue it
        /// gives feedback, refreshes the marker and calls the resume step with the player's
        /// position, so the resume attempt happens now rather than at Update's next two-second
        /// poll.
        /// </summary>
        private bool CommitHornSpawn(Vector3 player, Vector3 position, Vector3 direction)
        {
            string reason = "Welt nicht bereit.";
            if (Plugin.Instance == null || !Plugin.Instance.CanCreateHornEncounter(out reason))
            {
                SpawnFeedback.Failed(
                    "HORN DER TIEFE",
                    Plugin.Instance == null ? "Welt nicht bereit." : reason);
                return false;
            }

            // Sole authoritative horn transition.
            if (!Plugin.Instance.QueueHornEncounter(position, direction))
            {
                SpawnFeedback.Failed(
                    "HORN DER TIEFE",
                    "Der Bosszustand konnte nicht gespeichert werden. Bitte das Log prüfen.");
                return false;
            }
            SpawnFeedback.Created("HORN DER TIEFE - BOSS ERZEUGT", player, position);
            FarSerpentMapMarker.Tick();
            Plugin.Instance.TryResumePersistedEncounter(player);
            return true;
        }

        /// <summary>
        /// Time.time at which Update next calls TryResumePersistedEncounter. It starts at 0, so the
        /// first frame that passes the guards makes the call.
        /// </summary>
        private float nextRemoteMaterialize;

        /// <summary>
        /// Does nothing until simulation is allowed and a local player exists, so a deferred horn
        /// waits through loading.
        /// </summary>
        private void Update()
        {
            if (!JormungandrNetworkSession.CanSimulate || Player.m_localPlayer == null) return;

            if (pendingWorldHornRequest && !IsWorldHomeSearchPending)
            {
                // Cleared before the replay. When the replay runs the search is finished, so
                // RequestHorn either commits or fails with a reason; it does not defer again.
                pendingWorldHornRequest = false;
                RequestHorn();
            }

            // A background horn may finish while the witness is away. When
            // they arrive, materialize the *same* authoritative persisted pose that
            // all players recognize; never create a second client-side placement.
            if (Plugin.Instance != null && Time.time >= nextRemoteMaterialize)
            {
                // Throttles the resume call to at most one every two seconds of game time.
                nextRemoteMaterialize = Time.time + 2f;
                Plugin.Instance.TryResumePersistedEncounter(Player.m_localPlayer.transform.position);
            }
        }

        /// <summary>
        /// Compares squared distances and ignores y. With radius 8200 the limit is 67,240,000; the
        /// point (6000, y, 6000) gives 72,000,000 and is outside, even though each axis is below
        /// 8200. NaN or infinite x or z always returns false.
        /// </summary>
        internal static bool IsInsideSafeOcean(Vector3 point, float radius)
        {
            if (float.IsNaN(point.x) || float.IsNaN(point.z)
                || float.IsInfinity(point.x) || float.IsInfinity(point.z)) return false;
            return (point.x * point.x + point.z * point.z) <= (radius * radius);
        }

        /// <summary>
        /// The result comes only from WorldHome.TryGet, which also starts a search on first use
        /// when no cache loads. Every caller therefore gets the same route start and tangent.
        /// </summary>
        internal static bool TryChooseSeaSpawn(
            Vector3 player,
            out Vector3 center,
            out Vector3 heading)
        {
            center = Vector3.zero;
            heading = Vector3.forward;

            if (!WorldHome.TryGet(out center, out heading))
            {
                // While the search runs, the reason carries the current progress text. After a
                // failed search it carries WorldHome.Failure.
                LastSpawnFailureReason = WorldHome.IsSearching
                    ? "Weltweiter Tiefsee-Scan laeuft: " + WorldHome.Progress
                    : WorldHome.Failure;
                return false;
            }

            LastSpawnFailureReason = null;
            return true;
        }

        /// <summary>
        /// Initial reason, kept until the first TryChooseSeaSpawn call replaces it.
        /// </summary>
        internal static string LastSpawnFailureReason { get; private set; } =
            "Kein gepruefter Tiefsee-Rundkurs vorhanden.";

        /// <summary>
        /// Accepts a candidate only if its position is within WorldHome's 30 m home window, its
        /// flattened heading matches the route tangent at angle 0, and the route passes the same
        /// 96/5 CheckSeed as the fine search again.
        /// </summary>
        internal static bool ValidateSeedHomeCandidate(
            Vector3 position,
            Vector3 heading,
            bool requirePlayerClearance)
        {
            if (ZoneSystem.instance == null
                || WorldGenerator.instance == null
                || !IsInsideSafeOcean(position, WorldSafeHeadRadius))
                return false;

            OceanPatrolLoop.Course patrolFromSpawn;
            if (!WorldHome.TryGetPatrol(position, out patrolFromSpawn)) return false;

            // The heading is flattened before the tests. A squared length of 0.5 or less rejects
            // zero and near-vertical headings, and a dot product above 0.999 allows only about 2.6
            // degrees of deviation.
            Vector3 tangent = heading;
            tangent.y = 0f;
            float clockwiseMin;
            if (tangent.sqrMagnitude <= 0.5f
                || Vector3.Dot(tangent.normalized, patrolFromSpawn.Forward(0f)) <= 0.999f
                || !OceanPatrolLoop.CheckSeed(patrolFromSpawn, 96, 5, out clockwiseMin))
                return false;

            return true;
        }

        internal static bool IsWorldHomePosition(Vector3 position)
        {
            return WorldHome.IsHomePosition(position);
        }

        internal static bool CommitWorldHomeCorrection(Vector3 position, Vector3 heading)
        {
            return WorldHome.CommitLocalCorrection(position, heading);
        }

        internal static bool TryGetPatrolLoop(Vector3 position, out OceanPatrolLoop.Course course)
        {
            return WorldHome.TryGetPatrol(position, out course);
        }

        internal static bool TryGetNearbyPatrolLoop(
            Vector3 position,
            out OceanPatrolLoop.Course course,
            bool restoringAggro = false)
        {
            return WorldHome.TryGetNearbyPatrol(position, out course, restoringAggro);
        }

        /// <summary>
        /// Empty string unless a Ready route exists for the current ZNet session.
        /// </summary>
        internal static string ExportCoopHome()
        {
            return WorldHome.ExportCoop();
        }

        /// <summary>
        /// Accepts a route string from another peer only if it is complete, carries a matching hash
        /// and this world's UID, and passes validation again.
        /// </summary>
        internal static bool ImportCoopHome(string raw)
        {
            return WorldHome.ImportCoop(raw);
        }

        internal static bool IsWorldHomeSearchPending
        {
            get { return WorldHome.IsSearching; }
        }

        internal static string WorldHomeSearchProgress
        {
            get { return WorldHome.Progress; }
        }

        /// <summary>
        /// Each call advances the search by at most one small time slice. Without these calls the
        /// search never leaves Grid, Circuits or Detailed.
        /// </summary>
        internal static void TickWorldHomeSearch()
        {
            WorldHome.Tick();
        }

        /// <summary>
        /// Static state machine. The phases run Uninitialized, Grid, Circuits, Detailed; after
        /// Detailed comes either another Grid pass, Ready or Failed. session and worldId tie the
        /// state to one ZNet instance and world UID, and public reads treat a different ZNet
        /// instance as not ready.
        /// </summary>
        private static class WorldHome
        {
            /// <summary>
            /// A circle that passed the coarse check, together with the score used to rank
            /// finalists.
            /// </summary>
            private struct Candidate
            {
                internal OceanPatrolLoop.Course Loop;
                internal float Score;
            }

            private enum Phase
            {
                Uninitialized,
                Grid,
                Circuits,
                Detailed,
                Ready,
                Failed
            }

            /// <summary>
            /// Grid, Circuits and Detailed count as searching. Ready and Failed are final until the
            /// session changes or an import replaces the route.
            /// </summary>
            private static Phase phase = Phase.Uninitialized;
            /// <summary>
            /// Compared by reference, so a new ZNet instance invalidates the state even for the
            /// same world UID.
            /// </summary>
            private static ZNet session;
            /// <summary>
            /// World UID as invariant text. It names the cache file and is field 1 of every encoded
            /// record.
            /// </summary>
            private static string worldId;
            private static string cachePath;
            /// <summary>
            /// Null means Failure returns its default text.
            /// </summary>
            private static string failure;

            /// <summary>
            /// The best route found so far, or the Ready route. homePosition and homeHeading are
            /// its start point and tangent at angle 0; homeDepth is the minimum depth CheckSeed
            /// reported for it.
            /// </summary>
            private static OceanPatrolLoop.Course course;
            private static Vector3 homePosition, homeHeading;
            private static float homeDepth;

            /// <summary>
            /// Search pass 0, 1 or 2. It picks grid spacing, grid offset and the center cap.
            /// </summary>
            private static int pass;
            /// <summary>
            /// Grid iterator. gridZ is the inner loop and gridX the outer one, both running from
            /// -gridCells to gridCells.
            /// </summary>
            private static int gridX, gridZ, gridCells;
            private static int gridChecked, oceanChecked, coarseChecked;
            private static int acceptedQuick, detailedChecked, acceptedDetailed;
            /// <summary>
            /// centerIndex and radiusIndex walk every center against every CandidateRadii entry;
            /// detailIndex walks the finalists.
            /// </summary>
            private static int centerIndex, radiusIndex, detailIndex;
            private static float gridSpacing, gridOffset;
            private static float bestScore;
            /// <summary>
            /// BeginGrid does not reset found or bestScore, so a circle from an earlier pass stays
            /// selected unless a later pass scores higher.
            /// </summary>
            private static bool found;

            /// <summary>
            /// Kept sorted by descending score, at most 240 entries, or 480 in pass 2.
            /// </summary>
            private static readonly List<OceanGridPoint> centers = new List<OceanGridPoint>(480);
            /// <summary>
            /// Kept sorted by descending score, at most 80 entries.
            /// </summary>
            private static readonly List<Candidate> finalists = new List<Candidate>(80);
            /// <summary>
            /// Invariant culture keeps the decimal separator and number format the same on every
            /// machine, for both writing and parsing.
            /// </summary>
            private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

            internal static bool IsSearching
            {
                get
                {
                    return phase == Phase.Grid
                        || phase == Phase.Circuits
                        || phase == Phase.Detailed;
                }
            }

            internal static string Failure
            {
                get { return failure ?? "Kein sicherer Tiefsee-Rundkurs vorhanden."; }
            }

            internal static string Progress
            {
                get
                {
                    // The pass is shown as one-based; internal pass 1 reads "Pass 2/3".
                    if (phase == Phase.Grid)
                        return "Ozean-Raster " + gridChecked + " (Pass " + (pass + 1) + "/3)";
                    if (phase == Phase.Circuits)
                        return "Rundkurse " + centerIndex + "/" + centers.Count;
                    if (phase == Phase.Detailed)
                        return "Kreis-Feinpruefung " + detailIndex + "/" + finalists.Count;
                    return phase == Phase.Ready
                        ? "Rundkurs bestaetigt"
                        : Failure;
                }
            }

            /// <summary>
            /// The round-trip format makes the parsed float equal the written float, so the 1 m and
            /// 0.999 checks in TryLoad are not broken by rounding.
            /// </summary>
            private static string N(float f)
            {
                return f.ToString("R", Inv);
            }

            /// <summary>
            /// 32-bit FNV-1a over the UTF-8 bytes. unchecked lets the multiply wrap. It serves as
            /// an integrity tag for the record, written as eight hex digits.
            /// </summary>
            private static uint Hash(string s)
            {
                unchecked
                {
                    uint h = 2166136261;
                    foreach (byte b in Encoding.UTF8.GetBytes(s)) h = (h ^ b) * 16777619;
                    return h;
                }
            }

            /// <summary>
            /// Rejects NaN and infinity even when they parse, so a record cannot rebuild a route
            /// from non-finite values.
            /// </summary>
            private static bool P(string s, out float value)
            {
                return float.TryParse(s, NumberStyles.Float, Inv, out value)
                    && !float.IsNaN(value)
                    && !float.IsInfinity(value);
            }

            /// <summary>
            /// Twelve pipe-separated fields plus the hash make 13 parts. Their order must match the
            /// indexes read by TryLoad and ImportCoop. Only x and z are stored; y is rebuilt from
            /// the water level.
            /// </summary>
            private static string Encode()
            {
                string body = string.Join("|", new[]
                {
                    "JORMHOME2",
                    worldId,
                    N(homePosition.x),
                    N(homePosition.z),
                    N(homeHeading.x),
                    N(homeHeading.z),
                    N(homeDepth),
                    N(course.Center.x),
                    N(course.Center.z),
                    N(course.Radius),
                    course.Sign.ToString(Inv),
                    N(course.StartAngle)
                });

                return body + "|" + Hash(body).ToString("X8", Inv);
            }

            /// <summary>
            /// Tries the main file first, then the .bak. Any rejected or unreadable file moves on
            /// to the next path. A route is rebuilt from center, radius, sign and angle; it must
            /// reproduce the stored start within 1 m and the stored heading within dot 0.999, then
            /// pass the full CheckSeed. This means a cached route is checked again against the
            /// current terrain on every load.
            /// </summary>
            private static bool TryLoad(out OceanPatrolLoop.Course loaded, out float depth)
            {
                loaded = default(OceanPatrolLoop.Course);
                depth = 0f;

                string[] paths = { cachePath, cachePath + ".bak" };
                foreach (string path in paths)
                {
                    try
                    {
                        if (!File.Exists(path)) continue;

                        string raw = File.ReadAllText(path).Trim();
                        string[] parts = raw.Split('|');
                        // A record for another world UID, or in another format, is skipped rather
                        // than loaded.
                        if (parts.Length != 13
                            || parts[0] != "JORMHOME2"
                            || parts[1] != worldId)
                            continue;

                        // The hash covers everything before the last separator, which matches what
                        // Encode hashed.
                        string bodyText = raw.Substring(0, raw.LastIndexOf('|'));
                        if (!string.Equals(
                                Hash(bodyText).ToString("X8", Inv),
                                parts[12],
                                StringComparison.OrdinalIgnoreCase))
                            continue;

                        float hx, hz, dx, dz, d, cx, cz, r, angle;
                        int parsedSign;

                        if (!P(parts[2], out hx)
                            || !P(parts[3], out hz)
                            || !P(parts[4], out dx)
                            || !P(parts[5], out dz)
                            || !P(parts[6], out d)
                            || !P(parts[7], out cx)
                            || !P(parts[8], out cz)
                            || !P(parts[9], out r)
                            || !int.TryParse(parts[10], NumberStyles.Integer, Inv, out parsedSign)
                            || !P(parts[11], out angle))
                            continue;

                        OceanPatrolLoop.Course candidate = OceanPatrolLoop.Make(
                            new Vector3(cx, ZoneSystem.instance.m_waterLevel, cz),
                            r,
                            parsedSign,
                            angle);

                        // Never trust route geometry that disagrees with its own spawn/home.
                        Vector3 delta = candidate.Position(0f)
                            - new Vector3(hx, ZoneSystem.instance.m_waterLevel, hz);
                        // 1 is a squared distance, so the limit is 1 m.
                        if (delta.sqrMagnitude > 1f) continue;

                        Vector3 loadedHeading = candidate.Forward(0f);
                        Vector3 expected = new Vector3(dx, 0f, dz);
                        if (Vector3.Dot(loadedHeading, expected.normalized) < 0.999f) continue;

                        float minDepth;
                        // depth comes from this check, not from the stored depth field.
                        if (!OceanPatrolLoop.CheckSeed(candidate, 96, 5, out minDepth))
                            continue;

                        loaded = candidate;
                        depth = minDepth;
                        return true;
                    }
                    catch (IOException e)
                    {
                        // Only IO and access errors are logged and skipped, moving on to the next
                        // path. Other exceptions leave the method.
                        UnityEngine.Debug.LogWarning(
                            "[Jormungandr/v31.24 LOOP] Cache-Lesen: " + e.Message);
                    }
                    catch (UnauthorizedAccessException e)
                    {
                        UnityEngine.Debug.LogWarning(
                            "[Jormungandr/v31.24 LOOP] Zugriff: " + e.Message);
                    }
                }

                return false;
            }

            internal static string ExportCoop()
            {
                // A stale session returns an empty string even when phase is still Ready.
                if (phase != Phase.Ready
                    || session != ZNet.instance) return "";
                return Encode();
            }

            internal static bool ImportCoop(string raw)
            {
                // Rejects empty input, input longer than 2048 characters, or input before the
                // world objects exist.
                if (string.IsNullOrEmpty(raw)
                    || raw.Length > 2048
                    || ZNet.instance == null
                    || ZoneSystem.instance == null
                    || WorldGenerator.instance == null)
                    return false;

                // An identical translation means the host already owns this exact
                // world circuit. Do not reload, reset state or request another scan.
                if (raw == ExportCoop()) return true;

                string UID = ZNet.instance.GetWorldUID().ToString(Inv);
                string[] p = raw.Split('|');
                if (p.Length != 13
                    || p[0] != "JORMHOME2"
                    || p[1] != UID
                    || !string.Equals(
                        Hash(raw.Substring(0, raw.LastIndexOf('|'))).ToString("X8", Inv),
                        p[12],
                        StringComparison.OrdinalIgnoreCase))
                    return false;

                float hx, hz, dx, dz, d, cx, cz, r, angle;
                int parsedSign;

                if (!P(p[2], out hx)
                    || !P(p[3], out hz)
                    || !P(p[4], out dx)
                    || !P(p[5], out dz)
                    || !P(p[6], out d)
                    || !P(p[7], out cx)
                    || !P(p[8], out cz)
                    || !P(p[9], out r)
                    || !int.TryParse(p[10], out parsedSign)
                    || (parsedSign != 1 && parsedSign != -1)
                    || !P(p[11], out angle))
                    return false;

                OceanPatrolLoop.Course c = OceanPatrolLoop.Make(
                    new Vector3(cx, ZoneSystem.instance.m_waterLevel, cz),
                    r,
                    parsedSign,
                    angle);

                Vector3 delta = c.Position(0f)
                    - new Vector3(hx, ZoneSystem.instance.m_waterLevel, hz);
                if (delta.sqrMagnitude > 1f
                    || Vector3.Dot(c.Forward(0f), new Vector3(dx, 0f, dz).normalized) < 0.999f)
                    return false;

                float minimumDepth;
                if (!OceanPatrolLoop.CheckSeed(c, 96, 5, out minimumDepth))
                    return false;

                // Replaces all route state at once and marks it Ready. Any running search is
                // abandoned, because Tick only advances searching phases and the lists are
                // cleared.
                session = ZNet.instance;
                worldId = UID;
                course = c;
                homePosition = c.Position(0f);
                homeHeading = c.Forward(0f);
                homeDepth = minimumDepth;
                cachePath = Path.Combine(
                    BepInEx.Paths.ConfigPath,
                    "JormungandrWorldSerpent",
                    "worldhome_" + UID + ".txt");
                phase = Phase.Ready;
                failure = null;
                found = true;
                centers.Clear();
                finalists.Clear();
                // Persists the imported route as this world's cache, so a later Setup loads it
                // instead of searching.
                Save();
                return true;
            }

            /// <summary>
            /// Writes to a .tmp file first, so a failed write leaves the existing cache as it was.
            /// An existing cache is copied to .bak before being overwritten, which gives TryLoad a
            /// fallback. Errors are only logged; the in-memory Ready state is kept.
            /// </summary>
            private static void Save()
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(cachePath));
                    string temporaryPath = cachePath + ".tmp";
                    File.WriteAllText(temporaryPath, Encode());
                    if (!File.Exists(cachePath))
                    {
                        File.Move(temporaryPath, cachePath);
                    }
                    else
                    {
                        File.Copy(cachePath, cachePath + ".bak", true);
                        File.Copy(temporaryPath, cachePath, true);
                        File.Delete(temporaryPath);
                    }
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogWarning(
                        "[Jormungandr/v31.24 LOOP] Cache-Speichern: " + e.Message);
                }
            }

            /// <summary>
            /// Returns false only when the world objects are missing. When the state already
            /// belongs to this session and UID and is not Uninitialized, it returns true without
            /// change. That includes Failed, so a failed search is not retried until the session
            /// changes.
            /// </summary>
            private static bool Setup()
            {
                if (ZNet.instance == null
                    || ZoneSystem.instance == null
                    || WorldGenerator.instance == null)
                {
                    failure = "Welt und Ozeandaten noch nicht bereit.";
                    return false;
                }

                string UID = ZNet.instance.GetWorldUID().ToString(Inv);
                if (session == ZNet.instance && worldId == UID && phase != Phase.Uninitialized)
                    return true;

                session = ZNet.instance;
                worldId = UID;
                cachePath = Path.Combine(
                    BepInEx.Paths.ConfigPath,
                    "JormungandrWorldSerpent",
                    "worldhome_" + UID + ".txt");
                phase = Phase.Uninitialized;
                found = false;

                OceanPatrolLoop.Course loadedCourse;
                float depth;
                // A valid cache becomes the home right away and no search runs.
                if (TryLoad(out loadedCourse, out depth))
                {
                    course = loadedCourse;
                    homePosition = course.Position(0f);
                    homeHeading = course.Forward(0f);
                    homeDepth  = depth;
                    phase = Phase.Ready;
                    failure = null;
                    UnityEngine.Debug.Log(
                        "[Jormungandr/v31.24 LOOP] CACHE OK: radius="
                        + course.Radius.ToString("F0")
                        + "m, Startposition="
                        + homePosition.ToString("F1")
                        + ", tangential="
                        + homeHeading.ToString("F2"));
                    return true;
                }

                // found is already false here, so the first route accepted in the fine check is
                // taken whatever bestScore holds.
                pass = 0;
                BeginGrid();
                UnityEngine.Debug.Log(
                    "[Jormungandr/v31.24 LOOP] Suche sicheren kompletten Tiefsee-Rundkurs; alte Geradeaus-Weltplaetze werden NICHT blind uebernommen.");
                return true;
            }

            // Resets the iterators for the current pass; the sweep itself is incremental.
            private static void BeginGrid()
            {
                phase = Phase.Grid;
                centers.Clear();
                finalists.Clear();
                // Later passes use a denser grid shifted away from the origin-aligned pass-0 grid:
                // spacing 205, 150, 105 and offset 0, 75, 35.
                gridSpacing = pass == 0 ? 205f : pass == 1 ? 150f : 105f;
                gridOffset = pass == 0 ? 0f : pass == 1 ? 75f : 35f;
                // Pass 0: ceil(8200/205)+1 = 41, so 83 by 83 = 6889 grid points. Pass 1:
                // ceil(54.7)+1 = 56, so 113 by 113. Pass 2: ceil(78.1)+1 = 80, so 161 by 161.
                gridCells = Mathf.CeilToInt(WorldSafeHeadRadius / gridSpacing) + 1;
                gridX = gridZ = -gridCells;
                gridChecked = oceanChecked = coarseChecked =
                    acceptedQuick = detailedChecked = acceptedDetailed = 0;
                centerIndex = radiusIndex = detailIndex = 0;
            }

            /// <summary>
            /// A point counts as seed ocean only inside the safe radius, in the Ocean biome, and
            /// with water depth from 20 to 120 inclusive.
            /// </summary>
            private static bool SeedOcean(Vector3 pos)
            {
                if (WorldGenerator.instance == null || !IsInsideSafeOcean(pos, WorldSafeHeadRadius))
                    return false;

                Heightmap.Biome biome = WorldGenerator.instance.GetBiome(
                    pos.x,
                    pos.z,
                    0.02f,
                    false);
                if (biome != Heightmap.Biome.Ocean) return false;

                Color paint;
                float ground = WorldGenerator.instance.GetBiomeHeight(
                    biome,
                    pos.x,
                    pos.z,
                    out paint,
                    false,
                    true);
                // Water level minus ground height, so the value is positive below the surface.
                float depth = ZoneSystem.instance.m_waterLevel - ground;

                return !float.IsNaN(depth)
                    && depth >= 20f
                    && depth <= MaximumPlausibleOceanDepth;
            }

            /// <summary>
            /// Keeps one entry per 280 m neighborhood. Example: a new score of 790 near an existing
            /// 800 is dropped; near an existing 700, the 700 is removed and the new entry goes in
            /// at its sorted place.
            /// </summary>
            private static void InsertCenter(OceanGridPoint candidate)
            {
                int existing = -1;
                for (int i = 0; i < centers.Count; i++)
                    if ((candidate.Position - centers[i].Position).sqrMagnitude
                        < 280f * 280f)
                    {
                        existing = i;
                        break;
                    }

                if (existing >= 0)
                {
                    if (centers[existing].Score >= candidate.Score) return;
                    centers.RemoveAt(existing);
                }

                int index = 0;
                while (index < centers.Count && centers[index].Score >= candidate.Score)
                    index++;
                int cap = pass == 2 ? 480 : 240;
                // An index at or past the cap means the candidate would rank below every entry
                // that is kept.
                if (index >= cap) return;
                centers.Insert(index, candidate);
                if (centers.Count > cap) centers.RemoveAt(centers.Count - 1);
            }

            /// <summary>
            /// Handles at most 150 grid steps per call. The 3 ms budget is checked only after a
            /// center is inserted, so runs of rejected points do not end the slice early.
            /// </summary>
            private static void TickGrid()
            {
                float waterLevel = ZoneSystem.instance.m_waterLevel;
                float slice = Time.realtimeSinceStartup;
                for (int sample = 0;
                     sample < 150 && phase == Phase.Grid;
                     sample++)
                {
                    if (gridX > gridCells)
                    {
                        // The last column is done; the next Tick call starts circuit checks.
                        phase = Phase.Circuits;
                        centerIndex = radiusIndex = 0;
                        UnityEngine.Debug.Log(
                            "[Jormungandr/v31.24 LOOP] Raster "
                            + (pass + 1)
                            + ": "
                            + gridChecked
                            + " Punkte, Ozean="
                            + oceanChecked
                            + ", moegliche Kreiszentren="
                            + centers.Count);
                        return;
                    }

                    Vector3 candidate = new Vector3(
                        gridX * gridSpacing + gridOffset,
                        waterLevel,
                        gridZ * gridSpacing + gridOffset);
                    // The iterator advances before the tests, so each continue still moves on to a
                    // new point.
                    gridZ++;
                    if (gridZ > gridCells) { gridZ = -gridCells; gridX++; }
                    // Square corners outside the circle are skipped without counting toward
                    // gridChecked.
                    if (!IsInsideSafeOcean(candidate, WorldSafeHeadRadius)) continue;
                    gridChecked++;
                    if (!SeedOcean(candidate)) continue;
                    oceanChecked++;
                    // Samples 8 points at 175 m, 45 degrees apart, and needs at least 6 of them in
                    // seed ocean.
                    int ring = 0;
                    for (int i = 0; i < 8; i++)
                    {
                        float angle = i * Mathf.PI / 4f;
                        if (SeedOcean(candidate + new Vector3(
                                Mathf.Cos(angle) * 175f,
                                0f,
                                Mathf.Sin(angle) * 175f))) ring++;
                    }
                    if (ring < 6) continue;
                    float centerDistance = Mathf.Sqrt(
                        candidate.x * candidate.x + candidate.z * candidate.z);
                    // Ring count dominates the score, since the distance term is at most about 82.
                    // Eight ocean points at 1000 m from the origin give 800 - 10 = 790, which
                    // beats any seven-point center.
                    InsertCenter(new OceanGridPoint
                    {
                        Position = candidate,
                        Score = ring * 100f - centerDistance * 0.01f
                    });
                    if (Time.realtimeSinceStartup - slice >= 0.003f) break;
                }
            }

            /// <summary>
            /// Same ranking scheme as InsertCenter, with a 60 m neighborhood between circle centers
            /// and a cap of 80.
            /// </summary>
            private static void InsertFinalist(Candidate item)
            {
                int existing = -1;
                for (int i = 0; i < finalists.Count; i++)
                    if ((finalists[i].Loop.Center - item.Loop.Center).sqrMagnitude
                        < 60f * 60f)
                    { existing = i; break; }
                if (existing >= 0)
                {
                    if (finalists[existing].Score >= item.Score) return;
                    finalists.RemoveAt(existing);
                }
                int index = 0;
                while (index < finalists.Count && finalists[index].Score >= item.Score)
                    index++;
                if (index >= 80) return;
                finalists.Insert(index, item);
                if (finalists.Count > 80)
                    finalists.RemoveAt(finalists.Count - 1);
            }

            /// <summary>
            /// At most 5 center-radius pairs per call. The iterator advances before the check, so a
            /// failing pair is never checked again. Each pair gets the cheap 24/3 CheckSeed.
            /// </summary>
            private static void TickCircuits()
            {
                float slice = Time.realtimeSinceStartup;
                for (int test = 0;
                     test < 5 && phase == Phase.Circuits;
                     test++)
                {
                    if (centerIndex >= centers.Count)
                    {
                        phase = Phase.Detailed;
                        detailIndex = 0;
                        UnityEngine.Debug.Log(
                            "[Jormungandr/v31.24 LOOP] Grobpruefung: " + coarseChecked
                            + " Radien, " + acceptedQuick + " Kreise frei, "
                            + finalists.Count + " im Feinfilter.");
                        return;
                    }
                    Vector3 center = centers[centerIndex].Position;
                    float radius = OceanPatrolLoop.CandidateRadii[radiusIndex];
                    radiusIndex++;
                    if (radiusIndex >= OceanPatrolLoop.CandidateRadii.Length)
                    {
                        radiusIndex = 0; centerIndex++;
                    }
                    coarseChecked++;
                    // The direction comes from the parity of the world id's hash, so every circle
                    // in one search turns the same way.
                    int sign = (worldId.GetHashCode() & 1) == 0 ? 1 : -1;
                    OceanPatrolLoop.Course quick = OceanPatrolLoop.Make(
                        center,
                        radius,
                        sign,
                        0f);
                    float quickMin;
                    if (!OceanPatrolLoop.CheckSeed(
                            quick,
                            24,
                            3,
                            out quickMin)) continue;
                    acceptedQuick++;
                    InsertFinalist(new Candidate
                    {
                        Loop = quick,
                        Score = radius * 20f + Mathf.Min(quickMin, 45f)
                    });
                    if (Time.realtimeSinceStartup - slice >= 0.003f) break;
                }
            }

            /// <summary>
            /// Re-checks finalists in score order with the full 96/5 CheckSeed, at most 3 per call.
            /// A passing route scores radius times 100 plus depth capped at 40, so radius 301 with
            /// depth 0 (30100) beats radius 300 with depth 40 (30040).
            /// </summary>
            private static void TickDetailed()
            {
                float slice = Time.realtimeSinceStartup;
                for (int test = 0;
                     test < 3 && phase == Phase.Detailed;
                     test++)
                {
                    if (detailIndex >= finalists.Count) { Finish(); return; }
                    Candidate item = finalists[detailIndex++];
                    detailedChecked++;
                    float exactMin;
                    if (!OceanPatrolLoop.CheckSeed(
                            item.Loop,
                            96,
                            5,
                            out exactMin)) continue;
                    acceptedDetailed++;
                    float score = item.Loop.Radius * 100f + Mathf.Min(exactMin, 40f);
                    // Ties keep the earlier route; only a strictly higher score replaces it.
                    if (!found || score > bestScore)
                    {
                        bestScore = score;
                        found = true;
                        course = item.Loop;
                        homePosition = course.Position(0f);
                        homeHeading = course.Forward(0f);
                        homeDepth = exactMin;
                    }
                    if (Time.realtimeSinceStartup - slice >= 0.003f) break;
                }
            }

            /// <summary>
            /// Runs up to three passes. A new pass starts while pass &lt; 2 and there is no route
            /// or its radius is under 320. Example: pass 0 finds radius 280, so pass 1 runs, and
            /// the 280 route is kept unless pass 1 scores higher. After pass 2 the result is final.
            /// </summary>
            private static void Finish()
            {
                if (pass < 2 && (!found || course.Radius < 320f))
                {
                    pass++;
                    BeginGrid();
                    UnityEngine.Debug.Log(
                        "[Jormungandr/v31.24 LOOP] Folgepass " + (pass + 1) + ": "
                        + (found
                            ? "kleiner sicherer Kreis reserviert"
                            : "noch kein sicherer Kreis")
                        + "; suche groesseren Ozean.");
                    return;
                }

                if (found)
                {
                    phase = Phase.Ready;
                    failure = null;
                    Save();
                    UnityEngine.Debug.Log(
                        "[Jormungandr/v31.24 LOOP] BESTER KREIS GESPEICHERT: world=" + worldId
                        + " center=" + course.Center.ToString("F1")
                        + " radius=" + course.Radius.ToString("F0")
                        + "m umfang=" + (2f * Mathf.PI * course.Radius).ToString("F0")
                        + "m minDepth=" + homeDepth.ToString("F1")
                        + "m start=" + homePosition.ToString("F1")
                        + " tangent=" + homeHeading.ToString("F2")
                        + " pass=" + (pass + 1)
                        + " fine=" + acceptedDetailed
                        + "; F3/Horn verwenden denselben Rundkurs.");
                }
                else
                {
                    phase = Phase.Failed;
                    failure = "Kein vollstaendig sicherer Ozean-Rundkurs (mindestens "
                        + "200m Radius) gefunden. Kein Zwangs-Spawn.";
                    UnityEngine.Debug.LogWarning(
                        "[Jormungandr/v31.24 LOOP] " + failure);
                }
            }

            /// <summary>
            /// Loads lazily only when the cache or .bak exists. Setup may still start a search if
            /// both fail validation, and then this returns false. The window is horizontal: 900 is
            /// a squared distance, so 30 m.
            /// </summary>
            internal static bool IsHomePosition(Vector3 p)
            {
                // Lazy session load is keyed by world UID only; without a cache
                // file the home stays unready here.
                if (phase != Phase.Ready || session != ZNet.instance)
                {
                    if (ZNet.instance == null || ZoneSystem.instance == null) return false;
                    string UID = ZNet.instance.GetWorldUID().ToString(Inv);
                    string path = Path.Combine(BepInEx.Paths.ConfigPath,
                        "JormungandrWorldSerpent", "worldhome_" + UID + ".txt");
                    if (!File.Exists(path) && !File.Exists(path + ".bak")) return false;
                    Setup();
                }
                if (phase != Phase.Ready || session != ZNet.instance) return false;
                Vector3 d = p - homePosition; d.y = 0f;
                return d.sqrMagnitude <= 900f;
            }

            /// <summary>
            /// Returns the route only when start lies within the 30 m home window.
            /// </summary>
            internal static bool TryGetPatrol(Vector3 start, out OceanPatrolLoop.Course patrol)
            {
                patrol = default(OceanPatrolLoop.Course);
                if (!IsHomePosition(start)) return false;
                patrol = course;
                return true;
            }

            // Lazy loader for patrol recovery near the cached circle.
            internal static bool TryGetNearbyPatrol(
                Vector3 current,
                out OceanPatrolLoop.Course patrol,
                bool restoringAggro = false)
            {
                patrol = default(OceanPatrolLoop.Course);
                if (phase != Phase.Ready || session != ZNet.instance)
                {
                    if (ZNet.instance == null || ZoneSystem.instance == null) return false;
                    string UID = ZNet.instance.GetWorldUID().ToString(Inv);
                    string path = Path.Combine(BepInEx.Paths.ConfigPath,
                        "JormungandrWorldSerpent", "worldhome_" + UID + ".txt");
                    bool file = false;
                    try
                    {
                        if (File.Exists(path))
                            file = File.ReadAllText(path).StartsWith("JORMHOME2|");
                        if (!file && File.Exists(path + ".bak"))
                            file = File.ReadAllText(path + ".bak").StartsWith("JORMHOME2|");
                    }
                    catch (IOException) { return false; }
                    catch (UnauthorizedAccessException) { return false; }
                    if (!file) return false;
                    // Setup loads the compatible v2 cache; changed UID invalidates it.
                    Setup();
                }
                if (phase != Phase.Ready || session != ZNet.instance) return false;

                // Outside aggro restore, the position must lie within 85 m of the circle line. For
                // radius 300 that means 215 to 385 m from the center. Aggro restore accepts
                // anything within 1200 m of the center and inside the wider safe radius.
                Vector3 d = current - course.Center;
                d.y = 0f;
                // Normal head restore stays on the circle; the aggro resume keeps a
                // wider window around the same course.
                if (restoringAggro)
                {
                    if (!IsInsideSafeOcean(current, WorldSafeSampleRadius)
                        || d.sqrMagnitude > 1200f * 1200f)
                        return false;
                }
                else if (Mathf.Abs(d.magnitude - course.Radius) > 85f)
                {
                    return false;
                }

                patrol = course;
                return true;
            }

            /// <summary>
            /// Only reports whether the pose matches the home within 1 m and dot 0.999 on the
            /// flattened heading. It stores nothing.
            /// </summary>
            internal static bool CommitLocalCorrection(Vector3 position, Vector3 heading)
            {
                if (!IsHomePosition(position)) return false;
                Vector3 delta = position - homePosition;
                delta.y = 0f;
                heading.y = 0f;
                return delta.sqrMagnitude < 1f * 1f
                    && heading.sqrMagnitude > 0.5f
                    && Vector3.Dot(heading.normalized, homeHeading) > 0.999f;
            }

            /// <summary>
            /// Setup also returns true while a search is running, so the phase test is what keeps a
            /// half-searched route out.
            /// </summary>
            internal static bool TryGet(out Vector3 position, out Vector3 heading)
            {
                position = Vector3.zero;
                heading = Vector3.forward;

                if (!Setup() || phase != Phase.Ready) return false;

                position = homePosition;
                heading = homeHeading;
                return true;
            }

            /// <summary>
            /// If the session changed during a search, the state returns to Uninitialized. The next
            /// Setup call then starts again for the new session. Each call runs only the current
            /// phase's tick.
            /// </summary>
            internal static void Tick()
            {
                if (!IsSearching) return;
                if (ZNet.instance != session
                    || ZoneSystem.instance == null
                    || WorldGenerator.instance == null)
                {
                    phase = Phase.Uninitialized;
                    return;
                }
                if (phase == Phase.Grid) TickGrid();
                else if (phase == Phase.Circuits) TickCircuits();
                else if (phase == Phase.Detailed) TickDetailed();
            }
        }

        /// <summary>
        /// A grid point that passed the ring test, with its ring-based score, ranked by
        /// InsertCenter.
        /// </summary>
        private struct OceanGridPoint
        {
            public Vector3 Position;
            public float Score;
        }
    }
}

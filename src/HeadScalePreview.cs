/*
 * Drives a development-only, colliderless preview of the serpent. F3 either spawns it 24 m ahead
 * of the player or picks a deep-sea spawn. A distant spawn is kept as a virtual marker until the
 * local player comes within load range and the loaded terrain passes a local check. Once spawned,
 * a kinematic driver object carries the bundled rig, and each Tick moves it along a patrol loop or
 * a free meandering heading steered by periodic coast scans. The driver's guide point is recorded
 * as a route, and ApplyRouteInLateUpdate re-poses the 82 spine bones along that route so the body
 * trails the head. All state is static; SpawnAt starts it and Clear wipes it.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Jotunn.Managers;

namespace JormungandrWorldSerpent {
    /// <summary>
    /// Everything here is static, so at most one preview, virtual marker or pending search exists
    /// at a time, and every entry point checks or resets the same fields.
    /// </summary>
    internal static class HeadScalePreview {
        private const string BundleName = "jormungandr_head_preview";
        private const string PrefabName = "Jormungandr_HeadScalePreview_v11";
        /// <summary>
        /// The bundle and the prefab loaded from it are kept for the rest of the process; Clear
        /// does not reset either, so later spawns and GetBossVisualPrefab reuse them.
        /// </summary>
        private static AssetBundle bundle;
        private static GameObject cachedPrefab;
        /// <summary>
        /// Limits the bundle prewarm to one attempt per virtual marker; Clear resets it so a new
        /// marker may prewarm again.
        /// </summary>
        private static bool remoteAssetPrewarmAttempted;
        private static bool previewEmergenceActive;
        /// <summary>
        /// Time.time when the current emergence began; both the whole-model rise in
        /// UpdateSwimMotion and the per-bone rise in ApplyRouteInLateUpdate measure from it.
        /// </summary>
        private static float previewEmergenceStart;
        /// <summary>
        /// The body starts 30 m below its rest height. The head rises over 7 s, and the last bone
        /// starts 8 s later, so the whole body is up after 7 + 8 = 15 s, the same span
        /// UpdateSwimMotion waits (SwimTurnDelay) before normal swimming.
        /// </summary>
        private const float EmergenceDepth = 30f;
        private const float EmergenceHeadRiseSeconds = 7f;
        private const float EmergenceTailDelaySeconds = 8f;
        /// <summary>
        /// The kinematic driver GameObject; non-null means a 3D body exists. The alignment root and
        /// the visual rig are children of it, so destroying it removes the whole body.
        /// </summary>
        private static GameObject preview;
        private static Transform swimVisualRoot;
        private static Transform swimAlignmentRoot;
        /// <summary>
        /// Local position of the alignment root right after AlignVisibleRig; the emergence offset
        /// is applied relative to this value and restored to it afterwards.
        /// </summary>
        private static Vector3 swimAlignmentRestLocalPosition;
        private static Transform swimHeadBone;
        private static Transform swimRearBone;
        /// <summary>
        /// The ZNet instance that was current when the body spawned; Tick clears everything once
        /// ZNet.instance differs, so a preview never survives a world change.
        /// </summary>
        private static ZNet session;
        private static bool warnedBundle;
        /// <summary>
        /// Set when a world-wide home search is still running at F3; Tick starts the preview once
        /// the search finishes, but only for the same ZNet instance stored next to it.
        /// </summary>
        private static bool pendingWorldPreview;
        private static ZNet pendingWorldPreviewSession;
        /// <summary>
        /// A virtual preview is a position and heading with no GameObject. TryGetVirtualPosition
        /// reports it, and Tick turns it into a 3D body within PreviewLoadDistance.
        /// </summary>
        private static bool virtualPreview;
        private static Vector3 virtualPosition;
        private static Vector3 virtualForward;
        private static ZNet virtualWorld;
        /// <summary>
        /// Time.time gate for the next load check of the virtual marker; Tick spaces checks 0.65 s
        /// apart, and StartOceanPreviewAt sets it to now or 2 s ahead.
        /// </summary>
        private static float nextVirtualLoadAttempt;
        private static float nextRealTerrainMessage;
        /// <summary>
        /// Load at 650 m but unload only beyond 1200 m horizontal distance, so a body between the
        /// two stays in whatever state it is in and does not flicker at one boundary.
        /// </summary>
        private const float PreviewLoadDistance = 650f;
        private const float PreviewUnloadDistance = 1200f;
        /// <summary>
        /// A child with this name must exist in the instantiated prefab, together with the wave
        /// marker; otherwise SpawnAt refuses the bundle and clears.
        /// </summary>
        private const string DriveMarkerName = "JOR_V31_SWIM_DRIVE";
        /// <summary>
        /// Speed multiplier for patrol motion, set every 2 s from the first confirmed danger along
        /// the loop: 1, 0.65, 0.2 or 0.
        /// </summary>
        private static float swimPatrolSpeedFactor = 1f;
        /// <summary>
        /// Headings in degrees relative to the current swim direction, tested by both coast scans.
        /// Positive angles turn right (clockwise seen from above) about Vector3.up; 0 is straight
        /// ahead.
        /// </summary>
        private static readonly float[] CoastCandidateAngles = { -85f, -60f, -35f, 0f, 35f, 60f, 85f };
        /// <summary>
        /// The desired factor is what the coast scan asks for. The current factor is the one
        /// applied to travel: it drops at once and climbs slowly in UpdateSwimMotion.
        /// </summary>
        private static float coastDesiredSpeedFactor = 1f;
        private static float coastCurrentSpeedFactor = 1f;
        /// <summary>
        /// 350 is used as the clear value, beyond the 320 m look-ahead. The avoidance yaw-rate
        /// limit reads this field between scans.
        /// </summary>
        private static float coastNearestUnsafe = 350f;
        /// <summary>
        /// Index of the last 10-second bucket in which a hazard diagnostic was logged, so a close
        /// hazard logs at most once per 10 s.
        /// </summary>
        private static int coastLastDiagnosticBucket = -1;
        /// <summary>
        /// Free-swim and patrol speed comes from SwimDistanceAt: eased up to 3 m/s over the first 6
        /// s, constant afterwards.
        /// </summary>
        private const float SwimCruiseSpeed = 3.0f;
        private const float SwimAcceleration = 6f;
        /// <summary>
        /// Used both as the 15 s emergence hold and as the delay before meandering starts. It also
        /// spaces the coast status log and the terrain-check message.
        /// </summary>
        private const float SwimTurnDelay = 15f;
        private const float SwimHeadingAmplitudeDeg = 22f;
        private const float SwimTurnPeriodSeconds = 360f;
        /// <summary>
        /// Yaw limit for plain meandering only; avoidance uses CoastAdaptiveYawRate instead.
        /// </summary>
        private const float SwimMaxYawDegreesPerSecond = 0.4f;
        /// <summary>
        /// Distance after which a single log line reports that the swim has passed 150 m; it does
        /// not limit motion.
        /// </summary>
        private const float SwimOldLimitMarker = 150f;
        private static bool swimPatrolActive;
        /// <summary>
        /// The patrol course the driver follows when swimPatrolActive is set; position and forward
        /// are read from it by path distance, not integrated.
        /// </summary>
        private static OceanPatrolLoop.Course swimPatrolCourse;
        /// <summary>
        /// Offset from the course position at distance 0 to the guide point, so RouteAt can place
        /// bones behind the start on the course rather than on a straight line.
        /// </summary>
        private static Vector3 swimPatrolGuideOffset;
        private static float swimPatrolNextCheck;
        private static bool virtualHasPatrol;
        /// <summary>
        /// Course stored with a virtual marker, already rebased to the distance reached, so a
        /// reloaded body continues the loop where it left off.
        /// </summary>
        private static OceanPatrolLoop.Course virtualPatrolCourse;
        // Set when a surfaced body is unloaded, so it resumes without emerging again.
        private static bool virtualAlreadySurfaced;
        // Kinematic and colliderless endless swim preview without attacks or map pins.
        private static bool swimActive;
        /// <summary>
        /// Seconds of swim since spawn, counted only after the emergence hold; all coast-scan
        /// timers compare against this, not Time.time.
        /// </summary>
        private static float swimElapsed;
        /// <summary>
        /// Total path length travelled by the driver; route points are stamped with it and bone
        /// targets are looked up at swimDistance minus the bone's arc length.
        /// </summary>
        private static float swimDistance;
        /// <summary>
        /// Heading in degrees relative to swimInitialDirection; both meander and avoidance targets
        /// are expressed in this same frame.
        /// </summary>
        private static float swimHeadingOffsetDeg;
        private static bool swimPassedOldLimit;
        private static Vector3 swimOrigin;
        private static Vector3 swimInitialDirection;
        private static Vector3 swimDirection;
        private static int swimLastLogBucket;
        // The coast sensor uses the same open-water corridor depth probe as the deep-sea spawn.
        private const float CoastScanSeconds = 2.50f;
        private const float CoastLookAhead = 320f;
        private const float CoastFirstStep = 20f;
        private const float CoastStep = 30f;
        private const float CoastHalfWidth = 25f;
        private const float CoastMinimumDepth = 16f;
        private const float CoastEnterDistance = 300f;
        private const float CoastDangerDistance = 105f;
        private const float CoastTurnRate = 0.55f;
        private const float CoastEmergencyTurnRate = 1.25f;
        /// <summary>
        /// Every coast timer and target below is measured in swimElapsed seconds and swim-relative
        /// degrees, and ResetCoastNavigation restores all of them.
        /// </summary>
        private static float coastNextScan;
        /// <summary>
        /// Avoidance heading target, relative to swimInitialDirection like swimHeadingOffsetDeg.
        /// </summary>
        private static float coastTargetYaw;
        private static float coastMeanderBaseYaw;
        /// <summary>
        /// swimElapsed at which the current meander cycle began; the meander sine starts
        /// SwimTurnDelay seconds after it.
        /// </summary>
        private static float coastMeanderEpoch;
        private static float coastMinimumMeasuredDepth;
        private static bool coastAvoiding;
        /// <summary>
        /// True while the current avoidance episode was started from forecast data rather than
        /// measured terrain. It lets the forecast path lift avoidance and raise speed freely.
        /// </summary>
        private static bool coastForecastAvoidance;
        /// <summary>
        /// -1 left, +1 right, 0 none. It is kept for a whole avoidance episode so candidates on the
        /// other side are penalised.
        /// </summary>
        private static int coastTurnSide;
        /// <summary>
        /// Consecutive clear scans; three are needed before avoidance ends.
        /// </summary>
        private static int coastClearScans;
        private static float coastLastTargetUpdate;
        private static int coastLastStatusBucket;
        private static bool coastMissingTerrainWarned;
        private static float coastNextMissingTerrainLog;
        private static bool coastFirstOpenWaterLogged;
        /// <summary>
        /// The previous-scan fields let ScanCoast tell a sudden clearance drop from newly loaded
        /// terrain apart from a real approach. ScanUnloadedCoast invalidates them so only fully
        /// known scans are compared.
        /// </summary>
        private static bool coastHasPreviousScan;
        private static Vector3 coastPreviousHead;
        private static Vector3 coastPreviousForward;
        private static float coastPreviousClearance;
        private static float coastPreviousPredictedSpeed;
        /// <summary>
        /// A near hazard seen by only one sample must be seen again within 30 m of this position
        /// before its count reaches 2 and it is treated as confirmed.
        /// </summary>
        private static bool coastPendingDanger;
        private static Vector3 coastPendingPosition;
        private static int coastPendingSeen;
        /// <summary>
        /// Bones SPINE_000 to SPINE_081, head first, all siblings under one parent; route points
        /// are recorded every 0.75 m of driver travel.
        /// </summary>
        private const int TrailSpineCount = 82;
        private const float TrailPointSpacing = 0.75f;
        private const string SwimWaveMarkerName = "JOR_V31_1_SWIM_WAVE";
        private static Transform[] swimSpine;
        private static float[] swimArc;
        /// <summary>
        /// Local pose captured right after an animation sample at setup. Each LateUpdate restores
        /// it before sampling again, so the previous frame's route deformation never feeds into the
        /// new sample.
        /// </summary>
        private static Vector3[] swimOriginalLocalPos;
        private static Quaternion[] swimOriginalLocalRot;
        private static Vector3[] swimSampledWorldPos;
        private static Quaternion[] swimSampledWorldRot;
        private static Animation swimBoneAnimation;
        /// <summary>
        /// The guide point is bone 0's position in driver space at setup; the route records where
        /// this point has been, and CurrentGuidePosition maps it to world space.
        /// </summary>
        private static Vector3 swimGuideLocal;
        private static Vector3 swimGuideOrigin;
        /// <summary>
        /// Arc length from head to last bone; route points older than this plus 20 m are dropped.
        /// </summary>
        private static float swimSpineLength;
        private static bool swimTrailActive;
        private static int swimLastTrailLogBucket;

        /// <summary>
        /// Reports a body that is not fully active yet: a virtual marker in the current world, or a
        /// spawned body still emerging. A normally swimming body returns false here; use
        /// TryGetTrackedPosition for it.
        /// </summary>
        internal static bool TryGetVirtualPosition(out Vector3 position)
        {
            position = Vector3.zero;
            if (virtualPreview && virtualWorld == ZNet.instance)
            {
                position = virtualPosition;
                return true;
            }
            if (previewEmergenceActive && preview != null && session == ZNet.instance)
            {
                position = preview.transform.position;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Unlike TryGetVirtualPosition, this prefers any live preview object whatever its state
        /// and only falls back to the virtual marker. It returns false with Vector3.zero when
        /// neither exists.
        /// </summary>
        internal static bool TryGetTrackedPosition(out Vector3 position)
        {
            position = Vector3.zero;
            if (preview != null)
            {
                position = preview.transform.position;
                return true;
            }

            if (virtualPreview && virtualWorld == ZNet.instance)
            {
                position = virtualPosition;
                return true;
            }

            return false;
        }
        /// <summary>
        /// nearFactor rises from 0 at 300 m clearance to 1 at 105 m or less, blending the requested
        /// rate from 0.55 to 1.25 deg/s. The cap speed*Rad2Deg/105 is the yaw rate of a 105 m
        /// radius circle at that speed. At 3 m/s the cap is 3*57.3/105 ≈ 1.64, so the blend wins.
        /// At 0.75 m/s the cap is ≈ 0.41 and limits every case. A zero speed is raised to 0.01
        /// first.
        /// </summary>
        private static float CoastAdaptiveYawRate(float speed, float clearance)
        {
            float nearFactor = Mathf.Clamp01((CoastEnterDistance - clearance) / (CoastEnterDistance - CoastDangerDistance));
            float requestedRate = Mathf.Lerp(CoastTurnRate, CoastEmergencyTurnRate, nearFactor);
            float turnRadius = Mathf.Max(0.01f, speed) * Mathf.Rad2Deg / CoastDangerDistance;
            return Mathf.Min(requestedRate, turnRadius);
        }
        private static bool TryCoastDepth(Vector3 position, float seaLevel, out float depth) {
            return OceanCourseProbe.TryDepth(position, seaLevel, out depth);
        }
        private static float CoastCorridorClearance(
            Vector3 head,
            Vector3 forward,
            float desiredTurnDeg,
            float yawRateDegPerSecond,
            float expectedSpeed,
            float seaLevel,
            out float shallowestDepth,
            out bool allSamplesKnown)
        {
            return OceanCourseProbe.Clearance(
                head,
                forward,
                desiredTurnDeg,
                yawRateDegPerSecond,
                expectedSpeed,
                seaLevel,
                out shallowestDepth,
                out allSamplesKnown);
        }
        /// <summary>
        /// With route following active the scan starts from the guide point, which is where the
        /// recorded route begins. Otherwise it uses the head bone, or a point 10 m ahead of the
        /// driver if that bone is missing.
        /// </summary>
        private static Vector3 CoastHeadPosition()
        {
            if (swimTrailActive)
            {
                return CurrentGuidePosition();
            }
            return swimHeadBone != null ? swimHeadBone.position : preview.transform.position + swimDirection * 10f;
        }

        // Used while the forward corridor still contains terrain that is not loaded yet:
        // steering and speed follow the route forecast instead of measured depths.
        private static void ScanUnloadedCoast(Vector3 head, float sea, float predictedSpeed, float firstUnknown, float shallowestVerified) {
            // The straight-ahead forecast uses the base turn rate and the scan's predicted speed;
            // its clearance is the baseline that each candidate below must beat.
            OceanCourseProbe.NavigationForecast forecast = OceanCourseProbe.ForecastRoute(
                head,
                swimDirection,
                0f,
                CoastTurnRate,
                predictedSpeed,
                sea);
            // The smaller of the first unloaded sample and the forecast's first unverified
            // distance limits how fast the cruise factor lets the body go.
            float geometricLook = Mathf.Min(firstUnknown, forecast.FirstUnverified);
            coastNearestUnsafe = firstUnknown;
            coastMinimumMeasuredDepth = shallowestVerified;
            // Re-scan sooner when the forecast is not fully passable or unloaded terrain starts
            // within 85 m; Min keeps an earlier scan already scheduled.
            float nextScanSeconds = forecast.FullyPassable && firstUnknown > 85f ? 1.75f : 1.10f;
            coastNextScan = Mathf.Min(coastNextScan, swimElapsed + nextScanSeconds);
            // Only meaningful samples may form the next real-terrain jump/edge assessment.
            coastHasPreviousScan = false;
            coastPendingDanger = false;
            coastPendingSeen = 0;

            // With a passable forecast, a forecast-started avoidance ends after three such scans
            // in a row. A measured avoidance is left for ScanCoast to end.
            if (forecast.FullyPassable) {
                if (coastForecastAvoidance) {
                    if (++coastClearScans >= 3) {
                        coastAvoiding = false;
                        coastForecastAvoidance = false;
                        coastTurnSide = 0;
                        coastMeanderBaseYaw = swimHeadingOffsetDeg;
                        coastMeanderEpoch = swimElapsed;
                        UnityEngine.Debug.Log("[HeadPreview/v31.23 ROUTE] Seed-Umweg erledigt; Maeandern wieder frei (weiter unbestaetigtes Terrain).");
                    }
                }
                float cruiseFactor = OceanCourseProbe.ForecastCruiseFactor(geometricLook, true, false);
                // During measured avoidance the forecast may only lower the speed target, never
                // raise it over what the real scan chose.
                coastDesiredSpeedFactor = coastAvoiding && !coastForecastAvoidance
                    ? Mathf.Min(coastDesiredSpeedFactor, cruiseFactor)
                    : cruiseFactor;
            } else {
                coastClearScans = 0;
                float confirmedDistance = forecast.FirstConfirmedDanger;
                float projectedDistance = forecast.FirstProjectedDanger;
                float actionableDistance = Mathf.Min(confirmedDistance, projectedDistance);
                float bestExistingClearance = forecast.Clearance;
                float selectedAngle = 0f;
                // The yaw rate is worked out from the nearer danger, capped at the 320 m
                // look-ahead; infinite distances fall to 320 and give the base rate.
                float candidateYawRate = CoastAdaptiveYawRate(predictedSpeed, Mathf.Min(CoastLookAhead, actionableDistance));
                foreach (float candidateAngle in CoastCandidateAngles) {
                    if (Mathf.Abs(candidateAngle) < 0.01f) {
                        continue;
                    }
                    OceanCourseProbe.NavigationForecast candidate = OceanCourseProbe.ForecastRoute(
                        head,
                        swimDirection,
                        candidateAngle,
                        candidateYawRate,
                        predictedSpeed,
                        sea);
                    // Candidates with unresolved data or under 90 m forecast clearance are
                    // skipped. A candidate scores its clearance minus 0.16 per degree of turn, and
                    // minus 75 if it leaves the side already chosen. For example, a straight
                    // forecast of 120 m and a 60° candidate with 170 m score 160.4 > 120 + 25, so
                    // it is selected. On the opposite side it scores 85.4 and is not.
                    if (candidate.Unresolved || candidate.Clearance < 90f) {
                        continue;
                    }
                    float candidateScore = candidate.Clearance - Mathf.Abs(candidateAngle) * 0.16f;
                    int candidateSide = candidateAngle > 0f ? 1 : -1;
                    if (coastTurnSide != 0 && candidateSide != coastTurnSide) {
                        candidateScore -= 75f;
                    }
                    if (candidateScore > bestExistingClearance + CoastHalfWidth) {
                        bestExistingClearance = candidateScore;
                        selectedAngle = candidateAngle;
                    }
                }

                // selectedAngle stays 0 when no candidate beat the straight route by the 25 m
                // margin; then steering is left unchanged.
                if (Mathf.Abs(selectedAngle) > 0.01f) {
                    // Only a fresh episode is marked as forecast-based, so a measured avoidance
                    // already under way keeps its stricter handling.
                    bool startsAvoidance = !coastAvoiding;
                    if (startsAvoidance) {
                        coastForecastAvoidance = true;
                    }
                    coastAvoiding = true;
                    coastTurnSide = selectedAngle > 0f ? 1 : -1;
                    Vector3 steeredForward = Quaternion.AngleAxis(selectedAngle, Vector3.up) * swimDirection;
                    float relativeTarget = Vector3.SignedAngle(swimInitialDirection, steeredForward, Vector3.up);
                    // True once the heading has come within 10° of the previous target; only then,
                    // at the start of an episode, or every 9 s when danger is under 70 m is the
                    // target replaced. This stops the target from jumping every scan.
                    bool turnDirectionChanged = Mathf.Abs(Mathf.DeltaAngle(swimHeadingOffsetDeg, coastTargetYaw)) < 10f;
                    if (startsAvoidance || turnDirectionChanged || (actionableDistance < 70f && swimElapsed - coastLastTargetUpdate > 9f)) {
                        coastTargetYaw = relativeTarget;
                        coastLastTargetUpdate = swimElapsed;
                    }
                }

                float cruiseFactor = OceanCourseProbe.ForecastCruiseFactor(geometricLook, false, forecast.Unresolved);
                if (!float.IsInfinity(actionableDistance)) {
                    // Danger bands cap speed: ≤50 m gives 0.25, ≤100 m gives 0.45, ≤170 m gives
                    // 0.65, and farther gives 0.85. Infinity means no danger and skips the cap.
                    float danger = actionableDistance <= 50f ? 0.25f
                        : actionableDistance <= 100f ? 0.45f
                        : actionableDistance <= 170f ? 0.65f
                        : 0.85f;
                    cruiseFactor = Mathf.Min(cruiseFactor, danger);
                }
                // With a bypass chosen and danger over 100 m away, speed is kept at least 0.5 so
                // the body has steerage through the turn.
                if (Mathf.Abs(selectedAngle) > 0.01f && actionableDistance > 100f) {
                    cruiseFactor = Mathf.Max(0.5f, cruiseFactor);
                }
                coastDesiredSpeedFactor = coastAvoiding && !coastForecastAvoidance
                    ? Mathf.Min(coastDesiredSpeedFactor, cruiseFactor)
                    : cruiseFactor;
                // No bypass and either unresolved data or danger within 60 m: creep at 0.25 at
                // most.
                if (Mathf.Abs(selectedAngle) < 0.01f && (forecast.Unresolved || actionableDistance <= 60f)) {
                    coastDesiredSpeedFactor = Mathf.Min(coastDesiredSpeedFactor, 0.25f);
                }
            }

            // The first call after known terrain logs at once; later calls log at most every 12 s.
            // ScanCoast clears the flag after a fully known scan.
            if (!coastMissingTerrainWarned || swimElapsed >= coastNextMissingTerrainLog) {
                coastNextMissingTerrainLog = swimElapsed + 12f;
                UnityEngine.Debug.Log("[HeadPreview/v31.23 ROUTE FORECAST] erstesGeladeloch=" + F(firstUnknown) + "m forecast=" + F(forecast.Clearance)
                    + "m seedSamples=" + forecast.SeedSamples + " loadedSamples=" + forecast.LoadedSamples + " unaufgeklaert=" + forecast.Unresolved + " prognoseFrei=" + forecast.FullyPassable
                    + " echtGefahr=" + (float.IsInfinity(forecast.FirstConfirmedDanger) ? "NEIN" : F(forecast.FirstConfirmedDanger) + "m")
                    + " speedFactor=" + F(coastDesiredSpeedFactor) + " avoidance=" + coastAvoiding);
            }
            coastMissingTerrainWarned = true;
        }

        // Dynamic shallow/land avoidance. Scans the loaded terrain along the predicted
        // swim path every few seconds, picks a side to turn to when the corridor gets
        // short, keeps that side during an avoidance episode, caps the yaw rate by an
        // adaptive turn radius and lowers the speed target near the shore.
        private static void ScanCoast() {
            // Besides the swim checks, ZoneSystem must exist because the sea level comes from it.
            if (!swimActive || preview == null || ZoneSystem.instance == null) {
                return;
            }
            if (swimElapsed < coastNextScan) {
                return;
            }
            coastNextScan = swimElapsed + CoastScanSeconds;
            float sea = ZoneSystem.instance.m_waterLevel;
            Vector3 head = CoastHeadPosition();
            head.y = sea;
            float shallowestDepth;
            bool allSamplesKnown;
            // Speed guess for the corridor probe: 3 m/s times the current factor, never below one
            // route spacing. Factor 1 gives 3; factor 0.2 gives 0.6, raised to 0.75.
            float predictedSpeed = Mathf.Max(TrailPointSpacing, 3f * coastCurrentSpeedFactor);
            OceanCourseProbe.Hazard confirmedHazard;
            float layeredClearance = OceanCourseProbe.ClearanceDetailed(head, swimDirection, 0f, CoastTurnRate, predictedSpeed, sea, out shallowestDepth, out allSamplesKnown, out confirmedHazard);
            // Any unloaded sample in the straight corridor hands the whole decision to the
            // forecast path; nothing below runs on partly known data.
            if (!allSamplesKnown) {
                ScanUnloadedCoast(head, sea, predictedSpeed, layeredClearance, shallowestDepth);
                return;
            }
            coastMissingTerrainWarned = false;

            // A measured hazard within 300 m makes this a measured avoidance, so the forecast path
            // stops treating it as its own.
            if (confirmedHazard.Found && layeredClearance <= CoastEnterDistance) {
                coastForecastAvoidance = false;
            }
            // A drop of more than 55 m in clearance while the head moved less than
            // SwimHeadingAmplitudeDeg (22) since the last scan is a jump. The old corridor is then
            // measured again: if it is now unknown or differs by over 35 m, the drop came from
            // changed terrain.
            bool clearanceJump = coastHasPreviousScan
                && coastPreviousClearance - layeredClearance > 55f
                && Vector3.Distance(head, coastPreviousHead) < SwimHeadingAmplitudeDeg;
            bool terrainChanged = false;
            float oldAnchorClearance = -1f;
            if (clearanceJump) {
                float oldAnchorDepth;
                bool oldAnchorKnown;
                oldAnchorClearance = CoastCorridorClearance(
                    coastPreviousHead,
                    coastPreviousForward,
                    0f,
                    CoastTurnRate,
                    coastPreviousPredictedSpeed,
                    sea,
                    out oldAnchorDepth,
                    out oldAnchorKnown);
                terrainChanged = !oldAnchorKnown || Mathf.Abs(oldAnchorClearance - coastPreviousClearance) > 35f;
            }

            // Without a hazard within 300 m these keep their defaults, 0 nearby samples and a
            // 10000 spread, and count as no extended hazard.
            int hazardNear = 0;
            int hazardSecondary = 0;
            float hazardSpread = 10000f;
            if (confirmedHazard.Found && layeredClearance < CoastEnterDistance) {
                OceanCourseProbe.CheckHazardNeighborhood(
                    confirmedHazard.Position,
                    swimDirection,
                    sea,
                    out hazardNear,
                    out hazardSecondary,
                    out hazardSpread);
            }
            // Three or more unsafe samples around the hazard make it extended and act on it at
            // once. A hazard within 105 m without that support is a single sample and needs a
            // second sighting.
            bool extendedHazard = confirmedHazard.Found && hazardNear >= 3;
            bool singleSample = confirmedHazard.Found
                && layeredClearance <= CoastDangerDistance
                && !extendedHazard
                && (terrainChanged || hazardNear < 3 || hazardSecondary < 9);
            if (singleSample) {
                // The same spot (within 30 m) raises the count. A different spot restarts counting
                // at 1.
                if (coastPendingDanger && Vector3.Distance(coastPendingPosition, confirmedHazard.Position) <= 30f) {
                    coastPendingSeen++;
                } else {
                    coastPendingDanger = true;
                    coastPendingPosition = confirmedHazard.Position;
                    coastPendingSeen = 1;
                }
                if (coastPendingSeen < 2) {
                    // The second pass prevents a one-off probe value from
                    // repeatedly putting the body into avoidance.
                    coastNextScan = Mathf.Min(coastNextScan, swimElapsed + 0.7f);
                }
            } else {
                coastPendingDanger = false;
                coastPendingSeen = 0;
            }
            // While waiting, the scan still plans a bypass but later keeps speed at or above 0.55
            // when there is room, instead of braking hard.
            bool waitingForConfirmation = singleSample && coastPendingSeen < 2;
            // Logs on a jump, while waiting for a second sighting, or for a hazard within 105 m
            // once per 10-second bucket of swimElapsed.
            if (clearanceJump || waitingForConfirmation || (confirmedHazard.Found && layeredClearance <= CoastDangerDistance && Mathf.FloorToInt(swimElapsed / 10f) != coastLastDiagnosticBucket)) {
                coastLastDiagnosticBucket = Mathf.FloorToInt(swimElapsed / 10f);
                UnityEngine.Debug.Log("[HeadPreview/v3.1.9.1 COAST SENSOR] t=" + F(swimElapsed)
                    + "s runway=" + F(layeredClearance)
                    + "m previous=" + (coastHasPreviousScan ? F(coastPreviousClearance) : "n/a")
                    + "m jump=" + clearanceJump
                    + " oldAnchorNow=" + F(oldAnchorClearance)
                    + "m terrainChanged=" + terrainChanged
                    + " hazard=" + (confirmedHazard.Found ? confirmedHazard.Position.ToString("F1") : "NONE")
                    + " lane=" + confirmedHazard.Lane
                    + " depth=" + F(confirmedHazard.Depth)
                    + "m nearbyUnsafe=" + hazardNear + "/" + hazardSecondary
                    + " pending=" + waitingForConfirmation
                    + " confirmed=" + extendedHazard
                    + " repeat=" + coastPendingSeen
                    + " heading=" + swimDirection.ToString("F2")
                    + " speedNow=" + F(predictedSpeed)
                    + " speedBefore=" + F(coastPreviousPredictedSpeed));
            }
            // These are stored only here, after a fully known scan, so the next scan's jump test
            // compares like with like.
            coastHasPreviousScan = true;
            coastPreviousHead = head;
            coastPreviousForward = swimDirection;
            coastPreviousClearance = layeredClearance;
            coastPreviousPredictedSpeed = predictedSpeed;

            float clearance = layeredClearance;
            coastNearestUnsafe = clearance;
            coastMinimumMeasuredDepth = shallowestDepth;
            if (!coastFirstOpenWaterLogged) {
                coastFirstOpenWaterLogged = true;
                UnityEngine.Debug.Log("[HeadPreview/v3.1.9.1 COAST] FIRST SCAN: runway=" + F(Mathf.Min(CoastLookAhead, clearance)) + "m "
                    + (clearance > CoastEnterDistance ? "OPEN WATER - normaler Geradeausstart" : "KUERZERER KORRIDOR - vorsichtig ausweichen")
                    + "; derselbe Fahrkorridor-Sensor wie beim Tiefsee-Spawn.");
            }
            // More than 300 m of clear runway means full speed. Three such scans in a row (about
            // 7.5 s at one scan every 2.5 s) end avoidance.
            if (clearance > CoastEnterDistance) {
                coastDesiredSpeedFactor = 1f;
                if (coastAvoiding) {
                    if (++coastClearScans >= 3) {
                        // Resume meandering from the current heading, without an angle jump.
                        coastAvoiding = false;
                        coastForecastAvoidance = false;
                        coastTurnSide = 0;
                        coastMeanderBaseYaw = swimHeadingOffsetDeg;
                        coastMeanderEpoch = swimElapsed;
                        coastDesiredSpeedFactor = 1f;
                        UnityEngine.Debug.Log("[HeadPreview/v3.1.5 COAST] CLEAR: weiter im Tiefwasser; normales Maeandern setzt "
                            + "sanft bei yaw=" + F(coastMeanderBaseYaw) + "deg fort.");
                    }
                }
                return;
            }
            // From here clearance is at most 300 m, so a bypass is chosen. Each candidate scores
            // its clearance, plus 0.15 per metre of its shallowest depth up to 50 m (at most
            // +7.5), minus 0.18 per degree of turn. Switching side costs 165, or 80 when under 40
            // m, and staying on the side gains 12. Straight at 90 m with 20 m depth scores 93; a
            // 60° turn with 200 m and 40 m depth scores 195.2 and wins.
            coastClearScans = 0;
            float candidateYawRate = CoastAdaptiveYawRate(predictedSpeed, clearance);
            float bestClearance = float.NegativeInfinity;
            float bestAngle = 0f;
            float bestPlannedClearance = clearance;
            float bestMinDepth = coastMinimumMeasuredDepth;
            for (int i = 0; i < CoastCandidateAngles.Length; i++) {
                float angle = CoastCandidateAngles[i];
                float candidateMinDepth;
                bool candidateKnown;
                float candidate = CoastCorridorClearance(
                    head,
                    swimDirection,
                    angle,
                    candidateYawRate,
                    predictedSpeed,
                    sea,
                    out candidateMinDepth,
                    out candidateKnown);
                if (!candidateKnown) {
                    continue;
                }
                int candidateSide = angle > 0f ? 1 : (angle < 0f ? -1 : 0);
                float candidateScore = candidate
                    + Mathf.Min(50f, Mathf.Max(0f, candidateMinDepth)) * 0.15f
                    - Mathf.Abs(angle) * 0.18f;
                if (coastTurnSide != 0 && candidateSide != 0 && candidateSide != coastTurnSide) {
                    candidateScore -= clearance < 40f ? 80f : 165f;
                }
                if (coastTurnSide != 0 && candidateSide == coastTurnSide) {
                    candidateScore += 12f;
                }
                if (candidateScore > bestClearance) {
                    bestClearance = candidateScore;
                    bestAngle = angle;
                    bestPlannedClearance = candidate;
                    bestMinDepth = candidateMinDepth;
                }
            }
            // No candidate had fully known samples. Speed becomes 0.55 (the CoastTurnRate value)
            // when waiting for a second sighting with more than 20 m left, otherwise at most 0.2.
            // Steering is unchanged.
            if (float.IsNegativeInfinity(bestClearance)) {
                // Cautious mode: creeping is safer than committing to a blind route.
                coastDesiredSpeedFactor = waitingForConfirmation && clearance > CoastFirstStep
                    ? CoastTurnRate
                    : Mathf.Min(coastDesiredSpeedFactor, 0.2f);
                UnityEngine.Debug.LogWarning("[HeadPreview/v3.1.5 COAST] Keine gueltige Ausweichroute im 320m-Korridor, Geschwindigkeit vorsichtig reduziert.");
                return;
            }
            // If straight ahead still scored best, a full 85° bypass is forced. An ongoing episode
            // keeps its side; otherwise two probes ahead to the left and right pick the deeper
            // one, left on a tie, or the only one known. Clearance 100 gives a lateral offset of
            // max(110, 70) = 110 and a forward reach of min(320, 140) = 140.
            if (Mathf.Abs(bestAngle) < 0.01f) {
                // Cross(up, direction) points to the right of travel, so the negative offset
                // probes the left side, which -85° turns toward.
                Vector3 lateral = Vector3.Cross(Vector3.up, swimDirection).normalized;
                float lateralOffset = Mathf.Max(110f, clearance * 0.7f);
                float forward = Mathf.Min(CoastLookAhead, clearance + 40f);
                float landwardDepth;
                bool landwardKnown = TryCoastDepth(head + lateral * -lateralOffset + swimDirection * forward, sea, out landwardDepth);
                float seaMinDepth;
                bool seaKnown = TryCoastDepth(head + lateral * lateralOffset + swimDirection * forward, sea, out seaMinDepth);
                if (coastTurnSide != 0) {
                    bestAngle = 85f * coastTurnSide;
                } else if (landwardKnown && seaKnown) {
                    bestAngle = landwardDepth >= seaMinDepth ? -85f : 85f;
                } else {
                    bestAngle = landwardKnown ? -85f : 85f;
                }
                float resolvedMinDepth;
                bool resolvedKnown;
                // Recompute the chosen lateral bypass from the actual corridor
                // geometry, not merely from a side probe.
                float resolvedClearance = CoastCorridorClearance(
                    head,
                    swimDirection,
                    bestAngle,
                    candidateYawRate,
                    predictedSpeed,
                    sea,
                    out resolvedMinDepth,
                    out resolvedKnown);
                if (resolvedKnown) {
                    bestPlannedClearance = resolvedClearance;
                    bestMinDepth = resolvedMinDepth;
                }
            }
            // Any bypass from a full scan makes this a measured avoidance, clearing the forecast
            // flag.
            bool startsAvoidance = !coastAvoiding;
            coastAvoiding = true;
            coastForecastAvoidance = false;
            if (bestAngle != 0f) {
                coastTurnSide = bestAngle > 0f ? 1 : -1;
            }
            // The selected bypass is converted into a yaw target relative to the initial heading.
            Vector3 selectedHeading = Quaternion.AngleAxis(bestAngle, Vector3.up) * swimDirection;
            float newTarget = Vector3.SignedAngle(swimInitialDirection, selectedHeading, Vector3.up);
            bool turnDirectionChanged = Mathf.Abs(Mathf.DeltaAngle(swimHeadingOffsetDeg, coastTargetYaw)) < 10f;
            if (startsAvoidance || turnDirectionChanged || (clearance <= 40f && swimElapsed - coastLastTargetUpdate >= 10f)) {
                coastTargetYaw = newTarget;
                coastLastTargetUpdate = swimElapsed;
            }
            // Speed is 0.2 at or below 20 m of planned clearance and rises linearly to 1 at 300 m.
            // For example, 160 m gives (160 − 20) / 280 = 0.5.
            if (bestPlannedClearance <= CoastFirstStep) {
                coastDesiredSpeedFactor = 0.2f;
            } else if (bestPlannedClearance < CoastEnterDistance) {
                coastDesiredSpeedFactor = Mathf.Clamp((bestPlannedClearance - CoastFirstStep) / (CoastEnterDistance - CoastFirstStep), 0.2f, 1f);
            } else {
                coastDesiredSpeedFactor = 1f;
            }
            // A hazard seen only once keeps at least 0.55 while more than 20 m remain, or at most
            // 0.2 when closer.
            if (waitingForConfirmation) {
                if (clearance > CoastFirstStep) {
                    coastDesiredSpeedFactor = Mathf.Max(CoastTurnRate, coastDesiredSpeedFactor);
                } else {
                    coastDesiredSpeedFactor = Mathf.Min(0.2f, coastDesiredSpeedFactor);
                }
            }
            // Logs at the start of an episode, once per 15 s bucket, or whenever the planned
            // clearance is under 105 m.
            if (startsAvoidance || swimElapsed - coastLastStatusBucket * SwimTurnDelay >= SwimTurnDelay || bestPlannedClearance < CoastDangerDistance) {
                coastLastStatusBucket = Mathf.FloorToInt(swimElapsed / SwimTurnDelay);
                UnityEngine.Debug.Log("[HeadPreview/v3.1.9.1 COAST] " + (startsAvoidance ? "AVOID START" : "AVOID")
                    + " t=" + F(swimElapsed) + "s"
                    + " straightClear=" + F(clearance)
                    + "m plannedClear=" + F(bestPlannedClearance)
                    + "m turn=" + F(bestAngle)
                    + "deg targetYaw=" + F(coastTargetYaw)
                    + "deg minDepth=" + F(bestMinDepth)
                    + "m speedFactor=" + F(coastDesiredSpeedFactor)
                    + " yawRate=" + F(CoastAdaptiveYawRate(predictedSpeed, clearance))
                    + " provisional=" + waitingForConfirmation
                    + " sample=3x25m-lanes, 320m ahead.");
            }
        }
        /// <summary>
        /// Called on every spawn and by Clear. The defaults (clearance 350 and speed 3 for the
        /// previous scan, a -1 log bucket) mean the first scan is treated as open water with no
        /// history to compare.
        /// </summary>
        private static void ResetCoastNavigation() {
            coastNextScan = 0f;
            coastTargetYaw = 0f;
            coastMeanderBaseYaw = 0f;
            coastMeanderEpoch = 0f;
            coastDesiredSpeedFactor = 1f;
            coastCurrentSpeedFactor = 1f;
            coastNearestUnsafe = 350f;
            coastMinimumMeasuredDepth = 0f;
            coastAvoiding = false;
            coastForecastAvoidance = false;
            coastTurnSide = 0;
            coastClearScans = 0;
            coastLastTargetUpdate = 0f;
            coastLastStatusBucket = 0;
            coastMissingTerrainWarned = false;
            coastNextMissingTerrainLog = 0f;
            coastFirstOpenWaterLogged = false;
            coastHasPreviousScan = false;
            coastPreviousHead = Vector3.zero;
            coastPreviousForward = Vector3.zero;
            coastPreviousClearance = 350f;
            coastPreviousPredictedSpeed = 3f;
            coastPendingDanger = false;
            coastPendingPosition = Vector3.zero;
            coastPendingSeen = 0;
            coastLastDiagnosticBucket = -1;
        }
        /// <summary>
        /// Invariant culture keeps a dot as the decimal mark in every log, whatever the game's
        /// locale.
        /// </summary>
        private static string F(float value) {
            return value.ToString("F2", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Searches the whole hierarchy, including inactive objects and the root itself, and
        /// returns the first exact name match or null. Each call walks every transform again.
        /// </summary>
        private static Transform FindRigBone(Transform root, string name) {
            if (root == null) {
                return null;
            }
            Transform[] bones = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < bones.Length; i++) {
                if (bones[i].name == name) {
                    return bones[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Horizontal unit vector from the rear bone to the head bone; zero when either bone is
        /// missing or they coincide within 0.01 m.
        /// </summary>
        private static Vector3 CurrentHeadForward() {
            if (swimHeadBone == null || swimRearBone == null) {
                return Vector3.zero;
            }
            Vector3 headFromBody = swimHeadBone.position - swimRearBone.position;
            headFromBody.y = 0f;
            return headFromBody.sqrMagnitude > 0.0001f ? headFromBody.normalized : Vector3.zero;
        }

        /// <summary>
        /// Bones are looked up again on every call, so the fields match the rig just instantiated.
        /// SPINE_024 is used when SPINE_010 is absent.
        /// </summary>
        private static void AlignVisibleRig(Vector3 travelDirection, float seaY) {
            if (swimAlignmentRoot == null || swimVisualRoot == null) {
                return;
            }
            swimHeadBone = FindRigBone(swimVisualRoot, "SPINE_000");
            swimRearBone = FindRigBone(swimVisualRoot, "SPINE_010");
            if (swimRearBone == null) {
                swimRearBone = FindRigBone(swimVisualRoot, "SPINE_024");
            }
            Vector3 before = CurrentHeadForward();
            // A non-zero result is a unit vector, so under 0.5 can only mean zero: no usable
            // bones, and the model is left as instantiated.
            if (before.sqrMagnitude < 0.5f) {
                UnityEngine.Debug.LogWarning("[HeadPreview/v3.1 AXIS] Keine verwertbaren SPINE_000/010/024-Knochen im Bundle. Modell bleibt ungedreht; bitte dieses Log schicken.");
                return;
            }
            // Rotate only the visual model around its own visible head. The driver/patrol origin,
            // direction and destination are untouched by this correction.
            Vector3 headBefore = swimHeadBone.position;
            // Rotating the alignment root turns about its own pivot and moves the head. Adding
            // back the head's displacement makes the turn effectively happen about the head.
            float yawDelta = Vector3.SignedAngle(before, travelDirection, Vector3.up);
            swimAlignmentRoot.rotation = Quaternion.AngleAxis(yawDelta, Vector3.up) * swimAlignmentRoot.rotation;
            swimAlignmentRoot.position += headBefore - swimHeadBone.position;
            // Lift the head to just below the sea surface; the kinematic driver stays fixed.
            swimAlignmentRoot.position += Vector3.up * ((seaY - 1.2f) - swimHeadBone.position.y);
            float dotAfterCorrection = Vector3.Dot(CurrentHeadForward(), travelDirection);
            UnityEngine.Debug.Log("[HeadPreview/v3.1 AXIS] autoYaw=" + F(yawDelta) + "deg preDot=" + F(Vector3.Dot(before, travelDirection))
                + " postDot=" + F(dotAfterCorrection) + " seaY=" + F(seaY)
                + " head=" + swimHeadBone.position.ToString("F1") + " travel=" + travelDirection.ToString("F2")
                + " (Driver bleibt unveraendert)");
        }

        /// <summary>
        /// The route state is cleared first, so any early return leaves route following off, which
        /// SpawnAt then rejects. Every check must pass before the fields are assigned together at
        /// the end.
        /// </summary>
        private static void SetupRouteFollowing(bool hasDriveMarker, bool hasWaveMarker) {
            swimTrailActive = false;
            swimRoute.Clear();
            swimSpine = null;
            swimArc = null;
            swimOriginalLocalPos = null;
            swimOriginalLocalRot = null;
            swimSampledWorldPos = null;
            swimSampledWorldRot = null;
            swimBoneAnimation = null;
            swimSpineLength = 0f;
            swimLastTrailLogBucket = 0;
            if (!hasDriveMarker || !hasWaveMarker) {
                UnityEngine.Debug.LogWarning("[HeadPreview/v3.1.3] TRAIL deaktiviert: v31.1-Bundle-Marker fehlen. F3 schwimmt weiter wie v31.2; bitte neues v31.1-Bundle installieren.");
                return;
            }
            if (preview == null || swimVisualRoot == null || swimHeadBone == null) {
                return;
            }
            swimBoneAnimation = swimVisualRoot.GetComponentInChildren<Animation>(true);
            if (swimBoneAnimation == null) {
                UnityEngine.Debug.LogWarning("[HeadPreview/v3.1.3] TRAIL deaktiviert: 82-Knochen-Swim-Animation fehlt.");
                return;
            }
            Transform[] bones = new Transform[TrailSpineCount];
            float[] arc = new float[TrailSpineCount];
            for (int i = 0; i < bones.Length; i++) {
                string name = "SPINE_" + i.ToString("D3");
                bones[i] = FindRigBone(swimVisualRoot, name);
                if (bones[i] == null) {
                    UnityEngine.Debug.LogWarning("[HeadPreview/v3.1.3] TRAIL deaktiviert: " + name + " fehlt.");
                    return;
                }
                // All spine bones must share one parent so that setting one bone's world pose in
                // LateUpdate does not drag its neighbours.
                if (i > 0 && bones[i].parent != bones[0].parent) {
                    UnityEngine.Debug.LogWarning("[HeadPreview/v3.1.3] TRAIL deaktiviert: SPINE-Bones sind nicht unabhaengig unter demselben Parent.");
                    return;
                }
            }
            // Sampling first puts the bones in the animated pose, so the saved rest pose and the
            // arc lengths come from what the animation produces.
            swimBoneAnimation.Sample();
            Vector3[] workingOriginalPositions = new Vector3[TrailSpineCount];
            Quaternion[] workingOriginalRotations = new Quaternion[TrailSpineCount];
            for (int i = 0; i < bones.Length; i++) {
                workingOriginalPositions[i] = bones[i].localPosition;
                workingOriginalRotations[i] = bones[i].localRotation;
                if (i > 0) {
                    // Arc lengths accumulate world distances between neighbours; each step must
                    // add more than 0.01 m, so the array strictly increases and RouteAt lookups
                    // stay ordered.
                    arc[i] = arc[i - 1] + Vector3.Distance(bones[i - 1].position, bones[i].position);
                    if (arc[i] <= arc[i - 1] + 0.01f) {
                        UnityEngine.Debug.LogWarning("[HeadPreview/v3.1.3] TRAIL deaktiviert: Spine-Bone-Abstand ungueltig.");
                        return;
                    }
                }
            }
            // The last bone's arc, the body length, must lie between 300 m (the CoastEnterDistance
            // value) and 520 m.
            if (arc[81] < CoastEnterDistance || arc[81] > 520f) {
                UnityEngine.Debug.LogWarning("[HeadPreview/v3.1.3] TRAIL deaktiviert: ungewoehnliche Wirbelsaeulenlaenge=" + F(arc[81]) + "m.");
                return;
            }
            swimSpine = bones;
            swimArc = arc;
            swimOriginalLocalPos = workingOriginalPositions;
            swimOriginalLocalRot = workingOriginalRotations;
            swimSampledWorldPos = new Vector3[bones.Length];
            swimSampledWorldRot = new Quaternion[bones.Length];
            swimSpineLength = arc[81];
            // The guide is bone 0 expressed in driver space; transforming it back gives its world
            // position at distance 0.
            swimGuideLocal = preview.transform.InverseTransformPoint(bones[0].position);
            swimGuideOrigin = preview.transform.TransformPoint(swimGuideLocal);
            if (swimPatrolActive) {
                // For a patrol, the guide's offset from the course start is kept so bones behind
                // the start can be placed on the course, rotated with its tangent.
                swimPatrolGuideOffset = swimGuideOrigin - swimPatrolCourse.Position(0f);
            }
            // The current driver/patrol course is the first, accurate tangent.
            swimRoute.Add(new RoutePoint(0f, swimGuideOrigin, swimInitialDirection));
            swimTrailActive = true;
            // The added component is what runs the LateUpdate deformation, so it goes on only
            // after all route fields are valid.
            preview.AddComponent<HeadScalePreviewRouteFollower>();
            UnityEngine.Debug.Log("[HeadPreview/v3.1.3] TRAIL START: 82 independent bones; length="
                + F(swimSpineLength) + "m; samples every " + F(TrailPointSpacing) + "m; wave=12s unchanged; guide=" + swimGuideOrigin.ToString("F1")
                + "; LateUpdate deformation ON.");
        }

        private static Vector3 CurrentGuidePosition() {
            return preview.transform.TransformPoint(swimGuideLocal);
        }

        /// <summary>
        /// Appends a point each time the driver has gone at least 0.75 m past the last one, stamped
        /// with swimDistance, the guide position and the heading.
        /// </summary>
        private static void RecordRoutePoint() {
            if (!swimTrailActive || preview == null || swimRoute.Count == 0) {
                return;
            }
            RoutePoint last = swimRoute[swimRoute.Count - 1];
            if (swimDistance - last.Distance >= TrailPointSpacing) {
                swimRoute.Add(new RoutePoint(swimDistance, CurrentGuidePosition(), swimDirection));
            }
            // Keep the complete current body but do not retain the whole history.
            float tailDistance = swimDistance - swimSpineLength - CoastFirstStep;
            if (tailDistance > 0f && swimRoute.Count > 3) {
                int removeCount = 0;
                while (removeCount + 1 < swimRoute.Count && swimRoute[removeCount + 1].Distance < tailDistance) {
                    removeCount++;
                }
                if (removeCount > 0) {
                    swimRoute.RemoveRange(0, removeCount);
                }
            }
        }

        /// <summary>
        /// Returns the route point and horizontal tangent at a path distance. Zero or less means
        /// behind the start: it lies on the patrol course, or on the straight line back from the
        /// guide origin. Past swimDistance it returns the live guide.
        /// </summary>
        private static void RouteAt(float distance, out Vector3 point, out Vector3 direction) {
            if (distance <= 0f) {
                if (swimPatrolActive) {
                    direction = swimPatrolCourse.Forward(distance);
                    point = swimPatrolCourse.Position(distance)
                        + Quaternion.FromToRotation(swimInitialDirection, direction) * swimPatrolGuideOffset;
                } else {
                    point = swimGuideOrigin + swimInitialDirection * distance;
                    direction = swimInitialDirection;
                }
                return;
            }
            Vector3 current = CurrentGuidePosition();
            if (distance >= swimDistance) {
                point = current;
                direction = swimDirection;
                return;
            }
            RoutePoint first = swimRoute[0];
            // Between distance 0 and the oldest kept point, the line is extended back along that
            // point's tangent.
            if (distance <= first.Distance) {
                point = first.Position + first.Forward * (distance - first.Distance);
                direction = first.Forward;
                return;
            }
            int lower;
            int upper;
            RoutePoint rearPoint;
            RoutePoint frontPoint;
            int last = swimRoute.Count - 1;
            RoutePoint endpoint = swimRoute[last];
            // Beyond the newest recorded point, the stretch up to the live guide is interpolated,
            // with the guide acting as a temporary front point.
            if (distance >= endpoint.Distance) {
                lower = last;
                upper = last;
                rearPoint = endpoint;
                frontPoint = new RoutePoint(swimDistance, current, swimDirection);
            } else {
                lower = 0;
                upper = last;
                // Binary search keeps LateUpdate cheap.
                while (lower + 1 < upper) {
                    int middle = (lower + upper) / 2;
                    if (swimRoute[middle].Distance <= distance) {
                        lower = middle;
                    } else {
                        upper = middle;
                    }
                }
                rearPoint = swimRoute[lower];
                frontPoint = swimRoute[upper];
            }
            float fraction = Mathf.Clamp01((distance - rearPoint.Distance) / Mathf.Max(0.0001f, frontPoint.Distance - rearPoint.Distance));
            point = Vector3.LerpUnclamped(rearPoint.Position, frontPoint.Position, fraction);
            // Interpolated tangents are flattened and normalised; a near-zero blend of opposite
            // tangents falls back to the current heading.
            direction = Vector3.LerpUnclamped(rearPoint.Forward, frontPoint.Forward, fraction);
            direction.y = 0f;
            direction = direction.sqrMagnitude > 0.001f ? direction.normalized : swimDirection;
        }

        // Runs after Unity Animation has sampled each bone, but before the renderer mesh uses them.
        internal static void ApplyRouteInLateUpdate() {
            // Also requires swimActive, so nothing is re-posed once Clear has run or before
            // SpawnAt has finished.
            if (!swimTrailActive || !swimActive || preview == null || swimSpine == null || swimBoneAnimation == null) {
                return;
            }
            // Restore the original local pose, then sample the swim animation on top of it.
            for (int i = 0; i < swimSpine.Length; i++) {
                swimSpine[i].localPosition = swimOriginalLocalPos[i];
                swimSpine[i].localRotation = swimOriginalLocalRot[i];
            }
            swimBoneAnimation.Sample();
            for (int i = 0; i < swimSpine.Length; i++) {
                swimSampledWorldPos[i] = swimSpine[i].position;
                swimSampledWorldRot[i] = swimSpine[i].rotation;
            }
            // The sampled head position is the anchor. Each bone keeps its animated sideways and
            // vertical offset from a straight body and is moved to where the route was arc metres
            // ago. For bone 0, arc is 0, the target equals the guide and delta is 0, so the head
            // stays where the animation put it.
            Vector3 head = swimSampledWorldPos[0];
            Vector3 guide = CurrentGuidePosition();
            float maxBend = 0f;
            float tailYawDelta = 0f;
            for (int i = 0; i < swimSpine.Length; i++) {
                Transform bone = swimSpine[i];
                Vector3 sampled = swimSampledWorldPos[i];
                Quaternion sampledRotation = swimSampledWorldRot[i];
                float arc = swimArc[i];
                Vector3 target;
                Vector3 targetForward;
                RouteAt(swimDistance - arc, out target, out targetForward);
                // Sampled offset of this bone from its straight-line rest position behind the head.
                Vector3 bodyOffset = sampled - (head - swimDirection * arc);
                float delta = Vector3.SignedAngle(swimDirection, targetForward, Vector3.up);
                Quaternion yawTransport = Quaternion.AngleAxis(delta, Vector3.up);
                // The offset is turned by the yaw between the current heading and the route
                // tangent at that bone, so the swim wave follows the curve; the rotation gets the
                // same turn.
                bone.position = head + (target - guide) + yawTransport * bodyOffset;
                bone.rotation = yawTransport * sampledRotation;
                // During emergence each bone is lowered by the remaining depth. It starts rising
                // after a lag proportional to its arc: the bone halfway along waits 4 s, rises
                // from second 4 to second 11, and the last bone finishes at 15 s.
                if (previewEmergenceActive) {
                    float lag = arc / Mathf.Max(1f, swimSpineLength) * EmergenceTailDelaySeconds;
                    float localT = Mathf.Clamp01((Time.time - previewEmergenceStart - lag) / EmergenceHeadRiseSeconds);
                    float eased = Mathf.SmoothStep(0f, 1f, localT);
                    bone.position -= Vector3.up * (EmergenceDepth * (1f - eased));
                }
                // Bend is how far the route target lies from a straight body behind the guide;
                // only its maximum is logged, every 5 s.
                float bend = Vector3.Distance(target, guide - swimDirection * arc);
                maxBend = Mathf.Max(maxBend, bend);
                if (i == swimSpine.Length - 1) {
                    tailYawDelta = delta;
                }
            }
            int bucket = Mathf.FloorToInt(swimElapsed / 5f);
            if (bucket > swimLastTrailLogBucket) {
                swimLastTrailLogBucket = bucket;
                UnityEngine.Debug.Log("[HeadPreview/v3.1.3] TRAIL t=" + F(swimElapsed) + "s bones=82"
                    + " routePoints=" + swimRoute.Count + " bodyLength=" + F(swimSpineLength)
                    + "m maxBend=" + F(maxBend) + "m tailYawLag=" + F(tailYawDelta)
                    + "deg; lastBone=" + swimSpine[81].position.ToString("F1"));
            }
        }
        /// <summary>
        /// Eased start: for the first 6 s distance is 3·s²/12, for example 1 m after 2 s and 9 m
        /// after 6 s. Afterwards it is 3·(s − 3), which also gives 9 m at 6 s and 21 m at 10 s, so
        /// speed reaches 3 m/s without a jump. Negative times count as 0.
        /// </summary>
        private static float SwimDistanceAt(float seconds) {
            seconds = Mathf.Max(0f, seconds);
            if (seconds < SwimCruiseSpeed * 2f) {
                return SwimCruiseSpeed * seconds * seconds / (SwimCruiseSpeed * 4f);
            }
            return SwimCruiseSpeed * (seconds - SwimCruiseSpeed);
        }
        /// <summary>
        /// Patrol motion has no coast scan. Every 2 s the loaded terrain along the next 200 m of
        /// course is checked, and the speed factor is set to 0 within 50 m, 0.2 within 110 m, 0.65
        /// otherwise, or 1 with no danger. A factor of 0 halts the body until the next check.
        /// </summary>
        private static void UpdatePatrolMotion(float dt) {
            float previousElapsed = swimElapsed;
            swimElapsed += dt;
            if (Time.time >= swimPatrolNextCheck) {
                swimPatrolNextCheck = Time.time + 2f;
                float seaLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : swimPatrolCourse.Center.y;
                float revealedDanger = OceanPatrolLoop.FirstConfirmedDanger(swimPatrolCourse, swimDistance, 200f, seaLevel);
                if (float.IsInfinity(revealedDanger)) {
                    swimPatrolSpeedFactor = 1f;
                } else {
                    swimPatrolSpeedFactor = revealedDanger <= 50f ? 0f
                        : revealedDanger <= 110f ? 0.2f : 0.65f;
                    UnityEngine.Debug.LogWarning("[HeadPreview/v31.24 LOOP] Echte geladene Untiefe " + revealedDanger.ToString("F0")
                        + "m voraus. Kreisfahrt vorsichtig gebremst; keine Seed-False-Positive.");
                }
            }
            float oldEased = Mathf.Max(0f, SwimDistanceAt(previousElapsed));
            // Advance is the eased distance gained this frame times the speed factor; position and
            // heading are then read from the course at the new path distance, so nothing drifts.
            float advance = Mathf.Max(0f, SwimDistanceAt(swimElapsed) - oldEased) * swimPatrolSpeedFactor;
            swimDistance += advance;
            swimDirection = swimPatrolCourse.Forward(swimDistance);
            preview.transform.position = swimPatrolCourse.Position(swimDistance);
            preview.transform.rotation = Quaternion.LookRotation(swimDirection, Vector3.up);
            swimHeadingOffsetDeg = Vector3.SignedAngle(swimInitialDirection, swimDirection, Vector3.up);
            // Coast avoidance state is forced clear so the free-swim steering and yaw limits do
            // not carry stale values while on the loop.
            coastAvoiding = false;
            coastNearestUnsafe = 350f;
            coastCurrentSpeedFactor = swimPatrolSpeedFactor;
            RecordRoutePoint();
            if (!swimPassedOldLimit && swimDistance >= SwimOldLimitMarker) {
                swimPassedOldLimit = true;
                UnityEngine.Debug.Log("[HeadPreview/v31.24 LOOP] 150m geschafft. Rundkurs aktiv, Radius=" + swimPatrolCourse.Radius.ToString("F0") + "m.");
            }
            int bucket = Mathf.FloorToInt(swimElapsed / 5f);
            if (bucket > swimLastLogBucket) {
                swimLastLogBucket = bucket;
                UnityEngine.Debug.Log("[HeadPreview/v31.24 LOOP] SWIM t=" + F(swimElapsed) + "s path=" + F(swimDistance)
                    + "m radius=" + F(swimPatrolCourse.Radius) + "m speedFactor=" + F(swimPatrolSpeedFactor)
                    + " pos=" + preview.transform.position.ToString("F1") + " dir=" + swimDirection.ToString("F2")
                    + " body=" + (swimTrailActive ? "ROUTE" : "LEGACY") + " round=" + F(swimDistance / (2f * Mathf.PI * swimPatrolCourse.Radius)));
            }
        }
        /// <summary>
        /// Order matters: the emergence hold, then the patrol branch, then for free swimming a
        /// coast scan before the speed and heading are worked out, so a new target applies in the
        /// same frame.
        /// </summary>
        private static void UpdateSwimMotion() {
            if (!swimActive || preview == null) {
                return;
            }
            // No motion happens during the 15 s emergence hold. After it the emergence ends, the
            // model is reset to its rest height, and the spawn is reported as created.
            if (previewEmergenceActive) {
                if (!swimTrailActive && swimAlignmentRoot != null) {
                    // The complete model moves together for a smooth emergence. This is purely
                    // visual and does not touch the driver route or patrol anchor.
                    float t = Mathf.Clamp01((Time.time - previewEmergenceStart) / EmergenceHeadRiseSeconds);
                    float eased = Mathf.SmoothStep(0f, 1f, t);
                    swimAlignmentRoot.localPosition = swimAlignmentRestLocalPosition + Vector3.down * (EmergenceDepth * (1f - eased));
                }
                if (Time.time - previewEmergenceStart < SwimTurnDelay) {
                    return;
                }
                previewEmergenceActive = false;
                if (!swimTrailActive && swimAlignmentRoot != null) {
                    swimAlignmentRoot.localPosition = swimAlignmentRestLocalPosition;
                }
                UnityEngine.Debug.Log("[HeadPreview/v31.22 EMERGENCE] COMPLETE: 82 bones oben, normales Schwimmen beginnt.");
                if (Player.m_localPlayer != null) {
                    SpawnFeedback.Created("F3 TEST - TIEFSEE", Player.m_localPlayer.transform.position, preview.transform.position);
                }
            }
            // Paused or zero-length frames skip motion and scanning.
            float dt = Mathf.Max(0f, Time.deltaTime);
            if (dt <= 0f) {
                return;
            }
            if (swimPatrolActive) {
                UpdatePatrolMotion(dt);
                return;
            }
            // Phase A: eased acceleration from zero to cruise speed.
            float previousElapsed = swimElapsed;
            swimElapsed += dt;
            ScanCoast();
            // Drop the speed multiplier immediately, but raise it back slowly.
            if (coastDesiredSpeedFactor < coastCurrentSpeedFactor) {
                coastCurrentSpeedFactor = coastDesiredSpeedFactor;
            } else {
                coastCurrentSpeedFactor = Mathf.MoveTowards(coastCurrentSpeedFactor, coastDesiredSpeedFactor, dt * 0.12f);
            }
            float travel = Mathf.Max(0f, SwimDistanceAt(swimElapsed) - SwimDistanceAt(previousElapsed)) * coastCurrentSpeedFactor;

            // Autonomous heading walk around the meander base after the initial turn delay.
            // An ongoing coastal-avoidance turn takes precedence over the meander target.
            float meanderElapsed = Mathf.Max(0f, swimElapsed - coastMeanderEpoch - SwimTurnDelay);
            float meanderTarget = coastMeanderBaseYaw + SwimHeadingAmplitudeDeg * Mathf.Sin(meanderElapsed * (Mathf.PI * 2f / SwimTurnPeriodSeconds));
            float desiredYaw = coastAvoiding
                ? coastTargetYaw
                : meanderTarget;
            // Under avoidance the turn limit depends on this frame's actual speed and the last
            // measured clearance; otherwise yaw is limited to 0.4 deg/s.
            float maxYaw = coastAvoiding
                ? CoastAdaptiveYawRate(Mathf.Max(0.01f, travel / dt), coastNearestUnsafe)
                : SwimMaxYawDegreesPerSecond;
            float previousYaw = swimHeadingOffsetDeg;
            swimHeadingOffsetDeg = Mathf.MoveTowardsAngle(previousYaw, desiredYaw, maxYaw * dt);
            // Advance along the average of old and new tangent.
            Vector3 deltaTangent = Quaternion.AngleAxis(previousYaw + Mathf.DeltaAngle(previousYaw, swimHeadingOffsetDeg) * 0.5f, Vector3.up) * swimInitialDirection;
            deltaTangent.y = 0f;
            deltaTangent.Normalize();
            swimDirection = Quaternion.AngleAxis(swimHeadingOffsetDeg, Vector3.up) * swimInitialDirection;
            swimDirection.y = 0f;
            swimDirection.Normalize();

            preview.transform.position += deltaTangent * travel;
            preview.transform.rotation = Quaternion.LookRotation(swimDirection, Vector3.up);
            swimDistance += travel;
            RecordRoutePoint();
            if (!swimPassedOldLimit && swimDistance >= SwimOldLimitMarker) {
                swimPassedOldLimit = true;
                UnityEngine.Debug.Log("[HeadPreview/v3.1.2] PASSED 150m: Dauerschwimmen AKTIV, Route laeuft weiter bis F3 oder Weltwechsel.");
            }

            int bucket = Mathf.FloorToInt(swimElapsed / 5f);
            if (bucket > swimLastLogBucket) {
                swimLastLogBucket = bucket;
                UnityEngine.Debug.Log("[HeadPreview/v3.1.9.1] SWIM t=" + F(swimElapsed) + "s path=" + F(swimDistance)
                    + "m fromSpawn=" + F(Vector3.Distance(preview.transform.position, swimOrigin)) + "m"
                    + " yaw=" + F(swimHeadingOffsetDeg) + "deg coast=" + (coastAvoiding ? "AVOID" : "CLEAR")
                    + " coastClear=" + F(coastNearestUnsafe) + "m speedFactor=" + F(coastCurrentSpeedFactor) + " dir=" + swimDirection.ToString("F2")
                    + " driver=" + preview.transform.position.ToString("F1")
                    + " head=" + (swimHeadBone != null ? swimHeadBone.position.ToString("F1") : "MISSING")
                    + " headTravelDot=" + F(Vector3.Dot(CurrentHeadForward(), swimDirection)));
            }
        }

        /// <summary>
        /// Runs once per frame and is the only driver of motion, load/unload and the F3 key.
        /// Development tools off, an inactive session, a changed world or an active boss all clear
        /// the preview before anything else happens.
        /// </summary>
        public static void Tick() {
            // Development tools off = zero colliders/visuals/updates.
            if (!Plugin.DevelopmentToolsEnabled) {
                if (preview != null || virtualPreview || pendingWorldPreview) {
                    Clear();
                }
                return;
            }
            // When simulation is not allowed or the world changed, the session is dropped as well,
            // so the next spawn records a fresh one.
            if (!JormungandrNetworkSession.CanSimulate || (session != null && session != ZNet.instance)) {
                Clear();
                session = null;
                return;
            }
            // An active boss is the one authoritative body; no preview alongside it.
            if (Plugin.Instance != null && Plugin.Instance.HasActiveNewBoss) {
                if (preview != null || virtualPreview || pendingWorldPreview) {
                    Clear();
                }
                return;
            }
            UpdateSwimMotion();
            // A pending search that began in another world is abandoned; the check below then no
            // longer sees it.
            if (pendingWorldPreview && pendingWorldPreviewSession != ZNet.instance) {
                Clear();
            }
            // The pending F3 is resolved once the world-wide search finishes: it spawns at a sea
            // position near the player or reports the failure reason.
            if (pendingWorldPreview && !OceanSighting.IsWorldHomeSearchPending) {
                pendingWorldPreview = false;
                Player nearbyPlayer = Player.m_localPlayer;
                Vector3 seaPosition;
                Vector3 seaForward;
                if (nearbyPlayer != null && OceanSighting.TryChooseSeaSpawn(nearbyPlayer.transform.position, out seaPosition, out seaForward)) {
                    StartOceanPreviewAt(seaPosition, seaForward);
                } else {
                    SpawnFeedback.Failed("F3 TEST", OceanSighting.LastSpawnFailureReason);
                }
            }
            if (virtualPreview && virtualWorld != ZNet.instance) {
                Clear();
            }
            if (Player.m_localPlayer != null) {
                if (preview != null) {
                    Vector3 previewOffset = preview.transform.position - Player.m_localPlayer.transform.position;
                    previewOffset.y = 0f;
                    // Beyond 1200 m horizontal distance, the live body becomes a virtual marker
                    // again. Position, heading and the course rebased to the distance travelled
                    // are copied before Clear, because Clear wipes them. They are restored after
                    // it, with the surfaced flag set so no second emergence happens.
                    if (previewOffset.magnitude > PreviewUnloadDistance) {
                        // Preserve the virtual marker/course so it can load
                        // again without another search after walking back nearby.
                        Vector3 returnPosition = preview.transform.position;
                        Vector3 returnForward = swimDirection;
                        bool hasReturnCourse = swimPatrolActive;
                        OceanPatrolLoop.Course returnCourse = hasReturnCourse
                            ? swimPatrolCourse.Rebase(swimDistance) : default(OceanPatrolLoop.Course);
                        Clear();
                        virtualHasPatrol = hasReturnCourse;
                        virtualPatrolCourse = returnCourse;
                        virtualAlreadySurfaced = true;
                        virtualPreview = true;
                        virtualPosition = returnPosition;
                        virtualForward = returnForward;
                        virtualWorld = ZNet.instance;
                        UnityEngine.Debug.Log("[HeadPreview/v31.10 REMOTE] 3D-Vorschau ausgeladen, Marker bleibt.");
                    }
                }

                // Warm the AssetBundle shortly before the marker enters its
                // instantiate range. Instantiation remains distance-gated.
                if (virtualPreview && preview == null && !remoteAssetPrewarmAttempted) {
                    Vector3 prewarmOffset = virtualPosition - Player.m_localPlayer.transform.position;
                    prewarmOffset.y = 0f;
                    // Loads the bundle once the marker is within 1000 m horizontal distance, ahead
                    // of the 650 m spawn range; this happens once per marker.
                    if (prewarmOffset.sqrMagnitude <= 1000f * 1000f) {
                        remoteAssetPrewarmAttempted = true;
                        if (LoadPreviewPrefab() != null) {
                            UnityEngine.Debug.Log("[HeadPreview/v31.21 PREWARM] 3D-Asset vorgeladen bei " + prewarmOffset.magnitude.ToString("F0") + "m; instanziiert erst nach Echtgelaende-Freigabe.");
                        }
                    }
                }

                if (virtualPreview && preview == null && Time.time >= nextVirtualLoadAttempt) {
                    Vector3 loadOffset = virtualPosition - Player.m_localPlayer.transform.position;
                    loadOffset.y = 0f;
                    float loadDistance = loadOffset.magnitude;
                    if (loadDistance <= PreviewLoadDistance) {
                        // Close approach: verify real loaded terrain before spawning.
                        nextVirtualLoadAttempt = Time.time + 0.65f;
                        Vector3 verifiedPosition;
                        Vector3 verifiedForward;
                        string loadReason;
                        // A patrol marker is checked against its stored course; otherwise the
                        // position is resolved against loaded terrain near the stored spot.
                        bool verified = virtualHasPatrol
                            ? LocalSeaSpawnGuard.TryResolveKnownPatrol(virtualPatrolCourse, out verifiedPosition, out verifiedForward, out loadReason)
                            : LocalSeaSpawnGuard.TryResolve(virtualPosition, virtualForward, true, out verifiedPosition, out verifiedForward, out loadReason);
                        if (verified) {
                            // If the near recheck moved the spawn, the corrected home is stored before the 3D spawn.
                            bool movedHome = (verifiedPosition - virtualPosition).sqrMagnitude > 0.01f
                                || Vector3.Dot(verifiedForward.normalized, virtualForward.normalized) < 0.999f;
                            // An unchanged spot spawns directly. A moved spot spawns only for a
                            // non-patrol marker, after the new home is committed. A moved patrol
                            // spot, or a failed commit, logs a warning and leaves the marker for
                            // the next attempt.
                            if (!movedHome || (!virtualHasPatrol && OceanSighting.CommitWorldHomeCorrection(verifiedPosition, verifiedForward))) {
                                GameObject loadPrefab = LoadPreviewPrefab();
                                if (loadPrefab != null) {
                                    virtualPosition = verifiedPosition;
                                    virtualForward = verifiedForward;
                                    virtualPreview = false;
                                    SpawnAt(loadPrefab, verifiedPosition, verifiedForward, true);
                                    UnityEngine.Debug.Log("[HeadPreview/v31.18 LOADED] " + loadReason + " 3D bei " + loadDistance.ToString("F0") + "m geladen.");
                                }
                            } else {
                                UnityEngine.Debug.LogWarning("[HeadPreview/v31.18 LOADED] Alternative konnte nicht im Welt-Cache gespeichert werden.");
                            }
                        } else if (Time.time >= nextRealTerrainMessage) {
                            nextRealTerrainMessage = Time.time + SwimTurnDelay;
                            UnityEngine.Debug.Log("[HeadPreview/v31.18 LOADED] " + loadReason);
                            SpawnFeedback.Pending("F3 TEST - GELÄNDEPRÜFUNG", "Jormungandr bleibt am Kartenmarker. " + loadReason);
                        }
                    }
                }
            }

            // Ctrl + F3 means "nearby test spawn". Plain F3 uses the distant,
            // validated deep-water placement.
            bool nearPreview = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            // The modifier state is read every frame, but only a permitted F3 press goes further.
            if (!Input.GetKeyDown(KeyCode.F3) || !LocalShortcutGuard.CanUseShortcuts()) {
                return;
            }
            if (Player.m_localPlayer == null) {
                return;
            }
            // F3 toggles: a second press removes a live body, a virtual marker or a pending search
            // instead of spawning.
            if (preview != null) {
                Clear();
                SpawnFeedback.Clear();
                UnityEngine.Debug.Log("[HeadPreview] F3 removed head v1.1 size preview.");
                return;
            }
            if (virtualPreview || pendingWorldPreview) {
                Clear();
                SpawnFeedback.Clear();
                UnityEngine.Debug.Log("[HeadPreview/v31.15 WORLDHOME] F3 entfernt ausstehende Suche/Vorschau.");
                return;
            }

            Player player = Player.m_localPlayer;
            Vector3 forward = player.transform.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.01f) {
                forward = Vector3.forward;
            }
            forward.Normalize();

            // Ctrl+F3 spawns 24 m ahead along the flattened view direction, without patrol or
            // emergence. Plain F3 asks for a sea spawn, and a running world search makes this
            // press pending.
            Vector3 pos = player.transform.position + forward * 24f;
            if (!nearPreview) {
                if (!OceanSighting.TryChooseSeaSpawn(player.transform.position, out pos, out forward)) {
                    if (OceanSighting.IsWorldHomeSearchPending) {
                        pendingWorldPreview = true;
                        pendingWorldPreviewSession = ZNet.instance;
                        SpawnFeedback.Pending("F3 TEST",
                            "Einmalige Welt-Scan-Suche aktiv. F3 erneut: abbrechen. " + OceanSighting.WorldHomeSearchProgress);
                        return;
                    }
                    SpawnFeedback.Failed("F3 TEST", OceanSighting.LastSpawnFailureReason);
                    return;
                }
                StartOceanPreviewAt(pos, forward);
                return;
            }

            GameObject prefab = LoadPreviewPrefab();
            if (prefab != null) {
                SpawnAt(prefab, pos, forward, false);
            }
        }

        /// <summary>
        /// Beyond 650 m only a virtual marker is stored, with a load check due at once. Closer, the
        /// terrain is checked first: a failure keeps a marker retried after 2 s, and a moved spot
        /// is committed as the new world home before spawning. A moved spot that ends up beyond 650
        /// m is stored as a marker again.
        /// </summary>
        private static void StartOceanPreviewAt(Vector3 pos, Vector3 forward) {
            if (Player.m_localPlayer == null || ZNet.instance == null) {
                return;
            }
            Vector3 playerPos = Player.m_localPlayer.transform.position;
            Vector3 offset = pos - playerPos;
            offset.y = 0f;
            float distance = offset.magnitude;
            if (distance > PreviewLoadDistance) {
                virtualPreview = true;
                virtualPosition = pos;
                virtualForward = forward;
                virtualWorld = ZNet.instance;
                nextVirtualLoadAttempt = Time.time;
                UnityEngine.Debug.Log("[HeadPreview/v31.15 WORLDHOME] Fernvorschau am festen Weltplatz: " + distance.ToString("F0")
                    + "m; 3D bei <= " + PreviewLoadDistance.ToString("F0") + "m.");
                SpawnFeedback.Created("F3 TEST - WELT-STARTPLATZ", playerPos, pos);
                return;
            }

            Vector3 verified;
            Vector3 verifiedForward;
            string loadReason;
            if (!LocalSeaSpawnGuard.TryResolve(pos, forward, true, out verified, out verifiedForward, out loadReason)) {
                virtualPreview = true;
                virtualPosition = pos;
                virtualForward = forward;
                virtualWorld = ZNet.instance;
                nextVirtualLoadAttempt = Time.time + 2f;
                SpawnFeedback.Pending("F3 TEST - GELÄNDEPRÜFUNG", "Lokales Gelände wird vor dem 3D-Spawn geprüft. " + loadReason);
                UnityEngine.Debug.Log("[HeadPreview/v31.18 LOADED] " + loadReason);
                return;
            }
            bool verifiedMovedHome = (verified - pos).sqrMagnitude > 0.01f
                || Vector3.Dot(verifiedForward.normalized, forward.normalized) < 0.999f;
            if (verifiedMovedHome && !OceanSighting.CommitWorldHomeCorrection(verified, verifiedForward)) {
                SpawnFeedback.Failed("F3 TEST", "Neue Küstenposition konnte nicht gespeichert werden.");
                return;
            }
            pos = verified;
            forward = verifiedForward;

            offset = pos - playerPos;
            offset.y = 0f;
            distance = offset.magnitude;
            if (distance > PreviewLoadDistance) {
                // A corrected home beyond the load range keeps the marker but leaves it unloaded.
                virtualPreview = true;
                virtualPosition = pos;
                virtualForward = forward;
                virtualWorld = ZNet.instance;
                nextVirtualLoadAttempt = Time.time + 2f;
                SpawnFeedback.Created("F3 TEST - WELT-STARTPLATZ", playerPos, pos);
                return;
            }

            GameObject prefab = LoadPreviewPrefab();
            if (prefab != null) {
                SpawnAt(prefab, pos, forward, true);
            }
        }

        /// <summary>
        /// Shares the same cached bundle and prefab, so a boss visual and the preview never load
        /// the bundle twice.
        /// </summary>
        internal static GameObject GetBossVisualPrefab() {
            return LoadPreviewPrefab();
        }

        private static GameObject LoadPreviewPrefab() {
            if (bundle == null) {
                // The installed subfolder under the plugin path is tried first, then the folder of
                // the mod assembly. The missing-file warning is logged once, but the failure
                // feedback repeats on each call.
                string installedPath = Path.Combine(BepInEx.Paths.PluginPath,
                    "Jormungandr_LOCAL_TEST", BundleName);
                string bundlePath = File.Exists(installedPath)
                    ? installedPath
                    : Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? "", BundleName);
                if (!File.Exists(bundlePath)) {
                    if (!warnedBundle) {
                        UnityEngine.Debug.LogWarning("[HeadPreview] Missing bundle: jormungandr_head_preview next to JormungandrWorldSerpent.dll");
                    }
                    warnedBundle = true;
                    SpawnFeedback.Failed("F3 TEST", "Das Test-AssetBundle fehlt neben der Mod-DLL.");
                    return null;
                }
                try {
                    bundle = AssetBundle.LoadFromFile(bundlePath);
                } catch (Exception exception) {
                    UnityEngine.Debug.LogError("[HeadPreview] Bundle load: " + exception);
                    SpawnFeedback.Failed("F3 TEST", "AssetBundle konnte nicht geladen werden.");
                    return null;
                }
                if (bundle == null) {
                    UnityEngine.Debug.LogError("[HeadPreview] Failed to load AssetBundle. Verify Windows build target and Unity version.");
                    SpawnFeedback.Failed("F3 TEST", "AssetBundle ist inkompatibel oder beschaedigt.");
                    return null;
                }
            }
            // Reached only with a loaded bundle; after the first successful lookup the same prefab
            // object is returned every time.
            if (cachedPrefab != null) {
                return cachedPrefab;
            }
            GameObject prefab = bundle.LoadAsset<GameObject>(PrefabName);
            if (prefab == null) {
                UnityEngine.Debug.LogError("[HeadPreview] Prefab not found in bundle: " + PrefabName);
                SpawnFeedback.Failed("F3 TEST", "Jormungandr-Prefab wurde im Bundle nicht gefunden.");
                return null;
            }
            cachedPrefab = prefab;
            return prefab;
        }

        private static void SpawnAt(GameObject prefab, Vector3 pos, Vector3 forward, bool deepOceanPreview) {
            Player player = Player.m_localPlayer;
            if (player == null || prefab == null) {
                return;
            }
            // Falls back to the player's height when no ZoneSystem exists; the driver then sits
            // 1.2 m below that level.
            float seaLevelForPreview = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : player.transform.position.y;
            pos.y = seaLevelForPreview - 1.2f;

            Quaternion rot = Quaternion.LookRotation(forward, Vector3.up);
            // Collider-free kinematic driver; it is not the visible body.
            preview = new GameObject("Jormungandr_F3_SWIM_DRIVER_VIEW_ONLY");
            preview.transform.position = pos;
            preview.transform.rotation = rot;
            // Separate alignment parent for the visual branch, corrected once the rig bones exist.
            GameObject alignment = new GameObject("Jormungandr_F3_VISUAL_AXIS_ALIGNMENT");
            alignment.transform.SetParent(preview.transform, false);
            swimAlignmentRoot = alignment.transform;
            GameObject visual = UnityEngine.Object.Instantiate(prefab, pos, rot);
            visual.name = "Jormungandr_GoliathHead_v11_VIEW_ONLY";
            visual.transform.SetParent(swimAlignmentRoot, true);
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;
            swimVisualRoot = visual.transform;
            Transform swimMarker = visual.transform.Find(DriveMarkerName);
            swimActive = true;
            swimElapsed = 0f;
            swimDistance = 0f;
            swimHeadingOffsetDeg = 0f;
            swimPassedOldLimit = false;
            swimLastLogBucket = 0;
            // All swim and coast state is reset here, so a respawn never reuses a previous body's
            // scan history.
            ResetCoastNavigation();
            swimOrigin = preview.transform.position;
            swimInitialDirection = preview.transform.forward;
            swimInitialDirection.y = 0f;
            if (swimInitialDirection.sqrMagnitude < 0.001f) {
                swimInitialDirection = Vector3.forward;
            }
            swimInitialDirection.Normalize();
            swimDirection = swimInitialDirection;
            swimPatrolActive = false;
            // Only a deep-ocean spawn may patrol: it uses the course stored with a reloaded
            // marker, or asks for a loop around the spawn point.
            if (deepOceanPreview) {
                if (virtualHasPatrol) {
                    swimPatrolCourse = virtualPatrolCourse;
                    swimPatrolActive = true;
                } else {
                    swimPatrolActive = OceanSighting.TryGetPatrolLoop(pos, out swimPatrolCourse);
                }
            }
            // A body that had already surfaced before being unloaded resumes without emerging again.
            bool remoteSurfaced = swimPatrolActive && virtualHasPatrol && virtualAlreadySurfaced;
            // The stored marker flags are consumed here; a later spawn from a new search starts
            // fresh.
            virtualHasPatrol = false;
            virtualAlreadySurfaced = false;
            swimPatrolNextCheck = Time.time;
            swimPatrolSpeedFactor = 1f;
            if (swimPatrolActive) {
                // The course is flattened to the driver's height so course positions put the
                // driver 1.2 m under the surface.
                swimPatrolCourse.Center.y = pos.y;
                UnityEngine.Debug.Log("[HeadPreview/v31.24 LOOP] Tangentialer Start: radius=" + F(swimPatrolCourse.Radius)
                    + "m center=" + swimPatrolCourse.Center.ToString("F1") + " vorwaerts=" + swimDirection.ToString("F2")
                    + " (gesamte Bahn vorher geprueft).");
            }
            // Must come before SetupRouteFollowing, because the guide point and arc lengths are
            // measured from the aligned rig.
            AlignVisibleRig(swimDirection, seaLevelForPreview);
            swimAlignmentRestLocalPosition = swimAlignmentRoot != null ? swimAlignmentRoot.localPosition : Vector3.zero;
            SetupRouteFollowing(swimMarker != null, visual.transform.Find(SwimWaveMarkerName) != null);
            // Spawning stops unless both markers were found and route following started; Clear
            // then removes the half-built body.
            if (swimMarker == null || !swimTrailActive) {
                UnityEngine.Debug.LogError("[Jormungandr/v31.34 F3 RIG] Incompatible/partial FBX preview bundle. Refusing alternate or stale animation.");
                Clear();
                SpawnFeedback.Failed("F3 TEST", "Nur das vollstaendige neue 82-Knochen-AssetBundle ist erlaubt.");
                return;
            }
            // Deep-sea spawns emerge unless the body is a reloaded patrol that had already
            // surfaced; near spawns appear at once.
            previewEmergenceActive = deepOceanPreview && !remoteSurfaced;
            previewEmergenceStart = Time.time;
            if (previewEmergenceActive && !swimTrailActive && swimAlignmentRoot != null) {
                swimAlignmentRoot.localPosition = swimAlignmentRestLocalPosition + Vector3.down * EmergenceDepth;
            }
            if (previewEmergenceActive) {
                UnityEngine.Debug.Log("[HeadPreview/v31.22 EMERGENCE] START: Kopf zuerst, danach 82 Segmente in 15s. Kollisionslose F3-Vorschau.");
            }
            if (swimMarker != null) {
                UnityEngine.Debug.Log("[HeadPreview/v3.1] DRIVE MARKER OK. Separated swim driver enabled.");
            }
            UnityEngine.Debug.Log("[HeadPreview/v3.1.5] Swim START: v=" + F(SwimCruiseSpeed) + "m/s, accel=" + F(SwimAcceleration)
                + "s, endless=true, turnDelay=" + F(SwimTurnDelay) + "s, yawAmplitude=" + F(SwimHeadingAmplitudeDeg)
                + "deg, yawPeriod=" + F(SwimTurnPeriodSeconds) + "s, maxYawRate=" + F(SwimMaxYawDegreesPerSecond)
                + "deg/s, coastNav=ON lookahead=" + F(CoastLookAhead) + "m minDepth=" + F(CoastMinimumDepth) + "m, from=" + swimOrigin.ToString("F1")
                + ", dir=" + swimDirection.ToString("F2"));

            // Colliders are switched off and rigidbodies made kinematic, so the preview never
            // collides with or is pushed by anything.
            Collider[] colliders = preview.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < colliders.Length; i++) {
                colliders[i].enabled = false;
            }
            Rigidbody[] rigidbodies = preview.GetComponentsInChildren<Rigidbody>(true);
            for (int i = 0; i < rigidbodies.Length; i++) {
                rigidbodies[i].isKinematic = true;
            }

            session = ZNet.instance;
            UnityEngine.Debug.Log("[HeadPreview] F3 spawned head v1.1 " + (deepOceanPreview ? "at SAFE DEEP OCEAN spawn" : "at ~24m") + ", scale=1. No damage, no colliders, no replacement of active boss.");
            if (deepOceanPreview) {
                SpawnFeedback.Pending("F3 TEST - AUFTAUCHEN", "Die Wasserringe kuendigen Jormungandr an. Sein Kopf steigt zuerst auf.");
            } else {
                SpawnFeedback.Created("CTRL+F3 TEST - NAH-SPAWN", player.transform.position, pos);
            }
        }

        /// <summary>
        /// Resets every preview, marker, swim, coast and route field, but not the cached bundle and
        /// prefab or session. Callers that keep a marker must restore its fields after calling
        /// this.
        /// </summary>
        public static void Clear() {
            if (preview != null) {
                UnityEngine.Object.Destroy(preview);
            }
            preview = null;
            virtualPreview = false;
            pendingWorldPreview = false;
            pendingWorldPreviewSession = null;
            virtualWorld = null;
            virtualPosition = Vector3.zero;
            virtualForward = Vector3.zero;
            nextVirtualLoadAttempt = 0f;
            nextRealTerrainMessage = 0f;
            remoteAssetPrewarmAttempted = false;
            previewEmergenceActive = false;
            previewEmergenceStart = 0f;
            swimVisualRoot = null;
            swimAlignmentRoot = null;
            swimAlignmentRestLocalPosition = Vector3.zero;
            swimHeadBone = null;
            swimRearBone = null;
            swimActive = false;
            swimPatrolActive = false;
            swimPatrolCourse = default(OceanPatrolLoop.Course);
            swimPatrolGuideOffset = Vector3.zero;
            swimPatrolSpeedFactor = 1f;
            swimPatrolNextCheck = 0f;
            virtualHasPatrol = false;
            virtualAlreadySurfaced = false;
            swimElapsed = 0f;
            swimDistance = 0f;
            swimHeadingOffsetDeg = 0f;
            swimPassedOldLimit = false;
            swimInitialDirection = Vector3.zero;
            swimDirection = Vector3.zero;
            swimOrigin = Vector3.zero;
            swimLastLogBucket = 0;
            ResetCoastNavigation();
            swimRoute.Clear();
            swimSpine = null;
            swimArc = null;
            swimOriginalLocalPos = null;
            swimOriginalLocalRot = null;
            swimSampledWorldPos = null;
            swimSampledWorldRot = null;
            swimBoneAnimation = null;
            swimGuideLocal = Vector3.zero;
            swimGuideOrigin = Vector3.zero;
            swimSpineLength = 0f;
            swimTrailActive = false;
            swimLastTrailLogBucket = 0;
        }
        // Recorded guide path. The spine bones stay independent and are re-deformed
        // along this route each LateUpdate while keeping their original shape and spacing.
        private struct RoutePoint {
            /// <summary>
            /// swimDistance when the point was recorded; points are appended in increasing order,
            /// which RouteAt's binary search relies on.
            /// </summary>
            internal float Distance;
            internal Vector3 Position;
            internal Vector3 Forward;
            internal RoutePoint(float distance, Vector3 position, Vector3 forward) {
                Distance = distance;
                Position = position;
                Forward = forward;
            }
        }
        /// <summary>
        /// Capacity 768 covers a full body: at most (520 + 20) / 0.75 = 720 points are kept after
        /// trimming.
        /// </summary>
        private static readonly List<RoutePoint> swimRoute = new List<RoutePoint>(768);
    }
}

/*
 * Attaches the local player to the moving serpent and keeps them there, using a three-state
 * machine: Free, Boarding and Riding. Update reads input: E starts an anchor climb (buffered
 * briefly if slightly out of range) or a neck ascent while riding, and Space releases the rider.
 * FixedUpdate animates boarding, hands off to Riding only on real downward contact, and then moves
 * the rigidbody with the support collider. Support is stored as a collider plus a local point, and
 * each step compares that point's new world position with the previous one. CarryAnimatedSurface
 * is invoked from outside and moves the body with animated skin directly. Leave resets all shared
 * state and sets a cooldown, while the query methods defer to JormungandrCoopRuntime for remote
 * riders.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace JormungandrWorldSerpent
{
    // The local player climbs onto the serpent with E or lands on it naturally.
    // Once attached, the moving skin carries the player's rigidbody by its
    // physical contact surface.
    [DefaultExecutionOrder(600)]
    public sealed class JormungandrRider : MonoBehaviour
    {
        /// <summary>
        /// Shared buffer for every downward cast in this class, reused by each call, so hits beyond
        /// 32 are dropped and a hit must be copied into a local before the next cast overwrites it.
        /// </summary>
        private readonly RaycastHit[] supportHits = new RaycastHit[32];
        /// <summary>
        /// The centre probe is tried first. The four offsets, 0.24 m along world X and Z, are cast
        /// only while the centre has found nothing, because TryFindPhysicalSupport stops once a
        /// probe beyond the first has a result.
        /// </summary>
        private static readonly Vector3[] FootprintProbes = new[] {
            Vector3.zero,
            new Vector3(0.24f, 0f, 0f), new Vector3(-0.24f, 0f, 0f),
            new Vector3(0f, 0f, 0.24f), new Vector3(0f, 0f, -0.24f)
        };
        private enum RideState { Free, Boarding, Riding }

        /// <summary>
        /// Free means no local rider. Boarding covers both the anchor climb and the neck ascent
        /// (told apart by neckTraverse). Riding means physics-carried on the skin.
        /// </summary>
        private RideState state;
        private JormungandrWorldBoss boss;
        private Player player;
        private Rigidbody body;
        /// <summary>
        /// Position along the body in section units, clamped to -6..81; head-side targets use -2,
        /// body checks use 12..69 and tail checks use 70 and above.
        /// </summary>
        private float spine;
        /// <summary>
        /// Lateral position across the back, clamped to ±0.95 on entry and ±1.1 when re-read from
        /// ClosestSurface; its sign chooses the side for herding.
        /// </summary>
        private float flank;
        /// <summary>
        /// Smoothed contact normal; its Y component drives slope damping in the herding step.
        /// </summary>
        private Vector3 contactNormal = Vector3.up;
        private bool headSeat;
        private bool headSeatGravity;
        /// <summary>
        /// Seat point in RuneBone(0) local space, so the seat follows that bone as it moves and
        /// rotates.
        /// </summary>
        private Vector3 headSeatLocal;

        internal bool HasFixedHeadSeat(Player candidate)
        {
            return headSeat && player == candidate && state == RideState.Riding;
        }

        /// <summary>
        /// If a seat is already active, this only reports whether this candidate owns it. A new
        /// seat needs local head support, a rigidbody, no debug flight and a boss that is not
        /// aggroed. Gravity is saved here and restored by EndFixedHeadSeat.
        /// </summary>
        internal bool BeginFixedHeadSeat(Player candidate, Vector3 seat)
        {
            if (headSeat) return HasFixedHeadSeat(candidate);
            if (!HasHeadSupport(candidate) || body == null || candidate.IsDebugFlying() || boss.Aggro)
                return false;
            // Raising the seat 0.12 m before converting it into bone space keeps the body just
            // above the contact point.
            headSeatLocal = boss.RuneBone(0).InverseTransformPoint(seat + Vector3.up * 0.12f);
            headSeatGravity = body.useGravity;
            headSeat = true;
            body.useGravity = false;
            body.linearVelocity = Vector3.zero;
            body.position = boss.RuneBone(0).TransformPoint(headSeatLocal);
            JormungandrDiagnostics.Event("HEAD_SEAT_ATTACH", "bone=0 local=" + headSeatLocal);
            return true;
        }

        /// <summary>
        /// Other players are ignored. Only the seat flag and gravity are undone; the ride state is
        /// left unchanged.
        /// </summary>
        internal void EndFixedHeadSeat(Player candidate)
        {
            if (!headSeat || player != candidate) return;
            headSeat = false;
            if (body != null) body.useGravity = headSeatGravity;
            JormungandrDiagnostics.Event("HEAD_SEAT_DETACH", "restoredGravity=" + headSeatGravity);
        }

        /// <summary>
        /// Returns true whenever a seat was active, including when it is interrupted, so
        /// FixedUpdate skips all other movement that step. The drift limit is a squared distance of
        /// 144, which is 12 m: a body 13 m off gives 169 and releases the rider.
        /// </summary>
        private bool MoveFixedHeadSeat()
        {
            if (!headSeat) return false;
            Vector3 expected = boss.RuneBone(0).TransformPoint(headSeatLocal);
            if (boss.Aggro || player.IsDead() || player.IsDebugFlying() ||
                (body.position - expected).sqrMagnitude > 144f)
            {
                EndFixedHeadSeat(player);
                Leave("head seat interrupted");
                return true;
            }
            body.position = expected;
            body.linearVelocity = Vector3.zero;
            // Clearing contact loss and slide here keeps a seated rider counted as in fresh
            // contact by HasHeadSupport and the carry checks.
            losingContact = 0f;
            slideSpeed = 0f;
            return true;
        }
        private Vector3 previousSurface;
        private Vector3 boardingFrom;
        /// <summary>
        /// Seconds for the body to reach the skin while boarding. It is reassigned by each climb
        /// start and by the neck ascent.
        /// </summary>
        private float approachSeconds = 1f;
        private float boardingTime;
        private float handoffTime;
        private float handoffNextLog;
        private JormungandrClimbAnchors anchors;
        private JormungandrClimbAnchors.Anchor activeAnchor;
        private bool climbHadGravity;
        /// <summary>
        /// Time.time before which natural landing and new climbs are refused; Leave sets it to 0.12
        /// s after a jump and 0.45 s otherwise.
        /// </summary>
        private float cooldown;
        private float nextLog;
        /// <summary>
        /// Seconds accumulated without a confirmed support. Queries treat up to 0.12 s (0.14 s in
        /// TryReadRider) as still in contact, and Riding ends after 0.65 s.
        /// </summary>
        private float losingContact;
        private Collider supportCollider;
        private Collider hookSurface;
        /// <summary>
        /// Contact point in the support collider's local space, so the same spot can be tracked in
        /// world space as the collider animates.
        /// </summary>
        private Vector3 supportLocal;
        private Vector3 previousSupportWorld;
        private bool hasSupport;
        private float slideSpeed;
        private Player landingPlayer;
        private Player jumpReturning;
        /// <summary>
        /// After a natural jump, this player counts as jump-returning until this time, 30 seconds
        /// later.
        /// </summary>
        private float jumpReturnUntil;
        private float standReportAt;
        private float standDistance;
        private int standCorrections;
        /// <summary>
        /// End of the 5-second landing protection granted by PrepareBossLanding, valid only for
        /// landingPlayer.
        /// </summary>
        private float safeLandingUntil;
        private Vector3 surfaceVelocity;
        private float surfaceVelocityAt;
        private bool neckTraverse;
        private float neckFromSpine;
        private float neckFromFlank;
        /// <summary>
        /// Time until a buffered E press may still start a climb; zero means nothing is buffered.
        /// </summary>
        private float boardingPressUntil;
        private JormungandrClimbAnchors.Anchor bufferedAnchor;

        internal bool IsJumpReturning(Player candidate)
        {
            return candidate != null && jumpReturning == candidate && Time.time <= jumpReturnUntil;
        }

        /// <summary>
        /// Converts one fixed step of surface movement into a velocity capped at 55 m/s; for
        /// example, 0.2 m over 0.02 s gives 10 m/s. Moves under 1 mm leave the last real value in
        /// place, and the timestamp lets Leave use it only if it is fresh.
        /// </summary>
        private void RememberSurfaceVelocity(Vector3 delta)
        {
            if (delta.sqrMagnitude > 1e-6f)
            {
                surfaceVelocity = Vector3.ClampMagnitude(
                    delta / Mathf.Max(0.001f, Time.fixedDeltaTime), 55f);
                surfaceVelocityAt = Time.time;
            }
        }

        /// <summary>
        /// Only the local rider in Riding state with a support, at spine -0.05..1.25, qualifies.
        /// The final decision is taken by JormHeadAscentRules.StartSection from the spine, whether
        /// the support has a surface detail name, and whether that name contains "_NECK_".
        /// </summary>
        internal bool CanNeckTraverse(Player candidate)
        {
            if (candidate == null || candidate != player || state != RideState.Riding || !hasSupport ||
                spine > 1.25f || spine < -0.05f || body == null) return false;
            bool physical = boss.TryGetSurfaceDetailName(supportCollider, out string detail);
            // The detail name is read only when TryGetSurfaceDetailName succeeded, so a failed
            // lookup never reaches Contains.
            return JormHeadAscentRules.StartSection(
                spine, physical, physical && detail.Contains("_NECK_"));
        }

        internal bool TryNeckTraverse(Player candidate)
        {
            return CanNeckTraverse(candidate) && BeginNeckTraverse();
        }

        /// <summary>
        /// Re-checks eligibility, ends any head seat so the gravity saved next is the restored
        /// value, then enters Boarding with neckTraverse set so FixedUpdate routes to
        /// MoveNeckTraverse.
        /// </summary>
        private bool BeginNeckTraverse()
        {
            if (!CanNeckTraverse(player)) return false;
            EndFixedHeadSeat(player);
            neckFromSpine = spine;
            neckFromFlank = flank;
            neckTraverse = true;
            boardingTime = 0f;
            // Duration is the distance to the head point at -2 divided by 12 m/s, clamped to 2..12
            // s; for example, 30 m gives 2.5 s and 6 m is raised to 2 s.
            approachSeconds = Mathf.Clamp((boss.Point(spine) - boss.Point(-2f)).magnitude / 12f, 2f, 12f);
            climbHadGravity = body.useGravity;
            body.useGravity = false;
            body.linearVelocity = Vector3.zero;
            state = RideState.Boarding;
            JormungandrClimbAnimation.Begin(player);
            boss.Targeting.SetClimbing(player, true);
            JormungandrDiagnostics.Event("NECK_ASCENT_START",
                "from=" + spine + " seconds=" + approachSeconds);
            return true;
        }

        /// <summary>
        /// Each step eases spine from its start toward -2 while flank shrinks linearly to zero,
        /// then snaps the body onto real skin found by a vertical cast spanning 38 m above to 38 m
        /// below the lane point.
        /// </summary>
        private void MoveNeckTraverse()
        {
            boardingTime += Time.fixedDeltaTime;
            float progress = Mathf.Clamp01(boardingTime / approachSeconds);
            float target = Mathf.Lerp(neckFromSpine, -2f, Mathf.SmoothStep(0f, 1f, progress));
            if (!boss.Surface(target, neckFromFlank * (1f - progress), out Vector3 lane, out Vector3 _))
            {
                Leave("neck surface missing");
                return;
            }
            int count = Physics.RaycastNonAlloc(lane + Vector3.up * 38f, Vector3.down,
                supportHits, 76f, ~0, QueryTriggerInteraction.Ignore);
            RaycastHit best = default;
            float bestGap = float.PositiveInfinity;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = supportHits[i];
                if (!boss.CanCarryRider(hit.collider) || hit.normal.y < 0.18f ||
                    !boss.TryGetPhysicalSection(hit.collider, out int section, out bool head)) continue;
                // Near the head (target below 1) only head colliders count; elsewhere only body
                // colliders within 3 sections of the target. With target 5.4, section 8 (gap 2.6)
                // is kept and section 9 (gap 3.6) is skipped.
                bool allowed = target < 1f ? head : !head && Mathf.Abs(section - target) <= 3f;
                if (!allowed) continue;
                // Among the allowed hits, the one closest in height to the lane point wins, so a
                // collider above or below the path is not chosen over skin at the lane.
                float vertical = Mathf.Abs(hit.point.y - lane.y);
                if (vertical < bestGap)
                {
                    bestGap = vertical;
                    best = hit;
                }
            }
            // Finding no qualifying skin at any step aborts the ascent instead of moving the body
            // through open space.
            if (best.collider == null)
            {
                Leave("neck path has no real skin");
                return;
            }
            Vector3 next = best.point + Vector3.up * 0.12f;
            body.MovePosition(next);
            body.linearVelocity = Vector3.zero;
            spine = target;
            JormungandrClimbAnimation.Tick(0.9f);
            // The body stays in Boarding until progress reaches 1. On that step it switches to
            // Riding, restores gravity and adopts the last hit as support.
            if (progress < 1f) return;
            neckTraverse = false;
            JormungandrClimbAnimation.End();
            boss.Targeting.SetClimbing(player, false);
            body.useGravity = climbHadGravity;
            state = RideState.Riding;
            flank = 0f;
            StoreSupport(best);
            losingContact = 0f;
            JormungandrDiagnostics.Event("NECK_ASCENT_END", "surface=" + best.collider.name);
        }

        /// <summary>
        /// Protection is tied to one player and expires 5 seconds after it was granted.
        /// </summary>
        internal bool HasBossLandingProtection(Player candidate)
        {
            return candidate != null && landingPlayer == candidate && Time.time < safeLandingUntil;
        }

        /// <summary>
        /// One-shot: a successful check clears both the window and the player, so the protection
        /// absorbs one landing.
        /// </summary>
        internal bool ConsumeBossLandingProtection(Player candidate)
        {
            if (!HasBossLandingProtection(candidate)) return false;
            safeLandingUntil = 0f;
            landingPlayer = null;
            return true;
        }

        /// <summary>
        /// Always publishes the landing to the coop runtime. Protection is granted only when the
        /// local player is currently in Riding state.
        /// </summary>
        internal void PrepareBossLanding()
        {
            JormungandrCoopRuntime.PublishLanding();
            if (player == null || state != RideState.Riding) return;
            landingPlayer = player;
            safeLandingUntil = Time.time + 5f;
        }

        /// <summary>
        /// A remote rider counts as head-supported at index 0..12 (12 excluded). Locally this is
        /// true for a seated rider, or for a Riding player whose fresh support collider is a head
        /// section.
        /// </summary>
        internal bool HasHeadSupport(Player candidate)
        {
            if (JormungandrCoopRuntime.RemoteRider(candidate, out float remoteIndex, out _, out _))
                return remoteIndex >= 0f && remoteIndex < 12f;
            if (HasFixedHeadSeat(candidate)) return true;
            if (state != RideState.Riding || player != candidate || !hasSupport || losingContact > 0.12f)
                return false;
            return boss.TryGetPhysicalSection(supportCollider, out int section, out bool head) && head;
        }

        /// <summary>
        /// Remote riders are judged by their reported index, local ones by spine. Both use the
        /// 12..69 body range, and the local rider also needs fresh support.
        /// </summary>
        internal bool IsBodyRider(Player candidate)
        {
            return JormungandrCoopRuntime.RemoteRider(candidate, out float remoteIndex, out _, out _)
                ? remoteIndex >= 12f && remoteIndex <= 69f
                : state == RideState.Riding && player == candidate && hasSupport &&
                  losingContact <= 0.12f && spine >= 12f && spine <= 69f;
        }

        /// <summary>
        /// Same pattern as IsBodyRider, with the tail starting at 70.
        /// </summary>
        internal bool IsTailRider(Player candidate)
        {
            return JormungandrCoopRuntime.RemoteRider(candidate, out float remoteIndex, out _, out _)
                ? remoteIndex >= 70f
                : candidate != null && state == RideState.Riding && player == candidate && hasSupport &&
                  losingContact <= 0.12f && spine >= 70f;
        }

        /// <summary>
        /// Remote riders are accepted across -6..81. For the local rider the outputs are always
        /// filled with spine and flank, but the result is true only with support lost for at most
        /// 0.14 s.
        /// </summary>
        internal bool TryReadRider(Player candidate, out float index, out float lateral)
        {
            if (JormungandrCoopRuntime.RemoteRider(candidate, out index, out lateral, out _))
                return index >= -6f && index <= 81f;
            index = spine;
            lateral = flank;
            return candidate != null && player == candidate && state == RideState.Riding && hasSupport && losingContact <= 0.14f;
        }
        internal bool HasRiderSupport => player != null && TryReadRider(player, out _, out _);
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this is true for a local player boarding or riding,
        /// or whenever any remote rider exists.
        /// </summary>
        internal bool IsRiding => state != RideState.Free && player != null ||
                                  JormungandrCoopRuntime.AnyRemoteRider;
        internal string DiagnosticState => state.ToString();
        internal string DiagnosticStatus =>
            "state=" + state + " bone=" + spine.ToString("F2") +
            " flank=" + flank.ToString("F3") +
            " support=" + (supportCollider != null ? supportCollider.name : "none") +
            " hasSupport=" + hasSupport +
            " losingContact=" + losingContact.ToString("F3") +
            " normal=" + contactNormal + " slide=" + slideSpeed.ToString("F3");

        /// <summary>
        /// Side 0 accepts anchors on either side.
        /// </summary>
        internal bool TryGetCombatBoardingMarker(Player candidate, out Vector3 mark,
            out float distance, float minimumSpine = 0f)
        {
            return TryGetCombatBoardingMarker(candidate, out mark, out distance,
                out _, minimumSpine, 0);
        }

        /// <summary>
        /// Finds the nearest anchor start at or beyond minimumSpine, optionally on one side. Starts
        /// the player is more than 1 m behind along the anchor tangent, or more than 10 m above or
        /// below, are skipped. The outputs hold the nearest candidate even when the result is false
        /// because it is beyond 50 m.
        /// </summary>
        internal bool TryGetCombatBoardingMarker(Player candidate, out Vector3 mark,
            out float distance, out JormungandrClimbAnchors.Anchor selected, float minimumSpine,
            int requiredSide)
        {
            selected = default;
            mark = Vector3.zero;
            distance = float.PositiveInfinity;
            if (anchors == null || candidate == null ||
                (player == candidate && state == RideState.Boarding)) return false;
            Vector3 start = candidate.transform.position;
            for (int i = 0; i < JormungandrClimbAnchors.AnchorCount; i++)
            {
                JormungandrClimbAnchors.Anchor anchor = JormungandrClimbAnchors.At(i);
                if (anchor.Spine < minimumSpine) continue;
                if (requiredSide != 0 && anchor.Side != requiredSide) continue;
                if (!anchors.GetStart(anchor, out Vector3 world, out Vector3 tangent)) continue;
                Vector3 delta = start - world;
                if (Vector3.Dot(delta, tangent) < -1f || Mathf.Abs(delta.y) > 10f) continue;
                float value = delta.magnitude;
                if (value < distance)
                {
                    mark = world;
                    selected = anchor;
                    distance = value;
                }
            }
            return distance <= 50f;
        }

        /// <summary>
        /// Must run before the rider is used: it sets the boss that every other method dereferences
        /// and adds the anchor and render-reset components to this object.
        /// </summary>
        internal void Initialize(JormungandrWorldBoss value)
        {
            boss = value;
            gameObject.AddComponent<JormRiderRenderReset>().Owner = this;
            anchors = gameObject.AddComponent<JormungandrClimbAnchors>();
            anchors.Initialize(value);
        }

        private static bool LocalWorld()
        {
            return JormungandrNetworkSession.CanParticipate;
        }

        /// <summary>
        /// Applies only while the boss dive is present, when the player is in water or their feet
        /// are more than 1 m below sea level.
        /// </summary>
        private bool DiveWaterContact(Player p)
        {
            return p != null && boss.Combat != null && boss.Combat.Dive != null &&
                   boss.Combat.Dive.Present && (JormungandrTargeting.IsInWater(p) ||
                   p.transform.position.y + 1f < boss.SeaLevel);
        }

        /// <summary>
        /// A missing EnableCombatClimbing setting counts as enabled; the other conditions require a
        /// ready, emerged boss with shared health in a world this client takes part in.
        /// </summary>
        private bool EnabledForPlayer()
        {
            return boss != null && boss.Ready && !boss.SpawnEmergenceActive && boss.SharedHealth != null && LocalWorld() &&
                   (Plugin.EnableCombatClimbing == null || Plugin.EnableCombatClimbing.Value);
        }

        private void Update()
        {
            using JormungandrDiagnostics.TimingScope perfRider = JormungandrDiagnostics.Measure(JormPerformanceStage.Rider);
            // Releases any active ride when the boss stops qualifying, so no rider stays attached
            // to an unavailable boss.
            if (!EnabledForPlayer())
            {
                if (state != RideState.Free) Leave("boss unavailable");
                return;
            }
            if (state != RideState.Free)
            {
                if (player == null || body == null || Player.m_localPlayer != player)
                {
                    Leave("player changed");
                    return;
                }
                if (DiveWaterContact(player))
                {
                    Leave("dive water contact: no underwater transport");
                    return;
                }
                // During a ride, E only tries the neck ascent; BeginNeckTraverse fails unless the
                // state is Riding, so E does nothing while boarding.
                if (LocalShortcutGuard.CanUseShortcuts() && Input.GetKeyDown(KeyCode.E) &&
                    BeginNeckTraverse())
                    return;
                // Space releases a rider; during boarding it cancels the climb.
                if (LocalShortcutGuard.CanUseShortcuts() && Input.GetKeyDown(KeyCode.Space))
                {
                    // Space ends a ride as a natural jump, which in Leave carries over surface
                    // speed and marks the player as jump-returning; during boarding it only
                    // cancels the climb.
                    if (state == RideState.Riding)
                    {
                        Leave("natural jump");
                        return;
                    }
                    if (state == RideState.Boarding) Leave("climb cancelled by jump");
                }
                return;
            }
            // While on cooldown or with shortcuts blocked, any buffered press is dropped rather
            // than kept until later.
            if (Time.time < cooldown || !LocalShortcutGuard.CanUseShortcuts())
            {
                boardingPressUntil = 0f;
                return;
            }
            Player local = Player.m_localPlayer;
            if (local == null || DiveWaterContact(local) || Plugin.SimpleClimbEnabled?.Value != true || anchors == null)
            {
                boardingPressUntil = 0f;
                return;
            }
            // A buffered press is retried every frame before the key check, so the climb can start
            // without a second press.
            if (boardingPressUntil > 0f && TryBufferedBoarding(local)) return;
            if (!Input.GetKeyDown(KeyCode.E)) return;
            if (anchors.FindNearby(local, out JormungandrClimbAnchors.Anchor anchor, out float distance) &&
                TryBeginAssistedClimb(local, anchor, distance, false))
                return;
            JormungandrClimbAnchors.Anchor pending = default;
            float pendingGap = 0f;
            // When no anchor is close enough, a pressable boarding anchor within 10.5 m is
            // remembered for 0.75 s; TryBufferedBoarding starts the climb if the player comes into
            // range during that time.
            if (boss.Combat?.TryGetPressableBoardingAnchor(local,
                    out pending, out pendingGap) == true &&
                pendingGap <= 10.5f)
            {
                bufferedAnchor = pending;
                boardingPressUntil = Time.time + 0.75f;
                JormungandrDiagnostics.Event("CLIMB_PRESS_BUFFERED",
                    "gap=" + pendingGap.ToString("F2") + " spine=" + pending.Spine);
                return;
            }
            // distance is whatever FindNearby wrote, and is logged only for rejected presses.
            if (JormungandrDiagnostics.ExtremeActive)
                JormungandrDiagnostics.Event("CLIMB_PRESS_REJECT", "nearest=" + distance.ToString("F2"));
        }

        /// <summary>
        /// The buffer is cleared on expiry, on Space, or when the boarding window is closed. If the
        /// player is merely too far, it returns false and keeps the buffer for later frames.
        /// </summary>
        private bool TryBufferedBoarding(Player local)
        {
            if (Time.time > boardingPressUntil || Input.GetKeyDown(KeyCode.Space) ||
                boss.Combat?.BoardingWindowActive != true)
            {
                boardingPressUntil = 0f;
                return false;
            }
            if (!anchors.GetStart(bufferedAnchor, out Vector3 world, out Vector3 tangent))
                return false;
            Vector3 delta = local.transform.position - world;
            // 72.25 is 8.5 squared, so a press buffered at up to 10.5 m starts once the player is
            // within 8.5 m and not more than 1 m behind the start.
            if (Vector3.Dot(delta, tangent) < -1f || delta.sqrMagnitude > 72.25f) return false;
            boardingPressUntil = 0f;
            return TryBeginAssistedClimb(local, bufferedAnchor, delta.magnitude, false);
        }

        internal bool TryHookBoarding(Player local, int bone, Vector3 hitPoint,
            Collider hitSurface = null)
        {
            if (anchors == null || !JormungandrPolishRules.HookSection(bone) ||
                !boss.Surface(bone, 0f, out Vector3 center, out Vector3 across)) return false;
            // The side is picked from which half of the section's cross axis the hit point lies
            // in.
            float side = Vector3.Dot(hitPoint - center, across) < 0f ? -1f : 1f;
            JormungandrClimbAnchors.Anchor hookAnchor = new JormungandrClimbAnchors.Anchor(
                Mathf.Clamp(bone, -6, 81), side);
            if (!anchors.GetStart(hookAnchor, out Vector3 world, out _)) return false;
            Vector3 delta = local.transform.position - world;
            // Compared squared: the player must be within 155 m of the hit point, and the distance
            // to the anchor start only sets the approach time.
            float maxDistance = 155f * 155f;
            if ((local.transform.position - hitPoint).sqrMagnitude > maxDistance)
                return false;
            bool started = TryBeginAssistedClimb(local, hookAnchor, delta.magnitude, true);
            // Assigned after the start because TryBeginAssistedClimb clears hookSurface; while it
            // is set, boarding blends toward the top of the hooked collider.
            if (started) hookSurface = hitSurface;
            return started;
        }

        /// <summary>
        /// Every entry path into boarding passes these gates again, so a stale buffered or hooked
        /// request cannot start while already riding, dead, on cooldown or in dive water.
        /// </summary>
        private bool TryBeginAssistedClimb(Player local,
            JormungandrClimbAnchors.Anchor anchor, float distance, bool hook)
        {
            if (local == null || local != Player.m_localPlayer || local.GetHealth() <= 0f ||
                state != RideState.Free || !EnabledForPlayer() ||
                DiveWaterContact(local) || Plugin.SimpleClimbEnabled?.Value != true ||
                Time.time < cooldown)
                return false;
            // Approach time is distance over 12 m/s clamped to 0.65..2.8 s; for example, 6 m gives
            // 0.5 and is raised to 0.65, and 24 m gives 2.0.
            approachSeconds = Mathf.Clamp(distance / 12f, 0.65f, 2.8f);
            boardingPressUntil = 0f;
            activeAnchor = anchor;
            hookSurface = null;
            Enter(local, anchor.Spine, anchor.Side, true);
            // Enter can return without changing the state (no rigidbody or no surface frame), so
            // success is judged by the resulting state.
            if (state != RideState.Boarding) return false;
            JormungandrDiagnostics.Event(hook ? "CLIMB_HOOK_START" : "CLIMB_ASSIST_START",
                "spine=" + anchor.Spine + " distance=" + distance.ToString("F2"));
            return true;
        }

        private void FixedUpdate()
        {
            if (!EnabledForPlayer())
            {
                if (state != RideState.Free) Leave("boss unloading");
                return;
            }
            if (state == RideState.Free)
            {
                TryLandNaturally();
                return;
            }
            if (body == null || player == null)
            {
                Leave("player missing");
                return;
            }
            if (JormungandrDiagnostics.ExtremeActive || JormungandrDiagnostics.FullTestActive)
                JormungandrDiagnostics.TraceRiderStep(DiagnosticStatus, body.position, body.linearVelocity);
            // A seated rider is positioned only by the seat logic; everything below is skipped for
            // it.
            if (MoveFixedHeadSeat())
                return;
            if (DiveWaterContact(player))
            {
                Leave("dive water contact before transport");
                return;
            }
            // The lane tangent computed here is used later during boarding to orient the climber.
            if (!boss.Surface(spine, flank, out Vector3 lane, out Vector3 tangent))
            {
                Leave("no dorsal surface");
                return;
            }

            if (state == RideState.Boarding)
            {
                if (neckTraverse)
                {
                    MoveNeckTraverse();
                    return;
                }
                // Total climb time comes from the config clamped to 3..20 s, defaulting to 10. The
                // flank target slides from just under the anchor's side (0.997) to the centre line
                // along an eased curve.
                boardingTime += Time.fixedDeltaTime;
                float seconds = Plugin.SimpleClimbSeconds != null
                    ? Mathf.Clamp(Plugin.SimpleClimbSeconds.Value, 3f, 20f) : 10f;
                float progress = Mathf.Clamp01(boardingTime / seconds);
                float eased = Mathf.SmoothStep(0f, 1f, progress);
                float target = activeAnchor.Side * Mathf.Lerp(0.997f, 0f, eased);
                if (!boss.ClimbSurfaceFrame(activeAnchor.Spine, target, activeAnchor.Side,
                        out Vector3 surfaceCenter, out Vector3 outward, out Vector3 surfaceUp))
                {
                    Leave("climb surface vanished");
                    return;
                }
                Vector3 surfaceBoardingPosition = surfaceCenter + outward * 0.30f;
                // The body reaches the skin within the shorter of approachSeconds and 48% of the
                // climb; with a 10 s climb and a 2 s approach that is 2 s, and with a 3 s climb
                // and a 2.8 s approach it is 1.44 s.
                float arrive = Mathf.SmoothStep(
                    0f, 1f, Mathf.Clamp01(boardingTime / Mathf.Min(approachSeconds, seconds * 0.48f)));
                Vector3 from = Vector3.Lerp(boardingFrom, surfaceBoardingPosition, arrive);
                // The interpolated point is passed through KeepOutsideSkin for the anchor's
                // section with a 0.48 margin before any landing blending.
                Vector3 next = boss.KeepOutsideSkin(activeAnchor.Spine, from, 0.48f);
                // For a hook climb, the last 28% of progress blends toward 0.16 m above the hooked
                // collider's top.
                if (hookSurface != null && TryClimbLanding(out RaycastHit hookLanding))
                    next = Vector3.Lerp(next, hookLanding.point + Vector3.up * 0.16f,
                        Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.72f, 1f, progress)));
                RaycastHit verticalLanding = default;
                // From 80% progress, if fairly flat solid skin (normal Y at least 0.55) lies
                // below, the height eases toward 0.16 m above it between 83% and 99.5%, so the
                // climb settles onto a real surface.
                if (progress >= 0.80f &&
                    TryFindPhysicalSupport(next, out verticalLanding, false) &&
                    verticalLanding.normal.y >= 0.55f && boss.IsSolidSkin(verticalLanding.collider))
                {
                    float settle = Mathf.SmoothStep(
                        0f, 1f, Mathf.InverseLerp(0.83f, 0.995f, progress));
                    float landingY = verticalLanding.point.y + 0.16f;
                    next.y = Mathf.Lerp(next.y, landingY, settle);
                }
                if (body != null)
                {
                    body.useGravity = false;
                    // Velocities are only written on non-kinematic bodies; MovePosition still
                    // places a kinematic one.
                    if (!body.isKinematic)
                    {
                        body.linearVelocity = Vector3.zero;
                        body.angularVelocity = Vector3.zero;
                    }
                    body.MovePosition(next);
                    // Facing follows the spine tangent with a sign set by the anchor side,
                    // flattened to horizontal so the player stays upright.
                    Vector3 toward = -tangent * Mathf.Sign(activeAnchor.Side);
                    toward.y = 0f;
                    if (toward.sqrMagnitude > 0.01f)
                    {
                        Quaternion targetRotation = Quaternion.LookRotation(toward.normalized, Vector3.up);
                        body.MoveRotation(Quaternion.Slerp(body.rotation, targetRotation,
                            Mathf.Clamp01(Time.fixedDeltaTime * 10f)));
                        // The animation pose starts facing into the skin and blends to the travel
                        // facing over the last part of the eased progress (0.82..1).
                        Quaternion arrivalPose = Quaternion.LookRotation(-outward, surfaceUp);
                        float poseReveal = Mathf.SmoothStep(
                            0f, 1f, Mathf.InverseLerp(0.82f, 1f, eased));
                        JormungandrClimbAnimation.SetCurvedPose(Quaternion.Slerp(
                            arrivalPose, targetRotation, poseReveal));
                    }
                }
                previousSurface = surfaceCenter;
                // 6p(1-p) peaks at 1.5 at mid-climb and is clamped to 1, so animation speed rises
                // from 0.58 at the ends to 1.16 from about 21% to 79% progress.
                JormungandrClimbAnimation.Tick(Mathf.Lerp(0.58f, 1.16f,
                    Mathf.Clamp01(6f * progress * (1f - progress))));
                if (progress >= 0.999f)
                {
                    // Time spent waiting after progress completes; the handoff is abandoned after
                    // 1 s of failed contact checks.
                    handoffTime += Time.fixedDeltaTime;
                    // Never switch only because a timer elapsed. The player may
                    // herself move fast enough that her old raycast is present
                    // but actually far away. Free movement begins only from a
                    // genuine current seam-to-seam contact.
                    bool found = TryFindPhysicalSupport(body.position, out RaycastHit landing, false);
                    float gap = found ? Mathf.Abs(body.position.y - landing.point.y) : 999f;
                    // Handoff needs a surface no steeper than normal Y 0.20 within 0.40 m
                    // vertically; a missing hit uses a gap of 999 so it fails.
                    if (found && landing.normal.y >= 0.20f && gap <= 0.40f)
                    {
                        JormungandrClimbAnimation.End();
                        if (boss.Targeting != null) boss.Targeting.SetClimbing(player, false);
                        body.useGravity = climbHadGravity;
                        flank = 0f;
                        state = RideState.Riding;
                        StoreSupport(landing);
                        losingContact = 0f;
                        JormungandrDiagnostics.Event("CLIMB_END",
                            "bone=" + spine.ToString("F2") + " seconds=" + boardingTime.ToString("F2") +
                            " gap=" + gap.ToString("F3") +
                            " collider=" + landing.collider.name);
                        return;
                    }
                    if (handoffTime > 1f)
                    {
                        JormungandrDiagnostics.Event("CLIMB_HANDOFF_FAILED",
                            "spine=" + spine.ToString("F2") + " support=" + found +
                            " gap=" + gap.ToString("F3") + " position=" + body.position);
                        Leave("climb handoff: no physical contact");
                        return;
                    }
                    // While waiting, the diagnostic wait message is rate-limited to one every 0.33
                    // s.
                    if (handoffTime >= handoffNextLog)
                    {
                        handoffNextLog = handoffTime + 0.33f;
                        JormungandrDiagnostics.Event("CLIMB_HANDOFF_WAIT",
                            "seconds=" + boardingTime.ToString("F2") + " support=" + found +
                            " gap=" + gap.ToString("F3"));
                    }
                }
                return;
            }

            // A support that can no longer carry riders is dropped before the step. Re-acquisition
            // accepts only a foot contact, and after 0.65 s without one the ride ends.
            if (hasSupport && !boss.CanCarryRider(supportCollider)) hasSupport = false;
            // Never adopt a spatially close non-skin surface. It may be a door,
            // bucket, beam, trigger, or another unrelated small collider.
            if (!hasSupport && TryFindPhysicalSupport(body.position, out RaycastHit entry, true))
                StoreSupport(entry);
            if (!hasSupport)
            {
                losingContact += Time.fixedDeltaTime;
                if (losingContact > 0.65f) Leave("no solid dorsal contact");
                return;
            }
            // rigidMove is how far the stored contact point moved since the last step. A jump over
            // 20 m (400 squared) is treated as a collider discontinuity, not movement, and the
            // support is dropped instead.
            Vector3 expectedWorld = supportCollider.transform.TransformPoint(supportLocal);
            Vector3 rigidMove = expectedWorld - previousSupportWorld;
            RememberSurfaceVelocity(rigidMove);
            previousSupportWorld = expectedWorld;
            if (rigidMove.sqrMagnitude > 400f)
            {
                hasSupport = false;
                losingContact += Time.fixedDeltaTime;
                return;
            }
            // During an authored jump, gravity immediately or after a failed
            // downward hit must own the body. Only a genuinely waiting rider is
            // pinned to a still-animating skin piece.
            Vector3 requiredLift = losingContact <= 0.12f ? rigidMove : Vector3.zero;
            // Herding is applied only within 0.05 s of real contact. Lateral weight is 0 at
            // |flank| up to 0.32 and reaches 1 at 0.75.
            Vector3 herding = Vector3.zero;
            // Natural excess-weight herding: only while contact is fresh on
            // the already validated skin.
            if (losingContact < 0.05f && hasSupport)
            {
                if (boss.Surface(spine, 0f, out Vector3 _, out Vector3 frame))
                {
                    float lateral = Mathf.SmoothStep(0f, 1f,
                        Mathf.InverseLerp(0.32f, 0.75f, Mathf.Abs(flank)));
                    // Slope is a modifier, never required. A nearly flat rider
                    // far from the apex receives a clear outward needs-based
                    // herding impulse; a rider already on an extreme slope gets
                    // less augmentation, ending any latent ping-pong.
                    float slopeDamping = contactNormal.y >= 0.96f ? 0f
                        : Mathf.Lerp(0.4f, 1f, Mathf.Clamp01((0.96f - contactNormal.y) / 0.36f));
                    // Slope damping is 0 when normal Y is 0.96 or more, and rises from 0.4 to 1 as
                    // Y falls from 0.96 to 0.60. For example, flank 0.75 and normal Y 0.78 give
                    // damping 0.7 and a target of 0.945 m/s, approached at 1.6 m/s².
                    float targetSlide = 1.35f * lateral * slopeDamping;
                    slideSpeed = Mathf.MoveTowards(slideSpeed, targetSlide, 1.6f * Time.fixedDeltaTime);
                    // A flank of exactly zero counts as the positive side.
                    Vector3 outward = frame * (flank >= 0f ? 1f : -1f);
                    outward.y = 0f;
                    if (outward.sqrMagnitude > 0.01f)
                        herding = outward.normalized * (slideSpeed * Time.fixedDeltaTime);
                }
            }
            else slideSpeed = Mathf.MoveTowards(slideSpeed, 0f, 2f * Time.fixedDeltaTime);
            // The destination combines the support's own movement (only while fresh) and the
            // herding step; it is moved to only when the combined offset is not negligible.
            Vector3 desired = body.position + requiredLift + herding;
            // Never move a character through unknown space and ask the
            // collider afterward. That produced the legacy diagonal phase
            // shift. The position is known to be physical only if the destination
            // itself has an actual current seam-to-seam contact.
            if ((requiredLift + herding).sqrMagnitude > 0.0000001f)
                body.MovePosition(desired);
            // Support is confirmed at the destination itself, not at the old position, before
            // contact counts as kept.
            if (TryFindPhysicalSupport(desired, out RaycastHit now, true))
            { StoreSupport(now); losingContact = 0f; }
            // The skin gently sways while the final destination is below the
            // real surface by one small seam step. Recover it only for a body
            // rider that was contacting instantly before the vertical sway,
            // and only at an ordinary skin angle. This bridges collider mesh
            // step/edge altitude without teleports, vehicles, or any exposed
            // AI target to the player.
            else if (hasSupport && losingContact <= 0.20f && spine >= 3f && spine <= 69f &&
                     Mathf.Abs(flank) <= 0.65f && body.linearVelocity.y <= 0.50f &&
                     TryFindPhysicalSupport(desired, out now, false, 1.25f, true))
            {
                // Seam recovery needs spine 3..69, |flank| up to 0.65, vertical speed at most 0.5
                // m/s, and a neck seam up to 1.25 m above. For example, a seam 0.6 m above the
                // destination lifts the body by 0.68 m.
                float recover = now.point.y + 0.08f - desired.y;
                body.MovePosition(desired + Vector3.up * recover);
                StoreSupport(now);
                losingContact = 0f;
                JormungandrDiagnostics.Event("RIDER_SEAM_RECOVER",
                    "height=" + recover + " spine=" + spine +
                    " surface=" + now.collider.name);
            }
            else
            {
                losingContact += Time.fixedDeltaTime;
                // The gap message is logged only on the step that first crosses 0.12 s of missed
                // contact.
                if (losingContact > 0.12f && losingContact - Time.fixedDeltaTime <= 0.12f)
                    JormungandrDiagnostics.Event("SUPPORT_GAP", "position=" + body.position +
                        " spine=" + spine.ToString("F2") + " previous=" +
                        (supportCollider != null ? supportCollider.name : "none") +
                        " missedSeconds=" + losingContact.ToString("F3"));
                if (losingContact > 0.65f)
                {
                    Leave("actual solid contact lost");
                    return;
                }
            }
            // Spine and flank are re-derived from the nearest surface within 12 m of the
            // destination. When none is found, the previous values remain.
            if (boss.ClosestSurface(desired, 12f, out float nb, out float nf, out _, out string section))
            {
                spine = Mathf.Clamp(nb, -6f, 81f);
                flank = Mathf.Clamp(nf, -1.1f, 1.1f);
            }
            if (JormungandrDiagnostics.Enabled && Time.time >= nextLog)
            {
                nextLog = Time.time + 5f;
                Debug.Log("[Jormungandr/v31.34 RIDER] physical-contact carrier bone=" +
                          spine.ToString("F2") + " flank=" + (Mathf.Abs(flank) * 100f).ToString("F0") + "% shift=" +
                          requiredLift.magnitude.ToString("F3") + " slide=" + slideSpeed.ToString("F2") + "m/sm/step support=" +
                          (supportCollider != null ? supportCollider.name : "none"));
            }
        }

        /// <summary>
        /// Casts down against the hooked collider alone, from 1 m above its bounds through its
        /// centre, and accepts surfaces no steeper than normal Y 0.20.
        /// </summary>
        private bool TryClimbLanding(out RaycastHit hit)
        {
            hit = default;
            if (hookSurface == null || !boss.CanCarryRider(hookSurface)) return false;
            Bounds bounds = hookSurface.bounds;
            Vector3 origin = new Vector3(bounds.center.x, bounds.max.y + 1f, bounds.center.z);
            return hookSurface.Raycast(new Ray(origin, Vector3.down), out hit,
                bounds.size.y + 2f) && hit.normal.y >= 0.20f;
        }

        /// <summary>
        /// Invoked from outside this class. Returns true when the body was moved with, or held on,
        /// the animated skin, and leaves the rider in place and returns false when any gate
        /// rejects.
        /// </summary>
        internal bool CarryAnimatedSurface()
        {
            // A seated rider is placed by MoveFixedHeadSeat in FixedUpdate; this only reports
            // it as carried.
            if (headSeat) return true;
            if (state != RideState.Riding || player == null || body == null || body.isKinematic ||
                !hasSupport || !boss.CanCarryRider(supportCollider) || losingContact > 0.12f)
                return false;
            // The body's offset from the last support point is passed to CarryContact as
            // horizontal squared distance and vertical offset; when it rejects, nothing is
            // carried.
            Vector3 movement = body.position - previousSupportWorld;
            if (!JormungandrPolishRules.CarryContact(
                    new Vector2(movement.x, movement.z).sqrMagnitude, movement.y))
                return false;
            Vector3 expected = supportCollider.transform.TransformPoint(supportLocal);
            Bounds bounds = supportCollider.bounds;
            Vector3 origin = new Vector3(expected.x, bounds.max.y + 1f, expected.z);
            // The support collider is re-cast at the tracked point's current XZ from above its
            // bounds to find where its surface now is.
            if (!supportCollider.Raycast(new Ray(origin, Vector3.down),
                    out RaycastHit hit, bounds.size.y + 2f)) return false;
            // delta is the support surface's movement since the last stored point. Its unmodified
            // copy, release, is what gets recorded as surface velocity.
            Vector3 delta = hit.point - previousSupportWorld;
            if (!JormungandrPolishRules.CarryStep(delta.sqrMagnitude,
                    hit.normal.y, losingContact)) return false;
            Vector3 release = delta;
            // F50: an animated moving neck may continue to carry a rider after
            // E, but rotation under an idle player must not become sideways
            // translation around the circular motion plane.
            Vector3 horizontalCarry = Vector3.ProjectOnPlane(delta, Vector3.up);
            if (horizontalCarry.sqrMagnitude > 0.000001f && !player.IsDebugFlying())
            {
                Vector3 surfaceDirection = horizontalCarry.normalized;
                Vector3 offsetFromLast = Vector3.ProjectOnPlane(
                    body.position - previousSupportWorld, Vector3.up);
                // Signed distance of the body ahead of the last support point along the carry
                // direction.
                float distanceFromLast = Vector3.Dot(offsetFromLast, surfaceDirection);
                float offsetSquared = offsetFromLast.sqrMagnitude;
                float bodySpeedSquared = Vector3.ProjectOnPlane(body.linearVelocity, Vector3.up).sqrMagnitude;
                float correction = JormRiderStandRules.ReverseCorrection(
                    distanceFromLast, offsetSquared, bodySpeedSquared,
                    player.GetMoveDir().sqrMagnitude, hit.normal.y, slideSpeed);
                if (correction > 0f)
                {
                    delta += surfaceDirection * correction;
                    if (JormungandrDiagnostics.FullTestActive)
                    {
                        standCorrections++;
                        standDistance += correction;
                        if (Time.time >= standReportAt)
                        {
                            standReportAt = Time.time + 1f;
                            JormungandrDiagnostics.Detail("RIDER_IDLE_REVERSE",
                                "corrections=" + standCorrections + " meters=" + standDistance +
                                " normalY=" + hit.normal.y);
                            standCorrections = 0;
                            standDistance = 0f;
                        }
                    }
                }
            }
            // The destination is tested with a 3 m roof. Surface found more than 0.08 m above it
            // lifts the body to 0.08 m above that surface; rises over 3.08 m are not applied.
            Vector3 destination = body.position + delta;
            // Stand/animation can present one physically printed step far above
            // a player who is herded along its rim. If the true surface is near
            // ABOVE the carried destination, recover that small rendered height
            // instead of leaving the player floating. A long rise is still
            // ignored, so this can neither snap a distant body upward nor
            // convert a distant helper/path into a coordinate teleport.
            if (TryFindPhysicalSupport(destination, out RaycastHit rimLanding, false,
                    carryRoof: 3f) && rimLanding.point.y > destination.y + 0.08f)
            {
                float rise = rimLanding.point.y + 0.08f - destination.y;
                if (rise <= 3.08f)
                {
                    delta.y += rise;
                    hit = rimLanding;
                    JormungandrDiagnostics.Detail("RIDER_SURFACE_RECOVER",
                        "height=" + rise + " surface=" + rimLanding.collider.name);
                }
            }
            // Surface velocity is taken from the raw support movement, before the stand and rim
            // corrections.
            RememberSurfaceVelocity(release);
            if (delta.sqrMagnitude > 0.0000001f)
                body.position = body.position + delta;
            StoreSupport(hit);
            // Set after StoreSupport so the carried contact normal replaces the smoothed value
            // unblended.
            contactNormal = hit.normal;
            if (TryFindPhysicalSupport(body.position, out RaycastHit settled, true))
            {
                StoreSupport(settled);
                losingContact = 0f;
            }
            return true;
        }

        /// <summary>
        /// World render offset converted to the visual's local space and added to it; it is
        /// subtracted again before any new offset is applied.
        /// </summary>
        private Vector3 renderLocalOffset;
        private Player renderPlayer;
        private Transform renderVisual;

        /// <summary>
        /// Removing the previous offset before a new one is added keeps offsets from accumulating
        /// frame after frame.
        /// </summary>
        internal void ResetPresentationOffset()
        {
            if (renderVisual != null) renderVisual.localPosition -= renderLocalOffset;
            renderLocalOffset = Vector3.zero;
        }

        /// <summary>
        /// Runs each LateUpdate: the old offset is removed first, and a new one is added only for a
        /// Riding rider in fresh contact with a physical section.
        /// </summary>
        private void RenderCarry()
        {
            ResetPresentationOffset();
            if (state != RideState.Riding || player == null || body == null ||
                body.isKinematic || player.IsDebugFlying() || !hasSupport ||
                losingContact > 0.12f || !boss.CanCarryRider(supportCollider) ||
                !boss.TryGetPhysicalSection(supportCollider, out int section, out bool _)) return;
            // The Animator transform is looked up once per player and is used only if it differs
            // from the player root, so the root itself is never offset.
            if (renderPlayer != player || renderVisual == null)
            {
                renderPlayer = player;
                Animator animator = player.GetComponentInChildren<Animator>();
                renderVisual = animator != null && animator.transform != player.transform
                    ? animator.transform : null;
            }
            if (renderVisual == null || renderVisual.parent == null ||
                !boss.TryRiderRenderOffset(section, body.position, out Vector3 worldOffset))
                return;
            renderLocalOffset = renderVisual.parent.InverseTransformVector(worldOffset);
            renderVisual.localPosition += renderLocalOffset;
        }

        /// <summary>
        /// The render offset is applied before the climb pose, and the curved pose is applied only
        /// while boarding.
        /// </summary>
        private void LateUpdate()
        {
            RenderCarry();
            if (state != RideState.Boarding || player == null) return;
            JormungandrClimbAnimation.ApplyCurvedPose();
        }

        /// <summary>
        /// Casts down from 2.3 m plus carryRoof above each probe over 5 m plus carryRoof, covering
        /// up to 2.7 m below the point. Slope limits are normal Y 0.10 for tail hull, 0.16 for
        /// detail pieces and 0.28 otherwise.
        /// </summary>
        private bool TryFindPhysicalSupport(Vector3 at, out RaycastHit result,
            bool feetOnly = false, float carryRoof = 0f, bool seamRoof = false)
        {
            result = default;
            if (boss == null) return false;
            float best = float.MaxValue;
            bool found = false;
            for (int p = 0; p < FootprintProbes.Length; p++)
            {
                if (p > 0 && found) break;
                int hits = Physics.RaycastNonAlloc(at + FootprintProbes[p] +
                    Vector3.up * (2.3f + carryRoof), Vector3.down, supportHits,
                    5f + carryRoof, ~0, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < hits; i++)
                {
                    RaycastHit hit = supportHits[i];
                    if (!boss.CanCarryRider(hit.collider)) continue;
                    bool physical = boss.TryGetPhysicalSection(
                        hit.collider, out int section, out bool head);
                    bool tail = physical && section >= 70 && !head;
                    bool detail = boss.IsPhysicalDetail(hit.collider);
                    if (hit.normal.y < (tail ? 0.10f : detail ? 0.16f : 0.28f)) continue;
                    // gap is positive when the surface lies below the point.
                    float gap = at.y - hit.point.y;
                    float value = Mathf.Abs(gap);
                    // A neck seam is body skin in sections 3..69, within 2.5 sections of the
                    // current spine, no steeper than normal Y 0.45, lying 0.08 m to carryRoof
                    // above the point.
                    bool neckSeam = physical && !head &&
                        section >= 3 && section <= 69 &&
                        Mathf.Abs(section - spine) <= 2.5f &&
                        hit.normal.y >= 0.45f && gap < -0.08f && -gap <= carryRoof;
                    if (seamRoof && !neckSeam) continue;
                    // A surface up to carryRoof above the point skips the distance checks below,
                    // so rim recovery can reach higher than normal support.
                    bool rimLanding = carryRoof > 0f && gap < 0f && -gap <= carryRoof;
                    if (!rimLanding)
                    {
                        // Ordinary physical steps and modern neck detail pieces
                        // may be a couple of metres away while the dorsal rider
                        // interpolates between collider/regeneration lanes.
                        if (feetOnly && !JormTargetRules.HasRiderFootContact(gap, hit.normal.y)) continue;
                        // Without the foot rule, distance limits are 2.65 m for tail hull, 2.35 m
                        // for detail pieces and 2.20 m otherwise.
                        if (!feetOnly &&
                            value > (tail ? 2.65f : detail ? 2.35f : 2.20f)) continue;
                    }
                    // Supports must be spatially continuous. SphereColliders
                    // and the exact point multi-probe are slight tie breakers
                    // only; no marker lookup may outrank true contact/path.
                    float score = value + (hit.collider is SphereCollider ? 0.2f : 0f) +
                                  (p > 0 ? 0.2f : 0f);
                    // Lowest score wins: |gap| plus 0.2 for a SphereCollider and 0.2 for an offset
                    // probe. For example, a box 0.5 m below (0.5) beats a sphere 0.4 m below
                    // (0.6).
                    if (score >= best) continue;
                    result = hit;
                    best = score;
                    found = true;
                }
            }
            return found;
        }

        /// <summary>
        /// True only for names made of the solid-skin prefix followed by an integer of 70 or more.
        /// </summary>
        private static bool IsTailHull(Collider collider)
        {
            if (collider == null || collider.name == null || !collider.name.StartsWith("Jormungandr_SolidSkin_")) return false;
            return int.TryParse(collider.name.Substring("Jormungandr_SolidSkin_".Length), out int index) && index >= 70;
        }

        /// <summary>
        /// A hit with no collider is ignored. Otherwise it becomes the tracked support, with the
        /// normal blended 18% toward the new hit when support already existed.
        /// </summary>
        private void StoreSupport(RaycastHit hit)
        {
            if (hit.collider == null) return;
            // A topology seam can produce a brief wrong normal. Smooth that one
            // contact, but accept a real gradual slope immediately.
            contactNormal = hasSupport ? Vector3.Slerp(contactNormal, hit.normal.normalized, 0.18f)
                                       : hit.normal.normalized;
            // The change message is logged only when the support switches to a different collider.
            bool changed = supportCollider != hit.collider;
            supportCollider = hit.collider;
            if (changed)
            {
                string detailName = null;
                bool detail = boss != null && boss.TryGetSurfaceDetailName(supportCollider, out detailName);
                JormungandrDiagnostics.Event("SUPPORT_CHANGE",
                    "new=" + supportCollider.name + (detail ? " sourcePart=" + detailName : "") +
                    " bone=" + spine.ToString("F2") + " flank=" + flank.ToString("F3") +
                    " supportGap=" + Mathf.Abs(body.position.y - hit.point.y).ToString("F3") +
                    " point=" + hit.point + " normal=" + hit.normal);
            }
            // The hit is stored in local space and its current world position recorded, so the
            // next step's movement is measured from this exact point.
            supportLocal = supportCollider.transform.InverseTransformPoint(hit.point);
            previousSupportWorld = supportCollider.transform.TransformPoint(supportLocal);
            hasSupport = true;
        }

        /// <summary>
        /// A falling or standing local player lands only when not in water, not in debug flight,
        /// not rising faster than 1.5 m/s, in foot contact with the skin and not on a boat.
        /// </summary>
        private void TryLandNaturally()
        {
            if (Time.time < cooldown || Player.m_localPlayer == null) return;
            Player p = Player.m_localPlayer;
            if (JormungandrTargeting.IsInWater(p) || p.IsDebugFlying()) return;
            Rigidbody rb = p.GetComponent<Rigidbody>();
            if (rb == null || rb.linearVelocity.y > 1.5f) return;
            if (!TryFindPhysicalSupport(rb.position, out RaycastHit landing, true)) return;
            if (boss.Targeting != null && boss.Targeting.IsOnBoat(p)) return;
            // Without a close surface frame, fall back to the physical section
            // of the landing collider.
            if (!boss.ClosestSurface(rb.position, 2.7f, out float bone, out float flank,
                    out _, out _))
            {
                // Without a surface frame within 2.7 m, the landing collider's section is used
                // instead: head colliders map to -2, otherwise the section number (section 40
                // gives 40) with flank 0.
                if (!boss.TryGetPhysicalSection(landing.collider, out int section,
                        out bool headSupport)) return;
                bone = headSupport ? -2f : section; flank = 0f;
                JormungandrDiagnostics.Event("RIDER_DETAIL_LAND", "collider=" +
                    landing.collider.name + " section=" + section + " head=" + headSupport +
                    " feet=" + rb.position);
            }

            // Landing is refused when AllowAttackLanding rejects the combination of whether the
            // landing bone or the collider's section is under attack contact and whether this
            // player is jump-returning.
            JormBodyResource attackSections = boss.Combat?.AttackContactSections ?? JormBodyResource.None;
            if (!JormungandrPolishRules.AllowAttackLanding(
                    JormungandrCombatController.AttackSectionContains(attackSections, (int)bone,
                        bone < 0f) ||
                    boss.TryGetPhysicalSection(landing.collider, out int attackSection, out bool attackHead) &&
                    JormungandrCombatController.AttackSectionContains(attackSections, attackSection,
                        attackHead),
                    IsJumpReturning(p)))
                return;
            Enter(p, bone, flank, false);
            jumpReturning = null;
            jumpReturnUntil = 0f;
            // Support is stored only if Enter reached Riding, because Enter can return without
            // changing the state.
            if (state == RideState.Riding) StoreSupport(landing);
        }

        /// <summary>
        /// Resets all support tracking, then enters Boarding for an E climb or Riding for a natural
        /// landing. If no surface frame exists at the spot, it calls Leave and returns with the
        /// state unchanged.
        /// </summary>
        private void Enter(Player local, float contact, float lateral, bool climbWithE)
        {
            Rigidbody rb = local.GetComponent<Rigidbody>();
            if (rb == null)
            {
                Debug.LogWarning("[Jormungandr/v31.34 RIDER] Player Rigidbody missing");
                return;
            }
            player = local;
            body = rb;
            spine = Mathf.Clamp(contact, -6f, 81f);
            flank = Mathf.Clamp(lateral, -0.95f, 0.95f);
            losingContact = 0f;
            slideSpeed = 0f;
            contactNormal = Vector3.up;
            hasSupport = false;
            supportCollider = null;
            if (!boss.Surface(spine, flank, out previousSurface, out Vector3 _))
            {
                Leave("surface vanished");
                return;
            }
            JormungandrDiagnostics.Event("RIDER_ENTER", "mode=" + (climbWithE ? "E-boarding" : "natural") +
                " spine=" + spine.ToString("F2") + " flank=" + flank.ToString("F3") + " position=" + body.position);

            if (climbWithE)
            {
                state = RideState.Boarding;
                boardingFrom = body.position;
                boardingTime = 0f;
                handoffTime = 0f;
                handoffNextLog = 0f;
                // Gravity is saved here and restored by the handoff or by Leave.
                climbHadGravity = body.useGravity;
                body.useGravity = false;
                if (!body.isKinematic) body.linearVelocity = Vector3.zero;
                JormungandrClimbAnimation.Begin(local);
                if (boss.Targeting != null) boss.Targeting.SetClimbing(local, true);
                JormungandrAudio.PlayerSound("climb_start", local.transform.position);
                JormungandrDiagnostics.Event("CLIMB_START", "spine=" + spine.ToString("F1") +
                    " side=" + activeAnchor.Side + " player=" + body.position);
                Debug.Log("[Jormungandr/v32.10 CLIMB] Anchor ascent, moving skin, no free climbing.");
            }
            else
            {
                state = RideState.Riding;
                Debug.Log("[Jormungandr/v31.34 RIDER] natural dorsal landing bone=" + spine.ToString("F1"));
            }
        }

        /// <summary>
        /// Releases the current rider and guarantees at least 0.65 s of cooldown, longer than the
        /// 0.45 s Leave sets. This reason keeps any jump-return window.
        /// </summary>
        internal void PreventAttackPickup(Player candidate)
        {
            if (player == candidate && state != RideState.Free) Leave("attack overlap");
            cooldown = Mathf.Max(cooldown, Time.time + 0.65f);
        }

        /// <summary>
        /// Acts only when the rider's lane is inside the given section range and flank limit. The
        /// rigidbody is kept because Leave clears body before the impulse is applied.
        /// </summary>
        internal bool ReleaseBodyRider(float first, float last, Vector3 impulse,
            string reason, float maxFlank = 1.2f)
        {
            if (state == RideState.Free || body == null ||
                !JormTargetRules.InRiderLane(spine, flank, first, last, maxFlank))
                return false;
            Rigidbody released = body;
            // Must run before Leave, because PrepareBossLanding grants protection only while still
            // Riding.
            if (boss.Combat?.State == JormCombatState.Engaged) PrepareBossLanding();
            Leave(reason);
            released.AddForce(impulse, ForceMode.VelocityChange);
            return true;
        }

        internal void ShakeOffHead(Vector3 impulse)
        {
            // Only riders at spine 24 or below are thrown; the impulse is a direct velocity
            // change.
            if (state == RideState.Free || body == null || spine > 24f) return;
            Rigidbody released = body;
            Leave("head shake");
            released.AddForce(impulse, ForceMode.VelocityChange);
        }

        /// <summary>
        /// The head seat is ended and the render offset removed even when already Free, so they are
        /// undone before the early return.
        /// </summary>
        private void Leave(string why)
        {
            EndFixedHeadSeat(player);
            ResetPresentationOffset();
            if (state == RideState.Free) return;
            Debug.Log("[Jormungandr/v31.34 RIDER] FREE " + why);
            JormungandrDiagnostics.Event("RIDER_LEAVE", "reason=" + why +
                " bone=" + spine.ToString("F2") +
                " support=" + (supportCollider != null ? supportCollider.name : "none") +
                " losingContact=" + losingContact.ToString("F3"));
            if (state == RideState.Boarding)
            {
                JormungandrClimbAnimation.End();
                if (boss != null && boss.Targeting != null && player != null) boss.Targeting.SetClimbing(player, false);
                if (body != null) body.useGravity = climbHadGravity;
            }
            // A natural jump adds the missing carrier speed along the surface's horizontal motion,
            // if that motion was recorded within 0.14 s, and marks the player as jump-returning
            // for 30 s.
            if (why == "natural jump")
            {
                if (body != null && !body.isKinematic &&
                    Time.time - surfaceVelocityAt < 0.14f)
                {
                    Vector3 flat = Vector3.ProjectOnPlane(surfaceVelocity, Vector3.up);
                    float surfaceSpeed = flat.magnitude;
                    if (surfaceSpeed > 0.01f)
                    {
                        Vector3 surfaceDirection = flat / surfaceSpeed;
                        float alongVelocity = Vector3.Dot(body.linearVelocity, surfaceDirection);
                        float carry = (float)JormFinalPolishRules.MissingCarrierSpeed(
                            alongVelocity, surfaceSpeed);
                        body.linearVelocity += surfaceDirection * carry;
                    }
                }
                jumpReturning = player;
                jumpReturnUntil = Time.time + 30f;
            }
            else if (why != "attack overlap")
            {
                jumpReturning = null;
                jumpReturnUntil = 0f;
            }
            EndFixedHeadSeat(player);
            state = RideState.Free;
            neckTraverse = false;
            hasSupport = false;
            supportCollider = null;
            slideSpeed = 0f;
            contactNormal = Vector3.up;
            player = null;
            body = null;
            // A jump gets a 0.12 s cooldown so landing back is possible almost at once; every
            // other reason waits 0.45 s.
            cooldown = Time.time + (why == "natural jump" ? 0.12f : 0.45f);
        }

        /// <summary>
        /// Disabling or destroying the component releases any rider, restoring gravity and the
        /// visual offset.
        /// </summary>
        private void OnDisable() { Leave("disabled"); }
        private void OnDestroy() { Leave("destroyed"); }
    }
}

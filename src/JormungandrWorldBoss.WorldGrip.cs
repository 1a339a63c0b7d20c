/*
 * Serializes, checks and restores the serpent's swim state when ownership changes hands, and plans
 * rescue paths that are tested against the arena and the serpent's own body. CaptureMotionHandover
 * writes a binary snapshot, deflates it and Base64-encodes it behind MotionTag. It then decodes
 * the result once through TryExtractMotion, so a snapshot is sent only if it passes the receiver's
 * own checks. RestoreMotionHandover decodes the same format and tests the root, route or rescue
 * path against the patrol course and arena water. It then applies the state, rebuilds the body and
 * rolls back when the bones do not land on the saved pose. The writer and the reader must keep
 * exactly the same field order.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Vector2 = System.Numerics.Vector2;

namespace JormungandrWorldSerpent;

public sealed partial class JormungandrWorldBoss
{
    /// <summary>
    /// Reads X, Y and Z in that order, each with its own bounds passed to Read: ±15000 on the
    /// horizontal axes and ±2000 on the vertical one.
    /// </summary>
    private static Vector3 Vec(System.IO.BinaryReader r) {
        return new Vector3(Read(r, -15000f, 15000f),
                           Read(r, -2000f, 2000f), Read(r, -15000f, 15000f));
    }

    private static Quaternion Rot(System.IO.BinaryReader r) {
        // Each of the four components is bounded to ±1.01, and a quaternion whose squared length
        // differs from 1 by more than 0.02 fails the whole snapshot instead of being normalized.
        Quaternion q = new(Read(r, -1.01f, 1.01f),
            Read(r, -1.01f, 1.01f), Read(r, -1.01f, 1.01f),
            Read(r, -1.01f, 1.01f));
        if (Mathf.Abs(Quaternion.Dot(q, q) - 1f) > 0.02f) throw new System.IO.InvalidDataException("motion quaternion");
        return q;
    }

    /// <summary>
    /// Writes the count, then each point's position and distance; route points also carry their
    /// radius, with positive infinity written as -1 so ReadPoints can map it back.
    /// </summary>
    private static void PutPoints(System.IO.BinaryWriter w, List<SwimPoint> points, bool route) {
        w.Write(points.Count);
        foreach (SwimPoint p in points) { Put(w, p.Position); w.Write(p.Distance); if (route) w.Write(float.IsPositiveInfinity(p.Radius) ? -1f : p.Radius); }
    }

    private static void ReadPoints(System.IO.BinaryReader r, List<SwimPoint> points, bool route) {
        int count = r.ReadInt32();
        // A count of exactly one is rejected along with negative counts and counts above
        // MotionMaxPoints, so trails and routes arrive either empty or with at least two points.
        if (count < 0 || count > MotionMaxPoints || count == 1) throw new System.IO.InvalidDataException("motion point count");
        for (int i = 0; i < count; i++) {
            SwimPoint p = new() { Position = Vec(r), Distance = Read(r, -1e7f, 1e7f) };
            if (route) {
                float radius = Read(r, -1f, 1e7f);
                // -1 is the only negative value allowed, because it encodes an unbounded radius.
                if (radius < 0f && radius != -1f) throw new System.IO.InvalidDataException("motion radius");
                p.Radius = radius == -1f ? float.PositiveInfinity : radius;
            }
            // Distances must strictly increase, and the straight gap between neighbours may exceed
            // the distance advance by at most one unit: distances 10 and 18 allow positions 9
            // apart but reject 9.5.
            if (i > 0) { SwimPoint previous = points[i - 1]; float advance = p.Distance - previous.Distance;
                if (advance <= 0f || Vector3.Distance(p.Position, previous.Position) > advance + 1f) throw new System.IO.InvalidDataException("motion point spacing"); }
            points.Add(p);
        }
    }

    internal string CaptureMotionHandover() {
        // Returns an empty string whenever no snapshot should be taken, such as during emergence,
        // during the hold, recontact or dive-deferral windows, while a rescue is still waiting or
        // mixed with a combat route, or when a list is too long to serialize.
        if (!ready || SharedHealth == null || SharedHealth.Dead || emerging || swimClipState == null || combat == null || (!combat.CanCheckpointSwim || (rescueSteering && (rescuePath == null || rescueHoldUntil > Time.time || CombatRouteActive)) || GuardedTailRouteActive || DiveRejoinPending || Time.time < boardingHoldUntil || Time.time < tailPressureUntil || Time.time < chaseRecontactUntil || Time.time < diveRecontactUntil || swimTrail.Count > MotionMaxPoints || combatRoute.Count > MotionMaxPoints)) return "";
        // The reader rejects any route or rescue snapshot with fewer than two trail points, so
        // capture stops here rather than producing data that would fail on the other side.
        if (CombatRouteActive || rescueSteering) { if (swimTrail.Count < 2) return ""; }
        try {
            // Geometry is refreshed first so that the bone transforms written at the end match the
            // current root.
            RefreshGeometry();
            using System.IO.MemoryStream raw = new();
            using (System.IO.BinaryWriter writer = new(raw, System.Text.Encoding.UTF8, true)) {
                // This format marker is the first thing TryExtractMotion checks; every write after
                // it must follow the order the reader uses.
                writer.Write(45401);
                Put(writer, transform.position); Put(writer, transform.forward); Put(writer, initialForward); Put(writer, headGuideOffset);
                // The phase is wrapped into [0,1) to fit the reader's 0 to 1 bound.
                writer.Write(travelled); writer.Write(swimSeconds); writer.Write(Mathf.Repeat(swimClipState.normalizedTime, 1f)); writer.Write(patrol.StartAngle);
                Put(writer, trailPosition); writer.Write(trailDistance); PutPoints(writer, swimTrail, false); PutPoints(writer, combatRoute, true);
                writer.Write(pursuitDistance); writer.Write(pursuitEnd); writer.Write(pursuitSpeed); writer.Write(passApproachDistance); writer.Write(reverseAtRejoin);
                writer.Write(CombatRouteNearPass); writer.Write(CombatRouteTurning);
                // A missing player is written as ID 0.
                writer.Write(routeTargetPlayer?.GetPlayerID() ?? 0L); Put(writer, routeTargetPosition); Put(writer, routeTargetVelocity);
                // Timers are stored as elapsed or remaining seconds, clamped to the reader's
                // bounds of 12 and 5, so the receiver can rebase them on its own Time.time.
                writer.Write(Mathf.Clamp(Time.time - routeTargetSampleAt, 0f, 12f)); writer.Write(Mathf.Clamp(nextRouteCheck - Time.time, 0f, 5f)); writer.Write(Mathf.Clamp(nextSteering - Time.time, 0f, 5f)); writer.Write(speedFactor);
                writer.Write(routeReplans); writer.Write(combatPassNumber); writer.Write(activeApproachPattern);
                writer.Write(rescueSteering);
                if (rescueSteering) {
                    rescuePath.WriteMotion(writer); writer.Write(rescueTravel); Put(writer, rescueAim);
                    writer.Write(rescuePlayer?.GetPlayerID() ?? 0L); writer.Write(rescueReturning); writer.Write(rescueRejoinReverse); writer.Write(rescueRejoinDistance);
                }
                // Writes BoneCount bones, then the head control, then the jaw control; the restore
                // compares transforms in this same order.
                for (int i = 0; i < BoneCount + 2; i++) {
                    Transform t = i < BoneCount ? bones[i] : i == BoneCount ? headControl : jawControl;
                    Put(writer, t.position); Put(writer, t.rotation);
                }
            }
            // The uncompressed size is capped here because the reader stops decompressing once the
            // output passes MotionMaxBytes.
            if (raw.Length > MotionMaxBytes) return "";
            using System.IO.MemoryStream compressed = new();
            using (System.IO.Compression.DeflateStream d = new(compressed, System.IO.Compression.CompressionLevel.Fastest, true)) d.Write(raw.GetBuffer(), 0, (int)raw.Length);
            string tag = MotionTag + Convert.ToBase64String(compressed.ToArray());
            // TryExtractMotion strips the tag from the string it is given, so a copy is decoded
            // instead.
            string probe = tag;
            if (!TryExtractMotion(ref probe, out _)) {
                JormungandrDiagnostics.Trace(JormungandrDiagnostics.CaptureOption.OwnerHandover, "NET_MOTION_CAPTURE_REJECT", "reason=invalid_motion_data", false);
                return "";
            }
            return tag;
        } catch (Exception e) { JormungandrDiagnostics.LogException("NET_MOTION_CAPTURE", e); return ""; }
    }

    /// <summary>
    /// Decodes the last motion tag in state into a Motion, and removes that tag and its payload
    /// from state whether or not decoding succeeds. The payload runs from the end of MotionTag to
    /// the next '~', or to the end of the string if there is none.
    /// </summary>
    private static bool TryExtractMotion(ref string state, out Motion motion) {
        motion = null;
        if (string.IsNullOrEmpty(state)) return false;
        int at = state.LastIndexOf(MotionTag, StringComparison.Ordinal);
        if (at < 0) return false;
        int end = state.IndexOf('~', at + MotionTag.Length); if (end < 0) end = state.Length;
        string encoded = state.Substring(at + MotionTag.Length, end - at - MotionTag.Length);
        state = state.Remove(at, end - at); // always cleaned, even on failure
        // A Base64 payload longer than 65536 characters is rejected before any decoding.
        if (encoded.Length > 65536) return false;
        try {
            using System.IO.MemoryStream packed = new(Convert.FromBase64String(encoded), false);
            using System.IO.Compression.DeflateStream d = new(packed, System.IO.Compression.CompressionMode.Decompress);
            using System.IO.MemoryStream raw = new(); byte[] buffer = new byte[2048]; int n;
            // Output is read in 2048-byte chunks, and decompression stops as soon as it would pass
            // MotionMaxBytes, so a small payload cannot expand without limit.
            while ((n = d.Read(buffer, 0, buffer.Length)) > 0) { if (raw.Length + n > MotionMaxBytes) return false; raw.Write(buffer, 0, n); }
            raw.Position = 0; using System.IO.BinaryReader r = new(raw);
            if (r.ReadInt32() != 45401) return false;
            Motion m = new() {
                Root = Vec(r), Forward = Vec(r), InitialForward = Vec(r), Guide = Vec(r),
                Travel = Read(r, -1e7f, 1e7f), Seconds = Read(r, 0f, 1e7f),
                Phase = Read(r, 0f, 1f), StartAngle = Read(r, -1e6f, 1e6f),
                TrailRoot = Vec(r), TrailDistance = Read(r, -1e7f, 1e7f) };
            ReadPoints(r, m.Trail, false); ReadPoints(r, m.Route, true);
            m.PursuitDistance = Read(r, 0f, 10000f); m.PursuitEnd = Read(r, -1e7f, 1e7f);
            m.PursuitSpeed = Read(r, 0f, 150f); m.PassDistance = Read(r, 0f, 10000f); m.Reverse = r.ReadBoolean();
            m.NearPass = r.ReadBoolean(); m.Turning = r.ReadBoolean(); m.Target = r.ReadInt64(); m.TargetPosition = Vec(r);
            m.TargetVelocity = Vec(r); m.TargetAge = Read(r, 0f, 12f); m.RouteDelay = Read(r, 0f, 5f); m.SteeringDelay = Read(r, 0f, 5f);
            m.SafetyFactor = Read(r, 0f, 1f); m.Replans = r.ReadInt32(); m.PassNumber = r.ReadInt32(); m.Pattern = r.ReadInt32();
            if (r.ReadBoolean()) { m.Rescue = JormRescuePath.ReadMotion(r); m.RescueTravel = r.ReadDouble(); m.RescueAim = Vec(r); m.RescueTarget = r.ReadInt64();
                m.RescueReturning = r.ReadBoolean(); m.RescueReverse = r.ReadBoolean(); m.RescueRejoin = Read(r, -1e7f, 1e7f);
                // A rescue snapshot must have finite travel inside the path length, no combat
                // route and at least two trail points.
                if (double.IsNaN(m.RescueTravel) || double.IsInfinity(m.RescueTravel) || m.RescueTravel < 0d || m.RescueTravel > m.Rescue.Length ||
                    m.Route.Count != 0 || m.Trail.Count < 2) return false; }
            for (int i = 0; i < BoneCount + 2; i++) {
                m.Positions[i] = Vec(r); m.Rotations[i] = Rot(r);
                // Every bone and control must lie within 650 units of the root, since 422500 is
                // 650 squared.
                Vector3 off = m.Positions[i] - m.Root; if (off.sqrMagnitude > 422500f) return false;
            }
            // Every byte must be consumed, both forward vectors must be horizontal and of unit
            // length, the guide offset must be within 150 units, and the counters must be
            // non-negative.
            if (raw.Position != raw.Length || Mathf.Abs(m.Forward.sqrMagnitude - 1f) > 0.02f ||
                Mathf.Abs(m.InitialForward.sqrMagnitude - 1f) > 0.02f || Mathf.Abs(m.Forward.y) > 0.01f ||
                Mathf.Abs(m.InitialForward.y) > 0.01f || m.Guide.sqrMagnitude > 22500f || m.Replans < 0 ||
                m.PassNumber < 0) return false;
            if (m.Trail.Count > 0) {
                // The trail must reach at least 380 and at most 800 units behind its head, with no
                // point ahead of it. For example, with TrailDistance 1000 the first point must lie
                // between 200 and 620.
                if (m.Trail[0].Distance > m.TrailDistance - 380f || m.Trail[m.Trail.Count - 1].Distance > m.TrailDistance ||
                    m.TrailDistance - m.Trail[0].Distance > 800f) return false;
                Vector3 rootOff = m.TrailRoot - m.Root; if (rootOff.sqrMagnitude > 1f) return false;
            }
            // A route must start at distance 0, keep the pursuit point on the route and come with
            // a trail of at least two points.
            if (m.Route.Count > 0 && (m.Trail.Count < 2 || m.PursuitDistance > m.Route[m.Route.Count - 1].Distance || m.Route[0].Distance != 0f)) return false;
            motion = m; return true;
        } catch (Exception e) when (e is System.IO.InvalidDataException or System.IO.IOException or FormatException or ArgumentException or OverflowException) { return false; }
    }

    /// <summary>
    /// Cuts out the last motion tag without decoding it and returns it with its MotionTag prefix,
    /// or returns an empty string when state holds no tag.
    /// </summary>
    internal static string ExtractMotionHandover(ref string state) {
        if (string.IsNullOrEmpty(state)) return "";
        int at = state.LastIndexOf(MotionTag, StringComparison.Ordinal);
        if (at < 0) return "";
        int end = state.IndexOf('~', at + MotionTag.Length); if (end < 0) end = state.Length;
        string tag = state.Substring(at, end - at); state = state.Remove(at, end - at); return tag;
    }

    /// <summary>
    /// Returns true when a planned point stays clear of the saved trail; it uses the same test as
    /// RouteCrossesBody, but on the snapshot's trail instead of the live one.
    /// </summary>
    private bool ClearSavedTrail(Motion m, Vector3 point, float ahead) {
        foreach (SwimPoint p in m.Trail) {
            // after is how far behind the head a sample will be once the head moves on by ahead.
            // With TrailDistance 1000, ahead 50 and a sample at 900, after is 150. Samples within
            // 90 units, or beyond the body length plus 12, are skipped.
            float after = m.TrailDistance + ahead - p.Distance; if (after <= 90f || after >= SourceBodyLength + 12f) continue;
            // 1296 is 36 squared, so a sample closer than 36 units counts as crossing the body.
            if ((p.Position - point).sqrMagnitude < 1296f) return false;
        }
        return true;
    }

    /// <summary>
    /// Applies a decoded snapshot only on the remote controller, using savedCourse with the
    /// snapshot's start angle. Every check below returns with a fallback event before any field is
    /// touched.
    /// </summary>
    internal void RestoreMotionHandover(string tag, OceanPatrolLoop.Course savedCourse) {
        if (string.IsNullOrEmpty(tag)) return;
        if (!JormungandrNetworkSession.RemoteController || !TryExtractMotion(ref tag, out Motion m) || swimClipState == null) {
            JormungandrDiagnostics.Event("NET_MOTION_FALLBACK", "reason=invalid_or_not_network_owner"); return; }
        OceanPatrolLoop.Course course = savedCourse; course.StartAngle = m.StartAngle;
        // With the new start angle, the course at the saved travel must reproduce savedCourse's
        // position and heading at distance 0, and the root must be inside the arena with 20 units
        // of clearance.
        if (Vector3.Distance(course.Position(m.Travel), savedCourse.Position(0)) > 0.5f ||
            Vector3.Dot(course.Forward(m.Travel), savedCourse.Forward(0)) < 0.999f || !ArenaContains(m.Root, 20f)) {
            JormungandrDiagnostics.Event("NET_MOTION_FALLBACK", "reason=course_mismatch"); return; }
        if (m.Rescue != null) {
            Vector2 at = m.Rescue.At(m.RescueTravel, out Vector2 unusedForward);
            Vector3 root = new(at.X, m.Root.y, at.Y);
            Vector3 direction = new(unusedForward.X, 0f, unusedForward.Y);
            // The root and heading must match the rescue path at RescueTravel, and the path length
            // must stay within the route limit for the course radius.
            if (Vector3.Distance(root, m.Root) > 0.5f || Vector3.Dot(direction, m.Forward) < 0.999f ||
                m.Rescue.Length > JormCombatSwim.RouteLimit(course.Radius)) {
                JormungandrDiagnostics.Event("NET_MOTION_FALLBACK", "reason=rescue_root"); return; }
            if (m.RescueReturning) {
                Vector2 end = m.Rescue.At(m.Rescue.Length, out Vector2 endDirection);
                // A returning path must end within 2 units of the course at the rejoin distance,
                // facing along the course, or against it when RescueReverse is set.
                if (Vector3.Distance(new Vector3(end.X, m.Root.y, end.Y), course.Position(m.RescueRejoin)) > 2f ||
                    Vector3.Dot(new Vector3(endDirection.X, 0f, endDirection.Y),
                    course.Forward(m.RescueRejoin) * (m.RescueReverse ? -1f : 1f)) < 0.99f) {
                    JormungandrDiagnostics.Event("NET_MOTION_FALLBACK", "reason=rescue_endpoint");
                    return; }
            }
            // The rest of the path is sampled about every 8 units, with at least one step. With 20
            // units left, count is 3 and the samples fall at 0, 6.67, 13.33 and 20.
            int count = Mathf.Max(1, Mathf.CeilToInt((float)(m.Rescue.Length - m.RescueTravel) / 8f));
            for (int i = 0; i <= count; i++) {
                double distance = m.RescueTravel + ((m.Rescue.Length - m.RescueTravel) * i / count);
                Vector2 point = m.Rescue.At(distance, out Vector2 pointForward);
                Vector3 p = new(point.X, m.Root.y, point.Y);
                if (!ArenaRouteSample(p, new Vector3(pointForward.X, 0f, pointForward.Y), true) ||
                    !ClearSavedTrail(m, p, (float)(distance - m.RescueTravel))) {
                    JormungandrDiagnostics.Event("NET_MOTION_FALLBACK", "reason=rescue_water_or_domain_or_body"); return; }
            }
        }
        else if (m.Route.Count == 0) { if (Vector3.Distance(course.Position(m.Travel), m.Root) > 0.5f || Vector3.Dot(course.Forward(m.Travel), m.Forward) < 0.999f) { JormungandrDiagnostics.Event("NET_MOTION_FALLBACK", "reason=patrol_root"); return; } }
        else {
            Vector3 routeForward;
            Vector3 root = SampleSwimRoute(m.Route, m.PursuitDistance, out routeForward);
            SwimPoint endPoint = m.Route[m.Route.Count - 1];
            // The route must meet the root at the pursuit distance, end within 2 units of the
            // course at PursuitEnd, and stay within the route limit.
            if (Vector3.Distance(root, m.Root) > 0.5f || Vector3.Dot(routeForward, m.Forward) < 0.999f ||
                Vector3.Distance(endPoint.Position, course.Position(m.PursuitEnd)) > 2f || endPoint.Distance > JormCombatSwim.RouteLimit(course.Radius)) {
                JormungandrDiagnostics.Event("NET_MOTION_FALLBACK", "reason=route_root_or_endpoint"); return; }
            // Samples every 8 units from the pursuit point and stops before the end point, which
            // is checked below using the heading of the course it rejoins.
            for (float at = m.PursuitDistance; at < endPoint.Distance; at += 8f) {
                Vector3 p = SampleSwimRoute(m.Route, at, out Vector3 f);
                if (!ArenaRouteSample(p, f, true) || !ClearSavedTrail(m, p, at - m.PursuitDistance)) {
                    JormungandrDiagnostics.Event("NET_MOTION_FALLBACK", "reason=route_water_or_domain_or_body"); return; }
            }
            if (!ArenaRouteSample(endPoint.Position, course.Forward(m.PursuitEnd) * (m.Reverse ? -1f : 1f), true)) {
                JormungandrDiagnostics.Event("NET_MOTION_FALLBACK", "reason=route_end_water_or_domain"); return; }
        }
        // Apply only fully validated data and roll back if any restored pose fails proof.
        OceanPatrolLoop.Course oldCourse = patrol; Vector3 oldPosition = transform.position; Quaternion oldRotation = transform.rotation;
        Vector3 oldForward = initialForward; Vector3 oldGuide = headGuideOffset; float oldTravel = travelled; float oldSeconds = swimSeconds;
        float oldPhase = swimClipState.normalizedTime;
        patrol = course; travelled = m.Travel; swimSeconds = m.Seconds; initialForward = m.InitialForward; headGuideOffset = m.Guide;
        transform.SetPositionAndRotation(m.Root, Quaternion.LookRotation(m.Forward, Vector3.up));
        swimClipState.normalizedTime = m.Phase;
        // The trail and route are appended to the current lists; a rollback clears them.
        swimTrail.AddRange(m.Trail); trailDistance = m.TrailDistance; trailPosition = m.TrailRoot;
        combatRoute.AddRange(m.Route); pursuitDistance = m.PursuitDistance; pursuitEnd = m.PursuitEnd; pursuitSpeed = m.PursuitSpeed;
        passApproachDistance = m.PassDistance; reverseAtRejoin = m.Reverse; CombatRouteNearPass = m.NearPass; CombatRouteTurning = m.Turning;
        // Players are matched by ID; when no player matches, the reference stays null.
        routeTargetPlayer = Player.GetAllPlayers().Find(p => p != null && p.GetPlayerID() == m.Target); routeTargetPosition = m.TargetPosition;
        routeTargetVelocity = m.TargetVelocity; routeTargetSampleAt = Time.time - m.TargetAge; nextRouteCheck = Time.time + m.RouteDelay;
        nextSteering = Time.time + m.SteeringDelay; routeReplans = m.Replans; combatPassNumber = m.PassNumber;
        activeApproachPattern = m.Pattern; speedFactor = m.SafetyFactor;
        if (m.Rescue != null) { rescueSteering = true; rescuePath = m.Rescue; rescueTravel = m.RescueTravel; rescueAim = m.RescueAim;
            rescuePlayer = Player.GetAllPlayers().Find(p => p != null && p.GetPlayerID() == m.RescueTarget); rescueReturning = m.RescueReturning;
            // The rescue hold, stall and retry timers start from zero rather than from saved
            // values.
            rescueRejoinReverse = m.RescueReverse; rescueRejoinDistance = m.RescueRejoin; rescueHoldUntil = 0f; rescueStallSeconds = 0f; arenaRescueRetry = 0f; }
        RefreshGeometry();
        // After RefreshGeometry rebuilds the body from the restored root, each bone and control is
        // compared with its saved world pose, and any non-finite distance or angle forces a
        // failure.
        float maxDistance = 0f; float maxAngle = 0f; int largestBone = -1;
        for (int i = 0; i < BoneCount + 2; i++) {
            Transform t = i < BoneCount ? bones[i] : i == BoneCount ? headControl : jawControl;
            float d = Vector3.Distance(t.position, m.Positions[i]); float a = Quaternion.Angle(t.rotation, m.Rotations[i]);
            if (!Fin(d) || !Fin(a)) { maxDistance = float.PositiveInfinity; break; }
            if (d > maxDistance) { maxDistance = d; largestBone = i; }
            maxAngle = Mathf.Max(maxAngle, a);
        }
        // More than 0.35 units or 3 degrees on any transform rejects the restore. Position,
        // course, travel and phase go back to their old values, but the trail, route and rescue
        // state are cleared rather than restored, which leaves a plain patrol.
        if (maxDistance > 0.35f || maxAngle > 3f) {
            patrol = oldCourse; travelled = oldTravel; swimSeconds = oldSeconds; initialForward = oldForward; headGuideOffset = oldGuide;
            transform.SetPositionAndRotation(oldPosition, oldRotation); swimClipState.normalizedTime = oldPhase;
            swimTrail.Clear(); combatRoute.Clear(); pursuitSpeed = 0f; CombatRouteNearPass = CombatRouteTurning = false; routeTargetPlayer = null;
            nextSteering = 0f; speedFactor = 1f; rescueSteering = rescueReturning = false;
            rescuePath = null; rescuePlayer = null; rescueTravel = 0d;
            RefreshGeometry(); RefreshPhysicalContacts();
            JormungandrDiagnostics.Event("NET_MOTION_FALLBACK", "reason=pose_mismatch maxPosition=" + maxDistance + " maxAngle=" + maxAngle + " bone=" + largestBone);
            return; }
        // Animation speed is set to zero and motionFirstFrame is set only after the pose has been
        // accepted.
        motionFirstFrame = true; swimClipState.speed = 0; RefreshPhysicalContacts();
        JormungandrDiagnostics.Event("NET_MOTION_RESTORED", "bones=" + BoneCount + " controls=2 trail=" + swimTrail.Count +
            " route=" + combatRoute.Count + " rescue=" + rescueSteering + " maxPosition=" + maxDistance + " maxAngle=" + maxAngle + " bone=" + largestBone);
    }

    /// <summary>
    /// Returns true and clears any deferral when neither a rescue nor a combat route is active.
    /// Otherwise it defers the dive for 180 seconds, logs only when a new window starts, drops the
    /// rescue target and hold, and returns false.
    /// </summary>
    internal bool PreparePatrolDive() {
        if (!rescueSteering && !CombatRouteActive) { diveRejoinUntil = 0f; return true; }
        if (Time.time >= diveRejoinUntil) JormungandrDiagnostics.Event("DIVE_ROUTE_DEFER", "reason=continuous_patrol_rejoin");
        diveRejoinUntil = Time.time + 180f;
        if (rescueSteering) { rescuePlayer = null; rescueHoldUntil = 0f; }
        return false;
    }
    /// <summary>
    /// While this is true, CaptureMotionHandover refuses to take a snapshot.
    /// </summary>
    private bool DiveRejoinPending => Time.time < diveRejoinUntil;
    /// <summary>
    /// Ends any dive deferral at once while leaving the live route in place.
    /// </summary>
    internal void HoldLiveRouteForDive() {
        diveRejoinUntil = 0f;
        JormungandrDiagnostics.Event("DIVE_ROUTE_HOLD", "kind=worldgrip detour=" + BreachOnDetour + " route_preserved=true");
    }
    internal bool BreachOnDetour => rescueSteering || CombatRouteActive;
    /// <summary>
    /// Runs only on an empty trail and adds 113 patrol samples every 4 units, from 448 units behind
    /// the current travel up to it. Their distances run from -448 to 0 with trailDistance 0, a span
    /// that fits the 380 to 800 window the decoder requires.
    /// </summary>
    private void SeedPatrolTrail() {
        if (swimTrail.Count != 0) return;
        trailDistance = 0f;
        for (int sample = 448; sample >= 0; sample -= 4)
            swimTrail.Add(new SwimPoint { Position = patrol.Position(travelled - sample), Distance = -sample });
        trailPosition = transform.position;
    }

    /// <summary>
    /// The centre point needs ArenaRouteClearance, and points 21 units to either side need 10
    /// units. When checkWater is set, all three points must also be in deep combat water, so the
    /// body gets a corridor about 42 units wide.
    /// </summary>
    private bool ArenaRouteSample(Vector3 point, Vector3 heading, bool checkWater) {
        if (!ArenaContains(point, ArenaRouteClearance)) return false;
        Vector3 side = Vector3.Cross(Vector3.up, heading.normalized) * 21f;
        if (!ArenaContains(point - side, 10f) || !ArenaContains(point + side, 10f)) return false;
        return !checkWater || (DeepCombatWater(point) && DeepCombatWater(point - side) && DeepCombatWater(point + side));
    }

    /// <summary>
    /// Tests a point against the live trail with the thresholds used in ClearSavedTrail; true means
    /// the route would cross the body.
    /// </summary>
    private bool RouteCrossesBody(Vector3 point, float ahead) {
        foreach (SwimPoint sample in swimTrail) {
            float after = trailDistance + ahead - sample.Distance;
            if (after <= 90f || after >= SourceBodyLength + 12f) continue;
            if ((sample.Position - point).sqrMagnitude < 1296f) return true;
        }
        return false;
    }

    private bool RescuePathFits(JormRescuePath path, bool water = true) {
        // The length limit is checked first; the path is then sampled about every 8 units, with at
        // least one step.
        if (path.Length > JormCombatSwim.RouteLimit(patrol.Radius)) return false;
        int count = Mathf.Max(1, Mathf.CeilToInt((float)path.Length / 8f));
        Vector3[] samples = new Vector3[count + 1];
        for (int i = 0; i <= count; i++) {
            double distance = path.Length * i / count;
            Vector2 at = path.At(distance, out Vector2 forward);
            Vector3 p = new(at.X, transform.position.y, at.Y);
            samples[i] = p;
            Vector3 f = new(forward.X, 0f, forward.Y);
            if (!ArenaRouteSample(p, f, false)) return false;
            // From the second sample on, a point must not cross the live body at its arc distance.
            // It must also stay 36 units from any earlier sample of the same path whose arc gap
            // lies between 90 units and the body length plus 12, because the body would still be
            // covering that stretch.
            if (i != 0) {
                if (RouteCrossesBody(p, (float)distance)) return false;
                for (int older = 0; older < i; older++) {
                    double od = path.Length * (i - older) / count;
                    if (od > 90d && od < SourceBodyLength + 12f && (samples[older] - p).sqrMagnitude < 1296f) return false;
                }
            }
        }
        // Water is checked only after every sample passes the geometry tests, and the start sample
        // at the current position is left out.
        if (water) for (int i = 1; i <= count; i++) {
            path.At(path.Length * i / count, out Vector2 forward);
            if (!ArenaRouteSample(samples[i], new Vector3(forward.X, 0f, forward.Y), true)) return false;
        }
        return true;
    }

    /// <summary>
    /// Projects onto the XZ plane and builds a JormRescuePath whose filter accepts only candidates
    /// that are shorter than maximum, end within 0.5 units of the goal, arrive with a dot of more
    /// than 0.99 against the heading, and pass RescuePathFits. An ArgumentException means no path;
    /// a heading of near-zero length is rejected before it is normalized.
    /// </summary>
    private bool TryOrientedRescue(Vector3 goal, Vector3 heading, out JormRescuePath path, double maximum = double.PositiveInfinity) {
        path = null; try {
            Vector2 start = Planar(transform.position), startForward = Planar(transform.forward), end = Planar(goal), finish = Planar(heading);
            if (finish.LengthSquared() < 0.01f) return false;
            path = new JormRescuePath(start, startForward, end, finish, candidate => candidate.Length < maximum &&
                System.Numerics.Vector2.Distance(candidate.At(candidate.Length, out Vector2 arrival), end) < 0.5f &&
                System.Numerics.Vector2.Dot(arrival, System.Numerics.Vector2.Normalize(finish)) > 0.99f && RescuePathFits(candidate));
            return true;
        } catch (ArgumentException) { return false; }
    }

    private bool PlanRescueApproach(Vector3 target) {
        // away points from the arena centre toward the target and falls back to the current
        // forward when the target is within 1 unit of the centre.
        Vector3 away = target - patrol.Center; away.y = 0f;
        if (away.sqrMagnitude < 1f) away = transform.forward;
        away.Normalize();
        Vector3 side = Vector3.Cross(Vector3.up, away);
        Vector3 goal = ClampChasePoint(target); goal.y = transform.position.y;
        // Four insets pull the porch 0, 13, 26 and 39 percent of the way toward the centre. Each
        // inset tries a waypoint 35 units to either side, positive side first, arriving sideways
        // and partly inward, then a direct approach to the porch facing the centre. The first of
        // at most 12 attempts that succeeds becomes the rescue path.
        for (int inset = 0; inset < 4; inset++) {
            Vector3 porch = Vector3.Lerp(goal, patrol.Center, inset * 0.13f);
            for (int direction = 1; direction >= -1; direction -= 2) {
                Vector3 waypoint = porch + side * direction * 35f;
                Vector3 heading = (side * direction - away * 0.65f).normalized;
                if (TryOrientedRescue(waypoint, heading, out JormRescuePath shortPath)) {
                    rescuePath = shortPath; rescueTravel = 0d; rescueStallSeconds = 0f; rescueAim = target;
                    JormungandrDiagnostics.Event("ARENA_PATH_ACCEPT", "kind=rescue length=" + shortPath.Length + " inset=" + inset + " side=" + direction + " goal=" + waypoint);
                    return true;
                }
            }
            if (TryOrientedRescue(porch, -away, out JormRescuePath inward)) {
                rescuePath = inward; rescueTravel = 0d; rescueStallSeconds = 0f; rescueAim = target;
                JormungandrDiagnostics.Event("ARENA_PATH_ACCEPT", "kind=rescue_inward length=" + inward.Length + " inset=" + inset);
                return true;
            }
        }
        return false;
    }
}

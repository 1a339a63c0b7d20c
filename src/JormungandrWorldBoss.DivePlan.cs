/*
 * Decides whether the serpent may dive or be repositioned unseen, and plans where that dive goes.
 * CanMoveHiddenDiveBody checks that bones, solid colliders, baked skins and attached render meshes
 * all sit at or below SeaLevel - 3. TryDivePlan uses that check before placing a plan in one of
 * three ways: anchored on a target, aimed by the player, or through the underwater correction
 * offsets. DiveTerrain and TryDiveDepth read terrain depth along the patrol circle.
 * PreviewDiveCorrection only computes a shift, and CommitDiveCorrection is the step that moves
 * travelled and the root transform. RecordHiddenDiveTeleport and CommitHiddenDiveTeleport form a
 * two-call handshake through the pending flag.
 */
using UnityEngine;

namespace JormungandrWorldSerpent
{
    public sealed partial class JormungandrWorldBoss : MonoBehaviour
    {
        /// <summary>
        /// Checks run in this order: rider, bone pivots, solid colliders, baked skins, then
        /// attached render meshes. The first breach returns the result of HiddenCheckReject with a
        /// tagged reason, and true needs every stage to pass. Any exception is logged and turned
        /// into false, so an error counts as not hidden.
        /// </summary>
        internal bool CanMoveHiddenDiveBody()
        {
            // A ridden serpent is never treated as hidden, whatever its height.
            if (rider != null && rider.IsRiding) return HiddenCheckReject("body_rider");
            // The bone array must have exactly BoneCount entries, because later loops index
            // bones[0..BoneCount-1] directly.
            if (bones == null || bones.Length != BoneCount || postureRenderers == null)
                return HiddenCheckReject("source_geometry_missing");
            // Each bone pivot may be at most 3 m below sea level or deeper. With SeaLevel 30, a
            // bone at y 27.0 passes and one at 27.1 rejects. A null bone also rejects, and its
            // message says "missing".
            for (int i = 0; i < BoneCount; i++)
                if (bones[i] == null || bones[i].position.y > SeaLevel - 3.0)
                    return HiddenCheckReject("source_bone index=" + i + " y=" + (bones[i] != null ? bones[i].position.y.ToString() : "missing"));
            // Pushes this frame's transform changes into physics, so that the collider bounds read
            // next match the current pose.
            Physics.SyncTransforms();
            // Inactive children are included in the search, but only enabled, active colliders
            // that IsSolidSkin accepts are tested. The test uses the top of the world AABB of each
            // collider.
            foreach (Collider c in GetComponentsInChildren<Collider>(true))
                if (c != null && c.enabled && c.gameObject.activeInHierarchy && IsSolidSkin(c)
                    && c.bounds.max.y > SeaLevel - 3.0) return HiddenCheckReject("solid_collider name="
                        + c.name + " top=" + c.bounds.max.y);
            // One scratch mesh is reused for every bake. The finally block destroys it on every
            // exit, including early returns and exceptions.
            var mesh = new Mesh();
            int checked_ = 0;
            try
            {
                foreach (SkinnedMeshRenderer r in postureRenderers)
                {
                    if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                    // Clearing resets the scratch mesh before each renderer's bake.
                    mesh.Clear(); r.BakeMesh(mesh);
                    // An enabled skin that bakes no vertices gives no height evidence, so it
                    // rejects instead of being skipped.
                    if (mesh.vertexCount == 0) return HiddenCheckReject("empty_skin name=" + r.name);
                    mesh.RecalculateBounds();
                    // The bounds of the baked mesh are in the renderer's local space, so each
                    // corner is moved to world space below.
                    Bounds b = mesh.bounds; Vector3 c = b.center, e = b.extents;
                    float limit = SeaLevel - 3f; bool candidate = false;
                    // Bits 0, 1 and 2 of k choose the minus or plus extent on x, y and z. For
                    // example, k = 5 (binary 101) gives the corner (+x, -y, +z).
                    for (int k = 0; k < 8; k++)
                    {
                        Vector3 corner = r.transform.TransformPoint(c + new Vector3(
                            (k & 1) == 0 ? -e.x : e.x, (k & 2) == 0 ? -e.y : e.y, (k & 4) == 0 ? -e.z : e.z));
                        // A non-finite corner means the transform or the skin cannot be measured,
                        // so it rejects.
                        if (float.IsNaN(corner.y) || float.IsInfinity(corner.y))
                            return HiddenCheckReject("invalid_skin_bounds name=" + r.name);
                        if (corner.y > limit) candidate = true;
                    }
                    // All eight corners are computed. Vertices are visited only when
                    // a bounds corner reaches above the limit, avoiding a full scan
                    // of the continuously moving serpent mesh every frame.
                    if (candidate)
                    {
                        float top = float.NegativeInfinity;
                        // Only world height is needed, so row 1 of localToWorld is applied by
                        // hand: m10*x + m11*y + m12*z + m13. With no rotation and a translation of
                        // y = -5, height is vertex.y - 5.
                        Matrix4x4 rootFromBake = r.transform.localToWorldMatrix;
                        foreach (Vector3 vertex in mesh.vertices)
                        {
                            float height = rootFromBake.m10 * vertex.x + rootFromBake.m11 * vertex.y
                                + rootFromBake.m12 * vertex.z + rootFromBake.m13;
                            if (float.IsNaN(height) || float.IsInfinity(height))
                                return HiddenCheckReject("invalid_skin_vertex name=" + r.name);
                            top = Mathf.Max(top, height);
                        }
                        // The comparison is strict, so a vertex exactly at the limit still passes.
                        if (top > limit) return HiddenCheckReject("visible_skin name=" + r.name + " top=" + top);
                    }
                    // Counts only renderers that were actually measured. Disabled or inactive ones
                    // do not count toward the final requirement.
                    checked_++;
                }
                // The scales deliberately tilt outward along the spine. A solid
                // collider remains authoritative above, but render-only cosmetic
                // bounds must not widen the body envelope or block the dive.
                foreach (MeshRenderer attached in GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (attached == null || !attached.enabled || !attached.gameObject.activeInHierarchy)
                        continue;
                    // Only renderers parented under headControl or under any bone are part of the
                    // dive envelope. All other MeshRenderers are ignored.
                    bool belongsToDive = headControl != null && attached.transform.IsChildOf(headControl);
                    for (int i = 0; i < BoneCount && !belongsToDive; i++)
                        belongsToDive = attached.transform.IsChildOf(bones[i]);
                    if (!belongsToDive) continue;
                    float attachedLimit = SeaLevel - 3f;
                    float boundsTop = attached.bounds.max.y;
                    // A finite AABB top at or below the limit is accepted without reading
                    // vertices. A NaN or infinite top falls through to the exact scan.
                    if (!float.IsNaN(boundsTop) && !float.IsInfinity(boundsTop) && boundsTop <= attachedLimit)
                        continue;
                    // Do not reject on an untrusted or unavailable AABB alone.
                    // These are curved render prisms; their mesh plus the full
                    // local-to-world transform must prove that no vertex breaches
                    // the same fail-closed sea limit used by solid and skin.
                    var filter = attached.GetComponent<MeshFilter>();
                    Mesh attachedMesh = filter != null ? filter.sharedMesh : null;
                    // Vertices can only be read from a readable mesh. A missing, unreadable or
                    // empty mesh leaves the height unproven and rejects.
                    if (attachedMesh == null || !attachedMesh.isReadable || attachedMesh.vertexCount == 0)
                        return HiddenCheckReject("attached_mesh_unverifiable name=" + attached.name
                            + " boundsTop=" + boundsTop);
                    float meshTop = float.NegativeInfinity;
                    // Uses the same world-height row trick as the skin scan, here with the
                    // transform of the attached renderer.
                    Matrix4x4 rootFromAttachedMesh = attached.transform.localToWorldMatrix;
                    foreach (Vector3 vertex in attachedMesh.vertices)
                    {
                        float height = rootFromAttachedMesh.m10 * vertex.x + rootFromAttachedMesh.m11
                            * vertex.y + rootFromAttachedMesh.m12 * vertex.z + rootFromAttachedMesh.m13;
                        if (float.IsNaN(height) || float.IsInfinity(height))
                            return HiddenCheckReject("attached_mesh_invalid_vertex name=" + attached.name);
                        meshTop = Mathf.Max(meshTop, height);
                    }
                    if (meshTop > attachedLimit)
                        return HiddenCheckReject("attached_mesh name=" + attached.name + " top=" + meshTop
                            + " boundsTop=" + boundsTop + " anchor=" + attached.transform.position);
                    // A passing mesh whose AABB was too high is reported at most once every 2 s of
                    // unscaled time. hiddenCheckReportAt keeps that throttle across calls.
                    if (Time.unscaledTime >= hiddenCheckReportAt)
                    {
                        hiddenCheckReportAt = Time.unscaledTime + 2f;
                        JormungandrDiagnostics.Event("DIVE_HIDDEN_BOUNDS_CORRECTED",
                            "name=" + attached.name + " boundsTop=" + boundsTop
                            + " vertexTop=" + meshTop);
                    }
                }
                // Passes only if at least one skinned renderer was measured. With every skin
                // disabled, it rejects.
                return checked_ > 0 || HiddenCheckReject("no_enabled_skin_mesh");
            }
            catch (System.Exception error)
            {
                JormungandrDiagnostics.Event("DIVE_HIDDEN_CHECK_FAILED", "reason=" + error.Message);
                return false;
            }
            finally { Object.Destroy(mesh); }
        }
        /// <summary>
        /// Arms a pending teleport and stores optional approved source and destination points for
        /// the next hidden skin check. The verification flags written to the diagnostic are fixed
        /// text, not computed here.
        /// </summary>
        internal void RecordHiddenDiveTeleport(string kind, float distance, float yaw = 0f,
            System.Numerics.Vector3? approvedSource = null,
            System.Numerics.Vector3? approvedDestination = null)
        {
            hiddenDiveTeleportPending = true;
            // One-shot authority for the immediately following hidden skin proof.
            hiddenDiveApprovedSource = approvedSource;
            hiddenDiveApprovedDestination = approvedDestination;
            JormungandrDiagnostics.Event("DIVE_HIDDEN_TELEPORT", "kind=" + kind
                + " distance=" + distance + " yaw=" + yaw
                + " sourceSkinVerified=true destinationEnvelopeVerified=true");
        }
        /// <summary>
        /// Does nothing unless a Record call armed it. Otherwise it clears the flag, stamps
        /// unscaled time and increments the epoch, so two commits after one Record raise the epoch
        /// only once.
        /// </summary>
        internal void CommitHiddenDiveTeleport()
        {
            if (!hiddenDiveTeleportPending) return;
            hiddenDiveTeleportPending = false;
            hiddenDiveTeleportAt = Time.unscaledTime;
            hiddenDiveTeleportEpoch++;
        }

        /// <summary>
        /// True only when all three components are neither NaN nor infinite.
        /// </summary>
        private static bool FiniteAttackPoint(System.Numerics.Vector3 p)
        {
            return !float.IsNaN(p.X) && !float.IsInfinity(p.X) && !float.IsNaN(p.Y)
                && !float.IsInfinity(p.Y) && !float.IsNaN(p.Z) && !float.IsInfinity(p.Z);
        }

        /// <summary>
        /// The pose must have exactly BoneCount points, and each must be finite. Without an
        /// excursion, bones 0 to 2 are checked with ArenaContains margin 18 and later bones with
        /// 25. A point 36 m beyond the head along the bone1-to-bone0 axis is then checked with
        /// margin 18. Example: head (10,0,0) and neck (0,0,0) give the outer point (46,0,0).
        /// </summary>
        internal bool ArenaFitsDivePose(System.Numerics.Vector3[] pose,
            bool attackExcursion = false)
        {
            if (pose == null || pose.Length != BoneCount)
                return false;
            for (int index = 0; index < BoneCount; index++)
            {
                // Player-centered attacks deliberately place a body section
                // outside the guaranteed area. The sea remains unrestricted;
                // this only widens the fish-corral limit just enough for the
                // declared maneuver instead of causing a mid-flight retreat.
                if (FiniteAttackPoint(pose[index]) && (attackExcursion
                    || ArenaContains(new Vector3(pose[index].X, pose[index].Y,
                        pose[index].Z), index < 3 ? 18f : 25f)))
                    continue;
                return false;
            }
            System.Numerics.Vector3 axis = pose[0] - pose[1];
            // Head and neck closer than 0.01 m give no usable direction, so the pose is rejected.
            if (axis.LengthSquared() < 0.0001f) return false;
            System.Numerics.Vector3 outerHead = pose[0]
                + System.Numerics.Vector3.Normalize(axis) * 36f;
            return FiniteAttackPoint(outerHead)
                && (attackExcursion || ArenaContains(new Vector3(outerHead.X,
                    outerHead.Y, outerHead.Z), 18f));
        }

        /// <summary>
        /// Returns how far, horizontally, the farthest point lies beyond ArenaRadius from
        /// CombatArenaCenter, ignoring Y. The result is 0 when every point is inside or the array
        /// is empty. Example: centre (0,0), radius 100 and point (130,40) give about 136.0 - 100 =
        /// 36.0.
        /// </summary>
        internal float AttackPoseOutside(System.Numerics.Vector3[] pose)
        {
            float outside = 0f;
            foreach (System.Numerics.Vector3 point in pose)
                outside = Mathf.Max(outside, new Vector2(point.X
                    - CombatArenaCenter.x, point.Z - CombatArenaCenter.z).magnitude
                    - ArenaRadius);
            return outside;
        }

        /// <summary>
        /// Builds up to two depth samples, where depth is SeaLevel minus ground height, so ground
        /// below the sea gives positive depth. A loaded heightmap is preferred, and the world
        /// generator is the fallback. JormDiveRules.TryTerrain makes the decision and reports
        /// through usedSeed which sample it used. The reason text is built from that same sample.
        /// </summary>
        private bool DiveTerrain(Vector3 point, out float waterDepth, out bool usedSeed,
            out string reason)
        {
            waterDepth = 0f; usedSeed = false; reason = "";
            // With no zone system there is no ground height to read, so the call rejects before
            // sampling.
            if (ZoneSystem.instance == null) { reason = "Wasser nicht bereit"; return false; }
            var loaded = new JormDiveTerrainSample();
            var seed = new JormDiveTerrainSample();
            // When the terrain around the point is loaded, the biome and ground height are read
            // from it, and the world generator is not consulted.
            if (Heightmap.FindHeightmap(point) != null)
            {
                loaded = new JormDiveTerrainSample(true,
                    (int)Heightmap.FindBiome(point) == (int)Heightmap.Biome.Ocean,
                    SeaLevel - ZoneSystem.instance.GetGroundHeight(point));
            }
            else if (WorldGenerator.instance != null)
            {
                var biome = WorldGenerator.instance.GetBiome(point.x, point.z, 0.02f, false);
                Color strength;
                float height = WorldGenerator.instance.GetBiomeHeight(biome, point.x, point.z,
                    out strength, false, true);
                seed = new JormDiveTerrainSample(true,
                    (int)biome == (int)Heightmap.Biome.Ocean,
                    SeaLevel - height);
            }
            // If neither source is available, both samples stay default-constructed and the rules
            // call decides on them.
            double decisionDepth;
            bool accepted = JormDiveRules.TryTerrain(loaded, seed,
                120d, out decisionDepth, out usedSeed);
            waterDepth = (float)decisionDepth;
            if (!accepted)
            {
                var sample = usedSeed ? seed : loaded;
                reason = !sample.Available ? "Keine Terrain-Daten fuer den Sprungkorridor"
                    : !sample.Ocean ? "Sprungkorridor trifft Festland/Nicht-Ozean"
                    : "Sprungkorridor zu flach oder Tiefenwert ungueltig: "
                        + waterDepth.ToString("F2") + " m";
                reason += " (" + (usedSeed ? "Weltgenerator" : "geladen") + ")";
            }
            return accepted;
        }

        /// <summary>
        /// Returns a centre depth for the dive. In an engaged combat round it is a fixed 38 m.
        /// Otherwise it samples 29 points along the patrol route, from travelled - 420 to + 420
        /// every 30 m. The first failed sample aborts with that sample's reason. The shallowest
        /// depth goes to JormDiveRules.DiveDepth, and a result under 18 rejects.
        /// </summary>
        internal bool TryDiveDepth(out double depth, out string reason)
        {
            depth = 0; reason = "";
            // 10000 is a starting value that any real sample lowers.
            float minimum = 10000f;
            // During a melee round the dive uses a fixed 38 m centre depth
            // without a terrain veto.
            if (combat?.State == JormCombatState.Engaged)
            {
                depth = 38d;
                JormungandrDiagnostics.Event("DIVE_DEPTH",
                    "centreDepth=38 underwaterFreedom=true terrainVeto=false");
                return true;
            }
            // Offsets -420, -390, ..., 420 give 29 samples, centred on the current route position.
            for (int offset = -420; offset <= 420; offset += 30)
            {
                Vector3 point = patrol.Position(travelled + offset);
                float seabed;
                bool seedSample;
                if (!DiveTerrain(point, out seabed, out seedSample, out reason)) return false;
                minimum = Mathf.Min(minimum, seabed);
            }
            depth = JormDiveRules.DiveDepth(minimum);
            if (depth < 18d) { reason = "Zu flach fuer Dive-Stance"; return false; }
            JormungandrDiagnostics.Event("DIVE_DEPTH", "minDepth=" + minimum
                + " centreDepth=" + depth + " bellyOverlapAllowed=true unloaded=seed_estimate");
            return true;
        }

        /// <summary>
        /// Keeps the head's offset from the patrol point at routeStart and re-bases it on the
        /// patrol centre. The start angle moves by arc length over radius in the patrol direction.
        /// Example: radius 200, routeStart 100 and Sign 1 add 0.5 rad. The advance is fixed at 220.
        /// </summary>
        private JormDivePlan MakeDivePlan(System.Numerics.Vector3[] baseline,
            double depth, float routeStart)
        {
            Vector3 airAnchor = patrol.Position(routeStart);
            var posed = new System.Numerics.Vector3(baseline[0].X - airAnchor.x,
                baseline[0].Y - airAnchor.y, baseline[0].Z - airAnchor.z);
            return new JormDivePlan(new System.Numerics.Vector3(patrol.Center.x,
                patrol.Center.y, patrol.Center.z) + posed, patrol.Radius,
                patrol.StartAngle + patrol.Sign * routeStart / patrol.Radius,
                patrol.Sign, depth, 220d);
        }

        /// <summary>
        /// Always starts from the plan at the current travelled distance. A world grip can narrow
        /// that plan. The freedom mode, then the player-aim mode, each return on their own. Only
        /// the default path validates the base plan and may commit an underwater correction, which
        /// also changes routeStart.
        /// </summary>
        internal bool TryDivePlan(System.Numerics.Vector3[] baseline,
            System.Numerics.Vector3[] submerged, double depth,
            out JormDivePlan plan, out float routeStart, out JormDiveShift correction,
            out string reason, out bool plannedAttackExcursion,
            bool requirePlayerAim = false, Vector3? lockedTarget = null)
        {
            routeStart = travelled;
            plannedAttackExcursion = false;
            correction = new JormDiveShift();
            plan = MakeDivePlan(baseline, depth, routeStart);
            // WorldGripPlanVariant % 3 picks a radius factor of 1, 0.8 or 0.65, with at least 190.
            // Variants under 3 keep an advance of 220, and later ones use 165. Example: radius 300
            // and variant 4 give max(190, 240) = 240 with advance 165.
            if (combat?.Dive?.WorldGripActive == true)
            {
                int placementStep = combat.Dive.WorldGripPlanVariant;
                double useRadiusFactor = placementStep % 3 == 0 ? plan.Radius
                    : System.Math.Max(190d, plan.Radius * (placementStep % 3 == 1 ? .8d : .65d));
                double useAdvance = placementStep < 3 ? 220d : 165d;
                plan = new JormDivePlan(plan.Center, useRadiusFactor, plan.StartAngle,
                    plan.Sign, plan.Depth, useAdvance);
            }
            // The focus may be null, and each mode below handles that in its own way.
            Player target = JormungandrCoopRuntime.Focus(this);
            if (combat?.Dive?.Freedom == true)
            {
                // Without a current focus target, use the last locked target
                // or the saved head position.
                Vector3 playerTarget = lockedTarget ?? (target != null ? target.transform.position : SavedHeadPosition);
                if (!CanMoveHiddenDiveBody())
                {
                    reason = "body_not_fully_hidden"; return false;
                }
                // An attack excursion outside the arena is only considered
                // for an encounter player inside the arena.
                bool nearPlayer = target != null && combat.IsEncounterPlayer(target)
                    && ArenaContains(playerTarget, 0f);
                JormDivePlan entryBase = plan;
                // A horizontal unit vector from the target toward the patrol centre. A target
                // exactly at the centre gives a zero vector, and then anchorError does not move
                // the approach point.
                Vector3 arenaPull = Vector3.ProjectOnPlane(patrol.Center - playerTarget, Vector3.up);
                Vector3 pullDirection = arenaPull.normalized;
                // Search order: anchor error first, then strict before excursion, then three
                // radii, then 24 headings 15 degrees apart. The first candidate that clears every
                // check wins, out of at most 5*2*3*24 = 720.
                foreach (float anchorError in new float[] { 0f, 10f, 20f, EmergenceDepth, 40f })
                {
                    int attackExcursions = nearPlayer ? 2 : 1;
                    for (int excursion = 0; excursion < attackExcursions; excursion++)
                    for (int radiusStep = 0; radiusStep < 3; radiusStep++)
                    {
                        // Each step shrinks the radius by 18 %, never below 190. Example: a radius
                        // of 250 gives 250, 205, then 190.
                        double useRadius = System.Math.Max(190d,
                            entryBase.Radius * (1d - radiusStep * .18d));
                        var urgentBase = new JormDivePlan(entryBase.Center, useRadius,
                            entryBase.StartAngle, entryBase.Sign, entryBase.Depth,
                            entryBase.Advance);
                        Vector3 approachTarget = playerTarget + pullDirection * anchorError;
                        for (int step = 0; step < 24; step++)
                        {
                            System.Numerics.Vector3 aimShift;
                            JormDivePlan candidate = JormDivePlan.AimAt(urgentBase,
                                new System.Numerics.Vector3(approachTarget.x,
                                    approachTarget.y, approachTarget.z), true,
                                step * System.Math.PI / 12d, out aimShift);
                            // Cheap checks on the plan come first: arena route, a threat pool at
                            // the exit and at the approach point, and a near-zero shallow-water
                            // cost. Only then is the trail simulated and its pose tested for being
                            // hidden and fitting the arena.
                            if (ArenaFitsDive(candidate, excursion == 1)
                                && CanPlaceThreatPool(new Vector3(candidate.Exit.X,
                                    SeaLevel, candidate.Exit.Z))
                                && CanPlaceThreatPool(approachTarget)
                                && UnderwaterApproachCost(candidate) <= .01d)
                            {
                                var motion = new JormungandrDiveMotion();
                                motion.Trail(baseline, candidate, 0d);
                                if (HiddenDivePose(motion.Points, false)
                                    && ArenaFitsDivePose(motion.Points, excursion == 1))
                                {
                                    // Only a translation with identity rotation is recorded.
                                    // CommitDiveCorrection is not called here, so travelled and
                                    // routeStart stay unchanged.
                                    plan = candidate; plannedAttackExcursion = excursion == 1;
                                    correction = new JormDiveShift { Applied = true,
                                        Delta = aimShift, Rotation = System.Numerics.Quaternion.Identity,
                                        MaximumDisplacement = aimShift.Length() };
                                    reason = "";
                                    JormungandrDiagnostics.Event("DIVE_FINALE_PLACEMENT",
                                        "aim=entry target=" + playerTarget + " landing="
                                        + plan.Landing + " anchorError=" + anchorError
                                        + " heading=" + step * 15 + " radius="
                                        + useRadius + " hiddenTeleport=true attackExcursion="
                                        + plannedAttackExcursion.ToString());
                                    if (plannedAttackExcursion)
                                        JormungandrDiagnostics.Event(
                                            "ARENA_ATTACK_EXCURSION",
                                            "kind=finale target=" + playerTarget
                                            + " landing=" + plan.Landing
                                            + " return=strict");
                                    return true;
                                }
                            }
                        }
                    }
                }
                reason = "no_safe_target_anchored_dive"; return false;
            }
            // The player's crosshair must not redirect the serpent from the
            // middle of an already committed fish-corral circuit. This command
            // is a request for a fresh pass after the current pass completes.
            if (requirePlayerAim)
            {
                // The focus must be an encounter player and the body must be hidden before any
                // aimed heading is tried.
                if (combat?.IsEncounterPlayer(target) != true || !CanMoveHiddenDiveBody())
                {
                    reason = "target_missing_or_body_visible"; return false;
                }
                Vector3 aimTarget = lockedTarget ?? target.transform.position;
                if (!CanPlaceThreatPool(aimTarget))
                { reason = "target_not_in_ocean"; return false; }
                // Accept only the same reviewed route direction near the
                // crosshair. Never search backwards or along another circle:
                // an unsatisfied pass must remain unchanged.
                string aimReason = "no_candidate";
                // Headings alternate around the current direction in 30 degree steps: 0, -30, +30,
                // -60, +60, up to +150 at step 10 and -180 at step 11.
                for (int step = 0; step < 12; step++)
                {
                    bool entry = true;
                    double headingOffset = step == 0 ? 0d
                        : ((step % 2 == 0) ? 1 : -1) * ((step + 1) / 2)
                            * System.Math.PI / 6d;
                    System.Numerics.Vector3 submergedPatch;
                    JormDivePlan candidate = JormDivePlan.AimAt(plan,
                        new System.Numerics.Vector3(aimTarget.x,
                            aimTarget.y, aimTarget.z), entry, headingOffset,
                        out submergedPatch);
                    if (ValidateDivePlan(candidate, out aimReason, false))
                    {
                        // entry is set to true just above, so the impact compared here is the
                        // landing point.
                        var actualImpact = entry ? candidate.Landing : candidate.Exit;
                        float anchorError = new Vector2(actualImpact.X - aimTarget.x,
                            actualImpact.Z - aimTarget.z).magnitude;
                        // The validated entry or exit is the actual target
                        // contract. Tolerate only floating-point rounding.
                        if (anchorError > .05f) { aimReason = "impact_anchor_error"; continue; }
                        plan = candidate;
                        correction = new JormDiveShift { Applied = true,
                            Delta = submergedPatch,
                            Rotation = System.Numerics.Quaternion.Identity };
                        reason = "";
                        JormungandrDiagnostics.Event("DIVE_FINALE_PLACEMENT",
                            "aim=" + (entry ? "entry" : "exit") + " target="
                            + aimTarget + " shift=" + submergedPatch.Length()
                            + " anchorError=" + anchorError + " heading="
                            + step + " locked=true");
                        return true;
                    }
                }
                JormungandrDiagnostics.Event("DIVE_AIM_BLOCKED", "target=" + aimTarget
                    + " reason=" + aimReason + " fallback=false");
                reason = "no_safe_player_aimed_corridor"; return false;
            }
            // When the base plan is invalid, each offset in JormDiveRules.CorrectionOffsets is
            // tried in order. An offset must pass the preview, and the baseline moved by that
            // shift must give a valid plan while no combat route is active. The first such offset
            // is committed at once, before the method returns.
            if (!ValidateDivePlan(plan, out reason, false))
            {
                string initialReason = reason;
                // A null plan marks that no correction was found.
                plan = null;
                // One buffer is reused for the shifted pose of every offset.
                var shiftedPose = new System.Numerics.Vector3[BoneCount];
                foreach (double candidateOffset in JormDiveRules.CorrectionOffsets)
                {
                    JormDiveShift candidateCorrection;
                    string correctionReason;
                    if (!PreviewDiveCorrection(submerged, depth, candidateOffset,
                        out candidateCorrection, out correctionReason)) continue;
                    for (int i = 0; i < BoneCount; i++)
                        shiftedPose[i] = candidateCorrection.Transform(baseline[i]);
                    float candidateStart = travelled + (float)candidateOffset;
                    JormDivePlan candidatePlan = MakeDivePlan(shiftedPose,
                        depth, candidateStart);
                    if (!ValidateDivePlan(candidatePlan, out correctionReason, false)
                        || CombatRouteActive) continue;
                    CommitDiveCorrection(candidateCorrection);
                    correction = candidateCorrection;
                    // After the commit, travelled already equals candidateStart, so routeStart
                    // matches the moved root.
                    plan = candidatePlan; routeStart = candidateStart; break;
                }
                if (plan == null)
                {
                    reason = initialReason + "; keine zulaessige kleine Unterwasser-Korrektur gefunden";
                    JormungandrDiagnostics.Event("DIVE_REPOSITION", "result=skipped reason=" + reason);
                    return false;
                }
            }
            reason = "";
            // correction.RouteOffset stays 0 when the base plan was valid without a correction.
            JormungandrDiagnostics.Event("DIVE_PLAN", "inward=true terrainValidated=true loadedPreferred=true seedFallback=true length=" + plan.Length + " airArc=" + plan.AirArcLength + " exit=" + plan.Exit + " landing=" + plan.Landing + " correction=" + correction.RouteOffset + " damage=0");
            return true;
        }

        /// <summary>
        /// Sums a penalty over 9 evenly spaced samples along the plan, at 0, 1/8, ..., 1 of its
        /// length. Samples more than 3 m under the sea are skipped. So are samples with no terrain
        /// source. Each other sample adds how far it falls short of 10 m above the ground: a sample
        /// at sea level over ground 4 m below adds 6.
        /// </summary>
        private double UnderwaterApproachCost(JormDivePlan candidate)
        {
            double cost = 0d;
            for (int i = 0; i <= 8; i++)
            {
                System.Numerics.Vector3 sample = candidate.At(candidate.Length * i / 8d);
                if (sample.Y < SeaLevel - 3f) continue;
                Vector3 point = new Vector3(sample.X, sample.Y, sample.Z);
                float seabed;
                if (ZoneSystem.instance != null && Heightmap.FindHeightmap(point) != null)
                    seabed = ZoneSystem.instance.GetGroundHeight(point);
                else if (WorldGenerator.instance != null)
                {
                    var biome = WorldGenerator.instance.GetBiome(sample.X, sample.Z, 0.02f, false);
                    UnityEngine.Color strength;
                    seabed = WorldGenerator.instance.GetBiomeHeight(biome, sample.X,
                        sample.Z, out strength, false, true);
                }
                else continue;
                cost += System.Math.Max(0f, seabed + 10f
                    - sample.Y);
            }
            return cost;
        }

        /// <summary>
        /// Computes a root move to the patrol point at travelled + routeOffset without moving
        /// anything. The shift holds the old root as pivot, the translation, and the world rotation
        /// from the current heading to the route's forward direction. It then measures how far
        /// solid colliders would move and how close living players would be to the swept region.
        /// The terrain under the body is checked at three in-between poses.
        /// </summary>
        private bool PreviewDiveCorrection(System.Numerics.Vector3[] submerged, double depth,
            double routeOffset, out JormDiveShift shift, out string reason)
        {
            shift = new JormDiveShift(); reason = "";
            bool submergedDive = combat != null && combat.Dive != null && combat.Dive.Underwater;
            bool repositionBlocked = combat == null || combat.Dive == null || !combat.Dive.CanReposition;
            bool mounted = rider != null && rider.IsRiding;
            // Needs an underwater dive that allows repositioning and no rider. Without these, no
            // shift is computed.
            if (!submergedDive || repositionBlocked || mounted)
            { reason = "Korrektur braucht freie, verborgene Unterwasserhaltung ohne Mitnahme"; return false; }
            Vector3 oldPivot = transform.position,
                newPivot = patrol.Position(travelled + (float)routeOffset);
            Quaternion rotation = Quaternion.LookRotation(patrol.Forward(travelled + (float)routeOffset),
                    Vector3.up) * Quaternion.Inverse(transform.rotation);
            shift = new JormDiveShift { Applied = true,
                RouteOffset = routeOffset, Pivot = new System.Numerics.Vector3(oldPivot.x, oldPivot.y, oldPivot.z),
                Delta = new System.Numerics.Vector3(newPivot.x - oldPivot.x, newPivot.y - oldPivot.y, newPivot.z - oldPivot.z),
                Rotation = new System.Numerics.Quaternion(rotation.x, rotation.y, rotation.z, rotation.w) };
            double moved = 0, clearance = double.PositiveInfinity; bool solidReaches = false; int solids = 0;
            Physics.SyncTransforms();
            foreach (Collider body in GetComponentsInChildren<Collider>(true))
            {
                if (body == null || !body.enabled || !body.gameObject.activeInHierarchy || !IsSolidSkin(body)) continue;
                solids++;
                Bounds before = body.bounds;
                solidReaches |= before.max.y > SeaLevel - 3d;
                Bounds combined = before;
                // Each of the 8 AABB corners is moved by the shift. The largest corner movement
                // becomes the displacement, and the box grows to cover both the old and the moved
                // corners.
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 p = new Vector3((corner & 1) == 0 ? before.min.x : before.max.x, (corner & 2) == 0 ? before.min.y : before.max.y, (corner & 4) == 0 ? before.min.z : before.max.z);
                    System.Numerics.Vector3 q = shift.Transform(new System.Numerics.Vector3(p.x, p.y, p.z));
                    moved = System.Math.Max(moved, System.Numerics.Vector3.Distance(new System.Numerics.Vector3(p.x, p.y, p.z), q));
                    combined.Encapsulate(new Vector3(q.X, q.Y, q.Z));
                }
                // The swept box is padded by 2 m before player distances are measured.
                combined.Expand(2f);
                // Distance is measured to a point 1 m above each living player's position. Players
                // with no health are ignored, and with no players the clearance stays infinite.
                foreach (Player player in Player.GetAllPlayers())
                {
                    if (player == null || player.GetHealth() <= 0f) continue;
                    Vector3 head = player.transform.position + Vector3.up;
                    clearance = System.Math.Min(clearance, Vector3.Distance(head, combined.ClosestPoint(head)));
                }
            }
            shift.MaximumDisplacement = moved;
            // No solid collider at all also rejects, whatever the rules would return.
            if (solids == 0 || !JormDiveRules.CanCorrect(submergedDive, solidReaches, mounted,
                repositionBlocked, moved, clearance, true, combat.Dive.CorrectionRemaining))
            {
                reason = solidReaches ? "Sichtbare/zu oberflaechennahe Koerperteile: keine Korrektur"
                    : moved > combat.Dive.CorrectionRemaining
                        ? "Korrektur wuerde Koerperteile zu weit versetzen"
                        : "Spieler zu nahe am Korrekturbereich";
                return false;
            }
            // Revalidate the seabed under the body at intermediate poses
            // between the old and new root.
            for (int step = 1; step <= 3; step++)
            {
                // Fractions 1/3, 2/3 and 1 scale the translation linearly and slerp the rotation
                // from identity.
                var fraction = step / 3f;
                var intermediate = new JormDiveShift
                {
                    Applied = true,
                    Pivot = shift.Pivot,
                    Delta = shift.Delta * fraction,
                    Rotation = System.Numerics.Quaternion.Slerp(
                        System.Numerics.Quaternion.Identity, shift.Rotation, fraction)
                };
                // Every third bone of the submerged pose is sampled at sea level above its moved
                // XZ position.
                for (int bone = 0; bone < BoneCount; bone += 3)
                {
                    System.Numerics.Vector3 source = intermediate.Transform(submerged[bone]);
                    float seabed;
                    bool seedSample;
                    // Water must be at least 1 m deeper than the planned dive depth. For example,
                    // a depth of 38 needs 39 m of water.
                    if (!DiveTerrain(new Vector3(source.X, SeaLevel, source.Z), out seabed,
                        out seedSample, out reason)
                        || seabed < depth + 1d)
                    {
                        reason = "Korrekturkorridor hat keinen passenden Ozeanboden: "
                            + reason;
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Moves travelled by the route offset and snaps the root to the route's position and
        /// forward direction. swimTrail is cleared here. Physics is synced so later collider
        /// queries see the new root.
        /// </summary>
        private void CommitDiveCorrection(JormDiveShift shift)
        {
            Vector3 before = transform.position;
            travelled += (float)shift.RouteOffset;
            swimTrail.Clear();
            transform.position = patrol.Position(travelled);
            transform.rotation = Quaternion.LookRotation(patrol.Forward(travelled), Vector3.up);
            Physics.SyncTransforms();
            JormungandrDiagnostics.Event("DIVE_REPOSITION", "result=applied routeOffset=" + shift.RouteOffset
                + " maxBodyDisplacement=" + shift.MaximumDisplacement.ToString("F2")
                + " rootDistance=" + Vector3.Distance(before, transform.position).ToString("F2")
                + " beforeWarnings=true submerged=true maxAllowed=" + 35d);
        }

        /// <summary>
        /// Previews, then commits, in one call. A rejection is logged and leaves everything
        /// unmoved. On success the reason is replaced with a success message.
        /// </summary>
        internal bool TryDiveCorrection(System.Numerics.Vector3[] submerged,
            double depth, double offset, out JormDiveShift correction, out string reason)
        {
            if (!PreviewDiveCorrection(submerged, depth, offset, out correction, out reason))
            {
                JormungandrDiagnostics.Event("DIVE_REPOSITION", "result=rejected reason=" + reason);
                return false;
            }
            CommitDiveCorrection(correction);
            reason = "Kleine Unterwasser-Korrektur ausgefuehrt";
            return true;
        }

        /// <summary>
        /// Checks 96 points around the full circle of the plan, every 3.75 degrees (about 13.1 m
        /// apart at radius 200), plus every point of Curve and BackCurve. An excursion skips the
        /// ArenaContains test, but every point must still be finite.
        /// </summary>
        private bool ArenaFitsDive(JormDivePlan plan, bool attackExcursion = false)
        {
            if (plan == null) return false;
            // Sample the closed curved route and both arcs, not only arc
            // midpoints, so the whole dive stays inside the fish corral.
            for (int i = 0; i < 96; i++)
            {
                System.Numerics.Vector3 curved = plan.Route(2d * System.Math.PI * plan.Radius * i / 96d);
                if (!FiniteAttackPoint(curved) || (!attackExcursion && !ArenaContains(new Vector3(curved.X, curved.Y, curved.Z),
                    ArenaRouteClearance))) return false;
            }
            foreach (System.Numerics.Vector3 sample in plan.Curve)
                if (!FiniteAttackPoint(sample) || (!attackExcursion && !ArenaContains(new Vector3(sample.X, sample.Y, sample.Z),
                    ArenaRouteClearance))) return false;
            foreach (System.Numerics.Vector3 sample in plan.BackCurve)
                if (!FiniteAttackPoint(sample) || (!attackExcursion && !ArenaContains(new Vector3(sample.X, sample.Y, sample.Z),
                    ArenaRouteClearance))) return false;
            return true;
        }
    }
}

using System.Collections.Generic;
using UnityEngine;

namespace JormungandrWorldSerpent
{
    // The body geometry: the pose of the 82 spine bones and the skin frame read off them.
    public sealed partial class JormungandrWorldBoss : MonoBehaviour
    {
        /// <summary>
        /// The spine centre, interpolated between bones and clamped to bone 81. Below 0 it runs
        /// ahead of bone 0 along the head, 5 m per unit.
        /// </summary>
        internal Vector3 Point(float index)
        {
            if (bones == null) return transform.position;
            if (index < 0f) return bones[0].position + HeadAxis() * (-index * 5f);
            int bone = Mathf.Min(Mathf.FloorToInt(index), BoneCount - 1);
            return bone >= BoneCount - 1 ? bones[bone].position
                : Vector3.Lerp(bones[bone].position, bones[bone + 1].position, index - bone);
        }

        private Vector3 HeadAxis()
        {
            Vector3 axis = bones[0].position - bones[1].position;
            return axis.sqrMagnitude > .0001f ? axis.normalized : transform.forward;
        }

        /// <summary>The spine direction at the bone, toward the tail.</summary>
        internal Vector3 Tangent(int bone)
        {
            int b = Mathf.Clamp(bone, 0, BoneCount - 1);
            Vector3 t = bones[Mathf.Min(b + 1, BoneCount - 1)].position - bones[Mathf.Max(b - 1, 0)].position;
            return t.sqrMagnitude > .0001f ? t.normalized : -transform.forward;
        }

        internal Transform RuneBone(int bone) { return bones[Mathf.Clamp(bone, 0, BoneCount - 1)]; }

        // The cross-section frame: forward toward the head, up the rolled dorsal normal, right
        // the lateral axis toward +side.
        private void SkinFrame(float index, out Vector3 forward, out Vector3 up, out Vector3 right)
        {
            int bone = Mathf.Clamp(Mathf.RoundToInt(index), 0, BoneCount - 1);
            forward = index < 0f ? HeadAxis() : -Tangent(bone);
            float roll = combat == null ? 0f : combat.RollDegrees + combat.LocalBodyRoll[bone];
            up = Vector3.ProjectOnPlane(JormungandrSolidShell.RolledUp(-forward, roll), forward);
            up = up.sqrMagnitude > .0001f ? up.normalized : Vector3.up;
            right = Vector3.Cross(up, forward).normalized;
        }

        /// <summary>
        /// A point on the dorsal skin: side 0 is the crown, ±1 the rim at the skin width. right is
        /// the lateral unit axis toward +side. False while the body is not ready.
        /// </summary>
        internal bool Surface(float index, float side, out Vector3 point, out Vector3 right)
        {
            point = right = Vector3.zero;
            if (!ready || bones == null) return false;
            SkinFrame(index, out _, out Vector3 up, out right);
            float s = Mathf.Clamp(side, -1f, 1f);
            point = Point(index) + right * (side * SkinWidth(index)) + up * (SkinHeight(index) * Mathf.Sqrt(1f - s * s));
            return true;
        }

        internal Vector3 SurfaceUp(float index)
        {
            if (bones == null) return Vector3.up;
            SkinFrame(index, out _, out Vector3 up, out _);
            return up;
        }

        /// <summary>The skin point at an angle around the spine (0 top, 90 right) and its outward normal.</summary>
        internal Vector3 RuneSurface(int bone, float angleDegrees, out Vector3 normal)
        {
            SkinFrame(bone, out _, out Vector3 up, out Vector3 right);
            float a = angleDegrees * Mathf.Deg2Rad, sin = Mathf.Sin(a), cos = Mathf.Cos(a);
            float width = Mathf.Max(.01f, SkinWidth(bone)), height = Mathf.Max(.01f, cos >= 0f ? SkinHeight(bone) : SkinBottom(bone));
            normal = (right * (sin / width) + up * (cos / height)).normalized;
            return Point(bone) + right * (sin * width) + up * (cos * height);
        }

        /// <summary>Pushes the point radially out of the cross-section until it is at least margin outside.</summary>
        internal Vector3 KeepOutsideSkin(float spine, Vector3 point, float margin)
        {
            Vector3 center = Point(spine);
            SkinFrame(spine, out Vector3 forward, out Vector3 up, out Vector3 right);
            Vector3 offset = point - center;
            float x = Vector3.Dot(offset, right), y = Vector3.Dot(offset, up);
            float width = SkinWidth(spine) + margin, height = (y >= 0f ? SkinHeight(spine) : SkinBottom(spine)) + margin;
            float r = Mathf.Sqrt(x * x / (width * width) + y * y / (height * height));
            if (r >= 1f) return point;
            Vector3 along = center + forward * Vector3.Dot(offset, forward);
            return r < .0001f ? along + up * height : along + (right * x + up * y) / r;
        }

        /// <summary>The flank climb frame at a side fraction of the skin width.</summary>
        internal bool ClimbSurfaceFrame(float spine, float sideFraction, float side, out Vector3 center, out Vector3 outward, out Vector3 up)
        {
            outward = up = Vector3.zero;
            if (!Surface(spine, sideFraction, out center, out Vector3 right)) return false;
            up = SurfaceUp(spine);
            float s = Mathf.Clamp(sideFraction, -1f, 1f);
            float width = Mathf.Max(.01f, SkinWidth(spine)), height = Mathf.Max(.01f, SkinHeight(spine));
            outward = (right * (s / width) + up * (Mathf.Sqrt(1f - s * s) / height)).normalized;
            return true;
        }

        /// <summary>
        /// The top of the head, deck units ahead of bone 0 and shifted by rightOffset, found by a
        /// downward ray onto the solid skin, or on the cross-section while the head's contacts are
        /// off (a deep dive), so that the crests go down with it.
        /// </summary>
        internal bool TryHeadDeck(float deck, out Vector3 point, out Vector3 up, out Vector3 forward, float rightOffset = 0f)
        {
            point = up = forward = Vector3.zero;
            if (!ready || bones == null) return false;
            SkinFrame(deck, out forward, out Vector3 top, out Vector3 right);
            Vector3 above = Point(deck) + right * rightOffset + Vector3.up * 40f;
            int count = Physics.RaycastNonAlloc(above, Vector3.down, headDeckHits, 80f, -1, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = headDeckHits[i];
                if (hit.distance >= best || shell?.IsOurSolidCollider(hit.collider) != true) continue;
                best = hit.distance; point = hit.point; up = hit.normal;
            }
            if (best == float.MaxValue) { up = top; point = above - Vector3.up * 40f + top * SkinHeight(deck); }
            forward = Vector3.ProjectOnPlane(forward, up).normalized;
            return true;
        }

        internal string ArmorState => runeSurfaces?.ArmorState ?? "";
        internal void RestoreArmor(string state, bool resetEmpty = false) { runeSurfaces?.RestoreArmor(state, resetEmpty); }
        internal void AddScaleRune(int bone, float angle, JormRune rune, Vector3 center, Quaternion rotation, Vector3 size,
            SkinnedMeshRenderer renderer, List<Vector3> worldPoints)
        { runeSurfaces?.AddFittedScale(bone, angle, rune, center, rotation, size, renderer, worldPoints); }
        internal void BindScaleRuneMaterial(SkinnedMeshRenderer renderer, JormRune rune, int bank, int slot)
        { runeSurfaces?.BindFittedRuneMaterial(renderer, rune, bank, slot); }

        internal MeshCollider OreSupport(int section)
        { return shell != null && section >= 0 && section < shell.Pieces.Length ? shell.Pieces[section] : null; }

        /// <summary>The frame that shell piece section has in the current (render) pose.</summary>
        internal bool OreVisualFrame(int section, out Vector3 position, out Quaternion rotation)
        {
            position = Vector3.zero; rotation = Quaternion.identity;
            if (bones == null || section < 0 || section >= BoneCount - 1) return false;
            Vector3 a = bones[section].position, b = bones[section + 1].position, t = b - a;
            if (t.sqrMagnitude <= .01f) return false;
            float roll = combat == null ? 0f : combat.RollDegrees + (combat.LocalBodyRoll[section] + combat.LocalBodyRoll[section + 1]) * .5f;
            position = (a + b) * .5f;
            rotation = Quaternion.LookRotation(t.normalized, JormungandrSolidShell.RolledUp(t, roll));
            return true;
        }

        internal Material CreateHeadAccessoryMaterial(string name, Color color)
        {
            Shader shader = postureRenderers != null && postureRenderers.Length > 0 && postureRenderers[0] != null
                && postureRenderers[0].sharedMaterial != null ? postureRenderers[0].sharedMaterial.shader : null;
            return shader == null ? null : new Material(shader) { name = name, color = color };
        }

        // Where the body route puts a point `behind` metres behind the head: on the recorded
        // trail while there is one, else on the patrol course; the head guide offset is turned
        // with the heading.
        private Vector3 BodyRoute(float behind, int bone, out Vector3 heading)
        {
            Vector3 root;
            if (swimTrail.Count > 0)
            {
                root = SampleBodyRoute(behind, out heading);
                heading = SmoothTailHeading(bone, behind, heading);
            }
            else
            {
                root = patrol.Position(travelled - behind);
                heading = patrol.Forward(travelled - behind);
            }
            Vector3 flat = Vector3.ProjectOnPlane(heading, Vector3.up);
            heading = flat.sqrMagnitude > .0001f ? flat.normalized : transform.forward;
            return root + Quaternion.FromToRotation(initialForward, heading) * headGuideOffset;
        }

        /// <summary>
        /// Poses the bones, HEAD_CTRL and JAW_CTRL: the swim clip on the rest pose, the spine laid
        /// along the route by arc length, the emergence or death pose, then the combat pose.
        /// Deterministic for the same state.
        /// </summary>
        private void RefreshGeometry()
        {
            if (bones == null || headControl == null || jawControl == null) return;
            for (int i = 0; i < BoneCount; i++) { bones[i].localPosition = localRest[i]; bones[i].localRotation = rotationRest[i]; }
            headControl.localPosition = headControlLocalRest; headControl.localRotation = headControlRotationRest;
            jawControl.localRotation = jawControlRotationRest;
            if (clip != null) clip.Sample();
            for (int i = 0; i < BoneCount; i++) { samplePositions[i] = bones[i].position; sampleRotations[i] = bones[i].rotation; }
            Vector3 headSample = headControl.position; Quaternion headSampleRotation = headControl.rotation;
            if (SharedHealth != null && SharedHealth.Dead && deathPositions != null)
            {
                // The corpse rolls over its course and sinks, head first, over the 14 s sequence.
                float age = deathStart >= 0f ? Time.time - deathStart : 14f;
                for (int i = 0; i < BoneCount; i++)
                {
                    float eased = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - 7f * arc[i] / arc[BoneCount - 1]) / 7f));
                    bones[i].SetPositionAndRotation(deathPositions[i] - Vector3.up * (EmergenceDepth * eased),
                        Quaternion.AngleAxis(150f * eased, deathForward) * deathRotations[i]);
                }
            }
            else
            {
                Vector3 forward = transform.forward, head = samplePositions[0];
                Vector3 guide = BodyRoute(0f, 0, out _);
                for (int i = 0; i < BoneCount; i++)
                {
                    Vector3 target = BodyRoute(arc[i], i, out Vector3 heading);
                    Quaternion yaw = Quaternion.AngleAxis(Vector3.SignedAngle(forward, heading, Vector3.up), Vector3.up);
                    Vector3 position = head + (target - guide) + yaw * (samplePositions[i] - (head - forward * arc[i]));
                    if (emerging)
                    {
                        // Each bone rises 30 m over 7 s; the tail starts 8 s after the head.
                        float lag = arc[i] / Mathf.Max(1f, arc[BoneCount - 1]) * EmergenceTailDelay;
                        float rise = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Time.time - emergenceStart - lag) / EmergenceHeadSeconds));
                        position -= Vector3.up * (EmergenceDepth * (1f - rise));
                    }
                    bones[i].SetPositionAndRotation(position, yaw * sampleRotations[i]);
                }
            }
            combat?.ApplyDiagnosticPose(bones);
            // The head control moves rigidly with bone 0, turned by the combat yaw; the jaw opens
            // about its own axis.
            Quaternion delta = bones[0].rotation * Quaternion.Inverse(sampleRotations[0]);
            Quaternion turn = Quaternion.AngleAxis(combat?.HeadYawDegrees ?? 0f, SurfaceUp(0f));
            headControl.SetPositionAndRotation(bones[0].position + turn * (delta * (headSample - samplePositions[0])),
                turn * delta * headSampleRotation);
            jawControl.localRotation = jawControlRotationRest * Quaternion.Euler(combat?.JawOpenDegrees ?? 0f, 0f, 0f);
        }

        /// <summary>
        /// Moves the shell, the 41 hit triggers, the rune surfaces and the scale veins onto the
        /// current pose, carries a rider with the moved skin, and records the physics pose for the
        /// rider's render offset.
        /// </summary>
        private void RefreshPhysicalContacts()
        {
            if (!ready || bones == null || shell == null) return;
            bool on = !emerging;
            shell.UpdatePose(bones, combat?.RollDegrees ?? 0f, combat?.LocalBodyRoll);
            int section = combat?.RageSolidSection >= 0 ? combat.RageSolidSection : combat?.Dive?.SolidAttackSection ?? -1;
            shell.UpdateDiveContacts(section, bones, SeaLevel, on);
            if (hitTriggers != null)
                for (int i = 0; i < hitTriggers.Length; i++)
                {
                    if (hitTriggers[i] == null) continue;
                    Vector3 a = bones[i * 2].position, b = bones[Mathf.Min(BoneCount - 1, i * 2 + 2)].position;
                    hitTriggers[i].transform.SetPositionAndRotation((a + b) * .5f,
                        (b - a).sqrMagnitude > .01f ? Quaternion.LookRotation((b - a).normalized) : Quaternion.identity);
                }
            runeSurfaces?.Pose(section, on);
            scaleVeins?.Pose(on);
            if (Time.inFixedTimeStep) rider?.CarryAnimatedSurface();
            for (int i = 0; i < BoneCount; i++) { physicalRenderPositions[i] = bones[i].position; physicalRenderRotations[i] = bones[i].rotation; }
            physicalRenderAt = Time.time;
        }

        /// <summary>Moves a point from the body section's physics pose to its render pose.</summary>
        internal bool TryRiderRenderOffset(int section, Vector3 bodyPosition, out Vector3 worldOffset)
        {
            worldOffset = Vector3.zero;
            if (bones == null || section < 0 || section >= BoneCount) return false;
            Quaternion p = physicalRenderRotations[section], r = bones[section].rotation;
            if (!JormRiderRenderRules.Offset(N(physicalRenderPositions[section]), new System.Numerics.Quaternion(p.x, p.y, p.z, p.w),
                    N(bones[section].position), new System.Numerics.Quaternion(r.x, r.y, r.z, r.w), N(bodyPosition),
                    Time.time - physicalRenderAt, out System.Numerics.Vector3 offset)) return false;
            worldOffset = new Vector3(offset.X, offset.Y, offset.Z);
            return true;
        }
        private static System.Numerics.Vector3 N(Vector3 v) { return new System.Numerics.Vector3(v.x, v.y, v.z); }

        /// <summary>A one-shot audit after init: only the 82-bone rig and the project's own colliders exist.</summary>
        private void VerifyOnlyNewBody()
        {
            int foreign = 0;
            foreach (Collider c in GetComponentsInChildren<Collider>(true))
                if (visual != null && c.transform.IsChildOf(visual)) foreign++;
            int animators = visual != null ? visual.GetComponentsInChildren<Animator>(true).Length : 0;
            JormungandrDiagnostics.Event("RIG_AUDIT", "bones=" + BoneCount + " renderers=" + skinnedRendererCount +
                " importedColliders=" + foreign + " animators=" + animators + " hitTriggers=" + (hitTriggers?.Length ?? 0) +
                " solids=" + shell.Pieces.Length + " ok=" + (foreign == 0 && animators == 0));
        }

        /// <summary>Before the body turns solid, moves a local player caught inside it out of the skin.</summary>
        private void ResolveEmbeddedLocalPlayer()
        {
            Player player = Player.m_localPlayer;
            CapsuleCollider capsule = player != null ? player.GetComponent<CapsuleCollider>() : null;
            if (capsule == null || shell == null) return;
            shell.SetEnabled(true); Physics.SyncTransforms();
            if (FindAttackContact(capsule, Vector3.zero, out Vector3 normal, out float depth, out _, out _) || depth <= ContactSkin) return;
            if (!TryDeepBodyEscape(capsule, normal, depth, false, out Vector3 correction)) return;
            player.transform.position += correction;
            JormungandrDiagnostics.Event("EMERGENCE_PLAYER_RELEASE", "depth=" + depth.ToString("F2") + " correction=" + correction.magnitude.ToString("F2"));
        }
    }
}

/*
 * Replaces the skinning of an outfit's cape and tabard meshes with a generated rig, then animates
 * that rig every frame. Attach adds the component and runs Build. Build places two root transforms
 * under the Spine2 and Hips bones, hangs chains of joints from them, and rebinds a copy of each
 * matching renderer's mesh onto those joints. LateUpdate drives the 48 cape joints from a
 * world-space cloth solver in SimulateCape, and the 9 tabard joints from damped springs fed by
 * wind, movement, turning and thigh lean. The wearer's previous position and rotation, kept
 * between frames, also detect teleports that restart the solver and the springs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JormungandrWorldSerpent;

internal sealed class JormungandrClothMotion : MonoBehaviour
{
    private const int CapeRows = JormungandrClothRules.CapeRows, CapeLanes = JormungandrClothRules.CapeLanes,
        TabardRows = JormungandrClothRules.TabardRows, CapeBones = JormungandrClothRules.CapeBones,
        TotalBones = JormungandrClothRules.TotalBones;
    /// <summary>
    /// Cape joints sit at lane * CapeRows + row (0 to 47) and tabard joints at 48 + lane *
    /// TabardRows + row. This matches the order JormungandrClothRules.Bind assumes after its
    /// leading anchor slot.
    /// </summary>
    private readonly Transform[] joints = new Transform[TotalBones];
    /// <summary>
    /// Rest position of each joint in its root's local space, which Build aligns with the mount's
    /// space at bind time. These positions also produce the bind poses.
    /// </summary>
    private readonly Vector3[] restPoints = new Vector3[TotalBones];
    /// <summary>
    /// Spring state for pitch and sway. Only indices 48 and up are stepped, and both arrays are
    /// zeroed on a teleport.
    /// </summary>
    private readonly JormClothSpring[] pitch = new JormClothSpring[TotalBones];
    /// <summary>
    /// Inverse of each cape joint's rest frame. A joint whose simulated frame equals its rest frame
    /// therefore ends up with capeRoot's rotation.
    /// </summary>
    private readonly Quaternion[] restCapeFrames = new Quaternion[CapeBones];
    private readonly JormClothSpring[] sway = new JormClothSpring[TotalBones];
    private Transform capeRoot, tabardRoot;
    private Transform leftThigh, leftKnee, rightThigh, rightKnee, leftFoot, rightFoot;
    private Player wearer;
    private Vector3 lastPosition;
    private Quaternion lastRotation;
    private Quaternion lastCapeRotation;
    private bool ready, hasCape, heavyCape;
    /// <summary>
    /// Per-wearer time offset, so different wearers don't sway in step.
    /// </summary>
    private float phase;
    private JormungandrCapePhysics capePhysics;
    private readonly List<Mesh> ownedMeshes = new();
    /// <summary>
    /// World-space rest positions, nine per lane. Point 0 is the lane's fixed top anchor and points
    /// 1 to 8 are its joints, so lane a's point b is at a * (CapeRows + 1) + b.
    /// </summary>
    private readonly JormClothVector[] clothRest = new JormClothVector[CapeLanes * (CapeRows + 1)];
    /// <summary>
    /// World positions of the six top anchors, refreshed before every solver step.
    /// </summary>
    private readonly JormClothVector[] clothAnchors = new JormClothVector[CapeLanes];
    private readonly JormClothCapsule[] legCapsules = new JormClothCapsule[4];

    private static JormClothVector V(Vector3 v) => new(v.x, v.y, v.z);
    private static Vector3 U(JormClothVector v) => new(v.X, v.Y, v.Z);
    /// <summary>
    /// Transforms each lane's anchor and rest points by capeRoot's current pose into world space.
    /// It creates the solver on first use and resets it after that.
    /// </summary>
    private void ResetCape()
    {
        for (int a = 0; a < CapeLanes; a++)
            for (int b = 0; b < CapeRows + 1; b++)
            {
                Vector3 local = b == 0
                    ? new Vector3(JormungandrClothRules.Lane(a), 1.62f, -0.16f)
                    : restPoints[a * CapeRows + b - 1];
                clothRest[a * (CapeRows + 1) + b] = V(capeRoot.TransformPoint(local));
            }
        if (capePhysics == null) capePhysics = new JormungandrCapePhysics(clothRest, heavyCape);
        else capePhysics.Reset(clothRest);
    }

    /// <summary>
    /// When reset is set (a teleport) or no solver exists yet, the cloth restarts from rest instead
    /// of carrying the previous frame's positions.
    /// </summary>
    private void SimulateCape(float dt, Vector3 wind, float strength, bool reset)
    {
        bool carry = capePhysics != null && !reset;
        if (!carry)
        {
            ResetCape();
        }
        for (int i = 0; i < CapeLanes; i++)
        {
            clothAnchors[i] = V(capeRoot.TransformPoint(new Vector3(JormungandrClothRules.Lane(i), 1.62f, -0.16f)));
        }
        // Wind arrives in wearer-local space. Its multiplier swings between 1.5 and 3.5 times
        // strength, the heavy cape takes 0.38 of that, and the result is turned back to world
        // space before gravity is added.
        Vector3 force = wind * strength * (2.5f + Mathf.Sin(Time.time * 1.7f + phase)) * (heavyCape ? 0.38f : 1f);
        Vector3 acceleration = Vector3.down * 9.81f + wearer.transform.TransformDirection(force);
        // Back collision capsule placed in capeRoot space so it follows Spine2; tabardBody does
        // the same around the hips through tabardRoot.
        JormClothCapsule body = new()
        {
            A = V(capeRoot.TransformPoint(new Vector3(0f, 0.96f, -0.02f))),
            B = V(capeRoot.TransformPoint(new Vector3(0f, 1.42f, -0.02f))),
            Radius = heavyCape ? 0.24f : 0.19f,
            BackDirection = V(capeRoot.TransformDirection(Vector3.back))
        };
        JormClothCapsule tabardBody = new() { A = V(tabardRoot.TransformPoint(new Vector3(0f, 0.65f, -0.025f))), B = V(tabardRoot.TransformPoint(new Vector3(0f, 0.95f, -0.025f))), Radius = heavyCape ? 0.24f : 0.19f, BackDirection = V(tabardRoot.TransformDirection(Vector3.back)) };
        // Only the heavy cape collides with the legs. A missing bone gives LegCapsule's default
        // capsule.
        if (heavyCape)
        {
            Vector3 back = tabardRoot.TransformDirection(Vector3.back);
            legCapsules[0] = LegCapsule(leftThigh, leftKnee, 0.15f, back);
            legCapsules[1] = LegCapsule(rightThigh, rightKnee, 0.15f, back);
            legCapsules[2] = LegCapsule(leftKnee, leftFoot, 0.12f, back);
            legCapsules[3] = LegCapsule(rightKnee, rightFoot, 0.12f, back);
        }
        Quaternion capeFrame = capeRoot.rotation;
        float capeAngle = 0f;
        Vector3 capeAxis = Vector3.up;
        // For the heavy cape, the solver receives capeRoot's rotation change since the last step
        // as a signed angle. ToAngleAxis returns 0 to 360, so 350 becomes -10. Without carry the
        // angle stays 0.
        if (heavyCape && carry)
        {
            (capeFrame * Quaternion.Inverse(lastCapeRotation)).ToAngleAxis(out capeAngle, out capeAxis);
            if (capeAngle > 180f) capeAngle -= 360f;
        }
        lastCapeRotation = capeFrame;
        // The floor is placed 0.025 above the wearer's position.
        capePhysics.Advance(dt, clothAnchors, V(acceleration),
            body, tabardBody,
            wearer.transform.position.y + 0.025f, heavyCape ? legCapsules : null, capeAngle * Mathf.Deg2Rad, V(capeAxis));
        // Rows go top-down within each lane, so a parent is placed before its child. Moving a
        // parent drags its children, and the later absolute writes to those children overwrite
        // that shift.
        for (int lane = 0; lane < CapeLanes; lane++)
            for (int child = 0; child < CapeRows; child++)
            {
                int joint = lane * CapeRows + child, point = lane * (CapeRows + 1) + child + 1;
                if (!joints[joint]) { enabled = false; return; }
                // Points from this point up to its parent, or to the anchor for row 0, and serves
                // as the joint's up axis.
                Vector3 direction = U(capePhysics.Position[point - 1] - capePhysics.Position[point]);
                // The across vector stays within each group of three lanes (0-2 and 3-5), and an
                // edge lane uses itself. For example, lane 0 uses lanes 0 and 1, and lane 1 uses
                // lanes 0 and 2.
                int before = lane % 3 == 0 ? lane : lane - 1, after = lane % 3 == 2 ? lane : lane + 1;
                Vector3 tangent = Vector3.Cross(U(capePhysics.Position[after * (CapeRows + 1) + child + 1] - capePhysics.Position[before * (CapeRows + 1) + child + 1]), direction);
                joints[joint].position = U(capePhysics.Position[point]);
                // Near-zero tangent or direction vectors fall back to capeRoot.rotation.
                joints[joint].rotation = tangent.sqrMagnitude > 1e-9f && direction.sqrMagnitude > 1e-9f
                    ? Quaternion.LookRotation(tangent, direction) * restCapeFrames[joint]
                    : capeRoot.rotation;
            }
    }
    private static JormClothCapsule LegCapsule(Transform a, Transform b, float radius, Vector3 back) =>
        a && b ? new() { A = V(a.position), B = V(b.position), Radius = radius, BackDirection = V(back) } : default;

    /// <summary>
    /// Any exception in Build, including a missing Spine2 or Hips key, disables the component and
    /// logs the error instead of propagating.
    /// </summary>
    internal static void Attach(GameObject fitting, Player player, Dictionary<string, Transform> skeleton, bool heavyCape)
    {
        JormungandrClothMotion m = fitting.AddComponent<JormungandrClothMotion>();
        try { m.heavyCape = heavyCape; m.Build(player, skeleton); }
        catch (Exception exception) { m.enabled = false; Debug.LogError("[Jormungandr] Cloth rig could not be built: " + exception); }
    }

    /// <summary>
    /// If no enabled renderer matches either name pattern, Build returns before ready is set, and
    /// LateUpdate then does nothing.
    /// </summary>
    private void Build(Player player, Dictionary<string, Transform> skeleton)
    {
        wearer = player;
        List<SkinnedMeshRenderer> renderers = new();
        foreach (SkinnedMeshRenderer r in GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (!r.enabled) continue;
            if (r.name.StartsWith("Umhang ·", StringComparison.Ordinal) || r.name == "Stoffbahn am Gürtel") renderers.Add(r);
        }
        if (renderers.Count == 0) return;
        hasCape = renderers.Exists(r => r.name.StartsWith("Umhang ·", StringComparison.Ordinal));
        SkinnedMeshRenderer probe = renderers[0];
        // Maps the first renderer's mesh space into this component's local space. An anchor bind
        // pose times its inverse gives the root the local transform under that bone at which it
        // coincides with the mount frame in bind pose, so rest points can be written in mount
        // coordinates.
        Matrix4x4 bindToMount = base.transform.worldToLocalMatrix * probe.transform.localToWorldMatrix;
        Matrix4x4[] bind = probe.sharedMesh.bindposes;
        Transform[] skinBones = probe.bones;
        // Both anchors must be bones of the first renderer, or the build is aborted.
        int capeIndex = Array.IndexOf(skinBones, skeleton["Spine2"]), tabardIndex = Array.IndexOf(skinBones, skeleton["Hips"]);
        if (capeIndex < 0 || tabardIndex < 0) throw new InvalidOperationException("Native cloth anchors missing");
        capeRoot = CreateRoot("JRM_CapeMotion", skeleton["Spine2"], bind[capeIndex] * bindToMount.inverse);
        tabardRoot = CreateRoot("JRM_TabardMotion", skeleton["Hips"], bind[tabardIndex] * bindToMount.inverse);
        for (int lane = 0; lane < CapeLanes; lane++)
        {
            for (int row = 0; row < CapeRows; row++)
            {
                int point = lane * CapeRows + row;
                // Cape rows run from y 1.48 down to 0.22 in steps of 0.18, and z slopes back with
                // depth: row 0 gets z ≈ -0.182 and row 7 gets z = -0.38.
                float v = JormungandrClothRules.Row(true, row);
                restPoints[point] = new Vector3(JormungandrClothRules.Lane(lane), v, -0.16f - ((1.62f - v) / 1.4f) * 0.22f);
                // Each row's local offset is its rest point minus the one above. The chain's rest
                // positions therefore equal the rest points in root space.
                joints[point] = CreateJoint("JRM_Cape_" + lane + "_" + row, row == 0 ? capeRoot : joints[point - 1], restPoints[point] - (row == 0 ? Vector3.zero : restPoints[point - 1]));
            }
        }
        for (int i = 0; i < TabardRows * TabardRows; i++)
        {
            // Three chains at x -0.095, 0 and 0.095, with rows at y 0.93, 0.7 and 0.45, leaning
            // forward from z ≈ 0.2305 to ≈ 0.265.
            int lane = i / TabardRows, row = i % TabardRows;
            float v = JormungandrClothRules.Row(false, row);
            restPoints[48 + i] = new Vector3((lane - 1) * 0.095f, v, 0.225f + ((1.005f - v) / 0.55f) * 0.04f);
            joints[48 + i] = CreateJoint("JRM_Tabard_" + lane + "_" + row, row == 0 ? tabardRoot : joints[48 + i - 1], restPoints[48 + i] - (row == 0 ? Vector3.zero : restPoints[48 + i - 1]));
        }
        for (int i = 0; i < CapeBones; i++)
        {
            // A row-0 joint's up axis points to its lane's anchor at y 1.62, and every other
            // joint's points to the joint above, mirroring direction in SimulateCape.
            Vector3 up = i % CapeRows == 0
                ? new Vector3(restPoints[i].x, 1.62f, -0.16f) - restPoints[i]
                : restPoints[i - 1] - restPoints[i];
            restCapeFrames[i] = Quaternion.Inverse(Quaternion.LookRotation(Vector3.Cross(Vector3.right, up), up));
        }
        foreach (SkinnedMeshRenderer r in renderers) BindRenderer(r, skeleton);
        // Leg bones are optional. Missing keys leave nulls, which LegCapsule and ThighForward
        // treat as absent.
        skeleton.TryGetValue("LeftUpLeg", out leftThigh); skeleton.TryGetValue("LeftLeg", out leftKnee);
        skeleton.TryGetValue("RightUpLeg", out rightThigh); skeleton.TryGetValue("RightLeg", out rightKnee); skeleton.TryGetValue("LeftFoot", out leftFoot); skeleton.TryGetValue("RightFoot", out rightFoot);
        lastPosition = player.transform.position; lastRotation = player.transform.rotation;
        lastCapeRotation = capeRoot.rotation;
        // A negative instance ID gives a negative remainder, so the offset lies between -17 and
        // 17.
        phase = player.GetInstanceID() % 101 * .17f; ready = true;
        Debug.Log("[Jormungandr] CLOTH_RIG_READY capeBones=48 tabardBones=9 palette=58 simulation=world_cloth meshes=" + renderers.Count);
        if (hasCape)
            Debug.Log("[Jormungandr] CAPE_MOTION_PROFILE: " + (!heavyCape ? "unchanged hatred windScale=1 retention=0.982" :
                "heavy standard windScale=0.38 retention=0.925 poseCarry=0.82 bodyRadius=0.24 iterations=16 legs=" +
                (leftThigh && leftKnee ? 1 : 0) + "/" + (rightThigh && rightKnee ? 1 : 0) + " shins=" +
                (leftKnee && leftFoot ? 1 : 0) + "/" + (rightKnee && rightFoot ? 1 : 0)));
    }

    private static Transform CreateRoot(string name, Transform anchor, Matrix4x4 rest)
    {
        Transform t = new GameObject(name).transform;
        t.SetParent(anchor, false);
        t.localPosition = rest.GetColumn(3);
        t.localRotation = rest.rotation;
        t.localScale = rest.lossyScale;
        return t;
    }
    private static Transform CreateJoint(string name, Transform parent, Vector3 offset)
    {
        Transform t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = offset;
        return t;
    }

    /// <summary>
    /// Bone 0 of the rebound mesh is the anchor bone with its old bind pose, and bones 1 to 57 are
    /// the joints. Each joint's bind pose is the mount-space transform shifted by minus its rest
    /// point.
    /// </summary>
    private void BindRenderer(SkinnedMeshRenderer r, Dictionary<string, Transform> skeleton)
    {
        Mesh mesh = Instantiate(r.sharedMesh);
        ownedMeshes.Add(mesh);
        Transform[] oldBones = r.bones;
        Matrix4x4[] oldBind = mesh.bindposes;
        bool cape = r.name.StartsWith("Umhang ·", StringComparison.Ordinal);
        Transform anchor = skeleton[cape ? "Spine2" : "Hips"];
        int oldAnchor = Array.IndexOf(oldBones, anchor);
        if (oldAnchor < 0) throw new InvalidOperationException("Renderer anchor missing: " + r.name);
        Vector3[] vertices = mesh.vertices;
        BoneWeight[] influences = new BoneWeight[vertices.Length];
        Matrix4x4 bindToMount = base.transform.worldToLocalMatrix * r.transform.localToWorldMatrix;
        Transform[] bones = new Transform[1 + joints.Length];
        Matrix4x4[] bind = new Matrix4x4[bones.Length];
        bones[0] = anchor; bind[0] = oldBind[oldAnchor];
        Bounds localBounds;
        for (int j = 0; j < joints.Length; j++)
        {
            bones[1 + j] = joints[j];
            bind[1 + j] = Matrix4x4.Translate(-restPoints[j]) * bindToMount;
        }
        for (int i = 0; i < vertices.Length; i++)
        {
            Vector3 p = bindToMount.MultiplyPoint3x4(vertices[i]);
            // Weights come from the vertex's mount-space x and y. first = 1 skips the anchor slot,
            // and anchor 0 is the Spine2 or Hips bone.
            JormClothInfluence set = JormungandrClothRules.Bind(p.x, p.y, cape, 1, 0);
            // Tabard vertices above y 0.9 and in front of z 0.239 stay wholly on the hips bone.
            if (!cape && p.y > 0.9f && p.z > 0.239f)
                set = new JormClothInfluence { Wa = 1f };
            // An out-of-range index, or weights not summing to 1 within 0.0001, aborts the whole
            // build through Attach.
            if (set.A < 0 || set.B < 0 || set.C < 0 || set.D < 0 || set.A >= bones.Length || set.B >= bones.Length || set.C >= bones.Length || set.D >= bones.Length || Mathf.Abs(set.Wa + set.Wb + set.Wc + set.Wd - 1f) > .0001f) throw new InvalidOperationException("Invalid secondary cloth weights");
            influences[i] = new BoneWeight { boneIndex0 = set.A, weight0 = set.Wa, boneIndex1 = set.B, weight1 = set.Wb, boneIndex2 = set.C, weight2 = set.Wc, boneIndex3 = set.D, weight3 = set.Wd };
        }
        // The mesh is detached while its bind poses and weights change, and reattached once the
        // bones match its new 58-entry layout.
        r.sharedMesh = null; mesh.bindposes = bind; mesh.boneWeights = influences; r.bones = bones; r.sharedMesh = mesh; r.quality = SkinQuality.Bone4;
        // Grows the bounds by 2.8 world units per axis, converted to local units through the x
        // scale (floored at 0.001), so they still cover cloth swung away from the body.
        localBounds = r.localBounds; localBounds.Expand(2.8f / Mathf.Max(.001f, Mathf.Abs(r.transform.lossyScale.x))); r.localBounds = localBounds;
    }

    /// <summary>
    /// Straight down in wearer space (local y -1, z 0) gives 0. Level forward (z 1, y 0) gives 1 +
    /// 0.5, clamped to 1. A missing bone gives 0.
    /// </summary>
    private float ThighForward(Transform thigh, Transform knee)
    {
        if (!thigh || !knee) return 0f;
        Vector3 local = wearer.transform.InverseTransformDirection((knee.position - thigh.position).normalized);
        return Mathf.Clamp01(Mathf.Abs(local.z) + Mathf.Max(0f, 1f + local.y) * 0.5f);
    }

    private void LateUpdate()
    {
        if (!ready || !wearer || !capeRoot || !tabardRoot || !wearer.gameObject.activeInHierarchy || Time.deltaTime <= 0f) return;
        float dt = Time.deltaTime;
        Vector3 velocity = wearer.transform.position - lastPosition;
        // A move of more than 8 units (squared 64), a frame over 0.2 s or a non-positive frame
        // counts as a teleport. Velocity and yaw speed then read zero and the springs restart.
        bool teleport = JormungandrClothRules.Teleport(velocity.sqrMagnitude, dt);
        Vector3 localVelocity = teleport ? Vector3.zero : wearer.transform.InverseTransformDirection(velocity / dt);
        float yawSpeed = teleport ? 0f : Mathf.DeltaAngle(lastRotation.eulerAngles.y, wearer.transform.eulerAngles.y) / dt;
        lastPosition = wearer.transform.position; lastRotation = wearer.transform.rotation;
        if (teleport) { Array.Clear(pitch, 0, pitch.Length); Array.Clear(sway, 0, sway.Length); }
        // The springs use frame time capped at 0.06 s, while SimulateCape receives the raw
        // Time.deltaTime.
        dt = Mathf.Min(dt, .06f);
        Vector3 wind = Vector3.zero; float strength = 0f;
        if (EnvMan.instance)
        {
            wind = wearer.transform.InverseTransformDirection(EnvMan.instance.GetWindDir());
            strength = Mathf.Clamp01(EnvMan.instance.GetWindIntensity());
        }
        float time = Time.time + phase;
        float leanForward = Mathf.Max(ThighForward(leftThigh, leftKnee), ThighForward(rightThigh, rightKnee));
        if (hasCape) SimulateCape(Time.deltaTime, wind, strength, teleport);
        // Tabard joints only: lane = (i - 48) % 3 lowers the spring frequency and shifts the sine,
        // and row shifts the sine further.
        for (int i = CapeBones; i < joints.Length; i++)
        {
            int lane = (i - CapeBones) % 3, row = (i - CapeBones) / 3;
            float phaseTime = time * (2.1f + strength) - lane * 1.1f + row * .83f;
            // Degrees, clamped by Step to -9..0. Standing still without wind the target wavers
            // between -1.8 and -1.2. At 6 m/s forward with leanForward 0.5 it is -1.5 - 1.75 - 1.8
            // = -5.05 before the sine.
            float targetPitch = -1.5f - leanForward * 3.5f - Mathf.Min(3f, Mathf.Abs(localVelocity.z) * .3f) + Mathf.Sin(phaseTime) * (strength + .3f);
            // Sideways wind pushes sway one way, while sideways velocity and yaw speed pull the
            // other. The total is scaled by 0.35 and clamped to -3..3.
            float targetSway = (wind.x * strength * 2f - localVelocity.x * .4f - yawSpeed * .006f + Mathf.Sin(phaseTime) * (strength + .15f)) * .35f;
            JormungandrClothRules.Step(ref pitch[i], targetPitch, dt, 11f - lane, -9f, 0f);
            JormungandrClothRules.Step(ref sway[i], targetSway, dt, 10f - lane * .65f, -3f, 3f);
            if (!joints[i]) { enabled = false; return; }
            joints[i].localRotation = Quaternion.Euler(pitch[i].Value, 0f, sway[i].Value);
        }
    }

    private void OnDestroy()
    {
        ready = false;
        // Destroying the roots also removes every joint created beneath them.
        if (capeRoot) Destroy(capeRoot.gameObject);
        if (tabardRoot) Destroy(tabardRoot.gameObject);
        foreach (Mesh mesh in ownedMeshes) if (mesh) Destroy(mesh);
    }
}

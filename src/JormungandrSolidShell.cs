/*
 * Fits a solid collision shell to a skinned serpent and keeps it posed. Measure derives per-bone
 * width, top and bottom extents from baked renderer vertices, or falls back to a stored profile,
 * and sets the flag that allows detail colliders. Build reads those extents to create one convex
 * hull per bone pair, a sealed sphere per bone, six head hulls, a neck bridge and the optional
 * detail solids, and UpdatePose moves all of them from live bone transforms. FitHeadDetails then
 * swaps the head hulls for fitted head contacts, PartitionPhysics groups and indexes every
 * collider under kinematic rigidbodies, and EnableBodyDamage adds hitboxes and ties dorsal spike
 * art to rune surfaces.
 */
using System; using System.Collections.Generic; using System.Reflection; using HarmonyLib; using Jotunn.Configs; using Jotunn.Entities; using Jotunn.Managers; using Jotunn.Utils; using UnityEngine; using Random = UnityEngine.Random;
namespace JormungandrWorldSerpent
{
    // Closed convex colliders fitted to the skinned serpent: spine hulls, sealed joints,
    // head and neck contacts and fine surface details, grouped under kinematic rigidbodies.
    internal sealed class JormungandrSolidShell
    {
        /// <summary>
        /// SpineCount is the bone count the whole shell is sized for: 82 bones give 81 hull
        /// segments, one between each consecutive pair. RingSides is the default vertex count per
        /// hull ring, and FitFrontWalkingRing's vertex indexing depends on it.
        /// </summary>
        const int SpineCount = 82; const int RingSides = 16;
        /// <summary>
        /// Each hull extends this far past both of its bones along its axis, so neighbouring hulls
        /// overlap by twice this value at every joint. Measure also uses it as the lower clamp for
        /// a fitted extent.
        /// </summary>
        const float JointOverlap = 0.45f;
        /// <summary>
        /// Per-bone half-extents in meters: lateral half-width, height above the bone and depth
        /// below it. Measure or ApplyVerifiedSourceProfile fills them, and Build, Width, Top and
        /// Bottom read them.
        /// </summary>
        readonly float[] widths = new float[SpineCount], tops = new float[SpineCount], bottoms = new float[SpineCount];
        /// <summary>
        /// pieces[i] spans bone i to bone i+1 and joints[i] sits on bone i. An entry is null until
        /// Build has run.
        /// </summary>
        readonly MeshCollider[] pieces = new MeshCollider[SpineCount - 1]; readonly SphereCollider[] joints = new SphereCollider[SpineCount];
        /// <summary>
        /// Hull meshes created by Build; Release destroys them.
        /// </summary>
        readonly Mesh[] meshes = new Mesh[SpineCount - 1];
        /// <summary>
        /// Parallel to JormungandrSurfaceDetails.Parts by index. An entry stays null when detail
        /// geometry was not allowed, and becomes null again once contact skin retires it.
        /// </summary>
        readonly MeshCollider[] surfaceDetails = new MeshCollider[JormungandrSurfaceDetails.Parts.Length];
        readonly Mesh[] surfaceDetailMeshes = new Mesh[JormungandrSurfaceDetails.Parts.Length];
        /// <summary>
        /// Reverse map from a live detail collider to its part index. FitContactSkin removes
        /// retired entries, so IsSurfaceDetail and SurfaceDetailCount only see live details.
        /// </summary>
        readonly Dictionary<Collider, int> surfaceDetailLookup = new Dictionary<Collider, int>();
        /// <summary>
        /// Set by FitDorsalContact for each detail refit to a spike island. A non-null mount makes
        /// UpdatePose copy that mount's pose instead of placing the detail at its bone.
        /// </summary>
        readonly Transform[] dorsalMounts = new Transform[JormungandrSurfaceDetails.Parts.Length];
        /// <summary>
        /// One row per dorsal spike group, indexed by group number minus one. Each pair gives the
        /// first vertex index of an island's triangle list and the renderer bone index that island
        /// is skinned to. BindDorsalArt needs the row length to equal the island count.
        /// </summary>
        static readonly (int First, int Bone)[][] DorsalSkinBones = new[] {
        new[] { (0,8), (190,8), (380,8), (572,10) }, new[] { (0,13), (190,13), (380,13), (570,16) },
        new[] { (0,19), (190,19), (380,19), (570,21) }, new[] { (0,24), (190,24), (378,24), (568,26), (758,29), (946,30), (1134,29) },
        new[] { (0,32) }, new[] { (0,35), (190,36), (380,36), (568,38), (756,41), (946,41), (1136,41) }, new[] { (0,46), (7,43), (379,47), (567,46) },
        new[] { (0,49), (190,52), (380,53), (568,53) }, new[] { (0,58), (7,55), (377,59), (565,58) }, new[] { (0,60), (190,63), (380,63), (570,63), (760,65) },
        new[] { (0,69), (7,68), (377,68), (567,71) }, new[] { (0,74), (7,74), (197,74) } };
        /// <summary>
        /// Optional per-part offset entry looked up by part name, null when the name has none.
        /// UpdatePose adds the offset, rotated by the head or by the entry's bone.
        /// </summary>
        readonly JormLateralRoot.Entry[] lateralFits = Array.ConvertAll(JormungandrSurfaceDetails.Parts, part => JormLateralRoot.Find(part.Name));
        /// <summary>
        /// Fitted head contacts mapped to their source part name. It covers both the contact skin
        /// parts and the resource-loaded parts.
        /// </summary>
        readonly Dictionary<Collider, string> fittedHead = new Dictionary<Collider, string>();
        /// <summary>
        /// The spine bone each fitted head contact counts as. Hitbox setup, dive gating and
        /// contactIndex all read it, and a missing entry is treated as bone 0.
        /// </summary>
        readonly Dictionary<Collider, int> headContactBones = new Dictionary<Collider, int>();
        /// <summary>
        /// Maps a mount transform to the frame created for it by ContactFrame. UpdatePose copies
        /// each key's pose onto its frame every update.
        /// </summary>
        readonly Dictionary<Transform, Transform> headContactFrames = new Dictionary<Transform, Transform>();
        /// <summary>
        /// Every collider registered by PartitionPhysics, mapped to its bone and whether it counts
        /// as head. SetEnabled, IsOurSolidCollider and TryGetPhysicalSection only know colliders
        /// listed here.
        /// </summary>
        readonly Dictionary<Collider, (int Bone, bool OnHead)> contactIndex = new Dictionary<Collider, (int Bone, bool OnHead)>();
        Transform lateralHead, physicsPoseRoot; MeshCollider neckBridge; Mesh neckMesh;
        /// <summary>
        /// Counters written by Measure: renderers baked and failed, vertex samples kept, and bones
        /// with enough samples.
        /// </summary>
        int baked, failed, sampled, measured;
        int rawVertexCount, outsideEnvelopeCount;
        /// <summary>
        /// Set by Measure. It gates detail creation in Build and the crown-renderer hiding in
        /// FitHeadDetails.
        /// </summary>
        bool allowSourceDetailGeometry;
        /// <summary>
        /// Captured in Build from bones 0 and 1. UpdatePose and BiteMuzzle measure the head's turn
        /// against this rest pose.
        /// </summary>
        Quaternion restHeadRotation; Vector3 restHeadForward;
        /// <summary>
        /// Smallest distance from a renderer's middle vertex to its nearest bone. Measure only logs
        /// it.
        /// </summary>
        float minimumRendererAnchorDistance = float.MaxValue;
        internal bool ExactHeadSkin { get; private set; }
        /// <summary>
        /// Counts head hulls still alive. The result drops to zero once FitContactSkin has
        /// destroyed them.
        /// </summary>
        internal int HeadEnvelopeCount { get { int count = 0; foreach (MeshCollider contact in headPieces) if (contact) count++; return count; } }
        /// <summary>
        /// Tints the eye and pupil renderers, then builds the contact skin through FitContactSkin.
        /// It then reads the embedded head-contact resource and adds a convex collider for every
        /// record whose source the skin did not already cover. Each collider is placed under a
        /// shared frame for its mount.
        /// </summary>
        internal void FitHeadDetails(Transform colliderRoot, Transform visual, Transform[] bones, Transform head, Transform jaw, int layer)
        {
            lateralHead = head; JormLateralRoot.FitVisual(visual);
            // Only with verified detail geometry: renderers for which IsOversizedCrown returns
            // true are hidden.
            if (allowSourceDetailGeometry)
                foreach (SkinnedMeshRenderer renderer in visual.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    if (JormungandrHeadSurface.IsOversizedCrown(renderer.name)) renderer.enabled = false;
            foreach (SkinnedMeshRenderer renderer in visual.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Only renderers whose names contain the eye or pupil markers are recoloured;
                // every other renderer is skipped.
                bool eye = renderer.name.Contains("_EYE_Gold_"), pupil = renderer.name.Contains("_EYE_Pupil_");
                if (!eye && !pupil) continue;
                // The existing block is read first, so other overrides already on the renderer
                // survive SetPropertyBlock.
                MaterialPropertyBlock block = new MaterialPropertyBlock(); renderer.GetPropertyBlock(block);
                Color c = eye ? new Color(1f,.54f,.12f) : new Color(.016f,.012f,.009f);
                // The colour goes into both _Color and _BaseColor so the shader receives it under
                // either name. Eyes emit at 18% of their colour and pupils emit black.
                block.SetColor("_Color", c); block.SetColor("_BaseColor", c); block.SetColor("_EmissionColor", eye ? c * .18f : Color.black);
                block.SetFloat("_Glossiness", .62f); renderer.SetPropertyBlock(block);
            }
            HashSet<string> replaced = FitContactSkin(colliderRoot, bones, head, jaw, layer);
            // The resource is a run of records until end of stream. Each record holds a name
            // string, a vertex count, an index count, the vertices as three floats each and the
            // indices as ints.
            using var stream = typeof(JormungandrSolidShell).Assembly.GetManifestResourceStream("Jormungandr.HeadContacts");
            using var reader = new System.IO.BinaryReader(stream);
            while (stream.Position < stream.Length)
            {
                string source = reader.ReadString();
                Vector3[] vertices = new Vector3[reader.ReadInt32()];
                int[] triangles = new int[reader.ReadInt32()];
                for (int i = 0; i < vertices.Length; i++) vertices[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                for (int i = 0; i < triangles.Length; i++) triangles[i] = reader.ReadInt32();
                // The skip comes only after the whole record is read, so the stream stays aligned
                // on the next record. A name such as "X@12" is matched by its part before '@'.
                if (replaced.Contains(source.Split('@')[0])) continue;
                int separator = source.IndexOf('@');
                // Mount choice: a name with "@N" mounts on spine bone N, names containing the
                // occipital crest marker mount on bone 0, jaw parts mount on the jaw, and all
                // others mount on the head. int.Parse throws on a non-numeric suffix.
                Transform bone = separator >= 0 ? bones[int.Parse(source.Substring(separator + 1))]
                    : source.Contains("_NECK_OccipitalCrest_") ? bones[0]
                    : JormungandrHeadSurface.IsJawPart(source) ? jaw : head;
                Mesh mesh = new Mesh { name = source, vertices = vertices, triangles = triangles }; mesh.RecalculateBounds();
                GameObject holder = new GameObject("Jormungandr_FittedHead_" + source); holder.layer = layer;
                // The holder sits at its frame's origin because worldPositionStays is false, so
                // the stored vertices are read in the mount's space.
                holder.transform.SetParent(ContactFrame(colliderRoot, bone), false);
                JormLateralRoot.Entry fit = JormLateralRoot.Find(source);
                if (fit != null) holder.transform.localPosition += fit.Contact;
                MeshCollider contact = holder.AddComponent<MeshCollider>(); contact.convex = true; contact.sharedMesh = mesh;
                fittedHead.Add(contact, source);
                // The bone comes from the "@N" suffix when present and is 0 otherwise, which makes
                // the contact count as head.
                headContactBones[contact] = separator >= 0 ? int.Parse(source.Substring(separator + 1)) : 0;
            }
            JormungandrDiagnostics.Event("HEAD_SURFACE_FIT", "bakedSolids=" + fittedHead.Count + " exactHeadSkin=" + ExactHeadSkin + " replacedSources=" + replaced.Count);
        }
        /// <summary>
        /// Builds one convex collider per contact skin part, each under its mount's frame. It then
        /// destroys the six head hulls, the neck bridge and every surface detail the skin covers,
        /// and returns the set of covered source names.
        /// </summary>
        HashSet<string> FitContactSkin(Transform root, Transform[] bones, Transform head, Transform jaw, int layer)
        {
            HashSet<string> replaced = new HashSet<string>(StringComparer.Ordinal);
            List<JormungandrHeadSurface.ContactPart> parts = JormungandrHeadSurface.ReadContactSkin();
            for (int i = 0; i < parts.Count; i++)
            {
                JormungandrHeadSurface.ContactPart part = parts[i];
                // Mount -1 means the head, -2 the jaw, and any other value a spine bone index.
                Transform mount = part.Mount == -1 ? head : part.Mount == -2 ? jaw : bones[part.Mount];
                Mesh mesh = new Mesh { name = "Jorm181_ContactSkin_" + i, vertices = part.Vertices, triangles = part.Triangles };
                mesh.RecalculateBounds();
                GameObject holder = new GameObject("Jormungandr_FittedSkin_" + part.Source + "_" + i) { layer = layer };
                holder.transform.SetParent(ContactFrame(root, mount), false);
                MeshCollider contact = holder.AddComponent<MeshCollider>(); contact.convex = true; contact.isTrigger = false; contact.sharedMesh = mesh;
                // Head and jaw mounts are negative, so Mathf.Max maps them to bone 0. Several
                // convex parts from one source collapse into a single entry in replaced.
                fittedHead.Add(contact, part.Source); headContactBones.Add(contact, Mathf.Max(0, part.Mount)); replaced.Add(part.Source);
            }
            for (int i = 0; i < headPieces.Length; i++)
                if (headPieces[i])
                {
                    // Destroy takes effect only at the end of the frame, so the collider is
                    // disabled first to stop it colliding right away.
                    headPieces[i].enabled = false;
                    UnityEngine.Object.Destroy(headPieces[i].gameObject);
                    // Nulling the slot makes HeadEnvelopeCount, UpdatePose, PartitionPhysics and
                    // EnableBodyDamage skip it.
                    headPieces[i] = null;
                }
            if (neckBridge)
            {
                neckBridge.enabled = false;
                UnityEngine.Object.Destroy(neckBridge.gameObject);
                neckBridge = null;
            }
            int scaleKnobsRetired = 0, duplicateCagesRetired = 0;
            for (int i = 0; i < surfaceDetails.Length; i++)
            {
                string name = JormungandrSurfaceDetails.Parts[i].Name;
                // A detail named "NECK_ScaleKnob_X" is retired when X is a covered source.
                bool scaleKnob = name.StartsWith("NECK_ScaleKnob_", StringComparison.Ordinal) &&
                    replaced.Contains(name.Substring("NECK_ScaleKnob_".Length));
                bool coveredBySkin = replaced.Contains(name);
                // A detail also counts as covered when its name equals a source or starts with
                // that source plus "_p". For example, source "A" covers "A_p3" but not "AB_p3".
                if (!coveredBySkin) foreach (string source in replaced) if (name.StartsWith(source + "_p", StringComparison.Ordinal)) { coveredBySkin = true; break; }
                if ((scaleKnob || coveredBySkin) && surfaceDetails[i])
                {
                    MeshCollider contact = surfaceDetails[i];
                    // Dropping the lookup entry before destruction keeps IsSurfaceDetail and
                    // SurfaceDetailCount from reporting a dead collider.
                    surfaceDetailLookup.Remove(contact);
                    contact.enabled = false; UnityEngine.Object.Destroy(contact.gameObject); surfaceDetails[i] = null;
                    if (scaleKnob) scaleKnobsRetired++; else duplicateCagesRetired++;
                }
            }
            ExactHeadSkin = true;
            JormungandrDiagnostics.Event("HEAD_SKIN_SOURCE", "sources=" + replaced.Count + " convexParts=" + parts.Count + " retiredSkullEnvelopes=6 retiredNeckBridge=1 retiredCaps=" + scaleKnobsRetired +
                " retiredDuplicateCages=" + duplicateCagesRetired + " rigScaleBaked=true runtimeBakeMesh=false");
            return replaced;
        }
        /// <summary>
        /// Creates one frame per mount on first request and returns the cached frame after that.
        /// The frame is parented to the collider root and takes the mount's world pose, and
        /// UpdatePose keeps it following the mount.
        /// </summary>
        Transform ContactFrame(Transform colliderRoot, Transform mount)
        {
            if (headContactFrames.TryGetValue(mount, out Transform frame)) return frame;
            frame = new GameObject("Jormungandr_HeadContacts_" + mount.name).transform;
            frame.SetParent(colliderRoot, false); frame.SetPositionAndRotation(mount.position, mount.rotation);
            headContactFrames.Add(mount, frame); return frame;
        }
        internal int PhysicsGroupCount { get { return physicsGroups.Count; } }
        /// <summary>
        /// True only for the rigidbodies created by AddPhysicsGroup.
        /// </summary>
        internal bool OwnsPhysicsBody(Rigidbody body) { return body != null && physicsGroups.Contains(body); }
        readonly HashSet<Rigidbody> physicsGroups = new HashSet<Rigidbody>();
        /// <summary>
        /// Kinematic, gravity off and no interpolation, so the body moves only through the
        /// transform writes made by UpdatePose. Every body is recorded so OwnsPhysicsBody can
        /// recognise it.
        /// </summary>
        void AddPhysicsGroup(Transform frame) { Rigidbody body = frame.gameObject.AddComponent<Rigidbody>(); body.isKinematic = true; body.useGravity = false; body.interpolation = RigidbodyInterpolation.None; physicsGroups.Add(body); }
        /// <summary>
        /// Gives each spine hull its own kinematic body and moves joints and details under a hull
        /// so they ride in that compound. Fitted head contacts are packed per frame, and every
        /// collider is indexed with its bone. Joint i goes under hull min(i, 80), so the last joint
        /// shares the last hull.
        /// </summary>
        internal void PartitionPhysics(Transform root, JormungandrWorldBoss owner)
        {
            physicsPoseRoot = root;
            for (int i = 0; i < pieces.Length; i++)
                if (pieces[i] != null) { AddPhysicsGroup(pieces[i].transform); contactIndex[pieces[i]] = (i, i == 0); }
            for (int i = 0; i < joints.Length; i++)
                if (joints[i] != null) { joints[i].transform.SetParent(pieces[Math.Min(i, pieces.Length - 1)].transform, true); contactIndex[joints[i]] = (i, i == 0); }
            // Reparenting keeps the world pose. The detail's bone is clamped to the last hull
            // index, so a detail on bone 81 joins hull 80.
            for (int i = 0; i < surfaceDetails.Length; i++)
                if (surfaceDetails[i] != null) { JormungandrSurfaceDetails.Part part = JormungandrSurfaceDetails.Parts[i]; surfaceDetails[i].transform.SetParent(pieces[Math.Min(part.Bone, pieces.Length - 1)].transform, true); contactIndex[surfaceDetails[i]] = (part.Bone, part.Head); }
            // Fitted head contacts are grouped per mount frame into compounds of at most 32 shapes,
            // each with its own rigidbody and hitbox.
            foreach (KeyValuePair<Transform, Transform> contactFrame in headContactFrames)
            {
                Transform frame = contactFrame.Value;
                List<Collider> owned = new List<Collider>();
                // Collects the fitted contacts whose parent is this frame.
                foreach (Collider contact in fittedHead.Keys) if (contact.transform.parent == frame) owned.Add(contact);
                // For example, 70 contacts give compounds named _0, _32 and _64 holding 32, 32 and
                // 6 shapes.
                for (int i = 0; i < owned.Count; i += 32)
                {
                    Transform compound = new GameObject("Jormungandr_HeadCompound_" + i).transform;
                    compound.SetParent(frame, false); AddPhysicsGroup(compound);
                    // The whole compound's hitbox uses the bone of its first contact.
                    int bone = headContactBones.TryGetValue(owned[i], out int section) ? section : 0;
                    compound.gameObject.AddComponent<JormungandrBoneHitbox>().Initialize(owner, bone);
                    // The compound sits at the frame origin, and worldPositionStays true keeps
                    // each contact where it already was.
                    for (int j = i; j < Math.Min(i + 32, owned.Count); j++) owned[j].transform.SetParent(compound, true);
                }
            }
            foreach (Collider contact in fittedHead.Keys)
            {
                int bone = headContactBones.TryGetValue(contact, out int section) ? section : 0;
                // A fitted contact counts as head only when its bone is 0.
                contactIndex[contact] = (bone, bone == 0);
            }
            // Head hulls and the bridge remain only if FitContactSkin never ran. They are indexed
            // as head bone 0.
            foreach (MeshCollider contact in headPieces) if (contact != null) contactIndex[contact] = (0, true);
            if (neckBridge != null) contactIndex[neckBridge] = (0, true);
            JormungandrDiagnostics.Event("PHYSICS_PARTITION", "groups=" + physicsGroups.Count + " indexedSkin=" + contactIndex.Count + " headCompoundLimit=32 shapesRemoved=0");
        }
        // Arms every contact as a hitbox for its bone and binds the dorsal spike art
        // to the rune surfaces.
        internal void EnableBodyDamage(JormungandrWorldBoss boss, JormungandrRuneSurfaces runes)
        {
            // Solid ignores null, so segments and joints that were never built or were retired are
            // skipped.
            for (int bone = 0; bone < pieces.Length; bone++) Solid(pieces[bone], bone, boss);
            for (int bone = 0; bone < joints.Length; bone++) Solid(joints[bone], bone, boss);
            foreach (MeshCollider contact in headPieces) Solid(contact, 0, boss);
            Solid(neckBridge, 0, boss);
            foreach (Collider contact in fittedHead.Keys)
                Solid(contact, headContactBones.TryGetValue(contact, out int bone) ? bone : 0, boss);
            // Nine spans of two rune spikes each: the nearest unassigned dorsal spike within
            // six bones of each target bone is marked, and the spans cycle through three runes.
            HashSet<int> assignedDorsalSpikes = new HashSet<int>();
            Dictionary<int, (JormRune Axis, int Side)> runeSpikes = new Dictionary<int, (JormRune Axis, int Side)>();
            for (int span = 0; span < 9; span++)
                for (int ordinal = 0; ordinal < 2; ordinal++)
                {
                    // Target bones run 5 and 8 for span 0, 13 and 16 for span 1, and so on up to
                    // 69 and 72 for span 8.
                    int targetBone = 5 + span * 8 + ordinal * 3;
                    // A start of 7 together with the strict comparison accepts only spikes at most
                    // 6 bones away. On a tie the lower detail index wins.
                    int selected = -1, bestDistance = 7;
                    for (int detail = 0; detail < surfaceDetails.Length; detail++)
                    {
                        JormungandrSurfaceDetails.Part source = JormungandrSurfaceDetails.Parts[detail];
                        if (surfaceDetails[detail] == null || assignedDorsalSpikes.Contains(detail) ||
                            !source.Name.StartsWith("BODY_Dorsal_Spikes", StringComparison.Ordinal)) continue;
                        int distance = Mathf.Abs(targetBone - source.Bone);
                        if (distance < bestDistance) { selected = detail; bestDistance = distance; }
                    }
                    if (selected >= 0)
                    {
                        assignedDorsalSpikes.Add(selected);
                        // Spans cycle through three consecutive rune values starting at Ascendant;
                        // for example, span 4 takes Ascendant + 1. Side is the ordinal, 0 or 1.
                        runeSpikes.Add(selected, (JormRune.Ascendant + span % 3, ordinal));
                    }
                }
            for (int detail = 0; detail < surfaceDetails.Length; detail++)
                Solid(surfaceDetails[detail], JormungandrSurfaceDetails.Parts[detail].Bone, boss);
            HashSet<int> assignedRenderers = new HashSet<int>();
            int dorsalRenderers = 0, readableDorsalRenderers = 0;
            foreach (SkinnedMeshRenderer renderer in boss.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Mesh source = renderer.sharedMesh;
                if (source == null) continue;
                // The renderer name is tried first and the mesh name second. Either must start
                // with the dorsal spike prefix and have at least two characters after it.
                string name = renderer.name.StartsWith("BODY_Dorsal_Spikes_", StringComparison.Ordinal) ? renderer.name : source.name;
                if (!name.StartsWith("BODY_Dorsal_Spikes_", StringComparison.Ordinal) || name.Length < "BODY_Dorsal_Spikes_".Length + 2) continue;
                dorsalRenderers++;
                // Disabled or non-readable renderers are counted but skipped, because the binding
                // needs their vertex and bindpose data.
                if (!renderer.enabled || !source.isReadable) continue;
                readableDorsalRenderers++;
                // The two digits pick the group; for example, "BODY_Dorsal_Spikes_07..." uses row
                // 6 of DorsalSkinBones. Groups outside 1..12 are ignored.
                if (!int.TryParse(name.Substring("BODY_Dorsal_Spikes_".Length, 2), out int group) ||
                    group < 1 || group > DorsalSkinBones.Length) continue;
                // The name is trimmed to a prefix such as "BODY_Dorsal_Spikes_07_", which
                // BindDorsalArt matches against detail part names.
                name = name.Substring(0, "BODY_Dorsal_Spikes_".Length + 2) + "_";
                // An exception is logged per renderer, so one failing renderer does not stop the
                // rest.
                try { BindDorsalArt(renderer, source, name, DorsalSkinBones[group - 1], runes, runeSpikes, assignedRenderers); }
                catch (Exception ex) { JormungandrDiagnostics.LogException("DORSAL_SPIKE_SOURCE", ex); }
            }
            int unpaintedDorsalRunes = 0;
            for (int detail = 0; detail < surfaceDetails.Length; detail++)
            {
                MeshCollider contact = surfaceDetails[detail];
                if (contact == null || assignedRenderers.Contains(detail) || !JormungandrSurfaceDetails.Parts[detail].Name.StartsWith("BODY_Dorsal_Spikes_", StringComparison.Ordinal)) continue;
                // A rune-marked spike that no renderer matched is still registered, with no cover
                // and no renderer, and is counted as unpainted.
                if (runeSpikes.TryGetValue(detail, out var axisMark))
                {
                    runes.RegisterDorsalSpike(contact, axisMark.Axis, axisMark.Side, null); unpaintedDorsalRunes++;
                }
            }
            // Called after every cover and spike registration above.
            runes.InitializeDorsalCovers();
            JormungandrDiagnostics.Event("DORSAL_SPIKE_ART", "matched=" + assignedRenderers.Count + " renderers=" + dorsalRenderers +
                " readableEnabled=" + readableDorsalRenderers + " tintedRunes=" + (runeSpikes.Count - unpaintedDorsalRunes) +
                " unpaintedRunes=" + unpaintedDorsalRunes + " fittedContacts=" + Array.FindAll(dorsalMounts, mount => mount != null).Length);
        }
        /// <summary>
        /// Pairs the renderer's spike islands with same-group detail colliders by nearest distance.
        /// Each matched island's triangles are moved into submeshes of their own for separate
        /// tinting, and each matched collider is refit to its island. Any mismatch before the mesh
        /// edit returns with nothing changed.
        /// </summary>
        void BindDorsalArt(SkinnedMeshRenderer renderer, Mesh source, string group, (int First, int Bone)[] skinBones,
            JormungandrRuneSurfaces runes, Dictionary<int, (JormRune Axis, int Side)> marked, HashSet<int> assigned)
        {
            // The island count must equal the group's binding count, or the renderer is left
            // alone.
            List<JormungandrClimbAnchors.Island> islands = JormungandrClimbAnchors.WholeScales(renderer, true);
            if (islands.Count != skinBones.Length) return;
            Transform[] bones = renderer.bones; Matrix4x4[] bindposes = source.bindposes;
            // Bindposes must line up one to one with the renderer's bones.
            if (bindposes.Length != bones.Length) return;
            Vector3[] vertices = source.vertices;
            Dictionary<JormungandrClimbAnchors.Island, Matrix4x4> skin = new Dictionary<JormungandrClimbAnchors.Island, Matrix4x4>();
            Dictionary<JormungandrClimbAnchors.Island, Transform> mounts = new Dictionary<JormungandrClimbAnchors.Island, Transform>();
            foreach (JormungandrClimbAnchors.Island island in islands)
            {
                // An island's binding is found by the first vertex of its triangle list. An island
                // with no binding, an out-of-range bone or a bone not named "SPINE_" aborts the
                // whole group.
                int first = island.Triangles[0], bindingIndex = Array.FindIndex(skinBones, binding => binding.First == first);
                if (bindingIndex < 0 || skinBones[bindingIndex].Bone >= bones.Length) return;
                Transform bone = bones[skinBones[bindingIndex].Bone];
                if (bone == null || !bone.name.StartsWith("SPINE_", StringComparison.Ordinal)) return;
                mounts.Add(island, bone);
                // The bone's world matrix times its bindpose maps mesh space to world, as for a
                // vertex fully weighted to that bone. The island centre is moved into world space
                // with it.
                Matrix4x4 pose = bone.localToWorldMatrix * bindposes[skinBones[bindingIndex].Bone];
                skin.Add(island, pose);
                island.WorldCenter = pose.MultiplyPoint3x4(island.Center);
            }
            // Every pairing of an eligible detail with an island is scored by squared distance.
            List<(float Distance, int Detail, JormungandrClimbAnchors.Island Island)> pairs = new List<(float, int, JormungandrClimbAnchors.Island)>();
            for (int detail = 0; detail < surfaceDetails.Length; detail++)
            {
                MeshCollider contact = surfaceDetails[detail];
                if (contact == null || assigned.Contains(detail) || !JormungandrSurfaceDetails.Parts[detail].Name.StartsWith(group, StringComparison.Ordinal)) continue;
                // The collider's centre in world space, taken from its mesh bounds.
                Vector3 sourceCenter = contact.transform.TransformPoint(contact.sharedMesh.bounds.center);
                foreach (JormungandrClimbAnchors.Island island in islands) pairs.Add(((island.WorldCenter - sourceCenter).sqrMagnitude, detail, island));
            }
            // Greedy one-to-one matching, shortest first. For example, if detail 3 is 1 m from
            // island A and detail 5 is 1.5 m from A, detail 3 takes A and detail 5 can only take a
            // later island.
            pairs.Sort((a, b) => a.Distance.CompareTo(b.Distance));
            List<(int Detail, JormungandrClimbAnchors.Island Island)> matches = new List<(int, JormungandrClimbAnchors.Island)>();
            HashSet<int> paired = new HashSet<int>();
            HashSet<JormungandrClimbAnchors.Island> usedIslands = new HashSet<JormungandrClimbAnchors.Island>();
            foreach (var pair in pairs)
                if (!paired.Contains(pair.Detail) && usedIslands.Add(pair.Island))
                {
                    paired.Add(pair.Detail);
                    matches.Add((pair.Detail, pair.Island));
                }
            if (matches.Count == 0) return;
            Material[] materials = renderer.sharedMaterials; if (materials.Length == 0) return;
            Mesh live = runes.OwnDorsalMesh(source);
            // Keyed by vertex index. Below, each triangle is classified by its first vertex only.
            Dictionary<int, int> islandForTriangle = new Dictionary<int, int>();
            for (int match = 0; match < matches.Count; match++)
                foreach (int triangle in matches[match].Island.Triangles) islandForTriangle[triangle] = match;
            List<(int Submesh, int[] Triangles)>[] retainedSubmeshes = new List<(int, int[])>[matches.Count];
            for (int match = 0; match < retainedSubmeshes.Length; match++) retainedSubmeshes[match] = new List<(int, int[])>();
            List<Material> allMaterials = new List<Material>();
            // One material per source submesh. When there are fewer materials than submeshes, the
            // last material is reused.
            for (int i = 0; i < source.subMeshCount; i++) allMaterials.Add(materials[Math.Min(i, materials.Length - 1)]);
            for (int i = 0; i < source.subMeshCount; i++)
            {
                List<int> retained = new List<int>(); Dictionary<int, List<int>> removed = new Dictionary<int, List<int>>();
                int[] triangles = source.GetTriangles(i);
                for (int tri = 0; tri < triangles.Length; tri += 3)
                {
                    List<int> target = retained;
                    // Triangles outside every matched island stay in the source submesh. The
                    // others gather in one list per matched island.
                    if (islandForTriangle.TryGetValue(triangles[tri], out int removedIndex) && !removed.TryGetValue(removedIndex, out target))
                        removed[removedIndex] = target = new List<int>();
                    target.Add(triangles[tri]); target.Add(triangles[tri + 1]); target.Add(triangles[tri + 2]);
                }
                // The source submesh keeps only its retained triangles. Each removed group is
                // appended as a new submesh at the current end with its source submesh's material;
                // for example, one submesh with three islands becomes four submeshes.
                live.SetTriangles(retained, i, false);
                foreach (KeyValuePair<int, List<int>> removedPart in removed)
                {
                    int newSubmesh = live.subMeshCount++;
                    int[] newTriangles = removedPart.Value.ToArray();
                    live.SetTriangles(newTriangles, newSubmesh, false);
                    // An island whose triangles span several source submeshes collects one new
                    // submesh per source.
                    retainedSubmeshes[removedPart.Key].Add((newSubmesh, newTriangles));
                    allMaterials.Add(materials[Math.Min(i, materials.Length - 1)]);
                }
            }
            // Mesh and materials are assigned together so the submesh and material counts stay
            // equal.
            renderer.sharedMesh = live; renderer.sharedMaterials = allMaterials.ToArray();
            for (int match = 0; match < matches.Count; match++)
            {
                int detail = matches[match].Detail;
                MeshCollider contact = surfaceDetails[detail]; JormungandrClimbAnchors.Island island = matches[match].Island;
                bool contactFitted = FitDorsalContact(detail, contact, island, mounts[island], skin[island], vertices);
                var retained = retainedSubmeshes[match];
                // A breakable cover is created only when the collider refit succeeded and some
                // triangles were moved out for this island.
                JormungandrBreakableArmor cover = contactFitted && retained.Count > 0
                    ? runes.AddDorsalCover("d" + detail, contact.transform, contact.sharedMesh) : null;
                // The detail is marked even when the refit failed, so later groups and the
                // unpainted pass skip it.
                assigned.Add(detail);
                if (marked.TryGetValue(detail, out var axisMark))
                    foreach (var retainedIsland in retained) runes.RegisterDorsalSpike(contact, axisMark.Axis, axisMark.Side, cover, renderer, retainedIsland.Submesh);
            }
        }
        // Binds an island's triangles through its spine bone into mount space. A fit with an
        // implausible size or distance is rejected and the original collider is kept.
        bool FitDorsalContact(int detail, MeshCollider collider, JormungandrClimbAnchors.Island island, Transform mount, Matrix4x4 skin, Vector3[] sourceVertices)
        {
            Matrix4x4 toMount = Matrix4x4.TRS(mount.position, mount.rotation, collider.transform.lossyScale).inverse * skin;
            List<Vector3> vertices = new List<Vector3>();
            Dictionary<int, int> map = new Dictionary<int, int>();
            int[] triangles = new int[island.Triangles.Count];
            for (int i = 0; i < triangles.Length; i++)
            {
                int source = island.Triangles[i];
                // map deduplicates shared vertices, so the new mesh holds only the vertices the
                // island uses, renumbered from 0.
                if (!map.TryGetValue(source, out int mapped)) { mapped = vertices.Count; map.Add(source, mapped); vertices.Add(toMount.MultiplyPoint3x4(sourceVertices[source])); }
                triangles[i] = mapped;
            }
            // A negative determinant mirrors the geometry and reverses triangle winding. Swapping
            // two indices of each triangle restores it.
            if (toMount.determinant < 0) for (int i = 0; i < triangles.Length; i += 3) (triangles[i + 1], triangles[i + 2]) = (triangles[i + 2], triangles[i + 1]);
            Mesh mesh = new Mesh { name = surfaceDetailMeshes[detail].name, vertices = vertices.ToArray(), triangles = triangles };
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            Vector3 size = mesh.bounds.size;
            // A fit is rejected when the bounds diagonal is under 0.1 m or at least 35 m, or when
            // the island centre is 40 m or more from the mount.
            if (size.sqrMagnitude <= .01f || size.sqrMagnitude >= 1225f || Vector3.Distance(island.WorldCenter, mount.position) >= 40f)
            {
                JormungandrDiagnostics.Event("DORSAL_SPIKE_FIT_REJECT", "detail=" + detail + " mount=" + mount.name + " size=" + size);
                UnityEngine.Object.Destroy(mesh);
                return false;
            }
            collider.transform.SetPositionAndRotation(mount.position, mount.rotation); collider.sharedMesh = mesh;
            // The replaced mesh is destroyed and the new one takes its slot, so Release frees the
            // mesh now in use.
            UnityEngine.Object.Destroy(surfaceDetailMeshes[detail]); surfaceDetailMeshes[detail] = mesh;
            dorsalMounts[detail] = mount;
            return true;
        }
        void Solid(Collider piece, int bone, JormungandrWorldBoss boss, JormRune rune = JormRune.None)
        {
            // Tolerates null so callers can pass retired or unbuilt slots. With no rune argument
            // the hitbox gets JormRune.None.
            if (piece != null) piece.gameObject.AddComponent<JormungandrBoneHitbox>().Initialize(boss, bone, rune);
        }
        /// <summary>
        /// Live surface details plus all fitted head contacts.
        /// </summary>
        internal int SurfaceDetailCount { get { return surfaceDetailLookup.Count + fittedHead.Count; } }
        internal bool SourceDetailsValid { get { return allowSourceDetailGeometry; } }
        internal MeshCollider NeckBridge { get { return neckBridge; } }
        internal Vector3 HeadForward { get; private set; }
        internal Vector3 HeadUp { get; private set; }
        internal MeshCollider[] HeadPieces { get { return headPieces; } }
        /// <summary>
        /// One hull for each of the six 5 m intervals in HeadDistances.
        /// </summary>
        readonly MeshCollider[] headPieces = new MeshCollider[6];
        readonly Mesh[] headMeshes = new Mesh[6];
        /// <summary>
        /// Bone positions cached once per UpdatePose, along with each bone's facing toward the next
        /// bone.
        /// </summary>
        readonly Vector3[] posePositions = new Vector3[SpineCount];
        readonly Quaternion[] detailRotations = new Quaternion[SpineCount];
        /// <summary>
        /// -1 means no dive section is active.
        /// </summary>
        int diveContactSection = -1;
        /// <summary>
        /// Per-bone solid flags recomputed by UpdateDiveContacts.
        /// </summary>
        readonly bool[] solidSections = new bool[SpineCount];
        // Head profile from the first spine bone (0 m) forward to the snout (30 m) at 5 m intervals.
        static readonly float[] HeadDistances = { 0f, 5f, 10f, 15f, 20f, 25f, 30f };
        /// <summary>
        /// Half-width, height above and depth below at each HeadDistances sample, index for index.
        /// </summary>
        static readonly float[] HeadWidths = { 11.9f, 10f, 13.9f, 12.6f, 10.3f, 8.9f, 7.45f };
        static readonly float[] HeadTops = { 13.3f, 18.3f, 17.55f, 18.05f, 14.8f, 9.45f, 7f };
        static readonly float[] HeadBottoms = { 5.4f, 4.4f, 5f, 6f, 3.4f, 5f, 3.5f };
        /// <summary>
        /// Piecewise linear along the head. For example, at 12 m the sample falls between 10 and 15
        /// m with amount 0.4, so HeadWidth gives lerp(13.9, 12.6, 0.4) = 13.38. Distances outside
        /// 0..30 clamp to the ends.
        /// </summary>
        static float HeadInterpolate(float[] profile, float distance)
        {
            distance = Mathf.Clamp(distance, 0f, 30f);
            for (int i = 0; i < HeadDistances.Length - 1; i++)
                if (distance <= HeadDistances[i + 1])
                {
                    float amount = (distance - HeadDistances[i]) / (HeadDistances[i + 1] - HeadDistances[i]);
                    return Mathf.Lerp(profile[i], profile[i + 1], amount);
                }
            return profile[HeadDistances.Length - 1];
        }
        internal float HeadWidth(float distance) { return HeadInterpolate(HeadWidths, distance); }
        internal float HeadTop(float distance) { return HeadInterpolate(HeadTops, distance); }
        internal float HeadBottom(float distance) { return HeadInterpolate(HeadBottoms, distance); }
        internal bool UsedSourceProfile { get; private set; }
        /// <summary>
        /// Requires exactly 82 non-null bones, every consecutive gap between 2 and 12 m, and a
        /// total length strictly between 395 and 430 m. A NaN or infinite gap fails.
        /// </summary>
        static bool HasExpectedSpineScale(Transform[] bones)
        {
            if (bones == null || bones.Length != SpineCount) return false;
            float total = 0;
            for (int i = 0; i < SpineCount; i++)
            {
                if (bones[i] == null) return false;
                if (i == 0) continue;
                float distance = Vector3.Distance(bones[i - 1].position, bones[i].position);
                if (float.IsNaN(distance) || float.IsInfinity(distance) || distance < 2f || distance > 12f) return false;
                total += distance;
            }
            return total > 395f && total < 430f;
        }
        /// <summary>
        /// Stored per-bone extents in meters, 82 per array. They are copied only by
        /// ApplyVerifiedSourceProfile.
        /// </summary>
        static readonly float[] SourceWidth = { 12.025f, 11.525f, 11.988f, 12.757f, 12.434f, 12.316f, 12.274f, 12.626f, 12.909f, 13.271f, 13.545f, 14.024f, 14.261f, 14.653f, 14.821f, 15.018f, 15.261f, 15.537f, 15.739f, 15.909f, 16.046f, 16.209f, 16.393f, 16.466f, 16.81f, 16.828f, 17.12f, 17.293f, 17.44f, 17.504f, 17.45f, 17.706f, 17.438f, 17.977f, 18.041f, 18.185f, 18.408f, 18.324f, 18.385f, 18.633f, 18.593f, 18.712f, 18.902f, 18.243f, 18.759f, 18.297f, 18.12f, 17.924f, 17.534f, 17.421f, 17.248f, 17.285f, 16.991f, 16.657f, 16.425f, 16.209f, 16.244f, 15.778f, 15.969f, 15.239f, 15.268f, 14.831f, 14.485f, 14.212f, 13.727f, 12.951f, 12.556f, 11.925f, 11.222f, 10.618f, 9.737f, 8.992f, 8.574f, 8.297f, 7.92f, 7.555f, 7.052f, 6.724f, 6.014f, 5.297f, 4.35f, 3.058f };
        static readonly float[] SourceTop = { 12.647f, 10.26f, 11.391f, 11.575f, 11.788f, 11.81f, 11.483f, 11.749f, 11.767f, 12.461f, 12.382f, 12.278f, 12.985f, 12.753f, 12.833f, 13.309f, 13.182f, 13.365f, 13.967f, 13.638f, 14.047f, 13.988f, 14.056f, 14.937f, 14.369f, 14.689f, 15f, 14.891f, 14.914f, 15.726f, 15.076f, 15.135f, 15.664f, 15.26f, 15.299f, 16.203f, 15.438f, 15.683f, 15.61f, 15.559f, 16.395f, 15.625f, 15.874f, 15.977f, 15.516f, 15.711f, 15.615f, 15.141f, 15.002f, 15.49f, 14.627f, 14.552f, 15f, 14.328f, 14.236f, 14.457f, 13.882f, 14.237f, 13.417f, 13.801f, 13.246f, 12.664f, 13.006f, 11.97f, 11.815f, 11.666f, 10.755f, 10.541f, 9.986f, 9.256f, 9.023f, 8.199f, 7.663f, 7.153f, 6.984f, 6.698f, 6.789f, 7.388f, 7.536f, 8.903f, 9.669f, 13.548f };
        static readonly float[] SourceBottom = { 5.52f, 5.688f, 6.107f, 11.801f, 11.962f, 11.58f, 11.366f, 11.506f, 11.752f, 11.965f, 12.156f, 12.379f, 12.547f, 12.734f, 12.873f, 13.056f, 13.164f, 13.365f, 13.461f, 13.628f, 13.785f, 13.954f, 14.126f, 14.303f, 14.452f, 14.607f, 14.733f, 14.845f, 14.944f, 14.998f, 15.088f, 15.138f, 15.208f, 15.243f, 15.312f, 15.319f, 15.43f, 15.427f, 15.522f, 15.569f, 15.622f, 15.643f, 15.667f, 15.629f, 15.704f, 15.495f, 15.414f, 15.255f, 15.08f, 14.942f, 14.722f, 14.583f, 14.42f, 14.329f, 14.155f, 14.02f, 13.872f, 13.695f, 13.541f, 13.291f, 13.097f, 12.775f, 12.536f, 12.156f, 11.775f, 11.441f, 10.976f, 10.363f, 9.877f, 9.413f, 8.909f, 8.289f, 7.67f, 7.275f, 6.873f, 6.676f, 6.905f, 7.554f, 8.486f, 9.784f, 11.599f, 11.339f };
        bool ApplyVerifiedSourceProfile(Transform visual, Transform[] bones)
        {
            // The stored source profile is used only when every one of the 320 renderers baked
            // and the spine has the expected scale; a partial result is never mixed in.
            if (baked != 320 || failed != 0 || !HasExpectedSpineScale(bones) ||
                visual.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length != 320) return false;
            // The stored arrays overwrite all per-bone extents. The neck and tail refinements then
            // run as on the live path, and every bone counts as measured.
            for (int i = 0; i < SpineCount; i++) { widths[i] = SourceWidth[i]; tops[i] = SourceTop[i]; bottoms[i] = SourceBottom[i]; }
            RefineNeckWalkingProfile();
            RefineTailWalkingProfile();
            UsedSourceProfile = true;
            measured = SpineCount;
            UnityEngine.Debug.LogWarning("[Jormungandr/v31.34 SOURCE MESH PROFILE] Runtime BakeMesh coordinates did not match "
                + "the spine. Using global nearest-spine vertex fit from Blender v21 (320 meshes/82 bones, p90 + 0.30m). "
                + "This is not a guessed body. Runtime fitted collider dimensions still require in-game test. "
                + "widthAt22=" + widths[22].ToString("F2") + " upperAt22=" + tops[22].ToString("F2")
                + " lowerAt22=" + bottoms[22].ToString("F2") + " meters.");
            return true;
        }
        internal MeshCollider[] Pieces { get { return pieces; } }
        internal SphereCollider[] Joints { get { return joints; } }
        internal int MeasuredBones { get { return measured; } }
        internal int BakedMeshes { get { return baked; } }
        internal int FailedMeshes { get { return failed; } }
        internal int SampledVertices { get { return sampled; } }
        /// <summary>
        /// Takes a fractional bone index. For example, f = 22.25 gives widths[22] + 0.25 ×
        /// (widths[23] − widths[22]), and indices past either end clamp to bone 0 or bone 81.
        /// </summary>
        internal float Width(float f) { return Interpolate(widths, f); }
        internal float Top(float f) { return Interpolate(tops, f); }
        internal float Bottom(float f) { return Interpolate(bottoms, f); }
        static float Interpolate(float[] data, float index)
        { int a = Mathf.Clamp(Mathf.FloorToInt(index), 0, SpineCount - 1), b = Mathf.Min(SpineCount - 1, a + 1);
          return Mathf.Lerp(data[a], data[b], Mathf.Clamp01(index - a)); }
        /// <summary>
        /// Tapers from 5.8 m at bone 0 to 0.65 m at bone 81 along t^1.15. At bone 40, t ≈ 0.494,
        /// t^1.15 ≈ 0.444 and the radius is about 3.51 m.
        /// </summary>
        static float BaseRadius(int bone)
        { float t = Mathf.Clamp01(bone / (float)(SpineCount - 1)); return Mathf.Lerp(5.8f, .65f, Mathf.Pow(t, 1.15f)); }
        /// <summary>
        /// Full linear scan over all bones. On equal distances the lowest index wins.
        /// </summary>
        static int NearestBone(Vector3 world, Transform[] bones)
        { float best = float.MaxValue; int answer = 0;
          for (int i = 0; i < SpineCount; i++) { float d = (world - bones[i].position).sqrMagnitude; if (d < best) { best = d; answer = i; } }
          return answer; }
        /// <summary>
        /// Sorts the list in place, then picks the rounded nearest rank. With 20 samples and rank
        /// 0.9, (19 × 0.9) = 17.1 rounds to 17, the 18th smallest. Callers pass at least 6 samples.
        /// </summary>
        static float Percentile(List<float> samples, float rank)
        { samples.Sort(); return samples[Mathf.Clamp(Mathf.RoundToInt((samples.Count-1)*rank), 0, samples.Count-1)]; }
        /// <summary>
        /// Bakes every renderer and assigns each sampled vertex to its nearest bone. A bone's
        /// extents are the 90th percentile of its sideways, above and below offsets plus 0.30 m. If
        /// too little was measured, it falls back to the stored profile or returns false.
        /// </summary>
        internal bool Measure(Transform visual, Transform[] bones)
        {
            // Detail colliders are allowed only with exactly 320 renderers, the expected spine
            // scale, and the config entry absent or enabled.
            allowSourceDetailGeometry = visual != null &&
                visual.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length == 320 &&
                HasExpectedSpineScale(bones) &&
                (Plugin.EnableDetailedSurfaceColliders == null || Plugin.EnableDetailedSurfaceColliders.Value);
            if (!allowSourceDetailGeometry)
                UnityEngine.Debug.LogWarning("[Jormungandr/v31.40 DETAIL] Verified source-rig match missing; ornament cages disabled to avoid invisible off-model solids.");
            List<float>[] side = new List<float>[SpineCount], upper = new List<float>[SpineCount], lower = new List<float>[SpineCount];
            for (int i = 0; i < SpineCount; i++) { side[i] = new List<float>(); upper[i] = new List<float>(); lower[i] = new List<float>(); }
            foreach (SkinnedMeshRenderer renderer in visual.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Each renderer is baked into a temporary mesh, which finally destroys even when
                // baking throws.
                if (renderer.sharedMesh == null) continue; Mesh baked = new Mesh();
                try
                {
                    renderer.BakeMesh(baked); Vector3[] vertices = baked.vertices;
                    if (vertices == null || vertices.Length == 0) { failed++; continue; }
                    this.baked++; rawVertexCount += vertices.Length; Matrix4x4 toWorld = renderer.transform.localToWorldMatrix;
                    // The stride keeps roughly 1800 samples or fewer per renderer. For example,
                    // 9000 vertices give a stride of 5, and fewer than 3600 vertices give a stride
                    // of 1, so every vertex is sampled.
                    int stride = Mathf.Max(1, vertices.Length / 1800);
                    // The middle vertex and its nearest bone feed only the minimum anchor distance
                    // that the diagnostics log.
                    Vector3 anchor = toWorld.MultiplyPoint3x4(vertices[vertices.Length / 2]);
                    int hintedBone = NearestBone(anchor, bones);
                    minimumRendererAnchorDistance = Mathf.Min(minimumRendererAnchorDistance, Vector3.Distance(anchor, bones[hintedBone].position));
                    for (int i = 0; i < vertices.Length; i += stride)
                    {
                        Vector3 p = toWorld.MultiplyPoint3x4(vertices[i]); if (float.IsNaN(p.x)||float.IsNaN(p.y)||float.IsNaN(p.z)) continue;
                        int best = 0, searchStart = 0, searchEnd = SpineCount - 1;
                        int bone = hintedBone; float bestDistance = float.MaxValue;
                        // Every vertex sample searches all bones, so the hinted bone is only a
                        // starting value.
                        for (int candidate = searchStart; candidate <= searchEnd; candidate++)
                        { float distance = (p - bones[candidate].position).sqrMagnitude; if (distance < bestDistance) { bestDistance = distance; bone = candidate; } }
                        best = bone;
                        // Forward is the horizontal direction between the two neighbouring bones,
                        // with the bone itself standing in at either end. Sideways distance is
                        // measured along the horizontal perpendicular, and the vertical offset
                        // along world Y.
                        Vector3 forward = bones[Mathf.Min(SpineCount-1, best+1)].position - bones[Mathf.Max(0, best-1)].position; forward.y = 0;
                        if (forward.sqrMagnitude < .01f) forward = Vector3.forward; Vector3 lateral = Vector3.Cross(Vector3.up, forward.normalized).normalized;
                        Vector3 local = p - bones[best].position; float sidewaysFar = Mathf.Abs(Vector3.Dot(local, lateral)), dorsalFar = local.y;
                        float maximumAnatomicalSpan = 55f;
                        // Samples more than 55 m sideways or vertically from their bone are
                        // dropped and counted as outside the envelope.
                        if (sidewaysFar > maximumAnatomicalSpan || Mathf.Abs(dorsalFar) > maximumAnatomicalSpan)
                        { outsideEnvelopeCount++; continue; }
                        side[best].Add(sidewaysFar);
                        // Offsets below the bone are stored as positive depths.
                        if (dorsalFar >= 0) upper[best].Add(dorsalFar); else lower[best].Add(-dorsalFar);
                        sampled++;
                    }
                }
                catch (Exception chosenException) { failed++; if (failed <= 3) UnityEngine.Debug.LogWarning("[Jormungandr/v31.34 SOLID] BakeMesh failed: " + chosenException.Message); }
                finally { UnityEngine.Object.Destroy(baked); }
            }
            bool[] fit = new bool[SpineCount];
            for (int i = 0; i < SpineCount; i++)
            {
                float baseRadius = BaseRadius(i);
                widths[i]=tops[i]=bottoms[i]=baseRadius;
                // A bone is fitted only with at least 15 sideways samples and 6 upper samples.
                // Each extent is clamped to [JointOverlap, 45].
                if (side[i].Count>=15 && upper[i].Count>=6)
                { widths[i]=Mathf.Clamp(Percentile(side[i],.90f)+.30f,JointOverlap,45f); tops[i]=Mathf.Clamp(Percentile(upper[i],.90f)+.30f,JointOverlap,45f);
                  // With fewer than 6 lower samples, the depth becomes the larger of 0.78 × base
                  // radius and 0.83 × top. For example, a top of 10 m gives a depth of at least
                  // 8.3 m.
                  bottoms[i]=lower[i].Count>=6?Mathf.Clamp(Percentile(lower[i],.90f)+.30f,JointOverlap,45f):Mathf.Max(baseRadius*.78f,tops[i]*.83f); fit[i]=true; measured++; }
            }
            // The live fit is trusted only with at least 100 baked renderers, 2500 samples and 42
            // fitted bones. Otherwise the stored profile is tried.
            if (baked < 100 || sampled < 2500 || measured < 42)
            {
                UnityEngine.Debug.LogWarning("[Jormungandr/v31.34 LIVE VERTEX DIAG] baked=" + baked + " failed=" + failed +
                    " rawVertices=" + rawVertexCount + " acceptedSamples=" + sampled + " rejectedOutsideEnvelope=" + outsideEnvelopeCount +
                    " measuredBones=" + measured + "/" + SpineCount + " minRendererAnchorToSpine=" + (minimumRendererAnchorDistance == float.MaxValue ? "none" : minimumRendererAnchorDistance.ToString("F2")) + "m");
                if (ApplyVerifiedSourceProfile(visual, bones)) return true;
                // On false the arrays keep base radii and any partial fits.
                UnityEngine.Debug.LogError("[Jormungandr/v31.34 SOLID] Neither reliable live mesh fit nor verified source mesh profile; boss spawn BLOCKED."); return false;
            }
            // Unfitted bones between fitted ones are interpolated; for example, with fits at 10
            // and 13, bone 11 uses t = 1/3. Unfitted bones beyond the ends copy the nearest fit,
            // scaled by the ratio of base radii.
            for (int i = 0; i < SpineCount; i++)
                if (!fit[i])
                {
                    int a = i - 1; while (a >= 0 && !fit[a]) a--; int b = i + 1; while (b < SpineCount && !fit[b]) b++;
                    if (a >= 0 && b < SpineCount)
                    {
                        float t = (i - a) / (float)(b - a);
                        widths[i] = Mathf.Lerp(widths[a], widths[b], t); tops[i] = Mathf.Lerp(tops[a], tops[b], t); bottoms[i] = Mathf.Lerp(bottoms[a], bottoms[b], t);
                    }
                    else
                    {
                        int source = a >= 0 ? a : b;
                        if (source < SpineCount) { float scale = BaseRadius(i)/BaseRadius(source);
                        widths[i]=widths[source]*scale; tops[i]=tops[source]*scale; bottoms[i]=bottoms[source]*scale; } }
                }
            // Replace the neck rings with the fixed walking profile and taper the tail over bones 76..81.
            RefineNeckWalkingProfile();
            RefineTailWalkingProfile();
            UnityEngine.Debug.Log("[Jormungandr/v31.34 SKIN VERTEX FIT] baked=" + baked + " failed=" + failed + " sampled=" + sampled + " measuredBones=" + measured + "/" + SpineCount + " method=LIVE_BAKED_VERTICES widthAt22=" + widths[22].ToString("F2") + " upperAt22=" + tops[22].ToString("F2") + " lowerAt22=" + bottoms[22].ToString("F2") + " meters"); return true;
        }
        // Fixed upper half-rings (sides 0..8) for the front hull segments 2..12.
        static readonly Vector2[][] FrontWalking = {
new[] { new Vector2(13.097509f, 0f), new Vector2(12.154011f, 5.034356f), new Vector2(9.071481f, 9.071481f), new Vector2(4.579882f, 11.056814f), new Vector2(0f, 12.071858f), new Vector2(-4.711332f, 11.374162f), new Vector2(-9.030736f, 9.030736f), new Vector2(-11.727489f, 4.857685f), new Vector2(-13.212022f, 0f) },
new[] { new Vector2(12.83878f, 0f), new Vector2(11.966338f, 4.95662f), new Vector2(8.681644f, 8.681644f), new Vector2(4.758894f, 11.488987f), new Vector2(0f, 11.931172f), new Vector2(-4.220639f, 10.189523f), new Vector2(-8.121124f, 8.121124f), new Vector2(-11.587137f, 4.799549f), new Vector2(-12.697265f, 0f) },
new[] { new Vector2(12.532825f, 0f), new Vector2(11.504044f, 4.765131f), new Vector2(8.932634f, 8.932634f), new Vector2(4.617008f, 11.146444f), new Vector2(0f, 11.786759f), new Vector2(-4.531459f, 10.939909f), new Vector2(-8.650362f, 8.650362f), new Vector2(-11.631461f, 4.817909f), new Vector2(-12.768456f, 0f) },
new[] { new Vector2(12.677192f, 0f), new Vector2(11.757674f, 4.870188f), new Vector2(8.670855f, 8.670855f), new Vector2(4.551119f, 10.987373f), new Vector2(0f, 11.660974f), new Vector2(-4.516718f, 10.904321f), new Vector2(-8.713083f, 8.713083f), new Vector2(-11.763364f, 4.872545f), new Vector2(-12.682821f, 0f) },
new[] { new Vector2(13.264277f, 0f), new Vector2(12.247168f, 5.072943f), new Vector2(8.436697f, 8.436697f), new Vector2(4.222214f, 10.193325f), new Vector2(0f, 11.64776f), new Vector2(-4.62279f, 11.160401f), new Vector2(-8.546342f, 8.546342f), new Vector2(-12.068526f, 4.998947f), new Vector2(-13.153207f, 0f) },
new[] { new Vector2(13.470567f, 0f), new Vector2(12.356763f, 5.118339f), new Vector2(9.062484f, 9.062484f), new Vector2(4.711287f, 11.374052f), new Vector2(0f, 11.772173f), new Vector2(-4.530116f, 10.936667f), new Vector2(-9.065196f, 9.065196f), new Vector2(-12.337621f, 5.11041f), new Vector2(-13.424024f, 0f) },
new[] { new Vector2(13.911029f, 0f), new Vector2(12.76516f, 5.287503f), new Vector2(9.314028f, 9.314028f), new Vector2(4.837643f, 11.679103f), new Vector2(0f, 12.322758f), new Vector2(-4.780999f, 11.542353f), new Vector2(-9.297257f, 9.297257f), new Vector2(-12.522056f, 5.186805f), new Vector2(-13.77348f, 0f) },
new[] { new Vector2(14.112406f, 0f), new Vector2(12.90587f, 5.345787f), new Vector2(9.386088f, 9.386088f), new Vector2(4.866518f, 11.748813f), new Vector2(0f, 12.410071f), new Vector2(-4.836645f, 11.676693f), new Vector2(-9.381535f, 9.381535f), new Vector2(-12.88726f, 5.338078f), new Vector2(-14.184611f, 0f) },
new[] { new Vector2(14.417444f, 0f), new Vector2(13.245645f, 5.486526f), new Vector2(9.640876f, 9.640876f), new Vector2(5.000112f, 12.071338f), new Vector2(0f, 12.7181f), new Vector2(-4.944765f, 11.937718f), new Vector2(-9.709599f, 9.709599f), new Vector2(-13.314412f, 5.51501f), new Vector2(-14.663402f, 0f) },
new[] { new Vector2(14.859737f, 0f), new Vector2(13.635271f, 5.647914f), new Vector2(9.789187f, 9.789187f), new Vector2(5.035547f, 12.156885f), new Vector2(0f, 12.792833f), new Vector2(-4.998913f, 12.068444f), new Vector2(-9.782581f, 9.782581f), new Vector2(-13.425004f, 5.560819f), new Vector2(-14.693859f, 0f) }};
        /// <summary>
        /// Segment i has its start ring on FrontWalking[i-3] and its end ring on [i-2], and
        /// out-of-range rings are skipped. Segment 2 changes only its end ring and segment 12 only
        /// its start ring. Only x and y of sides 0..8 are replaced, the +x side through the top to
        /// the -x side. This assumes the 16-side vertex layout from CreateClosedHull.
        /// </summary>
        static void FitFrontWalkingRing(Mesh mesh, int first)
        { if (first < 2 || first > 12) return; Vector3[] v = mesh.vertices;
          // For first = 5, b = 0 uses ring 2 and b = 1 uses ring 3. Vertex b × RingSides + side
          // gives start-ring indices 0..8 and end-ring indices 16..24, and their z stays as
          // CreateClosedHull set it.
          for (int b=0;b<2;b++) { int ring=first+b-3; if (ring<0||ring>=FrontWalking.Length) continue;
            for (int side=0;side<=8;side++) { int index=b*RingSides+side; Vector2 p=FrontWalking[ring][side]; v[index].x=p.x; v[index].y=p.y; } }
          mesh.vertices=v; mesh.RecalculateNormals(); mesh.RecalculateBounds(); }
        /// <summary>
        /// Fixed extents overwrite bones 0..5 on both the live and stored paths, replacing anything
        /// measured there.
        /// </summary>
        void RefineNeckWalkingProfile()
        { float[] width={12.54f,11.96f,11.7f,11.99f,11.84f,11.52f}; float[] top={10f,10.57f,11.54f,11.59f,11.4f,10.87f}; float[] bottom={9.64f,10.53f,11.4f,11.43f,11.34f,10.8f}; for (int i = 0; i < width.Length; i++) { widths[i]=width[i]; tops[i]=top[i]; bottoms[i]=bottom[i]; } }
        void RefineTailWalkingProfile()
        {
            for (int bone = 76; bone < SpineCount; bone++)
            {
                // The blend rises along a smoothstep from about 0.074 at bone 76 to 1 at bone 81,
                // where the cap applies fully.
                float blend = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((bone - 75f) / 6f));
                // Caps scale with width. For example, a width of 3 m caps the top at 4.11 m and
                // the bottom at 4.75 m, and only values above the cap are lowered.
                float cappedTop = Mathf.Max(1.1f, widths[bone] * 1.17f + .6f);
                float cappedBottom = Mathf.Max(1.1f, widths[bone] * 1.35f + .7f);
                if (tops[bone] > cappedTop) tops[bone] = Mathf.Lerp(tops[bone], cappedTop, blend);
                if (bottoms[bone] > cappedBottom) bottoms[bone] = Mathf.Lerp(bottoms[bone], cappedBottom, blend);
            }
            UnityEngine.Debug.Log("[Jormungandr/v31.34 TAIL PROFILE] last bone w=" + widths[81].ToString("F2") + " top=" + tops[81].ToString("F2") + " bottom=" + bottoms[81].ToString("F2") + "m; raw source fin spikes excluded from the walkable solid.");
        }
        // Closed convex hull along the bone axis; the rings' upper and lower extents are independent.
        static Mesh CreateClosedHull(float length, float wa, float ta, float ba, float wb, float tb, float bb,
            int ringSides = RingSides, float overlap = JointOverlap)
        {
            // Two rings plus one centre point per end cap. The ends sit at ±(length/2 + overlap),
            // so the hull reaches past both bones.
            Vector3[] v = new Vector3[ringSides * 2 + 2]; float z = length * .5f + overlap;
            for (int i = 0; i < ringSides; i++)
            {
                float angle = Mathf.PI * 2 * i / ringSides, c = Mathf.Cos(angle), s = Mathf.Sin(angle);
                // x scales with width. y uses the top extent where the sine is non-negative and
                // the bottom extent below, and the start ring at −z takes the first bone's values.
                v[i] = new Vector3(c * wa, s * (s >= 0 ? ta : ba), -z);
                v[i + ringSides] = new Vector3(c * wb, s * (s >= 0 ? tb : bb), z);
            }
            int aC = ringSides * 2, bC = aC + 1; v[aC] = new Vector3(0,0,-z); v[bC] = new Vector3(0,0,z);
            // Each side adds two triangles for its wall quad and one fan triangle to each cap
            // centre, 12 indices per side.
            int[] tris = new int[ringSides * 12]; int k = 0;
            for (int i = 0; i < ringSides; i++)
            {
                int n = (i + 1) % ringSides;
                tris[k++] = i; tris[k++] = n; tris[k++] = ringSides + n;
                tris[k++] = i; tris[k++] = ringSides + n; tris[k++] = ringSides + i;
                tris[k++] = aC; tris[k++] = n; tris[k++] = i;
                tris[k++] = bC; tris[k++] = ringSides + i; tris[k++] = ringSides + n;
            }
            Mesh mesh = new Mesh { name = "Jormungandr_v31_34_ClosedConvexVolume", vertices = v, triangles = tris };
            mesh.RecalculateNormals(); mesh.RecalculateBounds(); return mesh;
        }
        /// <summary>
        /// Needs Measure to have run, since it reads the extents and the detail flag. arc holds the
        /// cumulative distance along the spine at each bone, and a segment's length is the gap
        /// between neighbours, at least 0.5 m.
        /// </summary>
        internal void Build(Transform colliderRoot, Transform[] bones, float[] arc, int layer)
        {
            restHeadRotation = bones[0].rotation; restHeadForward = bones[0].position - bones[1].position; restHeadForward.y = 0; restHeadForward = restHeadForward.sqrMagnitude > .001f ? restHeadForward.normalized : Vector3.forward;
            for (int i = 0; i < pieces.Length; i++)
            {
                float length = Mathf.Max(.5f, arc[i + 1] - arc[i]);
                // Segments 70 and up use 24 sides and a 0.65 m overlap.
                int hullSides = i >= 70 ? 24 : RingSides;
                float hullOverlap = i >= 70 ? .65f : JointOverlap;
                // The first two segments are narrowed to 95% width.
                float headGate = i <= 1 ? .95f : 1;
                meshes[i] = CreateClosedHull(length, widths[i] * headGate, tops[i], bottoms[i],
                    widths[i + 1] * headGate, tops[i + 1], bottoms[i + 1], hullSides, hullOverlap);
                // For segments 2..12 the fixed front rings then replace the upper half of the
                // generated rings.
                FitFrontWalkingRing(meshes[i], i);
                GameObject go = new GameObject("Jormungandr_SolidSkin_" + i.ToString("D3")) { layer = layer };
                go.transform.SetParent(colliderRoot, false); MeshCollider mesh = go.AddComponent<MeshCollider>();
                mesh.convex = true; mesh.isTrigger = false; mesh.sharedMesh = meshes[i]; pieces[i] = mesh;
            }
            for (int i = 0; i < headPieces.Length; i++)
            {
                float length = HeadDistances[i+1] - HeadDistances[i];
                headMeshes[i] = CreateClosedHull(length, HeadWidths[i], HeadTops[i], HeadBottoms[i], HeadWidths[i + 1], HeadTops[i + 1], HeadBottoms[i + 1]);
                GameObject go = new GameObject("Jormungandr_SolidHead_" + i.ToString("D2")) { layer = layer };
                go.transform.SetParent(colliderRoot, false); MeshCollider mesh = go.AddComponent<MeshCollider>();
                mesh.convex = true; mesh.isTrigger = false; mesh.sharedMesh = headMeshes[i]; headPieces[i] = mesh;
            }
            // Bridge the head/neck boundary.
            float bridgeWidth = Mathf.Min(widths[0], HeadWidths[0]) * .74f, bridgeTop = Mathf.Min(tops[0], HeadTops[0]) * .98f, bridgeBottom = Mathf.Min(bottoms[0], HeadBottoms[0]) * .96f;
            neckMesh = CreateClosedHull(5f, bridgeWidth, bridgeTop, bridgeBottom, bridgeWidth, bridgeTop, bridgeBottom, 24, .75f);
            GameObject bridge = new GameObject("Jormungandr_SolidNeck_Transition"); bridge.layer = layer; bridge.transform.SetParent(colliderRoot, false);
            neckBridge = bridge.AddComponent<MeshCollider>(); neckBridge.convex = true; neckBridge.isTrigger = false; neckBridge.sharedMesh = neckMesh;
            // Sealed ball at every bone removes notches between segments while leaving all joints bendable.
            for (int j = 0; j < joints.Length; j++)
            {
                GameObject holder = new GameObject("Jormungandr_SealedJoint_" + j.ToString("D3")) { layer = layer };
                holder.transform.SetParent(colliderRoot, false); SphereCollider ball = holder.AddComponent<SphereCollider>();
                // The radius is 0.88 × the smallest extent at that bone. For example, extents of
                // 12, 10 and 9.64 m give 8.48 m.
                ball.isTrigger = false; ball.radius = Mathf.Min(widths[j], Mathf.Min(tops[j], bottoms[j])) * .88f; joints[j] = ball;
            }
            // Every surface detail part becomes a separate convex solid.
            if (allowSourceDetailGeometry)
            {
                for (int i=0;i<JormungandrSurfaceDetails.Parts.Length;i++)
                {
                    // Details start at the collider root origin, and UpdatePose places them.
                    Mesh mesh=JormungandrSurfaceDetails.Parts[i].MakeMesh(); GameObject holder=new GameObject("Jormungandr_SolidDetail_"+i.ToString("D3")) {layer=layer}; holder.transform.SetParent(colliderRoot,false);
                    MeshCollider collider=holder.AddComponent<MeshCollider>(); collider.convex=true; collider.isTrigger=false; collider.sharedMesh=mesh;
                    surfaceDetailMeshes[i]=mesh; surfaceDetails[i]=collider; surfaceDetailLookup.Add(collider,i);
                }
                UnityEngine.Debug.Log("[Jormungandr/v32.10 SURFACE] " + surfaceDetailLookup.Count + " fine Blender-fitted convex solids "
                    + "(individual dorsal spikes, head horns, split tail armor and blade); original swim rig untouched.");
                JormungandrDiagnostics.Event("SURFACE_DETAIL_BUILD", "count=" + surfaceDetailLookup.Count + " fittedHead=" + fittedHead.Count + " neckKnobs=20 dorsal=51 tail=220 verified320=true finePerPart=true");
            }
            // Posed once here so every collider starts on the bones.
            UpdatePose(bones);
        }
        internal static Vector3 RolledUp(Vector3 towardTail, float degrees)
        { return !(Mathf.Abs(degrees) > .0001f) ? Vector3.up : Quaternion.AngleAxis(degrees, -towardTail.normalized) * Vector3.up; }

        // Finds a sideways exit for a point caught in the mouth, next to an enabled jaw contact
        // or, with allowInterior, deep inside the mouth opening.
        internal bool TryMouthEscape(Vector3 head, Vector3 point, out Vector3 exit, bool allowInterior = false)
        {
            // Uses HeadForward and HeadUp from the last UpdatePose. The point must lie 13..31 m
            // ahead of the head, between 13 m below and 1.5 m above, and within 82% of the head
            // width at that distance. For example, at 20 m that limit is 0.82 × 10.3 = 8.446 m.
            exit = Vector3.zero;
            Vector3 delta = point - head;
            float ahead = Vector3.Dot(delta, HeadForward), down = Vector3.Dot(delta, HeadUp);
            if (ahead < 13f || ahead > 31f || down < -13f || down > 1.5f) return false;
            Vector3 side = Vector3.Cross(HeadUp, HeadForward).normalized;
            float sideways = Vector3.Dot(delta, side);
            if (Mathf.Abs(sideways) >= HeadWidth(ahead) * .82f) return false;
            foreach (KeyValuePair<Collider, string> chosen in fittedHead)
            {
                if (!chosen.Key.enabled || !JormungandrHeadSurface.IsJawPart(chosen.Value)) continue;
                // A squared threshold of just over 10.24 keeps enabled jaw contacts within about
                // 3.2 m. The exit points sideways toward the point's own side, leaning forward and
                // slightly down, and a point on the centre line exits toward +side.
                if ((chosen.Key.ClosestPoint(point) - point).sqrMagnitude <= 10.240001f)
                {
                    exit = (side * (sideways < 0 ? -1f : 1f) + HeadForward * .45f - HeadUp * .1f).normalized;
                    return true;
                }
            }
            // The interior case needs an explicit request and a tighter window: 15..30 m ahead,
            // 0.5..11 m below, and within 65% of the width.
            if (allowInterior && ahead >= 15f && ahead <= 30f && down <= -.5f && down >= -11f && Mathf.Abs(sideways) < HeadWidth(ahead) * .65f)
            {
                exit = (side * (sideways < 0 ? -1f : 1f) + HeadForward * .65f - HeadUp * .1f).normalized;
                return true;
            }
            return false;
        }

        // Point just ahead of the snout, following the head's rotation away from its rest pose.
        internal Vector3 BiteMuzzle(Transform head)
        {
            Quaternion deviation = head.rotation * Quaternion.Inverse(restHeadRotation);
            // restHeadForward points from bone 1 to bone 0. The muzzle lies 32 m out along it (30
            // m snout plus 2), turned by the head's rotation away from rest.
            return head.position + deviation * (restHeadForward * (HeadDistances[HeadDistances.Length - 1] + 2f));
        }

        // Poses the spine hulls, joints, head contacts, neck bridge, head pieces and surface
        // details from the live bones, with an optional overall and per-bone roll.
        internal void UpdatePose(Transform[] bones, float rollDegrees = 0f, float[] localRoll = null)
        {
        using (JormungandrDiagnostics.Measure(JormPerformanceStage.ColliderPose))
        {
            for(int i=0;i<SpineCount;i++) posePositions[i]=bones[i].position;
            for(int i=0;i<SpineCount;i++)
            {
                // Each bone faces its next bone, and the last bone keeps the previous segment's
                // direction. A segment shorter than 0.1 m gives identity, and roll is the overall
                // angle plus that bone's own.
                Vector3 t=i<SpineCount-1?posePositions[i+1]-posePositions[i]:posePositions[i]-posePositions[i-1];
                detailRotations[i]=t.sqrMagnitude>.01f?Quaternion.LookRotation(t.normalized,RolledUp(t,rollDegrees+(localRoll==null?0f:localRoll[i]))):Quaternion.identity;
            }
            for (int i = 0; i < pieces.Length; i++)
            {
                MeshCollider mesh = pieces[i];
                if (mesh == null) continue;
                Vector3 a=posePositions[i],b=posePositions[i+1]; Vector3 t=b-a;
                // Each hull sits at its bones' midpoint with +z toward bone i+1, matching
                // CreateClosedHull's start ring at bone i. Its roll averages the two bones' local
                // rolls.
                mesh.transform.SetPositionAndRotation((a+b)*.5f,t.sqrMagnitude>.01f?Quaternion.LookRotation(t.normalized,RolledUp(t,rollDegrees+(localRoll==null?0f:(localRoll[i]+localRoll[i+1])*.5f))):Quaternion.identity);
            }
            // A sphere takes the pose root's rotation once PartitionPhysics has recorded it, and
            // otherwise keeps its own.
            for(int i=0;i<joints.Length;i++) if(joints[i]!=null) joints[i].transform.SetPositionAndRotation(posePositions[i], physicsPoseRoot != null ? physicsPoseRoot.rotation : joints[i].transform.rotation);
            // Head orientation is bone 0's rotation relative to its rest pose, applied to the rest
            // forward. The up hint falls back to world up when it is parallel to forward.
            Quaternion headDeviation = bones[0].rotation * Quaternion.Inverse(restHeadRotation);
            Vector3 forward = headDeviation * restHeadForward;
            if (forward.sqrMagnitude < .001f) forward = restHeadForward;
            forward.Normalize();
            Vector3 upHint = headDeviation * Vector3.up;
            if (Vector3.Cross(forward, upHint).sqrMagnitude < .001f) upHint = Vector3.up;
            Quaternion headRotation = Quaternion.LookRotation(forward, upHint);
            HeadForward = forward; HeadUp = headRotation * Vector3.up;
            // Fitted head contact frames follow their mounts.
            foreach (KeyValuePair<Transform, Transform> contactFrame in headContactFrames) contactFrame.Value.SetPositionAndRotation(contactFrame.Key.position, contactFrame.Key.rotation);
            if (neckBridge != null)
            {
                // The bridge sits on bone 0, aimed along the bisector of the neck direction (bone
                // 1 toward bone 0) and head forward.
                Vector3 inward=posePositions[0]-posePositions[1];
                if(inward.sqrMagnitude<.01f)inward=forward; inward.Normalize(); Vector3 bridgeAxis=inward+forward; if(bridgeAxis.sqrMagnitude<.01f)bridgeAxis=forward;
                neckBridge.transform.position = posePositions[0]; neckBridge.transform.rotation = Quaternion.LookRotation(bridgeAxis.normalized, HeadUp);
            }
            for (int i = 0; i < headPieces.Length; i++)
            {
                MeshCollider mesh = headPieces[i];
                if (mesh == null) continue;
                // Each head hull is centred on its interval along the head's forward; hull 2, for
                // example, sits 12.5 m ahead of bone 0.
                mesh.transform.position = posePositions[0] + forward * ((HeadDistances[i] + HeadDistances[i + 1]) * .5f);
                mesh.transform.rotation = headRotation;
            }
            for (int i = 0; i < surfaceDetails.Length; i++)
            {
                MeshCollider mesh = surfaceDetails[i]; if (mesh == null) continue;
                Transform dorsalMount = dorsalMounts[i];
                // A detail refit to a dorsal spike follows its mount directly.
                if (dorsalMount != null) { mesh.transform.SetPositionAndRotation(dorsalMount.position, dorsalMount.rotation); continue; }
                JormungandrSurfaceDetails.Part part = JormungandrSurfaceDetails.Parts[i]; int bone = part.Bone;
                mesh.transform.SetPositionAndRotation(posePositions[bone],part.Head ? headRotation : detailRotations[bone]);
                JormLateralRoot.Entry fit = lateralFits[i];
                // A negative mount rotates the offset by the head, and any other value by that
                // spine bone.
                if (fit != null) { Quaternion parent = fit.Mount<0 && lateralHead != null ? lateralHead.rotation : bones[Mathf.Max(0,fit.Mount)].rotation; mesh.transform.position += parent * fit.Contact; }
            }
        }
        }
        static void SetContactEnabled(Collider contact, bool value)
        { if (contact != null && contact.enabled != value) contact.enabled = value; }

        internal void UpdateDiveContacts(int section, Transform[] bones, float sea, bool enabled)
        {
            // A negative section ends dive gating. If a section was active, every indexed collider
            // is set to the given value.
            if (section < 0) { if (diveContactSection >= 0) SetEnabled(enabled); diveContactSection = -1; return; }
            diveContactSection = section;
            // Section 0 covers bones 0..24, section 1 bones 57..81 and section 2 bones 0..35, and
            // any other value none. Bones deeper than 16 m below sea level are not solid.
            for (int i=0;i<SpineCount;i++) solidSections[i]=enabled && (section==0?i<=24:section==1?i>=57:section==2&&i<=35) && bones[i].position.y >= sea-16f;
            // A hull stays solid when either of its end bones is.
            for (int i = 0; i < pieces.Length; i++) SetContactEnabled(pieces[i], solidSections[i] || solidSections[i + 1]);
            for (int i = 0; i < joints.Length; i++) SetContactEnabled(joints[i], solidSections[i]);
            foreach (MeshCollider contact in headPieces) SetContactEnabled(contact, solidSections[0]);
            foreach (Collider contact in fittedHead.Keys) SetContactEnabled(contact, solidSections[headContactBones.TryGetValue(contact, out int bone) ? bone : 0]);
            SetContactEnabled(neckBridge, solidSections[0] || solidSections[1]);
            for (int i = 0; i < surfaceDetails.Length; i++) SetContactEnabled(surfaceDetails[i], solidSections[JormungandrSurfaceDetails.Parts[i].Bone]);
        }
        internal void SetEnabled(bool value)
        {
            // Only colliders indexed by PartitionPhysics are toggled.
            foreach (Collider c in contactIndex.Keys)
                SetContactEnabled(c, value);
        }
        internal bool IsOurSolidCollider(Collider collider)
        {
            return collider != null && contactIndex.ContainsKey(collider);
        }
        internal bool TryGetPhysicalSection(Collider collider, out int bone, out bool onHead)
        {
            bone = 0; onHead = false;
            // Unindexed or null colliders return false with bone 0 and onHead false.
            if (collider == null || !contactIndex.TryGetValue(collider, out var section)) return false;
            bone = section.Bone; onHead = section.OnHead; return true;
        }
        // Names the source part of a fitted head contact or a surface detail.
        internal bool TryGetSurfaceDetailName(Collider collider, out string sourcePart)
        {
            // Fitted head contacts are checked first. A miss leaves sourcePart null before the
            // detail lookup.
            sourcePart = null; if (collider != null && fittedHead.TryGetValue(collider, out sourcePart)) return true;
            int index;
            if (collider == null || !surfaceDetailLookup.TryGetValue(collider, out index)) return false;
            sourcePart = JormungandrSurfaceDetails.Parts[index].Name; return true;
        }
        internal bool IsSurfaceDetail(Collider collider)
        {
            return collider != null && (surfaceDetailLookup.ContainsKey(collider) || fittedHead.ContainsKey(collider));
        }
        internal void Release()
        {
            // Destroys the meshes this shell created and clears its lookups. The collider
            // GameObjects are not destroyed here.
            foreach (Mesh mesh in meshes) if (mesh != null) UnityEngine.Object.Destroy(mesh);
            foreach (Mesh mesh in headMeshes) if (mesh != null) UnityEngine.Object.Destroy(mesh);
            foreach (Mesh mesh in surfaceDetailMeshes) if (mesh != null) UnityEngine.Object.Destroy(mesh);
            // The fitted head meshes are reached through their colliders, so this must run before
            // fittedHead is cleared.
            foreach (Collider contact in fittedHead.Keys)
                if (contact is MeshCollider meshCollider && meshCollider.sharedMesh != null) UnityEngine.Object.Destroy(meshCollider.sharedMesh);
            fittedHead.Clear(); headContactBones.Clear(); headContactFrames.Clear();
            physicsGroups.Clear();
            contactIndex.Clear(); physicsPoseRoot = null;
            surfaceDetailLookup.Clear();
            if (neckMesh != null) UnityEngine.Object.Destroy(neckMesh);
        }
    }
}

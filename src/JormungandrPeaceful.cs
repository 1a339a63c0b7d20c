/*
 * Runs the boss's calm idle actions and the feeding throw. Begin or BeginFeed records the running
 * action, its index and the observing player. Apply is then called with the bone chain on each
 * update and layers per-action motion, sounds, splashes and fish props onto the pose. Tick ends
 * the action once its end time has passed. On the feed path the observer's right arm is posed, a
 * fish is held in the hand and then flown along an arc into the bite point until it is caught. End
 * releases the per-action objects, and Dispose also frees the cached material and the generated
 * clips.
 */
using System;
using UnityEngine;

namespace JormungandrWorldSerpent
{
    internal sealed class JormungandrPeaceful
    {
        /// <summary>
        /// Labels indexed by Index for the End log entry. Entry 0 pairs with the combat test action
        /// that Definition(0) returns, and entries 1 to 8 pair with Actions.
        /// </summary>
        internal static readonly string[] Names = new[] { "Passives Umschauen", "Sonnenrolle", "Durchatmen", "Neugieriger Seitenblick", "Strecken", "Treibenlassen", "Fischfang", "Schwanzspiel", "Gähnen" };
        /// <summary>
        /// The feed action, whose timing arguments are built from ReleaseAt and CatchAt. This works
        /// despite the later declaration because const values are resolved at compile time. Apply
        /// recognises the feed by reference comparison with this instance.
        /// </summary>
        internal static readonly JormActionDefinition Swallow = new JormActionDefinition("Peace_Fuettern", JormBodyResource.Head, ReleaseAt, CatchAt - ReleaseAt, ReleaseAt, 0);
        /// <summary>
        /// Ages in seconds since the feed started. The fish leaves the hand at 0.85 and reaches the
        /// mouth at 2.55, which gives a 1.7 second flight.
        /// </summary>
        internal const double ReleaseAt = 0.85, CatchAt = 2.55;

        /// <summary>
        /// Index 0 borrows the eleventh combat test entry, and 1 to 8 read Actions shifted down by
        /// one, so index 6 gives Peace_Fisch. Any other value fails on the array access.
        /// </summary>
        internal static JormActionDefinition Definition(int index)
        {
            return index == 0 ? JormungandrCombatController.Tests[10] : Actions[index - 1];
        }

        /// <summary>
        /// Indexed by Index minus one. Apply adds its own motion or effects only for indices 2, 3,
        /// 6, 7 and 8.
        /// </summary>
        private static readonly JormActionDefinition[] Actions = new[]
        {
            new JormActionDefinition("Peace_Sonne", JormBodyResource.WholeBody, 5, 9, 5, 105),
            new JormActionDefinition("Peace_Atem", JormBodyResource.Head, 1.8, 1, 2, 36),
            new JormActionDefinition("Peace_Blick", JormBodyResource.Head, 2.5, 3, 2.5, 45),
            new JormActionDefinition("Peace_Strecken", JormBodyResource.WholeBody, 2, 5, 3, 58),
            new JormActionDefinition("Peace_Treiben", JormBodyResource.WholeBody, 2, 12, 2, 100),
            new JormActionDefinition("Peace_Fisch", JormBodyResource.Head, 2, 3, 2, 55),
            new JormActionDefinition("Peace_Schwanz", JormBodyResource.Tail, 2, 3, 2, 38),
            new JormActionDefinition("Peace_Gaehnen", JormBodyResource.Head, 2.5, 2, 2.5, 65)
        };
        private readonly JormungandrWorldBoss boss;
        private readonly JormungandrDiveEffects water = new JormungandrDiveEffects("peace");
        private GameObject fish, audioObject;
        private Material fishMaterial;
        private AudioClip breathClip, yawnClip;
        /// <summary>
        /// Counts the one-shot cues already fired in the current action so that each splash or
        /// sound triggers once. Begin resets it.
        /// </summary>
        private int cues;
        private JormungandrFeeding feeding;
        private Transform upperArm, forearm, hand;
        /// <summary>
        /// Bone rotations captured before and after this frame's arm pose. RestoreArm uses them to
        /// undo the pose only where nothing else has changed the bone since.
        /// </summary>
        private Quaternion originalUpper, originalForearm, posedUpper, posedForearm;
        /// <summary>
        /// Hand position at release, stored in the first bone's local frame so that the flight
        /// origin moves and turns with that bone.
        /// </summary>
        private Vector3 releaseOffset;
        private bool released, armPosed;
        /// <summary>
        /// World scale applied to the thrown fish on every frame. CreateThrownFish resets it to
        /// 0.23 and overrides it for prefab copies.
        /// </summary>
        private float thrownFishScale = 0.23f;

        internal JormungandrPeaceful(JormungandrWorldBoss boss)
        {
            this.boss = boss;
        }

        internal bool FeedResolved { get; private set; }

        /// <summary>
        /// Starts the feed under index 6 and looks up the observer's right upper arm, forearm and
        /// hand. If any of them stays null, PoseThrow uses an eye-relative point instead.
        /// </summary>
        internal void BeginFeed(JormRunningAction action, Player player, JormungandrFeeding controller)
        {
            Begin(6, action, player);
            feeding = controller;
            FeedResolved = released = false;
            var animator = player.GetComponentInChildren<Animator>();
            if (animator == null)
            {
                return;
            }
            // On humanoid rigs the bones come straight from the animator, and a complete set ends
            // the search here.
            if (animator.isHuman)
            {
                upperArm = animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
                forearm = animator.GetBoneTransform(HumanBodyBones.RightLowerArm);
                hand = animator.GetBoneTransform(HumanBodyBones.RightHand);
            }
            if (upperArm != null && forearm != null && hand != null)
            {
                return;
            }
            // Otherwise each child transform is matched by its name, lowercased and with
            // underscores, dots and spaces removed, so Upper_Arm.R becomes upperarmr. A later
            // match overwrites an earlier one.
            foreach (var candidate in animator.GetComponentsInChildren<Transform>())
            {
                switch (candidate.name.ToLowerInvariant().Replace("_", "").Replace(".", "").Replace(" ", ""))
                {
                    case "rightupperarm": case "upperarmr": case "armupperr": upperArm = candidate; break;
                    case "rightlowerarm": case "armlowerr": case "lowerarmr": case "rightforearm": case "forearmr": forearm = candidate; break;
                    case "righthand": case "handr": hand = candidate; break;
                }
            }
        }

        /// <summary>
        /// Reverts a bone only if its local rotation still equals the posed one to within 0.01
        /// degrees. If the animator has already written a fresh pose this frame, that pose is kept
        /// rather than replaced by a stale original.
        /// </summary>
        private void RestoreArm()
        {
            if (!armPosed)
            {
                return;
            }
            if (upperArm != null && Quaternion.Angle(upperArm.localRotation, posedUpper) < 0.01f)
            {
                upperArm.localRotation = originalUpper;
            }
            if (forearm != null && Quaternion.Angle(forearm.localRotation, posedForearm) < 0.01f)
            {
                forearm.localRotation = originalForearm;
            }
            armPosed = false;
        }

        /// <summary>
        /// Bends the arm through a throw and returns the point where the fish is held. The
        /// draw-back phase uses age over 0.48 s and the forward arc uses the next 0.37 s, so the
        /// arc ends at ReleaseAt. The blend weight is Smooth(age/0.22) times Smooth((1.45 -
        /// age)/0.6).
        /// </summary>
        private Vector3 PoseThrow(double age, Vector3 forward)
        {
            var playerRight = Observer.transform.right;
            // Used when any arm bone is missing: a point 0.35 to the player's right of the eye
            // point and 0.35 forward of it.
            var fallback = Observer.GetEyePoint() + playerRight * 0.35f + forward * 0.35f;
            if (upperArm == null || forearm == null || hand == null)
            {
                return fallback;
            }
            var draw = (float)JormungandrTestMotion.Smooth(age / 0.48);
            var throwArc = (float)JormungandrTestMotion.Smooth((age - 0.48) / 0.37);
            var throwWeight = (float)(JormungandrTestMotion.Smooth(age / 0.22) * JormungandrTestMotion.Smooth((1.45 - age) / 0.6));
            // The upper arm starts pointing down, is drawn back and outward, and then swings
            // forward and slightly up. Meanwhile the forearm turns from upward to forward during
            // the arc.
            var upperDirection = Vector3.Lerp(-Vector3.up, -forward + playerRight, draw);
            upperDirection = Vector3.Lerp(upperDirection, forward + Vector3.up * 0.32f, throwArc);
            var forearmDirection = Vector3.Lerp(Vector3.up + forward * 0.2f, forward + Vector3.up * 0.2f, throwArc);
            // Captures the animator's rotations on every call, before posing, so that RestoreArm
            // can return to them on the next frame.
            originalUpper = upperArm.localRotation;
            originalForearm = forearm.localRotation;
            AimBone(upperArm, forearm, upperDirection, throwWeight);
            AimBone(forearm, hand, forearmDirection, throwWeight);
            posedUpper = upperArm.localRotation;
            posedForearm = forearm.localRotation;
            armPosed = true;
            // The holding point sits 0.07 along the hand's up axis.
            return hand.position + hand.up * 0.07f;
        }

        /// <summary>
        /// Turns the bone so that the vector to its child points along direction, blended by weight
        /// in world space. A child within 0.01 of the bone leaves the bone untouched, because the
        /// from vector then has no usable direction.
        /// </summary>
        private static void AimBone(Transform bone, Transform child, Vector3 direction, float weight)
        {
            var from = child.position - bone.position;
            if (from.sqrMagnitude < 0.0001f)
            {
                return;
            }
            bone.rotation = Quaternion.Slerp(bone.rotation, Quaternion.FromToRotation(from, direction) * bone.rotation, weight);
        }

        /// <summary>
        /// Runs on each rendered frame of the feed. It first undoes the previous frame's arm pose,
        /// then stops unless a throw is still pending, the boss is not aggressive and
        /// IsSittingOnHead holds for the observer.
        /// </summary>
        private void ApplyFeed(Transform[] bones, Vector3 mouth, double age, double now)
        {
            RestoreArm();
            if (FeedResolved || feeding?.Pending != true || Observer == null || boss.Aggro || !feeding.IsSittingOnHead(Observer))
            {
                return;
            }
            // From CatchAt onward, Catch is reported once and FeedResolved blocks any further
            // work.
            if (age >= CatchAt)
            {
                FeedResolved = true;
                feeding.Catch(now);
                ClearFish();
                return;
            }
            // The horizontal direction from the first bone to the mouth. When the mouth lies
            // almost straight above or below that bone the projection collapses, so the observer's
            // facing is used instead.
            var toMouth = Vector3.ProjectOnPlane(mouth - bones[0].position, Vector3.up).normalized;
            if (toMouth.sqrMagnitude < 0.01f)
            {
                toMouth = Observer.transform.forward;
            }
            // The arm is posed only until 1.45 s. After that the fish starts from the eye point.
            var held = age < 1.45 ? PoseThrow(age, toMouth) : Observer.GetEyePoint();
            if (fish == null)
            {
                fish = CreateThrownFish(feeding.PendingFishPrefab);
            }
            // Before ReleaseAt the fish rides in the hand with its nose toward the mouth.
            if (age < ReleaseAt)
            {
                fish.transform.SetPositionAndRotation(held, Quaternion.LookRotation(toMouth));
                fish.transform.localScale = Vector3.one * thrownFishScale;
                return;
            }
            // The release point is frozen once, relative to the first bone, so that the later arc
            // follows that bone's motion.
            if (!released)
            {
                releaseOffset = Quaternion.Inverse(bones[0].rotation) * (held - bones[0].position);
                released = true;
            }
            // Progress p runs from 0 to 1 over the flight. The arc adds 4p(1-p) times 12 up plus 7
            // toward the mouth, peaking at p = 0.5. At age 1.275, p = 0.25 and the weight is 0.75,
            // giving a lift of 9 up and 5.25 forward.
            var progress = Mathf.Clamp01((float)((age - ReleaseAt) / (CatchAt - ReleaseAt)));
            var origin = bones[0].position + bones[0].rotation * releaseOffset;
            var archWeight = 4 * progress * (1 - progress);
            var position = Vector3.Lerp(origin, mouth, progress) + (Vector3.up * 12f + toMouth * 7f) * archWeight;
            // The tangent is the derivative of the position in p, so the fish faces along its
            // flight. At p = 0.5 the arc term vanishes and the fish points straight at the mouth.
            var tangent = (mouth - origin) + (Vector3.up * 12f + toMouth * 7f) * (4 - 8 * progress);
            fish.transform.SetPositionAndRotation(position, Quaternion.LookRotation(tangent.sqrMagnitude > 0.01f ? tangent : toMouth));
            fish.transform.localScale = Vector3.one * thrownFishScale;
        }
        internal JormRunningAction Action { get; private set; }
        internal Player Observer { get; private set; }
        internal int Index { get; private set; }

        /// <summary>
        /// Resets only the cue counter. Fish, sound and feed state are left untouched.
        /// </summary>
        internal void Begin(int index, JormRunningAction action, Player observer)
        {
            Action = action;
            Index = index;
            Observer = observer;
            cues = 0;
        }

        /// <summary>
        /// Water effects tick on every call. The action ends on the first tick at or after EndAt.
        /// </summary>
        internal void Tick(double now)
        {
            water.Tick(now);
            if (Action != null && now >= Action.EndAt)
            {
                End();
            }
        }

        /// <summary>
        /// Works with no running action as well, and logs only when an action exists. It calls
        /// CancelThrow on the feeding controller, puts the arm back, forgets the bones, and
        /// destroys the fish and sound objects. Dispose calls it too.
        /// </summary>
        internal void End()
        {
            if (Action != null)
            {
                JormungandrDiagnostics.Event("PEACE_END", "skill=" + Names[Index]);
            }
            feeding?.CancelThrow();
            feeding = null;
            RestoreArm();
            upperArm = forearm = hand = null;
            Action = null;
            Observer = null;
            ClearFish();
            if (audioObject != null)
            {
                UnityEngine.Object.Destroy(audioObject);
            }
            fish = audioObject = null;
            water.Clear();
        }

        /// <summary>
        /// The fish material and the generated clips are shared across actions, so only Dispose
        /// destroys them.
        /// </summary>
        internal void Dispose()
        {
            End();
            if (fishMaterial != null)
            {
                UnityEngine.Object.Destroy(fishMaterial);
            }
            if (breathClip != null)
            {
                UnityEngine.Object.Destroy(breathClip);
            }
            if (yawnClip != null)
            {
                UnityEngine.Object.Destroy(yawnClip);
            }
        }

        internal void Apply(Transform[] bones, double now)
        {
            if (Action == null)
            {
                return;
            }
            var age = now - Action.StartedAt;
            // The feed is handled separately and only outside fixed-step callbacks.
            if (Action.Definition == Swallow)
            {
                if (!Time.inFixedTimeStep)
                {
                    ApplyFeed(bones, boss.BiteMuzzle(bones[0]), age, now);
                }
                return;
            }
            // Index 3 turns the first ten bones toward the observer around the vertical axis, with
            // the angle clamped to 38 degrees either way. The turn is faded by Smooth(age/2.5)
            // times Smooth((8 - age)/2.5), and each bone's share is scaled by one minus
            // Smooth(i/10). This step runs in fixed steps too.
            if (Index == 3 && Observer != null)
            {
                var from = bones[0].position - bones[1].position;
                var to = Observer.GetEyePoint() - bones[0].position;
                from.y = to.y = 0;
                var angle = Mathf.Clamp(Vector3.SignedAngle(from, to, Vector3.up), -38, 38);
                var envelope = JormungandrTestMotion.Smooth(age / 2.5) * JormungandrTestMotion.Smooth((8 - age) / 2.5);
                for (var i = 0; i < 10; i++)
                {
                    bones[i].rotation = Quaternion.AngleAxis(angle * (float)(envelope * (1 - JormungandrTestMotion.Smooth((double)i / 10))), Vector3.up) * bones[i].rotation;
                }
            }
            // Cues, props and sound placement run only in non-fixed updates.
            if (Time.inFixedTimeStep)
            {
                return;
            }
            var muzzle = boss.BiteMuzzle(bones[0]);
            // Index 2 fires its breath sound and splash once, at 1.75 s.
            if (Index == 2 && cues == 0 && age >= 1.75)
            {
                cues++;
                PlaySound(muzzle, false);
                water.SurfaceSplash(muzzle, boss.SeaLevel, 4f, now);
            }
            // Index 6 shows a fish 4 units behind the muzzle, along the first-bone direction, from
            // 2.25 to 4.8 s. It shrinks from scale 1 to 0.04 over the last 0.6 s.
            if (Index == 6 && age >= 2.25 && age < 4.8)
            {
                if (fish == null)
                {
                    fish = CreateFish();
                }
                var direction = (bones[0].position - bones[1].position).normalized;
                fish.transform.SetPositionAndRotation(muzzle - direction * 4f, Quaternion.LookRotation(direction));
                fish.transform.localScale = Vector3.one * Mathf.Lerp(1, 0.04f, Mathf.InverseLerp(4.2f, 4.8f, (float)age));
            }
            else if (fish != null)
            {
                UnityEngine.Object.Destroy(fish);
                fish = null;
            }
            // Index 7 splashes at bone 81 twice, at 2 s and at 5.1 s, because the threshold moves
            // by 3.1 s once cues reaches 1.
            if (Index == 7 && cues < 2 && age >= 2 + cues * 3.1)
            {
                cues++;
                water.SurfaceSplash(bones[81].position, boss.SeaLevel, 4f, now);
            }
            // Index 8 plays the yawn once, at 2.35 s.
            if (Index == 8 && cues == 0 && age >= 2.35)
            {
                cues++;
                PlaySound(muzzle, true);
            }
            // The fallback sound object follows the muzzle for as long as it exists.
            if (audioObject != null)
            {
                audioObject.transform.position = muzzle;
            }
        }

        private void ClearFish()
        {
            if (fish != null)
            {
                UnityEngine.Object.Destroy(fish);
            }
            fish = null;
        }

        /// <summary>
        /// Builds a static copy of the pending prefab's visible meshes, centred on the root and
        /// scaled so that its largest side is 0.8 units. A missing prefab, or one with nothing
        /// copyable, gives the primitive fish at 0.23 scale.
        /// </summary>
        private GameObject CreateThrownFish(GameObject prefab)
        {
            thrownFishScale = 0.23f;
            if (prefab == null)
            {
                return CreateFish();
            }
            var explicitRoot = new GameObject("Jormungandr_Futter_" + prefab.name);
            var fishRoot = new GameObject("Fischmodell").transform;
            fishRoot.SetParent(explicitRoot.transform, false);
            var bounds = default(Bounds);
            var copied = false;
            foreach (var source in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // Only mesh and skinned renderers are copied, and only when all their materials
                // are present, supported and not the error shader. A renderer with no materials is
                // skipped.
                if (!(source is MeshRenderer || source is SkinnedMeshRenderer))
                {
                    continue;
                }
                var visual = source.sharedMaterials;
                var drawableMaterials = visual.Length > 0;
                foreach (var material in visual)
                {
                    drawableMaterials &= material != null && material.shader != null && material.shader.isSupported && material.shader.name != "Hidden/InternalErrorShader";
                }
                if (!drawableMaterials)
                {
                    continue;
                }
                var mesh = source.GetComponent<MeshFilter>()?.sharedMesh;
                // Skinned parts are copied as their shared mesh on a plain MeshRenderer, so they
                // render in the mesh's stored pose.
                if (source is SkinnedMeshRenderer skinnedMesh)
                {
                    mesh = skinnedMesh.sharedMesh;
                }
                if (mesh == null)
                {
                    continue;
                }
                var copy = new GameObject(source.name);
                copy.transform.SetParent(fishRoot, false);
                // Each part keeps its placement relative to the prefab root: position and rotation
                // in root space, and scale as the ratio of the world scales.
                copy.transform.localPosition = prefab.transform.InverseTransformPoint(source.transform.position);
                copy.transform.localRotation = Quaternion.Inverse(prefab.transform.rotation) * source.transform.rotation;
                var prefabScale = prefab.transform.lossyScale;
                var partScale = source.transform.lossyScale;
                copy.transform.localScale = new Vector3(partScale.x / prefabScale.x, partScale.y / prefabScale.y, partScale.z / prefabScale.z);
                var filter = copy.AddComponent<MeshFilter>();
                filter.sharedMesh = mesh;
                var renderer = copy.AddComponent<MeshRenderer>();
                renderer.sharedMaterials = visual;
                // Bounds start from the first copy and grow with each later one. The root sits at
                // the origin without rotation, so these world bounds match root space.
                if (!copied)
                {
                    bounds = renderer.bounds;
                }
                else
                {
                    bounds.Encapsulate(renderer.bounds);
                }
                copied = true;
            }
            var extent = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
            if (!copied || extent < 0.001f)
            {
                UnityEngine.Object.Destroy(explicitRoot);
                return CreateFish();
            }
            // Shifting the model by the bounds centre puts its middle on the root pivot. For
            // example, an extent of 2 units gives a scale of 0.4.
            fishRoot.localPosition = -bounds.center;
            thrownFishScale = 0.8f / extent;
            return explicitRoot;
        }

        /// <summary>
        /// A primitive fish made of a body sphere and two tail lobes 1.5 behind it, tilted 27
        /// degrees up and down. The material is created once and reused.
        /// </summary>
        private GameObject CreateFish()
        {
            var root = new GameObject("Jormungandr friedlicher Fischfang");
            if (fishMaterial == null)
            {
                fishMaterial = JormungandrScaleVeins.SurfaceMaterial(new Color(0.3f, 0.58f, 0.64f));
            }
            FishPiece(root.transform, Vector3.zero, new Vector3(1.1f, 0.85f, 3.2f), 0);
            FishPiece(root.transform, new Vector3(0, 0.24f, -1.5f), new Vector3(0.3f, 0.37f, 1.5f), 27);
            FishPiece(root.transform, new Vector3(0, -0.24f, -1.5f), new Vector3(0.3f, 0.37f, 1.5f), -27);
            return root;
        }

        private void FishPiece(Transform parent, Vector3 position, Vector3 size, float pitch)
        {
            var piece = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The collider is disabled as well as destroyed because Destroy only takes effect at
            // the end of the frame.
            var collider = piece.GetComponent<Collider>();
            collider.enabled = false;
            UnityEngine.Object.Destroy(collider);
            piece.transform.SetParent(parent, false);
            piece.transform.localPosition = position;
            piece.transform.localScale = size;
            piece.transform.localRotation = Quaternion.Euler(pitch, 0, 0);
            var renderer = piece.GetComponent<Renderer>();
            // Pieces stay invisible if no material could be made.
            if (fishMaterial != null)
            {
                renderer.sharedMaterial = fishMaterial;
            }
            else
            {
                renderer.enabled = false;
            }
        }

        /// <summary>
        /// Uses the shared audio system when it is ready. Otherwise it synthesises the clip once
        /// per kind and plays it from a new 3D source at the given point.
        /// </summary>
        private void PlaySound(Vector3 at, bool yawn)
        {
            if (JormungandrAudio.Ready)
            {
                JormungandrAudio.Emit(yawn ? "yawn" : "breath", at, 1, 1);
                return;
            }
            var clip = yawn ? yawnClip : breathClip;
            if (clip == null)
            {
                // At 16 kHz the breath is 22400 samples, or 1.4 s, and the yawn is 44800 samples,
                // or 2.8 s. Seed 71 makes the noise identical every time the clip is built.
                var samples = new float[yawn ? 44800 : 22400];
                var random = new System.Random(71);
                double smooth = 0;
                for (var i = 0; i < samples.Length; i++)
                {
                    var seconds = i / 16000d;
                    var progress = (double)i / samples.Length;
                    // Smoothing each white-noise sample by 0.075 keeps only the low frequencies.
                    // The sine envelope raised to 1.4 starts and ends in silence.
                    smooth += ((random.NextDouble() * 2 - 1) - smooth) * 0.075;
                    var envelope = Math.Pow(Math.Sin(Math.PI * progress), 1.4);
                    // The phase 58t - 7t² glides down from 58 Hz by 14 Hz per second, reaching
                    // 38.4 Hz at the end of the breath, over a fixed 112 Hz partial. The yawn
                    // weights this tone more and the noise less.
                    var tone = Math.Sin(2 * Math.PI * (58 * seconds - 7 * seconds * seconds)) + 0.22 * Math.Sin(2 * Math.PI * 112 * seconds);
                    samples[i] = (float)(envelope * (smooth * (yawn ? 0.36 : 0.7) + (yawn ? 0.21 : 0.06) * tone));
                }
                clip = AudioClip.Create(yawn ? "Jormungandr Gähnen" : "Jormungandr Durchatmen", samples.Length, 1, 16000, false);
                clip.SetData(samples, 0);
                if (yawn)
                {
                    yawnClip = clip;
                }
                else
                {
                    breathClip = clip;
                }
            }
            audioObject = new GameObject("Jormungandr friedlicher Laut");
            audioObject.transform.position = at;
            var source = audioObject.AddComponent<AudioSource>();
            // Fully spatial with no Doppler shift, attenuating from 18 units with a 130 unit
            // maximum distance.
            source.spatialBlend = 1;
            source.minDistance = 18;
            source.maxDistance = 130;
            source.dopplerLevel = 0;
            JormungandrAudio.TrackLegacy(source, 1, false, false);
            source.PlayOneShot(clip, 0.75f);
        }
    }
}

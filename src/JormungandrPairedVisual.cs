/*
 * Draws a pair of hand-held models, claws or daggers, on a character's hands while hiding a
 * skinned mesh renderer. After Initialize supplies the renderer and prefabs, LateUpdate finds the
 * hand bones, builds both visuals once (CreateVisual scales each model and finds its grip point,
 * CaptureSeat fixes an offset and rotation relative to its hand), hides the renderer, and then
 * every frame FollowHand moves each visual so its grip lands on that offset. A failure destroys
 * the visuals and disables the component; disabling it removes the visuals and shows the renderer
 * again.
 */
using System.Linq;
using UnityEngine;

namespace JormungandrWorldSerpent
{
    internal sealed class JormungandrPairedVisual : MonoBehaviour
    {
        [SerializeField] private SkinnedMeshRenderer rig;
        [SerializeField] private GameObject leftPrefab;
        [SerializeField] private GameObject rightPrefab;
        [SerializeField] private bool claws;
        [SerializeField] private bool hatred;
        private GameObject leftVisual, rightVisual;
        private Transform leftIndex, leftLittle, rightIndex, rightLittle;
        private Vector3 leftSeat, rightSeat;
        private Quaternion leftRotation, rightRotation;
        private Vector3 leftGrip, rightGrip;

        /// <summary>
        /// Until this sets rig, LateUpdate returns immediately.
        /// </summary>
        internal void Initialize(SkinnedMeshRenderer template, GameObject left, GameObject right, bool isClaws, bool hate = false)
        {
            rig = template; leftPrefab = left; rightPrefab = right; claws = isClaws; hatred = hate;
        }

        private void LateUpdate()
        {
            if (!rig)
                return;
            // Bones are found by exact name on every frame.
            Transform left = System.Array.Find(rig.bones, b => b && b.name == "LeftHand");
            Transform right = System.Array.Find(rig.bones, b => b && b.name == "RightHand");
            // A missing hand, or one inside this object's own hierarchy, drops the visuals and
            // shows the rig again.
            if (!left || !right || left.IsChildOf(transform) || right.IsChildOf(transform))
            { Clear(); rig.enabled = true; return; }
            try
            {
                // Builds only when a visual is missing; losing either one rebuilds both.
                if (!leftVisual || !rightVisual)
                {
                    Clear();
                    leftIndex = FingerRoot(left, "index"); leftLittle = FingerRoot(left, "little", "pinky", "pinkle");
                    rightIndex = FingerRoot(right, "index"); rightLittle = FingerRoot(right, "little", "pinky", "pinkle");
                    leftVisual = CreateVisual(leftPrefab, true, out leftGrip, out Quaternion leftBasis);
                    rightVisual = CreateVisual(rightPrefab, false, out rightGrip, out Quaternion rightBasis);
                    CaptureSeat(left, leftIndex, leftLittle, leftBasis, true, out leftSeat, out leftRotation);
                    CaptureSeat(right, rightIndex, rightLittle, rightBasis, false, out rightSeat, out rightRotation);
                    // Hidden only after both visuals and seats succeed, so a failure earlier
                    // leaves the rig visible.
                    rig.enabled = false;
                    if (JormungandrDiagnostics.Enabled)
                        Debug.Log("[JRM Weapons] Fingeranker links=" + (leftIndex && leftLittle) +
                            ", rechts=" + (rightIndex && rightLittle) + ".");
                    if (JormungandrDiagnostics.Enabled)
                        Debug.Log("[JRM Weapons] Paarmodell befestigt: " +
                            (claws ? "Faustklingen 28 cm" : "Dolche 43 cm"));
                }
                FollowHand(leftVisual.transform, left, leftGrip, leftSeat, leftRotation);
                FollowHand(rightVisual.transform, right, rightGrip, rightSeat, rightRotation);
            }
            catch (System.Exception e)
            { Clear(); enabled = false; Debug.LogError("[JRM Weapons] Paarmodell: " + e); }
        }

        private GameObject CreateVisual(GameObject model, bool isLeft, out Vector3 gripOffset, out Quaternion modelBasis)
        {
            GameObject visual = Instantiate(model);
            // On any failure the new instance is destroyed and the exception passes on.
            try
            {
                Renderer[] meshes = visual.GetComponentsInChildren<MeshRenderer>(true);
                Bounds bounds = JormungandrWeaponTest.LocalBounds(meshes, visual.transform);
                Vector3 size = bounds.size;
                float longest = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
                if (longest <= 0.0001F || float.IsNaN(longest) || float.IsInfinity(longest))
                    throw new System.InvalidOperationException("Ungültige Abmessungen am Paarmodell.");
                // The ternary binds before the multiply: claws use the constant factor as it
                // stands, daggers scale so their longest side becomes 0.43; both are multiplied by
                // the pose scale. A 0.86-long dagger with pose scale 1 gives fit 0.5.
                float fit = (claws ? 0.49122807F : 0.43F / longest) * PairPose(isLeft).Item1;
                visual.transform.localScale = Vector3.one * fit;
                // The longest axis becomes the model's vertical; ties prefer y, then z.
                Vector3 vertical = size.y >= size.x && size.y >= size.z ? Vector3.up :
                    size.z >= size.x ? Vector3.forward : Vector3.right;
                Vector3 twist = vertical == Vector3.forward ? Vector3.up : Vector3.forward;
                modelBasis = Quaternion.LookRotation(twist, vertical);
                // Uses a designed grip when one exists; otherwise a point below the centre on the
                // vertical axis, e.g. centre 0 and length 1 give -0.352 for a dagger, both scaled
                // by fit.
                gripOffset = JormungandrWeaponTest.TryModelGrip((claws ? "Faustklingen" : "Dolchpaar") + (isLeft ? "Links" : "Rechts"), out Vector3 designed)
                    ? designed * fit
                    : (bounds.center + vertical * (longest * (claws ? -0.347F : -0.352F))) * fit;
                JormungandrWeaponTest.ApplyWeaponMaterials(visual);
                if (hatred)
                    JormungandrHateContent.ColorVisual(visual);
                return visual;
            }
            catch
            { Destroy(visual); throw; }
        }

        /// <summary>
        /// Case-insensitive substring match on the names, nearest to the hand first; null when
        /// nothing matches.
        /// </summary>
        private static Transform FingerRoot(Transform hand, params string[] names) =>
            hand.GetComponentsInChildren<Transform>(true)
                .Where(t => t != hand && names.Any(name => t.name != null && t.name.IndexOf(name,
                    System.StringComparison.OrdinalIgnoreCase) >= 0))
                .OrderBy(t => (t.position - hand.position).sqrMagnitude)
                .FirstOrDefault();

        private void CaptureSeat(Transform hand, Transform index, Transform little,
            Quaternion modelBasis, bool isLeft, out Vector3 seat, out Quaternion localRotation)
        {
            // Fallback when the finger roots are missing or degenerate: anchor at the hand,
            // rotated 90° about z, mirrored per side.
            Vector3 anchor = hand.position;
            Quaternion sourceSide = hand.rotation * Quaternion.Euler(0, 0, isLeft ? -90 : 90);
            Quaternion fitted = sourceSide * Quaternion.Inverse(modelBasis);
            if (index && little)
            {
                // The palm plane comes from the index and little finger roots; its normal is
                // flipped to point horizontally away from the character root.
                Vector3 centre = (index.position + little.position) * .5F, toThumb = centre - hand.position;
                Vector3 across = index.position - little.position;
                Vector3 normal = Vector3.Cross(toThumb, across);
                Vector3 outward = hand.position - transform.root.position;
                outward.y = 0;
                if (normal.sqrMagnitude > 1.0E-8F && toThumb.sqrMagnitude > 1.0E-8F &&
                    across.sqrMagnitude > 1.0E-8F)
                {
                    normal.Normalize();
                    if (Vector3.Dot(normal, outward) < 0) normal = -normal;
                    fitted = Quaternion.LookRotation(normal, claws ? toThumb : across) * Quaternion.Inverse(modelBasis);
                    // Claws sit at the wrist; daggers sit 80 % of the way to the finger centre,
                    // 0.007 inward along the normal.
                    anchor = claws ? hand.position : Vector3.Lerp(hand.position, centre, .8F) - normal * .007F;
                }
            }
            (float scale, Vector3 pivot, Vector3 euler, float yaw) = PairPose(isLeft);
            Quaternion inverse = Quaternion.Inverse(hand.rotation);
            // Stored in hand-local space so it moves with the bone; more than 0.15 from the hand
            // (0.0225 squared) throws.
            seat = inverse * (anchor - hand.position) + pivot;
            if (float.IsNaN(seat.sqrMagnitude) || float.IsInfinity(seat.sqrMagnitude) || seat.sqrMagnitude > 0.0225F)
                throw new System.InvalidOperationException("Handfassung ausserhalb des plausiblen Handbereichs: " + seat);
            localRotation = Quaternion.Euler(euler) * inverse * fitted * modelBasis *
                Quaternion.AngleAxis(yaw, Vector3.up) * Quaternion.Inverse(modelBasis);
            if (JormungandrDiagnostics.Enabled)
                Debug.Log("[JRM Weapons] Handfassung " + (claws ? "Klaue" : "Dolch") +
                    (isLeft ? " L" : " R") + " local=" + seat + " sourceGrip=" +
                    (claws ? "wrist .245" : "palm .1325"));
        }

        private static void FollowHand(Transform visual, Transform hand, Vector3 grip,
            Vector3 seat, Quaternion localRotation)
        {
            // Grip is in scaled model space, so subtracting the rotated grip puts the grip point
            // exactly on the seat.
            Quaternion rotation = hand.rotation * localRotation;
            Vector3 source = hand.position + hand.rotation * seat;
            visual.SetPositionAndRotation(source - rotation * grip, rotation);
        }

        private (float, Vector3, Vector3, float) PairPose(bool isLeft) =>
            JormungandrWeaponTest.Pose((claws ? "Faustklingen" : "Dolchpaar") + (isLeft ? "Links" : "Rechts"));

        /// <summary>
        /// Destroys both visuals and nulls the fields so LateUpdate rebuilds them next time.
        /// </summary>
        private void Clear() { if (leftVisual) Destroy(leftVisual); if (rightVisual) Destroy(rightVisual); leftVisual = rightVisual = null; }
        private void OnDisable() { Clear(); if (rig) rig.enabled = true; }
        private void OnDestroy() => Clear();
    }
}

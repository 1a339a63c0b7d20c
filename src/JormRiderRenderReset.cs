/*
 * Resets the Owner rider's presentation offset early in each frame and physics step, and again
 * when disabled; does nothing until Owner is assigned.
 */
using UnityEngine;

namespace JormungandrWorldSerpent
{
    /// <summary>
    /// Order -1000 runs these callbacks before default-order scripts.
    /// </summary>
    [DefaultExecutionOrder(-1000)]
    internal sealed class JormRiderRenderReset : MonoBehaviour
    {
        internal JormungandrRider Owner;

        private void Update()
        {
            if (Owner != null) Owner.ResetPresentationOffset();
        }

        private void FixedUpdate()
        {
            if (Owner != null) Owner.ResetPresentationOffset();
        }

        private void OnDisable()
        {
            if (Owner != null) Owner.ResetPresentationOffset();
        }
    }
}

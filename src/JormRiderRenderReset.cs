using UnityEngine;

namespace JormungandrWorldSerpent
{
    /// <summary>
    /// Runs before scripts at default order, so the offset is reset every frame and physics step;
    /// OnDisable resets it once more.
    /// </summary>
    [DefaultExecutionOrder(-1000)]
    internal sealed class JormRiderRenderReset186 : MonoBehaviour
    {
        internal JormungandrRider Owner;

        private void Update()
        {
            if (Owner != null) Owner.ResetPresentationOffset186();
        }

        private void FixedUpdate()
        {
            if (Owner != null) Owner.ResetPresentationOffset186();
        }

        private void OnDisable()
        {
            if (Owner != null) Owner.ResetPresentationOffset186();
        }
    }
}

/*
 * Holds a nominal gain and ambient/combat flags for one AudioSource and reapplies them through
 * JormungandrAudio.ApplyLegacy when configured, when the gain changes, and on each LateUpdate.
 */
using UnityEngine;

namespace JormungandrWorldSerpent
{
    internal sealed class JormungandrLegacyAudioGain : MonoBehaviour
    {
        private AudioSource? source;
        private float gain;
        private bool ambient;
        private bool combat;

        internal void Configure(AudioSource target, float nominal, bool isAmbient, bool isCombat)
        {
            source = target; gain = nominal; ambient = isAmbient; combat = isCombat;
            Refresh();
        }

        internal bool Matches(AudioSource target) => source == target;

        internal void SetGain(float nominal) { gain = nominal; Refresh(); }

        private void Refresh()
        {
            JormungandrAudio.ApplyLegacy(source, gain, ambient, combat);
        }

        private void LateUpdate()
        {
            // Unity's null check also catches a destroyed source, so the component removes itself
            // instead of applying to it.
            if (source == null) { Object.Destroy(this); return; }
            Refresh();
        }
    }
}

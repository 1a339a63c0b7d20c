/*
 * A mineable vein on the serpent: hits arrive through Damage and are handed to the owning
 * JormungandrScaleVeins, and the hover text reports remaining Health against an 800 maximum.
 */
using UnityEngine;

namespace JormungandrWorldSerpent
{
    public sealed class JormungandrScaleVein : MonoBehaviour, IDestructible, Hoverable
    {
        private JormungandrScaleVeins owner;

        internal int Index;
        internal float Bone;
        internal float Flank;
        internal float Health;
        internal float Size = 1f;
        internal MeshCollider[] Contacts;
        internal Bounds LocalBounds;

        internal Transform Visual;
        internal MeshCollider Support;
        internal int SupportSection;
        internal bool Bound;
        internal Vector3 AnchorPosition;
        internal Quaternion AnchorRotation;

        /// <summary>
        /// Only the first contact collider's enabled state is checked.
        /// </summary>
        internal bool ContactEnabled => Contacts != null && Contacts.Length > 0 && Contacts[0].enabled;

        internal void Initialize(JormungandrScaleVeins veins, int index, float bone, float flank)
        {
            owner = veins;
            Index = index;
            Bone = bone;
            Flank = flank;
            // 800 is full health and must match the divisor in GetHoverText.
            Health = 800f;
        }

        public DestructibleType GetDestructibleType() { return DestructibleType.Default; }

        /// <summary>
        /// Hits before Initialize are ignored because owner is still null.
        /// </summary>
        public void Damage(HitData hit) { owner?.Mine(this, hit); }

        public string GetHoverName() { return "Jörmungandr-Schuppenader"; }

        public float GetHoverOffset() { return 0f; }

        public string GetHoverText()
        {
            // Rounds up, so Health 400 shows 50 % and Health 0.5 shows 1 %.
            return GetHoverName() + "\nMit der Spitzhacke abbauen · " + Mathf.CeilToInt(100f * Health / 800f) + " % übrig";
        }
    }
}

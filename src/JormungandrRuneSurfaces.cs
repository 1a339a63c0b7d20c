/*
 * Builds and drives the rune weak points and golden dorsal covers along the serpent's body. The
 * constructor and Add create spike-shaped colliders with rune art, AddFittedScale adds box
 * colliders that follow a bone, and AddDorsalCover plus InitializeDorsalCovers set up breakable
 * plates. Pose is the per-update entry point: on non-replicas it first advances cover regrowth,
 * then rotates which rune bank is exposed, then moves every collider and enables only the
 * reachable ones. Cover damage and fractional regrowth progress go out through ArmorState and come
 * back through RestoreArmor, matched by plate key. Exposure is shared with replicas as the '0'/'1'
 * string from CoopRuneState.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JormungandrWorldSerpent
{
    /// <summary>
    /// Owns every mesh and material it creates, whether made directly or through Dress,
    /// OwnDorsalMesh or AddFittedScale; Dispose destroys them.
    /// </summary>
    internal sealed class JormungandrRuneSurfaces
    {
        /// <summary>
        /// One collider placed by Pose. Fitted surfaces ride a bone transform using LocalCenter and
        /// LocalRotation, captured when they are added. Other surfaces are placed on
        /// boss.RuneSurface at Bone and Angle.
        /// </summary>
        private sealed class Surface
        {
            internal int Bone;
            internal float Angle;
            internal Collider Collider;
            internal bool Fitted;
            internal JormungandrBoneHitbox Hitbox;
            internal Vector3 LocalCenter;
            internal Quaternion LocalRotation;
        }

        /// <summary>
        /// Slot is a material index on Art, and -1 means no slot is bound yet, so Art is not
        /// tinted. When Cover is set, the rune is exposed only after that cover stops being intact.
        /// </summary>
        private sealed class RotatingRune
        {
            internal JormungandrBoneHitbox Hitbox;
            internal Renderer Art;
            internal Renderer EnlargedArt;
            internal JormRune Rune;
            internal int Bank;
            internal int Slot;
            internal bool Flank;
            internal JormungandrBreakableArmor Cover;
        }

        private readonly JormungandrWorldBoss boss;
        private readonly List<Surface> surfaces = new List<Surface>();
        private readonly Transform root;
        private readonly List<Mesh> meshes = new List<Mesh>();
        /// <summary>
        /// Indexed by (int)rune - 1, one material for each of the three rune kinds built in the
        /// constructor.
        /// </summary>
        private readonly Material[] color = new Material[3];
        private Material dark;
        private Material armorMaterial;
        private readonly List<JormungandrBreakableArmor> armor = new List<JormungandrBreakableArmor>();
        /// <summary>
        /// Prefix of the serialized armor section. It starts with '~', which ExtractArmor also uses
        /// as the section terminator.
        /// </summary>
        private const string ArmorTag = "~ARMOR=";
        private const string ArmorFormat = "v3";
        /// <summary>
        /// Cap on intact dorsal covers, both at start and for timed regrowth.
        /// </summary>
        private const int InitialCoverCount = 16;
        private const double RiderGraceSeconds = 60.0;
        // Fractional progress is authoritative: Unity's adaptive frame quality
        // changes calls per second, so a whole-second counter would otherwise
        // change both pacing and the amount regenerated.
        private double coverProgress;
        /// <summary>
        /// -1 marks that no update has run yet, so the first delta is zero.
        /// </summary>
        private double lastCoverUpdate = -1d;
        /// <summary>
        /// -1 makes the first active, aggro update set this to the current time, which starts the
        /// rider grace period.
        /// </summary>
        private double lastRiderAt = -1d;
        internal int ActiveDorsalCovers { get { return activeDorsalCovers; } }
        private int activeDorsalCovers;
        /// <summary>
        /// Unscaled-time throttle for the regeneration detail log, about once per second.
        /// </summary>
        private float nextCoverDiagnostic;
        // Effective-health multiplier for the current dorsal cover area.
        // Clamped so long-lived servers cannot divide by zero or reach
        // immortality; all remaining rune vulnerabilities stay intact.
        internal static float CoverDamageMultiplier(int activeCovers)
        {
            // Each intact cover removes 5 %, capped at 90 %. For example, 4 covers give 0.8 and 18
            // or more give 0.1.
            var remaining = Math.Min(90, activeCovers * 5);
            return (100 - remaining) / 100f;
        }
        /// <summary>
        /// Writes only plates whose health differs from their initial health, plus progress when it
        /// is above zero, for example "~ARMOR=v3,K:42.5,progress:0.25" where K is a plate key. "R"
        /// formatting keeps the exact double, and an unchanged state yields the empty string.
        /// </summary>
        internal string ArmorState
        {
            get
            {
                // The slot key -- not a list position -- identifies a cover, so
                // persisted damage stays attached to the same plate when a
                // later version changes the cover layout or spike count.
                var changed = new List<string>();
                foreach (var plate in armor)
                    if (plate.Health != plate.InitialHealth)
                        changed.Add(plate.Key + ":" + plate.Health.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                if (coverProgress > 0d) changed.Add("progress:" + coverProgress.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                return changed.Count == 0
                    ? string.Empty
                    : ArmorTag + ArmorFormat + "," + string.Join(",", changed);
            }
        }
        /// <summary>
        /// Cuts the last armor section out of a combined state string and returns it with its tag.
        /// For example, "A~ARMOR=v3,k:5~B" returns "~ARMOR=v3,k:5" and leaves state as "A~B". If
        /// there is no tag, it returns empty and leaves state unchanged.
        /// </summary>
        internal static string ExtractArmor(ref string state)
        {
            var start = state.LastIndexOf(ArmorTag, StringComparison.Ordinal);
            if (start < 0) return string.Empty;
            var end = state.IndexOf('~', start + ArmorTag.Length);
            if (end < 0) end = state.Length;
            var extracted = state.Substring(start, end - start);
            state = state.Remove(start, end - start);
            return extracted;
        }
        /// <summary>
        /// Every plate is first reset to its initial health, so a plate missing from the string
        /// counts as undamaged. With resetEmpty, an empty state becomes an empty keyed snapshot,
        /// which resets everything.
        /// </summary>
        internal void RestoreArmor(string state, bool resetEmpty = false)
        {
            // A fresh listener is intact unless the session has supplied a
            // newer v3 disruption snapshot. Keying the state by plate prevents
            // an extra spike cover from shifting legacy positional entries.
            if (resetEmpty && string.IsNullOrEmpty(state)) state = ArmorTag + ArmorFormat + ",";
            // Strings without the tag are ignored, and the plates keep their current health.
            if (string.IsNullOrEmpty(state) || !state.StartsWith(ArmorTag, StringComparison.Ordinal)) return;
            var body = state.Substring(ArmorTag.Length);
            // Older saves had no descriptor. Keep reading their bare plate keys,
            // but stamp the next save so future upgrades can key-match safely.
            var keyed = body.StartsWith(ArmorFormat + ",", StringComparison.Ordinal);
            foreach (var plate in armor) plate.Restore(plate.InitialHealth);
            coverProgress = 0;
            foreach (var part in body.Split(','))
            {
                var colon = part.IndexOf(':');
                double health;
                // Skips entries with no colon or a leading colon, a value that does not parse, a
                // negative value or an infinite value.
                if (colon < 1 || !double.TryParse(part.Substring(colon + 1),
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out health) ||
                    health < 0 || double.IsInfinity(health)) continue;
                var key = part.Substring(0, colon);
                // "progress" is honoured only in the keyed format and is capped at 1.
                if (keyed && key == "progress")
                {
                    coverProgress = Math.Min(1, health);
                    continue;
                }
                var plate = armor.Find(delegate(JormungandrBreakableArmor candidate)
                {
                    return candidate.Key == key;
                });
                // In legacy saves, entries for plates whose initial health is 0 are ignored.
                // Restored health never exceeds the plate's Maximum.
                if (plate != null) { if (keyed || plate.InitialHealth > 0) plate.Restore((float)Math.Min(health, plate.Maximum)); }
            }
            // The count is rebuilt from the plates rather than trusted. A full complement clears
            // any partial regrowth.
            activeDorsalCovers = 0;
            foreach (var plate in armor) if (plate.Intact) activeDorsalCovers++;
            if (activeDorsalCovers >= InitialCoverCount) coverProgress = 0;
        }
        /// <summary>
        /// The gold material is created once and shared by all plates. If it cannot be created, no
        /// plate is added and null is returned. Breaking a plate calls OnCoverBroken.
        /// </summary>
        internal JormungandrBreakableArmor AddDorsalCover(string key, Transform anchor, Mesh spike)
        {
            if (armorMaterial == null)
                armorMaterial = boss.CreateHeadAccessoryMaterial("Goldene Rückenstachelhülle",
                    new Color32(218, 165, 32, 255));
            if (armorMaterial == null) return null;
            var host = new GameObject("Rückenstachelhülle")
            {
                layer = boss.gameObject.layer
            };
            host.transform.SetParent(anchor, false);
            var plate = host.AddComponent<JormungandrBreakableArmor>();
            plate.Initialize(boss, key, spike, Vector3.zero, armorMaterial, 100f, false, OnCoverBroken);
            armor.Add(plate);
            return plate;
        }
        /// <summary>
        /// Sorts numerically on the key after its first character, so every key must be one
        /// character followed by an integer, or int.Parse throws.
        /// </summary>
        internal void InitializeDorsalCovers()
        {
            armor.Sort(delegate(JormungandrBreakableArmor a, JormungandrBreakableArmor b)
            {
                var ai = int.Parse(a.Key.Substring(1));
                var bi = int.Parse(b.Key.Substring(1));
                return ai.CompareTo(bi);
            });
            // Quantized spacing keeps the starting cover identical across
            // servers while introducing a small, deterministic formation
            // pattern instead of every other candidate in physical order.
            activeDorsalCovers = Math.Min(InitialCoverCount, armor.Count);
            for (var i = 0; i < activeDorsalCovers; i++)
            {
                // Spreads the active covers evenly over the sorted slots. With 22 slots and 16
                // active, i=0 gives 22/32=0, i=1 gives 66/32=2, i=2 gives 110/32=3, and i=15 gives
                // 682/32=21. The step is at least one slot, so no slot repeats. Only these plates
                // get full initial health.
                var slot = ((2 * i + 1) * armor.Count) / (2 * activeDorsalCovers);
                armor[slot].SetInitialHealth(armor[slot].Maximum);
            }
            JormungandrDiagnostics.Event("DORSAL_COVER_INIT", "active=" + activeDorsalCovers + " slots=" + armor.Count);
        }
        private void OnCoverBroken(JormungandrBreakableArmor broken)
        {
            // Called by a plate when it breaks, which keeps the intact count in step without a
            // rescan.
            activeDorsalCovers--;
            JormungandrDiagnostics.Event("DORSAL_COVER_LOST", "id=" + broken.Key +
                " active=" + ActiveDorsalCovers);
        }
        /// <summary>
        /// Runs only during sea hatred on a simulating peer. It restores up to min(count, 22)
        /// random broken plates and, unlike timed regrowth, is not capped at InitialCoverCount. It
        /// also clears timed progress.
        /// </summary>
        internal int RegrowHatredCovers(int count)
        {
            if (!boss.Emotes.SeaHatred || !JormungandrNetworkSession.CanSimulate) return 0;
            var grown = 0;
            for (var i = 0; i < Math.Min(22, Math.Max(0, count)); i++)
            {
                JormungandrBreakableArmor candidate = null;
                var seen = 0;
                foreach (var plate in armor)
                    if (!plate.Intact && UnityEngine.Random.Range(0, ++seen) == 0)
                        candidate = plate;
                if (candidate == null) break;
                candidate.Restore(candidate.Maximum);
                activeDorsalCovers++;
                grown++;
                JormungandrAudio.Emit("armor_regrow", candidate.transform.position, 1f, 1f);
            }
            coverProgress = 0;
            return grown;
        }
        private void UpdateCoverRegrowth(bool active)
        {
            // Physical RPCs can run several times in a fixed host update.
            // Use the delta so their count cannot change the regrowth rate.
            var now = Time.timeAsDouble;
            // Time is measured even while inactive or calm, so paused stretches are never credited
            // later. A clock step backwards counts as zero.
            var delta = lastCoverUpdate < 0 ? 0 : Math.Max(0, now - lastCoverUpdate);
            lastCoverUpdate = now;
            if (!active || !boss.Aggro) return;
            // Physical player RPCs reset the reference point directly. When a
            // rider boards out of range, only the excess over the 60-second
            // grace period receives the 50 % slowdown.
            if (lastRiderAt < 0 || (boss.RiderDebug?.HasRiderSupport ?? false) || JormungandrCoopRuntime.AnyRemoteRider)
                lastRiderAt = now;
            // Progress stops accumulating once the cover is full.
            if (activeDorsalCovers >= Math.Min(InitialCoverCount, armor.Count)) return;
            var phase = Mathf.Clamp(boss.Combat?.Mood ?? 1, 1, 5);
            var rage = boss.Combat?.Rage ?? false;
            var hatred = boss.Emotes.SeaHatred;
            var interval = JormungandrPolishRules.CoverInterval(phase, rage, hatred);
            // Only the part of this delta that falls past the 60-second grace runs at half speed.
            // Example: interval 30, delta 0.5, 70 s since a rider gives slowed=10, so
            // effectiveDelta=0.25 and progress rises by 0.25/30.
            var slowed = Math.Max(0, now - lastRiderAt - RiderGraceSeconds);
            var effectiveDelta = delta - Math.Min(delta, slowed) * 0.5;
            coverProgress += effectiveDelta / interval;
            if (JormungandrDiagnostics.FullTestActive && Time.unscaledTime >= nextCoverDiagnostic)
            {
                nextCoverDiagnostic = Time.unscaledTime + 1;
                JormungandrDiagnostics.Detail("COVER_REGEN_PROGRESS", "active=" +
                    activeDorsalCovers + " phase=" + phase + " rage=" + rage +
                    " hatred=" + hatred + " interval=" + interval + " progress=" +
                    coverProgress + " sinceRider=" + (now - lastRiderAt) +
                    " slowed=" + (Math.Min(delta, slowed) > 0));
            }
            if (coverProgress < 1) return;
            coverProgress = 0;
            // Rage regrows two covers per completed interval, limited by how many are missing
            // below InitialCoverCount.
            var regrow = Math.Min(rage ? 2 : 1, InitialCoverCount - activeDorsalCovers);
            for (var r = 0; r < regrow; r++)
            {
                JormungandrBreakableArmor candidate = null;
                var seen = 0;
                foreach (var plate in armor)
                    if (!plate.Intact && UnityEngine.Random.Range(0, ++seen) == 0)
                        candidate = plate;
                if (candidate == null) break;
                candidate.Restore(candidate.Maximum);
                activeDorsalCovers++;
                JormungandrAudio.Emit("armor_regrow", candidate.transform.position, 1f, 1f);
                JormungandrDiagnostics.Event("DORSAL_COVER_REGROWN", "to=" + candidate.Key +
                    " active=" + ActiveDorsalCovers + " phase=" + (rage ? "5.5" : phase.ToString()));
            }
            // Persists after each completed interval, including when no broken plate was found.
            Plugin.Instance?.SaveResourceProgress(boss);
        }
        /// <summary>
        /// rotationStart of -1 means unlit. Going dark resets it, so the next lighting starts again
        /// at bank 0 with a full window. When already dark, the method returns without touching
        /// hitboxes.
        /// </summary>
        private void RotateRunes(bool enabled)
        {
            var lit = enabled && boss.Aggro;
            if (!lit && rotationStart < 0) return;
            if (lit && rotationStart < 0) rotationStart = Time.time;
            var elapsed = lit ? Time.time - rotationStart : 0f;
            if (!lit) rotationStart = -1f;
            // Two 30-second banks take turns being exposed.
            var bank = Mathf.FloorToInt(elapsed / 30f) % 2;
            var replicaIndex = 0;
            var remaining = 30f - Mathf.Repeat(elapsed, 30f);
            foreach (var rune in rotating)
            {
                // Replicas read exposure by position in the rotating list, which is the same order
                // CoopRuneState writes.
                var exposed = JormungandrNetworkSession.IsReplica
                    ? JormungandrCoopRuntime.ReplicaRuneLit(replicaIndex++)
                    : lit && rune.Bank == bank &&
                      (rune.Cover == null || !rune.Cover.Intact);
                // Client hitboxes decode this shared state before their normal
                // update gates run. A plate that is hidden for phase two or
                // death must expose no weak point, even though its rune data
                // remains stored for a future repair state.
                rune.Hitbox.Rune = exposed ? rune.Rune : JormRune.None;
                if (rune.EnlargedArt != null)
                {
                    rune.EnlargedArt.enabled = exposed;
                    if (exposed)
                    {
                        var art = RuneColor(rune.Rune, true);
                        runeTint.Clear();
                        runeTint.SetColor("_Color", art);
                        runeTint.SetColor("_EmissionColor", art * 2.2f);
                        rune.EnlargedArt.SetPropertyBlock(runeTint);
                    }
                }
                if (rune.Art == null || rune.Slot < 0) continue;
                // Clearing the block for this slot lets the renderer's shared material show again.
                if (!exposed) rune.Art.SetPropertyBlock(null, rune.Slot);
                else
                {
                    // Full glow for most of the window, fading toward the dark base over the last
                    // 2 seconds. For example, 1 s left gives 0.5.
                    var glow = Mathf.Clamp01(remaining / 2f);
                    var art = Color.Lerp(new Color(0.26f, 0.28f, 0.27f),
                        RuneColor(rune.Rune, rune.Flank), glow);
                    runeTint.Clear();
                    runeTint.SetColor("_Color", art);
                    runeTint.SetColor("_BaseColor", art);
                    runeTint.SetColor("_TintColor", art);
                    // Flank runes glow at 1.8, or 2.4 during a body counter opening. Other runes
                    // glow at 0.45, or 1.2 during an opening.
                    runeTint.SetColor("_EmissionColor", art * (glow *
                        (rune.Flank ? (boss.Combat?.BodyCounterOpening == true ?
                        2.4f : 1.8f) : (boss.Combat?.BodyCounterOpening == true ?
                        1.2f : 0.45f))));
                    rune.Art.SetPropertyBlock(runeTint, rune.Slot);
                }
            }
        }
        /// <summary>
        /// Flank colours are brighter variants. Any rune without its own case, Healing included,
        /// falls to the green default.
        /// </summary>
        private static Color RuneColor(JormRune rune, bool flank = false)
        {
            if (flank)
            {
                switch (rune)
                {
                case JormRune.Critical: return new Color(1.0f, 0.36f, 0.32f);
                case JormRune.Resource: return new Color(0.34f, 0.88f, 1.0f);
                case JormRune.Healing: return new Color(0.40f, 1.0f, 0.46f);
                }
            }
            switch (rune)
            {
            case JormRune.Critical: return new Color(0.61f, 0.25f, 0.22f);
            case JormRune.Resource: return new Color(0.31f, 0.57f, 0.69f);
            default: return new Color(0.32f, 0.55f, 0.32f);
            }
        }

        internal static int FittedRuneBank(int bone, float angle)
        {
            // Bones alternate banks in groups of seven, and the positive-angle side is flipped.
            // Example: bone 20 at angle 30 gives (2+1)%2=1, and bone 6 at angle -10 gives 0.
            return (bone / 7 + (angle > 0 ? 1 : 0)) % 2;
        }

        internal void BindFittedRuneMaterial(SkinnedMeshRenderer renderer,
            JormRune rune, int bank, int slot)
        {
            // Every entry matching the renderer, rune and bank gets the slot, not just the first.
            foreach (var entry in rotating)
                if (entry.Art == (Renderer)renderer && entry.Rune == rune &&
                    entry.Bank == bank) entry.Slot = slot;
        }

        internal void RegisterDorsalSpike(MeshCollider collider, JormRune rune,
            int bank, JormungandrBreakableArmor cover, SkinnedMeshRenderer art = null, int slot = -1)
        {
            // Runes of kind None are never registered, so they never rotate or tint.
            if (rune == JormRune.None) return;
            rotating.Add(new RotatingRune
            {
                Hitbox = collider.GetComponent<JormungandrBoneHitbox>(),
                Art = art, Rune = rune, Bank = bank, Slot = slot, Cover = cover
            });
        }
        internal Mesh OwnDorsalMesh(Mesh source)
        {
            // The copy is tracked so that Dispose destroys it.
            var own = UnityEngine.Object.Instantiate(source) as Mesh;
            meshes.Add(own);
            return own;
        }
        internal JormungandrRuneSurfaces(JormungandrWorldBoss boss, Transform root)
        {
            this.boss = boss; this.root = root;
            // Falls back through simpler shaders. If none is found, dark stays null and Dress
            // creates no art.
            var shader = Shader.Find("Standard");
            if (shader == null || !shader.isSupported) shader = Shader.Find("Unlit/Color");
            if (shader == null || !shader.isSupported) shader = Shader.Find("Sprites/Default");
            if (shader != null)
            {
                dark = new Material(shader) { color = new Color(0.28f, 0.30f, 0.31f) };
                for (var i = 0; i < color.Length; i++)
                {
                    color[i] = new Material(shader) { color = RuneColor((JormRune)(i + 1)) };
                    if (color[i].HasProperty("_EmissionColor")) color[i].EnableKeyword("_EMISSION");
                }
            }

            // Only even indices are used, giving bones 6, 22, 38, 54 and 70. Angles are 153 for
            // indices 0, 4 and 8 and -153 otherwise. Runes cycle 1, 2, 3, 1, 2.
            for (var index = 0; index < 9; index++)
            {
                var bone = 6 + index * 8;
                if (index % 2 != 0) continue;
                Add(root, bone, index % 4 == 0 ? 153f : -153f,
                    (JormRune)((1 + (index / 2) % 3)), true);
            }
        }

        private readonly List<RotatingRune> rotating = new List<RotatingRune>();
        private readonly MaterialPropertyBlock runeTint = new MaterialPropertyBlock();
        private float rotationStart = -1f;
        private readonly HashSet<Collider> ownedSurfaceCache = new HashSet<Collider>();
        private int cachedSurfaceCount = -1;
        internal int ColliderCount { get { return surfaces.Count; } }
        /// <summary>
        /// The set is rebuilt whenever the surface count differs from the count at the last
        /// rebuild.
        /// </summary>
        internal bool OwnsCollider(Collider collider)
        {
            if (cachedSurfaceCount != surfaces.Count)
            {
                ownedSurfaceCache.Clear();
                foreach (var surface in surfaces)
                    if (surface.Collider != null) ownedSurfaceCache.Add(surface.Collider);
                cachedSurfaceCount = surfaces.Count;
            }
            return collider != null && ownedSurfaceCache.Contains(collider);
        }
        /// <summary>
        /// A negative section disables the section filter. Regrowth is skipped on replicas, which
        /// only mirror state.
        /// </summary>
        internal void Pose(int section, bool active)
        {
            if (!JormungandrNetworkSession.IsReplica) UpdateCoverRegrowth(active);
            RotateRunes(active);
            foreach (var surface in surfaces)
            {
                if (surface.Collider == null) continue;
                // Fitted hitboxes are looked up lazily because Add-style surfaces never store one.
                if (surface.Fitted && surface.Hitbox == null)
                    surface.Hitbox = surface.Collider.GetComponent<JormungandrBoneHitbox>();
                var bone = surface.Bone;
                Vector3 normal;
                var point = boss.RuneSurface(bone, surface.Angle, out normal);
                var up = Vector3.ProjectOnPlane(boss.Tangent(bone), normal);
                // When the tangent is nearly parallel to the normal, a non-fitted collider keeps
                // its previous pose rather than using a degenerate LookRotation.
                if (surface.Fitted)
                {
                    var carrier = boss.RuneBone(bone);
                    point = carrier.TransformPoint(surface.LocalCenter);
                    surface.Collider.transform.SetPositionAndRotation(point,
                        carrier.rotation * surface.LocalRotation);
                }
                else if (up.sqrMagnitude > 0.0001f)
                    surface.Collider.transform.SetPositionAndRotation(point,
                        Quaternion.LookRotation(up, normal));
                // Fitted colliders are reachable only while their rune is exposed. Sections 0, 1
                // and 2 also restrict bones to at most 24, at least 57 and at most 35
                // respectively, and the point must lie no more than 16 units below sea level.
                var reachable = active && (!surface.Fitted ||
                    (surface.Hitbox != null && surface.Hitbox.Rune != JormRune.None)) &&
                    (section < 0 ||
                    (((section == 0 && bone <= 24) ||
                    (section == 1 && bone >= 57) ||
                    (section == 2 && bone <= 35)) &&
                    point.y >= boss.SeaLevel - 16f));
                surface.Collider.enabled = reachable;
            }
            // Plates use the same 16-unit depth limit, measured at the plate's own position.
            foreach (var plate in armor)
                plate.SetContact(active && plate.transform.position.y >= boss.SeaLevel - 16f);
        }
        internal void HideForDeath()
        {
            // Clearing rotation first sets every rotating hitbox rune to None before the colliders
            // are deactivated.
            RotateRunes(false);
            foreach (var plate in armor) plate.HideForDeath();
            foreach (var surface in surfaces)
                if (surface.Collider != null)
                    surface.Collider.gameObject.SetActive(false);
        }
        internal void Dispose()
        {
            foreach (var mesh in meshes) if (mesh != null) UnityEngine.Object.Destroy(mesh);
            if (dark != null) UnityEngine.Object.Destroy(dark);
            if (armorMaterial != null) UnityEngine.Object.Destroy(armorMaterial);
            foreach (var material in color) if (material != null) UnityEngine.Object.Destroy(material);
        }
        private void Add(Transform root, int bone, float angle, JormRune rune, bool spike)
        {
            // The radius shrinks linearly from 2.35 at bone 0 to 1.05 at bone 81. For example,
            // bone 38 gives about 1.74.
            var radial = Mathf.Lerp(2.35f, 1.05f, bone / 81f);
            var forward = radial * 0.65f;
            var mesh = new Mesh { name = spike ? "Bauchstachel" : "Beschädigte Flankenschuppe" };
            // Vertices 0–5 form a flat hexagon ring, 6 is the raised tip and 7 sits just below the
            // centre.
            mesh.vertices = new[]
            {
                new Vector3(-forward, 0, -0.38f * radial),
                new Vector3(0, 0, -radial),
                new Vector3(forward, 0, -0.38f * radial),
                new Vector3(forward * 0.78f, 0, 0.61f * radial),
                new Vector3(0, 0, radial),
                new Vector3(-forward * 0.78f, 0, 0.61f * radial),
                new Vector3(0.1f * forward, spike ? radial * 0.92f : 0.34f,
                    spike ? -0.55f * radial : 0.15f * radial),
                new Vector3(0, -0.28f, 0)
            };
            // Six upper triangles fan to the tip and six lower ones to the underside point, twelve
            // in all.
            mesh.triangles = new[]
            {
                0,6,1,1,6,2,2,6,3,3,6,4,4,6,5,5,6,0,
                0,1,7,1,2,7,2,3,7,3,4,7,4,5,7,5,0,7
            };
            mesh.RecalculateNormals();
            var host = new GameObject(mesh.name + " " + bone + "/" + angle)
            {
                layer = boss.gameObject.layer
            };
            host.transform.SetParent(root, false);
            var collider = host.AddComponent<MeshCollider>();
            // The collider starts disabled, and Pose decides when it becomes reachable.
            collider.convex = true; collider.sharedMesh = mesh; collider.enabled = false;
            var hitbox = host.AddComponent<JormungandrBoneHitbox>();
            hitbox.Initialize(boss, bone, rune);
            surfaces.Add(new Surface { Bone = bone, Angle = angle, Collider = collider });
            meshes.Add(mesh);
            Dress(collider.transform, mesh, rune, false);
        }
        /// <summary>
        /// Copies the source mesh and splits its triangles into two submeshes: every triangle whose
        /// index mod 4 is 1 or 3 takes the rune colour, and the rest take the dark material.
        /// Overlay copies are scaled by 7 % about their bounds centre. Returns null when no shader
        /// was available or source is null.
        /// </summary>
        internal MeshRenderer Dress(Transform parent, Mesh source, JormRune rune, bool overlay)
        {
            if (dark == null || source == null) return null;
            var own = UnityEngine.Object.Instantiate(source) as Mesh;
            var vertices = own.vertices;
            if (overlay)
            {
                var baseCenter = own.bounds.center;
                for (int v = 0; v < vertices.Length; v++)
                    vertices[v] = baseCenter + (vertices[v] - baseCenter) * 1.07f;
                own.vertices = vertices;
            }
            var body = new List<int>(); var rural = new List<int>();
            var triangles = own.triangles;
            for (var i = 0; i < triangles.Length; i += 3)
            {
                var target = i / 3 % 4 == 1 || i / 3 % 4 == 3 ? rural : body;
                target.Add(triangles[i]); target.Add(triangles[i + 1]); target.Add(triangles[i + 2]);
            }
            own.subMeshCount = 2;
            own.SetTriangles(body, 0); own.SetTriangles(rural, 1);
            own.RecalculateNormals(); own.RecalculateBounds();
            meshes.Add(own);
            var art = new GameObject("Runenverfärbung");
            art.transform.SetParent(parent, false);
            art.AddComponent<MeshFilter>().sharedMesh = own;
            var armor = art.AddComponent<MeshRenderer>();
            // The local named armor is this renderer, not the field holding the plates.
            armor.sharedMaterials = new[] { dark, color[(int)rune - 1] };
            if (!overlay)
            {
                var scratch = new GameObject("Kratzer").AddComponent<LineRenderer>();
                scratch.transform.SetParent(art.transform, false);
                scratch.useWorldSpace = false; scratch.sharedMaterial = dark;
                scratch.widthMultiplier = 0.07f; scratch.positionCount = 3;
                // The scratch reads vertices 0, 3 and 6, so non-overlay sources need at least
                // seven vertices, as the Add mesh has.
                scratch.SetPositions(new[] { Vector3.Lerp(vertices[0], vertices[6], 0.42f) + Vector3.up * 0.045f,
                    Vector3.Lerp(vertices[0], vertices[6], 0.75f) + Vector3.up * 0.045f,
                    Vector3.Lerp(vertices[3], vertices[6], 0.84f) + Vector3.up * 0.045f });
            }
            return armor;
        }

        /// <summary>
        /// The box collider keeps the scale's world pose. The rotating entry starts with Slot -1
        /// until BindFittedRuneMaterial binds it, and its bank comes from FittedRuneBank.
        /// </summary>
        internal void AddFittedScale(int bone, float angle, JormRune rune,
            Vector3 center, Quaternion rotation, Vector3 size,
            SkinnedMeshRenderer renderer, List<Vector3> worldPoints)
        {
            var host = new GameObject("Originalschuppenrune " + rune);
            host.layer = boss.gameObject.layer;
            host.transform.SetParent(root, false);
            host.transform.SetPositionAndRotation(center, rotation);
            var box = host.AddComponent<BoxCollider>();
            box.size = size; box.enabled = false;
            var hitbox = host.AddComponent<JormungandrBoneHitbox>();
            hitbox.Initialize(boss, bone, rune);

            // The authored box stays the collision area; the highlight disc is
            // an enlarged copy of the scale's triangles raised slightly above it.
            MeshRenderer enlargedArt = null;
            // worldPoints is read as a plain triangle list, three points per triangle. The disc is
            // skipped unless the count is a positive multiple of three.
            if (worldPoints != null && worldPoints.Count >= 3 &&
                worldPoints.Count % 3 == 0 && color[(int)rune - 1] != null)
            {
                var vertices = new Vector3[worldPoints.Count];
                var triangles = new int[vertices.Length];
                var inverseRotation = Quaternion.Inverse(rotation);
                for (var i = 0; i < vertices.Length; i++)
                {
                    var local = inverseRotation * (worldPoints[i] - center);
                    // Points are moved into the box's local space, then widened 1.5 times in x and
                    // z and lifted 0.1 in y.
                    vertices[i] = new Vector3(local.x * 1.5f, local.y + 0.1f,
                        local.z * 1.5f);
                    triangles[i] = i;
                }
                var disc = new Mesh { name = "FlankRuneHighlight150" };
                disc.vertices = vertices; disc.triangles = triangles;
                disc.RecalculateNormals(); disc.RecalculateBounds();
                meshes.Add(disc);
                var art = new GameObject("Flankenrune_150");
                art.transform.SetParent(host.transform, false);
                art.AddComponent<MeshFilter>().sharedMesh = disc;
                enlargedArt = art.AddComponent<MeshRenderer>();
                enlargedArt.sharedMaterial = color[(int)rune - 1];
                enlargedArt.enabled = false;
            }

            rotating.Add(new RotatingRune
            {
                Hitbox = hitbox, Art = renderer, EnlargedArt = enlargedArt, Rune = rune,
                Bank = FittedRuneBank(bone, angle), Slot = -1, Flank = true
            });
            var carrier = boss.RuneBone(bone);
            // The pose is stored relative to the carrier bone at creation time, so Pose can
            // reapply it as the bone moves.
            surfaces.Add(new Surface
            {
                Bone = bone, Angle = angle, Collider = box, Fitted = true,
                LocalCenter = carrier.InverseTransformPoint(center),
                LocalRotation = Quaternion.Inverse(carrier.rotation) * rotation
            });
        }

        /// <summary>
        /// Returns the rune of the closest enabled, exposed fitted box within two bones of the
        /// given bone, or None. Each box is widened 1.8 times in x and z, plus 0.12 on every axis.
        /// For example, a width of 1 accepts points up to 1.02 from the centre in x.
        /// </summary>
        internal JormRune FittedRuneAt(Vector3 point, int bone)
        {
            var rune = JormRune.None; var best = float.PositiveInfinity;
            foreach (var surface in surfaces)
            {
                if (!surface.Fitted || Mathf.Abs(surface.Bone - bone) > 2) continue;
                var box = surface.Collider as BoxCollider;
                if (box == null || !box.enabled || !box.gameObject.activeInHierarchy ||
                    surface.Hitbox == null || surface.Hitbox.Rune == JormRune.None) continue;
                var local = box.transform.InverseTransformPoint(point) - box.center;
                var half = box.size * 0.5f;
                half.x *= 1.8f; half.z *= 1.8f;
                if (Mathf.Abs(local.x) > half.x + 0.12f ||
                    Mathf.Abs(local.y) > half.y + 0.12f ||
                    Mathf.Abs(local.z) > half.z + 0.12f) continue;
                var distance = local.sqrMagnitude;
                if (distance >= best) continue;
                best = distance; rune = surface.Hitbox.Rune;
            }
            return rune;
        }

        internal string CoopRuneState()
        {
            // One character per rotating entry in list order, '1' when exposed, which replicas
            // read back by index.
            var state = new System.Text.StringBuilder(rotating.Count);
            foreach (var rune in rotating)
                state.Append(rune.Hitbox.Rune == JormRune.None ? '0' : '1');
            return state.ToString();
        }

    }
}

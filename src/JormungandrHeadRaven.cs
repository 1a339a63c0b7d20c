/*
 * Keeps a native Raven perched on the world boss's head while the boss is peaceful and the local
 * player is close, and shows it with a static raven text of its own. LateUpdate checks these
 * conditions every frame. When any check fails, ReleaseTopic sends the raven away and unregisters
 * the text. Otherwise it finds or spawns a raven of the wanted kind, builds and registers the text
 * once, and turns the raven to face the player. Private Raven and GuidePoint members are reached
 * through reflection handles, and every use of a handle is null-conditional.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace JormungandrWorldSerpent
{
    /// <summary>
    /// The execution order of 350 makes LateUpdate run after components with lower order values.
    /// </summary>
    [DefaultExecutionOrder(350)]
    internal sealed class JormungandrHeadRaven : MonoBehaviour
    {
        /// <summary>
        /// If a named member does not exist, its handle is null: reads through it give null and
        /// writes through it are skipped.
        /// </summary>
        private static readonly FieldInfo NativeInstance = AccessTools.Field(typeof(Raven), "m_instance");
        private static readonly FieldInfo NativeTopic = AccessTools.Field(typeof(Raven), "m_currentText");
        private static readonly FieldInfo NativeIsMunin = AccessTools.Field(typeof(Raven), "m_isMunin");
        private static readonly MethodInfo FlyAway = AccessTools.Method(typeof(Raven), "FlyAway");
        private static readonly FieldInfo NativeTeleportAge = AccessTools.Field(typeof(Raven), "m_timeSinceTeleport");
        private static readonly FieldInfo NativeName = AccessTools.Field(typeof(Raven), "m_name");
        private static readonly FieldInfo GuideRavenPrefab = AccessTools.Field(typeof(GuidePoint), "m_ravenPrefab");

        private Raven raven;
        private bool munin;
        private bool landedLogged;
        private Raven.RavenText topic;
        private bool peaceful;
        private bool registered;
        private float nextSearch;
        private JormungandrWorldBoss boss;

        /// <summary>
        /// Until this sets the boss, LateUpdate releases the text and returns at once.
        /// </summary>
        internal void Initialize(JormungandrWorldBoss owner, bool isMunin = false)
        {
            boss = owner;
            munin = isMunin;
        }

        internal bool IsHoveredBy(Player player)
        {
            // IsOurTopic runs first and confirms raven is non-null, so reading raven.gameObject
            // here is guarded.
            return IsOurTopic() && player.GetHoverObject() == raven.gameObject;
        }

        private bool IsOurTopic()
        {
            // This is a reference comparison with the raven's current text, so another text on the
            // same raven counts as not ours.
            return registered && raven != null && NativeTopic?.GetValue(raven) == topic;
        }

        internal void SetPeaceful(bool value)
        {
            peaceful = value;
            // Disabling releases the text at once instead of waiting for the next frame.
            if (!peaceful) ReleaseTopic();
        }

        private void LateUpdate()
        {
            Player player = Player.m_localPlayer;
            // 1296 is 36 squared, so the player must be within 36 units of the perch. A dot
            // product of 0.65 allows the head's up vector to tilt about 49 degrees from vertical.
            if (!peaceful || boss == null || boss.Aggro || boss.SpawnEmergenceActive ||
                boss.Combat == null || !TryGetPerch(out Vector3 perch, out Vector3 up, out Vector3 forward) ||
                Vector3.Dot(up, Vector3.up) < 0.65f || player == null || player.GetHealth() <= 0f ||
                (player.transform.position - perch).sqrMagnitude > 1296f)
            {
                ReleaseTopic();
                return;
            }

            // The component follows the perch even while no raven has been found.
            transform.position = perch;
            // Searches are spaced 2 seconds apart in unscaled time, so they keep their spacing
            // when the time scale changes.
            if (raven == null && Time.unscaledTime >= nextSearch)
            {
                nextSearch = Time.unscaledTime + 2f;
                // The static instance is tried first. A full scene scan follows only when that
                // instance is missing or of the other kind.
                raven = NativeInstance?.GetValue(null) as Raven;
                if (raven == null || IsMunin(raven) != munin)
                {
                    Raven[] native = Object.FindObjectsByType<Raven>(FindObjectsSortMode.None);
                    raven = Array.Find(native, candidate => IsMunin(candidate) == munin);
                }
                if (raven == null)
                {
                    raven = FindOrSpawnNativeRaven(munin);
                }
                if (raven == null)
                {
                    JormungandrDiagnostics.Event(munin ? "HEAD_MUNIN_WAIT" : "HEAD_HUGINN_WAIT", "native_raven_unavailable");
                    return;
                }
                // A newly found raven gets the text registered again below.
                if (registered)
                {
                    Raven.UnregisterStaticText(topic);
                    registered = false;
                }
            }
            if (raven == null) return;

            if (!registered)
            {
                if (topic == null)
                {
                    // The disabled GuidePoint only serves as the text's guide point. It and the
                    // text are created once and reused in every later registration.
                    GuidePoint rune = gameObject.AddComponent<GuidePoint>();
                    rune.enabled = false;
                    topic = new Raven.RavenText
                    {
                        m_key = string.Empty,
                        m_topic = munin ? "Jörmungandrs Gewässer" : "Jörmungandrs Rücken",
                        m_label = munin ? "Jörmungandrs Gewässer" : "Jörmungandrs Rücken",
                        m_text = munin
                            ? "Ich bin Munin. Im Kampf schützt Jörmungandrs Strömung Boote im Kampfgebiet vor Schaden. Am Steuer hast du Rückenwind, auch wenn du zum Fliehen wenden musst."
                            : "Sei gegrüßt, Wanderer. Ich bin Huginn. Ein Federumhang trägt dich mit Federfall sicher hinab. Reite Jörmungandr und genieß die Aussicht.",
                        m_munin = munin,
                        m_guidePoint = rune,
                        m_static = true,
                        m_alwaysSpawn = true,
                        m_priority = int.MaxValue
                    };
                    // Localization is registered before the GuidePoint's text reference is set.
                    JormungandrLocalization.RegisterRaven(topic);
                    rune.m_text = topic;
                }
                if (munin && raven.IsAway()) NativeTeleportAge?.SetValue(raven, 10f);
                Raven.RegisterStaticText(topic);
                registered = true;
                JormungandrDiagnostics.Event(munin ? "HEAD_MUNIN_TOPIC" : "HEAD_HUGINN_TOPIC", "registered=true native=true");
            }
            // The raven is posed only while it shows this text and is present.
            if (!IsOurTopic() || raven.IsAway()) return;
            Vector3 look = Vector3.ProjectOnPlane(player.transform.position - perch, Vector3.up);
            // If the player is almost straight above, within 0.1 units horizontally, the perch's
            // flattened forward is used. If that is vertical too, the code falls back to world
            // forward.
            if (look.sqrMagnitude < 0.01f) look = Vector3.ProjectOnPlane(forward, Vector3.up);
            raven.transform.SetPositionAndRotation(perch, Quaternion.LookRotation(look.sqrMagnitude > 0.01f ? look : Vector3.forward, Vector3.up));
            // This is logged once per registration, because ReleaseTopic clears the flag.
            if (munin && !landedLogged && !raven.IsFlying())
            {
                landedLogged = true;
                JormungandrDiagnostics.Event("HEAD_MUNIN_LANDED", "horn=left native=true");
            }
        }

        private bool TryGetPerch(out Vector3 perch, out Vector3 up, out Vector3 forward)
        {
            return munin ? boss.Combat.TryGetMuninPerch(out perch, out up, out forward)
                : boss.Combat.TryGetHeadPerch(out perch, out up, out forward);
        }

        private static bool IsMunin(Raven candidate)
        {
            return NativeIsMunin?.GetValue(candidate) is bool value && value;
        }

        /// <summary>
        /// Candidates come from GuidePoint raven prefabs, then named scene prefabs, then loaded
        /// Raven objects outside any valid scene. Remember keeps the first raven of the wanted kind
        /// and the first non-Munin raven as a fallback.
        /// </summary>
        internal static Raven FindOrSpawnNativeRaven(bool wantMunin = false)
        {
            Raven prefab = null;
            Raven huginnPrefab = null;
            void Remember(Raven original)
            {
                bool candidateMunin = IsMunin(original);
                if (candidateMunin == wantMunin && prefab == null) prefab = original;
                if (!candidateMunin && huginnPrefab == null) huginnPrefab = original;
            }
            foreach (GuidePoint guidePoint in Resources.FindObjectsOfTypeAll<GuidePoint>())
            {
                GameObject original = GuideRavenPrefab?.GetValue(guidePoint) as GameObject;
                if (original != null && original.TryGetComponent(out Raven native)) Remember(native);
            }
            ZNetScene scene = ZNetScene.instance;
            if (scene != null)
            {
                foreach (string name in new[] { "Raven", "Raven_Munin", "Munin" })
                {
                    GameObject original = scene.GetPrefab(name);
                    if (original != null && original.TryGetComponent(out Raven native)) Remember(native);
                }
            }
            foreach (Raven native in Resources.FindObjectsOfTypeAll<Raven>())
            {
                if (!native.gameObject.scene.IsValid()) Remember(native);
            }
            // This returns null when nothing matches, unless a Munin is wanted and can be made
            // from a Huginn prefab, which requires the m_isMunin handle.
            if (prefab == null && (!wantMunin || huginnPrefab == null || NativeIsMunin == null)) return null;
            if (!wantMunin && prefab != null)
            {
                // A Huginn is a plain copy of its prefab.
                return Object.Instantiate(prefab.gameObject).GetComponent<Raven>();
            }
            // The copy is made under an inactive root, so its Awake is delayed until activation,
            // after the Munin flag and name are written.
            GameObject root = new GameObject("Munin · Native Raven");
            root.SetActive(false);
            Raven current = NativeInstance?.GetValue(null) as Raven;
            Raven muninRaven = Object.Instantiate((prefab ?? huginnPrefab).gameObject, root.transform).GetComponent<Raven>();
            NativeIsMunin?.SetValue(muninRaven, true);
            if (prefab == null) NativeName?.SetValue(muninRaven, "Munin");
            root.SetActive(true);
            // The saved static instance is put back in case the new raven's startup replaced it.
            if (current != null) NativeInstance?.SetValue(null, current);
            JormungandrDiagnostics.Event("HEAD_MUNIN_NATIVE", "asset=" + (prefab != null ? "munin" : "raven"));
            return muninRaven;
        }

        private void ReleaseTopic()
        {
            if (!registered) return;
            // The raven is sent away only if it still shows this text and is present, and FlyAway
            // is passed true.
            if (IsOurTopic() && !raven.IsAway()) FlyAway?.Invoke(raven, new object[] { true });
            Raven.UnregisterStaticText(topic);
            registered = false;
            // Clearing the flag lets the landing be logged again after the next registration.
            landedLogged = false;
        }

        private void OnDestroy()
        {
            // This makes sure the text does not stay registered after the component is gone.
            ReleaseTopic();
        }
    }
}

/*
 * Adds a shrine piece to the hammer and drives a summoned figure standing on it. Register clones
 * the vanilla stone_floor prefab, replaces its solid colliders and attaches the shrine, contact
 * and art components. Install hooks Register to OnVanillaPrefabsAvailable, and Register
 * unsubscribes itself on its first run. Install also adds a Harmony prefix that reroutes hits on
 * the figure's body collider, plus client-only dialogue and console commands.
 * JormungandrWandererShrine keeps its one piece of shared state as a network-time start stamp in
 * the piece's ZDO, and every peer derives the same ten-second appearance from that stamp in
 * Update.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using System;
using System.Reflection;
using UnityEngine;

namespace JormungandrWorldSerpent;

/// <summary>
/// Static entry point that is installed and shut down as a unit, and that builds the shrine prefab
/// once vanilla prefabs exist.
/// </summary>
internal static class JormungandrWanderer
{
    internal const string Prefab = "Jormungandr_ShrineBetweenWorlds";
    /// <summary>
    /// ZDO key holding the summon start time in network ticks. A value of 0, which is also the
    /// default on read, means the shrine has not been summoned.
    /// </summary>
    internal const string StartKey = "jorm_wanderer_summoned_v1";
    /// <summary>
    /// RPC that non-owners send to the piece's owner. The handler is registered per instance in
    /// Start.
    /// </summary>
    internal const string SummonRpc = "JormWandererSummonV1";
    /// <summary>
    /// German native strings used as the piece name and description. Register passes both to
    /// JormungandrLocalization.RegisterNative.
    /// </summary>
    internal const string ShrineName = "Schrein zwischen den Welten";
    internal const string Description = "Ein Ort, an dem die Grenzen der Welten verschwimmen.";
    /// <summary>
    /// Length of the appearance in seconds. Ready, the animation progress and the "restored" checks
    /// all compare age against it.
    /// </summary>
    internal const double SummonSeconds = 10.0;
    /// <summary>
    /// Kept so that Shutdown, or a failed install, removes only this mod's damage patch.
    /// </summary>
    private static Harmony bodyDamageHook;

    internal static string T(string de, string en) => JormungandrLocalization.German ? de : en;
    internal static string Name => T("Der Namenlose Wanderer", "The Nameless Wanderer");
    /// <summary>
    /// Network time in ticks, or 0 when no ZNet exists. BeginSummon refuses a 0 stamp, because it
    /// would read back as "not summoned".
    /// </summary>
    internal static long Now => ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L;

    internal static void Install()
    {
        PrefabManager.OnVanillaPrefabsAvailable += Register;
        JormungandrChronicleRelics.Install();
        try
        {
            // The overload taking one HitData is requested explicitly. A null result is turned
            // into an exception so that a missing method and a failed patch both end in the same
            // catch.
            MethodInfo target = AccessTools.Method(typeof(WearNTear), nameof(WearNTear.Damage), new Type[] { typeof(HitData) });
            if (target == null) throw new MissingMethodException("WearNTear.Damage(HitData)");
            bodyDamageHook = new Harmony("custom.jormungandr.worldserpent.wanderer_body_damage");
            bodyDamageHook.Patch(target, prefix: new HarmonyMethod(typeof(JormungandrWanderer), nameof(GuardBodyDamage)));
            Debug.Log("[Jormungandr/Wanderer] WANDERER_DAMAGE_GUARD: installed");
        }
        catch (Exception ex)
        {
            // If Patch threw after the Harmony instance existed, any partial patch is removed and
            // the field is cleared, so Shutdown has nothing left to undo.
            bodyDamageHook?.UnpatchSelf();
            bodyDamageHook = null;
            Debug.LogWarning("[Jormungandr/Wanderer] WANDERER_DAMAGE_GUARD unavailable: " + ex.Message);
        }
        // The dialogue component, the attention test and every console command are set up only
        // when not headless.
        if (!JormungandrNetworkSession.Headless)
        {
            Plugin.Instance.gameObject.AddComponent<JormungandrWandererDialog>();
            try { JormungandrWandererAttention.InstallTest(); }
            catch (Exception ex)
            {
                Debug.LogWarning("[Jormungandr/Wanderer] ATTENTION_TEST unavailable: " + ex.Message);
            }
            try
            {
                new Terminal.ConsoleCommand("jrm_wanderer_reset", "Reset the local character's Wanderer chronicle and purchased building knowledge (singleplayer, devcommands).", delegate(Terminal.ConsoleEventArgs args)
                {
                    // Succeeds only with cheats on, on a non-dedicated server with exactly one
                    // player, and with a local player present. On any failure it prints the
                    // requirement and changes nothing.
                    if (!args.Context.IsCheatsEnabled() || !ZNet.instance
                        || !ZNet.instance.IsServer() || ZNet.instance.IsDedicated() || ZNet.instance.GetNrOfPlayers() != 1
                        || Player.m_localPlayer == null)
                    {
                        args.Context.AddString("jrm_wanderer_reset: requires devcommands and a local singleplayer world.");
                        return;
                    }
                    // The bool from ResetLocal picks which of the two messages is printed.
                    bool reset = JormungandrWandererChronicle.ResetLocal(Player.m_localPlayer);
                    args.Context.AddString(reset
                        ? "Wanderer: 0/5. Character chronicle and building knowledge reset; inventory and world progress unchanged."
                        : "Wanderer: reset unavailable.");
                }, true, false, false, false, false, true, null, false, false, false);
                Debug.Log("[Jormungandr/Wanderer] WANDERER_RESET_COMMAND: jrm_wanderer_reset");
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Jormungandr/Wanderer] WANDERER_RESET_COMMAND unavailable: " + ex.Message);
            }

            // These two test commands exist only when development tools are enabled, and each is
            // guarded by the same solo-host check as the reset command.
            if (Plugin.DevelopmentToolsEnabled)
            {
                try
                {
                    new Terminal.ConsoleCommand(
                        "jrm_wanderer_trust_test",
                        "Cycle local test trust stages, clear conversation pause and queue one test gift (solo devcommands).",
                        delegate(Terminal.ConsoleEventArgs args)
                        {
                            if (!args.Context.IsCheatsEnabled()
                                || !ZNet.instance
                                || !ZNet.instance.IsServer()
                                || ZNet.instance.IsDedicated()
                                || ZNet.instance.GetNrOfPlayers() != 1
                                || Player.m_localPlayer == null)
                            {
                                args.Context.AddString("Requires devcommands and a local singleplayer world.");
                                return;
                            }

                            // TestCycle returns the stage it switched to, and that stage is echoed
                            // to the console.
                            int next = JormungandrWandererTrust.TestCycle(Player.m_localPlayer);
                            args.Context.AddString("Wanderer test trust: " + next +
                                ". Next eligible question queues a gift; accept it in the personal dialogue.");
                        },
                        true, false, false, false, false, true,
                        null, false, false, false);
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[Jormungandr/Wanderer] WANDERER_TRUST_TEST unavailable: " + ex.Message);
                }
                try
                {
                    new Terminal.ConsoleCommand(
                        "jrm_wanderer_trust_status",
                        "Show local conversation test state (solo devcommands).",
                        delegate(Terminal.ConsoleEventArgs args)
                        {
                            if (!args.Context.IsCheatsEnabled()
                                || !ZNet.instance
                                || !ZNet.instance.IsServer()
                                || ZNet.instance.IsDedicated()
                                || ZNet.instance.GetNrOfPlayers() != 1
                                || Player.m_localPlayer == null)
                            {
                                args.Context.AddString("Requires devcommands and a local singleplayer world.");
                                return;
                            }

                            // The status is shown in the console and also written to the Unity
                            // log.
                            string status = JormungandrWandererTrust.TestStatus(Player.m_localPlayer);
                            args.Context.AddString(status);
                            Debug.Log("[Jormungandr/Wanderer] WANDERER_TRUST_TEST: " + status);
                        },
                        true, false, false, false, false, true,
                        null, false, false, false);
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[Jormungandr/Wanderer] WANDERER_TRUST_STATUS unavailable: " + ex.Message);
                }
            }
        }
    }
    /// <summary>
    /// Undoes Install's subscription and patch. The null-conditional call lets it run even when the
    /// patch was never installed.
    /// </summary>
    internal static void Shutdown()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
        bodyDamageHook?.UnpatchSelf();
        bodyDamageHook = null;
        JormungandrWandererBuildingKnowledge.Shutdown();
    }

    /// <summary>
    /// Harmony prefix: returning true lets WearNTear.Damage run, and returning false skips it. A
    /// hit is taken over only when its collider carries JormungandrWandererBodyProtection. In that
    /// case the hit is handed to that component instead of damaging the piece. All other hits pass
    /// through unchanged.
    /// </summary>
    private static bool GuardBodyDamage(WearNTear __instance, HitData __0)
    {
        if (!__instance || __0 == null || !__0.m_hitCollider) return true;
        JormungandrWandererBodyProtection body = __0.m_hitCollider.GetComponent<JormungandrWandererBodyProtection>();
        // The nearest parent WearNTear must be the instance being damaged. This stops a body
        // collider on one shrine from swallowing damage meant for another piece.
        if (!body || body.GetComponentInParent<WearNTear>() != __instance) return true;
        body.Damage(__0);
        return false;
    }

    /// <summary>
    /// Loads a raw RGBA32 icon of 256 × 256 × 4 = 262,144 bytes from an embedded resource. Any
    /// failure only logs a warning, so the piece keeps the icon it already had.
    /// </summary>
    private static void SetShrineIcon(Piece piece)
    {
        try
        {
            using System.IO.Stream stream = typeof(JormungandrWanderer).Assembly.GetManifestResourceStream("Jormungandr.WandererShrineIcon");
            if (stream == null) throw new System.IO.IOException("Missing shrine icon resource");
            using System.IO.BinaryReader reader = new System.IO.BinaryReader(stream);
            // ReadBytes returns fewer bytes when the stream is short, and the length check on the
            // next line turns that into the fallback.
            byte[] pixels = reader.ReadBytes(256 * 256 * 4);
            if (pixels.Length != 256 * 256 * 4) throw new System.IO.IOException("Invalid shrine icon size");
            Texture2D texture = new Texture2D(256, 256, TextureFormat.RGBA32, false) { name = "Shrine Between Worlds build icon", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            texture.LoadRawTextureData(pixels);
            // Uploads without mipmaps and marks the texture non-readable, which releases its
            // CPU-side pixel copy.
            texture.Apply(false, true);
            piece.m_icon = Sprite.Create(texture, new Rect(0, 0, 256, 256), new Vector2(0.5f, 0.5f));
            Debug.Log("[Jormungandr/Wanderer] WANDERER_ICON: compact shrine 256x256");
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[Jormungandr/Wanderer] WANDERER_ICON fallback: " + ex.Message);
        }
    }

    /// <summary>
    /// Replaces every solid collider on the cloned prefab with one convex 24-sided disc and two
    /// small box colliders for the standing stones. Trigger colliders are left in place.
    /// </summary>
    private static void FitShrineCollision(GameObject root)
    {
        Collider[] colliders = root.GetComponentsInChildren<Collider>(true);
        int layer = LayerMask.NameToLayer("piece");
        if (layer < 0) layer = root.layer;
        // The layer is taken from the first existing solid collider. Otherwise it is the "piece"
        // layer, or the root's layer if "piece" does not exist.
        foreach (Collider c in colliders) if (c && !c.isTrigger) { layer = c.gameObject.layer; break; }
        // Vertices 0–23 form the bottom ring and 24–47 the top ring at height .345, both at radius
        // .985, which gives the logged diameter of 1.97. Vertex 48 is the bottom centre and 49 the
        // top centre.
        Vector3[] vertices = new Vector3[50];
        for (int i = 0; i < 24; i++)
        {
            float a = i * Mathf.PI * 2f / 24f, x = Mathf.Cos(a) * .985f, z = Mathf.Sin(a) * .985f;
            vertices[i] = new Vector3(x, 0, z); vertices[i + 24] = new Vector3(x, .345f, z);
        }
        vertices[48] = Vector3.zero; vertices[49] = new Vector3(0, .345f, 0);
        // Each of the 24 segments takes 12 indices, which make four triangles: two for the side
        // quad, one bottom fan and one top fan.
        int[] triangles = new int[24 * 12];
        for (int i = 0; i < 24; i++)
        {
            // The modulo wraps segment 23 back to vertex 0 and closes the ring.
            int n = (i + 1) % 24;
            int k = i * 12;
            triangles[k++] = i; triangles[k++] = i + 24; triangles[k++] = n;
            triangles[k++] = n; triangles[k++] = i + 24; triangles[k++] = n + 24;
            triangles[k++] = 48; triangles[k++] = i; triangles[k++] = n;
            triangles[k++] = 49; triangles[k++] = n + 24; triangles[k++] = i + 24;
        }
        Mesh mesh = new Mesh { name = "Shrine compact convex footprint", vertices = vertices, triangles = triangles };
        mesh.RecalculateNormals(); mesh.RecalculateBounds();
        GameObject footprint = new GameObject("Wanderer_Round_Footprint") { layer = layer };
        footprint.transform.SetParent(root.transform, false);
        MeshCollider mc = footprint.AddComponent<MeshCollider>(); mc.sharedMesh = mesh; mc.convex = true;
        int replaced = 0;
        // Only the colliders captured before the footprint was added are destroyed, so the new
        // MeshCollider is kept. DestroyImmediate removes them at once, while the prefab is still
        // being set up.
        foreach (Collider c in colliders) if (c && !c.isTrigger) { UnityEngine.Object.DestroyImmediate(c); replaced++; }
        // i takes only the values -1 and 1. This mirrors the two stones to x = ±0.74 and yaws them
        // ±20°.
        for (int i = -1; i <= 1; i += 2)
        {
            GameObject stone = new GameObject("Wanderer_Standing_Stone_Collision") { layer = layer };
            stone.transform.SetParent(root.transform, false);
            stone.transform.localPosition = new Vector3(i * .74f, .6f, .39f);
            stone.transform.localRotation = Quaternion.Euler(0, i * 20, 0);
            stone.AddComponent<BoxCollider>().size = new Vector3(.24f, .70f, .26f);
        }
        Debug.Log("[Jormungandr/Wanderer] WANDERER_FOOTPRINT: diameter=1.97 height=.345 replaced=" + replaced);
    }

    private static void Register()
    {
        // Unsubscribes before any work, so Register runs at most once even if a later step throws.
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
        try
        {
            // Trade, relics and world memory each get their own catch, so their failure does not
            // stop the shrine. The decor catalog and chronicle relic calls have no own catch, so
            // their exceptions skip the rest through the outer catch.
            try
            {
                JormungandrWandererTrade.Register();
            }
            catch (Exception ex)
            {
                Debug.LogError("[Jormungandr/Wanderer] Trade registration: " + ex);
            }

            try
            {
                JormungandrWandererRelics.Register();
            }
            catch (Exception ex)
            {
                Debug.LogError("[Jormungandr/Wanderer] Relic registration: " + ex);
            }

            JormungandrWandererDecorCatalog.RegisterOthers();
            JormungandrChronicleRelics.Register();
            try
            {
                JormungandrWandererWorldMemory.Register();
            }
            catch (Exception ex)
            {
                Debug.LogError("[Jormungandr/Wanderer] World memory registration: " + ex);
            }
            PieceConfig config = new PieceConfig
            {
                Name = ShrineName,
                Description = Description,
                PieceTable = PieceTables.Hammer,
                Category = "Misc",
                CraftingStation = "piece_workbench"
            };
            config.AddRequirement("Stone", 20, true);
            config.AddRequirement("Wood", 10, true);
            config.AddRequirement("Resin", 5, true);
            // The clone source is checked first so that a missing vanilla prefab produces a clear
            // error instead of a failure inside CustomPiece.
            if (!PrefabManager.Instance.GetPrefab("stone_floor")) throw new InvalidOperationException("Missing vanilla stone_floor prefab");
            CustomPiece piece = new CustomPiece(Prefab, "stone_floor", config);
            // Everything from here on changes the cloned prefab before AddPiece, so every placed
            // shrine inherits these colliders and components.
            GameObject root = piece.Piece.gameObject;
            FitShrineCollision(root);
            JormungandrWandererShrine component = root.AddComponent<JormungandrWandererShrine>();
            // A box in front of the centre at tablet height, carrying the contact component on the
            // "piece" layer.
            GameObject contact = new GameObject("Wanderer_Shrine_Contact") { layer = LayerMask.NameToLayer("piece") };
            contact.transform.SetParent(root.transform, false);
            contact.transform.localPosition = new Vector3(0, .85f, -.36f);
            contact.AddComponent<BoxCollider>().size = new Vector3(.62f, .78f, .49f);
            contact.AddComponent<JormungandrWandererContact>();
            // Headless instances skip renderers, art and the icon. The shrine component is still
            // attached, so the ZDO stamp and the RPC work there.
            if (!JormungandrNetworkSession.Headless)
            {
                // Captured before JormungandrWandererArt.Build runs, so the array holds only the
                // renderers the cloned prefab had at that point.
                component.SetNativeRenderers(root.GetComponentsInChildren<Renderer>(true));
                JormungandrWandererArt.Build(root, out Transform figure, out Transform hood, out Transform runes, out Light glow, out AudioSource audio,
                    out Transform mist, out Transform faceMist, out Transform emberRoot,
                    out Light floorLight, out Light tabletLight);
                component.Configure(figure, hood, runes, glow, audio, mist, faceMist, emberRoot, floorLight, tabletLight);
                SetShrineIcon(piece.Piece);
            }
            JormungandrLocalization.RegisterNative(ShrineName);
            JormungandrLocalization.RegisterNative(Description);
            PieceManager.Instance.AddPiece(piece);
            JormungandrDiagnostics.Event("WANDERER_REGISTER", "prefab=" + Prefab + " headless=" + JormungandrNetworkSession.Headless);
            Debug.Log("[Jormungandr/Wanderer] WANDERER_REGISTER: early shrine, Stone=20 Wood=10 Resin=5, workbench; headless=" + JormungandrNetworkSession.Headless);
        }
        catch (Exception exception)
        {
            JormungandrDiagnostics.LogException("WANDERER_REGISTER", exception);
            Debug.LogError("[Jormungandr/Wanderer] WANDERER_REGISTER failed: " + exception);
        }
    }
}

/// <summary>
/// Per-piece behaviour. It handles the summon request and stamp, and animates the figure, runes,
/// lights and embers from the stamp's age.
/// </summary>
public sealed class JormungandrWandererShrine : MonoBehaviour
{
    /// <summary>
    /// The references set by Configure are serialized, so they carry from the prefab into each
    /// instantiated copy. The non-serialized fields start fresh per instance.
    /// </summary>
    [SerializeField] private Transform figure;
    [SerializeField] private Transform hood;
    [SerializeField] private Transform runes;
    [SerializeField] private Transform mist;
    [SerializeField] private Transform faceMist;
    [SerializeField] private Renderer[] nativeRenderers;
    [SerializeField] private Renderer[] emberRenderers;
    [SerializeField] private Renderer[] tabletEmberRenderers;
    /// <summary>
    /// Time before which ember and light updates are skipped; it throttles them to every 0.1 s.
    /// </summary>
    private float nextEmberUpdate;
    [SerializeField] private Light glow;
    [SerializeField] private Light floorLight;
    [SerializeField] private Light tabletLight;
    [SerializeField] private AudioSource audioSource;
    private ZNetView view;
    private CapsuleCollider bodyCollider;
    /// <summary>
    /// One-shot flags, set once per instance: played for the summon sound and reported for the
    /// presence log.
    /// </summary>
    private bool played;
    private bool reported;
    private bool valid;
    /// <summary>
    /// Earliest unscaled time at which a non-owner may send another summon RPC.
    /// </summary>
    private float nextRequest;
    private JormungandrWandererAttentionVisual attention;
    /// <summary>
    /// Starts at -1, so the first Update always counts as a level change and logs the ring colour.
    /// </summary>
    private int lastEmberAttention = -1;
    internal void Configure(Transform f, Transform h, Transform r, Light g, AudioSource a,
        Transform m, Transform fm, Transform er, Light floor, Light tablet)
    {
        figure = f; hood = h; runes = r; glow = g; audioSource = a;
        mist = m; faceMist = fm;
        floorLight = floor; tabletLight = tablet;
        // Ember renderers are found by child name under the ember root. A missing root or child
        // leaves the matching array null.
        Transform floorOnly = er ? er.Find("Floor circle inlays") : null;
        Transform tabletOnly = er ? er.Find("Tablet inlays") : null;
        emberRenderers = floorOnly ? floorOnly.GetComponentsInChildren<Renderer>(true) : null;
        tabletEmberRenderers = tabletOnly ? tabletOnly.GetComponentsInChildren<Renderer>(true) : null;
    }

    internal void SetNativeRenderers(Renderer[] renderers) => nativeRenderers = renderers;

    private void Start()
    {
        int meshesCleared = JormungandrWandererArt.SuppressNativeArt(nativeRenderers);
        view = GetComponent<ZNetView>();
        // Validity is sampled once. An instance without a valid view never registers the RPC and
        // hides its figure.
        valid = view && view.IsValid();
        if (valid)
        {
            view.Register(JormungandrWanderer.SummonRpc, new Action<long>(ReceiveSummon));
            if (nativeRenderers != null)
                Debug.Log("[Jormungandr/Wanderer] WANDERER_NATIVE_ART: renderers=" + nativeRenderers.Length + " meshesClearedOnLoad=" + meshesCleared);
        }
        else if (figure) figure.gameObject.SetActive(false);
    }

    /// <summary>
    /// Read from the ZDO on every access. It is 0 when there is no valid view or no stamp.
    /// </summary>
    internal long Started => view && view.IsValid() ? view.GetZDO().GetLong(JormungandrWanderer.StartKey, 0L) : 0L;
    internal bool Ready => Started > 0L && Age >= JormungandrWanderer.SummonSeconds;
    /// <summary>
    /// Ticks are 10,000 per millisecond. A difference of 55,000,000 ticks is 5.5 s. The Math.Max
    /// keeps a peer whose clock is behind the stamp at 0 instead of a negative age.
    /// </summary>
    private double Age => Started > 0L ? Math.Max(0, TimeSpan.FromTicks(JormungandrWanderer.Now - Started).TotalSeconds) : 0;

    /// <summary>
    /// The player must be alive and within 4.5 m of the shrine, and this instance must have a valid
    /// view.
    /// </summary>
    internal bool InRange(Player player) => valid && view && view.IsValid() && player && !player.IsDead() &&
        Vector3.Distance(player.transform.position, transform.position) < 4.5f;

    /// <summary>
    /// Returns false only when the player is out of range or is not the local player. Otherwise the
    /// interaction is consumed in one of three phases: requesting the summon, waiting during the
    /// appearance, or opening the dialogue once Ready.
    /// </summary>
    internal bool Interact(Player player)
    {
        if (!InRange(player) || player != Player.m_localPlayer) return false;
        if (Started == 0)
        {
            if (view.IsOwner()) return BeginSummon();
            // A non-owner sends at most one RPC every 1.5 s and still returns true while
            // throttled.
            if (Time.unscaledTime >= nextRequest)
            {
                nextRequest = Time.unscaledTime + 1.5f;
                view.InvokeRPC(JormungandrWanderer.SummonRpc);
                player.Message(MessageHud.MessageType.Center,
                    JormungandrWanderer.T("Du rufst in die Stille …", "You call into the silence …"));
                Debug.Log("[Jormungandr/Wanderer] WANDERER_SUMMON_REQUEST");
            }
            return true;
        }
        // During the ten-second appearance the interaction is consumed, but no dialogue opens.
        if (!Ready) return true;
        JormungandrWandererDialog.Open(this, player);
        return true;
    }

    /// <summary>
    /// Only the owner writes the stamp. Calling it again after a stamp exists returns true without
    /// rewriting, so the start time never moves.
    /// </summary>
    private bool BeginSummon()
    {
        if (!valid || !view || !view.IsValid() || !view.IsOwner()) return false;
        if (Started > 0) return true;
        long now = JormungandrWanderer.Now;
        if (now <= 0) return false;
        view.GetZDO().Set(JormungandrWanderer.StartKey, now);
        JormungandrDiagnostics.Event("WANDERER_SUMMON", "owner=true");
        Debug.Log("[Jormungandr/Wanderer] WANDERER_SUMMON: owner accepted");
        return true;
    }

    /// <summary>
    /// Acts only on the owner before any stamp exists. The request is accepted only if some player
    /// within 4.5 m has an avatar ZDO owned by the sending peer. Otherwise it is logged as rejected
    /// and dropped.
    /// </summary>
    private void ReceiveSummon(long sender)
    {
        if (!valid || !view || !view.IsValid() || !view.IsOwner() || Started > 0 || sender == 0) return;
        foreach (Player player in Player.GetAllPlayers())
        {
            if (!InRange(player)) continue;
            ZNetView senderView = player.GetComponent<ZNetView>();
            if (senderView && senderView.IsValid() && senderView.GetZDO().GetOwner() == sender)
            {
                BeginSummon();
                return;
            }
        }
        JormungandrDiagnostics.Event("WANDERER_SUMMON_REJECTED", "no_nearby_sender_avatar");
    }

    /// <summary>
    /// The body collider is created lazily the first time the figure is Ready. It is disabled
    /// rather than destroyed whenever the figure is not Ready.
    /// </summary>
    private void UpdateBodyCollision(bool ready)
    {
        if (!ready)
        {
            if (bodyCollider) bodyCollider.enabled = false;
            return;
        }
        if (!bodyCollider)
        {
            int layer = LayerMask.NameToLayer("piece");
            if (layer < 0) layer = gameObject.layer;
            GameObject body = new GameObject("Wanderer_Body_Collision") { layer = layer };
            body.transform.SetParent(transform, false);
            // A vertical capsule (direction 1 is the Y axis) centred 1.46 up with height 2.12, so
            // it spans about local y 0.40 to 2.52.
            body.transform.localPosition = new Vector3(0f, 1.46f, 0.45f);
            bodyCollider = body.AddComponent<CapsuleCollider>();
            bodyCollider.direction = 1;
            bodyCollider.radius = 0.36f;
            bodyCollider.height = 2.12f;
            bodyCollider.isTrigger = false;
            body.AddComponent<JormungandrWandererContact>();
            body.AddComponent<JormungandrWandererBodyProtection>();
            // "restored" is true when age is beyond 12 s, meaning the shrine was already summoned
            // before this instance loaded.
            Debug.Log("[Jormungandr/Wanderer] WANDERER_BODY_COLLIDER: height=2.12 radius=.36 layer=" + layer + " headless=" + JormungandrNetworkSession.Headless + " restored=" + (Age > JormungandrWanderer.SummonSeconds + 2.0));
        }
        if (!bodyCollider.enabled) bodyCollider.enabled = true;
    }

    private void Update()
    {
        // Without a valid view the body collider is disabled and the attention visual is hidden
        // every frame.
        if (!valid || !view || !view.IsValid()) { UpdateBodyCollision(false); if (attention) attention.Show(figure, 0); return; }
        UpdateBodyCollision(Ready);
        if (!figure) return;
        long started = Started;
        // sin(clamp(age/10)·π) gives 0 at the start, 1 at 5 s and about 0 again from 10 s on,
        // because the clamp holds progress at 1.
        float grow = started > 0 ? Mathf.Sin(Mathf.Clamp01((float)(Age / JormungandrWanderer.SummonSeconds)) * Mathf.PI) : 0;
        Player local = Player.m_localPlayer;
        bool attendable = Ready && local && !local.IsDead();
        // Attention is recorded only while Ready, with a living local player within 12 m.
        if (attendable && Vector3.Distance(local.transform.position, transform.position) < 12f)
            JormungandrWandererAttention.Record(local, 0, false);
        int level = attendable ? JormungandrWandererAttention.Level(local) : 0;
        // Embers and lights refresh at most every 0.1 s, but at once when the attention level
        // changes.
        if (Time.time >= nextEmberUpdate || level != lastEmberAttention)
        {
            nextEmberUpdate = Time.time + 0.1f;
            if (level != lastEmberAttention)
            {
                lastEmberAttention = level;
                Debug.Log("[Jormungandr/Wanderer] ATTENTION_RING: color=" + (level > 0 ? "gold" : "red") + " level=" + level);
            }
            // The phase comes from the shrine's position so that nearby shrines do not pulse in
            // step.
            float phase = transform.position.x * 0.27f + transform.position.z * 0.19f;
            JormungandrWandererArt.UpdateEmbers(emberRenderers, Time.time, grow, phase, level);
            // Tablet embers always get level 0, so only the floor circle reacts to attention.
            JormungandrWandererArt.UpdateEmbers(tabletEmberRenderers, Time.time, grow, phase, 0);
            float shrinePulse = 0.5f + 0.5f * Mathf.Sin(Time.time * 1.35f + transform.position.x * 0.27f);
            if (floorLight)
            {
                floorLight.color = level > 0 ? new Color(1f, 0.70f, 0.20f) : new Color(1f, 0.075f, 0.022f);
                // Example: level 2, pulse 0.5 and grow 0 give 0.40 + 0.05 + 0 + 0.20 = 0.65.
                floorLight.intensity = 0.40f + 0.10f * shrinePulse + 0.24f * grow + (level > 0 ? 0.10f * level : 0f);
            }
            if (tabletLight) tabletLight.intensity = 0.09f + 0.035f * shrinePulse + 0.12f * grow;
        }
        // Idle, unsummoned state: the figure and runes are hidden, a faint glow flickers and there
        // is no mist.
        if (started <= 0)
        {
            if (attention) attention.Show(figure, 0);
            if (figure.gameObject.activeSelf) figure.gameObject.SetActive(false);
            if (runes) runes.gameObject.SetActive(false);
            if (glow) glow.intensity = 0.13f + 0.025f * Mathf.Sin(Time.time * 1.35f);
            JormungandrWandererArt.UpdateMist(mist, 0f);
            return;
        }
        double age = Age;
        float progress = Mathf.Clamp01((float)(age / JormungandrWanderer.SummonSeconds));
        // appear stays 0 until progress 0.3 (3 s), then smoothsteps to 1 at 10 s. Example: at 6.5
        // s, progress 0.65 gives (0.65 − 0.3) / 0.7 = 0.5, and smoothstep(0.5) = 0.5.
        float appear = Mathf.SmoothStep(0, 1, Mathf.Clamp01((progress - 0.3f) / 0.7f));
        bool visible = appear > 0.001f;
        if (figure.gameObject.activeSelf != visible) figure.gameObject.SetActive(visible);
        float swell = Mathf.Sin(progress * Mathf.PI);
        JormungandrWandererArt.UpdateMist(mist, progress);
        // The 0.01 floor keeps the scale from reaching zero.
        figure.localScale = Vector3.one * Mathf.Max(0.01f, appear);
        // The figure rises from local y 0 to 0.4 as appear goes from 0 to 1.
        figure.localPosition = new Vector3(0, 0.4f - 0.4f * (1 - appear), 0.45f);
        if (runes)
        {
            // The runes spin, swell and rise during the appearance, then hide once progress
            // reaches 1.
            bool runesVisible = progress < 1f;
            if (runes.gameObject.activeSelf != runesVisible) runes.gameObject.SetActive(runesVisible);
            runes.localRotation = Quaternion.Euler(0, progress * 125f, 0);
            runes.localScale = Vector3.one * (0.7f + 0.35f * swell);
            runes.localPosition = new Vector3(0, 0.38f + progress * 0.85f, 0.05f);
        }
        if (glow) glow.intensity = 0.13f + 0.95f * swell + 0.025f * Mathf.Sin(Time.time * 1.35f);
        // The sound is considered once per instance and plays only if age is under 2 s. A peer
        // loading an already summoned shrine therefore stays silent.
        if (!played)
        {
            played = true;
            if (age < 2.0 && audioSource) audioSource.Play();
        }
        if (appear >= 1f && !reported)
        {
            reported = true;
            JormungandrDiagnostics.Event("WANDERER_PRESENT", "owner=" + view.IsOwner() + " restored=" + (age > JormungandrWanderer.SummonSeconds + 2.0));
            Debug.Log("[Jormungandr/Wanderer] WANDERER_PRESENT: owner=" + view.IsOwner() + " restored=" + (age > JormungandrWanderer.SummonSeconds + 2.0));
        }
        if (hood && local && appear >= 1f)
        {
            // The direction to the player is taken in the figure's space. Yaw is clamped to ±45°
            // and applied only between 0.1 m and 8 m (squared range .01 to 64); outside that range
            // it is 0.
            Vector3 toPlayer = figure.InverseTransformDirection(local.transform.position - hood.position);
            float yaw = toPlayer.sqrMagnitude > 0.01f && toPlayer.sqrMagnitude < 64f ?
                Mathf.Clamp(Mathf.Atan2(toPlayer.x, -toPlayer.z) * Mathf.Rad2Deg, -45f, 45f) : 0f;
            float nod = 1.5f * Mathf.Sin(Time.time * 0.47f);
            // Within 4 m, raising a sine to the 18th power yields short, sparse peaks, which add
            // up to 4° of nod on top of the slow 1.5° sway.
            float acknowledge = toPlayer.sqrMagnitude < 16f
                ? Mathf.Pow(Mathf.Max(0f, Mathf.Sin(Time.time * 0.34f + transform.position.x)), 18f)
                : 0f;
            nod += 4f * acknowledge;
            // Slerping by deltaTime × 0.75 eases the hood toward its target instead of snapping to
            // it.
            hood.localRotation = Quaternion.Slerp(hood.localRotation, Quaternion.Euler(nod, -yaw, 0), Time.deltaTime * 0.75f);
        }
        if (appear >= 1f)
            figure.localRotation = Quaternion.Euler(0, 0, 0.65f * Mathf.Sin(Time.time * 0.63f + transform.position.z));
        if (visible) JormungandrWandererArt.UpdateFaceMist(faceMist, hood);
        // The attention visual is added the first time the level is above 0 and then kept. Show
        // with level 0 hides it again.
        if (level > 0 && !attention)
            attention = gameObject.AddComponent<JormungandrWandererAttentionVisual>();
        if (attention) attention.Show(figure, level);
    }
}

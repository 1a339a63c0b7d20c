/*
 * Maintains a circular combat domain around the serpent for the local client. It draws a
 * storm-wall mesh, announces distance bands, pushes swimmers and owned ships back toward the
 * domain, and keeps players and ships inside while a seal attack is active. Domain and LiveSeal
 * read the arena geometry and seal id either from the replica frame or from the live boss. Tick
 * and EnforceSeal both feed ObserveSeal, which decides whether the local player is bound by the
 * current seal. The Harmony prefix on Player.TeleportTo, DrawSeal and AllowHit read that shared
 * static state. Clear resets the state whenever the ZNet instance changes or the domain
 * disappears.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
namespace JormungandrWorldSerpent {
internal static class JormungandrArena {
  /// <summary>
  /// Root of the storm visuals. Its first three children are the curtain layers that Tick rotates,
  /// followed by the open-marker and sealed-lattice line objects.
  /// </summary>
  static GameObject wall;
  /// <summary>
  /// Holds five meshes: indices 0 to 2 are the curtains, 3 the open markers and 4 the seal lattice.
  /// They are destroyed in DestroyWall.
  /// </summary>
  static Mesh[] meshes;
  static Material material, energyMaterial;
  static GameObject sealVisual, openVisual;
  /// <summary>
  /// Reflection handles can be null if the member is absent, so every use goes through ?. or a null
  /// check.
  /// </summary>
  static readonly FieldInfo AttachPoint = AccessTools.Field(typeof(Player), "m_attachPoint");
  static readonly MethodInfo StandingShip = AccessTools.Method(typeof(Player), "GetStandingOnShip", Type.EmptyTypes);
  static readonly MethodInfo StopAttach = AccessTools.Method(typeof(Player), "AttachStop", Type.EmptyTypes);
  /// <summary>
  /// seal is the last seal id ObserveSeal saw. enrolled says whether sealPlayer is bound by it.
  /// sealAt stamps the change for the pulse in Tick, and the two next* fields throttle SealBlocked.
  /// </summary>
  static int seal; static bool enrolled; static float sealAt, nextSealHint, nextBlockLog; static Player sealPlayer;
  /// <summary>
  /// Holds ships seen inside the circle during the seal. They stay clamped after that, even if they
  /// drift out.
  /// </summary>
  static readonly HashSet<Ship> sealedShips = new HashSet<Ship>();
  static Harmony teleportGuard;
  static GUIStyle sealStyle;
  static int band = -1;
  static Texture2D texture;
  /// <summary>
  /// center, radius and hate record the values the wall was built with. Tick compares them against
  /// the live domain to decide whether to rebuild.
  /// </summary>
  static Vector3 center; static float radius, nextPressure = 0f, nextPull = 0f, nextHint = 0f;
  static bool hate, wasInside;
  /// <summary>
  /// Holds the ZNet instance seen on the previous Tick. When it differs, all state is cleared.
  /// </summary>
  static ZNet session;
  static string T(string de, string en) {
    return JormungandrLocalization.German ? de : en;
  }

  /// <summary>
  /// Compares distances on the horizontal plane only, and the test is strict. For a point at (3, y,
  /// 4) with c at the origin and r = 5, 25 &lt; 25 is false, so a point on the boundary counts as
  /// outside. A radius of zero or less is never inside.
  /// </summary>
  internal static bool Inside(Vector3 p, Vector3 c, float r) {
    float dx = p.x - c.x, dz = p.z - c.z;
    return r > 0f && dx * dx + dz * dz < r * r;
  }
  internal static bool IsDamageInput(string kind) {
    return kind == "body" || kind == "armor" || kind == "ore" || kind == "blob" || kind == "crest" || kind == "maw" || kind == "vesselBoss";
  }
  /// <summary>
  /// A replica reads its geometry from ReplicaFrame, while the host reads it from ActiveBoss. The
  /// method returns false with zeroed outputs when networking is down, there is no boss, the boss
  /// is not ready, or it is dead. A null SharedHealth counts as dead.
  /// </summary>
  static bool Domain(out Vector3 c, out float r, out bool h, out bool aggro) {
    c = Vector3.zero; r = 0f; h = aggro = false;
    if (ZNet.instance == null || ZoneSystem.instance == null || JormungandrNetworkSession.RemoteSimulationUnavailable) return false;
    if (JormungandrNetworkSession.IsReplica) {
      var f = JormungandrCoopRuntime.ReplicaFrame;
      if (f == null || f.Dead) return false;
      c = f.ArenaCenter; r = f.ArenaRadius; h = f.ArenaHatred; aggro = f.Aggro; return true;
    }
    var b = Plugin.Instance?.ActiveBoss;
    if (b == null || !b.Ready || (b.SharedHealth?.Dead ?? true)) return false;
    c = b.CombatArenaCenter; r = b.ArenaRadius; h = b.Emotes.SeaHatred; aggro = b.Aggro; return true;
  }
  /// <summary>
  /// A replica reports 0 unless its arena frame is fresh. A client that can neither replicate nor
  /// simulate also reports 0. Otherwise the result is the combat's current seal attack id, and any
  /// null link yields 0.
  /// </summary>
  static int LiveSeal() {
    if (JormungandrNetworkSession.IsReplica) return JormungandrCoopRuntime.ArenaFrameFresh ? JormungandrCoopRuntime.ReplicaFrame.ArenaSeal : 0;
    if (!JormungandrNetworkSession.CanSimulate) return 0;
    return Plugin.Instance?.ActiveBoss?.Combat?.ArenaSealAttack ?? 0;
  }
  /// <summary>
  /// On a replica this reads the frame's seal without the freshness check that LiveSeal applies.
  /// With no seal, recall is allowed. With a seal but no domain, it is refused. Otherwise both
  /// points must lie on the same side of the wall: from inside to inside passes, and inside to
  /// outside is refused.
  /// </summary>
  internal static bool VesselRecallAllowed(Vector3 from, Vector3 to) {
    int id = JormungandrNetworkSession.IsReplica ? JormungandrCoopRuntime.ReplicaFrame?.ArenaSeal ?? 0 : LiveSeal();
    if (id == 0) return true;
    if (!Domain(out Vector3 c, out float r, out bool h, out bool aggro)) return false;
    return Inside(from, c, r) == Inside(to, c, r);
  }
  /// <summary>
  /// Seal ids 1 to 5 map to display names, and any other id gives an empty string.
  /// </summary>
  static string SealName(int id) => id == 1 ? T("ACHTZÄHNE", "EIGHT FANGS") : id == 2 ? T("WELTENGRIFF", "WORLD GRIP") : id == 3 ? T("MEERESGIFT", "SEA VENOM") : id == 4 ? T("HÄUTUNG", "MOLTING") : id == 5 ? T("DER LETZTE SCHLUND", "THE LAST MAW") : "";

  /// <summary>
  /// Patches only the TeleportTo(Vector3, Quaternion, bool) overload, and only when it returns
  /// bool, because the prefix writes a bool __result. Any failure is logged and leaves the game
  /// unpatched.
  /// </summary>
  internal static void Install() {
    try {
      var target = AccessTools.Method(typeof(Player), "TeleportTo", new[] { typeof(Vector3), typeof(Quaternion), typeof(bool) });
      if (target == null || target.ReturnType != typeof(bool)) { UnityEngine.Debug.LogWarning("[Jormungandr] ARENA_SEAL_TELEPORT unavailable"); return; }
      teleportGuard = new Harmony("custom.jormungandr.worldserpent.arena_seal");
      teleportGuard.Patch(target, prefix: new HarmonyMethod(typeof(JormungandrArena), nameof(BeforeTeleport)));
    } catch (Exception e) { UnityEngine.Debug.LogWarning("[Jormungandr] ARENA_SEAL_TELEPORT " + e.Message); }
  }
  internal static void Uninstall() { teleportGuard?.UnpatchSelf(); teleportGuard = null; }
  /// <summary>
  /// When the prefix returns false, the original teleport is skipped and __result = false reports
  /// it as refused. Other players, the dead, no active seal and no domain all pass through. A
  /// player who is not enrolled for this seal is blocked only when outside interiors and inside the
  /// circle. An enrolled player is blocked wherever they stand.
  /// </summary>
  static bool BeforeTeleport(Player __instance, Vector3 __0, ref bool __result) {
    if (__instance != Player.m_localPlayer || __instance.IsDead() || LiveSeal() == 0 || !Domain(out Vector3 c, out float r, out bool h, out bool aggro)) return true;
    if (sealPlayer != __instance || !enrolled) { if (__instance.InInterior() || !Inside(__instance.transform.position, c, r)) return true; }
    __result = false; SealBlocked(__instance, "teleport"); return false;
  }
  /// <summary>
  /// Uses unscaled time so the throttles ignore timescale. The on-screen warning appears at most
  /// every 2.5 s and the diagnostic at most once per second.
  /// </summary>
  static void SealBlocked(Player p, string kind) {
    if (Time.unscaledTime >= nextSealHint) { nextSealHint = Time.unscaledTime + 2.5f; p.Message(MessageHud.MessageType.Center, T("Die Domäne ist versiegelt!", "The domain is sealed!")); }
    if (Time.unscaledTime >= nextBlockLog) { nextBlockLog = Time.unscaledTime + 1f; JormungandrDiagnostics.Event("ARENA_SEAL_BLOCK", "attack=" + LiveSeal() + " player=" + p.GetPlayerID() + " kind=" + kind + " position=" + p.transform.position); }
  }
  /// <summary>
  /// Searches in order: the controlled ship, a Ship above the attach point, GetStandingOnShip, and
  /// then the boss targeting fallback. Reflection exceptions are swallowed so the fallback still
  /// runs.
  /// </summary>
  static Ship LocalShip(Player p) {
    var ship = p.GetControlledShip();
    if (ship != null) return ship;
    try {
      var attach = AttachPoint?.GetValue(p) as Transform;
      ship = attach?.GetComponentInParent<Ship>();
      if (ship != null) return ship;
      if (StandingShip?.Invoke(p, null) is Ship standing) return standing;
    } catch (Exception) { }
    return Plugin.Instance?.ActiveBoss?.Targeting?.SupportingShip(p);
  }
  /// <summary>
  /// Starts far in the past so the 0.6 s grace window in ObserveSeal cannot match before the player
  /// has been inside once.
  /// </summary>
  static float lastInsideAt = -1000f;
  /// <summary>
  /// All state is reset when the local player object changes. Enrollment is decided when the seal
  /// goes from 0 to an id: the player must be inside, or have been inside within 0.6 s and still be
  /// within r + 12. For example, someone who crossed outward 0.3 s earlier and is now at r + 5 gets
  /// enrolled. Switching between two non-zero ids keeps the enrollment.
  /// </summary>
  static void ObserveSeal(Player p, Vector3 c, float r, int id) {
    if (sealPlayer != p) { sealPlayer = p; enrolled = false; seal = 0; lastInsideAt = -1000f; sealedShips.Clear(); }
    bool inside = !p.InInterior() && !p.IsTeleporting() && Inside(p.transform.position, c, r);
    if (inside) lastInsideAt = Time.unscaledTime;
    if (seal != id) {
      int previous = seal; seal = id; sealAt = Time.unscaledTime;
      // A return to 0 releases the player and forgets the tracked ships. The "open again" notice
      // goes only to players who were bound.
      if (id == 0) {
        if (enrolled) p.Message(MessageHud.MessageType.Center, T("Die Domäne ist wieder offen.", "The domain is open again."));
        enrolled = false; sealedShips.Clear();
      }
      else if (previous == 0) enrolled = inside || (!p.InInterior() && !p.IsTeleporting() && Time.unscaledTime - lastInsideAt <= 0.6f && Inside(p.transform.position, c, r + 12f));
      if (id != 0 && enrolled) {
        p.Message(MessageHud.MessageType.Center, SealName(id) + " · " + T("Die Domäne wird versiegelt!", "The domain is sealed!"));
        JormungandrAudio.RelicSound("rune_activate", p.transform.position, 0.8f, 0.65f);
      }
      JormungandrDiagnostics.Event("ARENA_SEAL_STATE", "from=" + previous + " to=" + id + " player=" + p.GetPlayerID() + " enrolled=" + enrolled);
    }
    // A player who was outside when the seal began becomes bound as soon as they enter during it.
    if (id != 0 && !enrolled && inside) { enrolled = true; p.Message(MessageHud.MessageType.Center, T("Du betrittst die versiegelte Domäne.", "You enter the sealed domain.")); JormungandrDiagnostics.Event("ARENA_SEAL_ENROLL", "attack=" + id + " player=" + p.GetPlayerID()); }
  }
  /// <summary>
  /// Measures the horizontal distance from c to point, which can differ from the body position when
  /// a ship is clamped by its rider. Within 0.01 of the center nothing happens. Past max, the body
  /// is moved inward by the excess: at dist 105 with max 100, it moves 5 m. Within 0.6 of max,
  /// outward velocity is cancelled. Returns true only when the body was moved.
  /// </summary>
  static bool ClampBody(Rigidbody body, Vector3 point, Vector3 c, float max) {
    if (body == null) return false;
    Vector3 d = point - c; d.y = 0f; float dist = d.magnitude; if (dist < 0.01f) return false;
    Vector3 outward = d / dist; bool clamped = dist > max;
    if (clamped) body.position -= outward * (dist - max);
    if (!body.isKinematic && dist >= max - 0.6f) { float v = Vector3.Dot(body.linearVelocity, outward); if (v > 0f) body.linearVelocity -= outward * v; }
    return clamped;
  }
  /// <summary>
  /// Skips headless clients and calls ObserveSeal before acting. It only acts while a seal is
  /// active and the local player passes LocalOwner. The method first handles other ships this
  /// client owns, then the local player's ship, then the player's own body.
  /// </summary>
  internal static void EnforceSeal() {
    var player = Player.m_localPlayer;
    if (player == null || player.IsDead() || !Domain(out Vector3 c, out float r, out bool h, out bool aggro) || JormungandrNetworkSession.Headless) return;
    int id = LiveSeal();
    ObserveSeal(player, c, r, id);
    if (id == 0 || !JormungandrRelicNetwork.LocalOwner(player)) return;
    var ship = LocalShip(player);
    // Drops destroyed ships and ships left with nobody aboard.
    sealedShips.RemoveWhere(x => x == null || !x.HasPlayerOnboard());
    foreach (var updater in Ship.Instances) {
      // candidate == null also catches Unity objects that have already been destroyed. The local
      // player's ship is skipped here because it is handled separately below.
      if (!(updater is Ship candidate) || candidate == null || candidate == ship || !candidate.HasPlayerOnboard()) continue;
      var view = candidate.GetComponent<ZNetView>();
      var body = candidate.GetComponent<Rigidbody>();
      if (view == null || !view.IsValid() || !view.IsOwner() || body == null || body.isKinematic) continue;
      // A ship is tracked once it is seen inside, and from then on it is held 4 m within the wall.
      if (Inside(body.position, c, r)) sealedShips.Add(candidate);
      if (sealedShips.Contains(candidate) && ClampBody(body, body.position, c, r - 4f)) JormungandrDiagnostics.Event("ARENA_SEAL_VESSEL", "attack=" + id + " position=" + body.position);
    }
    if (!enrolled || player.InInterior()) return;
    if (ship != null) {
      var view = ship.GetComponent<ZNetView>(); var body = ship.GetComponent<Rigidbody>();
      if (view != null && view.IsValid() && view.IsOwner() && body != null && !body.isKinematic) {
        // The hull is held 4 m inside. The rider's own position is then held 0.75 m inside, so a
        // player standing past the edge on the deck still drags the ship back.
        bool clamped = ClampBody(body, body.position, c, r - 4f);
        Vector3 ring = player.transform.position - c; ring.y = 0f;
        if (!clamped && ring.magnitude > r - 0.75f) clamped = ClampBody(body, player.transform.position, c, r - 0.75f);
        if (clamped) SealBlocked(player, "ship");
        // Once the ship has been moved, or the player is seated, the player's own body is left
        // alone to avoid a second correction.
        if (clamped || player.IsAttached()) return;
      }
    }
    var rb = player.GetComponent<Rigidbody>();
    // A player still attached to a ship but standing outside is detached, so the clamp below can
    // pull their body in.
    if (ship != null && player.IsAttached() && !Inside(player.transform.position, c, r) && StopAttach != null) { try { StopAttach.Invoke(player, null); } catch (Exception) { } }
    if (rb != null && ClampBody(rb, player.transform.position, c, r - 0.75f)) SealBlocked(player, "player");
  }
  /// <summary>
  /// Draws an on-screen banner. It appears when enrolled under a seal, or under aggro when within
  /// 70 m inside to 55 m outside the wall. With r = 200 and the player 150 m from the center,
  /// signed is -50 and the text reads "Storm wall · 50 m". A black copy is drawn 2 px offset first
  /// as a shadow.
  /// </summary>
  internal static void DrawSeal() {
    var player = Player.m_localPlayer;
    if (player == null || player.IsDead() || player.InInterior() || !Domain(out Vector3 c, out float r, out bool h, out bool aggro)) return;
    int id = LiveSeal();
    Vector3 d = player.transform.position - c; d.y = 0f; float signed = d.magnitude - r;
    bool near = signed >= -70f && signed <= 55f;
    if ((id == 0 || !enrolled) && !(aggro && near)) return;
    if (sealStyle == null) sealStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 20, fontStyle = FontStyle.Bold };
    float width = Mathf.Min(JormUiScale.Width - 20f, 700f);
    var r0 = new Rect((JormUiScale.Width - width) * .5f, JormUiScale.Height * .17f, width, 34f);
    string text = id != 0 ? SealName(id) + " · " + T("DOMÄNE VERSIEGELT", "DOMAIN SEALED") : signed < 0f ? T("Sturmwand · ", "Storm wall · ") + Mathf.CeilToInt(-signed) + " m" : T("STURMWAND · ANGRIFFE GESPERRT", "STORM WALL · ATTACKS BLOCKED");
    var old = GUI.color;
    GUI.color = Color.black;
    GUI.Label(new Rect(r0.x + 2f, r0.y + 2f, r0.width, r0.height), text, sealStyle);
    // The text is amber while sealed, red under sea hatred, and cyan otherwise.
    GUI.color = id != 0 ? new Color(1f, .7f, .35f, 1f) : h ? new Color(1f, .42f, .42f, 1f) : new Color(.5f, 1f, 1f, 1f);
    GUI.Label(r0, text, sealStyle);
    GUI.color = old;
  }

  /// <summary>
  /// Returns true only while the serpent is aggressive and the player is within the r + 150 escape
  /// radius.
  /// </summary>
  internal static bool HoldsPlayer(Player p) {
    return p != null && Domain(out Vector3 c, out float r, out bool h, out bool aggro) && aggro && Inside(p.transform.position, c, r + 150f);
  }
  /// <summary>
  /// Rejects hits when the attacker is not a player, the boss's first motion frame is pending, or
  /// remote simulation is unavailable. A replica uses frame geometry when a frame exists, otherwise
  /// the boss's. Every rejection is logged, and the local attacker gets a hint at most every 3 s.
  /// </summary>
  internal static bool AllowHit(JormungandrWorldBoss boss, HitData hit) {
    if (boss == null || hit == null || boss.MotionFirstFramePending || JormungandrNetworkSession.RemoteSimulationUnavailable) return false;
    var attacker = hit.GetAttacker() as Player;
    if (attacker == null) return false;
    var center = boss.CombatArenaCenter; var radius = boss.ArenaRadius;
    if (JormungandrNetworkSession.IsReplica) { var f = JormungandrCoopRuntime.ReplicaFrame; if (f != null) { center = f.ArenaCenter; radius = f.ArenaRadius; } }
    if (Inside(attacker.transform.position, center, radius)) return true;
    JormungandrDiagnostics.Event("ARENA_HIT_REJECT", "player=" + attacker.GetPlayerID() + " position=" + attacker.transform.position + " center=" + center + " radius=" + radius);
    if (attacker == Player.m_localPlayer && Time.unscaledTime >= nextHint) { nextHint = Time.unscaledTime + 3f; attacker.Message(MessageHud.MessageType.Center, T("Der Sturm verschlingt deinen Angriff. Betritt die Domäne!", "The storm consumes your attack. Enter the domain!")); }
    return false;
  }
  internal static void Tick() {
    // A new or missing ZNet instance means a new session, so all cached visuals and seal state are
    // dropped first.
    if (session != ZNet.instance) { Clear(); session = ZNet.instance; }
    if (JormungandrNetworkSession.Headless || ZNet.instance == null || ZNet.instance.IsDedicated()) return;
    var p = Player.m_localPlayer;
    if (p == null || p.IsDead() || !Domain(out Vector3 c, out float r, out bool h, out bool aggro)) { Clear(); return; }
    Vector3 d = p.transform.position - c; d.y = 0f; float dist = d.magnitude;
    int sealId = LiveSeal();
    ObserveSeal(p, c, r, sealId);
    // Beyond r + 600 the wall is torn down, unless a seal still binds the player.
    if (dist > r + 150f + 450f && !enrolled) {
      if (wall != null) DestroyWall();
      band = -1; wasInside = false;
      return;
    }
    // The wall is rebuilt when the center moves more than 1 m, the radius changes by more than
    // 0.1, or hatred flips. If Build fails, wall stays null and Build is retried on the next call.
    if (wall == null || (center - c).sqrMagnitude > 1f || Mathf.Abs(radius - r) > .1f || hate != h) Build(c, r, h);
    if (wall != null) {
      // Only the three curtain children rotate, each at its own speed, and the middle one turns
      // the opposite way.
      for (int i = 0; i < Math.Min(3, wall.transform.childCount); i++) {
        var t = wall.transform.GetChild(i);
        float roll = 0f, spin = Time.unscaledTime, spinSpeed = i == 0 ? .8f : i == 1 ? -1.35f : 2.1f;
        t.localRotation = Quaternion.Euler(roll, spin * spinSpeed, 0f);
      }
      if (sealVisual != null) sealVisual.SetActive(sealId != 0);
      if (openVisual != null) openVisual.SetActive(sealId == 0);
      if (energyMaterial != null && energyMaterial.HasProperty("_Color")) {
        // After a seal change, alpha ramps from 0.7 to 1 over 0.5 s, then flickers by up to 8%.
        float pulse = sealId != 0 ? Mathf.Lerp(.7f, 1f, Mathf.Clamp01((Time.unscaledTime - sealAt) * 2f)) * (.92f + .08f * Mathf.Sin(Time.unscaledTime * 5f)) : 1f;
        energyMaterial.SetColor("_Color", new Color(1f, 1f, 1f, pulse));
      }
    }
    // A player bound by a seal gets no band messages or pushes here, because EnforceSeal holds
    // them in place instead.
    if (sealId != 0 && enrolled) return;
    // Sets the distance band: 0 is more than 22 m inside the wall, 1 is the last 22 m inside, 2 is
    // up to 50 m outside, 3 is up to 150 m outside, and 4 is beyond. With r = 300 and dist = 320,
    // the band is 2.
    int newBand = dist < r - 22f ? 0 : dist < r ? 1 : dist < r + 50f ? 2 : dist < r + 150f ? 3 : 4;
    if (newBand != band) {
      int old = band; band = newBand;
      // wasInside stays set until the band-4 escape message, the far teardown or Clear. Pressure
      // below requires it, so players who never entered are not pulled.
      if (newBand <= 1) wasInside = true;
      string msg = null;
      if (newBand == 0 && (old < 0 || old >= 2)) msg = T("Du betrittst die Domäne der Weltschlange.", "You enter the World Serpent's domain.");
      else if (newBand == 1 && old == 0) msg = T("Vor dir erhebt sich die Sturmwand.", "The storm wall rises ahead.");
      else if (newBand == 2) msg = T("Der Sturm widersetzt sich dir. Angriffe von hier sind wirkungslos.", "The storm resists you. Attacks from here are ineffective.");
      else if (newBand == 3 && aggro) msg = T("Die Weltschlange versucht, dich zurückzuziehen.", "The World Serpent tries to pull you back.");
      else if (newBand == 4 && wasInside) { msg = T("Du hast dich dem Einfluss der Weltschlange entzogen.", "You escaped the World Serpent's influence."); wasInside = false; }
      if (msg != null) p.Message(MessageHud.MessageType.Center, msg);
      JormungandrDiagnostics.Event("ARENA_BAND", "player=" + p.GetPlayerID() + " from=" + old + " to=" + newBand + " distance=" + dist + " radius=" + r);
    }
    // Pressure only applies under aggro, in bands 2 and 3, outside interiors and teleports, and at
    // most every 0.2 s.
    if (!aggro || !wasInside || p.IsDebugFlying() || p.IsTeleporting() || p.InInterior() || newBand < 2 || newBand > 3 || Time.unscaledTime < nextPressure) return;
    nextPressure = Time.unscaledTime + .2f;
    Rigidbody rb = null;
    // Only a controlled ship owned by this client, or an unattached swimmer, is pushed. Passengers
    // and walkers are left alone.
    var vessel = p.GetControlledShip();
    if (vessel != null) {
      var zn = vessel.GetComponent<ZNetView>();
      if (zn != null && zn.IsValid() && zn.IsOwner()) rb = vessel.GetComponent<Rigidbody>();
    } else if (!p.IsAttached() && p.IsSwimming()) rb = p.GetComponent<Rigidbody>();
    if (rb == null || rb.isKinematic || dist < 1f) return;
    Vector3 outward = d / dist;
    float speed = Vector3.Dot(rb.velocity, outward);
    // In band 2, outward speed is opposed by 12%, capped at 0.35 for ships and 0.16 for swimmers.
    // A ship moving outward at 2 m/s gets 0.24.
    if (newBand == 2 && speed > 0f) rb.AddForce(-outward * Mathf.Min(speed * .12f, vessel != null ? .35f : .16f), ForceMode.Acceleration);
    // In band 3, a stronger tug of 55%, capped at 1.5 or 0.65, fires at most once every 12 s and
    // is announced.
    if (newBand == 3 && speed > 0f && Time.unscaledTime >= nextPull) {
      nextPull = Time.unscaledTime + 12f;
      rb.AddForce(-outward * Mathf.Min(speed * .55f, vessel != null ? 1.5f : .65f), ForceMode.Acceleration);
      p.Message(MessageHud.MessageType.Center, T("Jormungandr zerrt an dir!", "Jormungandr pulls at you!"));
      JormungandrDiagnostics.Event("ARENA_PULL", "player=" + p.GetPlayerID() + " distance=" + dist + " boat=" + (vessel != null));
    }
  }
  /// <summary>
  /// Tears down old visuals and records the build parameters before anything can fail. If the
  /// shader is missing, the method returns with no wall.
  /// </summary>
  static void Build(Vector3 c, float r, bool h) {
    DestroyWall(); center = c; radius = r; hate = h;
    var shader = Shader.Find("Sprites/Default");
    if (shader == null) return;
    const int W = 128, H = 64;
    texture = new Texture2D(W, H, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear };
    var px = new Color[W * H];
    // Alpha comes from two Perlin octaves thresholded at 0.24 and faded to zero at the top and
    // bottom rows, giving wispy bands.
    for (int y = 0; y < H; y++) for (int x = 0; x < W; x++) {
      float u = x / (float)W, v = y / (float)H;
      float ridge = Mathf.PerlinNoise(u * 9f, v * 4f) * .68f + Mathf.PerlinNoise(u * 23f + 17f, v * 11f) * .32f;
      float vertical = Mathf.Sin(v * Mathf.PI);
      px[y * W + x] = new Color(1f, 1f, 1f, Mathf.Clamp01((ridge - .24f) * 1.8f) * vertical);
    }
    texture.SetPixels(px); texture.Apply();
    material = new Material(shader) { mainTexture = texture, renderQueue = 3000 };
    wall = new GameObject("Jormungandr_Storm_Domain_Local");
    // The wall is centered at the domain's x and z, 2 m below water level, so the curtains rise
    // out of the sea.
    wall.transform.position = new Vector3(c.x, ZoneSystem.instance.m_waterLevel - 2f, c.z);
    meshes = new Mesh[5];
    // Each layer is a ring of 129 columns by 7 rows. The last column repeats the first angle so
    // the u coordinate keeps rising across the seam. Layer 0 sits exactly at r, while the outer
    // layers sit 19 m further per layer, wobble and flare outward with height.
    for (int layer = 0; layer < 3; layer++) {
      const int steps = 128, rows = 6;
      var v = new Vector3[(steps + 1) * (rows + 1)];
      var uv = new Vector2[v.Length];
      var colors = new Color[v.Length];
      var tri = new int[steps * rows * 6];
      int ti = 0;
      for (int i = 0; i <= steps; i++) {
        for (int j = 0; j <= rows; j++) {
          float angle = Mathf.PI * 2f * i / steps, height = j / (float)rows;
          float drift = Mathf.Sin(angle * 11f + layer * 2f + height * 3f) * 4f + Mathf.Cos(angle * 7f - height * 4f) * 3f;
          float rr = layer == 0 ? r : r + layer * 19f + drift + height * 7f;
          int idx = i * (rows + 1) + j;
          v[idx] = new Vector3(Mathf.Cos(angle) * rr, height * (68f + layer * 11f) + Mathf.Sin(angle * 9f + layer) * height * 7f, Mathf.Sin(angle) * rr);
          // With u = i/8, the texture repeats 16 times around the ring.
          uv[idx] = new Vector2(i / 8f, height);
          Color top = h ? new Color(.65f, .14f, .18f) : new Color(.4f, .69f, .73f);
          // Sine of height makes each curtain most opaque halfway up and transparent at the base
          // and crest.
          top.a = (layer == 0 ? .8f : .53f) * Mathf.Sin(height * Mathf.PI);
          colors[idx] = top;
          if (i < steps && j < rows) {
            // Builds two triangles per grid cell between column i and column i+1.
            tri[ti++] = idx; tri[ti++] = idx + rows + 1; tri[ti++] = idx + 1;
            tri[ti++] = idx + 1; tri[ti++] = idx + rows + 1; tri[ti++] = idx + rows + 2;
          }
        }
      }
      var mesh = new Mesh { name = "Storm curtain " + layer, vertices = v, uv = uv, colors = colors, triangles = tri };
      mesh.RecalculateBounds();
      meshes[layer] = mesh;
      var o = new GameObject("Storm mist " + layer);
      o.transform.SetParent(wall.transform, false);
      o.AddComponent<MeshFilter>().sharedMesh = mesh;
      var rnd = o.AddComponent<MeshRenderer>(); rnd.sharedMaterial = material;
      rnd.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; rnd.receiveShadows = false;
    }
    BuildEnergy(shader, r, h);
    JormungandrDiagnostics.Event("ARENA_VISIBLE", "center=" + c + " inner=" + r + " wall=" + (r + 50f) + " escape=" + (r + 150f) + " hatred=" + h);
  }
  static Vector3 Polar(float r, float angle, float y) { return new Vector3(Mathf.Cos(angle) * r, y, Mathf.Sin(angle) * r); }
  /// <summary>
  /// Builds a quad from a to b, widened by ±side. Its 12 indices contain both windings, so the
  /// stroke shows from either side.
  /// </summary>
  static void AddStroke(List<Vector3> v, List<Color> colors, List<int> indices, Vector3 a, Vector3 b, Vector3 side, Color col) {
    int i = v.Count; v.Add(a - side); v.Add(a + side); v.Add(b + side); v.Add(b - side);
    for (int k = 0; k < 4; k++) colors.Add(col);
    indices.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3, i + 2, i + 1, i, i + 3, i + 2, i });
  }
  /// <summary>
  /// Layer 0 holds the open-domain markers and layer 1 the sealed rune lattice. Layer 1 is always
  /// orange, while layer 0 is red or cyan depending on hatred. Layer 1 needs 256·6·4 + 128·11·4 =
  /// 11,776 vertices, which stays under the 65,535 limit of 16-bit indices.
  /// </summary>
  static void BuildEnergy(Shader shader, float r, bool h) {
    energyMaterial = new Material(shader) { mainTexture = Texture2D.whiteTexture, renderQueue = 3005 };
    for (int layer = 0; layer < 2; layer++) {
      var v = new List<Vector3>(); var colors = new List<Color>(); var indices = new List<int>();
      Color core = layer == 1 ? new Color(1f, .48f, .15f, .96f) : h ? new Color(1f, .21f, .27f, .92f) : new Color(.25f, .94f, 1f, .92f);
      Color glow = new Color(core.r, core.g, core.b, layer == 1 ? .4f : .28f);
      for (int i = 0; i < 256; i++) {
        float a0 = Mathf.PI * 2f * i / 256f, a1 = Mathf.PI * 2f * (i + 1) / 256f;
        Vector3 side = Polar(1f, (a0 + a1) * .5f, 0f);
        AddStroke(v, colors, indices, Polar(r, a0, 3f), Polar(r, a1, 3f), side * 1.35f, core);
        AddStroke(v, colors, indices, Polar(r, a0, 3.2f), Polar(r, a1, 3.2f), side * 4f, glow);
        AddStroke(v, colors, indices, Polar(r, a0, 5f), Polar(r, a1, 5f), Vector3.up * .7f, core);
        if (layer != 0) {
          AddStroke(v, colors, indices, Polar(r, a0, 28f), Polar(r, a1, 28f), Vector3.up * .8f, core);
          AddStroke(v, colors, indices, Polar(r, a0, 58f), Polar(r, a1, 58f), Vector3.up * .65f, core);
          AddStroke(v, colors, indices, Polar(r, a0, 95f), Polar(r, a1, 95f), Vector3.up * .6f, glow);
        }
      }
      {
        int markers = layer == 1 ? 128 : 48;
        for (int marker = 0; marker < markers; marker++) {
          float angle = Mathf.PI * 2f * marker / markers, tangentAngle = angle + Mathf.PI * .5f;
          Vector3 tangent = Polar(1f, tangentAngle, 0f);
          // Sealed bolts all reach 95 m. Open ones step through 32, 40, 48, 56 and 64 m by marker
          // index.
          float height = layer == 1 ? 95f : 32f + marker % 5 * 8f;
          Vector3 prev = Polar(r, angle, 4f);
          for (int step = 1; step <= 7; step++) {
            float y = step / 7f;
            // Each bolt has seven segments jittered sideways. The final point is not offset, so
            // every bolt ends on its vertical line.
            Vector3 next = Polar(r, angle, height * y + 4f) + tangent * (step == 7 ? 0f : Mathf.Sin(marker * 2.7f + step * 4.4f) * (layer == 1 ? 3.5f : 5.5f));
            AddStroke(v, colors, indices, prev, next, tangent * (layer == 1 ? 1.1f : .46f), core);
            prev = next;
          }
          if (layer == 1) {
            // Adds a diamond rune per marker, spanning 20 to 48 m, to the sealed lattice.
            Vector3 a = Polar(r, angle, 20f), b = Polar(r, angle, 34f), c = Polar(r, angle, 48f);
            AddStroke(v, colors, indices, a, b + tangent * 5f, tangent * .8f, core);
            AddStroke(v, colors, indices, b + tangent * 5f, c, tangent * .8f, core);
            AddStroke(v, colors, indices, c, b - tangent * 5f, tangent * .8f, core);
            AddStroke(v, colors, indices, b - tangent * 5f, a, tangent * .8f, core);
          }
        }
      }
      var mesh = new Mesh { name = layer == 1 ? "Sealed rune lattice" : "Domain lightning markers" };
      // The uv array is all zeros because the material samples a white texture, so the vertex
      // colors carry the whole tint.
      mesh.SetVertices(v); mesh.SetColors(colors); mesh.uv = new Vector2[v.Count]; mesh.SetTriangles(indices, 0); mesh.RecalculateBounds();
      meshes[3 + layer] = mesh;
      var lines = new GameObject(mesh.name);
      lines.transform.SetParent(wall.transform, false);
      lines.AddComponent<MeshFilter>().sharedMesh = mesh;
      var rnd = lines.AddComponent<MeshRenderer>(); rnd.sharedMaterial = energyMaterial;
      rnd.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; rnd.receiveShadows = false;
      // Visibility is taken from the current seal at build time. Tick toggles it after that.
      if (layer == 1) { sealVisual = lines; lines.SetActive(seal != 0); }
      else { openVisual = lines; lines.SetActive(seal == 0); }
    }
  }
  /// <summary>
  /// Destroying the root also removes its children. Meshes, materials and the texture are separate
  /// assets, so each is destroyed explicitly.
  /// </summary>
  static void DestroyWall() {
    if (wall != null) UnityEngine.Object.Destroy(wall);
    wall = null; sealVisual = null; openVisual = null;
    if (energyMaterial != null) UnityEngine.Object.Destroy(energyMaterial);
    energyMaterial = null; if (meshes != null) foreach (var m in meshes) if (m != null) UnityEngine.Object.Destroy(m);
    meshes = null;
    if (material != null) UnityEngine.Object.Destroy(material);
    material = null;
    if (texture != null) UnityEngine.Object.Destroy(texture);
    texture = null;
  }
  /// <summary>
  /// Tick calls this on a session change or loss of the domain, returning bands, throttles and seal
  /// enrollment to their initial values.
  /// </summary>
  internal static void Clear() { DestroyWall(); band = -1; wasInside = false; nextHint = nextPull = nextPressure = 0f; seal = 0; enrolled = false; sealPlayer = null; sealedShips.Clear(); nextSealHint = nextBlockLog = 0f; lastInsideAt = -1000f; }
}
}

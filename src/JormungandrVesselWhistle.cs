/*
 * Lets a player bind a whistle item to a serpent vessel and later summon that vessel to nearby
 * open water. Harmony prefixes on the item-use methods send every use of the whistle to Handle.
 * Handle either binds the whistle to a vessel close in view, or starts the Call coroutine using
 * the token stored in the item's custom data. Call finds the vessel's ZDO by prefab and token. If
 * another peer owns that ZDO, Call sends a routed request, and the owner runs ReceiveCall and
 * answers through ReceiveReply. Otherwise Call moves the vessel itself with FindWater and
 * MoveVessel. The pending-request fields and the reply cache are shared static state, reset by
 * RegisterTransport.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.GUI;
using Jotunn.Managers;
using Jotunn.Utils;
using TLMC = Jotunn.Managers.LocalizationManager;

namespace JormungandrWorldSerpent
{
    internal static class JormungandrVesselWhistle
    {
        internal const string Prefab = "Jormungandr_Rufpfeife";
        /// <summary>
        /// Custom-data key that records whether a whistle belongs to a "hate" vessel or a "normal"
        /// one.
        /// </summary>
        private const string Kind = "jorm_vessel_kind147";
        /// <summary>
        /// ZDO flag set on a vessel once a whistle has been handed out for it, so TryGrant grants
        /// at most one per vessel.
        /// </summary>
        private const string Granted = "jorm_vessel_whistle_granted";
        /// <summary>
        /// True while a Call coroutine runs; Handle ignores further whistle uses until its finally
        /// block clears it.
        /// </summary>
        private static bool calling;
        private const string CallRpc = "JormVesselCall448";
        private const string ReplyRpc = "JormVesselReply448";
        /// <summary>
        /// Nonce of the one outstanding remote call request, or null; pendingOwner and pendingUntil
        /// hold the peer it was sent to and its unscaled-time deadline.
        /// </summary>
        private static string pendingCall;
        private static long pendingOwner;
        private static float pendingUntil;
        private const float BindRange = 5f;

        /// <summary>
        /// Clears the pending request and the reply cache before registering, so state from a
        /// previous session cannot match replies or replay results in the new one.
        /// </summary>
        internal static void RegisterTransport(ZRoutedRpc transport)
        {
            pendingCall = null;
            recentCalls.Clear();
            transport.Register<string>(CallRpc, ReceiveCall);
            transport.Register<string>(ReplyRpc, ReceiveReply);
        }

        /// <summary>
        /// A reply is accepted only from the peer the request went to, before the deadline, and
        /// only if the text before the first '|' equals the pending nonce. Clearing pendingCall is
        /// what ends the waiting loop in Call.
        /// </summary>
        private static void ReceiveReply(long sender, string payload)
        {
            if (sender != pendingOwner || pendingCall == null
                || Time.unscaledTime > pendingUntil || string.IsNullOrEmpty(payload)) return;
            int separator = payload.IndexOf('|');
            if (separator < 0 || payload.Substring(0, separator) != pendingCall) return;
            pendingCall = null;
            if (Player.m_localPlayer != null) Tell(Player.m_localPlayer, payload.Substring(separator + 1));
        }

        private static void ReceiveCall(long sender, string payload)
        {
            // Payload is "nonce|token|kind". Sender 0 and payloads over 160 characters are dropped
            // before any parsing.
            if (sender == 0 || string.IsNullOrEmpty(payload) || payload.Length > 160) return;
            string[] parts = payload.Split('|');
            Guid nonce;
            // Both the nonce and the token must parse as 32-digit "N" format GUIDs, and the kind
            // must be exactly "hate" or "normal".
            if (parts.Length != 3 || !Guid.TryParseExact(parts[0], "N", out nonce)
                || !Guid.TryParseExact(parts[1], "N", out nonce) || (parts[2] != "hate" && parts[2] != "normal"))
                return;
            // A repeated nonce is not run again: the cached result is sent back only if the same
            // peer asks, and any other peer gets no reply.
            if (recentCalls.TryGetValue(parts[0], out var previous))
            {
                if (previous.sender == sender)
                    ZRoutedRpc.instance?.InvokeRoutedRPC(sender, ReplyRpc, parts[0] + "|" + previous.result);
                return;
            }
            var expired = new List<string>();
            // Cache entries older than 60 seconds are removed first. If 128 are still live, the
            // request is dropped without a reply.
            foreach (var entry in recentCalls) if (Time.unscaledTime - entry.Value.time > 60f) expired.Add(entry.Key);
            foreach (string key in expired) recentCalls.Remove(key);
            if (recentCalls.Count >= 128) return;
            Player requester = null;
            // The requester is the player whose ZDO is owned by the sending peer, alive and not in
            // an interior; the vessel is placed relative to that player.
            foreach (Player player in Player.GetAllPlayers())
            {
                ZNetView playerView = player != null ? player.GetComponent<ZNetView>() : null;
                if (playerView != null && playerView.IsValid() && playerView.GetZDO().GetOwner() == sender
                    && player.GetHealth() > 0f && !player.InInterior())
                { requester = player; break; }
            }
            // Default answer, kept when no requester is found or no locally owned vessel of the
            // right kind carries the token.
            string result = "Dein Schlangenboot ist gerade nicht verfügbar.";
            if (requester != null) foreach (Ship ship in Ship.Instances)
            {
                // Only vessels of the requested kind that this peer owns and that carry the
                // matching token qualify. The loop stops at the first one, so at most one vessel
                // is checked for occupancy and moved.
                if (ship == null || !ship.TryGetComponent<JormungandrSerpentVessel>(out var serpent)
                    || serpent.IsHateVessel != (parts[2] == "hate")) continue;
                ZNetView view = ship.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || !view.IsOwner()
                    || view.GetZDO().GetString("jorm_ragnarok_token", "") != parts[1]) continue;
                if (Occupied(ship)) { result = "Dein Schlangenboot ist gerade besetzt."; break; }
                if (!requester.IsAttached() && FindWater(requester, ship, out var point)
                    && JormungandrArena.VesselRecallAllowed(ship.transform.position, point))
                {
                    MoveVessel(view.GetZDO(), view, point);
                    result = "Dein Schlangenboot ist deinem Ruf gefolgt.";
                    JormungandrDiagnostics.Event("VESSEL_WHISTLE_CALL", "ownerRpc=true existingVessel=true");
                }
                break;
            }
            // Every outcome is cached, failures included, so a retry with the same nonce gets the
            // same answer rather than a second move.
            recentCalls[parts[0]] = (sender, result, Time.unscaledTime);
            ZRoutedRpc.instance?.InvokeRoutedRPC(sender, ReplyRpc, parts[0] + "|" + result);
        }

        /// <summary>
        /// A ship counts as occupied if anyone is on board, if its serpent component reports a
        /// taken seat, or if any player is steering it. A null ship is treated as free.
        /// </summary>
        private static bool Occupied(Ship ship)
        {
            if (ship == null) return false;
            if (ship.HasPlayerOnboard() || ship.GetComponent<JormungandrSerpentVessel>()?.HasSeatOccupancy == true)
                return true;
            foreach (Player candidate in Player.GetAllPlayers())
                if (candidate != null && candidate.GetControlledShip() == ship) return true;
            return false;
        }

        /// <summary>
        /// The heading keeps only its horizontal part, so a tilted vessel lands level. For example,
        /// a bow pointing almost straight up projects to under 0.001 squared length and falls back
        /// to world forward.
        /// </summary>
        private static void MoveVessel(ZDO data, ZNetView live, Vector3 point)
        {
            Vector3 forward = Vector3.ProjectOnPlane(
                (live != null ? live.transform.rotation : data.GetRotation()) * Vector3.forward, Vector3.up);
            if (forward.sqrMagnitude < 0.001f) forward = Vector3.forward;
            Quaternion rotation = Quaternion.LookRotation(forward, Vector3.up);
            // For a loaded vessel the transform and rigidbody are both set and its velocities
            // zeroed, so physics does not carry leftover motion to the new spot. The ZDO is always
            // updated, which also covers vessels that are not loaded.
            if (live != null)
            {
                live.transform.SetPositionAndRotation(point, rotation);
                Rigidbody body = live.GetComponent<Rigidbody>();
                if (body != null)
                {
                    body.position = point; body.rotation = rotation;
                    body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero;
                }
            }
            data.SetPosition(point); data.SetRotation(rotation);
        }

        internal static void Install(Harmony harmony)
        {
            // Every declared UseItem on Player and Humanoid that takes an ItemData is patched.
            // Overloads returning bool get UseBool, void ones get UseVoid, and any other return
            // type is left alone.
            foreach (Type sourceType in new[] { typeof(Player), typeof(Humanoid) })
            {
                foreach (MethodInfo method in sourceType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (method.Name != "UseItem" || !Array.Exists(method.GetParameters(), p => p.ParameterType == typeof(ItemDrop.ItemData))) continue;
                    string prefix = method.ReturnType == typeof(bool) ? "UseBool" : method.ReturnType == typeof(void) ? "UseVoid" : null;
                    if (prefix != null) harmony.Patch(method, new HarmonyMethod(typeof(JormungandrVesselWhistle), prefix));
                }
            }
        }

        internal static void Register()
        {
            // A stack size of 1 keeps every whistle a separate item with its own token and kind in
            // custom data.
            var itemConfig = JormungandrWorldForge.Craftable("Rufpfeife der Weltschlange",
                "Schau ein Schlangenboot aus der Nähe an und benutze die Pfeife, um es zu binden. Ohne Boot im Visier ruft sie das gebundene Boot.",
                3, 2, "BoneFragments", 4, 1);
            itemConfig.StackSize = 1;
            var item = new CustomItem(Prefab, "TankardAnniversary", itemConfig);
            // Creation stops with an exception when the cloned model has no ItemDrop, because
            // every line below writes to it.
            if (item.ItemDrop == null) throw new InvalidOperationException("Rufpfeifen-Modell fehlt");
            item.ItemDrop.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            item.ItemDrop.m_itemData.m_shared.m_useDurability = false;
            item.ItemDrop.m_itemData.m_shared.m_weight = .4f;
            ItemManager.Instance.AddItem(item);
            JormungandrWorldForge.ApplyModelIcon(item.ItemDrop);
        }

        internal static void Bind(ZNetView view, Player player)
        {
            // Binding requires the caller to own the vessel's network view; TryGrant then checks
            // the remaining conditions.
            if (view == null || player == null || !view.IsValid() || !view.IsOwner()) return;
            TryGrant(view, player);
        }

        internal static void TryGrant(ZNetView view, Player player)
        {
            // Hands out a whistle already bound to the vessel. This needs a token on the vessel,
            // no earlier grant, the player within 18 m (compared as squared distance, 324), and
            // room in the inventory.
            if (!LocalWorld() || player == null || view == null || !view.IsValid() || !view.IsOwner()) return;
            var data = view.GetZDO();
            string token = data.GetString("jorm_ragnarok_token", "");
            if (string.IsNullOrEmpty(token) || data.GetBool(Granted, false)) return;
            if ((player.transform.position - view.transform.position).sqrMagnitude > 18f * 18f) return;
            Inventory inventory = player.GetInventory();
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Prefab) : null;
            // AddItem is looked up by reflection and is null if that overload is not found; in
            // that case nothing is granted.
            if (prefab == null || inventory == null || !inventory.CanAddItem(prefab, 1) || AddItem == null) return;
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab; item.m_stack = 1;
            item.m_customData = new Dictionary<string, string>
            {
                ["jorm_ragnarok_token"] = token,
                [Kind] = view.gameObject.name.StartsWith("Jormungandr_HassSchlangenboot", StringComparison.Ordinal) ? "hate" : "normal"
            };
            object ok = AddItem.Invoke(inventory, new object[] { item });
            // The Granted flag is set only when AddItem reports success, so a failed add can be
            // retried later.
            if (ok is bool granted && granted) { data.Set(Granted, true); Tell(player, "Die Rufpfeife liegt in deinem Inventar."); JormungandrDiagnostics.Event("VESSEL_WHISTLE_GRANTED", "existingVessel=true"); }
        }

        /// <summary>
        /// Static field initializers run before any method of this class, so AddItem is ready even
        /// though TryGrant uses it and it appears further down.
        /// </summary>
        private static readonly MethodInfo AddItem = AccessTools.Method(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData) });

        private static bool UseBool(Humanoid __instance, object[] __args, ref bool __result)
        {
            // When Handle took the whistle, the original UseItem is skipped and reports false to
            // its caller.
            if (!Handle(__instance, __args)) return true;
            __result = false; return false;
        }

        private static readonly System.Reflection.MethodInfo InventoryChanged = typeof(Inventory).GetMethod("Changed", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance, null, Type.EmptyTypes, null);
        private static readonly Dictionary<string, (long sender, string result, float time)> recentCalls = new Dictionary<string, (long sender, string result, float time)>();
        /// <summary>
        /// Returning false from a Harmony prefix skips the original, so a handled whistle never
        /// reaches the void UseItem.
        /// </summary>
        private static bool UseVoid(Humanoid __instance, object[] __args) { return !Handle(__instance, __args); }

        /// <summary>
        /// Returns true as soon as any argument is the whistle, which suppresses the original use
        /// in every case. This includes uses by other humanoids and uses made while a call is
        /// running, which do nothing at all.
        /// </summary>
        private static bool Handle(Humanoid humanoid, object[] args)
        {
            foreach (object arg in args)
            {
                if (!(arg is ItemDrop.ItemData item) || item.m_dropPrefab == null || item.m_dropPrefab.name != Prefab) continue;
                if (humanoid != Player.m_localPlayer || !LocalWorld() || calling || Plugin.Instance == null) return true;
                Player actor = Player.m_localPlayer;
                // A vessel close in view takes priority and rebinds the whistle. Only when none is
                // found does a token already on the whistle trigger a call.
                JormungandrSerpentVessel target = GetBindingTarget(actor, args);
                if (target != null) BindItem(actor, item, target.GetComponent<ZNetView>());
                else if (item.m_customData != null && item.m_customData.TryGetValue("jorm_ragnarok_token", out string token))
                {
                    JormungandrAudio.PlayerSound("vessel_whistle", actor.transform.position, 1f);
                    Plugin.Instance.StartCoroutine(Call(actor, token, item.m_customData.TryGetValue(Kind, out string kind) && kind == "hate"));
                }
                else Tell(actor, "Diese Rufpfeife ist an kein Schlangenboot gebunden.");
                return true;
            }
            return false;
        }

        /// <summary>
        /// GameObject arguments are checked first and accepted within 5 m of the eye. Otherwise a
        /// ray from the screen center decides.
        /// </summary>
        private static JormungandrSerpentVessel GetBindingTarget(Player player, object[] args)
        {
            Vector3 eye = player.GetEyePoint();
            foreach (object arg in args)
            {
                if (arg is GameObject candidate && candidate != null)
                {
                    var found = candidate.GetComponentInParent<JormungandrSerpentVessel>();
                    if (found != null && (candidate.transform.position - eye).sqrMagnitude <= 5f * 5f) return found;
                }
            }
            Camera camera = Camera.main;
            if (camera == null) return null;
            Ray ray = camera.ViewportPointToRay(new Vector3(.5f, .5f));
            // The ray reaches 5 m past the distance between camera and eye, so a camera set behind
            // the player still covers 5 m beyond the eye.
            RaycastHit[] hits = Physics.RaycastAll(ray, 5f + Vector3.Distance(ray.origin, eye),
                ~0, QueryTriggerInteraction.Ignore);
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            // Hits are sorted nearest first and the player's own colliders are skipped. The first
            // other hit decides alone: beyond 5 m of the eye gives null, otherwise its vessel,
            // which is null if it is not a serpent vessel.
            foreach (RaycastHit hit in hits)
            {
                if (hit.collider.GetComponentInParent<Player>() == player) continue;
                if ((hit.point - eye).sqrMagnitude > 5f * 5f) return null;
                return hit.collider.GetComponentInParent<JormungandrSerpentVessel>();
            }
            return null;
        }

        private static void BindItem(Player player, ItemDrop.ItemData item, ZNetView view)
        {
            // The item must still be in the player's inventory, so a whistle that was dropped or
            // moved away in the meantime is not rewritten.
            if (view == null || !view.IsValid() || !player.GetInventory().GetAllItems().Contains(item))
            { Tell(player, "Dieses Schlangenboot kann gerade nicht gebunden werden."); return; }
            var data = view.GetZDO();
            string token = data.GetString("jorm_ragnarok_token", "");
            // A vessel without a token gets a fresh GUID, but only from its owner, so two peers
            // cannot write different tokens for the same vessel.
            if (string.IsNullOrEmpty(token))
            {
                if (!view.IsOwner())
                {
                    Tell(player, "Dieses Schlangenboot kann gerade nicht gebunden werden.");
                    return;
                }
                token = Guid.NewGuid().ToString("N");
                data.Set("jorm_ragnarok_token", token);
            }
            if (view.IsOwner()) data.Set(Granted, true);
            JormungandrDiagnostics.Trace(JormungandrDiagnostics.CaptureOption.VesselTransactions, "DIAG_WHISTLE_BIND", "player=" + player.GetPlayerID() + " transferable=true netOwner=" + data.GetOwner());
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            item.m_customData["jorm_ragnarok_token"] = token;
            item.m_customData[Kind] = view.gameObject.name.StartsWith("Jormungandr_HassSchlangenboot", StringComparison.Ordinal) ? "hate" : "normal";
            // Changed is called by reflection after the custom data is edited in place, so the
            // inventory runs its change handling; it is skipped if the method was not found.
            InventoryChanged?.Invoke(player.GetInventory(), null);
            Tell(player, "Die Rufpfeife ist an dieses Schlangenboot gebunden.");
            JormungandrDiagnostics.Event("VESSEL_WHISTLE_BIND", "manual=true");
        }

        private static IEnumerator Call(Player player, string token, bool hatred)
        {
            calling = true; ZNet world = ZNet.instance;
            try
            {
                // Free water is checked before scanning anything, so a call from a spot without
                // water ends at once.
                if (!FindWater(player, null, out _)) { Tell(player, "Hier ist kein freier Wasserplatz für dein Schlangenboot."); yield break; }
                // No owner lease is taken while—or after—locating a possibly remote
                // vessel. Ownership moves only once, immediately before its authored move.
                var candidates = new List<ZDO>(); int cursor = 0; ZDO match = null; bool complete;
                // The ZDO search runs in batches, one batch per frame. Each round first checks
                // that the world and the local player are still the same ones the coroutine began
                // with.
                do
                {
                    if (ZNet.instance != world || Player.m_localPlayer != player || ZDOMan.instance == null) yield break;
                    complete = ZDOMan.instance.GetAllZDOsWithPrefabIterative(hatred ? "Jormungandr_HassSchlangenboot" : "Jormungandr_Schlangenboot", candidates, ref cursor);
                    foreach (ZDO candidate in candidates)
                    {
                        if (candidate.GetString("jorm_ragnarok_token", "") != token) continue;
                        // Range, live/detached, attachment and landing are checked synchronously
                        // immediately before this authored move.
                        match = candidate; break;
                    }
                    candidates.Clear();
                    if (match == null && !complete) yield return null;
                } while (match == null && !complete);
                if (match == null) { Tell(player, "Dein Schlangenboot ist in dieser Welt nicht verfügbar."); yield break; }
                var view = ZNetScene.instance?.FindInstance(match);
                var ship = view != null ? view.GetComponent<Ship>() : null;
                if (Occupied(ship)) { Tell(player, "Dein Schlangenboot ist gerade besetzt."); yield break; }
                // The vessel is passed to FindWater so its own hull does not block a landing spot
                // next to where it already lies.
                if (player.IsAttached() || !FindWater(player, ship, out var point)) { Tell(player, "Hier ist kein freier Wasserplatz für dein Schlangenboot."); yield break; }
                long sender = ZDOMan.GetSessionID();
                if (!JormungandrArena.VesselRecallAllowed(match.GetPosition(), point)) { Tell(player, "Die Domäne ist versiegelt!"); yield break; }
                if (match.HasOwner() && match.GetOwner() != sender)
                {
                    // Only one remote request can be open at a time. A second call while one is
                    // live ends silently, without a message.
                    if (ZRoutedRpc.instance == null || pendingCall != null && Time.unscaledTime < pendingUntil) yield break;
                    pendingCall = Guid.NewGuid().ToString("N"); pendingOwner = match.GetOwner();
                    pendingUntil = Time.unscaledTime + 6f;
                    ZRoutedRpc.instance.InvokeRoutedRPC(pendingOwner, CallRpc,
                        pendingCall + "|" + token + "|" + (hatred ? "hate" : "normal"));
                    string request = pendingCall;
                    while (pendingCall == request && Time.unscaledTime < pendingUntil && ZNet.instance == world) yield return null;
                    if (pendingCall == request) { pendingCall = null; if (ZNet.instance == world && Player.m_localPlayer == player) Tell(player, "Dein Schlangenboot ist gerade nicht verfügbar."); }
                    yield break;
                }
                // A loaded view not owned locally is not moved, even when the ZDO owner check
                // above passed.
                if (view != null && !view.IsOwner()) { Tell(player, "Dein Schlangenboot ist gerade nicht verfügbar."); yield break; }
                match.SetOwner(sender); MoveVessel(match, view, point);
                Tell(player, "Dein Schlangenboot ist deinem Ruf gefolgt.");
                JormungandrDiagnostics.Event("VESSEL_WHISTLE_CALL", "existingVessel=true loaded=" + (view != null));
            }
            finally { calling = false; }
        }

        /// <summary>
        /// Searches rings at 12, 18, 24, 30, 36 and 42 m in front of the player, with 12 headings
        /// on each ring. Slots map to sides 0, 1, −1, 2, −2 … 5, −5, 6, giving 0°, ±30° … ±150° and
        /// finally 180°, so spots straight ahead are tried first.
        /// </summary>
        private static bool FindWater(Player player, Ship callingShip, out Vector3 point)
        {
            point = Vector3.zero;
            if (ZoneSystem.instance == null || player == null) return false;
            Vector3 center = player.transform.position;
            Vector3 forward = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up).normalized;
            if (forward.sqrMagnitude < .01f) forward = Vector3.forward;
            float water = ZoneSystem.instance.m_waterLevel;
            for (int distance = 12; distance <= 42; distance += 6)
                for (int slot = 0; slot < 12; slot++)
                {
                    int side = slot == 0 ? 0 : ((slot + 1) / 2) * (slot % 2 == 0 ? -1 : 1);
                    Vector3 proposed = center + Quaternion.AngleAxis(side * 30f, Vector3.up) * forward * distance;
                    proposed.y = water;
                    WaterVolume volume = null;
                    float level = Floating.GetWaterLevel(proposed, ref volume);
                    // A spot needs a water volume with a finite level, and ground at least 3 m
                    // below the water level.
                    if (volume == null || float.IsNaN(level) || float.IsInfinity(level) || ZoneSystem.instance.GetGroundHeight(proposed) >= water - 3f) continue;
                    bool open = true;
                    // Eight probes on an 8 m circle must each find ground at least 2 m below
                    // water, so the hull has open water all around.
                    for (int ring = 0; ring < 8; ring++)
                    {
                        Vector3 q = proposed + Quaternion.AngleAxis(ring * 45f, Vector3.up) * Vector3.forward * 8f;
                        if (ZoneSystem.instance.GetGroundHeight(q) >= water - 2f) { open = false; break; }
                    }
                    if (!open) continue;
                    // No other ship may lie within 19 m horizontally; the ship being called is
                    // exempt.
                    foreach (Ship ship in Ship.Instances)
                        if (ship != null && ship != callingShip && Vector3.ProjectOnPlane(ship.transform.position - proposed, Vector3.up).sqrMagnitude < 19f * 19f)
                        { open = false; break; }
                    if (!open) continue;
                    // The vessel is set 0.65 m above the local water surface, not above the global
                    // water level.
                    point = new Vector3(proposed.x, level + .65f, proposed.z);
                    return true;
                }
            return false;
        }

        private static bool LocalWorld()
        {
            return JormungandrNetworkSession.CanParticipate;
        }

        /// <summary>
        /// Every result message is traced first and then localized before it is shown at screen
        /// center.
        /// </summary>
        private static void Tell(Player player, string text)
        {
            JormungandrDiagnostics.Trace(JormungandrDiagnostics.CaptureOption.VesselTransactions, "DIAG_WHISTLE_RESULT", "player=" + player.GetPlayerID() + " message=" + text);
            player.Message(MessageHud.MessageType.Center, JormungandrLocalization.L(text));
        }
    }
}

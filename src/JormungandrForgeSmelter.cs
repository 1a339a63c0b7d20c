/*
 * Runs a networked smelting station whose state lives in one pipe-delimited string on the
 * station's ZDO. A local player's action only writes a journal entry into the player's custom
 * data. Tick then drives that entry through the request, authorize, applying and applied stages.
 * The station's ZDO owner validates each stage in ReceiveRequest, reserves the station and commits
 * timer or count changes. Each finished token is stored as a receipt, so a retried or replayed
 * request gets the same answer. The client changes its inventory only after the owner has armed
 * the reservation. A reply or a receipt found in the ZDO closes the journal, while a mismatch
 * leaves it open and blocked.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using ItemDataLib = global::ItemDrop.ItemData;
using Jotunn.Managers;
using UnityEngine;

namespace JormungandrWorldSerpent
{
    internal sealed class JormungandrForgeSmelter : MonoBehaviour, Hoverable, Interactable
    {
        internal const string Ore = "Jormungandr_Schlangenerz";
        internal const string Metal = "Jormungandr_Schlangenmetall";
        private const string FinishKey = "jorm_smelting_finish";
        /// <summary>
        /// OutputKey, FinishKey and CountKey are read only when StateKey is empty. Every Write
        /// stores the combined StateKey payload instead.
        /// </summary>
        private const string OutputKey = "jorm_smelting_output146";
        private const string CountKey = "jorm_smelting_count159";
        private const string StateKey = "jorm_forge_tx449";
        private const string RequestRpc = "JormForgeRequest449";
        private const string ReplyRpc = "JormForgeReply449";
        internal const int MaximumBatch = 10;
        /// <summary>
        /// An unarmed reservation lapses 30 seconds of network time after it is made. The value is
        /// kept in ticks so it can be added to Now directly.
        /// </summary>
        private static readonly long ReservationTicks = TimeSpan.FromSeconds(30).Ticks;
        /// <summary>
        /// Nearby compares squared distances, so the effective limit is 144 squared units.
        /// </summary>
        private const float UseDistance = 12f;
        /// <summary>
        /// Record keeps only the newest 128 receipts, and Read rejects a payload holding more than
        /// that.
        /// </summary>
        private const int ReceiptLimit = 128;
        /// <summary>
        /// Throttle time for Tick, in unscaled seconds. Setting it to 0 makes the next Tick run at
        /// once.
        /// </summary>
        private static float nextTick;
        /// <summary>
        /// Key of the last Blocked report, so the same token and reason is traced and shown only
        /// once in a row.
        /// </summary>
        private static string lastBlocked = "";
        /// <summary>
        /// Weak table keyed by view, so Finish re-parses the payload only when the raw string
        /// changes and entries go away with their views.
        /// </summary>
        private static readonly ConditionalWeakTable<ZNetView, FinishCache> FinishValues = new ConditionalWeakTable<ZNetView, FinishCache>();
        private sealed class FinishCache
        {
            public string Raw;
            public long Value;
        }

        /// <summary>
        /// May be null if the lookup fails. ApplyInventory checks it before invoking.
        /// </summary>
        private static readonly MethodInfo AddPrefab = AccessTools.Method(typeof(Inventory), "AddItem", new[] { typeof(GameObject), typeof(int) });
        /// <summary>
        /// Parsed station state. A non-empty Token means PlayerId holds a reservation for Op
        /// covering Grant units, while Finish, Output and Count describe the batch in the station.
        /// </summary>
        private sealed class State
        {
            public long Finish;
            public string Output = Metal;
            public int Count;
            public string Token = "";
            public long PlayerId;
            public string Op = "";
            public int Grant;
            /// <summary>
            /// Comma-separated tokens, where a leading "!" marks a denied outcome.
            /// </summary>
            public string Receipts = "";
            /// <summary>
            /// Set at authorization, and ReservedUntil is 0 while set, so an armed reservation
            /// never expires.
            /// </summary>
            public bool Armed;
            public long ReservedUntil;
            public bool Busy => Token.Length != 0;

            /// <summary>
            /// Linear scan that returns "done", "denied" or "" when the token is unknown.
            /// </summary>
            public string Receipt(string token)
            {
                foreach (string part in Receipts.Split(','))
                {
                    if (part == token) return "done";
                    if (part == "!" + token) return "denied";
                }
                return "";
            }

            public void Record(string token, bool denied)
            {
                if (Receipt(token).Length != 0) return;
                // Appends the entry, drops empty parts and keeps the last 128 by reversing, taking
                // and reversing again. With 128 stored, the oldest receipt falls out. A token that
                // already has a receipt is left unchanged, so each token keeps its first outcome.
                Receipts = string.Join(",", (Receipts + "," + (denied ? "!" : "") + token).Split(',').Where(x => x.Length != 0).Reverse().Take(ReceiptLimit).Reverse());
            }

            /// <summary>
            /// Clears only the reservation fields. Finish, Output and Count stay as the caller set
            /// them.
            /// </summary>
            public void Complete(string token, bool denied = false)
            {
                Record(token, denied);
                Token = Op = "";
                PlayerId = 0;
                Grant = 0;
                Armed = false;
                ReservedUntil = 0;
            }

            /// <summary>
            /// Only an unarmed reservation whose deadline has passed counts as expired.
            /// </summary>
            public bool Expired(long now) => Busy && !Armed && ReservedUntil <= now;

            /// <summary>
            /// Eleven fields with version "2" first, formatted with invariant culture, in the index
            /// order that Read expects as p[0] to p[10].
            /// </summary>
            public string Encode() => string.Join("|", new[] { "2", Finish.ToString(System.Globalization.CultureInfo.InvariantCulture), Output, Count.ToString(System.Globalization.CultureInfo.InvariantCulture), Token, PlayerId.ToString(System.Globalization.CultureInfo.InvariantCulture), Op, Grant.ToString(System.Globalization.CultureInfo.InvariantCulture), Receipts, Armed ? "1" : "0", ReservedUntil.ToString(System.Globalization.CultureInfo.InvariantCulture) });
        }

        /// <summary>
        /// Looked up on the parent on every access, not cached.
        /// </summary>
        private ZNetView View => GetComponentInParent<ZNetView>();
        /// <summary>
        /// Network time in ticks, the same units stored in Finish and ReservedUntil.
        /// </summary>
        private static long Now => ZNet.instance.GetTime().Ticks;
        private static bool Valid(ZNetView view) => view && view.IsValid();
        private static string Id(ZNetView view) => view.GetZDO().m_uid.ToString();
        /// <summary>
        /// Includes the world UID, so a pending journal in the player's custom data belongs to one
        /// world.
        /// </summary>
        private static string JournalKey => "jorm_forge_pending449_" + ZNet.instance.GetWorldUID();

        private static bool KnownOutput(string output) => output == Metal || output == "Jormungandr_Sturmhorn";
        private static bool KnownOp(string op) => op == "insert" || op == "secret" || op == "collect";

        /// <summary>
        /// Returns null for an invalid view or for any payload that breaks a rule below. Callers
        /// treat null as unavailable and do nothing.
        /// </summary>
        private static State Read(ZNetView view)
        {
            if (!Valid(view)) return null;
            var z = view.GetZDO();
            string payload = z.GetString(StateKey, "");
            if (payload.Length == 0)
            {
                string legacyOutput = z.GetString(OutputKey, Metal);
                long legacyFinish = z.GetLong(FinishKey, 0);
                if (!KnownOutput(legacyOutput) || legacyFinish < 0) return null;
                // Builds state from the separate keys. A Finish of 0 means empty with count 0,
                // Sturmhorn always counts 1, and metal is clamped to 1..10.
                return new State { Finish = legacyFinish, Output = legacyOutput, Count = legacyFinish == 0 ? 0 : legacyOutput == "Jormungandr_Sturmhorn" ? 1 : Math.Max(1, Math.Min(MaximumBatch, z.GetInt(CountKey, 1))) };
            }
            // Size bound checked before splitting.
            if (payload.Length > 8192) return null;
            string[] p = payload.Split('|');
            // Version "1" has 9 fields and no Armed or ReservedUntil, so armed is taken as equal
            // to busy and until stays 0.
            bool legacy = p.Length == 9 && p[0] == "1"; if (!legacy && (p.Length != 11 || p[0] != "2")) return null;
            // Finish and Count must be both zero (empty) or both non-zero (a batch is present).
            if (!long.TryParse(p[1], out var finish) || finish < 0 || !KnownOutput(p[2]) || !int.TryParse(p[3], out var count) || count < 0 || count > MaximumBatch || (finish == 0) != (count == 0)) return null;
            if (!long.TryParse(p[5], out var player) || !int.TryParse(p[7], out var grant) || grant < 0 || grant > MaximumBatch) return null;
            bool busy = p[4].Length != 0, armed = legacy ? busy : p[9] == "1"; long until = 0;
            if (!legacy && ((p[9] != "0" && p[9] != "1") || !long.TryParse(p[10], out until) || until < 0)) return null;
            // A busy state needs an "N"-format GUID token, a known op and a positive grant.
            // Collect needs a batch with grant at most count, while insert and secret need an
            // empty station. Secret has grant 1, and armed holds exactly when until is 0. An idle
            // state must have every reservation field cleared.
            if (busy ? (!Guid.TryParseExact(p[4], "N", out _) || !KnownOp(p[6]) || grant == 0 || (p[6] == "collect" ? finish == 0 || grant > count : finish != 0) || (p[6] == "secret" && grant != 1) || (armed ? until != 0 : until == 0)) : (p[6].Length != 0 || player != 0 || grant != 0 || armed || until != 0)) return null;
            if (p[2] == "Jormungandr_Sturmhorn" && count > 1) return null;
            var receipts = p[8].Length == 0 ? Array.Empty<string>() : p[8].Split(',');
            // Each receipt must be a GUID with an optional "!" prefix, unique when the prefix is
            // ignored, and different from the active token.
            if (receipts.Length > ReceiptLimit || receipts.Any(x => !Guid.TryParseExact(x.StartsWith("!") ? x.Substring(1) : x, "N", out _)) || receipts.Select(x => x.TrimStart('!')).Distinct().Count() != receipts.Length || (busy && receipts.Any(x => x.TrimStart('!') == p[4]))) return null;
            return new State { Finish = finish, Output = p[2], Count = count, Token = p[4], PlayerId = player, Op = p[6], Grant = grant, Receipts = p[8], Armed = armed, ReservedUntil = until };
        }

        private static void Write(ZNetView view, State state) => view.GetZDO().Set(StateKey, state.Encode());

        /// <summary>
        /// Payloads without StateKey are parsed on every call, while StateKey payloads are cached
        /// by raw string. Null state yields 0.
        /// </summary>
        internal static long Finish(ZNetView view)
        {
            if (!Valid(view)) return 0;
            string payload = view.GetZDO().GetString(StateKey, "");
            if (payload.Length == 0) return Read(view)?.Finish ?? 0;
            var cache = FinishValues.GetValue(view, _ => new FinishCache());
            if (cache.Raw != payload)
            {
                cache.Value = Read(view)?.Finish ?? 0;
                cache.Raw = payload;
            }
            return cache.Value;
        }
        internal static bool SecretVisual(ZNetView view) => Read(view)?.Output == "Jormungandr_Sturmhorn";
        public string GetHoverName() => "Kohlebecken";
        public float GetHoverOffset() => 0;
        /// <summary>
        /// Checks in order: unavailable, busy with an active reservation, empty, ready to collect,
        /// then countdown. For example, 12.3 s left shows as 13 s through Ceiling.
        /// </summary>
        public string GetHoverText()
        {
            var state = Read(View);
            if (state == null || ZNet.instance == null) return "Kohlebecken\nNicht verfügbar";
            if (state.Busy && !state.Expired(Now)) return "Kohlebecken\nTransaktion wird verarbeitet";
            if (state.Finish == 0) return "Kohlebecken\n[E] Bis zu 10 Schlangenerz einlegen";
            if (state.Finish <= Now) return "Kohlebecken\n[E] " + (state.Output == Metal ? state.Count + " Schlangenmetall abholen" : "Abholen");
            return "Kohlebecken\nSchmilzt: " + Math.Ceiling(TimeSpan.FromTicks(state.Finish - Now).TotalSeconds) + " s";
        }

        private static void Trace(string action, string reason, ZNetView view, long player, int count = 0) => JormungandrDiagnostics.Trace(JormungandrDiagnostics.CaptureOption.ForgeTransactions, "DIAG_FORGE", "player=" + player + " action=" + action + " result=" + reason + " count=" + count + " valid=" + Valid(view) + " localOwner=" + (Valid(view) && view.IsOwner()) + " finish=" + Finish(view), false);
        /// <summary>
        /// Sums stack sizes of items whose drop prefab name matches, across all slots.
        /// </summary>
        private static int Count(Inventory inventory, string prefab) => inventory.GetAllItems().Where(item => item.m_dropPrefab && item.m_dropPrefab.name == prefab).Sum(item => item.m_stack);
        private static void Tell(Player player, string text) => player.Message(MessageHud.MessageType.Center, JormungandrLocalization.L(text));

        /// <summary>
        /// Acts only on a tap by the local player. While smelting runs it returns false. An empty
        /// station starts insert and a finished one starts collect. An expired reservation is
        /// treated as free, and the owner clears it when the next request arrives.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || !(user is Player player) || player != Player.m_localPlayer || !Valid(View) || ZNet.instance == null) return false;
            var state = Read(View);
            if (state == null) return false;
            if (state.Busy && !state.Expired(Now)) { Tell(player, "Kohlebecken: Transaktion läuft."); return true; }
            if (state.Finish > Now) return false;
            return Begin(player, View, state.Finish == 0 ? "insert" : "collect");
        }

        /// <summary>
        /// Claims only the Tiefenschuppe item, returning true even if nothing starts. Secret begins
        /// only on an empty station and only if the item is still in the player's inventory.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDataLib item)
        {
            if (item?.m_dropPrefab == null || item.m_dropPrefab.name != "Jormungandr_Tiefenschuppe") return false;
            if (!(user is Player player) || player != Player.m_localPlayer || player.GetHealth() <= 0 || !Valid(View) || ZNet.instance == null) return true;
            var state = Read(View);
            if (state != null && (!state.Busy || state.Expired(Now)) && state.Finish == 0 && player.GetInventory().GetAllItems().Contains(item))
                Begin(player, View, "secret");
            return true;
        }

        /// <summary>
        /// Writes the journal entry and nothing else, and Tick sends it. The format is
        /// id|token|op|grant|stage|amount, starting at "request" with amount 0. An insert grant is
        /// the ore count capped at 10, so 23 ore gives 10 and 0 ore returns false. Any open journal
        /// blocks a new transaction.
        /// </summary>
        private static bool Begin(Player player, ZNetView view, string op)
        {
            if (!JormungandrNetworkSession.CanParticipate || ZRoutedRpc.instance == null || player.GetHealth() <= 0) return false;
            if (player.m_customData.ContainsKey(JournalKey)) { Tell(player, "Kohlebecken: Vorherige Transaktion noch offen."); return true; }
            int grant = op == "insert" ? Math.Min(MaximumBatch, Count(player.GetInventory(), Ore)) : 1;
            if (grant <= 0) return false;
            player.m_customData[JournalKey] = string.Join("|", Id(view), Guid.NewGuid().ToString("N"), op, grant, "request", 0);
            nextTick = 0;
            return true;
        }

        internal static void RegisterTransport(ZRoutedRpc rpc) { rpc.Register<string>(RequestRpc, ReceiveRequest); rpc.Register<string>(ReplyRpc, ReceiveReply); nextTick = 0; lastBlocked = ""; }
        /// <summary>
        /// Scans every CraftingStation for the two station names and a ZDO uid equal to id. The
        /// cost grows with the number of stations.
        /// </summary>
        private static ZNetView FindView(string id)
        {
            foreach (var station in UnityEngine.Object.FindObjectsOfType<CraftingStation>())
            {
                if (!station) continue;
                string name = station.name;
                if (name != "Jormungandr_Weltenschmiede_Rebuilt" && name != "Jormungandr_Weltenschmiede_Rebuilt(Clone)") continue;
                var view = station.GetComponent<ZNetView>();
                if (Valid(view) && Id(view) == id) return view;
            }
            return null;
        }
        /// <summary>
        /// Maps a peer id to a player through the owner of that player's ZDO. Returns null if no
        /// match exists.
        /// </summary>
        private static Player Caller(long sender)
        {
            if (Player.m_localPlayer && Peer(Player.m_localPlayer) == sender) return Player.m_localPlayer;
            foreach (var other in Player.GetAllPlayers()) if (other && Peer(other) == sender) return other;
            return null;
        }
        private static long Peer(Player player) { var view = player ? player.GetComponent<ZNetView>() : null; return Valid(view) ? view.GetZDO().GetOwner() : 0; }
        private static bool Nearby(Player player, ZNetView view) => player.GetHealth() > 0 && (player.transform.position - view.transform.position).sqrMagnitude <= UseDistance * UseDistance;
        private static void Reply(long peer, string id, string token, string result, ZNetView view)
        {
            string payload = string.Join("|", id, token, result);
            // When the requester is the local player, the reply is delivered directly with the
            // station owner as sender, so the owner check in ReceiveReply passes.
            if (Player.m_localPlayer && Peer(Player.m_localPlayer) == peer) ReceiveReply(view.GetZDO().GetOwner(), payload);
            else ZRoutedRpc.instance?.InvokeRoutedRPC(peer, ReplyRpc, payload);
        }

        /// <summary>
        /// Runs on the station owner. The payload has the journal's six-field shape, and amount may
        /// be non-zero only at the applied stage.
        /// </summary>
        private static void ReceiveRequest(long sender, string payload)
        {
            if (sender == 0 || string.IsNullOrEmpty(payload) || payload.Length > 250 || ZNet.instance == null) return;
            string[] p = payload.Split('|');
            if (p.Length != 6 || !Guid.TryParseExact(p[1], "N", out _) || !KnownOp(p[2]) || !int.TryParse(p[3], out var grant) || grant < 1 || grant > MaximumBatch || !int.TryParse(p[5], out var amount) || amount < 0 || amount > MaximumBatch || (p[4] != "request" && p[4] != "authorize" && p[4] != "applied") || (p[4] != "applied" && amount != 0)) return;
            var view = FindView(p[0]);
            if (!Valid(view) || !view.IsOwner()) return;
            var player = Caller(sender);
            if (!player) return;
            long id = player.GetPlayerID();
            var state = Read(view);
            if (state == null) return;
            // Clears a lapsed reservation as denied before handling anything. Its holder then
            // finds a denied receipt and closes its journal.
            if (state.Expired(Now))
            {
                string expired = state.Token;
                long expiredPlayer = state.PlayerId;
                state.Complete(expired, true);
                Write(view, state);
                Trace("reservation", "expired_before_authorization token=" + expired, view, expiredPlayer, 0);
            }
            string receipt = state.Receipt(p[1]);
            // A token that is already decided gets its stored answer again, which makes retries
            // harmless.
            if (receipt.Length != 0) { Reply(sender, p[0], p[1], receipt, view); return; }
            if (p[4] == "request")
            {
                // A repeated request for the caller's own reservation is ignored, since Tick moves
                // the journal on to authorize.
                if (state.Busy && state.Token == p[1] && state.PlayerId == id) return;
                bool eligible = !state.Busy && Nearby(player, view) && (p[2] == "collect" ? state.Finish != 0 && state.Finish <= Now : state.Finish == 0);
                // A denial is stored as a receipt so the client can resolve from the ZDO even if
                // the reply is lost. It is not stored when the token equals the one currently
                // reserved.
                if (!eligible) { if (state.Token != p[1]) { state.Record(p[1], true); Write(view, state); Trace(p[2], "denied token=" + p[1], view, id); Reply(sender, p[0], p[1], "denied", view); } return; }
                // The owner sets the grant itself. Collect takes the whole Count and secret takes
                // 1, so the client's number is used only for insert, within 1..10.
                state.Token = p[1]; state.PlayerId = id; state.Op = p[2]; state.Grant = p[2] == "collect" ? state.Count : p[2] == "secret" ? 1 : grant; state.Armed = false; state.ReservedUntil = Now + ReservationTicks;
                Write(view, state);
                Trace(state.Op, "reserved token=" + state.Token, view, id, state.Grant);
            }
            else
            {
                // Authorize and applied must match the reservation's token, holder and op, and
                // anything else is ignored.
                if (!state.Busy || state.Token != p[1] || state.PlayerId != id || state.Op != p[2]) return;
                if (p[4] == "authorize")
                {
                    if (state.Armed) return;
                    // Leaving range before authorization releases the reservation as denied.
                    if (!Nearby(player, view)) { state.Complete(p[1], true); Write(view, state); Trace(p[2], "denied_before_authorization token=" + p[1], view, id); Reply(sender, p[0], p[1], "denied", view); return; }
                    // Arming clears the deadline so the reservation survives while the client
                    // changes its inventory.
                    state.Armed = true; state.ReservedUntil = 0; Write(view, state);
                    Trace(state.Op, "authorized token=" + state.Token, view, id, state.Grant);
                }
                else
                {
                    // An applied message before arming, or with an amount above the grant, is
                    // ignored.
                    if (!state.Armed || amount > state.Grant) return;
                    if (amount > 0)
                    {
                        // Collect subtracts the amount, and the station resets when Count reaches
                        // 0. With a count of 7 and 4 collected, 3 remain and the station stays
                        // collectable. Insert or secret starts a batch of that amount lasting 20 s
                        // or 60 s. An amount of 0 leaves the batch untouched but still completes
                        // as done.
                        if (state.Op == "collect") { state.Count -= amount; if (state.Count == 0) { state.Finish = 0; state.Output = Metal; } }
                        else { state.Output = state.Op == "secret" ? "Jormungandr_Sturmhorn" : Metal; state.Count = amount; state.Finish = Now + TimeSpan.FromSeconds(state.Op == "secret" ? 60 : 20).Ticks; }
                    }
                    string op = state.Op;
                    state.Complete(p[1]);
                    Write(view, state);
                    Trace(op, (amount > 0 ? "committed" : "no_inventory_delta") + " token=" + p[1], view, id, amount);
                    Reply(sender, p[0], p[1], "done", view);
                }
            }
        }

        /// <summary>
        /// Runs on the client. The reply must match the journal's station and token and come from
        /// the station's current owner. The outcome is then taken from the ZDO receipt, not from
        /// the reply text.
        /// </summary>
        private static void ReceiveReply(long sender, string payload)
        {
            var player = Player.m_localPlayer;
            if (!player || ZNet.instance == null || string.IsNullOrEmpty(payload) || !player.m_customData.TryGetValue(JournalKey, out string pending)) return;
            string[] r = payload.Split('|'), q = pending.Split('|');
            if (r.Length != 3 || q.Length != 6 || r[0] != q[0] || r[1] != q[1] || !Guid.TryParseExact(q[1], "N", out _) || !KnownOp(q[2])) return;
            var view = FindView(r[0]);
            if (!Valid(view) || view.GetZDO().GetOwner() != sender) return;
            var state = Read(view);
            if (state != null) TryResolve(player, view, q, state);
        }

        private static void Blocked(Player player, ZNetView view, string token, string reason)
        {
            string key = token + ":" + reason;
            if (lastBlocked == key) return;
            lastBlocked = key;
            Trace("recovery", reason + " token=" + token, view, player.GetPlayerID());
            Tell(player, "Kohlebecken: Transaktion unklar. Nicht erneut ausführen.");
        }

        /// <summary>
        /// Returns false while the token has no receipt. Denied fits only the request or authorize
        /// stages, and done fits only applied. Any other pairing keeps the journal open and reports
        /// a conflict, but still returns true as handled.
        /// </summary>
        private static bool TryResolve(Player player, ZNetView view, string[] pending, State state)
        {
            string receipt = state.Receipt(pending[1]);
            if (receipt.Length == 0) return false;
            bool expectedReceipt = (receipt == "denied" && (pending[4] == "request" || pending[4] == "authorize")) || (receipt == "done" && pending[4] == "applied");
            if (!expectedReceipt) { Blocked(player, view, pending[1], "receipt_journal_conflict"); return true; }
            player.m_customData.Remove(JournalKey);
            lastBlocked = "";
            Trace(pending[2], "journal_closed_" + receipt + " token=" + pending[1], view, player.GetPlayerID());
            if (receipt == "denied") Tell(player, "Kohlebecken: Nicht verfügbar oder bereits belegt.");
            return true;
        }

        /// <summary>
        /// Runs at most every 0.5 s. Each call checks for a receipt, advances the journal stage and
        /// resends the current stage to the owner.
        /// </summary>
        internal static void Tick()
        {
            var player = Player.m_localPlayer;
            if (!player || !JormungandrNetworkSession.CanParticipate || ZRoutedRpc.instance == null || Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + 0.5f;
            if (!player.m_customData.TryGetValue(JournalKey, out string pending)) return;
            string[] p = pending.Split('|');
            if (p.Length != 6 || !Guid.TryParseExact(p[1], "N", out _) || !KnownOp(p[2]) || !int.TryParse(p[3], out var grant) || grant < 1 || grant > MaximumBatch || !int.TryParse(p[5], out var amount) || amount < 0 || amount > MaximumBatch || (p[4] != "applied" && amount != 0)) return;
            var view = FindView(p[0]);
            if (!Valid(view)) return;
            var state = Read(view);
            if (state == null) { Blocked(player, view, p[1], "invalid_station_state"); return; }
            if (TryResolve(player, view, p, state))
                return;
            // A journal still at "applying" means an inventory change began but its result was
            // never stored. It stays blocked and is not resent.
            if (p[4] == "applying") { Blocked(player, view, p[1], "interrupted_inventory_delta"); return; }
            bool owns = state.Busy && state.Token == p[1] && state.PlayerId == player.GetPlayerID() && state.Op == p[2];
            // Moves to authorize only after the owner's state shows this player's reservation.
            if (p[4] == "request" && owns) { p[4] = "authorize"; player.m_customData[JournalKey] = string.Join("|", p); }
            if (p[4] == "authorize" && owns && state.Armed)
            {
                // The journal is marked applying before the inventory change and applied with the
                // measured delta after it, so an interruption leaves the applying marker behind.
                p[4] = "applying"; player.m_customData[JournalKey] = string.Join("|", p);
                // Out of range gives a delta of 0, which is still reported so the owner completes
                // the token.
                bool nearby = Nearby(player, view); int delta = nearby ? ApplyInventory(player, state) : 0;
                if (nearby && delta == 0) Tell(player, state.Op == "collect" ? "Kohlebecken: Kein Platz im Inventar oder Ausgabe nicht verfügbar." : "Kohlebecken: Kein passendes Material verfügbar.");
                p[4] = "applied"; p[5] = delta.ToString(System.Globalization.CultureInfo.InvariantCulture);
                player.m_customData[JournalKey] = string.Join("|", p);
                Trace(state.Op, "inventory_delta token=" + p[1], view, player.GetPlayerID(), delta);
            }
            if (p[4] == "applied" && (!owns || !state.Armed)) { Blocked(player, view, p[1], "applied_waiting_for_authorized_state"); return; }
            if (p[4] != "request" && p[4] != "authorize" && p[4] != "applied") return;
            // Waits while the station ZDO has no owner.
            if (view.GetZDO().GetOwner() == 0) return;
            string payload = string.Join("|", p);
            if (view.IsOwner()) ReceiveRequest(Peer(player), payload);
            else ZRoutedRpc.instance.InvokeRoutedRPC(view.GetZDO().GetOwner(), RequestRpc, payload);
        }

        /// <summary>
        /// Measures the result by counting the prefab before and after, clamped to 0..Grant, so the
        /// reported amount matches the real change. Collect adds the largest amount that fits, so a
        /// grant of 5 with room for 3 adds 3. Insert and secret remove items across stacks until
        /// the grant is used up.
        /// </summary>
        private static int ApplyInventory(Player player, State state)
        {
            var inventory = player.GetInventory(); var collect = state.Op == "collect";
            string prefab = collect ? state.Output : state.Op == "secret" ? "Jormungandr_Tiefenschuppe" : Ore;
            int before = Count(inventory, prefab);
            try
            {
                if (collect)
                {
                    var prefabObject = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefab) : null;
                    if (prefabObject && AddPrefab != null)
                    {
                        int delta = state.Grant; while (delta > 0 && !inventory.CanAddItem(prefabObject, delta)) delta--;
                        if (delta > 0) AddPrefab.Invoke(inventory, new object[] { prefabObject, delta });
                    }
                }
                else
                {
                    int remaining = state.Grant;
                    foreach (var item in inventory.GetAllItems().Where(i => i.m_dropPrefab && i.m_dropPrefab.name == prefab).ToArray())
                    {
                        int delta = Math.Min(remaining, item.m_stack);
                        if (delta > 0 && inventory.RemoveItem(item, delta)) remaining -= delta;
                        if (remaining <= 0) break;
                    }
                }
            }
            catch (Exception error) { Debug.LogWarning("[JRM Forge] inventory transaction: " + error); }
            int after = Count(inventory, prefab);
            return Math.Max(0, Math.Min(state.Grant, collect ? after - before : before - after));
        }
    }
}

/*
 * Runs the peaceful feeding loop on the serpent's head for the local player and for co-op players
 * seen remotely. Tick handles seating, prompts and the throw; the throw leaves a pending fish and
 * player that Catch later settles or CancelThrow clears. Remote players are tracked by
 * TrackCoopSeats and checked by RemoteReady; their throws arrive through RemoteRequest. Per-player
 * fish counts and wall-clock cooldowns go through Encode, Extract and Restore as one comma-joined
 * segment appended to a larger save string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace JormungandrWorldSerpent
{
    // Lets a player sit on the head in peaceful mode and, after a wait, feed fish;
    // twenty fish earn nine scales, followed by a one-hour cooldown.
    internal sealed class JormungandrFeeding
    {
        /// <summary>
        /// Private members are reached by reflection, and each use is null-conditional, so a
        /// missing member turns that step into a no-op instead of throwing.
        /// </summary>
        private static readonly FieldInfo Emote = AccessTools.Field(typeof(Player), "m_emoteState");
        private static readonly MethodInfo AddPrefab = AccessTools.Method(typeof(Inventory), "AddItem", new[] { typeof(GameObject), typeof(int) });
        private static readonly MethodInfo StopEmote = AccessTools.Method(typeof(Player), "StopEmote", Type.EmptyTypes);
        /// <summary>
        /// Minimum gap on the now clock between two caught fish; nextFish is one field, so the gap
        /// is shared by every feeder.
        /// </summary>
        private const double FishInterval = 20;
        /// <summary>
        /// Time on the now clock a player must stay seated before feeding; the seat event logs it
        /// as secondsToFeeding.
        /// </summary>
        private const double SeatWait = 240;
        private const int RequiredFish = 20;
        private const int Reward = 9;
        private const string SaveKey = "~FISH=";
        private readonly JormungandrWorldBoss boss;
        private readonly JormungandrHeadRaven huginn;
        private readonly JormungandrHeadRaven munin;
        private Player sittingPlayer;
        private ItemDrop.ItemData pendingFish;
        private Player pendingPlayer;
        /// <summary>
        /// First now value at which each remote player was seen seated; an entry is removed once
        /// that player stops sitting, so the wait starts over.
        /// </summary>
        private readonly Dictionary<long, double> remoteSeatStarted = new Dictionary<long, double>();
        private readonly Dictionary<long, int> eaten = new Dictionary<long, int>();
        /// <summary>
        /// Cooldown ends in DateTime.UtcNow ticks, a wall clock separate from the now clock used
        /// for seating and fish spacing.
        /// </summary>
        private readonly Dictionary<long, long> cooldownUntil = new Dictionary<long, long>();
        private double nextFish;
        private double sittingSince;

        internal Player RequestingPlayer { get { return pendingPlayer; } }

        internal JormungandrFeeding(JormungandrWorldBoss boss)
        {
            this.boss = boss;
            GameObject huginnRoot = new GameObject("Huginn auf dem Stirnhorn");
            huginnRoot.transform.SetParent(boss.transform, false);
            huginn = huginnRoot.AddComponent<JormungandrHeadRaven>();
            huginn.Initialize(boss, false);
            GameObject muninRoot = new GameObject("Munin auf dem linken Stirnhorn");
            muninRoot.transform.SetParent(boss.transform, false);
            munin = muninRoot.AddComponent<JormungandrHeadRaven>();
            munin.Initialize(boss, true);
        }

        internal bool IsSittingOnHead(Player player)
        {
            // For a remote player, sitting counts only once RemoteReady holds, so the seat wait,
            // cooldown and fish gap are all part of this answer.
            if (player != null && player != Player.m_localPlayer) { return RemoteReady(player, JormungandrCombatClock.Now); }
            if (player == null || sittingPlayer != player || !InSeatEmote(player)) { return false; }
            return boss.RiderDebug?.HasHeadSupport(player) == true;
        }

        private static bool InSeatEmote(Player player)
        {
            if (!player.InEmote()) { return false; }
            // m_emoteState is read as a string; if the field was not found or holds no string,
            // emote is null and the check fails.
            string emote = Emote?.GetValue(player) as string;
            return emote == "sit" || emote == "rest";
        }

        internal void Tick(double now, bool peaceful, Func<bool> startSwallow)
        {
            // Remote seat times are refreshed first so the pending remote request below is judged
            // on this frame's data.
            TrackCoopSeats(now);
            if (pendingPlayer != null && pendingPlayer != Player.m_localPlayer)
            {
                // A fish requested by a remote player is dropped as soon as peace ends or that
                // player is no longer ready; the local player gets no prompt meanwhile.
                if (!peaceful || boss.Aggro || !RemoteReady(pendingPlayer, now)) { CancelThrow(); }
                Prompt = null;
                return;
            }
            Prompt = null;
            Player localPlayer = Player.m_localPlayer;
            bool hostSeat = peaceful && !boss.Aggro && localPlayer != null && localPlayer.GetHealth() > 0;
            if (huginn != null) { huginn.SetPeaceful(hostSeat); }
            if (munin != null) { munin.SetPeaceful(hostSeat); }
            // Losing peace, death or head support ends the seat, stops a sit or rest emote and
            // discards any throw.
            if (!hostSeat || boss.RiderDebug?.HasHeadSupport(localPlayer) != true)
            {
                if (sittingPlayer != null && InSeatEmote(sittingPlayer)) { StopEmote?.Invoke(sittingPlayer, null); }
                boss.RiderDebug?.EndFixedHeadSeat(sittingPlayer);
                sittingPlayer = null; CancelThrow(); return;
            }
            if (sittingPlayer != null && !InSeatEmote(localPlayer))
            {
                // For 0.75 after sitting down a missing emote is tolerated, since the sit emote
                // may not yet report as active.
                if (now - sittingSince < 0.75) { return; }
                boss.RiderDebug?.EndFixedHeadSeat(sittingPlayer);
                sittingPlayer = null;
                CancelThrow();
            }
            // While the debug menu is open, shortcuts are blocked or Huginn is hovered, nothing
            // below reads E.
            if (JormungandrCombatDebugMenu.IsOpen || !LocalShortcutGuard.CanUseShortcuts() || huginn.IsHoveredBy(localPlayer)) { return; }
            if (sittingPlayer == null)
            {
                // The seat point comes from the head deck at -2.8; seatOut is the axis used for
                // the height test below.
                if (!boss.TryHeadDeck(-2.8f, out Vector3 seatPoint, out Vector3 seatOut, out Vector3 seatTangent)) { return; }
                Vector3 seatOffset = localPlayer.transform.position - seatPoint;
                // The player must be within 1.6 along seatOut and within 2.4 across it (5.76 is
                // 2.4 squared); for example, an offset of 2 across fails because 4 is under 5.76
                // but 2 is too far? No: 4 is under 5.76, so it passes, while 2.5 across gives 6.25
                // and fails.
                if (Mathf.Abs(Vector3.Dot(seatOffset, seatOut)) > 1.6f || Vector3.ProjectOnPlane(seatOffset, seatOut).sqrMagnitude > 5.76f) { return; }
                Prompt = "[E] Auf Jörmungandrs Kopf hinsetzen";
                if (!Input.GetKeyDown(KeyCode.E)) { return; }
                // The seat is taken only if both the sit emote and the fixed head seat start; if
                // the seat fails the emote keeps running but sittingPlayer stays null.
                if (!localPlayer.StartEmote("sit", false)) { return; }
                if (boss.RiderDebug?.BeginFixedHeadSeat(localPlayer, seatPoint) != true) { return; }
                sittingPlayer = localPlayer;
                sittingSince = now;
                Prompt = null;
                JormungandrDiagnostics.Event("PEACE_HEAD_SEAT", "secondsToFeeding=" + SeatWait);
                return;
            }
            if (!ReadyToFeed(localPlayer, now)) { return; }
            long id = localPlayer.GetPlayerID();
            eaten.TryGetValue(id, out int amount);
            Inventory inventory = localPlayer.GetInventory();
            if (inventory == null) { return; }
            // With 20 fish counted but the reward not yet handed out, for instance because Grant
            // found a full inventory, E retries Grant instead of feeding again.
            if (amount == RequiredFish)
            {
                Prompt = "[E] Schuppen annehmen";
                if (Input.GetKeyDown(KeyCode.E) && Grant(inventory, id, now)) { Plugin.Instance?.SaveResourceProgress(boss); }
                return;
            }
            if (Pending || now < nextFish) { return; }
            Prompt = "[E] Füttern";
            if (!Input.GetKeyDown(KeyCode.E)) { return; }
            ItemDrop.ItemData fish = null;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                // The first inventory item of type Fish, or one whose drop prefab is FishRaw, is
                // chosen.
                if (item == null || (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Fish && item.m_dropPrefab?.name != "FishRaw")) { continue; }
                fish = item;
                break;
            }
            if (fish == null) { return; }
            // A replica does not start the swallow itself; it records the throw and asks the host
            // through RequestFeed, while the host needs startSwallow to succeed before anything is
            // marked pending.
            bool started = JormungandrNetworkSession.IsReplica || startSwallow();
            if (!JormungandrNetworkSession.IsReplica && !started) { return; }
            pendingPlayer = localPlayer;
            pendingFish = fish;
            if (JormungandrNetworkSession.IsReplica) { JormungandrCoopRuntime.RequestFeed(fish.m_dropPrefab.name); }
            Prompt = null;
            JormungandrAudio.PlayerSound("feed_throw", localPlayer.transform.position, 1f, 1f);
            JormungandrDiagnostics.Event("PEACE_FEED_THROW", "started=true");
        }

        internal void TrackCoopSeats(double now)
        {
            // Only the side with RemoteController tracks other players' seats.
            if (!JormungandrNetworkSession.RemoteController) { return; }
            HashSet<long> active = new HashSet<long>();
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null || player == Player.m_localPlayer) { continue; }
                long id = player.GetPlayerID();
                if (player.GetHealth() <= 0f || boss.Aggro || !JormungandrCoopRuntime.RemoteTags(player, out string emote)) { continue; }
                // Remote emote tags are matched by suffix, and a remote player may also use relax,
                // which the local check does not accept.
                if (!emote.EndsWith("sit", StringComparison.Ordinal) && !emote.EndsWith("rest", StringComparison.Ordinal) && !emote.EndsWith("relax", StringComparison.Ordinal)) { continue; }
                if (boss.RiderDebug?.HasHeadSupport(player) != true) { continue; }
                active.Add(id);
                if (!remoteSeatStarted.ContainsKey(id)) { remoteSeatStarted[id] = now; }
            }
            // Stale ids are collected first because a dictionary cannot be changed while its keys
            // are enumerated.
            List<long> stale = new List<long>();
            foreach (long id in remoteSeatStarted.Keys)
            {
                if (!active.Contains(id)) { stale.Add(id); }
            }
            foreach (long id in stale) { remoteSeatStarted.Remove(id); }
        }

        internal bool RemoteRequest(Player player, string prefab, double now)
        {
            // The host accepts a remote throw only while the boss is roaming and no throw is
            // already pending.
            if (player == null || player == Player.m_localPlayer || Pending || boss.Aggro || boss.Combat?.State != JormCombatState.Roaming) { return false; }
            if (!RemoteReady(player, now)) { return false; }
            ItemDrop item = ZNetScene.instance?.GetPrefab(prefab)?.GetComponent<ItemDrop>();
            if (item == null || (item.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Fish && prefab != "FishRaw")) { return false; }
            // The fish is a clone of the prefab's item data, since the real item lives in the
            // remote player's inventory and is removed there by consumeFish.
            pendingFish = item.m_itemData.Clone();
            pendingFish.m_dropPrefab = item.gameObject;
            pendingPlayer = player;
            return true;
        }

        private bool RemoteReady(Player player, double now)
        {
            long id = player.GetPlayerID();
            if (!remoteSeatStarted.TryGetValue(id, out double since) || now - since < SeatWait) { return false; }
            if (cooldownUntil.TryGetValue(id, out long until) && DateTime.UtcNow.Ticks < until) { return false; }
            return now >= nextFish && boss.RiderDebug?.HasHeadSupport(player) == true;
        }

        internal void RestoreCoop(string value)
        {
            // Restore clears the seat and the pending throw; they are saved here and put back
            // afterwards so a co-op sync replaces only counts and cooldowns.
            Player player = sittingPlayer;
            double started = sittingSince;
            ItemDrop.ItemData fish = pendingFish;
            Player requester = pendingPlayer;
            Restore(value);
            sittingPlayer = player; sittingSince = started; pendingFish = fish; pendingPlayer = requester;
        }

        internal bool ConsumeCoopFish(string prefab)
        {
            Player player = Player.m_localPlayer;
            if (player == null) { return false; }
            Inventory inventory = player.GetInventory();
            ItemDrop.ItemData item = pendingFish;
            // The remembered pending fish is used if it still matches the prefab and is in the
            // inventory; otherwise the first item with that prefab name is used.
            if (item == null || item.m_dropPrefab?.name != prefab || !inventory.GetAllItems().Contains(item))
            {
                item = inventory.GetAllItems().Find(candidate => candidate?.m_dropPrefab?.name == prefab);
            }
            bool removed = item != null && inventory.RemoveItem(item, 1);
            // The pending throw is cleared whether or not an item was removed.
            CancelThrow();
            return removed;
        }

        internal static void GiveCoopScales(int count)
        {
            Player player = Player.m_localPlayer;
            GameObject prefab = ZNetScene.instance?.GetPrefab("Jormungandr_Schuppe");
            // Any count other than Reward is ignored.
            if (player == null || prefab == null || count != Reward) { return; }
            Inventory inventory = player.GetInventory();
            if (inventory.CanAddItem(prefab, count) && AddPrefab?.Invoke(inventory, new object[] { prefab, count }) is bool added && added) { return; }
            // When the inventory cannot take the scales, they are spawned one unit above the
            // player as a single stack.
            UnityEngine.Object.Instantiate(prefab, player.transform.position + Vector3.up, Quaternion.identity).GetComponent<ItemDrop>().SetStack(count);
        }

        internal GameObject PendingFishPrefab { get { return pendingFish?.m_dropPrefab; } }

        internal bool Pending { get { return pendingPlayer != null; } }

        internal void CancelThrow()
        {
            pendingFish = null;
            pendingPlayer = null;
        }

        internal bool Catch(double now)
        {
            Player player = pendingPlayer; ItemDrop.ItemData fish = pendingFish;
            // The pending state is cleared before any check, so each throw is settled at most once
            // even when Catch fails.
            CancelThrow();
            if (player == null || player.GetHealth() <= 0f || boss.Aggro || !IsSittingOnHead(player) || !ReadyToFeed(player, now)) { return false; }
            Inventory inventory = player.GetInventory();
            if (player == Player.m_localPlayer)
            {
                if (inventory == null || fish == null || !inventory.GetAllItems().Contains(fish) || !inventory.RemoveItem(fish, 1)) { return false; }
            } else if (fish == null || !JormungandrCoopRuntime.SendPlayerEffect(player, "consumeFish", fish.m_dropPrefab.name)) { return false; }
            long id = player.GetPlayerID();
            eaten.TryGetValue(id, out int amount);
            // nextFish is set from this catch, so a second fish is accepted no earlier than now
            // plus 20.
            nextFish = now + FishInterval;
            amount++;
            eaten[id] = amount;
            JormungandrAudio.Emit("feed_catch", boss.Point(0f), 1f, 1f);
            JormungandrDiagnostics.Event("PEACE_FEED_FISH", "eaten=" + amount + "/" + RequiredFish + " caught=true");
            if (amount == RequiredFish)
            {
                // For the local player Grant may fail on a full inventory; the count then stays at
                // 20 and Tick keeps offering the reward.
                if (player == Player.m_localPlayer) { Grant(inventory, id, now); }
                else
                {
                    // The remote branch resets the count and starts the one-hour cooldown here,
                    // without knowing whether the scales fit, because the remote client handles
                    // delivery in GiveCoopScales.
                    eaten.Remove(id);
                    cooldownUntil[id] = DateTime.UtcNow.AddMinutes(60).Ticks;
                    JormungandrCoopRuntime.SendPlayerEffect(player, "feedingScales", Reward.ToString(CultureInfo.InvariantCulture));
                }
            }
            Plugin.Instance?.SaveResourceProgress(boss);
            return true;
        }

        internal string Prompt { get; private set; }

        internal bool ReadyToFeed(Player player, double now)
        {
            if (player == null) { return false; }
            if (player != Player.m_localPlayer)
            {
                return RemoteReady(player, now);
            }
            if (sittingPlayer != player) { return false; }
            long id = player.GetPlayerID();
            // The local player waits SeatWait from sittingSince, and an unexpired cooldown blocks
            // feeding even after the wait.
            if (cooldownUntil.TryGetValue(id, out long expires) && DateTime.UtcNow.Ticks < expires) { return false; }
            return now - sittingSince >= SeatWait;
        }

        private bool Grant(Inventory inventory, long playerId, double now)
        {
            GameObject scale = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Jormungandr_Schuppe") : null;
            // The count and cooldown change only after AddItem reports success, so a failed grant
            // can be retried.
            if (scale == null || !inventory.CanAddItem(scale, Reward) || !(AddPrefab?.Invoke(inventory, new object[] { scale, Reward }) is bool added && added)) { Prompt = "Inventar voll oder Schuppen noch nicht verfügbar"; return false; }
            eaten.Remove(playerId);
            cooldownUntil[playerId] = DateTime.UtcNow.AddMinutes(60).Ticks;
            sittingPlayer?.Message(MessageHud.MessageType.Center, JormungandrLocalization.L("Jörmungandr nimmt deine Gaben dankend an · 9 Schuppen"));
            // Resetting sittingSince makes the seat wait start over after a reward.
            sittingSince = now;
            JormungandrDiagnostics.Event("PEACE_FEED_REWARD", "scales=" + Reward + " destination=inventory");
            return true;
        }

        internal string Encode()
        {
            // Count entries are written as id:amount, and cooldowns as id:0:ticks; the 0 in the
            // middle separates the two kinds when the save is read back.
            List<string> parts = new List<string>(eaten.Count + cooldownUntil.Count);
            foreach (KeyValuePair<long, int> pair in eaten) { parts.Add(pair.Key.ToString(CultureInfo.InvariantCulture) + ":" + pair.Value.ToString(CultureInfo.InvariantCulture)); }
            long now = DateTime.UtcNow.Ticks;
            foreach (KeyValuePair<long, long> pair in cooldownUntil)
            {
                if (pair.Value > now) { parts.Add(pair.Key.ToString(CultureInfo.InvariantCulture) + ":0:" + pair.Value.ToString(CultureInfo.InvariantCulture)); }
            }
            // With nothing to save an empty string is returned, so no SaveKey segment is written.
            return parts.Count == 0 ? "" : SaveKey + string.Join(",", parts);
        }

        internal static string Extract(ref string state)
        {
            // The segment runs from the last SaveKey to the end: for state abc~FISH=1:3, the
            // method returns ~FISH=1:3 and leaves abc in state.
            int mark = state.LastIndexOf(SaveKey, StringComparison.Ordinal);
            if (mark < 0) { return ""; }
            string value = state.Substring(mark);
            state = state.Substring(0, mark);
            return value;
        }

        internal void Restore(string value)
        {
            CancelThrow();
            eaten.Clear();
            cooldownUntil.Clear();
            sittingPlayer = null;
            // All state is cleared before parsing, so an empty or unmarked value leaves no counts,
            // no cooldowns and no seat.
            if (string.IsNullOrEmpty(value) || !value.StartsWith(SaveKey, StringComparison.Ordinal)) { return; }
            foreach (string entry in value.Substring(SaveKey.Length).Split(','))
            {
                string[] parts = entry.Split(':');
                // A three-part entry with a middle 0 becomes a cooldown only if it has not yet
                // expired; an expired one fails the two-part test below and is dropped.
                if (parts.Length == 3 && parts[1] == "0" && long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long cooldownId) && long.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out long expires) && expires > DateTime.UtcNow.Ticks && expires <= DateTime.MaxValue.Ticks) { cooldownUntil[cooldownId] = expires; continue; }
                // Counts outside 1 to 20 are skipped, so an id:0 entry never becomes a count.
                if (parts.Length != 2 || !long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long id) || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int amount) || amount <= 0 || amount > RequiredFish) { continue; }
                eaten[id] = amount;
            }
        }
    }
}

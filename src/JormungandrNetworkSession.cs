/*
 * Runs a boss encounter shared between a dedicated server and its connected peers. The server
 * keeps a room of member peers, picks one as simulation controller under a random lease, stores
 * the controller's checkpoints on disk, and relays pose frames, inputs and events from that
 * controller to the other members. Clients check the grants, acks and denies the server sends and
 * adjust their local encounter to match. Lease strings and rising sequence numbers fence off stale
 * traffic. A change of controller goes through a freeze request, a release checkpoint tagged
 * owner_release, and a commit that issues a new lease. All state is static, and Tick clears it
 * whenever the ZNet instance changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace JormungandrWorldSerpent
{
    /// <summary>
    /// Holds all session state in static fields, so only one session exists per process. Tick
    /// resets these fields whenever ZNet.instance is replaced.
    /// </summary>
    internal static class JormungandrNetworkSession
    {
        /// <summary>
        /// Durable server record of the encounter. SaveStore writes it to ServerPath using the same
        /// pipe-separated encoding as network messages.
        /// </summary>
        [Serializable]
        private sealed class Store
        {
            /// <summary>
            /// When true, OnCheckpoint stores an empty Snapshot, so a dead record carries only
            /// Reward and RespawnAt.
            /// </summary>
            public bool Dead;
            /// <summary>
            /// Respawn deadline on the JormungandrRespawnState.UtcNow scale. OnCheckpoint sets it
            /// to 0 for every live checkpoint.
            /// </summary>
            public long RespawnAt;
            public string Snapshot = "";
            public string Reward = "";
            /// <summary>
            /// Encounter id chosen by JormungandrAuthorityRules.EncounterForCheckpoint from the
            /// previous id, the death flags and a fresh Guid candidate.
            /// </summary>
            public string Encounter = "";
        }

        /// <summary>
        /// Wire record for hello, grant, checkpoint, ack, deny and freeze RPCs. EncodeMessage
        /// writes every field in a fixed order and Parse reads them back.
        /// </summary>
        [Serializable]
        private sealed class Message
        {
            /// <summary>
            /// Every receiver compares this default against the same literal, so a message built
            /// without setting Version still passes the version check.
            /// </summary>
            public string Version = "0.13.513";
            public string Lease = "";
            public long World;
            public long Sequence;
            public string Snapshot = "";
            public string Reward = "";
            public bool Dead;
            public long RespawnAt;
            public string Reason = "";
            public string Encounter = "";
            public float SoloHealth;
            public float CoopHealth;
            public long ServerNow;
            /// <summary>
            /// Defaults to 1, matching Parse's default for older layouts that lack the member
            /// count.
            /// </summary>
            public int Members = 1;
            public bool Owner;
            public bool DebugAuthorized;
        }

        /// <summary>
        /// RPC names must match on server and client, because routed RPCs are dispatched by name.
        /// FreezeRpc and WorldSceneRpc are declared further down.
        /// </summary>
        private const string HelloRpc = "JRM143_Hello";
        private const string GrantRpc = "JRM143_Grant";
        private const string SaveRpc = "JRM143_Checkpoint";
        private const string AckRpc = "JRM143_Ack";
        private const string DenyRpc = "JRM143_Deny";
        private const string PartyRpc = "JRM145_Party";
        private const string FrameRpc = "JRM143_Frame";
        private const string InputRpc = "JRM143_Input";
        private const string EventRpc = "JRM143_Event";
        /// <summary>
        /// The server releases a controller it has not heard from for longer than this many
        /// seconds. The transfer watchdog also uses it as its logging interval.
        /// </summary>
        private const float TimeoutSeconds = 30f;
        private static ZRoutedRpc transport;
        private static ZNet world;
        /// <summary>
        /// Peers that passed OnHello. TickCoopRoom drops any peer that is no longer ready.
        /// </summary>
        private static readonly HashSet<long> members = new HashSet<long>();
        /// <summary>
        /// Last forwarded input sequence per sender. A sender's next input must be strictly
        /// greater. The table is cleared whenever a new controller or lease is assigned.
        /// </summary>
        private static readonly Dictionary<long, long> inputSequences = new Dictionary<long, long>();
        /// <summary>
        /// Per-sender rate window stored as (window start time, count). OnCoopInput allows 80
        /// inputs per one-second window.
        /// </summary>
        private static readonly Dictionary<long, (float, int)> inputRates = new Dictionary<long, (float, int)>();
        /// <summary>
        /// Peer uid of the simulation owner. Zero means no controller, and every server-side path
        /// checks for zero before acting.
        /// </summary>
        private static long controller;
        /// <summary>
        /// Client-side outgoing checkpoint counter. Each SaveRpc increments it, and OnGrant reloads
        /// it from the grant's sequence.
        /// </summary>
        private static long sequence;
        /// <summary>
        /// Server's last accepted checkpoint sequence. Checkpoints at or below it are dropped.
        /// GrantFor sends it, so a new owner's counter continues above it and stays accepted across
        /// owners.
        /// </summary>
        private static long receivedSequence;
        /// <summary>
        /// Raw encoded form of the last accepted frame. It is relayed to late joiners and decoded
        /// for distance checks. An empty string means no pose from the current controller yet.
        /// </summary>
        private static string latestFrame = "";
        private static string latestDepthMarkers = "";
        /// <summary>
        /// Decoded copy of the last accepted frame, used for arena hit checks and for periodic
        /// recovery saves.
        /// </summary>
        private static JormungandrCoopProtocol.Frame arenaServerFrame;

        /// <summary>
        /// Sequence of the last accepted frame. It is reset to 0 on each new controller, so that
        /// controller's frames must start above 0.
        /// </summary>
        private static long frameSequence;

        /// <summary>
        /// World scene held as an encoded Input of kind ragnarok. SendWorldScene decodes it again
        /// before sending. Empty means no scene.
        /// </summary>
        private static string latestRagnarok = "";

        /// <summary>
        /// Lease for which the ownerEvents dedupe set is valid. A lease change clears the set.
        /// </summary>
        private static string eventLedgerLease = "";

        /// <summary>
        /// The set and the queue together form a bounded dedupe ledger of event sequences from the
        /// controller. The queue keeps insertion order so the oldest entry can be evicted.
        /// </summary>
        private static readonly HashSet<long> ownerEvents = new HashSet<long>();
        private static readonly Queue<long> ownerEventOrder = new Queue<long>();
        private static float nextRecoverySave;

        /// <summary>
        /// Most recent checkpoint embedded in a controller frame that agreed with that frame.
        /// PromoteHandoverCheckpoint may write it to disk when the controller is lost.
        /// </summary>
        private static string handoverCheckpoint = "";
        private static float handoverCheckpointAt = -1f;
        /// <summary>
        /// Time of the last durable store write. A remembered pose is promoted only if it was
        /// captured after this time. -1 means none yet.
        /// </summary>
        private static float durableCheckpointAt = -1f;
        private static float ownerAssignedAt;
        /// <summary>
        /// Earliest time CheckOwnerRecovery may start another transfer. Each recovery transfer sets
        /// it 60 seconds ahead.
        /// </summary>
        private static float nextRecoveryTransfer;
        private static float nextRecoveryCheck;
        /// <summary>
        /// Starts far in the past so HasFreshParty stays false until the first party list arrives.
        /// </summary>
        private static float partyAt = -1000f;
        private static readonly Dictionary<long, Vector3> livingParty = new Dictionary<long, Vector3>();
        private static float nextParty;
        private static float nextDepthMarkers;
        /// <summary>
        /// Arrival time of the last accepted frame. -1 marks "no pose from the current controller
        /// yet", which several checks treat as an owner transition.
        /// </summary>
        private static float lastFrameAt = -1f;
        private static float nextOwnerDistanceCheck;
        private static float diagRoomAt;
        private static float diagLeaseAt;
        private static string diagRoomLease = "";
        /// <summary>
        /// Last pose of the previous controller, captured by TraceOwnerBefore. OnCoopFrame compares
        /// the next controller's first pose against it.
        /// </summary>
        private static JormungandrCoopProtocol.Frame diagPriorPose;
        /// <summary>
        /// Peer that CheckOwnerDistance is waiting on, together with the time it first became the
        /// best candidate.
        /// </summary>
        private static long distanceCandidate;
        private static float distanceCandidateSince;
        /// <summary>
        /// Highest acked checkpoint sequence on the client. Grants for the same lease with a lower
        /// sequence are ignored.
        /// </summary>
        private static long lastAckSequence;
        /// <summary>
        /// Last time the controller proved alive through a join, frame or checkpoint. TickCoopRoom
        /// compares it with TimeoutSeconds.
        /// </summary>
        private static float lastSeen;
        private static float nextHello;
        private static float nextSave;
        private static float lastAck;
        private static float nextReport;
        private static long worldId;
        /// <summary>
        /// Server-side lease of the current controller. Frames, inputs, events and checkpoints must
        /// carry it.
        /// </summary>
        private static string lease = "";
        private static bool active;
        /// <summary>
        /// Set when a store write throws. Hello, frame and checkpoint handling then refuse work,
        /// and TickCoopRoom dissolves the room each tick until Tick resets it.
        /// </summary>
        private static bool storeFault;
        private static bool soloWarning;
        private static HarmonyLib.Harmony patches;
        private static bool simulationOwner;
        /// <summary>
        /// Lease this client last accepted from a grant. The client stamps it on everything it
        /// publishes.
        /// </summary>
        private static string clientLease = "";
        private static string clientEncounter = "";
        internal static int ParticipantCount { get; private set; } = 1;
        private static bool debugAuthorized;
        private static Store stored = new Store();
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        private static long clientRespawnAt;
        private static double serverClockAtSync;
        private static double clientRemaining;
        private static float clientClockAt;
        /// <summary>
        /// Leases this client has given up. OnGrant ignores any grant carrying one of them.
        /// </summary>
        private static readonly HashSet<string> retiredClientLeases = new HashSet<string>();
		
				/// <summary>
				/// Registers a console command only when development tools are on and the game has
				/// a graphics device. The command sends a SaveRpc with a special reason, which
				/// OnCheckpoint hands to RequestAttackHandoverServer.
				/// </summary>
				internal static void InstallAttackHandoverTest()
				{
				    if (!Plugin.DevelopmentToolsEnabled || Headless) return;
				    try
				    {
				        new Terminal.ConsoleCommand("jrm_owner_transfer_test", "Request a controlled handover to another ready peer (dedicated test only).", delegate(Terminal.ConsoleEventArgs args)
				        {
				            if (!RemoteController || !Plugin.TestActionsEnabled) { args.Context.AddString("Requires active simulation owner and local test permission."); return; }
				            ZNetPeer server = world?.GetServerPeer();
				            if (server == null) return;
				            // The sequence is incremented because OnCheckpoint drops any message
				            // whose sequence is not above receivedSequence.
				            Send(server.m_uid, SaveRpc, new Message { World = worldId, Lease = clientLease, Sequence = ++sequence, Reason = "debug_owner_transfer_455" });
				            args.Context.AddString("Owner transfer requested; see NET_TRANSFER_* in server/client logs.");
				        });
				    }
				    catch (Exception error) { JormungandrDiagnostics.LogException("NET_TRANSFER_TEST_REGISTER", error); }
				}

				/// <summary>
				/// Returns a status text that OnCheckpoint sends back in an Ack Reason for OnAck to
				/// show. It picks the nearest other ready peer to any sampled bone of the latest
				/// living frame.
				/// </summary>
				private static string RequestAttackHandoverServer(long sender)
				{
				    if (!ServerDebugAuthorized(sender) || sender != controller) return "Owner transfer test denied (server test permission required).";
				    if (TransferPending) return "Owner transfer already pending.";
				    JormungandrCoopProtocol.Frame frame = JormungandrCoopProtocol.DecodeFrame(latestFrame);
				    // The frame must be under 3 seconds old, so a stale pose cannot pick the
				    // target.
				    if (frame == null || frame.Dead || Time.unscaledTime - lastFrameAt > 3f) return "No recent living boss frame.";
				    // The limit is a squared distance: 650 × 650 = 422500. A peer 700 units from
				    // every sampled bone gives 490000 and is skipped.
				    long target = 0L; float best = 650f * 650f;
				    foreach (long peer in members) if (peer != sender && ReadyPeer(peer)) { float d = DistanceToLatestBoss(peer, frame); if (d < best) { best = d; target = peer; } }
				    if (target == 0L) return "No other ready peer near the boss.";
				    // This only starts the transfer. The commit waits for the owner's release
				    // checkpoint in OnCheckpoint.
				    BeginOwnerTransfer(target, "debug_attack_handover_455", null);
				    return "Controlled owner transfer requested; waits for a supported boundary.";
				}
				private static void ClearHandoverCheckpoint() { handoverCheckpoint = ""; handoverCheckpointAt = -1f; }
				/// <summary>
				/// Keeps the frame's embedded checkpoint only when it decodes and its health,
				/// maximum and aggro match the frame itself. On a mismatch the previously
				/// remembered pose stays. A dead frame clears it.
				/// </summary>
				private static void RememberHandoverCheckpoint(JormungandrCoopProtocol.Frame frame)
				{
				    if (frame.Dead) { ClearHandoverCheckpoint(); return; }
				    // Health values must agree within 0.01. For example, snapshot health 500.00
				    // against frame health 499.95 passes, and 499.9 fails.
				    if (!EncounterPersistence.TryDecode(frame.HandoverCheckpoint, out EncounterSnapshot snapshot) || Mathf.Abs(snapshot.Health - frame.Health) > 0.01f || Mathf.Abs(snapshot.Maximum - frame.Maximum) > 0.01f || snapshot.Aggro != frame.Aggro) return;
				    handoverCheckpoint = frame.HandoverCheckpoint;
				    handoverCheckpointAt = Time.unscaledTime;
				}
				/// <summary>
				/// Writes the remembered pose to the durable store in place of the last checkpoint
				/// when it is newer and still fresh. It clears the pose first, so each pose is
				/// promoted at most once, whether or not the write happens.
				/// </summary>
				private static void PromoteHandoverCheckpoint(string reason)
				{
				    string pose = handoverCheckpoint; float poseAt = handoverCheckpointAt; ClearHandoverCheckpoint();
				    // Allowed pose age: 3 seconds for closer_player and periodic_recovery, 35
				    // seconds for any other reason. 35 covers a pose taken just before a 30-second
				    // silence timeout.
				    float ttl = reason == "closer_player" || reason == "periodic_recovery" ? 3f : 35f;
				    // Skips when the boss is recorded dead, no pose exists, the pose is not newer
				    // than the durable write, or it is too old. For example, a pose at t=100
				    // against a durable write at t=102 is skipped.
				    if (stored.Dead || pose.Length == 0 || poseAt <= durableCheckpointAt || Time.unscaledTime - poseAt > ttl) { JormungandrDiagnostics.Event("NET_HANDOVER_CHECKPOINT", "source=durable reason=" + reason + " poseAge=" + (Time.unscaledTime - poseAt) + " poseNewer=" + (poseAt > durableCheckpointAt)); return; }
				    // Reward and RespawnAt come from the current store. Only the snapshot and the
				    // encounter id change.
				    Store next = new Store { Snapshot = pose, Reward = stored.Reward, Dead = false, RespawnAt = stored.RespawnAt, Encounter = JormungandrAuthorityRules.EncounterForCheckpoint(stored.Encounter, stored.Dead, false, true, Guid.NewGuid().ToString("N")) };
				    // Reuses the checkpoint validator by wrapping the store fields in a Message,
				    // then checks the size budget before writing.
				    if (!ValidState(new Message { Snapshot = next.Snapshot, Reward = next.Reward, Dead = next.Dead, RespawnAt = next.RespawnAt }) || !FitsStore(next)) { JormungandrDiagnostics.Event("NET_HANDOVER_CHECKPOINT", "source=durable reason=invalid_or_oversize_recent_pose"); return; }
				    // SaveStore runs before stored is replaced, so stored never shows state that
				    // failed to reach disk. On failure the exception is logged and stored is
				    // unchanged.
				    try { SaveStore(next); stored = next; durableCheckpointAt = poseAt; JormungandrDiagnostics.Event("NET_HANDOVER_CHECKPOINT", "source=recent_pose reason=" + reason + " age=" + (Time.unscaledTime - poseAt)); }
				    catch (Exception error) { JormungandrDiagnostics.LogException("NET_HANDOVER_CHECKPOINT", error); }
				}
				/// <summary>
				/// Holds only on the controller, and only while the last party list is under 3
				/// seconds old.
				/// </summary>
				internal static bool HasFreshParty { get { return RemoteController && Time.unscaledTime - partyAt < 3f; } }

				/// <summary>
				/// Yields nothing when the party list is stale, so callers never act on old
				/// positions.
				/// </summary>
				internal static System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<long, Vector3>> LivingParty { get { return HasFreshParty ? (System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<long, Vector3>>)livingParty : Array.Empty<System.Collections.Generic.KeyValuePair<long, Vector3>>(); } }

				/// <summary>
				/// Server side. Sends depth markers to every member every 3 seconds and a
				/// living-party list to the controller every 0.5 seconds. Entries read "id,x,y,z"
				/// with round-trip invariant floats and are joined by ';'.
				/// </summary>
				private static void PublishParty()
				{
				    string markers = FarSerpentMapMarker.DepthMarkerSnapshot();
				    if (Time.unscaledTime >= nextDepthMarkers) { nextDepthMarkers = Time.unscaledTime + 3f; latestDepthMarkers = markers;
				        // UTC ticks serve as the sequence, so values keep rising across calls
				        // without a stored counter.
				        string markerEnvelope = JormungandrCoopProtocol.Encode(new JormungandrCoopProtocol.Input { Lease = lease, Sequence = DateTime.UtcNow.Ticks, Kind = "depthMarkers", Data = latestDepthMarkers });
				        foreach (long member in members) Relay(member, EventRpc, markerEnvelope);
				    }
				    // With no controller there is nobody to send the party list to. Only the
				    // depth-marker part above still runs.
				    if (controller == 0 || Time.unscaledTime < nextParty) return;
				    nextParty = Time.unscaledTime + 0.5f;
				    List<string> entries = new List<string>(); CultureInfo c = CultureInfo.InvariantCulture;
				    // Skips peers that are not ready, have no character, have player id 0, or have
				    // health at or below 0. A missing health value reads as 100.
				    foreach (ZNetPeer peer in world.GetPeers()) { if (!peer.IsReady() || peer.m_characterID.IsNone()) continue; ZDO z = ZDOMan.instance?.GetZDO(peer.m_characterID); long id = z?.GetLong(ZDOVars.s_playerID, 0L) ?? 0L; if (id == 0 || z.GetFloat(ZDOVars.s_health, 100f) <= 0f) continue; Vector3 p = z.GetPosition(); entries.Add(id.ToString(c) + "," + p.x.ToString("R", c) + "," + p.y.ToString("R", c) + "," + p.z.ToString("R", c)); }
				    Relay(controller, PartyRpc, JormungandrCoopProtocol.Encode(new JormungandrCoopProtocol.Input { Lease = lease, Sequence = DateTime.UtcNow.Ticks, Kind = "party", Data = string.Join(";", entries) }));
				}

				/// <summary>
				/// Controller side. Accepts a party list only from the server, with the current
				/// lease, kind party and at most 40000 characters of data.
				/// </summary>
				private static void OnParty(long sender, string raw)
				{
				    if (!RemoteController || !FromServer(sender)) return;
				    JormungandrCoopProtocol.Input input = JormungandrCoopProtocol.DecodeInput(raw);
				    if (input == null || input.Lease != clientLease || input.Kind != "party" || input.Data.Length > 40000) return;
				    Dictionary<long, Vector3> result = new Dictionary<long, Vector3>();
				    if (input.Data.Length > 0)
				    {
				        foreach (string item in input.Data.Split(';'))
				        {
				            string[] values = item.Split(',');
				            // All or nothing: one malformed entry, a coordinate beyond ±15000
				            // horizontally or ±2000 vertically, or a 257th distinct id makes the
				            // method return before livingParty changes. A repeated id overwrites
				            // the earlier one.
				            if (values.Length != 4 || !long.TryParse(values[0], out long id) || id == 0 || !JormAudioBank.Number(values[1], out float x) || !JormAudioBank.Number(values[2], out float y) || !JormAudioBank.Number(values[3], out float z) || Math.Abs(x) > 15000f || Math.Abs(y) > 2000f || Math.Abs(z) > 15000f || result.Count >= 256) return;
				            result[id] = new Vector3(x, y, z);
				        }
				    }
				    // The old list is replaced only after the whole message parsed. An empty Data
				    // still refreshes partyAt with an empty party.
				    livingParty.Clear();
				    foreach (KeyValuePair<long, Vector3> pair in result) livingParty.Add(pair.Key, pair.Value);
				    partyAt = Time.unscaledTime;
				}

				/// <summary>
				/// Diagnostic watchdog that runs only with the ControllerWatchdog capture option,
				/// at most every 5 seconds. It traces a controller that holds a live stored
				/// snapshot but has sent no pose for over 8 seconds.
				/// </summary>
				private static void ObserveRoom()
				{
				    if (!JormungandrDiagnostics.Advanced(JormungandrDiagnostics.CaptureOption.ControllerWatchdog)) return;
				    float now = Time.unscaledTime;
				    // A new lease restarts the 8-second grace, so a fresh owner is not reported
				    // before it could send a pose.
				    if (diagRoomLease != lease) { diagRoomLease = lease; diagLeaseAt = now; }
				    if (now < diagRoomAt) return; diagRoomAt = now + 5f;
				    if (controller != 0 && !stored.Dead && stored.Snapshot.Length > 0 && now - diagLeaseAt > 8f && (lastFrameAt < 0f || Time.unscaledTime - lastFrameAt > 8f)) JormungandrDiagnostics.Trace(JormungandrDiagnostics.CaptureOption.ControllerWatchdog, "DIAG_CONTROLLER_NO_POSE", "controller=" + controller + " ownerSeenAge=" + (now - lastSeen) + " poseAge=" + (lastFrameAt < 0f ? -1f : now - lastFrameAt) + " sequence=" + frameSequence + " " + JormungandrDiagnostics.CheckpointSummary(stored.Snapshot) + " note=may_be_dormant_or_out_of_range", true);
				}

				/// <summary>
				/// Records the last frame in diagPriorPose before ownership changes, so OnCoopFrame
				/// can log how far the next owner's first pose jumped.
				/// </summary>
				private static void TraceOwnerBefore(string reason)
				{
				    if (!JormungandrDiagnostics.Advanced(JormungandrDiagnostics.CaptureOption.OwnerHandover)) return;
				    try { var last = JormungandrCoopProtocol.DecodeFrame(latestFrame); diagPriorPose = last; JormungandrDiagnostics.Trace(JormungandrDiagnostics.CaptureOption.OwnerHandover, "DIAG_OWNER_BEFORE", "reason=" + reason + " controller=" + controller + " seq=" + frameSequence + " lastRoot=" + (last == null ? "none" : last.Root.ToString()) + " lastHead=" + (last == null ? "none" : last.HeadPosition.ToString()) + " lastHp=" + (last == null ? "" : last.Health.ToString()) + " " + JormungandrDiagnostics.CheckpointSummary(stored.Snapshot), true); }
				    catch (Exception error) { JormungandrDiagnostics.LogException("OWNER_TRACE", error); }
				}

				private static void ResetDistanceCandidate()
				{
				    distanceCandidate = 0L;
				    distanceCandidateSince = 0f;
				}
				/// <summary>
				/// Clears room, transfer, party, diagnostics, frame and replica state. It leaves
				/// controller, lease and stored alone, which Tick resets separately.
				/// </summary>
				private static void ResetCoopRoom()
				{
				    ResetTransfer();
				    ownerEvents.Clear();
				    ownerEventOrder.Clear();
				    eventLedgerLease = "";
				    ClearHandoverCheckpoint();
				    durableCheckpointAt = -1f;
				    nextRecoverySave = 0f;
				    arenaServerFrame = null;
				    JormungandrVesselHits.Reset();
				    livingParty.Clear();
				    partyAt = -1000f;
				    nextParty = 0f;
				    diagPriorPose = null;
				    diagRoomAt = diagLeaseAt = 0f;
				    diagRoomLease = "";
				    members.Clear();
				    latestDepthMarkers = "";
				    nextDepthMarkers = 0f;
				    inputSequences.Clear();
				    inputRates.Clear();
				    lastFrameAt = -1f;
				    nextOwnerDistanceCheck = 0f;
				    nextRecoveryCheck = ownerAssignedAt = nextRecoveryTransfer = 0f;
				    ResetDistanceCandidate();
				    latestFrame = latestRagnarok = "";
				    frameSequence = 0;
				    simulationOwner = false;
				    JormungandrCoopRuntime.ResetReplica();
				}

				/// <summary>
				/// Registers the coop handlers on transport, which must already be set. Hello,
				/// grant, checkpoint, ack and deny are not registered here.
				/// </summary>
				private static void RegisterCoopTransport()
				{
				    transport.Register<string>(PartyRpc, OnParty);
				    transport.Register<string>(WorldSceneRpc, OnWorldScene); transport.Register<string>(FreezeRpc, OnFreezeForTransfer);
				    transport.Register<string>(FrameRpc, OnCoopFrame);
				    transport.Register<string>(InputRpc, OnCoopInput);
				    transport.Register<string>(EventRpc, OnCoopEvent);
				}

				/// <summary>
				/// Builds the grant a given peer receives from the stored record. Owner is true
				/// only for the controller, and Sequence is receivedSequence, so the owner's next
				/// checkpoint continues above the last one accepted. Members is never below 1.
				/// </summary>
				private static Message GrantFor(long peer)
				{
				    return new Message
				    {
				        Lease = lease,
				        World = worldId,
				        Sequence = receivedSequence,
				        Snapshot = stored.Snapshot,
				        Reward = stored.Reward,
				        Dead = stored.Dead,
				        Encounter = stored.Encounter,
				        RespawnAt = stored.RespawnAt,
				        ServerNow = JormungandrRespawnState.UtcNow,
				        SoloHealth = Plugin.SoloEncounterHealth.Value,
				        CoopHealth = Plugin.CoopEncounterHealth.Value,
				        Owner = peer == controller,
				        Members = Math.Max(1, members.Count),
				        DebugAuthorized = ServerDebugAuthorized(peer)
				    };
				}
				/// <summary>
				/// Adds a peer after a successful hello. With no controller the peer becomes
				/// controller under a fresh lease and everyone is granted. A new member triggers
				/// grants to all, because the member count changed. A repeat hello from a known
				/// member re-grants only that peer.
				/// </summary>
				private static void JoinCoopRoom(long peer)
				{
				    bool added = members.Add(peer);
				    if (controller == 0)
				    {
				        // Frame state and input sequences are reset so nothing from an earlier
				        // controller carries into the new lease.
				        controller = peer;
				        lease = Guid.NewGuid().ToString("N");
				        lastSeen = ownerAssignedAt = Time.unscaledTime;
				        latestFrame = "";
				        frameSequence = 0;
				        lastFrameAt = -1f;
				        ResetDistanceCandidate();
				        inputSequences.Clear();
				        JormungandrDiagnostics.Event("NET_OWNER_ASSIGNED", "peer=" + peer + " members=" + members.Count);
				        foreach (long member in members) Send(member, GrantRpc, GrantFor(member));
				    }
				    else if (added)
				    {
				        // While transfer is frozen, a new peer must not bless the
				        // old owner's transient lease/cached snapshot. The transfer completion grant
				        // will carry the committed lease and latest server checkpoint after release.
				        foreach (long member in members) if (!TransferPending || member != controller) Send(member, GrantRpc, GrantFor(member));
				    }
				    else if (!TransferPending || peer != controller) Send(peer, GrantRpc, GrantFor(peer));
				    // An owner that re-hellos during a pending transfer gets the freeze request
				    // again instead of having its liveness refreshed.
				    if (peer == controller) { if (TransferPending) RequestTransferFreeze(); else lastSeen = Time.unscaledTime; }
				    // Setting nextParty to 0 forces PublishParty to send the party list
				    // immediately.
				    nextParty = 0f; PublishParty();
				    // A joiner gets the last pose right away instead of waiting for the next
				    // relayed frame.
				    if (peer != controller && latestFrame.Length > 0) Relay(peer, FrameRpc, latestFrame);
				    SendWorldScene(peer);
				    if (added) JormungandrDiagnostics.Event("NET_COOP_JOIN", "peer=" + peer + " owner=" + controller);
				}
				/// <summary>
				/// Server tick for the room. Order matters: prune members, push any pending freeze,
				/// run the three ownership checks, save a recovery checkpoint, publish the party,
				/// then handle a lost controller.
				/// </summary>
				private static void TickCoopRoom()
				{
				    // After a failed store write the room is dissolved every tick, and each member
				    // is told the server store is unavailable.
				    if (storeFault)
				    {
				        foreach (long peer in members)
				            Send(peer, DenyRpc, new Message { Reason = "Der Boss-Speicher auf dem Server ist nicht verfügbar. Bitte Serverlog prüfen." });
				        ClearPendingTransfer();
				        members.Clear();
				        controller = 0;
				        lease = "";
				        return;
				    }
				    // Pruning can drop the controller from members while controller still holds
				    // its id. The timeout branch below then releases it.
				    members.RemoveWhere(peer => !ReadyPeer(peer));
				    if (TransferPending) RequestTransferFreeze();
				    CheckDeadSimulationController();
				    CheckOwnerRecovery(); CheckOwnerDistance(); ObserveRoom();
				    // Every 5 seconds, while an engaged living boss frame exists and no transfer
				    // is pending, the remembered pose is promoted once RecoveryCheckpointDue
				    // allows it.
				    if (Time.unscaledTime >= nextRecoverySave) { nextRecoverySave = Time.unscaledTime + 5f; if (controller != 0 && !TransferPending && !stored.Dead && ReadyPeer(controller) && arenaServerFrame != null && arenaServerFrame.Aggro && !arenaServerFrame.Dead && JormungandrAuthorityRules.RecoveryCheckpointDue(Time.unscaledTime, handoverCheckpointAt, durableCheckpointAt)) PromoteHandoverCheckpoint("periodic_recovery"); }
				    PublishParty();
				    // A controller that is not ready, or silent for more than TimeoutSeconds, is
				    // released without waiting for a release checkpoint.
				    if (controller != 0 && (!ReadyPeer(controller) || Time.unscaledTime - lastSeen > TimeoutSeconds))
				    {
				        TraceOwnerBefore("disconnect_or_timeout");
				        ClearPendingTransfer();
				        // The pose is promoted before the frame state is cleared, so the disk
				        // keeps the owner's last consistent checkpoint.
				        PromoteHandoverCheckpoint("disconnect_or_timeout");
				        // Decoded before latestFrame is cleared, so the replacement search can
				        // still measure distance to the boss's last bones.
				        var releasedFrame = JormungandrCoopProtocol.DecodeFrame(latestFrame);
				        long releasedPeer = controller;
				        members.Remove(releasedPeer);
				        controller = 0;
				        lease = "";
				        latestFrame = "";
				        arenaServerFrame = null;
				        frameSequence = 0;
				        lastFrameAt = -1f;
				        ResetDistanceCandidate();
				        JormungandrDiagnostics.Event("NET_OWNER_RELEASED", "peer=" + releasedPeer + " confirmed=false reason=disconnect_or_timeout");
				        float releasedBest = float.PositiveInfinity;
				        foreach (long member in members)
				        {
				            if (!ReadyPeer(member)) continue;
				            float distance = DistanceToLatestBoss(member, releasedFrame);
				            // The first ready member is taken while controller is 0. After that
				            // PreferSimulationPeer decides, comparing life state and squared
				            // distance with the best so far.
				            if (controller == 0 || PreferSimulationPeer(member, controller, distance, releasedBest)) { controller = member; releasedBest = distance; }
				        }
				        if (controller != 0)
				        {
				            lease = Guid.NewGuid().ToString("N");
				            lastSeen = ownerAssignedAt = Time.unscaledTime;
				            inputSequences.Clear();
				            foreach (long member in members) { Send(member, GrantRpc, GrantFor(member)); SendWorldScene(member); }
				            JormungandrDiagnostics.Event("NET_OWNER_ASSIGNED", "peer=" + controller + " handover=true");
				            return;
				        }
				        // No member could take over. The released peer is no longer a member and
				        // gets a deny so its local simulation pauses.
				        Send(releasedPeer, DenyRpc, new Message { Reason = "Boss-Simulation wartet auf eine aktive Verbindung." });
				    }
				}

				/// <summary>
				/// Returns a squared distance from the peer's character, or its reference position
				/// if it has no ZDO. With a frame it takes the minimum over bones 0, 4, …, 80,
				/// which is 21 samples. Without a frame it uses the stored snapshot position. It
				/// returns infinity if the peer or the snapshot is missing.
				/// </summary>
				private static float DistanceToLatestBoss(long peer, JormungandrCoopProtocol.Frame frame)
				{
				    ZNetPeer candidate = world.GetPeers().Find(delegate(ZNetPeer p) { return p.m_uid == peer; });
				    if (candidate == null) return float.PositiveInfinity;
				    ZDO zdo = ZDOMan.instance?.GetZDO(candidate.m_characterID);
				    Vector3 position = zdo != null ? zdo.GetPosition() : candidate.m_refPos;
				    if (frame == null)
				    {
				        if (!EncounterPersistence.TryDecode(stored.Snapshot, out EncounterSnapshot boss)) return float.PositiveInfinity;
				        return (position - boss.Position).sqrMagnitude;
				    }
				    float result = float.PositiveInfinity;
				    for (int i = 0; i < 82; i += 4) result = Mathf.Min(result, (position - frame.Positions[i]).sqrMagnitude);
				    return result;
				}

				/// <summary>
				/// Every 2 seconds, hands ownership away from a controller that has owned the boss
				/// for at least 20 seconds, holds an aggroed stored snapshot, and has sent no frame
				/// in the last 20 seconds or none at all. The target is the nearest living ready
				/// peer within 650 units horizontally.
				/// </summary>
				private static void CheckOwnerRecovery()
				{
				    float now = Time.unscaledTime; if (now < nextRecoveryCheck) return; nextRecoveryCheck = now + 2f;
				    if (TransferPending || controller == 0 || !ReadyPeer(controller) || stored.Dead || now < nextRecoveryTransfer || now - ownerAssignedAt < 20f || (lastFrameAt >= 0f && now - lastFrameAt < 20f) || !EncounterPersistence.TryDecode(stored.Snapshot, out EncounterSnapshot boss) || !boss.Aggro) return;
				    long candidate = 0L; float best = 650f * 650f;
				    foreach (long peer in members) {
				        if (peer == controller || !ReadyPeer(peer)) continue;
				        ZNetPeer p = world.GetPeers().Find(other => other.m_uid == peer);
				        if (p == null || p.m_characterID.IsNone()) continue;
				        ZDO z = ZDOMan.instance?.GetZDO(p.m_characterID); if (z == null || z.GetFloat(ZDOVars.s_health, 100f) <= 0f) continue;
				        // The vertical offset is dropped, so height differences do not affect the
				        // choice here, unlike DistanceToLatestBoss.
				        Vector3 delta = z.GetPosition() - boss.Position; delta.y = 0f;
				        if (delta.sqrMagnitude < best) { candidate = peer; best = delta.sqrMagnitude; }
				    }
				    // The 60-second cooldown starts only when a candidate was found.
				    if (candidate == 0L) return; nextRecoveryTransfer = now + 60f; BeginOwnerTransfer(candidate, "missing_pose_recovery", null);
				}

				/// <summary>
				/// Every 2 seconds, moves ownership to a clearly closer peer when the boss is idle.
				/// The same best peer must stay best for the OwnerDwell time before the transfer
				/// starts.
				/// </summary>
				private static void CheckOwnerDistance()
				{
				    if (TransferPending || controller == 0 || !ReadyPeer(controller)) return;
				    if (Time.unscaledTime - lastSeen > TimeoutSeconds) return;
				    if (Time.unscaledTime < nextOwnerDistanceCheck) return;
				    nextOwnerDistanceCheck = Time.unscaledTime + 2f;
				    if (latestFrame.Length == 0 && stored.Snapshot.Length == 0) { ResetDistanceCandidate(); return; }
				    JormungandrCoopProtocol.Frame frame = JormungandrCoopProtocol.DecodeFrame(latestFrame);
				    bool fresh = frame != null && !frame.Dead && Time.unscaledTime - lastFrameAt < 3f;
				    // held checks the arena seal even on a stale frame, while combat and motion
				    // need a fresh one.
				    bool combat = fresh && frame.CombatState == 3, motion = fresh && (frame.DivePhase != 0 || frame.Emerging), held = frame != null && frame.ArenaSeal != 0;
				    // && binds tighter than ||: the check blocks on either a stale-but-aggroed
				    // stored snapshot or a fresh frame that is in combat, moving, sealed or
				    // attacking.
				    if (!fresh && EncounterPersistence.TryDecode(stored.Snapshot, out EncounterSnapshot stale) && stale.Aggro || fresh && (combat || motion || held || frame.AttackSections != 0)) { ResetDistanceCandidate(); return; }
				    // An owner inside the retain distance keeps ownership. Both values are
				    // squared, as returned by DistanceToLatestBoss.
				    float ownerDistance = DistanceToLatestBoss(controller, frame); float retain = JormungandrPoseBuffer.OwnerKeepDistanceSquared(combat, motion); if (ownerDistance <= retain) { ResetDistanceCandidate(); return; }
				    long best = 0L; float bestDistance = 650f * 650f;
				    foreach (long peer in members) { if (peer == controller || !ReadyPeer(peer)) continue; float d = DistanceToLatestBoss(peer, frame); if (d < bestDistance) { best = peer; bestDistance = d; } }
				    if (best == 0L) { ResetDistanceCandidate(); return; }
				    // A new best peer restarts the dwell clock, so someone passing through cannot
				    // take ownership right away.
				    if (distanceCandidate != best) { distanceCandidate = best; distanceCandidateSince = Time.unscaledTime; JormungandrDiagnostics.Event("NET_OWNER_DISTANCE_WAIT", "peer=" + best + " combat=" + combat + " motion=" + motion + " distance=" + Mathf.Sqrt(ownerDistance)); return; }
				    if (Time.unscaledTime - distanceCandidateSince < JormungandrPoseBuffer.OwnerDwell(combat, motion)) return;
				    // BeginOwnerTransfer may still refuse. It resets the distance candidate when
				    // it accepts.
				    BeginOwnerTransfer(best, "closer_player");
				}

				/// <summary>
				/// Counts the outgoing size, then sends the raw string unchanged. Send errors are
				/// logged instead of thrown, and nothing is sent while transport is null.
				/// </summary>
				private static void Relay(long peer, string rpc, string raw)
				{
				    try { JormungandrDiagnostics.CountNetwork("tx", raw?.Length ?? 0); transport?.InvokeRoutedRPC(peer, rpc, raw); }
				    catch (Exception error) { JormungandrDiagnostics.LogException("NET_COOP_RELAY", error); }
				}

				/// <summary>
				/// Controller side. Stamps the frame with the client lease and sends it to the
				/// server. Returns false when not the controller, when there is no transport or
				/// server peer, or when the send throws.
				/// </summary>
				internal static bool PublishFrame(JormungandrCoopProtocol.Frame frame)
				{
				    if (!RemoteController || transport == null) return false;
				    frame.Lease = clientLease;
				    var server = world.GetServerPeer();
				    if (server == null) return false;
				    string raw = JormungandrCoopProtocol.Encode(frame);
				    try { JormungandrDiagnostics.CountNetwork("tx", raw.Length); transport.InvokeRoutedRPC(server.m_uid, FrameRpc, raw); return true; }
				    catch (Exception error) { JormungandrDiagnostics.LogException("NET_COOP_RELAY", error); return false; }
				}

				/// <summary>
				/// On the dedicated server a frame is accepted only from the controller member with
				/// the current lease, a sequence above the last one, and at least 0.03 seconds
				/// after the previous accepted frame, which allows at most about 33 per second.
				/// Accepted frames are relayed to the other members.
				/// </summary>
				private static void OnCoopFrame(long sender, string raw)
				{
				    JormungandrDiagnostics.CountNetwork("rxPose", raw?.Length ?? 0);
				    var frame = JormungandrCoopProtocol.DecodeFrame(raw);
				    if (frame == null) return;
				    if (world != null && world.IsDedicated())
				    {
				        // While lastFrameAt is -1 the spacing check always passes, so a new
				        // owner's first frame is never throttled.
				        if (storeFault || sender != controller || !members.Contains(sender) || frame.Lease != lease || frame.Sequence <= frameSequence || Time.unscaledTime - lastFrameAt < 0.03f)
				        {
				            if (JormungandrDiagnostics.Advanced(JormungandrDiagnostics.CaptureOption.OwnerHandover)) JormungandrDiagnostics.Trace(JormungandrDiagnostics.CaptureOption.OwnerHandover, "DIAG_SERVER_FRAME_REJECT", "sender=" + sender + " controller=" + controller + " storeFault=" + storeFault + " member=" + members.Contains(sender) + " leaseMatches=" + (frame.Lease == lease) + " seq=" + frame.Sequence + " previous=" + frameSequence + " age=" + (Time.unscaledTime - lastFrameAt), false);
				            return;
				        }
				        // The first pose of a new owner is compared bone by bone with
				        // diagPriorPose to measure any visible jump at handover.
				        if (lastFrameAt < 0f && JormungandrDiagnostics.Advanced(JormungandrDiagnostics.CaptureOption.OwnerHandover))
				        {
				            string warp = "priorPose=none";
				            if (diagPriorPose != null)
				            {
				                float maxDelta = 0f; int maxIndex = -1; var sb = new System.Text.StringBuilder();
				                for (int i = 0; i < 82; i++)
				                { float d = Vector3.Distance(diagPriorPose.Positions[i], frame.Positions[i]); if (d > maxDelta) { maxDelta = d; maxIndex = i; } sb.Append(' ').Append(i).Append('=').Append(d.ToString("F2", Invariant)); }
				                warp = "rootDelta=" + Vector3.Distance(diagPriorPose.Root, frame.Root) + " maxBoneDelta=" + maxDelta + " bone=" + maxIndex + " hpDelta=" + (frame.Health - diagPriorPose.Health) + " boneDeltas=" + sb;
				            }
				            JormungandrDiagnostics.Trace(JormungandrDiagnostics.CaptureOption.OwnerHandover, "DIAG_OWNER_FIRST_POSE", "controller=" + controller + " seq=" + frame.Sequence + " root=" + frame.Root + " head=" + frame.HeadPosition + " hp=" + frame.Health + " " + JormungandrDiagnostics.CheckpointSummary(stored.Snapshot) + " " + warp, true);
				        }
				        if (lastFrameAt < 0f) JormungandrDiagnostics.Event("NET_OWNER_POSE_READY", "controller=" + controller + " seq=" + frame.Sequence + " hp=" + frame.Health + " delay=" + (Time.unscaledTime - ownerAssignedAt));
				        diagPriorPose = null;
				        // Each accepted frame may refresh the remembered handover checkpoint.
				        lastFrameAt = Time.unscaledTime; RememberHandoverCheckpoint(frame);
				        arenaServerFrame = frame;
				        latestFrame = raw;
				        frameSequence = frame.Sequence;
				        // Frames count as proof the controller is alive for the timeout in
				        // TickCoopRoom.
				        lastSeen = Time.unscaledTime;
				        foreach (long member in members) if (member != controller) Relay(member, FrameRpc, raw);
				    }
				    else if (IsReplica && FromServer(sender) && frame.Lease == clientLease)
				        JormungandrCoopRuntime.ReceiveFrame(frame);
				}

				/// <summary>
				/// Sends a participant's input to the server under the client lease. The server
				/// checks it and forwards it to the controller.
				/// </summary>
				internal static void SubmitInput(JormungandrCoopProtocol.Input input)
				{
				    if (!RemoteParticipant) return;
				    input.Lease = clientLease;
				    var server = world.GetServerPeer();
				    if (server != null) Relay(server.m_uid, InputRpc, JormungandrCoopProtocol.Encode(input));
				}

				/// <summary>
				/// Server pipeline for inputs, checked in this order: membership and lease, owner
				/// transition, rising sequence, rate limit, player identity, arena bounds, then
				/// handling per input kind. Most accepted inputs go on to the controller. Audio and
				/// vessel-shot notices go to the other members instead.
				/// </summary>
				private static void OnCoopInput(long sender, string raw)
				{
				    JormungandrDiagnostics.CountNetwork("rxInput", raw?.Length ?? 0);
				    JormungandrCoopProtocol.Input input = JormungandrCoopProtocol.DecodeInput(raw);
				    if (input == null) { JormungandrDiagnostics.Detail("NET_INPUT_REJECT", "reason=decode sender=" + sender); return; }
				    if (JormungandrDiagnostics.FullTestActive) JormungandrDiagnostics.Detail("NET_INPUT", "sender=" + sender + " player=" + input.Player + " kind=" + input.Kind + " seq=" + input.Sequence + " bone=" + input.Bone + " support=" + input.Support + " key=" + input.Key);
				    if (world != null && world.IsDedicated())
				    {
				        if (controller == 0 || !members.Contains(sender) || !ReadyPeer(sender) || input.Lease != lease)
				        { JormungandrDiagnostics.Detail("NET_INPUT_REJECT", "reason=membership_ready_or_lease sender=" + sender); return; }
				        // While the current owner has sent no pose yet and a live checkpoint
				        // exists, damage inputs are dropped, because the new owner cannot apply
				        // them yet.
				        if (lastFrameAt < 0f && !stored.Dead && stored.Snapshot.Length > 0 && JormungandrArena.IsDamageInput(input.Kind)) { JormungandrDiagnostics.Detail("NET_INPUT_REJECT", "reason=owner_transition kind=" + input.Kind + " sender=" + sender); return; }
				        long last;
				        // The sequence is recorded only when an input is forwarded or broadcast,
				        // so a rejected input does not raise the floor.
				        if (inputSequences.TryGetValue(sender, out last) && input.Sequence <= last)
				        { JormungandrDiagnostics.Detail("NET_INPUT_REJECT", "reason=sequence sender=" + sender + " seq=" + input.Sequence); return; }
				        var rate = inputRates.TryGetValue(sender, out var entry) ? entry : (0f, 0);
				        // A window older than one second restarts. For example, 80 inputs between
				        // t=10.0 and t=10.9 pass, an 81st at t=10.95 is rejected, and one at
				        // t=11.0 opens a new window.
				        if (Time.unscaledTime - rate.Item1 >= 1f) rate = (Time.unscaledTime, 0);
				        if (rate.Item2 >= 80)
				        { JormungandrDiagnostics.Detail("NET_INPUT_REJECT", "reason=rate_limit sender=" + sender); return; }
				        // The count rises before the identity and content checks, so inputs
				        // rejected later still use up the budget.
				        inputRates[sender] = (rate.Item1, rate.Item2 + 1);
				        ZNetPeer target = world.GetPeers().Find(candidate => candidate.m_uid == sender);
				        if (target == null || target.m_characterID.IsNone()) return;
				        ZDO playerZdo = ZDOMan.instance?.GetZDO(target.m_characterID);
				        Player playerInstance = ZNetScene.instance?.FindInstance(target.m_characterID)?.GetComponent<Player>();
				        // Uses the ZDO's player id when a ZDO exists, even if it reads 0. The
				        // Player component is consulted only when there is no ZDO.
				        long expectedPlayer = playerZdo?.GetLong(ZDOVars.s_playerID, 0L) ?? playerInstance?.GetPlayerID() ?? 0L;
				        if (expectedPlayer == 0L || expectedPlayer != input.Player) { JormungandrDiagnostics.Detail("NET_INPUT_REJECT", "reason=identity sender=" + sender + " player=" + input.Player); return; }
				        // While a living boss frame exists, damage from a player outside the arena
				        // circle, or with no ZDO, is rejected.
				        if (JormungandrArena.IsDamageInput(input.Kind) && latestFrame.Length > 0 && arenaServerFrame != null && !arenaServerFrame.Dead && (playerZdo == null || !JormungandrArena.Inside(playerZdo.GetPosition(), arenaServerFrame.ArenaCenter, arenaServerFrame.ArenaRadius))) { JormungandrDiagnostics.Event("ARENA_NET_HIT_REJECT", "kind=" + input.Kind + " player=" + input.Player); return; }
				        // A vessel shot from a living sender is stamped, renamed vesselShot with
				        // Player cleared, and broadcast to every other member, the controller
				        // included. It is not forwarded as input.
				        if (input.Kind == "vesselFX")
				        {
				            if (playerZdo == null || playerZdo.GetFloat(ZDOVars.s_health, 0f) <= 0f || !JormungandrVesselHits.StampShot(input, playerZdo.GetPosition())) return;
				            inputSequences[sender] = input.Sequence; input.Kind = "vesselShot"; input.Player = 0L;
				            string notice = JormungandrCoopProtocol.Encode(input); foreach (long member in members) if (member != sender) Relay(member, EventRpc, notice); return;
				        }
				        // A living sender's vessel hit is stamped, re-encoded, and falls through
				        // to be forwarded to the controller.
				        if (input.Kind == "vesselBoss")
				        {
				            if (playerZdo == null || playerZdo.GetFloat(ZDOVars.s_health, 0f) <= 0f || !JormungandrVesselHits.Stamp(input, playerZdo.GetPosition())) return;
				            raw = JormungandrCoopProtocol.Encode(input);
				        }
				        if (input.Kind == "rider") {
				            if (playerZdo == null || playerZdo.GetFloat(ZDOVars.s_health, 0f) <= 0f) return;
				            // The server replaces the client's Data with a point derived from the
				            // sender's own position before forwarding.
				            input.Data = JormungandrStormHorn.Point(playerZdo.GetPosition()); raw = JormungandrCoopProtocol.Encode(input);
				        }
				        if (input.Kind == "stormhorn") {
				            if (playerZdo == null || playerZdo.GetFloat(ZDOVars.s_health, 0f) <= 0f) return;
				            input.Data = JormungandrStormHorn.Point(playerZdo.GetPosition());
				            raw = JormungandrCoopProtocol.Encode(input);
				        }
				        // A player audio cue must be an allowed key and lie within 15 units of the
				        // sender, or 100 units for the three listed keys. It is then rebroadcast
				        // to the other members as audio.
				        if (input.Kind == "playerAudio")
				        {
				            if (!JormAudioBank.PlayerCue(input.Key) || !JormAudioBank.Point(input.Data, out float px, out float py, out float pz, out _, out _)) return;
				            Vector3 pos = new Vector3(px, py, pz);
				            Vector3 source = playerZdo != null ? playerZdo.GetPosition() : target.m_refPos;
				            // Example: poison_spit 80 units away passes the 100-unit limit, while
				            // a cue with any other key 20 units away fails the 15-unit limit.
				            float radius = input.Key == "vessel_spawn" || input.Key == "poison_spit" || input.Key == "poison_impact" ? 100f : 15f;
				            if ((source - pos).sqrMagnitude > radius * radius) return;
				            inputSequences[sender] = input.Sequence; input.Kind = "audio"; input.Player = 0L;
				            string notice = JormungandrCoopProtocol.Encode(input);
				            foreach (long member in members) if (member != sender) Relay(member, EventRpc, notice);
				            return;
				        }
				        // A horn from a non-owner while there is no pose and the stored boss is
				        // absent or not aggroed starts a transfer to that player. The horn is kept
				        // and replayed to them after the commit, not forwarded now.
				        if (input.Kind == "horn" && sender != controller && latestFrame.Length == 0 && (!EncounterPersistence.TryDecode(stored.Snapshot, out EncounterSnapshot sleeping) || !sleeping.Aggro)) { if (!TransferPending) BeginOwnerTransfer(sender, "dormant_horn", input); return; }
				        inputSequences[sender] = input.Sequence;
				        // Everything that reaches here goes only to the controller, which is the
				        // only peer simulating the boss.
				        Relay(controller, InputRpc, raw);
				    }
				    else if (RemoteController && FromServer(sender) && input.Lease == clientLease)
				        JormungandrCoopRuntime.ReceiveInput(input);
				}

				/// <summary>
				/// Serves a controller's depth-scale request. The key must be a 32-digit Guid
				/// matching the token of the current non-recall world scene, and that scene must
				/// have started at least 59 UtcNow units earlier. Each key spawns at most once and
				/// is recorded in a claims file next to the server store.
				/// </summary>
				private static void ServeDepthScale(JormungandrCoopProtocol.Input value)
				{
				    if (!Guid.TryParseExact(value.Key, "N", out Guid requestedId) || !JormAudioBank.Point(value.Data, out float x, out float y, out float z, out _, out _)) return;
				    if (!JormRagnarokArtRules.ReadScene(JormungandrCoopProtocol.DecodeInput(latestRagnarok)?.Data, out _, out _, out _, out double startedAt, out string sceneToken, out _, out bool recallScene) || recallScene || sceneToken != value.Key || JormungandrRespawnState.UtcNow - startedAt < 59d) return;
				    string path = ServerPath + ".depthscales";
				    try
				    {
				        List<string> claimed = new List<string>();
				        // Claims are stored as a comma list in BrainState. A file that exists but
				        // does not read is treated as an error instead of an empty list.
				        if (EncounterPersistence.TryRead(path, out EncounterSnapshot previous, out _)) claimed.AddRange(previous.BrainState.Split(','));
				        else if (File.Exists(path)) throw new InvalidDataException("Invalid depth-scale claim store");
				        if (!claimed.Contains(value.Key))
				        {
				            // Points more than 8700 units from the world origin horizontally are
				            // refused before spawning.
				            if (x * x + z * z > 8700f * 8700f || !JormungandrRagnarok.SpawnDepthScale(new Vector3(x, y, z), value.Key, controller)) return;
				            // Only the newest 128 claims are kept. An evicted key could spawn
				            // again later.
				            claimed.Add(value.Key); while (claimed.Count > 128) claimed.RemoveAt(0);
				            EncounterPersistence.SaveAtomic(path, new EncounterSnapshot { Position = Vector3.zero, Forward = Vector3.forward, Health = 1f, Maximum = 1f, BrainState = string.Join(",", claimed) });
				        }
				        // The controller gets depthScaleReady both for a new spawn and for an
				        // already claimed key.
				        value.Kind = "depthScaleReady"; value.Player = 0L;
				        Relay(controller, EventRpc, JormungandrCoopProtocol.Encode(value));
				    }
				    catch (Exception error) { JormungandrDiagnostics.LogException("NET_DEPTHSCALE_STORE", error); }
				}

				/// <summary>
				/// Sends an event from the controller to the server under the client lease.
				/// </summary>
				internal static void PublishEvent(JormungandrCoopProtocol.Input value)
				{
				    if (!RemoteController) return;
				    value.Lease = clientLease;
				    var server = world.GetServerPeer();
				    if (server != null) Relay(server.m_uid, EventRpc, JormungandrCoopProtocol.Encode(value));
				}

				/// <summary>
				/// Server side. Accepts events only from the ready controller member under the
				/// current lease, drops repeated sequences, and relays the rest to members. Clients
				/// pass matching events to the runtime.
				/// </summary>
				private static void OnCoopEvent(long sender, string raw)
				{
				    JormungandrCoopProtocol.Input value = JormungandrCoopProtocol.DecodeInput(raw);
				    if (value == null) return;
				    if (world != null && world.IsDedicated())
				    {
				        if (sender != controller || !members.Contains(sender) || !ReadyPeer(sender) || value.Lease != lease) return;
				        if (value.Kind == "depthScale") { ServeDepthScale(value); return; }
				        // The controller cannot set the world scene through events, because the
				        // server builds ragnarok scenes itself.
				        if (value.Kind == "ragnarok") return;
				        if (eventLedgerLease != lease) { eventLedgerLease = lease; ownerEvents.Clear(); ownerEventOrder.Clear(); }
				        // Sequences at or below 0, and repeats within the ledger, are dropped.
				        if (value.Sequence <= 0 || !ownerEvents.Add(value.Sequence)) return;
				        // The ledger holds 4096 sequences. The 4097th unique one evicts the
				        // oldest, which could then be accepted again.
				        ownerEventOrder.Enqueue(value.Sequence); if (ownerEventOrder.Count > 4096) ownerEvents.Remove(ownerEventOrder.Dequeue());
				        // After a despawn or unload the frame state is cleared, so the next frame
				        // counts as a first pose and owner-transition rules apply again.
				        if (value.Kind == "despawn" || value.Kind == "unload") { ClearHandoverCheckpoint(); latestFrame = ""; arenaServerFrame = null; lastFrameAt = -1f; }
				        // The controller receives its own event back only when the event names a
				        // player.
				        foreach (long member in members) if (member != controller || value.Player != 0L) Relay(member, EventRpc, raw);
				    }
				    else if (RemoteParticipant && FromServer(sender) && value.Lease == clientLease)
				        JormungandrCoopRuntime.ReceiveEvent(value);
				}

				/// <summary>
				/// On a dedicated server this is the stored encounter id, on a client the id from
				/// the last grant or ack. It is empty when the cached world is not the current
				/// ZNet.
				/// </summary>
				internal static string EncounterId { get { return world != null && world == ZNet.instance ? world.IsDedicated() ? stored.Encounter : clientEncounter : ""; } }

        /// <summary>
        /// True when Unity runs without a graphics device.
        /// </summary>
        internal static bool Headless => SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
        internal static bool DevelopmentAuthorized => ZNet.instance == null || HasSessionAuthority;

		/// <summary>
		/// Returns true only on a dedicated server with all three development settings on, for a
		/// ready peer whose socket host name is in ZNet's admin list. Reflection reads the private
		/// socket and admin list. Any exception denies, and fields that are missing leave the admin
		/// check false.
		/// </summary>
		private static bool ServerDebugAuthorized(long sender)
		{
		    if (world == null || !world.IsDedicated() || !Plugin.DevelopmentConfigured || Plugin.EnableLocalVisualTest?.Value != true || Plugin.AllowDeveloperToolsInMultiplayer?.Value != true || !ReadyPeer(sender)) return false;
		    try
		    {
		        ZNetPeer peer = world.GetPeers().Find(p => p.m_uid == sender);
		        object socket = peer == null ? null : AccessTools.Field(peer.GetType(), "m_socket")?.GetValue(peer);
		        string host = socket == null ? null : AccessTools.Method(socket.GetType(), "GetHostName", Type.EmptyTypes)?.Invoke(socket, null) as string;
		        object adminList = AccessTools.Field(typeof(ZNet), "m_adminList")?.GetValue(world);
		        bool wasHostAdmin = !string.IsNullOrEmpty(host) && adminList != null && AccessTools.Method(adminList.GetType(), "Contains", new Type[] { typeof(string) })?.Invoke(adminList, new object[] { host }) is bool result && result;
		        return JormungandrAuthorityRules.ServerDeveloperAllowed(Plugin.DevelopmentConfigured, Plugin.EnableLocalVisualTest?.Value ?? false, Plugin.AllowDeveloperToolsInMultiplayer?.Value ?? false, ReadyPeer(sender), wasHostAdmin);
		    }
		    catch (Exception error) { JormungandrDiagnostics.LogException("NET_DEBUG_AUTH", error); return false; }
		}
				/// <summary>
				/// Fixed at false. RemoteController and IsReplica both require it.
				/// </summary>
				internal static bool RemoteParticipant => false;
				internal static bool RemoteController => RemoteParticipant && simulationOwner;
				internal static bool IsReplica => RemoteParticipant && !simulationOwner;
				internal static bool CanParticipate => Player.m_localPlayer != null && HasSessionAuthority;
				internal static string CurrentLease => clientLease;
				/// <summary>
				/// Delegates to JormungandrAuthorityRules.LocalSolo using the server, dedicated and
				/// open flags and the player count of the current ZNet.
				/// </summary>
				internal static bool HasSessionAuthority
		    {
		        get
		        {
		            return ZNet.instance != null && JormungandrAuthorityRules.LocalSolo(ZNet.instance.IsServer(), ZNet.instance.IsDedicated(), ZNet.IsOpenServer(), ZNet.instance.GetNrOfPlayers());
		        }
		    }
        internal static bool CanSimulate => CanParticipate;
				/// <summary>
				/// On a client that has synced, extrapolates server time as the synced value plus
				/// unscaled seconds since the sync. A server, or a client before any sync, uses the
				/// local clock.
				/// </summary>
				internal static double ServerUtcNow
				{
				    get
				    {
				        return world != null && world == ZNet.instance && !world.IsServer() && serverClockAtSync > 0.0 ?
						serverClockAtSync + Math.Max(0f, Time.unscaledTime - clientClockAt) :
						JormungandrRespawnState.UtcNow;
				    }
				}
				/// <summary>
				/// Counts down from the remaining time at the last sync. For example, 100 remaining
				/// at sync and 30 seconds later gives 70. It never goes below 0.
				/// </summary>
				internal static double RespawnRemainingSeconds
				{
				    get { return Math.Max(0.0, clientRemaining - Math.Max(0f, Time.unscaledTime - clientClockAt)); }
				}
				/// <summary>
				/// The server clock never moves backwards. After the first sync it takes the larger
				/// of the message's ServerNow and the current extrapolation, so an ack delayed in
				/// transit cannot rewind it.
				/// </summary>
				private static void SyncRespawnClock(Message message)
				{
				    serverClockAtSync = serverClockAtSync > 0.0 ?
						Math.Max(message.ServerNow, ServerUtcNow) :
						message.ServerNow;
				    clientRespawnAt = message.RespawnAt;
				    clientRemaining = JormungandrRespawnState.Remaining(
						message.RespawnAt, message.ServerNow);
				    clientClockAt = Time.unscaledTime;
				}
				internal static float SoloHealth { get; private set; }
				internal static float CoopHealth { get; private set; }
				/// <summary>
				/// Client cache file for this world id: reward.txt or encounter.txt under the
				/// config folder.
				/// </summary>
				internal static string CachePath(bool reward)
				{ return System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "JormungandrWorldSerpent", "DedicatedCache", worldId.ToString(CultureInfo.InvariantCulture), reward ? "reward.txt" : "encounter.txt"); }
				/// <summary>
				/// Server store file for this world id. The depth-scale claims and the world scene
				/// use sibling files with extra suffixes.
				/// </summary>
				private static string ServerPath => System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "JormungandrWorldSerpent", "Dedicated", "world_" + worldId.ToString(CultureInfo.InvariantCulture) + ".txt");

				/// <summary>
				/// Patches ZNet.Shutdown with a prefix, so BeforeShutdown runs before the network
				/// closes.
				/// </summary>
				internal static void Install()
				{
				    patches = new HarmonyLib.Harmony("custom.jormungandr.worldserpent.dedicated_solo");
				    patches.Patch(AccessTools.Method(typeof(ZNet), "Shutdown"), prefix: new HarmonyMethod(typeof(JormungandrNetworkSession), nameof(BeforeShutdown)));
				}

		/// <summary>
		/// Runs the shutdown checkpoint directly, then removes the patch and marks the session
		/// inactive.
		/// </summary>
		internal static void Shutdown() { BeforeShutdown(); patches?.UnpatchSelf(); patches = null; active = false; }

				/// <summary>
				/// Checkpoints any running ragnarok timeline. On a controller it also flushes the
				/// encounter and pushes a final checkpoint while the server can still receive it.
				/// </summary>
				private static void BeforeShutdown()
				{
				    JormungandrRagnarok.Active?.CheckpointTimeline();
				    if (!RemoteController) return;
				    Plugin.Instance?.FlushNetworkEncounter();
				    PushNow();
				}

				/// <summary>
				/// Per-frame entry point. On a new ZNet instance it resets all session state.
				/// Without session authority it warns once and stops. Otherwise it ticks the forge
				/// smelter.
				/// </summary>
				internal static void Tick()
				{
				    using (JormungandrDiagnostics.Measure(JormPerformanceStage.NetworkSession))
				    {
				    if (world != ZNet.instance)
				    {
				        world = ZNet.instance;
				        soloWarning = false;
				        transport = null;
				        active = false;
				        controller = 0;
				        lease = clientLease = clientEncounter = "";
				        lastAckSequence = receivedSequence = sequence = 0;
				        worldId = 0;
				        nextReport = nextSave = nextHello = 0f;
				        stored = new Store();
				        // storeFault is cleared after the room reset, so the new world starts with
				        // a working store.
				        debugAuthorized = false; ResetWorldScene(); ResetCoopRoom(); storeFault = false;
				        serverClockAtSync = 0;
				        clientRespawnAt = 0;
				        clientRemaining = 0;
				        clientClockAt = Time.unscaledTime;
				    }
				    if (world == null)
				        return;
				    if (!HasSessionAuthority)
				    {
				        // The warning is shown once per stretch without authority, and only when a
				        // local player exists or the process is a dedicated server.
				        if (!soloWarning && (Player.m_localPlayer != null || world.IsDedicated()))
				        {
				            soloWarning = true;
				            Debug.LogWarning("[Jormungandr] FINAL SOLO RELEASE: Multiplayer is not supported. Start a local world with Start Server unchecked.");
				            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
				                "Jormungandr: SINGLEPLAYER ONLY — start a local world without a server.");
				        }
				        return;
				    }
				    // Clearing the flag lets the warning appear again if authority is lost later.
				    soloWarning = false;
				    JormungandrForgeSmelter.Tick();
				    }
				}

				/// <summary>
				/// Linear search over the current peers. It is false for unknown or not-ready ids
				/// and when no world exists.
				/// </summary>
				private static bool ReadyPeer(long id)
				{
				    if (world == null) return false;
				    foreach (var peer in world.GetPeers())
				        if (peer.m_uid == id && peer.IsReady()) return true;
				    return false;
				}

				/// <summary>
				/// Only on a non-server instance, and only when the sender is the server peer's
				/// uid.
				/// </summary>
				private static bool FromServer(long sender)
				{ return world != null && !world.IsServer() && world.GetServerPeer()?.m_uid == sender; }

				/// <summary>
				/// Text fields travel as base64, so a '|' inside them cannot break the separators.
				/// Null encodes as an empty string.
				/// </summary>
				private static string B64(string value)
				{ return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value ?? "")); }
				/// <summary>
				/// Throws FormatException on malformed input, which Parse catches.
				/// </summary>
				private static string Un64(string value)
				{ return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(value)); }

				/// <summary>
				/// Writes the JRMNET3 layout of 17 pipe-separated parts: tag, five base64 texts,
				/// numbers in invariant culture with round-trip floats, 0/1 flags, and the
				/// encounter id last.
				/// </summary>
				private static string EncodeMessage(Message message)
				{
				    return string.Join("|", "JRMNET3", B64(message.Version), B64(message.Lease),
				        B64(message.Snapshot), B64(message.Reward), B64(message.Reason),
				        message.World.ToString(Invariant), message.Sequence.ToString(Invariant),
				        message.Dead ? "1" : "0", message.SoloHealth.ToString("R", Invariant),
				        message.CoopHealth.ToString("R", Invariant), message.RespawnAt.ToString(Invariant),
				        message.ServerNow.ToString(Invariant), message.Owner ? "1" : "0",
				        message.Members.ToString(Invariant), message.DebugAuthorized ? "1" : "0", B64(message.Encounter));
				}
				/// <summary>
				/// Accepts three layouts: JRMNET1 with 11 parts, JRMNET2 with 13, and JRMNET3 with
				/// 14 to 17 parts and an owner flag of 0/1. Fields a layout lacks take defaults.
				/// For example, a 15-part JRMNET3 message reads Members from part 14 and gets
				/// DebugAuthorized false and an empty Encounter.
				/// </summary>
				private static Message Parse(string raw)
				{
				    // Empty input and input over 120000 characters are rejected before splitting.
				    if (string.IsNullOrEmpty(raw) || raw.Length > 120000) return null;
				    try
				    {
				        string[] a = raw.Split('|');
				        bool oldest = a.Length == 11 && a[0] == "JRMNET1";
				        bool older = a.Length == 13 && a[0] == "JRMNET2";
				        // a[13] is read only after the length check succeeds, so shorter arrays
				        // cannot go out of range.
				        bool current = (a.Length == 14 || a.Length == 15 || a.Length == 16 || a.Length == 17) && a[0] == "JRMNET3" && (a[13] == "0" || a[13] == "1");
				        if ((!oldest && !older && !current) || (a[8] != "0" && a[8] != "1")) return null;
				        return new Message
				        {
				            Version = Un64(a[1]),
				            Lease = Un64(a[2]),
				            Snapshot = Un64(a[3]),
				            Reward = Un64(a[4]),
				            Reason = Un64(a[5]),
				            World = long.Parse(a[6], Invariant),
				            Sequence = long.Parse(a[7], Invariant),
				            Dead = a[8] == "1",
				            SoloHealth = float.Parse(a[9], Invariant),
				            CoopHealth = float.Parse(a[10], Invariant),
				            RespawnAt = oldest ? 0 : long.Parse(a[11], Invariant),
				            ServerNow = oldest ? 0 : long.Parse(a[12], Invariant),
				            Owner = current && a[13] == "1",
				            Members = a.Length >= 15 ? int.Parse(a[14], Invariant) : 1,
				            DebugAuthorized = a.Length >= 16 && a[15] == "1",
				            Encounter = a.Length == 17 ? Un64(a[16]) : ""
				        };
				    }
				    catch (FormatException)
				    {
				        // Bad base64 or number text yields null instead of an exception, and every
				        // caller treats null as a rejection.
				        return null;
				    }
				    catch (OverflowException)
				    {
				        return null;
				    }
				}
				/// <summary>
				/// Encodes and sends one message. Failures are logged under the RPC name instead of
				/// thrown.
				/// </summary>
				private static void Send(long target, string name, Message message)
				{
				    try { transport?.InvokeRoutedRPC(target, name, EncodeMessage(message)); }
				    catch (Exception error) { JormungandrDiagnostics.LogException("NET_SEND_" + name, error); }
				}

				/// <summary>
				/// Server side. The first failing check decides the deny text, in this order:
				/// version, world id, store fault, peer readiness. A hello that passes all of them
				/// joins the room.
				/// </summary>
				private static void OnHello(long sender, string raw)
				{
				    if (world == null || !world.IsDedicated() || worldId == 0) return;
				    Message hello = Parse(raw);
				    string error = hello == null || hello.Version != "0.13.513"
				        ? "Server und Client benötigen dieselbe Jörmungandr-Version."
				        : hello.World != worldId
				            ? "Die Weltkennung stimmt nicht überein."
				            : storeFault
				                ? "Der gespeicherte Serverzustand konnte nicht gelesen werden."
				                : !ReadyPeer(sender)
				                    ? "Die Verbindung zur Welt ist noch nicht bereit."
				                    : "";
				    if (error.Length > 0)
				    {
				        Send(sender, DenyRpc, new Message { Reason = error });
				        return;
				    }
				    JoinCoopRoom(sender);
				}

				/// <summary>
				/// Rejects null texts, invalid deadlines and invalid encounter ids. A non-empty
				/// snapshot must decode with a maximum in (0, 100000000] and pass the three
				/// brain-state validators. A non-empty reward only has to decode.
				/// </summary>
				private static bool ValidState(Message message)
				{
				    if (message == null || message.Snapshot == null || message.Reward == null || !JormungandrRespawnState.ValidDeadline(message.RespawnAt) || !JormungandrAuthorityRules.ValidEncounterId(message.Encounter)) return false;
				    if (message.Snapshot.Length > 0 && (!EncounterPersistence.TryDecode(message.Snapshot, out EncounterSnapshot snapshot) || snapshot.Maximum <= 0f || snapshot.Maximum > 100000000f || !JormungandrRageBreaches.ValidateBreachSnapshot(snapshot.BrainState) || !JormungandrCombatController.ValidateSpecialSnapshot(snapshot.BrainState) || !JormungandrCombatController.ValidateRegular(snapshot.BrainState))) return false;
				    return message.Reward.Length == 0 || EncounterPersistence.TryDecode(message.Reward, out EncounterSnapshot reward);
				}
				/// <summary>
				/// An empty value deletes the cache files. An undecodable one throws so the
				/// caller's catch handles it. Otherwise the snapshot is written atomically.
				/// </summary>
				private static void WriteCache(string path, string raw)
				{
				    if (raw.Length == 0)
				    {
				        EncounterPersistence.DeleteAll(path);
				        return;
				    }
				    if (!EncounterPersistence.TryDecode(raw, out EncounterSnapshot snapshot))
				        throw new InvalidDataException("Invalid network checkpoint");
				    EncounterPersistence.SaveAtomic(path, snapshot);
				}

				/// <summary>
				/// Client side. Rejects grants that fail validation, carry a retired lease, or
				/// repeat the current lease with an older sequence. A grant with the same lease and
				/// role only refreshes ack and clock state. Any other grant switches lease and role
				/// and reloads the encounter.
				/// </summary>
				private static void OnGrant(long sender, string raw)
				{
				    if (!FromServer(sender)) return;
				    Message grant = Parse(raw);
				    if (!ValidState(grant) || grant.Version != "0.13.513" || grant.World != world.GetWorldUID()
				        || string.IsNullOrEmpty(grant.Lease) || !FiniteHealth(grant.SoloHealth)
				        || !FiniteHealth(grant.CoopHealth) || grant.ServerNow <= 0) return;
				    if (grant.Members < 1 || grant.Members > 256 || !JormungandrAuthorityRules.ValidEncounterId(grant.Encounter)) return;
				    if (retiredClientLeases.Contains(grant.Lease)) return;
				    ParticipantCount = grant.Members;
				    // The participant count is taken before the stale-sequence check, so even an
				    // ignored duplicate grant updates it.
				    if (grant.Lease == clientLease && grant.Sequence < lastAckSequence) return;
				    debugAuthorized = grant.DebugAuthorized;
				    // The snapshot is passed through ImportCheckpointHome before it reaches any
				    // cache file.
				    clientEncounter = grant.Encounter; grant.Snapshot = JormungandrCoopRuntime.ImportCheckpointHome(grant.Snapshot);
				    if (active && grant.Lease == clientLease && grant.Owner == simulationOwner)
				    {
				        lastAckSequence = grant.Sequence;
				        lastAck = Time.unscaledTime;
				        SyncRespawnClock(grant);
				        // Replicas always reload from the grant. An owner reloads only for a
				        // restore_cache grant while no boss is active, which OnCheckpoint sends
				        // when it kept its checkpoint against an empty one.
				        if (IsReplica || (grant.Owner && grant.Reason == "restore_cache" && Plugin.Instance?.ActiveBoss == null))
				        {
				            try
				            {
				                WriteCache(CachePath(false), grant.Dead ? "" : grant.Snapshot);
				                WriteCache(CachePath(true), grant.Reward);
				                Plugin.Instance?.AcceptNetworkEncounter(grant.Dead);
				            }
				            catch (Exception error) { JormungandrDiagnostics.LogException("NET_REPLICA_CACHE", error); }
				        }
				        return;
				    }
				    try
				    {
				        if (JormungandrDiagnostics.Advanced(JormungandrDiagnostics.CaptureOption.OwnerHandover)) JormungandrDiagnostics.Trace(JormungandrDiagnostics.CaptureOption.OwnerHandover, "DIAG_GRANT_BEFORE", "oldOwner=" + simulationOwner + " newOwner=" + grant.Owner + " " + JormungandrDiagnostics.BossSummary(Plugin.Instance?.ActiveBoss) + " " + JormungandrDiagnostics.CheckpointSummary(grant.Snapshot), true);
				        // The running encounter is suspended before the caches are overwritten, so
				        // it does not run on files being replaced.
				        if (active) Plugin.Instance?.SuspendNetworkEncounter();
				        active = false;
				        // The old lease is retired, so a late grant for it cannot switch this
				        // client back.
				        if (clientLease.Length > 0 && clientLease != grant.Lease) retiredClientLeases.Add(clientLease);
				        worldId = grant.World;
				        WriteCache(CachePath(false), grant.Dead ? "" : grant.Snapshot);
				        WriteCache(CachePath(true), grant.Reward);
				        clientLease = grant.Lease;
				        simulationOwner = grant.Owner;
				        JormungandrCoopRuntime.ResetReplica();
				        // Continuing from the server's sequence keeps the next checkpoint above
				        // receivedSequence.
				        sequence = lastAckSequence = grant.Sequence;
				        SoloHealth = grant.SoloHealth;
				        CoopHealth = grant.CoopHealth;
				        lastAck = Time.unscaledTime;
				        SyncRespawnClock(grant);
				        Plugin.Instance?.AcceptNetworkEncounter(grant.Dead);
				        active = true;
				        // A frozen release from an earlier lease is dropped, so a later freeze
				        // builds a new one.
				        frozenRelease = null;
				        nextSave = 0f;
				        if (JormungandrDiagnostics.Advanced(JormungandrDiagnostics.CaptureOption.OwnerHandover)) JormungandrDiagnostics.Trace(JormungandrDiagnostics.CaptureOption.OwnerHandover, "DIAG_GRANT_AFTER", "owner=" + simulationOwner + " " + JormungandrDiagnostics.BossSummary(Plugin.Instance?.ActiveBoss), true);
				        JormungandrDiagnostics.Event("NET_CLIENT_READY", "world=" + worldId + " restored=" + (grant.Snapshot.Length > 0) + " owner=" + simulationOwner);
				    }
				    catch (Exception error)
				    {
				        JormungandrDiagnostics.LogException("NET_GRANT", error);
				    }
				}

				internal static string FullTestState
				{
				    get
				    {
				        return "active=" + active +
                            " role=" + (RemoteController ? "controller" : IsReplica ? "replica" : (world != null && world.IsDedicated()) ? "dedicated" : "solo") +
						" world=" + worldId +
						" encounter=" + EncounterId +
						" lease=" + (world != null && world.IsDedicated() ? lease : clientLease) +
						" members=" + members.Count +
						" controller=" + controller +
						" sequence=" + sequence +
						" received=" + receivedSequence +
						" ackAge=" + (Time.unscaledTime - lastAck).ToString("F2", Invariant) +
						" ownerSeenAge=" + (Time.unscaledTime - lastSeen).ToString("F2", Invariant) +
						" storeFault=" + storeFault +
						" snapshotChars=" + stored.Snapshot.Length +
						" rewardChars=" + stored.Reward.Length +
						" partyFresh=" + HasFreshParty;
				    }
				}

				/// <summary>
				/// Accepts values in (0, 1000000]. NaN fails the first comparison.
				/// </summary>
				private static bool FiniteHealth(float value)
				{
				    return value > 0f && value <= 1000000f && !float.IsInfinity(value);
				}

				/// <summary>
				/// Controller side. Sends a checkpoint to the server and schedules the next one 2
				/// seconds later. It does nothing while a freeze release is being built, so no
				/// regular checkpoint slips in during the handover.
				/// </summary>
				internal static void PushNow()
				{
				    if (!RemoteController || freezingClient) return;
				    nextSave = Time.unscaledTime + 2f;
				    var server = world.GetServerPeer();
				    if (server == null) return;
				    try
				    {
				        Send(server.m_uid, SaveRpc, new Message
				        {
				            Lease = clientLease,
				            World = worldId,
				            Sequence = ++sequence,
				            Snapshot = Plugin.Instance?.CaptureNetworkEncounter(12000) ?? "",
				            Reward = ReadCheckpoint(CachePath(true)),
				            Dead = Plugin.Instance?.NetworkEncounterDead ?? false
				        });
				    }
				    catch (Exception error) { JormungandrDiagnostics.LogException("NET_CAPTURE", error); }
				}

				/// <summary>
				/// Asks the server to reset the respawn deadline. Whether it happens is decided by
				/// ServerDebugAuthorized, and the answer comes back in an ack.
				/// </summary>
				internal static string RequestRespawnReset()
				{
				    if (!RemoteController || !Plugin.TestActionsEnabled) return "Keine Testberechtigung.";
				    var server = world.GetServerPeer();
				    if (server == null) return "Server nicht erreichbar.";
				    Send(server.m_uid, SaveRpc, new Message { Lease = clientLease, World = worldId, Sequence = ++sequence, Reason = "debug_respawn_reset" });
				    return "Cooldown-Reset beim Server angefragt (EnableLocalVisualTest muss dort aktiv sein).";
				}

				/// <summary>
				/// Re-encodes a cache file into checkpoint text. A missing or unreadable file gives
				/// an empty string.
				/// </summary>
				private static string ReadCheckpoint(string path)
				{
				    if (!EncounterPersistence.TryRead(path, out EncounterSnapshot snapshot, out _))
				        return "";
				    return EncounterPersistence.Encode(snapshot);
				}

				/// <summary>
				/// Server handler for checkpoints from the controller. It checks the message,
				/// handles the two test reasons, enforces the respawn cooldown, keeps live or
				/// complete state against regressions, writes the new store and then acks. An
				/// owner_release commits the transfer instead of acking.
				/// </summary>
				private static void OnCheckpoint(long sender, string raw)
				{
				    if (world == null || !world.IsDedicated() || storeFault || sender != controller) return;
				    Message message = Parse(raw);
				    if (!ValidState(message) || message.Version != "0.13.513" || message.World != worldId
				        || message.Lease != lease || message.Sequence <= receivedSequence || !ReadyPeer(sender)) return;
				    try
				    {
				        long nowForGrace = JormungandrRespawnState.UtcNow;
				        // A release only counts while a transfer is pending. Otherwise it is
				        // dropped without an ack.
				        bool release = message.Reason == "owner_release";
				        if (release && !TransferPending) return;
				        // A release that would erase a live boss is ignored. The transfer stays
				        // pending and the freeze request is retried.
				        if (release && !message.Dead && stored.Snapshot.Length > 0 && message.Snapshot.Length == 0) { JormungandrDiagnostics.Event("NET_TRANSFER_RETAINED", "reason=empty_release_snapshot"); return; }
				        if (message.Reason == "debug_owner_transfer_455")
				        {
				            // Test requests still use up their sequence and count as liveness.
				            receivedSequence = message.Sequence; lastSeen = Time.unscaledTime;
				            string result = RequestAttackHandoverServer(sender);
				            Send(sender, AckRpc, new Message { Lease = lease, World = worldId, Sequence = receivedSequence, RespawnAt = stored.RespawnAt, ServerNow = nowForGrace, Encounter = stored.Encounter, Reason = result });
				            return;
				        }
				        if (message.Reason == "debug_respawn_reset")
				        {
				            bool authorized = ServerDebugAuthorized(sender);
				            if (authorized)
				            {
				                // The reset sets the deadline to the current time and leaves the
				                // rest of the record unchanged.
				                Store resetRequested = new Store { Snapshot = stored.Snapshot, Reward = stored.Reward, Dead = stored.Dead, RespawnAt = nowForGrace, Encounter = stored.Encounter };
				                SaveStore(resetRequested); stored = resetRequested;
				                JormungandrDiagnostics.Event("RESPAWN_DEBUG_RESET", "scope=server peer=" + sender + " deadline=" + nowForGrace);
				            }
				            receivedSequence = message.Sequence;
				            lastSeen = Time.unscaledTime;
				            Send(sender, AckRpc, new Message { Lease = lease, World = worldId, Sequence = receivedSequence, RespawnAt = stored.RespawnAt, ServerNow = nowForGrace, Encounter = stored.Encounter, Reason = authorized ? "Respawn-Cooldown zurückgesetzt." : "Server hat den Test-Reset nicht freigegeben (EnableLocalVisualTest)." });
				            return;
				        }
				        // A live checkpoint while the boss is dead with time remaining is refused,
				        // which keeps the cooldown in force.
				        if (stored.Dead && !message.Dead
				            && JormungandrRespawnState.Remaining(stored.RespawnAt, nowForGrace) > 0.0)
				        {
				            Send(sender, DenyRpc, new Message
				            { Reason = "Jörmungandr kehrt erst in " + JormungandrRespawnState.Format(JormungandrRespawnState.Remaining(stored.RespawnAt, nowForGrace)) + " zurück." });
				            JormungandrDiagnostics.Event("NET_RESPAWN_BLOCKED", "deadline=" + stored.RespawnAt);
				            return;
				        }
        // An empty live checkpoint against a stored live boss is kept back, and the owner gets a
        // restore_cache grant, when the owner has sent no pose yet or the stored boss is aggroed.
        // Otherwise it falls through and clears the snapshot.
        if (!stored.Dead && !message.Dead && stored.Snapshot.Length > 0 && message.Snapshot.Length == 0)
				            {
				                if (lastFrameAt < 0f || (EncounterPersistence.TryDecode(stored.Snapshot, out EncounterSnapshot previous) && previous.Aggro))
				                {
				                    receivedSequence = message.Sequence; lastSeen = Time.unscaledTime;
				                    JormungandrDiagnostics.Event("NET_CHECKPOINT_RETAINED", "reason=" + (lastFrameAt < 0f ? "empty_before_first_pose" : "empty_engaged_checkpoint") + " peer=" + sender);
				                    Message p = GrantFor(sender); p.Reason = "restore_cache"; Send(sender, GrantRpc, p);
				                    return;
				                }
				            }
				            string reward = message.Reward;
				            // When the boss is already dead and stays dead, the committed reward
				            // may only move forward, as judged by RewardProgressAllowed.
				            if (stored.Dead && message.Dead &&
				                EncounterPersistence.TryDecode(stored.Reward, out EncounterSnapshot committedSnapshot) &&
				                JormungandrLifecycleRules.TryReward(committedSnapshot.BrainState, out string committedToken,
				                    out int committedStage, out int committedFlags, out double committedStart))
				            {
				                if (EncounterPersistence.TryDecode(reward, out EncounterSnapshot candidateSnapshot))
				                {
				                    // A candidate that decodes but cannot be read as a reward, or
				                    // that goes backwards, is replaced by the stored reward.
				                    if (!JormungandrLifecycleRules.TryReward(candidateSnapshot.BrainState,
				                            out string candidateToken, out int candidateStage,
				                            out int candidateFlags, out _) ||
				                        !JormungandrAuthorityRules.RewardProgressAllowed(committedToken, committedStage,
				                            committedFlags, candidateToken, candidateStage, candidateFlags))
				                    {
				                        reward = stored.Reward;
				                        JormungandrDiagnostics.Event("NET_REWARD_RETAINED", "reason=token_or_flags_regression");
				                    }
				                }
				                // An empty reward may clear the stored one only when the committed
				                // reward is complete, its heart stage is done, and bit 16 of the
				                // stage is set whenever a start time is recorded.
				                if (reward.Length == 0)
				                {
				                    if (!JormungandrPolishRules.RewardComplete(committedFlags, committedStage) ||
				                        !JormungandrLifecycleRules.HeartComplete(committedStage) ||
				                        (committedStart > 0.0 && (committedStage & 16) == 0))
				                    {
				                        reward = stored.Reward;
				                        JormungandrDiagnostics.Event("NET_REWARD_RETAINED", "reason=incomplete_reward");
				                    }
				                }
				            }
				        // A dead record has no snapshot. RespawnAt comes from AfterDeath when dead
				        // and is 0 when alive.
				        Store next = new Store
				        {
				            Snapshot = message.Dead ? "" : message.Snapshot,
				            Reward = reward,
				            Dead = message.Dead,
				            Encounter = JormungandrAuthorityRules.EncounterForCheckpoint(stored.Encounter, stored.Dead, message.Dead, message.Snapshot.Length > 0, Guid.NewGuid().ToString("N")),
				            RespawnAt = message.Dead
				                ? JormungandrRespawnState.AfterDeath(
				                    stored.RespawnAt, stored.Dead, nowForGrace)
				                : 0
				        };
				        // If the record is over budget nothing is saved, acked or sequenced, so a
				        // release stays pending.
				        if (!FitsStore(next)) { JormungandrDiagnostics.Event("NET_CHECKPOINT_RETAINED", "reason=store_budget peer=" + sender + " release=" + release); return; }
				        SaveStore(next);
				        // RESPAWN_STARTED is logged only on the live-to-dead transition.
				        if (next.Dead && !stored.Dead)
				            JormungandrDiagnostics.Event("RESPAWN_STARTED", "seconds=14400 deadline=" + next.RespawnAt);
				        stored = next;
				        // The durable time moves forward and the remembered pose is dropped, so an
				        // older pose cannot overwrite this checkpoint later.
				        durableCheckpointAt = Time.unscaledTime; ClearHandoverCheckpoint();
				        // Runs after stored is replaced, because it reads the new death and reward
				        // state.
				        RefreshWorldSceneFromReward(false);
				        receivedSequence = message.Sequence;
				        lastSeen = Time.unscaledTime;
				        // A release gets no ack. CompleteOwnerTransfer sends new grants to every
				        // member instead.
				        if (release) { CompleteOwnerTransfer(); return; }
				        Send(sender, AckRpc, new Message
				        {
				            Lease = lease,
				            World = worldId,
				            Sequence = receivedSequence,
				            RespawnAt = stored.RespawnAt,
				            ServerNow = JormungandrRespawnState.UtcNow,
				            Encounter = stored.Encounter
				        });
				        // The save log is throttled to one line per 10 seconds.
				        if (Time.unscaledTime >= nextReport)
				        {
				            nextReport = Time.unscaledTime + 10f;
				            JormungandrDiagnostics.Event("NET_CHECKPOINT_SAVED", "peer=" + sender + " sequence=" + receivedSequence + " alive=" + (stored.Snapshot.Length > 0) + " dead=" + stored.Dead + " respawnAt=" + stored.RespawnAt);
				        }
				    }
				    catch (Exception error)
				    {
				        // Any failure in this handler marks the store faulted, and TickCoopRoom
				        // then dissolves the room until the world changes.
				        storeFault = true;
				        Send(sender, DenyRpc, new Message
				        {
				            Reason = "Der Server konnte den Bosszustand nicht speichern. Boss pausiert; bitte das Serverlog prüfen."
				        });
				        JormungandrDiagnostics.LogException("NET_STORE_SAVE", error);
				    }
				}

				/// <summary>
				/// Encodes only the store fields with the message encoder. Unset fields keep their
				/// defaults.
				/// </summary>
				private static string StoreEnvelope(Store next)
				{
				    return EncodeMessage(new Message { Snapshot = next.Snapshot, Reward = next.Reward, Dead = next.Dead, RespawnAt = next.RespawnAt, Encounter = next.Encounter });
				}

				/// <summary>
				/// The store budget is 32768 UTF-8 bytes of the encoded record.
				/// </summary>
				private static bool FitsStore(Store next)
				{
				    return System.Text.Encoding.UTF8.GetByteCount(StoreEnvelope(next)) <= 32768;
				}

				/// <summary>
				/// Rechecks the cap and throws, so no caller can write an oversize file even
				/// without calling FitsStore first.
				/// </summary>
				private static void SaveStore(Store next)
				{
				    string envelope = StoreEnvelope(next);
				    if (System.Text.Encoding.UTF8.GetByteCount(envelope) > 32768)
				        throw new InvalidDataException("Server checkpoint exceeds persistence envelope");
				    // The envelope goes in BrainState. Position, forward and health are fixed
				    // values, so the generic snapshot writer can store it atomically.
				    EncounterPersistence.SaveAtomic(ServerPath, new EncounterSnapshot { Position = Vector3.zero, Forward = Vector3.forward, Health = 1f, Maximum = 1f, BrainState = envelope });
				}
				/// <summary>
				/// Client side. Accepts an ack only from the server for this lease and world, for a
				/// sequence already sent and not below the last ack, with a valid deadline and a
				/// positive server time. A non-empty Reason is shown to the player.
				/// </summary>
				private static void OnAck(long sender, string raw)
				{
				    if (!FromServer(sender)) return;
				    Message ack = Parse(raw);
				    if (ack == null || ack.Lease != clientLease || ack.World != worldId
				        || ack.Sequence > sequence || ack.Version != "0.13.513"
				        || !JormungandrRespawnState.ValidDeadline(ack.RespawnAt)
				        || ack.ServerNow <= 0) return;
				    if (ack.Sequence < lastAckSequence) return;
				    lastAckSequence = ack.Sequence;
				    // The encounter id is updated only when the ack carries a valid one.
				    if (JormungandrAuthorityRules.ValidEncounterId(ack.Encounter)) clientEncounter = ack.Encounter;
				    SyncRespawnClock(ack);
				    lastAck = Time.unscaledTime;
				    if (!string.IsNullOrEmpty(ack.Reason))
				        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, JormungandrLocalization.L(ack.Reason));
				}

				/// <summary>
				/// Any parseable deny from the server suspends the local encounter. The on-screen
				/// reason is throttled to once per 15 seconds.
				/// </summary>
				private static void OnDeny(long sender, string raw)
				{
				    if (!FromServer(sender)) return;
				    Message deny = Parse(raw);
				    if (deny == null) return;
				    if (active) { active = false; Plugin.Instance?.SuspendNetworkEncounter(); }
				    if (Time.unscaledTime >= nextReport)
				    {
				        nextReport = Time.unscaledTime + 15f;
				        JormungandrDiagnostics.Event("NET_SESSION_WAIT", deny.Reason);
				        Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
				            JormungandrLocalization.L(deny.Reason));
				    }
				}
				/// <summary>
				/// True on the controller for 2.5 seconds after a freeze request under the current
				/// lease.
				/// </summary>
				internal static bool DrainRegular { get { return RemoteController && regularDrainLease == clientLease && Time.unscaledTime < regularDrainUntil; } }
				/// <summary>
				/// Transfer state on the server: target, reason, retry and watchdog times, and a
				/// held horn input. On the client, frozenRelease and freezingClient track a release
				/// in progress.
				/// </summary>
				const string FreezeRpc = "JRM453_FreezeOwner"; const string WorldSceneRpc = "JRM510_WorldScene"; private static long transferTarget; private static float nextDeadControllerCheck; private static string transferReason = ""; private static float nextFreeze, transferBegan, nextTransferWarning; private static JormungandrCoopProtocol.Input transferHorn; private static Message frozenRelease; private static bool freezingClient; private static string regularDrainLease = ""; private static float regularDrainUntil;
				/// <summary>
				/// A nonzero transferTarget is the only marker of a pending transfer.
				/// </summary>
				private static bool TransferPending { get { return transferTarget != 0; } }
				internal static bool RemoteSimulationUnavailable { get { return ZNet.instance != null && !ZNet.instance.IsServer() && !RemoteParticipant; } }
				/// <summary>
				/// Clears only the server's pending transfer. ResetTransfer below also clears the
				/// client's freeze state and retired leases.
				/// </summary>
				private static void ClearPendingTransfer() { transferTarget = 0; transferReason = ""; nextTransferWarning = transferBegan = nextFreeze = 0f; transferHorn = null; }
				private static void ResetTransfer() { ClearPendingTransfer(); frozenRelease = null; freezingClient = false; retiredClientLeases.Clear(); regularDrainUntil = 0f; regularDrainLease = ""; }
				/// <summary>
				/// Refuses when a transfer is pending, the target is 0 or already the controller,
				/// or either peer is not ready. Otherwise it records the target and asks the owner
				/// to freeze at once.
				/// </summary>
				private static void BeginOwnerTransfer(long target, string reason, JormungandrCoopProtocol.Input horn = null)
				{ if (TransferPending || target == 0 || target == controller || !ReadyPeer(target) || !ReadyPeer(controller)) return; TraceOwnerBefore(reason); transferTarget = target; transferReason = reason; transferHorn = horn; nextFreeze = 0f; transferBegan = Time.unscaledTime; nextTransferWarning = transferBegan + TimeoutSeconds; ResetDistanceCandidate(); JormungandrDiagnostics.Event("NET_TRANSFER_BEGIN", "old=" + controller + " target=" + target + " reason=" + reason); RequestTransferFreeze(); }
				/// <summary>
				/// Resends the freeze to the controller every second, or every 0.25 seconds for the
				/// test handover, until the release arrives. A pending transfer is logged every
				/// TimeoutSeconds.
				/// </summary>
				private static void RequestTransferFreeze()
				{ if (!TransferPending || !ReadyPeer(controller) || Time.unscaledTime < nextFreeze) return; if (Time.unscaledTime >= nextTransferWarning) { nextTransferWarning = Time.unscaledTime + TimeoutSeconds; JormungandrDiagnostics.Event("NET_TRANSFER_WATCHDOG", "age=" + (Time.unscaledTime - transferBegan) + " reason=" + transferReason + " controller=" + controller + " target=" + transferTarget); } nextFreeze = Time.unscaledTime + (transferReason == "debug_attack_handover_455" ? 0.25f : 1f); Send(controller, FreezeRpc, new Message { World = worldId, Lease = lease, Reason = transferReason }); }
				/// <summary>
				/// Owner side. A repeat request for the same lease resends the stored
				/// frozenRelease. Otherwise the boss may defer while an attack cannot be released
				/// yet, and the server retries. When it can release, it captures a release
				/// checkpoint, checks it against a 32600-byte limit that is stricter than the
				/// server's 32768, suspends the encounter, retires the lease and sends the release.
				/// </summary>
				private static void OnFreezeForTransfer(long sender, string raw)
				{ if (!FromServer(sender)) return; Message request = Parse(raw); if (request == null || request.Version != "0.13.513" || request.World != worldId || request.Lease != clientLease) return; if (frozenRelease != null && frozenRelease.Lease == request.Lease) { Send(sender, SaveRpc, frozenRelease); return; } if (!RemoteController) return; regularDrainLease = clientLease; regularDrainUntil = Time.unscaledTime + 2.5f; try { Plugin plugin = Plugin.Instance; if (plugin == null) return; bool breachDefers = false; bool specialDefers = false; JormungandrWorldBoss boss = plugin.ActiveBoss; if (boss?.SharedHealth?.Dead == false && boss.Combat != null && !boss.Combat.CanReleaseAttack(out breachDefers, out specialDefers, out string deferReason)) { JormungandrDiagnostics.Event("NET_TRANSFER_DEFER", "reason=" + deferReason + " lease=" + clientLease); return; } plugin.FlushNetworkEncounter(); JormungandrRagnarok.Active?.CheckpointTimeline(); Message release = new Message { Lease = clientLease, World = worldId, Reason = "owner_release", Snapshot = plugin.CaptureNetworkEncounter(12000, breachDefers, specialDefers, boss?.SharedHealth?.Dead == false && boss.Combat != null), Reward = ReadCheckpoint(CachePath(true)), Dead = plugin.NetworkEncounterDead }; if (!ValidState(release) || (!release.Dead && boss?.SharedHealth?.Dead == false && release.Snapshot.Length == 0) || System.Text.Encoding.UTF8.GetByteCount(EncodeMessage(new Message { Snapshot = release.Snapshot, Reward = release.Reward, Dead = release.Dead })) > 32600) { JormungandrDiagnostics.Event("NET_TRANSFER_DEFER", "reason=invalid_or_oversize_release"); return; } if (boss?.SharedHealth?.Dead == false && boss.Combat != null) JormungandrDiagnostics.Event("NET_REGULAR_HANDOVER_RELEASE", "lease=" + clientLease + " snapshot=" + release.Snapshot.Length); if (specialDefers) JormungandrDiagnostics.Event("NET_SPECIAL_HANDOVER_RELEASE", "lease=" + clientLease + " snapshot=" + release.Snapshot.Length); if (breachDefers) JormungandrDiagnostics.Event("NET_BREACH_HANDOVER_RELEASE", "lease=" + clientLease + " snapshot=" + release.Snapshot.Length); freezingClient = true; retiredClientLeases.Add(clientLease); try { plugin.SuspendNetworkEncounter(); } finally { active = false; freezingClient = false; } release.Reward = ReadCheckpoint(CachePath(true)); release.Sequence = ++sequence; if (!ValidState(release)) return; frozenRelease = release; JormungandrDiagnostics.Event("NET_TRANSFER_FROZEN", "lease=" + clientLease + " seq=" + release.Sequence + " snapshot=" + release.Snapshot.Length + " dead=" + release.Dead); Send(sender, SaveRpc, release); } catch (Exception error) { JormungandrDiagnostics.LogException("NET_TRANSFER_FREEZE", error); } }
				/// <summary>
				/// Commits the transfer. If the target is gone or dead, it picks the preferred
				/// ready member, then falls back to the previous owner, and drops the held horn. A
				/// new lease and fresh frame and input state follow, then grants to all members.
				/// The horn is replayed to a new owner under the new lease.
				/// </summary>
				private static void CompleteOwnerTransfer()
				{ long previous = controller, target = transferTarget; string reason = transferReason; JormungandrCoopProtocol.Input horn = transferHorn; ClearPendingTransfer(); if (!members.Contains(target) || !ReadyPeer(target) || !IsLivingSimulationPeer(target)) { target = 0; float best = float.PositiveInfinity; foreach (long peer in members) { if (!ReadyPeer(peer)) continue; float d = DistanceToLatestBoss(peer, arenaServerFrame); if (target == 0 || PreferSimulationPeer(peer, target, d, best)) { target = peer; best = d; } } if (target == 0 && ReadyPeer(previous)) target = previous; horn = null; } controller = target; lease = target == 0 ? "" : Guid.NewGuid().ToString("N"); lastSeen = ownerAssignedAt = Time.unscaledTime; latestFrame = ""; frameSequence = 0; lastFrameAt = -1f; arenaServerFrame = null; ResetDistanceCandidate(); inputSequences.Clear(); inputRates.Clear(); if (target != 0) { foreach (long peer in members) { Send(peer, GrantRpc, GrantFor(peer)); SendWorldScene(peer); } if (horn != null && target != previous && ReadyPeer(target)) { horn.Lease = lease; Relay(target, InputRpc, JormungandrCoopProtocol.Encode(horn)); } } JormungandrDiagnostics.Event("NET_TRANSFER_COMMITTED", "old=" + previous + " new=" + target + " reason=" + reason + " snapshot=" + stored.Snapshot.Length + " dead=" + stored.Dead); }
				private static string WorldScenePath => ServerPath + ".scene";
				/// <summary>
				/// Clears the cached scene and the dead-controller timer, and resets the runtime
				/// scene clock.
				/// </summary>
				private static void ResetWorldScene() { latestRagnarok = ""; nextDeadControllerCheck = 0f; JormungandrCoopRuntime.ResetSceneClock(); }
				/// <summary>
				/// Restores a persisted non-recall scene, then lets the reward rebuild it if
				/// needed. Nothing loads while the store is faulted.
				/// </summary>
				private static void LoadWorldScene()
				{
				    if (storeFault) return;
				    if (EncounterPersistence.TryRead(WorldScenePath, out EncounterSnapshot persisted, out _) && JormRagnarokArtRules.ReadScene(persisted.BrainState, out _, out _, out _, out _, out _, out _, out bool persistedRecall) && !persistedRecall) SetWorldScene(persisted.BrainState);
				    RefreshWorldSceneFromReward(true);
				}
				/// <summary>
				/// Stores the scene wrapped as a ragnarok Input. SendWorldScene decodes it again
				/// before sending.
				/// </summary>
				private static void SetWorldScene(string data) { latestRagnarok = JormungandrCoopProtocol.Encode(new JormungandrCoopProtocol.Input { Lease = "world", Sequence = DateTime.UtcNow.Ticks, Kind = "ragnarok", Data = data }); }
				/// <summary>
				/// Builds the world scene from a dead boss's reward once its timeline has started.
				/// It skips when the current scene already has the reward's token or
				/// SceneStartAllowed refuses. A new scene is persisted, cached and sent to all
				/// members.
				/// </summary>
				private static void RefreshWorldSceneFromReward(bool restoring)
				{
				    if (storeFault || !stored.Dead || !EncounterPersistence.TryDecode(stored.Reward, out EncounterSnapshot reward) || !JormungandrLifecycleRules.TryReward(reward.BrainState, out string token, out int stage, out int flags, out double startedAt) || startedAt <= 0d) return;
				    if (JormRagnarokArtRules.ReadScene(JormungandrCoopProtocol.DecodeInput(latestRagnarok)?.Data, out _, out _, out _, out _, out string sceneToken, out _, out _) && sceneToken == token) return;
				    double now = JormungandrRespawnState.UtcNow; bool hatred = JormRagnarokArtRules.Hatred(null, stage, flags);
				    if (!JormungandrAuthorityRules.SceneStartAllowed(startedAt, now, stored.RespawnAt, restoring)) return;
				    string data = JormRagnarokArtRules.Scene(reward.Position.x, reward.Position.y, reward.Position.z, startedAt, token, hatred, false);
				    // The scene is read back before saving, so only data that parses is stored.
				    if (!JormRagnarokArtRules.ReadScene(data, out float ax, out float az, out _, out _, out string _, out _, out bool recall)) return;
				    try { EncounterPersistence.SaveAtomic(WorldScenePath, new EncounterSnapshot { Position = reward.Position, Forward = Vector3.forward, Health = 1f, Maximum = 1f, BrainState = data }); SetWorldScene(data); JormungandrDiagnostics.Event("NET_WORLD_SCENE_COMMITTED", "token=" + token + " start=" + startedAt + " hatred=" + hatred + " restore=" + restoring); foreach (long peer in members) SendWorldScene(peer); }
				    catch (Exception error) { JormungandrDiagnostics.LogException("NET_WORLD_SCENE_STORE", error); }
				}
				private static void SendWorldScene(long peer)
				{
				    // Sends "worldId;sceneData", letting the client discard scenes meant for a
				    // different world.
				    if (latestRagnarok.Length == 0 || !ReadyPeer(peer)) return; JormungandrCoopProtocol.Input input = JormungandrCoopProtocol.DecodeInput(latestRagnarok); if (input != null) Relay(peer, WorldSceneRpc, worldId.ToString(Invariant) + ";" + input.Data);
				}
				/// <summary>
				/// Client side. Takes a scene only from the server, at most 2048 characters, for
				/// this world id, and only if it parses and is not a recall scene.
				/// </summary>
				private static void OnWorldScene(long sender, string raw)
				{
				    if (!RemoteParticipant || !FromServer(sender) || string.IsNullOrEmpty(raw) || raw.Length > 2048) return;
				    int sep = raw.IndexOf(';'); if (sep <= 0 || !long.TryParse(raw.Substring(0, sep), out long scene) || scene != worldId) return;
				    string data = raw.Substring(sep + 1); if (!JormRagnarokArtRules.ReadScene(data, out _, out _, out _, out _, out _, out _, out bool recall) || recall) return;
				    JormungandrCoopRuntime.ReceiveRagnarok(new JormungandrCoopProtocol.Input { Kind = "ragnarok", Data = data });
				}
				/// <summary>
				/// A peer counts as living only if it is ready, has a character ZDO, and that ZDO's
				/// health is above 0. A missing health value reads as 100.
				/// </summary>
				private static bool IsLivingSimulationPeer(long peer)
				{
				    if (!ReadyPeer(peer)) return false; ZNetPeer candidate = world.GetPeers().Find(p => p.m_uid == peer);
				    if (candidate == null || candidate.m_characterID.IsNone()) return false;
				    ZDO zdo = ZDOMan.instance?.GetZDO(candidate.m_characterID);
				    return zdo != null && zdo.GetFloat(ZDOVars.s_health, 100f) > 0f;
				}
				private static bool PreferSimulationPeer(long candidate, long current, float distance, float best)
				{
				    bool candidateLive = IsLivingSimulationPeer(candidate), currentLive = IsLivingSimulationPeer(current);
				    return JormungandrAuthorityRules.PreferSimulationPeer(candidateLive, currentLive, distance, best);
				}
				/// <summary>
				/// Every 2 seconds, when the controller's own character is dead during a fresh,
				/// engaged living boss frame, starts a transfer to the nearest living member within
				/// 650 units of the sampled bones.
				/// </summary>
				private static void CheckDeadSimulationController()
				{
				    if (Time.unscaledTime < nextDeadControllerCheck) return; nextDeadControllerCheck = Time.unscaledTime + 2f;
				    if (controller == 0 || TransferPending || stored.Dead || !ReadyPeer(controller) || IsLivingSimulationPeer(controller)) return;
				    var frame = JormungandrCoopProtocol.DecodeFrame(latestFrame); if (frame == null || frame.Dead || Time.unscaledTime - lastFrameAt > 3f || (!frame.Aggro && frame.CombatState != 3)) return;
				    long best = 0L; float bestDist = 650f * 650f;
				    foreach (long peer in members) if (peer != controller && IsLivingSimulationPeer(peer)) { float d = DistanceToLatestBoss(peer, frame); if (d < bestDist) { best = peer; bestDist = d; } }
				    if (best != 0L) BeginOwnerTransfer(best, "dead_controller_near_living_player");
				}
		}
}

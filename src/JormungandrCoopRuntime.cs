/*
 * Keeps a co-op boss encounter in step between one controlling peer and its replicas. On the
 * controller, Tick captures a boss frame eight times a second. Each frame carries the effect calls
 * recorded by CaptureFx and, at most every half second, a handover checkpoint. Replicas take
 * frames through ReceiveFrame, buffer poses for ApplyPose to interpolate, and replay the effect
 * calls on registered effect channels. In the other direction, replicas submit inputs (hits, rider
 * state, feeding, emotes), which ReceiveInput checks per player sequence before applying them on
 * the controller. The controller also publishes targeted or broadcast events that ReceiveEvent
 * dispatches, and ResetReplica clears all of this shared static state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace JormungandrWorldSerpent
{
    internal static class JormungandrCoopRuntime
    {
        // --- persisted far-effect replay ---
        private static readonly Dictionary<string, JormungandrDiveEffects> effectChannels = new Dictionary<string, JormungandrDiveEffects>();
        /// <summary>
        /// Latest state-like calls (Move* and ShowSkill), keyed by "channel/method" plus an
        /// optional "/slot". The value keeps "channel/method" without the slot, because that part
        /// names the method to invoke. Each frame re-sends all of them, so a late joiner still
        /// reconstructs the current visuals.
        /// </summary>
        private static readonly Dictionary<string, (string channel,string data)> persistentEffects = new Dictionary<string, (string,string)>();
        /// <summary>
        /// One-shot calls waiting for the next frame; CaptureEffects empties the list after writing
        /// it, and CaptureFx stops adding at 128 entries.
        /// </summary>
        private static readonly List<(string channel,string data)> pendingEffects = new List<(string,string)>();
        /// <summary>
        /// Reflection results per method name; only successful lookups are stored.
        /// </summary>
        private static readonly Dictionary<string, (System.Reflection.MethodInfo method, System.Reflection.ParameterInfo[] parameters)> effectSignatures = new Dictionary<string, (System.Reflection.MethodInfo,System.Reflection.ParameterInfo[])>();
        /// <summary>
        /// True only while ReplayEffect invokes a method, so calls made during replay are not
        /// captured again.
        /// </summary>
        private static bool replayingEffects;
        /// <summary>
        /// Suffix marker appended to BrainState by AttachHome; base64 text never contains '~', so
        /// LastIndexOf on this tag cannot land inside the encoded payload.
        /// </summary>
        private const string HomeTag = "~COOPHOME=";
        /// <summary>
        /// Dedup state for targeted player effects: the lease they were issued under, the sequences
        /// seen, and a FIFO that caps memory at 1024 entries. The set is cleared whenever the
        /// incoming lease differs from the stored one.
        /// </summary>
        private static string combatImpactLease = "";
        private static readonly HashSet<long> combatImpactSeen = new HashSet<long>(); private static readonly Queue<long> combatImpactOrder = new Queue<long>();
        /// <summary>
        /// Timestamped replica frames that ApplyPose samples between for smooth motion.
        /// </summary>
        private static readonly JormungandrPoseBuffer poseBuffer = new JormungandrPoseBuffer();
        /// <summary>
        /// Unscaled time of the last accepted frame; -1 means no frame has been received since the
        /// last reset.
        /// </summary>
        private static float diagReceiveAt = -1f;
        // --- explicit peer state ---
        internal static bool StartingObserver;
        /// <summary>
        /// Token and server-UTC start of the last accepted Ragnarok scene; other methods only use
        /// the start when their token matches this one.
        /// </summary>
        private static string sharedSceneToken;
        private static double sharedSceneStart;
        /// <summary>
        /// Newest accepted frame; ReceiveFrame only replaces it with a frame carrying a higher
        /// sequence.
        /// </summary>
        private static JormungandrCoopProtocol.Frame current;
        /// <summary>
        /// Last handover checkpoint whose health values matched the frame it arrived in;
        /// TryReplicaCourse builds snapshots from it.
        /// </summary>
        private static EncounterSnapshot replicaCourseCheckpoint;
        /// <summary>
        /// A rune counts as lit only when a frame exists, the index is inside RuneState, and that
        /// character is '1'.
        /// </summary>
        internal static bool ReplicaRuneLit(int index) => current != null && index >= 0 && index < current.RuneState.Length && current.RuneState[index] == '1';
        /// <summary>
        /// Unscaled-time deadlines that throttle frame publishing, rider reports and handover
        /// capture inside Tick.
        /// </summary>
        private static float nextFrame;
        private static float nextRider;
        private static float nextHandoverCapture;
        /// <summary>
        /// Both counters start at the current tick count. Receivers drop any sequence at or below
        /// the last one they accepted, so a restarted peer resumes above its earlier numbers
        /// instead of restarting at zero.
        /// </summary>
        private static long outgoingFrame = DateTime.UtcNow.Ticks;
        private static long outgoingInput = DateTime.UtcNow.Ticks;
        /// <summary>
        /// Rider reports per player ID: support bone, flank, unscaled time received, climbing flag
        /// and the raw tag string. Readers treat an entry older than 1.5 s as absent.
        /// </summary>
        private static readonly Dictionary<long, (float bone, float flank, float seen, bool climbing, string tags)> riders = new Dictionary<long, (float,float,float,bool,string)>();
        /// <summary>
        /// Limits body, maw and blob hits to one forwarded strike per player and hit scope.
        /// </summary>
        private static readonly JormungandrStrikeLedger forwardedBodyStrikes = new JormungandrStrikeLedger();
        /// <summary>
        /// Highest input sequence accepted from each player on the controller.
        /// </summary>
        private static readonly Dictionary<long, long> acceptedInputs = new Dictionary<long, long>();
        /// <summary>
        /// Set once a frame has been published, so a later loss of the boss on the controller
        /// triggers one unload broadcast.
        /// </summary>
        private static bool hadPublishedBoss;
        /// <summary>
        /// Looks up instance methods of any visibility on the effect type. A missing method returns
        /// (null, null) and is not cached, so the next call for that name repeats the lookup.
        /// </summary>
        private static (MethodInfo method, ParameterInfo[] parameters) EffectSignature(string name)
        {
            if (effectSignatures.TryGetValue(name, out var cached)) return cached;
            var method=typeof(JormungandrDiveEffects).GetMethod(name,System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic);
            cached=(method,method?.GetParameters());
            if(method!=null) effectSignatures[name]=cached;
            return cached;
        }
        /// <summary>
        /// Replacing a channel's instance with a different one first discards everything captured
        /// or queued under that channel. Registering the same instance again keeps the stored
        /// state.
        /// </summary>
        internal static void RegisterEffectChannel(string channel,JormungandrDiveEffects effect)
        {
            if(string.IsNullOrEmpty(channel))return;
            if(effectChannels.TryGetValue(channel,out var previous)&&!ReferenceEquals(previous,effect)) DropEffectChannelState(channel);
            effectChannels[channel]=effect;
        }
        /// <summary>
        /// Matches on "channel/" including the slash, so dropping channel "A" leaves keys under
        /// channel "AB" untouched.
        /// </summary>
        private static void DropEffectChannelState(string channel)
        {
            var remove=new List<string>();
            foreach(var kv in persistentEffects) if(kv.Key.StartsWith(channel+"/",StringComparison.Ordinal)) remove.Add(kv.Key);
            foreach(var key in remove)persistentEffects.Remove(key);
            pendingEffects.RemoveAll(item=>item.channel.StartsWith(channel+"/",StringComparison.Ordinal));
        }
        /// <summary>
        /// True only when this exact instance, compared by reference, is the one registered for the
        /// channel.
        /// </summary>
        internal static bool IsCurrentEffectChannel(string channel,JormungandrDiveEffects effect)
        {
            return !string.IsNullOrEmpty(channel)&&effectChannels.TryGetValue(channel,out var registered)&&ReferenceEquals(registered,effect);
        }
        /// <summary>
        /// A stale instance that unregisters after its replacement has registered is ignored, so
        /// the newer instance keeps its channel and replay state.
        /// </summary>
        internal static void UnregisterEffectChannel(string channel,JormungandrDiveEffects effect)
        {
            if(!IsCurrentEffectChannel(channel,effect))return;
            effectChannels.Remove(channel);DropEffectChannelState(channel);
            JormungandrDiagnostics.Detail("NET_FX_CHANNEL_RELEASE","channel="+channel+" remaining="+effectChannels.Count);
        }
        private static void ResetEffects(){persistentEffects.Clear();pendingEffects.Clear();effectChannels.Clear();replayingEffects=false;}
        /// <summary>
        /// Callers can check this before building arguments; CaptureFx also ignores Tick and empty
        /// channels.
        /// </summary>
        internal static bool ShouldCaptureEffects=>!replayingEffects&&JormungandrNetworkSession.RemoteController;
        /// <summary>
        /// Records an effect call on the controller for replay on replicas. Hide and Clear calls
        /// delete the matching persisted entries, and they are forwarded only when something was
        /// deleted. Finale calls are rewritten as two skill markers. Move* and ShowSkill replace
        /// their persisted entry, and any other call is queued as a one-shot.
        /// </summary>
        internal static void CaptureFx(string channel,string method,params object[] args)
        {
            if(replayingEffects||string.IsNullOrEmpty(channel)||!JormungandrNetworkSession.RemoteController||method=="Tick") return;
            try
            {
                var key=channel+"/"+method;
                var slotPart="";
                // If the method has an int parameter named slot, its value becomes part of the
                // key. Example: channel "A", MoveBlindWave with slot 2 is stored under
                // "A/MoveBlindWave/2", which HideBlindWave with slot 2 later removes.
                foreach(var param in EffectSignature(method).parameters??Array.Empty<ParameterInfo>()) if(param.Name=="slot"&&args[param.Position] is int castSlot) slotPart="/"+castSlot;
                bool removedMatching=false;
                if(method=="HideSkill")
                {
                    // Removes every key of the channel that ends in this slot, whatever method
                    // stored it. With no slot parameter, slotPart is empty and every entry of the
                    // channel matches.
                    var remove=new List<string>(); foreach(var kv in persistentEffects) if(kv.Key.StartsWith(channel+"/",StringComparison.Ordinal)&&kv.Key.EndsWith(slotPart,StringComparison.Ordinal))remove.Add(kv.Key);
                    foreach(var item in remove) removedMatching|=persistentEffects.Remove(item);
                }
                else if(method=="HideBlindWave"&&persistentEffects.Remove(channel+"/MoveBlindWave"+slotPart))removedMatching=true;
                else if(method=="HideMist"&&persistentEffects.Remove(channel+"/MoveMist"))removedMatching=true;
                else if(method=="HideRiderLane"&&persistentEffects.Remove(channel+"/MoveRiderLane"))removedMatching=true;
                else if(method=="HideVenomCharge"&&persistentEffects.Remove(channel+"/MoveVenomCharge"))removedMatching=true;
                else if(method=="Clear"){var remove=new List<string>();foreach(var kv in persistentEffects)if(kv.Key.StartsWith(channel+"/",StringComparison.Ordinal))remove.Add(kv.Key);foreach(var item in remove)removedMatching|=persistentEffects.Remove(item);}
                // The finale becomes ordinary persistent skill markers in slots 36 and 37, at the
                // plan's exit and landing points. Replicas therefore replay them like any other
                // ShowSkill, and the ShowFinale call itself is never recorded.
                if(method=="ShowFinale")
                {
                    var plan=(JormDivePlan)args[0];float duration=(float)args[1];
                    CaptureFx(channel,nameof(JormungandrDiveEffects.ShowSkill),new object[]{36,new Vector3(plan.Exit.X,plan.Exit.Y,plan.Exit.Z),duration,35f,new Color(1f,.55f,.05f)});
                    CaptureFx(channel,nameof(JormungandrDiveEffects.ShowSkill),new object[]{37,new Vector3(plan.Landing.X,plan.Landing.Y,plan.Landing.Z),duration,45f,new Color(1f,.15f,.08f)});
                    return;
                }
                // Mirrors ShowFinale by hiding the same two slots, which removes their persisted
                // markers through the HideSkill branch.
                if(method=="HideFinale")
                {
                    CaptureFx(channel,nameof(JormungandrDiveEffects.HideSkill),new object[]{36});
                    CaptureFx(channel,nameof(JormungandrDiveEffects.HideSkill),new object[]{37});
                    return;
                }
                // A hide or clear that found nothing stored is dropped, since replicas hold
                // nothing to hide.
                if((method.StartsWith("Hide",StringComparison.Ordinal)||method=="Clear")&&!removedMatching) return;
                var data=EncodeFx(args);
                // State calls overwrite their keyed entry, so only the latest position or marker
                // per slot is sent. One-shot calls beyond 128 pending are discarded.
                if(method.StartsWith("Move",StringComparison.Ordinal)||method=="ShowSkill") persistentEffects[key+slotPart]=(key,data);
                else if(pendingEffects.Count<128) pendingEffects.Add((key,data));
            }catch(Exception ex) when(ex is InvalidDataException || ex is ArgumentException){JormungandrDiagnostics.Event("NET_FX_SKIP",method+":"+ex.Message);}
        }
        /// <summary>
        /// Serializes the combat clock and then each argument as a one-byte type tag followed by
        /// its value, returned as base64. Boss and bone-array arguments carry only their tag and
        /// are resolved against the receiver's own boss. An unsupported type throws
        /// InvalidDataException, which CaptureFx logs before skipping that call.
        /// </summary>
        private static string EncodeFx(object[] args)
        {
            using var ms=new MemoryStream();using var writer=new BinaryWriter(ms,System.Text.Encoding.UTF8,true);
            // One authoritative boss timeline carries the visual tail through
            // a handover after the original leader has already disconnected.
            writer.Write(JormungandrCombatClock.Now);
            // Argument count; DecodeFx rejects a payload whose count differs from the target
            // method's parameter count.
            writer.Write(args.Length);
            foreach(var arg in args)
            {
                if(arg==null)writer.Write((byte)0);
                else if(arg is int i){writer.Write((byte)1);writer.Write(i);}
                else if(arg is float f){writer.Write((byte)2);writer.Write(f);}
                else if(arg is double d){writer.Write((byte)3);writer.Write(d);}
                else if(arg is bool b){writer.Write((byte)4);writer.Write(b);}
                else if(arg is Vector3 v){writer.Write((byte)5);writer.Write(v.x);writer.Write(v.y);writer.Write(v.z);}
                else if(arg is System.Numerics.Vector3 v3){writer.Write((byte)6);writer.Write(v3.X);writer.Write(v3.Y);writer.Write(v3.Z);}
                else if(arg is Color c){writer.Write((byte)7);writer.Write(c.r);writer.Write(c.g);writer.Write(c.b);writer.Write(c.a);}
                else if(arg.GetType().IsEnum){writer.Write((byte)8);writer.Write(Convert.ToInt32(arg));}
                else if(arg is JormungandrWorldBoss){writer.Write((byte)9);}
                else if(arg is Transform[]){writer.Write((byte)10);}
                else if(arg is Transform t)
                {
                    // A Transform is sent as the index of the nearest of the 82 boss bones by
                    // squared distance, so the replica can follow its own bone. With no active
                    // boss the index stays 0.
                    writer.Write((byte)11);var boss=Plugin.Instance?.ActiveBoss;int index=0;float best=float.PositiveInfinity;
                    if(boss!=null)for(int k=0;k<82;k++){float distance=(boss.CoopBones[k].position-t.position).sqrMagnitude;if(distance<best){best=distance;index=k;}}
                    writer.Write(index);
                }
                else throw new InvalidDataException("Unsupported effect parameter "+arg.GetType().Name);
            }
            return Convert.ToBase64String(ms.ToArray());
        }
        /// <summary>
        /// Reverses EncodeFx against the target method's parameters. Any malformed or oversized
        /// input throws InvalidDataException or a reader exception, and ReplayEffect catches both.
        /// </summary>
        private static object[] DecodeFx(string raw,ParameterInfo[] parameters)
        {
            if(raw.Length>16000)throw new InvalidDataException("Effect payload too large");
            using var ms=new MemoryStream(Convert.FromBase64String(raw),false);using var reader=new BinaryReader(ms);
            // Reads the recorded combat-clock value and discards it.
            reader.ReadDouble();
            // The count must match exactly, so data for a method with a different signature is
            // rejected before any argument is built.
            int count=reader.ReadInt32();if(count!=parameters.Length)throw new InvalidDataException("Effect signature");
            var args=new object[count];var boss=Plugin.Instance?.ActiveBoss;
            for(int i=0;i<count;i++)switch(reader.ReadByte())
            {
                case 0:args[i]=null;break;case 1:args[i]=reader.ReadInt32();break;case 2:args[i]=reader.ReadSingle();break;
                // A double parameter named now receives the replica's current combat clock instead
                // of the recorded value; every other double is replayed unchanged.
                case 3:{double replayed=reader.ReadDouble();args[i]=parameters[i].Name=="now"?JormungandrCombatClock.Now:replayed;break;}
                case 4:args[i]=reader.ReadBoolean();break;
                case 5:args[i]=new Vector3(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle());break;
                case 6:args[i]=new System.Numerics.Vector3(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle());break;
                case 7:args[i]=new Color(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle());break;
                // Enums are rebuilt from their int value using the parameter's own type.
                case 8:args[i]=Enum.ToObject(parameters[i].ParameterType,reader.ReadInt32());break;
                case 9:args[i]=boss;break;case 10:args[i]=boss?.CoopBones;break;
                // Bone indexes outside 0..81 are rejected. A missing local boss yields null
                // instead.
                case 11:{int index=reader.ReadInt32();if(index<0||index>=82)throw new InvalidDataException("Effect follow bone");args[i]=boss?.CoopBones[index];break;}
                default:throw new InvalidDataException("Effect parameter tag");
            }
            // Leftover bytes mean the payload does not match the signature, so the call is
            // refused.
            if(ms.Position!=ms.Length)throw new InvalidDataException("Effect trailing bytes");
            return args;
        }
        /// <summary>
        /// Writes every persisted entry, then every pending one, as count-prefixed string pairs.
        /// Pending calls are cleared afterwards, so a one-shot reaches at most one frame while
        /// persisted state repeats in every frame.
        /// </summary>
        private static string CaptureEffects()
        {
            using var ms=new MemoryStream();using var writer=new BinaryWriter(ms,System.Text.Encoding.UTF8,true);
            writer.Write(persistentEffects.Count);foreach(var value in persistentEffects.Values){writer.Write(value.channel);writer.Write(value.data);}
            writer.Write(pendingEffects.Count);foreach(var value in pendingEffects){writer.Write(value.channel);writer.Write(value.data);}pendingEffects.Clear();return Convert.ToBase64String(ms.ToArray());
        }
        /// <summary>
        /// Replays a frame's effect block. A count outside 0..128 stops processing at that point,
        /// so an oversized persisted block also discards the pending calls behind it. A malformed
        /// block is logged and ignored.
        /// </summary>
        private static void ApplyEffects(string raw)
        {
            using var replayTiming=JormungandrDiagnostics.Measure(JormPerformanceStage.EffectsReplay);
            if(string.IsNullOrEmpty(raw))return;try
            {
                using var ms=new MemoryStream(Convert.FromBase64String(raw),false);using var reader=new BinaryReader(ms);
                int persistent=reader.ReadInt32();if(persistent<0||persistent>128)return;for(int i=0;i<persistent;i++)ReplayEffect(reader.ReadString(),reader.ReadString());
                int pending=reader.ReadInt32();if(pending<0||pending>128)return;for(int i=0;i<pending;i++)ReplayEffect(reader.ReadString(),reader.ReadString());
            }catch(Exception ex) when(ex is InvalidDataException || ex is FormatException || ex is IOException){JormungandrDiagnostics.Event("NET_FX_PACKET_REJECT",ex.Message);}
        }
        /// <summary>
        /// Splits the key at its first slash into channel and method, so the key needs a non-empty
        /// channel. Only internal methods other than Tick and DisposeCombatAudio may be invoked.
        /// Unknown channels are ignored quietly, and decode or invocation failures are logged
        /// without touching later entries.
        /// </summary>
        private static void ReplayEffect(string key,string data)
        {
            int slash=key.IndexOf('/');if(slash<1)return;
            var channel=key.Substring(0,slash);var name=key.Substring(slash+1);
            JormungandrDiveEffects target;
            if(!effectChannels.TryGetValue(channel,out target))return;
            var signature=EffectSignature(name);var method=signature.method;
            if(method==null||!method.IsAssembly||name=="Tick"||name=="DisposeCombatAudio")return;
            try{replayingEffects=true;method.Invoke(target,DecodeFx(data,signature.parameters));}
            catch(Exception ex) when(ex is InvalidDataException||ex is FormatException||ex is IOException||ex is ArgumentException||ex is System.Reflection.TargetInvocationException){JormungandrDiagnostics.Event("NET_FX_REJECT",name+":"+ex.Message);}
            finally{replayingEffects=false;}
        }
        /// <summary>
        /// Replicas advance every registered channel themselves, since CaptureFx never records
        /// Tick.
        /// </summary>
        private static void TickEffects(){if(!JormungandrNetworkSession.IsReplica)return;foreach(var effect in effectChannels.Values)effect.Tick(JormungandrCombatClock.Now);}

        /// <summary>
        /// Returns the tag string of a remote player's rider report, but only when it is under 1.5
        /// s old; the local player never matches.
        /// </summary>
        internal static bool RemoteTags(Player player, out string tags)
        {
            tags = "";
            if (player == null || player == Player.m_localPlayer || !riders.TryGetValue(player.GetPlayerID(), out var state) || Time.unscaledTime - state.seen > 1.5f) return false;
            tags = state.tags;
            return true;
        }
        /// <summary>
        /// Sends the prefab name as a feed input; on the controller ReceiveInput passes it to
        /// RequestCoopFeed for the sending player.
        /// </summary>
        internal static void RequestFeed(string prefab)
        {
            var input = NewInput("feed");input.Key = prefab;
            JormungandrNetworkSession.SubmitInput(input);
        }
        /// <summary>
        /// Removes any earlier home suffix, then appends the tag and the base64 of the exported
        /// home, if one exists. Example: "X~COOPHOME=old" becomes "X", then
        /// "X~COOPHOME=&lt;new&gt;". Returns the re-encoded snapshot.
        /// </summary>
        internal static string AttachHome(EncounterSnapshot saved)
        {
            int old = saved.BrainState.LastIndexOf(HomeTag,StringComparison.Ordinal);
            if(old>=0) saved.BrainState=saved.BrainState.Substring(0,old);
            string home=OceanSighting.ExportCoopHome();
            if(home.Length>0) saved.BrainState+=HomeTag+Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(home));
            return EncounterPersistence.Encode(saved);
        }
        /// <summary>
        /// Inverse of AttachHome: imports the home data and returns the snapshot without its
        /// suffix. If decoding fails, the tag is missing, or the base64 is malformed, raw is
        /// returned unchanged.
        /// </summary>
        internal static string ImportCheckpointHome(string raw)
        {
            if(!EncounterPersistence.TryDecode(raw,out var saved))return raw;
            int index=saved.BrainState.LastIndexOf(HomeTag,StringComparison.Ordinal);
            if(index<0)return raw;
            try{OceanSighting.ImportCoopHome(System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(saved.BrainState.Substring(index+HomeTag.Length))));}
            catch(FormatException){return raw;}
            saved.BrainState=saved.BrainState.Substring(0,index);
            return EncounterPersistence.Encode(saved);
        }
        internal static void ResetSceneClock(){sharedSceneToken=null;sharedSceneStart=0;}
        /// <summary>
        /// With a matching token, the darkness begins one DebugDuration after the shared scene
        /// start; otherwise the caller's fallback stands.
        /// </summary>
        internal static double SharedDarknessStart(string token,double fallback)
        {
            if(token!=sharedSceneToken)return fallback;
            return sharedSceneStart+JormungandrRagnarok.DebugDuration;
        }
        /// <summary>
        /// Converts the shared server-UTC start into local Time.time. Example: a start 30 s ago
        /// gives Time.time - 30. An offset outside -720..+60 seconds falls back.
        /// </summary>
        internal static float RestoreSceneStart(string token,float fallback)
        {
            if(token!=sharedSceneToken)return fallback;
            // Darkness may already be active on the host when a player joins.
            // Negative deadlines are sustainable: the replica begins the
            // already-due event immediately instead of waiting for "now".
            double remaining=sharedSceneStart-JormungandrNetworkSession.ServerUtcNow;
            if(!(remaining>=-720&&remaining<=60))return fallback;
            return Time.time+(float)remaining;
        }
        /// <summary>
        /// Only a non-preview call on the controller does anything: it broadcasts a despawn event
        /// (Player 0 reaches every peer). Peers answer it by removing their replica and resetting.
        /// </summary>
        internal static void PublishRagnarok(Vector3 center,float secondsUntilStart,string token,bool hatred=false,bool preview=false)
        {
            if(!JormungandrNetworkSession.RemoteController||preview)return;
            if(!preview){var despawn=NewInput("despawn");despawn.Player=0;JormungandrNetworkSession.PublishEvent(despawn);}
        }
        /// <summary>
        /// Applies a shared Ragnarok scene on a remote participant. Scenes that are non-finite,
        /// more than 60 s away, or flagged finish are ignored. A scene that has already run its
        /// full DebugDuration only syncs darkness. The same token already running only has its
        /// clock corrected. Any other scene starts an observer, unless this controller still holds
        /// pending co-op rewards.
        /// </summary>
        internal static void ReceiveRagnarok(JormungandrCoopProtocol.Input value)
        {
            if(!JormungandrNetworkSession.RemoteParticipant)return;
            if(!JormRagnarokArtRules.ReadScene(value.Data,out var x,out var y,out var z,out var startUtc,out var token,out bool flash,out bool finish))return;
            double remaining=startUtc-JormungandrNetworkSession.ServerUtcNow;
            if(double.IsNaN(remaining)||double.IsInfinity(remaining)||remaining>60||finish)return;
            sharedSceneToken=token;sharedSceneStart=startUtc;
            // Example: DebugDuration 100 and a start 120 s ago give remaining -120, so only the
            // lingering darkness is synced, with its start set to the end of the scene.
            if(remaining<=-JormungandrRagnarok.DebugDuration)
            {
                if(flash&&JormungandrRagnarok.Active==null&&!(JormungandrNetworkSession.RemoteController&&Plugin.Instance?.CoopPendingRewards==true))JormGreatDarkness.SyncShared(ZNet.instance,token,startUtc+JormungandrRagnarok.DebugDuration);
                return;
            }
            if(JormungandrRagnarok.Active?.CoopToken==token)
            {
                // Correct steady-state clock drift without repeating the
                // event, the illumination pop or any audio start.
                var active=JormungandrRagnarok.Active;if(Math.Abs(active.AudioAge+remaining)>2)active.ApplySharedTime((float)-remaining);return;
            }
            // A controller with pending rewards keeps its current state and does not start an
            // observer for another scene.
            if(JormungandrNetworkSession.RemoteController&&Plugin.Instance?.CoopPendingRewards==true)return;
            JormungandrRagnarok.BeginCoopObserver(new Vector3(x,y,z),(float)remaining,token,flash,finish);
        }

        /// <summary>
        /// Controller-only, for a remote player; returns false when nothing was sent so the caller
        /// can handle the hit itself.
        /// </summary>
        internal static bool SendCombatImpact(Player player,HitData hit,string source,string context)
        {
            if(player==null||player==Player.m_localPlayer||!JormungandrNetworkSession.RemoteController)return false;
            // Serialize a detached snapshot and name its authored source.
            // The result is already attributed to the authoritative boss,
            // so replica dispatch must not re-enter its damage proxy.
            var snap=new ZPackage();hit.Serialize(ref snap);
            var input=NewInput("playerEffect");input.Player=player.GetPlayerID();input.Key="combatImpact";
            // Three base64 fields joined by '|' (hit package, source, context); base64 never
            // contains '|', so the receiver's Split yields exactly three parts.
            input.Data=Convert.ToBase64String(snap.GetArray())+"|"+Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(source??"unknown"))+"|"+Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(context??""));
            JormungandrNetworkSession.PublishEvent(input);
            JormungandrDiagnostics.Event("NET_PLAYER_HIT_SENT","seq="+input.Sequence+" player="+input.Player+" source="+source+" raw="+hit.GetTotalDamage());
            return true;
        }
        /// <summary>
        /// Validates and applies one forwarded hit to the local player, deduplicated by lease and
        /// sequence. Fields over their length limits, damage that is not positive, infinite, or
        /// above one million, and a dead player are all skipped.
        /// </summary>
        private static void ApplyCombatImpact(Player player,JormungandrCoopProtocol.Input value)
        {
            if(combatImpactLease!=value.Lease){combatImpactLease=value.Lease;combatImpactSeen.Clear();combatImpactOrder.Clear();}
            if(combatImpactSeen.Contains(value.Sequence))return;
            try
            {
                var parts=value.Data.Split('|');
                if(parts.Length!=3||parts[0].Length>27000||parts[1].Length>512||parts[2].Length>2048)return;
                var reader=new ZPackage(Convert.FromBase64String(parts[0]));var hit=new HitData();hit.Deserialize(ref reader);
                float raw=hit.GetTotalDamage();if(!(raw>0)||float.IsInfinity(raw)||raw>1000000||player.GetHealth()<=0)return;
                string source=System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(parts[1]));
                string context=System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(parts[2]));
                // The sequence is recorded only after validation, so a packet rejected above can
                // still be accepted if sent again. The FIFO evicts the oldest sequence beyond
                // 1024.
                combatImpactSeen.Add(value.Sequence);combatImpactOrder.Enqueue(value.Sequence);if(combatImpactOrder.Count>1024)combatImpactSeen.Remove(combatImpactOrder.Dequeue());
                float before=player.GetHealth();
                // Preserve the hit's spatial, elemental, status and
                // modifier state while making Character.Damage run exactly
                // once on every peer.  Internal boss damage proxies remain
                // suppressed; only local receipt diagnostics are published.
                JormungandrDiagnostics.DispatchLocalCombatDamage(player,hit,source,context);
                JormungandrDiagnostics.Event("NET_PLAYER_HIT_APPLIED","seq="+value.Sequence+" source="+source+" raw="+raw+" hpBefore="+before+" hpAfter="+player.GetHealth()+" delta="+(before-player.GetHealth())+context);
            }catch(Exception ex)when(ex is FormatException || ex is IOException || ex is ArgumentException){JormungandrDiagnostics.Event("NET_PLAYER_HIT_REJECT","seq="+value.Sequence+" reason="+ex.Message);}
        }
        /// <summary>
        /// Six floats written with round-trip format and invariant culture, so a decimal comma can
        /// never collide with the comma separator.
        /// </summary>
        internal static void SendRiderRelease(Player target,float first,float last,Vector3 impulse,float width)
        {
            var inv=System.Globalization.CultureInfo.InvariantCulture;
            SendPlayerEffect(target,"riderRelease447",string.Join(",",new[]{first.ToString("R",inv),last.ToString("R",inv),impulse.x.ToString("R",inv),impulse.y.ToString("R",inv),impulse.z.ToString("R",inv),width.ToString("R",inv)}));
        }
        /// <summary>
        /// Releases the local player from the boss body within the sent bone range. It requires six
        /// finite numbers, a range inside -10..90 in order, a width of 0..1.2 and an impulse
        /// magnitude of at most 10. Dedup shares the combat-impact set and runs after validation.
        /// </summary>
        private static void ApplyRiderRelease(JormungandrCoopProtocol.Input value)
        {
            if(combatImpactLease!=value.Lease){combatImpactLease=value.Lease;combatImpactSeen.Clear();combatImpactOrder.Clear();}
            if(combatImpactSeen.Contains(value.Sequence))return;
            var p=value.Data.Split(',');if(p.Length!=6)return;
            float[] values=new float[6];
            for(int i=0;i<values.Length;i++)if(!float.TryParse(p[i],System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out values[i])||float.IsNaN(values[i])||float.IsInfinity(values[i]))return;
            var impulse=new Vector3(values[2],values[3],values[4]);
            if(values[0]<-10||values[1]>90||values[0]>values[1]||values[5]<0||values[5]>1.2f||impulse.sqrMagnitude>100)return;
            combatImpactSeen.Add(value.Sequence);combatImpactOrder.Enqueue(value.Sequence);if(combatImpactOrder.Count>1024)combatImpactSeen.Remove(combatImpactOrder.Dequeue());
            bool applied=Plugin.Instance?.ActiveBoss?.RiderDebug?.ReleaseBodyRider(values[0],values[1],impulse,"remote combat body impact",values[5])==true;
            JormungandrDiagnostics.Event("NET_RIDER_RELEASE","seq="+value.Sequence+" released="+applied);
        }
        /// <summary>
        /// Sends the damage as an invariant round-trip string; the receiver only accepts values
        /// between 0 and its maximum health.
        /// </summary>
        internal static bool SendHealthCut(Player player,float damage)
        {
            if(player==null||player==Player.m_localPlayer||!JormungandrNetworkSession.RemoteController)return false;
            SendPlayerEffect(player,"healthCut",damage.ToString("R",System.Globalization.CultureInfo.InvariantCulture));
            return true;
        }
        /// <summary>
        /// Sends the rune together with the hit so the receiving player can grant the rune reward
        /// locally.
        /// </summary>
        internal static void SendRuneReward(Player player,JormRune rune,HitData hit)
        {
            if(!JormungandrNetworkSession.RemoteController)return;
            var snap=new ZPackage();hit.Serialize(ref snap);
            var input=NewInput("playerEffect");input.Player=player.GetPlayerID();input.Key="rune";input.Rune=(int)rune;
            input.Data=Convert.ToBase64String(snap.GetArray());JormungandrNetworkSession.PublishEvent(input);
        }
        /// <summary>
        /// Shared sender for targeted effects; false means no event was published.
        /// </summary>
        internal static bool SendPlayerEffect(Player player,string kind,string data)
        {
            if(player==null||player==Player.m_localPlayer||!JormungandrNetworkSession.RemoteController)return false;
            var input=NewInput("playerEffect");input.Player=player.GetPlayerID();input.Key=kind;input.Data=data;
            JormungandrNetworkSession.PublishEvent(input);return true;
        }
        internal static void SendRagnarokKnowledge(long id,bool hatred)
        {
            if(id==0||!JormungandrNetworkSession.RemoteController)return;
            var input=NewInput("playerEffect");input.Player=id;input.Key="ragnarokKnowledge";input.Data=hatred?"hate":"normal";
            JormungandrNetworkSession.PublishEvent(input);
        }
        /// <summary>
        /// Handles a targeted effect on the player it names. Combat impacts and rider releases
        /// deduplicate inside their own handlers after validation. Every other kind is deduplicated
        /// here first. Unrecognized kinds fall through to the emote gift handler.
        /// </summary>
        private static void ApplyPlayerEffect(JormungandrCoopProtocol.Input value)
        {
            var player=Player.m_localPlayer;if(player==null||player.GetPlayerID()!=value.Player)return;
            if(value.Key!="combatImpact"&&value.Key!="riderRelease447")
            {
                if(combatImpactLease!=value.Lease){combatImpactLease=value.Lease;combatImpactSeen.Clear();combatImpactOrder.Clear();}
                if(!combatImpactSeen.Add(value.Sequence))return;combatImpactOrder.Enqueue(value.Sequence);if(combatImpactOrder.Count>1024)combatImpactSeen.Remove(combatImpactOrder.Dequeue());
            }
            if(value.Key=="ragnarokKnowledge")
            {
                if(value.Data=="normal"||value.Data=="hate")JormungandrWandererEvents.Record(player,value.Data=="hate");
            }
            else if(value.Key=="combatImpact") ApplyCombatImpact(player,value);
            else if(value.Key=="riderRelease447") ApplyRiderRelease(value);
            else if(value.Key=="healthCut"&&float.TryParse(value.Data,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out var cut)&&cut>=0&&cut<=player.GetMaxHealth())player.SetHealth(Mathf.Max(0,player.GetHealth()-cut));
            else if(value.Key=="rune")
            {
                try
                {
                    var snap=new ZPackage(Convert.FromBase64String(value.Data));var hit=new HitData();hit.Deserialize(ref snap);
                    JormungandrCombatRunes.Reward((JormRune)value.Rune,hit);
                }
                catch(Exception ex) when(ex is FormatException||ex is IOException){JormungandrDiagnostics.Event("NET_RUNE_REJECT",ex.Message);}
            }
            else if(value.Key=="consumeFish") Plugin.Instance?.ActiveBoss?.Combat?.ConsumeCoopFish(value.Data);
            else if(value.Key=="feedingCancel") Plugin.Instance?.ActiveBoss?.Combat?.CancelCoopFish();
            else if(value.Key=="feedingScales"&&int.TryParse(value.Data,out int scales)) JormungandrFeeding.GiveCoopScales(scales);
            else JormungandrEmotes.ApplyCoopGift(value.Key,value.Data);
        }
        /// <summary>
        /// Builds a replica snapshot from the stored checkpoint's patrol course. It succeeds only
        /// if the course centre lies within 1 m of the frame's arena centre horizontally and its
        /// arena limit is within 1 of the frame radius. Position, heading and health come from the
        /// frame.
        /// </summary>
        internal static bool TryReplicaCourse(JormungandrCoopProtocol.Frame frame,out EncounterSnapshot snapshot)
        {
            snapshot=null;
            if(replicaCourseCheckpoint==null||ZoneSystem.instance==null||ZNet.instance==null)return false;
            string checkpoint=replicaCourseCheckpoint.BrainState;
            if(!EncounterPatrolCheckpoint.TryExtract(ref checkpoint,ZNet.instance.GetWorldUID(),ZoneSystem.instance.m_waterLevel,out var course))return false;
            // A valid but stale checkpoint must fall back to current host
            // tactics instead of inventing a route to a boss coordinate.
            if(Vector3.ProjectOnPlane(course.Center-frame.ArenaCenter,Vector3.up).sqrMagnitude>1||
                Mathf.Abs(JormCombatSwim.ArenaLimit(course.Radius)-frame.ArenaRadius)>1)return false;
            // Only the stable patrol geometry is shared.  The peer still
            // supplies its local waypoint frontier and direction during
            // promotion, preventing round trips or an execution-time jump.
            snapshot=new EncounterSnapshot{Position=frame.Root,Forward=frame.Heading,
                Health=frame.Health,Maximum=frame.Maximum,Aggro=frame.Aggro,
                BrainState=replicaCourseCheckpoint.BrainState};
            return true;
        }
        internal static JormungandrCoopProtocol.Frame ReplicaFrame => current;
        /// <summary>
        /// Fresh means a frame exists and the last one arrived no more than 5 s ago.
        /// </summary>
        internal static bool ArenaFrameFresh=>current!=null&&diagReceiveAt>=0&&Time.unscaledTime-diagReceiveAt<=5;
        /// <summary>
        /// Returns every replica, rider, input and effect state to its empty form, so the next
        /// frame or input is handled as if the session had just started.
        /// </summary>
        internal static void ResetReplica()
        {
            diagReceiveAt=-1f;
            diagReplicaWatchAt=0f;
            current=null;replicaCourseCheckpoint=null;poseBuffer.Clear();hadPublishedBoss=false;nextHandoverCapture=nextRider=nextFrame=0;riders.Clear();acceptedInputs.Clear();ResetEffects();
        }

        private static float diagReplicaWatchAt;
        /// <summary>
        /// Runs once per update for remote participants. The controller may broadcast an unload
        /// after losing its boss. Replicas create, update or remove the local replica from the
        /// current frame. The controller publishes frames, any peer with a ready boss reports its
        /// own rider state, and replicas tick their effects.
        /// </summary>
        internal static void Tick()
        {
            using var networkTiming=JormungandrDiagnostics.Measure(JormPerformanceStage.NetworkClient);
            if(!JormungandrNetworkSession.RemoteParticipant)return;
            var boss=Plugin.Instance?.ActiveBoss;
            // The unload goes out only once per published boss, and not when the encounter is
            // dead, since the terminal result is broadcast separately.
            if(JormungandrNetworkSession.RemoteController&&boss==null&&hadPublishedBoss)
            {
                hadPublishedBoss=false;
                if(Plugin.Instance?.NetworkEncounterDead!=true) // terminal result owns broadcast
                {var unload=NewInput("unload");unload.Player=0;JormungandrNetworkSession.PublishEvent(unload);}
            }
            if(JormungandrNetworkSession.IsReplica&&current!=null&&Player.m_localPlayer!=null)
            {
                // Samples every fourth bone (21 of the 82) for the squared distance to the local
                // player.
                float nearest=float.PositiveInfinity;for(int i=0;i<82;i+=4)nearest=Mathf.Min(nearest,(Player.m_localPlayer.transform.position-current.Positions[i]).sqrMagnitude);
                // Hysteresis: the replica is removed beyond 1200 m (1,440,000 squared) and created
                // within 650 m (422,500 squared), so a player between the two neither spawns nor
                // drops it.
                if(boss!=null&&nearest>1440000f){Plugin.Instance?.RemoveCoopReplica(false);boss=null;}
                if(boss==null&&nearest<=422500f)boss=Plugin.Instance?.CreateCoopReplica(current);
                if(boss!=null)boss.ApplyCoopState(current);
                // Every 5 s, traces a live frame in range that has no local boss or is over 5 s
                // old.
                if(JormungandrDiagnostics.Advanced(JormungandrDiagnostics.CaptureOption.ControllerWatchdog)&&Time.unscaledTime>=diagReplicaWatchAt)
                {
                    diagReplicaWatchAt=Time.unscaledTime+5f;float age=Time.unscaledTime-diagReceiveAt;
                    // A remembered wound may legitimately be resolving on a
                    // distant shore.  Watch only a snapshot that is actually
                    // streaming within the near IDLE range of this listener.
                    if(!current.Dead&&nearest<=422500f&&(boss==null||age>5))JormungandrDiagnostics.Trace(JormungandrDiagnostics.CaptureOption.OwnerHandover,"DIAG_REPLICA_WATCH","poseAge="+age+" sequence="+current.Sequence+" distance="+Mathf.Sqrt(nearest)+" localBoss="+(boss!=null)+" root="+current.Root,true);
                }
            }
            // Frames go out every 0.125 s. A handover checkpoint is attached at most every 0.5 s,
            // and only when it fits in 12000 characters; otherwise the field is empty.
            if(boss!=null&&boss.Ready&&JormungandrNetworkSession.RemoteController&&Time.unscaledTime>=nextFrame)
            {
                nextFrame=Time.unscaledTime+.125f;
                try
                {
                    var handover=string.Empty;
                    if(!boss.SharedHealth.Dead&&Time.unscaledTime>=nextHandoverCapture)
                    {
                        nextHandoverCapture=Time.unscaledTime+.5f;
                        // A failed capture is logged and the frame is still published without a
                        // checkpoint.
                        try{var captured=Plugin.Instance?.CaptureNetworkEncounter(12000)??"";if(captured.Length<=12000)handover=captured;}
                        catch(Exception captureEx){JormungandrDiagnostics.LogException("NET_HANDOVER_CAPTURE",captureEx);}
                    }
                    // The pre-increment keeps frame sequences strictly rising, which ReceiveFrame
                    // requires.
                    var frame=boss.CaptureCoopFrame(++outgoingFrame);
                    frame.State=CaptureEffects();
                    frame.HandoverCheckpoint=handover;
                    if(JormungandrNetworkSession.PublishFrame(frame))
                    {
                        // Deferred sync state may improve later frames, but a
                        // validated startup pose is already sufficient for
                        // controller-loss recovery.
                        boss.MotionFirstFramePublished();
                        hadPublishedBoss=true;
                    }
                }catch(Exception ex) when(ex is InvalidDataException || ex is IOException || ex is ArgumentException){JormungandrDiagnostics.Event("NET_POSE_PUBLISH_FAILED",ex.Message);}
            }
            // Every 0.2 s, reports the local player's support bone, flank and a comma-separated
            // tag list, with the position in Data. The controller feeds its own report straight
            // into ReceiveInput, so its rider entry passes the same arena checks as remote ones.
            if(boss!=null&&boss.Ready&&Player.m_localPlayer!=null&&Time.unscaledTime>=nextRider)
            {
                nextRider=Time.unscaledTime+.2f;
                float bone=-1,flank=0;bool supported=boss.RiderDebug?.TryReadRider(Player.m_localPlayer,out bone,out flank)==true;
                bool climbing=boss.Targeting.IsClimbing(Player.m_localPlayer);
                var input=NewInput("rider");input.Support=supported?bone:-1f;input.Flank=supported?flank:0f;
                var target=boss.Targeting.Classify(Player.m_localPlayer);input.Key=(supported?"supported,":"")+(climbing?"climbing,":"")+((target&JormTarget.OnBoat)!=0?"boat,":"")+((target&JormTarget.InWater)!=0?"water,":"")+(JormungandrCombatController.HasRangedWeapon(Player.m_localPlayer)?"weapon_ranged,":"weapon_other,")+JormungandrEmotes.LocalEmoteName();
                input.Data=JormungandrStormHorn.Point(Player.m_localPlayer.transform.position);
                if(JormungandrNetworkSession.RemoteController)ReceiveInput(input);else JormungandrNetworkSession.SubmitInput(input);
            }
            TickEffects();
        }

        /// <summary>
        /// Frames whose sequence is not above the current one are dropped. A checkpoint is adopted
        /// only when its health and maximum match the frame within 0.01, which ties it to the same
        /// moment. The frame is then buffered for interpolation and its effects are replayed.
        /// </summary>
        internal static void ReceiveFrame(JormungandrCoopProtocol.Frame frame)
        {
            if(current!=null&&frame.Sequence<=current.Sequence){JormungandrDiagnostics.Trace(JormungandrDiagnostics.CaptureOption.OwnerHandover,"DIAG_REPLICA_FRAME_REJECT","reason=old_sequence incoming="+frame.Sequence+" current="+current.Sequence,false);return;}
            if(EncounterPersistence.TryDecode(frame.HandoverCheckpoint,out var checkpoint)&&Mathf.Abs(checkpoint.Maximum-frame.Maximum)<=.01f&&Mathf.Abs(checkpoint.Health-frame.Health)<=.01f)replicaCourseCheckpoint=checkpoint;
            diagReceiveAt=Time.unscaledTime;current=frame;
            poseBuffer.Add(frame,Time.unscaledTimeAsDouble);
            ApplyEffects(frame.State);
        }
        /// <summary>
        /// Interpolates root, all 82 bones, head and jaw between the two buffered frames around
        /// now. Nothing moves while the buffer cannot produce a sample pair.
        /// </summary>
        internal static void ApplyPose(JormungandrWorldBoss boss,Transform[] bones,Transform head,Transform jaw)
        {
            if(!poseBuffer.Sample(Time.unscaledTimeAsDouble,out var from,out var to,out float t))return;
            boss.transform.SetPositionAndRotation(Vector3.Lerp(from.Root,to.Root,t),
                Quaternion.Slerp(Quaternion.LookRotation(from.Heading,Vector3.up),Quaternion.LookRotation(to.Heading,Vector3.up),t));
            for(int i=0;i<82;i++)bones[i].SetPositionAndRotation(Vector3.Lerp(from.Positions[i],to.Positions[i],t),
                Quaternion.Slerp(from.Rotations[i],to.Rotations[i],t));
            head.SetPositionAndRotation(Vector3.Lerp(from.HeadPosition,to.HeadPosition,t),Quaternion.Slerp(from.HeadRotation,to.HeadRotation,t));
            jaw.SetPositionAndRotation(Vector3.Lerp(from.JawPosition,to.JawPosition,t),Quaternion.Slerp(from.JawRotation,to.JawRotation,t));
        }
        /// <summary>
        /// Tags the input with the current lease, the next outgoing sequence and the local player
        /// ID, or 0 without a local player.
        /// </summary>
        internal static JormungandrCoopProtocol.Input NewInput(string kind)
        {
            return new JormungandrCoopProtocol.Input{Lease=JormungandrNetworkSession.CurrentLease,Sequence=++outgoingInput,Player=Player.m_localPlayer?.GetPlayerID()??0,Kind=kind};
        }
        /// <summary>
        /// False only when this peer is not a replica, which leaves local handling to the caller.
        /// True means the hit is handled here, even when it is dropped: hits from other attackers,
        /// hits the arena disallows, and repeated body, maw or blob strikes within one hit scope.
        /// </summary>
        internal static bool ForwardHit(JormungandrWorldBoss boss,HitData hit,string kind,int bone=0,string key="",JormRune rune=JormRune.None)
        {
            if(!JormungandrNetworkSession.IsReplica)return false;
            if(hit is null||hit.GetAttacker()!=Player.m_localPlayer)return true;
            if(!JormungandrArena.AllowHit(boss,hit))return true;
            // Internal per-limb/proxy Character.Damage calls now detach while
            // their authored scope is active.  High-fidelity body pieces are
            // bounded to one authoritative damage event per strike generation;
            // remaining events in the same scope are local visual replay.
            if((kind=="body"||kind=="maw"||kind=="blob")&&!string.IsNullOrEmpty(JormungandrHitScopes.Current)
                &&!forwardedBodyStrikes.Accept(Player.m_localPlayer.GetPlayerID(),
                    kind+":"+(kind=="blob"?key+":":"")+JormungandrHitScopes.Current,
                    Time.unscaledTimeAsDouble))return true;
            var pkg=new ZPackage();hit.Serialize(ref pkg);
            // The bone is clamped to 0..81; the hit package goes as base64, with the active scope
            // appended after '|'. ReceiveInput rejects a scope shorter than 32 or longer than 64
            // characters.
            var input=NewInput(kind);input.Bone=Mathf.Clamp(bone,0,81);input.Key=key;input.Rune=(int)rune;input.Data=Convert.ToBase64String(pkg.GetArray());
            if (!string.IsNullOrEmpty(JormungandrHitScopes.Current)) input.Data += "|" + JormungandrHitScopes.Current;
            JormungandrNetworkSession.SubmitInput(input);
            JormungandrDiagnostics.Event("NET_HIT_SENT","seq="+input.Sequence+" kind="+kind+" key="+key+" bone="+bone+" damage="+hit.GetTotalDamage());
            return true;
        }
        internal static bool ForwardHorn()
        {
            if(!JormungandrNetworkSession.IsReplica)return false;
            JormungandrNetworkSession.SubmitInput(NewInput("horn"));return true;
        }

        internal static bool ForwardEmote(string emote)
        {
            if(!JormungandrNetworkSession.IsReplica)return false;
            var input=NewInput("emote");input.Key=emote;JormungandrNetworkSession.SubmitInput(input);return true;
        }
        /// <summary>
        /// Outputs the last reported rider state of a remote player younger than 1.5 s; true when
        /// it was supported or climbing.
        /// </summary>
        internal static bool RemoteRider(Player player,out float bone,out float flank,out bool climbing)
        {
            bone=-1;flank=0;climbing=false;
            if(player==null||player==Player.m_localPlayer||!riders.TryGetValue(player.GetPlayerID(),out var state)||Time.unscaledTime-state.seen>1.5f)return false;
            bone=state.bone;flank=state.flank;climbing=state.climbing;return state.tags.Contains("supported,")||climbing;
        }
        /// <summary>
        /// True if any living party member other than the local player has a rider report that the
        /// lifecycle rules count as supported at its current age.
        /// </summary>
        internal static bool AnyRemoteRider
        {
            get
            {
                foreach(var living in JormungandrNetworkSession.LivingParty)
                if(living.Key!=Player.m_localPlayer?.GetPlayerID()&&riders.TryGetValue(living.Key,out var state)
                    &&JormungandrLifecycleRules.RiderSupported(true,false,state.tags.Contains("supported,"),state.bone,Time.unscaledTime-state.seen))return true;
                return false;
            }
        }
        /// <summary>
        /// Diagnostic dump of every rider entry and living party position, or "none" when both are
        /// empty.
        /// </summary>
        internal static string FullTestRiders
        {
            get { var sb=new System.Text.StringBuilder();foreach(var kv in riders)sb.Append("id=").Append(kv.Key).Append(" bone=").Append(kv.Value.bone).Append(" flank=").Append(kv.Value.flank).Append(" age=").Append((Time.unscaledTime-kv.Value.seen).ToString("F3",System.Globalization.CultureInfo.InvariantCulture)).Append(" tags=").Append(kv.Value.tags).Append("; ");foreach(var living in JormungandrNetworkSession.LivingParty)sb.Append("livingParty=").Append(living.Key).Append(" pos=").Append(living.Value).Append("; ");return sb.Length==0?"none":sb.ToString(); }
        }
        internal static void PublishLanding()
        {
            if(!JormungandrNetworkSession.RemoteController)return;
            var input=NewInput("landing");input.Player=0;JormungandrNetworkSession.PublishEvent(input);
        }
        /// <summary>
        /// On the controller the boss chooses its co-op focus, falling back to the local player;
        /// every other peer focuses on its local player.
        /// </summary>
        internal static Player Focus(JormungandrWorldBoss boss) => JormungandrNetworkSession.RemoteController?(boss?.SelectCoopFocus()??Player.m_localPlayer):Player.m_localPlayer;
        /// <summary>
        /// Controller-side handler for replica inputs. Inputs at or below a player's last accepted
        /// sequence are dropped. A sequence counts as accepted only after its kind's checks pass,
        /// so an out-of-arena rider report does not advance it.
        /// </summary>
        internal static void ReceiveInput(JormungandrCoopProtocol.Input input)
        {
            if(!JormungandrNetworkSession.RemoteController)return;
            if(acceptedInputs.TryGetValue(input.Player,out long last)&&input.Sequence<=last)return;
            // Vessel, storm horn, rider and dance inputs are handled before the sender lookup, so
            // they do not need the sender loaded or alive.
            if(input.Kind=="vesselBoss"){acceptedInputs[input.Player]=input.Sequence;JormungandrVesselHits.Receive(input);return;}
            if(input.Kind=="stormhorn")
            {
                if(!JormAudioBank.Point(input.Data,out float sx,out float sy,out float sz,out _,out _))return;
                acceptedInputs[input.Player]=input.Sequence;JormungandrStormHorn.Activate(input.Player,new Vector3(sx,sy,sz));return;
            }
            if(input.Kind=="rider")
            {
                var activeRider=Plugin.Instance?.ActiveBoss;
                if(activeRider==null||!activeRider.Ready||!JormAudioBank.Point(input.Data,out float rx,out float ry,out float rz,out _,out _))return;
                if(!activeRider.IsInsideCombatArena(new Vector3(rx,ry,rz),true))return;
                acceptedInputs[input.Player]=input.Sequence;
                // Stored with the current time; readers treat the entry as stale after 1.5 s.
                riders[input.Player]=(input.Support,input.Flank,Time.unscaledTime,input.Key.Contains("climbing"),input.Key);return;
            }
            var sender=Player.GetAllPlayers().Find(p=>p!=null&&p.GetPlayerID()==input.Player);
            if(input.Kind=="danceState")
            {
                if(input.Key!="active"&&input.Key!="none"&&input.Key!="dead")return;
                acceptedInputs[input.Player]=input.Sequence;
                if(Plugin.Instance?.ActiveBoss is JormungandrWorldBoss danceBoss)danceBoss.Emotes.ReadDanceState(input.Player,input.Key=="active",input.Key=="dead");return;
            }
            // All later kinds require a loaded, living sender, and the sequence is recorded before
            // the boss readiness check.
            if(sender==null||sender.GetHealth()<=0){JormungandrDiagnostics.Detail("NET_INPUT_REJECT","reason=player_unloaded_or_dead player="+input.Player+" kind="+input.Kind);return;}
            acceptedInputs[input.Player]=input.Sequence;
            var boss=Plugin.Instance?.ActiveBoss;
            if(input.Kind=="horn"){Plugin.Instance?.TryUseCraftedHorn();return;}
            if(boss==null||!boss.Ready)return;
            if(input.Kind=="feed"){boss.Combat?.RequestCoopFeed(sender,input.Key);return;}
            if(input.Kind=="emote"){JormungandrEmotes.RemoteStarted(sender,input.Key);return;}
            if(input.Kind=="emoteHold"||input.Kind=="emoteStop"){JormungandrEmotes.RemoteHold(input.Player,input.Key,input.Kind=="emoteStop");return;}
            try
            {
                var dataParts=input.Data.Split('|');
                // Data is the hit package, optionally followed by '|' and a scope of 32 to 64
                // characters; anything else is dropped.
                if(dataParts.Length>2||(dataParts.Length==2&&(dataParts[1].Length>64||dataParts[1].Length<32)))return;
                byte[] raw=Convert.FromBase64String(dataParts[0]);if(raw.Length>20000)return;
                var pkg=new ZPackage(raw);var hit=new HitData();hit.Deserialize(ref pkg);
                // The hit must name the sender as attacker and pass the boss's geometry check for
                // the given bone.
                if(hit.GetAttacker()!=sender||!boss.ValidateCoopHit(sender,hit,input.Bone))
                {JormungandrDiagnostics.Detail("NET_HIT_REJECT","reason=attacker_or_geometry player="+input.Player+" kind="+input.Kind+" bone="+input.Bone);return;}
                // The sender's scope is active only while the hit is applied; the earlier scope
                // comes back in finally, even if applying throws.
                var oldScope=JormungandrHitScopes.Current;
                try{JormungandrHitScopes.Current=dataParts.Length==2?dataParts[1]:null;
                    float beforeHp=boss.SharedHealth.Current;
                    boss.ApplyCoopHit(hit,input.Kind,input.Key,input.Bone,(JormRune)input.Rune);
                    JormungandrDiagnostics.Event("NET_HIT_PROCESSED","seq="+input.Sequence+" kind="+input.Kind+" key="+input.Key+" bone="+input.Bone+" bodyHpDelta="+(beforeHp-boss.SharedHealth.Current));}finally{JormungandrHitScopes.Current=oldScope;}
            }catch(Exception ex) when(ex is FormatException || ex is IOException || ex is ArgumentException){JormungandrDiagnostics.Event("NET_HIT_REJECT",ex.Message);}
        }

        /// <summary>
        /// Player 0 marks a broadcast; any other event is handled only by the local player it
        /// names.
        /// </summary>
        internal static void ReceiveEvent(JormungandrCoopProtocol.Input value)
        {
            if(value.Player!=0&&Player.m_localPlayer?.GetPlayerID()!=value.Player)return;
            switch(value.Kind)
            {
            case "vesselShot":JormungandrVesselHits.ReceiveShot(value);break;
            case "stormhornReply":JormungandrStormHorn.Reply(value.Data);break;
            case "fx":ReplayEffect(value.Key,value.Data);break;
            case "audio":JormungandrAudio.Receive(value.Key,value.Data);break;
            case "depthMarkers":FarSerpentMapMarker.ReceiveDepthMarkers(value.Data);break;
            case "depthScaleReady":
                // Only the authoritative host registry may turn a helper's
                // receipt into granted horn ownership.
                if(!JormungandrNetworkSession.RemoteController)break;
                JormungandrRagnarok.Active?.DepthScaleReply(value.Key);break;
            case "landing":Plugin.Instance?.ActiveBoss?.RiderDebug?.PrepareBossLanding();break;
            case "notice":
                JormungandrDiagnostics.Trace(JormungandrDiagnostics.CaptureOption.OwnerHandover,"DIAG_NOTICE_RECEIVE","localPlayer="+(Player.m_localPlayer?.GetPlayerID()??0)+" packetTarget="+value.Player+" text="+value.Data,false);
                SpawnFeedback.ShowCoop(value.Key,value.Data);break;
            case "ragnarok":ReceiveRagnarok(value);break;
            case "playerEffect":ApplyPlayerEffect(value);break;
            // Despawn and unload both remove the local replica and reset all replica state; they
            // differ only in the flag passed to RemoveCoopReplica.
            case "despawn":Plugin.Instance?.RemoveCoopReplica(true);ResetReplica();break;
            case "unload":Plugin.Instance?.RemoveCoopReplica(false);ResetReplica();break;
            }
        }
        /// <summary>
        /// Controller-only broadcast that every peer shows through SpawnFeedback.
        /// </summary>
        internal static void BroadcastNotice(string headline,string detail)
        {
            if(!JormungandrNetworkSession.RemoteController)return;
            var input=NewInput("notice");input.Player=0;input.Key=headline;input.Data=detail;JormungandrNetworkSession.PublishEvent(input);
        }
    }
}

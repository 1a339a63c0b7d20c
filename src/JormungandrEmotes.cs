/*
 * Turns player emotes performed on or near the world serpent into boss difficulty settings and
 * personal gifts, and remembers which player has received which gift. Harmony patches on Player
 * emote start, emote stop and death feed HandleStarted. HandleStarted either switches difficulty,
 * grants a gift at once, or starts a hold that must last five seconds of continuous emoting. In
 * co-op, a participant that is not in control only reports emote start, hold and stop inputs; the
 * controlling instance tracks those holds in coopPending and performs the grant. Encode, Extract
 * and Restore round-trip the mode, lock, hatred rounds and claim bitmasks through a save string.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace JormungandrWorldSerpent;

/// <summary>
/// Each boss owns one instance, reached as boss.Emotes, holding its difficulty, lock and per-player
/// claims. The static fields track the local player's emote holds in progress and the shared patch
/// set.
/// </summary>
internal sealed class JormungandrEmotes
{
    /// <summary>
    /// Emote the local co-op participant is currently reporting to the controller, or null when no
    /// report is running.
    /// </summary>
    private static string localCoopEmote;
    /// <summary>
    /// Unscaled time before which the next hold report is not sent; reports go out at most every
    /// 0.35 s.
    /// </summary>
    private static float nextCoopHold;
    /// <summary>
    /// Game time the local report started, used for a one-second grace before a missing emote
    /// counts as stopped.
    /// </summary>
    private static float localCoopBegan;
    /// <summary>
    /// SaveKey starts with '~', which Extract relies on both to find the record and to find where
    /// the next '~'-prefixed record begins.
    /// </summary>
    private const string SaveKey="~EMOTES=";const string Blessing="Jormungandr_Blessing";const string Defiance="Jormungandr_Defiance";const string Rest="Jormungandr_Rest";const string Dance="Jormungandr_Dance";
    /// <summary>
    /// Gift values are single bits so a player's claims fit in one bitmask; all six together make
    /// 63, the upper bound Restore accepts. Mode values 0 to 3 are the range Restore accepts and
    /// the index passed to the secret rules.
    /// </summary>
    private enum Gift{None=0,Toast=1,Blessing=2,Defiance=4,Rest=8,Dance=16,Affection=32}private enum Mode{Normal=0,Easy=1,Hard=2,Hatred=3}private static Harmony patches;
    /// <summary>
    /// Once locked, SetMode refuses further difficulty changes; AwakenHatred sets it and Restore
    /// forces it whenever the mode is Hatred.
    /// </summary>
    private Mode mode;private bool locked;
    /// <summary>
    /// The pending fields describe the single hold that Tick watches outside the co-op participant
    /// path; pendingSince stays -1 until the emote is first observed. claimed maps player id to
    /// gift bitmask, danceState holds each player's last dance report and its time, danceGrantedAt
    /// the time Dance was granted.
    /// </summary>
    private static Player pendingPlayer;private static JormungandrWorldBoss pendingBoss;private static Gift pendingGift;private static string pendingEmote;private static float pendingSince;private static float pendingStarted;private static float nextDanceReport;private readonly Dictionary<long,Gift>claimed=new();private readonly Dictionary<long,(bool Active,float At)>danceState=new();private readonly Dictionary<long,float>danceGrantedAt=new();
    /// <summary>
    /// Called on a remote participant when its local player starts an emote. If this instance is
    /// the remote controller, the input is fed straight into the local runtime; otherwise it goes
    /// out over the network session.
    /// </summary>
    private static void StartLocalCoopEmote(string emote)
    {
        localCoopEmote=emote;nextCoopHold=0f;localCoopBegan=Time.time;
        var input=JormungandrCoopRuntime.NewInput("emote");input.Key=emote;
        if(JormungandrNetworkSession.RemoteController)JormungandrCoopRuntime.ReceiveInput(input);else JormungandrNetworkSession.SubmitInput(input);
    }
    /// <summary>
    /// Clears the local report first so TickCoopEmotes sends no further hold inputs; on the
    /// controller the stop is applied directly through RemoteHold.
    /// </summary>
    private static void StopLocalCoopEmote()
    {
        localCoopEmote=null;var input=JormungandrCoopRuntime.NewInput("emoteStop");
        if(JormungandrNetworkSession.RemoteController)RemoteHold(input.Player,"",stopped:true);else JormungandrNetworkSession.SubmitInput(input);
    }
    /// <summary>
    /// Controller-side entry for a peer's emote start; emote names longer than 32 characters are
    /// ignored. Any previous hold of that player is dropped before HandleStarted may create a new
    /// one.
    /// </summary>
    internal static void RemoteStarted(Player player,string emote)
    {
        if(!JormungandrNetworkSession.RemoteController||player==null||string.IsNullOrEmpty(emote)||emote.Length>32)return;
        coopPending.Remove(player.GetPlayerID());
        HandleStarted(player,emote);
    }
    /// <summary>
    /// Applies a peer's hold or stop message to coopPending. A hold with no pending entry is
    /// treated as a start, so a lost start message is recovered from the next hold. A stop or a
    /// different emote name cancels the hold; the first matching hold sets Began, which starts the
    /// five-second count in TickCoopEmotes.
    /// </summary>
    internal static void RemoteHold(long id,string emote,bool stopped=false)
    {
        if(!stopped&&CombatBlocksGift(Plugin.Instance?.ActiveBoss)){coopPending.Remove(id);return;}
        if(!coopPending.TryGetValue(id,out var hold))
        {
            if(!stopped)
            {
                Player remote=Player.GetAllPlayers().Find(p=>p!=null&&p.GetPlayerID()==id);
                if(remote!=null)RemoteStarted(remote,emote);
            }
            return;
        }
        if(stopped||hold.Emote!=emote){coopPending.Remove(id);return;}
        if(hold.Began<0f)hold.Began=Time.time;
        hold.LastSeen=Time.time;
    }

    private static readonly Dictionary<long,CoopHold>coopPending=new();
    private sealed class CoopHold{internal Player Player;internal JormungandrWorldBoss Boss;internal Gift Gift;internal string Emote;internal float Began;internal float LastSeen;}
    /// <summary>
    /// Two halves: the local participant reports its emote every 0.35 s, and the controller ages
    /// and grants pending holds.
    /// </summary>
    private static void TickCoopEmotes()
    {
        if(localCoopEmote!=null&&Time.unscaledTime>=nextCoopHold)
        {
            nextCoopHold=Time.unscaledTime+0.35f;
            Player player=Player.m_localPlayer;
            // The emote counts as held if the player is alive and is either in any emote or the
            // game's emote state still names the reported emote.
            bool hold=player!=null&&player.GetHealth()>0f&&(player.InEmote()||EmoteState?.GetValue(player) as string==localCoopEmote);
            // Within one second of starting, a missing emote is tolerated because the emote state
            // may not be set yet.
            if(!hold&&Time.time-localCoopBegan<1f)return;
            if(!hold)StopLocalCoopEmote();
            else
            {
                var input=JormungandrCoopRuntime.NewInput("emoteHold");input.Key=localCoopEmote;
                if(JormungandrNetworkSession.RemoteController)RemoteHold(input.Player,input.Key);
                else JormungandrNetworkSession.SubmitInput(input);
            }
        }
        // Only the controller processes coopPending; other instances stop after the reporting
        // half.
        if(!JormungandrNetworkSession.RemoteController)return;
        List<long>expired=new();
        foreach(var pair in coopPending)
        {
            var hold=pair.Value;
            // A hold is dropped when the player died, combat started, no hold message arrived for
            // over 1.2 s, or the player left the boss surface. Keys are collected first because
            // the dictionary cannot change during enumeration.
            if(hold.Player==null||hold.Player.GetHealth()<=0f||hold.Boss==null||CombatBlocksGift(hold.Boss)
                ||Time.time-hold.LastSeen>1.2f||!OnRequiredSurface(hold.Boss,hold.Player,hold.Gift))
            {expired.Add(pair.Key);continue;}
            // Example: with Began at 10.0, a check at 14.8 keeps waiting; at 15.0 or later the
            // gift is granted and the entry removed.
            if(hold.Began<0f||Time.time-hold.Began<5f)continue;
            hold.Boss.Emotes.Grant(hold.Boss,hold.Player,hold.Gift);expired.Add(pair.Key);
        }
        foreach(long id in expired)coopPending.Remove(id);
    }
    /// <summary>
    /// Base64-encodes each value in place and joins them with '|', which never occurs in Base64
    /// output, so ApplyCoopGift can split unambiguously.
    /// </summary>
    private static string PackGift(params string[] values)
    {
        for(int i=0;i<values.Length;i++)values[i]=Convert.ToBase64String(Encoding.UTF8.GetBytes(values[i]));
        return string.Join("|",values);
    }
    /// <summary>
    /// Receives a gift sent through the co-op runtime to the local player. "mead" gives the potions
    /// directly. "buff" expects the six-field PackGift payload from ApplyStatus and is rejected
    /// unless the key starts with "Jormungandr_", the duration parses to 0 through 1800 and the
    /// stamina multiplier to 1 through 2.
    /// </summary>
    internal static void ApplyCoopGift(string kind,string data)
    {
        Player player=Player.m_localPlayer;if(player==null)return;
        if(kind=="mead"){if(GiveMead(player))ShowGiftNotice(player,"Trunk des Jörmungandr · 5 Heilmet + 5 Ausdauermet");return;}
        if(kind!="buff"||data.Length>4000)return;
        try
        {
            string[] parts=data.Split('|');if(parts.Length!=6)return;
            // Convert.FromBase64String throws FormatException on bad input, which the catch below
            // turns into a diagnostic event.
            for(int i=0;i<parts.Length;i++)parts[i]=Encoding.UTF8.GetString(Convert.FromBase64String(parts[i]));
            if(!parts[0].StartsWith("Jormungandr_",StringComparison.Ordinal)
                ||!float.TryParse(parts[3],NumberStyles.Float,CultureInfo.InvariantCulture,out float minutes)
                ||minutes<0f||minutes>1800f||!float.TryParse(parts[5],NumberStyles.Float,CultureInfo.InvariantCulture,out float stamina)
                ||stamina<1f||stamina>2f)return;
            if(ApplyStatus(player,parts[0],parts[1],parts[2],minutes,parts[4],stamina))
                ShowGiftNotice(player,parts[1]);
        }
        catch(FormatException){JormungandrDiagnostics.Event("NET_GIFT_REJECT","malformed gift");}
    }
    /// <summary>
    /// Returns an empty string when there is no local player or the field could not be found.
    /// </summary>
    internal static string LocalEmoteName()=>EmoteState?.GetValue(Player.m_localPlayer) as string??"";
    /// <summary>
    /// Private Player field read by reflection to learn the name of the current emote.
    /// </summary>
    private static readonly FieldInfo EmoteState=AccessTools.Field(typeof(Player),"m_emoteState");
    /// <summary>
    /// Looked up by reflection with the exact (GameObject,int) overload; GiveMead treats a null
    /// lookup or a false result as not added.
    /// </summary>
    private static readonly MethodInfo AddPrefab=AccessTools.Method(typeof(Inventory),nameof(Inventory.AddItem),new[]{typeof(UnityEngine.GameObject),typeof(int)});
    /// <summary>
    /// Shared hit buffer for OnRequiredSurface; hits past 24 are not reported.
    /// </summary>
    private static readonly RaycastHit[]surfaceHits=new RaycastHit[24];
    /// <summary>
    /// Last time each player stood on or rode a boss, so short breaks in contact can still count.
    /// </summary>
    private static readonly Dictionary<long,(JormungandrWorldBoss Boss,float At)>emoteContacts=new();
    /// <summary>
    /// One SE_Stats per buff key, created once and rewritten on every ApplyStatus call.
    /// </summary>
    private static readonly Dictionary<string,SE_Stats>buffTemplates=new();
    /// <summary>
    /// Damage multipliers come from the secret rules, indexed by the mode number.
    /// </summary>
    internal float BossDamage=>JormungandrSecretRules.Incoming((int)mode);
    internal float PlayerDamage=>JormungandrSecretRules.Outgoing((int)mode);
    /// <summary>
    /// Dance raises scale loot by integer 13/10, so 20 becomes 26 and 7 becomes 9. Local dancers
    /// are checked first. If that left the value unchanged, party members whose reported dance
    /// state is still active are checked. The raise is applied at most once.
    /// </summary>
    internal int ScaleLoot{get{int scales=JormungandrSecretRules.Scales((int)mode);foreach(Player player in Player.GetAllPlayers())if(player!=null&&DanceEligible(player)){scales=scales*13/10;break;}if(scales!=JormungandrSecretRules.Scales((int)mode))return scales;foreach(var remote in JormungandrNetworkSession.LivingParty)if(remote.Key!=Player.m_localPlayer?.GetPlayerID()&&claimed.TryGetValue(remote.Key,out var gifts)&&danceState.TryGetValue(remote.Key,out var dance)&&JormungandrLifecycleRules.DanceActive(true,(gifts&Gift.Dance)!=0,false,dance.Active,Time.unscaledTime-dance.At))return scales*13/10;return scales;}}

    internal bool SeaHatred=>mode==Mode.Hatred;
    internal int HatredRounds{get;set;}
    internal void Lock()=>locked=true;
    /// <summary>
    /// Returns a failure message from the rules, or null on success. Success switches to Hatred and
    /// locks the mode so difficulty emotes no longer apply. It then configures combat, plays
    /// sounds, broadcasts and saves.
    /// </summary>
    internal string AwakenHatred(JormungandrWorldBoss boss,Vector3 point)
    {
        string failure=JormungandrSecretRules.HatredFailure(boss!=null&&boss.Ready&&boss.SharedHealth is{Dead:false},
            boss!=null&&boss.IsInsideCombatArena(point,true),boss!=null&&(boss.Aggro||boss.Combat?.State==JormCombatState.Engaged),locked,SeaHatred);
        if(failure!=null)return failure;
        mode=Mode.Hatred;locked=true;boss.Combat?.ConfigureHatred();
        JormungandrAudio.Emit("horn_call",point,1,1);JormungandrAudio.Emit("mode_hard",boss.Point(0f),1,1);
        Broadcast(null,"Hass des Meeres erweckt");Plugin.Instance?.SaveResourceProgress(boss);
        JormungandrDiagnostics.Event("STORM_HATRED_AWAKENED","phase="+boss.Combat?.Mood);return null;
    }
    /// <summary>
    /// All patches share one Harmony id, so Uninstall removes them together with the hit-scope
    /// patches installed on the same instance.
    /// </summary>
    internal static void Install()
    {
        patches=new("custom.jormungandr.worldserpent.rituals");
        JormungandrHitScopes.Install(patches);
        // StartEmote and the food totals get postfixes, while StopEmote and OnDeath get prefixes.
        // The two damage methods get prefixes whose false result makes Harmony skip the original
        // damage.
        jw(typeof(Player),"StartEmote",new[]{typeof(string),typeof(bool)},null,nameof(Started));
        jw(typeof(Player),"StopEmote",Type.EmptyTypes,nameof(Stopped));
        jw(typeof(Player),"OnDeath",Type.EmptyTypes,nameof(ForgetDance));
        jw(typeof(Player),"GetTotalFoodValue",new[]{typeof(float).MakeByRefType(),typeof(float).MakeByRefType(),typeof(float).MakeByRefType()},null,nameof(ApplyFoodBonuses));
        jw(typeof(Destructible),nameof(Destructible.RPC_Damage),new[]{typeof(long),typeof(HitData)},nameof(ProtectShip));
        jw(typeof(WearNTear),nameof(WearNTear.ApplyDamage),new[]{typeof(float),typeof(HitData)},nameof(ProtectShipWear));
    }
    internal static void Uninstall()
    {
        ClearPending();patches?.UnpatchSelf();patches=null;
    }

    /// <summary>
    /// Postfix on emote start. Only the local player is handled; remote participants report to the
    /// controller instead of evaluating locally.
    /// </summary>
    private static void Started(Player __instance,string __0)
    {
        if(__instance==Player.m_localPlayer&&JormungandrDiagnostics.FullTestActive)JormungandrDiagnostics.Detail("EMOTE_INPUT","emote="+__0+" hp="+__instance.GetHealth()+" pos="+__instance.transform.position);
        if(__instance!=Player.m_localPlayer)return;
        if(JormungandrNetworkSession.RemoteParticipant){StartLocalCoopEmote(__0);return;}
        HandleStarted(__instance,__0);
    }
    /// <summary>
    /// True when there is no boss, its shared health is missing or dead, or it is aggressive or
    /// engaged; gifts are only given by a peaceful serpent.
    /// </summary>
    private static bool CombatBlocksGift(JormungandrWorldBoss boss)=>boss==null
        ||boss.SharedHealth?.Dead!=false||boss.Aggro||boss.Combat?.State==JormCombatState.Engaged;
    /// <summary>
    /// Decides what an emote means: bow, challenge and wave set Easy, Hard and Normal, other listed
    /// emotes map to gifts, and anything else is ignored. Any earlier pending hold is cleared
    /// first, so a new emote always replaces an old one.
    /// </summary>
    private static void HandleStarted(Player __instance,string __0)
    {
        ClearPending();
        JormungandrWorldBoss boss=Plugin.Instance?.ActiveBoss;
        // Mode changes need the player on the boss surface, an unlocked mode, and a boss that is
        // neither aggressive nor engaged.
        void SetMode(Mode value)
        {
            if(!OnRequiredSurface(boss,__instance,Gift.None)||boss.Emotes.locked
                ||boss.Aggro||boss.Combat?.State==JormCombatState.Engaged)return;
            boss.Emotes.mode=value;
            JormungandrAudio.Emit(value==Mode.Hard?"mode_hard":value==Mode.Easy?"mode_easy":"mode_normal",boss.Point(0f),1,1);
            string label=value==Mode.Hard?"Hard Mode":value==Mode.Easy?"Easy Mode":"Normal Mode";
            Broadcast(__instance,"Boss jetzt im "+label);Plugin.Instance?.SaveResourceProgress(boss);
            JormungandrDiagnostics.Event("EMOTE_MODE","mode="+value);
        }
        // This first surface test passes allowAny; the gift-specific test follows once the gift is
        // known.
        if(boss==null||!boss.Ready||boss.SharedHealth?.Dead!=false||__instance.GetHealth()<=0f||!OnRequiredSurface(boss,__instance,Gift.None,true))return;
        Gift gift;
        switch(__0)
        {
        case"bow":SetMode(Mode.Easy);return;
        case"challenge":SetMode(Mode.Hard);return;
        case"wave":SetMode(Mode.Normal);return;
        case"toast":gift=Gift.Toast;break;
        case"blowkiss":gift=Gift.Blessing;break;
        case"despair":gift=Gift.Defiance;break;
        case"loveyou":gift=Gift.Affection;break;
        case"lie":case"sit":case"rest":case"relax":case"liedown":case"laydown":gift=Gift.Rest;break;
        case"vibe":case"dance":case"headbang":gift=Gift.Dance;break;
        default:return;
        }
        if(CombatBlocksGift(boss))
        {JormungandrDiagnostics.Event("EMOTE_GIFT_BLOCKED","gift="+gift+" reason=combat");return;}
        if(!OnRequiredSurface(boss,__instance,gift))return;
        var emotes=boss.Emotes;
        // Each gift can be claimed once per player; the bitmask check ends repeats here and again
        // in Grant.
        if(emotes.claimed.TryGetValue(__instance.GetPlayerID(),out var existing)&&(existing&gift)!=0)return;
        // Rest and Dance must be held for five seconds. On the controller the hold starts with
        // Began at -1 and waits for hold messages; otherwise the static pending fields are filled
        // for Tick.
        if(gift==Gift.Rest||gift==Gift.Dance)
        {
            if(JormungandrNetworkSession.RemoteController)
            {coopPending[__instance.GetPlayerID()]=new CoopHold{Player=__instance,Boss=boss,Gift=gift,Emote=__0,Began=-1f,LastSeen=Time.time};return;}
            pendingPlayer=__instance;pendingBoss=boss;pendingEmote=__0;pendingGift=gift;pendingSince=-1f;pendingStarted=Time.time;
            JormungandrDiagnostics.Event("EMOTE_HOLD_START","emote="+__0);
        }
        else emotes.Grant(boss,__instance,gift);
    }
    /// <summary>
    /// Death prefix for the local player: drops any hold, removes the dance buff and records the
    /// death so the dance claim can be cleaned.
    /// </summary>
    private static void ForgetDance(Player __instance)
    {
        if(__instance!=Player.m_localPlayer)return;ClearPending();
        __instance.GetSEMan()?.RemoveStatusEffect(StableHash(Dance),true);
        Plugin.Instance?.ActiveBoss?.Emotes.ReadDanceState(__instance.GetPlayerID(),false,true);
        if(JormungandrNetworkSession.RemoteParticipant)ReportDance(false,true);
    }
    /// <summary>
    /// The local player is judged by whether it carries the dance status effect, others by their
    /// last reported state. The rules also get health, whether Dance was claimed, and the report
    /// age.
    /// </summary>
    private bool DanceEligible(Player player)
    {
        long id=player.GetPlayerID();bool local=player==Player.m_localPlayer;
        danceState.TryGetValue(id,out var state);
        bool active=local?player.GetSEMan().HaveStatusEffect(StableHash(Dance)):state.Active;
        return JormungandrLifecycleRules.DanceActive(player.GetHealth()>0f,
            claimed.TryGetValue(id,out var gifts)&&(gifts&Gift.Dance)!=0,local,active,Time.unscaledTime-state.At);
    }
    /// <summary>
    /// Records a dance report and lets the rules decide whether the Dance claim survives. The
    /// granted age is -1 when no grant time is known. Only a changed bitmask is written back, which
    /// also forgets the grant time and saves.
    /// </summary>
    internal void ReadDanceState(long id,bool active,bool died)
    {
        danceState[id]=(active&&!died,Time.unscaledTime);
        if(!claimed.TryGetValue(id,out var gifts)||(gifts&Gift.Dance)==0)return;
        double grantedAge=danceGrantedAt.TryGetValue(id,out float at)?Time.unscaledTime-at:-1;
        int cleaned=JormungandrLifecycleRules.DanceClaimAfterState((int)gifts,active,died,grantedAge);
        if(cleaned==(int)gifts)return;
        claimed[id]=(Gift)cleaned;danceGrantedAt.Remove(id);
        Plugin.Instance?.SaveResourceProgress(Plugin.Instance?.ActiveBoss);
    }
    /// <summary>
    /// Death takes priority over the active flag in the reported key.
    /// </summary>
    private static void ReportDance(bool active,bool died)
    {
        var input=JormungandrCoopRuntime.NewInput("danceState");input.Key=died?"dead":active?"active":"none";
        if(JormungandrNetworkSession.RemoteController)Plugin.Instance?.ActiveBoss?.Emotes.ReadDanceState(input.Player,active,died);
        else JormungandrNetworkSession.SubmitInput(input);
    }
    /// <summary>
    /// Runs at most every 0.5 s of unscaled time; participants report their state, while other
    /// instances record their own state directly.
    /// </summary>
    private static void TickDanceState()
    {
        if(Time.unscaledTime<nextDanceReport)return;
        nextDanceReport=Time.unscaledTime+.5f;
        Player player=Player.m_localPlayer;if(player==null)return;
        bool died=player.GetHealth()<=0f;
        bool active=!died&&player.GetSEMan().HaveStatusEffect(StableHash(Dance));
        if(JormungandrNetworkSession.RemoteParticipant)ReportDance(active,died);
        else Plugin.Instance?.ActiveBoss?.Emotes.ReadDanceState(player.GetPlayerID(),active,died);
    }
    /// <summary>
    /// Stop prefix: ends the participant's report, and cancels the pending hold only when the
    /// stopping player is the one being watched.
    /// </summary>
    private static void Stopped(Player __instance)
    {
        if(__instance==Player.m_localPlayer&&JormungandrDiagnostics.FullTestActive)JormungandrDiagnostics.Detail("EMOTE_STOP","pending="+pendingEmote+" elapsed="+(Time.time-pendingSince));
        if(__instance==Player.m_localPlayer&&JormungandrNetworkSession.RemoteParticipant)StopLocalCoopEmote();
        if(__instance==pendingPlayer)ClearPending();
    }
    /// <summary>
    /// Called each frame. Participants only run co-op reporting; otherwise the single pending hold
    /// is advanced.
    /// </summary>
    internal static void Tick()
    {
        TickDanceState();
        if(JormungandrNetworkSession.RemoteParticipant){TickCoopEmotes();return;}
        if(pendingGift==Gift.None)return;
        Player player=pendingPlayer;JormungandrWorldBoss boss=pendingBoss;Gift gift=pendingGift;
        if(player==null||player!=Player.m_localPlayer||player.GetHealth()<=0f||boss==null||CombatBlocksGift(boss)
            ||!OnRequiredSurface(boss,player,gift)){ClearPending();return;}
        // The emote is missing. Before it was first seen, up to one second of start-up delay is
        // allowed; after it was seen, any gap cancels the hold.
        if(!player.InEmote()&&EmoteState?.GetValue(player) as string!=pendingEmote)
        {
            if(pendingSince>=0f||Time.time-pendingStarted>1f)ClearPending();
            return;
        }
        if(pendingSince<0f)pendingSince=Time.time;
        // Example: first seen at 20.0, the gift is granted on the first tick at or after 25.0.
        if(Time.time-pendingSince<5f)return;
        ClearPending();boss.Emotes.Grant(boss,player,gift);
    }
    /// <summary>
    /// Resets only the hold fields; pendingSince and pendingStarted are overwritten when the next
    /// hold starts.
    /// </summary>
    private static void ClearPending(){pendingPlayer=null;pendingBoss=null;pendingGift=Gift.None;pendingEmote=null;}
    /// <summary>
    /// True when the living, non-swimming player counts as on the serpent. A ray starts 1.15 m
    /// above the feet and reaches 1.2 m below them. A hit counts as hull if its normal y is at
    /// least 0.2, it lies within 0.7 m of the feet vertically, and the boss can carry its collider.
    /// Riding, hull contact and recent contact are weighed by the polish rules.
    /// </summary>
    private static bool OnRequiredSurface(JormungandrWorldBoss boss,Player player,Gift gift,bool allowAny=false)
    {
        if(boss==null||player==null||player.GetHealth()<=0f||player.IsSwimming())return false;
        long id=player.GetPlayerID();
        bool rider=boss.RiderDebug!=null&&boss.RiderDebug.TryReadRider(player,out _,out _);
        bool hull=false;Vector3 seat=player.transform.position;
        int hits=Physics.RaycastNonAlloc(seat+Vector3.up*1.15f,Vector3.down,surfaceHits,2.35f,~0,QueryTriggerInteraction.Ignore);
        for(int i=0;i<hits;i++){var hit=surfaceHits[i];if(hit.normal.y>=.2f&&Mathf.Abs(seat.y-hit.point.y)<=.7f&&boss.CanCarryRider(hit.collider)){hull=true;break;}}
        bool recent=emoteContacts.TryGetValue(id,out var contact)&&contact.Boss==boss;
        bool valid=JormungandrPolishRules.EmoteSurface(rider,hull,recent,recent?Time.time-contact.At:float.PositiveInfinity);
        // Contact time is refreshed while riding or on the hull, and forgotten once the rules
        // reject the player.
        if(rider||hull)emoteContacts[id]=(boss,Time.time);else if(!valid)emoteContacts.Remove(id);
        return valid;
    }
    /// <summary>
    /// Applies one gift and records it. If the item or buff cannot be given, it returns before the
    /// claim is stored, so the player may try again. Dance has duration 0, and it also stamps the
    /// grant time and an active dance state.
    /// </summary>
    private void Grant(JormungandrWorldBoss boss,Player player,Gift gift)
    {
        if(player==null||CombatBlocksGift(boss)){JormungandrDiagnostics.Event("EMOTE_GIFT_BLOCKED","gift="+gift+" reason=combat_or_invalid");return;}
        long id=player.GetPlayerID();claimed.TryGetValue(id,out Gift gifts);if((gifts&gift)!=0)return;
        string label;
        switch(gift)
        {
        case Gift.Toast:if(!GiveMead(player))return;label="Trunk des Jörmungandr · 5 Heilmet + 5 Ausdauermet";break;
        case Gift.Blessing:label="Segen des Jörmungandr";if(!ApplyStatus(player,Blessing,label,"+30 maximale Lebenspunkte · 30 Minuten",1800f,"MeadHealthMedium"))return;break;
        case Gift.Defiance:label="Trotz des Jörmungandr";if(!ApplyStatus(player,Defiance,label,"+30 maximale Ausdauer · 30 Minuten",1800f,"MeadStaminaMedium"))return;break;
        case Gift.Affection:label="Zuneigung des Jörmungandr";if(!ApplyStatus(player,"Jormungandr_Affection",label,"+50 % Ausdauerregeneration · 30 Minuten",1800f,"MeadStaminaMedium",1.5f))return;break;
        case Gift.Rest:label="Ruhe des Jörmungandr";if(!ApplyStatus(player,Rest,label,"Ausgeruht · 30 Minuten",1800f,"MeadHealthMedium"))return;break;
        default:label="Freuden des Jörmungandr";if(!ApplyStatus(player,Dance,label,"+30 % Schuppenloot bis zum Tod",0f,"Jormungandr_Schuppe"))return;break;
        }
        claimed[id]=gifts|gift;if(gift==Gift.Dance)
        {
            danceGrantedAt[id]=Time.unscaledTime;
            danceState[id]=(true,Time.unscaledTime);
        }
        JormungandrDiagnostics.Trace(JormungandrDiagnostics.CaptureOption.BuffRecipients,"DIAG_BUFF_GRANTED",
            "recipient="+id+" gift="+gift+" noticeScope=personal");
        if(player==Player.m_localPlayer)ShowGiftNotice(player,label);
        Plugin.Instance?.SaveResourceProgress(boss);
        JormungandrAudio.Emit("gift",player.transform.position);JormungandrDiagnostics.Event("EMOTE_GIFT","gift="+gift);
    }

    /// <summary>
    /// Test helper that clears only the Blessing bit and buff so the kiss emote can grant it again;
    /// other claims are kept.
    /// </summary>
    internal static string ResetBlessingForTest()
    {
        Player player=Player.m_localPlayer;JormungandrWorldBoss boss=Plugin.Instance?.ActiveBoss;
        if(player==null||boss==null||!boss.Ready||boss.Aggro||boss.SharedHealth?.Dead!=false
            ||!JormungandrNetworkSession.CanSimulate||!Plugin.TestActionsEnabled)
            return "Nur beim friedlichen Boss im freigegebenen Testmodus möglich.";
        long id=player.GetPlayerID();boss.Emotes.claimed.TryGetValue(id,out Gift gifts);
        boss.Emotes.claimed[id]=gifts&~Gift.Blessing;
        player.GetSEMan()?.RemoveStatusEffect(StableHash(Blessing),true);
        Plugin.Instance?.SaveResourceProgress(boss);
        JormungandrDiagnostics.Event("DEBUG_BLESSING_RESET","player="+id+" otherGifts="+((int)gifts&~(int)Gift.Blessing));
        return "Segen freigegeben. Küsschen erneut ausführen.";
    }
    /// <summary>
    /// Delivers a buff. If the co-op runtime sends it to the player, nothing is applied here.
    /// Otherwise only the five known keys are applied locally from a cached template; returns true
    /// if the effect was added or was already present.
    /// </summary>
    private static bool ApplyStatus(Player player,string key,string label,string tooltip,float ttl,string iconPrefab,
        float staminaRegen=1f)
    {
        string payload=PackGift(key,label,tooltip,ttl.ToString("R",CultureInfo.InvariantCulture),iconPrefab,staminaRegen.ToString("R",CultureInfo.InvariantCulture));
        if(JormungandrCoopRuntime.SendPlayerEffect(player,"buff",payload))
        {
            JormungandrDiagnostics.Trace(JormungandrDiagnostics.CaptureOption.BuffRecipients,"DIAG_BUFF_SEND",
                "recipient="+player.GetPlayerID()+" key="+key+" ttl="+ttl);
            return true;
        }
        if(key!=Blessing&&key!=Defiance&&key!=Rest&&key!=Dance&&key!="Jormungandr_Affection")return false;
        if(!buffTemplates.TryGetValue(key,out var template)||template==null)
        {
            template=ScriptableObject.CreateInstance<SE_Stats>();template.name=key;buffTemplates[key]=template;
        }
        template.m_name=label;template.m_tooltip=tooltip;
        JormungandrLocalization.RegisterNative(label);JormungandrLocalization.RegisterNative(tooltip);template.m_ttl=ttl;
        if(staminaRegen!=1f)template.m_staminaRegenMultiplier=staminaRegen;
        var rested=ObjectDB.instance?.GetStatusEffect(StableHash("Rested")) as SE_Stats;
        var mead=ZNetScene.instance?.GetPrefab(iconPrefab)?.GetComponent<ItemDrop>();
        // Rest prefers the Rested icon and falls back to the mead icon; all other buffs prefer the
        // mead icon.
        template.m_icon=key==Rest?rested?.m_icon??mead?.m_itemData.GetIcon():mead?.m_itemData.GetIcon()??rested?.m_icon;
        if(key==Rest&&rested!=null)
        {
            template.m_healthRegenMultiplier=rested.m_healthRegenMultiplier;
            template.m_staminaRegenMultiplier=rested.m_staminaRegenMultiplier;
            template.m_eitrRegenMultiplier=rested.m_eitrRegenMultiplier;
        }
        SEMan seMan=player.GetSEMan();
        // Checked before adding, so refreshing an existing buff still counts as success even if
        // AddStatusEffect returns null.
        bool refreshed=seMan.HaveStatusEffect(StableHash(key));
        bool added=seMan.AddStatusEffect(template,true)!=null;
        JormungandrDiagnostics.Trace(JormungandrDiagnostics.CaptureOption.BuffRecipients,"DIAG_BUFF_APPLY",
            "recipient="+player.GetPlayerID()+" local="+(player==Player.m_localPlayer)+" key="+key
            +" added="+added+" refresh="+refreshed);
        return added||refreshed;
    }
    /// <summary>
    /// Gives five of each mead through the co-op runtime when it takes the effect. Otherwise they
    /// go into the inventory or, if they don't fit, are dropped beside the player, health to the
    /// left and stamina to the right. Fails when the scene or a prefab is missing.
    /// </summary>
    private static bool GiveMead(Player player)
    {
        void Give(UnityEngine.GameObject prefab,float side)
        {
            Inventory inventory=player.GetInventory();
            if(inventory.CanAddItem(prefab,5)&&AddPrefab?.Invoke(inventory,new object[]{prefab,5}) is bool added&&added)return;
            UnityEngine.GameObject dropped=UnityEngine.Object.Instantiate(prefab,player.transform.position+Vector3.up+player.transform.right*side,Quaternion.identity);
            if(dropped.GetComponent<ItemDrop>() is{} item)item.SetStack(5);
        }
        if(JormungandrCoopRuntime.SendPlayerEffect(player,"mead",""))return true;
        ZNetScene scene=ZNetScene.instance;if(scene==null)return false;
        var health=scene.GetPrefab("MeadHealthMedium"); var stamina=scene.GetPrefab("MeadStaminaMedium");
        if(health==null||stamina==null)return false;
        Give(health,-.6f);Give(stamina,.6f);return true;
    }
    /// <summary>
    /// Deterministic string hash: characters at even and odd positions feed two separate
    /// multiply-by-33-and-xor accumulators, which are combined at the end. The results serve as
    /// status-effect ids for SEMan and ObjectDB lookups.
    /// </summary>
    internal static int StableHash(string name)
    {
        int h1=5381,h2=5381;for(int i=0;i<name.Length;i+=2){h1=((h1<<5)+h1)^name[i];if(i+1<name.Length)h2=((h2<<5)+h2)^name[i+1];}return h1+h2*1566083941;
    }
    /// <summary>
    /// Postfix on the food totals: Blessing adds 30 to the first by-ref result, and Defiance adds
    /// 30 to the second.
    /// </summary>
    private static void ApplyFoodBonuses(Player __instance,ref float __0,ref float __1)
    {
        var seMan=__instance.GetSEMan();if(seMan==null)return;
        if(seMan.HaveStatusEffect(StableHash(Blessing)))__0+=30;
        if(seMan.HaveStatusEffect(StableHash(Defiance)))__1+=30;
    }
    private static bool ProtectShip(Destructible __instance)=>!ShipIsProtected(__instance);
    private static bool ProtectShipWear(WearNTear __instance)=>!ShipIsProtected(__instance);
    /// <summary>
    /// Ships are protected only while the living boss is aggressive or engaged and the ship lies
    /// inside its combat arena.
    /// </summary>
    private static bool ShipIsProtected(Component component)
    {
        JormungandrWorldBoss boss=Plugin.Instance?.ActiveBoss;
        if(boss==null||boss.SharedHealth?.Dead!=false||(!boss.Aggro&&boss.Combat?.State!=JormCombatState.Engaged))return false;
        Ship ship=component.GetComponentInParent<Ship>();
        return ship!=null&&boss.IsInsideCombatArena(ship.transform.position,true);
    }

    /// <summary>
    /// Notices are personal, so nothing is shown when the target is another player.
    /// </summary>
    private static void ShowGiftNotice(Player player,string text)
    {
        if(player==null||player!=Player.m_localPlayer)return;
        JormungandrDiagnostics.Trace(JormungandrDiagnostics.CaptureOption.BuffRecipients,"DIAG_NOTICE_SCOPE",
            "requestedPlayer="+player.GetPlayerID()+" actualScope=personal text="+text);
        player.Message(MessageHud.MessageType.Center,JormungandrLocalization.L("<size=38><b>"+text+"</b></size>"),0,null);
    }
    /// <summary>
    /// Sends the text to all co-op players and also shows it on the local screen.
    /// </summary>
    private static void Broadcast(Player player,string text)
    {
        JormungandrDiagnostics.Trace(JormungandrDiagnostics.CaptureOption.BuffRecipients,"DIAG_NOTICE_SCOPE",
            "requestedPlayer="+(player?.GetPlayerID()??0)+" actualScope=global text="+text);
        JormungandrCoopRuntime.BroadcastNotice("JÖRMUNGANDR",text);
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center,JormungandrLocalization.L("<size=38><b>"+text+"</b></size>"),0,null);
    }
    /// <summary>
    /// Example: Hard mode, unlocked, with player 42 holding Toast and Dance, encodes as
    /// "~EMOTES=2,0,42:17". The "g:" entry only appears in Hatred mode.
    /// </summary>
    internal string Encode()
    {
        List<string>values=new(){((int)mode).ToString(CultureInfo.InvariantCulture),locked?"1":"0"};
        if(SeaHatred)values.Add("g:"+HatredRounds.ToString(CultureInfo.InvariantCulture));
        foreach(var pair in claimed)values.Add(pair.Key.ToString(CultureInfo.InvariantCulture)+":"+((int)pair.Value));
        return SaveKey+string.Join(",",values);
    }
    /// <summary>
    /// Cuts the emote record out of a combined state string and returns it, or "" if absent. The
    /// end search starts one past the record's own '~', so the record runs to the next '~' or to
    /// the end.
    /// </summary>
    internal static string Extract(ref string state)
    {
        if(string.IsNullOrEmpty(state))return "";int start=state.IndexOf(SaveKey,StringComparison.Ordinal);if(start<0)return "";
        int end=state.IndexOf('~',start+1);if(end<0)end=state.Length;string record=state.Substring(start,end-start);state=state.Remove(start,end-start);return record;
    }
    /// <summary>
    /// Ignores records without the key or with a mode outside 0 to 3. Hatred mode always forces the
    /// lock. Hatred rounds are accepted from 0 to 5 and claims from 1 to 63; invalid entries are
    /// skipped while valid ones are kept.
    /// </summary>
    internal void Restore(string record)
    {
        if(string.IsNullOrEmpty(record)||!record.StartsWith(SaveKey,StringComparison.Ordinal))return;
        string[]parts=record.Substring(SaveKey.Length).Split(',');if(parts.Length<2||!int.TryParse(parts[0],out int modeValue)||modeValue<0||modeValue>3)return;
        mode=(Mode)modeValue;locked=parts[1]=="1"||SeaHatred;
        claimed.Clear();
        HatredRounds=0;
        for(int i=2;i<parts.Length;i++){var value=parts[i].Split(':');if(value.Length==2&&value[0]=="g"&&int.TryParse(value[1],out int rounds)&&rounds>=0&&rounds<=5){HatredRounds=rounds;continue;}if(value.Length==2&&long.TryParse(value[0],NumberStyles.Integer,CultureInfo.InvariantCulture,out long id)&&int.TryParse(value[1],out int gift)&&gift>0&&gift<=63)claimed[id]=(Gift)gift;}
    }
    /// <summary>
    /// Patches one method with an optional prefix and postfix from this class. A missing target
    /// logs a warning and is skipped so the remaining patches still install.
    /// </summary>
    internal static void jw(Type type,string method,Type[]parameters,string prefix=null,string postfix=null)
    {
        MethodInfo m=AccessTools.Method(type,method,parameters);
        if(m==null){UnityEngine.Debug.LogWarning("[Jörmungandr] Emote/Boot: Methode fehlt: "+type.Name+"."+method);return;}
        patches.Patch(m,prefix:prefix==null?null:new HarmonyMethod(typeof(JormungandrEmotes),prefix),postfix:postfix==null?null:new HarmonyMethod(typeof(JormungandrEmotes),postfix));
    }
}

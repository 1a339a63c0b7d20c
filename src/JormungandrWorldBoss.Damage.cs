/*
 * Routes incoming hits on the boss body to the crest, armor, vein-mining or body-damage paths, and
 * turns accepted body hits into shared health loss, stagger and side effects. Damage picks the
 * target part and resolves a rune, then hands off to ApplyMiningHit. ApplyMiningHit checks the
 * hit, drops duplicates, stacks the situational multipliers and calls ApplySharedDamage. Before
 * any damage lands, LockParticipantHealth fixes the maximum health from the number of players in
 * the arena. ClosestSurface separately finds where a player stands on the walkable back of the
 * body, and VesselTrueDamage and the debug entry points reach the same shared health by their own
 * routes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
namespace JormungandrWorldSerpent
{
public sealed partial class JormungandrWorldBoss : MonoBehaviour
{
    /// <summary>
    /// Keyed by attacker player ID, or 0 for non-player attackers. Holds the time and point of the
    /// last unscoped melee hit, used by the overlap guard in ApplyMiningHit.
    /// </summary>
    private readonly Dictionary<long, (float Time, Vector3 Point)> coopMelee = new Dictionary<long, (float, Vector3)>();
    private readonly List<Player> focusCandidates = new List<Player>();
    private string replicaArmor = "";
    private string replicaVeins = "";
    private string replicaEmotes = "";
    private string replicaFeeding = "";
    private string diagRoute = "none";
    private readonly List<SwimPoint> swimTrail = new List<SwimPoint>(320);
    private readonly List<SwimPoint> combatRoute = new List<SwimPoint>(72);
    private readonly List<SwimPoint> routeCandidate = new List<SwimPoint>(72);
    private readonly List<SwimPoint> replacementRoute = new List<SwimPoint>(96);
    private float farContactSince = -1f;
    private int rescueFallbackTurn = 2;
    private float speedFactor = 1f;
    /// <summary>
    /// Together with hitsThisFrame, rejects the same HitData reported twice within one rendered
    /// frame. The set is cleared on the first hit of each new frame.
    /// </summary>
    private int lastHitFrame = -1;
    private readonly HashSet<HitData> hitsThisFrame = new HashSet<HitData>();
    /// <summary>
    /// Consulted only for hits that arrive while JormungandrHitScopes.Current is non-empty. It
    /// takes attacker ID, scope and unscaled time.
    /// </summary>
    private readonly JormungandrStrikeLedger projectileStrikes = new JormungandrStrikeLedger();
    private float deathStart = -1f;
    internal JormungandrEmotes Emotes { get; } = new JormungandrEmotes();
    private float hiddenCheckReportAt = -100f;
    private float hiddenDiveTeleportAt = -100f;
    private readonly HashSet<long> ragnarokDialogPlayers = new HashSet<long>();
    private static readonly float[] CombatRejoinDistances =
    {
        120f, 200f, 285f, 380f, 485f, 565f
    };
    private readonly Collider[] attackContactHits = new Collider[256];
    private readonly RaycastHit[] attackEscapeHits = new RaycastHit[128];
    private readonly Dictionary<Ship, Collider[]> contactShips = new Dictionary<Ship, Collider[]>();
    /// <summary>
    /// One slot per bone, matching the BoneCount-sized layout used by CaptureStaggerPose.
    /// </summary>
    private readonly Vector3[] physicalRenderPositions = new Vector3[BoneCount];
    private readonly Quaternion[] physicalRenderRotations = new Quaternion[BoneCount];
    private float physicalRenderAt = -10f;
    private readonly RaycastHit[] headDeckHits = new RaycastHit[24];

    /// <summary>
    /// Returns the best surface parameter (bone index plus fraction, negative ahead of bone 0), the
    /// signed side fraction and the distance to the skin. It fails if that distance exceeds
    /// maxDistance, the player is off the back, or the player is under the crown. reason always
    /// holds a text explaining the outcome.
    /// </summary>
    internal bool ClosestSurface(Vector3 playerPos, float maxDistance,
        out float index, out float sideFraction, out float gap, out string reason)
    {
        index = 0f;
        sideFraction = 0f;
        // gap starts at MaxValue so the first valid sample always wins. If Surface rejects every
        // sample, the gap test below fails.
        gap = float.MaxValue;
        reason = "Kein Oberflaechenkontakt";
        if(!ready || bones == null){ reason = "Koerper nicht bereit"; return false; }

        // Use the actual polygonal neighboring strips first. This bridges the
        // integer vector joints without changing the stable nearest-vertex frame.
        for(int i=0;i<=BoneCount-2;i++)
        {
            Vector3 a=bones[i].position;
            Vector3 segment=bones[i+1].position-a;
            // Projects the player onto the bone segment, clamped to its ends. A near-zero segment
            // uses its start point. Example: a projection 40% along bones 3→4 gives parameter 3.4.
            float local=segment.sqrMagnitude>0.0001f
                ? Mathf.Clamp01(Vector3.Dot(playerPos-a,segment)/segment.sqrMagnitude)
                : 0f;
            float parameter=i+local;
            Vector3 center;
            Vector3 side;
            if(!Surface(parameter,0f,out center,out side)) continue;
            float width=SkinWidth(parameter);
            // Side fraction is the lateral offset divided by skin width, with width floored at 0.5
            // so thin tail sections do not blow it up. The sample point is clamped to ±0.97 so it
            // stays just inside the edge.
            float sideValue=Vector3.Dot(playerPos-center,side)/Mathf.Max(.5f,width);
            float clampedSide=Mathf.Clamp(sideValue,-.97f,.97f);
            Vector3 point;
            Vector3 up;
            if(!Surface(parameter,clampedSide,out point,out up)) continue;
            // Offset beyond the edge is added in quadrature to the distance. Example: side
            // fraction 1.5 at width 4 adds 2 m of overshoot, so a point 3 m away scores sqrt(9+4)
            // ≈ 3.6 m.
            float sideOvershoot=Mathf.Max(0f,Mathf.Abs(sideValue)-1f)*width;
            float distance=Mathf.Sqrt((playerPos-point).sqrMagnitude+sideOvershoot*sideOvershoot);
            if(distance<gap){gap=distance;index=parameter;sideFraction=sideValue;}
        }

        // The painted head can extend slightly forward of the unchanged bone
        // array. Continue along the mesh-backed surface in that tiny region.
        for(int back=1;back<=12;back++)
        {
            // Samples parameters -0.5, -1.0 … -6.0 ahead of bone 0. The second Surface output at
            // side 0 serves as the lateral axis, as it does in the first loop.
            float parameter=-back*.5f;
            Vector3 point;
            Vector3 up;
            if(!Surface(parameter,0f,out point,out up)) continue;
            float width=SkinWidth(parameter);
            float sideValue=Vector3.Dot(playerPos-point,up)/Mathf.Max(.5f,width);
            float clampedSide=Mathf.Clamp(sideValue,-.97f,.97f);
            if(!Surface(parameter,clampedSide,out point,out up)) continue;
            float sideOvershoot=Mathf.Max(0f,Mathf.Abs(sideValue)-1f)*width;
            float distance=Mathf.Sqrt((playerPos-point).sqrMagnitude+sideOvershoot*sideOvershoot);
            if(distance<gap){gap=distance;index=parameter;sideFraction=sideValue;}
        }

        if(gap>maxDistance){reason="Abstand zur Oberseite "+gap.ToString("F1")+"m";return false;}
        // Tolerates a side fraction up to 1.08, slightly past the ±1 skin edge, before rejecting.
        if(Mathf.Abs(sideFraction)>1.08f)
        {
            reason="Ausserhalb der begehbaren Rueckenflaeche";return false;
        }
        Vector3 dorsal=SurfaceUp(index);
        // Falls back to world up when the surface normal is degenerate, so the height test below
        // still has a direction.
        if(dorsal.sqrMagnitude<.001f) dorsal=Vector3.up;

        // Closed-shell vertical guard. Points below the mesh crown are not
        // accepted by walking across the interior of the tube.
        if(Vector3.Dot(playerPos-Point(index),dorsal)<.2f)
        {
            reason="Spieler befindet sich unterhalb der festen Schlangenhaut";return false;
        }
        reason="Geschlossene Mesh-Huelle: dorsaler Kontakt";
        return true;
    }

    /// <summary>
    /// Each subsystem is null-checked, so teardown works even if the boss never finished
    /// initialising.
    /// </summary>
    private void OnDestroy()
    {
        if(combat != null) combat.StopTests("boss_destroyed");
        JormungandrDiagnostics.Event("BOSS_DESTROY","ready="+ready+" distance="+
            travelled.ToString("F2"));
        if(targeting!=null)targeting.Clear();
        if(shell!=null)shell.Release();
        scaleVeins?.Dispose();
        rangedBlobs?.Dispose();
        runeSurfaces?.Dispose();
    }

    /// <summary>
    /// Copies the current world pose of every bone. Both arrays must hold at least BoneCount
    /// entries.
    /// </summary>
    internal void CaptureStaggerPose(Vector3[] positions,Quaternion[] rotations)
    {
        for(int i=0;i<BoneCount;i++)
        {
            positions[i]=bones[i].position;
            rotations[i]=bones[i].rotation;
        }
    }

    /// <summary>
    /// Order matters: crest and armor colliders consume the hit and return false without touching
    /// body health. A vein-mining hit is also consumed. Only then is a rune resolved and body
    /// damage attempted. A null hit passes 0 damage, which ApplyMiningHit rejects.
    /// </summary>
    internal bool Damage(HitData hit,int bone,JormRune rune=JormRune.None)
    {
        if(JormungandrNetworkSession.RemoteSimulationUnavailable) return false;
        JormungandrFinaleCrest crest=hit!=null
            ?hit.m_hitCollider?.GetComponent<JormungandrFinaleCrest>()
            :null;
        if(crest!=null)
        {
            crest.Damage(hit);
            return false;
        }
        JormungandrBreakableArmor armor=hit!=null
            ?hit.m_hitCollider?.GetComponent<JormungandrBreakableArmor>()
            :null;
        if(armor!=null)
        {
            armor.Damage(hit);
            return false;
        }
        if(scaleVeins?.RouteMiningHit(hit)==true) return false;
        JormungandrBoneHitbox boneHit=hit!=null
            ?hit.m_hitCollider?.GetComponent<JormungandrBoneHitbox>()
            :null;
        // A rune tagged on the hit bone's collider overrides the caller's rune. Otherwise a fitted
        // rune is looked up at the hit point.
        if(boneHit!=null&&boneHit.Rune!=JormRune.None)rune=boneHit.Rune;
        if(rune==JormRune.None&&hit!=null)
        {
            rune=runeSurfaces?.FittedRuneAt(hit.m_point,bone)??JormRune.None;
            if(rune!=JormRune.None&&JormungandrDiagnostics.FullTestActive)
            {
                JormungandrDiagnostics.Detail("RUNE_CONTACT_RESOLVE",
                    "bone="+bone+" rune="+rune+" point="+hit.m_point);
            }
        }
        // On a replica the hit is forwarded and not applied locally whenever ForwardHit reports
        // success.
        if(JormungandrNetworkSession.IsReplica
            &&JormungandrCoopRuntime.ForwardHit(this,hit,"body",bone,"",rune))
            return false;
        return ApplyMiningHit(hit,bone,hit!=null?hit.GetTotalDamage():0f,rune);
    }

    internal bool ApplyMiningHit(HitData hit,int bone,float amount,
        JormRune rune=JormRune.None)
    {
        // The replica check is repeated here because callers can enter ApplyMiningHit directly,
        // bypassing Damage.
        if(JormungandrNetworkSession.IsReplica
            &&JormungandrCoopRuntime.ForwardHit(this,hit,"body",bone,"",rune))
            return false;
        if(!ready||SharedHealth==null||SharedHealth.Dead||hit==null)
        {
            if(JormungandrDiagnostics.HitDecisionsEnabled)
            {
                JormungandrDiagnostics.Event("HIT_REJECT",
                    "invalid boss/health/hit bone="+bone);
            }
            return false;
        }
        if(!ArenaAllowsDamage(hit)) return false;
        // While a combat scenario runs, body hits never change health; player hits are only logged
        // with the folded-head check result.
        if(combat?.ScenarioActive==true)
        {
            if(hit.GetAttacker() is Player scenarioAttacker)
            {
                JormungandrDiagnostics.Event("F6_SCENARIO_PLAYER_HIT",
                    "bone="+bone+" foldedHeadOpening="
                    +combat.FoldedHeadMeleeOpening(scenarioAttacker,bone));
            }
            return false;
        }
        // Rejects NaN, infinite, zero and negative amounts before any state is recorded.
        if(float.IsNaN(amount)||float.IsInfinity(amount)||amount<=0f)
        {
            if(JormungandrDiagnostics.HitDecisionsEnabled)
            {
                JormungandrDiagnostics.Event("HIT_REJECT",
                    "damage invalid bone="+bone+" amount="+amount);
            }
            return false;
        }
        if(Time.frameCount!=lastHitFrame)
        {
            lastHitFrame=Time.frameCount;
            hitsThisFrame.Clear();
        }
        // Add returns false for a HitData already seen this frame, so one hit cannot be applied
        // twice.
        if(!hitsThisFrame.Add(hit))
        {
            if(JormungandrDiagnostics.HitDecisionsEnabled)
            {
                JormungandrDiagnostics.Event("HIT_REJECT",
                    "duplicate HitData bone="+bone+" amount="+amount);
            }
            return false;
        }

        Player attacker=hit.GetAttacker() as Player;
        long attackerId=attacker!=null?attacker.GetPlayerID():0L;
        // Scoped hits, such as projectiles, are deduplicated by the strike ledger instead of the
        // melee overlap guard.
        bool sourceScoped=!string.IsNullOrEmpty(JormungandrHitScopes.Current);
        if(sourceScoped&&!projectileStrikes.Accept(attackerId,
            JormungandrHitScopes.Current,Time.unscaledTimeAsDouble))
        {
            if(JormungandrDiagnostics.FullTestActive)
            {
                JormungandrDiagnostics.Detail("HIT_SCOPE_REJECT",
                    "reason=duplicate_scope player="+attackerId+" bone="+
                    bone+" source="+JormungandrHitScopes.Current);
            }
            return false;
        }
        // Rejects an unscoped melee hit from the same attacker within 0.08 s and 25 m (625 = 25²)
        // of that attacker's previous one.
        if(!sourceScoped&&!hit.m_ranged
            &&coopMelee.TryGetValue(attackerId,out var remembered)
            &&Time.time-remembered.Time<.08f&&
            (hit.m_point-remembered.Point).sqrMagnitude<625f)
        {
            if(JormungandrDiagnostics.HitDecisionsEnabled)
            {
                JormungandrDiagnostics.Event("HIT_REJECT",
                    "overlap guard bone="+bone+" point="+hit.m_point+" amount="+amount);
            }
            return false;
        }
        // Only hits that passed the guard are remembered. Ranged and scoped hits never update the
        // melee memory.
        if(!sourceScoped&&!hit.m_ranged)
        {
            coopMelee[attackerId]=(Time.time,hit.m_point);
        }
        // Locking before reading the health means the first hit already works against the
        // party-scaled maximum.
        LockParticipantHealth();
        float before=SharedHealth.Current;
        // Multipliers stack. Head opening (1.65) and folded head (1.4) are exclusive, crest neck
        // (1.25) needs no head opening, and finale ranged (1.2) and ring escape (1.15) are
        // exclusive. Example: a melee head rider in a head opening who also meets the nape test
        // gets 1.65 × 1.3 = 2.145.
        float objectiveMultiplier=rune==JormRune.Critical
            ?JormungandrCombatRunes.Critical(hit):1f;
        object tacticalAttacker=hit.GetAttacker();
        if(bone<=5&&(combat?.HeadMeleeOpening)==true
            &&tacticalAttacker is Player headRider
            &&!JormungandrCombatRunes.Ranged(hit)
            &&RiderDebug?.HasHeadSupport(headRider)==true)
            objectiveMultiplier*=1.65f;
        else if(tacticalAttacker is Player openHeadAttacker
            &&!JormungandrCombatRunes.Ranged(hit)
            &&(combat?.FoldedHeadMeleeOpening(openHeadAttacker,bone)==true))
            objectiveMultiplier*=1.4f;
        if(tacticalAttacker is Player napeRider
            &&!JormungandrCombatRunes.Ranged(hit)
            &&((combat?.NapeMeleeOpening(napeRider,bone)==true)
                ||(combat?.TailBraceMeleeOpening(napeRider,bone)==true)
                ||(rune!=JormRune.None
                    &&(combat?.BodyCounterOpening)==true
                    &&(RiderDebug?.IsBodyRider(napeRider)==true))))
            objectiveMultiplier*=1.3f;
        if(tacticalAttacker is Player crestAttacker
            &&!JormungandrCombatRunes.Ranged(hit)
            &&(combat?.CrestNeckOpening(bone,crestAttacker)==true)
            &&combat.HeadMeleeOpening==false)
            objectiveMultiplier*=1.25f;
        if(tacticalAttacker is Player&&JormungandrCombatRunes.Ranged(hit)
            &&(combat?.FinaleRangedOpening)==true)
            objectiveMultiplier*=1.2f;
        else if(tacticalAttacker is Player
            &&JormungandrCombatRunes.Ranged(hit)
            &&(combat?.RingEscapeOpening)==true)
            objectiveMultiplier*=1.15f;
        if(tacticalAttacker is Player
            &&(combat?.IsWoundedHit(bone,hit.m_point)
                ?? false))
            objectiveMultiplier*=1.22f;
        // Melee hits on a resource rune are halved after all bonuses.
        if(rune==JormRune.Resource&&JormungandrCombatRunes.IsMelee(hit))
        {
            objectiveMultiplier*=.5f;
        }
        // Stagger uses the raw amount, not the health multipliers. Only ranged player hits on
        // critical or resource runes scale it, by 1.25.
        float staggerDamage=amount;
        if(rune==JormRune.Critical||rune==JormRune.Resource)
        {
            if(hit.GetAttacker() is Player&&JormungandrCombatRunes.Ranged(hit))
                staggerDamage*=1.25f;
        }
        int activeCovers=runeSurfaces?.ActiveDorsalCovers ?? 0;
        if(combat?.HatredFlankOpening(bone,hit.m_point)==true)
            objectiveMultiplier*=1.3f;
        float coverMultiplier=JormungandrRuneSurfaces.CoverDamageMultiplier(activeCovers);
        float weaponMultiplier=JormungandrCombatRunes.WeaponBonus(hit);
        // Final request is amount × weapon × objective × cover. ApplySharedDamage then also
        // applies the boss damage setting and any stagger doubling.
        bool accepted=ApplySharedDamage(amount*weaponMultiplier*objectiveMultiplier*coverMultiplier);
        if(accepted)
        {
            // Damage shown and passed on is the measured health drop, floored at 0, not the
            // requested amount.
            float applied=Mathf.Max(0f,before-SharedHealth.Current);
            if(applied>0f)
            {
                // Weak text appears whenever the objective multiplier exceeds 1. A halved
                // resource-rune melee hit shows Normal text.
                DamageText.instance?.ShowText(
                    objectiveMultiplier>1f?DamageText.TextType.Weak
                        :DamageText.TextType.Normal,
                    hit.m_point,applied,false);
            }
            // Only melee player hits trigger the crest, flank, wound, ring, tail and scissor
            // follow-ups, each given the applied amount.
            if(hit.GetAttacker() is Player mortalAttacker
                &&!JormungandrCombatRunes.Ranged(hit))
            {
                combat?.TryBreakCrest(mortalAttacker,bone,hit.m_point,applied);
                combat?.TryBendWoundedFlank(mortalAttacker,bone,hit.m_point,applied);
                combat?.RecordDeepWound(mortalAttacker,bone,hit.m_point,applied);
                combat?.TryOpenRingFromHit(mortalAttacker,bone,hit.m_point);
                combat?.TryHitTailOpening(mortalAttacker,bone,hit.m_point);
                combat?.TryRedirectScissor(mortalAttacker,bone,hit.m_point,
                    applied);
            }
            // Stagger, rune rewards and hatred rune hits run only for accepted damage.
            combat?.BuildStagger(before,SharedHealth.Current,staggerDamage);
            JormungandrCombatRunes.Reward(rune,hit);
            if(rune!=JormRune.None) combat?.OnHatredRuneHit(bone);
            if(rune!=JormRune.None)
            {
                JormungandrDiagnostics.Event("BOSS_RUNE_HIT","rune="+rune
                    +" skill="+hit.m_skill+" base="+amount
                    +" weaponMultiplier="+weaponMultiplier
                    +" multiplier="+objectiveMultiplier+" hpDelta="+
                    (before-SharedHealth.Current));
            }
        }
        else if(SharedHealth.AchtzaehneProtected)
        {
            DamageText.instance?.ShowText(
                DamageText.TextType.Immune,hit.m_point,0f,false);
        }
        if(JormungandrDiagnostics.HitDecisionsEnabled)
        {
            JormungandrDiagnostics.Event(accepted?"HIT_ACCEPT":"HIT_REJECT",
                "bone="+bone+" strike="+strikeNumber+" damage="+amount+
                " weaponMultiplier="+weaponMultiplier+" difficultyMultiplier="
                +Emotes.BossDamage+" activeCovers="+activeCovers+
                " coverMultiplier="+coverMultiplier.ToString("F2",
                    CultureInfo.InvariantCulture)+
                " hpDelta="+(before-SharedHealth.Current)+" point="
                +hit.m_point+" hp="+SharedHealth.Current);
        }
        return accepted;
    }

    /// <summary>
    /// Freezes the shared maximum health once per fight. It returns early on replicas, without
    /// health, once locked, or after death.
    /// </summary>
    internal void LockParticipantHealth()
    {
        if(JormungandrNetworkSession.IsReplica||SharedHealth==null
            ||SharedHealth.PartyLocked||SharedHealth.Dead)return;
        HashSet<long> participants=new HashSet<long>();
        // Local players count only when no fresh party snapshot exists. Party entries inside the
        // arena are always added, and the set removes duplicates.
        if(!JormungandrNetworkSession.HasFreshParty)
        {
            foreach(Player candidate in Player.GetAllPlayers())
            {
                if(candidate!=null&&candidate.GetHealth()>0f&&
                    candidate.GetPlayerID()!=0L&&
                    IsInsideCombatArena(candidate.transform.position,true))
                    participants.Add(candidate.GetPlayerID());
            }
        }
        foreach(KeyValuePair<long,Vector3> living in JormungandrNetworkSession.LivingParty)
        {
            if(IsInsideCombatArena(living.Value,true))participants.Add(living.Key);
        }
        // At least one participant, so an empty arena still uses the solo value. Solo health comes
        // from the session on a remote controller, otherwise from config or 57400.
        int count=Math.Max(1,participants.Count);
        float solo=JormungandrNetworkSession.RemoteController
            ?JormungandrNetworkSession.SoloHealth
            :(Plugin.SoloEncounterHealth?.Value??57400f);
        float maximum=BossBalance.ForPlayers(solo,count);
        // Progress is saved and logged only when LockParty accepts the lock.
        if(!SharedHealth.LockParty(maximum,count))return;
        Plugin.Instance?.SaveResourceProgress(this);
        JormungandrDiagnostics.Event("HP_PARTY_LOCK",
            "players="+count+" maximum="+maximum+
            " extraPerPlayer=.37 frozen=true");
    }

    /// <summary>
    /// Each call configures hatred, ensures the party lock and consumes a new strike number before
    /// TryDamage.
    /// </summary>
    private bool ApplySharedDamage(float amount)
    {
        combat?.ConfigureHatred();LockParticipantHealth();
        float before=SharedHealth.IncomingDamageMultiplier;
        // While stagger-vulnerable, the incoming multiplier is doubled for this one call (for
        // example 1 → 2). The finally block restores it even if TryDamage throws.
        if(combat?.StaggerVulnerable==true)
            SharedHealth.IncomingDamageMultiplier=before*2f;
        try
        {
            return SharedHealth.TryDamage(
                ++strikeNumber,amount*Emotes.BossDamage);
        }
        finally
        {
            SharedHealth.IncomingDamageMultiplier=before;
        }
    }
    /// <summary>
    /// Rejects bones outside 0…BoneCount-1 and points more than 60 m (3600 = 60²) from that bone.
    /// Only a simulating instance may apply this fixed damage.
    /// </summary>
    internal bool VesselTrueDamage(Vector3 point,int bone,bool hateBoat=false)
    {
        if(!Ready||SharedHealth==null||SharedHealth.Dead||
            !JormungandrNetworkSession.CanSimulate||bone<0||bone>BoneCount-1||
            (Point(bone)-point).sqrMagnitude>3600f)return false;
        // A boat hit absorbed by a ranged blob counts as success without touching boss health.
        if(rangedBlobs?.BoatHit(point,hateBoat)==true)return true;
        combat?.ConfigureHatred();LockParticipantHealth();
        float before=SharedHealth.Current;
        // Uses TryFixedDamage with a rule-based amount, skipping weapon, rune and cover
        // multipliers. Progress is saved only on success.
        float amount=JormungandrPolishRules.VesselDamage(hateBoat,Emotes.SeaHatred);
        bool ok=SharedHealth.TryFixedDamage(++strikeNumber,amount);
        float dealt=before-SharedHealth.Current;
        if(dealt>0f)DamageText.instance?.ShowText(DamageText.TextType.Normal,point,dealt,false);
        if(ok)Plugin.Instance?.SaveResourceProgress(this);
        JormungandrDiagnostics.Event("VESSEL_BOSS_TRUE_HIT","amount="+amount+" dealt="+
            dealt+" protected="+SharedHealth.AchtzaehneProtected+
            " health="+SharedHealth.Current);
        return ok;
    }

    /// <summary>
    /// Completes every Achtzaehne gate and defeats the boss in one strike with the death animation
    /// skipped. With sea hatred on, hatred rounds are set to 5 first.
    /// </summary>
    internal bool DebugStartRagnarok()
    {
        if(!ready||SharedHealth==null||SharedHealth.Dead||!JormungandrNetworkSession.CanSimulate)return false;
        skipDeathAnimation=true;
        SharedHealth.DebugCompleteAllAchtzaehne();
        if(Emotes.SeaHatred)Emotes.HatredRounds=5;
        JormungandrDiagnostics.Event("RAGNAROK_DEBUG_KILL","remainingHp="+SharedHealth.Current);
        LockParticipantHealth();
        return SharedHealth.DebugDefeat(++strikeNumber);
    }
    
    /// <summary>
    /// Skips readiness, dedupe and multiplier logic; only ApplySharedDamage's boss damage setting
    /// and stagger doubling apply.
    /// </summary>
    internal void DebugDamage(float amount)
    {
        if(SharedHealth!=null && !SharedHealth.Dead) ApplySharedDamage(amount);
    }

    private struct SwimPoint
    {
        internal Vector3 Position;
        internal float Distance,Radius;
    }
    /// <summary>
    /// Per-swim state. Positions and Rotations hold BoneCount+2 entries, two more than the bone
    /// arrays above.
    /// </summary>
    private sealed class Motion
    {
        internal Vector3 Root,Forward,InitialForward,Guide,TrailRoot,TargetPosition,TargetVelocity;
        internal float Travel,Seconds,Phase,StartAngle,TrailDistance,PursuitDistance,PursuitEnd,
            PursuitSpeed,PassDistance,TargetAge,RouteDelay,SteeringDelay,SafetyFactor;
        internal long Target,RescueTarget;
        internal JormRescuePath Rescue;
        internal double RescueTravel;
        internal Vector3 RescueAim;
        internal bool RescueReturning,RescueReverse;
        internal float RescueRejoin;
        internal int Replans,PassNumber,Pattern;
        internal bool Reverse,NearPass,Turning;
        internal readonly List<SwimPoint> Trail = new List<SwimPoint>();
        internal readonly List<SwimPoint> Route = new List<SwimPoint>();
        internal readonly Vector3[] Positions = new Vector3[BoneCount + 2];
        internal readonly Quaternion[] Rotations = new Quaternion[BoneCount + 2];
    }
}
}

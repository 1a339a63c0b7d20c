/*
 * Runs the serpent's fight stances and older strike attacks each frame, and is the one place where
 * their hits turn into player damage. UpdateFightStance drives the dive and Coil stances: it ends
 * them, opens boarding windows, and scores players against threat tiers to pick the next Coil
 * skill. The classic strike, slam water and roll handlers each lock a warning time when their
 * marker first shows, then route every hit through FightHit, which refuses damage without a
 * readable warning. A strike that misses its target stores a pending evade through
 * RecordCleanEvade, and OfferCleanEvade later turns it into a counter window. legacyBodyHits, the
 * NaN-reset warning stamps and the single Announce label are state these methods share.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Object = UnityEngine.Object;

namespace JormungandrWorldSerpent
{
    public sealed partial class JormungandrCombatController : MonoBehaviour
    {
        /// <summary>
        /// Returns true while a dive or Coil stance still owns the frame. It returns false when no
        /// Coil is running, including the frame on which the Coil expires.
        /// </summary>
        private bool UpdateFightStance(double now)
        {
            if (fightDive)
            {
                if (Dive.Present)
                {
                    // While the dive is still present, mood 2 at tier 3 or higher requests the
                    // finale on every frame, and nothing below this point runs.
                    if (stanceMood == 2 && AttackTier >= 3)
                        Dive.RequestFightFinale();
                    return true;
                }
                fightDive = false;
                // AttackTier is used as a 1-based index into StanceGap, so it must be at least 1
                // here.
                nextStance = now+StanceGap[AttackTier-1];
                var followed=Dive.TryFollowedWake(FocusPlayer,courseHeading,courseHeld);
                var surfaced=Dive.EscapedSurfaceBand;
                var release=Dive.EscapedLandingCurrent;
                var route=FocusPlayer;
                // The window opens only if rider debug reports a boarding marker. The reason is
                // chosen with release first, then surfaced, then followed, then plain end. For
                // example, surfaced and followed both true gives "dive_surface_opening" for 17s.
                // The final flag is set when any of the three happened.
                if(boss.RiderDebug?.TryGetCombatBoardingMarker(route,out _,out _)==true)
                    OpenBoardingWindow(route,now,release?"weltenbrecher_current":surfaced?"dive_surface_opening":followed?"dive_wake_parallel":"dive_end",false,release?18d:surfaced?17d:followed?NativeBiteChoice:12d,followed|surfaced|release);
                // If no window opened, a surfacing or landing escape still makes the next board
                // window due now. A landing current also counts as a clean evade. Offense then
                // waits at least 4s while the boss recontacts.
                if(!BoardingWindowActive)
                {
                    if(surfaced||release)nextBoardWindow=Math.Min(nextBoardWindow,now);
                    if(release)RecordCleanEvade(route,"weltenbrecher_current",now);
                    boss.RequestDiveRecontact();nextOffense=Math.Max(nextOffense,now+4d);
                }
            }
            if(fightCoil==null)return false;
            if(now>=fightCoil.EndAt)
            {
                // pressured must be read before the same line clears shipRing and shipRingCracked.
                // Otherwise a broken ring would look like a normal Coil end.
                var pressured=shipRing&&shipRingCracked;fightCoil=null;debugManualCoil=false;shipRing=shipRingReleased=false;Threat.FightEnabled=false;
                nextStance=now+StanceGap[AttackTier-1];
                // Every Coil end opens a 16s boarding window. Only a broken ring or a used pincer
                // also makes the next board window due immediately.
                if(pressured||pincerUsed)
                {
                    nextBoardWindow=Math.Min(nextBoardWindow,now);
                    OpenBoardingWindow(FocusPlayer,now,pressured?"broken_ring":"pincer_end",false,16d);
                }
                else OpenBoardingWindow(FocusPlayer,now,"coil_end",false,16d);
                return false;
            }
            if(shipRing&&!shipRingReleased&&now>=shipRingGapWatch)
            {
                var player=FocusPlayer;
                if(IsEncounterPlayer(player))
                {
                    // The escape test uses only the horizontal distance from the ring centre, plus
                    // how well that direction lines up with the ring's exit.
                    var flat=Vector3.ProjectOnPlane(player.transform.position-shipRingCenter,Vector3.up);
                    if(JormTargetRules.EscapedShipRing(flat.magnitude,shipRingRadius,Vector3.Dot(flat.normalized,shipRingExit)))
                    {
                        ReleaseShipRing(now,"escaped_gap");return true;
                    }
                }
            }
            // The ring bite is always updated first. The pincer runs only when the player is not
            // ring-bite eligible and the ring bite did not claim the frame.
            if(UpdateRingBite(now)||!ringBiteEligible&&UpdatePincer(now))return true;
            if(coilEnding&&!coilFallbackRain&&!finaleAimLocked)
            {
                var pose=rearPose.Sample(scheduler.Running,now);var muzzle=boss.BiteMuzzle(boss.HeadBone);
                // During a finale pose that is not following, a lost aim or no valid target turns
                // the bite into poison rain. The Coil then finishes with a 16s hold, and
                // coilFallbackRain keeps this from firing twice.
                if(pose.Finale&&!pose.FollowActive&&((finaleTargetChosen&&!finaleHasAim)||SelectFinaleTarget(muzzle)==null))
                {
                    coilFallbackRain=true;fightCoil.FinishHold(now,16d,true);Threat.LaunchFallbackRain(muzzle,now);
                    JormungandrDiagnostics.Event("POSTURE_BITE_FALLBACK","reason=target_lost");Announce("Drohspirale · Giftregen",now+5d);
                }
            }
            // New skill choices are made only while the threat hold is active, the Coil is not
            // ending and no threat test is running.
            if(!ThreatHolding||coilEnding||Threat.Busy)return true;
            // A manual debug Coil is not bound by the sea moods.
            bool finaleRequired=!debugManualCoil&&stanceMood==2&&AttackTier>=3;
            if(finaleRequired||now>=coilHoldEnds)
            {
                // An active ship ring is released first; the finale is decided on a later frame.
                if(shipRing){ReleaseShipRing(now,"hold_elapsed");return true;}
                bool allowCoilFinale=finaleRequired||stanceMood>=3;
                // A finale needs a target in bite range. If there is none, the code first tries
                // tier 5 as a full threat test and extends the hold by its duration. If that
                // cannot start, it launches the rain directly.
                if(allowCoilFinale&&SelectFinaleTarget(boss.BiteMuzzle(boss.HeadBone))==null&&!coilFallbackRain)
                {
                    coilFallbackRain=true;
                    JormungandrDiagnostics.Event("POSTURE_BITE_FALLBACK","reason=no_target_in_range");
                    if(Threat.Start(5,JormTarget.All,true,PostureHoldRemaining,false,out _))
                    {
                        coilHoldEnds=now+JormungandrThreatTest.Duration(5);
                        Announce("Drohspirale · Giftregen",coilHoldEnds);
                        return true;
                    }
                    Threat.LaunchFallbackRain(boss.BiteMuzzle(boss.HeadBone),now);
                    Announce("Drohspirale · Giftregen",now+5d);
                }
                // Choosing the fallback rain cancels the finale, so FinishHold gets the 16s plain
                // ending instead of the 36.6s finale.
                coilEnding=true;allowCoilFinale&=!coilFallbackRain;
                fightCoil.FinishHold(now,allowCoilFinale?36.6d:16d,!allowCoilFinale);
                JormungandrDiagnostics.Event("FIGHT_STANCE_END","kind=Coil finale="+allowCoilFinale);
                return true;
            }
            // A manual debug Coil never picks skills on its own, and picks are spaced by
            // nextStanceSkill.
            if(debugManualCoil||now<nextStanceSkill)return true;
            // Every eligible player is scored against every tier from index 1 up. A tier is
            // skipped when its priority is negative or its duration does not fit before
            // coilHoldEnds with a 1s margin.
            Player routed=null;JormTarget routeTarget=JormTarget.None;int picked=-1;double best=double.NegativeInfinity;
            foreach(var player in Player.GetAllPlayers())
            {
                if(!EligibleDecisionTarget(player))continue;
                var target=boss.Targeting.Classify(player);
                for(int tier=1;tier<JormungandrThreatTest.Names.Length;tier++)
                {
                    int rank=JormTargetRules.CoilSkillPriority(tier,target,stanceMood);
                    if(rank<0||!JormTargetRules.CanFitStanceSkill(now,JormungandrThreatTest.Duration(tier),coilHoldEnds,1d))continue;
                    // Score is twice the rank plus a recency bonus, and an unused tier gets the
                    // full 10. Example: coilUseOrder 7 and last use 3 gives rank*2+4. A tier used
                    // on the very last pick gets rank*2+0-12.
                    double score=rank*2d+(coilLastUse[tier]==0?10d:Math.Min(10d,coilUseOrder-coilLastUse[tier]))-(coilLastUse[tier]!=0&&coilLastUse[tier]==coilUseOrder?12d:0d);
                    // The opening maps each boat situation to a visible test.
                    if(stanceStep==0&&tier==JormTargetRules.CoilOpeningSkill(target))score+=30d;
                    // One eighth of the player's attention age is added, so players left alone
                    // longer score higher.
                    score+=AttentionAge(player,now)/8d;
                    // Lower scores are skipped. On an equal score, a candidate replaces the
                    // current one only if its player ID is lower, so the same player keeps the
                    // earlier tier.
                    if(score<best||(score==best&&routed!=null&&player.GetPlayerID()>=routed.GetPlayerID()))continue;
                    picked=tier;best=score;routed=player;routeTarget=target;
                }
            }
            // Threat.Start may refuse the pick. In that case the else branch retries after 1.5s
            // instead of recording the use.
            if(picked>=0&&Threat.Start(picked,JormTarget.All,true,PostureHoldRemaining,false,out _,routed))
            {
                MarkAttackAttention(routed,now,"coil_"+JormungandrThreatTest.Names[picked]);
                // The use order is incremented before it is stored, so it starts at 1 and 0 in
                // coilLastUse still means never used.
                coilLastUse[picked]=++coilUseOrder;stanceStep++;
                // The next pick waits for the skill's duration plus a pause of 1.3s in mood 4 or
                // higher, or 2.5s otherwise.
                nextStanceSkill=now+JormungandrThreatTest.Duration(picked)+(stanceMood>=4?1.3d:2.5d);
                JormungandrDiagnostics.Event("FIGHT_COIL_CHOICE","step="+stanceStep+" phase="+stanceMood+" situation="+JormTargetRules.CombatSituation(routeTarget)+" skill="+JormungandrThreatTest.Names[picked]);
            }
            else
            {
                nextStanceSkill=now+1.5d;
                // With no candidate at all, the focus player's position decides whether the
                // counter below opens.
                if(routed==null)routeTarget=boss.Targeting.Classify(FocusPlayer);
                // Open Jörmungandr's response as soon as the target is back on the
                // body or tail instead of waiting for the Coil clock.
                if(!coilCounterOpened&&stanceStep>0&&(routeTarget&(JormTarget.OnBody|JormTarget.OnTail))!=0)
                {
                    coilCounterOpened=true;
                    Announce("Drohspirale · Kopf sammelt sich",Math.Min(now+3d,coilHoldEnds));
                }
            }
            return true;
        }

        /// <summary>
        /// Holds at most one pending evade at a time, for 10s. It is ignored during the cooldown,
        /// while a rage special is pending, or for players outside the encounter.
        /// </summary>
        internal void RecordCleanEvade(Player player,string source,double now)
        {
            if(now<nextCleanEvade||cleanEvadePlayer!=null||RageSpecialPending||!IsEncounterPlayer(player))return;
            cleanEvadePlayer=player;cleanEvadeSource=source;
            cleanEvadeUntil=now+10d;
        }

        /// <summary>
        /// Turns the pending evade into a counter that depends on where the player stands. When a
        /// board window, breach return or climbing blocks it, the evade stays pending and can be
        /// offered again until it expires.
        /// </summary>
        private bool OfferCleanEvade(double now)
        {
            if(cleanEvadePlayer==null)return false;
            var player=cleanEvadePlayer;
            // Expiry, a player leaving the encounter or a pending rage special drops the evade for
            // good.
            if(now>=cleanEvadeUntil||!IsEncounterPlayer(player)||RageSpecialPending){cleanEvadePlayer=null;return false;}
            var target=boss.Targeting.Classify(player);
            // A complete evasion stays clean and must not open on a ship already
            // being hit, in a knockback gap, or while climbing the body.
            if(BoardOrCounterWindow||lastBreachReturnUntil>now||(target&JormTarget.Climbing)!=0)return false;
            if((target&JormTarget.OnBody)!=0)
            {
                // An evade on the body opens the runes for 5s, and offense and body attacks are
                // pushed past that time.
                bodyCounterUntil=now+5d;nextOffense=Math.Max(nextOffense,bodyCounterUntil);nextBodyAttack=Math.Max(nextBodyAttack,bodyCounterUntil);
                Announce("Angriff ausgewichen · Runen offen",bodyCounterUntil);
            }
            else if((target&JormTarget.OnHead)!=0)
            {
                // An evade on the head opens the neck for at least 5s without shortening an
                // opening already longer.
                crestNeckOpeningUntil=Math.Max(crestNeckOpeningUntil,now+5d);nextOffense=Math.Max(nextOffense,now+5d);
                Announce("Angriff ausgewichen · Hals offen",now+5d);
            }
            else
            {
                // Use the regular boarding route when it is currently legal. If it
                // does not open, no counter is offered.
                var source=Rage?"rage_evade_"+cleanEvadeSource:cleanEvadeSource+"_evaded";
                // In rage the window uses a rage source and lasts 8s instead of 10s.
                OpenBoardingWindow(player,now,source,Rage,Rage?8d:10d,true);
                if(!BoardingWindowActive)return false;
            }
            JormungandrDiagnostics.Event("FIGHT_EVADE_COUNTER","source="+cleanEvadeSource);
            // Only a counter that was actually offered starts the 24s cooldown and consumes the
            // evade.
            nextCleanEvade=now+24d;cleanEvadePlayer=null;
            return true;
        }

        /// <summary>
        /// Body bones 23-66 are used for body strikes, 70-81 for the tail and 0-8 for the head. The
        /// strike radius is 14 for the body, NativeBiteChoice for the tail and 13 for the head.
        /// </summary>
        private void UpdateClassicStrike(Transform[] bones,JormActionDefinition spec,double now,double age)
        {
            int firstBone=spec.Resources==JormBodyResource.Head?0:spec.Resources==JormBodyResource.Tail?70:23;
            int lastBone=spec.Resources==JormBodyResource.Head?8:spec.Resources==JormBodyResource.Tail?81:66;
            float radius=spec.Resources==JormBodyResource.Body?14f:spec.Resources==JormBodyResource.Tail?NativeBiteChoice:13f;
            double impactAt=spec.Windup+spec.Active;
            if(!classicStrikeAimed)
            {
                // Aim locks 2.7s before impact, or at once if impact comes sooner. Example: windup
                // 3 and active 1 give impact at 4, so aim locks at age 1.3.
                if(age<Math.Max(0d,impactAt-2.7d))return;
                classicStrikeAimed=true;
                classicStrikeWarningAt=now;
                var raked=fightTarget.transform.position;float bestFlat=float.PositiveInfinity;
                // Picks the bone in the range whose horizontal squared distance to the target's
                // position is smallest.
                for(int bone=firstBone;bone<=lastBone;bone++)
                {
                    var flat=Vector3.ProjectOnPlane(raked-bones[bone].position,Vector3.up);var distance=flat.sqrMagnitude;
                    if(distance<bestFlat){bestFlat=distance;classicStrikeBone=bone;}
                }
                classicStrikeRider=boss.RiderDebug?.TryReadRider(fightTarget,out _,out _)==true;
                // A rider strike keeps the target's real height, while a water strike is pinned 2m
                // above sea level.
                classicStrikePoint=raked;if(!classicStrikeRider)classicStrikePoint.y=boss.SeaLevel+2f;
                JormungandrDiagnostics.Event("FIGHT_CLASSIC_WARNING","id="+spec.Id+" bone="+classicStrikeBone);
            }
            // classicStrikeBone is -1 after ResetLegacyAttack and stays so if no bone was found.
            if(classicStrikeBone<0)return;
            // Rider strikes follow the moving body each frame; water splashes keep
            // the captured sea point.
            if(classicStrikeRider&&boss.Surface(classicStrikeBone,0f,out var riderPoint,out _))
                classicStrikePoint=riderPoint;
            if(age<impactAt)
            {
                // Until impact, only the warning marker is drawn, 2.5m below the strike point.
                bodyEffects.MoveSkill(ClassicStrikeMarker,classicStrikePoint-Vector3.up*2.5f,radius,new Color(1f,.53f,.12f));
                return;
            }
            // fightFired is set at impact time even when the checks below cancel the damage.
            fightFired=true;bodyEffects.HideSkill(ClassicStrikeMarker);
            if(!JormTargetRules.HasLegacyNotice(now,classicStrikeWarningAt))return;
            var bonePosition=bones[classicStrikeBone].position;
            float contactRadius=radius+10f;
            // A water strike is cancelled if the chosen bone drifted more than radius+10
            // horizontally from the captured point, for example 23m at radius 13. It is also
            // cancelled if no threat pool can be placed there.
            if(!classicStrikeRider&&(Vector3.ProjectOnPlane(bonePosition-classicStrikePoint,Vector3.up).sqrMagnitude>contactRadius*contactRadius||!boss.CanPlaceThreatPool(classicStrikePoint)))return;
            bool fightHit=false;int hitCount=0;
            if(!classicStrikeRider)
            {
                if(spec.Resources==JormBodyResource.Tail)TailWaterImpact(classicStrikePoint,bones[79],spec.Id,now);
                else bodyEffects.SurfaceSplash(classicStrikePoint,boss.SeaLevel,radius,now);
            }
            foreach(var player in Player.GetAllPlayers())
            {
                if(!IsEncounterPlayer(player))continue;
                var offset=player.transform.position-classicStrikePoint;
                float rider=0f;
                // A rider strike hits only riders that are not climbing and sit in the struck
                // bone's section. A water strike skips this section test.
                bool sameSection=classicStrikeRider
                    ? !boss.Targeting.IsClimbing(player)
                      && (boss.RiderDebug?.TryReadRider(player,out rider,out _)==true
                          && JormTargetRules.InClassicRiderSection(rider,classicStrikeBone))
                    : true;
                if(!sameSection)continue;
                // The hit volume is a cylinder with the strike radius across and ±10m of height
                // for riders or ±8m for water.
                if(offset.x*offset.x+offset.z*offset.z>radius*radius||Mathf.Abs(offset.y)>(classicStrikeRider?10f:8f))continue;
                fightHit|=player==fightTarget;hitCount++;
                if(spec.Id=="Tail_Abschuetteln")
                    ReleaseCombatRider(player,71f,81f,bones[79].right*4f+Vector3.up*2f,1.2f);
                FightHit(player,classicStrikePoint,fightDamage,spec.Id,classicStrikeWarningAt,false,false,classicStrikeRider?"Schuppenabschnitt":"Wasserkreis");
            }
            // If the aimed player was not hit, the strike counts as a clean evade for them.
            if(!fightHit&&IsEncounterPlayer(fightTarget))RecordCleanEvade(fightTarget,spec.Id,now);
            JormungandrDiagnostics.Event("FIGHT_CLASSIC_IMPACT","id="+spec.Id+" hit="+fightHit+" hitCount="+hitCount+" bone="+classicStrikeBone);
        }

        private void ReleaseCombatRider(Player target,float first,float last,Vector3 impulse,float width)
        {
            // The local player is released directly; a remote player gets the release through the
            // co-op message.
            if(target==Player.m_localPlayer)
                boss.RiderDebug?.ReleaseBodyRider(first,last,impulse,"combat body impact",width);
            else
                JormungandrCoopRuntime.SendRiderRelease(target,first,last,impulse,width);
        }

        /// <summary>
        /// Must run before a new legacy attack. NaN warning stamps mean "no warning shown yet",
        /// which the draw methods test with IsNaN before stamping the time.
        /// </summary>
        private void ResetLegacyAttack()
        {
            legacyBodyHits.Clear();
            legacyWarningAt=slamWaterWarningAt=classicStrikeWarningAt=double.NaN;classicStrikeBone=-1;classicStrikeAimed=false;
            lastCombatWaveCrest=-1f;
            biteDodged=rollWentClear=slamLeftWet=slamRightWet=false;
        }

        private void ClearLegacyMarkers()
        {
            // Marker 30 is the slam refuge marker drawn by UpdateRiderLane.
            bodyEffects.HideSkill(4);bodyEffects.HideSkill(BiteApproachMarker);bodyEffects.HideSkill(30);
            bodyEffects.HideSkill(SlamWaterLeft);bodyEffects.HideSkill(SlamWaterRight);
            bodyEffects.HideSkill(ClassicStrikeMarker);
        }

        /// <summary>
        /// The two splash points are computed once per warning, at body position 44 and 20m to each
        /// side at sea level +1. A side is marked only if a surface band fits there, and if Surface
        /// fails the flags stay as they were.
        /// </summary>
        private void DrawSlamWaterWarning(double now)
        {
            if(double.IsNaN(slamWaterWarningAt))
            {
                slamWaterWarningAt=now;
                if(boss.Surface(44f,0f,out var start,out var side))
                {
                    start.y=boss.SeaLevel+1f;
                    slamLeftPoint=start-side*20f;slamRightPoint=start+side*20f;
                    slamLeftWet=boss.CanPlaceSurfaceBand(slamLeftPoint,13f);
                    slamRightWet=boss.CanPlaceSurfaceBand(slamRightPoint,13f);
                }
            }
            if(slamLeftWet)bodyEffects.MoveSkill(SlamWaterLeft,slamLeftPoint-Vector3.up,13f,new Color(1f,.54f,.18f));
            if(slamRightWet)bodyEffects.MoveSkill(SlamWaterRight,slamRightPoint-Vector3.up,13f,new Color(1f,.54f,.18f));
        }

        private void HitSlamWater(double now,JormRunningAction action)
        {
            // Each side can hit only if it was marked, a pool fits there, and the body point at 44
            // lies within 31m horizontally.
            if(!JormTargetRules.HasLegacyNotice(now,slamWaterWarningAt))return;
            var impact=boss.Point(44f);
            var leftPoint=slamLeftPoint;var rightPoint=slamRightPoint;
            bool leg=slamLeftWet&&boss.CanPlaceThreatPool(leftPoint)&&Vector3.ProjectOnPlane(impact-leftPoint,Vector3.up).sqrMagnitude<=31f*31f;
            bool right=slamRightWet&&boss.CanPlaceThreatPool(rightPoint)&&Vector3.ProjectOnPlane(impact-rightPoint,Vector3.up).sqrMagnitude<=31f*31f;
            foreach(var player in Player.GetAllPlayers())
            {
                if(!IsEncounterPlayer(player)||legacyBodyHits.Contains(player.GetPlayerID()))continue;
                var target=boss.Targeting.Classify(player);
                // Only players on a boat or in the water can be hit, and only if they are not on
                // the head, body or tail or climbing.
                if((target&(JormTarget.OnBoat|JormTarget.InWater))==0||((target&(JormTarget.OnHead|JormTarget.OnBody|JormTarget.Climbing|JormTarget.OnTail))!=0))continue;
                var origin=player.transform.position;bool leftHit=leg&&InSlamRing(origin,leftPoint);bool rightHit=right&&InSlamRing(origin,rightPoint);
                if(!leftHit&&!rightHit)continue;
                // legacyBodyHits limits each player to one hit per attack. When both rings contain
                // a player, the left point is used, at 75% damage.
                if(!legacyBodyHits.Add(player.GetPlayerID()))continue;
                fightFired|=player==fightTarget;
                FightHit(player,leftHit?leftPoint:rightPoint,fightDamage*.75f,action.Definition.Id,slamWaterWarningAt,false,false,"Landungswelle");
            }
        }

        private static bool InSlamRing(Vector3 target,Vector3 center)
        {
            var flat=target-center;
            // The horizontal squared distance and the vertical offset are judged separately by the
            // band rule.
            return JormTargetRules.InSlamWaterBand(flat.x*flat.x+flat.z*flat.z,flat.y);
        }

        private void UpdateCombatRoll(double now,JormRunningAction action,Transform[] bones)
        {
            // Contact counts only while the roll angle, measured from the end of the windup, is
            // between 55 and 135 degrees and the warning was readable.
            double angle=JormungandrTestMotion.RollAngle(now-action.StartedAt-action.Definition.Windup,action.Definition.Active);
            if(angle<55d||angle>135d||!JormTargetRules.HasLegacyNotice(now,legacyWarningAt))return;
            float riderBone=0f;
            foreach(var player in Player.GetAllPlayers())
            {
                if(!IsEncounterPlayer(player)||legacyBodyHits.Contains(player.GetPlayerID()))continue;
                // For players who are not riders, only the fight target is checked. Being on a
                // boat or in the water, off the serpent, once during the roll marks rollWentClear.
                if(boss.Targeting.IsClimbing(player)||boss.RiderDebug?.TryReadRider(player,out riderBone,out _)!=true)
                {
                    if(player!=fightTarget||rollWentClear)continue;
                    var target=boss.Targeting.Classify(player);rollWentClear=(target&(JormTarget.OnBoat|JormTarget.InWater))!=0&&(target&(JormTarget.OnHead|JormTarget.OnBody|JormTarget.Climbing|JormTarget.OnTail))==0;
                    if(rollWentClear)JormungandrDiagnostics.Event("FIGHT_ROLL_CLEAR","degrees="+angle.ToString("F0"));
                    continue;
                }
                // A ship that correctly left the ring is not blamed for the Fassrolle.
                if(player==fightTarget&&rollWentClear)continue;
                if(!legacyBodyHits.Add(player.GetPlayerID()))continue;
                // The rider position is rounded to a bone index and clamped to the 82 bones.
                int bone=Mathf.Clamp(Mathf.RoundToInt(riderBone),0,81);
                var point=bones[bone].position;fightFired|=player==fightTarget;
                // The whole body range from -6 to 81 is released, with the sideways push signed by
                // the roll direction.
                ReleaseCombatRider(player,-6f,81f,bones[bone].right*(3f*action.RollDirection)+Vector3.up*1.5f,1.2f);
                bodyEffects.SurfaceSplash(point,boss.SeaLevel,PincerHeadRadius,now);
                FightHit(player,point,fightDamage,action.Definition.Id,legacyWarningAt,false,false,"Fassrolle");
                JormungandrDiagnostics.Event("FIGHT_ROLL_CONTACT","player="+player.GetPlayerID()+" bone="+bone+" degrees="+angle.ToString("F0"));
            }
        }

        private void CloseBodyAttack(string id,double now)
        {
            // Only wave and slam endings can open a counter: 7s after a slam, 6s after a wave, and
            // only when CanCounter accepts the target's position and the fired state.
            if(id!=FightWaveSpec.Id&&id!=FightSlamSpec.Id)return;
            bodyEffects.HideRiderLane();
            if(!IsEncounterPlayer(fightTarget)||!JormTargetRules.CanCounter(boss.Targeting.Classify(fightTarget),fightFired))return;
            bodyCounterUntil=now+(id==FightSlamSpec.Id?7d:6d);
            nextOffense=Math.Max(nextOffense,bodyCounterUntil);nextBodyAttack=Math.Max(nextBodyAttack,bodyCounterUntil);
            Announce("Runen offen · Gegenangriff",bodyCounterUntil);
            JormungandrDiagnostics.Event("FIGHT_BODY_COUNTER","after="+id+" seconds="+(bodyCounterUntil-now));
        }

        private void UpdateRiderLane(double now)
        {
            if(fightAction==null)return;
            string id=fightAction.Definition.Id;
            if(id!=FightWaveSpec.Id&&id!=FightSlamSpec.Id&&id!=FightRollSpec.Id)return;
            double age=now-fightAction.StartedAt;double impactAge=fightAction.Definition.Windup+fightAction.Definition.Active;
            // The lane is shown only from action start until impact. The first drawn frame stamps
            // legacyWarningAt, which HasLegacyNotice later measures against.
            if(age<0d||age>=impactAge){bodyEffects.HideRiderLane();return;}
            if(double.IsNaN(legacyWarningAt))legacyWarningAt=now;
            // The roll warns along the whole body, but only during its windup.
            if(id==FightRollSpec.Id)
            {
                if(age<fightAction.Definition.Windup)
                    bodyEffects.MoveRiderLane(boss,0f,81f,.85f,new Color(1f,.51f,.13f));
                else bodyEffects.HideRiderLane();
                return;
            }
            if(id==FightSlamSpec.Id)
            {
                float side=43f;
                float riderBone=0f;
                if(boss.RiderDebug?.TryReadRider(fightTarget,out riderBone,out _)==true)
                    side=Mathf.Clamp(riderBone,PincerTailRadius,70f);
                if(boss.Surface(side,.83f*slamRefugeSide,out var center,out _))bodyEffects.MoveSkill(30,center-Vector3.up*2.3f,3f,new Color(.24f,.84f,1f));
                DrawSlamWaterWarning(now);
            }
            bool wave=id==FightWaveSpec.Id;
            bool committed=wave&&age>=fightAction.Definition.Windup;
            float measuredCrest=(float)JormungandrTestMotion.WaveCenter(age*fightAction.Definition.MotionRate);
            // Before commit, a wave covers 3-81 and a slam covers PincerTailRadius-72. After the
            // wave's windup it narrows to ±4 around the crest, for example crest 40 gives 36-44.
            float from=committed?Mathf.Max(0f,measuredCrest-4f):(wave?3f:PincerTailRadius);
            float to=committed?Mathf.Min(81f,measuredCrest+4f):(wave?81f:72f);
            if(wave&&fightAction.ReverseWave)
            {
                // A reversed wave mirrors the range along the 81-bone body, so 36-44 becomes
                // 37-45.
                float oldFrom=from;from=81f-to;to=81f-oldFrom;
            }
            bodyEffects.MoveRiderLane(boss,from,to,wave?.46f:.6f,
                committed?new Color(1f,.19f,RageThreshold):new Color(1f,.67f,.1f));
        }

        internal void NotifyRecontact(Player player,Vector3 pass,Vector3 predictedTarget)
        {
            double now=JormungandrCombatClock.Now;
            // Hints are limited to one every 16s and need a known ship heading for that player.
            if(now<nextRecontactHint||!IsEncounterPlayer(player)||!boss.Targeting.TryShipHeading(player,out var heading))return;
            var offset=Vector3.ProjectOnPlane(pass-predictedTarget,Vector3.up);
            // The pass offset is split into its component along the ship's heading and its
            // component across it, and these choose the side label.
            var side=JormTargetRules.ShipApproachDirection(Vector3.Dot(offset,heading),Vector3.Dot(offset,Vector3.Cross(Vector3.up,heading)));
            nextRecontactHint=now+16d;Announce("Jörmungandr dreht ein · Anlauf "+side,now+4d);
            JormungandrDiagnostics.Event("SWIM_RECONTACT_HINT","side="+side);
        }

        /// <summary>
        /// One label slot: each call overwrites the previous announcement and its end time.
        /// </summary>
        private void Announce(string label,double until) { incomingAttack=label;incomingAttackUntil=until; }
        internal void ShowDiveWarning(string label,double until) { Announce(label,until); }

        internal void DrawCoilShake(Vector3 at)
        {
            bodyEffects.MoveSkill(CoilShakeMarker,at-Vector3.up*2.0f,11f,new Color(1f,.55f,.12f));
        }

        internal void ClearCoilShake() { bodyEffects.HideSkill(CoilShakeMarker); }

        /// <summary>
        /// With vertical above zero, the zone is a cylinder whose height is checked first and then
        /// flattened. Otherwise the full 3D distance is tested. Players outside the encounter still
        /// reach FightHit, which filters them out.
        /// </summary>
        internal void DamageAt(Vector3 point,float radius,float damage,string id,double warningAt,float vertical=0f,float safeCenter=0f,Player evadeTarget=null)
        {
            bool trace=JormungandrDiagnostics.Enabled;int eligible=0,inside=0;
            foreach(var player in Player.GetAllPlayers())
            {
                if(player==null)continue;
                if(trace&&IsEncounterPlayer(player))eligible++;
                var offset=player.transform.position-point;
                bool sameBand=vertical<=0f||Mathf.Abs(offset.y)<=vertical;
                if(vertical>0f)offset.y=0f;
                if(sameBand&&JormTargetRules.InImpactBand(offset.sqrMagnitude,radius,safeCenter))
                {
                    if(trace&&IsEncounterPlayer(player))inside++;
                    FightHit(player,point,damage,id,warningAt,false,false,"Kreis");
                }
                // Only the protected evade target is credited, and only after a
                // readable warning.
                else if(player==evadeTarget&&JormTargetRules.HasLegacyNotice(JormungandrCombatClock.Now,warningAt))
                    RecordCleanEvade(player,id,JormungandrCombatClock.Now);
            }
            if(trace)
                JormungandrDiagnostics.Event("DAMAGE_ZONE_RESULT","source="+id+" eligible="+eligible+" inside="+inside+" center="+point+" radius="+radius+" safeCenter="+safeCenter+" vertical="+vertical);
        }

        /// <summary>
        /// In a test scenario every hit is logged. Real damage needs the cooperative opt-in, test
        /// actions, an encounter player and a readable warning. The damage is then scaled once here
        /// and forced through the debug path, which skips the later scaling and guards.
        /// </summary>
        internal void FightHit(Player player,Vector3 point,float damage,string id,double warningAt,bool poison=false,bool debug=false,string zone=null)
        {
            // F6 component tests can evaluate the same impact geometry without
            // taking the hit. Only the explicit cooperative opt-in creates it.
            if(ScenarioActive)
            {
                JormungandrDiagnostics.Event("F6_SCENARIO_IMPACT","scenario="+scenario+" id="+id+" wouldHit=true realDamage="+scenarioRealDamage+JormungandrDiagnostics.HitContext(zone,warningAt));
                if(!scenarioRealDamage||!Plugin.TestActionsEnabled||!IsEncounterPlayer(player)||!JormTargetRules.HasLegacyNotice(JormungandrCombatClock.Now,warningAt))return;
                damage*=boss.Emotes.PlayerDamage;debug=true;
            }
            // Stale world skills must not hurt ordinary observers or a focused
            // player awaiting return.
            if(!debug&&(state!=JormCombatState.Engaged||!IsEncounterPlayer(player)||
                (awaitingReturn&&player==FocusPlayer)))
            {
                JormungandrDiagnostics.Event("FIGHT_HIT_WITHHELD","id="+id+" target="+(player!=null?player.GetPlayerID():0)+" reason=state_or_target_guard");
                return;
            }
            // A dead player takes no further hits or log entries.
            if(player==null||player.GetHealth()<=0f)return;
            // Even a legitimate focused target gets no hit without a visible,
            // readable warning.
            if(!debug&&!JormTargetRules.HasLegacyNotice(JormungandrCombatClock.Now,warningAt))
            {
                JormungandrDiagnostics.Event("FIGHT_HIT_WITHHELD","id="+id+" reason=missing_or_short_warning");
                return;
            }
            // A reaction-rule hit removes the pending immunity pocket.
            if(!debug&&cleanEvadePlayer==player)cleanEvadePlayer=null;
            if(!debug&&player==fightTarget)attackStartedOnBoss=attackDismounted=false;
            // Crest debuff and player-damage scaling apply only to real hits, and the crest debuff
            // only to non-poison ones.
            if(!poison&&!debug)damage=ApplyCrestDebuff(damage,id);
            if(!debug)damage*=boss.Emotes.PlayerDamage;

            float before=player.GetHealth();
            var hit=BuildPlayerImpact(player,point,boss.Point(0f),0f,poison);
            string source=JormungandrAttackDamage.VariantSource(id,boss.Emotes.SeaHatred);
            // The damage is applied to the built hit, and the total read back afterwards is logged
            // next to health before and after dispatch.
            JormungandrAttackDamage.Apply(hit,source,damage,poison);
            float scaled=hit.GetTotalDamage();
            string volatileZone=boss.Targeting.Classify(player).ToString();
            // The logged zone puts the caller's zone label first, then the player's classified
            // position.
            if(zone!=null)volatileZone=zone+"/"+volatileZone;
            JormungandrDiagnostics.DispatchCombatDamage(player,hit,source,volatileZone,warningAt);
            JormungandrDiagnostics.Event(poison?"FIGHT_POISON_APPLY":"FIGHT_HIT","id="+id+" baseDamage="+damage+" scaledDamage="+scaled+" target="+player.GetPlayerName()+" hpBefore="+before+" hpAfterDispatch="+player.GetHealth()+" point="+point+JormungandrDiagnostics.HitContext(volatileZone,warningAt));
        }
    }
}

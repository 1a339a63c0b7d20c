/*
 * Runs the boss's hatred attacks from start to release. StartHatredAttack checks a chain of gates,
 * reserves body resources through the scheduler and then writes the attack into shared controller
 * fields: skill, target, timing, aim, heading and side. TickHatredAttack runs while hatredAttack
 * has a value. It queues beats through QueueHatredBeat as their warning windows open, draws and
 * applies every queued HatredImpact, and finally releases the attack with a cooldown.
 * DrawHatredImpact and ApplyHatredImpact both switch on the skill and derive moving shapes from
 * the time since Due, so the visible warning and the hit test follow the same geometry.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace JormungandrWorldSerpent
{
    public sealed partial class JormungandrCombatController : MonoBehaviour
    {
        /// <summary>
        /// Returns true only when every gate passes, in this order: arena check, regional
        /// reservation, busy/invalid state, heavy cooldown for BlindeWut, per-skill cooldown, then
        /// the scheduler. Each rejection is recorded through Choice or a diagnostic and changes no
        /// attack state.
        /// </summary>
        private bool StartHatredAttack(JormHateSkill skill,Player target,double now,bool special=false,bool debug=false)
        {
            // These three skills need the target inside the arena, outside interiors and not
            // teleporting. The special flag does not bypass this check, and a rejection here logs
            // a deferral instead of a Choice.
            if((skill==JormHateSkill.Meeresgift||skill==JormHateSkill.Haeutung||skill==JormHateSkill.LetzterSchlund)
                &&(target==null||!boss.ArenaContains(target.transform.position,0f)||target.InInterior()||target.IsTeleporting()))
            {
                JormungandrDiagnostics.Event("ARENA_SEAL_DEFER","attack="+skill+" reason=target_outside");
                return false;
            }

            // F6/HP-Sonderatem unterbricht sauber den normalen Hintergrundkopf.
            if(special&&ActiveHatred==mainHatred) CancelRegionalHatred("special_priority");
            // The resource mask depends on the skill, the special flag and hatredRuneBone. Any bit
            // shared with RegionalHatredReservations blocks the start, even for special attacks,
            // and this test runs after the special cancellation above.
            JormBodyResource resources=JormParallelRules.HatredResources(skill,special,hatredRuneBone);
            bool regionalBlocked=(RegionalHatredReservations&resources)!=0;
            if(regionalBlocked)
            {
                Choice("hatred_start",skill.ToString(),target,"regional_reservation");
                return false;
            }
            // Because && binds tighter than ||, special skips only the two target-busy tests. A
            // non-encounter target, an attack already running, a present dive or active rage
            // breaches block every start.
            if(!special&&(ParallelOwnTargetBusy(target)||RegionalHatredTargetBusy(target))
                ||!IsEncounterPlayer(target)||hatredAttack.HasValue||Dive.Present||rageBreaches.Active)
            {
                Choice("hatred_start",skill.ToString(),target,"busy_invalid_dive_or_breach");
                return false;
            }
            if(!special&&skill==JormHateSkill.BlindeWut&&!HeavyReady(JormHeavyStance.Rise))
            {
                Choice("hatred_start",skill.ToString(),target,"heavy_cooldown");
                return false;
            }
            // A skill missing from hatredReady has no cooldown yet. Special starts ignore the
            // cooldown entirely.
            if(!special&&hatredReady.TryGetValue(skill,out double cooldownUntil)&&now<cooldownUntil)
            {
                Choice("hatred_start",skill.ToString(),target,"cooldown");
                return false;
            }
            // Windup and active time scale with the combat clock rate. The 2*timeRate tail passed
            // to the action matches the release delay that TickHatredAttack waits for.
            double timeRate=JormungandrCombatClock.Rate;
            double windup=JormHatredRules.Windup(skill,timeRate);
            double active=JormHatredRules.Active(skill,timeRate);
            // The action name "Hass_"+skill must match the name cancelled on completion, or the
            // scheduler keeps the reservation.
            var definition=new JormActionDefinition("Hass_"+skill,
                resources,windup,active,2*timeRate,0);
            if(!scheduler.TryStart(definition,now,out string blocked,true))
            {
                Choice("hatred_start",skill.ToString(),target,blocked); return false;
            }

            Choice("hatred_start",skill.ToString(),target,"started");
            string origin=debug?"F6":special?"hp_special":"automatic";
            // Nur echte eigene Köpfe schalten diesen Zähler vor.
            if(!special&&(int)skill<NativeBiteChoice) hatredMainUses[(int)skill]++;
            // Only a non-special BlindeWut enters the Rise heavy stance, matching the HeavyReady
            // gate checked before.
            if(skill==JormHateSkill.BlindeWut&&!special) BeginHeavy(JormHeavyStance.Rise);
            hatredReleaseResources=resources;
            hatredAttack=skill;hatredSpecialAttack=special;hatredTarget=target;
            MarkAttackAttention(target,now,"hatred_"+skill);
            // hatredBeat and hatredFxAt start at zero, so the first tick may queue beat 0 and
            // always redraws.
            hatredStarted=now;hatredWindup=windup;hatredActive=active;
            hatredBeat=0;hatredFxAt=0;hatredAim=target.transform.position;
            // Uses the target's horizontal velocity, or hatredPlayerVelocity when it has no
            // Rigidbody. Normalizing a zero vector yields zero, so the sqrMagnitude test catches a
            // standing target and falls back to the head bone's right axis.
            hatredSweepDirection=Vector3.ProjectOnPlane(target.GetComponent<Rigidbody>()?.linearVelocity??hatredPlayerVelocity,Vector3.up).normalized;
            if(hatredSweepDirection.sqrMagnitude<0.1f)
                hatredSweepDirection=boss.CoopBones[0].right;
            // Hass richtet sich sichtbar nach dem bedrohten Spieler aus.
            hatredHeading=Vector3.ProjectOnPlane(hatredAim-boss.Point(0),Vector3.up).normalized;
            // If the target stands straight above or below the head, the flattened heading is zero
            // and the saved head forward is used instead.
            if(hatredHeading.sqrMagnitude<0.1f) hatredHeading=boss.SavedHeadForward;
            // The side flips on every start, so successive attacks alternate between the lateral
            // lanes and eyes that read hatredSide.
            hatredSide=-hatredSide;hatredImpacts.Clear();
            // LetzterSchlund is driven by the last-maw routines from here on. TickHatredAttack
            // hands it to TickLastMaw before any beat logic runs.
            if(skill==JormHateSkill.LetzterSchlund) BeginLastMaw();
            HatredNotice(skill==JormHateSkill.TruegerischeRuhe
                ?"Trügerische Ruhe · Flanke offen"
                :JormHatredRules.Name(skill),now+windup);
            hatredEffects.HatredCue((int)skill);
            JormungandrAudio.Emit(skill==JormHateSkill.Meeresgift||skill==JormHateSkill.Zornatem
                ?"poison_charge":"bite_inhale",boss.Point(0),1f,1f);
            JormungandrDiagnostics.Event("HASS_SKILL_START","id="+skill+" target="+target.GetPlayerID()
                +" windup="+windup+" active="+active+" special="+special+" region="
                +resources+" channel="+ActiveHatred.Channel+" origin="+origin);
            return true;
        }

        private void TickHatredAttack(double now)
        {
            // Assumes hatredAttack has a value. The ! only silences the null warning, and a
            // missing value throws.
            if(HoldRestoredSpecial(now)) return;
            JormHateSkill skill=hatredAttack!.Value;
            if(skill==JormHateSkill.LetzterSchlund)
            {
                TickLastMaw(now);
                return;
            }
            double elapsed=now-hatredStarted;
            double timeRate=JormungandrCombatClock.Rate;
            int beatCount=JormHatredRules.Beats(skill);
            double warning=JormHatredRules.Warning(skill,timeRate);
            // At most one beat is queued per tick, because this is an if rather than a loop.
            if(hatredBeat<beatCount)
            {
                // Beats are spread evenly over the active window. Example: windup 2, active 3,
                // three beats puts the slots at start+2, start+3 and start+4.
                double slot=hatredStarted+hatredWindup+hatredBeat*hatredActive/beatCount;
                // Der nächste Kielbrecher-Schritt liegt mindestens einen
                // Schrittabstand hinter dem vorherigen Aufprall.
                bool chained=skill==JormHateSkill.Kielbrecher&&hatredBeat>0;
                // Example: if the previous Kielbrecher impact was queued late with Due at
                // start+3.5 and the spacing is 1, the next slot moves from start+3 to start+4.5.
                if(chained)
                {
                    foreach(HatredImpact prior in hatredImpacts)
                        if(prior.Beat==hatredBeat-1)
                            slot=Math.Max(slot,prior.Due+hatredActive/beatCount);
                }
                // A beat is queued once its warning window opens. Due never falls closer than one
                // full warning to now. Example: slot 10, warning 1.5, now 9 gives due = max(10,
                // 10.5) = 10.5.
                if(now>=slot-warning)
                {
                    double due=Math.Max(slot,now+warning);
                    QueueHatredBeat(skill,hatredBeat++,now,due);
                }
            }
            // Redrawing is throttled to once every 0.1*timeRate. Damage still runs on every tick.
            bool animate=now>=hatredFxAt;
            if(animate) hatredFxAt=now+0.1*timeRate;
            // The loop runs backwards, so RemoveAt does not skip the next entry.
            for(int i=hatredImpacts.Count-1;i>=0;i--)
            {
                HatredImpact shot=hatredImpacts[i];
                if(animate) DrawHatredImpact(shot,now);
                // Fires once when Due is reached. Ranged waves play their sound at the origin, all
                // other shots at their point.
                if(now>=shot.Due&&!shot.Fired)
                {
                    shot.Fired=true;ApplyHatredImpact(shot,now);
                    JormungandrAudio.Emit(skill==JormHateSkill.Meeresgift||skill==JormHateSkill.Zornatem
                        ?"poison_impact":"water_splash",shot.RangedWave?shot.Origin:shot.Point,1f,1f);
                    JormungandrDiagnostics.Event("HASS_SKILL_IMPACT","id="+skill+" beat="+shot.Beat
                        +" warningAge="+(now-shot.Warning));
                }
                // Shots whose End lies after Due keep applying: Meeresgift every 3, Zornatem every
                // 0.7 and all others every 0.12 clock-scaled seconds. Shots with End equal to Due
                // fire once and are removed on the same tick.
                if(shot.Fired&&now<shot.End&&now>=shot.NextTick)
                {
                    shot.NextTick=now+(skill==JormHateSkill.Meeresgift?3.0:skill==JormHateSkill.Zornatem?.7:.12)*timeRate;
                    ApplyHatredImpact(shot,now);
                }
                if(shot.Fired&&now>=shot.End)
                {
                    // Ranged waves use four reusable wave visuals chosen by Beat%4, so the
                    // finished one is hidden before removal.
                    if(shot.RangedWave) hatredEffects.HideBlindWave(shot.Beat%4);
                    hatredImpacts.RemoveAt(i);
                }
            }
            // After the windup the poison sea rises over 3*timeRate. Example: rate 1, 1.5 seconds
            // after the windup gives fill 0.5.
            if(animate&&skill==JormHateSkill.Meeresgift&&elapsed>=hatredWindup)
            {
                Vector3 bathC=boss.CombatArenaCenter;bathC.y=boss.SeaLevel;
                hatredEffects.MoveHatredSea(bathC,boss.ArenaRadius,Mathf.Clamp01((float)((elapsed-hatredWindup)/(3.0*timeRate))),now);
                hatredEffects.MoveHatredBeam(18,boss.BiteMuzzle(boss.CoopBones[0]),boss.Point(0)+hatredHeading*90f-Vector3.up*20f,12f,new Color(.35f,.65f,.04f,.6f));
            }
            // Release needs every beat queued, no impact left in flight, and the 2*timeRate tail
            // after the active window.
            if(elapsed>=hatredWindup+hatredActive+2.0*timeRate&&hatredBeat>=beatCount
                &&hatredImpacts.Count==0)
            {
                bool specialStep=hatredSpecialAttack;
                // A pose offset is carried into a release blend if the roll or any of the first 82
                // pose deltas is non-zero. Otherwise nothing is copied.
                bool lateralRelease=Mathf.Abs(RollDegrees)>0.01f;
                for(int i=0;i<82&&!lateralRelease;i++)
                    lateralRelease=hatredPoseDelta[i].sqrMagnitude>0.0001f;
                if(lateralRelease)
                {
                    Array.Copy(hatredPoseDelta,hatredReleaseDelta,82);
                    hatredReleaseRoll=RollDegrees;hatredReleaseAt=now;
                    mawRelease=skill==JormHateSkill.Nachbiss;
                }
                scheduler.Cancel("Hass_"+skill,now,"completed");
                hatredAttack=null;hatredTarget=null;hatredSpecialAttack=false;
                hatredEffects.Clear();
                // Under Rage every skill except Wundenzorn and BlindeWut gets a tenth of its
                // cooldown. Example: a cooldown of 20 becomes 2.
                hatredReady[skill]=now+JormHatredRules.Cooldown(skill)*(Rage&&skill!=JormHateSkill.Wundenzorn&&skill!=JormHateSkill.BlindeWut?.1:1);
                // Only the main hatred channel schedules the next decision, one clock-scaled
                // second later or two after a special step.
                if(ActiveHatred==mainHatred)
                    nextOffense=hatredNextDecision=now+(specialStep?2:1)*timeRate;
                JormungandrDiagnostics.Event("HASS_SKILL_END","id="+skill+" reason=completed");
                if(specialStep) FinishHatredStep(now);
            }
        }

        /// <summary>
        /// Builds one HatredImpact per beat. By default End equals Due, so the shot hits once, and
        /// the point comes from the live target, then FocusPlayer, then the stored aim.
        /// </summary>
        private void QueueHatredBeat(JormHateSkill skill,int beat,double now,double due)
        {
            Player focus=IsEncounterPlayer(hatredTarget)?hatredTarget:FocusPlayer;
            Vector3 point=focus!=null?focus.transform.position:hatredAim;
            HatredImpact shot=new HatredImpact{Skill=skill,Beat=beat,Slot=beat,
                Warning=now,Due=due,End=due,Point=point,Direction=hatredHeading,
                Bone=0,NextTick=due+.7*JormungandrCombatClock.Rate};
            switch(skill)
            {
            // The bite point is locked at warning time and copied into hatredAim. The direction
            // runs from the head to that point.
            case JormHateSkill.Nachbiss:
                // Der Biss bleibt ab der Warnung ortsfest, statt einem
                // fliehenden Ziel nachzuziehen.
                shot.Point=point;
                hatredAim=point;
                shot.Direction=Vector3.ProjectOnPlane(point-boss.Point(0),Vector3.up).normalized;
                break;
            case JormHateSkill.Gegenstrom:
                // Beat 0 starts at bone 5 and later beats at bone 79. Drawing and damage then move
                // the lane toward the opposite end over 5 unscaled seconds.
                shot.Bone=beat==0?5:79;shot.End=due+5;
                break;
            case JormHateSkill.Zornadern:
                shot.Bone=TransitZone;shot.End=due+5;
                break;
            case JormHateSkill.Wundenzorn:
                // Uses the stored rune bone when one is set, else 42. Resetting it to -1 consumes
                // it, so the next start does not reuse it.
                shot.Bone=hatredRuneBone<0?42:hatredRuneBone;
                hatredRuneBone=-1;
                break;
            case JormHateSkill.Kielbrecher:
                // The offset along the head forward follows the beat: 0 on even beats, +22 when
                // beat%4 is 1 and -22 when it is 3. Beats 0 to 3 give 0, +22, 0, -22.
                shot.Point=point+boss.SavedHeadForward*(beat%2==0?0:beat%4==1?22:-22);
                shot.Point.y=boss.SeaLevel;
                break;
            case JormHateSkill.Zornflanke:
                shot.Bone=42;shot.End=due+4;
                break;
            case JormHateSkill.Zornbruch:
                // Each further beat moves the lane 12 bones further from NapeMarker.
                shot.Bone=NapeMarker+beat*12;
                break;
            case JormHateSkill.Geissel:
                shot.Bone=76;
                shot.Point=boss.Point(76);
                break;
            case JormHateSkill.TruegerischeRuhe:
                // Die Warnung zeigt die Körpermitte.
                shot.Bone=42;
                break;
            case JormHateSkill.BlindeWut:
                // Picks the farthest encounter player who is not on the boss. shotRange starts at
                // 900 squared, so only players more than 30 units from the head qualify.
                Player shotTarget=null;float shotRange=900f;
                foreach(Player player in Player.GetAllPlayers())
                    if(IsEncounterPlayer(player)&&!JormTargetRules.OnBoss(boss.Targeting.Classify(player)))
                    {
                        float range=(player.transform.position-boss.Point(0)).sqrMagnitude;
                        if(range>shotRange){shotRange=range;shotTarget=player;}
                    }
                if(shotTarget!=null)
                {
                    shot.RangedWave=true;
                    shot.Origin=boss.BiteMuzzle(boss.CoopBones[0]);
                    shot.Origin.y=boss.SeaLevel+1;
                    Vector3 landing=shotTarget.transform.position;
                    Vector3 motion=shotTarget.GetComponent<Rigidbody>()?.linearVelocity??Vector3.zero;
                    // Leads the target by 1.2 times its horizontal velocity, capped at
                    // PincerHeadRadius. The side offset alternates between -7 and +7 with beat
                    // parity.
                    motion.y=0;motion=Vector3.ClampMagnitude(motion*1.2f,PincerHeadRadius);
                    landing+=motion;
                    landing+=Vector3.Cross(Vector3.up,hatredHeading)*(beat%2==0?-7f:7f);
                    landing.y=shot.Origin.y;
                    shot.Point=landing;
                    shot.Direction=Vector3.ProjectOnPlane(landing-shot.Origin,Vector3.up).normalized;
                    shot.Previous=shot.Origin;
                    // Travel time is one clock-scaled second per 85 units, at least one. Example:
                    // 170 units gives 2*Rate. NextTick equal to Due makes the sweep test start on
                    // the firing tick.
                    shot.End=shot.Due+Math.Max(1,Vector3.Distance(shot.Origin,landing)/85f)*JormungandrCombatClock.Rate;
                    shot.NextTick=shot.Due;
                    JormungandrDiagnostics.Event("BLINDE_WUT_WAVE","beat="+beat+" target="+shotTarget.GetPlayerID()
                        +" from="+shot.Origin+" aim="+landing+" lead="+(shot.Due-now));
                }
                else
                {
                    // With no distant player the wave lands 38 units left or right of the head,
                    // alternating by beat.
                    shot.Point=boss.Point(0)+boss.CoopBones[0].right*(beat%2==0?-38:38);shot.Point.y=boss.SeaLevel;
                }
                break;
            case JormHateSkill.Zornspeichel:
                shot.End=due+2*JormungandrCombatClock.Rate;
                // The projectile reports its own travel time for the requested lead. Due, End and
                // NextTick are recomputed from it, so the first End assignment is replaced.
                double travel=hatredEffects.HatredProjectile(
                    boss.BiteMuzzle(boss.CoopBones[0]),point,now,(float)(due-now),false);
                shot.Due=now+travel;
                shot.End=shot.Due+2*JormungandrCombatClock.Rate;
                shot.NextTick=shot.Due+.7*JormungandrCombatClock.Rate;
                break;
            case JormHateSkill.Dornensturm:
                shot.Point=point;
                // Five rays fan out at -44, -22, 0, 22 and 44 units across the heading, from bones
                // 18, 30, 42, 54 and 66. ApplyHatredImpact tests the same fan endpoints.
                for(int ray=0;ray<5;ray++)
                {
                    Vector3 to=shot.Point+Vector3.Cross(Vector3.up,hatredHeading)*((ray-2)*22);
                    hatredEffects.MoveHatredBeam(8+ray,boss.Point(18+ray*12),to,.5f,new Color(1,RageThreshold,.18f,.65f));
                    hatredEffects.HatredProjectile(boss.Point(18+ray*12),to,now,(float)(due-now),true);
                }
                break;
            case JormHateSkill.Hasspuls:
                shot.Point=boss.Point(35);
                shot.End=due+hatredActive;
                break;
            case JormHateSkill.Zornatem:
                shot.Point=boss.Point(0);shot.End=due+hatredActive;
                break;
            case JormHateSkill.Zornblick:
                shot.Point=boss.HatredEyePoint(hatredSide);
                shot.Direction=hatredSweepDirection;
                shot.End=due+hatredActive;
                break;
            case JormHateSkill.Meeresgift:
                // The poison sea lasts 20 clock-scaled seconds and first repeats 3 seconds after
                // Due.
                shot.End=due+20*JormungandrCombatClock.Rate;shot.NextTick=due+3*JormungandrCombatClock.Rate;
                break;
            }
            hatredImpacts.Add(shot);
            JormungandrDiagnostics.Event("HASS_WARNING","id="+skill+" beat="+beat+" point="+shot.Point+" lead="+(due-now));
            // Drawn at once, so the warning shows even if this tick is not a redraw tick.
            DrawHatredImpact(shot,now);
        }

        /// <summary>
        /// Unfired shots are drawn orange and fired shots red. Moving shapes use the same now-Due
        /// progress as the damage test.
        /// </summary>
        private void DrawHatredImpact(HatredImpact shot,double now)
        {
            Color warn=shot.Fired?new Color(.85f,.02f,.13f,.9f):new Color(1,.45f,.12f,.85f);
            if(shot.Skill==JormHateSkill.Geissel)
            {
                // The Geissel point follows bone 76 on every draw. Beat 1 is pinned to sea level,
                // like the pinch point in ApplyHatredImpact.
                shot.Point=boss.Point(76);
                if(shot.Beat==1) shot.Point.y=boss.SeaLevel;
            }
            switch(shot.Skill)
            {
            case JormHateSkill.BlindeWut:
                if(shot.RangedWave)
                {
                    // Wave progress runs from 0 at Due to 1 at End. Example: halfway through the
                    // travel time it sits midway between origin and landing.
                    float range=shot.Fired?Mathf.Clamp01((float)((now-shot.Due)/(shot.End-shot.Due))):0;
                    Vector3 wave=Vector3.Lerp(shot.Origin,shot.Point,range);
                    hatredEffects.MoveBlindWave(shot.Beat,wave,shot.Direction,shot.Fired?14:8,shot.Fired?1:.35f);return;
                }
                hatredEffects.MoveSkill(shot.Slot,shot.Point,18,warn);break;
            case JormHateSkill.Zornadern:
            case JormHateSkill.Wundenzorn:
                // The Zornadern rush moves in three 17-bone steps, one every 1.7 unscaled seconds
                // after Due. Example: 3.5 seconds in gives step 2. Before firing it spans
                // ShipRushMarker to 70.
                int rushStep=Mathf.Clamp((int)((now-shot.Due)/1.7),0,2);
                float rushC=shot.Skill==JormHateSkill.Wundenzorn?Mathf.Max(0,shot.Bone-5):shot.Fired?ShipRushMarker+rushStep*17:ShipRushMarker;
                // Wundenzorn draws five bones to each side of its bone, clamped to the range 0 to
                // 81.
                float rushTo=shot.Skill==JormHateSkill.Wundenzorn?Mathf.Min(81,shot.Bone+5):shot.Fired?rushC+17:70;
                hatredEffects.MoveHatredVeins(boss,rushC,rushTo,shot.Fired?1:.4f,now);
                if(shot.Skill==JormHateSkill.Zornadern)
                {
                    // zone takes only -1 and +1, so beams 8 and 9 are drawn 45 units outward on
                    // both sides from the middle bone of the rush.
                    for(int zone=-1;zone<=1;zone+=2)
                    {
                        int rider=(int)((rushC+rushTo)/2f);
                        boss.Surface(rider,zone*.9f,out Vector3 from,out Vector3 forward);
                        Vector3 to=from+boss.CoopBones[rider].right*(zone*45f);to.y=boss.SeaLevel;
                        hatredEffects.MoveHatredBeam(zone<0?8:9,from,to,shot.Fired?2:.4f,warn);
                    }
                }break;
            case JormHateSkill.Gegenstrom:
                // Before firing the lane sits at the start bone. Afterwards it travels over five
                // seconds and is drawn seven bones wide to each side.
                float gegenPosition=shot.Fired?Mathf.Lerp(shot.Beat==0?5:79,shot.Beat==0?79:5,Mathf.Clamp01((float)((now-shot.Due)/5.0))):shot.Bone;
                hatredEffects.MoveRiderLane(boss,Mathf.Max(0,gegenPosition-7),Mathf.Min(81,gegenPosition+7),.85f,warn,0);break;
            case JormHateSkill.Zornatem:
                // The breath sweeps from -55 to +55 degrees around the stored direction across the
                // active window. It holds at -55 while warning.
                Vector3 gaze=Quaternion.AngleAxis(shot.Fired?Mathf.Lerp(-55,55,Mathf.Clamp01((float)((now-shot.Due)/hatredActive))):-55,Vector3.up)*shot.Direction;
                hatredEffects.MoveHatredBeam(17,boss.BiteMuzzle(boss.CoopBones[0]),boss.Point(0)+gaze*100,shot.Fired?9 : 1,new Color(.45f,.7f,.04f,.7f));break;
            case JormHateSkill.Zornblick:
                shot.Point=boss.HatredEyePoint(hatredSide);
                // The eye beam sweeps from -22 to +22 units along the sweep direction, around the
                // aim point.
                Vector3 sweep=hatredAim+shot.Direction*Mathf.Lerp(-22f,22f,shot.Fired?Mathf.Clamp01((float)((now-shot.Due)/hatredActive)):0f);
                hatredEffects.MoveHatredBeam(17,shot.Point,sweep,shot.Fired?3:.7f,warn);
                hatredEffects.MoveHatredVeins(boss,0,3,shot.Fired?1:.5f,now);break;
            case JormHateSkill.Geissel:
                hatredEffects.MoveSkill(shot.Slot,shot.Point,65,warn);break;
            case JormHateSkill.Hasspuls:
                // The pulse ring grows from 35 to 245 units over the active window. Only fired
                // shots draw the water wave.
                float waveRadius=shot.Fired?35+210*Mathf.Clamp01((float)((now-shot.Due)/hatredActive)):35;
                hatredEffects.MoveSkill(shot.Slot,shot.Point,waveRadius,warn);
                if(shot.Fired) hatredEffects.MoveHatredWave(DiveWakeMarker,new Vector3(shot.Point.x,boss.SeaLevel+.3f,shot.Point.z),
                    Vector3.zero,waveRadius,warn);break;
            case JormHateSkill.Zornflanke:
            case JormHateSkill.Zornbruch:
            case JormHateSkill.TruegerischeRuhe:
                // TruegerischeRuhe shows a cyan lane until it fires. Zornbruch spans its bone plus
                // ten, and the others span TransitZone to 67 on hatredSide.
                Color lane=shot.Skill==JormHateSkill.TruegerischeRuhe&&!shot.Fired?new Color(.15f,.85f,1,.85f):warn;
                hatredEffects.MoveRiderLane(boss,shot.Skill==JormHateSkill.Zornbruch?shot.Bone:TransitZone,
                    shot.Skill==JormHateSkill.Zornbruch?shot.Bone+10:67,.85f,lane,hatredSide);
                if(shot.Skill==JormHateSkill.Zornflanke)
                {
                    Vector3 flank=boss.Point(42);flank.y=boss.SeaLevel+.4f;
                    // The flank wave radius grows 22 units per second from 30, the same radius
                    // ApplyHatredImpact tests.
                    hatredEffects.MoveHatredWave(ShipRushMarker,flank,HatredBodyRight(42)*hatredSide,
                        shot.Fired?30+(float)(now-shot.Due)*22:30,warn);
                }break;
            case JormHateSkill.Schraubenzorn:
                hatredEffects.MoveRiderLane(boss,5,78,.88f,warn,0);break;
            case JormHateSkill.Meeresgift:
                hatredEffects.MoveHatredVeins(boss,0,20,shot.Fired?1:.5f,now);break;
            case JormHateSkill.Haeutung:
                hatredEffects.MoveHatredVeins(boss,18,76,shot.Fired?1:.4f,now);break;
            default:
                hatredEffects.MoveSkill(shot.Slot,shot.Point,shot.Skill==JormHateSkill.Hassbrand?12:18,warn);break;
            }
        }

        /// <summary>
        /// Applies one damage pass to every encounter player not yet hit by this shot. Haeutung is
        /// the exception: it deals no damage and regrows covers instead.
        /// </summary>
        private void ApplyHatredImpact(HatredImpact shot,double now)
        {
            JormHateSkill skill=shot.Skill;
            if(skill==JormHateSkill.Haeutung)
            {
                int regrown=boss.RegrowHatredCovers(22);
                // Clearing hatredSpecialAttack makes the later release in TickHatredAttack treat
                // the step as non-special, so it does not call FinishHatredStep again.
                hatredSpecialAttack=false;if(hatredSpecial) FinishHatredStep(now);
                else Plugin.Instance?.SaveResourceProgress(boss);
                JormungandrDiagnostics.Event("HASS_MOLTING","requested=22 actual="+regrown);
                return;
            }
            foreach(Player player in Player.GetAllPlayers())
            {
                // shot.Hit stores player IDs already struck, which keeps one-hit elements from
                // hitting twice on repeat ticks.
                if(!IsEncounterPlayer(player)||shot.Hit.Contains(player.GetPlayerID())) continue;
                JormTarget target=boss.Targeting.Classify(player);
                bool boat=JormTargetRules.OnBoss(target),onTaffel=(target&JormTarget.OnBoat)!=0;
                Vector3 point=player.transform.position;bool collision=false,fire=false;
                float damage=32;
                // The nearest bone and the offset from it decide lane tests. rightLane is true
                // when the player stands on the side selected by hatredSide.
                int bone=NearestHatredBone(point);
                Vector3 side=point-boss.Point(bone);
                bool rightLane=Vector3.Dot(side,HatredBodyRight(bone))*hatredSide>0;
                // Time since Due drives the moving shapes, matching the progress used in
                // DrawHatredImpact.
                float traveling=(float)(now-shot.Due);
                switch(skill)
                {
                // Squared thresholds are squared radii: 81 means 9 units, and Hassbrand's 144
                // means 12 planar units within 22 vertically.
                case JormHateSkill.Meeresgift:collision=!JormHatredRules.WaterSafe(boat,onTaffel)&&point.y<=boss.SeaLevel+2.5f;fire=true;damage=56;break;
                case JormHateSkill.Zornspeichel:collision=(point-shot.Point).sqrMagnitude<=81;fire=true;damage=25;break;
                case JormHateSkill.Hassbrand:collision=PlanarHatred(point-shot.Point)<=144&&Mathf.Abs(point.y-shot.Point.y)<22;damage=38;break;
                case JormHateSkill.Dornensturm:for(int r=0;r<5;r++)
                    {
                        Vector3 to=shot.Point+Vector3.Cross(Vector3.up,hatredHeading)*((r-2)*22);
                        if((point-to).sqrMagnitude<64) collision=true;
                    }damage=27;break;
                case JormHateSkill.Gegenstrom:
                    float gegen=Mathf.Lerp(shot.Beat==0?5:79,shot.Beat==0?79:5,Mathf.Clamp01(traveling/5f));
                    collision=boat&&Mathf.Abs(bone-gegen)<8;damage=23;break;
                case JormHateSkill.Zornadern:
                    int rush=Mathf.Clamp((int)(traveling/1.7f),0,2);
                    // Hits bones inside the current 17-bone rush band. Riders on the boss are
                    // always in range, others only within 65 units of that bone.
                    collision=bone>=ShipRushMarker+rush*17&&bone<37+rush*17
                        &&(boat||side.sqrMagnitude<65*65);damage=25;break;
                case JormHateSkill.Wundenzorn:
                    collision=boat&&!(Mathf.Abs(bone-shot.Bone)>6);damage=22;break;
                case JormHateSkill.Zornflanke:
                    float flankWave=30+traveling*22;
                    collision=(boat&&bone>=TransitZone&&bone<=67&&rightLane)
                        ||(!boat&&rightLane&&Mathf.Abs(Mathf.Sqrt(PlanarHatred(point-boss.Point(42)))-flankWave)<12);break;
                case JormHateSkill.Zornbruch:
                    collision=boat&&rightLane&&bone>=shot.Bone&&bone<=shot.Bone+10
                        ||!boat&&rightLane&&(point-boss.Point(shot.Bone)).sqrMagnitude<70*70;
                    damage=36;break;
                case JormHateSkill.TruegerischeRuhe:
                    collision=(bone>=22&&bone<=69)&&rightLane&&side.sqrMagnitude<75*75;damage=38;break;
                case JormHateSkill.Kielbrecher:
                    collision=!boat&&PlanarHatred(point-shot.Point)<15*15&&Mathf.Abs(point.y-boss.SeaLevel)<20f;damage=32;break;
                case JormHateSkill.BlindeWut:
                    // Riders on the boss are hit on the lane matching beat parity: even beats hit
                    // the side where rightLane is true.
                    if(boat) collision=rightLane==(shot.Beat%2==0);
                    else if(shot.RangedWave)
                    {
                        // Tests the segment from the last checked wave position to the current
                        // one, so a fast wave cannot skip past a player between ticks.
                        Vector3 wave=Vector3.Lerp(shot.Origin,shot.Point,Mathf.Clamp01((float)((now-shot.Due)/(shot.End-shot.Due))));
                        Vector3 playerFlat=point;playerFlat.y=wave.y;
                        // Der Keil ist eine durchschlagende Bewegungsspur, kein
                        // einmaliger Punkt am Ziel.
                        collision=Mathf.Abs(point.y-wave.y)<8&&DistanceHatredSegment(playerFlat,shot.Previous,wave)<14;
                    }
                    else collision=PlanarHatred(point-shot.Point)<25*25;
                    damage=30;break;
                case JormHateSkill.Schraubenzorn:
                    collision=boat&&bone>=4&&bone<=79;damage=27;break;
                case JormHateSkill.Geissel:
                    Vector3 pinch=boss.Point(76);
                    if(shot.Beat==1) pinch.y=boss.SeaLevel;
                    // Beat 0 hits players more than 5 above sea level. Beat 1 hits those at or
                    // below sea level plus PincerHeadRadius. Both need to be within 65 units.
                    collision=(point-pinch).sqrMagnitude<65*65
                        &&(shot.Beat==0?point.y>boss.SeaLevel+5:point.y<=boss.SeaLevel+PincerHeadRadius);
                    damage=38;break;
                case JormHateSkill.Nachbiss:
                    // The bite needs the player within 17 units of the locked point and also
                    // within 25 units of the muzzle.
                    collision=(point-shot.Point).sqrMagnitude<17*17
                        &&(point-boss.BiteMuzzle(boss.CoopBones[0])).sqrMagnitude<25*25;damage=40;break;
                case JormHateSkill.Hasspuls:
                    float sonicRadius=35+210*Mathf.Clamp01(traveling/(float)hatredActive);
                    collision=!boat
                        &&Mathf.Abs(Mathf.Sqrt(PlanarHatred(point-shot.Point))-sonicRadius)<12;damage=34;break;
                case JormHateSkill.Zornatem:
                    Vector3 gaze=Quaternion.AngleAxis(Mathf.Lerp(-55,55,Mathf.Clamp01(traveling/(float)hatredActive)),Vector3.up)*shot.Direction;
                    Vector3 fromBone=point-boss.Point(0);fromBone.y=0;
                    collision=fromBone.sqrMagnitude<100*100&&Vector3.Dot(fromBone.normalized,gaze)>.92f;
                    fire=true;damage=25;break;
                case JormHateSkill.Zornblick:
                    Vector3 beam=hatredAim+shot.Direction*Mathf.Lerp(-22f,22f,Mathf.Clamp01(traveling/(float)hatredActive));
                    // The eye beam needs the player within 7 units of the beam segment and a clear
                    // line of sight to the player's eye point.
                    collision=DistanceHatredSegment(point,shot.Point,beam)<7&&HatredLineOfSight(shot.Point,((Character)player).GetEyePoint());
                    damage=38;break;
                }
                if(collision)
                {
                    // Ein Element trifft jeden Spieler höchstens einmal.
                    // Meeresgift und Zornatem bleiben zeitsummierte Medien.
                    FightHit(player,point,damage,"Hass_"+skill,shot.Warning,fire,false,"Hass/"+skill);
                    if(skill!=JormHateSkill.Meeresgift&&skill!=JormHateSkill.Zornatem) shot.Hit.Add(player.GetPlayerID());
                }
            }
            // Ranged waves only advance Previous to the current wave position for the next segment
            // test. They make no splash.
            if(shot.RangedWave)
            {
                shot.Previous=Vector3.Lerp(shot.Origin,shot.Point,Mathf.Clamp01((float)((now-shot.Due)/(shot.End-shot.Due))));
                return;
            }
            // These four skills break the water at the shot point. The list below excludes the
            // lasting and moving skills from the surface splash.
            if(skill==JormHateSkill.Hassbrand||skill==JormHateSkill.Kielbrecher||skill==JormHateSkill.BlindeWut||skill==JormHateSkill.Zornbruch)
                hatredEffects.BreakWater(shot.Point,shot.Direction,boss.SeaLevel,JormungandrDiveEffects.WaterMotion.PincerJet,now);
            if(skill!=JormHateSkill.Meeresgift&&skill!=JormHateSkill.Zornatem&&skill!=JormHateSkill.Zornadern
                &&skill!=JormHateSkill.Gegenstrom
                &&skill!=JormHateSkill.Hasspuls&&skill!=JormHateSkill.Zornblick
                &&skill!=JormHateSkill.Zornflanke)
                hatredEffects.SurfaceSplash(shot.Point,boss.SeaLevel,skill==JormHateSkill.Hassbrand?12:ShipRushMarker,now);
        }

        /// <summary>
        /// Squared horizontal distance, ignoring height. Callers compare it against squared radii
        /// such as 15*15 or take Sqrt for ring distances.
        /// </summary>
        private static float PlanarHatred(Vector3 at)
        {
            return at.x*at.x+at.z*at.z;
        }
    }
}

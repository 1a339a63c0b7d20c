/*
 * Stateless rules for the serpent's parallel actions: which body sections a hate skill reserves,
 * whether a section is free, whether a target qualifies, how strongly a bone follows a section,
 * and a wrapping index for fair rotation. Bones run 0–81, with head below 22, body below 70 and
 * tail from 70 on.
 */
using System;
using UnityEngine;
namespace JormungandrWorldSerpent;
internal static class JormParallelRules
{
 internal const double DecisionInterval=.35,NormalRecovery=8,RageRecovery=6;
 internal static JormBodyResource HatredResources(JormHateSkill skill,bool special,int woundBone=-1)
 {
     if(special)return JormBodyResource.WholeBody;
     switch(skill)
     {
     case JormHateSkill.Zornspeichel:case JormHateSkill.Zornatem:case JormHateSkill.Zornblick:return JormBodyResource.Head;
     // Reserves the sections six bones to each side, clamped to 0–81: bone 18 gives 12 and 24, so
     // Head|Body. A missing or out-of-range bone reserves the whole body.
     case JormHateSkill.Wundenzorn:if(woundBone>=0&&woundBone<=81)return WoundSection(Math.Max(0,woundBone-6))|WoundSection(Math.Min(81,woundBone+6));return JormBodyResource.WholeBody;
     case JormHateSkill.Geissel:return JormBodyResource.Tail;
     case JormHateSkill.Zornflanke:case JormHateSkill.Zornadern:case JormHateSkill.Hassbrand:case JormHateSkill.Dornensturm:case JormHateSkill.Kielbrecher:case JormHateSkill.Hasspuls:case JormHateSkill.TruegerischeRuhe:return JormBodyResource.Body;
     default:return JormBodyResource.WholeBody;
     }
 }
 static JormBodyResource WoundSection(int bone){return bone<22?JormBodyResource.Head:bone<70?JormBodyResource.Body:JormBodyResource.Tail;}
 /// <summary>
 /// Lane 0 is head and 1 is body; every other lane, negatives included, is tail.
 /// </summary>
 internal static JormBodyResource Section(int lane){return lane==1?JormBodyResource.Body:lane==0?JormBodyResource.Head:JormBodyResource.Tail;}
 internal static bool Free(JormBodyResource section,JormBodyResource reserved){return (section&reserved)==0;}
 /// <summary>
 /// Climbing targets are never eligible; reach is compared squared against distanceSquared.
 /// </summary>
 internal static bool Eligible(int phase,int minimumPhase,JormTarget tags,JormTarget allowed,double distanceSquared,double reach,bool valid,bool alreadyTargeted){return valid&&!alreadyTargeted&&(tags&JormTarget.Climbing)==0&&JormTargetRules.CanUseSituationalMove(phase,minimumPhase,tags,allowed)&&distanceSquared<=reach*reach;}
 internal static double MotionWeight(JormBodyResource section,int bone)
 {
     // Smoothstep ramps: the head fades over bones 14–22, the body rises over 22–29 and fades over
     // 62–69, the tail rises over 69–75; bone 18 gives head weight 0.5. Other sections get 1.
     double Smooth(double t){t=Math.Max(0,Math.Min(1,t));return t*t*(3-2*t);}
     if(section==JormBodyResource.Head)return 1-Smooth((bone-14)/8.0);
     if(section==JormBodyResource.Body)return Smooth((bone-22)/7.0)*(1-Smooth((bone-62)/7.0));
     if(section==JormBodyResource.Tail)return Smooth((bone-69)/6.0);
     return 1;
 }
 /// <summary>
 /// The cursor is wrapped into 0..count-1 before the offset is added: count 3, cursor -1, offset 1
 /// gives 0, and count 0 gives -1.
 /// </summary>
 internal static int FairIndex(int count,int cursor,int offset)=>count>0?((cursor%count+count)%count+offset)%count:-1;
}
internal sealed class JormungandrMawWeakpoint:MonoBehaviour,IDestructible{internal JormungandrWorldBoss Boss;public DestructibleType GetDestructibleType()=>DestructibleType.Character;
 /// <summary>
 /// A hit the co-op runtime forwards goes no further; otherwise it damages the last maw, if Combat
 /// is set.
 /// </summary>
 public void Damage(HitData hit){if(Boss==null||hit==null)return;if(JormungandrCoopRuntime.ForwardHit(Boss,hit,"maw"))return;Boss.Combat?.DamageLastMaw(hit);}}

/*
 * Simulates a cape as a Verlet lattice of 6 lanes by 9 rows, 54 points, with row 0 of each lane
 * pinned to an anchor. The constructor derives distance links from a rest lattice. Advance banks
 * frame time into fixed 1/90 s substeps, at most 7 per call. In each substep it blends anchors and
 * body capsules from their previous values, integrates the points with damping and relaxes the
 * links. It then pushes points out of capsules and above the floor, and finally recovers points
 * that stay behind the body. Heavy mode adds bend links, more iterations, leg capsules, anchor
 * drag and pose carry.
 */
using System;
using System.Collections.Generic;
namespace JormungandrWorldSerpent {
/// <summary>
/// Minimal float vector used by the cloth maths.
/// </summary>
internal struct JormClothVector {
 internal float X,Y,Z; internal JormClothVector(float x,float y,float z){X=x;Y=y;Z=z;}
 internal float Length{get{return (float)Math.Sqrt(X*X+Y*Y+Z*Z);}}
 internal bool Finite{get{return !float.IsNaN(X)&&!float.IsInfinity(X)&&!float.IsNaN(Y)&&!float.IsInfinity(Y)&&!float.IsNaN(Z)&&!float.IsInfinity(Z);}}
 public static JormClothVector operator +(JormClothVector a,JormClothVector b){return new JormClothVector(a.X+b.X,a.Y+b.Y,a.Z+b.Z);} public static JormClothVector operator -(JormClothVector a,JormClothVector b){return new JormClothVector(a.X-b.X,a.Y-b.Y,a.Z-b.Z);} public static JormClothVector operator *(JormClothVector a,float s){return new JormClothVector(a.X*s,a.Y*s,a.Z*s);} internal static float Dot(JormClothVector a,JormClothVector b){return a.X*b.X+a.Y*b.Y+a.Z*b.Z;}
}
/// <summary>
/// A segment from A to B with a radius. BackDirection marks which side counts as behind the body in
/// WrongSide and Recover.
/// </summary>
internal struct JormClothCapsule { internal JormClothVector A,B,BackDirection; internal float Radius; }
internal sealed class JormungandrCapePhysics {
 /// <summary>
 /// A point's index is lane*Rows + row, and points with row 0 are pinned anchors.
 /// </summary>
 internal const int Lanes=6,Rows=9,Count=Lanes*Rows;
 /// <summary>
 /// The retention factors multiply each point's velocity every substep.
 /// </summary>
 internal const float FixedStep=1f/90f,StandardRetention=.982f,HeavyRetention=.925f,HeavyWindScale=.38f,HeavyPoseCarry=.82f;
 internal const int HeavyIterations=16;
 private struct Link{internal int A,B;internal float Length,Stiffness;}
 private readonly Link[] links;
 private readonly bool heavyCape;
 private float accumulator;
 internal readonly JormClothVector[] Position=new JormClothVector[Count];
 private readonly JormClothVector[] previous=new JormClothVector[Count],lastAnchors=new JormClothVector[Lanes];
 private readonly JormClothCapsule[] lastLegs=new JormClothCapsule[4],sweptLegs=new JormClothCapsule[4];
 /// <summary>
 /// Per-point time spent on the wrong side of the torso or pelvis.
 /// </summary>
 private readonly float[] wrongSideTime=new float[Count];
 private JormClothCapsule lastTorso,lastPelvis; private bool haveCapsules,haveLegs;
 internal JormungandrCapePhysics(JormClothVector[] rest,bool heavyCape=false){
  this.heavyCape=heavyCape;
  // The rest lattice must contain exactly Count (54) points.
  if(rest.Length!=Count)throw new ArgumentException("Cape lattice size");
  List<Link> list=new List<Link>();
  // Adds a stretch link to the previous row of the same lane.
  for(int l=0;l<Lanes;l++)for(int r=0;r<Rows;r++){int i=l*Rows+r;if(r>0)Add(list,rest,i-1,i,1f);
   // In heavy mode, each point also gets a weak link to the point two rows up, which resists
   // bending.
   if(heavyCape&&r>1)Add(list,rest,i-2,i,.12f);
   // Cross and shear links join lane l to lane l−1 only when l%3>0. As a result, lanes 0–2 and 3–5
   // form two groups with no links between lanes 2 and 3.
   if(l%3>0){Add(list,rest,i-Rows,i,1f);if(r>0){Add(list,rest,i-Rows-1,i,.18f);Add(list,rest,i-Rows,i-1,.18f);}}
  }
  links=list.ToArray();Reset(rest);
 }
 private static void Add(List<Link> links,JormClothVector[] rest,int a,int b,float stiffness){links.Add(new Link{A=a,B=b,Length=(rest[a]-rest[b]).Length,Stiffness=stiffness});}
 internal void Reset(JormClothVector[] rest){
  // Non-finite rest points throw. Setting previous equal to position leaves every point at rest.
  for(int i=0;i<Count;i++){if(!rest[i].Finite)throw new ArgumentException("Nonfinite cape reset");Position[i]=previous[i]=rest[i];}
  for(int l=0;l<Lanes;l++)lastAnchors[l]=rest[l*Rows];accumulator=0;haveCapsules=false;haveLegs=false;Array.Clear(wrongSideTime,0,Count);
 }
 internal void Advance(float dt,JormClothVector[] anchors,JormClothVector force,JormClothCapsule torso,JormClothCapsule pelvis,float floor,JormClothCapsule[] legs=null,float poseRadians=0,JormClothVector poseAxis=default(JormClothVector)){
  // A bad dt or force skips the whole call, and the accumulator does not advance.
  if(float.IsNaN(dt)||float.IsInfinity(dt)||dt<=0||!force.Finite)return;
  for(int l=0;l<Lanes;l++)if(!anchors[l].Finite)return;
  if(!haveCapsules){lastTorso=torso;lastPelvis=pelvis;haveCapsules=true;}
  bool sweepLegs=heavyCape&&legs!=null&&legs.Length==4;
  if(sweepLegs&&!haveLegs){Array.Copy(legs,lastLegs,4);haveLegs=true;} if(!sweepLegs)haveLegs=false;
  // Turns the non-anchor points about the mean of the last anchors. Previous positions turn too,
  // so the rotation adds no velocity. The angle is clamped to ±1.57 and scaled by 0.82, so 1 rad
  // becomes 0.82.
  if(heavyCape&&poseAxis.Finite&&poseAxis.Length>.00001f&&Math.Abs(poseRadians)>.00001f){
   JormClothVector pivot=default(JormClothVector),axis=poseAxis*(1/poseAxis.Length);
   for(int l=0;l<Lanes;l++)pivot+=lastAnchors[l]*(1f/Lanes);
   float angle=JormungandrClothRules.Clamp(poseRadians,-1.57f,1.57f)*HeavyPoseCarry,sn=(float)Math.Sin(angle),cs=(float)Math.Cos(angle);
   for(int i=0;i<Count;i++)if(i%Rows!=0){Position[i]=RotatePose(Position[i],pivot,axis,sn,cs);previous[i]=RotatePose(previous[i],pivot,axis,sn,cs);}
  }
  // Frame time is capped at 0.075 s. For example, dt 0.05 gives 4 steps (0.0444 s) and carries
  // 0.0056 s forward.
  accumulator+=Math.Min(dt,.075f);int steps=Math.Min(7,(int)(accumulator/FixedStep));
  if(steps==0){Pin(anchors);return;}
  accumulator-=steps*FixedStep;
  for(int s=0;s<steps;s++){
   float u=(s+1f)/steps;
   JormClothCapsule torso0=Interpolate(lastTorso,torso,u),pelvis0=Interpolate(lastPelvis,pelvis,u);
   if(sweepLegs)for(int i=0;i<4;i++)sweptLegs[i]=Interpolate(lastLegs[i],legs[i],u);
   // Anchors are blended across the substeps. Setting previous equal to the position keeps the
   // pinned points from carrying velocity.
   for(int l=0;l<Lanes;l++){JormClothVector anchor=lastAnchors[l]*(1-u)+anchors[l]*u;previous[l*Rows]=Position[l*Rows]=anchor;}
   for(int i=0;i<Count;i++)if(i%Rows!=0){
    JormClothVector current=Position[i];float retention=heavyCape?HeavyRetention:StandardRetention;
    // Heavy mode spreads 90% of each lane's anchor movement over the substeps and blends it in
    // with weight (1−retention).
    JormClothVector localWind=heavyCape?(anchors[i/Rows]-lastAnchors[i/Rows])*(.9f/steps):default(JormClothVector);
    // The factor 0.00012345679 equals (1/90)², so force acts as an acceleration in the Verlet
    // step.
    Position[i]=current+(current-previous[i])*retention+localWind*(1f-retention)+force*.00012345679f;previous[i]=current;
   }
   for(int iteration=0;iteration<(heavyCape?HeavyIterations:10);iteration++){
    for(int n=0;n<links.Length;n++){
     // Alternating the link order between iterations evens out order bias.
     Link link=links[iteration%2==0?n:links.Length-1-n];
     JormClothVector delta=Position[link.B]-Position[link.A];float distance=delta.Length;if(distance<.0000001f)continue;
     bool movableA=link.A%Rows!=0,movableB=link.B%Rows!=0;
     int movableCount=(movableA?1:0)+(movableB?1:0);if(movableCount==0)continue;
     // The correction is split between the movable ends and scaled by stiffness. With rest length
     // 1, distance 1.2 and stiffness 1, each end moves 0.1.
     JormClothVector correction=delta*((distance-link.Length)/distance*link.Stiffness/movableCount);
     if(movableA)Position[link.A]+=correction;if(movableB)Position[link.B]-=correction;
    }
    for(int i=0;i<Count;i++)if(i%Rows!=0){
     JormClothVector p=Position[i];p=Outside(p,torso0);p=Outside(p,pelvis0);
     if(sweepLegs)for(int k=0;k<4;k++)p=Outside(p,sweptLegs[k]);
     // Previous shifts by 80% of the push-out, so 20% of the push remains as velocity.
     if(p.Y<floor)p.Y=floor;previous[i]+=(p-Position[i])*.8f;Position[i]=p;
    }
   }
   // Pull implausible strands out deterministically; a sustained 100ms violation resets only that strand.
   for(int i=0;i<Count;i++)if(i%Rows!=0){
    bool bad=WrongSide(Position[i],torso0)||WrongSide(Position[i],pelvis0);
    wrongSideTime[i]=bad?wrongSideTime[i]+FixedStep:0;
    // After about 0.1 s of consecutive wrong-side substeps, the point is moved back out.
    if(wrongSideTime[i]>=.1f){
     JormClothVector recovered=Recover(Position[i],torso0);recovered=Recover(recovered,pelvis0);
     if(heavyCape){for(int pass=0;pass<2;pass++){recovered=Outside(recovered,torso0);recovered=Outside(recovered,pelvis0);if(sweepLegs)for(int k=0;k<4;k++)recovered=Outside(recovered,sweptLegs[k]);}if(recovered.Y<floor)recovered.Y=floor;}
     // Setting previous to the same value clears the recovered point's velocity.
     Position[i]=previous[i]=recovered;wrongSideTime[i]=0;
    }
   }
  }
  if(sweepLegs)Array.Copy(legs,lastLegs,4);
  // Stores the current inputs so the next call can blend from them.
  lastTorso=torso;lastPelvis=pelvis;for(int l=0;l<Lanes;l++)lastAnchors[l]=anchors[l];Pin(anchors);
 }
 private static JormClothVector RotatePose(JormClothVector p,JormClothVector pivot,JormClothVector axis,float sn,float cs){
  JormClothVector q=p-pivot,cross=new JormClothVector(axis.Y*q.Z-axis.Z*q.Y,axis.Z*q.X-axis.X*q.Z,axis.X*q.Y-axis.Y*q.X);
  // Rotates a point about an axis through the pivot using the Rodrigues rotation formula.
  return pivot+q*cs+cross*sn+axis*(JormClothVector.Dot(axis,q)*(1-cs));
 }
 private static JormClothCapsule Interpolate(JormClothCapsule a,JormClothCapsule b,float u){return new JormClothCapsule{A=a.A*(1-u)+b.A*u,B=a.B*(1-u)+b.B*u,Radius=a.Radius*(1-u)+b.Radius*u,BackDirection=a.BackDirection*(1-u)+b.BackDirection*u};}
 /// <summary>
 /// Finds the closest point on the segment. A near-zero-length segment uses A.
 /// </summary>
 private static JormClothVector Centre(JormClothVector p,JormClothCapsule c){JormClothVector axis=c.B-c.A;float ls=JormClothVector.Dot(axis,axis),t=ls>.000000001f?JormungandrClothRules.Clamp(JormClothVector.Dot(p-c.A,axis)/ls,0,1):0;return c.A+axis*t;}
 /// <summary>
 /// A point is on the wrong side when it lies within 1.45 radii of the axis and sits behind the
 /// BackDirection beyond a small margin.
 /// </summary>
 private static bool WrongSide(JormClothVector p,JormClothCapsule c){JormClothVector d=p-Centre(p,c);float len=c.BackDirection.Length;return c.Radius>0&&len>.01f&&d.Length<c.Radius*1.45f&&JormClothVector.Dot(d,c.BackDirection)<-.035f*len;}
 /// <summary>
 /// Keeps the point's sideways offset and places it on the back side at radius + 0.006. The back
 /// distance is at least 0.04, the square root of 0.0016.
 /// </summary>
 private static JormClothVector Recover(JormClothVector p,JormClothCapsule c){if(!WrongSide(p,c))return p;JormClothVector centre=Centre(p,c),back=c.BackDirection*(1f/c.BackDirection.Length),rel=p-centre,tangential=rel-back*JormClothVector.Dot(rel,back);float rr=c.Radius+.006f,normal=(float)Math.Sqrt(Math.Max(.0016f,rr*rr-JormClothVector.Dot(tangential,tangential)));return centre+tangential+back*normal;}
 private void Pin(JormClothVector[] anchors){for(int l=0;l<Lanes;l++)Position[l*Rows]=previous[l*Rows]=anchors[l];}
 /// <summary>
 /// A point inside the capsule is projected onto its surface. A point exactly on the axis is pushed
 /// along −Z.
 /// </summary>
 private static JormClothVector Outside(JormClothVector p,JormClothCapsule capsule){if(capsule.Radius<=0)return p;JormClothVector axis=capsule.B-capsule.A;float ls=JormClothVector.Dot(axis,axis),t=ls>.000000001f?JormungandrClothRules.Clamp(JormClothVector.Dot(p-capsule.A,axis)/ls,0,1):0;JormClothVector nearest=capsule.A+axis*t,d=p-nearest;float len=d.Length;if(len>=capsule.Radius)return p;return nearest+(len>.000001f?d*(capsule.Radius/len):new JormClothVector(0,0,-capsule.Radius));}
}
}

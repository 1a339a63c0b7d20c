/*
 * Builds, animates and removes the serpent fight's visual and audio effects. These include warning
 * rings, lane and wave lines, procedural water sheets, venom projectiles, the hatred fog and
 * veins, the final maw beam and rift, and synthesized fallback combat sounds. Callers redraw
 * persistent effects each frame through the Move methods and remove them through the Hide methods.
 * Tick must also be called with the current time so timed effects, water bursts, charge clots and
 * falling orbs advance and expire. Each entry point first offers its arguments to
 * JormungandrCoopRuntime when this instance is the current capture channel. Clear frees everything
 * the instance created, including its shared material.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JormungandrWorldSerpent;
internal sealed class JormungandrDiveEffects{
	private readonly string coopChannel;
	private Material material;
	private GameObject mist;
	private Material mistMaterial;
	/// <summary>
	/// Single reusable sheets, each created lazily on first use and then only shown or hidden with
	/// SetActive until ClearWater disposes them.
	/// </summary>
	private WaterSheet biteBow,passingSurf,spiralBow;
	/// <summary>
	/// Roll angle from the previous MoveRollFoam sample; together with rollSample it turns two
	/// calls into an angular speed.
	/// </summary>
	private float previousRoll;
	/// <summary>
	/// Crest segments in a body-slam sheet; PoseSlam reads node slice+1, so SlamWater builds
	/// SlamSegments+1 (29) nodes per side.
	/// </summary>
	private const int SlamSegments=28;
	private Mesh venomMesh;
	private Material venomMaterial;
	/// <summary>
	/// Seconds before firing during which MoveVenomCharge draws the clot; the charge grows from 0
	/// to 1 across this window.
	/// </summary>
	private const float ChargeTime=1.25f;
	/// <summary>
	/// True only for the duration of BoatProjectile's call into Projectile, where it suppresses the
	/// spit sound for replayed shots.
	/// </summary>
	private bool muteBoatAudio;
	private JormWaterFront hatredArcFront;
	private GameObject hatredFog;
	private Mesh hatredFogMesh;
	private Material hatredFogMaterial;
	private Texture2D hatredFogTexture;
	private Light hatredGlow;
	private GameObject mawOrb,mawRift;
	private Material mawBlack,mawVoid,mawNebulaMaterial,mawNebulaRim;
	private Texture2D mawNebulaTexture;
	private Mesh mawRiftMesh,mawEyeMesh;
	/// <summary>
	/// Time of the previous TickMawVisuals call, used to get the frame delta for orb smoothing.
	/// </summary>
	private double mawVisualTick;
	/// <summary>
	/// True only while the coop runtime wants effect capture and names this instance as the current
	/// effect channel.
	/// </summary>
	private bool CanCaptureEffects=>JormungandrCoopRuntime.ShouldCaptureEffects&&JormungandrCoopRuntime.IsCurrentEffectChannel(coopChannel,this);
	private readonly GameObject[] finalRings=new GameObject[2];
	/// <summary>
	/// Slots are shared by several shapes (rings, wave front lines at slot 13, bite lanes at 19,
	/// dive wakes); whichever method finds a slot empty creates its object, and later calls reuse
	/// that object until HideSkill destroys it.
	/// </summary>
	private readonly GameObject[] skillRings=new GameObject[38];
	/// <summary>
	/// Timed effects that Tick moves each frame and destroys once their Life has elapsed.
	/// </summary>
	private readonly List<Fx> transient=new();
	/// <summary>
	/// Unit circle shared by every instance; SetWarningCircle scales and offsets it into the
	/// per-instance buffer below.
	/// </summary>
	private static readonly Vector3[] warningCircle=BuildWarningCircle();
	/// <summary>
	/// Scratch buffer overwritten by every SetWarningCircle call, so its contents are only valid
	/// until the next ring is drawn.
	/// </summary>
	private readonly Vector3[] warningPositions=new Vector3[81];
	private readonly LineRenderer[] riderLane=new LineRenderer[2];
	/// <summary>
	/// Water fronts kept parallel to skillRings by slot; HideSkill disposes the front of the same
	/// slot.
	/// </summary>
	private readonly JormWaterFront[] movingFronts=new JormWaterFront[38];
	private readonly List<WaterSheet> waterBursts=new();
	/// <summary>
	/// Time of the last MoveBiteBow draw; -1000 means never, and TickWater hides the bow once this
	/// is more than 0.13 s old.
	/// </summary>
	private double bowRefresh=-1000;
	private readonly WaterSheet[] rollFoam=new WaterSheet[12];
	/// <summary>
	/// rollRefresh is the last time foam was drawn (TickWater hides foam after 0.12 s without one);
	/// rollSample is the last time a roll angle was sampled.
	/// </summary>
	private double rollRefresh=-1000,rollSample=-1000;
	/// <summary>
	/// One clot for a single charge, all five for a fan charge.
	/// </summary>
	private readonly Transform[] venomCharge=new Transform[5];
	/// <summary>
	/// Time of the last MoveVenomCharge; it throttles the charge sound and lets Tick hide clots
	/// that stopped being refreshed.
	/// </summary>
	private double chargeRefresh=-1000;
	/// <summary>
	/// Fallback clips synthesized once per cue and reused until DisposeCombatAudio destroys them.
	/// </summary>
	private readonly Dictionary<JormCombatCue,AudioClip> combatClips=new();
	private readonly List<AudioSource> combatSources=new();
	private readonly JormWaterFront[] blindFronts=new JormWaterFront[4];
	/// <summary>
	/// Shared line slots. Veins use 0 to 5, maw intro veins 0 to 4, beam layers 5 to 7, rim rings 8
	/// and 9, rift lips 10 and 11, rift curls 12 to 17, ribbons 18 to 21 and corona rings 22 and
	/// 23; callers of MoveHatredBeam and MoveHatredWave pick any slot in range.
	/// </summary>
	private readonly LineRenderer[] hatredLines=new LineRenderer[40];
	/// <summary>
	/// 128 fog quads times 4 corners.
	/// </summary>
	private readonly Vector3[] hatredFogVertices=new Vector3[512];
	/// <summary>
	/// Two edge points for each of the 65 rift columns.
	/// </summary>
	private readonly Vector3[] mawRiftVertices=new Vector3[130];
	/// <summary>
	/// 65 columns times 9 rows of the rift interior grid, matching the color and uv arrays below.
	/// </summary>
	private readonly Vector3[] mawRiftInterior=new Vector3[585];
	private readonly Color[] mawRiftColors=new Color[585];
	private readonly Vector2[] mawRiftUv=new Vector2[585];
	/// <summary>
	/// Falling orbs indexed by the caller's slot; MoveMawOrb ignores slots outside 0 to 55.
	/// </summary>
	private readonly MawOrbVisual[] mawRain=new MawOrbVisual[56];
	/// <summary>
	/// The channel string keys this instance in the coop runtime and in audio loop names; an empty
	/// channel makes Projectile and VenomImpact use PlayerSound instead of the shared emit or play
	/// calls.
	/// </summary>
	internal JormungandrDiveEffects(string channel=""){coopChannel=channel;JormungandrCoopRuntime.RegisterEffectChannel(channel,this);}
	/// <summary>
	/// Lazily creates the line and trail material from the first shader found; it stays null if
	/// none exists, and every drawing method returns early in that case. After Clear destroys it,
	/// the next access builds a new one.
	/// </summary>
	private Material Material{get{
		if(material==null){var shader=Shader.Find("Sprites/Default")??Shader.Find("Unlit/Color")??Shader.Find("Standard");if(shader!=null)material=new Material(shader);}
		return material;
	}}
	private static Vector3[] BuildWarningCircle(){
		var points=new Vector3[81];
		// The step is 2π/80, so index 80 lands back on index 0 and the 81 points close the ring
		// without LineRenderer looping.
		for(int index=0;index<=80;index++){float angle=index*.07853982f;points[index]=new Vector3(Mathf.Cos(angle),0,Mathf.Sin(angle));}
		return points;
	}
	/// <summary>
	/// The target line must have positionCount 81, because all 81 buffer entries are written at
	/// once.
	/// </summary>
	private void SetWarningCircle(LineRenderer line,Vector3 center,float radius){
		using(JormungandrDiagnostics.Measure(JormPerformanceStage.EffectsGeometry)){
			for(int index=0;index<warningPositions.Length;index++)warningPositions[index]=center+warningCircle[index]*radius;
			line.SetPositions(warningPositions);
		}
	}
	/// <summary>
	/// Each call creates a new ring object; the center sits 2.5 above sea level, and decorate=false
	/// skips the zone overlay, which SurfaceSplash uses for its plain splash ring.
	/// </summary>
	private GameObject Ring(Vector3 at,float sea,float radius,Color color,bool decorate=true){
		if(Material==null)return null;
		var ring=new GameObject("Jorm_Dive_Warning_DAMAGE_0");var line=ring.AddComponent<LineRenderer>();
		line.sharedMaterial=Material;line.useWorldSpace=true;line.positionCount=81;line.startWidth=line.endWidth=1.2f;line.startColor=line.endColor=color;
		var center=new Vector3(at.x,sea+2.5f,at.z);SetWarningCircle(line,center,radius);
		if(decorate)JormZoneVisual.Set(ring,center,radius,color,JormCombatVisualArt.IsPoison(color));
		return ring;
	}
	/// <summary>
	/// Hides any earlier pair first, so repeated calls replace the two rings rather than stacking
	/// them; the plan's positions are System.Numerics vectors converted by U.
	/// </summary>
	internal void ShowFinale(JormDivePlan p,float sea){
		if(CanCaptureEffects)JormungandrCoopRuntime.CaptureFx(coopChannel,nameof(ShowFinale),p,sea);
		HideFinale();
		finalRings[0]=Ring(U(p.Exit),sea,35,new Color(1,.55f,.05f));
		finalRings[1]=Ring(U(p.Landing),sea,45,new Color(1,.15f,.08f));
	}
	internal void HideFinale(){
		for(int index=0;index<2;index++){
			// The capture is recorded inside the loop, once for each ring index.
			if(CanCaptureEffects)JormungandrCoopRuntime.CaptureFx(coopChannel,nameof(HideFinale),index);
			if(finalRings[index]!=null)UnityEngine.Object.Destroy(finalRings[index]);
			finalRings[index]=null;
		}
	}
	/// <summary>
	/// Only creates the ring if the slot is empty, so a repeated call does not move or recolor it;
	/// MoveSkill is the way to update an existing slot.
	/// </summary>
	internal void ShowSkill(int slot,Vector3 at,float sea,float radius,Color? color=null){
		if(CanCaptureEffects)JormungandrCoopRuntime.CaptureFx(coopChannel,nameof(ShowSkill),slot,at,sea,radius,color);
		if(skillRings[slot]==null)skillRings[slot]=Ring(at,sea,radius,color??new Color(1,.65f,.1f));
	}
	internal void MoveSkill(int slot,Vector3 at,float radius,Color color){
		if(CanCaptureEffects)JormungandrCoopRuntime.CaptureFx(coopChannel,nameof(MoveSkill),slot,at,radius,color);
		// An empty slot gets a ring built at the origin, which is then repositioned below; the
		// second null check covers Ring returning null when no material exists.
		if(skillRings[slot]==null)skillRings[slot]=Ring(Vector3.zero,0,radius,color);
		if(skillRings[slot]==null)return;
		var line=skillRings[slot].GetComponent<LineRenderer>();if(line==null)return;
		// The center is 3 units above the given point and not sea-relative, unlike Ring's own
		// placement.
		Vector3 center=at+Vector3.up*3;line.startColor=line.endColor=color;SetWarningCircle(line,center,radius);
		JormZoneVisual.Set(skillRings[slot],center,radius,color,JormCombatVisualArt.IsPoison(color));
	}
	/// <summary>
	/// Draws two 32-point lines along the boss surface between positions first and last. With
	/// dangerousSide 0 they sit at -flank and +flank; otherwise flank is ignored and they sit at
	/// -0.08·side and 0.88·side, so dangerousSide 1 marks the band from -0.08 to 0.88 and -1
	/// mirrors it.
	/// </summary>
	internal void MoveRiderLane(JormungandrWorldBoss boss,float first,float last,float flank,Color color,int dangerousSide=0){
		if(CanCaptureEffects)JormungandrCoopRuntime.CaptureFx(coopChannel,nameof(MoveRiderLane),boss,first,last,flank,color,dangerousSide);
		if(Material==null)return;
		for(int index=0;index<riderLane.Length;index++){
			if(riderLane[index]==null){var created=new GameObject("Jorm_Ruecken_Gefahrenzone").AddComponent<LineRenderer>();created.sharedMaterial=Material;created.useWorldSpace=true;created.positionCount=32;created.startWidth=created.endWidth=.72f;riderLane[index]=created;}
			var line=riderLane[index];line.startColor=line.endColor=color;
			float across=dangerousSide==0?(index==0?-flank:flank):(index==0?-.08f*dangerousSide:.88f*dangerousSide);
			for(int step=0;step<line.positionCount;step++){
				// Points are spread evenly; step 31 reaches exactly last.
				float along=Mathf.Lerp(first,last,(float)step/(line.positionCount-1));
				boss.Surface(along,across,out var point,out _);line.SetPosition(step,point+Vector3.up*.55f);
			}
		}
	}
	internal void HideRiderLane(){
		if(CanCaptureEffects)JormungandrCoopRuntime.CaptureFx(coopChannel,nameof(HideRiderLane));
		for(int index=0;index<riderLane.Length;index++){if(riderLane[index]!=null)UnityEngine.Object.Destroy(riderLane[index].gameObject);riderLane[index]=null;}
	}
	internal void MoveWaveFront(Vector3 center,Vector3 side,float width,Color color,int slot=13){
		if(CanCaptureEffects)JormungandrCoopRuntime.CaptureFx(coopChannel,nameof(MoveWaveFront),center,side,width,color,slot);
		// The loop key includes the channel, so each channel keeps its own rushing sound.
		JormungandrAudio.Loop("wave_"+coopChannel,"wave_rush",center,.45f);
		if(Material==null)return;
		if(skillRings[slot]==null){skillRings[slot]=new GameObject("Jorm_Wellenfront");var created=skillRings[slot].AddComponent<LineRenderer>();created.sharedMaterial=Material;created.useWorldSpace=true;created.positionCount=2;created.startWidth=created.endWidth=2.4f;}
		var line=skillRings[slot].GetComponent<LineRenderer>();line.startColor=line.endColor=color;
		line.SetPosition(0,center-side*width);line.SetPosition(1,center+side*width);
		// Only the default slot 13 with a light cyan color (blue above 0.6 and green above 0.8)
		// gets the animated water front; once the front reports Ready, the flat line is hidden
		// behind it.
		if(slot==13&&color.b>.6f&&color.g>.8f){
			movingFronts[slot]??=new JormWaterFront(null,"Jorm falling arc surf");
			// The front faces perpendicular to the line, since crossing side with up gives the
			// travel direction.
			movingFronts[slot].Draw(center,Vector3.Cross(side,Vector3.up),width,4.2f,1,Time.time,false,360,false,true);
			line.enabled=!movingFronts[slot].Ready;return;
		}
		// Any other slot or color hides an existing front and shows the plain line.
		movingFronts[slot]?.Hide();line.enabled=true;
	}
	/// <summary>
	/// Draws a closed four-corner outline from 3 units behind start to length ahead; forward is not
	/// normalized here, so its magnitude scales both distances.
	/// </summary>
	internal void MoveBiteLane(Vector3 start,Vector3 forward,float length,int slot=19,float halfWidth=13,Color? color=null){
		if(CanCaptureEffects)JormungandrCoopRuntime.CaptureFx(coopChannel,nameof(MoveBiteLane),start,forward,length,slot,halfWidth,color);
		if(Material==null)return;
		Color tint=color??new Color(1,.42f,.1f);
		if(skillRings[slot]==null){skillRings[slot]=new GameObject("Jorm_Letzte_Bisslinie");var created=skillRings[slot].AddComponent<LineRenderer>();created.sharedMaterial=Material;created.useWorldSpace=true;created.loop=true;created.positionCount=4;created.startWidth=created.endWidth=1.2f;created.startColor=created.endColor=tint;}
		// Example: forward (0,0,1), halfWidth 13 and length 40 give side (13,0,0) and corners at
		// (-13,0,-3), (13,0,-3), (13,0,40) and (-13,0,40) relative to start.
		Vector3 side=Vector3.Cross(Vector3.up,forward).normalized*halfWidth;
		var line=skillRings[slot].GetComponent<LineRenderer>();
		line.SetPosition(0,start-side-forward*3);line.SetPosition(1,start+side-forward*3);line.SetPosition(2,start+side+forward*length);line.SetPosition(3,start-side+forward*length);
		line.startColor=line.endColor=tint;
		JormLaneVisual.Set(skillRings[slot],start-side-forward*3,start+side-forward*3,start+side+forward*length,start-side+forward*length,line.startColor);
	}
	/// <summary>
	/// Draws a chevron whose tip slides from 44 units behind origin at progress 0 to 3 units behind
	/// at progress 1; its arms reach 14 back and 6 sideways in heading units.
	/// </summary>
	internal void MoveDiveWake(int slot,Vector3 origin,Vector3 heading,float progress){
		if(CanCaptureEffects)JormungandrCoopRuntime.CaptureFx(coopChannel,nameof(MoveDiveWake),slot,origin,heading,progress);
		if(Material==null)return;
		if(skillRings[slot]==null){skillRings[slot]=new GameObject("Jorm_Kielspur");var created=skillRings[slot].AddComponent<LineRenderer>();created.sharedMaterial=Material;created.useWorldSpace=true;created.positionCount=3;created.startWidth=created.endWidth=1.5f;created.startColor=created.endColor=new Color(.18f,.8f,1);}
		Vector3 tip=origin-heading*Mathf.Lerp(44,3,progress),side=Vector3.Cross(Vector3.up,heading)*6;
		var line=skillRings[slot].GetComponent<LineRenderer>();
		line.SetPosition(0,tip-heading*14+side);line.SetPosition(1,tip);line.SetPosition(2,tip-heading*14-side);
	}
	/// <summary>
	/// Five cubes fly as Shot transients over 1.25 s with a 5-unit arc; the collider is removed at
	/// once so the fragments do not collide.
	/// </summary>
	internal void ShedScaleFragments(Vector3 point,Vector3 direction,double now){
		if(CanCaptureEffects)JormungandrCoopRuntime.CaptureFx(coopChannel,nameof(ShedScaleFragments),point,direction,now);
		if(Material==null)return;
		for(int index=0;index<5;index++){
			var scale=GameObject.CreatePrimitive(PrimitiveType.Cube);scale.name="Jorm_Lose_Schuppe";
			var collider=scale.GetComponent<Collider>();collider.enabled=false;UnityEngine.Object.Destroy(collider);
			var renderer=scale.GetComponent<Renderer>();renderer.sharedMaterial=Material;
			var block=new MaterialPropertyBlock();block.SetColor("_Color",new Color(.2f+.05f*index,.34f,.31f));renderer.SetPropertyBlock(block);
			scale.transform.position=point;scale.transform.localScale=new Vector3(1.4f,.26f,2.1f);
			// The index-2 factor spreads the five pieces at -4, -2, 0, 2 and 4 sideways; each
			// lands 8 to 16 along direction and 9 below the start.
			Vector3 spread=Vector3.Cross(Vector3.up,direction)*(index-2)*2;
			scale.transform.rotation=Quaternion.Euler(21*index,38*index,17*index);
			transient.Add(new Fx{Go=scale,Born=now,Life=1.25,Shot=true,Arc=5,A=point,B=point+direction*(8+index*2)+spread-Vector3.up*9});
		}
	}
	/// <summary>
	/// The ring lives for the given seconds, and the Warning flag makes Tick push its progress into
	/// the zone overlay.
	/// </summary>
	internal void WarnImpact(Vector3 point,float sea,float radius,double now,double seconds){
		if(CanCaptureEffects)JormungandrCoopRuntime.CaptureFx(coopChannel,nameof(WarnImpact),point,sea,radius,now,seconds);
		var ring=Ring(point,sea,radius,new Color(1,.62f,.1f));
		if(ring!=null)transient.Add(new Fx{Go=ring,Born=now,Life=seconds,Warning=true});
	}
	internal void MoveMist(Vector3 center){
		if(CanCaptureEffects)JormungandrCoopRuntime.CaptureFx(coopChannel,nameof(MoveMist),center);
		JormungandrAudio.Loop("mist_"+coopChannel,"poison_loop",center,.6f);
	}
	internal void HideMist(){
		if(CanCaptureEffects)JormungandrCoopRuntime.CaptureFx(coopChannel,nameof(HideMist));
		if(mist!=null)UnityEngine.Object.Destroy(mist);
		if(mistMaterial!=null)UnityEngine.Object.Destroy(mistMaterial);
		mist=null;mistMaterial=null;
	}
	internal void HideSkill(int slot){
		if(CanCaptureEffects)JormungandrCoopRuntime.CaptureFx(coopChannel,nameof(HideSkill),slot);
		if(skillRings[slot]!=null)UnityEngine.Object.Destroy(skillRings[slot]);
		skillRings[slot]=null;movingFronts[slot]?.Dispose();movingFronts[slot]=null;
	}
	internal void Impact(System.Numerics.Vector3 at,float sea,float radius){
		if(CanCaptureEffects)JormungandrCoopRuntime.CaptureFx(coopChannel,nameof(Impact),at,sea,radius);
		var ring=Ring(U(at),sea,radius,Color.red);
		// The birth time uses Unity time for a local instance and the combat clock for a coop
		// channel, so Tick must be driven on the matching clock for the 0.8 s life to end on time.
		if(ring!=null)transient.Add(new Fx{Go=ring,Born=string.IsNullOrEmpty(coopChannel)?Time.timeAsDouble:JormungandrCombatClock.Now,Life=.8});
	}
	internal void SurfaceSplash(Vector3 at,float sea,float radius,double now){
		if(CanCaptureEffects)JormungandrCoopRuntime.CaptureFx(coopChannel,nameof(SurfaceSplash),at,sea,radius,now);
		// Splashes wider than 25 use the heavier breach sound.
		JormungandrAudio.Play(radius>25?"water_breach":"water_splash",at,.7f,1,null,false,false);
		var ring=Ring(at,sea,radius,Color.white,false);if(ring==null)return;
		ring.name="Jorm_Body_Splash_DAMAGE_0";
		// The ring starts undecorated; Tick grows and fades it through Splash and hands the shape
		// to the radial water front once that front is Ready.
		transient.Add(new Fx{Go=ring,Born=now,Life=.85,Splash=ring.GetComponent<LineRenderer>(),A=new Vector3(at.x,sea+.4f,at.z),Radius=radius,WaterFront=new JormWaterFront(null,"Jorm radial impact surf")});
	}
	/// <summary>
	/// Estimates the roll speed from successive calls and draws foam on both flanks of six body
	/// points where the body meets the water.
	/// </summary>
	internal void MoveRollFoam(JormungandrWorldBoss boss,Transform[] bones,float roll,double rollDuration,double now){
		if(CanCaptureEffects)JormungandrCoopRuntime.CaptureFx(coopChannel,nameof(MoveRollFoam),boss,bones,roll,rollDuration,now);
		JormungandrAudio.Loop("roll_"+coopChannel,"wave_rush",boss.Point(40),.6f);
		double elapsed=now-rollSample;float delta=Mathf.DeltaAngle(previousRoll,roll);
		// A repeated or earlier timestamp returns before the sample is updated, so it cannot
		// produce a division by zero.
		if(elapsed<=0)return;
		previousRoll=roll;rollSample=now;
		// After a gap over 0.2 s the sample is refreshed but nothing is drawn, since the angle
		// change over such a gap is not a usable speed.
		if(elapsed>.2||Material==null)return;
		float speed=Mathf.Abs(delta)/(float)elapsed;
		// Speed is scaled by the roll's duration. Example: a 30° change in 0.1 s is 300°/s, and
		// with rollDuration 1.2 this gives 300·1.2/360 = 1.0, which InverseLerp maps to
		// (1.0-0.09)/(1.28-0.09) ≈ 0.76.
		float strength=Mathf.InverseLerp(.09f,1.28f,speed*(float)rollDuration/360f);
		if(strength<.025f)return;
		rollRefresh=now;
		for(int pair=0;pair<rollFoam.Length/2;pair++){
			// The pairs sample bones 11, 23, 35, 47, 59 and 71, and their neighbors up to 72, so
			// bones must hold at least 73 entries.
			int bone=11+pair*12;Vector3 point=bones[bone].position;
			Vector3 along=Vector3.ProjectOnPlane(bones[bone-1].position-bones[bone+1].position,Vector3.up).normalized;
			Vector3 side=Vector3.Cross(Vector3.up,along);
			// A body segment pointing nearly straight up gives no usable side; a failed surface
			// lookup skips the pair too.
			if(side.sqrMagnitude<.01f||!boss.Surface(bone,.995f,out var surface,out _))continue;
			float girth=Vector3.Distance(point,surface);
			for(int flank=0;flank<2;flank++){
				int slot=pair*2+flank;float sign=flank==0?-1:1;
				Vector3 at=point+side*sign*girth*.84f;float water=WaterSurface(at,boss.SeaLevel);
				// Contact is 1 when the bone is at water height and falls to 0 at max(2,
				// girth·1.3). Example: girth 5 gives 6.5, and a bone 2 above the water gives
				// 1-2/6.5 ≈ 0.69.
				float contact=Mathf.Clamp01(1-Mathf.Abs(point.y-water)/Mathf.Max(2,girth*1.3f));
				if(contact<.07f){if(rollFoam[slot]!=null)rollFoam[slot].Object.SetActive(false);continue;}
				var sheet=rollFoam[slot]??=new WaterSheet(Material,WaterMotion.RollFoam);
				sheet.Object.SetActive(true);sheet.PlaceOnSurface(at,side*sign-along*.55f,water);
				// Phases are offset per pair and flank so the sheets do not pulse together; the
				// flank whose sign matches the roll direction gets full strength, and the other
				// gets 0.66.
				sheet.Pose(Mathf.Repeat((float)(now*.88+pair*.14+flank*.23),1),contact*strength*(sign*delta>0?1:.66f));
			}
		}
	}
	/// <summary>
	/// Uses the water volume found at the point when there is one, and otherwise falls back to the
	/// given sea level.
	/// </summary>
	private static float WaterSurface(Vector3 point,float sea){
		WaterVolume volume=null;float level=Floating.GetWaterLevel(point,ref volume);
		return volume!=null?level:sea;
	}
	internal void MoveBiteBow(Vector3 muzzle,Vector3 direction,float sea,float strength,double now){
		if(CanCaptureEffects)JormungandrCoopRuntime.CaptureFx(coopChannel,nameof(MoveBiteBow),muzzle,direction,sea,strength,now);
		// Contact peaks when the muzzle is 2 above the sea and reaches 0 at 24 above or 20 below.
		// Example: depth 13 gives 1-11/22 = 0.5.
		float depth=muzzle.y-sea;float contact=Mathf.Clamp01(1-Mathf.Abs(depth-2)/22);
		if(Material==null||contact<.04f)return;
		biteBow??=new WaterSheet(Material,WaterMotion.BiteBow);
		// The bow must be refreshed every frame, because TickWater hides it 0.13 s after the last
		// call.
		biteBow.Object.SetActive(true);bowRefresh=now;biteBow.Place(muzzle,direction,sea);
		biteBow.Pose(Mathf.Repeat((float)now*.66f,1),contact*strength);
	}
	internal void MovePassingSurf(Vector3 front,Vector3 heading,float sea,float halfWidth,float progress){
		if(CanCaptureEffects)JormungandrCoopRuntime.CaptureFx(coopChannel,nameof(MovePassingSurf),front,heading,sea,halfWidth,progress);
		if(Material==null)return;
		passingSurf??=new WaterSheet(Material,WaterMotion.PassingSurf);
		// Unlike the bow, the passing surf stays visible until HidePassingSurf is called.
		passingSurf.Object.SetActive(true);passingSurf.Place(front,heading,sea);passingSurf.PosePassing(halfWidth,progress);
	}
	internal void HidePassingSurf(){
		if(CanCaptureEffects)JormungandrCoopRuntime.CaptureFx(coopChannel,nameof(HidePassingSurf));
		if(passingSurf!=null)passingSurf.Object.SetActive(false);
	}
	internal void MoveSpiralBow(Vector3 muzzle,Vector3 heading,float sea,float strength,double now){
		if(CanCaptureEffects)JormungandrCoopRuntime.CaptureFx(coopChannel,nameof(MoveSpiralBow),muzzle,heading,sea,strength,now);
		if(Material==null)return;
		spiralBow??=new WaterSheet(Material,WaterMotion.SpiralBow);
		// The pose phase cycles 1.8 times per second.
		spiralBow.Object.SetActive(true);spiralBow.Place(muzzle,heading,sea);spiralBow.Pose(Mathf.Repeat((float)now*1.8f,1),strength);
	}
	internal void HideSpiralBow(){
		if(CanCaptureEffects)JormungandrCoopRuntime.CaptureFx(coopChannel,nameof(HideSpiralBow));
		if(spiralBow!=null)spiralBow.Object.SetActive(false);
	}
	/// <summary>
	/// Spawns a one-shot sheet that TickWater animates from its start time and disposes after the
	/// motion's Duration.
	/// </summary>
	internal void BreakWater(Vector3 point,Vector3 direction,float sea,WaterMotion motion,double now){
		if(CanCaptureEffects)JormungandrCoopRuntime.CaptureFx(coopChannel,nameof(BreakWater),point,direction,sea,motion,now);
		JormungandrAudio.Play("water_breach",point,.7f,1,null,false,false);
		if(Material==null)return;
		var sheet=new WaterSheet(Material,motion){Started=now};
		sheet.Place(point,direction,sea);sheet.Pose(0,1);waterBursts.Add(sheet);
	}
	/// <summary>
	/// Builds one slam sheet for each side of the body (sign -1 and +1). Nodes sample bones 16 to
	/// 72 in steps of 2, with neighbors up to 73, and bone 44 is the anchor, so bones needs at
	/// least 74 entries.
	/// </summary>
	internal void SlamWater(JormungandrWorldBoss boss,Transform[] bones,double now){
		if(CanCaptureEffects)JormungandrCoopRuntime.CaptureFx(coopChannel,nameof(SlamWater),boss,bones,now);
		JormungandrAudio.Play("body_slam",boss.Point(40),1,1,null,false,false);
		if(Material==null)return;
		var zones=ZoneSystem.instance;Vector3 anchor=bones[44].position;
		for(int sign=-1;sign<=1;sign+=2){
			var nodes=new SlamWaveNode[29];bool any=false;
			for(int index=0;index<nodes.Length;index++){
				int bone=16+index*2;Vector3 point=bones[bone].position;
				Vector3 outward=Vector3.Cross(Vector3.up,bones[bone-1].position-bones[bone+1].position).normalized*sign;
				if(outward.sqrMagnitude<.01f||!boss.Surface(bone,.995f*sign,out var surface,out _))continue;
				// Girth is the horizontal distance from the bone to its surface point on this
				// side.
				float girth=Vector3.ProjectOnPlane(surface-point,Vector3.up).magnitude;
				// Each wave starts 1.3 beyond the flank, and contact fades when the bone is far
				// from the water there.
				Vector3 start=point+outward*(girth+1.3f);float water=WaterSurface(start,boss.SeaLevel);
				float contact=Mathf.Clamp01(1-Mathf.Abs(point.y-water)/Mathf.Max(7,girth*1.8f));
				if(contact<.06f)continue;
				// Starts on land or in shallows, where the ground is within 0.4 of the water, are
				// skipped.
				if(zones!=null&&zones.GetGroundHeight(start)>=water-.4f)continue;
				start.y=water+.25f;float reach=44;
				// Probes outward every 8 units up to 44, and the wave stops 1 short of the first
				// dry probe. Example: ground found at step 24 gives reach 23.
				if(zones!=null)for(float step=8;step<=reach;step+=8)if(zones.GetGroundHeight(start+outward*step)>=water-.4f){reach=step-1;break;}
				// Points are stored relative to the anchor because the sheet object itself is
				// placed at the anchor.
				nodes[index]=new SlamWaveNode{Point=start-anchor,Outward=outward,Reach=reach,Contact=contact};any=true;
			}
			// A side with no valid node gets no sheet; skipped nodes stay default with Contact 0,
			// which PoseSlam draws fully transparent.
			if(!any)continue;
			var sheet=new WaterSheet(Material,WaterMotion.BodySlam){Started=now,SlamNodes=nodes};
			sheet.Object.transform.position=anchor;sheet.Pose(0,1);waterBursts.Add(sheet);
		}
	}
	private void TickWater(double now){
		// Foam not refreshed by MoveRollFoam within 0.12 s is hidden.
		if(now-rollRefresh>0.12)foreach(var sheet in rollFoam)if(sheet!=null&&sheet.Object.activeSelf)sheet.Object.SetActive(false);
		if(biteBow!=null&&now-bowRefresh>0.13)biteBow.Object.SetActive(false);
		// Iterates backwards so finished bursts can be removed in place.
		for(int index=waterBursts.Count-1;index>=0;index--){
			var sheet=waterBursts[index];
			// Progress is elapsed time over the motion's Duration; Max(0) poses a burst whose
			// start is still ahead at its first frame.
			float progress=(float)((now-sheet.Started)/sheet.Duration);
			if(progress>=1){sheet.Dispose();waterBursts.RemoveAt(index);continue;}
			sheet.Pose(Mathf.Max(0,progress),1);
		}
	}
	private void ClearWater(){
		foreach(var sheet in waterBursts)sheet.Dispose();
		// The three single sheets are disposed and nulled, so the next Move call rebuilds them;
		// the refresh times are reset to "never".
		waterBursts.Clear();biteBow?.Dispose();passingSurf?.Dispose();spiralBow?.Dispose();biteBow=passingSurf=spiralBow=null;bowRefresh=-1000;
		for(int index=0;index<rollFoam.Length;index++){rollFoam[index]?.Dispose();rollFoam[index]=null;}
		rollRefresh=rollSample=-1000;
	}
	/// <summary>
	/// Blind fronts are only hidden here, and DisposeCombatAudio disposes them. Clearing
	/// hatredLines also removes every maw beam, rim and rift line because they share those slots.
	/// </summary>
	private void ClearHatredVisuals(){
		foreach(var front in blindFronts)front?.Hide();
		hatredArcFront?.Dispose();hatredArcFront=null;
		if(mawOrb!=null)UnityEngine.Object.Destroy(mawOrb); mawOrb=null;
		if(mawRift!=null)UnityEngine.Object.Destroy(mawRift); mawRift=null;
		for(int index=0;index<mawRain.Length;index++){if(mawRain[index]?.Root!=null)UnityEngine.Object.Destroy(mawRain[index].Root);mawRain[index]=null;}
		if(mawRiftMesh!=null)UnityEngine.Object.Destroy(mawRiftMesh);mawRiftMesh=null;
		if(mawNebulaMaterial!=null)UnityEngine.Object.Destroy(mawNebulaMaterial);mawNebulaMaterial=null;
		if(mawNebulaRim!=null)UnityEngine.Object.Destroy(mawNebulaRim);mawNebulaRim=null;
		if(mawNebulaTexture!=null)UnityEngine.Object.Destroy(mawNebulaTexture);mawNebulaTexture=null;
		if(mawEyeMesh!=null)UnityEngine.Object.Destroy(mawEyeMesh);mawEyeMesh=null;
		if(mawBlack!=null)UnityEngine.Object.Destroy(mawBlack);mawBlack=null;if(mawVoid!=null)UnityEngine.Object.Destroy(mawVoid);mawVoid=null;
		foreach(var line in hatredLines)if(line!=null)UnityEngine.Object.Destroy(line.gameObject);
		for(int index=0;index<hatredLines.Length;index++)hatredLines[index]=null;
		if(hatredFog!=null)UnityEngine.Object.Destroy(hatredFog);hatredFog=null;
		if(hatredFogMesh!=null)UnityEngine.Object.Destroy(hatredFogMesh);hatredFogMesh=null;
		if(hatredFogMaterial!=null)UnityEngine.Object.Destroy(hatredFogMaterial);hatredFogMaterial=null;
		if(hatredFogTexture!=null)UnityEngine.Object.Destroy(hatredFogTexture);hatredFogTexture=null;
		if(hatredGlow!=null)UnityEngine.Object.Destroy(hatredGlow.gameObject);hatredGlow=null;
	}
	/// <summary>
	/// Copies the built-in sphere mesh, then destroys the temporary sphere. It stretches the copy
	/// to 1.12, 0.85 and 1.45 and scales each vertex by a Perlin bump between 0.82 and 1.24 for a
	/// lumpy shape. The result is cached until Clear.
	/// </summary>
	private Mesh GetVenomMesh(){
		if(venomMesh!=null)return venomMesh;
		var sphere=GameObject.CreatePrimitive(PrimitiveType.Sphere);sphere.SetActive(false);
		venomMesh=UnityEngine.Object.Instantiate(sphere.GetComponent<MeshFilter>().sharedMesh);venomMesh.name="Jorm Giftklumpen";UnityEngine.Object.Destroy(sphere);
		var points=venomMesh.vertices;
		for(int index=0;index<points.Length;index++){
			var vertex=points[index];
			float bump=.82f+.42f*Mathf.PerlinNoise(vertex.x*11+7.31f,vertex.y*10+vertex.z*4.7f+4.2f);
			points[index]=new Vector3(vertex.x*1.12f,vertex.y*.85f,vertex.z*1.45f)*bump;
		}
		venomMesh.vertices=points;venomMesh.RecalculateNormals();venomMesh.RecalculateBounds();return venomMesh;
	}
	/// <summary>
	/// Returns null when no shader is found. All clots share one material, and bright ones differ
	/// only through a per-renderer property block.
	/// </summary>
	private GameObject CreateVenomClot(string name,bool bright){
		if(venomMaterial==null){
			var shader=Shader.Find("Standard")??Shader.Find("Unlit/Color");if(shader==null)return null;
			venomMaterial=new Material(shader){color=new Color(.3f,.62f,.045f)};
			if(venomMaterial.HasProperty("_Glossiness"))venomMaterial.SetFloat("_Glossiness",.62f);
			venomMaterial.EnableKeyword("_EMISSION");
			if(venomMaterial.HasProperty("_EmissionColor"))venomMaterial.SetColor("_EmissionColor",new Color(.17f,.42f,.023f));
		}
		var clot=new GameObject(name);clot.AddComponent<MeshFilter>().sharedMesh=GetVenomMesh();
		var renderer=clot.AddComponent<MeshRenderer>();renderer.sharedMaterial=venomMaterial;renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
		if(bright){var block=new MaterialPropertyBlock();block.SetColor("_Color",new Color(.43f,.75f,.07f));block.SetColor("_EmissionColor",new Color(.34f,.56f,.034f));renderer.SetPropertyBlock(block);}
		return clot;
	}
	internal void MoveVenomCharge(Vector3 muzzle,Vector3 aim,double untilFire,double now,bool fan=false){
		if(CanCaptureEffects)JormungandrCoopRuntime.CaptureFx(coopChannel,nameof(MoveVenomCharge),muzzle,aim,untilFire,now,fan);
		// Nothing is drawn outside the window from 0 to ChargeTime before firing.
		if(untilFire<0||untilFire>ChargeTime)return;
		Vector3 forward=(aim-muzzle).normalized;if(forward.sqrMagnitude<.01f)forward=Vector3.forward;
		Vector3 side=Vector3.Cross(Vector3.up,forward).normalized;
		// Example: untilFire 0.625 gives 1-0.625/1.25 = 0.5, and SmoothStep keeps 0.5.
		float charge=Mathf.SmoothStep(0,1,1-(float)untilFire/ChargeTime);
		int count=fan?venomCharge.Length:1;
		// The sound plays only when the previous call is more than 0.3 s old, so a continuous
		// charge sounds once at its start.
		if(now-chargeRefresh>.3)JormungandrAudio.Play("poison_charge",muzzle,.8f,1,null,false,false);
		chargeRefresh=now;
		for(int index=0;index<venomCharge.Length;index++){
			if(index>=count){if(venomCharge[index]!=null)venomCharge[index].gameObject.SetActive(false);continue;}
			// If no clot can be made, the method stops and leaves the later slots as they were.
			if(venomCharge[index]==null){var clot=CreateVenomClot("Jorm Giftladung im Maul",true);if(clot==null)return;venomCharge[index]=clot.transform;}
			var charged=venomCharge[index];charged.gameObject.SetActive(true);
			float spread=fan?index-2f:0;
			// Fan clots spread at -2 to 2 side units and rise more toward the outside; all clots
			// move 0.72 closer to the muzzle as the charge completes.
			Vector3 at=muzzle-forward*(1.2f-charge*.72f)+side*spread*(.84f-charge*.12f)+Vector3.up*(.45f+(fan?.15f*Mathf.Abs(spread):0));
			charged.SetPositionAndRotation(at,Quaternion.LookRotation(forward,Vector3.up));
			// The size grows with charge (2.6 for one clot, 1.17 for each fan clot) with an 8%
			// pulse at 13 rad/s.
			charged.localScale=Vector3.one*((fan?1.17f:2.6f)*charge*(.92f+.08f*Mathf.Sin((float)now*13+index)));
		}
	}
	internal void HideVenomCharge(){
		if(CanCaptureEffects)JormungandrCoopRuntime.CaptureFx(coopChannel,nameof(HideVenomCharge));
		foreach(var charged in venomCharge)if(charged!=null&&charged.gameObject.activeSelf)charged.gameObject.SetActive(false);
	}
	/// <summary>
	/// Fires a short, small venom shot with a maximum flight of 1.05 s, size 0.72 and arc 0.55.
	/// With hate set, it recolors the shot just added; the Crimson flag makes Tick call Impact at
	/// the end instead of VenomImpact.
	/// </summary>
	internal double BoatProjectile(Vector3 from,Vector3 to,double now,bool hate,bool replay=false){
		muteBoatAudio=replay;double flight;
		// finally resets the mute flag even if Projectile throws, so later shots are not left
		// silent.
		try{flight=Projectile(from,to,now,1.05f,.72f,.55f,.35f,0,float.NaN);}
		finally{muteBoatAudio=false;}
		if(hate&&transient.Count>0){
			var shot=transient[transient.Count-1];
			// The shot is identified as the last transient entry with the same birth time, which
			// Projectile has just appended.
			if(shot.Shot&&shot.Born==now&&shot.Go!=null){
				shot.Venom=false;shot.Crimson=true;
				var block=new MaterialPropertyBlock();block.SetColor("_Color",new Color(.55f,.025f,.08f));block.SetColor("_EmissionColor",new Color(.42f,.005f,.02f));
				shot.Go.GetComponent<MeshRenderer>()?.SetPropertyBlock(block);
				var trail=shot.Go.GetComponent<TrailRenderer>();
				if(trail!=null){trail.startColor=new Color(1,.12f,.16f,.8f);trail.endColor=new Color(.3f,.015f,.05f,0);}
			}
		}
		return flight;
	}
	internal double Projectile(Vector3 from,Vector3 to,double now,float maxFlight=8,float size=2,float arc=4,float minFlight=.35f,float fanOffset=0,float sea=float.NaN){
		if(!muteBoatAudio){
			if(coopChannel.Length==0)JormungandrAudio.PlayerSound("poison_spit",from,1,1);
			else JormungandrAudio.Emit("poison_spit",from,1,1);
		}
		// The flight time is distance/65 clamped to the given bounds. Example: 130 units gives 2 s
		// within the defaults of 0.35 to 8.
		double flight=Mathf.Clamp(Vector3.Distance(from,to)/65f,minFlight,maxFlight);
		// Firing removes any charge clots still shown at the muzzle.
		HideVenomCharge();
		// The flight time is still returned when no clot can be created, so game timing does not
		// depend on the visual.
		var clot=CreateVenomClot("Jorm Giftgeschoss",false);if(clot==null)return flight;
		// fanOffset moves only the start sideways; every shot still ends at the target.
		Vector3 side=Vector3.Cross(Vector3.up,(to-from).normalized).normalized;Vector3 start=from+side*fanOffset;
		clot.transform.position=start;clot.transform.localScale=Vector3.one*size;
		if(Material!=null){
			var trail=clot.AddComponent<TrailRenderer>();trail.sharedMaterial=Material;trail.time=.26f;trail.minVertexDistance=.22f;trail.startWidth=size*.46f;trail.endWidth=0;
			trail.startColor=new Color(.55f,.88f,.16f,.58f);trail.endColor=new Color(.13f,.37f,.04f,0);trail.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
		}
		// Sea is carried to the impact; NaN makes VenomImpact drop the spray 0.6 below the point
		// instead of snapping it to the water.
		transient.Add(new Fx{Go=clot,Born=now,Life=flight,A=start,B=to,Shot=true,Arc=arc,Venom=true,Radius=size,Sea=sea});
		return flight;
	}
	internal void VenomImpact(Vector3 point,float sea,float size,double now){
		if(CanCaptureEffects)JormungandrCoopRuntime.CaptureFx(coopChannel,nameof(VenomImpact),point,sea,size,now);
		if(Material==null)return;
		if(coopChannel.Length==0)JormungandrAudio.PlayerSound("poison_impact",point,1,1);
		else JormungandrAudio.Play("poison_impact",point,1,1,null,false,false);
		// Impacts within 3.5 of the sea are placed 0.3 above it so the spray lies on the surface.
		if(!float.IsNaN(sea)&&Mathf.Abs(point.y-sea)<3.5f)point.y=sea+.3f;else point.y-=.6f;
		var root=new GameObject("Jorm flacher Giftspritzer");var spray=new LineRenderer[11];
		for(int index=0;index<spray.Length;index++){
			var holder=new GameObject("Giftspritzer");holder.transform.SetParent(root.transform,false);
			var line=holder.AddComponent<LineRenderer>();line.sharedMaterial=Material;line.positionCount=3;line.startWidth=.19f*size;line.endWidth=0;spray[index]=line;
		}
		// Eleven three-point lines are posed over 0.61 s by PoseVenomImpact.
		transient.Add(new Fx{Go=root,Born=now,Life=.61f,A=point,Radius=size,VenomSpray=spray});
	}
	private static void PoseVenomImpact(Fx effect,float age){
		for(int index=0;index<effect.VenomSpray.Length;index++){
			// Golden-angle steps spread the 11 droplets evenly around the point; reach grows with
			// the square root of age. Example: Radius 2, index 3 and age 0.25 give
			// 2·(1.4+1.47)·0.5 ≈ 2.87.
			float angle=index*2.39996f,reach=effect.Radius*(1.4f+index%5*.49f)*Mathf.Sqrt(age);
			Vector3 outward=new Vector3(Mathf.Cos(angle),0,Mathf.Sin(angle));
			// The lift rises and falls once over the life, peaking at age 0.5.
			float lift=Mathf.Sin(Mathf.PI*age)*effect.Radius*(.33f+index%3*.28f);
			var line=effect.VenomSpray[index];
			line.startColor=new Color(.4f,.73f,.13f,(1-age)*.77f);line.endColor=new Color(.62f,.88f,.23f,(1-age)*.34f);
			line.SetPosition(0,effect.A+outward*(reach*.46f));line.SetPosition(1,effect.A+outward*(reach*.75f)+Vector3.up*lift);line.SetPosition(2,effect.A+outward*reach+Vector3.up*(lift*.25f));
		}
	}
	internal void Tick(double now){
		// Water and maw visuals advance before the transients, and charge clots vanish if
		// MoveVenomCharge has not run for 0.16 s.
		TickWater(now);TickMawVisuals(now);
		if(now-chargeRefresh>.16)HideVenomCharge();
		for(int index=transient.Count-1;index>=0;index--){
			var fx=transient[index];
			float progress=Mathf.Clamp01((float)((now-fx.Born)/fx.Life));
			// A transient whose object was destroyed elsewhere is dropped, but only one whose life
			// really ended spawns its follow-up impact.
			if(progress>=1||fx.Go==null){
				if(fx.Go!=null)UnityEngine.Object.Destroy(fx.Go);
				fx.WaterFront?.Dispose();transient.RemoveAt(index);
				// The follow-up effects are appended past the current index, so this backwards
				// pass does not visit them.
				if(progress>=1&&fx.Venom)VenomImpact(fx.B,fx.Sea,fx.Radius,now);
				// Crimson shots end in a 0.8 red ring at the landing point, with that point's
				// height used as sea.
				if(progress>=1&&fx.Crimson)Impact(new System.Numerics.Vector3(fx.B.x,fx.B.y,fx.B.z),fx.B.y,.8f);
				continue;
			}
			if(fx.Warning)fx.Go.GetComponent<JormZoneVisual>()?.SetProgress(progress);
			if(fx.VenomSpray!=null)PoseVenomImpact(fx,progress);
			if(fx.Splash!=null){
				// The splash radius grows from 0.32 to 1.5 times its radius and rises up to 3
				// units at mid-life.
				float reach=fx.Radius*Mathf.Lerp(.32f,1.5f,progress);Vector3 center=fx.A+Vector3.up*(3*Mathf.Sin(Mathf.PI*progress));
				if(fx.WaterFront!=null&&fx.WaterFront.Ready){
					fx.WaterFront.Draw(fx.A,Vector3.forward,reach,Mathf.Clamp(fx.Radius*.14f,1.3f,7)*Mathf.Sin(Mathf.PI*progress),1-progress,now,true,360,false,true);
					// Once the front is drawn, the ring line is hidden, but it is still recolored
					// and reshaped below.
					fx.Splash.enabled=false;
				}
				fx.Splash.startColor=fx.Splash.endColor=new Color(.85f,.96f,1,1-progress);
				fx.Splash.widthMultiplier=Mathf.Lerp(2.5f,.5f,progress);
				for(int step=0;step<=80;step++){float angle=step*Mathf.PI*2/80;fx.Splash.SetPosition(step,center+new Vector3(Mathf.Cos(angle),0,Mathf.Sin(angle))*reach);}
			}
			if(fx.Shot){
				// The shot follows a straight lerp plus a sine hump. Example: Arc 4 at progress
				// 0.5 lifts it 4 units.
				fx.Go.transform.position=Vector3.Lerp(fx.A,fx.B,progress)+Vector3.up*(fx.Arc*Mathf.Sin(Mathf.PI*progress));
				if(fx.Venom){
					// The heading is the path's derivative, so venom clots point along the curve;
					// they also spin 480° about their own axis over the flight.
					Vector3 heading=fx.B-fx.A+Vector3.up*(Mathf.PI*fx.Arc*Mathf.Cos(Mathf.PI*progress));
					if(heading.sqrMagnitude>.001f)fx.Go.transform.rotation=Quaternion.LookRotation(heading,Vector3.up)*Quaternion.AngleAxis(480*progress,Vector3.forward);
				}
			}
		}
	}
	internal AudioSource PlayCombatCue(JormCombatCue cue,Vector3 point,Transform follow=null){
		if(CanCaptureEffects)JormungandrCoopRuntime.CaptureFx(coopChannel,nameof(PlayCombatCue),cue,point,follow);
		// When the audio system is ready, cues map to named sounds, and any cue not listed plays
		// "boarding"; otherwise a synthesized clip is played on a temporary source.
		if(JormungandrAudio.Ready){
			string sound=cue switch{
				JormCombatCue.BreakerSplash=>"water_breach",
				JormCombatCue.BreakerRumble=>"body_tension",
				JormCombatCue.TailCrack=>"tail_crack",
				JormCombatCue.TailWindup=>"tail_windup",
				JormCombatCue.BiteSnap=>"bite_snap",
				JormCombatCue.BiteInhale=>"bite_inhale",
				_=>"boarding"};
			return JormungandrAudio.Play(sound,point,1,1,follow,false,false);
		}
		// A missing volume setting counts as 0.65; a volume of 0 or less plays nothing and returns
		// null.
		if(Mathf.Clamp01(Plugin.CombatCueVolume?.Value??.65f)<=0)return null;
		if(!combatClips.TryGetValue(cue,out var clip)){clip=MakeCombatClip(cue);combatClips.Add(cue,clip);}
		combatSources.RemoveAll(source=>source==null);
		var holder=new GameObject("Jorm_Cue_"+cue);
		// The holder is parented to follow first, so the world position set next is kept while it
		// follows.
		if(follow!=null)holder.transform.SetParent(follow,false);
		holder.transform.position=point;
		var audio=holder.AddComponent<AudioSource>();audio.playOnAwake=false;audio.clip=clip;
		JormungandrAudio.TrackLegacy(audio,1,false,true);
		audio.spatialBlend=1;audio.dopplerLevel=0;audio.rolloffMode=AudioRolloffMode.Linear;
		// The rumble starts fading later (27) than other cues (14); breaker cues carry to 235 and
		// the rest to 145.
		audio.minDistance=cue==JormCombatCue.BreakerRumble?27:14;
		audio.maxDistance=cue==JormCombatCue.BreakerRumble||cue==JormCombatCue.BreakerSplash?235:145;
		audio.Play();combatSources.Add(audio);
		// The holder removes itself 0.25 s after the clip ends.
		UnityEngine.Object.Destroy(holder,clip.length+.25f);
		JormungandrDiagnostics.Event("COMBAT_CUE","cue="+cue+" point="+point);
		return audio;
	}
	/// <summary>
	/// Synthesizes a mono 22050 Hz clip. The seed depends only on the cue, so each cue always gives
	/// the same noise. Example: TailCrack lasts 0.46 s, which is 10143 samples.
	/// </summary>
	private static AudioClip MakeCombatClip(JormCombatCue cue){
		float length=cue switch{
			JormCombatCue.BreakerRumble=>4.35f,
			JormCombatCue.BreakerSplash=>1.4f,
			JormCombatCue.BiteInhale=>1.85f,
			JormCombatCue.Boarding=>.82f,
			JormCombatCue.TailWindup=>1.18f,
			_=>.46f};
		int samples=Mathf.RoundToInt(length*22050);var data=new float[samples];
		var random=new System.Random(7840+(int)cue*19);float fast=0,slow=0;
		for(int index=0;index<samples;index++){
			float time=index/22050f,phase=time/length;
			float noise=(float)(random.NextDouble()*2-1);
			// fast and slow are one-pole low-pass filters of the white noise, with fast tracking
			// it more closely; noise-fast leaves the high-frequency part.
			fast+=.14f*(noise-fast);slow+=.021f*(noise-slow);
			// An 18 ms fade-in and an 85 ms fade-out avoid clicks at the clip edges.
			float envelope=Mathf.Clamp01(time/.018f)*Mathf.Clamp01((length-time)/.085f);
			float sample;
			switch(cue){
				case JormCombatCue.BiteInhale:
					sample=(fast*1.22f+slow*.42f+Oscillate(time,98)*.115f)*Mathf.Sin(Mathf.PI*phase)*(.52f+phase*.35f);break;
				case JormCombatCue.BiteSnap:
					sample=((noise-fast)*.54f+Oscillate(time,79)*.28f+fast*.37f)*Mathf.Exp(-13*time);break;
				case JormCombatCue.TailWindup:
					float pulse=.52f+.48f*Mathf.Pow(Mathf.Abs(Oscillate(time,2.8f)),4);
					sample=(Oscillate(time,64-13*phase)*.26f+slow*.65f+fast*.26f)*pulse*Mathf.Sin(Mathf.PI*phase);break;
				case JormCombatCue.TailCrack:
					sample=((noise-fast)*.7f+Oscillate(time,109)*.25f)*Mathf.Exp(-12*time)+slow*.55f*Mathf.Exp(-5*time);break;
				case JormCombatCue.BreakerRumble:
					sample=(Oscillate(time,47+11*phase)*.25f+Oscillate(time,72)*.13f+slow*1.05f+fast*.36f)*Mathf.Pow(phase,.64f);break;
				case JormCombatCue.BreakerSplash:
					sample=(Oscillate(time,55)*.44f+fast*.97f+noise*.16f)*Mathf.Exp(-2.8f*time);break;
				default:
					sample=(Oscillate(time,185)*.13f+Oscillate(time,262)*.075f+fast*.13f)*Mathf.Sin(Mathf.PI*phase);break;
			}
			// Samples are limited to ±0.92 after the envelope.
			data[index]=Mathf.Clamp(sample*envelope,-.92f,.92f);
		}
		var clip=AudioClip.Create("Jorm_"+cue,samples,1,22050,false);clip.SetData(data,0);return clip;
	}
	/// <summary>
	/// Sine wave at the given frequency in Hz for a time in seconds.
	/// </summary>
	private static float Oscillate(float time,float frequency)=>Mathf.Sin(Mathf.PI*2*time*frequency);
	/// <summary>
	/// Full teardown: Clear first, then channel removal, then blind fronts, which Clear only hides,
	/// and finally the cached clips.
	/// </summary>
	internal void DisposeCombatAudio(){
		Clear();
		JormungandrCoopRuntime.UnregisterEffectChannel(coopChannel,this);
		for(int index=0;index<blindFronts.Length;index++){blindFronts[index]?.Dispose();blindFronts[index]=null;}
		ClearHatredVisuals();StopCombatAudio();
		foreach(var clip in combatClips.Values)UnityEngine.Object.Destroy(clip);
		combatClips.Clear();
	}
	private void StopCombatAudio(){
		foreach(var source in combatSources)if(source!=null)UnityEngine.Object.Destroy(source.gameObject);
		combatSources.Clear();
	}
	internal void Clear(){
		if(CanCaptureEffects)JormungandrCoopRuntime.CaptureFx(coopChannel,nameof(Clear));
		// Each hide helper may record its own capture as well; derived materials made from
		// Material are destroyed in ClearHatredVisuals before the base material is destroyed
		// below.
		ClearHatredVisuals();StopCombatAudio();ClearWater();HideFinale();HideMist();HideRiderLane();
		for(int index=0;index<skillRings.Length;index++)HideSkill(index);
		foreach(var fx in transient){if(fx.Go!=null)UnityEngine.Object.Destroy(fx.Go);fx.WaterFront?.Dispose();}
		transient.Clear();
		for(int index=0;index<venomCharge.Length;index++){if(venomCharge[index]!=null)UnityEngine.Object.Destroy(venomCharge[index].gameObject);venomCharge[index]=null;}
		chargeRefresh=-1000;
		if(venomMesh!=null)UnityEngine.Object.Destroy(venomMesh);
		if(venomMaterial!=null)UnityEngine.Object.Destroy(venomMaterial);
		// Destroying the shared material is fine for later use, because the Material getter builds
		// a new one on next access.
		if(material!=null)UnityEngine.Object.Destroy(material);
		venomMesh=null;venomMaterial=material=null;
	}
	/// <summary>
	/// Converts the plan's System.Numerics vectors to Unity vectors.
	/// </summary>
	private static Vector3 U(System.Numerics.Vector3 v)=>new Vector3(v.X,v.Y,v.Z);
	internal void MoveBlindWave(int slot,Vector3 center,Vector3 direction,float width,float strength){
		if(CanCaptureEffects)JormungandrCoopRuntime.CaptureFx(coopChannel,nameof(MoveBlindWave),slot,center,direction,width,strength);
		// Only slots 0 to 3 exist; other values are ignored.
		if(slot<0||slot>=blindFronts.Length)return;
		blindFronts[slot]??=new JormWaterFront(null,"Jorm Blinde Wut Brandungsfront");
		blindFronts[slot].Draw(center,direction,width,4.5f,strength,Time.time,false,360,true,false);
	}
	internal void HideBlindWave(int slot){
		if(CanCaptureEffects)JormungandrCoopRuntime.CaptureFx(coopChannel,nameof(HideBlindWave),slot);
		if(slot>=0&&slot<blindFronts.Length)blindFronts[slot]?.Hide();
	}
	/// <summary>
	/// Creates a slot's line on first use and restyles it on every call. The end is 60% of the
	/// start width, with red at 65% and alpha at 60% of the start color. Returns null for slots
	/// outside 0 to 39 or when no material exists.
	/// </summary>
	private LineRenderer HatredLine(int slot,float width,Color color){
		if(slot<0||slot>=hatredLines.Length||Material==null)return null;
		var line=hatredLines[slot];
		if(line==null){line=new GameObject("Jorm_Hassader_"+slot).AddComponent<LineRenderer>();line.sharedMaterial=Material;line.useWorldSpace=true;hatredLines[slot]=line;}
		line.startWidth=width;line.endWidth=width*.6f;line.startColor=color;line.endColor=new Color(color.r*.65f,color.g,color.b,color.a*.6f);
		return line;
	}
	internal void MoveHatredBeam(int slot,Vector3 from,Vector3 to,float width,Color color){
		if(CanCaptureEffects)JormungandrCoopRuntime.CaptureFx(coopChannel,nameof(MoveHatredBeam),slot,from,to,width,color);
		var line=HatredLine(slot,width,color);if(line==null)return;
		// Slot 17 with a red-dominant color is handed to the energy beam visual (1.95 times width
		// when width is over 1, otherwise 1.15), and the line is hidden if that succeeds.
		if(slot==17&&color.r>color.g&&JormEnergyBeamVisual.Set(line.gameObject,from,to,width*(width>1?1.95f:1.15f),color.a,width<1)){line.enabled=false;return;}
		line.GetComponent<JormEnergyBeamVisual>()?.Hide();
		line.enabled=true;line.positionCount=9;
		// The fallback beam has 9 points that bow upward by 0.7 times width at the midpoint.
		for(int step=0;step<9;step++){float p=step/8f;line.SetPosition(step,Vector3.Lerp(from,to,p)+Vector3.up*Mathf.Sin(p*Mathf.PI)*width*.7f);}
	}
	internal void MoveHatredWave(int slot,Vector3 center,Vector3 direction,float radius,Color color){
		if(CanCaptureEffects)JormungandrCoopRuntime.CaptureFx(coopChannel,nameof(MoveHatredWave),slot,center,direction,radius,color);
		var line=HatredLine(slot,2.2f,color);if(line==null)return;
		line.positionCount=41;
		// A zero direction means a full 360° ring; any other direction gives a 170° arc centered
		// on it, in 4.25° steps across 41 points.
		bool full=direction.sqrMagnitude<.01f;if(full)direction=Vector3.forward;
		float span=full?360:170;
		// Dark, low-green colors also raise the sweeping water wall and hide the line once the
		// wall is Ready.
		if(color.g<.2f){
			hatredArcFront??=new JormWaterFront(null,"Jorm hatred sweeping water wall");
			hatredArcFront.Draw(center,direction,radius,5.6f,1,Time.time,true,span,true,false);
			line.enabled=!hatredArcFront.Ready;
		}
		else{hatredArcFront?.Hide();line.enabled=true;}
		for(int step=0;step<41;step++)line.SetPosition(step,center+Quaternion.AngleAxis(-span*.5f+step*span/40f,Vector3.up)*direction*radius);
	}
	/// <summary>
	/// Draws six 28-point veins on slots 0 to 5 along the body between first and last, then places
	/// one red light above the middle.
	/// </summary>
	internal void MoveHatredVeins(JormungandrWorldBoss boss,float first,float last,float intensity,double now){
		if(CanCaptureEffects)JormungandrCoopRuntime.CaptureFx(coopChannel,nameof(MoveHatredVeins),boss,first,last,intensity,now);
		if(boss==null)return;
		for(int vein=0;vein<6;vein++){
			var line=HatredLine(vein,.6f+intensity*.6f,new Color(.85f,.025f,.16f,.35f+.6f*intensity));if(line==null)continue;
			line.positionCount=28;
			for(int step=0;step<28;step++){
				float along=Mathf.Lerp(first,last,step/27f);
				// Three veins per side sit at ±0.24, ±0.48 and ±0.72 across, with a small sine
				// wobble. Example: vein 4 gives +0.48.
				float across=(vein<3?-1:1)*(.24f+.24f*(vein%3))+Mathf.Sin(step*1.7f+vein)*.1f;
				boss.Surface(along,across,out var point,out _);line.SetPosition(step,point+Vector3.up*.65f);
			}
		}
		if(hatredGlow==null){hatredGlow=new GameObject("Jorm_Hassglut").AddComponent<Light>();hatredGlow.color=new Color(1,.015f,.1f);hatredGlow.range=45;hatredGlow.shadows=LightShadows.None;}
		// The light sits 12 above the bone halfway between first and last; its intensity runs from
		// 0.4 to 2.4 with intensity.
		hatredGlow.transform.position=boss.Point((int)((first+last)/2))+Vector3.up*12;hatredGlow.intensity=.4f+2*intensity;
	}
	/// <summary>
	/// Keeps a 128-quad fog mesh over a sea disk, made on first call, and moves its billboards
	/// every call. Alpha follows intensity, and a zone overlay and audio loop come with it.
	/// </summary>
	internal void MoveHatredSea(Vector3 center,float radius,float intensity,double now){
		if(CanCaptureEffects)JormungandrCoopRuntime.CaptureFx(coopChannel,nameof(MoveHatredSea),center,radius,intensity,now);
		if(Material==null)return;
		if(hatredFog==null){
			hatredFog=new GameObject("Jorm_Meeresgift_20s");hatredFogMesh=new Mesh{name="Hass_Giftnebel"};hatredFogMesh.MarkDynamic();
			hatredFog.AddComponent<MeshFilter>().sharedMesh=hatredFogMesh;
			hatredFogMaterial=new Material(Material);hatredFogTexture=new Texture2D(48,48,TextureFormat.RGBA32,false);
			var pixels=new Color[48*48];
			for(int y=0;y<48;y++)for(int x=0;x<48;x++){
				// Alpha falls from the texture center to 0 at the inscribed circle, so corners are
				// fully clear; Perlin noise breaks up the edge.
				float distance=new Vector2((x-23.5f)/23.5f,(y-23.5f)/23.5f).magnitude;
				float noise=Mathf.PerlinNoise(x*.16f+13,y*.16f+8);
				pixels[y*48+x]=new Color(1,1,1,Mathf.Pow(Mathf.Clamp01(1-distance),1.5f)*(.38f+.62f*noise));
			}
			hatredFogTexture.SetPixels(pixels);hatredFogTexture.Apply();hatredFogMaterial.mainTexture=hatredFogTexture;
			hatredFog.AddComponent<MeshRenderer>().sharedMaterial=hatredFogMaterial;
			var uv=new Vector2[512];var triangles=new int[768];
			for(int quad=0;quad<128;quad++){
				int v=quad*4;uv[v]=new Vector2(0,0);uv[v+1]=new Vector2(1,0);uv[v+2]=new Vector2(1,1);uv[v+3]=new Vector2(0,1);
				// Each quad is two triangles, giving 128·6 = 768 indices.
				int t=quad*6;triangles[t]=v;triangles[t+1]=v+1;triangles[t+2]=v+2;triangles[t+3]=v;triangles[t+4]=v+2;triangles[t+5]=v+3;
			}
			hatredFogMesh.vertices=hatredFogVertices;hatredFogMesh.uv=uv;hatredFogMesh.triangles=triangles;
		}
		Vector3 cameraRight=Camera.main!=null?Camera.main.transform.right:Vector3.right;
		for(int index=0;index<128;index++){
			// Golden-angle angles with square-root distances fill the disk of 0.84·radius evenly;
			// heights step through 3, 5, 7 and 9.
			float angle=index*2.399963f,distance=radius*.84f*Mathf.Sqrt((index+.5f)/128);
			Vector3 point=center+new Vector3(Mathf.Cos(angle)*distance,3+index%4*2,Mathf.Sin(angle)*distance);
			// Slow sine drift of up to 8 units sideways and 1.5 vertically keeps the fog moving.
			point+=new Vector3(Mathf.Sin((float)now*.08f+index)*8,Mathf.Sin((float)now*.15f+index)*1.5f,Mathf.Cos((float)now*.07f+index)*8);
			// Quads are spread along the camera's right vector, so they face the viewer
			// horizontally; the half-width is the smaller of 0.12·radius and 55 to 95.
			Vector3 width=cameraRight*Mathf.Min(radius*.12f,55+index%5*10),height=Vector3.up*(5+index%6);
			int v=index*4;
			hatredFogVertices[v]=point-width-height;hatredFogVertices[v+1]=point+width-height;hatredFogVertices[v+2]=point+width+height;hatredFogVertices[v+3]=point-width+height;
		}
		hatredFogMesh.vertices=hatredFogVertices;hatredFogMesh.RecalculateBounds();
		hatredFogMaterial.color=new Color(.17f,.36f,.025f,.85f*Mathf.Clamp01(intensity));
		JormZoneVisual.Set(hatredFog,center+Vector3.up*.25f,radius,new Color(.31f,.68f,.055f,.65f*Mathf.Clamp01(intensity)),true);
		JormungandrAudio.Loop("hatred_sea_"+coopChannel,"poison_loop",center,.8f);
	}
	internal double HatredProjectile(Vector3 from,Vector3 to,double now,float flight,bool shard){
		if(CanCaptureEffects)JormungandrCoopRuntime.CaptureFx(coopChannel,nameof(HatredProjectile),from,to,now,flight,shard);
		// flight is passed as both minimum and maximum, so the returned duration equals flight
		// whatever the distance. Shards are size 0.8 with no arc; other shots use size 2 and arc
		// 4.
		double duration=Projectile(from,to,now,flight,shard?.8f:2,shard?0:4,flight,0,float.NaN);
		if(shard&&transient.Count>0){
			var shot=transient[transient.Count-1];
			if(shot.Shot&&shot.Go!=null){
				shot.Venom=false;shot.Crimson=true;
				// Shards are stretched along their travel direction and turned crimson; Crimson
				// makes Tick end them with a red Impact ring.
				shot.Go.transform.localScale=new Vector3(.65f,.65f,3);
				shot.Go.transform.rotation=Quaternion.LookRotation((to-from).normalized,Vector3.up);
				var block=new MaterialPropertyBlock();block.SetColor("_Color",new Color(.65f,.025f,.1f));
				shot.Go.GetComponent<MeshRenderer>()?.SetPropertyBlock(block);
				var trail=shot.Go.GetComponent<TrailRenderer>();
				if(trail!=null){trail.startColor=new Color(1,.05f,.12f,.8f);trail.endColor=new Color(.2f,0,.03f,0);}
			}
		}
		return duration;
	}
	internal void HatredCue(int skill){
		if(CanCaptureEffects)JormungandrCoopRuntime.CaptureFx(coopChannel,nameof(HatredCue),skill);
		// -1 shows a fixed localized message; valid skill indices show the skill's name, and any
		// other value shows nothing.
		if(skill==-1)Player.m_localPlayer?.Message(MessageHud.MessageType.Center,JormungandrLocalization.L("Abtauchen"),0,null,false);
		if(skill>=0&&skill<System.Enum.GetValues(typeof(JormHateSkill)).Length)Player.m_localPlayer?.Message(MessageHud.MessageType.Center,JormungandrLocalization.L(JormHatredRules.Name((JormHateSkill)skill)),0,null,false);
	}
	private LineRenderer MawBeamLine(int slot,float width,Color color){
		var line=hatredLines[slot];
		// The beam width curve is set only when this method creates the line; each call then
		// scales the line through widthMultiplier.
		if(line==null){line=HatredLine(slot,1,color);if(line==null)return null;line.widthCurve=mawBeamProfile;}
		line.widthMultiplier=width;line.startColor=color;line.endColor=new Color(color.r,color.g,color.b,color.a*.65f);
		return line;
	}
	internal enum WaterMotion{BiteBow,BiteImpact,BreakerExit,BreakerEntry,TailHammer,TailSweep,RollFoam,BodySlam,PassingSurf,SpiralBow,SpiralImpact,PincerJet,PincerSweep,SideWhipShort,FinWhipBroad}
	/// <summary>
	/// A timed effect handled by Tick; its flags select movement along A to B (Shot), venom
	/// follow-ups, warning progress, splash drawing or spray posing.
	/// </summary>
	private sealed class Fx{
		internal GameObject Go;
		internal double Born,Life;
		internal Vector3 A,B;
		internal bool Shot;
		internal LineRenderer Splash;
		internal float Radius,Arc,Sea;
		internal bool Venom;internal bool Crimson,Warning;
		internal LineRenderer[] VenomSpray;
		internal JormWaterFront WaterFront;
	}
	/// <summary>
	/// A dynamic mesh of quads: 3 bands of crest quads, one per segment, followed by sprayCount
	/// spray quads, with 4 vertices and 12 indices per quad. Example: the default style has
	/// (36·3+29)·4 = 548 vertices.
	/// </summary>
	private sealed class WaterSheet{
		internal GameObject Object;
		private Mesh mesh;
		private readonly int segments,sprayCount;
		private readonly Vector3[] vertices;
		private readonly Color[] colors;
		private Vector3 direction=Vector3.forward;
		private readonly WaterMotion motion;
		internal double Started;
		internal SlamWaveNode[] SlamNodes;
		/// <summary>
		/// Lifetime in seconds for one-shot motions; every motion not named here lasts 1.85 s.
		/// </summary>
		internal float Duration=>motion==WaterMotion.BreakerEntry?3.4f:motion==WaterMotion.BodySlam?2.8f:motion==WaterMotion.BreakerExit?2.65f:motion==WaterMotion.SpiralImpact?1.05f:motion==WaterMotion.PincerJet?1.35f:motion is WaterMotion.TailSweep or WaterMotion.PincerSweep?1.45f:1.85f;
		internal WaterSheet(Material material,WaterMotion style){
			motion=style;segments=style==WaterMotion.BodySlam?SlamSegments:style==WaterMotion.RollFoam?12:36;sprayCount=style==WaterMotion.BodySlam?56:style==WaterMotion.RollFoam?9:29;vertices=new Vector3[(segments*3+sprayCount)*4];colors=new Color[vertices.Length];
			string name=style==WaterMotion.PincerSweep?"Jorm Kombi Schwanzgischt":style==WaterMotion.PincerJet?"Jorm Kombi Kopffontäne":style==WaterMotion.SpiralImpact?"Jorm Spiralbiss Aufprall":style==WaterMotion.SpiralBow?"Jorm Spiralbiss Bugwelle":style==WaterMotion.PassingSurf?"Jorm Vorbeilaufende Schaumfront":style==WaterMotion.BodySlam?"Jorm Bodyslam Flankenwelle":style==WaterMotion.BreakerEntry?"Jorm Weltenbrecher Schaumfront":style==WaterMotion.BreakerExit?"Jorm Weltenbrecher Ausbruchsfontäne":style==WaterMotion.BiteBow?"Jorm Bisssturz Bugwelle":style==WaterMotion.RollFoam?"Jorm Fassrolle Flankenschaum":style==WaterMotion.TailSweep?"Jorm Schwanzhieb Gischt":style==WaterMotion.TailHammer?"Jorm Schwanzhammer Gischt":"Jorm Bisssturz Aufprallwelle";
			Object=new GameObject(name);mesh=new Mesh{name=name};mesh.MarkDynamic();var uv=new Vector2[vertices.Length];var triangles=new int[vertices.Length/4*12];
			// Each quad gets both windings, so it is visible from either side; all UVs point at
			// the texture center.
			for(int index=0;index<vertices.Length;index+=4){uv[index]=uv[index+1]=uv[index+2]=uv[index+3]=Vector2.one*.5f;int k=index/4*12;triangles[k]=index;triangles[k+1]=index+2;triangles[k+2]=index+1;triangles[k+3]=index+1;triangles[k+4]=index+2;triangles[k+5]=index+3;triangles[k+6]=index;triangles[k+7]=index+1;triangles[k+8]=index+2;triangles[k+9]=index+1;triangles[k+10]=index+3;triangles[k+11]=index+2;
			}
			mesh.vertices=vertices;mesh.colors=colors;mesh.uv=uv;mesh.SetTriangles(triangles,0);Object.AddComponent<MeshFilter>().sharedMesh=mesh;var renderer=Object.AddComponent<MeshRenderer>();renderer.sharedMaterial=material;renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;renderer.receiveShadows=false;
		}
		internal void Place(Vector3 point,Vector3 heading,float sea){PlaceOnSurface(point,heading,JormungandrDiveEffects.WaterSurface(point,sea));}
		/// <summary>
		/// A near-vertical heading keeps the previous direction; the sheet sits 0.35 above the
		/// water surface.
		/// </summary>
		internal void PlaceOnSurface(Vector3 point,Vector3 heading,float surface){Vector3 flat=Vector3.ProjectOnPlane(heading,Vector3.up).normalized;if(flat.sqrMagnitude>.01f)direction=flat;Object.transform.position=new Vector3(point.x,surface+.35f,point.z);}
		/// <summary>
		/// The lower two corners take the base color and the upper two the rim color.
		/// </summary>
		private void Quad(int slot,Vector3 a,Vector3 b,Vector3 c,Vector3 d,Color baseColor,Color rim){
			int i=slot*4;vertices[i]=a;vertices[i+1]=b;vertices[i+2]=c;vertices[i+3]=d;colors[i]=colors[i+1]=baseColor;colors[i+2]=colors[i+3]=rim;
		}
		/// <summary>
		/// For bow and roll, t is a looping phase and strength stays constant; for one-shot
		/// motions, t is progress from 0 to 1 and the sheet fades out with SmoothStep.
		/// </summary>
		internal void Pose(float t,float strength){
			if(SlamNodes!=null){PoseSlam(t);return;}
			bool spiral=motion==WaterMotion.SpiralBow,spiralImpact=motion==WaterMotion.SpiralImpact,pincer=motion==WaterMotion.PincerJet,pincerTail=motion==WaterMotion.PincerSweep,
				bow=motion==WaterMotion.BiteBow||spiral,breakerExit=motion==WaterMotion.BreakerExit,breakerEntry=motion==WaterMotion.BreakerEntry,roll=motion==WaterMotion.RollFoam,
				hammer=motion==WaterMotion.TailHammer,sweep=motion==WaterMotion.TailSweep||pincerTail;float active=bow||roll?strength:strength*(1-Mathf.SmoothStep(0,1,t));
			Vector3 right=Vector3.Cross(Vector3.up,direction);
			Vector3 Radial(float by,float radius,int band,float age){
				float limit=pincerTail?1.16f:sweep?.85f:hammer?1.54f:roll?1.37f:1.3f;
				// Fan-shaped motions map by to an angle between -limit and +limit around
				// direction; others go all the way round. Example: limit 1.3 rad covers about
				// ±74°.
				float angle=bow||hammer||sweep||roll||spiralImpact?Mathf.Lerp(-limit,limit,by):by*Mathf.PI*2;
				float offset=Mathf.Sin(angle*7-age*4.8f+band)*.064f;
				return(direction*Mathf.Cos(angle)+right*Mathf.Sin(angle))*(radius*(1+offset));
			}
			// The base radius in world units reached at progress 1, set per motion.
			float radius=breakerEntry?82:breakerExit?49:pincerTail?15:sweep?47:hammer?34:roll?12:pincer?7:spiralImpact?15:39;
			float spiralScale=spiral?.57f:1,run=bow||roll?1:Mathf.Sin(Mathf.PI*Mathf.Clamp01(t*1.23f));
			for(int band=0;band<3;band++){
				// One-shot bands start 0.096 apart in t, and roll bands are offset by a third of
				// the loop.
				float progress=roll?Mathf.Repeat(t+band/3f,1):bow?t:Mathf.Clamp01(t-band*.096f);
				float age=roll?Mathf.Sin(progress*Mathf.PI):bow?1:Mathf.Clamp01((t-band*.096f)*13);
				float reach=bow?(16-band*4)*spiralScale:(roll?1.2f:3)+radius*progress;
				float amplitude=(bow?6.1f*spiralScale:(breakerExit?12:breakerEntry?6.4f:pincer?11:hammer?9.2f:sweep?4.5f:roll?2.7f:5.4f)*run)*(1-band*.25f)*strength;
				for(int slice=0;slice<segments;slice++){
					float a=(float)slice/segments,b=(slice+1f)/segments;
					Vector3 ai=Radial(a,reach,band,progress),bi=Radial(b,reach,band,progress);
					float c=Crest(a,band,progress)*amplitude,d=Crest(b,band,progress)*amplitude;
					// Fan shapes fade to 25% at both ends of the arc and keep full strength in the
					// middle.
					float strengthSlice=age*active*(1-band*.18f)*(bow||roll||hammer||sweep||spiralImpact?.25f+.75f*Mathf.Sin((a+b)*Mathf.PI*.5f):1);
					Quad(band*segments+slice,ai,bi,ai+ai.normalized*.9f+Vector3.up*c,bi+bi.normalized*.9f+Vector3.up*d,
						new Color(.12f,.36f,.42f,.23f*strengthSlice),new Color(.79f,.94f,.96f,.89f*strengthSlice));
				}
			}
			var cam=Camera.main;Vector3 cameraRight=cam!=null?cam.transform.right:right;float sprayWidth=bow?5.4f*spiralScale:breakerExit?31:breakerEntry?15.2f:pincer?22:hammer?19:sweep?9:roll?3.2f:10.4f;
			for(int i=0;i<sprayCount;i++){
				// Golden-ratio steps spread the spray feet evenly across the arc.
				float a=Mathf.Repeat(i*.618034f,1),age=bow||roll?Mathf.Repeat(t+i*.159f,1):Mathf.Clamp01(t*1.34f-i%7*.037f);
				float arc=Mathf.Sin(age*Mathf.PI)*sprayWidth*(.48f+i%9*.092f)*strength;
				float reach=roll?1.5f+10*age:bow?(14+age*11)*spiralScale:4+(breakerExit?29:radius*.76f)*age;
				var foot=Radial(a,reach,0,t);
				Vector3 top=foot+foot.normalized*(bow?2:4)+Vector3.up*arc;
				float alpha=active*Mathf.Sin(Mathf.PI*age)*(.32f+i%4*.12f);
				Vector3 width=cameraRight*((breakerExit?1.5f:.85f)*(.31f+i%5*.13f));
				Quad(3*segments+i,foot-width,foot+width,top-width*.15f,top+width*.15f,new Color(.41f,.72f,.79f,alpha*.59f),new Color(.9f,1,1,alpha));
			}
			mesh.vertices=vertices;mesh.colors=colors;
			// The vertices move without recalculating bounds, so fixed large bounds keep the sheet
			// from being culled.
			mesh.bounds=new Bounds(Vector3.zero,roll?new Vector3(40,15,40):new Vector3(206,95,206));
		}
		internal void PosePassing(float halfWidth,float progress){
			float Taper(float z)=>Mathf.Sin(z*Mathf.PI);
			Vector3 right=Vector3.Cross(Vector3.up,direction);
			// The foot runs across the width with y from -1 to 1; the edges trail back by y²·2.8,
			// and each band sits 3.2 further behind.
			Vector3 Foot(float x,int band){float y=x*2-1;return right*(y*halfWidth)-direction*(y*y*2.8f+band*3.2f+Mathf.Sin(x*19-progress*12)*.4f);}
			// The surf fades in over the first 11% of progress and out over the last 16%.
			float run=Mathf.SmoothStep(0,1,progress/.11f)*(1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(.84f,1,progress)));
			for(int band=0;band<3;band++){
				float amplitude=(band==0?6.8f:2.8f-band*.6f)*run;float bandAlpha=run*(1-band*.21f);
				for(int slice=0;slice<segments;slice++){
					float a=(float)slice/segments,b=(slice+1f)/segments;Vector3 a0=Foot(a,band),b0=Foot(b,band);
					Vector3 ac=a0+direction*1.15f+Vector3.up*(amplitude*Taper(a)*Crest(a,band,progress*2)),
						bc=b0+direction*1.15f+Vector3.up*(amplitude*Taper(b)*Crest(b,band,progress*2));
					float alpha=bandAlpha*Taper((a+b)*.5f);Quad(band*segments+slice,a0,b0,ac,bc,new Color(.14f,.39f,.44f,.29f*alpha),new Color(.84f,.97f,1,.9f*alpha));
				}
			}
			var cam=Camera.main;Vector3 cameraRight=cam!=null?cam.transform.right:right;
			for(int i=0;i<sprayCount;i++){
				float a=Mathf.Repeat(i*.618034f,1),age=Mathf.Repeat(progress*(4.2f+i%4*.31f)+i*.21f,1);
				float alpha=Mathf.Sin(age*Mathf.PI)*Taper(a),arc=alpha*(5.1f+i%7*.6f);
				Vector3 foot=Foot(a,0)-direction*(2.5f*age)+Vector3.up*arc;
				Vector3 width=cameraRight*(.2f+i%4*.11f),stream=(direction+Vector3.up*(1-age))*alpha;
				Quad(3*segments+i,foot-stream-width,foot-stream+width,foot-width*.3f,foot+width*.3f,new Color(.54f,.79f,.82f,0),new Color(.91f,1,1,.78f*run*alpha));
			}
			mesh.vertices=vertices;mesh.colors=colors;mesh.bounds=new Bounds(Vector3.zero,new Vector3(halfWidth*2+24,24,halfWidth*2+24));
		}
		private float Crest(float u,int band,float time)=>.66f+.22f*Mathf.Sin(u*21+band-time*5.2f)+.12f*Mathf.Sin(u*65+time*7-band*2);
		/// <summary>
		/// Poses the per-node slam waves; t is progress of the 2.8 s burst.
		/// </summary>
		private void PoseSlam(float t){
			void Active(int i,int band,out Vector3 foot,out Vector3 crest,out float alpha){
				var node=SlamNodes[i];float x=(float)i/segments;float distance=Mathf.Abs(x*2-1);float local=Mathf.Clamp01(t-band*.12f-distance*.08f);
				// Reach eases out toward 41. Example: local 0.5 gives 41·(1-0.5^1.55) ≈ 27.
				float reach=41*(1-Mathf.Pow(1-local,1.55f));
				// The reach is capped at the node's own limit from SlamWater, and alpha then fades
				// as reach closes within 6 units of it.
				float runReach=Mathf.Min(reach,node.Reach);
				float arc=node.Contact*Mathf.Sin(x*Mathf.PI);
				float active=Mathf.SmoothStep(0,1,local/.09f)*(1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(.12f,.81f,local)));
				float z=Crest(x,band,local)*active*arc*(band==0?21:6-band);
				// Everything fades out over the last 19% of the burst.
				float lifetime=1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(.81f,1,t));
				alpha=active*arc*Mathf.Clamp01((node.Reach-reach)/6)*lifetime*(1-band*.16f);
				foot=node.Point+node.Outward*runReach;
				crest=foot+node.Outward*Mathf.Min(node.Reach-runReach,1+z*.43f)+Vector3.up*z;
			}
			for(int band=0;band<3;band++)for(int slice=0;slice<segments;slice++){
				Active(slice,band,out var foot,out var crest,out float alpha);
				// Each quad joins node slice to node slice+1, which is why SlamNodes has one more
				// entry than segments.
				Active(slice+1,band,out var ahead,out var crestAhead,out float bodyAlpha);
				Quad(band*segments+slice,foot,ahead,crest,crestAhead,new Color(.16f,.42f,.47f,.36f*Mathf.Min(alpha,bodyAlpha)),new Color(.83f,.97f,.98f,.94f*Mathf.Min(alpha,bodyAlpha)));
			}
			var cam=Camera.main;
			for(int i=0;i<sprayCount;i++){
				// Spray quads reuse the nodes in rotation through i%segments.
				var node=SlamNodes[i%segments];float age=Mathf.Clamp01(t*1.9f-i%5*.044f-i/segments*.19f);
				float reach=2+32*age;float arc=Mathf.Sin(age*Mathf.PI);float alpha=arc*node.Contact*Mathf.Clamp01((node.Reach-reach)/4);
				var point=node.Point+node.Outward*Mathf.Min(node.Reach,reach)+Vector3.up*(arc*(8+i%7*1.6f)*node.Contact);
				Vector3 lateral=((cam!=null?cam.transform.right:Vector3.Cross(Vector3.up,node.Outward))*(.33f+i%4*.15f));
				Vector3 stream=(node.Outward*1.15f+Vector3.up*(1.45f-2.1f*age))*arc;
				Quad(3*segments+i,point-stream-lateral,point-stream+lateral,point-lateral*.2f,point+lateral*.2f,new Color(.47f,.76f,.81f,0),new Color(.91f,1,1,.8f*alpha));
			}
			mesh.vertices=vertices;mesh.colors=colors;mesh.RecalculateBounds();
		}
		/// <summary>
		/// The material is not destroyed here because it belongs to the owning class.
		/// </summary>
		internal void Dispose(){UnityEngine.Object.Destroy(Object);UnityEngine.Object.Destroy(mesh);}
	}
	/// <summary>
	/// Point is the drawn position, eased each tick toward the latest Target from MoveMawOrb.
	/// </summary>
	private sealed class MawOrbVisual{
		internal GameObject Root;
		internal Transform Eye;
		internal LineRenderer Swirl;
		internal TrailRenderer Trail;
		internal Vector3 Point,Target;
		internal float Radius,Opacity;
	}
	/// <summary>
	/// Point is relative to the slam anchor bone, Outward is the unit wave direction, Reach is the
	/// capped run distance and Contact is 0 to 1.
	/// </summary>
	private struct SlamWaveNode{internal Vector3 Point,Outward;internal float Reach,Contact;}
	/// <summary>
	/// Width along the maw beam: 0.38 at the source, full at 45% of the length, and tapering to
	/// 0.55 at the end.
	/// </summary>
	private readonly AnimationCurve mawBeamProfile=new(new Keyframe(0,.38f),new Keyframe(.06f,.82f),new Keyframe(.22f,.96f),new Keyframe(.45f,1),new Keyframe(.72f,.9f),new Keyframe(1,.55f));
	/// <summary>
	/// The fallbacks read Material.shader, so callers check Material first. The transparent queue
	/// 3100 draws the void parts after ordinary transparent objects.
	/// </summary>
	private void EnsureMawMaterials(){if(mawBlack==null){var shader=Shader.Find("Standard")??Shader.Find("Unlit/Color");mawBlack=new Material(shader??Material.shader){color=new Color(.006f,.001f,.009f,1)};if(mawBlack.HasProperty("_Glossiness"))mawBlack.SetFloat("_Glossiness",.04f);}if(mawVoid==null){var shader=Shader.Find("Sprites/Default")??Material.shader;mawVoid=new Material(shader){color=Color.white,renderQueue=3100};}}
	private void EnsureMawNebula(){
		if(mawNebulaMaterial!=null)return;
		// Apply(false,true) uploads the raw pixels and drops the CPU copy, so the texture cannot
		// be read back.
		mawNebulaTexture=new Texture2D(512,256,TextureFormat.RGBA32,false){name="Jorm_Dunkler_Orionnebel",wrapMode=TextureWrapMode.Clamp,filterMode=FilterMode.Bilinear};mawNebulaTexture.LoadRawTextureData(JormMawNebula.Pixels);mawNebulaTexture.Apply(false,true);
		// Queue 3090 for the rift and 3091 for its rim lines makes them draw in that order, before
		// the void parts at 3100.
		mawNebulaMaterial=new Material(mawVoid){name="Jorm_Nebel_im_Schlundriss",mainTexture=mawNebulaTexture,color=Color.white,renderQueue=3090};
		mawNebulaRim=new Material(Material){renderQueue=3091};
		if(mawNebulaMaterial.HasProperty("_ZWrite"))mawNebulaMaterial.SetInt("_ZWrite",0);
		if(mawNebulaMaterial.HasProperty("_Cull"))mawNebulaMaterial.SetInt("_Cull",0);
	}
	/// <summary>
	/// Builds a flat disk of 4 rings × 40 vertices at radii 0, 1/3, 2/3 and 1, with vertex colors
	/// from a dark center through a bright ring to a transparent edge; the 3 ring gaps give 40·3·6
	/// = 720 indices.
	/// </summary>
	private Mesh MawEyeMesh(){if(mawEyeMesh!=null)return mawEyeMesh;const int rings=4,side=40,count=rings*side;var vertices=new Vector3[count];var colors=new Color[count];var triangles=new int[side*3*2*3];
		for(int ring=0;ring<rings;ring++)for(int step=0;step<side;step++){
			float radius=ring/(float)(rings-1),angle=step*Mathf.PI*2/side;int index=ring*side+step;
			vertices[index]=new Vector3(Mathf.Cos(angle)*radius,Mathf.Sin(angle)*radius,0);
			colors[index]=ring==0?new Color(.42f,0,.025f,1):ring==1?new Color(1.6f,.015f,.16f,1):ring==2?new Color(.75f,0,.07f,.9f):new Color(.3f,0,.02f,0);
			if(ring==rings-1)continue;int a=ring*side+step,b=ring*side+(step+1)%side,c=a+side,d=b+side,t=(ring*side+step)*6;triangles[t]=a;triangles[t+1]=b;triangles[t+2]=c;triangles[t+3]=b;triangles[t+4]=d;triangles[t+5]=c;
		}
		mawEyeMesh=new Mesh{name="Jorm_roter_Voidkern",vertices=vertices,colors=colors,triangles=triangles};mawEyeMesh.RecalculateBounds();return mawEyeMesh;
	}
	private LineRenderer MawLine(GameObject parent,float width,Color color){var line=parent.AddComponent<LineRenderer>();line.sharedMaterial=Material;line.useWorldSpace=true;line.startWidth=width;line.endWidth=width*.25f;line.startColor=color;line.endColor=new Color(color.r,color.g,color.b,0);return line;}
	/// <summary>
	/// An inactive call destroys the slot's orb. The first active call builds it at point; later
	/// calls only set Target, and TickMawVisuals eases the drawn position toward it.
	/// </summary>
	internal void MoveMawOrb(int slot,Vector3 point,float radius,float opacity,bool active){
		if(CanCaptureEffects)JormungandrCoopRuntime.CaptureFx(coopChannel,nameof(MoveMawOrb),slot,point,radius,opacity,active);
		if(slot<0||slot>=mawRain.Length||Material==null)return;
		if(!active){if(mawRain[slot]?.Root!=null)UnityEngine.Object.Destroy(mawRain[slot].Root);mawRain[slot]=null;return;}
		EnsureMawMaterials();var visual=mawRain[slot];
		// The collider is removed so falling orbs have no collision.
		if(visual==null){var root=GameObject.CreatePrimitive(PrimitiveType.Sphere);root.name="Jorm_fallender_VoidOrb_"+slot;var collider=root.GetComponent<Collider>();if(collider!=null){collider.enabled=false;UnityEngine.Object.Destroy(collider);}root.GetComponent<MeshRenderer>().sharedMaterial=mawBlack;
		var eyeHolder=new GameObject("Roter_Void");eyeHolder.transform.SetParent(root.transform,false);eyeHolder.AddComponent<MeshFilter>().sharedMesh=MawEyeMesh();eyeHolder.AddComponent<MeshRenderer>().sharedMaterial=mawVoid;
		var swirlHolder=new GameObject("Voidwirbel");swirlHolder.transform.SetParent(root.transform,false);
		var trailHolder=new GameObject("Void orb embers");trailHolder.transform.SetParent(root.transform,false);
		var trail=trailHolder.AddComponent<TrailRenderer>();trail.sharedMaterial=mawVoid;trail.time=.42f;trail.minVertexDistance=1.2f;
		trail.autodestruct=false;trail.startColor=new Color(.94f,.035f,.14f,.78f);trail.endColor=new Color(.23f,.008f,.075f,0);trail.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;trail.receiveShadows=false;
		visual=new MawOrbVisual{Root=root,Eye=eyeHolder.transform,Swirl=MawLine(swirlHolder,.7f,new Color(1.2f,.01f,.12f,.8f)),Trail=trail,Point=point};mawRain[slot]=visual;}
		visual.Target=point;visual.Radius=radius;visual.Opacity=Mathf.Clamp01(opacity);
		// The sphere's diameter is 2·radius scaled by opacity, floored at a factor of 0.001 so it
		// never reaches zero scale.
		if(visual.Root!=null){visual.Root.transform.position=visual.Point;visual.Root.transform.localScale=Vector3.one*(2*radius*Mathf.Max(.001f,opacity));}
	}
	private void TickMawVisuals(double now){
		if(mawBlack==null)return;
		// Nothing runs until a maw material exists. The delta is converted by the combat clock
		// rate and capped at 0.2 s; easing by dt·12 moves an orb 60% of the remaining way when dt
		// is 0.05.
		float dt=Mathf.Clamp((float)((now-mawVisualTick)/JormungandrCombatClock.Rate),0,.2f);mawVisualTick=now;var camera=Camera.main;
		for(int i=0;i<mawRain.Length;i++){var v=mawRain[i];if(v?.Root==null)continue;
			v.Point=Vector3.Lerp(v.Point,v.Target,Mathf.Clamp01(dt*12));v.Root.transform.position=v.Point;Vector3 toward=camera!=null?(camera.transform.position-v.Point).normalized:Vector3.forward;if(toward.sqrMagnitude<.01f)toward=Vector3.forward;float drawn=v.Radius*v.Opacity;
			// The red eye disk sits just outside the sphere, turned to face the camera.
			if(v.Trail!=null){v.Trail.startWidth=Mathf.Max(.05f,drawn*.6f);v.Trail.endWidth=0;}v.Eye.position=v.Point+toward*drawn*1.015f;v.Eye.rotation=Quaternion.LookRotation(toward,Vector3.up);v.Eye.localScale=Vector3.one*.34f;
			// The swirl is a two-turn spiral on the camera-facing side, growing to half the drawn
			// radius and turning over time.
			var right=v.Eye.right;var up=v.Eye.up;v.Swirl.positionCount=41;for(int s=0;s<=40;s++){float p=s/40f,angle=p*Mathf.PI*4+(float)(now/JormungandrCombatClock.Rate)*1.3f+i;v.Swirl.SetPosition(s,v.Point+toward*drawn*1.025f+(right*Mathf.Cos(angle)+up*Mathf.Sin(angle))*drawn*.5f*p);} }
	}
	/// <summary>
	/// Timeline by age in seconds: the charging orb and veins run from 0 to 8, the beam from 8 to
	/// 21 and the sea rim rings from 14 to 21; the sky rift fades in from 8 and out over the last 4
	/// seconds before endAge.
	/// </summary>
	internal void MoveLastMaw(JormungandrWorldBoss boss,Vector3 core,Vector3 shotDirection,double age,float weakened,Vector3 center,float radius,double endAge,double now){
		if(CanCaptureEffects)JormungandrCoopRuntime.CaptureFx(coopChannel,nameof(MoveLastMaw),boss,core,shotDirection,age,weakened,center,radius,endAge,now);
		if(boss==null||Material==null)return;EnsureMawMaterials();EnsureMawNebula();bool intro=age<8,beam=age>=8&&age<21;
		if(intro){
			// The orb goes on the "hitbox" layer, or the boss's layer when that layer does not
			// exist, and carries the weakpoint component that points back to the boss.
			if(mawOrb==null){mawOrb=GameObject.CreatePrimitive(PrimitiveType.Sphere);mawOrb.name="Jorm_Schlund_Ladekugel";int layer=UnityEngine.LayerMask.NameToLayer("hitbox");mawOrb.layer=layer<0?boss.gameObject.layer:layer;mawOrb.GetComponent<MeshRenderer>().sharedMaterial=mawBlack;mawOrb.AddComponent<JormungandrMawWeakpoint>().Boss=boss;}
			// The size grows from 3 to 6 over the intro and shrinks by up to 45% with weakened.
			// Example: age 4 and weakened 0.5 give 4.5·0.775 ≈ 3.49.
			float amount=Mathf.Clamp01((float)(age/8));float size=(3+amount*3)*(1-.45f*weakened);
			mawOrb.transform.position=core;mawOrb.transform.localScale=Vector3.one*size*2;
			var orthogonal=Vector3.Cross(Vector3.up,shotDirection).normalized;if(orthogonal.sqrMagnitude<.01f)orthogonal=Vector3.right;
			for(int line=0;line<5;line++){var vein=HatredLine(line,.15f+amount*.2f,new Color(1,.015f,.13f,.8f));if(vein==null)continue;
				vein.enabled=true;vein.positionCount=29;
				// Vein points lie on a sphere 3.5% larger than the orb, with noise offsets per
				// vein and step.
				for(int step=0;step<29;step++){float a=.25f+step*.073f+line*.29f,b=line*1.399f+step*.13f+(JormLastMawVisual.Noise(step/3,line)-.5f)*.32f;vein.SetPosition(step,core+(orthogonal*(Mathf.Cos(b)*Mathf.Sin(a))+Vector3.up*Mathf.Cos(a)+shotDirection*(Mathf.Sin(b)*Mathf.Sin(a)))*size*1.035f);}
			}
			JormungandrAudio.Loop("last_maw_"+coopChannel,"deep_pulse",core,.15f+.4f*amount);
		}
		else{if(mawOrb!=null)UnityEngine.Object.Destroy(mawOrb);mawOrb=null;for(int i=0;i<5;i++)if(hatredLines[i]!=null)hatredLines[i].enabled=false;}
		Vector3 end=JormLastMawRules.BeamEndFromDirection(core,shotDirection,age,boss.SeaLevel);
		// The beam alpha ramp takes 0.3 s in at age 8 and 0.3 s out ending at 21.
		float alpha=(float)JormHatredRules.Smooth((age-8)/.3)*(1-(float)JormHatredRules.Smooth((age-21+.3)/.3));
		Vector3 direction=(end-core).normalized;
		Vector3 right=Vector3.Cross(direction,Vector3.up).normalized; if(right.sqrMagnitude<.01f)right=Vector3.right;Vector3 up=Vector3.Cross(right,direction).normalized;
		// Slot 5 is the wide outer glow, slot 6 the middle layer and slot 7 the thin pale core;
		// each thickness flickers by ±3.5%.
		for(int index=5;index<8;index++){
			Color white=new Color(1,.88f,.72f,.96f*alpha);if(index==5)white=new Color(.95f,.008f,.12f,.27f*alpha);else if(index==6)white=new Color(1.25f,.018f,.1f,.78f*alpha);
			float thickness=index==5?14:index==6?6:1.7f;
			thickness*=.965f+Mathf.Sin((float)age*11+index)*.035f;
			var half=MawBeamLine(index,thickness,white);if(half==null)continue;
			// The outer layer is replaced by the energy beam visual whenever that reports success;
			// otherwise any existing beam visual is hidden.
			half.enabled=beam;if(index==5&&beam&&JormEnergyBeamVisual.Set(half.gameObject,core,end,8.5f,alpha,false))half.enabled=false;else if(index==5)half.GetComponent<JormEnergyBeamVisual>()?.Hide();
			if(!beam)continue;half.positionCount=61;
			// The swirl envelope is zero at both ends, so every layer stays pinned to core and
			// end.
			for(int step=0;step<=60;step++){float p=step/60f,envelope=Mathf.Sin(p*Mathf.PI),scale=index==7?.24f:index==6?.8f:1.1f;Vector3 swirl=(right*Mathf.Sin(p*47-(float)age*9+index)+up*Mathf.Sin(p*61-(float)age*12+index*2))*(envelope*scale);half.SetPosition(step,Vector3.Lerp(core,end,p)+swirl);}
		}
		for(int band=0;band<4;band++){
			var ribbon=MawBeamLine(18+band,.65f+band%2*.4f,new Color(1.15f,.012f,.16f,.5f*alpha));if(ribbon==null)continue;
			ribbon.enabled=beam;if(!beam)continue;ribbon.positionCount=61;
			// Four ribbons on slots 18 to 21 wrap the beam in a helix about 2.3 units out, with
			// phases a quarter turn apart.
			for(int step=0;step<=60;step++){float p=step/60f,angle=p*27-(float)age*(7+band*.7f)+band*1.57f,offset=(2.3f+Mathf.Sin(p*41+band)*.6f)*Mathf.Sin(p*Mathf.PI);ribbon.SetPosition(step,Vector3.Lerp(core,end,p)+right*(Mathf.Cos(angle)*offset)+up*(Mathf.Sin(angle)*offset));}
		}
		for(int corona=0;corona<2;corona++){
			var halo=MawBeamLine(22+corona,1.3f,new Color(1.3f,.035f,.13f,.58f*alpha));if(halo==null)continue;
			halo.enabled=beam;if(!beam)continue;halo.positionCount=33;
			// Two wavy rings on slots 22 and 23 sit just in front of the core.
			for(int step=0;step<=32;step++){float angle=step/32f*Mathf.PI*2,offset=3+corona*1.7f+Mathf.Sin(angle*5+(float)age*8+corona)*.35f;halo.SetPosition(step,core+direction*(.5f+corona)+right*(Mathf.Cos(angle)*offset)+up*(Mathf.Sin(angle)*offset));}
		}
		float rift=(float)JormHatredRules.Smooth((age-8)/3)*(1-(float)JormHatredRules.Smooth((age-endAge+4)/4));
		if(rift>0){
			if(mawRift==null){mawRift=new GameObject("Jorm_Schlund_Himmelsbruch");mawRiftMesh=new Mesh{name="Schlundriss"};mawRiftMesh.MarkDynamic();
				mawRift.AddComponent<MeshFilter>().sharedMesh=mawRiftMesh;mawRift.AddComponent<MeshRenderer>().sharedMaterial=mawNebulaMaterial;
				// The grid has 65 columns and 9 rows of vertices, giving 64×8 cells of two
				// triangles each.
				int[] triangles=new int[64*8*6];for(int row=0;row<64;row++)for(int column=0;column<8;column++){int a=row*9+column,b=a+1,c=a+9,d=c+1,t=(row*8+column)*6;int[] values={a,b,c,b,d,c};for(int i=0;i<6;i++)triangles[t+i]=values[i];}
				mawRiftMesh.vertices=mawRiftInterior;mawRiftMesh.triangles=triangles;}
			// The rift hangs 245 above the arena center, aligned across the boss's saved head
			// direction.
			Vector3 rift3=center+Vector3.up*245;
			Vector3 forward=Vector3.ProjectOnPlane(boss.SavedHeadForward,Vector3.up).normalized,side=Vector3.Cross(Vector3.up,forward).normalized;
			// x runs from -1 to 1 over the columns; the taper closes the rift at both ends, and
			// the half-length is 0.88·radius.
			for(int column=0;column<=64;column++){float x=column/32f-1;float taper=Mathf.Pow(Mathf.Max(0,1-Mathf.Abs(x)),.65f);Vector3 point=rift3+side*(x*radius*.88f)+forward*(Mathf.Sin(x*19)*5+(JormLastMawVisual.Noise(column,9)-.5f)*14);
				float open=taper*radius*(.09f+JormLastMawVisual.Noise(column,6)*.11f)*rift*(1+.075f*Mathf.Sin(x*17+(float)age*.8f));
				mawRiftVertices[column*2]=point+forward*open;mawRiftVertices[column*2+1]=point-forward*open;
				// Rows interpolate between the two opened edges, and each grid vertex takes its
				// texture coordinate from JormMawNebula for that age.
				for(int band=0;band<9;band++){float v=band/8f;mawRiftInterior[column*9+band]=Vector3.Lerp(mawRiftVertices[column*2],mawRiftVertices[column*2+1],v);JormMawNebula.Uv(column/64f,v,age,out float mappedU,out float mappedV);mawRiftUv[column*9+band]=new Vector2(mappedU,mappedV);
					float texturePulse=.92f+.06f*Mathf.Sin((float)age*.35f+x*2);mawRiftColors[column*9+band]=new Color(texturePulse,texturePulse,texturePulse,rift);}}
			mawRiftMesh.vertices=mawRiftInterior;mawRiftMesh.uv=mawRiftUv;mawRiftMesh.colors=mawRiftColors;mawRiftMesh.RecalculateBounds();
			// Two lip lines on slots 10 and 11 trace the rift edges 0.4 below them, using the rim
			// material.
			for(int band=0;band<2;band++){var lip=HatredLine(10+band,2.2f,new Color(1.5f,.008f,.12f,rift));if(lip==null)continue;lip.sharedMaterial=mawNebulaRim;lip.enabled=true;lip.positionCount=65;for(int i=0;i<=64;i++)lip.SetPosition(i,mawRiftVertices[i*2+band]-Vector3.up*.4f);}
			// Six curling strands on slots 12 to 17 start at columns 6, 16 up to 56 and alternate
			// between the edges.
			for(int strand=0;strand<6;strand++){var curl=HatredLine(12+strand,.8f,new Color(.9f,.006f,.08f,rift*.8f));if(curl==null)continue;curl.sharedMaterial=mawNebulaRim;curl.enabled=true;curl.positionCount=13;int index=6+strand*10;var origin=mawRiftVertices[index*2+strand%2];for(int step=0;step<13;step++){float p=step/12f;curl.SetPosition(step,origin+forward*((strand%2==0?1:-1)*p*radius*(.3f+JormLastMawVisual.Noise(strand,14)*.4f))+side*(Mathf.Sin(p*13+strand)*p*12)-Vector3.up*p*4);}}
		}
		bool rim=age>=14&&age<21;
		// Two wavy rings with radii 8 and 14 lie on the sea surface at the beam's end.
		for(int i=0;i<2;i++){var ring=HatredLine(8+i,i==0?2.5f:1.1f,new Color(1.2f,.01f,.08f,.75f));if(ring==null)continue;ring.enabled=rim;if(!rim)continue;ring.positionCount=49;for(int step=0;step<=48;step++){float angle=step/48f*Mathf.PI*2,rr=8+i*6+Mathf.Sin(angle*7+(float)age*8)*1.6f;Vector3 p=end+new Vector3(Mathf.Cos(angle)*rr,0,Mathf.Sin(angle)*rr);p.y=boss.SeaLevel+1.1f;ring.SetPosition(step,p);}}
		// It shares the intro's loop key, so the pulse continues through the beam until 2 s before
		// endAge.
		if(age>=8&&age<endAge-2)JormungandrAudio.Loop("last_maw_"+coopChannel,"deep_pulse",center,.22f);
		if(hatredGlow==null){hatredGlow=new GameObject("Jorm_Schlundglut").AddComponent<Light>();hatredGlow.color=new Color(1,.008f,.09f);hatredGlow.range=80;hatredGlow.shadows=LightShadows.None;}
		// The glow is shared with MoveHatredVeins, and whichever call creates it first sets its
		// color and range; its intensity climbs from 0.3 by 0.08 per second during the intro, is 2
		// during the beam, and 0 afterwards.
		hatredGlow.transform.position=core;hatredGlow.intensity=intro?.3f+(float)age*.08f:beam?2:0;
	}
}

internal enum JormCombatCue{BreakerSplash,BreakerRumble,TailCrack,TailWindup,BiteSnap,BiteInhale,Boarding}

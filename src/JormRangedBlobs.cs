/*
 * Runs up to two glowing weak-spot blobs on the serpent boss's body segments, which ranged hits
 * and boats can damage for a reward. While the session can simulate and combat is engaged, Tick
 * counts down a 150-second timer and then places at most one new blob through Create. For new
 * spawns, Create calls TryVisibleRoof to confirm a clear upward surface. Render keeps each blob's
 * collider and visual sphere in step with its health and the boss's animated frame. Damage filters
 * hits before ApplyDamage lowers health and saves progress. Encode, Extract and Restore carry the
 * timer, serial counter and both slots as a tagged text segment that also accepts two older tags.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
namespace JormungandrWorldSerpent { internal sealed class JormRangedBlob:MonoBehaviour,IDestructible,Hoverable{internal JormRangedBlobs Owner;internal int Slot,Serial,Bone;internal float Health,Angle;internal SphereCollider Contact;internal Transform Visual;internal Vector3 LocalAnchor=Vector3.zero,LocalNormal=Vector3.up;internal Quaternion LocalRotation;internal readonly JormungandrStrikeLedger Hits=new();internal HitData LastHit;public DestructibleType GetDestructibleType()=>DestructibleType.Character;public string GetHoverName()=>"Leuchtende Zornbeule";public string GetHoverText()=>GetHoverName();public float GetHoverOffset()=>0f;public void Damage(HitData hit){Owner?.Damage(this,hit);}}
/// <summary>
/// The two slots are fixed, and Restore relies on that count. Remaining is the spawn countdown in
/// seconds. A lastTime of -1 makes the first Tick use a zero delta. Serial is the last id handed
/// out, and co-op hits find a blob by matching it.
/// </summary>
internal sealed class JormRangedBlobs { private const string Tag="~BLOBS182=";private const string PreviousTag="~BLOBS181=";private const string LegacyTag="~BLOBS180=";private readonly JormungandrWorldBoss boss;private readonly Transform parent;private Material gold,dark;private int serial;private float ignorePlayersAt;private readonly JormRangedBlob[] slots=new JormRangedBlob[2];private double remaining=150,lastTime=-1;internal JormRangedBlobs(JormungandrWorldBoss boss,Transform parent){this.boss=boss;this.parent=parent;}
/// <summary>
/// When this is true, Damage passes it to the rule check and BoatHit skips damage. A missing or
/// dead shared health counts as protected.
/// </summary>
internal bool Protected=>boss.SharedHealth is null||boss.SharedHealth.Dead||boss.SharedHealth.AchtzaehneProtected||(boss.Combat?.BlobRewardProtected??false);
internal bool Owns(Collider contact)=>contact!=null&&contact.GetComponent<JormRangedBlob>()?.Owner==this;
/// <summary>
/// Unity's bool test on a slot treats a destroyed blob as empty, so it is neither counted nor
/// reused.
/// </summary>
internal int ActiveCount{get{int count=0;foreach(var slot in slots)if(slot&&slot.Health>0f)count++;return count;}}
/// <summary>
/// LastTime is updated before the early returns, so time spent while not engaged or not simulating
/// is never charged to the countdown. Once the timer expires it resets to 150 even when the board
/// is already at capacity, so a full board waits another whole period.
/// </summary>
internal void Tick() { double now=Time.timeAsDouble;double delta=lastTime<0?0:Math.Max(0,now-lastTime);lastTime=now;if(!JormungandrNetworkSession.CanSimulate||boss.SharedHealth?.Dead!=false||boss.Combat?.State!=JormCombatState.Engaged)return;remaining-=delta;if(remaining>0)return;remaining=150;if(ActiveCount>=JormRangedBlobRules.Capacity(boss.Emotes.SeaHatred))return;
    // Only the first empty slot is tried. Bones are drawn from 2 to 78 because the integer Range
    // excludes 79. Both success and failure after 20 attempts return, so each expiry adds at most
    // one blob. Serial is pre-incremented only when the surface test passes, but a failed Create
    // still consumes that number.
    for(int slotIndex=0;slotIndex<slots.Length;slotIndex++){if(slots[slotIndex]&&slots[slotIndex].Health>0)continue;for(int attempt=0;attempt<20;attempt++){int bone=UnityEngine.Random.Range(2,79);float angle=UnityEngine.Random.Range(-62f,62f);if(!boss.Surface(bone,Mathf.Sin(angle*Mathf.Deg2Rad),out var world,out _)||world.y<boss.SeaLevel+.5f)continue;if(!Create(slotIndex,++serial,bone,angle,JormRangedBlobRules.Health(boss.Emotes.SeaHatred),null,true))continue;Plugin.Instance?.SaveResourceProgress(boss);JormungandrDiagnostics.Event("RANGED_BLOB_SPAWN","slot="+slotIndex+" serial="+serial+" bone="+bone+" hp="+slots[slotIndex].Health+" cap="+JormRangedBlobRules.Capacity(boss.Emotes.SeaHatred)+" diameter=5 anchor="+slots[slotIndex].LocalAnchor+" world="+slots[slotIndex].transform.position);return;}return;}}
/// <summary>
/// Bones 2 to 78 are ordered by squared distance from the local player to boss.Point, nearest
/// first, so the debug blob lands as close to the player as a valid surface allows.
/// </summary>
internal bool DebugSpawn(){if(!JormungandrNetworkSession.CanSimulate||boss.SharedHealth?.Dead!=false||Player.m_localPlayer==null||ActiveCount>=JormRangedBlobRules.Capacity(boss.Emotes.SeaHatred))return false;var bones=new List<int>();for(int i=2;i<79;i++)bones.Add(i);var origin=Player.m_localPlayer.transform.position;bones.Sort((a,b)=>(boss.Point(a)-origin).sqrMagnitude.CompareTo((boss.Point(b)-origin).sqrMagnitude));
// Each bone is tried at the centre angle first, then at ±25 and ±45 degrees. Serial increases on
// every attempt, so failed tries leave gaps in the ids.
for(int slotIndex=0;slotIndex<slots.Length;slotIndex++){if(slots[slotIndex]&&slots[slotIndex].Health>0)continue;foreach(int bone in bones)foreach(float angle in new[]{0f,-25f,25f,-45f,45f}){serial++;if(!Create(slotIndex,serial,bone,angle,JormRangedBlobRules.Health(boss.Emotes.SeaHatred),null,true))continue;Plugin.Instance?.SaveResourceProgress(boss);JormungandrDiagnostics.Event("RANGED_BLOB_DEBUG_SPAWN","serial="+serial+" bone="+bone+" world="+slots[slotIndex].transform.position+" diameter=5");return true;}return false;}return false;}
/// <summary>
/// Materials are built lazily, once. On a headless session or with an unsupported shader, gold
/// stays null and Create builds no visual. Both materials are forced opaque: geometry render queue
/// 2000, blend and depth-write properties set where present, and alpha keywords disabled. Gold's
/// emission is switched off.
/// </summary>
private void Materials() { if(gold||JormungandrNetworkSession.Headless)return;var shader=JormungandrWeaponTest.FindWeaponShader();if(!shader||!shader.isSupported)return;gold=boss.CreateHeadAccessoryMaterial("Zornbeule – Hüllengelb",new Color32(218,165,32,255));if(!gold)gold=new Material(shader){name="Zornbeule – Hüllengelb",color=new Color32(218,165,32,255)};dark=new Material(shader){name="Jorm180_Zornbeule_Rand",color=new Color(.035f,.028f,.012f)};foreach(var material in new[]{gold,dark}){if(material.HasProperty("_MainTex"))material.SetTexture("_MainTex",Texture2D.whiteTexture);material.renderQueue=2000;material.SetOverrideTag("RenderType","Opaque");foreach(var numeric in new[]{"_Mode","_Surface","_DstBlend"})if(material.HasProperty(numeric))material.SetFloat(numeric,0f);foreach(var numeric in new[]{"_SrcBlend","_ZWrite"})if(material.HasProperty(numeric))material.SetFloat(numeric,1f);material.DisableKeyword("_ALPHABLEND_ON");material.DisableKeyword("_ALPHAPREMULTIPLY_ON");material.DisableKeyword("_ALPHATEST_ON");}if(gold.HasProperty("_EmissionColor")){gold.SetColor("_EmissionColor",Color.black);gold.DisableKeyword("_EMISSION");}}
/// <summary>
/// In the support mesh's local space, a ray is cast downward from 3 units above the bounds top at x
/// = sin(angle)·extents.x, z = 0. For example, 30° gives x = 0.5·extents.x. The nearest triangle
/// hit wins, and its normal is flipped to point up. The old blob in the slot is destroyed only
/// after placement succeeds, so a failed Create leaves it intact. The collider has radius 2.6, is
/// solid, and ignores every current player collider. The visual sphere is parented to the shared
/// parent and positioned later by Render.
/// </summary>
private bool Create(int slot,int id,int bone,float angle,float hp,Vector3? savedAnchor=null,bool placeOnRoof=false,float legacyLift=0){var support=boss.OreSupport(bone);if(!support)return false;var root=new GameObject("Jorm180_Zornbeule_"+id);root.layer=boss.gameObject.layer;root.transform.SetParent(support.transform,false);var bounds=support.sharedMesh.bounds;float x=Mathf.Sin(angle*Mathf.Deg2Rad)*bounds.extents.x;var top=new Vector3(x,bounds.max.y+3,0);float distance=float.PositiveInfinity;var normal=Vector3.up;var vertices=support.sharedMesh.vertices;var triangles=support.sharedMesh.triangles;for(int i=0;i<triangles.Length;i+=3)if(JormungandrScaleVeins.TryTriangle(top,Vector3.down,vertices[triangles[i]],vertices[triangles[i+1]],vertices[triangles[i+2]],out var hitDistance)&&hitDistance<distance){distance=hitDistance;normal=Vector3.Cross(vertices[triangles[i+1]]-vertices[triangles[i]],vertices[triangles[i+2]]-vertices[triangles[i]]).normalized;if(normal.y<0)normal=-normal;}if(float.IsPositiveInfinity(distance)){UnityEngine.Object.Destroy(root);return false;}var surface=top+Vector3.down*distance;if(placeOnRoof&&!TryVisibleRoof(support,bone,surface,out surface,out normal)){UnityEngine.Object.Destroy(root);return false;}if(slots[slot]){slots[slot].Contact.enabled=false;if(slots[slot].Visual)UnityEngine.Object.Destroy(slots[slot].Visual.gameObject);UnityEngine.Object.Destroy(slots[slot].gameObject);} var blob=root.AddComponent<JormRangedBlob>();blob.Owner=this;blob.Slot=slot;blob.Serial=id;blob.Bone=bone;blob.Angle=angle;blob.Health=hp;blob.LocalNormal=normal;blob.LocalAnchor=savedAnchor.HasValue?savedAnchor.Value-normal*legacyLift:surface+normal*0;blob.LocalRotation=Quaternion.LookRotation(Vector3.ProjectOnPlane(Vector3.forward,normal),normal);root.transform.localPosition=blob.LocalAnchor;root.transform.localRotation=blob.LocalRotation;blob.Contact=root.AddComponent<SphereCollider>();blob.Contact.radius=2.6f;blob.Contact.isTrigger=false;foreach(var player in Player.GetAllPlayers()) if(player)foreach(var collider in player.GetComponentsInChildren<Collider>(true))Physics.IgnoreCollision(blob.Contact,collider);Materials();if(gold){var display=GameObject.CreatePrimitive(PrimitiveType.Sphere);UnityEngine.Object.DestroyImmediate(display.GetComponent<Collider>());display.name="Leuchtende Zornbeule";display.transform.SetParent(parent,false);display.GetComponent<Renderer>().sharedMaterial=gold;blob.Visual=display.transform;var border=new GameObject("Dunkle Einfassung");border.transform.SetParent(display.transform,false);var line=border.AddComponent<LineRenderer>();line.useWorldSpace=false;line.loop=true;line.positionCount=32;line.widthMultiplier=.055f;line.sharedMaterial=dark;for(int i=0;i<32;i++){float theta=i*2*Mathf.PI/32;line.SetPosition(i,new(Mathf.Cos(theta)*.49f,0,Mathf.Sin(theta)*.49f));}}slots[slot]=blob;Render();JormungandrDiagnostics.Event("RANGED_BLOB_ART","serial="+id+" visible="+(blob.Visual!=null)+" shader="+(gold?gold.shader.name:"none")+" diameter=5 colliderRadius="+blob.Contact.radius+" world="+blob.transform.position);return true;}
/// <summary>
/// Five vertical rays, 160 units long, start 80 units above the centre point and at 1.6-unit
/// world-axis offsets around it. For each ray, the nearest solid-skin hit must belong to a section
/// within one bone of the target and have normal.y of at least 0.55, and its detail name must not
/// mention spike or _HORN_. Otherwise, or if a ray hits no skin, placement fails. The centre hit
/// must lie within 18 units vertically of the mesh point, and every hit height within 1.875 of the
/// centre.
/// </summary>
private bool TryVisibleRoof(MeshCollider support,int bone,Vector3 local,out Vector3 surface,out Vector3 normal){surface=local;normal=Vector3.up;var center=support.transform.TransformPoint(local);var visibleCenter=center;var visibleNormal=Vector3.up;float measuredMaximum=float.NegativeInfinity;float measuredMinimum=float.PositiveInfinity;foreach(var offset in new[]{Vector3.zero,Vector3.right*1.6f,Vector3.left*1.6f,Vector3.forward*1.6f,Vector3.back*1.6f}){var hits=Physics.RaycastAll(center+offset+Vector3.up*80,Vector3.down,160,~0,QueryTriggerInteraction.Ignore);Array.Sort(hits,(a,b)=>a.distance.CompareTo(b.distance));bool found=false;foreach(var hit in hits){if(!boss.IsSolidSkin(hit.collider))continue;if(!boss.TryGetPhysicalSection(hit.collider,out var hitBone,out _)||Mathf.Abs(hitBone-bone)>1||hit.normal.y<.55f)return false;string detail=boss.TryGetSurfaceDetailName(hit.collider,out var surfaceDetail)?surfaceDetail:hit.collider.name;if(detail.IndexOf("spike",StringComparison.OrdinalIgnoreCase)>=0||detail.IndexOf("_HORN_",StringComparison.OrdinalIgnoreCase)>=0)return false;measuredMaximum=Mathf.Max(measuredMaximum,hit.point.y);measuredMinimum=Mathf.Min(measuredMinimum,hit.point.y);if(offset==Vector3.zero){visibleCenter=hit.point;visibleNormal=support.transform.InverseTransformDirection(hit.normal).normalized;}found=true;break;}if(!found)return false;}if(Mathf.Abs(visibleCenter.y-center.y)>18||measuredMaximum-visibleCenter.y>1.875f||visibleCenter.y-measuredMinimum>1.875f)return false;normal=visibleNormal;surface=support.transform.InverseTransformPoint(visibleCenter);return true;}
/// <summary>
/// Player collision ignores are reapplied at most once per unscaled second, so players who arrive
/// later also pass through the blobs. The visual follows OreVisualFrame, so it tracks the animated
/// body rather than the collider's support transform. If that frame is unavailable, the visual
/// keeps its last pose. Its scale pulses between 4.88 and 5.12, with the serial offsetting the
/// phase.
/// </summary>
internal void Render(){bool dead=boss.SharedHealth?.Dead!=false;bool ignoreNow=Time.unscaledTime>=ignorePlayersAt; if(ignoreNow)ignorePlayersAt=Time.unscaledTime+1; foreach(var blob in slots) if(blob) { if(ignoreNow)foreach(var player in Player.GetAllPlayers())if(player)foreach(var collider in player.GetComponentsInChildren<Collider>(true))Physics.IgnoreCollision(blob.Contact,collider);bool show=!dead&&blob.Health>0;blob.Contact.enabled=show;if(blob.Visual){blob.Visual.gameObject.SetActive(show);if(show&&boss.OreVisualFrame(blob.Bone,out var origin,out var rotation)){blob.Visual.SetPositionAndRotation(origin+rotation*blob.LocalAnchor,rotation*blob.LocalRotation);blob.Visual.localScale=Vector3.one*(5f+.12f*Mathf.Sin(Time.time*3+blob.Serial));}}}}
/// <summary>
/// Picks the nearest live, enabled blob above sea level plus 0.3, within 60 units (3600 is 60
/// squared).
/// </summary>
internal bool Aim(Vector3 origin,out Vector3 point){point=default;float bestDistance=3600;bool found=false;foreach(var blob in slots)if(blob&&blob.Health>0&&blob.Contact.enabled&&blob.transform.position.y>boss.SeaLevel+.3f){float distance=(origin-blob.transform.position).sqrMagnitude;if(distance<bestDistance){bestDistance=distance;point=blob.transform.position;found=true;}}return found;}
/// <summary>
/// A boat point counts when it is within 5 units of a blob (25 is 5 squared). Only the first match
/// is handled, taking 100 damage from a hatred boat and 50 otherwise, capped at the blob's
/// remaining health. The method returns true even while protected, so the caller still treats it as
/// a hit.
/// </summary>
internal bool BoatHit(Vector3 point,bool hatredBoat){foreach(var blob in slots)if(blob&&blob.Health>0&&blob.Contact.enabled&&(point-blob.transform.position).sqrMagnitude<25){if(!Protected)ApplyDamage(blob,Mathf.Min(blob.Health,hatredBoat?100:50),blob.transform.position);return true;}return false;}
/// <summary>
/// The key is the serial sent by Damage's forwarding and is parsed invariantly. A serial that no
/// longer matches a slot is ignored.
/// </summary>
internal void CoopHit(string key,HitData hit){if(!int.TryParse(key,NumberStyles.Integer,CultureInfo.InvariantCulture,out int value))return;foreach(var blob in slots)if(blob&&blob.Serial==value){Damage(blob,hit);return;}}
/// <summary>
/// Checks run in this order: the damage rule, then a living attacking player inside the arena, then
/// a hit point within 5 units of the blob. Forwarding comes before the simulation check, so a peer
/// that cannot simulate hands the hit on instead of applying it. The scope ledger limits repeat
/// hits per player within a scope. The LastHit reference check drops the same HitData delivered
/// twice. Damage is capped at remaining health.
/// </summary>
internal void Damage(JormRangedBlob blob,HitData hit){if(hit==null||!blob||blob.Health<=0||!blob.Contact.enabled)return;if(!JormRangedBlobRules.Accept(hit.GetTotalDamage(),JormungandrCombatRunes.Ranged(hit),Protected))return;var player=hit.GetAttacker() as Player;if(player==null||player.IsDead()||!boss.IsInsideCombatArena(player.transform.position,true))return;if((hit.m_point-blob.transform.position).sqrMagnitude>25)return;if(JormungandrCoopRuntime.ForwardHit(boss,hit,"blob",blob.Bone,blob.Serial.ToString(CultureInfo.InvariantCulture),JormRune.None))return;if(!JormungandrNetworkSession.CanSimulate||!boss.ArenaAllowsDamage(hit))return;string scope=JormungandrHitScopes.Current;if(!string.IsNullOrEmpty(scope)&&!blob.Hits.Accept(player.GetPlayerID(),scope,Time.unscaledTimeAsDouble))return;if(ReferenceEquals(blob.LastHit,hit))return;blob.LastHit=hit;ApplyDamage(blob,Mathf.Min(blob.Health,hit.GetTotalDamage()),hit.m_point);}
/// <summary>
/// When health reaches zero, the collider and visual are disabled before the reward is granted at
/// the blob's position. Progress is saved after every hit, not just on a kill.
/// </summary>
private void ApplyDamage(JormRangedBlob blob,float amount,Vector3 point){blob.Health-=amount;DamageText.instance?.ShowText(DamageText.TextType.Normal,point,amount,false);JormungandrDiagnostics.Event("RANGED_BLOB_HIT","serial="+blob.Serial+" damage="+amount+" hp="+blob.Health);if(blob.Health<=0){blob.Contact.enabled=false;if(blob.Visual)blob.Visual.gameObject.SetActive(false);boss.RangedBlobReward(blob.transform.position);JormungandrAudio.Emit("armor_break",blob.transform.position,1f,1f);}Plugin.Instance?.SaveResourceProgress(boss);}
/// <summary>
/// The format is the tag, then the countdown rounded up, a comma and the serial counter, then one
/// ";"-separated entry per slot. For example, "…149,3;3,12,10.5,200,0,1.2,0;-" holds one blob and
/// an empty or dead second slot. The "R" format keeps floats round-trippable.
/// </summary>
internal string Encode(){string result=Tag+Math.Ceiling(remaining).ToString("F0",CultureInfo.InvariantCulture)+","+serial;for(int i=0;i<slots.Length;i++){var blob=slots[i];result+=";"+((blob&&blob.Health>0)?blob.Serial+","+blob.Bone+","+blob.Angle.ToString("R",CultureInfo.InvariantCulture)+","+blob.Health.ToString("R",CultureInfo.InvariantCulture)+","+blob.LocalAnchor.x.ToString("R",CultureInfo.InvariantCulture)+","+blob.LocalAnchor.y.ToString("R",CultureInfo.InvariantCulture)+","+blob.LocalAnchor.z.ToString("R",CultureInfo.InvariantCulture):"-");}return result;}
/// <summary>
/// The current tag is searched first, then the previous and legacy tags. Because the tags begin
/// with '~', the segment ends at the next '~' after the tag or at the end of the string. The
/// segment is removed from state, so the caller keeps only the remainder. Returns an empty string
/// when no tag is found.
/// </summary>
internal static string Extract(ref string state){int index=state.IndexOf(Tag,StringComparison.Ordinal);if(index<0)index=state.IndexOf(PreviousTag,StringComparison.Ordinal);if(index<0)index=state.IndexOf(LegacyTag,StringComparison.Ordinal);if(index<0)return "";int end=state.IndexOf('~',index+1);if(end<0)end=state.Length;string extracted=state.Substring(index,end-index);state=state.Remove(index,end-index);return extracted;}
/// <summary>
/// Validation is all-or-nothing: any bad field returns before any state changes. Accepted ranges
/// are remaining 0 to 150, serial at least 0, blob serial from 1 to the saved serial, bone 2 to 78,
/// |angle| at most 62, health above 0 and up to 400, and anchor components within ±100. Legacy
/// entries have four fields and no anchor. Previous-tag anchors are lowered by 2.35 along the
/// normal. Duplicate serials are rejected. Resetting lastTime keeps the next Tick from subtracting
/// time that passed before the restore.
/// </summary>
internal void Restore(string state){bool legacy=state.StartsWith(LegacyTag,StringComparison.Ordinal);bool previous=state.StartsWith(PreviousTag,StringComparison.Ordinal);if(!legacy&&!previous&&!state.StartsWith(Tag,StringComparison.Ordinal))return;float legacyLift=previous?2.35f:0;string[] parts=state.Substring(legacy?LegacyTag.Length:previous?PreviousTag.Length:Tag.Length).Split(';');if(parts.Length!=3)return;string[] timer=parts[0].Split(',');if(timer.Length!=2||!double.TryParse(timer[0],NumberStyles.Float,CultureInfo.InvariantCulture,out double savedRemaining)||double.IsNaN(savedRemaining)||double.IsInfinity(savedRemaining)||savedRemaining<0||savedRemaining>150||!int.TryParse(timer[1],out int savedSerial)||savedSerial<0)return;var values=new(int Serial,int Bone,float Angle,float Health,Vector3? Anchor)[2];for(int i=0;i<2;i++){if(parts[i+1]=="-")continue;var fields=parts[i+1].Split(',');int expectedFields=legacy?4:7;if(fields.Length!=expectedFields||!int.TryParse(fields[0],out int serialValue)||serialValue<=0||serialValue>savedSerial||!int.TryParse(fields[1],out int bone)||bone<2||bone>78||!float.TryParse(fields[2],NumberStyles.Float,CultureInfo.InvariantCulture,out float angle)||float.IsNaN(angle)||Mathf.Abs(angle)>62||!float.TryParse(fields[3],NumberStyles.Float,CultureInfo.InvariantCulture,out float health)||float.IsNaN(health)||health<=0||health>400)return;Vector3? anchor=null;if(!legacy){float[] values2=new float[3];for(int j=0;j<3;j++)if(!float.TryParse(fields[j+4],NumberStyles.Float,CultureInfo.InvariantCulture,out values2[j])||float.IsNaN(values2[j])||Mathf.Abs(values2[j])>100)return;anchor=new Vector3(values2[0],values2[1],values2[2]);}values[i]=new(serialValue,bone,angle,health,anchor);}if(values[0].Serial!=0&&values[0].Serial==values[1].Serial)return;remaining=savedRemaining;serial=savedSerial;lastTime=Time.timeAsDouble;for(int i=0;i<2;i++){var value=values[i];JormRangedBlob blob=slots[i];if(value.Serial==0){if(blob){blob.Health=0;blob.Contact.enabled=false;if(blob.Visual)blob.Visual.gameObject.SetActive(false);}}else if(blob&&blob.Serial==value.Serial){blob.Health=value.Health;if(value.Anchor.HasValue){blob.LocalAnchor=value.Anchor.Value-blob.LocalNormal*legacyLift;blob.transform.localPosition=blob.LocalAnchor;}}else Create(i,value.Serial,value.Bone,value.Angle,value.Health,value.Anchor,placeOnRoof:false,legacyLift);}}
/// <summary>
/// Destroys the blob objects, visuals and both materials, but leaves the slot references in place.
/// After a frame, Unity's bool test reads those destroyed references as empty.
/// </summary>
internal void Dispose() { foreach(var blob in slots)if(blob){if(blob.Visual)UnityEngine.Object.Destroy(blob.Visual.gameObject);UnityEngine.Object.Destroy(blob.gameObject);}if(gold)UnityEngine.Object.Destroy(gold);if(dark)UnityEngine.Object.Destroy(dark); }
}}

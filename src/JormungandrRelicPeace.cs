/*
 * Runs two timed relic effects for the local player. Relic 7 hides players from hostile creature
 * AI for 30 seconds, and relic 13 stops natural monster spawns within 100 units horizontally of a
 * protected player for 600 seconds. Install patches AI, damage and spawn methods through Harmony,
 * and it marks each effect ready only when that effect's hooks were applied. Begin binds the owner
 * and the world and starts a deadline. Tick must then run every frame to end effects that expired,
 * republish the flags through JormungandrRelicNetwork, refresh the HUD icons and draw the rings.
 * The patch handlers read the networked flags, so they also act for remote players whose peace is
 * flagged.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
namespace JormungandrWorldSerpent{internal static class JormungandrRelicPeace{internal const float CrownRadius=100f;const float HeartDuration=30f,CrownDuration=600f;static Player owner;static long world;static float heartUntil,crownUntil;static bool naturalContext;static int blockedSpawns,clearedTargets;static FieldInfo targetField,spawnPrefab,persistentEvent;static Material material;static LineRenderer heartRing,crownRing;static SE_Stats heartHud,crownHud;static float nextHud,nextSync;static bool visualFailed;
/// <summary>
/// Set only by Install; each is true only when every hook its effect relies on was applied and the
/// reflected fields have the expected types.
/// </summary>
internal static bool HeartReady{get;private set;}internal static bool CrownReady{get;private set;}
static string T(string de,string en){return JormungandrWanderer.T(de,en);}
internal static void Install(Harmony h)
{
// Patches one method with the named handlers of this class, and returns false instead of throwing
// when the method is null or patching fails, so the readiness flag of the affected effect stays
// false.
bool Hook(MethodBase m,string pre=null,string post=null,string final=null)
{if(m==null)return false;try{h.Patch(m,HookMethod(pre),HookMethod(post),null,HookMethod(final));return true;}catch(Exception e){Debug.LogWarning("[Jormungandr/Relics] RELIC_PEACE hook "+m+": "+e.Message);return false;}}
targetField=AccessTools.Field(typeof(MonsterAI),"m_targetCreature");
// Both CanSenseTarget overloads must patch for sense to remain true.
bool sense=Hook(AccessTools.Method(typeof(BaseAI),"CanSenseTarget",new[]{typeof(Character),typeof(bool)}),null,"SenseAfter");
sense&=Hook(AccessTools.Method(typeof(BaseAI),"CanSenseTarget",new[]{typeof(Character)}),null,"SenseAfter");
bool find=Hook(AccessTools.Method(typeof(BaseAI),"FindEnemy",Type.EmptyTypes),null,"FindAfter");
bool clear=Hook(AccessTools.Method(typeof(MonsterAI),"UpdateTarget",new[]{typeof(Humanoid),typeof(float),typeof(bool).MakeByRefType(),typeof(bool).MakeByRefType()}),"TargetBefore");
bool set=Hook(AccessTools.Method(typeof(MonsterAI),"SetTarget",new[]{typeof(Character)}),"SetTargetBefore");
bool attack=Hook(AccessTools.Method(typeof(Humanoid),"StartAttack",new[]{typeof(Character),typeof(bool)}),null,"AttackAfter");
bool enemy=Hook(AccessTools.Method(typeof(MonsterAI),"DoAttack",new[]{typeof(Character),typeof(bool)}),"EnemyAttackBefore");
bool incoming=Hook(AccessTools.Method(typeof(Character),"RPC_Damage",new[]{typeof(long),typeof(HitData)}),"DamageBefore");
bool outgoing=Hook(AccessTools.Method(typeof(Character),"Damage",new[]{typeof(HitData)}),"OutgoingDamage");
// The result of the outgoing Damage hook is only logged and does not gate HeartReady; RPC_Damage
// also ends the heart on damage dealt.
Debug.Log("[Jormungandr/Relics] RELIC_HEART_OUTGOING_API "+outgoing);
HeartReady=targetField!=null&&targetField.FieldType==typeof(Character)&&sense&&find&&clear&&set&&attack&&enemy&&incoming;
// Spawn is located by its shape: three parameters, the last two a Vector3 and a bool. The
// spawn-data type is then read from its first parameter, and Block uses its m_prefab and
// m_requiredPersistentEvent fields.
MethodInfo spawn=Array.Find(typeof(SpawnSystem).GetMethods(BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public),m=>m.Name=="Spawn"&&m.ReturnType==typeof(void)&&m.GetParameters().Length==3&&m.GetParameters()[1].ParameterType==typeof(Vector3)&&m.GetParameters()[2].ParameterType==typeof(bool));
Type data=spawn!=null?spawn.GetParameters()[0].ParameterType:null;
if(data!=null){spawnPrefab=AccessTools.Field(data,"m_prefab");persistentEvent=AccessTools.Field(data,"m_requiredPersistentEvent");}
// A prefix and a finalizer on UpdateSpawnList track whether the current spawn pass counts as
// natural.
bool list=Hook(Array.Find(typeof(SpawnSystem).GetMethods(BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public),m=>m.Name=="UpdateSpawnList"&&m.GetParameters().Length==4&&m.GetParameters()[2].ParameterType==typeof(bool)),"ListBefore",null,"ListFinally");
bool point=data!=null&&Hook(AccessTools.Method(typeof(SpawnSystem),"IsSpawnPointGood",new[]{data,typeof(Vector3).MakeByRefType()}),null,"PointAfter");
bool spawns=Hook(spawn,"SpawnBefore");
CrownReady=spawnPrefab!=null&&spawnPrefab.FieldType==typeof(GameObject)&&persistentEvent!=null&&persistentEvent.FieldType==typeof(string)&&list&&point&&spawns;
Debug.Log("[Jormungandr/Relics] RELIC_PEACE_API heart="+HeartReady+" crown="+CrownReady+" sense="+sense+" find="+find+" clear="+clear+" attack="+attack+" spawn="+spawns+" point="+point);
}
/// <summary>
/// All conditions must hold: the owner is the living local player, the world UID still matches the
/// one from Begin, the network reports local ownership, no boss encounter is active, and the relic
/// is still held.
/// </summary>
static bool Valid(Player p,int index){return p&&p==owner&&p==Player.m_localPlayer&&!p.IsDead()&&ZNet.instance!=null&&ZNet.instance.GetWorldUID()==world&&JormungandrRelicNetwork.LocalOwner(p)&&Plugin.Instance?.ActiveBoss==null&&JormungandrChronicleRelics.Has(p,index);}
/// <summary>
/// Combining the deadline with Valid means that losing the relic or starting a boss makes the
/// effect inactive at once, and Tick then ends it.
/// </summary>
static bool HeartActive=>HeartReady&&heartUntil>Time.unscaledTime&&Valid(owner,7);
static bool CrownActive=>CrownReady&&crownUntil>Time.unscaledTime&&Valid(owner,13);
internal static bool LocalActive(Player p,int index){return p==owner&&(index==7?HeartActive:CrownActive);}
internal static bool Begin(Player p,int index)
{
// The heart is also refused mid-attack, which Tick would otherwise treat as breaking it straight
// away.
if(!p||!JormungandrRelicNetwork.LocalOwner(p)||Plugin.Instance?.ActiveBoss!=null||ZNet.instance==null||p.IsTeleporting()||(index==7&&p.InAttack())){if(p)p.Message(MessageHud.MessageType.Center,T("Nur außerhalb einer Weltenschlangenbegegnung und ohne laufende Aktion verfügbar.","Available outside World Serpent encounters and without an ongoing action."));return false;}
if(index==7&&!HeartReady||index==13&&!CrownReady)return false;
long uid=ZNet.instance.GetWorldUID();
// Switching player or world first ends both effects of the previous binding, so no effect carries
// across.
if(owner!=p||world!=uid){Clear();owner=p;world=uid;}
// Using a relic again while it is active restarts its deadline and resets its counter.
if(index==7){heartUntil=Time.unscaledTime+HeartDuration;clearedTargets=0;JormungandrAudio.RelicSound("relic_silence",p.transform.position);}
else{crownUntil=Time.unscaledTime+CrownDuration;blockedSpawns=0;JormungandrAudio.RelicSound("relic_solitude",p.transform.position);}
// Zeroing nextHud and nextSync makes the next Tick publish the flags and the HUD icons at once.
JormungandrRelicNetwork.Peace(p,index,true);nextHud=nextSync=0;
Debug.Log("[Jormungandr/Relics] RELIC_PEACE_BEGIN "+(index==7?"heart duration=30":"crown duration=600 radius=100"));
return true;
}
static bool HideFrom(BaseAI ai,Character target)
{
// The target must be a player whose heart flag is set on the network. The AI's creature must be a
// living, untamed, non-boss enemy of that player whose ZNetView this client owns, so only the
// owning client changes its behaviour.
if(!HeartReady||!ai||!(target is Player player)||!JormungandrRelicNetwork.PeaceActive(player,7))return false;
var c=ai.GetComponent<Character>();var z=ai.GetComponent<ZNetView>();
return c&&!(c is Player)&&!c.IsDead()&&!c.IsBoss()&&!c.IsTamed()&&z&&z.IsValid()&&z.IsOwner()&&BaseAI.IsEnemy(player,c);
}
static void SenseAfter(BaseAI __instance,Character __0,ref bool __result){if(__result&&HideFrom(__instance,__0))__result=false;}
static void FindAfter(BaseAI __instance,ref Character __result){if(HideFrom(__instance,__result))__result=null;}
static void TargetBefore(MonsterAI __instance)
{
// Runs before each UpdateTarget, so a target acquired earlier is dropped before the AI
// re-evaluates it.
if(HeartReady&&targetField!=null&&HideFrom(__instance,targetField.GetValue(__instance) as Character)){targetField.SetValue(__instance,null);clearedTargets++;Debug.Log("[Jormungandr/Relics] RELIC_HEART_TARGET_CLEARED count="+clearedTargets);}
}
static bool SetTargetBefore(MonsterAI __instance,Character __0){return!HideFrom(__instance,__0);}
/// <summary>
/// Skips DoAttack and reports that no attack happened.
/// </summary>
static bool EnemyAttackBefore(MonsterAI __instance,Character __0,ref bool __result){if(!HideFrom(__instance,__0))return true;__result=false;return false;}
/// <summary>
/// The heart ends when its owner starts an attack that succeeds, or deals positive damage to
/// another character through Damage or RPC_Damage. EndHeart ignores repeats once heartUntil is
/// zero.
/// </summary>
static void AttackAfter(Humanoid __instance,bool __result){if(__result&&__instance==owner&&HeartActive)EndHeart("attack",true);}
static void OutgoingDamage(Character __instance,HitData __0){if(HeartActive&&__0!=null&&__instance!=owner&&__0.GetAttacker()==owner&&__0.GetTotalDamage()>0f)EndHeart("damage dealt",true);}
static void DamageBefore(Character __instance,long __0,HitData __1){if(HeartActive&&__1!=null&&__instance!=owner&&__1.GetAttacker()==owner&&__1.GetTotalDamage()>0f)EndHeart("damage dealt",true);}
/// <summary>
/// The pass is natural when the third argument is false. The previous flag is kept in __state and
/// restored by the finalizer even if the method throws, so nested calls leave the flag consistent.
/// </summary>
static void ListBefore(bool __2,out bool __state){__state=naturalContext;naturalContext=!__2;}
static Exception ListFinally(Exception __exception,bool __state){naturalContext=__state;return __exception;}
static bool Block(object data,Vector3 position)
{
// Spawn entries that require a persistent event are never blocked.
if(!CrownReady||data==null||!string.IsNullOrEmpty(persistentEvent.GetValue(data) as string))return false;
bool covered=false;
// Only horizontal distance counts. 1e4 is 100 squared, so a spawn 60 east and 80 north of the
// player (distance 100) is blocked, and one 101 away is not.
foreach(var p in Player.GetAllPlayers())if(JormungandrRelicNetwork.PeaceActive(p,13)){var d=position-p.transform.position;d.y=0;if(d.sqrMagnitude<=1e4f){covered=true;break;}}
if(!covered)return false;
var prefab=spawnPrefab.GetValue(data) as GameObject;if(!prefab)return false;
var c=prefab.GetComponent<Character>();
if(!c||c.IsBoss()||!prefab.GetComponent<MonsterAI>())return false;
switch(c.GetFaction().ToString())
{
case "ForestMonsters":case "PlainsMonsters":case "Undead":case "Demon":case "MountainMonsters":
case "SeaMonsters":case "MistlandsMonsters":case "DeepNorth":
// Logs the first five blocks and then every 25th, for example counts 1–5, 25 and 50.
blockedSpawns++;if(blockedSpawns<=5||blockedSpawns%25==0)Debug.Log("[Jormungandr/Relics] RELIC_CROWN_BLOCK prefab="+prefab.name+" count="+blockedSpawns);return true;
default:return false;
}
}
/// <summary>
/// Rejects the spawn point only during a natural pass, so the spawn system treats the spot as
/// unsuitable.
/// </summary>
static void PointAfter(object[] __args,ref bool __result){if(__result&&naturalContext&&__args.Length==2&&__args[1] is Vector3 p&&Block(__args[0],p))__result=false;}
/// <summary>
/// Cancels Spawn when its third argument is false and Block matches.
/// </summary>
static bool SpawnBefore(object[] __args){return!(__args.Length==3&&__args[2] is bool async&&!async&&__args[1] is Vector3 p&&Block(__args[0],p));}
internal static string ActiveTooltip(int index){
float until=index==7?heartUntil:crownUntil;if(index==7?!HeartActive:!CrownActive)return "";
// For example, 605 seconds remaining gives "10:05".
int remaining=Mathf.CeilToInt(Mathf.Max(0f,until-Time.unscaledTime));return T("Effekt aktiv: ","Effect active: ")+(remaining/60).ToString("00")+":"+(remaining%60).ToString("00");
}
static string HudName(int index){return"JRM_RelicPeace_"+index;}
static void Hud(Player p,int index,bool active)
{
// The status effect is identified by a stable hash of its name, so it is added at most once and
// removed by the same hash.
if(!p||!(p.GetSEMan() is SEMan a))return;int hash=JormungandrEmotes.StableHash(HudName(index));bool found=a.HaveStatusEffect(hash);
if(!active){if(found)a.RemoveStatusEffect(hash,true);return;}
if(found)return;var relic=JormungandrChronicleRelics.All[index];var icon=JormungandrWandererTrade.ItemIcon(relic.Id);if(!icon)return;
// One SE_Stats is created per relic, cached and reused on each later add.
var stored=index==7?heartHud:crownHud;if(!stored){stored=ScriptableObject.CreateInstance<SE_Stats>();stored.name=HudName(index);stored.m_ttl=0f;if(index==7)heartHud=stored;else crownHud=stored;}
stored.m_name=relic.Name;stored.m_tooltip=relic.Description;stored.m_icon=icon;a.AddStatusEffect(stored,true);
}
static void Drop(ref LineRenderer line){if(line)UnityEngine.Object.Destroy(line.gameObject);line=null;}
static void EndHeart(string reason,bool notify)
{
// Zeroing heartUntil first makes repeated calls no-ops and stops HeartActive at once.
if(heartUntil<=0f)return;heartUntil=0f;JormungandrRelicNetwork.Peace(owner,7,false);Drop(ref heartRing);Hud(owner,7,false);
if(notify&&owner)owner.Message(MessageHud.MessageType.Center,T("Die Stille ist gebrochen.","The silence is broken."));
Debug.Log("[Jormungandr/Relics] RELIC_HEART_END reason="+reason+" cleared="+clearedTargets);
}
static void EndCrown(string reason){if(crownUntil<=0f)return;crownUntil=0f;JormungandrRelicNetwork.Peace(owner,13,false);Drop(ref crownRing);Hud(owner,13,false);Debug.Log("[Jormungandr/Relics] RELIC_CROWN_END reason="+reason+" blocked="+blockedSpawns);}
internal static void Visual(Player p,int index,ref LineRenderer line)
{
// After a shader failure or an exception while drawing, no rings are drawn again until Shutdown
// resets visualFailed.
if(visualFailed||JormungandrNetworkSession.Headless)return;
if(!material){var shader=Shader.Find("Sprites/Default");if(!shader||!shader.isSupported){visualFailed=true;return;}material=new Material(shader);}
// The ring is created once as a child of the player in local space, so it follows the player
// without per-frame repositioning.
if(!line){var g=new GameObject(index==7?"Relic Heart veil":"Relic Crown aura");g.transform.SetParent(p.transform,false);line=g.AddComponent<LineRenderer>();line.sharedMaterial=material;line.useWorldSpace=false;line.loop=true;line.positionCount=48;line.widthMultiplier=index==7?0.08f:0.065f;}
// Alpha pulses between 0.3 and 0.8.
float now=Time.unscaledTime,pulse=0.55f+0.25f*Mathf.Sin(now*2.7f);
line.startColor=line.endColor=index==7?new Color(.72f,.42f,1f,pulse):new Color(1f,.77f,.29f,pulse);
float radius=index==7?1.05f:1.55f;
for(int i=0;i<48;i++)
{
// The heart ring turns at +0.6 rad/s with three ±8% bulges and bobs between 0.2 and 0.9 height.
// The crown ring turns the other way at 0.35 rad/s with six bulges at a fixed 0.16 height.
float angle=i*2*Mathf.PI/48+now*(index==7?.6f:-.35f);float r=radius*(1+.08f*Mathf.Sin(angle*(index==7?3:6)));
line.SetPosition(i,new Vector3(Mathf.Cos(angle)*r,index==7?.55f+.35f*Mathf.Sin(angle*2):.16f,Mathf.Sin(angle)*r));
}
}
internal static void Tick(Player p)
{
if(!owner)return;
if(p!=owner||!p||ZNet.instance==null||ZNet.instance.GetWorldUID()!=world){Clear();return;}
// Expiry or invalidity ends the heart silently, while the owner being in an attack ends it with
// the broken-silence message.
if(heartUntil>0f){if(!HeartActive)EndHeart("expired or unavailable",false);else if(p.InAttack())EndHeart("attack",true);}
if(crownUntil>0f&&!CrownActive)EndCrown("expired or unavailable");
// The owner is released once both effects are off, so later Ticks return early.
if(heartUntil<=0f&&crownUntil<=0f){owner=null;return;}
if(Time.unscaledTime>=nextSync){nextSync=Time.unscaledTime+1f;JormungandrRelicNetwork.Peace(p,7,HeartActive);JormungandrRelicNetwork.Peace(p,13,CrownActive);}
if(Time.unscaledTime>=nextHud){nextHud=Time.unscaledTime+.25f;Hud(p,7,heartUntil>0f);Hud(p,13,crownUntil>0f);}
// A drawing failure removes both rings and disables visuals for the rest of the session.
try
{if(heartUntil>0f)Visual(p,7,ref heartRing);if(crownUntil>0f)Visual(p,13,ref crownRing);}
catch(Exception e){Drop(ref heartRing);Drop(ref crownRing);visualFailed=true;Debug.LogWarning("[Jormungandr/Relics] RELIC_PEACE visual: "+e.Message);}
}
internal static void Clear(){EndHeart("session changed",false);EndCrown("session changed");Drop(ref heartRing);Drop(ref crownRing);owner=null;world=0;naturalContext=false;}
internal static void Shutdown(){Clear();if(material)UnityEngine.Object.Destroy(material);material=null;visualFailed=false;}
/// <summary>
/// A null name yields null, so Hook can leave the prefix, postfix or finalizer slot empty.
/// </summary>
internal static HarmonyMethod HookMethod(string name){return name==null?null:new HarmonyMethod(typeof(JormungandrRelicPeace),name);}
}}

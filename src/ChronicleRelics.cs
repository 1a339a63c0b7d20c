/*
 * Defines fifteen relic items, registers them as inventory items cloned from existing prefabs, and
 * uses Harmony hooks so that carrying or using a relic changes the local player. Install looks up
 * game fields and methods through reflection and patches them, and it disables any relic whose
 * hook or field is missing; if either the inventory right-click path or the native UseItem path
 * cannot be patched, it disables every relic. Input hooks send use requests to Use and UseCore,
 * which check ownership and a per-relic cooldown before applying an effect. The cooldown is stored
 * as UTC ticks in the player's custom data. Passive effects come from prefixes that temporarily
 * scale player fields and a shared finalizer that puts the original values back. Tick maintains
 * the light, barrier visuals, HUD status icons and slow timers, and resets all of it when the
 * local player object changes; Shutdown tears the same state down.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
namespace JormungandrWorldSerpent{internal static class JormungandrChronicleRelics{internal static readonly Relic[] All=new Relic[]{new("Tides","Segen der Gezeiten","Blessing of the Tides","Schwimmen: 90 % weniger Ausdauer, 100 % schneller.","Swimming: 90% less stamina, 100% faster.","SerpentScale",true,0,true),new("Flame","Flamme der Erinnerung","Flame of Remembrance","Persönliches Licht. Benutzen zum Umschalten.","Personal light. Use to toggle.","SurtlingCore",true,0,true),new("Hand","Hand der Vergessenen","Hand of the Forgotten","Dreifacher automatischer Einsammelradius.","Triple automatic pickup radius.","Amber",true,0,true),new("Feather","Feder des Weltenwanderers","Worldwalker's Feather","Kein Fallschaden und langsames Gleiten.","No fall damage and slow gliding.","Feathers",true,0,false),new("Anchor","Anker der Seele","Anchor of the Soul","Kein Fertigkeitsverlust beim Tod.","No skill loss upon death.","Chain",true,0,true),
new("Eye","Auge der Tiefe","Eye of the Deep","Markiert gewöhnliche Feinde bis 60 m für 30 s, auch hinter Hindernissen.","Marks ordinary enemies within 60 m for 30 s, even behind obstacles.","GreydwarfEye",false,120,true),
new("Home","Stein der Heimkehr","Stone of Homecoming","Erste Nutzung bindet einen Ort. In der Hocke neu binden. Sonst Rückkehr zum gespeicherten Ort dieser Welt.","First use binds a location. Use while crouching to rebind. Otherwise return to the saved location in this world.","Stone",false,600,true),
new("Silence","Herz der Stille","Heart of Silence","30 s von gewöhnlichen Feinden unbemerkt bleiben. Angriffe beenden den Effekt.","Remain unnoticed by ordinary enemies for 30 s. Attacking ends the effect.","Crystal",false,300,false),
new("Barrier","Splitter der Ewigkeit","Shard of Eternity","Barriere: 300 Rohschaden gewöhnlicher Gegner bis zum Zerbrechen.","Barrier: 300 raw damage from ordinary enemies until shattered.","Crystal",false,300,false),
new("Slow","Siegel des Stillstands","Seal of Stillness","Verlangsamt gewöhnliche Gegner bis 25 m für 20 s um 60 %.","Slows ordinary enemies within 25 m by 60% for 20 s.","AmberPearl",false,180,true),
new("Seed","Saat der Ewigkeit","Seed of Eternity","Lässt gesunde Gewächse und Baumsetzlinge bis 20 m heranreifen.","Matures healthy crops and tree saplings within 20 m.","CarrotSeeds",false,900,false),
new("Time","Träne der Zeit","Tear of Time","Setzt die Abklingzeit der Verlassenenkraft zurück.","Resets the Forsaken power cooldown.","DragonTear",false,1800,true),
new("Cleanse","Fluch des Vergessens","Curse of Forgetting","Entfernt gewöhnliches Gift, Brennen und Nässe.","Removes ordinary poison, burning and wetness.","BoneFragments",false,180,true),
new("Crown","Krone der Einsamkeit","Crown of Solitude","Unterbindet natürliche Gegnerspawns bis 100 m für 10 min. Keine Raids oder Bosse.","Suppresses natural enemy spawns within 100 m for 10 min. Excludes raids and bosses.","Bronze",false,1200,false),
new("Echo","Echo einer verlorenen Welt","Echo of a Lost World","Eröffnet die Erinnerungen des Wanderers. Benutzen oder mit ihm sprechen.","Opens the Wanderer’s memories. Use or speak with him.","Ruby",false,0,true,0)};
/// <summary>
/// Game fields scaled by the Tides and Hand relics or reset by the Time relic; each relic's Enabled
/// flag depends on the matching field being found as a float.
/// </summary>
static readonly FieldInfo SwimSpeed=AccessTools.Field(typeof(Character),"m_swimSpeed"),SwimMin=AccessTools.Field(typeof(Player),"m_swimStaminaDrainMinSkill"),SwimMax=AccessTools.Field(typeof(Player),"m_swimStaminaDrainMaxSkill"),PickupRange=AccessTools.Field(typeof(Player),"m_autoPickupRange"),PowerCooldown=AccessTools.Field(typeof(Player),"m_guardianPowerCooldown");
/// <summary>
/// Used by SkillLoss to compare the Skills instance being lowered with the local player's own
/// Skills object.
/// </summary>
static readonly MethodInfo GetSkills=AccessTools.Method(typeof(Player),"GetSkills",Type.EmptyTypes);
/// <summary>
/// Movement speed fields that SlowBefore multiplies by 0.4 while a character is slowed.
/// </summary>
static readonly FieldInfo Walk=AccessTools.Field(typeof(Character),"m_walkSpeed"),Run=AccessTools.Field(typeof(Character),"m_runSpeed");
/// <summary>
/// Maps slowed characters to the unscaled time their slow ends; Tick drops destroyed, dead or
/// expired entries and then passes the map to the network and stillness ticks.
/// </summary>
static readonly Dictionary<Character,float> slowed=new();
/// <summary>
/// State bound to one local player: current is the player the state belongs to, flame is the light
/// spawned by the Flame relic, and eyeUntil is the unscaled time the Eye marking ends.
/// </summary>
static bool installed,inputGui,inputNative;static Player current;static UnityEngine.Light flame;static float eyeUntil;
/// <summary>
/// barrierPool is the damage the Barrier can still absorb, from 0 to BarrierCapacity; the status
/// effect, ring visual and shared line material exist only while a barrier is shown.
/// </summary>
const float BarrierCapacity=300f;static float barrierPool;static SE_Stats barrierHud;static GameObject barrierVisual;static Material barrierMaterial;
/// <summary>
/// Shard lines from a shattered barrier that are still animating; TickBarrierFragments moves them
/// and removes them.
/// </summary>
static readonly List<BarrierFragment> barrierFragments=new();
/// <summary>
/// One flying shard: its midpoint, half-length vector, outward direction and spawn time in unscaled
/// seconds.
/// </summary>
sealed class BarrierFragment{internal LineRenderer Line;internal Vector3 Origin,Direction,Half;internal float Born;}
/// <summary>
/// Cached HUD status effects for the five passive relics, keyed by relic index; nextPassiveHud
/// throttles SyncPassiveHud.
/// </summary>
static readonly Dictionary<int,SE_Stats> passiveHud=new();static float nextPassiveHud;
/// <summary>
/// Reflection targets count as usable only when they exist and are floats, because Scope.Scale
/// casts their values to float.
/// </summary>
static bool FloatField(FieldInfo f)=>f!=null&&f.FieldType==typeof(float);
static readonly System.Globalization.CultureInfo Inv=System.Globalization.CultureInfo.InvariantCulture;
/// <summary>
/// Custom-data key holding a relic's cooldown end time; Ids already carry the Jormungandr_Relic_
/// prefix, so the key combines both prefixes.
/// </summary>
const string Prefix="jorm_relic_v1_";static string Key(Relic r)=>Prefix+r.Id;
/// <summary>
/// A relic counts as held only for the living local player with session authority, when the relic
/// is enabled and registered and at least one copy is in the trade inventory count.
/// </summary>
internal static bool Has(Player p,int i)=>JormungandrNetworkSession.HasSessionAuthority&&p&&p==Player.m_localPlayer&&!p.IsDead()&&All[i].Enabled&&All[i].Registered&&JormungandrWandererTrade.Count(p,All[i].Id)>0;
internal static bool Solo()=>JormungandrNetworkSession.HasSessionAuthority;
/// <summary>
/// Returns the seconds left on the cooldown, or 0 when no valid stamp exists. The result is clamped
/// between 0 and the relic's cooldown (1200 for Home). Example: an Eye stamp 90 s in the future
/// returns 90, and a stamp 500 s ahead is clamped to 120.
/// </summary>
internal static double Remaining(Player p,Relic r){if(!p||p.m_customData==null||!p.m_customData.TryGetValue(Key(r),out var s)||!long.TryParse(s,NumberStyles.Integer,Inv,out long ends))return 0;return Math.Max(0,Math.Min(r.Id=="Jormungandr_Relic_Home"?1200:r.Cooldown,(ends-DateTime.UtcNow.Ticks)/(double)TimeSpan.TicksPerSecond));}
/// <summary>
/// Clones each relic from its donor prefab and strips it down to a weightless, unrepairable,
/// non-food material; only Home and Crown are made teleportable. Any exception disables that relic,
/// and Registered becomes true only after the whole sequence succeeds. Art is skipped on headless
/// servers, and a failure there only logs a warning.
/// </summary>
internal static void Register(){foreach(var r in All)try{var c=new CustomItem(r.Id,r.Donor,new ItemConfig{Name=r.De,Description=r.EffectDe,StackSize=1});if(!c.ItemDrop)throw new InvalidOperationException("Missing donor "+r.Donor);var d=c.ItemDrop;d.m_itemData.m_shared.m_itemType=ItemDrop.ItemData.ItemType.Material;d.m_itemData.m_shared.m_weight=.2f;d.m_itemData.m_shared.m_value=0;d.m_itemData.m_shared.m_useDurability=false;d.m_itemData.m_shared.m_canBeReparied=false;d.m_itemData.m_shared.m_food=0;d.m_itemData.m_shared.m_foodStamina=0;d.m_itemData.m_shared.m_foodEitr=0;d.m_itemData.m_shared.m_foodBurnTime=0;if(r==All[6]||r==All[13])d.m_itemData.m_shared.m_teleportable=true;d.m_itemData.m_shared.m_consumeStatusEffect=null;d.m_autoDestroy=false;d.m_itemData.m_dropPrefab=d.gameObject;if(!JormungandrNetworkSession.Headless)try{JormungandrWandererArt.BuildFunctionalRelicArt(d,Array.IndexOf(All,r));}catch(Exception art){Debug.LogWarning("[Jormungandr/Relics] Art fallback: "+art.Message);}if(!Jotunn.Managers.ItemManager.Instance.AddItem(c))throw new InvalidOperationException("Item rejected");JormungandrLocalization.RegisterItem(d);JormungandrWorldForge.ApplyModelIcon(d);r.Registered=true;Debug.Log("[Jormungandr/Relics] RELIC_REGISTER "+r.Id+" enabled="+r.Enabled+" price="+r.Price);}catch(Exception e){r.Enabled=false;Debug.LogWarning("[Jormungandr/Relics] "+r.Id+": "+e);}}
/// <summary>
/// Runs once, guarded by installed. Most later lines overwrite Enabled from hook results, so the
/// constructor value survives only for Flame, Eye, Cleanse and Echo.
/// </summary>
internal static void Install(){if(installed)return;installed=true;var h=new Harmony("custom.jormungandr.worldserpent.chronicle5relics");
// Patches InventoryGui.OnRightClickItem and every UseItem overload declared on Player or Humanoid
// that takes an ItemData. The return type picks the bool or void prefix, and any successful patch
// marks that input path as available.
foreach(var t in new[]{typeof(InventoryGui),typeof(Player),typeof(Humanoid)})foreach(var m in t.GetMethods(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.DeclaredOnly))if(m.Name==(t==typeof(InventoryGui)?"OnRightClickItem":"UseItem")
&&Array.Exists(m.GetParameters(),p=>p.ParameterType==typeof(ItemDrop.ItemData))){string kind=m.ReturnType==typeof(bool)?(t==typeof(InventoryGui)?"GuiBool":"NativeBool"):m.ReturnType==typeof(void)?(t==typeof(InventoryGui)?"GuiVoid":"NativeVoid"):null;if(kind!=null&&Patch(m,kind,null,null,h)){if(t==typeof(InventoryGui))inputGui=true;else inputNative=true;}}
// Tides stays disabled unless at least one UpdateSwimming overload was patched.
bool swimming=false;
// The seen set stops the same method from being patched twice when it appears in both type scans.
// Each swimming patch pairs the SwimBefore prefix with the Restore finalizer.
if(FloatField(SwimSpeed)&&FloatField(SwimMin)&&FloatField(SwimMax)){var seen=new HashSet<MethodBase>();foreach(var t in new[]{typeof(Player),typeof(Character)})foreach(var m in t.GetMethods(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.DeclaredOnly))if(m.Name=="UpdateSwimming"&&seen.Add(m))swimming|=Patch(m,"SwimBefore",null,"Restore",h);}All[0].Enabled=swimming;
// Uses the first matching pickup method. If none exists or patching fails, it falls back to
// patching Player.Update and FixedUpdate, and Hand is enabled if either succeeds.
MethodInfo pickup=null;foreach(var m in typeof(Player).GetMethods(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic)){if(m.Name=="PickupUpdate"||m.Name=="AutoPickup"||m.Name=="UpdateAutoPickup"){pickup=m;break;}}All[2].Enabled=FloatField(PickupRange)&&Patch(pickup,"PickupBefore",null,"Restore",h);if(!All[2].Enabled&&FloatField(PickupRange)){bool u=Patch(AccessTools.Method(typeof(Player),"Update"),"PickupBefore",null,"Restore",h);bool f=Patch(AccessTools.Method(typeof(Player),"FixedUpdate"),"PickupBefore",null,"Restore",h);All[2].Enabled=u|f;}
// Anchor needs both GetSkills and a patch on Skills.LowerAllSkills; Time needs only the float
// cooldown field.
All[4].Enabled=GetSkills!=null&&Patch(AccessTools.Method(typeof(Skills),"LowerAllSkills"),"SkillLoss",null,null,h);All[11].Enabled=FloatField(PowerCooldown);
All[6].Enabled=JormungandrRelicHome.ApiReady;Debug.Log("[Jormungandr/Relics] RELIC_HOME_API ready="+All[6].Enabled);
// Feather is enabled only if the fall-speed field exists, which SyncPassiveHud relies on before
// setting it. Barrier depends on patching the RPC_Damage overload that takes a sender id and a
// HitData.
All[3].Enabled=FloatField(FeatherSpeed);All[8].Enabled=Patch(AccessTools.Method(typeof(Character),"RPC_Damage",new[]{typeof(long),typeof(HitData)}),"BarrierDamage",null,null,h);
// Seed is enabled only when every Plant method it calls through reflection exists with the return
// type GrowPlants casts to.
All[10].Enabled=PlantStatus!=null&&PlantStatus.ReturnType.IsEnum&&PlantGrow!=null&&PlantGrow.ReturnType==typeof(GameObject)&&PlantAge!=null&&PlantAge.ReturnType==typeof(double)&&PlantHealth!=null&&PlantGrowTime!=null&&PlantGrowTime.ReturnType==typeof(float);
Debug.Log("[Jormungandr/Relics] RELIC_API_NEXT feather="+All[3].Enabled+" barrier="+All[8].Enabled+" seed="+All[10].Enabled);
// Postfixes both instance and static GetTooltip variants; AppendTooltip checks for its label so a
// string passing through both is not extended twice.
foreach(var m in typeof(ItemDrop.ItemData).GetMethods(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static))if(m.Name=="GetTooltip"&&m.ReturnType==typeof(string)){if(!m.IsStatic)Patch(m,null,"TooltipInstance",null,h);else if(Array.Exists(m.GetParameters(),p=>p.ParameterType==typeof(ItemDrop.ItemData)))Patch(m,null,"TooltipStatic",null,h);}
// Silence and Crown are enabled according to what the peace subsystem reports after it installs
// its own hooks.
JormungandrRelicVision.Install();JormungandrRelicPeace.Install(h);All[7].Enabled=JormungandrRelicPeace.HeartReady;All[13].Enabled=JormungandrRelicPeace.CrownReady;
// Slow needs both speed fields and a patch on Character.UpdateWalking.
All[9].Enabled=FloatField(Walk)&&FloatField(Run)&&Patch(AccessTools.Method(typeof(Character),"UpdateWalking"),"SlowBefore",null,"Restore",h);
// Without both input paths a relic could not be used reliably, so this overrides every Enabled
// flag set above.
if(!inputGui||!inputNative)foreach(var r in All)r.Enabled=false;
Debug.Log("[Jormungandr/Relics] RELIC_API inputGui="+inputGui+" inputNative="+inputNative+" swimming="+swimming+" pickup="+All[2].Enabled+" skills="+All[4].Enabled+" power="+All[11].Enabled);}
/// <summary>
/// Prefix on Character.RPC_Damage that absorbs hits on the local player from non-player, non-boss
/// enemies while a pool remains and no boss is aggroed. Example: pool 50 and a raw hit of 80
/// absorbs 50, shatters the barrier, and scales the hit by 30/80 so 30 goes through. A fully
/// absorbed hit returns false and skips the original. Shattering runs before RemoveBarrierHud
/// because it reads ring positions from the visual that RemoveBarrierHud destroys.
/// </summary>
static bool BarrierDamage(Character __instance,object[] __args)
{Player local=Player.m_localPlayer;if(!local||__instance!=local||barrierPool<=0||!Has(local,8)||!JormungandrRelicNetwork.LocalOwner(local)||Plugin.Instance?.ActiveBoss?.Aggro==true)return true;HitData hit=null;foreach(object arg in __args)if(arg is HitData h){hit=h;break;}if(hit==null)return true;Character att=hit.GetAttacker();if(!att||att is Player||att.IsBoss()||!BaseAI.IsEnemy(local,att))return true;float raw=hit.GetTotalDamage();if(raw<=0||float.IsNaN(raw)||float.IsInfinity(raw))return true;float absorbed=Mathf.Min(raw,barrierPool);barrierPool-=absorbed;Debug.Log("[Jormungandr/Relics] RELIC_BARRIER_ABSORB raw="+absorbed+" left="+barrierPool);if(barrierPool<=0){barrierPool=0;ShatterBarrier(local);RemoveBarrierHud(local);Debug.Log("[Jormungandr/Relics] RELIC_BARRIER_BROKEN");}else JormungandrAudio.RelicSound("rune_hit",local.transform.position,.65f,1);if(absorbed>=raw)return false;hit.m_damage.Modify((raw-absorbed)/raw);return true;}
/// <summary>
/// Grows plants within 20 m, nearest first, but only those whose network object this peer owns.
/// When stamp is positive, a plant already marked with that stamp or a later one is skipped. A
/// plant is marked once it passes the health check and before Grow runs, so a repeated request
/// cannot grow it twice. UpdateHealth receives the largest of the real age, 11, and grow time plus
/// one (age 500 and grow 3000 give 3001). Only a Healthy status leads to Grow, and an exception
/// skips just that plant.
/// </summary>
internal static int GrowPlants(Vector3 origin,long stamp=0){int grown=0,candidates=0,skipped=0;List<Plant> plants=new();foreach(var plant in UnityEngine.Object.FindObjectsByType<Plant>(FindObjectsSortMode.None))if(plant&&(plant.transform.position-origin).sqrMagnitude<=20*20f)plants.Add(plant);plants.Sort((a,b)=>(a.transform.position-origin).sqrMagnitude.CompareTo((b.transform.position-origin).sqrMagnitude));foreach(var plant in plants){if(!plant)continue;var view=plant.GetComponent<ZNetView>();if(!view||!view.IsValid()||!view.IsOwner())continue;if(stamp>0&&view.GetZDO().GetLong("jrm_relic_net_v1_seed_seen",0)>=stamp)continue;candidates++;string name=plant.gameObject.name;try{double age=(double)PlantAge.Invoke(plant,null);float grow=(float)PlantGrowTime.Invoke(plant,null);if(double.IsNaN(age)||double.IsInfinity(age)||float.IsNaN(grow)||float.IsInfinity(grow)){skipped++;continue;}PlantHealth.Invoke(plant,new object[]{Math.Max(age,Math.Max(11d,grow+1d))});string status=PlantStatus.Invoke(plant,null)?.ToString();if(!string.Equals(status,"Healthy",StringComparison.OrdinalIgnoreCase)){skipped++;Debug.Log("[Jormungandr/Relics] RELIC_SEED_SKIP "+name+" status="+status);continue;}if(stamp>0)view.GetZDO().Set("jrm_relic_net_v1_seed_seen",stamp);GameObject next=PlantGrow.Invoke(plant,null)as GameObject;if(next){grown++;Debug.Log("[Jormungandr/Relics] RELIC_SEED_GROWN "+name+" -> "+next.name);}else{skipped++;Debug.LogWarning("[Jormungandr/Relics] RELIC_SEED_SKIP "+name+" native Grow returned no object");}}catch(Exception ex){skipped++;Debug.LogWarning("[Jormungandr/Relics] RELIC_SEED plant "+name+" skipped: "+ex.GetBaseException().Message);}}
// The return value counts only plants that Grow replaced with a new object; callers treat 0 as
// nothing in range.
Debug.Log("[Jormungandr/Relics] RELIC_SEED radius=20 candidates="+candidates+" grown="+grown+" skipped="+skipped);return grown;}
/// <summary>
/// Destroys every shard's GameObject and empties the list so a new shatter starts clean.
/// </summary>
static void ClearBarrierFragments(){foreach(var fragment in barrierFragments)if(fragment.Line)UnityEngine.Object.Destroy(fragment.Line.gameObject);barrierFragments.Clear();}
/// <summary>
/// The sound always plays; shards are built only when a visual and material exist and the game is
/// not headless. Any failure while building shards discards the partial set.
/// </summary>
static void ShatterBarrier(Player p){JormungandrAudio.RelicSound("armor_break",p.transform.position,1,1.15f);if(!barrierVisual||!barrierMaterial||JormungandrNetworkSession.Headless)return;try{ClearBarrierFragments();Vector3 center=barrierVisual.transform.position;
// Starting at every sixth point of each 48-point ring, a shard spans point i to point i+4,
// wrapping at the end of the ring. That gives 8 shards per ring, or 24 in all. Each shard starts
// at its midpoint and flies outward from the barrier's centre.
foreach(var line in barrierVisual.GetComponentsInChildren<LineRenderer>()){for(int i=0;i<line.positionCount;i+=6){Vector3 a=line.transform.TransformPoint(line.GetPosition(i));Vector3 b=line.transform.TransformPoint(line.GetPosition((i+4)%line.positionCount));Vector3 o=(a+b)*.5f;var shard=new GameObject("Eternity broken rune");var r=shard.AddComponent<LineRenderer>();r.sharedMaterial=barrierMaterial;r.useWorldSpace=true;r.positionCount=2;r.widthMultiplier=.085f;r.startColor=r.endColor=new Color(.65f,.96f,1,1);r.SetPosition(0,a);r.SetPosition(1,b);barrierFragments.Add(new(){Line=r,Origin=o,Half=(b-a)*.5f,Direction=(o-center).normalized,Born=Time.unscaledTime});}}}catch(Exception e){Debug.LogWarning("[Jormungandr/Relics] RELIC_BARRIER shatter visual: "+e.Message);ClearBarrierFragments();}}
/// <summary>
/// Walks the list backwards so entries can be removed in place. Shards last 1.15 s, drift outward
/// at 3.2 m/s, and follow a vertical arc of 0.8t − 1.6t², which peaks 0.1 m up at t = 0.25 and is
/// about 1.2 m down at the end. They spin 190°/s around their direction, shrink 35% per second and
/// fade linearly to transparent.
/// </summary>
static void TickBarrierFragments(){for(int i=barrierFragments.Count-1;i>=0;i--){var fragment=barrierFragments[i];float age=Time.unscaledTime-fragment.Born;if(!fragment.Line||age>=1.15f){if(fragment.Line)UnityEngine.Object.Destroy(fragment.Line.gameObject);barrierFragments.RemoveAt(i);continue;}Vector3 center=fragment.Origin+fragment.Direction*(age*3.2f)+Vector3.up*(age*.8f-age*age*1.6f);Vector3 half=Quaternion.AngleAxis(age*190,fragment.Direction)*fragment.Half*(1-age*.35f);fragment.Line.SetPosition(0,center-half);fragment.Line.SetPosition(1,center+half);fragment.Line.startColor=fragment.Line.endColor=new Color(.55f,.9f,1,Mathf.Clamp01(1-age/1.15f));}}
/// <summary>
/// Always destroys the ring visual, then removes the status effect by the hash of the same name
/// AddBarrierHud gives it.
/// </summary>
static void RemoveBarrierHud(Player p){if(barrierVisual)UnityEngine.Object.Destroy(barrierVisual);barrierVisual=null;if(!p)return;var se=p.GetSEMan();int hash=JormungandrEmotes.StableHash("JRM_RelicBarrierActive");if(se!=null&&se.HaveStatusEffect(hash))se.RemoveStatusEffect(hash,true);}
/// <summary>
/// Returns null on headless servers, for a missing player, or when the sprite shader is
/// unavailable; the material is created once and shared by the rings and shards.
/// </summary>
internal static GameObject CreateBarrierVisual(Player p)
{if(JormungandrNetworkSession.Headless||!p)return null;if(!barrierMaterial){var shader=Shader.Find("Sprites/Default");if(!shader||!shader.isSupported)return null;barrierMaterial=new Material(shader);}var root=new GameObject("Relic Shard of Eternity shield");root.transform.SetParent(p.transform,false);root.transform.localPosition=Vector3.up;for(int ring=0;ring<3;ring++){var gameObject=new GameObject("Eternity rune ring "+ring);gameObject.transform.SetParent(root.transform,false);var line=gameObject.AddComponent<LineRenderer>();line.sharedMaterial=barrierMaterial;line.useWorldSpace=false;line.loop=true;line.positionCount=48;line.widthMultiplier=.045f;line.startColor=line.endColor=new Color(.4f,.87f,1,.75f);for(int i=0;i<48;i++){float radians=i*Mathf.PI*2/48;Vector3 point=new(Mathf.Cos(radians)*1.25f,0,Mathf.Sin(radians)*1.25f);line.SetPosition(i,Quaternion.Euler(ring*60,0,ring*35)*point);}}return root;}
/// <summary>
/// Clears any earlier effect and visual first, so there is only ever one of each. The status effect
/// is created once with no time limit, and its text and icon are refreshed on each activation. A
/// visual failure still leaves the HUD icon and the pool in place.
/// </summary>
static void AddBarrierHud(Player p){RemoveBarrierHud(p);if(!barrierHud){barrierHud=ScriptableObject.CreateInstance<SE_Stats>();barrierHud.name="JRM_RelicBarrierActive";}barrierHud.m_name=All[8].Name;barrierHud.m_tooltip=All[8].Description;barrierHud.m_icon=JormungandrWandererTrade.ItemIcon(All[8].Id);barrierHud.m_ttl=0;p.GetSEMan()?.AddStatusEffect(barrierHud,true);try{barrierVisual=CreateBarrierVisual(p);}catch(Exception e){Debug.LogWarning("[Jormungandr/Relics] RELIC_BARRIER visual: "+e.Message);}}
/// <summary>
/// Doubles swim speed and cuts both stamina-drain fields to a tenth, matching the relic's 100%
/// faster and 90% less stamina. swimScaled prevents a second, nested UpdateSwimming call from
/// scaling values that are already scaled.
/// </summary>
static void SwimBefore(Character __instance,out Scope __state){__state=null;if(swimScaled||__instance is not Player p||!Has(p,0))return;__state=new Scope{Target=p,Swimming=true};swimScaled=true;__state.Scale(SwimSpeed,2);__state.Scale(SwimMin,.1f);__state.Scale(SwimMax,.1f);}
/// <summary>
/// Thread-static flags that mark a scaling as active; Restore clears them in its finally block.
/// </summary>
[ThreadStatic]static bool swimScaled;[ThreadStatic]static bool pickupScaled;
/// <summary>
/// Triples the auto-pickup range only while the patched method runs; Restore puts the value back
/// afterwards.
/// </summary>
static void PickupBefore(Player __instance,out Scope __state){__state=null;if(pickupScaled|| !Has(__instance,2))return;__state=new Scope{Target=__instance,Pickup=true};__state.Scale(PickupRange,3);pickupScaled=true;}
/// <summary>
/// Runs for any character whose slow is still active and cuts walk and run speed to 40%, a 60%
/// slow. There is no reentrancy flag here.
/// </summary>
static void SlowBefore(Character __instance,out Scope __state){__state=null;if(!All[9].Enabled||JormungandrRelicNetwork.SlowRemaining(__instance,true)<=0)return;__state=new Scope{Target=__instance};__state.Scale(Walk,.4f);__state.Scale(Run,.4f);}
/// <summary>
/// Shared finalizer: it writes back every saved value in the order they were changed and then
/// clears the guard flags, even if the original method threw. Returning the exception unchanged
/// lets it propagate.
/// </summary>
static Exception Restore(Exception __exception,Scope __state){if(__state!=null)try{foreach(var kv in __state.Original)kv.Key.SetValue(__state.Target,kv.Value);}finally{if(__state.Pickup)pickupScaled=false;if(__state.Swimming)swimScaled=false;}return __exception;}
/// <summary>
/// Returning false skips LowerAllSkills only when the local player carries Anchor and the Skills
/// object belongs to that player. This checks the relic count directly instead of going through
/// Has.
/// </summary>
static bool SkillLoss(Skills __instance){var p=Player.m_localPlayer;return!p||!All[4].Enabled||!All[4].Registered||JormungandrWandererTrade.Count(p,All[4].Id)==0||GetSkills.Invoke(p,null)!=(object)__instance;}
/// <summary>
/// Identifies a relic by matching an ItemData argument's drop prefab name to a relic Id; returns
/// the index, or -1 if no argument matches.
/// </summary>
static int Find(object[] args,out ItemDrop.ItemData item){item=null;foreach(var arg in args)if(arg is ItemDrop.ItemData candidate&&candidate.m_dropPrefab){int index=Array.FindIndex(All,r=>r.Id==candidate.m_dropPrefab.name);if(index>=0){item=candidate;return index;}}return -1;}
/// <summary>
/// Compares by reference with the items in the local player's inventory, so ItemData from another
/// container does not count.
/// </summary>
static bool Owned(ItemDrop.ItemData i)=>Player.m_localPlayer&&Player.m_localPlayer.GetInventory().GetAllItems().Contains(i);
/// <summary>
/// Detects when the player is looking at a relic pedestal stand, found by its object-name prefix.
/// </summary>
static bool HoveringOwnRelicStand(Player p){GameObject hover=p?p.GetHoverObject():null;if(!hover)return false;var stand=hover.GetComponentInParent<ItemStand>();return stand&&stand.gameObject.name.StartsWith("Jormungandr_RelicPedestal",StringComparison.Ordinal);}
/// <summary>
/// Right-clicking an owned relic runs Use and suppresses the game's own handling; any other item
/// passes through.
/// </summary>
static bool GuiBool(object[] __args,ref bool __result){int i=Find(__args,out var item);if(i<0||!Owned(item))return true;__result=Use(i);return false;}
static bool GuiVoid(object[] __args){int i=Find(__args,out var item);if(i<0||!Owned(item))return true;Use(i);return false;}
/// <summary>
/// For relic items this skips the original UseItem unless the local player is looking at a relic
/// pedestal. The result is true only when the local player owns the item and the use succeeds;
/// another Humanoid using a relic gets false.
/// </summary>
static bool NativeBool(Humanoid __instance,object[] __args,ref bool __result){int i=Find(__args,out var item);if(i<0)return true;var player=Player.m_localPlayer;if(__instance==player&&HoveringOwnRelicStand(player))return true;__result=__instance==player&&Owned(item)&&Use(i);return false;}
static bool NativeVoid(Humanoid __instance,object[] __args){int i=Find(__args,out var item);if(i<0)return true;var player=Player.m_localPlayer;if(__instance==player&&HoveringOwnRelicStand(player))return true;if(__instance==player&&Owned(item))Use(i);return false;}
/// <summary>
/// Rounds up to whole seconds and prints minutes and seconds: 125.2 s becomes 126 and shows as
/// 02:06. Minutes grow past two digits when needed.
/// </summary>
internal static string FormatCooldown(double seconds){int total=(int)Math.Ceiling(Math.Max(0,seconds));return (total/60).ToString("00",Inv)+":"+(total%60).ToString("00",Inv);}
/// <summary>
/// Adds a cooldown line only to enabled, registered, active relics that have a cooldown, so passive
/// relics and Echo get none. The label check stops a second postfix from adding it twice.
/// </summary>
static void AppendTooltip(ItemDrop.ItemData item,ref string result)
{var p=Player.m_localPlayer;if(!p||item==null||!item.m_dropPrefab||string.IsNullOrEmpty(result))return;var relic=Array.Find(All,x=>x.Id==item.m_dropPrefab.name);if(relic==null||!relic.Enabled||!relic.Registered||relic.Passive||relic.Cooldown<=0)return;string label=JormungandrWanderer.T("Relikt-Abklingzeit: ","Relic cooldown: ");if(result.Contains(label))return;double remaining=Remaining(p,relic);result+="\n\n<color=#d6ad70>"+label+(remaining>0?FormatCooldown(remaining):JormungandrWanderer.T("Bereit","Ready"))+"</color>";
// Silence and Crown add the peace subsystem's text about their current effect, if it returns any.
if(relic==All[7]||relic==All[13])
{string peace=JormungandrRelicPeace.ActiveTooltip(relic==All[7]?7:13);if(!string.IsNullOrEmpty(peace))result+="\n<color=#d6ad70>"+peace+"</color>";}
// Home adds its binding text, and Barrier shows the remaining pool against 300 while one is
// active.
if(relic==All[6])result+="\n<color=#d6ad70>"+JormungandrRelicHome.Tooltip(p)+"</color>";if(relic==All[8]&&barrierPool>0)result+="\n<color=#d6ad70>"+JormungandrWanderer.T("Barriere: ","Barrier: ")+Mathf.CeilToInt(barrierPool)+" / "+Mathf.CeilToInt(BarrierCapacity)+"</color>";
}
static void TooltipInstance(ItemDrop.ItemData __instance,ref string __result){AppendTooltip(__instance,ref __result);}
/// <summary>
/// Static GetTooltip variants receive the item as an argument, so this uses the first ItemData
/// found.
/// </summary>
static void TooltipStatic(object[] __args,ref string __result){foreach(var arg in __args)if(arg is ItemDrop.ItemData item){AppendTooltip(item,ref __result);break;}}
static void Say(Player p,string de,string en)=>p.Message(MessageHud.MessageType.Center,JormungandrWanderer.T(de,en));
/// <summary>
/// Shows the glyph only for successful uses of active relics or the Flame.
/// </summary>
static bool Use(int n){bool effect=UseCore(n);if(effect&&lastUse==Time.frameCount&&Player.m_localPlayer&&(!All[n].Passive||n==1))JormPolishGlyph.Relic(Player.m_localPlayer,n);return effect;}
/// <summary>
/// Processes one use per frame: the GUI and native hooks can both fire for a single click, so a
/// second call in the same frame returns true without acting again.
/// </summary>
static int lastUse=-1;static bool UseCore(int n)
{var p=Player.m_localPlayer;var relic=All[n];if(!Has(p,n)||p.m_customData==null)return false;if(lastUse==Time.frameCount)return true;lastUse=Time.frameCount;if(n==14)return JormungandrWandererEcho.Use(p);if(n==1){string off="jorm_relic_v1_light_off";if(p.m_customData.ContainsKey(off))p.m_customData.Remove(off);else p.m_customData[off]="1";nextPassiveHud=0;return true;}if(relic.Passive){Say(p,"Dieses Relikt wirkt, solange du es trägst.","This relic works while you carry it.");return true;}
// Home uses its own result. A rejected use fails, a newly bound location succeeds without starting
// the cooldown, and a return trip stamps the cooldown here and skips the shared tail below.
if(n==6){var home=JormungandrRelicHome.Use(p,relic);if(home==JormungandrRelicHome.Result.Rejected)return false;if(home==JormungandrRelicHome.Result.Bound)return true;p.m_customData[Key(relic)]=DateTime.UtcNow.AddSeconds(relic.Cooldown).Ticks.ToString(Inv);Say(p,"Der Stein ruft dich heim.","The stone calls you home.");JormungandrAudio.RelicSound("rune_activate",p.transform.position,1,.9f);Debug.Log("[Jormungandr/Relics] RELIC_USE "+relic.Id+" cooldown="+relic.Cooldown);return true;}
// A barrier cannot be refreshed while it still has charge left.
if(n==8&&barrierPool>0){Say(p,"Deine Barriere hält noch "+Mathf.CeilToInt(barrierPool)+" Schaden ab.","Your barrier still absorbs "+Mathf.CeilToInt(barrierPool)+" damage.");return false;}
// A stamp still in the future blocks the use and reports the remaining time.
double remaining=Remaining(p,relic);if(remaining>0){Say(p,"Relikt bereit in "+FormatCooldown(remaining),"Relic ready in "+FormatCooldown(remaining));return false;}
// Eye marking lasts 30 unscaled seconds; Tick clears it early if the relic is lost.
if(n==5){eyeUntil=Time.unscaledTime+30;JormungandrRelicVision.Begin(p);JormungandrAudio.RelicSound("rune_activate",p.transform.position,1,.85f);}
else if(n==7||n==13){if(!JormungandrRelicPeace.Begin(p,n))return false;}
else if(n==8){if(!JormungandrRelicNetwork.LocalOwner(p)||Plugin.Instance?.ActiveBoss?.Aggro==true){Say(p,"Außerhalb des Weltenschlangenkampfs verfügbar.","Available outside World Serpent combat.");return false;}barrierPool=BarrierCapacity;AddBarrierHud(p);Debug.Log("[Jormungandr/Relics] RELIC_BARRIER_ACTIVE pool="+barrierPool+" no expiry");}
else if(n==10){if(!JormungandrRelicNetwork.LocalOwner(p))return false;if(Solo()){if(GrowPlants(p.transform.position)==0){Say(p,"Keine gesunden Pflanzen in Reichweite.","No healthy plants in range.");return false;}}else{bool remote=false;foreach(var plant in UnityEngine.Object.FindObjectsByType<Plant>(FindObjectsSortMode.None))if(plant&&(plant.transform.position-p.transform.position).sqrMagnitude<=20*20f){var view=plant.GetComponent<ZNetView>();if(view&&view.IsValid()&&!view.IsOwner()){remote=true;break;}}if(remote){if(!JormungandrRelicNetwork.Publish(p,10))return false;}else if(GrowPlants(p.transform.position)==0){Say(p,"Keine gesunden Pflanzen in Reichweite.","No healthy plants in range.");return false;}}}
else if(n==9){if(!JormungandrRelicNetwork.LocalOwner(p))return false;int targets=0;foreach(var c in Character.GetAllCharacters())if(JormungandrRelicNetwork.SlowTarget(p,c,p.transform.position))targets++;if(targets==0){Say(p,"Keine passenden Gegner in Reichweite.","No eligible enemies in range.");return false;}if(!JormungandrRelicNetwork.Publish(p,9))return false;JormungandrRelicStillness.Begin(p);JormungandrAudio.RelicSound("relic_stillness",p.transform.position,1,1);Debug.Log("[Jormungandr/Relics] RELIC_SLOW_APPLIED targets="+targets+" duration=20 radius=25 factor=0.4");}
else if(n==11){if((float)PowerCooldown.GetValue(p)<=0){Say(p,"Deine Kraft ist bereits bereit.","Your power is already ready.");return false;}PowerCooldown.SetValue(p,0f);}
else if(n==12){if(Plugin.Instance?.ActiveBoss!=null||!JormungandrRelicNetwork.LocalOwner(p)){Say(p,"Nicht während einer möglichen Bossbegegnung verfügbar.","Unavailable during a possible boss encounter.");return false;}var se=p.GetSEMan();bool removed=false;foreach(string effect in new[]{"Poison","Burning","Wet"}){int hash=JormungandrEmotes.StableHash(effect);if(se.HaveStatusEffect(hash)){se.RemoveStatusEffect(hash,true);removed=true;}}if(!removed){Say(p,"Keine passenden Effekte vorhanden.","No matching effects present.");return false;}}
else return false;
// Shared success tail: stores the cooldown end as invariant UTC ticks, announces the relic and
// plays a generic sound unless the effect above already played its own.
if(relic.Cooldown>0)p.m_customData[Key(relic)]=DateTime.UtcNow.AddSeconds(relic.Cooldown).Ticks.ToString(Inv);Say(p,relic.De+" aktiviert",relic.En+" activated");if(n!=5&&n!=9&&n!=7&&n!=13)JormungandrAudio.RelicSound("equipment_power",p.transform.position,.75f,1);Debug.Log("[Jormungandr/Relics] RELIC_USE "+relic.Id+" cooldown="+relic.Cooldown);return true;}
/// <summary>
/// When the local player object changes, all state is torn down and rebound to the new player. A
/// barrier also ends when its relic is gone or this peer is no longer the local owner.
/// </summary>
internal static void Tick(){var p=Player.m_localPlayer;if(p!=current){RemoveBarrierHud(current);ClearBarrierFragments();barrierPool=0;RemovePassiveHud(current);if(flame)UnityEngine.Object.Destroy(flame.gameObject);flame=null;eyeUntil=0;JormungandrRelicVision.Clear();JormungandrRelicStillness.Clear();JormungandrRelicPeace.Clear();slowed.Clear();current=p;nextPassiveHud=0;}if(barrierPool>0&&(!Has(p,8)||!JormungandrRelicNetwork.LocalOwner(p))){barrierPool=0;RemoveBarrierHud(p);}TickBarrierFragments();if(barrierVisual)barrierVisual.transform.localRotation=Quaternion.Euler(0,Time.unscaledTime*35,0);if(slowed.Count>0){var expired=new List<Character>();foreach(var e in slowed)if(!e.Key||e.Key.IsDead()||e.Value<=Time.unscaledTime)expired.Add(e.Key);foreach(var c in expired)slowed.Remove(c);}
// Network ticking runs after expired slow entries are removed, so it sees only active ones.
JormungandrRelicNetwork.Tick(slowed);
JormungandrRelicStillness.Tick(slowed,p);
JormungandrRelicPeace.Tick(p);
// Flame stays on while the relic is held unless the player toggled it off with the custom-data
// flag that UseCore sets.
bool lightOn=Has(p,1)&&p.m_customData!=null&&!p.m_customData.ContainsKey("jorm_relic_v1_light_off");
// The light is created once, 1.8 m above the player, with no shadows, and stays attached to the
// player.
if(lightOn&&!flame){var child=new GameObject("Relic personal flame");child.transform.SetParent(p.transform,false);child.transform.localPosition=new Vector3(0,1.8f,0);flame=child.AddComponent<UnityEngine.Light>();flame.type=LightType.Point;flame.color=new Color(1,.68f,.31f);flame.range=14;flame.intensity=1.5f;flame.shadows=LightShadows.None;}
// Flicker keeps intensity between 1.25 and 1.55. HUD icons resync every 0.25 unscaled seconds, and
// UseCore sets nextPassiveHud to 0 to force an immediate resync.
if(flame){flame.enabled=lightOn;flame.intensity=1.4f+.15f*Mathf.Sin(Time.time*1.6f);}JormungandrRelicRemoteArt.Tick(p,lightOn,barrierPool>0);if(!p||p.IsDead()||!Has(p,5))eyeUntil=0;if(Time.unscaledTime>=nextPassiveHud){nextPassiveHud=Time.unscaledTime+.25f;SyncPassiveHud(p,lightOn);}
// Vision runs only while the Eye time window is still open.
JormungandrRelicVision.Tick(p,eyeUntil>Time.unscaledTime);}
/// <summary>
/// Each passive HUD effect's name, also used to look it up by stable hash.
/// </summary>
static string HudKey(int i)=>"JRM_RelicHUD_"+All[i].Id;
/// <summary>
/// Indices 0 to 4 are the five passive relics.
/// </summary>
static void RemovePassiveHud(Player p){if(!p)return;var se=p.GetSEMan();if(se==null)return;foreach(int i in new[]{0,1,2,3,4}){int hash=JormungandrEmotes.StableHash(HudKey(i));if(se.HaveStatusEffect(hash))se.RemoveStatusEffect(hash,true);}}
/// <summary>
/// Adds or removes each passive relic's HUD effect to match whether it is held; Flame's effect also
/// requires the light to be on. A missing icon skips the add until a later sync. Feather's effect
/// removes fall damage and sets maximum fall speed to 5; that reflection write runs only after
/// Install found the field, because Has requires Feather to be enabled.
/// </summary>
static void SyncPassiveHud(Player p,bool lightOn){if(!p)return;var se=p.GetSEMan();if(se==null)return;foreach(int i in new[]{0,1,2,3,4}){int hash=JormungandrEmotes.StableHash(HudKey(i));bool wanted=Has(p,i)&&(i!=1||lightOn);bool has=se.HaveStatusEffect(hash);if(!wanted){if(has){se.RemoveStatusEffect(hash,true);Debug.Log("[Jormungandr/Relics] RELIC_PASSIVE_OFF "+All[i].Id);}continue;}if(has)continue;var icon=JormungandrWandererTrade.ItemIcon(All[i].Id);if(!icon)continue;if(!passiveHud.TryGetValue(i,out var e)||!e){e=ScriptableObject.CreateInstance<SE_Stats>();e.name=HudKey(i);e.m_ttl=0;if(i==3){e.m_fallDamageModifier=-1;FeatherSpeed.SetValue(e,5f);}passiveHud[i]=e;}
// Text and icon are refreshed before each add so they follow the current language.
e.m_name=All[i].Name;e.m_tooltip=All[i].Description;e.m_icon=icon;if(se.AddStatusEffect(e,true)!=null)Debug.Log("[Jormungandr/Relics] RELIC_PASSIVE_ON "+All[i].Id);}}
/// <summary>
/// Maximum fall speed field on the Feather's status effect, set by reflection in SyncPassiveHud.
/// </summary>
static readonly FieldInfo FeatherSpeed=AccessTools.Field(typeof(SE_Stats),"m_maxMaxFallSpeed");
/// <summary>
/// Plant methods called by GrowPlants through reflection; Install checks each one's presence and
/// return type before enabling Seed.
/// </summary>
static readonly MethodInfo PlantStatus=AccessTools.Method(typeof(Plant),"GetStatus",Type.EmptyTypes);
static readonly MethodInfo PlantGrow=AccessTools.Method(typeof(Plant),"Grow",Type.EmptyTypes);
static readonly MethodInfo PlantAge=AccessTools.Method(typeof(Plant),"TimeSincePlanted",Type.EmptyTypes);
static readonly MethodInfo PlantHealth=AccessTools.Method(typeof(Plant),"UpdateHealth",new[]{typeof(double)});
static readonly MethodInfo PlantGrowTime=AccessTools.Method(typeof(Plant),"GetGrowTime",Type.EmptyTypes);
/// <summary>
/// Forwards drawing to the vision subsystem.
/// </summary>
internal static void Draw(){JormungandrRelicVision.Draw();}
/// <summary>
/// Performs the same teardown as a player change, shuts down each subsystem, and destroys the
/// shared barrier material.
/// </summary>
internal static void Shutdown(){RemoveBarrierHud(current);ClearBarrierFragments();barrierPool=0;RemovePassiveHud(current);if(flame)UnityEngine.Object.Destroy(flame.gameObject);flame=null;current=null;eyeUntil=0;slowed.Clear();JormungandrRelicStillness.Shutdown();JormungandrRelicRemoteArt.Clear();JormungandrRelicPeace.Shutdown();JormungandrRelicNetwork.Clear();JormungandrRelicVision.Shutdown();if(barrierMaterial)UnityEngine.Object.Destroy(barrierMaterial);barrierMaterial=null;}
/// <summary>
/// Id gets the Jormungandr_Relic_ prefix, which is also the item prefab name that Find and the
/// tooltip code match against. Price defaults to 5 for passive and 10 for active relics unless a
/// non-negative price is given, as with Echo's 0.
/// </summary>
internal sealed class Relic{internal readonly string Id,De,En,EffectDe,EffectEn,Donor;internal readonly bool Passive;internal readonly int Cooldown,Price;internal bool Enabled,Registered;internal Relic(string id,string de,string en,string ed,string ee,string donor,bool passive,int cooldown,bool enabled,int price=-1){Id="Jormungandr_Relic_"+id;De=de;En=en;EffectDe=ed;EffectEn=ee;Donor=donor;Passive=passive;Cooldown=cooldown;Enabled=enabled;Price=price<0?passive?5:10:price;}internal string Name=>JormungandrWanderer.T(De,En);internal string Description=>JormungandrWanderer.T(EffectDe,EffectEn);}
/// <summary>
/// Saves each field's current value before multiplying it, so Restore can undo the changes in
/// order: Scale(SwimSpeed, 2) on a speed of 3 saves 3 and writes 6.
/// </summary>
sealed class Scope{internal object Target;internal bool Pickup,Swimming;internal readonly List<KeyValuePair<FieldInfo,float>> Original=new();internal void Scale(FieldInfo f,float m){float v=(float)f.GetValue(Target);Original.Add(new(f,v));f.SetValue(Target,v*m);}}
/// <summary>
/// Returns false for a missing target method or when Harmony rejects the patch, logging the reason;
/// callers use this result to decide whether a relic is enabled.
/// </summary>
static bool Patch(MethodBase m,string pre,string post,string final,Harmony h){if(m==null)return false;try{h.Patch(m,Hook(pre),Hook(post),null,Hook(final));return true;}catch(Exception e){Debug.LogWarning("[Jormungandr/Relics] hook "+m+": "+e.Message);return false;}}
/// <summary>
/// A null name yields no HarmonyMethod, which leaves that prefix, postfix or finalizer slot empty.
/// </summary>
static HarmonyMethod Hook(string s)=>s==null?null:new(typeof(JormungandrChronicleRelics),s);
}}

/*
 * Locks custom building pieces behind per-recipe flags stored in the local player's custom data.
 * Install registers each piece prefab by id and, on its first call, patches the game's piece table
 * and player checks through Harmony. After a flag changes through Grant or Clear, the caller uses
 * Refresh so the game rebuilds its menu under those patches. The patches add known recipe names to
 * the set the game builds from and strip locked pieces from the available lists. They also force
 * the requirement and availability checks to false and block placement with a message. Other
 * players are never affected. Shutdown removes the patches and empties the registry.
 */
using System;using System.Collections;using System.Collections.Generic;using System.Reflection;using HarmonyLib;using UnityEngine;
namespace JormungandrWorldSerpent{internal static class JormungandrWandererBuildingKnowledge{
 const string Key="jorm_wanderer_banner_recipe_v1";
 static readonly Dictionary<string,Piece>Pieces=new Dictionary<string,Piece>();
 static Harmony hooks;
 static readonly MethodInfo RefreshMethod=AccessTools.Method(typeof(Player),"UpdateAvailablePiecesList",Type.EmptyTypes);
 static readonly FieldInfo Available=AccessTools.Field(typeof(PieceTable),"m_availablePieces");
 static readonly FieldInfo Categories=AccessTools.Field(typeof(PieceTable),"m_availablePiecesByCategory");
 /// <summary>
 /// The banner has its own fixed key; every other id gets the decor prefix with the id appended.
 /// </summary>
 static string RecipeKey(string id)=>id=="Jormungandr_WorldSerpentBanner"?Key:"jorm_wanderer_decor_v1_"+id;
 /// <summary>
 /// True only for the local player when the stored value is exactly "1". The relic pedestal is
 /// never reported as known.
 /// </summary>
 internal static bool Known(Player p,string id="Jormungandr_WorldSerpentBanner")=>id!="Jormungandr_RelicPedestal"&&p&&p==Player.m_localPlayer&&p.m_customData!=null&&p.m_customData.TryGetValue(RecipeKey(id),out string v)&&v=="1";
 internal static bool AnyKnown(Player p){foreach(var r in JormungandrWandererDecorCatalog.Recipes)if(Known(p,r.Id))return true;return false;}
 /// <summary>
 /// Returns true only when it newly sets the flag. It does not refresh the menu itself.
 /// </summary>
 internal static bool Grant(Player p,string id){if(id=="Jormungandr_RelicPedestal"||!p||p!=Player.m_localPlayer||p.m_customData==null||Known(p,id)||!Pieces.ContainsKey(id))return false;p.m_customData[RecipeKey(id)]="1";return true;}
 /// <summary>
 /// Removes only the keys for ids listed in the decor catalog.
 /// </summary>
 internal static void Clear(Player p){if(p&&p==Player.m_localPlayer&&p.m_customData!=null)foreach(var r in JormungandrWandererDecorCatalog.Recipes)p.m_customData.Remove(RecipeKey(r.Id));}
 internal static void Refresh(Player p){try{if(p&&p==Player.m_localPlayer)RefreshMethod?.Invoke(p,null);}catch(Exception e){Debug.LogWarning("[Jormungandr/Wanderer] WANDERER_BUILD_REFRESH: "+e.Message);}}
 /// <summary>
 /// A placed instance named "X(Clone)" loses its 7-character suffix and becomes "X". If that name
 /// is not registered, the piece is matched by reference against the prefabs, and null means
 /// unregistered.
 /// </summary>
 static string Id(Piece piece){if(!piece)return null;string n=piece.gameObject.name;if(n.EndsWith("(Clone)",StringComparison.Ordinal))n=n.Substring(0,n.Length-7);if(Pieces.ContainsKey(n))return n;foreach(var kv in Pieces)if(kv.Value==piece)return kv.Key;return null;}
 /// <summary>
 /// Unregistered pieces are never locked.
 /// </summary>
 static bool Locked(Player p,Piece piece){string id=Id(piece);return id!=null&&!Known(p,id);}
 /// <summary>
 /// A repeated id keeps its first prefab. The patches are installed only once.
 /// </summary>
 internal static void Install(Piece prefab,string id){if(!Pieces.ContainsKey(id))Pieces.Add(id,prefab);if(hooks!=null)return;
   var available=AccessTools.Method(typeof(PieceTable),"UpdateAvailable",new[]{typeof(HashSet<string>),typeof(Player),typeof(bool),typeof(bool)});
   // Found by scanning because of overloads: it takes the first bool method with two parameters
   // whose first is a Piece.
   var have=Array.Find(typeof(Player).GetMethods(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic),m=>m.Name=="HaveRequirements"&&m.ReturnType==typeof(bool)&&m.GetParameters().Length==2&&m.GetParameters()[0].ParameterType==typeof(Piece));
   var place=AccessTools.Method(typeof(Player),"TryPlacePiece",new[]{typeof(Piece)});
   var can=AccessTools.Method(typeof(Player),"IsPieceAvailable",new[]{typeof(Piece)});
   // Every target is checked before Harmony is created, so a missing one leaves nothing patched.
   if(available==null||have==null||place==null||can==null||RefreshMethod==null||Available==null||Categories==null)throw new MissingMethodException("Native building knowledge interfaces unavailable");
   hooks=new Harmony("custom.jormungandr.worldserpent.wanderer_build_knowledge");
   // Priority.Last makes these postfixes run after others, so the forced false has the last word.
   try{hooks.Patch(available,prefix:new HarmonyMethod(typeof(JormungandrWandererBuildingKnowledge),nameof(AddKnownRecipe)),postfix:new HarmonyMethod(typeof(JormungandrWandererBuildingKnowledge),nameof(FilterLocked)){priority=Priority.Last});
    hooks.Patch(have,postfix:new HarmonyMethod(typeof(JormungandrWandererBuildingKnowledge),nameof(GateResult)){priority=Priority.Last});
    hooks.Patch(can,postfix:new HarmonyMethod(typeof(JormungandrWandererBuildingKnowledge),nameof(GateResult)){priority=Priority.Last});
    hooks.Patch(place,prefix:new HarmonyMethod(typeof(JormungandrWandererBuildingKnowledge),nameof(GatePlacement)));
    Debug.Log("[Jormungandr/Wanderer] WANDERER_BUILD_GATE: nativeMenu=True requirements=True placement=True");
   }catch{Shutdown();throw;}
 }
 internal static void Shutdown(){hooks?.UnpatchSelf();hooks=null;Pieces.Clear();}
 /// <summary>
 /// Copy-on-write: the first mismatch clones the set, keeping its comparer, and the caller's set is
 /// never changed. If every known name is present and every unknown one absent, the same instance
 /// is passed on.
 /// </summary>
 static void AddKnownRecipe(ref HashSet<string> __0,Player __1){if(!__1||__1!=Player.m_localPlayer||__0==null)return;HashSet<string> c=null;foreach(var kv in Pieces){if(!kv.Value)continue;bool k=Known(__1,kv.Key);if((c??__0).Contains(kv.Value.m_name)!=k){if(c==null)c=new HashSet<string>(__0,__0.Comparer);if(k)c.Add(kv.Value.m_name);else c.Remove(kv.Value.m_name);}}if(c!=null)__0=c;}
 static void FilterLocked(PieceTable __instance,Player __1){if(!__1||__1!=Player.m_localPlayer)return;
   HashSet<Piece> fast=Available.GetValue(__instance) as HashSet<Piece>;
   // Handles the available-pieces field as either a HashSet or a List.
   if(fast!=null){fast.RemoveWhere(p=>Locked(__1,p));}
   else if(Available.GetValue(__instance) is List<Piece> legacy){legacy.RemoveAll(p=>Locked(__1,p));}
   if(Categories.GetValue(__instance) is List<List<Piece>> cats)foreach(var l in cats)l?.RemoveAll(p=>Locked(__1,p));
 }
 /// <summary>
 /// Shared by the requirement and availability checks; it can only turn true into false.
 /// </summary>
 static void GateResult(Player __instance,Piece __0,ref bool __result){if(__instance==Player.m_localPlayer&&Locked(__instance,__0))__result=false;}
 /// <summary>
 /// Returning false skips the original method, so a locked piece is not placed and the player gets
 /// a German or English hint.
 /// </summary>
 static bool GatePlacement(Player __instance,Piece __0,ref bool __result){if(__instance!=Player.m_localPlayer||!Locked(__instance,__0))return true;__result=false;__instance.Message(MessageHud.MessageType.Center,JormungandrWanderer.T("Erlerne das Baurezept beim Wanderer.","Learn the building recipe from the Wanderer."));return false;}
}}

/*
 * Registers the chronicle and material items and their forge recipes, and runs every shrine trade.
 * Each exchange first runs a status check that returns a short code, which Message turns into
 * localized text, and only an "ok" code leads on to Transact. Transact takes payment, adds items
 * or grants knowledge, checks the inventory counts, and restores the inventory snapshot on any
 * failure. The static busy flag is set while a transaction runs, so checks made meanwhile report
 * "busy". The reflected AddItem, Changed and grid-position handles are resolved once, and checks
 * report "api" when one they need is missing.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
namespace JormungandrWorldSerpent{
internal static class JormungandrWandererTrade{
 internal const string Fragment="Jormungandr_ChronicleFragment01"; internal const string Title="Chronikfragment I – Die erste Grenze"; internal const string Description="Eine alte Inschrift: Nicht jede Kette hält etwas gefangen. Manche halten etwas fern."; internal const int Price=0;
 /// <summary>
 /// MaterialPrice is the Eitr or soft tissue cost of one ore lump or scale fragment. The Tissue and
 /// Eitr ids double as currency keys in CurrencyName.
 /// </summary>
 internal const string Splitter="Jormungandr_WandererScaleFragment"; internal const string Lump="Jormungandr_WandererOreLump"; internal const string Tissue="Softtissue"; internal const string Eitr="Eitr"; internal const int MaterialPrice=45;
 /// <summary>
 /// Transact casts the reflected AddItem result to bool, so Check and BarterStatus also require
 /// that return type. Changed(bool,bool) is only invoked after a rollback, and GridPosition is read
 /// and restored as an opaque object.
 /// </summary>
 private static bool busy; private static readonly MethodInfo AddItem=AccessTools.Method(typeof(Inventory),"AddItem",new[]{typeof(ItemDrop.ItemData)}); private static readonly MethodInfo Changed=AccessTools.Method(typeof(Inventory),"Changed",new[]{typeof(bool),typeof(bool)}); private static readonly FieldInfo GridPosition=AccessTools.Field(typeof(ItemDrop.ItemData),"m_gridPos");
 /// <summary>
 /// Any id not listed here, including the scale id itself, falls through to the plural scales
 /// label.
 /// </summary>
 internal static string CurrencyName(string id){switch(id){case "Jormungandr_Schlangenherz":return JormungandrWanderer.T("Schlangenherz","Serpent Heart");case "Jormungandr_Schlangenerz":return JormungandrWanderer.T("Schlangenerz","Serpent ore");case "Jormungandr_Schlangenmetall":return JormungandrWanderer.T("Schlangenmetall","Serpent metal");case Tissue:return JormungandrWanderer.T("Weiches Gewebe","Soft tissue");case Eitr:return JormungandrWanderer.T("Veredeltes Eitr","Refined eitr");default:return JormungandrWanderer.T("Schuppen","Scales");}}
 /// <summary>
 /// Only the scale currency has a singular form, so 1 gives "1 Scale" and 2 gives "2 Scales". Every
 /// other id uses CurrencyName whatever the amount.
 /// </summary>
 internal static string CurrencyAmount(string id,int amount){return amount+" "+(id=="Jormungandr_Schuppe"&&amount==1?JormungandrWanderer.T("Schuppe","Scale"):CurrencyName(id));}
 internal static string MaterialName(bool ore){return ore?JormungandrWanderer.T("Schlangenerzklumpen","Serpent ore lump"):JormungandrWanderer.T("Schuppensplitter","Scale fragment");}
 /// <summary>
 /// Registers chronicle chapters 0 to 4 as one-per-stack materials built from the Stone prefab. Ids
 /// already known to ItemManager are skipped, so a repeated call adds nothing twice. Rejected items
 /// throw, while failed art on a graphical client only logs a warning and keeps the stock look. Art
 /// is skipped entirely when headless.
 /// </summary>
 internal static void Register(){for(int i=0;i<5;i++){string id=JormungandrWandererChronicle.Id(i);if(ItemManager.Instance.GetItem(id)!=null)continue;var item=new CustomItem(id,"Stone",new ItemConfig{Name=JormungandrWandererChronicle.TitleDe(i),Description=JormungandrWandererChronicle.DescriptionDe(i),StackSize=1});if(!item.ItemDrop)throw new InvalidOperationException("Chronicle item template missing: "+id);var s=item.ItemDrop.m_itemData.m_shared;s.m_itemType=ItemDrop.ItemData.ItemType.Material;s.m_weight=.2f;s.m_value=0;s.m_useDurability=false;item.ItemDrop.m_autoDestroy=false;if(!ItemManager.Instance.AddItem(item))throw new InvalidOperationException("Chronicle item rejected: "+id);JormungandrLocalization.RegisterItem(item.ItemDrop);if(!JormungandrNetworkSession.Headless){try{JormungandrWandererArt.BuildChronicleArt(item.ItemDrop,i);}catch(Exception e){Debug.LogWarning("[Jormungandr/Wanderer] Chronicle art fallback: "+e.Message);} }JormungandrWorldForge.ApplyModelIcon(item.ItemDrop); Debug.Log("[Jormungandr/Wanderer] WANDERER_TRADE_REGISTER: fragment="+(i+1)+" legacy_only=true");}
 // The two forge recipes turn 8 scale fragments into one scale and 7 ore lumps into one serpent
 // ore, each also costing 3 coal.
 RegisterMaterial(false);RegisterMaterial(true);RegisterRecipe("Jormungandr_ReformScale","Jormungandr_Schuppe",Splitter,8);RegisterRecipe("Jormungandr_ReformOre","Jormungandr_Schlangenerz",Lump,7);
 // Logs which reflected inventory members resolved, which explains later "api" statuses.
 Debug.Log("[Jormungandr/Wanderer] WANDERER_TRADE_API: add="+(AddItem!=null&&AddItem.ReturnType==typeof(bool))+" changedBoolBool="+(Changed!=null)+" grid="+(GridPosition!=null));}
 /// <summary>
 /// The ore lump is cloned from CopperOre and the fragment from SerpentScale, both stacking to 50.
 /// m_dropPrefab is pointed at the item's own object because Is and Count identify items by
 /// drop-prefab name. Unlike the chronicles, art is built before AddItem here.
 /// </summary>
 static void RegisterMaterial(bool ore){string id=ore?Lump:Splitter;if(ItemManager.Instance.GetItem(id)!=null)return;var item=new CustomItem(id,ore?"CopperOre":"SerpentScale",new ItemConfig{Name=ore?"Schlangenerzklumpen":"Schuppensplitter",Description=ore?"Ein kleiner Erzklumpen aus der Tiefe. Sieben lassen sich an der Weltenschmiede verbinden.":"Ein Bruchstück einer alten Schuppe. Acht lassen sich an der Weltenschmiede verbinden.",StackSize=50});if(!item.ItemDrop)throw new InvalidOperationException("Missing material template: "+id);var s=item.ItemDrop.m_itemData.m_shared;s.m_itemType=ItemDrop.ItemData.ItemType.Material;s.m_weight=ore?.8f:.6f;s.m_value=0;s.m_useDurability=false;item.ItemDrop.m_autoDestroy=false;item.ItemDrop.m_itemData.m_dropPrefab=item.ItemDrop.gameObject;if(!JormungandrNetworkSession.Headless){try{JormungandrWandererArt.BuildMaterialArt(item.ItemDrop,ore);}catch(Exception e){Debug.LogWarning("[Jormungandr/Wanderer] WANDERER_MATERIAL_ART fallback: "+e.Message);}} if(!ItemManager.Instance.AddItem(item))throw new InvalidOperationException("Material rejected: "+id);JormungandrWorldForge.ApplyModelIcon(item.ItemDrop);Debug.Log("[Jormungandr/Wanderer] WANDERER_MATERIAL_REGISTER: "+id+" dropPrefab="+item.ItemDrop.m_itemData.m_dropPrefab.name+" type="+s.m_itemType);}
 /// <summary>
 /// Every recipe yields one item at the Weltenschmiede station from level 1, taking the given input
 /// amount plus 3 coal.
 /// </summary>
 static void RegisterRecipe(string name,string output,string input,int amount){var c=new RecipeConfig{Name=name,Item=output,Amount=1,Enabled=true,CraftingStation="Jormungandr_Weltenschmiede_Rebuilt",MinStationLevel=1};c.AddRequirement(input,amount);c.AddRequirement("Coal",3);if(!ItemManager.Instance.AddRecipe(new CustomRecipe(c)))throw new InvalidOperationException("Recipe rejected: "+name);Debug.Log("[Jormungandr/Wanderer] WANDERER_MATERIAL_RECIPE: "+name+" input="+amount+" coal=3");}
 /// <summary>
 /// Diagnostic only: it returns early until both ObjectDB and ZNetScene exist, then logs whether
 /// each material is present in each registry. samePrefab reports whether the two lookups return
 /// the same object.
 /// </summary>
 internal static void AuditNativeMaterials(){if(!ObjectDB.instance||!ZNetScene.instance)return;var spawnNames=ZNetScene.instance.GetPrefabNames();foreach(var id in new[]{Splitter,Lump}){var odb=ObjectDB.instance.GetItemPrefab(id);var scene=ZNetScene.instance.GetPrefab(id);Debug.Log("[Jormungandr/Wanderer] WANDERER_MATERIAL_NATIVE: id="+id+" objectDB="+(odb!=null)+" netScene="+(scene!=null)+" spawnList="+(spawnNames!=null&&spawnNames.Contains(id))+" itemDrop="+(odb&&odb.GetComponent<ItemDrop>()!=null)+" samePrefab="+(odb==scene));}}
 /// <summary>
 /// Items without a drop prefab never match any id.
 /// </summary>
 static bool Is(ItemDrop.ItemData item,string id){return item!=null&&item.m_dropPrefab&&item.m_dropPrefab.name==id;}
 /// <summary>
 /// Sums stack sizes of matching items, and returns 0 for a missing player or inventory.
 /// </summary>
 internal static int Count(Player player,string id){return player&&player.GetInventory()!=null?player.GetInventory().GetAllItems().Where(x=>Is(x,id)).Sum(x=>x.m_stack):0;}
 /// <summary>
 /// Returns null until ObjectDB exists, which status checks report as "reward".
 /// </summary>
 static GameObject Reward(string id){return ObjectDB.instance!=null?ObjectDB.instance.GetItemPrefab(id):null;}
 internal static Sprite MaterialIcon(bool ore){return ItemIcon(ore?Lump:Splitter);}
 /// <summary>
 /// Returns the first icon of the item's shared data, or null if the prefab, ItemDrop or icons are
 /// missing.
 /// </summary>
 internal static Sprite ItemIcon(string id){var prefab=Reward(id);var item=prefab?prefab.GetComponent<ItemDrop>():null;var icons=item?item.m_itemData.m_shared.m_icons:null;return icons!=null&&icons.Length>0?icons[0]:null;}
 /// <summary>
 /// Paying with the chapter's own legacy fragment costs exactly 1; any other currency costs the
 /// chronicle's listed price.
 /// </summary>
 internal static int ChapterPrice(int chapter,string currency){return currency==JormungandrWandererChronicle.Id(chapter)?1:JormungandrWandererChronicle.Cost(chapter);}
 /// <summary>
 /// Each chapter accepts one currency. It is the legacy fragment when the player has one available,
 /// otherwise Serpent Heart for chapter index 3 and scales for every other chapter.
 /// </summary>
 internal static string[] ChapterCurrencies(Player player,int chapter){return JormungandrWandererChronicle.LegacyAvailable(player,chapter)?new[]{JormungandrWandererChronicle.Id(chapter)}:chapter==3?new[]{"Jormungandr_Schlangenherz"}:new[]{"Jormungandr_Schuppe"};}
 /// <summary>
 /// The checks run in a fixed order, and the first failure decides the code. Chapter trades add no
 /// item, so AddItem and free space are not checked here, unlike Check.
 /// </summary>
 internal static string Status(JormungandrWandererShrine shrine,Player player,int chapter,string currency){if(!JormungandrWandererChronicle.Valid(chapter))return "unavailable";if(!shrine||!shrine.Ready||!shrine.InRange(player)||player!=Player.m_localPlayer)return "range";if(JormungandrWandererChronicle.Known(player,chapter))return "known";if(!JormungandrWandererChronicle.Available(player,chapter))return "locked";if(!ChapterCurrencies(player,chapter).Contains(currency))return "unavailable";if(busy)return "busy";if(Changed==null||GridPosition==null||player.m_customData==null)return "api";return Count(player,currency)>=ChapterPrice(chapter,currency)?"ok":"materials";}
 /// <summary>
 /// Relics need chronicle index 4 known. Relic 14 is the echo: an already-known echo is reported
 /// before range or payment, and it is priced as unique so carrying one returns "owned".
 /// </summary>
 internal static string RelicStatus(JormungandrWandererShrine shrine,Player player,JormungandrChronicleRelics.Relic relic){if(!JormungandrWandererChronicle.Known(player,4))return "reliclocked";if(!relic.Enabled||!relic.Registered)return "relicpreview";if(relic==JormungandrChronicleRelics.All[14]){if(JormungandrWandererEcho.Known(player))return "echoknown";if(player.m_customData==null)return "api";}return Check(shrine,player,relic.Id,"Jormungandr_Schuppe",relic.Price,relic==JormungandrChronicleRelics.All[14]);}
 /// <summary>
 /// The echo is granted only after the scale payment has succeeded.
 /// </summary>
 internal static string ExchangeRelic(JormungandrWandererShrine shrine,Player player,JormungandrChronicleRelics.Relic relic){string status=RelicStatus(shrine,player,relic);if(status!="ok")return status;string result=Transact(player,relic.Id,"Jormungandr_Schuppe",relic.Price);if(result=="ok"&&relic==JormungandrChronicleRelics.All[14])JormungandrWandererEcho.Grant(player);return result;}
 /// <summary>
 /// Needs chronicle index 1 known. An ore lump costs 45 Eitr and a scale fragment costs 45 soft
 /// tissue.
 /// </summary>
 internal static string MaterialStatus(JormungandrWandererShrine shrine,Player player,bool ore){if(!JormungandrWandererChronicle.Known(player,1))return "materiallocked";return Check(shrine,player,ore?Lump:Splitter,ore?Eitr:Tissue,MaterialPrice,false);}
 /// <summary>
 /// The banner recipe is paid with a banner kit instead of its normal currency whenever the player
 /// carries at least one kit. The price stays r.Price either way.
 /// </summary>
 internal static string DecorCurrency(Player player,WandererDecorRecipe r){return r.Id=="Jormungandr_WorldSerpentBanner"&&Count(player,"Jormungandr_WorldSerpentBannerKit")>0?"Jormungandr_WorldSerpentBannerKit":r.Currency;}
 /// <summary>
 /// Same gate order as Status, with decor-specific codes. A recipe already learned reports
 /// "recipeknown" before the chronicle index 2 lock is checked.
 /// </summary>
 internal static string DecorStatus(JormungandrWandererShrine shrine,Player player,WandererDecorRecipe r){if(r==null||JormungandrWandererDecorCatalog.Find(r.Id)==null)return "unavailable";if(!shrine||!shrine.Ready||!shrine.InRange(player)||player!=Player.m_localPlayer)return "range";if(JormungandrWandererBuildingKnowledge.Known(player,r.Id))return "recipeknown";if(!JormungandrWandererChronicle.Known(player,2))return "bannerlocked";if(!r.Ready)return "reward";if(busy)return "busy";if(Changed==null||GridPosition==null||player.m_customData==null)return "api";return Count(player,DecorCurrency(player,r))>=r.Price?"ok":"materials";}
 /// <summary>
 /// Passing the recipe id puts Transact in learn mode, so it takes payment and grants knowledge but
 /// adds no item. Refresh runs only after a successful grant.
 /// </summary>
 internal static string ExchangeDecor(JormungandrWandererShrine shrine,Player player,WandererDecorRecipe r){string status=DecorStatus(shrine,player,r);if(status!="ok")return status;string result=Transact(player,null,DecorCurrency(player,r),r.Price,r.Id);if(result=="ok"){JormungandrWandererBuildingKnowledge.Refresh(player);player.Message(MessageHud.MessageType.Center,JormungandrWanderer.T("Baurezept freigeschaltet: ","Building recipe unlocked: ")+r.Name);}return result;}
 /// <summary>
 /// Shared gate for item rewards. With unique set, any carried copy blocks the trade. The space
 /// check uses the requested amount, so five gift copies need room for five.
 /// </summary>
 static string Check(JormungandrWandererShrine shrine,Player player,string rewardId,string currency,int price,bool unique,int amount=1){if(!shrine||!shrine.Ready||!shrine.InRange(player)||player!=Player.m_localPlayer)return "range";if(busy)return "busy";if(AddItem==null||AddItem.ReturnType!=typeof(bool)||Changed==null||GridPosition==null)return "api";if(!Reward(rewardId))return "reward";if(unique&&Count(player,rewardId)>0)return "owned";if(Count(player,currency)<price)return "materials";if(!player.GetInventory().CanAddItem(Reward(rewardId),amount))return "space";return "ok";}
 /// <summary>
 /// Codes without a case here, such as "busy" and "unavailable", fall to the generic message.
 /// </summary>
 internal static string Message(string status){switch(status){case "echoknown":return JormungandrWanderer.T("Erinnerungen dauerhaft freigeschaltet.","Memories permanently unlocked.");case "reliclocked":return JormungandrWanderer.T("Schalte zuerst Chronik V frei.","Unlock Chronicle V first.");case "relicpreview":return JormungandrWanderer.T("Vorschau – Effekt noch nicht verfügbar.","Preview – effect not available yet.");case "locked":return JormungandrWanderer.T("Schalte zuerst die vorherige Chronik frei.","Unlock the previous chronicle first.");case "recipeknown":return JormungandrWanderer.T("Dauerhaft freigeschaltet.","Permanently unlocked.");case "bannerlocked":return JormungandrWanderer.T("Entschlüssle zuerst Chronik III.","Decipher Chronicle III first.");case "chapter4locked":return JormungandrWanderer.T("Schalte zuerst Chronik IV frei.","Unlock Chronicle IV first.");case "materiallocked":return JormungandrWanderer.T("Entschlüssle zuerst Chronik II.","Decipher Chronicle II first.");case "known":return JormungandrWanderer.T("Dauerhaft freigeschaltet.","Permanently unlocked.");case "ok":return JormungandrWanderer.T("Einverstanden. Hüte, was du erfährst.","Agreed. Guard what you learn.");case "owned":return JormungandrWanderer.T("Du trägst dieses Fragment bereits bei dir.","You already carry this fragment.");case "materials":return JormungandrWanderer.T("Dir fehlen die verlangten Materialien.","You lack the requested materials.");case "space":return JormungandrWanderer.T("Dein Inventar braucht Platz.","Your inventory needs space.");case "api":return JormungandrWanderer.T("Inventarschnittstelle nicht verfügbar.","Inventory interface unavailable.");case "reward":return JormungandrWanderer.T("Die Ware ist noch nicht verfügbar.","The goods are not yet available.");case "range":return JormungandrWanderer.T("Du bist zu weit entfernt.","You are too far away.");default:return JormungandrWanderer.T("Der Tausch ist momentan nicht möglich.","The exchange is currently unavailable.");} }
 /// <summary>
 /// Passing chapter puts Transact in legacy mode, which grants the chronicle inside the
 /// transaction. NotifyUnlocked runs only when the whole transaction succeeded.
 /// </summary>
 internal static string Exchange(JormungandrWandererShrine shrine,Player player,int chapter,string currency){string status=Status(shrine,player,chapter,currency);if(status!="ok")return status;string result=Transact(player,null,currency,ChapterPrice(chapter,currency),chapter:chapter);if(result=="ok")JormungandrWandererChronicle.NotifyUnlocked(player,chapter);return result;}
 internal static string ExchangeMaterial(JormungandrWandererShrine shrine,Player player,bool ore){string status=MaterialStatus(shrine,player,ore);return status!="ok"?status:Transact(player,ore?Lump:Splitter,ore?Eitr:Tissue,MaterialPrice);}
 /// <summary>
 /// True gives serpent ore and false gives scales; the other id is the payment.
 /// </summary>
 internal static string BarterId(bool ore){return ore?"Jormungandr_Schlangenerz":"Jormungandr_Schuppe";}
 /// <summary>
 /// Trades one for one within 1 to 50 units and needs chronicle index 3 known. For example, ore
 /// true with amount 12 needs 12 scales and yields 12 serpent ore. Free space is not checked here.
 /// </summary>
 internal static string BarterStatus(JormungandrWandererShrine shrine,Player player,bool ore,int amount){if(amount<1||amount>50)return "unavailable";if(!JormungandrWandererChronicle.Known(player,3))return "chapter4locked";if(!shrine||!shrine.Ready||!shrine.InRange(player)||player!=Player.m_localPlayer)return "range";if(busy)return "busy";if(AddItem==null||AddItem.ReturnType!=typeof(bool)||Changed==null||GridPosition==null)return "api";if(!Reward(BarterId(ore)))return "reward";return Count(player,BarterId(!ore))>=amount?"ok":"materials";}
 internal static string ExchangeBarter(JormungandrWandererShrine shrine,Player player,bool ore,int amount){string status=BarterStatus(shrine,player,ore,amount);return status!="ok"?status:Transact(player,BarterId(ore),BarterId(!ore),amount,amount:amount);}
 /// <summary>
 /// The payment price is 0, so no serpent metal is removed, because the payment loop stops at once.
 /// Only the 1 to 10 copy range and Check gate the gift, and an optional building recipe is granted
 /// if the player lacks it.
 /// </summary>
 internal static string GiveGift(JormungandrWandererShrine shrine,Player player,string rewardId,int amount=1,string giftRecipe=null){const string payment="Jormungandr_Schlangenmetall";if(amount<1||amount>10)return "unavailable";string status=Check(shrine,player,rewardId,payment,0,false,amount);if(status!="ok")return status;return Transact(player,rewardId,payment,0,amount:amount,giftRecipe:giftRecipe);}
 internal static string PersonalExchange(JormungandrWandererShrine shrine,Player player,string reward,string payment,int price,int amount){string status=Check(shrine,player,reward,payment,price,false,amount);return status!="ok"?status:Transact(player,reward,payment,price,amount:amount);}
 /// <summary>
 /// The mode is learn when recipe is set, legacy when chapter is at least 0, and item reward
 /// otherwise. The live item list is used only if GetAllItems returns the same list twice, since
 /// rollback rewrites that list in place. Payment is taken from the snapshot in order until price
 /// is covered. Each reward copy is added with a stack of 1 and the count is checked after each
 /// add: with 2 carried and amount 3, the expected counts are 3, 4 and 5. On any exception the list
 /// is refilled with just the snapshot items, with their old stacks and grid slots, dropping added
 /// copies, and the result is "unavailable". The finally block clears busy on every return path,
 /// early ones included.
 /// </summary>
 static string Transact(Player player,string rewardId,string currency,int price,string recipe=null,int amount=1,string giftRecipe=null,int chapter=-1){bool learn=recipe!=null,legacy=chapter>=0,reward=!learn&&!legacy;busy=true;try{var inv=player.GetInventory();var live=inv.GetAllItems();if(!ReferenceEquals(live,inv.GetAllItems()))return "unavailable";var snap=live.ToArray();var stacks=snap.Select(x=>x.m_stack).ToArray();var grids=snap.Select(x=>GridPosition.GetValue(x)).ToArray();var prefab=reward?Reward(rewardId):null;var item=prefab?prefab.GetComponent<ItemDrop>():null;if(reward&&!item)return "unavailable";if(learn&&JormungandrWandererBuildingKnowledge.Known(player,recipe))return "recipeknown";int beforeOutput=reward?Count(player,rewardId):0,beforeCurrency=Count(player,currency);try{int remaining=price;foreach(var inventoryItem in snap){if(remaining==0)break;if(Is(inventoryItem,currency)){int pay=Math.Min(inventoryItem.m_stack,remaining);if(pay>0){if(!inv.RemoveItem(inventoryItem,pay))throw new InvalidOperationException("Payment rejected");remaining-=pay;}}}if(remaining!=0)throw new InvalidOperationException("Incomplete payment");if(reward)for(int copy=0;copy<amount;copy++){var clone=item.m_itemData.Clone();clone.m_dropPrefab=prefab;clone.m_stack=1;var added=AddItem.Invoke(inv,new object[]{clone});if(!(added is bool)||!(bool)added||Count(player,rewardId)!=beforeOutput+copy+1)throw new InvalidOperationException("Reward rejected");}if(Count(player,currency)!=beforeCurrency-price)throw new InvalidOperationException("Payment verification failed");if(learn&&!JormungandrWandererBuildingKnowledge.Grant(player,recipe))throw new InvalidOperationException("Recipe grant rejected");if(giftRecipe!=null&&!JormungandrWandererBuildingKnowledge.Known(player,giftRecipe)&&!JormungandrWandererBuildingKnowledge.Grant(player,giftRecipe))throw new InvalidOperationException("Gift recipe grant rejected");if(legacy&&!JormungandrWandererChronicle.Grant(player,chapter))throw new InvalidOperationException("Chronicle grant rejected");}catch(Exception error){live.Clear();for(int i=0;i<snap.Length;i++){snap[i].m_stack=stacks[i];GridPosition.SetValue(snap[i],grids[i]);live.Add(snap[i]);}try{Changed.Invoke(inv,new object[]{true,false});}catch(Exception notify){Debug.LogWarning("[Jormungandr/Wanderer] WANDERER_TRADE rollback notify: "+notify.Message);}Debug.LogWarning("[Jormungandr/Wanderer] WANDERER_TRADE rollback: "+error.Message);return "unavailable";}Debug.Log("[Jormungandr/Wanderer] WANDERER_TRADE success: reward="+(learn?recipe+"_recipe":legacy?"chronicle_"+(chapter+1):rewardId)+" paid="+price+" currency="+currency);return "ok";}finally{busy=false;}}
}}

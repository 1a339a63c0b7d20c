/*
 * Registers a rune crafting item, builds recipes and wine-red material swaps for the "_Hass"
 * variants, and makes a dropped, armed rune turn into a vessel at sea. Install hooks Register to
 * the vanilla prefab and item events and VerifyRegistration to the registered events. Register
 * hands RegisterCore and a client-side visual step to the shared registration helper. RegisterCore
 * clones a template prefab and attaches the throw component. That component keeps its armed flag
 * and expiry in the ZDO, so every peer can read them but only the owner acts on them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
namespace JormungandrWorldSerpent;
/// <summary>
/// wine maps each source material to its recolored clone, so each petrol material is copied once
/// and then reused by every renderer that shares it; this class only ever adds to it.
/// </summary>
internal static class JormungandrHateContent{static readonly Dictionary<Material, Material> wine=new();static readonly JormungandrOptionalVisualRegistration registration=new();
 /// <summary>
 /// installed keeps Install from subscribing twice; runeItem holds the registered or already
 /// existing rune for the visual step.
 /// </summary>
 static CustomItem runeItem;static bool installed;
 /// <summary>
 /// Matching is exact and case-sensitive, and null gives false: "Axe_Hass" matches, "Axe_hass" does
 /// not.
 /// </summary>
 internal static bool Variant(string id)=>id!=null&&id.EndsWith("_Hass",StringComparison.Ordinal);
 /// <summary>
 /// Accepts the base id or its "_Hass" form only, e.g. basis "Helm" matches "Helm" and "Helm_Hass".
 /// </summary>
 internal static bool Armor(string id,string basis)=>id==basis||id==basis+"_Hass";
 /// <summary>
 /// Arrows and bolts cost one scale and one serpent metal, while every other item consumes amount
 /// copies of its base item plus one rune. Only items crafted singly get upgrade costs, which add
 /// nothing at craft time and cost per level upgradeMetal/3 metal (at least 1) and one scale, e.g.
 /// 10 gives 3 and 2 gives 1.
 /// </summary>
 internal static ItemConfig Recipe(string basis,string label,int amount,int upgradeMetal)
 {ItemConfig recipe=new(){Name="Jörmungandr – "+label+" · Hass des Meeres",Description="Weinrote Ausführung der Weltenschlange. 30 % stärkere Grundwerte als die normale Ausführung; Effekte und Setboni bleiben gleich.",CraftingStation="Jormungandr_Weltenschmiede_Rebuilt",RepairStation="Jormungandr_Weltenschmiede_Rebuilt",MinStationLevel=1,Amount=amount};if(basis=="JRM_Pfeil"||basis=="JRM_Bolzen"){recipe.AddRequirement("Jormungandr_Schuppe",1);recipe.AddRequirement("Jormungandr_Schlangenmetall",1);}else{recipe.AddRequirement(basis,amount);recipe.AddRequirement("Jormungandr_HassRune",1);}if(amount==1){recipe.AddRequirement("Jormungandr_Schlangenmetall",0,Mathf.Max(1,upgradeMetal/3));recipe.AddRequirement("Jormungandr_Schuppe",0,1);}return recipe;}
 /// <summary>
 /// Colors that Petrol rejects come back unchanged. Strength is max(g,b)/0.36 clamped to 0.35..1.5
 /// and scales a fixed dark red, with alpha kept: g 0.18, b 0.27 gives 0.75 and so (0.255, 0.056,
 /// 0.09).
 /// </summary>
 internal static Color Wine(Color original){if(!JormungandrPolishRules.Petrol(original.r,original.g,original.b))return original;float strength=Mathf.Clamp(Mathf.Max(original.g,original.b)/.36f,.35f,1.5f);return new Color(.34f*strength,.075f*strength,.12f*strength,original.a);}
 /// <summary>
 /// Does nothing on headless sessions or for a destroyed visual. Each material, inactive children
 /// included, is judged by its _Color, or by white when it has none; a matching material is swapped
 /// for its cached clone. The clone's color properties all take Wine of that _Color, and a visible
 /// emission above 0.01 becomes a fixed dark red. The array is written back only if a slot changed,
 /// because the sharedMaterials getter returns a copy.
 /// </summary>
 internal static void ColorVisual(GameObject visual){if(JormungandrNetworkSession.Headless||!visual)return;foreach(Renderer renderer in visual.GetComponentsInChildren<Renderer>(true)){Material[] materials=renderer.sharedMaterials;bool changed=false;for(int i=0;i<materials.Length;i++){Material material=materials[i];if(!material)continue;Color color=material.HasProperty("_Color")?material.GetColor("_Color"):Color.white;if(!JormungandrPolishRules.Petrol(color.r,color.g,color.b))continue;if(!wine.TryGetValue(material,out Material replacement)){replacement=new Material(material){name=material.name+" · Weinrot"};foreach(string property in new[]{"_Color","_BaseColor","_TintColor"}){if(replacement.HasProperty(property))replacement.SetColor(property,Wine(color));}if(replacement.HasProperty("_EmissionColor")&&replacement.GetColor("_EmissionColor").maxColorComponent>.01f)replacement.SetColor("_EmissionColor",new Color(.23f,.025f,.055f));wine[material]=replacement;}materials[i]=replacement;changed=true;}if(changed)renderer.sharedMaterials=materials;}}
 /// <summary>
 /// Both availability events and both registered events reach Register; RegisterCore reuses an
 /// existing item, so repeated calls do not add a second rune.
 /// </summary>
 internal static void Install(){if(installed)return;installed=true;PrefabManager.OnVanillaPrefabsAvailable+=Register;ItemManager.OnVanillaItemsAvailable+=Register;ItemManager.OnItemsRegistered+=VerifyRegistration;PrefabManager.OnPrefabsRegistered+=VerifyRegistration;}
 /// <summary>
 /// On non-headless clients the visual step builds the rune art; if that throws, any partly built
 /// "Erstarrte Hass-Rune" child under attach is destroyed so the template's own look remains, and a
 /// warning is logged. The model icon is applied either way, on headless sessions too.
 /// </summary>
 static void Register(){registration.TryEnsure(RegisterCore,()=>{if(!JormungandrNetworkSession.Headless){try{BuildRuneArt(runeItem);}catch(Exception error){Transform attachment=runeItem.ItemDrop.transform.Find("attach");if(attachment){Transform art=attachment.Find("Erstarrte Hass-Rune");if(art)UnityEngine.Object.DestroyImmediate(art.gameObject);}Debug.LogWarning("[Hass-Rune] Darstellung nutzt die sichere Item-Vorlage: "+error);}}JormungandrWorldForge.ApplyModelIcon(runeItem.ItemDrop);},error=>Debug.LogError("[Hass-Rune] Registrierung: "+error));}
 /// <summary>
 /// Returns true at once if the item already exists. Otherwise it takes the first loaded template
 /// of Ruby, Amber and Stone and returns false when none is loaded, which leaves a later call to
 /// retry. A template without ItemDrop or a rejected AddItem throws instead. The clone weighs 1,
 /// counts as a material and is not auto-destroyed. The Floating, surface-loot and throw components
 /// are each added only if missing.
 /// </summary>
 static bool RegisterCore(){CustomItem existing=ItemManager.Instance.GetItem("Jormungandr_HassRune");if(existing!=null){runeItem=existing;return true;}string reference=new[]{"Ruby","Amber","Stone"}.FirstOrDefault(name=>PrefabManager.Instance.GetPrefab(name));if(reference==null){Debug.LogWarning("[Hass-Rune] Item-Vorlagen noch nicht verfügbar; erneuter Versuch bei fertiger Item-Datenbank.");return false;}CustomItem item=new("Jormungandr_HassRune",reference,new ItemConfig{Name="Hass-Rune",Description="Im Zorn des Meeres gezeichnet. Zu jeder Zeit sehnt sie sich nach dem Meer",StackSize=1});if(item.ItemDrop==null)throw new InvalidOperationException("Hass-Rune: Vorlage ohne ItemDrop: "+reference);item.ItemDrop.m_itemData.m_shared.m_weight=1f;item.ItemDrop.m_itemData.m_shared.m_itemType=ItemDrop.ItemData.ItemType.Material;item.ItemDrop.m_autoDestroy=false;if(!ItemManager.Instance.AddItem(item))throw new InvalidOperationException("Hass-Rune konnte nicht zum ItemManager hinzugefügt werden.");runeItem=item;if(!item.ItemDrop.GetComponent<Floating>())item.ItemDrop.gameObject.AddComponent<Floating>();if(!item.ItemDrop.GetComponent<JormungandrSurfaceLoot>())item.ItemDrop.gameObject.AddComponent<JormungandrSurfaceLoot>();if(!item.ItemDrop.GetComponent<JormungandrHateRuneThrow>())item.ItemDrop.gameObject.AddComponent<JormungandrHateRuneThrow>();JormungandrDiagnostics.Event("HASS_RUNE_REGISTERED","prefab=Jormungandr_HassRune reference="+reference);return true;}
 /// <summary>
 /// Retries Register first, then logs where the prefab is found; a missing ObjectDB or ZNetScene
 /// instance reads as false.
 /// </summary>
 static void VerifyRegistration(){Register();bool manager=ItemManager.Instance.GetItem("Jormungandr_HassRune")!=null;bool objectDb=ObjectDB.instance&&ObjectDB.instance.m_items.Exists(prefab=>prefab&&prefab.name=="Jormungandr_HassRune");bool scene=ZNetScene.instance&&ZNetScene.instance.GetPrefab("Jormungandr_HassRune");JormungandrDiagnostics.Event("HASS_RUNE_STATUS","prefab=Jormungandr_HassRune manager="+manager+" objectDB="+objectDb+" scene="+scene);}
 // Fest aufgeschweißte, achtfach gefacetete Rune: zwei kegelförmige Hälften,
 // breit genug, um trotz Item-Rotation als ovale Scheibe statt als Strich zu lesen.
 static void BuildRuneArt(CustomItem item){Transform attachment=item.ItemDrop.transform.Find("attach");if(!attachment)return;Renderer[] ruby=attachment.GetComponentsInChildren<Renderer>(true);GameObject art=new("Erstarrte Hass-Rune");art.transform.SetParent(attachment,false);Mesh mesh=new(){name="Jorm147 closed faceted rune"};List<Vector3> vertices=new(){new(-.20f,.42f,0),new(-.38f,.22f,0),new(-.38f,-.22f,0),new(-.20f,-.42f,0),new(.20f,-.42f,0),new(.38f,-.22f,0),new(.38f,.22f,0),new(.20f,.42f,0)};vertices.Add(new(0,0,-.17f));vertices.Add(new(0,0,.17f));var triangles=new List<int>();for(int i=0;i<8;i++){int next=(i+1)%8;triangles.AddRange(new[]{i,next,8,next,i,9});}mesh.SetVertices(vertices);mesh.SetTriangles(triangles,0);mesh.RecalculateNormals();mesh.RecalculateBounds();art.AddComponent<MeshFilter>().sharedMesh=mesh;Material source=ruby.Select(renderer=>renderer.sharedMaterial).FirstOrDefault(material=>material!=null&&material.shader!=null);Shader shader=source!=null?source.shader:Shader.Find("Standard")??Shader.Find("Custom/Creature");if(shader==null)throw new InvalidOperationException("Kein gültiger Shader für die Hass-Rune verfügbar.");Material stone=source!=null?new Material(source):new Material(shader);stone.name="Hass-Rune – erkaltete Glut";foreach(string property in new[]{"_Color","_BaseColor","_TintColor"}){if(stone.HasProperty(property))stone.SetColor(property,new Color(.085f,.035f,.045f));}if(stone.HasProperty("_EmissionColor")){stone.SetColor("_EmissionColor",new Color(.26f,.005f,.02f));stone.EnableKeyword("_EMISSION");}art.AddComponent<MeshRenderer>().sharedMaterial=stone;Material glow=new(Shader.Find("Sprites/Default")??shader){name="Hass-Rune – glühendes Zeichen"};Vector3[][] runes=new[]{new[]{new Vector3(-.13f,-.28f,-.18f),new Vector3(-.13f,.28f,-.18f)},new[]{new Vector3(.13f,-.28f,-.18f),new Vector3(.13f,.28f,-.18f)},new[]{new Vector3(-.13f,.18f,-.18f),new Vector3(.13f,-.18f,-.18f)}};for(int i=0;i<runes.Length;i++){GameObject line=new("Eingebrannte Rune "+i);line.transform.SetParent(art.transform,false);var renderer=line.AddComponent<LineRenderer>();renderer.useWorldSpace=false;renderer.sharedMaterial=glow;renderer.positionCount=2;renderer.SetPositions(runes[i]);renderer.startWidth=renderer.endWidth=.035f;renderer.startColor=new Color(1,.36f,.18f);renderer.endColor=new Color(1,.06f,.045f);}Material runeFire=new(Shader.Find("Sprites/Default")??shader){color=new Color(1,.12f,.08f)};Vector3[][] fire=new[]{new[]{new Vector3(-.14f,-.28f,.185f),new Vector3(-.14f,.28f,.185f)},new[]{new Vector3(.14f,-.28f,.185f),new Vector3(.14f,.28f,.185f)},new[]{new Vector3(-.14f,.20f,.185f),new Vector3(.14f,-.20f,.185f)},new[]{new Vector3(-.14f,-.03f,.185f),new Vector3(.02f,.12f,.185f)}};for(int i=0;i<fire.Length;i++){GameObject line=new("Glühendes Runenzeichen "+i);line.transform.SetParent(art.transform,false);var renderer=line.AddComponent<LineRenderer>();renderer.useWorldSpace=false;renderer.sharedMaterial=runeFire;renderer.positionCount=fire[i].Length;renderer.SetPositions(fire[i]);renderer.startWidth=renderer.endWidth=.035f;renderer.startColor=new Color(1,.32f,.18f);renderer.endColor=new Color(1,.08f,.06f);}foreach(Renderer renderer in ruby)renderer.enabled=false;}
}
/// <summary>
/// Arm sets the armed flag and an expiry 20 seconds of network time ahead. Update polls every 0.15
/// s and, once the rune floats in deep ocean, spawns the vessel, disarms and destroys the rune.
/// </summary>
internal sealed class JormungandrHateRuneThrow:MonoBehaviour
{
    /// <summary>
    /// Both keys live in the ZDO, and the expiry is stored as ticks of ZNet time.
    /// </summary>
    const string ArmedKey="jorm_hate_rune_throw147",ExpiryKey="jorm_hate_rune_expiry147";
    /// <summary>
    /// armedBy is local and never synced, so it is null on any peer that did not call Arm.
    /// </summary>
    ZNetView view;float next;Player armedBy;
    internal bool Armed=>view&&view.IsValid()&&view.GetZDO().GetBool(ArmedKey,false);
    void Awake()=>view=GetComponent<ZNetView>();
    internal void Arm()
    {
        // Only the owner may arm; other peers return without effect.
        if(!view||!view.IsValid()||!view.IsOwner())return;
        armedBy=Player.m_localPlayer;
        view.GetZDO().Set(ArmedKey,true);
        view.GetZDO().Set(ExpiryKey,ZNet.instance.GetTime().AddSeconds(20).Ticks);
    }
    void Update()
    {
        // Unscaled time keeps the poll running even when the time scale is changed.
        if(Time.unscaledTime<next)return;
        next=Time.unscaledTime+.15f;
        if(!Armed||!view.IsOwner())return;
        // A missing expiry reads as 0, so it counts as expired at once and the flag is cleared
        // without a spawn.
        if(ZNet.instance.GetTime().Ticks>view.GetZDO().GetLong(ExpiryKey))
        {
            view.GetZDO().Set(ArmedKey,false);
            return;
        }
        Vector3 p=transform.position;
        WaterVolume volume=null;
        float level=Floating.GetWaterLevel(p,ref volume);
        // Needs a water volume, a rune no more than 0.7 above the surface, the Ocean biome, and
        // ground at least 1.5 below the surface: at level 30, ground 29 is too shallow and 28
        // passes.
        if(volume==null||p.y>level+.7f||WorldGenerator.instance==null||WorldGenerator.instance.GetBiome(p)!=Heightmap.Biome.Ocean||ZoneSystem.instance==null||ZoneSystem.instance.GetGroundHeight(p)>=level-1.5f)return;
        GameObject prefab=ZNetScene.instance?.GetPrefab("Jormungandr_HassSchlangenboot");
        if(!prefab)return;
        Vector3 direction=Player.m_localPlayer!=null?Player.m_localPlayer.transform.forward:Vector3.forward;
        // A look straight up or down leaves almost no horizontal heading, so world forward is
        // used.
        direction.y=0;if(direction.sqrMagnitude<.01f)direction=Vector3.forward;
        GameObject vessel=UnityEngine.Object.Instantiate(prefab,new Vector3(p.x,level+.65f,p.z),Quaternion.LookRotation(direction));
        ZNetView vesselView=vessel.GetComponent<ZNetView>();
        // A spawn without a valid view or a Ship is removed, by network destroy if owned, else
        // locally; the rune stays armed, so the next poll tries again until expiry.
        if(!vesselView||!vesselView.IsValid()||!vessel.GetComponent<Ship>())
        {if(vesselView&&vesselView.IsValid()&&vesselView.IsOwner())vesselView.Destroy();else UnityEngine.Object.Destroy(vessel);return;}
        vesselView.GetZDO().Set("jorm_ragnarok_token",Guid.NewGuid().ToString("N"));
        // Cleared before the rune is destroyed, so no later poll can spawn a second vessel from
        // it.
        view.GetZDO().Set(ArmedKey,false);
        JormungandrAudio.PlayerSound("vessel_spawn",vessel.transform.position);
        // Attention is recorded only when this client armed the rune and the same player is still
        // local.
        if(armedBy&&armedBy==Player.m_localPlayer)JormungandrWandererAttention.Record(armedBy,11);
        view.Destroy();
        JormungandrDiagnostics.Event("HATE_RUNE_VESSEL","created=true consumed=1 ownerOnly=true");
    }
}

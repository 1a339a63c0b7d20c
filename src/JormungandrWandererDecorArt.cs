/*
 * Replaces the native meshes of ten decorative build pieces with procedurally assembled ornamental
 * art and purpose-sized box colliders. Build is the entry point: it measures the donor piece,
 * resolves one shared shader on the first visual call, creates the cached materials, and
 * dispatches by recipe index to a per-piece builder. The builders compose primitives and generated
 * meshes (tubes, rings, cloth, serpent heads) through shared helpers that all read the static
 * visual flag, so a headless run still gets colliders but no renderers. Afterwards the donor
 * renderers are hidden and static meshes are merged per material.
 */
using System; using System.Collections.Generic; using System.Linq; using HarmonyLib; using Jotunn.Managers; using UnityEngine;
namespace JormungandrWorldSerpent {
internal static class JormungandrWandererDecorArt {
 /// <summary>
 /// Static state shared by every Build call: the materials and decorShader are created once and
 /// reused by all pieces, while visual is reset on each Build and read by every shape helper.
 /// </summary>
 static Material bronze,gold,wood,stone,fabric,crimson,rug,veil,gem,eye,ridgeEye,glass; static bool visual,materialsReady; static Shader decorShader;
 /// <summary>
 /// Scans only mesh and skinned renderers and returns the first shader the platform supports; if
 /// none is supported, it falls back to the first non-null shader seen, and returns null when no
 /// material has a shader.
 /// </summary>
 static Shader NativeShader(Renderer[] renderers){Shader fallback=null;foreach(var renderer in renderers){if(!(renderer is MeshRenderer||renderer is SkinnedMeshRenderer))continue;foreach(var source in renderer.sharedMaterials){if(!source||!source.shader)continue;if(source.shader.isSupported)return source.shader;if(!fallback)fallback=source.shader;}}return fallback;}
 /// <summary>
 /// Tries shaders in a fixed order: the renderers under the first recipe's "WorldSerpentBannerArt"
 /// child, then the donor's own renderers, then "Custom/Piece", then "Standard". The first non-null
 /// result wins.
 /// </summary>
 internal static Shader ResolveShader(Renderer[] donor){var banner=JormungandrWandererDecorCatalog.Recipes[0].Piece;var art=banner?banner.transform.Find("WorldSerpentBannerArt"):null;Shader shader=art?NativeShader(art.GetComponentsInChildren<Renderer>(true)):null;if(shader)return shader;shader=NativeShader(donor);if(shader)return shader;shader=Shader.Find("Custom/Piece");return shader?shader:Shader.Find("Standard");}
 /// <summary>
 /// Builds an opaque material from decorShader: it writes tint and smoothness under both
 /// property-name variants, forces opaque blending (One/Zero, ZWrite on, alpha keywords off) and
 /// uses render queue 2000, the geometry queue. A named texture is loaded at 256 px for "ore_slate"
 /// and at 512 px otherwise. Its "_normal" companion is loaded only when the shader has _BumpMap.
 /// Throws if Build has not resolved a shader yet.
 /// </summary>
 static Material Mat(string name,Color tint,string texture=null,float metal=0,float smooth=.05f){var shader=decorShader;if(!shader)throw new InvalidOperationException("Missing decorative shader (native donor and banner unavailable)");var result=new Material(shader){name=name};foreach(var property in new[]{"_Color","_BaseColor"})if(result.HasProperty(property))result.SetColor(property,tint);foreach(var property in new[]{"_Glossiness","_Smoothness"})if(result.HasProperty(property))result.SetFloat(property,smooth);if(result.HasProperty("_Metallic"))result.SetFloat("_Metallic",metal);if(result.HasProperty("_Mode"))result.SetFloat("_Mode",0);if(result.HasProperty("_Surface"))result.SetFloat("_Surface",0);if(result.HasProperty("_SrcBlend"))result.SetFloat("_SrcBlend",(float)UnityEngine.Rendering.BlendMode.One);if(result.HasProperty("_DstBlend"))result.SetFloat("_DstBlend",(float)UnityEngine.Rendering.BlendMode.Zero);if(result.HasProperty("_ZWrite"))result.SetFloat("_ZWrite",1);result.DisableKeyword("_ALPHABLEND_ON");result.DisableKeyword("_ALPHAPREMULTIPLY_ON");result.DisableKeyword("_ALPHATEST_ON");result.renderQueue=2000;if(texture!=null){int size=texture=="ore_slate"?256:512;var main=JormungandrEquipmentArt.Texture(texture,size,false);if(main){if(result.HasProperty("_MainTex"))result.SetTexture("_MainTex",main);if(result.HasProperty("_BaseMap"))result.SetTexture("_BaseMap",main);}if(result.HasProperty("_BumpMap")){var normal=JormungandrEquipmentArt.Texture(texture+"_normal",size,true);if(normal){result.SetTexture("_BumpMap",normal);result.EnableKeyword("_NORMALMAP");if(result.HasProperty("_BumpScale"))result.SetFloat("_BumpScale",.45f);}}}
  return result;}
 /// <summary>
 /// Swaps the material's main texture for a pattern loaded from a resource of the given size,
 /// writing both _MainTex and _BaseMap so either shader family picks it up.
 /// </summary>
 static void Pattern(Material m,string resource,string name,int w,int h){var t=JormungandrWandererRelics.Load(resource,name,w,h,true);if(m.HasProperty("_MainTex"))m.SetTexture("_MainTex",t);if(m.HasProperty("_BaseMap"))m.SetTexture("_BaseMap",t);}
 /// <summary>
 /// Runs its body only once per process, guarded by materialsReady. Build calls it only when
 /// visual, after decorShader has been set, so a headless run leaves every material null.
 /// </summary>
 static void Materials(){ if(materialsReady)return;
  bronze=Mat("Relics aged bronze",new Color(.44f,.27f,.105f),"bronze",.45f,.23f);gold=Mat("Relics worn gold",new Color(.69f,.45f,.18f),metal:.32f,smooth:.18f);
  wood=Mat("Relics carved dark wood",new Color(.29f,.19f,.125f),"wood",smooth:.07f);stone=Mat("Relics dark stone",new Color(.18f,.18f,.175f),"ore_slate",smooth:.04f);
  crimson=Mat("Relics red velvet",new Color(.36f,.055f,.065f),"cloth",smooth:.035f);fabric=Mat("Relics woven banner",Color.white,smooth:.02f);Pattern(fabric,"Jormungandr.WandererBannerCloth","Banner pattern",512,1024);
  rug=Mat("Relics woven rug",Color.white,smooth:.02f);Pattern(rug,"Jormungandr.DecorRug","Rug embroidery",512,768); veil=Mat("Relics embroidered veil",Color.white,smooth:.02f);Pattern(veil,"Jormungandr.DecorVeil","Veil embroidery",512,1024);
  // Gives the gem an emissive glow only when the shader exposes _EmissionColor. The colour is
  // scaled by 1.10 so the emission is slightly brighter than the base tint.
  gem=Mat("Relics ember crystal",new Color(.94f,.190f,.035f),metal:.10f,smooth:.42f);if(gem.HasProperty("_EmissionColor")){gem.SetColor("_EmissionColor",new Color(1f,.15f,.025f)*1.10f);gem.EnableKeyword("_EMISSION");}
  eye=Mat("Relics ruby eye",new Color(.72f,.08f,.025f),metal:.14f,smooth:.22f);
  // Sets ridge eye emission at 2.5 times its colour, well above the gem's, so the small eye
  // spheres read as glowing.
  ridgeEye=Mat("Relics ridge crimson ember",new Color(1f,.025f,.012f),metal:.05f,smooth:.24f);if(ridgeEye.HasProperty("_EmissionColor")){ridgeEye.SetColor("_EmissionColor",new Color(1f,.012f,.004f)*2.5f);ridgeEye.EnableKeyword("_EMISSION");}
  // Glass uses the sprite shader and queue 3040, inside Unity's transparent range, so it draws
  // after the opaque decor. If that shader is not found, glass stays null and Vitrine skips its
  // panes.
  var s=Shader.Find("Sprites/Default");if(s)glass=new Material(s){name="Relic clear glass",color=new Color(.7f,.88f,1f,.075f),renderQueue=3040};
  materialsReady=true;}
 /// <summary>
 /// Creates an empty child on the parent's layer. SetParent with worldPositionStays false makes the
 /// given position and rotation local to the parent.
 /// </summary>
 static Transform Group(Transform parent,string name,Vector3 position,Quaternion rotation){var a=new GameObject(name){layer=parent.gameObject.layer};a.transform.SetParent(parent,false);a.transform.localPosition=position;a.transform.localRotation=rotation;return a.transform;}
 /// <summary>
 /// Returns null and creates nothing when not visual. The primitive's built-in collider is removed
 /// with DestroyImmediate so it is gone at once, leaving only the explicit ColliderBox volumes for
 /// physics.
 /// </summary>
 static Transform Shape(Transform p,string name,PrimitiveType type,Vector3 pos,Vector3 size,Material mat,Quaternion rotation){if(!visual)return null;var a=GameObject.CreatePrimitive(type);a.name=name;a.layer=p.gameObject.layer;var c=a.GetComponent<Collider>();if(c)UnityEngine.Object.DestroyImmediate(c);var t=a.transform;t.SetParent(p,false);t.localPosition=pos;t.localScale=size;t.localRotation=rotation;a.GetComponent<Renderer>().sharedMaterial=mat;return t;}
 static void Box(Transform p,string name,Vector3 pos,Vector3 size,Material m)=>Shape(p,name,PrimitiveType.Cube,pos,size,m,Quaternion.identity);
 static void Ball(Transform p,string name,Vector3 pos,Vector3 size,Material m)=>Shape(p,name,PrimitiveType.Sphere,pos,size,m,Quaternion.identity);
 /// <summary>
 /// Places a cylinder between two points. Unity's cylinder primitive is two units tall, so a Y
 /// scale of half the length spans exactly a to b. Segments shorter than about 0.001 are skipped.
 /// </summary>
 static void Rod(Transform p,string name,Vector3 a,Vector3 b,float radius,Material m){var d=b-a;if(d.sqrMagnitude<1e-6f)return;Shape(p,name,PrimitiveType.Cylinder,(a+b)*.5f,new Vector3(radius*2,d.magnitude*.5f,radius*2),m,Quaternion.FromToRotation(Vector3.up,d.normalized));}
 /// <summary>
 /// Upright cylinder of the given radius; height is halved for the same two-unit primitive reason
 /// as Rod.
 /// </summary>
 static void Disk(Transform p,string name,Vector3 at,float radius,float height,Material m)=>Shape(p,name,PrimitiveType.Cylinder,at,new Vector3(radius*2,height*.5f,radius*2),m,Quaternion.identity);
 static void Collar(Transform p,Vector3 at,float radius,float h)=>Disk(p,"Bronze collar",at,radius,h,bronze);
 /// <summary>
 /// Collision-only child: an invisible BoxCollider on the given layer, created even in headless
 /// runs because it goes through Group rather than Shape.
 /// </summary>
 static void ColliderBox(Transform p,string name,Vector3 center,Vector3 size,int layer){var g=Group(p,name,center,Quaternion.identity);g.gameObject.layer=layer;var c=g.gameObject.AddComponent<BoxCollider>();c.size=size;}
 /// <summary>
 /// Collects the eight corners of each non-degenerate renderer's local bounds; the three low bits
 /// of i pick the sign per axis, for example i=5 gives (+x,-y,+z). Each corner is moved into
 /// root-local space and encapsulated. Renderers with near-zero size are ignored.
 /// </summary>
 static Bounds Measure(Transform root,Renderer[] renderers){var result=new Bounds();bool has=false;foreach(var renderer in renderers){if(!(renderer is MeshRenderer||renderer is SkinnedMeshRenderer))continue;var b=renderer.localBounds;if(b.size.sqrMagnitude<1e-5f)continue;for(int i=0;i<8;i++){var p=b.center+Vector3.Scale(b.extents,new Vector3((i&1)==0?-1:1,(i&2)==0?-1:1,(i&4)==0?-1:1));p=root.InverseTransformPoint(renderer.transform.TransformPoint(p));if(!has){result=new Bounds(p,Vector3.zero);has=true;}else result.Encapsulate(p);}}
  // With no usable renderer, returns a default 1 x 1.2 x 1 box resting on the origin (centre y
  // 0.6).
  return has?result:new Bounds(new Vector3(0,.6f,0),new Vector3(1,1.2f,1));}
 /// <summary>
 /// When the donor is deeper than it is wide, yaws the art by -90 degrees so its local x axis runs
 /// along the donor's z, letting builders always lay their wide side on x.
 /// </summary>
 static Quaternion WideAxis(Bounds b)=>b.size.z>b.size.x?Quaternion.Euler(0,-90,0):Quaternion.identity;
 /// <summary>
 /// The renderer and collider arrays are captured before any art exists, so the later hide and
 /// destroy steps touch only the donor's originals. Colliders inherit the layer of the first donor
 /// collider, or the root's layer if there is none. The shader is resolved and logged only on the
 /// first visual call.
 /// </summary>
 internal static GameObject Build(Piece piece,int index){var root=piece.transform;var renderers=root.GetComponentsInChildren<Renderer>(true);var colliders=root.GetComponentsInChildren<Collider>(true);var bounds=Measure(root,renderers);int layer=colliders.Length>0?colliders[0].gameObject.layer:root.gameObject.layer;visual=!JormungandrNetworkSession.Headless;if(visual){if(!materialsReady){decorShader=ResolveShader(renderers);if(!decorShader)throw new InvalidOperationException("No native decorative shader");Debug.Log("[Jormungandr/Wanderer] WANDERER_DECOR_SHADER: shader="+decorShader.name+" supported="+decorShader.isSupported+" source=native_banner_or_donor");}Materials();}var art=Group(root,"JormungandrDecorArt",Vector3.zero,Quaternion.identity);
  // Sets the private comfort field to zero by reflection for recipes 1, 3, 7, 8 and 10. If the
  // field is not found, the null-conditional skips the write.
  if(index==1||index==3||index==7||index==8||index==10){ AccessTools.Field(typeof(Piece),"m_comfort")?.SetValue(piece,0); }
  // Every recipe except 5 (throne) and 6 (ridge) is a pedestal whose solid donor colliders are
  // destroyed and replaced by the builder's boxes. Trigger colliders are kept. Throne and ridge
  // keep their native colliders.
  bool pedestal=index==1||index==2||index==3||index==4||index==7||index==8||index==9||index==10;
  if(pedestal){ foreach(var c in colliders) if(c && !c.isTrigger) UnityEngine.Object.DestroyImmediate(c); }

  switch(index){
   case 1: Standard(art,layer);break; case 2: Rug(art,layer,bounds);break; case 3: Lantern(art,layer);break; case 4: Curtain(art,layer,bounds);break;
   case 5: Throne(art,piece,bounds,layer);break; case 6: Ridge(art,bounds);break; case 7: Seal(art,layer,bounds);break; case 8: Vitrine(art,piece,layer);break; case 9: GrandTable(art,layer);break;
   // Recipe 10, the ember pillar, is built inline: a stone column with a bronze capital and a
   // glowing ember, one pillar-sized collider, and, when visual, a red point light driven by the
   // lantern motion component.
   case 10: Disk(art,"Stone foundation",Vector3.up*.09f,.38f,.18f,stone);Disk(art,"Column",Vector3.up*.6f,.21f,.9f,stone);Disk(art,"Bronze capital",Vector3.up*1.1f,.32f,.18f,bronze);Ball(art,"Ember",Vector3.up*1.29f,new Vector3(.28f,.42f,.28f),gem);ColliderBox(art,"Pillar collision",Vector3.up*.65f,new Vector3(.58f,1.3f,.58f),layer);if(visual){var light=Group(art,"Ember light",Vector3.up*1.32f,Quaternion.identity).gameObject.AddComponent<Light>();light.type=LightType.Point;light.color=new Color(1,.035f,.012f);light.range=8.5f;light.intensity=2.15f;light.shadows=LightShadows.None;light.renderMode=LightRenderMode.ForcePixel;light.gameObject.AddComponent<JormungandrDecorLanternMotion>();}break;
   // Valid indices are 1 to 10; any other value, including 0, throws before donor renderers are
   // hidden.
   default: throw new ArgumentOutOfRangeException(nameof(index));}
  // Hides only the donor mesh renderers captured at the start, then merges the new art. Renderers
  // are disabled rather than destroyed, so the donor objects stay intact.
  if(visual){foreach(var renderer in renderers){if(renderer is MeshRenderer||renderer is SkinnedMeshRenderer){renderer.enabled=false;renderer.forceRenderingOff=true;}}MergeStatic(art);}
  Debug.Log("[Jormungandr/Wanderer] WANDERER_DECOR_ART: index="+index+" donorBounds="+bounds.size+" visuals="+visual+" renderers="+art.GetComponentsInChildren<Renderer>(true).Length+" replacedColliders="+pedestal);return art.gameObject;
 }
 /// <summary>
 /// Display case built from a stone foot, a bronze plinth and a wood cabinet, topped by a glass
 /// case on bronze uprights. Inside sits a revolving dais carrying the relic anchor. Two colliders
 /// cover the base and the case separately.
 /// </summary>
 static void Vitrine(Transform a,Piece piece,int layer){
  Disk(a,"Relic vitrine foot",new Vector3(0,.060f,0),.38f,.120f,stone);
  Disk(a,"Relic vitrine plinth",new Vector3(0,.160f,0),.30f,.080f,bronze);
  Box(a,"Dark display cabinet",new Vector3(0,.42f,0),new Vector3(.56f,.48f,.56f),wood);
  Box(a,"Cabinet bronze crown",new Vector3(0,.68f,0),new Vector3(.61f,.070f,.61f),bronze);
  Box(a,"Cabinet front inlay",new Vector3(0,.42f,.286f),new Vector3(.43f,.39f,.025f),stone);
  // Three vertical gold rings stacked 0.12 apart on the front inlay, at heights 0.30, 0.42 and
  // 0.54.
  for(int i=0;i<3;i++) Ring(a,"Cabinet gold rune",new Vector3(0,.30f+i*.12f,.307f),.044f,.009f,gold,true);
  // The x and z loops each step -1 then 1, placing one upright at each of the four corners at plus
  // or minus 0.278.
  for(int x=-1;x<=1;x+=2)for(int z=-1;z<=1;z+=2)Rod(a,"Glass case bronze upright",new Vector3(x*.278f,.7f,z*.278f),new Vector3(x*.278f,1.2f,z*.278f),.019f,bronze);
  for(int z=-1;z<=1;z+=2){Rod(a,"Top bronze rail",new Vector3(-.278f,1.2f,z*.278f),new Vector3(.278f,1.2f,z*.278f),.022f,bronze);Rod(a,"Top bronze rail",new Vector3(z*.278f,1.2f,-.278f),new Vector3(z*.278f,1.2f,.278f),.022f,bronze);}
  // Four thin side panes plus the roof are made only when visual and the glass material exists.
  // MergeStatic later skips glass so the panes stay separate transparent renderers.
  if(visual&&glass)foreach(int s in new[]{-1,1}){Box(a,"Clear display glass",new Vector3(0,.95f,s*.278f),new Vector3(.54f,.48f,.008f),glass);Box(a,"Clear display glass",new Vector3(s*.278f,.95f,0),new Vector3(.008f,.48f,.54f),glass);}  
  if(visual&&glass)Box(a,"Glass roof",new Vector3(0,1.2f,0),new Vector3(.54f,.008f,.54f),glass);
  var turn=Group(a,"Relic revolving platform",new Vector3(0,.735f,0),Quaternion.identity);
  Disk(turn,"Turning bronze dais",Vector3.zero,.18f,.035f,bronze);
  Ring(turn,"Dais gold accent",new Vector3(0,.021f,0),.145f,.009f,gold,false);
  // The turntable component sits on this group, and MergeStatic skips every mesh under it so the
  // dais and relic can keep rotating instead of being baked into a static combined mesh.
  turn.gameObject.AddComponent<JormRelicTurntable>();
  var anchor=Group(turn,"Relic attachment anchor",new Vector3(0,.045f,0),Quaternion.identity);
  // The relic stand logic receives the anchor nested under the revolving group, so whatever it
  // attaches turns with the dais.
  JormRelicStandArt.Configure(piece,anchor);
  ColliderBox(a,"Vitrine base contact",new Vector3(0,.35f,0),new Vector3(.65f,.7f,.65f),layer);
  ColliderBox(a,"Vitrine case contact",new Vector3(0,.95f,0),new Vector3(.58f,.50f,.58f),layer);
  if(visual){var l=Group(a,"Vitrine interior spotlight",new Vector3(0,1.12f,0),Quaternion.identity).gameObject.AddComponent<Light>();l.type=LightType.Point;l.color=new Color(1,.91f,.72f);l.range=2.6f;l.intensity=2.15f;l.shadows=LightShadows.None;l.renderMode=LightRenderMode.ForcePixel;}
 }
 /// <summary>
 /// Long serpent-themed feast table about 4.4 long on x. It combines a curved wooden top, a bronze
 /// rim loop, four twisting legs, two wavy aprons and eleven top colliders.
 /// </summary>
 static void GrandTable(Transform a,int layer){
  // 67 points: 33 along the +z edge, 33 mirrored along -z in reverse order, and one closing point
  // that repeats the first.
  var top=new Vector3[67];float thickness=.035f;
  for(int i=0;i<=32;i++){
   // Half-depth follows a cosine ripple scaled toward the ends. At unit 0 it is (0.69+0.11)*0.48 =
   // 0.384, and at unit 0.5 it is 0.8*1 = 0.8, so the middle is widest.
   float unit=i/32f,x=Mathf.Lerp(-2.2f,2.2f,unit),halfDepth=(.69f+.11f*Mathf.Cos(unit*4*Mathf.PI))*Mathf.Lerp(.48f,1f,Mathf.Sin(unit*Mathf.PI));
   // i=0 fills top[0] and top[65]; i=32 fills top[32] and top[33], so the two edges meet at each
   // end and the loop runs around the outline without gaps.
   top[i]=new Vector3(x,.99f,halfDepth);top[65-i]=new Vector3(x,.99f,-halfDepth);
   // Each slab is centred half a step (0.06875 = 4.4/64) past x and sampled at the mid-step depth.
   // It is 0.1495 wide against a 0.1375 step, so neighbouring slabs overlap slightly.
   if(i<32){float u=(i+.5f)/32f;float hz=(.69f+.11f*Mathf.Cos(u*4*Mathf.PI))*Mathf.Lerp(.48f,1f,Mathf.Sin(u*Mathf.PI));Box(a,"Curved feast tabletop",new Vector3(x+.0687500f,.91f,0),new Vector3(.1495f,.16f,hz*2),wood);}
  }
  // Repeating the first point closes the rim loop so the tube ends where it started.
  top[top.Length-1]=top[0];
  var tube=new float[top.Length];for(int i=0;i<tube.Length;i++)tube[i]=thickness;Tube(a,"Continuous bronze serpent rim",top,tube,bronze,12);
  for(int leg=-1;leg<=1;leg+=2){for(int side=-1;side<=1;side+=2){
   // Each leg spirals through about 1.55 turns (3.1 pi) as it rises from 0.1 to 0.83. It wobbles
   // around (leg*1.55, side*0.35), which is also where that leg's collider sits, and gets thickest
   // at mid-height.
   var path=new Vector3[41];var rr=new float[path.Length];for(int i=0;i<path.Length;i++){float u=i/40f,a1=u*3.10f*Mathf.PI;path[i]=new Vector3(leg*(1.55f+.24f*Mathf.Sin(a1)),.1f+.73f*u,side*(.35f+.18f*Mathf.Cos(a1)));rr[i]=.12f+.035f*Mathf.Sin(u*Mathf.PI);}Tube(a,"Heavy carved serpent leg",path,rr,wood,16);Head(a,path[40],Vector3.right*leg,.9f,bronze);ColliderBox(a,"Feast table support",new Vector3(leg*1.55f,.42f,side*.35f),new Vector3(.58f,.84f,.43f),layer);
  }
  // One larger head per table end, outside the side loop, facing outward along x.
  Head(a,new Vector3(leg*2.15f,.89f,0),Vector3.right*leg,1.35f,bronze);}
  // Each apron follows three sine waves along x and ends in a gold head at the +x end; both aprons
  // face +x regardless of side.
  for(int side=-1;side<=1;side+=2){var apron=new Vector3[65];var rr=new float[65];for(int i=0;i<65;i++){float u=i/64f;apron[i]=new Vector3(Mathf.Lerp(-1.92f,1.92f,u),.73f+.085f*Mathf.Sin(u*6*Mathf.PI),side*(.50f+.085f*Mathf.Cos(u*6*Mathf.PI)));rr[i]=.058f+.025f*Mathf.Sin(u*Mathf.PI);}Tube(a,"Long bronze serpent apron",apron,rr,bronze,16);Head(a,apron[64],Vector3.right,.7f,gold);}
  // Eleven 0.4-wide boxes centred from -2 to 2 tile the full -2.2 to 2.2 length. Each takes its
  // depth from the same outline formula at its centre.
  for(int i=0;i<11;i++){float x=-2f+i*.4f,u=(x+2.2f)/4.4f,hz=(.69f+.11f*Mathf.Cos(u*4*Mathf.PI))*Mathf.Lerp(.48f,1f,Mathf.Sin(u*Mathf.PI));ColliderBox(a,"Table top contact",new Vector3(x,.91f,0),new Vector3(.4f,.16f,hz*2),layer);}
 }
 // Combines static ornamental meshes per material; animated banners, turntable parts and glass stay separate.
 static void MergeStatic(Transform art){
  var groups=new Dictionary<Material,List<MeshFilter>>();
  foreach(var mf in art.GetComponentsInChildren<MeshFilter>(true)){
   // Skips meshes it cannot read or must keep apart: anything animated by banner motion, and
   // anything on or under the turntable, because GetComponentInParent also checks the object
   // itself.
   if(!mf.sharedMesh||!mf.sharedMesh.isReadable||mf.GetComponent<JormungandrBannerMotion>()||mf.GetComponentInParent<JormRelicTurntable>())continue;
   // Groups renderers by shared material; glass and renderers without a material are excluded.
   var mr=mf.GetComponent<MeshRenderer>();if(!mr||!mr.sharedMaterial||mr.sharedMaterial==glass)continue;if(!groups.TryGetValue(mr.sharedMaterial,out var list))groups.Add(mr.sharedMaterial,list=new List<MeshFilter>());list.Add(mf);
  }
  foreach(var it in groups){
   // A material with only one mesh gains nothing from merging. Groups totalling more than 60000
   // vertices are left unmerged.
   if(it.Value.Count<2)continue;int vertices=0;foreach(var mf in it.Value)vertices+=mf.sharedMesh.vertexCount;if(vertices>60000)continue;
   // Each mesh is transformed into art-local space. This uses art's transform at merge time, after
   // builders such as Curtain or Seal have already moved art, so the combined child, placed at
   // zero under art, lines up with the originals.
   var combine=new CombineInstance[it.Value.Count];for(int i=0;i<combine.Length;i++){var mf=it.Value[i];combine[i]=new CombineInstance{mesh=mf.sharedMesh,transform=art.worldToLocalMatrix*mf.transform.localToWorldMatrix};}
   var mesh=new Mesh{name="Relic combined "+it.Key.name};mesh.CombineMeshes(combine,true,true);mesh.RecalculateBounds();var combined=Group(art,"Combined "+it.Key.name,Vector3.zero,Quaternion.identity);combined.gameObject.AddComponent<MeshFilter>().sharedMesh=mesh;combined.gameObject.AddComponent<MeshRenderer>().sharedMaterial=it.Key;
   // Originals are hidden, not destroyed, so their GameObjects remain in the hierarchy.
   foreach(var mf in it.Value){var mr=mf.GetComponent<MeshRenderer>();if(mr){mr.enabled=false;mr.forceRenderingOff=true;}}
  }}
 /// <summary>
 /// Double-sided hanging cloth built from a 25 x 33 vertex grid. The back face copies every vertex
 /// at offset 825 (25*33) and uses reversed triangle winding, so recalculated normals face the
 /// other way. Width narrows by taper*y toward the bottom, and the wave amplitude grows downward.
 /// </summary>
 static void Cloth(Transform p,string name,float width,float height,float top,Material m,float center=0,float taper=0){
  if(!visual)return;var v=new Vector3[25*33*2];var uv=new Vector2[v.Length];
  // Seven sine ripples across u displace the cloth in z. For u from 0 to 1, x spans center plus or
  // minus half the width, shrunk by (1 - taper*y).
  for(int yi=0;yi<=32;yi++)for(int xi=0;xi<=24;xi++){float u=xi/24f,y=yi/32f,slant=Mathf.Sin(u*Mathf.PI*7f+.18f*y)*(.016f+.015f*y)*width;int i=yi*25+xi;v[i]=v[i+825]=new Vector3(center+(u-.5f)*width*(1-taper*y),top-height*y,slant);uv[i]=uv[i+825]=new Vector2(u,1-y);}
  var tris=new List<int>();for(int yi=0;yi<32;yi++)for(int xi=0;xi<24;xi++){int a=yi*25+xi,b=a+1,c=a+25,d=c+1;tris.AddRange(new[]{a,c,b,b,c,d,a+825,b+825,c+825,b+825,d+825,c+825});}
  // The banner motion component added here is also the marker MergeStatic uses to keep cloth out
  // of combined meshes.
  var mesh=new Mesh{name=name,vertices=v,uv=uv,triangles=tris.ToArray()};mesh.RecalculateNormals();mesh.RecalculateBounds();var cloth=Group(p,name,Vector3.zero,Quaternion.identity);cloth.gameObject.AddComponent<MeshFilter>().sharedMesh=mesh;cloth.gameObject.AddComponent<MeshRenderer>().sharedMaterial=m;cloth.gameObject.AddComponent<JormungandrBannerMotion>();}
 /// <summary>
 /// Sweeps a circle of the given side count along a polyline with a per-point radius and closes
 /// both ends with triangle fans. Path and radii must have the same length, and at least two points
 /// are needed for any side surface.
 /// </summary>
 static void Tube(Transform p,string name,Vector3[] path,float[] radii,Material m,int sides=12){
  if(!visual)return;var v=new Vector3[path.Length*sides];var uv=new Vector2[v.Length];var tris=new List<int>();
  // Tangent is a central difference, one-sided at the ends. The reference axis switches from up to
  // right when the tangent is nearly vertical (|y| above 0.94) so the cross product does not
  // collapse.
  for(int i=0;i<path.Length;i++){var t=(path[Math.Min(path.Length-1,i+1)]-path[Math.Max(0,i-1)]).normalized;var u=t;var n=Vector3.Cross(u,Mathf.Abs(u.y)>.94f?Vector3.right:Vector3.up).normalized;var b=Vector3.Cross(t,n);
   // Each ring connects to the next with two triangles per side; modulo wraps the last side back
   // to the first. V runs 0 to 1 along the path.
   for(int k=0;k<sides;k++){float angle=Mathf.PI*2*k/sides;int id=i*sides+k;v[id]=path[i]+radii[i]*(Mathf.Cos(angle)*n+Mathf.Sin(angle)*b);uv[id]=new Vector2((float)k/sides,(float)i/(path.Length-1));if(i!=path.Length-1){int nx=i*sides+(k+1)%sides,up=id+sides,upx=nx+sides;tris.AddRange(new[]{id,nx,up,nx,upx,up});}}}
  // Fans around vertex 0 for the start cap and the last ring's first vertex for the end cap, with
  // opposite winding so both caps face outward.
  for(int k=1;k<sides-1;k++)tris.AddRange(new[]{0,k+1,k,(path.Length-1)*sides,(path.Length-1)*sides+k,(path.Length-1)*sides+k+1});
  var mesh=new Mesh{name=name,vertices=v,triangles=tris.ToArray(),uv=uv};mesh.RecalculateNormals();mesh.RecalculateBounds();var c=Group(p,name,Vector3.zero,Quaternion.identity);c.gameObject.AddComponent<MeshFilter>().sharedMesh=mesh;c.gameObject.AddComponent<MeshRenderer>().sharedMaterial=m;
 }
 /// <summary>
 /// A closed loop of 49 points, where the last equals the first, fed to Tube. It lies in the xz
 /// plane, or the xy plane when vertical.
 /// </summary>
 static void Ring(Transform p,string name,Vector3 center,float radius,float thick,Material mat,bool vertical=false){if(!visual)return;var pts=new Vector3[49];var rr=new float[49];for(int i=0;i<49;i++){float a=i*Mathf.PI*2/48;pts[i]=center+(vertical?new Vector3(Mathf.Cos(a),Mathf.Sin(a),0):new Vector3(Mathf.Cos(a),0,Mathf.Sin(a)))*radius;rr[i]=thick;}Tube(p,name,pts,rr,mat,10);}
 /// <summary>
 /// Serpent head built facing along forward and scaled by s. Brow and muzzle use the primary
 /// material, while the jaw, sockets, eyes, crests and fangs use fixed materials.
 /// </summary>
 static void Head(Transform p,Vector3 at,Vector3 forward,float s,Material primary){
  if(!visual)return;var h=Group(p,"Carved serpent head",at,Quaternion.LookRotation(forward.normalized,Vector3.up));
  Ball(h,"Brow",new Vector3(0,.025f*s,.015f*s),new Vector3(.32f,.28f,.42f)*s,primary);Ball(h,"Muzzle",new Vector3(0,-.015f*s,.21f*s),new Vector3(.23f,.16f,.34f)*s,primary);Ball(h,"Lower jaw",new Vector3(0,-.1f*s,.18f*s),new Vector3(.22f,.07f,.34f)*s,bronze);
  for(int sign=-1;sign<=1;sign+=2){Ball(h,"Eye socket",new Vector3(sign*.132f,.052f,.1f)*s,new Vector3(.073f,.08f,.09f)*s,gold);Ball(h,"Ruby eye",new Vector3(sign*.166f,.052f,.109f)*s,new Vector3(.028f,.039f,.050f)*s,eye);Tube(h,"Swept crest",new[]{new Vector3(sign*.11f,.11f,-.04f)*s,new Vector3(sign*.15f,.19f,-.14f)*s,new Vector3(sign*.19f,.23f,-.25f)*s},new[]{.052f*s,.036f*s,.005f*s},bronze,10);Rod(h,"Fang",new Vector3(sign*.067f,-.042f,.32f)*s,new Vector3(sign*.067f,-.105f,.30f)*s,.017f*s,gold);}
 }
 /// <summary>
 /// Banner standard: a tall wood pole on a plinth with four splayed feet at 90-degree steps.
 /// Colliders cover only the footing and the pole.
 /// </summary>
 static void Standard(Transform a,int layer){Disk(a,"Broad dark plinth",new Vector3(0,.07f,0),.38f,.14f,stone);Disk(a,"Bronze step",new Vector3(0,.17f,0),.28f,.07f,bronze);Rod(a,"Dark timber shaft",new Vector3(0,.16f,0),new Vector3(0,2.88f,0),.064f,wood);foreach(float y in new[]{.25f,.4f,1.15f,2.06f,2.71f})Collar(a,new Vector3(0,y,0),.09f,.055f);for(int i=0;i<4;i++){float angle=i*Mathf.PI/2;Rod(a,"Splayed bronze foot",new Vector3(0,.42f,0),new Vector3(Mathf.Cos(angle)*.32f,.11f,Mathf.Sin(angle)*.32f),.039f,bronze);}
  // The frame is offset 0.12 in z so the cloth and crossbar hang in front of the pole; the two
  // crossbar ends carry outward-facing heads.
  var frame=Group(a,"Standard hanging frame",new Vector3(0,0,.12f),Quaternion.identity);Rod(frame,"Crossbar",new Vector3(-.69f,2.68f,0),new Vector3(.69f,2.68f,0),.029f,bronze);Cloth(frame,"Standard fabric",1.12f,2.28f,2.65f,fabric);Head(frame,new Vector3(-.69f,2.68f,0),Vector3.left,.48f,bronze);Head(frame,new Vector3(.69f,2.68f,0),Vector3.right,.48f,bronze);Ball(a,"Pole finial",new Vector3(0,2.93f,0),new Vector3(.15f,.18f,.15f),gold);ColliderBox(a,"Standard footing",new Vector3(0,.075f,0),new Vector3(.72f,.15f,.72f),layer);ColliderBox(a,"Standard pole",new Vector3(0,1.49f,0),new Vector3(.15f,2.82f,.15f),layer);}
 static void Rug(Transform a,int layer,Bounds b){
  // Carpet surface sits 0.025 above the donor's lowest point, but never below 0.015.
  const float w=1.75f,d=2.65f;float top=Mathf.Max(.015f,b.min.y+.025f);
  // A single textured quad: vertices are ordered so the UV corners match, and the two triangles
  // face upward.
  if(visual){var v=new[]{new Vector3(-w/2,top,-d/2),new Vector3(-w/2,top,d/2),new Vector3(w/2,top,-d/2),new Vector3(w/2,top,d/2)};Mesh mesh=new Mesh{name="Embroidered carpet",vertices=v,uv=new[]{Vector2.zero,Vector2.up,Vector2.right,Vector2.one},triangles=new[]{0,1,2,2,1,3}};mesh.RecalculateNormals();mesh.RecalculateBounds();var r=Group(a,"Woven carpet",Vector3.zero,Quaternion.identity);r.gameObject.AddComponent<MeshFilter>().sharedMesh=mesh;r.gameObject.AddComponent<MeshRenderer>().sharedMaterial=rug;
    Box(a,"Rug textile base",new Vector3(0,top-.017f,0),new Vector3(w,.030f,d),crimson);
    foreach(float side in new[]{-1f,1f}){Rod(a,"Woven side seam",new Vector3(side*w*.495f,top+.005f,-d/2),new Vector3(side*w*.495f,top+.005f,d/2),.013f,gold);
     // Thirty fringe threads hang off each short end; side -1 puts them at the +z end and side 1
     // at -z. Every fourth thread (i%4==0) is crimson and the rest are gold.
     for(int i=0;i<30;i++){float x=(i/29f-.5f)*w;Rod(a,"Woven fringe",new Vector3(x,top,-side*d/2),new Vector3(x+.012f,top-.007f,-side*(d/2+.065f)),.009f,i%4==0?crimson:gold);}
  }}
  // The only rug collider: a thin slab whose top sits at the carpet surface.
  ColliderBox(a,"Rug thin placement surface",new Vector3(0,top-.012f,0),new Vector3(w,.024f,d),layer);
 }
 static void Lantern(Transform a,int layer){Disk(a,"Stone lantern pedestal",new Vector3(0,.055f,0),.29f,.11f,stone);Disk(a,"Bronze foot",new Vector3(0,.145f,0),.25f,.08f,bronze);Ring(a,"Foot inlay",new Vector3(0,.19f,0),.22f,.018f,gold,false);Rod(a,"Pedestal stem",new Vector3(0,.16f,0),new Vector3(0,.83f,0),.075f,wood);Collar(a,new Vector3(0,.26f,0),.105f,.07f);Collar(a,new Vector3(0,.79f,0),.14f,.09f);Disk(a,"Crystal bowl",new Vector3(0,.87f,0),.23f,.10f,bronze);
  // The serpent coils about 2.2 turns (4.4 pi) upward around the bowl, thickening toward the head,
  // and the head aims along its last three points. The crystal is a six-sided bipyramid: two apex
  // vertices plus a ring, forming 12 triangles.
  if(visual){var pts=new Vector3[57];var rr=new float[57];for(int i=0;i<57;i++){float u=i/56f,angle=-.5f+u*4.4f*Mathf.PI,rad=.22f+.055f*Mathf.Sin(u*Mathf.PI);pts[i]=new Vector3(Mathf.Cos(angle)*rad,.83f+u*.68f,Mathf.Sin(angle)*rad);rr[i]=.025f+.040f*u;}Tube(a,"Coiled bronze serpent",pts,rr,bronze);Head(a,pts[56],(pts[56]-pts[53]).normalized,.53f,bronze);var v=new List<Vector3>{new Vector3(0,.90f,0),new Vector3(0,1.65f,0)};for(int i=0;i<6;i++){float angle=i*Mathf.PI*2/6;v.Add(new Vector3(Mathf.Cos(angle)*.18f,1.14f,Mathf.Sin(angle)*.18f));}var tris=new List<int>();for(int i=0;i<6;i++){int a0=2+i,b0=2+(i+1)%6;tris.AddRange(new[]{0,a0,b0,1,b0,a0});}var mesh=new Mesh{name="Faceted ember crystal",vertices=v.ToArray(),triangles=tris.ToArray()};mesh.RecalculateNormals();mesh.RecalculateBounds();var c=Group(a,"Ember crystal",Vector3.zero,Quaternion.identity);c.gameObject.AddComponent<MeshFilter>().sharedMesh=mesh;c.gameObject.AddComponent<MeshRenderer>().sharedMaterial=gem;var l=Group(a,"Local ember light",new Vector3(0,1.24f,0),Quaternion.identity).gameObject.AddComponent<Light>();l.type=LightType.Point;l.color=new Color(1,.035f,.012f);l.range=8.5f;l.intensity=2.15f;l.shadows=LightShadows.None;l.gameObject.AddComponent<JormungandrDecorLanternMotion>();}
  ColliderBox(a,"Lantern foot",new Vector3(0,.09f,0),new Vector3(.56f,.18f,.56f),layer);ColliderBox(a,"Lantern body",new Vector3(0,.83f,0),new Vector3(.48f,1.3f,.48f),layer);
 }
 /// <summary>
 /// Centres the art on the donor's footprint and turns it to the wide axis. Width is clamped to
 /// 1.25-2.2 and height to 91% of the donor clamped to 1.6-2.8, hanging from just below the donor
 /// top.
 /// </summary>
 static void Curtain(Transform a,int layer,Bounds b){a.localPosition=new Vector3(b.center.x,0,b.center.z);a.localRotation=WideAxis(b);float width=Mathf.Clamp(Mathf.Max(b.size.x,b.size.z),1.25f,2.2f);float height=Mathf.Clamp(b.size.y*.91f,1.6f,2.8f);float top=b.max.y-.07f;Rod(a,"Curtain bronze pole",new Vector3(-width*.54f,top+.035f,0),new Vector3(width*.54f,top+.035f,0),.035f,bronze);
  // Two tapered veil panels sit at plus or minus 0.275 of the width. Each gets six hanger rings
  // whose mount is rolled 90 degrees about z so the flat ring stands up around the pole.
  foreach(int side in new[]{-1,1}){Cloth(a,"Curtain panel",width*.44f,height,top,veil,side*width*.275f,.27f);Head(a,new Vector3(side*width*.54f,top+.035f,0),Vector3.right*side,.42f,bronze);for(int j=0;j<6;j++){float x=side*width*.275f+(j/5f-.5f)*width*.39f;Ring(Group(a,"Curtain hanger mount",new Vector3(x,top+.035f,0),Quaternion.Euler(0,0,90)),"Curtain hanger",Vector3.zero,.047f,.009f,gold);}}
  ColliderBox(a,"Curtain mounting rod",new Vector3(0,top+.035f,0),new Vector3(width*1.1f,.11f,.15f),layer);
 }
 static void Throne(Transform a,Piece piece,Bounds b,int layer){
  // Requires a native Chair; its name is set to the piece name and its attach point supplies the
  // seat position. Both are read by reflection, and a missing chair or anchor throws.
  var root=piece.transform;var chair=piece.GetComponentInChildren<Chair>(true);if(!chair)throw new InvalidOperationException("Throne donor has no native Chair");
  AccessTools.Field(typeof(Chair),"m_name")?.SetValue(chair,piece.m_name);
  var seat=AccessTools.Field(typeof(Chair),"m_attachPoint")?.GetValue(chair) as Transform;if(!seat)throw new InvalidOperationException("Native seat anchor missing");
  // Flattens the seat's forward onto the ground plane; if it is nearly vertical, +z is used so
  // LookRotation gets a valid direction.
  var seatLocal=root.InverseTransformPoint(seat.position);var seatForward=root.InverseTransformDirection(seat.forward);seatForward.y=0;if(seatForward.sqrMagnitude<.01f)seatForward=Vector3.forward;
  a.localPosition=new Vector3(seatLocal.x,0,seatLocal.z);a.localRotation=Quaternion.LookRotation(seatForward.normalized,Vector3.up);
  // For example, a donor 1.6 wide gives 1.6*0.65 = 1.04, clamped within 0.95-1.4, then times 1.32
  // for about 1.37. The back top is always 2.55 above the clamped seat height.
  float seatHeight=Mathf.Clamp(seatLocal.y,.32f,1.1f),width=Mathf.Clamp(Mathf.Max(b.size.x,b.size.z)*.65f,.95f,1.4f)*1.32f,depth=1.1f,backHeight=seatHeight+2.55f;
  Box(a,"Throne broad plinth",new Vector3(0,.09f,-.03f),new Vector3(width+.24f,.18f,depth+.15f),stone);
  Box(a,"Seat timber",new Vector3(0,seatHeight-.12f,-.04f),new Vector3(width,.22f,depth),wood);
  Shape(a,"Thick seat cushion",PrimitiveType.Sphere,new Vector3(0,seatHeight-.015f,-.015f),new Vector3(width*.95f,.16f,depth*.92f),crimson,Quaternion.identity);
  Box(a,"High carved back",new Vector3(0,seatHeight+1.11f,-.48f),new Vector3(width*.94f,2.25f,.24f),wood);
  Shape(a,"Tufted velvet back",PrimitiveType.Sphere,new Vector3(0,seatHeight+1.10f,-.33f),new Vector3(width*.78f,2.12f,.25f),crimson,Quaternion.identity);
  for(int side=-1;side<=1;side+=2){float x=side*width*.49f;Rod(a,"Tall back pillar",new Vector3(x,.12f,-.45f),new Vector3(x,backHeight,-.45f),.112f,wood);Rod(a,"Carved front leg",new Vector3(x,.13f,.34f),new Vector3(x,seatHeight+.27f,.34f),.085f,wood);for(int j=0;j<3;j++)Collar(a,new Vector3(x,.21f+j*.14f,.34f),.10f,.036f);
   var arm=new[]{new Vector3(x,seatHeight+.23f,-.38f),new Vector3(x,seatHeight+.43f,-.17f),new Vector3(x,seatHeight+.45f,.07f),new Vector3(x,seatHeight+.35f,.31f),new Vector3(x,seatHeight+.33f,.49f)};Tube(a,"Sculpted serpent armrest",arm,new[]{.12f,.135f,.14f,.13f,.13f},wood,12);Head(a,arm[4],Vector3.forward,1.25f,bronze);Head(a,new Vector3(x,backHeight,-.45f),Vector3.forward,.86f,bronze);Rod(a,"Bronze back trim",new Vector3(side*width*.37f,seatHeight+.18f,-.22f),new Vector3(side*width*.37f,backHeight-.24f,-.27f),.022f,bronze);}
  Rod(a,"Crown bar",new Vector3(-width*.47f,backHeight-.12f,-.45f),new Vector3(width*.47f,backHeight-.12f,-.45f),.08f,wood);Ring(a,"Golden throne seal",new Vector3(0,backHeight-.39f,-.27f),.29f,.034f,gold,true);
  foreach(float y in new[]{seatHeight+.39f,seatHeight+.70f,seatHeight+1.01f,seatHeight+1.32f,seatHeight+1.63f})foreach(float x in new[]{-.19f,0,.19f})Ball(a,"Upholstery stud",new Vector3(x,y,-.2f),Vector3.one*.031f,bronze);
  // Native colliders are kept for the throne; these boxes only extend collision to the taller back
  // and the wider plinth.
  ColliderBox(a,"High throne back extension",new Vector3(0,seatHeight+1.65f,-.48f),new Vector3(width*.94f,1.2f,.24f),layer);ColliderBox(a,"Expanded throne plinth",new Vector3(0,.09f,-.03f),new Vector3(width+.24f,.18f,depth+.15f),layer);
  Debug.Log("[Jormungandr/Wanderer] WANDERER_DECOR_THRONE: nativeSeat=True anchor="+seatLocal+" yaw="+a.localEulerAngles.y+" width="+width+" height="+backHeight);
 }
 /// <summary>
 /// Centres on the donor bounds and lays along the wide axis. Span is clamped to 0.9-2.4 and height
 /// to 0.8-2.2; scale is 0.63 of span, so a span of 2 gives 1.26.
 /// </summary>
 static void Ridge(Transform a,Bounds b){a.localPosition=b.center;a.localRotation=WideAxis(b);float span=Mathf.Clamp(Mathf.Max(b.size.x,b.size.z),.9f,2.4f),height=Mathf.Clamp(b.size.y,.8f,2.2f),scale=span*.63f;
  var local=new[]{new Vector3(-span*.46f,-height*.4f,0),new Vector3(-span*.24f,-height*.26f,0),new Vector3(-span*.03f,-height*.09f,0),new Vector3(span*.08f,height*.12f,0),new Vector3(span*.04f,height*.35f,0),new Vector3(span*.23f,height*.39f,0)};
  // Empty child tagged "snappoint", placed just beyond the serpent's low end as an extra snap
  // location.
  var contact=Group(a,"Jorm_Ridge_WallSnap",local[0]-Vector3.right*.13f*scale,Quaternion.identity);contact.tag="snappoint";
  Tube(a,"Carved rising serpent",local,new[]{.15f*scale,.14f*scale,.115f*scale,.105f*scale,.115f*scale,.13f*scale},wood,16);
  for(int i=1;i<local.Length-1;i++)Ball(a,"Bronze crest plate",local[i]+Vector3.up*.12f*scale,new Vector3(.15f,.14f,.19f)*scale,bronze);
  // The end of the rising curve carries the large head at 1.55 times scale; two gold inlays run
  // along the first three points on either side in z.
  RidgeHead(a,local[^1],scale*1.55f);Rod(a,"Ridge base inlay",local[0]+Vector3.forward*.11f*scale,local[2]+Vector3.forward*.11f*scale,.025f*scale,gold);Rod(a,"Ridge base inlay",local[0]-Vector3.forward*.11f*scale,local[2]-Vector3.forward*.11f*scale,.025f*scale,gold);}
 static void RidgeHead(Transform p,Vector3 at,float s){
  // Oriented so the head's forward is the art's +x, matching the direction the ridge curve rises
  // toward.
  if(!visual)return;var h=Group(p,"Ridge guardian sculpted head",at,Quaternion.LookRotation(Vector3.right,Vector3.up));
  SculptJaw(h,"Carved upper skull",s,new[]{-.26f,-.15f,.02f,.20f,.38f,.50f},new[]{.08f,.18f,.205f,.16f,.115f,.06f},new[]{.105f,.16f,.17f,.115f,.085f,.045f},new[]{.015f,.04f,.04f,.016f,-.01f,-.015f},wood);
  SculptJaw(h,"Carved open lower jaw",s,new[]{-.16f,0,.20f,.38f,.46f},new[]{.08f,.145f,.12f,.08f,.035f},new[]{.045f,.055f,.043f,.035f,.02f},new[]{-.095f,-.12f,-.17f,-.17f,-.14f},wood);
  for(int sign=-1;sign<=1;sign+=2){
   var eyePos=new Vector3(sign*.196f,.075f,.13f)*s;Ball(h,"Bronze orbital rim",eyePos,new Vector3(.105f,.103f,.150f)*s,bronze);Ball(h,"Crimson glowing eye",eyePos+Vector3.right*sign*.043f*s,new Vector3(.047f,.066f,.100f)*s,ridgeEye);
   Tube(h,"Angled protective brow",new[]{new Vector3(sign*.13f,.15f,-.08f)*s,new Vector3(sign*.205f,.15f,.09f)*s,new Vector3(sign*.17f,.105f,.23f)*s},new[]{.036f*s,.038f*s,.013f*s},gold,12);
   Tube(h,"Swept carved crown horn",new[]{new Vector3(sign*.13f,.13f,-.13f)*s,new Vector3(sign*.19f,.24f,-.25f)*s,new Vector3(sign*.23f,.32f,-.41f)*s,new Vector3(sign*.20f,.37f,-.49f)*s},new[]{.068f*s,.05f*s,.025f*s,.004f*s},bronze,14);
   Ball(h,"Dark nostril",new Vector3(sign*.085f,.045f,.407f)*s,new Vector3(.038f,.032f,.07f)*s,stone);
   for(int j=0;j<4;j++){float z=.04f+j*.105f,x=sign*(.138f-.017f*j);Tube(h,"Carved upper fang",new[]{new Vector3(x,-.055f,z)*s,new Vector3(x,-.105f,z+.015f)*s,new Vector3(x,-.142f,z+.035f)*s},new[]{.021f*s,.013f*s,.002f*s},gold,8);}
   for(int j=0;j<4;j++){float z=-.19f+j*.066f;Rod(h,"Cheek scale engraving",new Vector3(sign*.16f,.045f,z)*s,new Vector3(sign*.17f,-.035f,z+.045f)*s,.012f*s,bronze);}
   // One weak, short-range red light per eye, placed just outside each eye sphere, with no
   // shadows.
   var light=Group(h,"Ridge eye red light",eyePos+Vector3.right*sign*.075f*s,Quaternion.identity).gameObject.AddComponent<Light>();light.type=LightType.Point;light.color=new Color(1,.015f,.008f);light.range=1.6f;light.intensity=.32f;light.shadows=LightShadows.None;
  }
  for(int i=0;i<3;i++){float z=-.18f+i*.11f;Tube(h,"Central crest scale",new[]{new Vector3(0,.16f,z)*s,new Vector3(0,.23f,z-.035f)*s,new Vector3(0,.18f,z-.10f)*s},new[]{.043f*s,.024f*s,.004f*s},bronze,10);}
  // A distance component is added to the head root, which holds both eye lights.
  h.gameObject.AddComponent<JormungandrRidgeEyeDistance>();Debug.Log("[Jormungandr/Wanderer] WANDERER_RIDGE_ART: sculptedHead=True redEyeLights=2 range=1.6");
 }
 /// <summary>
 /// Lofts a 20-vertex ellipse at each z station, with radii rx and ry and vertical offset cy, all
 /// scaled by s. Both ends are capped as in Tube. All arrays must share z's length.
 /// </summary>
 static void SculptJaw(Transform p,string name,float s,float[] z,float[] rx,float[] ry,float[] cy,Material mat){
  var v=new Vector3[z.Length*20];var uv=new Vector2[v.Length];var tris=new List<int>();
  for(int i=0;i<z.Length;i++)for(int j=0;j<20;j++){float a=j*Mathf.PI*2/20;int id=i*20+j;v[id]=new Vector3(Mathf.Cos(a)*rx[i],cy[i]+Mathf.Sin(a)*ry[i],z[i])*s;uv[id]=new Vector2(j/20f,(float)i/(z.Length-1));if(i!=z.Length-1){int nx=i*20+(j+1)%20,up=id+20,upx=nx+20;tris.AddRange(new[]{id,nx,up,nx,upx,up});}}
  for(int j=1;j<19;j++)tris.AddRange(new[]{0,j+1,j,(z.Length-1)*20,(z.Length-1)*20+j,(z.Length-1)*20+j+1});
  var mesh=new Mesh{name=name,vertices=v,uv=uv,triangles=tris.ToArray()};mesh.RecalculateNormals();mesh.RecalculateBounds();var obj=Group(p,name,Vector3.zero,Quaternion.identity);obj.gameObject.AddComponent<MeshFilter>().sharedMesh=mesh;obj.gameObject.AddComponent<MeshRenderer>().sharedMaterial=mat;
 }
 /// <summary>
 /// Mounted 0.62 below the donor's top, centred in xz and turned to the wide axis.
 /// </summary>
 static void Seal(Transform a,int layer,Bounds b){a.localPosition=new Vector3(b.center.x,b.max.y-.62f,b.center.z);a.localRotation=WideAxis(b);const float r=.53f;
  // Rotating the cylinder 90 degrees about x puts its axis along z, so the 0.18-deep disk faces
  // plus and minus z.
  Shape(a,"Carved stone medallion",PrimitiveType.Cylinder,Vector3.zero,new Vector3(r*2,.09f,r*2),stone,Quaternion.Euler(90,0,0));
  // Every relief is built twice, at z plus and minus 0.108, just outside both disk faces. The
  // serpent spirals 5.7 radians at radius 0.38 and thickens from 0.018 to 0.056; its head aims
  // along the last points.
  foreach(float z in new[]{-.108f,.108f}){Ring(a,"Outer bronze rim",new Vector3(0,0,z),r*.94f,.035f,bronze,true);Ring(a,"Inner engraved ring",new Vector3(0,0,z),.235f,.012f,gold,true);Vector3[] s=new Vector3[43];var sr=new float[43];for(int i=0;i<43;i++){float u=i/42f,angle=-.55f+u*5.7f;s[i]=new Vector3(Mathf.Cos(angle)*.38f,Mathf.Sin(angle)*.38f,z);sr[i]=.018f+.038f*u;}Tube(a,"Embossed serpent",s,sr,bronze,12);Head(a,s[42],(s[42]-s[39]).normalized,.45f,gold);
   foreach(var pts in new[]{new[]{new Vector3(0,-.16f,z),new Vector3(0,.16f,z)},new[]{new Vector3(0,.16f,z),new Vector3(.14f,.05f,z)},new[]{new Vector3(.14f,.05f,z),new Vector3(-.12f,-.09f,z)},new[]{new Vector3(-.12f,-.09f,z),new Vector3(0,-.16f,z)}})Rod(a,"Relief rune",pts[0],pts[1],.015f,gold);}
  // One collider box matches the medallion's diameter and holds all of its depth.
  ColliderBox(a,"Wall seal collision",Vector3.zero,new Vector3(1.06f,1.06f,.20f),layer);
 }
}}

/*
 * Draws a local attention effect on a figure: 18 camera-facing glow motes orbit above it, and
 * glowing eye meshes with a point light sit on its carved skull when that skull is found. Show is
 * the driver. A level of 0 or a missing figure hides everything. Any other level builds the
 * objects once through Create and then animates them. If Create throws, the effect is switched off
 * for good. Animation runs on unscaled time, so the effect keeps moving while game time is paused.
 * Higher levels make the motes more opaque and the eyes and light brighter. OnDisable hides the
 * effect and OnDestroy releases what Create made.
 */
using UnityEngine;
namespace JormungandrWorldSerpent{internal sealed class JormungandrWandererAttentionVisual:MonoBehaviour{Transform root,eyeRoot;Material moteMaterial,eyeMaterial;Texture2D moteTexture;Mesh moteMesh;Transform[] motes;Renderer[] moteRenderers;MaterialPropertyBlock block;Light eyeLight;bool failed;void SetVisible(bool visible){if(root&&root.gameObject.activeSelf!=visible)root.gameObject.SetActive(visible);if(eyeRoot&&eyeRoot.gameObject.activeSelf!=visible)eyeRoot.gameObject.SetActive(visible);}internal void Show(Transform figure,int level){if(level==0||!figure){SetVisible(false);return;}if(failed)return;if(!root){try{Create(figure);}catch(System.Exception e){failed=true;SetVisible(false);Debug.LogWarning("[Jormungandr/Wanderer] ATTENTION_VISUAL unavailable: "+e.Message);return;}}SetVisible(true);float t=Time.unscaledTime;Camera cam=Camera.main;for(int i=0;i<motes.Length;i++){float seed=i*2.39996f;float angle=seed+t*(.24f+.022f*(i%4));float height=1.10f+.84f*Mathf.Sin(seed*.71f+t*(.35f+.025f*(i%5)));float radius=.65f+.17f*Mathf.Sin(seed+t*.51f);Transform mote=motes[i];mote.localPosition=new Vector3(Mathf.Cos(angle)*radius,height,Mathf.Sin(angle)*radius);float twinkle=.5f+.5f*Mathf.Sin(seed*1.7f+t*(1.05f+.15f*(i%4)));float scale=(.105f+.02f*(i%4))*(.82f+.36f*twinkle);mote.localScale=new Vector3(scale,scale,1f);if(cam)mote.rotation=cam.transform.rotation;block.Clear();block.SetColor("_Color",new Color(1f,.84f+.10f*twinkle,.48f+.18f*twinkle,.52f+.30f*twinkle+.035f*level));moteRenderers[i].SetPropertyBlock(block);}float pulse=.5f+.5f*Mathf.Sin(t*(level>=3?2.3f:1.35f));float emission=.70f+.08f*level+.06f*pulse+(level>=3?.14f*pulse:0);Color glow=new Color(emission,emission*(.66f+.14f*pulse),emission*.23f,1f);if(eyeMaterial){if(eyeMaterial.HasProperty("_Color"))eyeMaterial.SetColor("_Color",glow);if(eyeMaterial.HasProperty("_BaseColor"))eyeMaterial.SetColor("_BaseColor",glow);if(eyeMaterial.HasProperty("_EmissionColor"))eyeMaterial.SetColor("_EmissionColor",glow*(1f+.45f*level));}if(eyeLight)eyeLight.intensity=(.22f+.12f*level)*(.80f+.20f*pulse);}
/// <summary>
/// Parents with worldPositionStays false, so the new object starts at its parent's origin with no
/// local rotation or scaling.
/// </summary>
static Transform Child(Transform parent,string name){var t=new GameObject(name).transform;t.SetParent(parent,false);return t;}
/// <summary>
/// The mesh and material are shared, not copied, so every mote uses one material. Shadows are off
/// so the glows neither cast nor catch shadows.
/// </summary>
static Renderer MeshPart(Transform t,Mesh mesh,Material mat){t.gameObject.AddComponent<MeshFilter>().sharedMesh=mesh;var r=t.gameObject.AddComponent<MeshRenderer>();r.sharedMaterial=mat;r.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;r.receiveShadows=false;return r;}
/// <summary>
/// Throws if the sprite shader is unavailable, and Show catches that to set its failure flag. The
/// eyes are optional, so Create still succeeds when no eyes are made.
/// </summary>
void Create(Transform figure){
    Shader sprite=Shader.Find("Sprites/Default");
    if(!sprite||!sprite.isSupported)throw new System.InvalidOperationException("missing transparent shader");
    root=Child(figure,"Wanderer local attention");
    moteTexture=new Texture2D(64,64,TextureFormat.RGBA32,true){name="Wanderer fairy light",wrapMode=TextureWrapMode.Clamp,filterMode=FilterMode.Bilinear};
    Color32[] pixels=new Color32[64*64];
    for(int y=0;y<64;y++)for(int x=0;x<64;x++){
        // Maps each pixel centre into -1..1 on both axes. r is the squared distance from the
        // centre: 0 at the middle, 1 at the edge midpoints and about 2 in the corners.
        float nx=(x-31.5f)/31.5f,ny=(y-31.5f)/31.5f,r=nx*nx+ny*ny;
        // Falls to zero wherever r is 1 or more, so the corners and the square's edges are fully
        // transparent.
        float wide=Mathf.Pow(Mathf.Clamp01(1f-r),2f);
        // At the centre, wide is 1 and the two terms add to 1, giving alpha 255. At r=.25, wide is
        // .5625 and the terms give about .010 + .167. That makes alpha about .099, or roughly 25
        // of 255.
        float alpha=wide*(.68f*Mathf.Exp(-r*17f)+.32f*Mathf.Exp(-r*2.6f));
        // The faint halo and the clear lantern core are two layers.
        float glow=Mathf.Exp(-r*12f);byte red=(byte)255,green=(byte)(200f+55f*glow),blue=(byte)(135f+120f*glow);
        // Red stays at 255 while green and blue rise toward 255 near the centre, so the core is
        // near white and the rim is amber.
        pixels[y*64+x]=new Color32(red,green,blue,(byte)Mathf.Clamp(alpha*255f,0,255));
    }
    // Builds the mipmaps and then drops the CPU copy, so the pixels can't be read back or edited
    // afterwards.
    moteTexture.SetPixels32(pixels);moteTexture.Apply(true,true);
    // Each mote's tint is set through a MaterialPropertyBlock in Show, so this single material is
    // never cloned per mote.
    moteMaterial=new Material(sprite){name="Wanderer fairy light alpha",mainTexture=moteTexture,color=Color.white};
    if(moteMaterial.HasProperty("_RendererColor"))moteMaterial.SetColor("_RendererColor",Color.white);
    // A unit quad centred on the origin in the XY plane, with opaque white vertex colours so the
    // sprite shader's vertex tint leaves the texture unchanged.
    moteMesh=new Mesh{name="Wanderer fairy billboard",vertices=new[]{new Vector3(-.5f,-.5f,0),new Vector3(-.5f,.5f,0),new Vector3(.5f,.5f,0),new Vector3(.5f,-.5f,0)},uv=new[]{Vector2.zero,Vector2.up,Vector2.one,Vector2.right},triangles=new[]{0,1,2,0,2,3},colors32=new[]{new Color32(255,255,255,255),new Color32(255,255,255,255),new Color32(255,255,255,255),new Color32(255,255,255,255)}};
    moteMesh.RecalculateNormals();moteMesh.RecalculateBounds();
    // The count of 18 sets how many motes Show animates.
    block=new MaterialPropertyBlock();motes=new Transform[18];moteRenderers=new Renderer[18];
    for(int i=0;i<motes.Length;i++){motes[i]=Child(root,"Fairy light "+i);moteRenderers[i]=MeshPart(motes[i],moteMesh,moteMaterial);}
    int eyeCount=CreateEyes(figure,sprite);
    Debug.Log("[Jormungandr/Wanderer] ATTENTION_VISUAL: existingRing=true fairyLights=18 skullEyes="+eyeCount+" local=true");
}
int CreateEyes(Transform figure,Shader fallback){
    Transform skull=figure.Find("Serpent staff/Carved serpent skull");
    if(!skull){Debug.LogWarning("[Jormungandr/Wanderer] ATTENTION_EYES: skull missing");return 0;}
    Shader source=Shader.Find("Unlit/Color");
    // Falls back to the sprite shader when the unlit colour shader is missing.
    if(!source||!source.isSupported)source=fallback;
    eyeMaterial=new Material(source){name="Wanderer serpent eye glow",color=new Color(1,.76f,.25f,1)};
    // Each property is checked first because the material may use either shader.
    if(eyeMaterial.HasProperty("_MainTex"))eyeMaterial.mainTexture=Texture2D.whiteTexture;
    if(eyeMaterial.HasProperty("_RendererColor"))eyeMaterial.SetColor("_RendererColor",Color.white);
    if(eyeMaterial.HasProperty("_EmissionColor"))eyeMaterial.EnableKeyword("_EMISSION");
    // The eye root hangs under the skull rather than under the mote root, which is why SetVisible
    // toggles the two separately.
    eyeRoot=Child(skull,"Local dialogue eyes");int created=0;
    foreach(Transform child in skull){
        if(child.name!="Recessed orbital shadow")continue;
        MeshFilter filter=child.GetComponent<MeshFilter>();
        if(!filter||!filter.sharedMesh)continue;
        // Mathf.Sign returns 1 for zero, so a socket centred at x=0 is pushed toward +x.
        float side=Mathf.Sign(child.localPosition.x);
        Transform eye=Child(eyeRoot,"Glowing serpent eye "+created);
        // Pushes the eye outward by .011 on its own side, up by .001 and back by .003 in the
        // skull's local space.
        eye.localPosition=child.localPosition+new Vector3(side*.011f,.001f,-.003f);
        eye.localRotation=child.localRotation;
        // Keep the glowing gem directly on top of the orbital shadow.
        eye.localScale=new Vector3(.026f,.030f,.048f);
        MeshPart(eye,filter.sharedMesh,eyeMaterial);created++;
    }
    // The light is only made when at least one eye exists; Show skips it when it is null.
    if(created>0){
        // A small local light sits just in front of the skull.
        Transform lightT=Child(eyeRoot,"Subtle skull eye spill");lightT.localPosition=new Vector3(0,.035f,-.070f);
        eyeLight=lightT.gameObject.AddComponent<Light>();eyeLight.type=LightType.Point;eyeLight.color=new Color(1,.70f,.20f);eyeLight.range=.6f;eyeLight.shadows=LightShadows.None;
    }
    // A socket count other than two only logs a warning, and whatever eyes were made are kept.
    if(created!=2)Debug.LogWarning("[Jormungandr/Wanderer] ATTENTION_EYES: expected two sockets, found "+created);
    return created;
}
void OnDisable(){SetVisible(false);}
/// <summary>
/// Destroys only what Create made; the eye meshes belong to the skull's sockets and are left alone.
/// </summary>
void OnDestroy(){
    if(root)Destroy(root.gameObject);
    if(eyeRoot)Destroy(eyeRoot.gameObject);
    if(moteMaterial)Destroy(moteMaterial);
    if(eyeMaterial)Destroy(eyeMaterial);if(moteTexture)Destroy(moteTexture);
    if(moteMesh)Destroy(moteMesh);
}
}}

/*
 * Registers a single-stack material item and a hammer-built furniture piece through Jotunn,
 * cloning the game's "Stone" item and "piece_table" piece. The piece shows a slate-and-bronze
 * pedestal with a floating cosmic orb above it. Register replaces the donor's solid colliders with
 * a pedestal box and an orb sphere. Except on headless servers, it builds materials and procedural
 * meshes once into static fields, assembles the art from primitives, hides the donor's mesh
 * renderers and renders both icons. The orb is built twice: animated on the piece and static at
 * reduced scale on the item. JormungandrWorldMemoryMotion bobs the piece's orb, turns it toward
 * the main camera and drives its light, while JormungandrWorldMemorySkyMotion slowly turns the
 * star layer.
 */
using System;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace JormungandrWorldSerpent
{
    internal static class JormungandrWandererWorldMemory
    {
        internal const string ItemId="Jormungandr_WorldMemoryFragment";internal const string PieceId="Jormungandr_LostWorldMemory";
        internal const string NameDe="Erinnerung an eine verlorene Welt";internal const string NameEn="Memory of a Lost World";
        internal const string DescDe="Ein Fragment einer Welt, die längst vergangen ist. Ein persönliches Geschenk des namenlosen Wanderers.";
        internal const string DescEn="A fragment of a world long gone. A personal gift from the Nameless Wanderer.";
        internal const string BuildDescDe="Ein schwebendes Andenken. Beim Abbau erhältst du das Weltfragment zurück.";internal const string BuildDescEn="A floating keepsake. Dismantling returns the world fragment.";
        /// <summary>
        /// These materials and meshes are shared by every orb and pedestal built here and are
        /// created only once. bronze doubles as the built-once flag in Materials, and Ready makes
        /// repeated Register calls return immediately.
        /// </summary>
        private static Material bronze,stone,gold,shell,shellRim,cosmosDark,cosmosStars;private static Mesh shellRimMesh,cosmosDarkMesh,cosmosStarMesh;internal static bool Ready{get;private set;}
        internal static void Register()
        {
            // The donor piece is checked before anything is created, so a missing "piece_table"
            // throws before the item exists.
            if(Ready)return;if(!PrefabManager.Instance.GetPrefab("piece_table"))throw new InvalidOperationException("Missing memory piece donor");
            CustomItem item=new CustomItem(ItemId,"Stone",new ItemConfig{Name=NameDe,Description=DescDe,StackSize=1});if(!item.ItemDrop)throw new InvalidOperationException("Missing memory item donor");
            // The item is turned into a half-weight, zero-value material with no durability. It
            // does not auto-destroy on the ground, and its drop prefab points back at its own
            // object.
            ItemDrop drop=item.ItemDrop;var shared=drop.m_itemData.m_shared;shared.m_itemType=ItemDrop.ItemData.ItemType.Material;shared.m_weight=0.5f;shared.m_value=0;shared.m_useDurability=false;drop.m_autoDestroy=false;drop.m_itemData.m_dropPrefab=drop.gameObject;if(!ItemManager.Instance.AddItem(item))throw new InvalidOperationException("Memory item rejected");
            // The third AddRequirement argument marks the fragment as recoverable, so dismantling
            // refunds the one fragment the piece costs.
            PieceConfig cfg=new PieceConfig{Name=NameDe,Description=BuildDescDe,PieceTable=PieceTables.Hammer,Category="Furniture",CraftingStation="piece_workbench"};cfg.AddRequirement(ItemId,1,true);CustomPiece piece=new CustomPiece(PieceId,"piece_table",cfg);Piece p=piece.Piece;if(!p)throw new InvalidOperationException("Missing memory piece");
            // Comfort is cleared by reflection, and the null-conditional call does nothing if the
            // field is absent. The donor's renderers and colliders are captured now, before any
            // art is added, so the later hiding loop touches only the donor's own renderers. The
            // new colliders reuse the first donor collider's layer, or the root's layer if there
            // is none.
            AccessTools.Field(typeof(Piece),"m_comfort")?.SetValue(p,0);Transform root=p.transform;Renderer[] donor=root.GetComponentsInChildren<Renderer>(true);Collider[] old=root.GetComponentsInChildren<Collider>(true);int layer=old.Length>0?old[0].gameObject.layer:root.gameObject.layer;
            // Only solid colliders are removed, and triggers stay. DestroyImmediate removes them
            // from the prefab at once rather than at frame end.
            foreach(var c in old)if(c&&!c.isTrigger)UnityEngine.Object.DestroyImmediate(c);
            // The box is 0.176 tall and centred at 0.088, so it spans from the ground to the top
            // of the central inset (0.168 + 0.008). Its 0.66 width matches the foundation's
            // diameter.
            Component col=Group(root,"Memory pedestal collider",new Vector3(0,.088f,0));col.gameObject.layer=layer;col.gameObject.AddComponent<BoxCollider>().size=new Vector3(.66f,.176f,.66f);
            // The sphere sits at the orb's centre, and its 0.35 radius roughly matches the orb's
            // 0.345 shell.
            Component trigger=Group(root,"Memory orb collider",new Vector3(0,.98f,0));trigger.gameObject.layer=layer;trigger.gameObject.AddComponent<SphereCollider>().radius=.35f;
            // A headless server skips all art, materials and icons, but still gets the colliders
            // and the registration below.
            if(!JormungandrNetworkSession.Headless){Materials(donor);Transform art=Group(root,"Lost world memory art",Vector3.zero);
                // Cylinder primitives are 2 units tall, so each y scale is a half-height. The
                // foundation at 0.035 ± 0.035 fills 0 to 0.07, and the layers above stack upward
                // to 0.176.
                Shape(art,PrimitiveType.Cylinder,"Slate foundation",new Vector3(0,.035f,0),new Vector3(.66f,.035f,.66f),stone,Quaternion.identity);
                Shape(art,PrimitiveType.Cylinder,"Beveled slate shoulder",new Vector3(0,.095f,0),new Vector3(.6f,.025f,.6f),stone,Quaternion.identity);
                Shape(art,PrimitiveType.Cylinder,"Narrow aged bronze band",new Vector3(0,.125f,0),new Vector3(.59f,.007f,.59f),bronze,Quaternion.identity);
                Shape(art,PrimitiveType.Cylinder,"Slate crown",new Vector3(0,.146f,0),new Vector3(.55f,.015f,.55f),stone,Quaternion.identity);
                // Eight engravings are placed at 45° steps on a 0.235 radius, resting just on the
                // crown's top at 0.161. The yaw of 90° − angle turns each one's long z axis
                // outward. For example, i = 0 sits on +x with a yaw of 90°, which points local z
                // along +x.
                for(int i=0;i<8;i++){float a=i*Mathf.PI/4f;var p2=new Vector3(Mathf.Cos(a)*.235f,.163f,Mathf.Sin(a)*.235f);Shape(art,PrimitiveType.Cube,"Subtle gold engraving",p2,new Vector3(.017f,.003f,.035f),gold,Quaternion.Euler(0,90-a*Mathf.Rad2Deg,0));}
                Shape(art,PrimitiveType.Cylinder,"Central slate inset",new Vector3(0,.168f,0),new Vector3(.35f,.008f,.35f),stone,Quaternion.identity);
                // The piece gets the animated orb at the same height as the orb collider.
                BuildOrb(art,new Vector3(0,.98f,0),1,true);
                // Donor renderers are both disabled and forced off, so only the new art draws. The
                // art was built after `donor` was captured, so it is not affected.
                foreach(var r in donor)if(r is MeshRenderer||r is SkinnedMeshRenderer){r.enabled=false;r.forceRenderingOff=true;}
                // The item orb hangs from the "attach" child if one exists, otherwise from the
                // item root. Its renderers are captured before BuildOrb runs so the new orb is not
                // hidden. The orb uses 0.52 scale and no animation.
                Transform carrier=drop.transform.Find("attach");if(!carrier)carrier=drop.transform;Renderer[] carrierOld=carrier.GetComponentsInChildren<Renderer>(true);Transform icon=BuildOrb(carrier,Vector3.zero,.52f,false);
                foreach(var r in carrierOld)if(r is MeshRenderer||r is SkinnedMeshRenderer){r.enabled=false;r.forceRenderingOff=true;}
                // Both icons are rendered uncached at 256×256 from the finished art. A null result
                // or an exception keeps the donor's icon, and an exception is only logged as a
                // warning.
                try{var s=RenderManager.Instance.Render(new RenderManager.RenderRequest(art.gameObject){Width=256,Height=256,UseCache=false});if(s)p.m_icon=s;var inv=RenderManager.Instance.Render(new RenderManager.RenderRequest(icon.gameObject){Width=256,Height=256,UseCache=false});if(inv)shared.m_icons=new[]{inv};}catch(Exception e){UnityEngine.Debug.LogWarning("[Jormungandr/Wanderer] WANDERER_MEMORY_ICON fallback: "+e.Message);}
            }
            JormungandrLocalization.RegisterItem(drop);JormungandrLocalization.RegisterNative(NameDe);JormungandrLocalization.RegisterNative(BuildDescDe);
            // Building knowledge is installed on the piece before the piece is handed to
            // PieceManager.
            JormungandrWandererBuildingKnowledge.Install(p,PieceId);
            if(!PieceManager.Instance.AddPiece(piece))throw new InvalidOperationException("Memory piece rejected");
            // Ready is set only after every earlier step has finished without throwing.
            Ready=true;UnityEngine.Debug.Log("[Jormungandr/Wanderer] WANDERER_MEMORY_REGISTER: item="+ItemId+" piece="+PieceId+" recover=True comfort=0 headless="+JormungandrNetworkSession.Headless);
        }
        /// <summary>
        /// Creates an empty child on the parent's layer. Passing false to SetParent makes `pos` a
        /// local offset.
        /// </summary>
        private static Transform Group(Transform p,string name,Vector3 pos){var g=new GameObject(name){layer=p.gameObject.layer};Transform t=g.transform;t.SetParent(p,false);t.localPosition=pos;return t;}
        /// <summary>
        /// Builds a primitive on the parent's layer and removes its collider so the art never
        /// blocks movement; the explicit pedestal and orb colliders do that instead. It assigns
        /// sharedMaterial, so every shape shares the static material instances.
        /// </summary>
        private static Transform Shape(Transform p,PrimitiveType type,string name,Vector3 pos,Vector3 scale,Material material,Quaternion rot){GameObject g=GameObject.CreatePrimitive(type);g.name=name;g.layer=p.gameObject.layer;Collider c=g.GetComponent<Collider>();if(c)UnityEngine.Object.DestroyImmediate(c);Transform t=g.transform;t.SetParent(p,false);t.localPosition=pos;t.localScale=scale;t.localRotation=rot;g.GetComponent<Renderer>().sharedMaterial=material;return t;}
        /// <summary>
        /// Places a cylinder between a and b. Because the primitive is 2 units tall, a y scale of
        /// half the length spans the gap exactly: a = (0,0,0) and b = (0,1,0) give a centre of 0.5
        /// and a y scale of 0.5. Near-zero segments are skipped to avoid a degenerate rotation.
        /// </summary>
        private static void Rod(Transform p,string name,Vector3 a,Vector3 b,float radius,Material m){Vector3 d=b-a;if(d.sqrMagnitude<1e-6f)return;Shape(p,PrimitiveType.Cylinder,name,(a+b)*.5f,new Vector3(radius*2,d.magnitude*.5f,radius*2),m,Quaternion.FromToRotation(Vector3.up,d.normalized));}
        private static Material Mat(Shader shader,string name,Color tint,float emission=0)
        {
            // The tint is written to whichever colour property the shader has, covering both
            // "_Color" and "_BaseColor" conventions.
            Material m=new Material(shader){name=name};foreach(string p in new[]{"_Color","_BaseColor"})if(m.HasProperty(p))m.SetColor(p,tint);
            // Black slate and aged bronze must appear matte. Valheim's piece shader
            // omits Glossiness/Metallic, which Unity initializes as smooth metal.
            foreach(string p in new[]{"_Glossiness","_Smoothness"})if(m.HasProperty(p))m.SetFloat(p,.10f);
            if(m.HasProperty("_Metallic"))m.SetFloat("_Metallic",.08f);
            // Emission is the tint scaled by `emission`. For example, a tint of (0.1, 0.2, 0.3)
            // with emission 2 gives (0.2, 0.4, 0.6). The default of 0 writes black and turns the
            // keyword off.
            if(m.HasProperty("_EmissionColor"))m.SetColor("_EmissionColor",emission>0?new Color(tint.r*emission,tint.g*emission,tint.b*emission,1):Color.black);
            if(emission>0)m.EnableKeyword("_EMISSION");else m.DisableKeyword("_EMISSION");
            return m;
        }
        private static Material PedestalMat(Shader shader,string name,Color tint,string texture,int size)
        {
            // Starts from the matte tinted material, then forces it opaque. With mode and surface
            // 0, a One/Zero blend and depth writes on, it uses the geometry queue 2000.
            Material m=Mat(shader,name,tint);
            // The pedestal is always rendered opaque.
            if(m.HasProperty("_Mode"))m.SetFloat("_Mode",0);if(m.HasProperty("_Surface"))m.SetFloat("_Surface",0);
            if(m.HasProperty("_SrcBlend"))m.SetFloat("_SrcBlend",1);if(m.HasProperty("_DstBlend"))m.SetFloat("_DstBlend",0);
            if(m.HasProperty("_ZWrite"))m.SetFloat("_ZWrite",1);
            m.DisableKeyword("_ALPHABLEND_ON");m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            m.DisableKeyword("_ALPHATEST_ON");m.DisableKeyword("_EMISSION");m.renderQueue=2000;
            // A glow texture would make a "glassy" pedestal, even if a donor changes its emission setting.
            if(m.HasProperty("_EmissionMap"))m.SetTexture("_EmissionMap",Texture2D.blackTexture);
            // Use Valheim base maps so the trim and slate read as stone/metal
            // rather than wet black paint.
            Texture2D art=JormungandrEquipmentArt.Texture(texture,size,false);
            // The texture is set on both base-map property names. If it is missing, the plain tint
            // stays and a warning is logged.
            if(art){if(m.HasProperty("_MainTex"))m.SetTexture("_MainTex",art);if(m.HasProperty("_BaseMap"))m.SetTexture("_BaseMap",art);}
            else UnityEngine.Debug.LogWarning("[Jormungandr/Wanderer] Memory pedestal texture unavailable: "+texture);
            return m;
        }
        private static void Materials(Renderer[] donor)
        {
            // The donor loop takes each mesh renderer's shader in turn and stops at the first
            // supported one. If none is supported, the last one found is kept, and only a missing
            // shader falls through to "Custom/Piece" and then "Standard".
            if(bronze)return;Shader shader=null;foreach(var r in donor)if(r is MeshRenderer&&r.sharedMaterial&&r.sharedMaterial.shader){shader=r.sharedMaterial.shader;if(shader.isSupported)break;}
            if(!shader)shader=Shader.Find("Custom/Piece");if(!shader)shader=Shader.Find("Standard");if(!shader)throw new InvalidOperationException("Missing memory shader");
            Shader pedestalShader=JormungandrWandererDecorArt.ResolveShader(donor);if(!pedestalShader)pedestalShader=shader;
            // Slate, bronze and gold are opaque pedestal materials; gold reuses the bronze texture
            // with a lighter tint.
            stone=PedestalMat(pedestalShader,"Memory dark slate",new Color(.095f,.085f,.105f),"ore_slate",256);
            bronze=PedestalMat(pedestalShader,"Memory dark aged bronze",new Color(.25f,.15f,.065f),"bronze",512);
            gold=PedestalMat(pedestalShader,"Memory matte engraved gold",new Color(.49f,.31f,.105f),"bronze",512);
            UnityEngine.Debug.Log("[Jormungandr/Wanderer] WANDERER_MEMORY_PEDESTAL: shader="+pedestalShader.name+" opaque=True emission=False slateTexture=True");
            Shader glass=Shader.Find("Sprites/Default");
            // The shell exists only if "Sprites/Default" is supported; otherwise it stays null and
            // BuildOrb leaves out the sphere. Its alpha of 0.045 keeps it faint, and queue 3040
            // draws it after the cosmos layers.
            if(glass&&glass.isSupported)shell=new Material(glass){name="Memory translucent sphere",color=new Color(.40f,.43f,.55f,.045f),renderQueue=3040};
            // The rift shader falls back to the glass shader, and registration throws if neither
            // is supported.
            Shader riftShader=Shader.Find("Hidden/Internal-Colored");if(!riftShader||!riftShader.isSupported)riftShader=glass;
            if(!riftShader||!riftShader.isSupported)throw new InvalidOperationException("Missing memory shader");
            shellRim=RiftMaterial(riftShader,"Memory soft glass silhouette",3041);shellRimMesh=MakeShellRim();
            // The queue order makes layers blend from inside out: the black globe at 2998, then
            // the stars at 3000, the shell at 3040 and the rim last at 3041.
            cosmosDark=RiftMaterial(riftShader,"Memory black universe",2998);
            cosmosStars=RiftMaterial(riftShader,"Memory soft stars",3000);cosmosDarkMesh=MakeCosmosGlobe();cosmosStarMesh=MakeCosmosStars();
        }
        /// <summary>
        /// The material is alpha-blended, with culling off so inner faces show and depth writes off
        /// so the stacked transparent layers do not hide each other. Each property is set only if
        /// the shader has it, and the tint is a neutral white.
        /// </summary>
        private static Material RiftMaterial(Shader shader,string name,int queue)
        {
            Material m=new Material(shader){name=name,color=Color.white,renderQueue=queue};
            if(m.HasProperty("_SrcBlend"))m.SetInt("_SrcBlend",(int)BlendMode.SrcAlpha);
            if(m.HasProperty("_DstBlend"))m.SetInt("_DstBlend",(int)BlendMode.OneMinusSrcAlpha);
            if(m.HasProperty("_Cull"))m.SetInt("_Cull",(int)CullMode.Off);
            if(m.HasProperty("_ZWrite"))m.SetInt("_ZWrite",0);
            if(m.HasProperty("_ZTest"))m.SetInt("_ZTest",(int)CompareFunction.LessEqual);
            return m;
        }
        private static void RiftMesh(Transform parent,string name,Mesh mesh,Material mat)
        {
            // Rift layers cast and receive no shadows.
            Component c=Group(parent,name,Vector3.zero);MeshFilter f=c.gameObject.AddComponent<MeshFilter>();f.sharedMesh=mesh;MeshRenderer r=c.gameObject.AddComponent<MeshRenderer>();r.sharedMaterial=mat;r.shadowCastingMode=ShadowCastingMode.Off;r.receiveShadows=false;
        }
        /// <summary>
        /// Builds a flat ring in the XY plane from four concentric circles of 65 points, with the
        /// seam point duplicated. Alpha is 0 at the inner (0.310) and outer (0.352) radii and peaks
        /// at 0.24 at 0.345, giving a feathered edge. Each of 64 segments has three bands of two
        /// triangles, for 1152 indices.
        /// </summary>
        private static Mesh MakeShellRim()
        {
            const int seg=64;
            Vector3[] v=new Vector3[(seg+1)*4];Color[] c=new Color[v.Length];int[] t=new int[seg*2*3*3];
            // The silhouette is a narrow feathered glow, never a large transparent halo.
            float[] rr={0.310f,0.333f,0.345f,0.352f};
            float[] a={0,.100f,.240f,0};
            for(int i=0;i<=seg;i++){float u=i*Mathf.PI*2/seg;for(int k=0;k<4;k++){int v0=i*4+k;v[v0]=new Vector3(Mathf.Cos(u)*rr[k],Mathf.Sin(u)*rr[k],0);c[v0]=new Color(.53f,.57f,.69f,a[k]);}}
            // Each band joins ring k to ring k+1, and b is the same ring on the next segment, four
            // vertices later.
            int q=0;for(int i=0;i<seg;i++)for(int k=0;k<3;k++){int a0=i*4+k,b=a0+4;t[q++]=a0;t[q++]=a0+1;t[q++]=b;t[q++]=a0+1;t[q++]=b+1;t[q++]=b;}
            var m=new Mesh{name="Memory feathered glass rim",vertices=v,colors=c,triangles=t};m.RecalculateBounds();return m;
        }
        private static Mesh MakeCosmosGlobe()
        {
            // This is a UV sphere with 25 rings × 49 sides of vertices, where the duplicate last
            // column closes the seam. It has radius 0.339, just inside the 0.345 shell, and every
            // vertex is opaque near-black.
            const int sides=48,rings=24;Vector3[] v=new Vector3[(rings+1)*(sides+1)];Color[] c=new Color[v.Length];int[] t=new int[rings*sides*6];int q=0;
            for(int r=0;r<=rings;r++)for(int i=0;i<=sides;i++){float a=r*Mathf.PI/rings,u=i*2*Mathf.PI/sides;int vx=r*(sides+1)+i;
                v[vx]=new Vector3(Mathf.Sin(a)*Mathf.Cos(u),Mathf.Cos(a),Mathf.Sin(a)*Mathf.Sin(u))*.339f;c[vx]=new Color(.005f,.006f,.012f,1);
                // Only vertices that are not on the last ring or column start a quad; n is the
                // vertex directly on the next ring.
                if(r!=rings&&i!=sides){int n=vx+(sides+1);t[q++]=vx;t[q++]=n;t[q++]=vx+1;t[q++]=vx+1;t[q++]=n;t[q++]=n+1;}
            }
            var m=new Mesh{name="Memory black cosmic globe",vertices=v,colors=c,triangles=t};m.RecalculateBounds();return m;
        }
        private static Mesh MakeCosmosStars()
        {
            // The fixed seed gives the same star field on every build. Each of the 112 stars uses
            // 17 vertices: a centre, 8 inner and 8 outer ray points.
            const int count=112,rays=8,verts=17;var rng=new System.Random(48187);
            Vector3[] v=new Vector3[count*verts];Color[] c=new Color[v.Length];int[] tri=new int[count*rays*9];int q=0;
            for(int n=0;n<count;n++){
                // A uniform z in [−1, 1] with a uniform angle gives directions spread evenly over
                // the sphere.
                float z=(float)rng.NextDouble()*2-1,a=(float)rng.NextDouble()*Mathf.PI*2,h=Mathf.Sqrt(Mathf.Max(0,1-z*z));
                // The radius runs from 0.130 to 0.332, and the 0.35 exponent pushes stars outward.
                // For example, a random 0.5 gives 0.5^0.35 ≈ 0.785, so r ≈ 0.289.
                Vector3 d=new Vector3(h*Mathf.Cos(a),z,h*Mathf.Sin(a));float r=.130f+.202f*Mathf.Pow((float)rng.NextDouble(),.35f);
                // `remain` is the gap to 0.337 and limits star size so stars stay inside the 0.339
                // globe. Near the poles, "right" replaces "up" as the cross-product helper so the
                // cross product is never near zero.
                Vector3 center=d*r;float remain=.337f-r;Vector3 side=Vector3.Cross(Mathf.Abs(d.y)>.94f?Vector3.right:Vector3.up,d).normalized;
                // Every 13th star (n = 0, 13 … 104, nine stars) is large and bright; the others
                // get random small sizes. Every size is clamped to `remain`.
                Vector3 up=Vector3.Cross(d,side);bool bright=n%13==0;float cross=bright?.007f:Mathf.Lerp(.0021f,.0042f,(float)rng.NextDouble());cross=Mathf.Min(cross,remain);
                float alpha=bright?.95f:Mathf.Lerp(.36f,.78f,(float)rng.NextDouble());
                // Every 7th star gets a warm tint, and the rest are cool.
                Color tint=n%7==0?new Color(1f,.88f,.72f,alpha):new Color(.80f,.89f,1f,alpha);
                int b=n*verts;v[b]=center;c[b]=tint;
                // Each of the 8 rays adds a centre-to-inner fan triangle and two triangles out to
                // a fully transparent outer point, so the star fades softly. This gives 8 × 9 = 72
                // indices per star.
                for(int k=0;k<rays;k++){float u=k*2*Mathf.PI/rays;Vector3 off=side*Mathf.Cos(u)+up*Mathf.Sin(u);
                    int inner=b+1+k,outer=inner+rays;
                    v[inner]=center+off*(cross*.28f);c[inner]=new Color(tint.r,tint.g,tint.b,alpha*.72f);
                    v[outer]=center+off*cross;c[outer]=new Color(tint.r,tint.g,tint.b,0);
                    int next=b+1+(k+1)%rays,edgeNext=next+rays;
                    tri[q++]=b;tri[q++]=inner;tri[q++]=next;
                    tri[q++]=inner;tri[q++]=outer;tri[q++]=edgeNext;
                    tri[q++]=inner;tri[q++]=edgeNext;tri[q++]=next;
                }
            }
            var m=new Mesh{name="Memory volumetric soft star field",vertices=v,colors=c,triangles=tri};m.RecalculateBounds();return m;
        }
        /// <summary>
        /// Stacks the orb layers: the black globe, the drifting stars, the optional shell, the
        /// camera-facing rim and the ring art. Only the animated orb gets a light and a
        /// JormungandrWorldMemoryMotion. The star container turns on its own in both the animated
        /// and static orbs.
        /// </summary>
        private static Transform BuildOrb(Transform parent,Vector3 pos,float scale,bool animate)
        {
            Transform r=Group(parent,"Floating world fragment",pos);r.localScale=Vector3.one*scale;
            RiftMesh(r,"Black cosmic interior",cosmosDarkMesh,cosmosDark);
            // Keep only the star textures inside this container; it rotates about
            // its own axis regardless of whether the player animation is enabled.
            Transform universe=Group(r,"Slowly drifting enclosed universe",Vector3.zero);
            RiftMesh(universe,"Soft distant stars",cosmosStarMesh,cosmosStars);universe.gameObject.AddComponent<JormungandrWorldMemorySkyMotion>();
            if(shell){Renderer b=((Component)Shape(r,PrimitiveType.Sphere,"Translucent world boundary",Vector3.zero,Vector3.one*.69f,shell,Quaternion.identity)).GetComponent<Renderer>();b.shadowCastingMode=ShadowCastingMode.Off;b.receiveShadows=false;}
            Transform silhouette=Group(r,"Soft world boundary silhouette",Vector3.zero);RiftMesh(silhouette,"Feathered glass edge",shellRimMesh,shellRim);
            Transform ring=Group(r,"Captured Hatred Ragnarok loop",Vector3.zero);
            // The ring art reuses the rift shader taken from the star material, so Materials must
            // already have run.
            JormungandrMemoryHatredArt.Attach(ring,cosmosStars.shader,animate);
            // These light settings are only starting values; once a player is near, the motion
            // component overwrites colour, intensity and range.
            if(animate){Light light=Group(r,"Captured Ragnarok local light",Vector3.zero).gameObject.AddComponent<Light>();light.type=LightType.Point;light.color=new Color(.42f,.07f,.15f);light.range=5.9f;light.intensity=1.9f;light.shadows=LightShadows.None;light.renderMode=LightRenderMode.ForcePixel;r.gameObject.AddComponent<JormungandrWorldMemoryMotion>().Configure(pos,ring,light,silhouette);}
            else { ring.localRotation=Quaternion.Euler(0,-25f,0); silhouette.localRotation=ring.localRotation; }
            return r;
        }
    }

    public sealed class JormungandrWorldMemoryMotion:MonoBehaviour
    {
        /// <summary>
        /// The configured values are serialized fields so they are copied along with the prefab
        /// when it is instantiated; nextLight is not serialized and starts at zero on each copy.
        /// </summary>
        [SerializeField]Vector3 origin;[SerializeField]Transform rift,silhouette;[SerializeField]Light lamp;float nextLight;
        internal void Configure(Vector3 p,Transform r,Light l,Transform edge){origin=p;rift=r;lamp=l;silhouette=edge;}
        private void LateUpdate()
        {
            // A missing rift disables all motion. The orb bobs ±0.075 around its configured
            // position, a full cycle taking about 7.4 s (2π / 0.85).
            if(!rift)return;float t=Time.time;transform.localPosition=origin+Vector3.up*(Mathf.Sin(t*.85f)*.075f);
            Camera viewer=Camera.main;
            if(viewer)
            {
                // Translucency must face the eye; the internal phasma/lightning
                // stays billboarded though the world fragment rocks beneath it.
                if(silhouette)
                {
                    Vector3 toEyeEdge=viewer.transform.position-silhouette.position;
                    // The rim faces the camera fully, because its flat mesh lies in XY and
                    // LookRotation aims its z axis at the eye. The direction is skipped when the
                    // camera is almost at the rim.
                    if(toEyeEdge.sqrMagnitude>.0001f)silhouette.rotation=Quaternion.LookRotation(toEyeEdge.normalized,viewer.transform.up);
                }
                Vector3 toEye=viewer.transform.position-rift.position;toEye.y=0;
                // The rift turns only about y toward the camera, because y is flattened. On top of
                // that it rocks up to ±12° in yaw and ±9° in roll.
                if(toEye.sqrMagnitude>.0001f)rift.rotation=Quaternion.LookRotation(toEye.normalized,Vector3.up)*Quaternion.Euler(0,Mathf.Sin(t*.32f)*12,Mathf.Sin(t*.45f)*9);
            }
            // Light work runs at most 15 times a second. The lamp is on only while the local
            // player is within 30 m (900 is 30 squared), and it is off when there is no player.
            if(!lamp||t<nextLight)return;nextLight=t+1/15f;bool near=Player.m_localPlayer&&(Player.m_localPlayer.transform.position-transform.position).sqrMagnitude<900;lamp.enabled=near;
            if(!near)return;JormungandrMemoryHatredArt.Tick();
            Color col;float intensity,range;JormungandrMemoryHatredArt.SampleLight(out col,out intensity,out range);
            lamp.color=col;lamp.intensity=intensity;lamp.range=range;
        }
    }

    public sealed class JormungandrWorldMemorySkyMotion : MonoBehaviour
    {
        private void LateUpdate()
        {
            float t=Time.time;
            // A deliberately slow axial tilt gives the perpetual drift a premium,
            // mysterious quality without compromising a stable recognizable map.
            transform.localRotation=Quaternion.Euler(12f+4f*Mathf.Sin(t*.035f),(t*.8f)%360,6f+3f*Mathf.Sin(t*.028f));
        }
    }
}

/*
 * Builds a local face-smoke effect under a given transform. It makes three procedurally textured
 * soft materials, up to seven native particle emitters configured entirely through reflection, and
 * an animated quad mist used as a fallback. Required particle properties throw, so a broken
 * emitter is discarded whole, while optional ones only log a warning. A life component on the
 * returned root restarts the native systems whenever it is enabled. Two seconds later it counts
 * live particles once and shows the fallback mist if none are alive.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace JormungandrWorldSerpent
{
    internal static class JormungandrWandererSmoke
    {
        /// <summary>
        /// Resolves the particle type by assembly-qualified name with throwOnError false, so it
        /// yields null when that module cannot be loaded; Build then skips native emitters and the
        /// life component falls back to the mist.
        /// </summary>
        internal static Type ParticleType { get { return Type.GetType("UnityEngine.ParticleSystem, UnityEngine.ParticleSystemModule", false); } }
        /// <summary>
        /// If the named property does not exist, GetProperty returns null and the call throws
        /// NullReferenceException.
        /// </summary>
        static object Module(Component ps,string key){return ps.GetType().GetProperty(key).GetValue(ps,null);}
        /// <summary>
        /// Converts the value to the property's type before writing it. A float such as 4f becomes
        /// new MinMaxCurve(4f), an AnimationCurve becomes MinMaxCurve(1f, curve) with multiplier 1,
        /// and a Gradient or Color becomes a MinMaxGradient. Values already of the property's type,
        /// such as bools and ints, are written as they are, and any other mismatch throws.
        /// </summary>
        static void Set(object module,string key,object value)
        {
            PropertyInfo p=module.GetType().GetProperty(key);
            if(p==null) throw new MissingMemberException(module.GetType().Name,key);
            Type t=p.PropertyType;
            // Enum values must be passed as their names, e.g. Set(main,"simulationSpace","Local");
            // a non-string value throws InvalidCastException.
            if(t.IsEnum) value=Enum.Parse(t,(string)value);
            else if(!t.IsInstanceOfType(value))
            {
                if(t.Name=="MinMaxCurve" && value is AnimationCurve curve) value=Construct(t,new[]{typeof(float),typeof(AnimationCurve)},new object[]{1f,curve});
                else if(t.Name=="MinMaxCurve" && value is float f) value=Construct(t,new[]{typeof(float)},new object[]{f});
                else if(t.Name=="MinMaxGradient" && value is Gradient g) value=Construct(t,new[]{typeof(Gradient)},new object[]{g});
                else if(t.Name=="MinMaxGradient" && value is Color c) value=Construct(t,new[]{typeof(Color)},new object[]{c});
                else throw new InvalidOperationException("Unsupported particle value: "+key+" / "+t.FullName);
            }
            p.SetValue(module,value,null);
        }
        /// <summary>
        /// Needs a public constructor matching the signature exactly; otherwise it throws with the
        /// wanted signature in the message, e.g. ".ctor(Single,Single)".
        /// </summary>
        static object Construct(Type type,Type[] signature,object[] args)
        {
            ConstructorInfo c=type.GetConstructor(signature);
            if(c!=null) return c.Invoke(args);
            throw new MissingMethodException(type.FullName,".ctor("+String.Join(",",Array.ConvertAll(signature,t=>t.Name))+")");
        }
        /// <summary>
        /// Swallows any exception with a warning, so a property that fails to resolve or convert
        /// leaves the emitter with its default for that setting instead of aborting it.
        /// </summary>
        static void Optional(string name,Action action)
        {
            try{action();}catch(Exception error){Debug.LogWarning("[Jormungandr/Wanderer] WANDERER_SMOKE optional "+name+": "+error.Message);}
        }
        /// <summary>
        /// Writes a random-between-two-constants value through the (float,float) constructor, e.g.
        /// startLifetime 2.2 to 3.5 seconds.
        /// </summary>
        static void Range(object module,string key,float low,float high)
        {
            PropertyInfo p=module.GetType().GetProperty(key);
            if(p==null) throw new MissingMemberException(module.GetType().Name,key);
            p.SetValue(module,Construct(p.PropertyType,new[]{typeof(float),typeof(float)},new object[]{low,high}),null);
        }
        /// <summary>
        /// White 128x128 texture whose alpha alone carries the puff shape; the seed shifts the
        /// noise offsets so the three materials differ.
        /// </summary>
        static Texture2D SmokeTexture(int seed)
        {
            const int side=128;
            var texture=new Texture2D(side,side,TextureFormat.RGBA32,true){name="Wanderer particle smoke "+seed,wrapMode=TextureWrapMode.Clamp,filterMode=FilterMode.Trilinear};
            var pixels=new Color32[side*side];
            for(int y=0;y<side;y++)for(int x=0;x<side;x++)
            {
                // Maps pixel centres 0..127 onto -1..1, with 63.5 as the exact centre.
                float u=(x-63.5f)/63.5f,v=(y-63.5f)/63.5f;
                // Radial falloff that is 1 at the centre and 0 outside the unit circle, e.g.
                // u=0.5, v=0 gives 0.75^1.8, about 0.60.
                float mass=Mathf.Pow(Mathf.Clamp01(1f-u*u-v*v),1.8f);
                float warp=Mathf.PerlinNoise(u*1.9f+seed*7,v*1.9f+13)-.5f;
                // Three noise octaves whose weights sum to 1; warp bends the lowest octave so the
                // edges curl.
                float edge=.60f*Mathf.PerlinNoise(u*2.5f+seed*4,v*2.5f+warp*.85f+9)+.27f*Mathf.PerlinNoise(u*5.2f+warp*1.1f+19,v*5.2f+seed*3)+.13f*Mathf.PerlinNoise(u*9.6f+seed*11,v*9.6f+17);
                // Edge values below 0.12 give zero alpha, and values from about 0.81 upward
                // (0.12+1/1.45) keep the full radial mass.
                float alpha=mass*Mathf.SmoothStep(0,1,Mathf.Clamp01((edge-.12f)*1.45f));
                pixels[y*side+x]=new Color32(255,255,255,(byte)Mathf.Clamp(alpha*255,0,255));
            }
            texture.SetPixels32(pixels);
            // Regenerates mipmaps and marks the texture non-readable, so its pixels cannot be
            // written again afterwards.
            texture.Apply(true,true);
            return texture;
        }
        internal static Transform Build(Transform hood)
        {
            var particleType=ParticleType;
            var shader=Shader.Find("Sprites/Default");
            // Returns before any object is created, so a missing shader leaves nothing to clean
            // up.
            if(!shader || !shader.isSupported) { Debug.LogWarning("[Jormungandr/Wanderer] WANDERER_SMOKE unavailable: alpha shader missing"); return null; }
            var root=new GameObject("Wanderer local particle smoke");
            // The root stays inactive on return, so particle playOnAwake and the life component's
            // OnEnable wait until the caller activates it.
            root.SetActive(false);
            root.transform.SetParent(hood,false);
            var materials=new Material[3];
            try
            {
                for(int seed=0;seed<materials.Length;seed++)
                {
                    materials[seed]=new Material(shader){name="Wanderer soft particle material "+seed,mainTexture=SmokeTexture(227+seed),color=Color.white,renderQueue=(int)UnityEngine.Rendering.RenderQueue.Transparent+1};
                    // Only set when the shader exposes this tint, keeping it neutral.
                    if(materials[seed].HasProperty("_RendererColor")) materials[seed].SetColor("_RendererColor",Color.white);
                }
                // Built before the emitters so a mist exists even if every emitter fails.
                var fallback=BuildFallback(root.transform,materials);
                var emitters=new GameObject("Native smoke emitters");
                emitters.transform.SetParent(root.transform,false);
                int configured=0;
                if(particleType!=null)
                {
                    // Arguments are local position, emission direction, rate per second, particle
                    // cap, start alpha and escaping. Across all seven, the rates sum to 55 and the
                    // caps to 188, the totals written in the log below.
                    if(TryEmitter(emitters.transform,particleType,materials[0],"Lower left curling smoke",new Vector3(-.075f,-.045f,-.19f),new Vector3(.23f,1,.06f),12,40,.34f,false)) configured++;
                    if(TryEmitter(emitters.transform,particleType,materials[1],"Lower right curling smoke",new Vector3(.075f,-.045f,-.19f),new Vector3(-.28f,1,.04f),12,40,.34f,false)) configured++;
                    if(TryEmitter(emitters.transform,particleType,materials[2],"Central slow rising smoke",new Vector3(0,-.085f,-.192f),new Vector3(.08f,1,.08f),10,36,.32f,false)) configured++;
                    if(TryEmitter(emitters.transform,particleType,materials[0],"Upper drifting smoke",new Vector3(0,.16f,-.198f),new Vector3(-.2f,.75f,.14f),8,28,.29f,false)) configured++;
                    // Points mostly along -Z with downward tilt and uses the escaping settings:
                    // wider cone, shorter lifetime, faster and smaller particles.
                    if(TryEmitter(emitters.transform,particleType,materials[1],"Escaping throat smoke",new Vector3(0,-.095f,-.269f),new Vector3(.15f,-.55f,-1),6,20,.24f,true)) configured++;
                    if(TryEmitter(emitters.transform,particleType,materials[2],"Left cheek drifting wisp",new Vector3(-.092f,.045f,-.224f),new Vector3(.35f,.8f,.16f),3.5f,12,.19f,false)) configured++;
                    if(TryEmitter(emitters.transform,particleType,materials[0],"Right cheek drifting wisp",new Vector3(.095f,.018f,-.226f),new Vector3(-.28f,.9f,.13f),3.5f,12,.19f,false)) configured++;
                }
                var life=root.AddComponent<JormungandrWandererSmokeLife>();
                life.Configure(emitters.transform,fallback,configured);
                // Shows the mist immediately only when no native emitter was built; the life
                // component re-decides on each enable.
                fallback.gameObject.SetActive(configured==0);
                Debug.Log("[Jormungandr/Wanderer] WANDERER_SMOKE: nativeParticleSystems="+configured+" requested=7 maxParticles=188 rate=55 shader="+shader.name+" local=True fallback="+(configured==0));
                return root.transform;
            }
            catch(Exception error)
            {
                // Destroying the root removes the emitters and quads, but the materials and their
                // textures are separate objects and are destroyed one by one.
                UnityEngine.Object.DestroyImmediate(root);
                foreach(var material in materials) if(material){var texture=material.mainTexture;UnityEngine.Object.Destroy(material);if(texture)UnityEngine.Object.Destroy(texture);}
                Debug.LogWarning("[Jormungandr/Wanderer] WANDERER_SMOKE setup failed; shrine retained without face smoke: "+error);
                return null;
            }
        }
        /// <summary>
        /// Creates 18 quads cycling through the three materials by index%3; their motion and tint
        /// come from the fallback component.
        /// </summary>
        static Transform BuildFallback(Transform parent,Material[] materials)
        {
            const int count=18;
            var holder=new GameObject("Fallback soft face mist");
            holder.transform.SetParent(parent,false);
            for(int index=0;index<count;index++)
            {
                var puff=GameObject.CreatePrimitive(PrimitiveType.Quad);
                puff.name="Fallback wisp "+index;
                puff.transform.SetParent(holder.transform,false);
                var collider=puff.GetComponent<Collider>();
                // Removes the primitive's collider so the puffs take no part in physics.
                if(collider) UnityEngine.Object.DestroyImmediate(collider);
                var renderer=puff.GetComponent<MeshRenderer>();
                renderer.sharedMaterial=materials[index%materials.Length];
                renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows=false;
            }
            holder.AddComponent<JormungandrWandererSmokeFallback>();
            holder.SetActive(false);
            return holder.transform;
        }
        static bool TryEmitter(Transform parent,Type type,Material material,string name,Vector3 position,Vector3 direction,float rate,int cap,float alpha,bool escaping)
        {
            // Child count before the attempt, so a failure can delete whatever Emitter had added
            // and leave the parent unchanged; the failed emitter is then just not counted.
            int priorCount=parent.childCount;
            try
            {
                Emitter(parent,type,material,name,position,direction,rate,cap,alpha,escaping);
                return true;
            }
            catch(Exception error)
            {
                while(parent.childCount>priorCount) { UnityEngine.Object.DestroyImmediate(parent.GetChild(parent.childCount-1).gameObject); }
                Debug.LogWarning("[Jormungandr/Wanderer] WANDERER_SMOKE emitter failed "+name+": "+error);
                return false;
            }
        }
        static void Emitter(Transform parent,Type type,Material material,string name,Vector3 position,Vector3 direction,float rate,int cap,float alpha,bool escaping)
        {
            var host=new GameObject(name);
            host.transform.SetParent(parent,false);
            host.transform.localPosition=position;
            // Turns local +Z toward the given direction, so the cone emits along it.
            host.transform.localRotation=Quaternion.FromToRotation(Vector3.forward,direction.normalized);
            var ps=host.AddComponent(type);
            var main=Module(ps,"main");
            // Unprefixed Set calls are required: if one fails, the whole emitter is removed by
            // TryEmitter.
            Set(main,"duration",4f);Set(main,"loop",true);Set(main,"playOnAwake",true);Optional("prewarm",()=>Set(main,"prewarm",true));Set(main,"maxParticles",cap);Set(main,"simulationSpace","Local");
            Optional("start delay",()=>Set(main,"startDelay",0f));Optional("scaling",()=>Set(main,"scalingMode","Hierarchy"));Optional("stop action",()=>Set(main,"stopAction","None"));Optional("culling",()=>Set(main,"cullingMode","AlwaysSimulate"));
            Range(main,"startLifetime",escaping?1.7f:2.2f,escaping?2.8f:3.5f);Range(main,"startSpeed",escaping?.035f:.024f,escaping?.065f:.057f);Range(main,"startSize",escaping?.047f:.054f,escaping?.078f:.097f);
            Optional("start rotation",()=>Range(main,"startRotation",-Mathf.PI,Mathf.PI));Optional("gravity",()=>Set(main,"gravityModifier",0f));Set(main,"startColor",new Color(.78f,.76f,.73f,alpha));
            var shape=Module(ps,"shape");Set(shape,"enabled",true);Set(shape,"shapeType","Cone");Set(shape,"angle",escaping?22f:14f);Set(shape,"radius",escaping?.026f:.031f);Optional("radius thickness",()=>Set(shape,"radiusThickness",1f));
            var emission=Module(ps,"emission");Set(emission,"enabled",true);Set(emission,"rateOverTime",rate);
            // Alpha fades in over the first 20% of life, holds 0.82 at 58%, then fades to zero at
            // death.
            Optional("lifetime fade",()=>{var c=Module(ps,"colorOverLifetime");var g=new Gradient();g.SetKeys(new[]{new GradientColorKey(Color.white,0),new GradientColorKey(Color.white,1)},new[]{new GradientAlphaKey(0,0),new GradientAlphaKey(1,.2f),new GradientAlphaKey(.82f,.58f),new GradientAlphaKey(0,1)});Set(c,"color",g);Set(c,"enabled",true);});
            // Size multiplier grows from 0.72 to 1 at 38% of life and 1.26 at death.
            Optional("size curve",()=>{var c=Module(ps,"sizeOverLifetime");Set(c,"size",new AnimationCurve(new Keyframe(0,.72f),new Keyframe(.38f,1),new Keyframe(1,1.26f)));Set(c,"enabled",true);});
            Optional("noise",()=>{var c=Module(ps,"noise");Set(c,"strength",escaping?.018f:.021f);Set(c,"frequency",2.6f);Set(c,"scrollSpeed",.25f);Set(c,"damping",true);Set(c,"octaveCount",2);Set(c,"enabled",true);});
            Optional("rotation",()=>{var c=Module(ps,"rotationOverLifetime");Range(c,"z",-.18f,.18f);Set(c,"enabled",true);});
            var renderer=host.GetComponent<Renderer>();
            // A missing renderer throws, so TryEmitter removes the host instead of leaving an
            // emitter that cannot draw.
            if(!renderer) throw new InvalidOperationException("No native particle renderer");
            renderer.sharedMaterial=material;renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;renderer.receiveShadows=false;
            Set(renderer,"renderMode","Billboard");
        }
    }
    public sealed class JormungandrWandererSmokeFallback:MonoBehaviour
    {
        Renderer[] puffs;
        MaterialPropertyBlock block;
        /// <summary>
        /// Caches renderers including inactive ones, then runs Update once so the puffs are placed
        /// before the first frame.
        /// </summary>
        void OnEnable(){puffs=GetComponentsInChildren<Renderer>(true);block=new MaterialPropertyBlock();Update();}
        void Update()
        {
            // Without a main camera the puffs keep their last placement.
            var camera=Camera.main;if(!camera||puffs==null)return;
            for(int i=0;i<puffs.Length;i++)
            {
                var r=puffs[i];if(!r)continue;var t=r.transform;
                // Phase spreads the puffs apart; cycle loops 0..1 at 0.20 to 0.292 per second
                // depending on i%5, offset per puff so they do not rise in step.
                float phase=i*2.399963f,cycle=Mathf.Repeat(Time.time*(.20f+.023f*(i%5))+i*.618034f,1f);
                // Each puff rises from -0.10 to 0.24 over one cycle while swaying up to 0.102
                // sideways.
                float side=.102f*Mathf.Sin(phase+cycle*3.1f),rise=-.10f+cycle*.34f;
                t.localPosition=new Vector3(side,rise,-.206f-.025f*Mathf.Sin(phase));
                t.localScale=new Vector3(.075f+.022f*(i%3),.095f+.018f*(i%4),1);
                // Faces the camera, with a roll wobble of up to 35 degrees.
                t.rotation=camera.transform.rotation*Quaternion.Euler(0,0,35*Mathf.Sin(phase+Time.time*.35f));
                // Alpha is 0 at the start and end of each cycle and peaks at 0.18 halfway.
                float alpha=.18f*Mathf.Sin(cycle*Mathf.PI);
                // A property block tints each renderer without creating per-puff material
                // instances.
                block.Clear();block.SetColor("_Color",new Color(.78f,.76f,.73f,alpha));r.SetPropertyBlock(block);
            }
        }
    }
    public sealed class JormungandrWandererSmokeLife:MonoBehaviour
    {
        [SerializeField]Transform nativeRoot,fallback;[SerializeField]int configured;Component[] systems;Type type;float reportAt;bool reported;
        /// <summary>
        /// Called by Build while the root is still inactive, so OnEnable sees these values.
        /// </summary>
        internal void Configure(Transform native,Transform backup,int count){nativeRoot=native;fallback=backup;configured=count;}
        void OnEnable()
        {
            reported=false;systems=null;type=JormungandrWandererSmoke.ParticleType;
            if(fallback)fallback.gameObject.SetActive(configured==0);
            // Shows the mist when nothing was configured, the particle type cannot be resolved or
            // the emitter root is gone; no count check is scheduled then.
            if(configured==0||type==null||!nativeRoot){if(fallback)fallback.gameObject.SetActive(true);return;}
            try
            {
                systems=nativeRoot.GetComponentsInChildren(type,true);
                // Prefers Play(true) so child systems restart too, and falls back to a
                // parameterless Play if that overload is missing.
                var play=type.GetMethod("Play",new[]{typeof(bool)});
                foreach(var system in systems)if(system)
                {
                    if(play!=null)play.Invoke(system,new object[]{true});
                    else type.GetMethod("Play",Type.EmptyTypes)?.Invoke(system,null);
                }
                // Gives the systems two seconds to emit before the single live-particle check.
                reportAt=Time.time+2;
            }
            catch(Exception error){Debug.LogWarning("[Jormungandr/Wanderer] WANDERER_SMOKE start: "+error.Message);if(fallback)fallback.gameObject.SetActive(true);}
        }
        void Update()
        {
            // Runs once per enable, because OnEnable resets reported.
            if(reported||type==null||systems==null||Time.time<reportAt)return;
            reported=true;
            try
            {
                int live=0;var count=type.GetProperty("particleCount");
                foreach(var system in systems)if(system&&count!=null)live+=(int)count.GetValue(system,null);
                // Zero live particles across all systems switches to the mist; any failure while
                // counting does too.
                if(fallback)fallback.gameObject.SetActive(live==0);
                Debug.Log("[Jormungandr/Wanderer] WANDERER_SMOKE_ACTIVE: emitters="+systems.Length+" liveParticles="+live+" fallback="+(live==0));
            }
            catch(Exception error){if(fallback)fallback.gameObject.SetActive(true);Debug.LogWarning("[Jormungandr/Wanderer] WANDERER_SMOKE count: "+error.Message);}
        }
    }
}

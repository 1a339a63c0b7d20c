/*
 * Builds the Tiefenschuppe item with a procedural broken-plate mesh and a rusted spearhead, and
 * runs a timed epilogue around a dropped scale. Begin creates a host object with the epilogue
 * component, which lives until the world instance changes or 900 seconds pass. While alive, it
 * flashes a camera-facing glint at the scale, raises two raven scenes in turn as the local player
 * approaches, and plays a shore wash and then an inland tone the first time the player lands after
 * being at sea. Generated clips stand in when no external audio clip exists. A static timeline
 * maps finale age in seconds to eased curves and warped clocks.
 */
using System;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
namespace JormungandrWorldSerpent;
// Finite Ragnarök epilogue keyed by the Tiefenschuppe itself, not by ordinary world age.
internal sealed class JormungandrRagnarokEpilogue:MonoBehaviour
{
    /// <summary>
    /// landingAt is -1 while no inland tone is pending, and scalePoint keeps the last known scale
    /// position after the scale object is gone.
    /// </summary>
    internal const string ScalePrefab="Jormungandr_Tiefenschuppe";ZNet world;GameObject scale;float started,nextCheck,landingAt=-1f;bool wasAtSea,scaleNoticed,spearNoticed,landingPlayed;Vector3 scalePoint,inlandPoint;LineRenderer glintHorizontal,glintVertical;Material glintMaterial;AudioSource aftermathAudio;AudioClip shoreWash,inlandTone;JormungandrRavenScene scaleRaven;
    /// <summary>
    /// No auto pickup or auto destroy, so the scale stays floating until taken. Auto pickup is
    /// turned off after ApplyModelIcon, which turns it on; the item magnet pulls no item without it.
    /// </summary>
    internal static void RegisterScale(){var scaleItem=new CustomItem(ScalePrefab,"SerpentScale",new ItemConfig{Name="Tiefenschuppe",Description="Sie sehnt sich nach einer anderweltlichen Hitze.",StackSize=1});var drop=scaleItem.ItemDrop;if(drop==null)return;drop.m_autoDestroy=false;if(drop.GetComponent<Floating>()==null)drop.gameObject.AddComponent<Floating>();drop.gameObject.AddComponent<JormungandrSurfaceLoot>();BuildScaleModel(drop.transform);ItemManager.Instance.AddItem(scaleItem);JormungandrWorldForge.ApplyModelIcon(scaleItem.ItemDrop);drop.m_autoPickup=false;}
    /// <summary>
    /// Leaves the item untouched if it has no attach child or the Standard shader is missing;
    /// otherwise hides every renderer under the old child and renames it, so the new model takes
    /// the attach name.
    /// </summary>
    static void BuildScaleModel(Transform root){var native=root.Find("attach");if(native==null)return;var shader=Shader.Find("Standard");if(shader==null)return;var model=new GameObject("attach");model.transform.SetParent(root,false);model.transform.localScale=Vector3.one*1.65f;native.name="native_scale_hidden";foreach(var renderer in native.GetComponentsInChildren<Renderer>(true))renderer.enabled=false;var dark=new Material(shader){color=new(.065f,.032f,.079f)};dark.SetFloat("_Glossiness",.88f);
        var ruby=new Material(shader){color=new(.19f,.083f,.15f)};ruby.SetFloat("_Glossiness",.8f);
        // One broken open plate instead of a replica of the full-body drop.
        var mesh=new Mesh{name="Ragnarök gebrochene Tiefenschuppe"};var plate=new[]{new Vector3(0,.02f,-.36f),new Vector3(-.58f,.14f,-.24f),new Vector3(-.75f,.09f,.23f),new Vector3(-.41f,.09f,.63f),new Vector3(.03f,.045f,.99f),new Vector3(.49f,.12f,.57f),new Vector3(.69f,.12f,.12f),new Vector3(.46f,.12f,-.29f),new Vector3(.04f,.29f,.32f)};var vertices=new Vector3[plate.Length*2];plate.CopyTo(vertices,0);plate.CopyTo(vertices,plate.Length);mesh.vertices=vertices;
        // Both submeshes use the same fan around the raised centre vertex (8 above, its copy 17
        // below), with opposite winding, so the upper face draws dark and the underside ruby.
        mesh.subMeshCount=2;mesh.SetTriangles(new[]{0,1,8,1,2,8,2,3,8,3,4,8,4,5,8,5,6,8,6,7,8,7,0,8},0);mesh.SetTriangles(new[]{9,17,10,10,17,11,11,17,12,12,17,13,13,17,14,14,17,15,15,17,16,16,17,9},1);
        // The vertex set is stored twice, so each copy gets its own normals from its winding and
        // the two faces do not average into flat normals.
        mesh.RecalculateNormals();mesh.RecalculateBounds();model.AddComponent<MeshFilter>().sharedMesh=mesh;model.AddComponent<MeshRenderer>().sharedMaterials=new[]{dark,ruby};
        // A corroded spearhead grows out of the broken scale.
        var spear=new GameObject("Eingewachsene Speerspitze");spear.transform.SetParent(model.transform,false);spear.transform.localPosition=new(.23f,.19f,.19f);spear.transform.localRotation=Quaternion.Euler(-23f,-36f,17f);
        // Six vertices: a tip at index 0, three base points, and upper and lower ridge points at 4
        // and 5, each ridge fanned by four triangles.
        var rust=new Material(shader){color=new(.24f,.17f,.12f)};rust.SetFloat("_Metallic",.82f);rust.SetFloat("_Glossiness",.57f);var spearMesh=new Mesh{name="Korrodierte Speerspitze"};spearMesh.vertices=new[]{new Vector3(0,.01f,.68f),new Vector3(-.14f,0,.11f),new Vector3(0,.05f,-.12f),new Vector3(.13f,0,.12f),new Vector3(.01f,.11f,.24f),new Vector3(0,-.044f,.24f)};spearMesh.triangles=new[]{0,1,4,1,2,4,2,3,4,3,0,4,1,0,5,2,1,5,3,2,5,0,3,5};spearMesh.RecalculateNormals();spear.AddComponent<MeshFilter>().sharedMesh=spearMesh;spear.AddComponent<MeshRenderer>().sharedMaterial=rust;
    }
    /// <summary>
    /// The host object is not returned and removes itself in LateUpdate. With a null drop there is
    /// no glint, and scalePoint stays at the origin.
    /// </summary>
    internal static void Begin(GameObject drop){var aftermath=new GameObject("Ragnarök Nachklang nach dem Sturm");var epilogue=aftermath.AddComponent<JormungandrRagnarokEpilogue>();epilogue.world=ZNet.instance;epilogue.scale=drop;epilogue.started=Time.time;if(drop!=null){epilogue.scalePoint=drop.transform.position;epilogue.BuildGlint();}epilogue.aftermathAudio=aftermath.AddComponent<AudioSource>();epilogue.aftermathAudio.spatialBlend=1f;JormungandrAudio.TrackLegacy(epilogue.aftermathAudio,1f,false,false);epilogue.aftermathAudio.minDistance=10f;epilogue.aftermathAudio.maxDistance=65f;epilogue.shoreWash=MakeAftermathSound(false);epilogue.inlandTone=MakeAftermathSound(true);}
    void BuildGlint(){var shader=Shader.Find("Sprites/Default");if(shader==null)return;glintMaterial=new Material(shader);glintHorizontal=MakeGlintLine("Reflex der Tiefenschuppe");glintVertical=MakeGlintLine("Senkrechter Lichtreflex");}
    LineRenderer MakeGlintLine(string name){var glint=new GameObject(name);glint.transform.SetParent(transform,false);var line=glint.AddComponent<LineRenderer>();line.sharedMaterial=glintMaterial;line.positionCount=3;line.widthMultiplier=.2f;line.widthCurve=new AnimationCurve(new Keyframe(0,0),new Keyframe(.5f,1),new Keyframe(1,0));line.enabled=false;return line;}
    /// <summary>
    /// Comparing against the stored ZNet also ends the epilogue when a different world session
    /// starts.
    /// </summary>
    void LateUpdate(){if(world==null||ZNet.instance!=world||Time.time-started>900f){Destroy(gameObject);return;}
        // The glint shows from 3.2 to 4.75 seconds after Begin, and the sine pulse rises 0→1→0
        // across that window.
        float glintAge=Time.time-started-3.2f;
        // Arm length grows with camera distance, clamped to 1–6 m: at 50 m it is 2.6 m at peak,
        // and the vertical arm is 45% of that.
        if(glintHorizontal!=null){var camera=Camera.main;var visible=scale!=null&&camera!=null&&glintAge>=0f&&glintAge<1.55f;glintHorizontal.enabled=glintVertical.enabled=visible;if(visible){var center=scale.transform.position+Vector3.up*.62f;var pulse=Mathf.Sin(glintAge/1.55f*Mathf.PI);var length=Mathf.Clamp(Vector3.Distance(center,camera.transform.position)*.052f,1f,6f)*pulse;PoseGlint(glintHorizontal,center,camera.transform.right*length,pulse);PoseGlint(glintVertical,center,camera.transform.up*length*.45f,pulse);}}
        // Proximity and shore checks run at most about every 0.16 s.
        if(Time.time<nextCheck||Player.m_localPlayer==null||ZoneSystem.instance==null)return;nextCheck=Time.time+.16f;var player=Player.m_localPlayer;var position=player.transform.position;if(scale!=null)scalePoint=scale.transform.position;
        // The first raven fires once, within 16 m of a scale that still exists, and is parented to
        // the host so it dies with it.
        if(!scaleNoticed&&scale!=null&&(position-scalePoint).sqrMagnitude<16*16){scaleNoticed=true;scaleRaven=JormungandrRavenScene.Create("Tiefenschuppe","Die ist frisch.",scalePoint+Vector3.up*.86f,7f);scaleRaven.transform.SetParent(transform,true);}
        // The second raven waits until the first raven object is destroyed. If the scale has been
        // taken by then, it appears 2 m ahead of the player instead.
        if(scaleNoticed&&!spearNoticed&&scaleRaven==null&&(position-scalePoint).sqrMagnitude<14f*14f){spearNoticed=true;var spearPoint=scale==null?position+player.transform.forward*2f+Vector3.up*1.2f:scalePoint+Vector3.up*.86f;var spearRaven=JormungandrRavenScene.Create("Alte Speerspitze","Die hab ich schon mal gesehen.",spearPoint,8f);spearRaven.transform.SetParent(transform,true);}
        // wasAtSea latches and never resets: deep water more than 1.7 m below sea level, swimming
        // or steering a ship all count.
        var sea=ZoneSystem.instance.m_waterLevel;var ground=ZoneSystem.instance.GetGroundHeight(position);if(ground<sea-1.7f||player.IsSwimming()||player.GetControlledShip()!=null)wasAtSea=true;
        // A landing is ground 0.1–9 m above sea level with the player within 2.35 m of it and not
        // swimming, and it plays once. The wash is placed at sea level below the player.
        if(!landingPlayed&&wasAtSea&&ground>=sea+.1f&&ground<sea+9f&&Mathf.Abs(position.y-ground)<2.35f&&!player.IsSwimming()){landingPlayed=true;landingAt=Time.time;aftermathAudio.transform.position=new Vector3(position.x,sea,position.z);if(JormungandrAudio.Ready)JormungandrAudio.Play("aftermath_wash",aftermathAudio.transform.position,.7f,1f);else aftermathAudio.PlayOneShot(shoreWash,.6f);
            var inland=FindInlandDirection(position,sea);inlandPoint=position+inland*36f;inlandPoint.y=ZoneSystem.instance.GetGroundHeight(inlandPoint)+.8f;JormungandrDiagnostics.Event("RAGNAROK_SHORE_SOUND","inland="+inlandPoint);
        }
        // Resetting landingAt makes the tone fire exactly once, 3.6 s after the wash.
        if(landingAt>=0&&Time.time>=landingAt+3.6f){landingAt=-1f;aftermathAudio.transform.position=inlandPoint;if(JormungandrAudio.Ready)JormungandrAudio.Global("aftermath_tone",.65f,1f);else aftermathAudio.PlayOneShot(inlandTone,.52f);}
    }
    static void PoseGlint(LineRenderer line,Vector3 center,Vector3 axis,float strength){line.startColor=line.endColor=new Color(1f,.69f,.32f,strength);line.SetPosition(0,center-axis);line.SetPosition(1,center);line.SetPosition(2,center+axis);}
    /// <summary>
    /// Samples 12 headings 30° apart, 28 m out, and keeps the highest ground above sea−10. If none
    /// qualifies, it returns world forward.
    /// </summary>
    static Vector3 FindInlandDirection(Vector3 position,float sea){var best=Vector3.forward;var quality=sea-10f;for(int index=0;index<12;index++){var direction=Quaternion.AngleAxis(index*30f,Vector3.up)*Vector3.forward;var height=ZoneSystem.instance.GetGroundHeight(position+direction*28f);if(height>quality){quality=height;best=direction;}}return best;}
    static AudioClip MakeAftermathSound(bool tone){
        var external=JormungandrAudio.Clip(tone?"aftermath_tone":"aftermath_wash");if(external!=null)return external;
        // Nine seconds of mono at 16 kHz is 144000 samples. The fixed seed makes each generated
        // clip identical.
        const int rate=16000;var samples=new float[rate*9];var random=new System.Random(113);double brown=0;
        // brown is a leaky integrator of white noise, so it drifts slowly and gives low rumble.
        for(int index=0;index<samples.Length;index++){var time=index/(double)rate;brown+=((random.NextDouble()*2-1)-brown)*.064;
            // The phase term sweeps the pitch down linearly from 56 Hz to 34.4 Hz at 9 s (56 −
            // 2.4t), under a sine envelope that swells and fades.
            if(tone){var envelope=Math.Pow(Math.Sin(Math.PI*time/9),1.7);samples[index]=(float)((.33*Math.Sin(2*Math.PI*(56*time-1.2*time*time))+.11*brown)*envelope);}
            else{var wave=Math.Pow(Math.Max(0,Math.Sin(time*2.35)),1.7)*Math.Exp(-time*.42);samples[index]=(float)((brown*.83+(random.NextDouble()-.5)*.12)*wave);}
        }var clip=AudioClip.Create(tone?"Ragnarök Ton von Land":"Ragnarök ruhige Brandung",samples.Length,1,rate,false);clip.SetData(samples,0);return clip;
    }
    /// <summary>
    /// Releases the material and clips made in Begin and BuildGlint when the host is destroyed.
    /// </summary>
    void OnDestroy(){if(glintMaterial!=null)Destroy(glintMaterial);if(shoreWash!=null)JormungandrAudio.DestroyTemporary(shoreWash);if(inlandTone!=null)JormungandrAudio.DestroyTemporary(inlandTone);}
}
// Two-phase Hund des Hasses finale: committed gathering, then one irreversible brightening.
internal static class JormHatredFinaleTimeline{
    /// <summary>
    /// Ages are seconds: gather 60–300, charge 300–480, critical 480–600, burst at 600, fade
    /// 660–720, afterglow ending 1800–1860.
    /// </summary>
    internal const float GatherStart=60f,ChargeStart=300f,CriticalStart=480f,BurstStart=600f,FadeStart=660f,End=720f,DarknessSeconds=1800f,ReturnSeconds=60f,DebrisStart=630f;
    /// <summary>
    /// InverseLerp clamps, so Ease is 0 before a, 1 after b, and smooth between.
    /// </summary>
    internal static float Ease(float a,float b,float t)=>Mathf.SmoothStep(0,1,Mathf.InverseLerp(a,b,t));
    internal static float Gather(float age)=>Ease(GatherStart,ChargeStart,age);
    /// <summary>
    /// The weights sum to 1, so Heat reaches 1 at the burst; at 480 it is .22+.38=.6.
    /// </summary>
    internal static float Heat(float age)=>.22f*Gather(age)+.38f*Ease(ChargeStart,CriticalStart,age)+.4f*Ease(CriticalStart,BurstStart,age);
    internal static float HoleFade(float age)=>Ease(600.15f,602.15f,age);
    /// <summary>
    /// Collapse falls from .84 to .5 by 585 and then to .12 just after the burst.
    /// </summary>
    internal static float Collapse(float age)=>.84f-.34f*Ease(ChargeStart,585,age)-.38f*Ease(592,600.1f,age);
    // Committed-gather finale: rotation keeps accelerating from the gather start until the burst.
    internal static float RotationAge(float age)
    {
        // Clamping at 540 freezes the extra term at 466.56 after 600, so rotation returns to unit
        // rate; at age 300 the extra is 92.16.
        float committed=Mathf.Clamp(age-GatherStart,0f,540f);
        return age+.0016f*committed*committed;
    }
    // Stop the undulation as containment fails, but keep rotation continuous. The last
    // eight seconds before the burst unroll only the visual flow clock into a rest.
    internal static float HorizonFlowAge(float age)
    {
        // latch runs 0→1 over 592–600.
        float latch=Mathf.Clamp(age-592f,0f,8f)/8f;
        // At latch 1, settle is 3.28 and its slope is 6.56/8 = .82 per second. The post-burst term
        // continues that slope, so the flow clock has no kink.
        float settle=6.56f*(latch*latch*latch-.5f*latch*latch*latch*latch);
        if(age>BurstStart)settle+=.82f*(age-BurstStart);
        return RotationAge(age)-settle;
    }
    // The irreversible ignition is an explosive impulse, not a relighting of the old slow cycle:
    // after the burst the flow clock jumps briefly, then advances only slowly.
    internal static float NovaFlowAge(float age)
    {
        if(age<=BurstStart)return age;
        float since=age-BurstStart;
        // This is continuous at 600, starting at a slope of about .159 per second and settling to
        // .09. At 616 it gives 601.44+.695 ≈ 602.14.
        return BurstStart+.09f*since+1.1f*(1f-Mathf.Exp(-since/16f));
    }
    // A brief calm glow immediately precedes the rupture.
    internal static float PreBurstCalm(float age)=>Ease(593.5f,600.1f,age)*(1f-Ease(600.1f,601.4f,age));
    /// <summary>
    /// Ignition is full between 600.85 and 601.6 and gone by 604.6.
    /// </summary>
    internal static float Ignition(float age)=>Ease(600.1f,600.85f,age)*(1f-Ease(601.6f,604.6f,age));
    internal static float NovaEnvelope(float age)=>Ease(BurstStart,603.8f,age)*(1f-Ease(613f,662f,age));
    /// <summary>
    /// The small pre-critical glow dips to zero right at the burst while PreBurstCalm peaks.
    /// Clamp01 caps the overlapping sum of terms.
    /// </summary>
    internal static float Flare(float age)=>Mathf.Clamp01(.16f*Ease(CriticalStart,598.5f,age)*(1f-Ease(598.5f,600.1f,age))+.18f*PreBurstCalm(age)+Ignition(age)+.72f*NovaEnvelope(age));
    internal static float Night(float age)=>Ease(FadeStart,End,age);
    /// <summary>
    /// Afterglow holds at 1 through the 1800-second darkness and reaches 0 at 1860.
    /// </summary>
    internal static float Afterglow(float age)=>1f-Ease(DarknessSeconds,DarknessSeconds+60f,age);
}

/*
 * Shifts the vertices of chosen skinned meshes by fixed offsets, and drives a player's climb
 * animation through a PlayableGraph while a Harmony prefix skips that player's own motion update.
 * JormLateralRoot matches renderer names against a table, copies each matching mesh with the
 * offset applied, and hands the copies to JormLateralRootCleanup, which destroys them along with
 * the object. JormungandrClimbAnimation keeps one active player in static fields.
 * InstallMotionGuard patches once, Begin sets up the graph and resets earlier state, Tick is
 * called repeatedly, SetCurvedPose stores a rotation that ApplyCurvedPose eases the visual toward,
 * and End restores the animator and the visual.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using UnityEngine.Events;
using UnityEngine.Serialization;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Rendering;
using Jotunn.Managers;
using Jotunn.Utils;
using Jotunn.Entities;

namespace JormungandrWorldSerpent
{
internal static class JormLateralRoot
{
    /// <summary>
    /// Only Name and Visual affect behaviour here: Name is the lookup key and Visual is added to
    /// every vertex, while Contact and Mount are only written to the diagnostic log.
    /// </summary>
    internal sealed class Entry
    {
        internal readonly string Name;
        internal readonly int Mount;
        internal readonly Vector3 Contact;
        internal readonly Vector3 Visual;
        internal Entry(string name,int mount,Vector3 contact,Vector3 visual){Name=name;Mount=mount;Contact=contact;Visual=visual;}
    }
    /// <summary>
    /// Find returns the first entry that matches, so order only matters if one name could be
    /// another's exact, "_p" or "@" prefix.
    /// </summary>
    internal static readonly Entry[] Entries={
        new Entry("152_NECK_OccipitalCrest_-1_4",0,new Vector3(-0.7822837f,-0.32021135f,0.8738307f),new Vector3(-0.008021328f,0.006281764f,-0.006633706f)),
        new Entry("148_NECK_OccipitalCrest_-1_0",0,new Vector3(-0.10585891f,-0.2918642f,0.21709657f),new Vector3(-0.001097627f,0.003524333f,-0.000852329f)),
        new Entry("151_NECK_OccipitalCrest_-1_3",0,new Vector3(-0.97124845f,0.20995583f,1.3145785f),new Vector3(-0.01004615f,0.003077372f,-0.012694755f)),
        new Entry("169_NECK_OccipitalCrest_1_0",0,new Vector3(0.15268564f,-0.38881463f,0.30995852f),new Vector3(0.001468759f,0.004789552f,-0.001399763f)),
        new Entry("031_HORN_Cheek_-1_1",-1,new Vector3(0.336147f,-0.09263791f,0.08791666f),new Vector3(0.003362338f,-0.001117452f,0.000613661f)),
        new Entry("150_NECK_OccipitalCrest_-1_2",0,new Vector3(-1.274214f,0.17480122f,1.5656568f),new Vector3(-0.013135415f,0.004353775f,-0.014800381f)),
        new Entry("032_HORN_Cheek_-1_2",-1,new Vector3(-0.24455564f,0.36003262f,0.1325545f),new Vector3(-0.002448418f,0.003140108f,0.002201167f)),
        new Entry("035_HORN_Cheek_1_1",-1,new Vector3(-0.2958304f,-0.08130933f,0.07735295f),new Vector3(-0.00295754f,-0.000986213f,0.000539789f)),
        new Entry("171_NECK_OccipitalCrest_1_2",0,new Vector3(1.1532893f,-0.1121566f,1.4232013f),new Vector3(0.011181473f,0.006573975f,-0.012983575f)),
        new Entry("149_NECK_OccipitalCrest_-1_1",0,new Vector3(-0.9688664f,-2.409606f,1.3427907f),new Vector3(-0.00989906f,0.027360428f,-0.002866116f)),
        new Entry("173_NECK_OccipitalCrest_1_4",0,new Vector3(0.7830436f,-0.14191703f,0.8533317f),new Vector3(0.00762315f,0.004635295f,-0.0075199f)),
        new Entry("170_NECK_OccipitalCrest_1_1",0,new Vector3(1.5500282f,0.906745f,2.282795f),new Vector3(0.014883527f,0.000501716f,-0.02493635f)),
        new Entry("172_NECK_OccipitalCrest_1_3",0,new Vector3(0.99669534f,0.037559845f,1.1729302f),new Vector3(0.009670718f,0.004220606f,-0.011212559f))
    };
    /// <summary>
    /// Matches an exact name, or the name followed by "_p" or "@", so
    /// "148_NECK_OccipitalCrest_-1_0@x" finds the second entry but "148_NECK_OccipitalCrest_-1_01"
    /// finds nothing; null or empty names return null.
    /// </summary>
    internal static Entry Find(string name)
    {
        if(string.IsNullOrEmpty(name)) return null;
        foreach(var e in Entries) if(name==e.Name||name.StartsWith(e.Name+"_p",StringComparison.Ordinal)||name.StartsWith(e.Name+"@",StringComparison.Ordinal)) return e;
        return null;
    }
    /// <summary>
    /// Each matching renderer gets its own copy of its shared mesh, so the source asset and other
    /// renderers using it are left unchanged.
    /// </summary>
    internal static void FitVisual(Transform visual)
    {
        var owned=new List<Mesh>();
        // Passing true includes inactive children.
        foreach(var renderer in visual.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            var entry=Find(renderer.name);
            var source=renderer.sharedMesh;
            // Unreadable meshes are skipped because their vertices cannot be read, and a mesh
            // already carrying the suffix is skipped so a second call does not shift it twice.
            if(entry==null||source==null||!source.isReadable||source.name.EndsWith("_Root184",StringComparison.Ordinal)) continue;
            var mesh=UnityEngine.Object.Instantiate(source);mesh.name=source.name+"_Root184";
            // Each vertex moves by the same vector, e.g. (1,0,0) plus
            // (0.003362338,-0.001117452,0.000613661) gives (1.003362338,-0.001117452,0.000613661).
            var vertices=mesh.vertices;for(int i=0;i<vertices.Length;i++) vertices[i]+=entry.Visual;
            // Bounds are recalculated so culling uses the moved vertices.
            mesh.vertices=vertices;mesh.RecalculateBounds();renderer.sharedMesh=mesh;owned.Add(mesh);
            JormungandrDiagnostics.Event("LATERAL_ROOT_FIT","source="+entry.Name+" localMeters="+entry.Contact+" mount="+entry.Mount+" visualAndContact=true");
        }
        // A cleanup component is added on every call that copied at least one mesh, each holding
        // only that call's copies.
        if(owned.Count>0) visual.gameObject.AddComponent<JormLateralRootCleanup>().Owned=owned.ToArray();
    }
}
internal sealed class JormLateralRootCleanup : MonoBehaviour
{
    internal Mesh[] Owned;
    /// <summary>
    /// The null check skips meshes that were already destroyed.
    /// </summary>
    private void OnDestroy(){if(Owned!=null) foreach(var mesh in Owned) if(mesh!=null) UnityEngine.Object.Destroy(mesh);}  
}

internal static class JormungandrClimbAnimation
{
    /// <summary>
    /// May be null if the field is absent; Begin then falls back to searching the player's
    /// children.
    /// </summary>
    private static readonly System.Reflection.FieldInfo AnimatorField=AccessTools.Field(typeof(Character),"m_animator");
    private static Player active;
    private static AnimationClip clip;
    private static PlayableGraph graph;
    private static AnimationClipPlayable playable;
    /// <summary>
    /// Set before loading, so a failed load is not retried and LoadClip keeps returning null.
    /// </summary>
    private static bool triedLoading;
    private static bool previousRootMotion;
    private static Animator animator;
    private static Transform visualRoot;
    private static Quaternion initialVisualLocal;
    /// <summary>
    /// The visual's rotation relative to the player root at Begin, reapplied on top of the climb
    /// rotation.
    /// </summary>
    private static Quaternion visualOffsetFromPlayer;
    private static Quaternion targetClimbRotation;
    private static bool hasCurvedPose;
    private static bool visualOrientationLogged;
    private static HarmonyLib.Harmony motionGuard;

    internal static bool IsActive(Player candidate)=>candidate!=null&&candidate==active;

    internal static void InstallMotionGuard()
    {
        // A second call does nothing once the patch is installed.
        if(motionGuard!=null) return;
        try
        {
            var target=AccessTools.Method(typeof(Character),"UpdateMotion");
            if(target==null){JormungandrDiagnostics.Event("CLIMB_PATCH","Character.UpdateMotion absent");return;}
            motionGuard=new HarmonyLib.Harmony("custom.jormungandr.worldserpent.fixedclimbmotion");
            motionGuard.Patch(target,prefix:new HarmonyMethod(typeof(JormungandrClimbAnimation),"KeepScriptedClimbInControl"));
            JormungandrDiagnostics.Event("CLIMB_PATCH","fixed climb movement guard installed");
        }
        catch(Exception exception){JormungandrDiagnostics.LogException("CLIMB_PATCH",exception);}
    }

    /// <summary>
    /// Returning false makes Harmony skip the original UpdateMotion, so only the active player is
    /// frozen and every other character runs normally.
    /// </summary>
    private static bool KeepScriptedClimbInControl(Character __instance) =>
        active==null || __instance!=active;

    private static AnimationClip LoadClip()
    {
        if(triedLoading) return clip;
        triedLoading=true;
        try
        {
            // The bundle file is expected beside the plugin assembly and named "climbingup".
            string path=System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(Plugin).Assembly.Location)??"","climbingup");
            if(!System.IO.File.Exists(path)){JormungandrDiagnostics.Event("CLIMB_ANIMATION_MISSING","asset=climbingup path="+path);return null;}
            var bundle=AssetBundle.LoadFromFile(path);
            if(bundle==null){JormungandrDiagnostics.Event("CLIMB_ANIMATION_MISSING","bundle load failed path="+path);return null;}
            try
            {
                clip=bundle.LoadAsset<AnimationClip>("climbingup");
                // If no clip has that name, the first clip in the bundle is used.
                if(clip==null){var clips=bundle.LoadAllAssets<AnimationClip>();if(clips.Length>0) clip=clips[0];}
            }
            finally{bundle.Unload(false);}
            JormungandrDiagnostics.Event("CLIMB_ANIMATION","clip="+(clip!=null?clip.name:"none"));
            return clip;
        }
        catch(Exception exception){JormungandrDiagnostics.LogException("CLIMB_ANIMATION_LOAD",exception);return null;}
    }

    internal static void Begin(Player player)
    {
        // active is set before any check, so the motion guard holds the player even when no clip
        // or animator is found.
        End();active=player;
        try
        {
            var selectedClip=LoadClip();if(selectedClip==null||player==null)return;
            animator=AnimatorField!=null?AnimatorField.GetValue(player) as Animator:null;
            if(animator==null)animator=player.GetComponentInChildren<Animator>();
            if(animator==null){JormungandrDiagnostics.Event("CLIMB_ANIMATION","player animator not found");return;}
            previousRootMotion=animator.applyRootMotion;
            // Root motion is turned off so the clip animates the pose without moving the player.
            animator.applyRootMotion=false;
            // A visual root is kept only when the animator sits on a child, so the player's own
            // transform is never rotated.
            visualRoot=animator.transform!=player.transform?animator.transform:null;
            if(visualRoot!=null)
            {
                initialVisualLocal=visualRoot.localRotation;
                visualOffsetFromPlayer=Quaternion.Inverse(player.transform.rotation)*visualRoot.rotation;
            }
            hasCurvedPose=false;
            visualOrientationLogged=false;
            JormungandrDiagnostics.Event("CLIMB_POSE_BEGIN","visualChild="+(visualRoot!=null)+" animator="+animator.gameObject.name);
            graph=PlayableGraph.Create("Jormungandr_FixedAnchor_ClimbingUp");
            // GameTime makes the graph follow scaled game time.
            graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);
            playable=AnimationClipPlayable.Create(graph,selectedClip);
            playable.SetApplyFootIK(true);
            AnimationPlayableOutput.Create(graph,"JormungandrClimbOutput",animator).SetSourcePlayable(playable);
            graph.Play();
        }
        catch(Exception exception)
        {
            JormungandrDiagnostics.LogException("CLIMB_ANIMATION_BEGIN",exception);
            if(graph.IsValid())graph.Destroy();
            // Only animator is cleared here; active stays set, so the guard keeps blocking motion
            // until End.
            if(animator!=null)animator.applyRootMotion=previousRootMotion;animator=null;
        }
    }

    internal static void Tick(float pace)
    {
        if(!graph.IsValid()||clip==null)return;
        // Speed is clamped, e.g. pace 2 plays at 1.4 and pace 0.1 at 0.35.
        playable.SetSpeed(Mathf.Clamp(pace,0.35f,1.4f));
        // Non-looping clips are looped by hand: within 0.025 s of the end, time jumps back to 0;
        // clips of 0.1 s or less are left alone.
        if(clip.length>0.1f&&!clip.isLooping&&playable.GetTime()>=clip.length-0.025f)playable.SetTime(0d);
    }

    internal static void SetCurvedPose(Quaternion worldRotation)
    {
        // Nothing moves here; ApplyCurvedPose does the rotating.
        targetClimbRotation=worldRotation;hasCurvedPose=true;
    }
    internal static void ApplyCurvedPose()
    {
        if(!hasCurvedPose||active==null||visualRoot==null)return;
        // Multiplying by the stored offset keeps the visual's Begin-time tilt relative to the
        // climb rotation.
        var target=targetClimbRotation*visualOffsetFromPlayer;
        // At 60 fps the factor is about 0.2 per frame; at 1/12 s or longer it clamps to 1 and
        // snaps straight to the target.
        visualRoot.rotation=Quaternion.Slerp(visualRoot.rotation,target,Mathf.Clamp01(Time.deltaTime*12f));
        if(!visualOrientationLogged)
        {
            visualOrientationLogged=true;
            JormungandrDiagnostics.Event("CLIMB_POSE_CURVED","visual="+visualRoot.name+" animatorClip="+(clip!=null?clip.name:"none"));
        }
    }

    /// <summary>
    /// Each step checks its own state, so End can run when nothing is active, as Begin does first.
    /// </summary>
    internal static void End()
    {
        try{if(graph.IsValid())graph.Destroy();}
        catch(Exception exception){JormungandrDiagnostics.LogException("CLIMB_ANIMATION_END",exception);}
        // Restores the local rotation saved in Begin, undoing the curved pose.
        if(visualRoot!=null)visualRoot.localRotation=initialVisualLocal;
        visualRoot=null;hasCurvedPose=false;visualOrientationLogged=false;
        // Clearing active last lets the motion guard release the player.
        if(animator!=null)animator.applyRootMotion=previousRootMotion;animator=null;active=null;
    }
}
}

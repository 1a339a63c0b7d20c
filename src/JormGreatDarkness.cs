/*
 * Runs a timed night-sky presentation that darkens the local client's view for one world session.
 * Begin or SyncShared creates a single static instance that hooks Camera.onPreCull, so Draw runs
 * before each cull of the main camera. Each Draw hides cloud renderers, blends ambient, fog, two
 * global shader colors and the sun toward fixed dark values by Weight, disables sun-shaft
 * behaviours, and re-records the sky art into a CommandBuffer placed after the skybox. LateUpdate
 * ends the run at 1860 seconds of Age or on a world change. Close puts each recorded value back,
 * but only where the scene still holds the value this component last wrote.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace JormungandrWorldSerpent
{
  // The thirty-minute Ragnarok-night vision as an act-scoped graphics component. The sky art stays
  // mounted until this component leaves the CommandBuffer and disposes it.
  internal sealed class JormGreatDarkness : MonoBehaviour
  {
    /// <summary>
    /// The running instance. Begin always calls Stop first, so these entry points keep at most one
    /// alive.
    /// </summary>
    private static JormGreatDarkness active;
    private ZNet world;
    /// <summary>
    /// When set, the start and the end of the run each record an entry through
    /// JormungandrWandererAttention.
    /// </summary>
    private bool wandererKnowledge;
    private float started;
    /// <summary>
    /// Added to Age to form the fourth time argument of art.Draw. Shared runs always use
    /// DebugDuration - 630 here.
    /// </summary>
    private float fragmentOffset;
    private string sharedToken;
    private double sharedStart;
    /// <summary>
    /// Together with finishedToken, this names the last shared run that ended. SyncShared ignores
    /// that pair, so a late sync cannot restart it.
    /// </summary>
    private static ZNet finishedWorld;
    private static string finishedToken;
    // A server session uses the shared clock; otherwise the local start time is used.
    private float Age => sharedToken == null ? Mathf.Max(0f, Time.time - started) : (float)Math.Max(0.0, JormungandrNetworkSession.ServerUtcNow - sharedStart);

    /// <summary>
    /// Holds each hidden renderer's forceRenderingOff value from its first Hide only, so repeated
    /// hiding never overwrites the pre-mask state.
    /// </summary>
    private readonly Dictionary<Renderer, bool> clouds = new Dictionary<Renderer, bool>();
    private readonly Dictionary<Renderer, bool> cloudEnabled = new Dictionary<Renderer, bool>();
    /// <summary>
    /// Rebuilt at most once every 30 unscaled seconds by ApplyCloudMask, and re-hidden every frame.
    /// </summary>
    private readonly List<Renderer> extraClouds = new List<Renderer>();
    /// <summary>
    /// Maps each disabled shaft behaviour to its enabled state before masking.
    /// </summary>
    private readonly Dictionary<Behaviour, bool> shaftStates = new Dictionary<Behaviour, bool>();
    private Camera attached;

    private CommandBuffer commands;
    private JormNightSkyArt art;
    private Light sun;
    private float nativeSun;
    /// <summary>
    /// Each native/last pair works the same way. The native value is the baseline, and the last
    /// value is what this component wrote. A current value that differs from the last one was set
    /// by the game, so it becomes the new baseline.
    /// </summary>
    private float lastSun;
    private Color nativeAmbient;
    private Color lastAmbient;
    private Color nativeSunColor;
    private Color lastSunColor;
    private Color nativeFog;
    private Color lastFog;
    private AmbientMode nativeMode;
    private AmbientMode lastMode;
    /// <summary>
    /// Index 0 blends toward a floor of 0.018 and index 1 toward a floor of 0.038.
    /// </summary>
    private readonly int[] nightColorIds = { Shader.PropertyToID("_SunFogColor"), Shader.PropertyToID("_AmbientColor") };
    private readonly Color[] nativeShaderColors = new Color[2];
    private readonly Color[] lastShaderColors = new Color[2];
    private readonly bool[] shaderColorWritten = new bool[2];
    private bool ambientWritten;
    private bool sunWritten;
    private bool fogWritten;
    private bool closed;
    /// <summary>
    /// Starts at zero, so the first masked frame scans at once.
    /// </summary>
    private float nextCloudScan;
    private Camera shaftCamera;
    private bool shaftWorldScanned;

    // Any of the native sun-shaft components may be the implementation depending on the installed
    // graphics package. The type test is by name, never by camera position.
    private static bool IsSunShaft(Behaviour b)
    {
      if (b == null) return false;
      Type type = b.GetType();
      // Matches a type named SunShafts, or any type from that assembly whose name contains
      // "shaft", ignoring case.
      return string.Equals(type.Name, "SunShafts", StringComparison.OrdinalIgnoreCase) ||
        (string.Equals(type.Assembly.GetName().Name, "assembly_sunshafts", StringComparison.OrdinalIgnoreCase) && type.Name.IndexOf("shaft", StringComparison.OrdinalIgnoreCase) >= 0);
    }

    private void MaskSunShafts(Camera camera)
    {
      // At low weight every shaft is restored and the scan flags reset, so a later rise rescans
      // from scratch.
      if (Weight <= 0.05f) { RestoreSunShafts(); return; }
      if (camera != null)
      {
        if (camera != shaftCamera)
        {
          shaftCamera = camera;
          foreach (Behaviour b in camera.GetComponents<Behaviour>()) if (IsSunShaft(b)) HideSunShaft(b);
          // The scene-wide search runs once per masking period and is cleared again only by
          // RestoreSunShafts.
          if (!shaftWorldScanned)
          {
            shaftWorldScanned = true;
            foreach (MonoBehaviour b in UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None)) if (IsSunShaft(b)) HideSunShaft(b);
          }
        }
        else
        {
          // The same camera is rechecked every frame to catch shaft components added later.
          foreach (Behaviour b in camera.GetComponents<Behaviour>()) if (IsSunShaft(b)) HideSunShaft(b);
        }
      }
      // Masking only toggles the behaviours, so their normal OnDisable/OnEnable cleanup runs.
      foreach (KeyValuePair<Behaviour, bool> b in shaftStates) if (b.Key != null) b.Key.enabled = false;
    }
    private void HideSunShaft(Behaviour b) { if (!shaftStates.ContainsKey(b)) shaftStates.Add(b, b.enabled); b.enabled = false; }
    private void RestoreSunShafts()
    {
      foreach (KeyValuePair<Behaviour, bool> b in shaftStates) if (b.Key != null) b.Key.enabled = b.Value;
      shaftStates.Clear();
      shaftCamera = null;
      shaftWorldScanned = false;
    }

    // A late joiner receives the shared token. A finished token is remembered and cannot start
    // the presentation again.
    internal static void SyncShared(ZNet world, string token, double start)
    {
      // A sync is only acted on with a world, a local player and a non-empty token.
      if (world == null || Player.m_localPlayer == null || string.IsNullOrEmpty(token)) return;
      // A start still in the future is ignored.
      double age = JormungandrNetworkSession.ServerUtcNow - start; if (age < 0.0) return;
      // For example, a start 1900 seconds ago is past the end. A matching active run is stopped,
      // and the pair is remembered either way.
      if (age >= 1860.0)
      {
        if (active != null && active.world == world && active.sharedToken == token) { if (active.wandererKnowledge) JormungandrWandererAttention.Record(Player.m_localPlayer, 8, false); Stop(); }
        finishedWorld = world; finishedToken = token; return;
      }
      if (finishedWorld == world && finishedToken == token) return;
      // The same run is already showing, so only its start is updated to follow the server clock.
      if (active != null && active.world == world && active.sharedToken == token) { active.sharedStart = start; return; }
      Begin(world, null, JormungandrRagnarok.DebugDuration - 630f, true, token, start);
    }

    internal static void Begin(ZNet world, JormNightSkyArt prepared, float fragmentAge, bool knowledge, string token = null, double start = 0.0)
    {
      // The previous instance is closed and restored before the new one exists.
      Stop();
      // The prepared art belongs to this call, so it is disposed when no run can begin.
      if (world == null || Player.m_localPlayer == null) { if (prepared != null) prepared.Dispose(); return; }
      active = new GameObject("Jormungandr Great Darkness (visual)").AddComponent<JormGreatDarkness>();
      active.world = world;
      active.wandererKnowledge = knowledge;
      active.started = Time.time;
      active.fragmentOffset = token == null ? fragmentAge : JormungandrRagnarok.DebugDuration - 630f;
      active.sharedToken = token;
      active.sharedStart = start;
      active.art = prepared ?? new JormNightSkyArt();
      Debug.Log("[Jormungandr/CosmicNight] Sky handoff reused=" + (prepared != null) + " fragmentAge=" + fragmentAge.ToString("F1"));
      // When the art is not ready, Stop closes and destroys the new object. Close tolerates the
      // null command buffer.
      if (!active.art.Ready) { Stop(); return; }
      active.commands = new CommandBuffer { name = "Jormungandr Great Darkness" };
      // Subscribing comes after the buffer exists, because Draw uses it.
      Camera.onPreCull += active.Draw;
      JormungandrDiagnostics.Event("HASS_GREAT_DARKNESS", "state=start seconds=1800 visualOnly=true");
      if (knowledge) JormungandrWandererAttention.Record(Player.m_localPlayer, 7, false);
    }

    internal static void Stop()
    {
      if (active != null)
      {
        JormGreatDarkness restored = active;
        restored.Close();
        Destroy(restored.gameObject);
      }
    }

    internal static bool SharedActive => active != null && !active.closed && active.sharedToken != null;
    internal static bool DebugActive => active != null && !active.closed;
    internal static float DebugElapsed => DebugActive ? active.Age : 0f;
    internal static void DebugSeek(float age)
    {
      // Only local runs can seek. Seeking moves started back: at Time.time 500, age 100 gives
      // started 400. The clamp keeps the seek just short of the 1860-second end.
      if (DebugActive && active.sharedToken == null && Plugin.TestActionsEnabled && JormungandrNetworkSession.CanSimulate) active.started = Time.time - Mathf.Clamp(age, 0f, 1859f);
    }
    /// <summary>
    /// Weight values at or below 0.05 count as off for clouds, shafts and the ambient mode.
    /// </summary>
    private float Weight => JormHatredFinaleTimeline.Afterglow(Age);

    private void Draw(Camera camera)
    {
      // Other cameras, and frames after a world change, are left untouched.
      if (closed || ZNet.instance != world || camera != Camera.main) return;
      ApplyCloudMask();
      ApplyNightLighting(Weight);
      MaskSunShafts(camera);
      // The buffer moves when the main camera changes, so only one camera holds it.
      if (attached != camera)
      {
        if (attached != null) attached.RemoveCommandBuffer(CameraEvent.AfterSkybox, commands);
        attached = camera;
        camera.AddCommandBuffer(CameraEvent.AfterSkybox, commands);
      }
      // The buffer is cleared and re-recorded on every cull, because the art depends on time and
      // camera.
      commands.Clear();
      float t = Age;
      art.Draw(commands, camera, Weight, t, t + fragmentOffset, Weight);
    }

    private void Hide(Renderer renderer)
    {
      if (renderer == null) return;
      // Both original states are captured together on first sight, so RestoreClouds can undo both.
      if (!clouds.ContainsKey(renderer)) { clouds.Add(renderer, renderer.forceRenderingOff); cloudEnabled.Add(renderer, renderer.enabled); }
      if (!renderer.forceRenderingOff) renderer.forceRenderingOff = true;
      if (renderer.enabled) renderer.enabled = false;
    }

    // A renderer counts as a sky cloud when its own or a parent's name marks a cloud or sky fog layer.
    private static bool IsSkyCloud(Renderer renderer)
    {
      if (renderer == null) return false;
      Transform t = renderer.transform;
      while (t != null)
      {
        // Names are normalised before matching. For example, "Sky_Cloud-Layer" becomes
        // "skycloudlayer" and matches. The loop walks up to the root.
        string n = t.name.ToLowerInvariant().Replace("_", "").Replace(" ", "").Replace("-", "");
        if (n.Contains("skycloud") || n.Contains("raincloud") || n.Contains("cloudlayer") || n.Contains("cloudsphere") || n.Contains("cloudplane") || n.Contains("cloudmesh") || n.Contains("skyfog") || n == "clouds" || n == "clouds(Clone)".ToLowerInvariant()) return true;
        t = t.parent;
      }
      return false;
    }

    private void ApplyCloudMask()
    {
      EnvMan env = EnvMan.instance;
      if (env != null && Weight > 0.05f)
      {
        Hide(env.m_clouds); Hide(env.m_rainClouds); Hide(env.m_rainCloudsDownside);
        // Unscaled time keeps the rescan timer running when the time scale is changed.
        if (Time.unscaledTime >= nextCloudScan)
        {
          nextCloudScan = Time.unscaledTime + 30f;
          extraClouds.Clear();
          foreach (Renderer renderer in env.GetComponentsInChildren<Renderer>(true))
          {
            if (renderer == null) continue;
            string renderedName = renderer.name.ToLowerInvariant();
            // Children of the environment are matched only by their own name.
            if (renderedName.Contains("cloud") || renderedName.Contains("skyfog")) { extraClouds.Add(renderer); }
          }
          foreach (Renderer renderer in FindObjectsByType<Renderer>(FindObjectsSortMode.None))
          {
            if (!IsSkyCloud(renderer) || extraClouds.Contains(renderer)) continue; extraClouds.Add(renderer);
          }
          // Only renderers not hidden yet are logged.
          foreach (Renderer renderer in extraClouds) if (renderer != null && !clouds.ContainsKey(renderer)) Debug.Log("[Jormungandr/CosmicNight] Masked sky renderer: " + renderer.name);
        }
        // Hide runs every frame so a renderer the game re-enables is forced off again.
        foreach (Renderer r in extraClouds) Hide(r);
      }
      else RestoreClouds();
    }

    private void RestoreSun()
    {
      if (sunWritten && sun != null)
      {
        // The sun is restored only where it still holds the value written here. A change made by
        // the game is kept.
        if (Mathf.Approximately(sun.intensity, lastSun)) sun.intensity = nativeSun;
        if (sun.color == lastSunColor) sun.color = nativeSunColor;
      }
      sunWritten = false;
    }

    private void LateUpdate()
    {
      if (closed) return;
      // Leaving or switching worlds ends the run without recording its end.
      if (world == null || ZNet.instance != world) { Stop(); return; }
      if (Age >= 1860f)
      {
        if (wandererKnowledge) JormungandrWandererAttention.Record(Player.m_localPlayer, 8, false);
        // Only shared runs are remembered as finished, which blocks SyncShared from restarting
        // them.
        if (sharedToken != null) { finishedWorld = world; finishedToken = sharedToken; }
        Stop();
        return;
      }
    }

    private void ApplyNightLighting(float weight)
    {
      Color a = RenderSettings.ambientLight;
      if (!ambientWritten || a != lastAmbient) nativeAmbient = a;
      if (!ambientWritten || RenderSettings.ambientMode != lastMode) nativeMode = RenderSettings.ambientMode;
      // Valheim writes these continuously during a normal night; the last written values are
      // remembered so a native change is picked up as the new baseline.
      lastMode = weight > 0.05f ? AmbientMode.Flat : nativeMode;
      RenderSettings.ambientMode = lastMode;
      // For example, at weight 0.5 a native ambient of 0.4 grey gives (0.219, 0.2185, 0.2205).
      lastAmbient = Color.Lerp(nativeAmbient, new Color(0.038f, 0.037f, 0.041f), weight);
      RenderSettings.ambientLight = lastAmbient;
      ambientWritten = true;

      Color f = RenderSettings.fogColor;
      if (!fogWritten || f != lastFog) nativeFog = f;
      lastFog = Color.Lerp(nativeFog, new Color(0.018f, 0.017f, 0.022f), weight);
      RenderSettings.fogColor = lastFog;
      fogWritten = true;

      // Valheim's global environment shaders consume these two shader colors.
      for (int i = 0; i < nightColorIds.Length; i++)
      {
        Color current = Shader.GetGlobalColor(nightColorIds[i]);
        if (!shaderColorWritten[i] || current != lastShaderColors[i]) nativeShaderColors[i] = current;
        Color native = nativeShaderColors[i];
        float floor = i == 0 ? 0.018f : 0.038f;
        // The native alpha is kept, and blue sits 4% above the floor.
        lastShaderColors[i] = Color.Lerp(native, new Color(floor, floor, floor * 1.04f, native.a), weight);
        Shader.SetGlobalColor(nightColorIds[i], lastShaderColors[i]);
        shaderColorWritten[i] = true;
      }

      Light directional = RenderSettings.sun;
      // When the scene's sun light changes, the old light is restored before the new one is
      // adopted.
      if (directional != sun) { RestoreSun(); sun = directional; }
      if (sun != null)
      {
        if (!sunWritten || !Mathf.Approximately(sun.intensity, lastSun)) nativeSun = sun.intensity;
        if (!sunWritten || sun.color != lastSunColor) nativeSunColor = sun.color;
        // Min keeps an already dim sun from brightening. For example, native 1.2 at weight 1 gives
        // 0.055, while native 0.03 stays 0.03.
        lastSun = Mathf.Lerp(nativeSun, Mathf.Min(nativeSun, 0.055f), weight);
        sun.intensity = lastSun;
        lastSunColor = Color.Lerp(nativeSunColor, new Color(0.78f, 0.76f, 0.79f), weight);
        sun.color = lastSunColor;
        sunWritten = true;
      }
    }

    private void RestoreClouds()
    {
      foreach (KeyValuePair<Renderer, bool> pair in clouds)
      {
        if (pair.Key != null) pair.Key.forceRenderingOff = pair.Value;
      }
      foreach (KeyValuePair<Renderer, bool> pair in cloudEnabled)
      {
        if (pair.Key != null) pair.Key.enabled = pair.Value;
      }
      clouds.Clear();
      cloudEnabled.Clear();
    }

    private void Close()
    {
      // Close is idempotent, since both Stop and OnDestroy reach it.
      if (closed) return;
      closed = true;
      // Unsubscribing first stops Draw from touching the released buffer and disposed art.
      Camera.onPreCull -= Draw;
      if (attached != null && commands != null) attached.RemoveCommandBuffer(CameraEvent.AfterSkybox, commands);
      if (commands != null) commands.Release(); commands = null;
      if (art != null) art.Dispose(); art = null;
      RestoreClouds();
      RestoreSun();
      RestoreSunShafts();
      // Restore the renderer if Valheim has not already recomposed its own native fog/lighting.
      if (ZNet.instance == world)
      {
        if (ambientWritten && RenderSettings.ambientLight == lastAmbient) RenderSettings.ambientLight = nativeAmbient;
        if (ambientWritten && RenderSettings.ambientMode == lastMode) RenderSettings.ambientMode = nativeMode;
        if (fogWritten && RenderSettings.fogColor == lastFog) RenderSettings.fogColor = nativeFog;
        for (int i = 0; i < nightColorIds.Length; i++) if (shaderColorWritten[i] && Shader.GetGlobalColor(nightColorIds[i]) == lastShaderColors[i]) Shader.SetGlobalColor(nightColorIds[i], nativeShaderColors[i]);
      }
      // The static field is cleared only when it still points at this instance.
      if (active == this) active = null;
    }

    /// <summary>
    /// An object destroyed by other means still unhooks and restores everything.
    /// </summary>
    private void OnDestroy() => Close();
  }
}

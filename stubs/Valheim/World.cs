// Stand-in for Valheim's world (ZoneSystem, Heightmap, WorldGenerator, WaterVolume, EnvMan, EnvSetup, GlobalKeys, RandEventSystem): one plain terrain formula, land near the centre and deep ocean beyond it, water level 30.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZoneSystem : MonoBehaviour
{
    public const float WaterLevel = 30f;
    public static ZoneSystem instance;
    public float m_waterLevel = WaterLevel;
    private readonly Dictionary<GlobalKeys, string> m_globalKeysValues = new Dictionary<GlobalKeys, string>();
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    // Land: 55 m at the centre falling to 30 + 25·(1 − 900/700) at 900 m, then a slope to 60 m below the water from 1000 m on.
    public static float TerrainHeight(float x, float z)
    {
        float r = Mathf.Sqrt(x * x + z * z);
        float land = WaterLevel + 25f * (1f - Mathf.Min(r, 900f) / 700f);
        if (r <= 900f) return land;
        if (r >= 1000f) return WaterLevel - 60f;
        return Mathf.Lerp(land, WaterLevel - 60f, (r - 900f) / 100f);
    }

    // Registers the terrain and the water plane with the physics stand-in, so raycasts hit them.
    public static void RegisterPhysics()
    {
        Physics.GroundHeight = TerrainHeight;
        Physics.WaterLevel = WaterLevel;
    }

    private void Awake()
    {
        instance = this;
        RegisterPhysics();
    }
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// The height always comes straight from the formula, wherever the point lies; in the game the
    /// ground height follows the loaded terrain.
    /// </summary>
    public float GetGroundHeight(Vector3 p) => TerrainHeight(p.x, p.z);

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeysValues.ContainsKey(key);

    public bool GetGlobalKey(GlobalKeys key, out float value)
    {
        value = 0f;
        return m_globalKeysValues.TryGetValue(key, out string text) && float.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
    public void SetGlobalKey(string name) { m_globalKeys.Add(name.ToLowerInvariant()); Debug.Log("ZoneSystem: global key " + name); }
    public void SetGlobalKey(GlobalKeys key, float value) => m_globalKeysValues[key] = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

public partial class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512, All = 895
    }

    private static Heightmap s_terrain;

    // The whole world is one loaded heightmap answering from the terrain formula.
    public static Heightmap FindHeightmap(Vector3 point)
    {
        // A point outside any loaded terrain still gets this one heightmap here, unlike the game,
        // where FindHeightmap gives null when no loaded heightmap holds the point.
        if (s_terrain == null) s_terrain = new GameObject("Terrain").AddComponent<Heightmap>();
        return s_terrain;
    }

    public static Biome FindBiome(Vector3 point) => WorldGenerator.BiomeAt(point.x, point.z);

}

public partial class WorldGenerator
{
    private static WorldGenerator m_instance;
    public static WorldGenerator instance => m_instance ?? (m_instance = new WorldGenerator());

    // Below the water it is ocean, above it meadows.
    internal static Heightmap.Biome BiomeAt(float x, float z) => ZoneSystem.TerrainHeight(x, z) < ZoneSystem.WaterLevel ? Heightmap.Biome.Ocean : Heightmap.Biome.Meadows;

    public Heightmap.Biome GetBiome(Vector3 point) => BiomeAt(point.x, point.z);
    /// <summary>
    /// oceanLevel and waterAlwaysOcean are ignored and only Ocean or Meadows ever comes back,
    /// whereas the game's world generator uses these arguments and yields every biome.
    /// </summary>
    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) => BiomeAt(wx, wy);

    public float GetBiomeHeight(Heightmap.Biome biome, float wx, float wy, out Color mask, bool preGeneration = false, bool shallowOcean = false)
    {
        // The biome argument and preGeneration and shallowOcean are ignored and the mask is always
        // black; in the game both the height and the mask depend on the biome passed.
        mask = Color.black;
        return ZoneSystem.TerrainHeight(wx, wy);
    }
}

public partial class WaterVolume : MonoBehaviour
{
    public static List<WaterVolume> Instances { get; } = new List<WaterVolume>();
    public float m_waterLevel = ZoneSystem.WaterLevel;
    public float m_waveScale = 1f;
    public MeshRenderer m_waterSurface;

    private void OnEnable() => Instances.Add(this);
    private void OnDisable() => Instances.Remove(this);

    // A sum of two travelling sines, damped where the water is shallow; the mod's patch may rescale it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float CalcWave(Vector3 worldPos, float depth, float waveTime, float waveFactor, float waveSmooth)
    {
        float shallow = Mathf.Clamp01(depth / 4f);
        float wave = Mathf.Sin(worldPos.x * 0.05f + waveTime * 0.8f) * 0.5f + Mathf.Sin(worldPos.z * 0.07f + waveTime * 1.1f) * 0.35f;
        return wave * waveFactor * shallow * Mathf.Lerp(1f, 0.5f, Mathf.Clamp01(waveSmooth));
    }

    public float GetWaterSurface(Vector3 point, float waveFactor = 1f)
    {
        float depth = m_waterLevel - ZoneSystem.TerrainHeight(point.x, point.z);
        return m_waterLevel + CalcWave(point, depth, Time.time, waveFactor * m_waveScale, 0f);
    }
}

public partial class EnvSetup
{
    public string m_name = "";
    public bool m_default;
    public bool m_isWet;
    public Color m_ambColorNight = Color.white;
    public Color m_ambColorDay = Color.white;
    public Color m_fogColorNight = Color.white;
    public Color m_fogColorMorning = Color.white;
    public Color m_fogColorDay = Color.white;
    public Color m_fogColorEvening = Color.white;
    public float m_fogDensityNight = 0.01f;
    public float m_fogDensityMorning = 0.01f;
    public float m_fogDensityDay = 0.01f;
    public float m_fogDensityEvening = 0.01f;
    public Color m_sunColorNight = Color.white;
    public Color m_sunColorMorning = Color.white;
    public Color m_sunColorDay = Color.white;
    public Color m_sunColorEvening = Color.white;
    public float m_lightIntensityDay = 1.2f;
    public float m_lightIntensityNight;
    public float m_windMin;
    public float m_windMax = 1f;
    public GameObject m_envObject;
    public GameObject[] m_psystems = new GameObject[0];
    public float m_rainCloudAlpha;
    public float m_cloudOpacityNight;
    public float m_cloudOpacityMorning;
    public float m_cloudOpacityDay;
    public float m_cloudOpacityEvening;
    public string m_ambientList = "";

    public EnvSetup Clone()
    {
        EnvSetup copy = (EnvSetup)MemberwiseClone();
        copy.m_psystems = (GameObject[])m_psystems.Clone();
        return copy;
    }
}

public partial class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    // The weathers every world has; the host may add more.
    public List<EnvSetup> m_environments = new List<EnvSetup>
    {
        new EnvSetup { m_name = "Clear", m_default = true },
        new EnvSetup { m_name = "Rain", m_isWet = true, m_windMin = 0.5f, m_rainCloudAlpha = 1f }
    };
    public long m_dayLengthSec = 1200L;
    public bool m_debugWind;
    public float m_debugWindAngle;
    public float m_debugWindIntensity = 1f;
    public MeshRenderer m_clouds;
    public MeshRenderer m_rainClouds;
    public MeshRenderer m_rainCloudsDownside;
    private string m_forceEnv = "";
    private EnvSetup m_currentEnv;
    private Vector4 m_wind = new Vector4(0f, 0f, 1f, 0.5f);

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        // Only a forced environment, else the default one, else the first in the list, is ever
        // chosen here; the game also picks the weather by biome and by time.
        EnvSetup target = !string.IsNullOrEmpty(m_forceEnv) ? GetEnv(m_forceEnv) : null;
        if (target == null) target = m_environments.Find(e => e.m_default) ?? (m_environments.Count > 0 ? m_environments[0] : null);
        if (target != m_currentEnv) SetEnv(target);
        UpdateWind();
    }

    private void SetEnv(EnvSetup env)
    {
        m_currentEnv = env;
        if (env != null) Debug.Log("EnvMan: environment " + env.m_name);
    }

    // The wind turns slowly over the day; debug wind overrides it.
    private void UpdateWind()
    {
        float angle, intensity;
        if (m_debugWind) { angle = m_debugWindAngle; intensity = m_debugWindIntensity; }
        else
        {
            float t = Time.time / 600f;
            angle = Mathf.PerlinNoise(t, 0.3f) * 720f;
            float min = m_currentEnv?.m_windMin ?? 0f, max = m_currentEnv?.m_windMax ?? 1f;
            intensity = Mathf.Lerp(min, max, Mathf.PerlinNoise(t, 7.1f));
        }
        Vector3 dir = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
        m_wind = new Vector4(dir.x, dir.y, dir.z, intensity);
    }

    private EnvSetup GetEnv(string name) => m_environments.Find(e => e.m_name == name);
    public void AppendEnvironment(EnvSetup env) => m_environments.Add(env);
    public void SetForceEnvironment(string env) { m_forceEnv = env ?? ""; }
    public void ForceInstantEnvironmentSwitch() { Update(); }
    public void SetDebugWind(float angle, float intensity) { m_debugWind = true; m_debugWindAngle = angle; m_debugWindIntensity = Mathf.Clamp01(intensity); UpdateWind(); }
    public void ResetDebugWind() { m_debugWind = false; UpdateWind(); }
    public Vector3 GetWindDir() => new Vector3(m_wind.x, m_wind.y, m_wind.z);
    public float GetWindIntensity() => m_wind.w;
    public float GetDayFraction() => (float)(ZNet.instance != null ? ZNet.instance.GetTimeSeconds() % m_dayLengthSec / m_dayLengthSec : 0.5);
    public bool IsNight() { float f = GetDayFraction(); return f < 0.25f || f > 0.75f; }
}

// Only the keys the mod names, with the game's numbers.
public enum GlobalKeys
{
    NoPortals = 32,
    NoBossPortals = 33,
    activeBosses = 47
}

public partial class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    private string m_bossEvent = "";
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public string GetBossEvent() => m_bossEvent;
}

// Stand-in for Valheim's SpawnSystem: spawns the listed creatures near the local player at their intervals on good ground
// (a creature's first one interval after the world starts).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class SpawnSystem : MonoBehaviour
{
    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();
    public float m_spawnInterval = 4f;
    private readonly Dictionary<SpawnData, DateTime> m_lastSpawn = new Dictionary<SpawnData, DateTime>();
    private float m_nextUpdate;

    [Serializable]
    public partial class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome = Heightmap.Biome.All;
        public float m_spawnInterval = 60f;
        public float m_spawnChance = 100f;
        public float m_spawnDistance = 10f;
        public float m_spawnRadiusMin = 20f;
        public float m_spawnRadiusMax = 40f;
        public string m_requiredGlobalKey = "";
        public string m_requiredPersistentEvent = "";
        public bool m_spawnAtNight = true;
        public bool m_spawnAtDay = true;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
    }

    private void Update()
    {
        if (Time.time < m_nextUpdate || ZNet.instance == null) return;
        m_nextUpdate = Time.time + m_spawnInterval;
        foreach (SpawnSystemList list in m_spawnLists)
            if (list != null) UpdateSpawnList(list.m_spawners, ZNet.instance.GetTime(), false, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSpawnList(List<SpawnData> spawners, DateTime currentTime, bool eventSpawners, bool forceSpawn)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        foreach (SpawnData critter in spawners)
        {
            if (critter == null || !critter.m_enabled || critter.m_prefab == null) continue;
            if (!m_lastSpawn.TryGetValue(critter, out DateTime last)) m_lastSpawn[critter] = last = currentTime;
            if ((currentTime - last).TotalSeconds < critter.m_spawnInterval && !forceSpawn) continue;
            m_lastSpawn[critter] = currentTime;
            if (!forceSpawn && UnityEngine.Random.Range(0f, 100f) > critter.m_spawnChance) continue;
            float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            float radius = UnityEngine.Random.Range(critter.m_spawnRadiusMin, critter.m_spawnRadiusMax);
            Vector3 point = player.transform.position + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
            if (IsSpawnPointGood(critter, ref point)) Spawn(critter, point, eventSpawners);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool IsSpawnPointGood(SpawnData spawn, ref Vector3 spawnPoint)
    {
        spawnPoint.y = ZoneSystem.TerrainHeight(spawnPoint.x, spawnPoint.z);
        if ((Heightmap.FindBiome(spawnPoint) & spawn.m_biome) == 0) return false;
        float altitude = spawnPoint.y - ZoneSystem.WaterLevel;
        if (altitude < spawn.m_minAltitude || altitude > spawn.m_maxAltitude) return false;
        if (!string.IsNullOrEmpty(spawn.m_requiredGlobalKey) && (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(spawn.m_requiredGlobalKey))) return false;
        bool night = EnvMan.instance != null && EnvMan.instance.IsNight();
        return night ? spawn.m_spawnAtNight : spawn.m_spawnAtDay;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        // Only instantiates the prefab with a random yaw and never reads eventSpawner; the game's
        // spawn also picks a creature level and uses eventSpawner to set up event creatures.
        GameObject spawned = Instantiate(critter.m_prefab, spawnPoint, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        Debug.Log("SpawnSystem: spawned " + critter.m_prefab.name + " at " + spawnPoint);
    }
}

public partial class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

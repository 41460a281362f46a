// Stand-in for the game's ZoneSystem, WorldGenerator, Heightmap.Biome and GlobalKeys: the world's
// terrain, made from its seed (rolling hills over the water level, a lava field far to the south),
// the zones loaded around ZNet's reference position, the location icons (the start temple at the
// middle of the world) and the world's global keys.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum GlobalKeys
{
    defeated_eikthyr,
    defeated_gdking,
    defeated_bonemass,
    defeated_dragon,
    defeated_goblinking,
    NoBuildCost,
    NoCraftCost,
}

public class Heightmap
{
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        BlackForest = 2,
        Swamp = 4,
        Mountain = 8,
        Plains = 16,
        Mistlands = 32,
        AshLands = 64,
        Ocean = 128,
    }
}

public class WorldGenerator
{
    /// <summary>South of this line the ground is lava.</summary>
    internal const float LavaLine = -8000f;

    public static WorldGenerator instance;

    private readonly float m_offsetX;
    private readonly float m_offsetZ;

    private WorldGenerator(World world)
    {
        var random = new System.Random(Utils.StableHash(world.m_seedName ?? world.m_name));
        m_offsetX = random.Next(-10000, 10000);
        m_offsetZ = random.Next(-10000, 10000);
    }

    internal static void Initialize(World world)
    {
        instance = world != null ? new WorldGenerator(world) : null;
    }

    public float GetHeight(float wx, float wz) =>
        ZoneSystem.WaterLevel + 12f + 10f * Mathf.Sin((wx + m_offsetX) / 150f) * Mathf.Cos((wz + m_offsetZ) / 170f);
}

public class ZoneSystem : MonoBehaviour
{
    internal const float WaterLevel = 30f;

    public static ZoneSystem instance;

    public float m_waterLevel = WaterLevel;

    private HashSet<string> m_globalKeys = new HashSet<string>();
    private readonly Dictionary<string, Vector3> m_locationIcons = new Dictionary<string, Vector3>();

    private void Awake()
    {
        instance = this;
        World world = ZNet.GetWorldIfIsHost();
        if (world != null) m_globalKeys = world.m_globalKeys;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsLavaPreHeightmap(Vector3 p, float lavaValue) => p.z < WorldGenerator.LavaLine && p.y > WaterLevel;

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = 0f;
        if (WorldGenerator.instance == null || ZNetScene.instance == null || !ZNetScene.instance.IsAreaReady(p)) return false;
        height = WorldGenerator.instance.GetHeight(p.x, p.z);
        return true;
    }

    /// <summary>The highest solid surface; nothing is built on the stand-in's ground, so it is the ground.</summary>
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000) => GetGroundHeight(p, out height);

    public bool IsLava(Vector3 p, bool defaultIfNoHeightmap = false) =>
        GetGroundHeight(p, out float height) ? IsLavaPreHeightmap(new Vector3(p.x, height, p.z), 0.6f) : defaultIfNoHeightmap;

    public bool GetLocationIcon(string name, out Vector3 pos)
    {
        if (m_locationIcons.Count == 0 && WorldGenerator.instance != null)
        {
            m_locationIcons["StartTemple"] = new Vector3(0f, WorldGenerator.instance.GetHeight(0f, 0f), 0f);
        }
        return m_locationIcons.TryGetValue(name, out pos);
    }

    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());

    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());
}

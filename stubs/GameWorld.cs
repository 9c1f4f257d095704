// Stand-in for the game's world: ZoneSystem, GlobalKeys, Heightmap and a WorldGenerator with a simple
// fixed layout of its own: rings of biomes around the world's centre, forest patches, small lakes, and
// ocean past the world's edge.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum GlobalKeys
{
    PlayerEvents
}

public sealed class Heightmap
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        Ocean = 256,
        Mistlands = 512
    }

    public enum BiomeArea
    {
        Edge = 1,
        Median = 2
    }
}

public sealed class WorldGenerator
{
    public const float WaterLevel = 30f;
    private const float WorldRadius = 10000f;

    /// <summary>
    /// Outer edge of each land ring, from the centre out.
    /// </summary>
    private static readonly (float Edge, Heightmap.Biome Biome)[] Rings =
    {
        (2000f, Heightmap.Biome.Meadows), (3500f, Heightmap.Biome.BlackForest), (5000f, Heightmap.Biome.Swamp),
        (6500f, Heightmap.Biome.Mountain), (8000f, Heightmap.Biome.Plains), (WorldRadius, Heightmap.Biome.Mistlands)
    };

    public static WorldGenerator instance;

    public WorldGenerator()
    {
        instance = this;
    }

    public Heightmap.Biome GetBiome(Vector3 point)
    {
        float distance = Mathf.Sqrt(point.x * point.x + point.z * point.z);
        foreach ((float edge, Heightmap.Biome biome) in Rings)
        {
            if (distance <= edge)
            {
                return biome;
            }
        }
        return Heightmap.Biome.Ocean;
    }

    /// <summary>
    /// Gentle land 0 to 6 m above the water (its hollows reach down to the water's level), the
    /// mountains 40 m higher, and the sea bed 20 m under the water past the world's edge.
    /// </summary>
    public float GetHeight(float wx, float wy)
    {
        Heightmap.Biome biome = GetBiome(new Vector3(wx, 0f, wy));
        if (biome == Heightmap.Biome.Ocean)
        {
            return WaterLevel - 20f;
        }
        float land = WaterLevel + 3f + 3f * Mathf.Sin(wx / 151f) * Mathf.Cos(wy / 137f);
        return biome == Heightmap.Biome.Mountain ? land + 40f : land;
    }

    public static bool InForest(Vector3 point)
    {
        return Mathf.Sin(point.x / 53f) * Mathf.Cos(point.z / 47f) > 0.4f;
    }
}

public sealed class ZoneSystem
{
    private const float ZoneSize = 64f;
    public static ZoneSystem instance;
    public float m_waterLevel = WorldGenerator.WaterLevel;
    private readonly Dictionary<string, Vector3> locationIcons = new();
    private readonly HashSet<string> globalKeys = new();
    private readonly Heightmap heightmap = new();

    /// <summary>
    /// The start temple stands at the given point.
    /// </summary>
    public ZoneSystem(Vector3 startTemple)
    {
        locationIcons["StartTemple"] = startTemple;
        instance = this;
    }

    /// <summary>
    /// The host calls it once the world is set up; the stand-in has nothing of its own to start.
    /// </summary>
    public void Start()
    {
    }

    public bool GetLocationIcon(string name, out Vector3 pos)
    {
        return locationIcons.TryGetValue(name, out pos);
    }

    public bool GetGlobalKey(GlobalKeys key) => globalKeys.Contains(key.ToString().ToLowerInvariant());

    public void SetGlobalKey(GlobalKeys key) => globalKeys.Add(key.ToString().ToLowerInvariant());

    /// <summary>
    /// Puts the point on the generated ground.
    /// </summary>
    public void GetGroundData(ref Vector3 p, out Vector3 normal, out Heightmap.Biome biome,
        out Heightmap.BiomeArea biomeArea, out Heightmap hmap)
    {
        p.y = WorldGenerator.instance.GetHeight(p.x, p.z);
        normal = Vector3.up;
        biome = WorldGenerator.instance.GetBiome(p);
        biomeArea = Heightmap.BiomeArea.Median;
        hmap = heightmap;
    }

    public static Vector2i GetZone(Vector3 point)
    {
        return new Vector2i((int)MathF.Floor((point.x + ZoneSize / 2f) / ZoneSize),
            (int)MathF.Floor((point.z + ZoneSize / 2f) / ZoneSize));
    }
}

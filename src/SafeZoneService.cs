/*
 * Builds and shares PvP safe zones. The server makes a fixed set seeded by the world UID: up to
 * five Meadows base zones of radius 50, placed 500 to 1500 units from the start temple, plus zones
 * of radius 30 scattered over a 500-unit grid. Clients ask for this list by RPC and keep a copy.
 * Update drives everything: it registers RPCs, marks zones within 50 units of the local player as
 * discovered, and on the server generates the zones and places a ward at each one. Discovered
 * zones are stored per world in the player's custom data as hex position keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace QuateLor.WardenGameMode
{
    internal static class SafeZoneService
    {
        private readonly struct SafeZonePoint
        {
            internal SafeZonePoint(Vector3 position, float radius)
            {
                Position = position;
                Radius = radius;
            }

            internal Vector3 Position { get; }
            internal float Radius { get; }
        }

        private const float DiscoveryRadius = 50f;
        private const string DiscoveryKeyPrefix = "QuateLor.WardenGameMode.Discovered.";
        /// <summary>
        /// Position keys of zones the local player has found, loaded for one player and world at a
        /// time by EnsureDiscoveryLoaded.
        /// </summary>
        private static readonly HashSet<long> DiscoveredZones = new();
        private static Player discoveryPlayer;
        private static long discoveryWorld;

        private const string RequestRpc = "QuateLor_WardenGameMode_RequestZones";
        private const string SyncRpc = "QuateLor_WardenGameMode_SyncZones";
        private const float RetryDelay = 2f;
        private const float GridSize = 500f;
        private const float WorldRadius = 10000f;
        private const float BaseRadius = 50f;
        private const float RegularRadius = 30f;
        private const Heightmap.Biome AllowedBiomes = Heightmap.Biome.Meadows
            | Heightmap.Biome.Swamp
            | Heightmap.Biome.Mountain
            | Heightmap.Biome.BlackForest
            | Heightmap.Biome.Plains;

        /// <summary>
        /// The server generates into ServerZones and clients fill ClientZones from the sync RPC;
        /// GetCurrentZones picks between them based on IsServer.
        /// </summary>
        private static readonly List<SafeZonePoint> ServerZones = new();
        private static readonly List<SafeZonePoint> ClientZones = new();
        private static ZRoutedRpc registeredRpc;
        /// <summary>
        /// The world UID the current ServerZones were built for; 0 after Reset forces a rebuild.
        /// </summary>
        private static long generatedWorld;
        private static float nextRequest;
        private static bool wardsCreated;

        private static void RequestZonesIfNeeded()
        {
            // Clients retry every RetryDelay seconds until a non-empty list arrives, so an empty
            // sync keeps the requests going.
            if (ClientZones.Count > 0 || Time.unscaledTime < nextRequest || ZNet.instance?.GetServerPeer() == null)
            {
                return;
            }

            nextRequest = Time.unscaledTime + RetryDelay;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.instance.GetServerPeer().m_uid, RequestRpc);
        }

        private static void RPC_RequestZones(long sender)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            EnsureGenerated();
            SendZonesToPeer(sender);
        }

        private static void RPC_SyncZones(long sender, ZPackage package)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer())
            {
                return;
            }

            ZNetPeer serverPeer = ZNet.instance.GetServerPeer();
            // Only syncs sent by the current server peer are accepted.
            if (serverPeer == null || sender != serverPeer.m_uid)
            {
                return;
            }

            int count = package.ReadInt();
            // Each zone takes 16 bytes (three position floats and a radius float), so a count
            // larger than the remaining bytes allow is rejected before the current list is
            // touched.
            if (count < 0 || count > (package.Size() - package.GetPos()) / 16)
            {
                return;
            }

            // The incoming list replaces the old one; it is not merged.
            ClientZones.Clear();
            for (int index = 0; index < count; index++)
            {
                ClientZones.Add(new(package.ReadVector3(), package.ReadSingle()));
            }

            WardenGameModePlugin.Log.LogInfo($"Received {count} PvP safe zones from peer {sender}.");
        }

        private static void BroadcastZones()
        {
            if (ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, SyncRpc, CreatePackage());
            }
        }

        private static void SendZonesToPeer(long peer)
        {
            if (ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(peer, SyncRpc, CreatePackage());
            }
        }

        /// <summary>
        /// Layout is the count, then a position and a radius per zone; RPC_SyncZones reads them
        /// back in the same order.
        /// </summary>
        private static ZPackage CreatePackage()
        {
            ZPackage package = new();
            package.Write(ServerZones.Count);
            foreach (SafeZonePoint zone in ServerZones)
            {
                package.Write(zone.Position);
                package.Write(zone.Radius);
            }

            return package;
        }

        internal static List<Vector3> GetDiscoveredPositions()
        {
            EnsureDiscoveryLoaded();
            List<Vector3> revealed = new();
            foreach (SafeZonePoint zone in GetCurrentZones())
            {
                // Discovered keys are matched against the zones present now, so the result stays
                // empty until zones exist (on a client, until the sync arrives).
                if (DiscoveredZones.Contains(GetPositionKey(zone.Position)))
                {
                    revealed.Add(zone.Position);
                }
            }

            return revealed;
        }

        internal static int RevealAllPositions()
        {
            EnsureDiscoveryLoaded();
            // Without a local player there is nowhere to save, so nothing changes and 0 is
            // returned.
            if (discoveryPlayer == null)
            {
                return 0;
            }

            int revealed = 0;
            foreach (SafeZonePoint zone in GetCurrentZones())
            {
                if (DiscoveredZones.Add(GetPositionKey(zone.Position)))
                {
                    revealed++;
                }
            }

            if (revealed > 0)
            {
                SaveDiscovery();
            }

            return revealed;
        }

        internal static int HideAllPositions()
        {
            EnsureDiscoveryLoaded();
            if (discoveryPlayer == null)
            {
                return 0;
            }

            // Returns how many keys were cleared; 0 means nothing was saved.
            int hidden = DiscoveredZones.Count;
            if (hidden == 0)
            {
                return 0;
            }

            DiscoveredZones.Clear();
            SaveDiscovery();
            return hidden;
        }

        private static void UpdateDiscovery()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            EnsureDiscoveryLoaded();
            bool changed = false;
            // Compared against squared distances so no square root is needed; the threshold is
            // 2500.
            float radiusSquared = DiscoveryRadius * DiscoveryRadius;
            foreach (SafeZonePoint zone in GetCurrentZones())
            {
                Vector3 delta = zone.Position - player.transform.position;
                // Height is ignored, so only horizontal distance counts.
                delta.y = 0f;
                if (delta.sqrMagnitude > radiusSquared)
                {
                    continue;
                }

                // Add returns false for keys already known, so the player data is written only
                // when a new zone is found.
                changed |= DiscoveredZones.Add(GetPositionKey(zone.Position));
            }

            if (changed)
            {
                SaveDiscovery();
            }
        }

        private static void EnsureDiscoveryLoaded()
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null)
            {
                return;
            }

            long world = ZNet.instance.GetWorldUID();
            // Reloads only when the local player object or the world changes; otherwise the set
            // stays as it is between frames.
            if (discoveryPlayer == player && discoveryWorld == world)
            {
                return;
            }

            discoveryPlayer = player;
            discoveryWorld = world;
            DiscoveredZones.Clear();

            if (player.m_customData.TryGetValue(GetDiscoveryKey(world), out string serialized))
            {
                LoadDiscovery(serialized);
            }
        }

        private static void LoadDiscovery(string serialized)
        {
            foreach (string value in serialized.Split(','))
            {
                // Entries that fail hex parsing, such as the single empty piece from an empty
                // string, are skipped.
                if (long.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long key))
                {
                    DiscoveredZones.Add(key);
                }
            }
        }

        private static void SaveDiscovery()
        {
            List<string> values = new();
            foreach (long key in DiscoveredZones)
            {
                // Each key is written as 16 hex digits, which LoadDiscovery parses back; negative
                // keys round-trip through their two's-complement form.
                values.Add(key.ToString("X16", CultureInfo.InvariantCulture));
            }

            // Writes to the player and world captured by the last EnsureDiscoveryLoaded call.
            discoveryPlayer.m_customData[GetDiscoveryKey(discoveryWorld)] = string.Join(",", values.ToArray());
            WardenGameModePlugin.Log.LogDebug($"Discovered Warden safe zones: {DiscoveredZones.Count}.");
        }

        private static List<SafeZonePoint> GetCurrentZones()
        {
            return ZNet.instance != null && ZNet.instance.IsServer() ? ServerZones : ClientZones;
        }

        private static long GetPositionKey(Vector3 position)
        {
            // Keys use X and Z at 0.1-unit precision, with X in the high 32 bits and Z in the low
            // 32 bits. For example, X=12.34 and Z=-5.0 give 123 and -50. Cast through uint, -50
            // becomes 0xFFFFFFCE, so the key is (123<<32)|0xFFFFFFCE. The uint cast keeps Z's sign
            // bits out of the high half.
            int x = Mathf.RoundToInt(position.x * 10f);
            int z = Mathf.RoundToInt(position.z * 10f);
            return ((long)x << 32) | unchecked((uint)z);
        }

        private static string GetDiscoveryKey(long world)
        {
            return DiscoveryKeyPrefix + world.ToString("X16", CultureInfo.InvariantCulture);
        }

        private static void ResetDiscovery()
        {
            discoveryPlayer = null;
            discoveryWorld = 0;
            DiscoveredZones.Clear();
        }

        internal static void Update()
        {
            // RPC registration and discovery run before the ZNet check, so discovery can still use
            // whatever zones are already held.
            RegisterRpcs();
            UpdateDiscovery();
            if (ZNet.instance == null)
            {
                return;
            }

            if (ZNet.instance.IsServer())
            {
                EnsureGenerated();
                EnsureWards();
                return;
            }

            RequestZonesIfNeeded();
        }

        internal static bool Contains(Vector3 point)
        {
            // Returns on the first zone whose horizontal circle holds the point; the check is
            // inclusive at the edge.
            foreach (SafeZonePoint zone in GetCurrentZones())
            {
                Vector3 delta = zone.Position - point;
                delta.y = 0f;
                if (delta.sqrMagnitude <= zone.Radius * zone.Radius)
                {
                    return true;
                }
            }

            return false;
        }

        internal static List<Vector3> GetBasePositions()
        {
            List<Vector3> bases = new();
            foreach (SafeZonePoint zone in GetCurrentZones())
            {
                // Base zones are recognized only by their radius of 50; grid zones use 30.
                if (Mathf.Approximately(zone.Radius, BaseRadius))
                {
                    bases.Add(zone.Position);
                }
            }

            return bases;
        }

        internal static ZDO GetPrimaryWardZdo()
        {
            // Only the server passes CanGenerate, so on a client this returns null.
            if (!EnsureGenerated() || ServerZones.Count == 0)
            {
                return null;
            }

            EnsureWards();
            // Base zones are generated first, so index 0 is a base zone whenever any was placed.
            return WardenManager.GetWard(ServerZones[0].Position);
        }

        internal static void Reset()
        {
            registeredRpc = null;
            generatedWorld = 0;
            ServerZones.Clear();
            ClientZones.Clear();
            nextRequest = 0f;
            wardsCreated = false;
            ResetDiscovery();
        }

        private static void RegisterRpcs()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || registeredRpc == rpc)
            {
                return;
            }

            rpc.Register(RequestRpc, RPC_RequestZones);
            rpc.Register<ZPackage>(SyncRpc, RPC_SyncZones);
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                // Only the server pushes the list to each newly connected peer.
                rpc.m_onNewPeer += SendZonesToPeer;
            }

            registeredRpc = rpc;
            // The client list is cleared so the new session requests a fresh copy.
            ClientZones.Clear();
        }
        private static bool EnsureGenerated()
        {
            if (!CanGenerate(out Vector3 start))
            {
                return false;
            }

            long world = ZNet.instance.GetWorldUID();
            // Rebuilds only when the world changes or the last build produced nothing; an empty
            // result is retried on every call.
            if (generatedWorld == world && ServerZones.Count > 0)
            {
                return true;
            }

            Generate(world, start);
            BroadcastZones();
            return true;
        }

        private static bool CanGenerate(out Vector3 start)
        {
            start = Vector3.zero;
            // The StartTemple location icon anchors the whole layout, so without it no zones are
            // made.
            return ZNet.instance != null && ZNet.instance.IsServer()
                && ZoneSystem.instance != null && WorldGenerator.instance != null
                && ZoneSystem.instance.GetLocationIcon("StartTemple", out start);
        }

        private static void Generate(long world, Vector3 start)
        {
            ServerZones.Clear();
            // The seed folds the 64-bit world UID into 32 bits, so the same world always replays
            // the same random draws.
            System.Random random = new((int)(world ^ (world >> 32)));
            GenerateBaseZones(random, start);
            GenerateGridZones(random, start);
            generatedWorld = world;
            // New zones need their wards placed again by EnsureWards.
            wardsCreated = false;
            WardenGameModePlugin.Log.LogInfo($"Generated {ServerZones.Count} PvP safe zones.");
        }

        private static void GenerateBaseZones(System.Random random, Vector3 start)
        {
            GenerateBaseZones(random, start, true);
            // The first pass requires open ground; if it leaves fewer than five bases, a second
            // pass without the clearing test adds the rest.
            if (CountZones(BaseRadius) < InitialSpawnSelector.SpawnCount)
            {
                WardenGameModePlugin.Log.LogDebug("Fewer than five spawn Wardens fit in clearings; using regular Meadows.");
                GenerateBaseZones(random, start, false);
            }
        }

        private static void GenerateBaseZones(System.Random random, Vector3 start, bool requireClearing)
        {
            for (int attempt = 0; attempt < 20000 && CountZones(BaseRadius) < InitialSpawnSelector.SpawnCount; attempt++)
            {
                double angle = random.NextDouble() * Math.PI * 2;
                // Taking the square root spreads samples evenly over the ring's area; the distance
                // from the start runs from 500 to 1500.
                float distance = Mathf.Sqrt((float)random.NextDouble()) * 1000f + GridSize;
                TryAddBaseZone(start + new Vector3(Mathf.Cos((float)angle) * distance, 0f,
                    Mathf.Sin((float)angle) * distance), requireClearing);
            }
        }

        private static void TryAddBaseZone(Vector3 point, bool requireClearing)
        {
            if (WorldGenerator.instance.GetBiome(point) != Heightmap.Biome.Meadows
                || !IsAboveWater(point) || !IsFlatEnough(point)
                || requireClearing && !IsClearing(point) || HasZoneNear(point, 400f))
            {
                return;
            }

            point.y = WorldGenerator.instance.GetHeight(point.x, point.z);
            ServerZones.Add(new(point, BaseRadius));
        }

        private static bool IsAboveWater(Vector3 point)
        {
            return WorldGenerator.instance.GetHeight(point.x, point.z) > ZoneSystem.instance.m_waterLevel + 1f;
        }

        private static bool IsFlatEnough(Vector3 point)
        {
            float minimum = WorldGenerator.instance.GetHeight(point.x, point.z), maximum = minimum;
            foreach (Vector3 offset in GetFlatnessOffsets())
            {
                float height = WorldGenerator.instance.GetHeight(point.x + offset.x, point.z + offset.z);
                minimum = Mathf.Min(minimum, height);
                maximum = Mathf.Max(maximum, height);
            }

            // The centre and four points 4 units away may differ in height by at most 2 units.
            return maximum - minimum <= 2f;
        }

        private static Vector3[] GetFlatnessOffsets()
        {
            return new[]
            {
                new Vector3(4f, 0f, 0f), new Vector3(-4f, 0f, 0f),
                new Vector3(0f, 0f, 4f), new Vector3(0f, 0f, -4f)
            };
        }

        private static bool IsClearing(Vector3 point)
        {
            foreach (Vector3 offset in GetClearingOffsets())
            {
                Vector3 sample = point + offset;
                // The centre and the four points 12 units away must all be Meadows and outside
                // forest.
                if (WorldGenerator.instance.GetBiome(sample) != Heightmap.Biome.Meadows
                    || WorldGenerator.InForest(sample))
                {
                    return false;
                }
            }

            return true;
        }

        private static Vector3[] GetClearingOffsets()
        {
            return new[]
            {
                Vector3.zero, new Vector3(12f, 0f, 0f), new Vector3(-12f, 0f, 0f),
                new Vector3(0f, 0f, 12f), new Vector3(0f, 0f, -12f)
            };
        }

        private static int CountZones(float radius)
        {
            int count = 0;
            foreach (SafeZonePoint zone in ServerZones)
            {
                if (Mathf.Approximately(zone.Radius, radius))
                {
                    count++;
                }
            }

            return count;
        }

        private static void GenerateGridZones(System.Random random, Vector3 start)
        {
            // Cell centres start at -9750 and step by 500 up to 9750, giving 40 per axis and 1600
            // cells in total.
            float minimum = -WorldRadius + 250f;
            for (float x = minimum; x < WorldRadius; x += GridSize)
            {
                for (float z = minimum; z < WorldRadius; z += GridSize)
                {
                    TryAddGridZone(random, start, x, z);
                }
            }
        }

        private static void TryAddGridZone(System.Random random, Vector3 start, float x, float z)
        {
            for (int attempt = 0; attempt < 20; attempt++)
            {
                // Each attempt picks a point within 150 units of the cell centre on both axes.
                Vector3 point = new(x - 150f + (float)random.NextDouble() * 300f, 0f,
                    z - 150f + (float)random.NextDouble() * 300f);
                // Points within 200 units of the start are skipped, spacing is 60 units (0.12 of
                // 500), and after 20 failed attempts the cell stays empty.
                if (DistanceSquared(point, start) >= 200f * 200f
                    && TryAddZone(point, RegularRadius, AllowedBiomes, GridSize * 0.12f))
                {
                    return;
                }
            }
        }
        private static bool TryAddZone(Vector3 point, float radius, Heightmap.Biome biomes, float spacing)
        {
            // Points outside the world circle of radius 10000, or in a biome outside the mask, are
            // rejected.
            if (DistanceSquared(point, Vector3.zero) > WorldRadius * WorldRadius
                || (WorldGenerator.instance.GetBiome(point) & biomes) == 0) return false;
            point.y = WorldGenerator.instance.GetHeight(point.x, point.z);
            // Unlike bases, grid zones need no flatness or clearing test, only more than 1 unit of
            // height above water and the spacing check.
            if (point.y <= ZoneSystem.instance.m_waterLevel + 1f || HasZoneNear(point, spacing))
                return false;
            ServerZones.Add(new(point, radius));
            return true;
        }

        private static bool HasZoneNear(Vector3 point, float distance)
        {
            foreach (SafeZonePoint zone in ServerZones)
                if (DistanceSquared(zone.Position, point) < distance * distance) return true;
            return false;
        }
        private static float DistanceSquared(Vector3 first, Vector3 second)
        {
            float x = first.x - second.x, z = first.z - second.z;
            return x * x + z * z;
        }

        private static void EnsureWards()
        {
            if (wardsCreated || ServerZones.Count == 0)
            {
                return;
            }

            // Nothing is placed until WardenManager reports ready; until then each Update retries.
            wardsCreated = WardenManager.EnsureReady();
            if (!wardsCreated)
            {
                return;
            }

            foreach (SafeZonePoint zone in ServerZones)
            {
                WardenManager.EnsureWard(zone.Position);
            }
        }
    }
}

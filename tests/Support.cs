using System;
using System.Collections.Generic;
using QuateLor.WardenGameMode.Example;
using UnityEngine;

namespace QuateLor.WardenGameMode.Tests
{
    /// <summary>
    /// What the tests hand in and read through the game's own surface, and a host that quits after
    /// each test.
    /// </summary>
    public abstract class HostedTest : IDisposable
    {
        internal const string SyncZones = "QuateLor_WardenGameMode_SyncZones";
        internal static readonly Vector3 FarAway = new(20000f, 0f, 0f);

        protected Host Host { get; set; }

        public void Dispose()
        {
            Host?.Quit();
        }

        /// <summary>
        /// A server world after its first frame.
        /// </summary>
        protected void StartServer(long worldUid)
        {
            Host = new Host(worldUid);
            Host.RunFrames(1);
        }

        /// <summary>
        /// The zone list as the server sends it to a peer that asks for it.
        /// </summary>
        internal static List<(Vector3 Position, float Radius)> RequestZones()
        {
            ZRoutedRpc.instance.HandleRoutedRPC(7L, "QuateLor_WardenGameMode_RequestZones");
            return ReadZones(LastSent(7L, SyncZones));
        }

        internal static List<(Vector3 Position, float Radius)> ReadZones(ZPackage package)
        {
            List<(Vector3, float)> zones = new();
            for (int count = package.ReadInt(); zones.Count < count;)
            {
                zones.Add((package.ReadVector3(), package.ReadSingle()));
            }
            return zones;
        }

        /// <summary>
        /// A zone sync package with a base zone (50 m) at each point.
        /// </summary>
        internal static ZPackage ZonePackage(params Vector3[] points)
        {
            ZPackage package = new();
            package.Write(points.Length);
            foreach (Vector3 point in points)
            {
                package.Write(point);
                package.Write(50f);
            }
            return package;
        }

        /// <summary>
        /// The package of the last call sent to the target, read from its start.
        /// </summary>
        internal static ZPackage LastSent(long target, string method)
        {
            var call = ZRoutedRpc.instance.Sent.FindLast(sent => sent.Target == target && sent.Method == method);
            return new ZPackage(((ZPackage)call.Parameters[0]).GetArray());
        }

        internal static int CountSent(long target, string method)
        {
            return ZRoutedRpc.instance.Sent.FindAll(sent => sent.Target == target && sent.Method == method).Count;
        }

        internal static List<ZDO> Wardens()
        {
            List<ZDO> objects = new();
            ZDOMan.instance.FindSectorObjects(new Vector2i(0, 0), 160, 0, objects);
            return objects.FindAll(zdo => zdo.GetBool("QuateLor.WardenGameMode.ManagedWard", false));
        }

        internal static Player LocalPlayer(long id, Vector3 position, string name = "")
        {
            Player player = new GameObject(name, typeof(Player)).GetComponent<Player>();
            player.SetPlayerID(id, name);
            player.transform.position = position;
            return Player.m_localPlayer = player;
        }

        /// <summary>
        /// The object of a ZDO, as the scene builds it, left inactive so that its fields can be set
        /// before it wakes.
        /// </summary>
        internal static GameObject Instantiate(ZDO zdo, params Type[] components)
        {
            GameObject instance = new("piece");
            instance.SetActive(false);
            instance.AddComponent<ZNetView>().Zdo = zdo;
            Array.ForEach(components, type => instance.AddComponent(type));
            instance.transform.position = zdo.GetPosition();
            return instance;
        }

        internal static float Horizontal(Vector3 vector)
        {
            return new Vector3(vector.x, 0f, vector.z).magnitude;
        }
    }
}

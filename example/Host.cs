using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using QuateLor.Socialize;
using UnityEngine;

namespace QuateLor.WardenGameMode.Example
{
    /// <summary>
    /// Does the loader's and the game's part for the plug-ins: puts each class marked BepInPlugin on a
    /// GameObject (Awake), sets a world up in the stand-ins, drives the frames (Update) and destroys
    /// the plug-ins on quit (OnDestroy).
    /// </summary>
    public sealed class Host
    {
        public const long ServerUid = 1L;
        public const float FrameTime = 0.1f;
        private readonly List<GameObject> plugins = new();

        /// <summary>
        /// A server world; with a client uid, a client of the server peer ServerUid.
        /// </summary>
        public Host(long worldUid, long clientUid = 0L)
        {
            Time.time = Time.unscaledTime = 0f;
            Player.m_localPlayer = null;
            LoadPlugins();
            new ZNet(clientUid == 0L ? ServerUid : clientUid, worldUid, clientUid == 0L ? null : new ZNetPeer(ServerUid));
            new ZRoutedRpc();
            new WorldGenerator();
            new ZDOMan();
            new ZNetScene(new GameObject("guard_stone", typeof(ZNetView), typeof(PrivateArea), typeof(WearNTear), typeof(Piece)));
            new GameObject("_GameMain", typeof(Minimap));
            new Chat();
            new ZoneSystem(new Vector3(0f, WorldGenerator.instance.GetHeight(0f, 0f), 0f)).Start();
        }

        public void LoadPlugins()
        {
            foreach (Assembly assembly in new[] { typeof(WardenGameModePlugin).Assembly, typeof(SocializePlugin).Assembly })
            {
                foreach (Type type in assembly.GetTypes())
                {
                    if (type.GetCustomAttribute<BepInPlugin>() is BepInPlugin plugin)
                    {
                        plugins.Add(new GameObject(plugin.GUID, type));
                    }
                }
            }
        }

        /// <summary>
        /// Each frame the engine calls the plug-ins' Update and the map updates its pins.
        /// </summary>
        public void RunFrames(int count)
        {
            for (int frame = 0; frame < count; frame++)
            {
                Time.time += FrameTime;
                Time.unscaledTime += FrameTime;
                plugins.ForEach(plugin => plugin.SendMessage("Update"));
                Minimap.instance.UpdatePins();
            }
        }

        /// <summary>
        /// The game's part for a character entering the world: it asks FindSpawnPoint each frame until
        /// it answers, then places the local player at the point.
        /// </summary>
        public Player Spawn(PlayerProfile profile, string name, bool respawnAfterDeath = false)
        {
            Game game = new(profile, respawnAfterDeath);
            Vector3 point;
            for (int frame = 0; !game.FindSpawnPoint(out point, out _, FrameTime); frame++)
            {
                if (frame == 600)
                {
                    throw new InvalidOperationException("No spawn point after 600 frames.");
                }
                RunFrames(1);
            }

            Player player = new GameObject(name, typeof(Player)).GetComponent<Player>();
            player.SetPlayerID(profile.GetPlayerID(), name);
            player.transform.position = point;
            Player.m_localPlayer = player;
            player.OnSpawned();
            profile.m_firstSpawn = false;
            return player;
        }

        /// <summary>
        /// The Safe Zone label under the small map, found by its object's name; null when there is none.
        /// </summary>
        public static TMPro.TextMeshProUGUI SafeZoneLabel()
        {
            Transform root = Minimap.instance.m_smallRoot.transform;
            for (int index = 0; index < root.childCount; index++)
            {
                if (root.GetChild(index).gameObject.name == "WardenSafeZoneLabel")
                {
                    return root.GetChild(index).GetComponent<TMPro.TextMeshProUGUI>();
                }
            }
            return null;
        }

        public void Quit()
        {
            plugins.ForEach(UnityEngine.Object.Destroy);
            plugins.Clear();
        }
    }
}

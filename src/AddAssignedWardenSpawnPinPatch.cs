/*
 * Adds a one-time map pin labelled START at the local player's assigned Warden spawn after they
 * spawn, and records a per-world flag in the player's custom data so later spawns in the same
 * world don't add it again.
 */
using HarmonyLib;
using UnityEngine;

namespace QuateLor.WardenGameMode
{
    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    internal static class AddAssignedWardenSpawnPinPatch
    {
        private const string PinCreatedKeyPrefix = "QuateLor.WardenGameMode.StartPin.";

        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || Minimap.instance == null || ZNet.instance == null || !InitialSpawnSelector.HasActiveSelection(Game.instance.GetPlayerProfile()) || !InitialSpawnSelector.TryGetAssignedSpawnPoint(out Vector3 point))
            {
                return;
            }

            // The world UID is part of the key, so each world gets its own pin once.
            string key = PinCreatedKeyPrefix + ZNet.instance.GetWorldUID();
            if (__instance.m_customData.ContainsKey(key))
            {
                return;
            }

            Minimap.instance.AddPin(point, Minimap.PinType.Icon3, "START", true, false, 0L, new Splatform.PlatformUserID());
            __instance.m_customData[key] = bool.TrueString;
            WardenGameModePlugin.Log.LogDebug($"Added removable Warden start pin at {point}.");
        }
    }
}

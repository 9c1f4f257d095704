/*
 * Intercepts the game's spawn point search and hands it to InitialSpawnSelector when a player has
 * no bed-style spawn and is not returning to a logout point. Harmony injects the private fields
 * m_playerProfile and m_respawnAfterDeath through the triple-underscore parameters.
 */
using HarmonyLib;
using UnityEngine;

namespace QuateLor.WardenGameMode
{
    [HarmonyPatch(typeof(Game), "FindSpawnPoint")]
    internal static class SelectInitialWardenSpawnPatch
    {
        private static bool Prefix(PlayerProfile ___m_playerProfile, bool ___m_respawnAfterDeath, ref Vector3 point, ref bool usedLogoutPoint, ref bool __result)
        {
            // Returning true lets the original FindSpawnPoint run unchanged.
            if (!ShouldUseWardenSpawn(___m_playerProfile, ___m_respawnAfterDeath))
            {
                return true;
            }

            // The selector's return value decides whether the original method still runs
            // afterwards.
            return InitialSpawnSelector.Handle(___m_playerProfile, ref point, ref usedLogoutPoint, ref __result);
        }

        /// <summary>
        /// A custom spawn point always wins; a plain login with a logout point uses it; otherwise
        /// the selector is used for an active selection, a death respawn, a first spawn, or a home
        /// point left at the origin. For example, dying without a custom spawn point gives true.
        /// </summary>
        private static bool ShouldUseWardenSpawn(PlayerProfile profile, bool respawnAfterDeath)
        {
            if (profile == null || profile.HaveCustomSpawnPoint())
            {
                return false;
            }

            if (!respawnAfterDeath && profile.HaveLogoutPoint())
            {
                return false;
            }

            return InitialSpawnSelector.HasActiveSelection(profile) || respawnAfterDeath || profile.m_firstSpawn || profile.GetHomePoint() == Vector3.zero;
        }
    }
}

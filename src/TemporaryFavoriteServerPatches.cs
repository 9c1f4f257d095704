/*
 * Adds a fixed dedicated server entry to the favorites server list. It also keeps Steam ping
 * callbacks from being treated as mismatches when their join data differs from the active search
 * but resolves to the same address and port.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace QuateLor.WardenGameMode
{
    internal static class TemporaryFavoriteServerPatches
    {
        private const string FavoriteListName = "$menu_favorite";
        private const uint ServerAddress = (84U << 24) | (234U << 16) | (21U << 8) | 207U;
        private const ushort ServerPort = 2456;
        /// <summary>
        /// Built once from ServerAddress and ServerPort; the list patch checks for this value with
        /// Contains before adding it.
        /// </summary>
        private static readonly ServerJoinData Server = new(new ServerJoinDataDedicated(ServerAddress, ServerPort));

        [HarmonyPatch(typeof(LocalServerList), "GetFilteredListInternal")]
        private static class FilteredListPatch
        {
            private static void Postfix(LocalServerList __instance, List<ServerJoinData> resultOutput)
            {
                // Only the list whose display name is the favorites token gets the entry, and only
                // if it isn't already there.
                if (__instance.DisplayName == FavoriteListName && !resultOutput.Contains(Server))
                {
                    resultOutput.Add(Server);
                }
            }
        }

        [HarmonyPatch(typeof(SteamworksMatchmaking), "OnServerPingCompleted")]
        private static class PingCompletedPatch
        {
            private static void Prefix(ServerData serverData, ref ServerJoinData ___m_activeDedicatedSearch)
            {
                // No active search, or data that already matches, leaves the original method to
                // handle the callback unchanged.
                if (!___m_activeDedicatedSearch.IsValid || ___m_activeDedicatedSearch == serverData.m_joinData)
                {
                    return;
                }

                if (HasSameResolvedEndpoint(___m_activeDedicatedSearch, serverData.m_joinData))
                {
                    // The prefix replaces the active search with the callback's join data before
                    // the original method runs.
                    ___m_activeDedicatedSearch = serverData.m_joinData;
                    return;
                }

                WardenGameModePlugin.Log.LogWarning($"Steam ping mismatch: active '{___m_activeDedicatedSearch}', " +
                    $"callback '{serverData.m_joinData}'.");
            }

            private static bool HasSameResolvedEndpoint(ServerJoinData active, ServerJoinData callback)
            {
                // Both entries must be dedicated and share a port. The active entry's address
                // comes from the cached lookup and the callback's from its own data; any failed
                // lookup counts as not the same.
                if (active.m_type != ServerJoinDataType.Dedicated
                    || callback.m_type != ServerJoinDataType.Dedicated
                    || active.Dedicated.m_port != callback.Dedicated.m_port
                    || !MultiBackendMatchmaking.GetServerIPCached(active.Dedicated, out NetworkingUtils.IPv6Address? expected)
                    || !expected.HasValue
                    || !callback.Dedicated.TryGetIPAddress(out NetworkingUtils.IPv6Address actual))
                {
                    return false;
                }

                return expected.Value == actual;
            }
        }
    }
}

/*
 * Tests the server lists while the mod runs a server. The favourites list shows this server once
 * however often it is filtered and saves nothing, and the recent list stays empty. A ping reply
 * for a host name whose address was looked up is matched only when both address and port are
 * equal.
 */
using System.Collections.Generic;
using System.Net;
using Xunit;

namespace QuateLor.WardenGameMode.Tests
{
    public sealed class ServerListTests : HostedTest
    {
        [Fact]
        public void TheFavouritesListShowsTheServerOnceAndSavesNothing()
        {
            StartServer(61L);
            LocalServerList favourites = new("$menu_favorite"), recent = new("$menu_recent");
            List<ServerJoinData> shown = new(), recentShown = new();
            favourites.GetFilteredListInternal("", shown);
            favourites.GetFilteredListInternal("", shown);
            recent.GetFilteredListInternal("", recentShown);

            // Two filterings still give one entry, on port 2456.
            Assert.Equal(2456, Assert.Single(shown).Dedicated.m_port);
            Assert.Empty(favourites.SavedEntries);
            Assert.Empty(recentShown);
        }

        [Fact]
        public void APingReplyIsTakenUnderAnotherFormOnlyForTheSameAddressAndPort()
        {
            StartServer(62L);
            // The name is given a known address, so no real lookup happens.
            MultiBackendMatchmaking.ResolvedHosts["warden.test"] = new NetworkingUtils.IPv6Address(IPAddress.Loopback);
            ServerJoinData search = new(new ServerJoinDataDedicated("warden.test", 2456));
            Assert.Null(Ping(search, 0x7F000001U, 2457));
            Assert.Null(Ping(search, 0x7F000002U, 2456));
            Assert.NotNull(Ping(search, 0x7F000001U, 2456));
        }

        private static ServerData Ping(ServerJoinData search, uint address, ushort port)
        {
            // A fresh search gets a single reply; a null FoundServer means the reply was not
            // taken.
            SteamworksMatchmaking matchmaking = new(search);
            matchmaking.OnServerPingCompleted(new ServerData { m_joinData = new(new ServerJoinDataDedicated(address, port)) });
            return matchmaking.FoundServer;
        }
    }
}

/*
 * Checks the zones a server derives from its world uid and what follows from them. The tests cover
 * reproducibility per uid, five radius-50 base zones in Meadows clearings, and placement and
 * spacing rules. They also cover one persistent warden per zone that a reload reuses, and zones
 * sent to every new peer. A client is checked to poll its server until it accepts a well-formed
 * list from it, and only a server sets the player-events key.
 */
using System.Collections.Generic;
using QuateLor.WardenGameMode.Example;
using UnityEngine;
using Xunit;

namespace QuateLor.WardenGameMode.Tests
{
    public sealed class ZoneTests : HostedTest
    {
        /// <summary>
        /// Biome mask that every non-base zone must fall within.
        /// </summary>
        private const Heightmap.Biome Allowed = Heightmap.Biome.Meadows | Heightmap.Biome.Swamp
            | Heightmap.Biome.Mountain | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains;

        [Fact]
        public void TheWorldUidDecidesTheZonesAndFiveBaseZonesLieInMeadowsClearingsAroundTheTemple()
        {
            List<(Vector3 Position, float Radius)> zones = Generate(11L);
            // The same uid must give an equal list and another uid a different one.
            Assert.Equal(zones, Generate(11L));
            Assert.NotEqual(zones, Generate(12L));

            // Base zones are recognised only by their exact radius of 50.
            List<(Vector3 Position, float Radius)> bases = zones.FindAll(zone => zone.Radius == 50f);
            Assert.Equal(5, bases.Count);
            foreach ((Vector3 position, _) in bases)
            {
                Assert.InRange(Horizontal(position), 500f, 1500f);
                Assert.Equal(Heightmap.Biome.Meadows, WorldGenerator.instance.GetBiome(position));
                Assert.False(WorldGenerator.InForest(position));
            }
            for (int index = 0; index < zones.Count; index++)
            {
                Vector3 position = zones[index].Position;
                // Every zone except a base zone must measure at least 200 out and lie in an
                // allowed biome.
                Assert.True(zones[index].Radius == 50f
                    || Horizontal(position) >= 200f && (WorldGenerator.instance.GetBiome(position) & Allowed) != 0);
                // All zones sit more than one unit above the water level, and every pair lies at
                // least 60 apart.
                Assert.True(position.y > ZoneSystem.instance.m_waterLevel + 1f);
                for (int other = index + 1; other < zones.Count; other++)
                {
                    Assert.True(Horizontal(zones[other].Position - position) >= 60f);
                }
            }
        }

        /// <summary>
        /// Quits any running host first, so three calls in one test each start fresh; the null
        /// check covers the first call.
        /// </summary>
        private List<(Vector3, float)> Generate(long worldUid)
        {
            Host?.Quit();
            StartServer(worldUid);
            return RequestZones();
        }

        [Fact]
        public void APersistentWardenStandsAtEachZoneAndALaterLoadFindsItRatherThanPlacingAnother()
        {
            StartServer(13L);
            List<ZDO> wardens = Wardens();
            Assert.Equal(RequestZones().Count, wardens.Count);
            ZDO warden = wardens[0];
            Assert.True(warden.Persistent);
            Assert.Equal("guard_stone".GetStableHashCode(), warden.Prefab);
            // The defaults passed here differ from the expected values, so each assertion proves
            // that a value was actually stored.
            Assert.False(warden.GetBool(ZDOVars.s_enabled, true));
            Assert.Equal(0L, warden.GetLong(ZDOVars.s_creator, -1L));
            Assert.Equal(Vector3.one * 3f, warden.GetVec3(ZDOVars.s_scaleHash, Vector3.zero));

            // Restarting the plugins on the same world and running one frame must leave the warden
            // count unchanged.
            Host.Quit();
            Host.LoadPlugins();
            Host.RunFrames(1);
            Assert.Equal(wardens.Count, Wardens().Count);
        }

        [Fact]
        public void TheServerSendsTheZonesToEachNewPeer()
        {
            StartServer(14L);
            // The new-peer callback is invoked directly for peer 9.
            ZRoutedRpc.instance.m_onNewPeer(9L);
            Assert.Equal(RequestZones(), ReadZones(LastSent(9L, SyncZones)));
        }

        [Fact]
        public void AClientAsksItsServerEveryTwoSecondsAndTakesOnlyAFittingListFromIt()
        {
            Host = new Host(15L, clientUid: 2L);
            Player player = LocalPlayer(1L, new Vector3(100f, 33f, 100f));
            Host.RunFrames(25);
            // Twenty-five frames with no answer yield exactly two requests.
            Assert.Equal(2, CountSent(Host.ServerUid, "QuateLor_WardenGameMode_RequestZones"));

            ZPackage zones = ZonePackage(player.transform.position);
            // A correct list from a sender other than the server is ignored.
            ZRoutedRpc.instance.HandleRoutedRPC(5L, SyncZones, zones);
            ZPackage badCount = new();
            // This package claims two zones but holds only one, so it must be rejected and PvP
            // stays on.
            badCount.Write(2);
            badCount.Write(player.transform.position);
            badCount.Write(50f);
            ZRoutedRpc.instance.HandleRoutedRPC(Host.ServerUid, SyncZones, badCount);
            Host.RunFrames(1);
            Assert.True(player.IsPVPEnabled());

            // Once the server sends a well-formed list, the player standing in a zone loses PvP,
            // and no further requests go out.
            ZRoutedRpc.instance.HandleRoutedRPC(Host.ServerUid, SyncZones, zones);
            Host.RunFrames(25);
            Assert.False(player.IsPVPEnabled());
            Assert.Equal(2, CountSent(Host.ServerUid, "QuateLor_WardenGameMode_RequestZones"));
        }

        [Fact]
        public void ZoneSystemStartSetsThePlayerEventsKeyOnAServerOnly()
        {
            StartServer(16L);
            Assert.True(ZoneSystem.instance.GetGlobalKey(GlobalKeys.PlayerEvents));
            Host.Quit();
            Host = new Host(16L, clientUid: 2L);
            Assert.False(ZoneSystem.instance.GetGlobalKey(GlobalKeys.PlayerEvents));
        }
    }
}

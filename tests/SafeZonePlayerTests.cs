/*
 * Tests the PvP safe zones as a local player sees them. Inside a zone PvP stays off whatever the
 * player sets, a bold Safe Zone label is shown, and one console line is written on entering and
 * one on leaving. A zone passed near becomes a map marker that is kept in the player's custom data
 * for that world. The map's explore-all shows every zone and reset removes them all. The large map
 * shows only the markers inside its visible window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using QuateLor.WardenGameMode.Example;
using TMPro;
using UnityEngine;
using Xunit;

namespace QuateLor.WardenGameMode.Tests
{
    public sealed class SafeZonePlayerTests : HostedTest
    {
        [Fact]
        public void PvpIsOffInsideAZoneWhateverTheToggleSaysAndTheLabelShowsThere()
        {
            StartServer(21L);
            TextWriter console = Console.Out;
            StringWriter log = new();
            // Console output is captured so the zone messages can be counted. It is restored in
            // finally, so a failed assert does not leave the console redirected.
            Console.SetOut(log);
            try
            {
                Player player = LocalPlayer(1L, RequestZones()[0].Position);
                Host.RunFrames(3);
                // The player asks for PvP, but inside the zone it stays off.
                player.SetPVP(true);
                Assert.False(player.IsPVPEnabled());
                TextMeshProUGUI label = Host.SafeZoneLabel();
                Assert.True(label.gameObject.activeSelf);
                Assert.Equal(("Safe Zone", FontStyles.Bold), (label.text, label.fontStyle));

                // Moving away and running frames turns the player's own choice back on and hides
                // the label.
                player.transform.position = FarAway;
                Host.RunFrames(3);
                Assert.True(player.IsPVPEnabled());
                Assert.False(label.gameObject.activeSelf);
            }
            finally
            {
                Console.SetOut(console);
            }
            // Split gives one more piece than there are matches, so 2 means each message appeared
            // exactly once.
            Assert.Equal(2, log.ToString().Split("entered a PvP safe zone").Length);
            Assert.Equal(2, log.ToString().Split("left a PvP safe zone").Length);
        }

        [Fact]
        public void AZoneWalkedPastIsDiscoveredAndKeptWithThePlayerForThatWorld()
        {
            StartServer(22L);
            Player walker = LocalPlayer(1L, RequestZones()[0].Position);
            Host.RunFrames(1);
            // One frame standing at a zone is enough to discover it.
            Assert.Equal(1, Markers(Minimap.instance.m_pinRootSmall));

            Host.Quit();
            StartServer(22L);
            // The first player's custom data is copied to a new player in the same world who
            // stands far away. The marker still shows, so the discovery travels with that data.
            LocalPlayer(1L, FarAway).m_customData = new Dictionary<string, string>(walker.m_customData);
            Host.RunFrames(1);
            Assert.Equal(1, Markers(Minimap.instance.m_pinRootSmall));

            // A player without that data sees no marker.
            LocalPlayer(2L, FarAway);
            Host.RunFrames(1);
            Assert.Equal(0, Markers(Minimap.instance.m_pinRootSmall));
        }

        [Fact]
        public void ExploreAllRevealsEveryZoneResetHidesThemAndTheMapWindowClipsTheMarkers()
        {
            StartServer(23L);
            List<(Vector3 Position, float Radius)> zones = RequestZones();
            LocalPlayer(1L, FarAway);
            Minimap map = Minimap.instance;
            map.ExploreAll();
            map.UpdatePins();
            Assert.Equal(zones.Count, Markers(map.m_pinRootSmall));

            // The large map zoomed in to about 16 m around the first zone.
            Vector3 first = zones[0].Position;
            // The zone's x and z become texture fractions: world units become pixels, are shifted
            // so the world origin sits at the texture centre, and are divided by the texture size.
            float u = (first.x / map.m_pixelSize + map.m_textureSize / 2f) / map.m_textureSize;
            float v = (first.z / map.m_pixelSize + map.m_textureSize / 2f) / map.m_textureSize;
            map.m_mapImageLarge.uvRect = new Rect(u - 0.0005f, v - 0.0005f, 0.001f, 0.001f);
            map.UpdatePins();
            // Only the first zone falls inside the narrow window.
            Assert.Equal(1, Markers(map.m_pinRootLarge));

            map.Reset();
            map.UpdatePins();
            // After reset no marker objects remain at all, not merely hidden ones.
            Assert.Equal(0, map.m_pinRootSmall.childCount + map.m_pinRootLarge.childCount);
        }

        private static int Markers(Transform root)
        {
            // Only active children are counted, since hidden markers can still exist as inactive
            // objects.
            int shown = 0;
            for (int index = 0; index < root.childCount; index++)
            {
                shown += root.GetChild(index).gameObject.activeSelf ? 1 : 0;
            }
            return shown;
        }
    }
}

/*
 * Tests where characters spawn. The server hands out five wardens in turn and gives a returning
 * player the same one again. A new character is placed 3 to 5 m from its warden and turned to face
 * it. A client gets no spawn point until five base zones are known and the server has assigned
 * one. A bed is kept, a logout point is kept only on a normal login, and a START pin is added once
 * at the assigned spawn.
 */
using System.Collections.Generic;
using QuateLor.WardenGameMode.Example;
using UnityEngine;
using Xunit;

namespace QuateLor.WardenGameMode.Tests
{
    public sealed class SpawnTests : HostedTest
    {
        private const string RequestSpawn = "QuateLor_Warden_RequestSpawnAssignment";
        private const string ReceiveSpawn = "QuateLor_Warden_ReceiveSpawnAssignment";

        [Fact]
        public void TheServerHandsOutTheFiveWardensInTurnAndAPlayerTheSameOneAgain()
        {
            StartServer(31L);
            List<int> given = new();
            foreach (long player in new[] { 501L, 502L, 503L, 504L, 505L, 506L, 503L })
            {
                ZPackage request = new();
                request.Write(player);
                // The second long comes back as the first field of the reply, which is checked
                // below.
                request.Write(player ^ 31L);
                ZRoutedRpc.instance.HandleRoutedRPC(7L, RequestSpawn, request);
                ZPackage reply = LastSent(7L, ReceiveSpawn);
                Assert.Equal(player ^ 31L, reply.ReadLong());
                given.Add(reply.ReadInt());
            }
            // Players 501 to 505 get 0 to 4, 506 wraps back to 0, and 503 asking again gets its
            // earlier 2.
            Assert.Equal(new[] { 0, 1, 2, 3, 4, 0, 2 }, given);
        }

        [Fact]
        public void ANewCharacterSpawnsBesideItsWardenAndEndsUpFacingIt()
        {
            StartServer(32L);
            Vector3 warden = RequestZones()[0].Position;
            Player player = Host.Spawn(new PlayerProfile(601L), "Ada");
            Host.RunFrames(1);
            Vector3 toWarden = warden - player.transform.position;
            // Only the distance across the ground counts.
            toWarden.y = 0f;
            Assert.InRange(toWarden.magnitude, 3f, 5f);
            Vector3 facing = player.transform.rotation * Vector3.forward;
            // The dot product of the forward axis with the unit direction to the warden must
            // exceed 0.999, which is within about 2.6 degrees.
            Assert.True((facing.x * toWarden.x + facing.z * toWarden.z) / toWarden.magnitude > 0.999f);
        }

        [Fact]
        public void AClientWaitsForFiveBaseZonesAndItsServersAnswer()
        {
            Host = new Host(33L, clientUid: 2L);
            Host.RunFrames(1);
            Game game = new(new PlayerProfile(602L), false);
            Vector3[] bases = new Vector3[5];
            for (int index = 0; index < bases.Length; index++)
            {
                float angle = index * 1.2f;
                // Five bases 900 m from the origin, 1.2 radians (about 69 degrees) apart, each at
                // terrain height.
                bases[index] = new Vector3(Mathf.Cos(angle) * 900f, 0f, Mathf.Sin(angle) * 900f);
                bases[index].y = WorldGenerator.instance.GetHeight(bases[index].x, bases[index].z);
            }
            // Only bases 0 to 3 are sent, so there is no spawn point and nothing is asked of the
            // server yet.
            ZRoutedRpc.instance.HandleRoutedRPC(Host.ServerUid, SyncZones, ZonePackage(bases[..4]));
            Assert.False(game.FindSpawnPoint(out _, out _, Host.FrameTime));
            Assert.Equal(0, CountSent(Host.ServerUid, RequestSpawn));

            ZRoutedRpc.instance.HandleRoutedRPC(Host.ServerUid, SyncZones, ZonePackage(bases));
            // With all five known there is still no point, but the client now sends its request,
            // with the player id 602 first.
            Assert.False(game.FindSpawnPoint(out _, out _, Host.FrameTime));
            ZPackage request = LastSent(Host.ServerUid, RequestSpawn);
            Assert.Equal(602L, request.ReadLong());
            ZPackage answer = new();
            // The answer echoes the request's second value and assigns base 3.
            answer.Write(request.ReadLong());
            answer.Write(3);
            ZRoutedRpc.instance.HandleRoutedRPC(Host.ServerUid, ReceiveSpawn, answer);

            Assert.True(game.FindSpawnPoint(out Vector3 point, out _, Host.FrameTime));
            // The point lies 3 to 5 m across the ground from base 3.
            Assert.InRange(Horizontal(point - bases[3]), 3f, 5f);
        }

        [Fact]
        public void ABedOrALogoutPointOnANormalLoginLeavesTheSpawnToTheGame()
        {
            StartServer(34L);
            Vector3 bed = new(10f, 33f, 10f), logout = new(20f, 33f, 20f);
            // The bed is used even on a respawn after death.
            Assert.Equal(bed, Spawn(new PlayerProfile(701L) { CustomSpawnPoint = bed, LogoutPoint = logout }, true));
            Assert.Equal(logout, Spawn(new PlayerProfile(702L) { LogoutPoint = logout, m_firstSpawn = false }, false));
            // With a logout point but after a death, the character is placed within 5 m of a zone
            // of radius 50.
            Vector3 afterDeath = Spawn(new PlayerProfile(703L) { LogoutPoint = logout, m_firstSpawn = false }, true);
            Assert.Contains(RequestZones(), zone => zone.Radius == 50f && Horizontal(zone.Position - afterDeath) <= 5f);
        }

        private Vector3 Spawn(PlayerProfile profile, bool respawnAfterDeath)
        {
            return Host.Spawn(profile, "Spawned", respawnAfterDeath).transform.position;
        }

        [Fact]
        public void TheStartPinIsAddedOnceAtTheAssignedSpawn()
        {
            StartServer(35L);
            Player player = Host.Spawn(new PlayerProfile(801L), "Bo");
            player.OnSpawned();
            // After the explicit OnSpawned call there is exactly one pin: named START, at the
            // spawn position and saved.
            Minimap.PinData pin = Assert.Single(Minimap.instance.m_pins);
            Assert.Equal(("START", player.transform.position, true), (pin.m_name, pin.m_pos, pin.m_save));

            // Another character, in another world, that comes back to its logout point gets no pin.
            Host.Quit();
            StartServer(36L);
            Host.Spawn(new PlayerProfile(802L) { LogoutPoint = new(20f, 33f, 20f), m_firstSpawn = false }, "Cy");
            Assert.Empty(Minimap.instance.m_pins);
        }
    }
}

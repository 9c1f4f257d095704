/*
 * Tests how pieces are protected inside zones. Each piece is built on a ZDO that carries a creator
 * id and name, then used through reflection by the owner and by other players. Inside a zone an
 * outsider is refused, hits from non-owners and creatures do nothing, and only the local owner may
 * repair or remove a piece. Outside every zone nothing is changed. Group lists make members count
 * as owners and stop them hurting each other. The lists come from the server's sync RPC on a
 * client, or from SocializePlugin.Groups on a server.
 */
using System;
using QuateLor.Socialize;
using QuateLor.WardenGameMode.Example;
using UnityEngine;
using Xunit;

namespace QuateLor.WardenGameMode.Tests
{
    public sealed class ProtectionTests : HostedTest
    {
        /// <summary>
        /// Every interactable kind except the ward; each one must behave the same under protection.
        /// </summary>
        private static readonly Type[] Kinds =
        {
            typeof(Container), typeof(Door), typeof(CraftingStation), typeof(Fermenter), typeof(ItemStand),
            typeof(Bed), typeof(Sign), typeof(TeleportWorld)
        };

        [Fact]
        public void InsideAZoneAnOutsiderIsRefusedAndTheOwnerIsNot()
        {
            StartServer(41L);
            Vector3 zone = RequestZones()[0].Position;
            Player owner = LocalPlayer(100L, zone), outsider = LocalPlayer(200L, zone);
            foreach (Type kind in Kinds)
            {
                Component piece = Build(kind, zone, 100L);
                // Each kind's own Interact always returns true and its UseItem always returns
                // false, so (false, true) shows that both calls were intercepted for the outsider.
                Assert.Equal((false, true), Use(piece, outsider));
                // The owner gets the kind's own answers back unchanged.
                Assert.Equal((true, false), Use(piece, owner));
            }

            WearNTear wall = Build(typeof(Door), zone, 100L).GetComponent<WearNTear>();
            // Neither the outsider's hit nor a creature's hit lands; a creature is a plain
            // Character, not a Player. A landed 10-point hit on 100 health would leave 0.9.
            wall.RPC_Damage(0L, new HitData(10f, outsider));
            wall.RPC_Damage(0L, new HitData(10f, new GameObject("Troll", typeof(Character)).GetComponent<Character>()));
            Assert.Equal(1f, wall.GetHealthPercentage());
            // The owner's hit does land. It leaves the 10 points of damage that make Repair true
            // further down.
            wall.RPC_Damage(0L, new HitData(10f, owner));
            // Repair is refused despite that damage, because the local player is not yet the
            // owner.
            Assert.False(wall.Repair());
            Assert.False(outsider.CheckCanRemovePiece(wall.GetComponent<Piece>()));
            // Repair and removal are allowed only once the owner is the local player.
            Player.m_localPlayer = owner;
            Assert.True(wall.Repair());
            Assert.True(owner.CheckCanRemovePiece(wall.GetComponent<Piece>()));
        }

        [Fact]
        public void OutsideTheZonesNobodyIsRefused()
        {
            StartServer(42L);
            Player outsider = LocalPlayer(201L, FarAway);
            // Owned by player 100 but built far from every zone, so the outsider gets the kind's
            // own answers.
            Component chest = Build(typeof(Container), FarAway, 100L);
            Assert.Equal((true, false), Use(chest, outsider));
            chest.GetComponent<WearNTear>().RPC_Damage(0L, new HitData(10f, outsider));
            // The hit lands: 1 - 10 / 100 = 0.9.
            Assert.Equal(0.9f, chest.GetComponent<WearNTear>().GetHealthPercentage());
            // The action line of the hover text is kept outside zones.
            Assert.Contains("Open", ((Container)chest).GetHoverText());
        }

        [Fact]
        public void TheHoverTextOfAProtectedPieceKeepsItsNameAndShowsItsOwner()
        {
            StartServer(43L);
            Vector3 zone = RequestZones()[0].Position;
            LocalPlayer(102L, zone, "Bob");
            LocalPlayer(202L, zone);
            Container chest = (Container)Build(typeof(Container), zone, 101L, "Alice");
            // Inside a zone the action line is dropped, and the ZDO's creator name appears in
            // yellow bold under the piece name.
            Assert.Equal("Chest\n<color=yellow><b>Alice</b></color>", chest.GetHoverText());
            // The door's ZDO has an empty creator name, so the shown name is the one given to
            // local player 102, the creator id.
            Assert.Equal("Door\n<color=yellow><b>Bob</b></color>", ((Door)Build(typeof(Door), zone, 102L)).GetHoverText());
            // An id that matches no player and has no stored name gives the fixed text Unknown
            // owner.
            Assert.Equal("Sign\n<color=yellow><b>Unknown owner</b></color>", ((Sign)Build(typeof(Sign), zone, 999999L)).GetHoverText());
        }

        [Fact]
        public void GroupMembersFromTheServerShareBuildingsAndCannotHurtEachOther()
        {
            // Runs as a client with uid 2, so group lists are taken only from the server.
            Host = new Host(44L, clientUid: 2L);
            Vector3 spot = new(300f, 33f, 300f);
            Host.RunFrames(25);
            // In 25 frames without an answer, the group request has gone to the server twice.
            Assert.Equal(2, CountSent(Host.ServerUid, "QuateLor_WardenGameMode_RequestGroups"));
            ZRoutedRpc.instance.HandleRoutedRPC(Host.ServerUid, SyncZones, ZonePackage(spot));
            Player owner = LocalPlayer(110L, spot), friend = LocalPlayer(120L, spot);
            Component chest = Build(typeof(Container), spot, 110L);

            // This list comes from peer 5, not the server, so it is ignored. The friend is still
            // refused, and the hit takes the owner from 100 to 90.
            ZRoutedRpc.instance.HandleRoutedRPC(5L, "QuateLor_WardenGameMode_SyncGroups", Groups());
            Assert.Equal((false, true), Use(chest, friend));
            owner.RPC_Damage(0L, new HitData(10f, friend));
            Assert.Equal(90f, owner.m_health);

            // The same list from the server is accepted. Players 110 and 120 share group 1, so the
            // friend uses the chest as the owner does, and the next hit leaves health at 90.
            ZRoutedRpc.instance.HandleRoutedRPC(Host.ServerUid, "QuateLor_WardenGameMode_SyncGroups", Groups());
            Assert.Equal((true, false), Use(chest, friend));
            owner.RPC_Damage(0L, new HitData(10f, friend));
            Assert.Equal(90f, owner.m_health);
            // Once the server has answered, 25 more frames send no further requests.
            Host.RunFrames(25);
            Assert.Equal(2, CountSent(Host.ServerUid, "QuateLor_WardenGameMode_RequestGroups"));
        }

        [Fact]
        public void OnAServerTheGroupsAreAskedForAndMembersShareBuildingsAndCannotHurtEachOther()
        {
            // Players 100 and 300 share group 1, and 200 is alone in group 2. On a server this
            // table is where the groups are read.
            SocializePlugin.Groups[100L] = 1;
            SocializePlugin.Groups[300L] = 1;
            SocializePlugin.Groups[200L] = 2;
            StartServer(45L);
            Vector3 zone = RequestZones()[0].Position;
            Player owner = LocalPlayer(100L, zone), friend = LocalPlayer(300L, zone);
            Component chest = Build(typeof(Container), zone, 100L);
            Host.RunFrames(30);
            // The table is emptied after 30 frames, so the checks below rely on what was read
            // during those frames.
            SocializePlugin.Groups.Clear();

            Assert.Equal((true, false), Use(chest, friend));
            owner.RPC_Damage(0L, new HitData(10f, friend));
            Assert.Equal(100f, owner.m_health);
        }

        /// <summary>
        /// Players 110 and 120 in group 1, player 130 in group 2.
        /// </summary>
        private static ZPackage Groups()
        {
            // The layout is the count first, then for each player the id as a long and the group
            // as an int.
            ZPackage package = new();
            package.Write(3);
            foreach ((long player, int group) in new[] { (110L, 1), (120L, 1), (130L, 2) })
            {
                package.Write(player);
                package.Write(group);
            }
            return package;
        }

        private static Component Build(Type kind, Vector3 position, long owner, string ownerName = "")
        {
            // The creator id and name are written to the ZDO before the piece is activated, so the
            // piece's code sees its owner from its first run.
            ZDO zdo = ZDOMan.instance.CreateNewZDO(position, 0);
            zdo.Set(ZDOVars.s_creator, owner);
            zdo.Set(ZDOVars.s_creatorName, ownerName);
            GameObject piece = Instantiate(zdo, typeof(Piece), typeof(WearNTear));
            Component component = piece.AddComponent(kind);
            piece.SetActive(true);
            return component;
        }

        /// <summary>
        /// What Interact and UseItem report when the player uses the piece.
        /// </summary>
        private static (bool Interacted, bool ItemUsed) Use(Component piece, Player player)
        {
            // The kinds share no base type for Interact and UseItem, so both are found by name.
            // Hold and alt are false, and no item is passed.
            object interacted = piece.GetType().GetMethod("Interact").Invoke(piece, new object[] { player, false, false });
            object itemUsed = piece.GetType().GetMethod("UseItem").Invoke(piece, new object[] { player, null });
            return ((bool)interacted, (bool)itemUsed);
        }
    }
}

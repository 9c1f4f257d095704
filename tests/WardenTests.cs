/*
 * Checks that ward stones standing at zones behave as wardens while player-built wards stay
 * ordinary, each test starting its own hosted server from a fixed world uid. A warden comes up
 * switched off and three times larger. It answers interaction with chat lines instead of toggling,
 * and it resists damage, wear and removal. The ward prefab is also stripped from every build menu,
 * both when the item database wakes and when it copies another database.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace QuateLor.WardenGameMode.Tests
{
    public sealed class WardenTests : HostedTest
    {
        [Fact]
        public void AWardenIsSwitchedOffShownLargerAndTalksWithoutRepeatingALine()
        {
            StartServer(51L);
            ZDO zdo = Wardens()[0];
            // Storing the enabled flag as true shows that the warden ends up off whatever its
            // saved state says.
            zdo.Set(ZDOVars.s_enabled, true);
            GameObject stone = Instantiate(zdo, typeof(PrivateArea));
            PrivateArea ward = stone.GetComponent<PrivateArea>();
            // The effect objects and the marker are given before activation so the assertion below
            // has real objects to inspect and can see that they stay hidden.
            ward.m_enabledEffect = new GameObject("enabled");
            ward.m_inRangeEffect = new GameObject("in range");
            ward.m_areaMarker = new GameObject("area", typeof(CircleProjector)).GetComponent<CircleProjector>();
            // Activating only now means the fields above are already in place when the component's
            // start-up runs.
            stone.SetActive(true);

            Assert.False(ward.enabled || ward.IsEnabled() || ward.m_enabledEffect.activeSelf
                || ward.m_inRangeEffect.activeSelf || ward.m_areaMarker.gameObject.activeSelf);
            Assert.Equal(Vector3.one * 3f, stone.transform.localScale);

            Player player = LocalPlayer(1L, zdo.GetPosition());
            // Using an item on the warden reports it as handled, even with no item.
            Assert.True(ward.UseItem(player, null));
            Assert.Equal("Warden\n[<color=yellow><b>$KEY_Use</b></color>] Talk", ward.GetHoverText());
            // Each of the thirty presses must change the chat text, so no line is ever said twice
            // in a row; on the first press the previous text may still be empty.
            for (int press = 0; press < 30; press++)
            {
                string previous = Chat.instance.NpcText;
                Assert.True(ward.Interact(player, false, false));
                Assert.NotEqual(previous, Chat.instance.NpcText);
            }
            Assert.Same(stone, Chat.instance.NpcTalker);
            // Talking never switches the warden on, unlike the ordinary ward below.
            Assert.False(ward.IsEnabled());
        }

        [Fact]
        public void AWardThatAPlayerBuiltIsLeftAlone()
        {
            StartServer(52L);
            // A nonzero creator marks the ward as player-built, whereas wardens carry creator 0.
            ZDO zdo = ZDOMan.instance.CreateNewZDO(FarAway, "guard_stone".GetStableHashCode());
            zdo.Set(ZDOVars.s_creator, 100L);
            GameObject stone = Instantiate(zdo, typeof(PrivateArea));
            stone.SetActive(true);
            PrivateArea ward = stone.GetComponent<PrivateArea>();
            Assert.True(ward.enabled);
            Assert.Equal(Vector3.one, stone.transform.localScale);

            // Here interaction by its creator toggles the ward on and produces no chat line.
            Assert.True(ward.Interact(LocalPlayer(100L, FarAway), false, false));
            Assert.True(ward.IsEnabled());
            Assert.Null(Chat.instance.NpcText);
            Assert.StartsWith("Ward\n", ward.GetHoverText());
        }

        [Fact]
        public void AWardenTakesNoDamageNorWearAndCannotBeRemoved()
        {
            StartServer(53L);
            ZDO zdo = Wardens()[0];
            GameObject stone = Instantiate(zdo, typeof(Piece), typeof(WearNTear));
            stone.SetActive(true);
            WearNTear wear = stone.GetComponent<WearNTear>();
            Player player = LocalPlayer(1L, FarAway);

            // Direct damage, a damage hit, the damage RPC and a wear update are all tried, and
            // health must still read full afterwards.
            Assert.False(wear.ApplyDamage(10f));
            wear.Damage(new HitData(10f, player));
            wear.RPC_Damage(0L, new HitData(10f, player));
            wear.UpdateWear();
            Assert.Equal(1f, wear.GetHealthPercentage());
            Assert.False(player.CheckCanRemovePiece(stone.GetComponent<Piece>()));
        }

        [Fact]
        public void TheBuildMenusLoseTheWardAndKeepTheirOtherPieces()
        {
            StartServer(54L);
            GameObject ward = ZNetScene.instance.GetPrefab("guard_stone"), wall = new("wood_wall");
            // The hammer table holds the ward and a plain wall, and the other table holds only the
            // ward, so it must end up empty.
            PieceTable hammer = new() { m_pieces = { ward, wall } }, other = new() { m_pieces = { ward } };
            GameObject database = new("ObjectDB");
            // The database stays inactive until its item list is set, so its start-up sees the
            // tools.
            database.SetActive(false);
            ObjectDB objectDb = database.AddComponent<ObjectDB>();
            // The same hammer appears twice, so stripping a table that is already clean must still
            // work, and an entry without an ItemDrop must be skipped.
            objectDb.m_items = new List<GameObject> { Tool(hammer), Tool(hammer), Tool(other), new GameObject("Wood") };
            database.SetActive(true);
            Assert.Equal(new[] { wall }, hammer.m_pieces);
            Assert.Empty(other.m_pieces);

            // Here the ward comes after the wall, so removal is checked away from the front of the
            // list, this time through the copy path.
            PieceTable copied = new() { m_pieces = { wall, ward } };
            ObjectDB source = new GameObject("source", typeof(ObjectDB)).GetComponent<ObjectDB>();
            source.m_items.Add(Tool(copied));
            objectDb.CopyOtherDB(source);
            Assert.Equal(new[] { wall }, copied.m_pieces);
        }

        /// <summary>
        /// Wraps a piece table in a bare hammer item, which is how the database reaches build
        /// menus.
        /// </summary>
        private static GameObject Tool(PieceTable pieces)
        {
            GameObject tool = new("Hammer", typeof(ItemDrop));
            tool.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = pieces;
            return tool;
        }
    }
}

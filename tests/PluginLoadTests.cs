/*
 * Checks that the plugin's patches are applied while a Host exists and removed by Quit. The sign
 * used is the PvP toggle on a newly built inventory screen: it is hidden while the host runs and
 * left shown after Quit.
 */
using QuateLor.WardenGameMode.Example;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The game's state is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuateLor.WardenGameMode.Tests
{
    public sealed class PluginLoadTests
    {
        [Fact]
        public void LoadingAppliesThePatchesAndDestroyingRemovesThem()
        {
            Host host = new(1L);
            Assert.False(CreateInventoryGui().m_pvp.gameObject.activeSelf);

            host.Quit();
            Assert.True(CreateInventoryGui().m_pvp.gameObject.activeSelf);
        }

        private static InventoryGui CreateInventoryGui()
        {
            GameObject gui = new("InventoryGui");
            // The object is inactive when the component is added, so in Unity the component's
            // start-up code waits for SetActive(true); by then m_pvp is already assigned.
            gui.SetActive(false);
            InventoryGui inventory = gui.AddComponent<InventoryGui>();
            inventory.m_pvp = new GameObject("PvP", typeof(Toggle)).GetComponent<Toggle>();
            gui.SetActive(true);
            return inventory;
        }
    }
}

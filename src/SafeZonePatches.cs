/*
 * Ties PvP to safe zones and takes the choice away from the player: every SetPVP call on the local
 * player is rewritten to off inside a safe zone and on outside one. The inventory's PvP toggle is
 * hidden once the inventory UI wakes.
 */
using HarmonyLib;

namespace QuateLor.WardenGameMode
{
    [HarmonyPatch(typeof(Player), "SetPVP")]
    internal static class ForcePvpStatePatch
    {
        private static void Prefix(Player __instance, ref bool enabled)
        {
            if (__instance == Player.m_localPlayer)
            {
                // Whatever value the caller passed is overwritten; calls for other players keep
                // their argument.
                enabled = !SafeZoneService.Contains(__instance.transform.position);
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Awake")]
    internal static class HidePvpTogglePatch
    {
        private static void Postfix(InventoryGui __instance)
        {
            if (__instance.m_pvp != null)
            {
                __instance.m_pvp.gameObject.SetActive(false);
            }
        }
    }
}

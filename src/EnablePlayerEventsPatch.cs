/*
 * Once the zone system starts on a server, sets the PlayerEvents world key if it is not already
 * set, and logs that it did so.
 */
using HarmonyLib;

namespace QuateLor.WardenGameMode
{
    [HarmonyPatch(typeof(ZoneSystem), "Start")]
    internal static class EnablePlayerEventsPatch
    {
        private static void Postfix(ZoneSystem __instance)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()
                || __instance.GetGlobalKey(GlobalKeys.PlayerEvents)) return;
            __instance.SetGlobalKey(GlobalKeys.PlayerEvents);
            WardenGameModePlugin.Log.LogInfo("Enabled the PlayerEvents world key.");
        }
    }
}

/*
 * Makes managed wards inert, indestructible talking stones. Each patch first checks the world-data
 * marker and lets unmarked wards run normally. On Awake, a managed ward is scaled, stored as
 * disabled, and stripped of its invokes, component updates and effects. Item use and interaction
 * are swallowed and reported as handled, with a non-hold interaction by a player showing a random
 * line. Hover text is replaced, and damage and wear are skipped outright.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace QuateLor.WardenGameMode
{
    [HarmonyPatch(typeof(PrivateArea), "Awake")]
    internal static class DisableManagedWardenPatch
    {
        private static void Postfix(PrivateArea __instance, ZNetView ___m_nview)
        {
            if (!WardenManager.IsManaged(__instance)) return;
            WardenManager.ApplyVisualScale(__instance);
            // Only the owner writes the disabled flag, so non-owners just hide their local copy.
            if (___m_nview.IsOwner()) ___m_nview.GetZDO().Set(ZDOVars.s_enabled, false);
            // Cancels every pending Invoke on this component before disabling it, so no scheduled
            // method runs afterward.
            __instance.CancelInvoke();
            __instance.enabled = false;
            SetActive(__instance.m_enabledEffect, false);
            SetActive(__instance.m_inRangeEffect, false);
            if (__instance.m_areaMarker != null) __instance.m_areaMarker.gameObject.SetActive(false);
        }

        private static void SetActive(GameObject target, bool active)
        {
            if (target != null) target.SetActive(active);
        }
    }

    [HarmonyPatch(typeof(PrivateArea), "UseItem")]
    internal static class BlockManagedWardenItemsPatch
    {
        private static bool Prefix(PrivateArea __instance, ref bool __result)
        {
            if (!WardenManager.IsManaged(__instance)) return true;
            // Reports the item as consumed while skipping the original, so no item is taken or
            // added.
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(PrivateArea), "Interact")]
    internal static class ManagedWardenInteractionPatch
    {
        /// <summary>
        /// Remembers the last message index per Unity instance id, so a reloaded object starts
        /// fresh.
        /// </summary>
        private static readonly Dictionary<int, int> LastMessageByWarden =
            new Dictionary<int, int>();
        private static readonly string[] Messages =
        {
            "Sorry to find you in this place, valiant wanderer. I am a Warden; perhaps we may yet be allies.",
            "Build beneath my watch, and the night will find fewer cracks.",
            "We are many; you will find others like me.",
            "Wood and stone are humble gifts, but they become shelter.",
            "A fallen power leaves a trophy behind; offer it at the stones, and its strength may become yours.",
            "This land is a prison for Odin's old enemies, bound here after a war older than memory."
        };

        private static bool Prefix(PrivateArea __instance, Humanoid human, bool hold, ref bool __result)
        {
            if (!WardenManager.IsManaged(__instance)) return true;
            // Holding the key shows nothing, and non-player humanoids get no text, but the call is
            // always reported as handled.
            if (!hold && human is Player) ShowMessage(__instance);
            __result = true;
            return false;
        }

        private static void ShowMessage(PrivateArea warden)
        {
            if (Chat.instance == null) return;
            Chat.instance.SetNpcText(warden.gameObject, Vector3.up * 3f, 25f, 5f,
                "Warden", GetMessage(warden), false);
        }

        private static string GetMessage(PrivateArea warden)
        {
            int instanceId = warden.GetInstanceID();
            // The first talk picks any line, and later talks pick a line different from the
            // previous one.
            int index = LastMessageByWarden.TryGetValue(instanceId, out int previous)
                ? GetDifferentIndex(previous) : Random.Range(0, Messages.Length);
            LastMessageByWarden[instanceId] = index;
            return Messages[index];
        }

        private static int GetDifferentIndex(int previous)
        {
            // Draws from one fewer slot and skips the previous index. With 6 lines and previous =
            // 2, a draw of 0 or 1 stays, while 2, 3 or 4 become 3, 4 or 5, so 2 never repeats.
            int next = Random.Range(0, Messages.Length - 1);
            return next < previous ? next : next + 1;
        }
    }

    [HarmonyPatch(typeof(PrivateArea), "GetHoverText")]
    internal static class ManagedWardenHoverPatch
    {
        private static bool Prefix(PrivateArea __instance, ref string __result)
        {
            if (!WardenManager.IsManaged(__instance)) return true;
            // Localization turns the $KEY_Use token into the bound key name.
            __result = Localization.instance.Localize(
                "Warden\n[<color=yellow><b>$KEY_Use</b></color>] Talk");
            return false;
        }
    }

    [HarmonyPatch(typeof(WearNTear), "ApplyDamage")]
    internal static class BlockManagedWardenDamagePatch
    {
        private static bool Prefix(WearNTear __instance, ref bool __result)
        {
            if (!WardenManager.IsManaged(__instance)) return true;
            // Reports that no damage was applied and skips the original, so health never drops.
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(WearNTear), "Damage")]
    internal static class BlockManagedWardenDirectDamagePatch
    {
        private static bool Prefix(WearNTear __instance)
        {
            // Returning false skips the whole damage handler for managed wards.
            return !WardenManager.IsManaged(__instance);
        }
    }

    [HarmonyPatch(typeof(WearNTear), "UpdateWear")]
    internal static class BlockManagedWardenWearPatch
    {
        private static bool Prefix(WearNTear __instance)
        {
            // Also skips wear updates, so weather and support never degrade a managed ward.
            return !WardenManager.IsManaged(__instance);
        }
    }
}

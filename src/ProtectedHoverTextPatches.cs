/*
 * Replaces the hover text of protected player-built objects with just their name and, below it in
 * yellow bold, the owner's name. Apply is called by one Harmony postfix per object type
 * (containers, doors, crafting stations, fermenters, item stands, beds, signs and portals), after
 * the game has built its own text. It uses StructureProtection to find the Piece and to decide
 * whether the local player is shut out. When the player may use the object, the text is left
 * untouched.
 */
using HarmonyLib;
using UnityEngine;

namespace QuateLor.WardenGameMode
{
    internal static class ProtectedHoverText
    {
        /// <summary>
        /// Every line after the first, such as the interaction hints, is dropped; for example
        /// "Chest\n[E] Open" becomes "Chest" followed by the owner line.
        /// </summary>
        internal static void Apply(Component target, ref string text)
        {
            Piece piece = StructureProtection.GetPiece(target);
            if (!StructureProtection.IsProtectedFrom(piece, Player.m_localPlayer))
            {
                return;
            }

            int separator = text.IndexOf('\n');
            string name = separator >= 0 ? text.Substring(0, separator) : text;
            // Containers take their name from GetHoverName, localized, instead of the first line
            // of the existing text.
            if (target is Container container)
            {
                name = Localization.instance.Localize(container.GetHoverName());
            }
            text = name + "\n<color=yellow><b>" + StructureProtection.GetOwnerName(piece) + "</b></color>";
        }
    }

    /// <summary>
    /// Postfix runs after the original GetHoverText, so __result already holds the game's text when
    /// Apply rewrites it.
    /// </summary>
    [HarmonyPatch(typeof(Container), "GetHoverText")]
    internal static class ProtectedContainerHoverPatch
    {
        private static void Postfix(Container __instance, ref string __result)
        {
            ProtectedHoverText.Apply(__instance, ref __result);
        }
    }

    [HarmonyPatch(typeof(Door), "GetHoverText")]
    internal static class ProtectedDoorHoverPatch
    {
        private static void Postfix(Door __instance, ref string __result)
        {
            ProtectedHoverText.Apply(__instance, ref __result);
        }
    }

    [HarmonyPatch(typeof(CraftingStation), "GetHoverText")]
    internal static class ProtectedStationHoverPatch
    {
        private static void Postfix(CraftingStation __instance, ref string __result)
        {
            ProtectedHoverText.Apply(__instance, ref __result);
        }
    }

    [HarmonyPatch(typeof(Fermenter), "GetHoverText")]
    internal static class ProtectedFermenterHoverPatch
    {
        private static void Postfix(Fermenter __instance, ref string __result)
        {
            ProtectedHoverText.Apply(__instance, ref __result);
        }
    }

    [HarmonyPatch(typeof(ItemStand), "GetHoverText")]
    internal static class ProtectedItemStandHoverPatch
    {
        private static void Postfix(ItemStand __instance, ref string __result)
        {
            ProtectedHoverText.Apply(__instance, ref __result);
        }
    }

    [HarmonyPatch(typeof(Bed), "GetHoverText")]
    internal static class ProtectedBedHoverPatch
    {
        private static void Postfix(Bed __instance, ref string __result)
        {
            ProtectedHoverText.Apply(__instance, ref __result);
        }
    }

    [HarmonyPatch(typeof(Sign), "GetHoverText")]
    internal static class ProtectedSignHoverPatch
    {
        private static void Postfix(Sign __instance, ref string __result)
        {
            ProtectedHoverText.Apply(__instance, ref __result);
        }
    }

    [HarmonyPatch(typeof(TeleportWorld), "GetHoverText")]
    internal static class ProtectedPortalHoverPatch
    {
        private static void Postfix(TeleportWorld __instance, ref string __result)
        {
            ProtectedHoverText.Apply(__instance, ref __result);
        }
    }

}

/*
 * Blocks interacting with, and using items on, protected player-built objects in safe zones. Each
 * Harmony prefix passes its instance and acting Humanoid to one of two shared checks in
 * InteractionProtection, which ask StructureProtection whether the actor is shut out. When it is,
 * the prefix sets the result and returns false so the original method does not run. The parameter
 * names in each prefix differ (character, user, human) because Harmony binds them by name to the
 * original method's parameters, so they must keep matching those.
 */
using HarmonyLib;
using UnityEngine;

namespace QuateLor.WardenGameMode
{
    internal static class InteractionProtection
    {
        /// <summary>
        /// Returns true to let the original Interact run; when protected, the interaction is
        /// reported as failed and skipped.
        /// </summary>
        internal static bool AllowInteract(Component target, Humanoid humanoid, ref bool result)
        {
            Piece piece = StructureProtection.GetPiece(target);
            // A Humanoid that is not a Player becomes null here, which IsProtectedFrom treats as
            // not protected.
            if (!StructureProtection.IsProtectedFrom(piece, humanoid as Player))
            {
                return true;
            }

            result = false;
            return false;
        }

        /// <summary>
        /// Unlike AllowInteract, a blocked item use is reported as true while the original UseItem
        /// is still skipped.
        /// </summary>
        internal static bool AllowUseItem(Component target, Humanoid humanoid, ref bool result)
        {
            Piece piece = StructureProtection.GetPiece(target);
            if (!StructureProtection.IsProtectedFrom(piece, humanoid as Player))
            {
                return true;
            }

            result = true;
            return false;
        }
    }

    /// <summary>
    /// Prefix runs before the original Interact; its bool return decides whether that original
    /// runs.
    /// </summary>
    [HarmonyPatch(typeof(Container), "Interact")]
    internal static class ProtectContainerInteractionPatch
    {
        private static bool Prefix(Container __instance, Humanoid character, ref bool __result)
        {
            return InteractionProtection.AllowInteract(__instance, character, ref __result);
        }
    }

    [HarmonyPatch(typeof(Door), "Interact")]
    internal static class ProtectDoorInteractionPatch
    {
        private static bool Prefix(Door __instance, Humanoid character, ref bool __result)
        {
            return InteractionProtection.AllowInteract(__instance, character, ref __result);
        }
    }

    [HarmonyPatch(typeof(CraftingStation), "Interact")]
    internal static class ProtectStationInteractionPatch
    {
        private static bool Prefix(CraftingStation __instance, Humanoid user, ref bool __result)
        {
            return InteractionProtection.AllowInteract(__instance, user, ref __result);
        }
    }

    [HarmonyPatch(typeof(Fermenter), "Interact")]
    internal static class ProtectFermenterInteractionPatch
    {
        private static bool Prefix(Fermenter __instance, Humanoid user, ref bool __result)
        {
            return InteractionProtection.AllowInteract(__instance, user, ref __result);
        }
    }

    [HarmonyPatch(typeof(ItemStand), "Interact")]
    internal static class ProtectItemStandInteractionPatch
    {
        private static bool Prefix(ItemStand __instance, Humanoid user, ref bool __result)
        {
            return InteractionProtection.AllowInteract(__instance, user, ref __result);
        }
    }

    [HarmonyPatch(typeof(Bed), "Interact")]
    internal static class ProtectBedInteractionPatch
    {
        private static bool Prefix(Bed __instance, Humanoid human, ref bool __result)
        {
            return InteractionProtection.AllowInteract(__instance, human, ref __result);
        }
    }

    [HarmonyPatch(typeof(Sign), "Interact")]
    internal static class ProtectSignInteractionPatch
    {
        private static bool Prefix(Sign __instance, Humanoid character, ref bool __result)
        {
            return InteractionProtection.AllowInteract(__instance, character, ref __result);
        }
    }

    [HarmonyPatch(typeof(TeleportWorld), "Interact")]
    internal static class ProtectPortalInteractionPatch
    {
        private static bool Prefix(TeleportWorld __instance, Humanoid human, ref bool __result)
        {
            return InteractionProtection.AllowInteract(__instance, human, ref __result);
        }
    }

    /// <summary>
    /// UseItem prefixes share the second check so all eight object types behave alike.
    /// </summary>
    [HarmonyPatch(typeof(Container), "UseItem")]
    internal static class ProtectContainerUseItemPatch
    {
        private static bool Prefix(Container __instance, Humanoid user, ref bool __result)
        {
            return InteractionProtection.AllowUseItem(__instance, user, ref __result);
        }
    }

    [HarmonyPatch(typeof(Door), "UseItem")]
    internal static class ProtectDoorUseItemPatch
    {
        private static bool Prefix(Door __instance, Humanoid user, ref bool __result)
        {
            return InteractionProtection.AllowUseItem(__instance, user, ref __result);
        }
    }

    [HarmonyPatch(typeof(CraftingStation), "UseItem")]
    internal static class ProtectStationUseItemPatch
    {
        private static bool Prefix(CraftingStation __instance, Humanoid user, ref bool __result)
        {
            return InteractionProtection.AllowUseItem(__instance, user, ref __result);
        }
    }

    [HarmonyPatch(typeof(Fermenter), "UseItem")]
    internal static class ProtectFermenterUseItemPatch
    {
        private static bool Prefix(Fermenter __instance, Humanoid user, ref bool __result)
        {
            return InteractionProtection.AllowUseItem(__instance, user, ref __result);
        }
    }

    [HarmonyPatch(typeof(ItemStand), "UseItem")]
    internal static class ProtectItemStandUseItemPatch
    {
        private static bool Prefix(ItemStand __instance, Humanoid user, ref bool __result)
        {
            return InteractionProtection.AllowUseItem(__instance, user, ref __result);
        }
    }

    [HarmonyPatch(typeof(Bed), "UseItem")]
    internal static class ProtectBedUseItemPatch
    {
        private static bool Prefix(Bed __instance, Humanoid user, ref bool __result)
        {
            return InteractionProtection.AllowUseItem(__instance, user, ref __result);
        }
    }

    [HarmonyPatch(typeof(Sign), "UseItem")]
    internal static class ProtectSignUseItemPatch
    {
        private static bool Prefix(Sign __instance, Humanoid user, ref bool __result)
        {
            return InteractionProtection.AllowUseItem(__instance, user, ref __result);
        }
    }

    [HarmonyPatch(typeof(TeleportWorld), "UseItem")]
    internal static class ProtectPortalUseItemPatch
    {
        private static bool Prefix(TeleportWorld __instance, Humanoid user, ref bool __result)
        {
            return InteractionProtection.AllowUseItem(__instance, user, ref __result);
        }
    }
}

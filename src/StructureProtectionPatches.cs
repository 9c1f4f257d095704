/*
 * Decides which player-built pieces are shielded and applies that through Harmony prefixes on
 * damage, repair and removal. A piece is shielded from a player when it was placed by a player,
 * lies inside a safe zone, and the acting player is neither its creator nor in the creator's
 * group. Non-player attackers are refused for any player-placed piece in a safe zone. Pieces for
 * which WardenManager.IsManaged is true cannot be damaged, repaired or removed at all. A separate
 * prefix cancels damage between players in the same group.
 */
using HarmonyLib;
using UnityEngine;

namespace QuateLor.WardenGameMode
{
    internal static class StructureProtection
    {
        internal static Piece GetPiece(Component component)
        {
            // Searching parents lets a component on a child object still find its Piece.
            return component == null ? null : component.GetComponentInParent<Piece>();
        }

        internal static bool IsProtectedFrom(Piece piece, Player player)
        {
            if (piece == null || player == null || !piece.IsPlacedByPlayer())
            {
                return false;
            }

            long owner = piece.GetCreator();
            long actor = player.GetPlayerID();
            // The group check uses the server's snapshot, so before one arrives only the creator
            // counts as allowed.
            return owner != actor && !GroupRegistry.AreTogether(owner, actor) && SafeZoneService.Contains(piece.transform.position);
        }

        internal static bool IsProtectedFromDamage(Piece piece, Character attacker)
        {
            if (piece == null || !piece.IsPlacedByPlayer() || !SafeZoneService.Contains(piece.transform.position))
            {
                return false;
            }

            // An attacker that is not a player is refused whenever it is non-null; a null attacker
            // is let through.
            return attacker is Player player ? IsProtectedFrom(piece, player) : attacker != null;
        }

        /// <summary>
        /// Uses the creator name stored on the ZDO, then the name of a loaded player with the
        /// creator ID, and finally the literal "Unknown owner".
        /// </summary>
        internal static string GetOwnerName(Piece piece)
        {
            ZNetView view = piece.GetComponent<ZNetView>();
            string creator = view?.GetZDO() != null ? view.GetZDO().GetString(ZDOVars.s_creatorName, "") : "";
            if (string.IsNullOrEmpty(creator))
            {
                Player owner = Player.GetPlayer(piece.GetCreator());
                if (owner != null)
                {
                    creator = owner.GetPlayerName();
                }
            }
            return string.IsNullOrEmpty(creator) ? "Unknown owner" : creator;
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class DisableGroupFriendlyFirePatch
    {
        private static bool Prefix(Character __instance, HitData hit)
        {
            if (__instance is Player target && hit.GetAttacker() is Player attacker)
            {
                // Returning false skips the original RPC_Damage, so hits between group members do
                // nothing; all other damage continues.
                return !GroupRegistry.AreTogether(target.GetPlayerID(), attacker.GetPlayerID());
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
    internal static class ProtectStructuresFromDamagePatch
    {
        private static bool Prefix(WearNTear __instance, HitData hit)
        {
            if (WardenManager.IsManaged(__instance))
            {
                return false;
            }
            return !StructureProtection.IsProtectedFromDamage(__instance.GetComponent<Piece>(), hit.GetAttacker());
        }
    }

    [HarmonyPatch(typeof(WearNTear), "Repair")]
    internal static class ProtectStructuresFromRepairPatch
    {
        private static bool Prefix(WearNTear __instance, ref bool __result)
        {
            // The check is made against the local player rather than the one repairing.
            if (WardenManager.IsManaged(__instance) || StructureProtection.IsProtectedFrom(__instance.GetComponent<Piece>(), Player.m_localPlayer))
            {
                __result = false;
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Player), "CheckCanRemovePiece")]
    internal static class ProtectStructuresFromRemovalPatch
    {
        private static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            // Removal goes ahead only for unmanaged pieces the player is not shut out from;
            // otherwise it is reported as not allowed.
            if (!WardenManager.IsManaged(piece) && !StructureProtection.IsProtectedFrom(piece, __instance))
            {
                return true;
            }

            __result = false;
            return false;
        }
    }

}

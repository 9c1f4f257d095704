/*
 * Removes ward pieces from every build-piece table reachable through an ObjectDB's items, running
 * after ObjectDB.Awake and after CopyOtherDB.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace QuateLor.WardenGameMode
{
    internal static class WardBuildMenu
    {
        internal static void RemoveWard(ObjectDB objectDb)
        {
            HashSet<PieceTable> updated = new HashSet<PieceTable>();
            foreach (var prefab in objectDb.m_items)
            {
                ItemDrop item = prefab.GetComponent<ItemDrop>();
                PieceTable table = item != null ? item.m_itemData.m_shared.m_buildPieces : null;
                // Items without an ItemDrop or a build table are skipped, and since several items
                // can share one table, the set makes sure each table is filtered only once.
                if (table == null || !updated.Add(table))
                {
                    continue;
                }

                // The filter takes out every entry that WardenManager.IsWardPrefab matches, not
                // just the first one.
                table.m_pieces.RemoveAll(WardenManager.IsWardPrefab);
            }
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class RemoveWardOnObjectDbAwakePatch
    {
        private static void Postfix(ObjectDB __instance)
        {
            WardBuildMenu.RemoveWard(__instance);
        }
    }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    internal static class RemoveWardOnObjectDbCopyPatch
    {
        private static void Postfix(ObjectDB __instance)
        {
            WardBuildMenu.RemoveWard(__instance);
        }
    }
}

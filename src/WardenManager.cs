/*
 * Keeps marked ward objects in the world data on the server. It creates a marked ward at a
 * position only when the zone of that position has no marked ward within 2 units of the same
 * terrain-height point. EnsureWard and GetWard both snap the height the same way, so their lookups
 * agree. The same marker later lets component checks tell managed wards apart from ordinary ones
 * and give them a fixed scale.
 */
using System.Collections.Generic;
using UnityEngine;

namespace QuateLor.WardenGameMode
{
    internal static class WardenManager
    {
        /// <summary>
        /// A bool stored on the object data; it is the only mark that a ward is managed.
        /// </summary>
        internal const string MarkerKey = "QuateLor.WardenGameMode.ManagedWard";
        private const string PrefabName = "guard_stone";
        private const float VisualScale = 3f;
        /// <summary>
        /// A shared scratch list that FindWard clears and refills on every call, so its contents
        /// are valid only during that call.
        /// </summary>
        private static readonly List<ZDO> SectorObjects = new List<ZDO>();

        /// <summary>
        /// True only on a server whose object manager, scene and world generator exist, and whose
        /// scene knows the ward prefab. Other members here rely on these.
        /// </summary>
        internal static bool EnsureReady()
        {
            return ZNet.instance != null && ZNet.instance.IsServer()
                && ZDOMan.instance != null
                && ZNetScene.instance != null
                && WorldGenerator.instance != null
                && ZNetScene.instance.GetPrefab(PrefabName) != null;
        }

        internal static void EnsureWard(Vector3 position)
        {
            // Snaps the height to the generated terrain plus 0.05, ignoring the given y, so
            // repeated calls probe the same point.
            position.y = WorldGenerator.instance.GetHeight(position.x, position.z) + 0.05f;
            if (FindWard(position) == null)
            {
                CreateWard(position);
            }
        }

        internal static ZDO GetWard(Vector3 position)
        {
            position.y = WorldGenerator.instance.GetHeight(position.x, position.z)
                + 0.05f;
            return FindWard(position);
        }

        internal static bool IsManaged(Component component)
        {
            // Returns false for a null component, a missing ZNetView in its parents, or a view
            // without object data.
            var owner = component != null ? component.GetComponentInParent<ZNetView>() : null;
            return owner?.GetZDO() != null && owner.GetZDO().GetBool(MarkerKey, false);
        }

        internal static bool IsWardPrefab(GameObject prefab)
        {
            return prefab != null && string.Equals(prefab.name, PrefabName,
                System.StringComparison.OrdinalIgnoreCase);
        }

        internal static void ApplyVisualScale(Component component)
        {
            if (IsManaged(component))
            {
                component.GetComponentInParent<ZNetView>().transform.localScale =
                    Vector3.one * VisualScale;
            }
        }

        private static ZDO FindWard(Vector3 position)
        {
            SectorObjects.Clear();
            // Queries objects for the zone that contains the position, passing zero for both area
            // arguments.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(position), 0, 0,
                SectorObjects);
            foreach (var zdo in SectorObjects)
            {
                // A match needs the marker and a distance under 2 units (squared under 4).
                // Unmarked wards at the same spot are ignored.
                if (zdo.GetBool(MarkerKey, false)
                    && (zdo.GetPosition() - position).sqrMagnitude < 4f)
                {
                    return zdo;
                }
            }
            return null;
        }

        private static void CreateWard(Vector3 position)
        {
            var prefab = ZNetScene.instance.GetPrefab(PrefabName);
            var prefabHash = ZNetScene.instance.GetPrefabHash(prefab);
            var view = prefab.GetComponent<ZNetView>();
            var zdo = ZDOMan.instance.CreateNewZDO(position, prefabHash);
            // Marks the object as persistent, copies its network type and distance flag from the
            // prefab's view, and stores it disabled, with creator 0 and scale 3 in both the vector
            // and scalar forms.
            zdo.Persistent = true;
            zdo.Type = view.m_type;
            zdo.Distant = view.m_distant;
            zdo.SetPrefab(prefabHash);
            zdo.SetRotation(Quaternion.identity);
            zdo.Set(MarkerKey, true);
            zdo.Set(ZDOVars.s_enabled, false);
            zdo.Set(ZDOVars.s_creator, 0L);
            zdo.Set(ZDOVars.s_scaleHash, Vector3.one * VisualScale);
            zdo.Set(ZDOVars.s_scaleScalarHash, VisualScale);
            WardenGameModePlugin.Log.LogDebug(string.Format(
                "Created persistent Warden at X={0:0.0}, Z={1:0.0}.", position.x,
                position.z));
        }
    }
}

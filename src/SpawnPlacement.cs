/*
 * Finds where to put a player near a Warden and turns them to face it. TryCreateTarget walks a
 * fixed set of rings around the Warden and keeps the first point that has loaded terrain, is
 * Meadows ground and has room for a standing player. CreateDefaultTarget skips all of these
 * checks. The target records a yaw that faces the Warden on the horizontal plane. AlignPlayer then
 * applies that yaw and pitches the view toward a point above the Warden.
 */
using System.Collections.Generic;
using UnityEngine;

namespace QuateLor.WardenGameMode
{
    /// <summary>
    /// Warden is the point being faced, Position is where the player stands, and Rotation is the
    /// flattened yaw toward Warden.
    /// </summary>
    internal readonly struct WardenSpawnTarget
    {
        internal WardenSpawnTarget(Vector3 warden, Vector3 position, Quaternion rotation)
        {
            Warden = warden;
            Position = position;
            Rotation = rotation;
        }

        internal Vector3 Warden { get; }
        internal Vector3 Position { get; }
        internal Quaternion Rotation { get; }
    }

    internal static class WardenSpawnPlacement
    {
        /// <summary>
        /// The distance tried first, in world units, for both the default target and the first
        /// candidate ring.
        /// </summary>
        private const float PreferredDistance = 4f;
        /// <summary>
        /// Together with PlayerClearanceHeight, this sets a capsule that spans from the spawn point
        /// up to 2.4 units above it.
        /// </summary>
        private const float PlayerClearanceRadius = 0.6f;
        private const float PlayerClearanceHeight = 1.8f;
        private const float WardenEyeHeight = 2.4f;
        private static readonly int SpawnBlockMask = LayerMask.GetMask(
            "Default", "static_solid", "piece", "character", "character_net", "vehicle");

        /// <summary>
        /// Gives an unchecked fallback: a point 4 units along world +Z, set 0.5 above the generated
        /// terrain height, which ignores built pieces and whether the zone is loaded.
        /// </summary>
        internal static WardenSpawnTarget CreateDefaultTarget(Vector3 warden)
        {
            Vector3 candidate = CreateCandidate(warden, PreferredDistance, 0f);
            candidate.y = WorldGenerator.instance.GetHeight(candidate.x, candidate.z) + 0.5f;
            return CreateTarget(warden, candidate);
        }

        /// <summary>
        /// Returns false with a default target only after all 48 candidates fail.
        /// </summary>
        internal static bool TryCreateTarget(Vector3 warden, out WardenSpawnTarget target)
        {
            foreach (var candidate in GetCandidates(warden))
            {
                if (TryGround(candidate, out Vector3 position))
                {
                    target = CreateTarget(warden, position);
                    return true;
                }
            }
            target = default;
            return false;
        }

        internal static void AlignPlayer(Player player, WardenSpawnTarget target)
        {
            player.transform.rotation = target.Rotation;
            if (player.m_eye != null)
            {
                // Aims from the player's current eye position at a point 2.4 above the Warden's
                // stored position.
                Vector3 eye = target.Warden + Vector3.up * WardenEyeHeight
                    - player.m_eye.position;
                if (ApplyLookDirection(player, target, eye)) return;
            }
            // Used when there is no eye transform or the aim vector is too short. The player keeps
            // the body yaw with a level view.
            player.SetMouseLookForward(true);
            player.SetMouseLook(Vector2.zero);
            player.FaceLookDirection();
        }

        private static bool ApplyLookDirection(Player player,
            WardenSpawnTarget target, Vector3 direction)
        {
            // Rejects vectors too short to normalize meaningfully, so the caller falls back to a
            // level view.
            if (direction.sqrMagnitude <= 0.001f) return false;
            Vector3 euler = Quaternion.LookRotation(direction.normalized).eulerAngles;
            float pitch = euler.x;
            // eulerAngles.x lies in [0, 360), so it is wrapped to a signed angle: 350 becomes -10,
            // while 20 stays 20.
            if (pitch > 180f) pitch -= 360f;
            player.transform.rotation = target.Rotation;
            player.SetMouseLookForward(true);
            player.SetMouseLook(new Vector2(0f, -pitch));
            player.FaceLookDirection();
            return true;
        }

        private static WardenSpawnTarget CreateTarget(Vector3 warden, Vector3 position)
        {
            Vector3 toWarden = warden - position;
            // Drops the height difference so the yaw never tilts the player. When the point sits
            // almost directly above or below the Warden, identity is used.
            toWarden.y = 0f;
            Quaternion rotation = toWarden.sqrMagnitude > 0.001f
                ? Quaternion.LookRotation(toWarden.normalized, Vector3.up)
                : Quaternion.identity;
            return new WardenSpawnTarget(warden, position, rotation);
        }

        private static bool TryGround(Vector3 candidate, out Vector3 position)
        {
            position = candidate;
            // Unloaded areas are rejected before ground data is read, so only terrain that is
            // already streamed in counts.
            if (!ZNetScene.instance.IsAreaReady(candidate)) return false;
            ZoneSystem.instance.GetGroundData(ref position, out _, out Heightmap.Biome biome,
                out _, out Heightmap heightmap);
            // Only Meadows ground with a heightmap is accepted. Points that miss the heightmap or
            // fall in other biomes fail.
            if (heightmap == null || biome != Heightmap.Biome.Meadows) return false;
            position += Vector3.up * 0.5f;
            return IsClear(position);
        }

        private static bool IsClear(Vector3 position)
        {
            Vector3 bottom = position + Vector3.up * PlayerClearanceRadius;
            Vector3 top = position + Vector3.up * PlayerClearanceHeight;
            // Any non-trigger collider on the listed layers blocks the spot, including characters
            // and built pieces.
            return !Physics.CheckCapsule(bottom, top, PlayerClearanceRadius,
                SpawnBlockMask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Lazily yields 48 points: every angle at distance 4, then at 3, then at 5. Angles fan out
        /// from 0 by alternating sign, ending at 180. Earlier points win.
        /// </summary>
        private static IEnumerable<Vector3> GetCandidates(Vector3 warden)
        {
            float[] distances = { PreferredDistance, 3f, 5f };
            float[] angles = { 0f, 15f, -15f, 30f, -30f, 45f, -45f, 60f, -60f,
                90f, -90f, 120f, -120f, 150f, -150f, 180f };
            foreach (float distance in distances)
                foreach (float angle in angles)
                    yield return CreateCandidate(warden, distance, angle);
        }

        private static Vector3 CreateCandidate(Vector3 warden, float distance, float angle)
        {
            // The angle is a yaw measured from world +Z, not from the Warden's facing. For
            // example, angle 90 and distance 4 give warden + (4, 0, 0).
            return warden + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * distance;
        }
    }
}

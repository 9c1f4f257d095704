/*
 * Places each player's first spawn at one of five Warden base positions, with the server handing
 * out the slots in rotation. Handle runs on the client during spawn-point lookup. It starts over
 * when the player or world changes, sends a request RPC, and on later calls picks and resolves the
 * spawn once the reply has come back and the area has loaded. The server answers from counters
 * stored on the primary ward's ZDO. Update must run regularly: it registers the RPCs on each new
 * ZRoutedRpc instance and turns the player toward the target shortly after arrival.
 */
using System.Collections.Generic;
using UnityEngine;

namespace QuateLor.WardenGameMode
{
    internal static class InitialSpawnSelector
    {
        internal const int SpawnCount = 5;
        private const string RequestRpc = "QuateLor_Warden_RequestSpawnAssignment";
        private const string ReceiveRpc = "QuateLor_Warden_ReceiveSpawnAssignment";
        private const string LastAssignmentKey = "QuateLor_Warden_LastSpawnAssignment";

        /// <summary>
        /// The player ID XORed with the world UID; it names the player and world pair that the
        /// cached assignment and selection belong to.
        /// </summary>
        private static long selectionKey;
        /// <summary>
        /// Zero-based slot from the server; -1 means no valid reply yet.
        /// </summary>
        private static int assignedSpawnIndex = -1;
        private static WardenSpawnTarget selectedSpawn;
        private static bool spawnSelected;
        private static bool pendingRotation;
        private static float rotationDeadline;
        private static bool assignmentRequested;
        private static ZRoutedRpc registeredRpc;

        private static void RPC_RequestSpawnAssignment(long sender, ZPackage package)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
            {
                return;
            }

            long playerId = package.ReadLong();
            long key = package.ReadLong();
            ZDO ward = SafeZoneService.GetPrimaryWardZdo();
            // GetOrCreateAssignment returns 1 to SpawnCount, so subtracting one gives the
            // zero-based index; with no ward the client gets -1, which it rejects.
            int index = ward == null ? -1 : GetOrCreateAssignment(ward, playerId) - 1;
            SendSpawnAssignment(sender, key, index);
        }

        private static void RPC_ReceiveSpawnAssignment(long sender, ZPackage package)
        {
            long key = package.ReadLong();
            int index = package.ReadInt();
            // Cleared before the checks, so a stale or rejected reply still lets the next Handle
            // call send a new request.
            assignmentRequested = false;

            // Replies meant for an earlier player or world key, and indices outside 0 to 4, are
            // dropped.
            if (key != selectionKey || index < 0 || index >= SpawnCount)
            {
                return;
            }

            assignedSpawnIndex = index;
            WardenGameModePlugin.Log.LogDebug($"Received initial spawn assignment {index + 1} from peer {sender}.");
        }

        internal static void Update()
        {
            RegisterRpcs();
            ApplyPendingRotation();
        }

        internal static bool HasActiveSelection(PlayerProfile profile)
        {
            // True only when the cached state belongs to this profile in the current world and a
            // valid assignment has arrived.
            return profile != null
                && ZNet.instance != null
                && selectionKey == (profile.GetPlayerID() ^ ZNet.instance.GetWorldUID())
                && assignedSpawnIndex >= 0;
        }

        internal static bool TryGetAssignedSpawnPoint(out Vector3 position)
        {
            // The position is written even when nothing is selected, so callers must check the
            // return value.
            position = selectedSpawn.Position;
            return spawnSelected;
        }

        internal static bool Handle(PlayerProfile profile, ref Vector3 point, ref bool usedLogoutPoint, ref bool result)
        {
            List<Vector3> wards = SafeZoneService.GetBasePositions();
            // The outputs are cleared first, so every early return reports no point and no result.
            SetPendingResult(ref point, ref usedLogoutPoint, ref result);

            // On a client, GetBasePositions reads the synced list, so nothing happens until at
            // least five base zones are known.
            if (wards.Count < SpawnCount)
            {
                return false;
            }

            long key = profile.GetPlayerID() ^ ZNet.instance.GetWorldUID();
            ResetSelectionIfNeeded(key);

            if (assignedSpawnIndex < 0)
            {
                // The first call only sends the request; later calls keep returning false until
                // the reply sets assignedSpawnIndex.
                RequestAssignment(profile.GetPlayerID(), key);
                return false;
            }

            if (!spawnSelected)
            {
                SelectSpawn(wards);
            }

            return ResolveSpawn(ref point, ref result);
        }

        private static bool ResolveSpawn(ref Vector3 point, ref bool result)
        {
            // Moving the reference position makes the zones around the target load; until they are
            // ready, the method returns false and waits for the next call.
            ZNet.instance.SetReferencePosition(selectedSpawn.Position);
            if (!ZNetScene.instance.IsAreaReady(selectedSpawn.Position))
            {
                return false;
            }

            // If no placement target can be built, the method returns true and leaves result
            // false.
            if (!WardenSpawnPlacement.TryCreateTarget(selectedSpawn.Warden, out WardenSpawnTarget target))
            {
                return true;
            }

            selectedSpawn = target;
            point = target.Position;
            result = true;
            pendingRotation = true;
            // AlignPlayer gets five seconds of game time after the spawn point is reported.
            rotationDeadline = Time.time + 5f;
            return false;
        }

        private static void SelectSpawn(List<Vector3> wards)
        {
            // The clamp keeps the index inside the list; with five or more bases, the server's
            // index of 0 to 4 is unchanged.
            int index = Mathf.Clamp(assignedSpawnIndex, 0, wards.Count - 1);
            selectedSpawn = WardenSpawnPlacement.CreateDefaultTarget(wards[index]);
            spawnSelected = true;
            WardenGameModePlugin.Log.LogInfo($"Selected initial Warden spawn {index + 1} at " +
                $"X={selectedSpawn.Position.x:0.0}, Z={selectedSpawn.Position.z:0.0}.");
        }

        private static void ResetSelectionIfNeeded(long key)
        {
            // A new key means a different player or world, so every cached step below starts over.
            if (selectionKey == key)
            {
                return;
            }

            selectionKey = key;
            spawnSelected = false;
            pendingRotation = false;
            assignmentRequested = false;
            assignedSpawnIndex = -1;
        }

        private static void RequestAssignment(long playerId, long key)
        {
            RegisterRpcs();
            // assignmentRequested stops duplicate requests while one is in flight; a reply, a
            // reset or a new RPC instance clears it.
            if (assignmentRequested || ZRoutedRpc.instance == null)
            {
                return;
            }

            assignmentRequested = true;
            ZPackage package = new();
            package.Write(playerId);
            package.Write(key);
            ZRoutedRpc.instance.InvokeRoutedRPC(RequestRpc, package);
            WardenGameModePlugin.Log.LogDebug($"Requested an initial spawn assignment for player {playerId}.");
        }

        private static void RegisterRpcs()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || registeredRpc == rpc)
            {
                return;
            }

            rpc.Register<ZPackage>(RequestRpc, RPC_RequestSpawnAssignment);
            rpc.Register<ZPackage>(ReceiveRpc, RPC_ReceiveSpawnAssignment);
            registeredRpc = rpc;
            // A new RPC instance means a new session, so an earlier request that got no answer can
            // be sent again.
            assignmentRequested = false;
        }

        private static int GetOrCreateAssignment(ZDO ward, long playerId)
        {
            // Stored values from 1 to SpawnCount count as an existing assignment; 0, the default,
            // means none.
            int playerKey = $"QuateLor_Warden_SpawnAssignment_{playerId}".GetStableHashCode();
            int assignment = ward.GetInt(playerKey, 0);
            if (assignment >= 1 && assignment <= SpawnCount)
            {
                return assignment;
            }

            // Slots rotate after the last one handed out: a last value of 0 gives 1, 3 gives 4,
            // and 5 gives 1. The result is saved both for this player and as the new last
            // assignment.
            assignment = ward.GetInt(LastAssignmentKey.GetStableHashCode(), 0) % SpawnCount + 1;
            ward.Set(playerKey, assignment);
            ward.Set(LastAssignmentKey.GetStableHashCode(), assignment);
            WardenGameModePlugin.Log.LogInfo($"Assigned initial Warden spawn {assignment} to player {playerId}.");
            return assignment;
        }

        private static void SendSpawnAssignment(long peer, long key, int index)
        {
            ZPackage package = new();
            package.Write(key);
            package.Write(index);
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, ReceiveRpc, package);
        }

        private static void SetPendingResult(ref Vector3 point, ref bool usedLogoutPoint, ref bool result)
        {
            point = Vector3.zero;
            usedLogoutPoint = false;
            result = false;
        }

        private static void ApplyPendingRotation()
        {
            Player player = Player.m_localPlayer;
            if (!pendingRotation || player == null)
            {
                return;
            }

            if (Time.time > rotationDeadline)
            {
                pendingRotation = false;
                return;
            }

            // Waits until the player is within 10 units (100 squared) of the target before turning
            // them.
            if ((player.transform.position - selectedSpawn.Position).sqrMagnitude > 100f)
            {
                return;
            }

            WardenSpawnPlacement.AlignPlayer(player, selectedSpawn);
            pendingRotation = false;
        }
    }
}

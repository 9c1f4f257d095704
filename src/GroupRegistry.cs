/*
 * Keeps a client-side copy of which player IDs share a group, as sent by the server, so other code
 * can ask whether two players are together. Update runs every frame: whenever the ZRoutedRpc
 * instance changes it registers the sync handler on the new instance and wipes all cached state.
 * It then asks for a snapshot at most once every two seconds until one arrives. The sync handler
 * accepts packages only from the server and replaces the whole membership map, which AreTogether
 * then reads. Reset drops the registration so the next Update starts over.
 */
using System.Collections.Generic;
using UnityEngine;

namespace QuateLor.WardenGameMode
{
    internal static class GroupRegistry
    {
        private const string RequestRpc = "QuateLor_WardenGameMode_RequestGroups";
        private const string SyncRpc = "QuateLor_WardenGameMode_SyncGroups";

        /// <summary>
        /// Player ID to group number, filled only by RPC_SyncGroups; empty until the first snapshot
        /// arrives.
        /// </summary>
        private static readonly Dictionary<long, int> Memberships = new Dictionary<long, int>();
        /// <summary>
        /// The instance the sync handler was registered on; comparing against it detects a new
        /// connection or session.
        /// </summary>
        private static ZRoutedRpc registeredRpc;
        /// <summary>
        /// Unscaled time before which no new request is sent.
        /// </summary>
        private static float nextRequest;
        private static bool hasSnapshot;

        internal static void Update()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null)
            {
                return;
            }

            // A new ZRoutedRpc instance carries no handlers and the old memberships belong to the
            // previous session, so the handler is registered again and all state is reset.
            if (registeredRpc != rpc)
            {
                rpc.Register<ZPackage>(SyncRpc, RPC_SyncGroups);
                registeredRpc = rpc;
                Memberships.Clear();
                hasSnapshot = false;
                nextRequest = 0f;
            }

            RequestIfNeeded();
        }

        /// <summary>
        /// True only when both IDs are non-zero, both are in the map and both map to the same
        /// group; for example {5→2, 9→2} gives true for (5, 9), while {5→2, 9→3} or a missing ID
        /// gives false.
        /// </summary>
        internal static bool AreTogether(long first, long second)
        {
            return first != 0
                && second != 0
                && Memberships.TryGetValue(first, out int firstGroup)
                && Memberships.TryGetValue(second, out int secondGroup)
                && firstGroup == secondGroup;
        }

        /// <summary>
        /// Clearing registeredRpc makes the next Update register the handler again even if the same
        /// instance is still live.
        /// </summary>
        internal static void Reset()
        {
            registeredRpc = null;
            Memberships.Clear();
            hasSnapshot = false;
            nextRequest = 0f;
        }

        private static void RequestIfNeeded()
        {
            // Once any snapshot is held, requests stop, even when that snapshot listed no members.
            if (hasSnapshot || Time.unscaledTime < nextRequest || ZNet.instance == null || ZRoutedRpc.instance == null)
            {
                return;
            }

            // The server sends the request to everybody, clients send it to their server peer.
            // A client that knows no server peer yet retries on a later frame.
            long target = ZNet.instance.IsServer() ? ZRoutedRpc.Everybody : ZNet.instance.GetServerPeer()?.m_uid ?? 0;
            if (target == 0 && !ZNet.instance.IsServer())
            {
                return;
            }

            // Unscaled time keeps the two-second retry running when the game's time scale is
            // changed or zero.
            nextRequest = Time.unscaledTime + 2f;
            ZRoutedRpc.instance.InvokeRoutedRPC(target, RequestRpc);
        }

        private static bool IsFromServer(long sender)
        {
            ZNet net = ZNet.instance;
            if (net == null)
            {
                return false;
            }

            // On the server the only accepted sender is its own UID; on a client it is the server
            // peer, and with no known peer nothing is accepted.
            long server = net.IsServer() ? net.GetUID() : net.GetServerPeer()?.m_uid ?? 0;
            return server != 0 && sender == server;
        }

        private static void RPC_SyncGroups(long sender, ZPackage package)
        {
            if (!IsFromServer(sender))
            {
                WardenGameModePlugin.Log.LogDebug($"Ignored Socialize group memberships from non-server peer {sender}.");
                return;
            }

            // The package is an int count followed by that many (long ID, int group) pairs; a
            // repeated ID keeps its last group and a count of zero or less leaves the map empty.
            Memberships.Clear();
            int count = package.ReadInt();
            for (int i = 0; i < count; i++)
            {
                Memberships[package.ReadLong()] = package.ReadInt();
            }
            hasSnapshot = true;
            WardenGameModePlugin.Log.LogDebug($"Received {count} Socialize group memberships from peer {sender}.");
        }
    }
}

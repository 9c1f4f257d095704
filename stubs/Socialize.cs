// Replacement of the group plug-in (QuateLor.Socialize), the plug-in's soft dependency: on the server
// it answers a request for the group memberships with the sync package, from a table of groups that
// it keeps.
using System.Collections.Generic;
using BepInEx;

namespace QuateLor.Socialize
{
    [BepInPlugin("QuateLor.Socialize", "QuateLor.Socialize", "1.0.0")]
    public sealed class SocializePlugin : BaseUnityPlugin
    {
        private const string RequestRpc = "QuateLor_WardenGameMode_RequestGroups";
        private const string SyncRpc = "QuateLor_WardenGameMode_SyncGroups";

        /// <summary>
        /// Group id by player id.
        /// </summary>
        public static readonly Dictionary<long, int> Groups = new();

        private ZRoutedRpc registeredRpc;

        private void Update()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc != null && rpc != registeredRpc && ZNet.instance != null && ZNet.instance.IsServer())
            {
                rpc.Register(RequestRpc, RPC_RequestGroups);
                registeredRpc = rpc;
            }
        }

        private static void RPC_RequestGroups(long sender)
        {
            ZPackage package = new();
            package.Write(Groups.Count);
            foreach (KeyValuePair<long, int> membership in Groups)
            {
                package.Write(membership.Key);
                package.Write(membership.Value);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, SyncRpc, package);
        }
    }
}

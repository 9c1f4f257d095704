// Stand-in for the game's server list and matchmaking: LocalServerList, ServerJoinData and its
// dedicated form, ServerData, SteamworksMatchmaking, MultiBackendMatchmaking, NetworkingUtils and
// Splatform.PlatformUserID. No address is ever looked up or contacted: a host name resolves only
// through the cache that the host fills.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Net;

namespace Splatform
{
    public readonly struct PlatformUserID
    {
    }
}

public static class NetworkingUtils
{
    public readonly record struct IPv6Address(ulong High, ulong Low)
    {
        /// <summary>
        /// An IPv4 address is held in its IPv6-mapped form.
        /// </summary>
        public IPv6Address(IPAddress address) : this(Half(address, 0), Half(address, 8))
        {
        }

        private static ulong Half(IPAddress address, int offset)
        {
            return BinaryPrimitives.ReadUInt64BigEndian(address.MapToIPv6().GetAddressBytes().AsSpan(offset));
        }
    }
}

public enum ServerJoinDataType
{
    Invalid,
    Dedicated
}

/// <summary>
/// A dedicated server by IPv4 address or by host name, and its port; equal when form and values are.
/// </summary>
public readonly record struct ServerJoinDataDedicated
{
    public readonly ushort m_port;
    private readonly string host;
    private readonly uint address;

    public ServerJoinDataDedicated(uint address, ushort port)
    {
        this.address = address;
        m_port = port;
    }

    public ServerJoinDataDedicated(string host, ushort port)
    {
        this.host = host;
        m_port = port;
    }

    public string GetHost() => host ?? ToIPAddress(address).ToString();

    /// <summary>
    /// The address, or a host name that is an address literal; a name is not looked up.
    /// </summary>
    public bool TryGetIPAddress(out NetworkingUtils.IPv6Address ip)
    {
        IPAddress parsed = null;
        bool known = host == null || IPAddress.TryParse(host, out parsed);
        ip = known ? new NetworkingUtils.IPv6Address(parsed ?? ToIPAddress(address)) : default;
        return known;
    }

    public override string ToString() => $"{GetHost()}:{m_port}";

    private static IPAddress ToIPAddress(uint value)
    {
        return new IPAddress(new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value });
    }
}

public readonly record struct ServerJoinData
{
    public readonly ServerJoinDataType m_type;

    public ServerJoinData(ServerJoinDataDedicated dedicated)
    {
        m_type = ServerJoinDataType.Dedicated;
        Dedicated = dedicated;
    }

    public ServerJoinDataDedicated Dedicated { get; }

    public bool IsValid => m_type != ServerJoinDataType.Invalid;

    public override string ToString() => IsValid ? Dedicated.ToString() : "invalid";
}

public sealed class ServerData
{
    public ServerJoinData m_joinData;
}

/// <summary>
/// A server list of the main menu; its saved entries are the ones the player keeps.
/// </summary>
public sealed class LocalServerList
{
    public LocalServerList(string displayName)
    {
        DisplayName = displayName;
    }

    public string DisplayName { get; }

    public List<ServerJoinData> SavedEntries { get; } = new();

    public void GetFilteredListInternal(string filter, List<ServerJoinData> resultOutput)
    {
        resultOutput.AddRange(SavedEntries.FindAll(entry => entry.ToString().Contains(filter)));
    }
}

public sealed class SteamworksMatchmaking
{
    private ServerJoinData m_activeDedicatedSearch;

    public SteamworksMatchmaking(ServerJoinData search)
    {
        m_activeDedicatedSearch = search;
    }

    /// <summary>
    /// The reply that ended the search; null while none has.
    /// </summary>
    public ServerData FoundServer { get; private set; }

    /// <summary>
    /// A reply for the server searched for ends the search; another one is not taken.
    /// </summary>
    public void OnServerPingCompleted(ServerData serverData)
    {
        if (m_activeDedicatedSearch.IsValid && serverData.m_joinData == m_activeDedicatedSearch)
        {
            FoundServer = serverData;
            m_activeDedicatedSearch = default;
        }
    }
}

public static class MultiBackendMatchmaking
{
    /// <summary>
    /// Host names already resolved, filled by the host.
    /// </summary>
    public static Dictionary<string, NetworkingUtils.IPv6Address> ResolvedHosts { get; } = new();

    public static bool GetServerIPCached(ServerJoinDataDedicated server, out NetworkingUtils.IPv6Address? ip)
    {
        bool known = server.TryGetIPAddress(out NetworkingUtils.IPv6Address literal);
        ip = known ? literal : ResolvedHosts.TryGetValue(server.GetHost(), out NetworkingUtils.IPv6Address cached) ? cached : null;
        return ip.HasValue;
    }
}

/*
 * Holds the description of one network adapter as plain settable properties, with IPv4 and IPv6
 * addresses side by side and flags for which of the two it supports. Text and array members start
 * empty rather than null, so readers need no null checks.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;

namespace TcpWorks
{
    /// <summary>
    /// Information about a network adapter (IPv4 and IPv6 support)
    /// </summary>
    public class NetworkAdapterInfo
    {
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public string PhysicalAddress { get; set; } = string.Empty;
        public string IPAddress { get; set; } = string.Empty;
        public string IPv6Address { get; set; } = string.Empty;
        public string SubnetMask { get; set; } = string.Empty;
        public string Gateway { get; set; } = string.Empty;
        public string[] DNSServers { get; set; } = Array.Empty<string>();
        public int Index { get; set; }
        public bool DHCPEnabled { get; set; }
        public long Speed { get; set; }
        public string Status { get; set; } = string.Empty;
        /// <summary>
        /// Independent flags, so an adapter can report both protocols at once.
        /// </summary>
        public bool SupportsIPv4 { get; set; }
        public bool SupportsIPv6 { get; set; }
    }
}

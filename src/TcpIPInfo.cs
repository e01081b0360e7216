/*
 * Provides DNS lookups, local address lists, ping and network adapter details through properties,
 * events and plain return values. Each forward or reverse lookup takes a new request id and counts
 * as pending while the DNS call runs. On success it overwrites the shared host properties, and it
 * raises OnRequestComplete whether it succeeds or fails; failures also go through SetError, which
 * raises OnError. RefreshAdapters builds the adapter list in the constructor and again in Reset,
 * and the Adapter* properties read whichever entry AdapterIndex selects. Events pass through
 * FireEvent, which posts them to the captured SynchronizationContext when TcpSettings asks for
 * UI-thread marshalling. After Dispose, the four lookup entry points throw
 * ObjectDisposedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace TcpWorks;

public class TcpIPInfo : ITcpComponent, IDisposable
{
    /// <summary>
    /// Captured once at construction. A context set in TcpSettings takes precedence over the
    /// constructing thread's current one. When both are null, events run inline on whatever thread
    /// raised them.
    /// </summary>
    private readonly SynchronizationContext? _syncContext;

    // Configuration
    private readonly Dictionary<string, string> _configSettings = new(StringComparer.OrdinalIgnoreCase);

    // Request ID management
    private int _requestIdCounter;
    /// <summary>
    /// Changed through Interlocked: it is raised before each DNS call and lowered in that call's
    /// finally block, so overlapping lookups count correctly.
    /// </summary>
    private int _pendingRequests;

    // Properties
    public int RequestId { get; private set; }
    public int PendingRequests => _pendingRequests;

    // Host properties
    public string HostName { get; private set; } = string.Empty;
    public string HostAddress { get; private set; } = string.Empty;
    public string[] OtherAddresses { get; private set; } = Array.Empty<string>();
    /// <summary>
    /// Calls Dns.GetHostName on every read; nothing is cached.
    /// </summary>
    public string LocalHost => Dns.GetHostName();
    public string[] HostAliases { get; private set; } = Array.Empty<string>();

    // Adapter management
    private readonly List<NetworkAdapterInfo> _adapters = new();
    private int _adapterIndex;

    // DNS
    public string DNSServer { get; set; } = string.Empty;

    // Adapter properties (for current adapter)
    public int AdapterCount => _adapters.Count;

    public int AdapterIndex
    {
        get => _adapterIndex;
        set
        {
            // Out-of-range values are ignored without error. With three adapters, setting 3 or -1
            // leaves the current index unchanged.
            if (value >= 0 && value < _adapters.Count)
            {
                _adapterIndex = value;
            }
        }
    }

    public string AdapterName => CurrentAdapter?.Name ?? string.Empty;
    public string AdapterDescription => CurrentAdapter?.Description ?? string.Empty;
    public string AdapterType => CurrentAdapter?.Type ?? string.Empty;
    public string AdapterIPAddress => CurrentAdapter?.IPAddress ?? string.Empty;
    public string AdapterIPv6Address => CurrentAdapter?.IPv6Address ?? string.Empty;
    public string AdapterMAC => CurrentAdapter?.PhysicalAddress ?? string.Empty;
    public string AdapterPhysicalAddress => AdapterMAC;
    public string AdapterSubnetMask => CurrentAdapter?.SubnetMask ?? string.Empty;
    public string AdapterGateway => CurrentAdapter?.Gateway ?? string.Empty;
    public string[] AdapterDNSServers => CurrentAdapter?.DNSServers ?? Array.Empty<string>();
    public bool AdapterDHCPEnabled => CurrentAdapter?.DHCPEnabled ?? false;
    public string AdapterStatus => CurrentAdapter?.Status ?? string.Empty;
    public long AdapterSpeed => CurrentAdapter?.Speed ?? 0;

    /// <summary>
    /// Returns null while the index is -1, which RefreshAdapters sets when no adapters exist. The
    /// Adapter* properties then fall back to empty strings, an empty array, false or 0.
    /// </summary>
    public NetworkAdapterInfo? CurrentAdapter
    {
        get
        {
            if (_adapterIndex < 0 || _adapterIndex >= _adapters.Count)
                return null;
            return _adapters[_adapterIndex];
        }
    }

    /// <summary>
    /// The wrapper reads the live list, so a later RefreshAdapters changes what holders of this
    /// view see.
    /// </summary>
    public IReadOnlyList<NetworkAdapterInfo> Adapters => _adapters.AsReadOnly();

    // Error handling
    public string LastError { get; private set; } = string.Empty;
    public int LastErrorCode { get; private set; }

    // Events
    public event EventHandler<RequestCompleteEventArgs>? OnRequestComplete;
    public event EventHandler<TcpErrorEventArgs>? OnError;

    // Constructor
    public TcpIPInfo()
    {
        _syncContext = TcpSettings.SynchronizationContext ?? SynchronizationContext.Current;
        RefreshAdapters();
    }

    /// <summary>
    /// Get or set config/runtime setting
    /// </summary>
    public string Config(string setting, string value)
    {
        // A null or empty value means read, so a setting can never be stored as empty. Keys ignore
        // case: after Config("Timeout", "30"), Config("timeout", "") returns "30", and an unknown
        // key returns an empty string.
        if (string.IsNullOrEmpty(value))
        {
            return _configSettings.TryGetValue(setting, out var result) ? result : string.Empty;
        }
        _configSettings[setting] = value;
        return value;
    }

    /// <summary>
    /// Reset all state
    /// </summary>
    public void Reset()
    {
        HostName = string.Empty;
        HostAddress = string.Empty;
        OtherAddresses = Array.Empty<string>();
        HostAliases = Array.Empty<string>();
        // Only the visible RequestId goes back to 0; _requestIdCounter keeps counting, so the next
        // lookup continues the earlier sequence.
        RequestId = 0;
        _pendingRequests = 0;
        // Set to 0 before the refresh, which changes it to -1 if no adapters are found.
        _adapterIndex = 0;
        LastErrorCode = 0;
        LastError = string.Empty;
        RefreshAdapters();
    }

    /// <summary>
    /// Resolve hostname to IP addresses (fire-and-forget wrapper)
    /// </summary>
    public void ResolveName(string hostName)
    {
        // Checked here as well, because inside the async method the exception would land in the
        // discarded task instead of reaching the caller.
        ThrowIfDisposed();
        // The task is discarded; the async method catches its own failures, and results arrive
        // only through OnRequestComplete and the host properties.
        _ = ResolveNameAsync(hostName);
    }

    /// <summary>
    /// Resolve hostname to IP addresses
    /// </summary>
    public async Task<string[]> ResolveNameAsync(string hostName)
    {
        ThrowIfDisposed();
        
        // Taking the id atomically gives concurrent lookups distinct ids. RequestId holds only the
        // most recently started one, while each event carries its own id.
        var requestId = Interlocked.Increment(ref _requestIdCounter);
        RequestId = requestId;
        Interlocked.Increment(ref _pendingRequests);
        
        try
        {
            var entry = await Dns.GetHostEntryAsync(hostName);
            
            HostName = entry.HostName;
            var addresses = entry.AddressList.Select(a => a.ToString()).ToArray();
            // Splits the list so addresses [a, b, c] give HostAddress a and OtherAddresses [b, c].
            // An empty list leaves both empty.
            HostAddress = addresses.Length > 0 ? addresses[0] : string.Empty;
            OtherAddresses = addresses.Length > 1 ? addresses.Skip(1).ToArray() : Array.Empty<string>();
            HostAliases = entry.Aliases;
            
            // Operation 1 marks a forward lookup, and status 0 marks success.
            FireEvent(OnRequestComplete, new RequestCompleteEventArgs(
                requestId, 1, HostName, addresses, HostAliases, 0, ""));
            
            return addresses;
        }
        catch (Exception ex)
        {
            // Failure is reported, not thrown: error code 1, then an event that carries the
            // hostName passed in, empty lists, status 1 and the exception message.
            SetError(1, $"DNS resolution failed: {ex.Message}", ex);
            FireEvent(OnRequestComplete, new RequestCompleteEventArgs(
                requestId, 1, hostName, Array.Empty<string>(), Array.Empty<string>(), 1, ex.Message));
            return Array.Empty<string>();
        }
        finally
        {
            Interlocked.Decrement(ref _pendingRequests);
        }
    }

    /// <summary>
    /// Resolve IP address to hostname (fire-and-forget wrapper)
    /// </summary>
    public void ResolveAddress(string ipAddress)
    {
        ThrowIfDisposed();
        _ = ResolveAddressAsync(ipAddress);
    }

    /// <summary>
    /// Resolve IP address to hostname
    /// </summary>
    public async Task<string> ResolveAddressAsync(string ipAddress)
    {
        ThrowIfDisposed();
        
        var requestId = Interlocked.Increment(ref _requestIdCounter);
        RequestId = requestId;
        Interlocked.Increment(ref _pendingRequests);
        
        try
        {
            // Passing an IP literal to GetHostEntryAsync makes it perform a reverse lookup.
            var entry = await Dns.GetHostEntryAsync(ipAddress);
            
            HostName = entry.HostName;
            // HostAddress keeps the caller's string unchanged. OtherAddresses drops only exact
            // string matches, so the same address written in a different form stays in the list.
            HostAddress = ipAddress;
            var addresses = entry.AddressList.Select(a => a.ToString()).ToArray();
            OtherAddresses = addresses.Where(a => a != ipAddress).ToArray();
            HostAliases = entry.Aliases;
            
            FireEvent(OnRequestComplete, new RequestCompleteEventArgs(
                requestId, 2, HostName, addresses, HostAliases, 0, ""));
            
            return HostName;
        }
        catch (Exception ex)
        {
            SetError(2, $"Reverse DNS failed: {ex.Message}", ex);
            // On failure the event carries the queried address as its only address, with operation
            // and status both 2.
            FireEvent(OnRequestComplete, new RequestCompleteEventArgs(
                requestId, 2, string.Empty, new[] { ipAddress }, Array.Empty<string>(), 2, ex.Message));
            return string.Empty;
        }
        finally
        {
            Interlocked.Decrement(ref _pendingRequests);
        }
    }

    /// <summary>
    /// Get local IPv4 addresses
    /// </summary>
    public string[] GetLocalAddresses()
    {
        try
        {
            // Blocks the caller. Any failure returns an empty array and sets no LastError.
            var hostEntry = Dns.GetHostEntry(Dns.GetHostName());
            return hostEntry.AddressList
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => a.ToString())
                .ToArray();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Get local IPv6 addresses
    /// </summary>
    public string[] GetLocalIPv6Addresses()
    {
        try
        {
            var hostEntry = Dns.GetHostEntry(Dns.GetHostName());
            return hostEntry.AddressList
                .Where(a => a.AddressFamily == AddressFamily.InterNetworkV6)
                .Select(a => a.ToString())
                .ToArray();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Refresh adapter list
    /// </summary>
    public void RefreshAdapters()
    {
        // Cleared first, so a failed enumeration leaves an empty or partial list, not stale
        // entries.
        _adapters.Clear();
        
        try
        {
            var interfaces = NetworkInterface.GetAllNetworkInterfaces();
            var index = 0;
            
            foreach (var ni in interfaces)
            {
                // Each interface is added exactly once, so Index always equals the adapter's
                // position in _adapters.
                var adapter = new NetworkAdapterInfo
                {
                    Index = index++,
                    Name = ni.Name,
                    Description = ni.Description,
                    Type = ni.NetworkInterfaceType.ToString(),
                    Status = ni.OperationalStatus.ToString(),
                    Speed = ni.Speed,
                    SupportsIPv4 = ni.Supports(NetworkInterfaceComponent.IPv4),
                    SupportsIPv6 = ni.Supports(NetworkInterfaceComponent.IPv6)
                };

                // Get MAC address
                var macAddress = ni.GetPhysicalAddress();
                if (macAddress != null)
                {
                    var bytes = macAddress.GetAddressBytes();
                    if (bytes.Length > 0)
                    {
                        // Formats each byte as two hex digits joined by colons; bytes 00 1A 2B
                        // give "00:1A:2B". An empty address leaves PhysicalAddress unset.
                        adapter.PhysicalAddress = string.Join(":", bytes.Select(b => b.ToString("X2")));
                    }
                }

                // Get IP addresses
                try
                {
                    var props = ni.GetIPProperties();
                    
                    foreach (var unicast in props.UnicastAddresses)
                    {
                        if (unicast.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            // The first IPv4 unicast address wins, and its mask is taken with it.
                            if (string.IsNullOrEmpty(adapter.IPAddress))
                            {
                                adapter.IPAddress = unicast.Address.ToString();
                                adapter.SubnetMask = unicast.IPv4Mask?.ToString() ?? string.Empty;
                            }
                        }
                        else if (unicast.Address.AddressFamily == AddressFamily.InterNetworkV6)
                        {
                            // Link-local IPv6 addresses are skipped in favour of the first
                            // routable one.
                            if (string.IsNullOrEmpty(adapter.IPv6Address) && !unicast.Address.IsIPv6LinkLocal)
                            {
                                adapter.IPv6Address = unicast.Address.ToString();
                            }
                        }
                    }

                    // Gateway
                    var gateways = props.GatewayAddresses;
                    if (gateways.Count > 0)
                    {
                        // Only the first gateway is kept.
                        adapter.Gateway = gateways[0].Address.ToString();
                    }

                    // DNS
                    adapter.DNSServers = props.DnsAddresses
                        .Select(a => a.ToString())
                        .ToArray();

                    // DHCP
                    adapter.DHCPEnabled = props.GetIPv4Properties()?.IsDhcpEnabled ?? false;
                }
                catch
                {
                    // Ignore errors for individual adapters
                }

                // Added even when reading its IP properties failed, so such an adapter keeps only
                // its basic fields.
                _adapters.Add(adapter);
            }
        }
        catch (Exception ex)
        {
            // Code 3. The list keeps any adapters added before the failure.
            SetError(3, $"Failed to enumerate adapters: {ex.Message}", ex);
        }

        // Reset index if out of bounds
        if (_adapterIndex >= _adapters.Count)
        {
            // Runs only when the index is too high. An index already at -1 stays -1 even when
            // adapters later appear, until AdapterIndex or Reset changes it.
            _adapterIndex = _adapters.Count > 0 ? 0 : -1;
        }
    }

    /// <summary>
    /// Get adapter by name
    /// </summary>
    public NetworkAdapterInfo? GetAdapterByName(string name)
    {
        // Case-insensitive; returns the first match in enumeration order, or null.
        return _adapters.FirstOrDefault(a => a.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Get active adapters (with IP and up status)
    /// </summary>
    public IEnumerable<NetworkAdapterInfo> GetActiveAdapters()
    {
        // Compares against "Up", the string form of OperationalStatus.Up that RefreshAdapters
        // stored.
        return _adapters.Where(a => a.Status == "Up" && !string.IsNullOrEmpty(a.IPAddress));
    }

    /// <summary>
    /// Get primary adapter (first with gateway)
    /// </summary>
    public NetworkAdapterInfo? GetPrimaryAdapter()
    {
        // The first qualifying adapter in enumeration order wins, even if several have gateways.
        return _adapters.FirstOrDefault(a => 
            a.Status == "Up" && 
            !string.IsNullOrEmpty(a.IPAddress) && 
            !string.IsNullOrEmpty(a.Gateway));
    }

    /// <summary>
    /// Check if a string is a valid IP address
    /// </summary>
    public static bool IsValidIPAddress(string ip)
    {
        return IPAddress.TryParse(ip, out _);
    }

    /// <summary>
    /// Check if a string is a valid IPv4 address
    /// </summary>
    public static bool IsIPv4(string ip)
    {
        return IPAddress.TryParse(ip, out var addr) && addr.AddressFamily == AddressFamily.InterNetwork;
    }

    /// <summary>
    /// Check if a string is a valid IPv6 address
    /// </summary>
    public static bool IsIPv6(string ip)
    {
        return IPAddress.TryParse(ip, out var addr) && addr.AddressFamily == AddressFamily.InterNetworkV6;
    }

    /// <summary>
    /// Ping a host (async)
    /// </summary>
    public async Task<(bool success, long roundtripTime)> PingAsync(string host, int timeout = 5000)
    {
        try
        {
            using var ping = new Ping();
            // The timeout is in milliseconds. A reply that is not a success still returns its
            // RoundtripTime alongside false.
            var reply = await ping.SendPingAsync(host, timeout);
            return (reply.Status == IPStatus.Success, reply.RoundtripTime);
        }
        catch
        {
            // Any exception, such as an unresolvable host, gives (false, 0).
            return (false, 0);
        }
    }

    /// <summary>
    /// Ping a host (sync)
    /// </summary>
    public (bool success, long roundtripTime) Ping(string host, int timeout = 5000)
    {
        // Task.Run keeps the await off the caller's context, so blocking on GetResult from a UI
        // thread does not deadlock. The caller waits up to the timeout.
        return Task.Run(() => PingAsync(host, timeout)).GetAwaiter().GetResult();
    }

    private void SetError(int code, string message, Exception? ex = null)
    {
        // The error is stored before OnError fires, so handlers already see the new LastError and
        // LastErrorCode.
        LastErrorCode = code;
        LastError = message;
        FireEvent(OnError, new TcpErrorEventArgs(code, message, ex));
    }

    private void FireEvent<T>(EventHandler<T>? handler, T args) where T : EventArgs
    {
        if (handler == null) return;
        
        // Post returns at once and the handler runs later on the context's thread. Otherwise it
        // runs inline, which after an await can be a thread-pool thread.
        if (TcpSettings.MarshalEventsToUIThread && _syncContext != null)
        {
            _syncContext.Post(_ => handler(this, args), null);
        }
        else
        {
            handler(this, args);
        }
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(GetType().FullName);
    }

    private bool _disposed;

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // A second call does nothing.
        if (_disposed) return;
        
        // Only the adapter list is released. This class has no finalizer, so false arrives here
        // only from a derived class.
        if (disposing)
        {
            // Managed resources
            _adapters.Clear();
        }
        
        _disposed = true;
    }
}

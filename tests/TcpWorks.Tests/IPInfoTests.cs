/*
 * These tests cover TcpIPInfo: name and address lookups, adapter selection, address checks and
 * ping. OnRequestComplete and OnError events go into Inbox collections, which the tests then read
 * with Take. Lookups run against localhost and a reserved .invalid name, so no outside DNS server
 * has to answer.
 */
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace TcpWorks.Tests;

public class IPInfoTests
{
    private readonly TcpIPInfo _info = new();
    private readonly Inbox<RequestCompleteEventArgs> _completed = new();
    private readonly Inbox<TcpErrorEventArgs> _errors = new();

    public IPInfoTests()
    {
        TcpSettings.MarshalEventsToUIThread = false;
        _info.OnRequestComplete += (s, e) => _completed.Add(e);
        _info.OnError += (s, e) => _errors.Add(e);
    }

    [Fact]
    public async Task ResolveName_AndAddress_OnLoopback()
    {
        var addresses = await _info.ResolveNameAsync("localhost");
        // Once the awaited lookup returns, no request is left pending, and its completion event
        // carries the same RequestId and addresses.
        Assert.Equal(0, _info.PendingRequests);
        Assert.Contains(addresses, a => a == "127.0.0.1" || a == "::1");
        var done = _completed.Take();
        Assert.Equal((_info.RequestId, 0), (done.RequestId, done.ErrorCode));
        Assert.Equal(addresses, done.HostAddresses);

        Assert.NotEmpty(await _info.ResolveAddressAsync("127.0.0.1"));
        // A reverse lookup completes with RequestType 2.
        Assert.Equal(2, _completed.Take().RequestType);

        _info.ResolveName("localhost");
        Assert.Equal(0, _completed.Take().ErrorCode);
    }

    [Fact]
    public void ResolveName_OfUnknownHost_Fails()
    {
        _info.ResolveName("no-such-host.invalid");
        // An unknown host raises OnError and OnRequestComplete, both with code 1 and an empty
        // address list, and sets LastErrorCode to 1.
        Assert.Equal(1, _errors.Take().ErrorCode);
        var done = _completed.Take();
        Assert.Equal((1, "no-such-host.invalid"), (done.ErrorCode, done.HostName));
        Assert.Empty(done.HostAddresses);
        Assert.Equal(1, _info.LastErrorCode);
    }

    [Fact]
    public void LocalAddresses_AndAdapters()
    {
        Assert.False(string.IsNullOrEmpty(_info.LocalHost));
        Assert.All(_info.GetLocalAddresses(), a => Assert.True(TcpIPInfo.IsIPv4(a)));
        Assert.All(_info.GetLocalIPv6Addresses(), a => Assert.True(TcpIPInfo.IsIPv6(a)));

        var loopback = _info.Adapters.First(a => a.IPAddress == "127.0.0.1");
        // GetAdapterByName ignores case, so the upper-cased name returns the same adapter object.
        Assert.Same(loopback, _info.GetAdapterByName(loopback.Name.ToUpperInvariant()));
        _info.AdapterIndex = loopback.Index;
        Assert.Equal((loopback.Name, "127.0.0.1", "255.0.0.0"), (_info.AdapterName, _info.AdapterIPAddress, _info.AdapterSubnetMask));
        // Setting AdapterIndex to AdapterCount is out of range and leaves the selection on
        // loopback.
        _info.AdapterIndex = _info.AdapterCount;
        Assert.Equal(loopback.Index, _info.AdapterIndex);

        // Only adapters that are Up and have an IP address count as active.
        Assert.Equal(_info.Adapters.Where(a => a.Status == "Up" && a.IPAddress != ""), _info.GetActiveAdapters());
        var primary = _info.GetPrimaryAdapter();
        Assert.True(primary == null || primary.Gateway != "");

        _info.RefreshAdapters();
        // RefreshAdapters reloads the list but keeps loopback selected.
        Assert.Equal(loopback.Name, _info.AdapterName);
    }

    [Fact]
    public async Task AddressChecks_AndPing()
    {
        Assert.True(TcpIPInfo.IsValidIPAddress("::1"));
        Assert.False(TcpIPInfo.IsValidIPAddress("not-an-ip"));
        Assert.True(TcpIPInfo.IsIPv4("10.1.2.3"));
        Assert.False(TcpIPInfo.IsIPv4("::1"));
        Assert.True(TcpIPInfo.IsIPv6("fe80::1"));
        Assert.False(TcpIPInfo.IsIPv6("127.0.0.1"));

        Assert.True(_info.Ping("127.0.0.1").success);
        // An unresolvable host gives no exception; PingAsync returns false with a time of 0.
        Assert.Equal((false, 0L), await _info.PingAsync("no-such-host.invalid"));
    }
}

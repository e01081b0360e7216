using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Xunit;

// TcpSettings is static, so tests that change it must not run beside others.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TcpWorks.Tests;

static class TestUtil
{
    /// <summary>Servers refuse port 0, so a free port is taken from a throwaway listener.</summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

/// <summary>Collects what event handlers hand over, so a test can wait for each in turn.</summary>
sealed class Inbox<T>
{
    private readonly BlockingCollection<T> _items = new();
    public void Add(T item) => _items.Add(item);
    public T Take()
    {
        Assert.True(_items.TryTake(out var item, 10000), "timed out waiting for an event");
        return item!;
    }
    public bool IsEmpty(int waitMs = 300) => !_items.TryTake(out _, waitMs);
}

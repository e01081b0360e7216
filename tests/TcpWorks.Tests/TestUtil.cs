using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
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

    private static readonly Lazy<X509Certificate2> _certificate = new(() =>
    {
        // Not disposed: TcpCertMgr.Dispose disposes its Cert too.
        var mgr = new TcpCertMgr { CertKeyLength = 1024 };
        mgr.CreateCertificate("CN=localhost");
        return mgr.Cert!;
    });

    /// <summary>A self-signed certificate with its key, made once by TcpCertMgr for the TLS tests.</summary>
    public static X509Certificate2 Certificate => _certificate.Value;

    /// <summary>A TLS client over the stream that accepts any server certificate.</summary>
    public static SslStream TlsClient(System.IO.Stream stream, X509Certificate2? clientCert = null)
    {
        var ssl = new SslStream(stream, false, (s, c, ch, e) => true);
        ssl.AuthenticateAsClient("localhost", clientCert == null ? null : new X509CertificateCollection { clientCert },
            System.Security.Authentication.SslProtocols.Tls12, false);
        return ssl;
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

/// <summary>A form's UI thread in small: one thread runs what is posted to it, in order.</summary>
sealed class UIThreadContext : System.Threading.SynchronizationContext
{
    private readonly BlockingCollection<Action> _queue = new();
    private readonly System.Threading.Thread _thread;

    public UIThreadContext()
    {
        _thread = new System.Threading.Thread(() =>
        {
            SetSynchronizationContext(this);
            foreach (var action in _queue.GetConsumingEnumerable()) action();
        }) { IsBackground = true };
        _thread.Start();
    }

    public override void Post(System.Threading.SendOrPostCallback d, object? state) => _queue.Add(() => d(state));

    /// <summary>Runs inline on its own thread; from another, waits until its thread has run it.</summary>
    public override void Send(System.Threading.SendOrPostCallback d, object? state)
    {
        if (System.Threading.Thread.CurrentThread == _thread) { d(state); return; }
        using var done = new System.Threading.ManualResetEventSlim();
        Post(_ => { d(state); done.Set(); }, null);
        done.Wait();
    }
}

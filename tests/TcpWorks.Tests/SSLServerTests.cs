/*
 * Exercises TcpSSLServer over loopback sockets. Each test connects a plain TcpClient, wrapped in
 * an SslStream for the TLS cases, and checks what the server raises. The constructor routes every
 * server event into Inbox queues, so a test takes connection events, data events and errors in
 * arrival order, waiting up to ten seconds for each. OnConnected stores the connection id in _id
 * and runs the optional _configure hook before it queues "connected", so a test can set
 * per-connection options from inside the connect event. Tests that change the static TcpSettings
 * put them back in finally blocks.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace TcpWorks.Tests;

public class SSLServerTests : IDisposable
{
    private readonly TcpSSLServer _server = new();
    /// <summary>
    /// Holds lifecycle events as plain strings, "connected", "ready" and "disconnected &lt;id&gt;",
    /// so tests can compare them directly.
    /// </summary>
    private readonly Inbox<string> _events = new();
    private readonly Inbox<TcpServerDataEventArgs> _data = new();
    private readonly Inbox<TcpServerErrorEventArgs> _errors = new();
    /// <summary>
    /// Set by a test before connecting; OnConnected applies it to the new connection object.
    /// </summary>
    private Action<TcpConnection>? _configure;
    /// <summary>
    /// Id of the most recent connection, written by OnConnected; NextText checks every data event
    /// against it.
    /// </summary>
    private string _id = "";

    public SSLServerTests()
    {
        // Handlers here run inline on the server's own threads; the UI-thread test turns
        // marshalling on only for its own server and turns it off again.
        TcpSettings.MarshalEventsToUIThread = false;
        _server.LocalHost = "127.0.0.1";
        _server.LocalPort = TestUtil.FreePort();
        _server.OnConnected += (s, e) =>
        {
            _id = e.ConnectionId;
            // This runs before "connected" is queued, so once a test has taken that event the
            // configuration is already applied.
            _configure?.Invoke(_server.Connections[e.ConnectionId]);
            _events.Add("connected");
        };
        _server.OnReadyToSend += (s, e) => _events.Add("ready");
        _server.OnDisconnected += (s, e) => _events.Add("disconnected " + e.ConnectionId);
        _server.OnDataIn += (s, e) => _data.Add(e);
        _server.OnConnectionError += (s, e) => _errors.Add(e);
    }

    public void Dispose() => _server.Dispose();

    /// <summary>
    /// Listening starts on first use, so a test can change server settings such as SSL or Config
    /// before it connects; later calls reuse the running listener. The 10 s receive timeout turns a
    /// hung read into a failure instead of a stalled test.
    /// </summary>
    private TcpClient Connect()
    {
        if (!_server.Listening) _server.StartListening();
        return new TcpClient("127.0.0.1", _server.LocalPort) { ReceiveTimeout = 10000 };
    }

    /// <summary>
    /// Requires "connected" and then "ready", in that order; any other event or order fails the
    /// test.
    /// </summary>
    private TcpClient ConnectAndWait()
    {
        var client = Connect();
        Assert.Equal("connected", _events.Take());
        Assert.Equal("ready", _events.Take());
        return client;
    }

    private static void Write(Stream stream, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        stream.Write(bytes, 0, bytes.Length);
        stream.Flush();
    }

    /// <summary>
    /// The loop is needed because a stream read may return fewer bytes than asked for; a zero
    /// return means the peer closed before count bytes arrived. The bytes are decoded only after
    /// all have arrived, and count is in bytes, not characters.
    /// </summary>
    private static string Read(Stream stream, int count)
    {
        var data = new byte[count];
        for (int offset = 0, read; offset < count; offset += read)
        {
            read = stream.Read(data, offset, count - offset);
            if (read == 0) throw new EndOfStreamException();
        }
        return Encoding.UTF8.GetString(data);
    }

    /// <summary>
    /// Takes the next data event and requires that it belongs to the current connection and that
    /// its EOL flag matches; pass false for a partial line delivered without its terminator.
    /// </summary>
    private string NextText(bool eol = true)
    {
        var data = _data.Take();
        Assert.Equal((_id, eol), (data.ConnectionId, data.EOL));
        return data.Text;
    }

    [Fact]
    public void LineMode_SplitsLines_AndSendsText()
    {
        using var client = ConnectAndWait();
        var stream = client.GetStream();
        // The line is split across writes: "one" is complete at once, while "tw" must wait for the
        // rest of its line.
        Write(stream, "one\r\ntw");
        Assert.Equal("one", NextText());
        Write(stream, "o\r\n");
        Assert.Equal("two", NextText());
        // The first byte of the two-byte UTF-8 form of é is sent alone, followed by a pause, so
        // the server has to join bytes from separate reads before decoding.
        stream.WriteByte(0xC3);
        Thread.Sleep(100);
        stream.Write(new byte[] { 0xA9, 13, 10 }, 0, 3);
        Assert.Equal("\u00e9", NextText());

        _server.SendText(_id, "h\u00e9\r\n");
        // Five bytes: h, the two bytes of é, CR and LF.
        Assert.Equal("h\u00e9\r\n", Read(stream, 5));
        // Send writes raw bytes; 65 reads back as A.
        _server.Send(_id, new byte[] { 65 });
        Assert.Equal("A", Read(stream, 1));
    }

    [Fact]
    public void LineMode_CustomEol_SingleLineMode_AndPartialLine()
    {
        // "|" becomes the line terminator, and MaxLineLength 5 limits how much the connection
        // holds without one.
        _configure = c => { c.EOL = "|"; c.MaxLineLength = 5; };
        using var client = ConnectAndWait();
        var stream = client.GetStream();
        Write(stream, "one|two|");
        Assert.Equal("one", NextText());
        Assert.Equal("two", NextText());
        Write(stream, "abcdefgh");
        // Eight bytes with no terminator go past MaxLineLength 5, and all eight are expected
        // together as one event with EOL false.
        Assert.Equal("abcdefgh", NextText(eol: false));

        // With SingleLineMode set, "|" no longer ends a line, so "x|y" arrives whole at the CRLF.
        _server.Connections[_id].SingleLineMode = true;
        Write(stream, "x|y\r\n");
        Assert.Equal("x|y", NextText());
    }

    [Fact]
    public void RawMode_DeliversReadsOfDefaultBufferSize()
    {
        // DefaultBufferSize is static, so the old value is saved here and restored in finally.
        var saved = TcpSettings.DefaultBufferSize;
        TcpSettings.DefaultBufferSize = 4;
        try
        {
            // An empty EOL selects raw mode: each read is delivered as it comes, and its event
            // reports EOL true.
            _configure = c => c.EOL = "";
            using var client = ConnectAndWait();
            Write(client.GetStream(), "abcdefgh\r\n");
            var received = "";
            // Reads can split the 10 bytes in any way, so chunks are gathered until all 10 are in;
            // each chunk must be 1 to 4 bytes, the buffer size set above.
            while (received.Length < 10)
            {
                var chunk = NextText();
                Assert.InRange(chunk.Length, 1, 4);
                received += chunk;
            }
            Assert.Equal("abcdefgh\r\n", received);
        }
        finally
        {
            TcpSettings.DefaultBufferSize = saved;
        }
    }

    [Fact]
    public void RecordMode_DeliversFixedLengthRecords()
    {
        // Records of 4 bytes: from 10 bytes, abcd and efgh are delivered while ij waits, and two
        // more bytes complete ijkl.
        _configure = c => c.ChangeRecordLength(4);
        using var client = ConnectAndWait();
        var stream = client.GetStream();
        Write(stream, "abcdefghij");
        Assert.Equal("abcd", NextText());
        Assert.Equal("efgh", NextText());
        Write(stream, "kl");
        Assert.Equal("ijkl", NextText());
    }

    [Fact]
    public void PauseData_HoldsInput_UntilProcessData()
    {
        using var client = ConnectAndWait();
        _server.Connections[_id].PauseData();
        Write(client.GetStream(), "held\r\n");
        // Passes only if nothing arrives within 500 ms; ProcessData then releases the held line,
        // which shows it was kept and not dropped.
        Assert.True(_data.IsEmpty(500));
        _server.Connections[_id].ProcessData();
        Assert.Equal("held", NextText());
    }

    [Fact]
    public void ConnectionRequest_CanBeRefused()
    {
        string address = "";
        // A refused request closes the socket, so the client reads end of stream (-1), and no
        // connected event is queued.
        _server.OnConnectionRequest += (s, e) => { address = e.Address; e.Accept = false; };
        using var client = Connect();
        Assert.Equal(-1, client.GetStream().ReadByte());
        Assert.Equal("127.0.0.1", address);
        Assert.True(_events.IsEmpty());
    }

    [Fact]
    public void OnUIThread_RefusalHolds_AndSyncSendReturns()
    {
        // A single thread stands in for a UI thread; events of the server created below are posted
        // to it, so its handlers run there one at a time.
        var ui = new UIThreadContext();
        TcpSettings.SynchronizationContext = ui;
        TcpSettings.MarshalEventsToUIThread = true;
        try
        {
            // Uses _server's port, which is free here because _server never starts listening in
            // this test.
            using var server = new TcpSSLServer { LocalHost = "127.0.0.1", LocalPort = _server.LocalPort };
            var refuse = true;
            // Only the first request is refused; the flag flips inside the handler, so the next
            // connection is accepted.
            server.OnConnectionRequest += (s, e) => { e.Accept = !refuse; refuse = false; };
            // SendText is called from a handler running on the UI thread, and the echo reaching
            // the client shows that the call returned there.
            server.OnDataIn += (s, e) => server.SendText(e.ConnectionId, e.Text);
            // Send runs StartListening on the UI thread and waits until it has finished.
            ui.Send(_ => server.StartListening(), null);
            using (var refused = new TcpClient("127.0.0.1", server.LocalPort) { ReceiveTimeout = 10000 })
                Assert.Equal(-1, refused.GetStream().ReadByte());

            using var client = new TcpClient("127.0.0.1", server.LocalPort) { ReceiveTimeout = 10000 };
            Write(client.GetStream(), "one\r\ntwo\r\n");
            // Each line comes back without its CRLF, so the two lines read back as the 6 bytes
            // "onetwo".
            Assert.Equal("onetwo", Read(client.GetStream(), 6));
        }
        finally
        {
            TcpSettings.SynchronizationContext = null;
            TcpSettings.MarshalEventsToUIThread = false;
        }
    }

    [Fact]
    public void MaxConnections_ClosesExtraClients()
    {
        // Config returns the value now in effect, here "1".
        Assert.Equal("1", _server.Config("MAXCONNECTIONS", "1"));
        using var first = ConnectAndWait();
        using var second = Connect();
        // The second TCP connect succeeds at socket level, but the server then closes it, so the
        // read sees end of stream and the count stays at 1.
        Assert.Equal(-1, second.GetStream().ReadByte());
        Assert.Equal(1, _server.ConnectionCount);
    }

    [Fact]
    public void PeerClose_RaisesDisconnected()
    {
        var client = ConnectAndWait();
        client.Close();
        // A close from the client side is reported with the connection's id, and the connection
        // drops out of the count.
        Assert.Equal("disconnected " + _id, _events.Take());
        Assert.Equal(0, _server.ConnectionCount);
    }

    [Fact]
    public void Disconnect_ClosesClient_AndRaisesOnce()
    {
        using var client = ConnectAndWait();
        _server.Disconnect(_id);
        Assert.Equal(-1, client.GetStream().ReadByte());
        Assert.Equal("disconnected " + _id, _events.Take());
        // No second disconnected event arrives; after that the id is unknown, so both Disconnect
        // and SendText throw.
        Assert.True(_events.IsEmpty());
        Assert.Throws<InvalidOperationException>(() => _server.Disconnect(_id));
        Assert.Throws<InvalidOperationException>(() => _server.SendText(_id, "late"));
    }

    [Fact]
    public void StopListening_Shutdown_AndReset()
    {
        // A non-default backlog, so that Reset restoring it can be checked.
        _server.Config("CONNECTIONBACKLOG", "7");
        using var client = ConnectAndWait();
        // StopListening refuses new connections but leaves the open one in place; Shutdown then
        // closes it.
        _server.StopListening();
        Assert.False(_server.Listening);
        Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", _server.LocalPort));
        Assert.Equal(1, _server.ConnectionCount);

        _server.Shutdown();
        Assert.Equal(-1, client.GetStream().ReadByte());
        Assert.Equal(0, _server.ConnectionCount);

        _server.Reset();
        // Reset restores a backlog of 100, LocalPort 0 and an empty config value; with port 0,
        // StartListening then throws.
        Assert.Equal((100, 0, ""), (_server.ConnectionBacklog, _server.LocalPort, _server.Config("CONNECTIONBACKLOG", "")));
        Assert.Throws<InvalidOperationException>(() => _server.StartListening());
    }

    [Fact]
    public void Tls_ExchangesData()
    {
        _server.UseSSL = true;
        _server.SSLCert = TestUtil.Certificate;
        using var client = Connect();
        // The TLS handshake, TLS 1.2 only, completes inside TlsClient, and "connected" is taken
        // only after it.
        using var tls = TestUtil.TlsClient(client.GetStream());
        Assert.Equal("connected", _events.Take());
        Assert.True(_server.Connections[_id].SSLEnabled);
        Write(tls, "secret\r\n");
        Assert.Equal("secret", NextText());
        _server.SendText(_id, "ok");
        Assert.Equal("ok", Read(tls, 2));
        _server.Disconnect(_id);
        // Disconnecting the TLS connection must not raise any error event.
        Assert.True(_errors.IsEmpty());
    }

    [Fact]
    public void Tls_EnablesOnlyMinimumTlsVersion()
    {
        _server.UseSSL = true;
        _server.SSLCert = TestUtil.Certificate;
        // TlsClient offers only TLS 1.2; with the minimum set to TLS 1.1, the handshake is
        // expected to fail on both ends, and the server reports SSLHandshakeFailed.
        TcpSettings.MinimumTlsVersion = System.Security.Authentication.SslProtocols.Tls11;
        try
        {
            using var client = Connect();
            Assert.ThrowsAny<Exception>(() => TestUtil.TlsClient(client.GetStream()));
            Assert.Equal(TcpErrorCodes.SSLHandshakeFailed, _errors.Take().ErrorCode);
        }
        finally
        {
            // Set back to TLS 1.2 so that later tests see that value in the shared static
            // settings.
            TcpSettings.MinimumTlsVersion = System.Security.Authentication.SslProtocols.Tls12;
        }
    }

    [Fact]
    public void Tls_ClientCertificate_IsAcceptedOrRefusedByHandler()
    {
        _server.UseSSL = true;
        _server.SSLCert = TestUtil.Certificate;
        _server.SSLAuthenticateClients = true;
        var accept = true;
        string subject = "";
        // The handler reads accept at each handshake, so setting it to false later affects only
        // the next connection.
        _server.OnSSLClientAuthentication += (s, e) => { subject = e.CertSubject; e.Accept = accept; };

        using (var client = Connect())
        using (var tls = TestUtil.TlsClient(client.GetStream(), TestUtil.Certificate))
        {
            Assert.Equal("connected", _events.Take());
            Assert.Equal("ready", _events.Take());
            // The subject of the client certificate, which TestUtil created as CN=localhost.
            Assert.Equal("CN=localhost", subject);
        }
        // Leaving the using block closes the client, which the server reports as a disconnect.
        Assert.StartsWith("disconnected", _events.Take());

        accept = false;
        using var refused = Connect();
        // Refusal makes either the handshake or the first read fail on the client side; the server
        // raises SSLHandshakeFailed and queues no connected event.
        Assert.ThrowsAny<Exception>(() => Read(TestUtil.TlsClient(refused.GetStream(), TestUtil.Certificate), 1));
        Assert.Equal(TcpErrorCodes.SSLHandshakeFailed, _errors.Take().ErrorCode);
        Assert.True(_events.IsEmpty());
    }
}

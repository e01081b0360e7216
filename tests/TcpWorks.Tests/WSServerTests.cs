/*
 * Tests TcpWSServer through WsClient, a small hand-written WebSocket client on TcpClient. WsClient
 * sends the upgrade request, writes masked frames with 7- or 16-bit lengths, and reads unmasked
 * server frames. WSServerTests starts the server on a free port and routes each server event into
 * an Inbox queue, so tests wait for connect, data, close and ping events in order. Open does the
 * handshake and returns the client together with the id from the connected event. For wss, the
 * test replaces WsClient.Stream with a TLS stream before the handshake, so every later frame goes
 * through it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace TcpWorks.Tests;

/// <summary>A raw WebSocket client: masked frames out, plain frames in.</summary>
sealed class WsClient : IDisposable
{
    public readonly TcpClient Tcp;
    /// <summary>
    /// Not readonly, so a test can replace it with a TLS stream over the socket stream; Handshake,
    /// Send and Receive all use whatever is set here.
    /// </summary>
    public Stream Stream;

    public WsClient(int port)
    {
        Tcp = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 10000 };
        Stream = Tcp.GetStream();
    }

    /// <summary>Sends the upgrade request with the RFC 6455 sample key and returns the response head.</summary>
    public string Handshake(string extraHeaders = "")
    {
        // Each extra header must end in CRLF; the final CRLF closes the header block.
        var request = "GET /chat?x=1 HTTP/1.1\r\nHost: 127.0.0.1\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                      "Sec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\nSec-WebSocket-Version: 13\r\n" + extraHeaders + "\r\n";
        var bytes = Encoding.ASCII.GetBytes(request);
        Stream.Write(bytes, 0, bytes.Length);
        var head = new StringBuilder();
        // Reads one byte at a time up to the blank line, so no frame bytes after the head are
        // taken. If the server closes first, the partial head is returned, which may be empty.
        while (!head.ToString().EndsWith("\r\n\r\n"))
        {
            int b = Stream.ReadByte();
            if (b < 0) break;
            head.Append((char)b);
        }
        return head.ToString();
    }

    public void Send(int opcode, byte[] payload, bool fin = true)
    {
        var frame = new MemoryStream();
        // First byte: the FIN bit 0x80 plus the opcode in the low bits; with fin false, the frame
        // is a fragment that opcode 0 frames continue.
        frame.WriteByte((byte)((fin ? 0x80 : 0) | opcode));
        // The mask bit 0x80 is set on the length byte because client frames are masked. Lengths
        // under 126 fit in 7 bits; longer ones use marker 126 and a 16-bit big-endian length, so
        // 300 is written as 0xFE, 0x01, 0x2C.
        if (payload.Length < 126) frame.WriteByte((byte)(0x80 | payload.Length));
        else { frame.WriteByte(0x80 | 126); frame.WriteByte((byte)(payload.Length >> 8)); frame.WriteByte((byte)payload.Length); }
        // Fixed mask; payload byte i is XORed with mask[i % 4].
        var mask = new byte[] { 0x11, 0x22, 0x33, 0x44 };
        frame.Write(mask, 0, 4);
        frame.Write(payload.Select((b, i) => (byte)(b ^ mask[i % 4])).ToArray(), 0, payload.Length);
        Stream.Write(frame.ToArray(), 0, (int)frame.Length);
    }

    public void Send(int opcode, string text, bool fin = true) => Send(opcode, Encoding.UTF8.GetBytes(text), fin);

    public (int Opcode, byte[] Payload) Receive()
    {
        var header = ReadExact(2);
        Assert.Equal(0x80, header[0] & 0x80); // FIN set
        Assert.Equal(0, header[1] & 0x80);   // server frames are not masked
        long length = header[1] & 0x7F;
        if (length >= 126)
        {
            length = 0;
            foreach (var b in ReadExact(length == 126 ? 2 : 8)) length = (length << 8) | b;
        }
        // The opcode is the low four bits of the first byte; the whole payload is then read.
        return (header[0] & 0x0F, ReadExact((int)length));
    }

    /// <summary>
    /// The same read loop as SSLServerTests.Read, but it returns raw bytes.
    /// </summary>
    private byte[] ReadExact(int count)
    {
        var data = new byte[count];
        for (int offset = 0, read; offset < count; offset += read)
        {
            read = Stream.Read(data, offset, count - offset);
            if (read == 0) throw new EndOfStreamException();
        }
        return data;
    }

    /// <summary>
    /// Closing the TcpClient drops the socket without a close frame, which is what the
    /// dropped-socket test depends on.
    /// </summary>
    public void Dispose() => Tcp.Close();
}

public class WSServerTests : IDisposable
{
    private readonly TcpWSServer _server = new();
    private readonly Inbox<string> _connected = new();
    private readonly Inbox<string> _ready = new();
    private readonly Inbox<WSDataEventArgs> _data = new();
    private readonly Inbox<WSDisconnectedEventArgs> _closed = new();
    /// <summary>
    /// Receives pongs from the client (IsResponse true) as well as client pings that the server
    /// answered.
    /// </summary>
    private readonly Inbox<WSPingEventArgs> _pings = new();

    public WSServerTests()
    {
        TcpSettings.MarshalEventsToUIThread = false;
        _server.LocalHost = "127.0.0.1";
        _server.LocalPort = TestUtil.FreePort();
        _server.OnConnected += (s, e) => _connected.Add(e.ConnectionId);
        _server.OnReadyToSend += (s, e) => _ready.Add(e.ConnectionId);
        _server.OnDataIn += (s, e) => _data.Add(e);
        _server.OnDisconnected += (s, e) => _closed.Add(e);
        _server.OnPing += (s, e) => _pings.Add(e);
    }

    public void Dispose() => _server.Dispose();

    /// <summary>
    /// Starts listening on first use, requires a 101 response, and takes the id from the next
    /// connected event.
    /// </summary>
    private (WsClient Client, string Id) Open()
    {
        if (!_server.Listening) _server.StartListening();
        var client = new WsClient(_server.LocalPort);
        Assert.StartsWith("HTTP/1.1 101", client.Handshake());
        return (client, _connected.Take());
    }

    [Fact]
    public async Task Handshake_ThenMessagesBothWays()
    {
        _server.StartListening();
        using var client = new WsClient(_server.LocalPort);
        // The fixed accept value that must answer the fixed key Handshake sends; the trailing CRLF
        // also checks that the header line ends there.
        Assert.Contains("Sec-WebSocket-Accept: s3pPLMBiTxaQ9kYGzzhZRbK+xOo=\r\n", client.Handshake());
        var id = _connected.Take();
        Assert.Equal(id, _ready.Take());

        client.Send(1, "hello");
        var text = _data.Take();
        // A single unfragmented text frame arrives as one event with EOM true.
        Assert.Equal((id, WSDataFormat.Text, "hello", true), (text.ConnectionId, text.DataFormat, text.Text, text.EOM));

        // 300 bytes needs the 16-bit length form in WsClient.Send.
        var binary = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
        client.Send(2, binary);
        var received = _data.Take();
        Assert.Equal(WSDataFormat.Binary, received.DataFormat);
        Assert.Equal(binary, received.Data);

        // Each fragment is a separate event: the first keeps the Text format with EOM false, and
        // the opcode 0 frame reports Continuation with EOM true.
        client.Send(1, "ab", fin: false);
        client.Send(0, "cd");
        var first = _data.Take();
        var last = _data.Take();
        Assert.Equal((WSDataFormat.Text, "ab", false), (first.DataFormat, first.Text, first.EOM));
        Assert.Equal((WSDataFormat.Continuation, "cd", true), (last.DataFormat, last.Text, last.EOM));

        _server.SendText(id, "hi");
        var frame = client.Receive();
        Assert.Equal((1, "hi"), (frame.Opcode, Encoding.UTF8.GetString(frame.Payload)));

        // 70000 bytes is over 65535, so the server must use the 64-bit length form; setting the
        // last byte to 7 checks that the tail arrives.
        var large = new byte[70000];
        large[69999] = 7;
        _server.SendBytes(id, large);
        frame = client.Receive();
        Assert.Equal(2, frame.Opcode);
        Assert.Equal(large, frame.Payload);

        // With one client open, the broadcast arrives as one more frame on it.
        await _server.BroadcastTextAsync("all");
        Assert.Equal("all", Encoding.UTF8.GetString(client.Receive().Payload));
    }

    [Fact]
    public void Wss_HandshakeAndMessageOverTls()
    {
        _server.UseSSL = true;
        _server.SSLCert = TestUtil.Certificate;
        // Echoes each message back with a prefix, so the reply to the client is checked as well as
        // the data event.
        _server.OnDataIn += (s, e) => _server.SendText(e.ConnectionId, "echo:" + e.Text);
        _server.StartListening();
        using var client = new WsClient(_server.LocalPort);
        // The TLS stream replaces the socket stream before the handshake, so the upgrade request
        // and all frames are encrypted.
        client.Stream = TestUtil.TlsClient(client.Stream);
        Assert.StartsWith("HTTP/1.1 101", client.Handshake());
        _connected.Take();

        client.Send(1, "secure");
        Assert.Equal("secure", _data.Take().Text);
        Assert.Equal("echo:secure", Encoding.UTF8.GetString(client.Receive().Payload));
    }

    [Fact]
    public void Ping_AndPong_BothWays()
    {
        var (client, id) = Open();
        // Open returns the client inside a tuple, so it is bound here for disposal at the end of
        // the test.
        using var _ = client;

        // The server's ping reaches the client as opcode 9; the client then sends an unrequested
        // pong (10), which OnPing reports with IsResponse true.
        _server.Ping(id);
        Assert.Equal(9, client.Receive().Opcode);
        client.Send(10, "p");
        var pong = _pings.Take();
        Assert.True(pong.IsResponse);
        Assert.Equal("p", Encoding.UTF8.GetString(pong.Payload));

        // The server answers a client ping with a pong that echoes its payload, and reports the
        // ping with IsResponse false.
        client.Send(9, "xyz");
        var answer = client.Receive();
        Assert.Equal((10, "xyz"), (answer.Opcode, Encoding.UTF8.GetString(answer.Payload)));
        var ping = _pings.Take();
        Assert.False(ping.IsResponse);
        Assert.Equal(id, ping.ConnectionId);
    }

    [Fact]
    public void CloseFromClient_IsAnsweredAndReported()
    {
        var (client, id) = Open();
        using var _ = client;

        // Close payload: the status as two big-endian bytes, 0x03 0xE8 = 1000, then the reason in
        // UTF-8; the server is expected to echo it and report 1000 and "bye".
        var payload = new byte[] { 0x03, 0xE8 }.Concat(Encoding.UTF8.GetBytes("bye")).ToArray();
        client.Send(8, payload);
        var answer = client.Receive();
        Assert.Equal(8, answer.Opcode);
        Assert.Equal(payload, answer.Payload);
        var closed = _closed.Take();
        Assert.Equal((id, 1000, "bye"), (closed.ConnectionId, closed.StatusCode, closed.Description));
        Assert.Equal(0, _server.ConnectionCount);
    }

    [Fact]
    public void DroppedSocket_IsReportedAsAbnormalClose()
    {
        var (client, id) = Open();
        // Drops the socket with no close frame; the server reports that as status 1006.
        client.Dispose();
        var closed = _closed.Take();
        Assert.Equal((id, 1006), (closed.ConnectionId, closed.StatusCode));
    }

    [Fact]
    public void Disconnect_SendsCloseFrame_AndReportsOnce()
    {
        var (client, id) = Open();
        using var _ = client;

        // The server-initiated close carries status 1000 and no reason. A second Disconnect on the
        // same id raises nothing further and does not throw, while SendText does.
        _server.Disconnect(id);
        var frame = client.Receive();
        Assert.Equal(8, frame.Opcode);
        Assert.Equal(new byte[] { 0x03, 0xE8 }, frame.Payload);
        Assert.Equal(1000, _closed.Take().StatusCode);
        _server.Disconnect(id);
        Assert.True(_closed.IsEmpty());
        Assert.Throws<InvalidOperationException>(() => _server.SendText(id, "late"));
    }

    [Fact]
    public void OpenRequest_CanRefuseWithStatus()
    {
        _server.OnWebSocketOpenRequest += (s, e) =>
        {
            e.StatusCode = 403;
            // Headers set here appear in the refusal response as well.
            e.ResponseHeaders = "X-Reason: test";
        };
        _server.StartListening();
        using var client = new WsClient(_server.LocalPort);
        var response = client.Handshake();
        Assert.StartsWith("HTTP/1.1 403", response);
        Assert.Contains("X-Reason: test\r\n", response);
        Assert.True(_connected.IsEmpty());
    }

    [Fact]
    public void OpenRequest_ChoosesSubProtocol_AndAddsHeaders()
    {
        _server.OnWebSocketOpenRequest += (s, e) =>
        {
            // RequestURI keeps the query string. SubProtocols first holds the client's offered
            // list, and the value the handler sets is echoed back and stored on the connection.
            Assert.Equal("/chat?x=1", e.RequestURI);
            Assert.Equal("chat, superchat", e.SubProtocols);
            e.SubProtocols = "chat";
            e.ResponseHeaders = "X-Server: test";
        };
        _server.StartListening();
        using var client = new WsClient(_server.LocalPort);
        var response = client.Handshake("Sec-WebSocket-Protocol: chat, superchat\r\n");
        Assert.Contains("Sec-WebSocket-Protocol: chat\r\n", response);
        // Custom headers come last, just before the blank line that ends the head.
        Assert.EndsWith("X-Server: test\r\n\r\n", response);
        var id = _connected.Take();
        Assert.Equal("chat", _server.Connections[id].SubProtocol);
        _server.SendText(id, "after");
        Assert.Equal(1, client.Receive().Opcode);
    }

    [Fact]
    public void RequestWithoutUpgrade_IsDropped()
    {
        _server.StartListening();
        using var client = new WsClient(_server.LocalPort);
        // A GET without the Upgrade header gets no HTTP response at all; the server only closes
        // the socket.
        var bytes = Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: x\r\n\r\n");
        client.Stream.Write(bytes, 0, bytes.Length);
        Assert.Equal(-1, client.Stream.ReadByte());
        Assert.True(_connected.IsEmpty());
    }

    [Fact]
    public void MaxConnections_ClosesExtraClients()
    {
        Assert.Equal("1", _server.Config("MAXCONNECTIONS", "1"));
        var (first, _) = Open();
        using var _1 = first;
        using var second = new WsClient(_server.LocalPort);
        // The server closes the second socket before sending any response, so Handshake returns an
        // empty head.
        Assert.Equal("", second.Handshake());
        Assert.Equal(1, _server.ConnectionCount);
    }

    [Fact]
    public void Reset_ClosesClientsAndRestoresDefaults()
    {
        _server.Config("MAXCONNECTIONS", "5");
        var (client, _) = Open();
        using var _1 = client;

        // Reset sends open clients a close frame with status 1001, stops listening, and restores
        // MaxConnections 1000, port 0 and an empty config value.
        _server.Reset();
        var frame = client.Receive();
        Assert.Equal((8, 1001), (frame.Opcode, (frame.Payload[0] << 8) | frame.Payload[1]));
        Assert.False(_server.Listening);
        Assert.Equal(0, _server.ConnectionCount);
        Assert.Equal((1000, 0, ""), (_server.MaxConnections, _server.LocalPort, _server.Config("MAXCONNECTIONS", "")));
    }
}

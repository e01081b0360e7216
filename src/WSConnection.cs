using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
namespace TcpWorks;
/// <summary>
/// Represents a single WebSocket client accepted by TcpWSServer.
/// </summary>
public class WSConnection : IDisposable
{
    private readonly TcpClient _client;
    /// <summary>
    /// TcpWSServer reads this field by reflection for the handshake, so it keeps this name.
    /// </summary>
    private Stream? _stream;
    private SslStream? _sslStream;
    private CancellationTokenSource? _readCts;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private bool _disposed;
    /// <summary>Server-assigned connection identifier.</summary>
    public string ConnectionId { get; }
    /// <summary>True if still connected.</summary>
    public bool Connected => _client?.Connected == true;
    /// <summary>Path and query of the upgrade request.</summary>
    public string RequestURI { get; set; } = string.Empty;
    /// <summary>Sub-protocol chosen for this connection, empty for none.</summary>
    public string SubProtocol { get; set; } = string.Empty;
    /// <summary>True once the upgrade response has been sent.</summary>
    public bool HandshakeComplete { get; private set; }
    // Callbacks set by TcpWSServer
    internal Action<string, WSDataFormat, byte[], bool>? OnDataReceived;
    internal Action<string, int, string>? OnDisconnected;
    internal Action<string, int, string>? OnError;
    internal Action<string, byte[], bool>? OnPing;
    internal WSConnection(TcpClient client, string connectionId)
    {
        _client = client;
        _stream = client.GetStream();
        ConnectionId = connectionId;
    }
    internal async Task StartSslAsync(X509Certificate2 serverCert)
    {
        _sslStream = new SslStream(_stream!, false);
        await _sslStream.AuthenticateAsServerAsync(
            serverCert,
            clientCertificateRequired: false,
            enabledSslProtocols: TcpSettings.MinimumTlsVersion,
            checkCertificateRevocation: false);
        _stream = _sslStream;
    }
    internal void MarkHandshakeComplete() => HandshakeComplete = true;
    internal void StartReading()
    {
        _readCts = new CancellationTokenSource();
        // Runs without being awaited; faults are reported through OnError and OnDisconnected.
        _ = ReadLoopAsync(_readCts.Token);
    }
    private async Task ReadLoopAsync(CancellationToken ct)
    {
        // 1006 is the RFC 6455 code for a connection lost without a close frame.
        int closeCode = 1006;
        string closeReason = string.Empty;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var header = await ReadExactAsync(2, ct);
                bool fin = (header[0] & 0x80) != 0;
                var opcode = (WSOpcode)(header[0] & 0x0F);
                // Length 126 and 127 announce a 16-bit or a 64-bit length in network byte order.
                long length = header[1] & 0x7F;
                if (length >= 126)
                {
                    var extended = await ReadExactAsync(length == 126 ? 2 : 8, ct);
                    length = 0;
                    foreach (var b in extended) length = (length << 8) | b;
                }
                // Client frames are masked with a 4-byte key that is XORed over the payload.
                byte[]? mask = (header[1] & 0x80) != 0 ? await ReadExactAsync(4, ct) : null;
                var payload = await ReadExactAsync((int)length, ct);
                if (mask is not null)
                {
                    for (int i = 0; i < payload.Length; i++) payload[i] ^= mask[i % 4];
                }

                switch (opcode)
                {
                    case WSOpcode.Text:
                    case WSOpcode.Binary:
                    case WSOpcode.Continuation:
                        OnDataReceived?.Invoke(ConnectionId, (WSDataFormat)opcode, payload, fin);
                        break;
                    case WSOpcode.Ping:
                        await SendFrameAsync(WSOpcode.Pong, payload);
                        OnPing?.Invoke(ConnectionId, payload, false);
                        break;
                    case WSOpcode.Pong:
                        OnPing?.Invoke(ConnectionId, payload, true);
                        break;
                    case WSOpcode.Close:
                        // A close frame with no body carries no code; 1005 stands for that.
                        closeCode = payload.Length >= 2 ? (payload[0] << 8) | payload[1] : 1005;
                        closeReason = payload.Length > 2 ? Encoding.UTF8.GetString(payload, 2, payload.Length - 2) : string.Empty;
                        await SendFrameAsync(WSOpcode.Close, payload);
                        return;
                }
            }
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
        catch (Exception ex)
        {
            OnError?.Invoke(ConnectionId, TcpErrorCodes.WSFrameError, $"Read error: {ex.Message}");
        }
        finally
        {
            // A cancel from CloseAsync suppresses OnDisconnected, as TcpWSServer raises it then.
            if (!ct.IsCancellationRequested)
            {
                Dispose();
                OnDisconnected?.Invoke(ConnectionId, closeCode, closeReason);
            }
        }
    }
    private async Task<byte[]> ReadExactAsync(int count, CancellationToken ct)
    {
        var data = new byte[count];
        int offset = 0;
        while (offset < count)
        {
            int read = await _stream!.ReadAsync(data, offset, count - offset, ct);
            if (read == 0) throw new EndOfStreamException();
            offset += read;
        }
        return data;
    }
    private async Task SendFrameAsync(WSOpcode opcode, byte[] payload)
    {
        // Server frames are never masked and always carry the FIN bit.
        byte[] header;
        if (payload.Length < 126)
        {
            header = new byte[] { (byte)(0x80 | (byte)opcode), (byte)payload.Length };
        }
        else if (payload.Length <= ushort.MaxValue)
        {
            header = new byte[] { (byte)(0x80 | (byte)opcode), 126, (byte)(payload.Length >> 8), (byte)payload.Length };
        }
        else
        {
            header = new byte[10];
            header[0] = (byte)(0x80 | (byte)opcode);
            header[1] = 127;
            for (int i = 0; i < 8; i++) header[9 - i] = (byte)((long)payload.Length >> (8 * i));
        }

        await _sendLock.WaitAsync();
        try
        {
            await _stream!.WriteAsync(header, 0, header.Length);
            await _stream.WriteAsync(payload, 0, payload.Length);
            await _stream.FlushAsync();
        }
        finally
        {
            _sendLock.Release();
        }
    }
    /// <summary>Send a text message to this connection.</summary>
    public Task SendTextAsync(string text) => SendFrameAsync(WSOpcode.Text, Encoding.UTF8.GetBytes(text));
    /// <summary>Send a binary message to this connection.</summary>
    public Task SendBytesAsync(byte[] data) => SendFrameAsync(WSOpcode.Binary, data);
    /// <summary>Send a ping; the client's pong is reported through OnPing.</summary>
    public Task SendPingAsync(byte[]? payload) => SendFrameAsync(WSOpcode.Ping, payload ?? Array.Empty<byte>());
    /// <summary>Send a close frame and close the connection.</summary>
    public async Task CloseAsync(ushort code, string reason)
    {
        // Cancels first, so the read loop ends without raising OnDisconnected.
        _readCts?.Cancel();
        var reasonBytes = Encoding.UTF8.GetBytes(reason);
        var payload = new byte[2 + reasonBytes.Length];
        payload[0] = (byte)(code >> 8);
        payload[1] = (byte)code;
        Array.Copy(reasonBytes, 0, payload, 2, reasonBytes.Length);
        try
        {
            await SendFrameAsync(WSOpcode.Close, payload);
        }
        finally
        {
            Dispose();
        }
    }
    public void Dispose()
    {
        if (_disposed) return;
        // Errors while closing are swallowed so that Dispose always completes and marks the
        // connection disposed.
        try
        {
            _readCts?.Cancel();
            _sslStream?.Dispose();
            _stream?.Dispose();
            _client?.Close();
        }
        catch { }
        _disposed = true;
    }
}

/*
 * Accepts TCP clients, optionally runs a TLS handshake with each, and wraps each one in a
 * TcpConnection stored under a new GUID string in a concurrent dictionary. An accept loop passes
 * each client to HandleClientAsync. That method asks OnConnectionRequest, enforces MaxConnections,
 * runs the handshake, wires the connection's internal callbacks to server events, registers it,
 * raises OnConnected and OnReadyToSend, and only then starts reading. Each connection's read loop
 * splits bytes into fixed-length records, lines or raw chunks, which reach handlers as OnDataIn.
 * Whichever path removes a connection from the dictionary is the one that raises OnDisconnected,
 * so each connection's disconnect is reported at most once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
namespace TcpWorks;
/// <summary>
/// Accept starts as true, and a handler sets it to false to refuse the client. It is raised with
/// wait, so the value is read only after the handler has run, even when events are marshalled.
/// </summary>
public class TcpConnectionRequestEventArgs : EventArgs
{
    public string Address { get; }
    public int Port { get; }
    public bool Accept { get; set; } = true;
    public TcpConnectionRequestEventArgs(string address, int port)
    {
        Address = address;
        Port = port;
    }
}
/// <summary>
/// A StatusCode of 0 with "OK" marks a normal connect or disconnect.
/// </summary>
public class TcpServerConnectionEventArgs : EventArgs
{
    public string ConnectionId { get; }
    public int StatusCode { get; }
    public string Description { get; }
    public TcpServerConnectionEventArgs(string connectionId, int statusCode = 0, string description = "OK")
    {
        ConnectionId = connectionId;
        StatusCode = statusCode;
        Description = description;
    }
}
/// <summary>
/// EOL is false for a partial line flushed at MaxLineLength. Text decodes the bytes as UTF-8 on
/// every access.
/// </summary>
public class TcpServerDataEventArgs : EventArgs
{
    public string ConnectionId { get; }
    public byte[] Data { get; }
    public string Text => System.Text.Encoding.UTF8.GetString(Data);
    public bool EOL { get; }
    public TcpServerDataEventArgs(string connectionId, byte[] data, bool eol = true)
    {
        ConnectionId = connectionId;
        Data = data;
        EOL = eol;
    }
}
public class TcpServerErrorEventArgs : EventArgs
{
    public string ConnectionId { get; }
    public int ErrorCode { get; }
    public string Description { get; }
    public TcpServerErrorEventArgs(string connectionId, int errorCode, string description)
    {
        ConnectionId = connectionId;
        ErrorCode = errorCode;
        Description = description;
    }
}
/// <summary>
/// Accept starts as true only when the handshake reported no policy errors, and a handler may
/// change it either way. Status is "OK" or the names of the error flags. The subject and issuer are
/// empty when no certificate was sent.
/// </summary>
public class TcpSSLClientAuthEventArgs : EventArgs
{
    public string ConnectionId { get; }
    public X509Certificate Certificate { get; }
    public string CertSubject { get; }
    public string CertIssuer { get; }
    public string Status { get; }
    public bool Accept { get; set; }
    public TcpSSLClientAuthEventArgs(string connectionId, X509Certificate certificate, SslPolicyErrors errors)
    {
        ConnectionId = connectionId;
        Certificate = certificate;
        CertSubject = certificate?.Subject ?? string.Empty;
        CertIssuer = certificate?.Issuer ?? string.Empty;
        Status = errors == SslPolicyErrors.None ? "OK" : errors.ToString();
        Accept = errors == SslPolicyErrors.None;
    }
}
/// <summary>
/// Tells handlers that a new connection is registered and can be sent to by its ID.
/// </summary>
public class TcpServerReadyToSendEventArgs : EventArgs
{
    public string ConnectionId { get; }
    public TcpServerReadyToSendEventArgs(string connectionId)
    {
        ConnectionId = connectionId;
    }
}
/// <summary>
/// Represents a single inbound TCP connection managed by TcpSSLServer.
/// </summary>
public class TcpConnection : IDisposable
{
    /// <summary>
    /// Owned by this connection and closed in Dispose.
    /// </summary>
    private readonly TcpClient _client;
    /// <summary>
    /// Starts as the network stream and is replaced by the SslStream after a handshake, so all
    /// reads and writes after that point go through TLS.
    /// </summary>
    private Stream? _stream;
    private SslStream? _sslStream;
    /// <summary>
    /// Created by StartReading. Cancelling it tells the read loop that the end was requested
    /// locally, which keeps the loop from raising OnDisconnected.
    /// </summary>
    private CancellationTokenSource? _readCts;
    private bool _disposed;
    /// <summary>
    /// Decoded text that has not yet reached a line terminator.
    /// </summary>
    private readonly StringBuilder _lineBuffer = new();
    // Keeps the bytes of a character split across two reads until the rest arrives.
    private readonly Decoder _decoder = System.Text.Encoding.UTF8.GetDecoder();
    /// <summary>
    /// 0 turns record mode off; ChangeRecordLength sets it and takes effect at the next chunk read.
    /// </summary>
    private int _recordLength;
    /// <summary>
    /// Written by PauseData and ProcessData on any thread and polled by the read loop.
    /// </summary>
    private bool _acceptData = true;
    /// <summary>
    /// UTF-8, used by TextToSend, as received lines are decoded.
    /// </summary>
    private System.Text.Encoding _encoding = System.Text.Encoding.UTF8;
    /// <summary>Server-assigned connection identifier.</summary>
    public string ConnectionId { get; }
    /// <summary>Remote endpoint address.</summary>
    public string RemoteHost { get; }
    /// <summary>Remote endpoint port.</summary>
    public int RemotePort { get; }
    /// <summary>True if still connected.</summary>
    public bool Connected => _client?.Connected == true;
    /// <summary>True if TLS has been activated on this connection.</summary>
    public bool SSLEnabled => _sslStream is not null;
    /// <summary>When true, receive single lines (terminated by CrLf).</summary>
    public bool SingleLineMode { get; set; }
    /// <summary>Maximum size of _lineBuffer in characters. Default 2048. Data exceeding this limit is flushed as a partial record.</summary>
    public int MaxLineLength { get; set; } = 2048;
    /// <summary>EOL sequence to detect in line-mode. Default CrLf ("\r\n"). Set to empty string to disable line-mode and receive raw bytes directly.</summary>
    public string EOL { get; set; } = "\r\n";
    /// <summary>
    /// Controls whether incoming data is accepted and buffered.
    /// Set to false using PauseData to stop the receive loop from buffering while maintaining
    /// the connection. Set back to true with ProcessData to resume. Default is true.
    /// </summary>
    public bool AcceptData => _acceptData;
    /// <summary>
    /// Fixed record length in bytes for binary protocol mode. Set to 0 (default) to use
    /// line-based or raw reading instead. When non-zero, incoming data is buffered and
    /// delivered as records of exactly RecordLength bytes.
    /// </summary>
    public int RecordLength => _recordLength;
    /// <summary>Data to send.</summary>
    public byte[]? DataToSend { get; set; }

    /// <summary>Convenience setter: encodes text as bytes and sets DataToSend.</summary>
    public string TextToSend { set => DataToSend = _encoding.GetBytes(value); }
    /// <summary>Bytes sent by the last send.</summary>
    public int BytesSent { get; internal set; }
    /// <summary>When the connection was accepted.</summary>
    public DateTime ConnectedTime { get; }
    /// <summary>Last read or write activity.</summary>
    public DateTime LastActivityTime { get; internal set; }
    /// <summary>Per-connection timeout.</summary>
    public int Timeout { get; set; }
    // Data callbacks set by TcpSSLServer
    internal Action<string, byte[], bool>? OnDataReceived;
    /// <summary>
    /// Raised when the read loop ends by itself rather than through cancellation.
    /// </summary>
    internal Action<string, int, string>? OnDisconnected;
    /// <summary>
    /// Raised for unexpected exceptions in the read loop; OnDisconnected follows it.
    /// </summary>
    internal Action<string, int, string>? OnError;
    /// <summary>
    /// Takes ownership of client. The endpoint is read once here; if the socket has no remote
    /// endpoint, the host is empty and the port is 0.
    /// </summary>
    internal TcpConnection(TcpClient client, string connectionId)
    {
        _client = client;
        _stream = client.GetStream();
        ConnectionId = connectionId;
        ConnectedTime = DateTime.UtcNow;
        LastActivityTime = DateTime.UtcNow;
        var remote = client.Client.RemoteEndPoint as IPEndPoint;
        RemoteHost = remote?.Address.ToString() ?? string.Empty;
        RemotePort = remote?.Port ?? 0;
    }
    /// <summary>
    /// Without client authentication the callback accepts any certificate, or none. With it, the
    /// server's validator decides, or when there is no validator only an error-free chain passes.
    /// This call must finish before StartReading because it swaps _stream. Passing false for
    /// leaveInnerStreamOpen means disposing the SslStream also closes the network stream.
    /// </summary>
    internal async Task StartSslAsync(X509Certificate2 serverCert, bool authenticateClients, Func<X509Certificate?, X509Chain?, SslPolicyErrors, bool>? clientCertValidator)
    {
        _sslStream = new SslStream(_stream!, false, (_, cert, chain, errors) =>
        {
            if (!authenticateClients) return true;
            return clientCertValidator?.Invoke(cert, chain, errors) ?? (errors == SslPolicyErrors.None);
        });
        // The allowed protocols come from TcpSettings.MinimumTlsVersion, and revocation of client
        // certificates is not checked.
        await _sslStream.AuthenticateAsServerAsync(
            serverCert,
            clientCertificateRequired: authenticateClients,
            enabledSslProtocols: TcpSettings.MinimumTlsVersion,
            checkCertificateRevocation: false);
        _stream = _sslStream;
    }
    /// <summary>
    /// Starts the read loop without awaiting it. The loop handles its own exceptions, so nothing is
    /// lost by discarding the task.
    /// </summary>
    internal void StartReading()
    {
        _readCts = new CancellationTokenSource();
        _ = ReadLoopAsync(_readCts.Token);
    }
    /// <summary>
    /// Runs until cancellation, a zero-byte read, or an I/O or disposed-object error. Those errors
    /// end the loop quietly, and the finally block then reports the disconnect unless the
    /// connection was cancelled.
    /// </summary>
    private async Task ReadLoopAsync(CancellationToken ct)
    {
        // The read buffer is reused, so each chunk is copied into its own array before handlers
        // receive it.
        var buffer = new byte[TcpSettings.DefaultBufferSize];
        var recordBuffer = new List<byte>();

        try
        {
            while (!ct.IsCancellationRequested && Connected)
            {
                int bytesRead;
                try
                {
                    bytesRead = await _stream!.ReadAsync(buffer, 0, buffer.Length, ct);
                }
                catch (OperationCanceledException) { break; }
                catch (IOException) { break; }
                catch (ObjectDisposedException) { break; }

                if (bytesRead == 0) break; // Remote closed connection

                LastActivityTime = DateTime.UtcNow;

                // While paused, the bytes already read wait here and no more are read, so the rest
                // wait in the socket until ProcessData.
                while (!_acceptData && !ct.IsCancellationRequested) await Task.Delay(10);
                if (!ct.IsCancellationRequested)
                {
                    var data = new byte[bytesRead];
                    Array.Copy(buffer, data, bytesRead);

                    // Record mode takes priority over line mode. Example: with RecordLength 4, a
                    // 6-byte read delivers one record and keeps 2 bytes; a following 3-byte read
                    // makes 5, delivers one more record and keeps 1.
                    if (_recordLength > 0)
                    {
                        recordBuffer.AddRange(data);
                        while (recordBuffer.Count >= _recordLength)
                        {
                            var record = recordBuffer.Take(_recordLength).ToArray();
                            recordBuffer.RemoveRange(0, _recordLength);
                            OnDataReceived?.Invoke(ConnectionId, record, true);
                        }
                    }
                    else if (SingleLineMode || !string.IsNullOrEmpty(EOL))
                    {
                        ProcessLineData(data);
                    }
                    else
                    {
                        OnDataReceived?.Invoke(ConnectionId, data, true);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any other failure is reported through OnError, and the finally block below still
            // reports the disconnect.
            OnError?.Invoke(ConnectionId, TcpErrorCodes.ReadError, $"Read error: {ex.Message}");
        }
        finally
        {
            // A cancelled loop was ended by Disconnect or Shutdown, which report the disconnect
            // themselves or not at all.
            if (!ct.IsCancellationRequested)
                OnDisconnected?.Invoke(ConnectionId, 0, "OK");
        }
    }
    /// <summary>
    /// Delivers every complete line without its terminator, re-encoded as UTF-8 and flagged EOL
    /// true, and keeps the rest for the next read. Example: a buffer of "ab\r\ncd\r\ne" delivers
    /// "ab" and "cd" and keeps "e".
    /// </summary>
    private void ProcessLineData(byte[] data)
    {
        // GetMaxCharCount gives an upper bound, so GetChars never writes past the end of the
        // array.
        var text = new char[System.Text.Encoding.UTF8.GetMaxCharCount(data.Length)];
        _lineBuffer.Append(text, 0, _decoder.GetChars(data, 0, data.Length, text, 0));

        // In SingleLineMode, lines always end with CrLf
        var lineEnd = SingleLineMode ? "\r\n" : EOL;
        var contents = _lineBuffer.ToString();
        // The check guards against an empty terminator, for which IndexOf would return 0 on every
        // pass.
        while (!string.IsNullOrEmpty(lineEnd))
        {
            var idx = contents.IndexOf(lineEnd, StringComparison.Ordinal);
            if (idx < 0) break;
            var line = contents.Substring(0, idx);
            contents = contents.Substring(idx + lineEnd.Length);
            OnDataReceived?.Invoke(ConnectionId, System.Text.Encoding.UTF8.GetBytes(line), true);
        }
        _lineBuffer.Clear();
        _lineBuffer.Append(contents);

        // Flush buffer as partial record if it has grown beyond MaxLineLength
        if (_lineBuffer.Length > MaxLineLength && !string.IsNullOrEmpty(EOL))
        {
            var partial = _lineBuffer.ToString();
            _lineBuffer.Clear();
            OnDataReceived?.Invoke(ConnectionId, System.Text.Encoding.UTF8.GetBytes(partial), false);
        }
    }
    /// <summary>Send data to this connection.</summary>
    public async Task SendAsync(byte[] data)
    {
        // Flushing after the write pushes the data out, through TLS framing when it is on.
        // BytesSent and LastActivityTime change only after both steps succeed.
        await _stream!.WriteAsync(data, 0, data.Length);
        await _stream.FlushAsync();
        BytesSent = data.Length;
        LastActivityTime = DateTime.UtcNow;
    }
    /// <summary>Pause receiving from this connection.</summary>
    public void PauseData() => _acceptData = false;
    /// <summary>Resume receiving from this connection.</summary>
    public void ProcessData() => _acceptData = true;
    /// <summary>Change the protocol record length for this connection at runtime.</summary>
    public void ChangeRecordLength(int length) => _recordLength = length;
    /// <summary>Disconnect this connection.</summary>
    public void Disconnect()
    {
        _readCts?.Cancel();
        Dispose();
    }
    /// <summary>
    /// Repeat calls do nothing. Errors while closing are swallowed, so a connection that has
    /// already failed can still be disposed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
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
/// <summary>
/// TCP server with optional TLS; each accepted client becomes a TcpConnection.
/// </summary>
[ToolboxItem(true)]
[DesignerCategory("Component")]
public class TcpSSLServer : Component, ITcpComponent
{
    public int LocalPort { get; set; }
    public string LocalHost { get; set; } = string.Empty;
    /// <summary>
    /// Passed to TcpListener.Start as the queue length for pending connections.
    /// </summary>
    public int ConnectionBacklog { get; set; } = 100;
    /// <summary>
    /// Zero or a negative value means no limit.
    /// </summary>
    public int MaxConnections { get; set; } = 1000;
    public bool UseSSL { get; set; }
    public X509Certificate2? SSLCert { get; set; }
    /// <summary>When true, clients must present a certificate, checked by OnSSLClientAuthentication.</summary>
    public bool SSLAuthenticateClients { get; set; }
    public int LastErrorCode { get; private set; }
    public string LastError { get; private set; } = string.Empty;
    /// <summary>
    /// True from StartListening until StopListening; open connections do not count.
    /// </summary>
    public bool Listening => _listener != null;
    /// <summary>
    /// A live view of the concurrent dictionary, so its contents can change while a caller reads
    /// it.
    /// </summary>
    public IReadOnlyDictionary<string, TcpConnection> Connections => _connections;
    public int ConnectionCount => _connections.Count;

    public event EventHandler<TcpErrorEventArgs>? OnError;
    public event EventHandler<TcpConnectionRequestEventArgs>? OnConnectionRequest;
    public event EventHandler<TcpServerConnectionEventArgs>? OnConnected;
    public event EventHandler<TcpServerDataEventArgs>? OnDataIn;
    public event EventHandler<TcpServerConnectionEventArgs>? OnDisconnected;
    /// <summary>Raised for errors on one connection, including a failed TLS handshake.</summary>
    public event EventHandler<TcpServerErrorEventArgs>? OnConnectionError;
    public event EventHandler<TcpSSLClientAuthEventArgs>? OnSSLClientAuthentication;
    public event EventHandler<TcpServerReadyToSendEventArgs>? OnReadyToSend;

    private TcpListener? _listener;
    private CancellationTokenSource? _acceptCts;
    /// <summary>
    /// Concurrent because accept handlers, read loops and callers' threads all add and remove
    /// entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, TcpConnection> _connections = new();
    private readonly Dictionary<string, string> _configSettings = new(StringComparer.OrdinalIgnoreCase);
    private readonly SynchronizationContext? _syncContext;
    private bool _disposed;

    public TcpSSLServer()
    {
        _syncContext = TcpSettings.SynchronizationContext ?? SynchronizationContext.Current;
    }

    /// <summary>
    /// Same read/write rule as TcpCertMgr.Config. Example: Config("maxconnections", "10") sets
    /// MaxConnections to 10, and a value that is not an integer is stored but changes nothing.
    /// </summary>
    public string Config(string setting, string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return _configSettings.TryGetValue(setting, out var cv) ? cv : string.Empty;
        }

        _configSettings[setting] = value;

        switch (setting.ToUpperInvariant())
        {
            case "MAXCONNECTIONS":
                if (int.TryParse(value, out int mc)) MaxConnections = mc;
                break;
            case "CONNECTIONBACKLOG":
                if (int.TryParse(value, out int cb)) ConnectionBacklog = cb;
                break;
        }

        return value;
    }

    /// <summary>
    /// Shuts down first, so listening stops and every open connection is closed before the
    /// settings, including stored Config values, go back to their defaults.
    /// </summary>
    public void Reset()
    {
        Shutdown();
        LocalHost = string.Empty;
        LocalPort = 0;
        ConnectionBacklog = 100;
        MaxConnections = 1000;
        UseSSL = false;
        SSLCert = null;
        SSLAuthenticateClients = false;
        LastErrorCode = 0;
        LastError = string.Empty;
        _configSettings.Clear();
    }

    /// <summary>
    /// Unlike the other failures, bad settings throw here rather than going to OnError. LocalHost
    /// must be an IP address literal, because IPAddress.Parse throws on a host name. An empty host
    /// listens on IPAddress.Any.
    /// </summary>
    public void StartListening()
    {
        ThrowIfDisposed();

        if (_listener != null) {
            throw new InvalidOperationException("Already listening.");
        }

        if (LocalPort <= 0) {
            throw new InvalidOperationException("LocalPort must be set.");
        }

        if (UseSSL && SSLCert == null) {
            throw new InvalidOperationException("SSLCert must be set when UseSSL is true.");
        }

        var localAddr = string.IsNullOrEmpty(LocalHost)
            ? IPAddress.Any
            : IPAddress.Parse(LocalHost);

        _listener = new TcpListener(localAddr, LocalPort);
        _listener.Start(ConnectionBacklog);

        _acceptCts = new CancellationTokenSource();
        // The accept loop runs without being awaited and stops when _acceptCts is cancelled.
        _ = AcceptLoopAsync(_acceptCts.Token);
    }

    /// <summary>
    /// Stop makes the pending accept fail, which ends the loop. Connections that are already open
    /// stay open.
    /// </summary>
    public void StopListening()
    {
        _acceptCts?.Cancel();
        _listener?.Stop();
        _listener = null;
    }

    /// <summary>
    /// Works on a snapshot of the connections, so clients that register concurrently do not disturb
    /// the loop. These connections are cancelled before their loops end, so no OnDisconnected is
    /// raised for them.
    /// </summary>
    public void Shutdown()
    {
        StopListening();

        foreach (var conn in _connections.Values.ToArray())
        {
            conn.Disconnect();
        }

        _connections.Clear();
    }

    public void Disconnect(string connectionId)
    {
        // Removal first, so the read loop's end and a second call raise nothing more.
        if (!_connections.TryRemove(connectionId, out var conn))
        {
            // An unknown or already removed ID throws instead of raising an event.
            throw new InvalidOperationException($"Connection {connectionId} not found.");
        }

        conn.Disconnect();
        FireEvent(OnDisconnected, new TcpServerConnectionEventArgs(connectionId));
    }

    /// <summary>
    /// Throws InvalidOperationException for an unknown ID; write errors reach the caller through
    /// the task.
    /// </summary>
    public async Task SendAsync(string connectionId, byte[] data)
    {
        await GetConnectionOrThrow(connectionId).SendAsync(data);
    }

    public void Send(string connectionId, byte[] data)
    {
        // Runs the send on the thread pool, so its continuations do not need the caller's
        // synchronization context while this call blocks it.
        Task.Run(() => SendAsync(connectionId, data)).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Encodes through TextToSend as UTF-8, so the connection's DataToSend keeps the last text
    /// sent.
    /// </summary>
    public async Task SendTextAsync(string connectionId, string text)
    {
        var conn = GetConnectionOrThrow(connectionId);
        conn.TextToSend = text;
        await conn.SendAsync(conn.DataToSend!);
    }

    public void SendText(string connectionId, string text)
    {
        Task.Run(() => SendTextAsync(connectionId, text)).GetAwaiter().GetResult();
    }

    private TcpConnection GetConnectionOrThrow(string connectionId)
    {
        if (!_connections.TryGetValue(connectionId, out var conn))
        {
            throw new InvalidOperationException($"Connection {connectionId} not found.");
        }

        return conn;
    }

    /// <summary>
    /// Each client is handled without being awaited, so a slow handshake does not hold up later
    /// accepts. Errors other than the ones that stop the loop are recorded and accepting continues.
    /// </summary>
    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && _listener != null)
        {
            try
            {
                // No token is passed here, so cancellation takes effect only when StopListening
                // stops the listener.
                var client = await _listener.AcceptTcpClientAsync();
                _ = HandleClientAsync(client);
            }
            catch (ObjectDisposedException)
            {
                break; // Listener stopped
            }
            catch (SocketException) when (ct.IsCancellationRequested)
            {
                break; // Graceful shutdown
            }
            catch (Exception ex)
            {
                SetError(TcpErrorCodes.SocketError, $"Accept error: {ex.Message}", ex);
            }
        }
    }

    private async Task HandleClientAsync(TcpClient client)
    {
        var remote = (IPEndPoint)client.Client.RemoteEndPoint;
        var request = new TcpConnectionRequestEventArgs(remote.Address.ToString(), remote.Port);
        // Raised with wait, so request.Accept reflects the handler's answer.
        FireEvent(OnConnectionRequest, request, wait: true);

        // Example: with MaxConnections 2 and two connections registered, a third client is closed.
        // Refused clients raise no further event.
        if (!request.Accept || (MaxConnections > 0 && _connections.Count >= MaxConnections))
        {
            client.Close();
            return;
        }

        string connectionId = Guid.NewGuid().ToString();
        var connection = new TcpConnection(client, connectionId);

        if (UseSSL && SSLCert != null)
        {
            try
            {
                // The validator runs only when SSLAuthenticateClients is set. It raises
                // OnSSLClientAuthentication synchronously and returns the handler's Accept, and a
                // refusal makes the handshake throw.
                await connection.StartSslAsync(SSLCert, SSLAuthenticateClients, (cert, chain, errors) =>
                {
                    var auth = new TcpSSLClientAuthEventArgs(connectionId, cert!, errors);
                    FireEvent(OnSSLClientAuthentication, auth, wait: true);
                    return auth.Accept;
                });
            }
            catch (Exception ex)
            {
                // A failed handshake is reported under the new ID, but the connection is disposed
                // and never registered.
                FireEvent(OnConnectionError, new TcpServerErrorEventArgs(connectionId,
                    TcpErrorCodes.SSLHandshakeFailed, $"TLS handshake failed: {ex.Message}"));
                connection.Dispose();
                return;
            }
        }

        // The callbacks are wired before registration and before reading, so no data or disconnect
        // can arrive unhandled.
        connection.OnDataReceived = (id, data, eol) =>
        {
            FireEvent(OnDataIn, new TcpServerDataEventArgs(id, data, eol));
        };

        connection.OnDisconnected = (id, code, desc) =>
        {
            // Raises OnDisconnected only if this callback performs the removal, so it stays silent
            // after Disconnect(id) or Shutdown.
            if (_connections.TryRemove(id, out _))
                FireEvent(OnDisconnected, new TcpServerConnectionEventArgs(id, code, desc));
        };

        connection.OnError = (id, code, msg) =>
        {
            FireEvent(OnConnectionError, new TcpServerErrorEventArgs(id, code, msg));
        };

        // Registered before the events below, so their handlers can already send to the connection
        // by its ID.
        _connections[connectionId] = connection;

        // Raised before reading starts, so a handler can set the connection's EOL, SingleLineMode
        // or record length for the first data.
        FireEvent(OnConnected, new TcpServerConnectionEventArgs(connectionId));
        FireEvent(OnReadyToSend, new TcpServerReadyToSendEventArgs(connectionId));

        // Reading starts last, after the handlers have had their chance to configure the
        // connection.
        connection.StartReading();
    }

    private void SetError(int code, string message, Exception? ex = null)
    {
        // Records the error before raising OnError, so handlers can read LastError and
        // LastErrorCode.
        LastErrorCode = code;
        LastError = message;
        FireEvent(OnError, new TcpErrorEventArgs(code, message, ex));
    }

    /// <summary>With wait, a marshalled handler runs before this returns, so its answer in args counts.</summary>
    private void FireEvent<T>(EventHandler<T>? handler, T args, bool wait = false) where T : EventArgs
    {
        if (handler == null) return;

        if (TcpSettings.MarshalEventsToUIThread && _syncContext != null)
        {
            // Send blocks until the handler has run on the context. Post queues the handler and
            // returns at once, so answers the handler writes into args arrive too late to be read.
            if (wait) _syncContext.Send(_ => handler(this, args), null);
            else _syncContext.Post(_ => handler(this, args), null);
        }
        else
        {
            handler(this, args);
        }
    }

    private void ThrowIfDisposed()
    {
        // Called only by StartListening, which rejects use after Dispose.
        if (_disposed) throw new ObjectDisposedException(GetType().FullName);
    }

    /// <summary>
    /// Hides Component.Dispose so that this overload suppresses finalization after running
    /// Dispose(true).
    /// </summary>
    public new void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Shuts down listening and all connections before the base Component releases its resources.
    /// Calling it again does nothing.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (_disposed) return;
        if (disposing)
        {
            Shutdown();
        }
        _disposed = true;
        base.Dispose(disposing);
    }
}

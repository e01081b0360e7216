/*
 * Runs a WebSocket server over a TcpListener. A background loop accepts sockets, and each client
 * gets a GUID id, optional TLS and an HTTP upgrade handshake in which an OnWebSocketOpenRequest
 * handler may refuse the client or pick a sub-protocol. Connections that pass the handshake go
 * into a concurrent dictionary keyed by id. Their callbacks are forwarded as this component's
 * events, and only then does their read loop start. The send, ping and disconnect methods look
 * connections up by that id, and each synchronous variant blocks on a Task.Run of its async twin.
 * Every event goes through FireEvent, which can marshal to a captured SynchronizationContext.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TcpWorks
{
    /// <summary>
    /// Event args for a client's upgrade request; a handler may refuse it by setting StatusCode
    /// to anything but 101, or choose a sub-protocol by setting SubProtocols.
    /// </summary>
    public class WSOpenRequestEventArgs : EventArgs
    {
        public string ConnectionId { get; }
        public string RequestURI { get; }
        public string Host { get; }
        public string Origin { get; }
        /// <summary>The protocols the client offers; on return, the one sent back to it</summary>
        public string SubProtocols { get; set; }
        /// <summary>The whole HTTP request as received</summary>
        public string Request { get; }
        /// <summary>
        /// Read back after the handler returns. Any value other than 101 goes into a rejection
        /// status line with the fixed reason "Rejected", so 403 sends "HTTP/1.1 403 Rejected".
        /// </summary>
        public int StatusCode { get; set; } = 101;
        /// <summary>Extra header lines for the response, joined by CRLF, without a final CRLF</summary>
        public string ResponseHeaders { get; set; } = string.Empty;
        public WSOpenRequestEventArgs(string connectionId, string requestURI, string host, string origin,
            string subProtocols, string request)
        {
            ConnectionId = connectionId;
            RequestURI = requestURI;
            Host = host;
            Origin = origin;
            SubProtocols = subProtocols;
            Request = request;
        }
    }

    public class WSConnectedEventArgs : EventArgs
    {
        public string ConnectionId { get; }
        public WSConnectedEventArgs(string connectionId)
        {
            ConnectionId = connectionId;
        }
    }

    /// <summary>
    /// Event args for one received data frame; EOM is false on all but the last frame of a
    /// fragmented message.
    /// </summary>
    public class WSDataEventArgs : EventArgs
    {
        public string ConnectionId { get; }
        public WSDataFormat DataFormat { get; }
        public byte[] Data { get; }
        /// <summary>
        /// Decoded on every read. A middle fragment that cuts a multi-byte UTF-8 character in two
        /// decodes with replacement characters, so join fragments as bytes before decoding.
        /// </summary>
        public string Text => Encoding.UTF8.GetString(Data);
        public bool EOM { get; }
        public WSDataEventArgs(string connectionId, WSDataFormat dataFormat, byte[] data, bool eom)
        {
            ConnectionId = connectionId;
            DataFormat = dataFormat;
            Data = data;
            EOM = eom;
        }
    }

    public class WSDisconnectedEventArgs : EventArgs
    {
        public string ConnectionId { get; }
        /// <summary>The close code; 1006 when the socket dropped without a close frame</summary>
        public int StatusCode { get; }
        public string Description { get; }
        public WSDisconnectedEventArgs(string connectionId, int statusCode, string description)
        {
            ConnectionId = connectionId;
            StatusCode = statusCode;
            Description = description;
        }
    }

    /// <summary>
    /// IsResponse is true for a pong from the client and false for a ping it sent.
    /// </summary>
    public class WSPingEventArgs : EventArgs
    {
        public string ConnectionId { get; }
        public byte[] Payload { get; }
        public bool IsResponse { get; }
        public WSPingEventArgs(string connectionId, byte[] payload, bool isResponse)
        {
            ConnectionId = connectionId;
            Payload = payload;
            IsResponse = isResponse;
        }
    }

    [ToolboxItem(true)]
    [DesignerCategory("Component")]
    public class TcpWSServer : Component, ITcpComponent
    {
        /// <summary>
        /// Constant that the WebSocket protocol appends to the client's key when computing
        /// Sec-WebSocket-Accept.
        /// </summary>
        private const string WS_GUID = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

        // WSServer-specific properties
        public int LocalPort { get; set; }
        public string LocalHost { get; set; } = string.Empty;
        /// <summary>
        /// Passed to TcpListener.Start and read only in StartListening, so changing it while
        /// listening has no effect until the next start.
        /// </summary>
        public int ConnectionBacklog { get; set; } = 100;
        public int DefaultTimeout { get; set; } = 60000;
        /// <summary>
        /// HandleClientAsync compares this with the stored connection count. Zero or a negative
        /// value disables the limit.
        /// </summary>
        public int MaxConnections { get; set; } = 1000;
        public bool UseSSL { get; set; }
        public X509Certificate2 SSLCert { get; set; }
        public int LastErrorCode { get; private set; }
        public string LastError { get; private set; } = string.Empty;
        /// <summary>
        /// True from StartListening until StopListening sets _listener to null.
        /// </summary>
        public bool Listening => _listener != null;
        /// <summary>
        /// Exposes the live dictionary, which holds only connections that finished the handshake.
        /// </summary>
        public IReadOnlyDictionary<string, WSConnection> Connections => _connections;
        public int ConnectionCount => _connections.Count;

        // WSServer-specific events
        public event EventHandler<TcpErrorEventArgs> OnError;
        /// <summary>
        /// Raised with wait set, so whatever the handler leaves in the args decides the handshake.
        /// </summary>
        public event EventHandler<WSOpenRequestEventArgs> OnWebSocketOpenRequest;
        public event EventHandler<WSConnectedEventArgs> OnConnected;
        public event EventHandler<WSDataEventArgs> OnDataIn;
        public event EventHandler<WSDisconnectedEventArgs> OnDisconnected;
        public event EventHandler<WSPingEventArgs> OnPing;
        /// <summary>
        /// Raised once per connection, straight after OnConnected.
        /// </summary>
        public event EventHandler<TcpServerReadyToSendEventArgs> OnReadyToSend;

        private TcpListener _listener;
        private CancellationTokenSource _acceptCts;
        /// <summary>
        /// Entries are added after a successful handshake. They are removed by DisconnectAsync or
        /// by a connection's own disconnect callback, and Shutdown clears them all.
        /// </summary>
        private readonly ConcurrentDictionary<string, WSConnection> _connections = new ConcurrentDictionary<string, WSConnection>();
        private readonly Dictionary<string, string> _configSettings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Captured once, in the constructor. When no context is found, events always run inline.
        /// </summary>
        private readonly SynchronizationContext _syncContext;
        private bool _disposed;

        public TcpWSServer()
        {
            // TcpSettings.SynchronizationContext wins when set; otherwise the context current on
            // the constructing thread is used, which is null on a thread-pool thread.
            _syncContext = TcpSettings.SynchronizationContext ?? SynchronizationContext.Current;
        }

        /// <summary>
        /// A null or empty value makes this a getter, returning the stored text or an empty string
        /// if never set. Otherwise the text is stored and returned. For the three names below it is
        /// also parsed into the property, matched case-insensitively: Config("maxconnections",
        /// "50") sets MaxConnections to 50. Text that fails to parse is still stored, but the
        /// property is left unchanged.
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
                case "DEFAULTTIMEOUT":
                    if (int.TryParse(value, out int dt)) DefaultTimeout = dt;
                    break;
            }

            return value;
        }

        /// <summary>
        /// Shuts down first so that live connections are closed before the defaults return. Event
        /// subscriptions and the disposed flag are kept.
        /// </summary>
        public void Reset()
        {
            Shutdown();
            LocalHost = string.Empty;
            LocalPort = 0;
            ConnectionBacklog = 100;
            DefaultTimeout = 60000;
            MaxConnections = 1000;
            UseSSL = false;
            SSLCert = null;
            LastErrorCode = 0;
            LastError = string.Empty;
            _configSettings.Clear();
        }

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

            // IPAddress.Parse accepts only an address literal and throws FormatException on a host
            // name. An empty LocalHost binds every IPv4 interface.
            var localAddr = string.IsNullOrEmpty(LocalHost)
                ? IPAddress.Any
                : IPAddress.Parse(LocalHost);

            _listener = new TcpListener(localAddr, LocalPort);
            _listener.Start(ConnectionBacklog);

            _acceptCts = new CancellationTokenSource();
            // Deliberately not awaited. The loop catches its own exceptions and reports them
            // through SetError.
            _ = AcceptLoopAsync(_acceptCts.Token);
        }

        /// <summary>
        /// Cancelling before Stop lets the accept loop treat the SocketException from its pending
        /// accept as a shutdown. Existing connections stay open.
        /// </summary>
        public void StopListening()
        {
            _acceptCts?.Cancel();
            _listener?.Stop();
            _listener = null;
        }

        /// <summary>
        /// Closing iterates a snapshot because connection callbacks can remove entries while the
        /// loop runs.
        /// </summary>
        public void Shutdown()
        {
            StopListening();

            // Close all connections
            foreach (var conn in _connections.Values.ToArray())
            {
                // Wait(1000) returns false on timeout without throwing, so a slow close is
                // abandoned rather than disposed. Only a faulted close reaches Dispose.
                try { conn.CloseAsync(1001, "Server shutdown").Wait(1000); }
                catch { conn.Dispose(); }
            }

            _connections.Clear();
        }

        /// <summary>
        /// TryRemove comes first, so an unknown or already removed id does nothing and only one
        /// caller closes a given connection. OnDisconnected then carries the code and reason given
        /// here.
        /// </summary>
        public async Task DisconnectAsync(string connectionId, ushort code = 1000, string reason = "")
        {
            if (_connections.TryRemove(connectionId, out var conn))
            {
                await conn.CloseAsync(code, reason);
                FireEvent(OnDisconnected, new WSDisconnectedEventArgs(connectionId, code, reason));
            }
        }

        public void Disconnect(string connectionId)
        {
            // Task.Run keeps the awaits inside off the caller's context, so blocking here does not
            // deadlock a UI thread. GetResult rethrows the first exception unwrapped.
            Task.Run(() => DisconnectAsync(connectionId)).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Throws for an id that is unknown or was already removed, for example after the client
        /// disconnected.
        /// </summary>
        public async Task SendTextAsync(string connectionId, string text)
        {
            if (!_connections.TryGetValue(connectionId, out var conn))
            {
                throw new InvalidOperationException($"Connection {connectionId} not found.");
            }

            await conn.SendTextAsync(text);
        }

        public void SendText(string connectionId, string text)
        {
            Task.Run(() => SendTextAsync(connectionId, text)).GetAwaiter().GetResult();
        }

        public async Task SendBytesAsync(string connectionId, byte[] data)
        {
            if (!_connections.TryGetValue(connectionId, out var conn))
            {
                throw new InvalidOperationException($"Connection {connectionId} not found.");
            }

            await conn.SendBytesAsync(data);
        }

        public void SendBytes(string connectionId, byte[] data)
        {
            Task.Run(() => SendBytesAsync(connectionId, data)).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Alias of SendBytes; the async overload below aliases SendBytesAsync.
        /// </summary>
        public void Send(string connectionId, byte[] data) => SendBytes(connectionId, data);
        public Task SendAsync(string connectionId, byte[] data) => SendBytesAsync(connectionId, data);

        public async Task PingAsync(string connectionId)
        {
            if (!_connections.TryGetValue(connectionId, out var conn))
            {
                throw new InvalidOperationException($"Connection {connectionId} not found.");
            }

            // Sends a ping with no payload. The client's pong arrives through OnPing with
            // IsResponse set to true.
            await conn.SendPingAsync(null);
        }

        public void Ping(string connectionId)
        {
            Task.Run(() => PingAsync(connectionId)).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Sends to one connection at a time, in snapshot order, so a slow client delays the ones
        /// after it. A failure for one client is swallowed, is not reported, and does not stop the
        /// others.
        /// </summary>
        public async Task BroadcastTextAsync(string text)
        {
            foreach (var conn in _connections.Values.ToArray())
            {
                try { await conn.SendTextAsync(text); }
                catch { /* ignore individual send failures */ }
            }
        }

        public async Task BroadcastBytesAsync(byte[] data)
        {
            foreach (var conn in _connections.Values.ToArray())
            {
                try { await conn.SendBytesAsync(data); }
                catch { /* ignore individual send failures */ }
            }
        }

        /// <summary>
        /// Returns null instead of throwing for an unknown id.
        /// </summary>
        public WSConnection GetConnection(string connectionId)
        {
            return _connections.TryGetValue(connectionId, out var conn) ? conn : null;
        }

        private async Task AcceptLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested && _listener != null)
            {
                try
                {
                    // Each client is handled in its own unawaited task so the loop can go straight
                    // back to accepting.
                    var client = await _listener.AcceptTcpClientAsync();
                    _ = HandleClientAsync(client, ct);
                }
                catch (ObjectDisposedException)
                {
                    // Stopping the listener disposes the socket, which ends the pending accept
                    // this way.
                    break; // Listener stopped
                }
                catch (SocketException) when (ct.IsCancellationRequested)
                {
                    break; // Graceful shutdown
                }
                catch (Exception ex)
                {
                    // Any other accept failure is recorded with code 1 and the loop tries again at
                    // once.
                    SetError(1, $"Accept error: {ex.Message}");
                }
            }
        }

        private async Task HandleClientAsync(TcpClient client, CancellationToken ct)
        {
            // The id is a new GUID string, which is the key used by every lookup method.
            string connectionId = Guid.NewGuid().ToString();
            var connection = new WSConnection(client, connectionId);

            // Check connection limit
            if (MaxConnections > 0 && _connections.Count >= MaxConnections)
            {
                client.Close();
                return;
            }

            try
            {
                // Upgrade to TLS if configured
                if (UseSSL && SSLCert != null)
                {
                    // TLS is set up before the handshake so that the HTTP request is read over the
                    // encrypted stream.
                    await connection.StartSslAsync(SSLCert);
                }

                // Perform WebSocket handshake
                bool handshakeOk = await PerformHandshakeAsync(connection);
                if (!handshakeOk)
                {
                    connection.Dispose();
                    return;
                }

                // Wire up connection events
                connection.OnDataReceived = (id, format, data, eom) =>
                {
                    FireEvent(OnDataIn, new WSDataEventArgs(id, format, data, eom));
                };

                connection.OnDisconnected = (id, code, desc) =>
                {
                    // Removing the entry before raising the event means handlers already see the
                    // lower ConnectionCount.
                    _connections.TryRemove(id, out _);
                    FireEvent(OnDisconnected, new WSDisconnectedEventArgs(id, code, desc));
                };

                connection.OnError = (id, code, msg) =>
                {
                    // Connection errors go straight to OnError, without updating LastError, and
                    // the connection id is not passed on.
                    FireEvent(OnError, new TcpErrorEventArgs(code, msg, null));
                };

                connection.OnPing = (id, payload, isResponse) =>
                {
                    FireEvent(OnPing, new WSPingEventArgs(id, payload, isResponse));
                };

                // Track connection
                _connections[connectionId] = connection;

                // Mark handshake complete
                connection.MarkHandshakeComplete();

                FireEvent(OnConnected, new WSConnectedEventArgs(connectionId));
                FireEvent(OnReadyToSend, new TcpServerReadyToSendEventArgs(connectionId));

                // Start background read loop
                connection.StartReading();
            }
            catch (Exception ex)
            {
                // Failures from TLS, the handshake or an inline event handler all end here with
                // code 2, and the connection is dropped.
                SetError(2, $"WebSocket setup error: {ex.Message}");
                _connections.TryRemove(connectionId, out _);
                connection.Dispose();
            }
        }

        /// <summary>
        /// Returns true only after a 101 response has been written. A false return means the caller
        /// disposes the connection.
        /// </summary>
        private async Task<bool> PerformHandshakeAsync(WSConnection connection)
        {
            // Read the HTTP request using a dedicated stream read path
            // The handshake HTTP request comes as plain text, not WebSocket frames
            var requestBuilder = new StringBuilder();
            // The request is read one byte at a time so that nothing past the blank line is taken
            // from the stream; those bytes belong to the frames the connection reads later.
            byte[] headerBuffer = new byte[1];
            var lastFour = new char[4];

            // Read HTTP request byte by byte until we see \r\n\r\n (end of headers)
            while (connection.Connected)
            {
                // The stream is fetched by reflection for every byte.
                int read = await GetStreamFor(connection).ReadAsync(headerBuffer, 0, 1);
                // Zero bytes means the peer closed before finishing its headers.
                if (read == 0) return false;

                // Each byte becomes one char, so non-ASCII header bytes turn into single
                // Latin-1-range characters rather than decoded UTF-8.
                char c = (char)headerBuffer[0];
                requestBuilder.Append(c);
                lastFour[0] = lastFour[1];
                lastFour[1] = lastFour[2];
                lastFour[2] = lastFour[3];
                lastFour[3] = c;

                // lastFour is a sliding window over the last four characters and matches the CRLF
                // CRLF that ends the headers.
                if (lastFour[0] == '\r' && lastFour[1] == '\n' && lastFour[2] == '\r' && lastFour[3] == '\n')
                    break;

                // Checked after the end test, so a request with no terminator fails at its 8193rd
                // character.
                if (requestBuilder.Length > 8192) return false; // Too large
            }

            string request = requestBuilder.ToString();
            // RemoveEmptyEntries drops the blank lines at the end, leaving the request line
            // followed by the header lines.
            var lines = request.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

            if (lines.Length == 0) return false;

            // Parse request line: GET /path HTTP/1.1
            var requestParts = lines[0].Split(' ');
            // The method must be exactly the uppercase "GET". The HTTP version is not examined.
            if (requestParts.Length < 2 || requestParts[0] != "GET") return false;

            string requestUri = requestParts[1];

            // Parse headers
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                // Lines with no colon, or beginning with one, are skipped. A repeated header keeps
                // its last value.
                if (colon > 0)
                {
                    string name = lines[i].Substring(0, colon).Trim();
                    string value = lines[i].Substring(colon + 1).Trim();
                    headers[name] = value;
                }
            }

            // Validate WebSocket upgrade request
            if (!headers.TryGetValue("Upgrade", out string upgrade) ||
                !upgrade.Equals("websocket", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (!headers.TryGetValue("Sec-WebSocket-Key", out string wsKey))
            {
                return false;
            }

            headers.TryGetValue("Host", out string host);
            headers.TryGetValue("Origin", out string origin);
            headers.TryGetValue("Sec-WebSocket-Protocol", out string subProto);

            // Store request URI on the connection
            connection.RequestURI = requestUri;

            // Fire WebSocketOpenRequest event
            var openArgs = new WSOpenRequestEventArgs(
                connection.ConnectionId, requestUri, host ?? string.Empty, origin ?? string.Empty,
                subProto ?? string.Empty, request);

            // With marshalling on, Send runs the handler on the captured context while this task
            // blocks for it.
            FireEvent(OnWebSocketOpenRequest, openArgs, wait: true);

            if (openArgs.StatusCode != 101)
            {
                // Send rejection response
                string rejection = $"HTTP/1.1 {openArgs.StatusCode} Rejected\r\n" +
                                   (string.IsNullOrEmpty(openArgs.ResponseHeaders) ? "" : openArgs.ResponseHeaders + "\r\n") +
                                   "\r\n";
                byte[] rejBytes = Encoding.ASCII.GetBytes(rejection);
                await GetStreamFor(connection).WriteAsync(rejBytes, 0, rejBytes.Length);
                return false;
            }

            // Generate accept key
            string acceptKey = GenerateAcceptKey(wsKey);

            // Set sub-protocol on connection
            connection.SubProtocol = openArgs.SubProtocols;

            // Build 101 response
            var response = new StringBuilder();
            response.Append("HTTP/1.1 101 Switching Protocols\r\n");
            response.Append("Upgrade: websocket\r\n");
            response.Append("Connection: Upgrade\r\n");
            response.Append($"Sec-WebSocket-Accept: {acceptKey}\r\n");

            if (!string.IsNullOrEmpty(openArgs.SubProtocols))
            {
                response.Append($"Sec-WebSocket-Protocol: {openArgs.SubProtocols}\r\n");
            }

            if (!string.IsNullOrEmpty(openArgs.ResponseHeaders))
            {
                response.Append(openArgs.ResponseHeaders).Append("\r\n");
            }

            response.Append("\r\n");

            // ASCII encoding turns any non-ASCII character in handler-supplied headers into '?'.
            byte[] responseBytes = Encoding.ASCII.GetBytes(response.ToString());
            await GetStreamFor(connection).WriteAsync(responseBytes, 0, responseBytes.Length);

            return true;
        }

        /// <summary>
        /// Hashes the key exactly as received, after trimming, plus WS_GUID with SHA-1. The 20-byte
        /// hash gives a 28-character Base64 string.
        /// </summary>
        private static string GenerateAcceptKey(string wsKey)
        {
            string combined = wsKey + WS_GUID;
            using (var sha1 = SHA1.Create())
            {
                byte[] hash = sha1.ComputeHash(Encoding.ASCII.GetBytes(combined));
                return Convert.ToBase64String(hash);
            }
        }

        // Access the underlying stream for handshake (internal access)
        private Stream GetStreamFor(WSConnection connection)
        {
            var field = typeof(WSConnection).GetField("_stream",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            return (Stream)field.GetValue(connection);
        }

        /// <summary>
        /// Code 1 marks accept-loop failures and code 2 marks connection setup failures.
        /// </summary>
        private void SetError(int code, string message, Exception ex = null)
        {
            LastErrorCode = code;
            LastError = message;
            FireEvent(OnError, new TcpErrorEventArgs(code, message, ex));
        }

        private void FireEvent<T>(EventHandler<T> handler, T args, bool wait = false) where T : EventArgs
        {
            if (handler == null) return;

            if (TcpSettings.MarshalEventsToUIThread && _syncContext != null)
            {
                // With marshalling on and a captured context, handlers run on that context; with
                // wait, before this method returns, so their answer in args counts; else later.
                if (wait) _syncContext.Send(_ => handler(this, args), null);
                else _syncContext.Post(_ => handler(this, args), null);
            }
            else
            {
                // Runs inline on the calling thread, often a thread-pool thread. An exception from
                // a handler propagates to the caller, for example into HandleClientAsync's catch.
                handler(this, args);
            }
        }

        /// <summary>
        /// Only StartListening checks this.
        /// </summary>
        private void ThrowIfDisposed()
        {
            if (_disposed) throw new ObjectDisposedException(GetType().FullName);
        }

        /// <summary>
        /// Hides Component.Dispose. Disposing through a Component or IDisposable reference still
        /// reaches the same override through the base method.
        /// </summary>
        public new void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Repeated calls do nothing. Shutdown runs only when disposing is true, because it touches
        /// other managed objects.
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
}

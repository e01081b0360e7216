/*
 * Sends HTTP requests with HttpWebRequest, driven by settings held in the component's public
 * properties, and reports each stage through events whose argument classes are declared alongside
 * it. Each verb method stores its URL, method and any body text in those properties.
 * ExecuteRequestAsync then clears the result fields, arms a CancellationTokenSource with Timeout
 * and calls ExecuteWithHttpWebRequestAsync, which builds the request, sends the body, reads the
 * response and fills StatusCode, ParsedHeaders, TransferredHeaders and TransferredData. Request
 * failures land in LastErrorCode, LastError and OnError rather than being thrown. The blocking
 * methods run the async ones on the thread pool and wait for them.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.ComponentModel;

namespace TcpWorks
{
    /// <summary>
    /// Event args for connect and disconnect events
    /// </summary>
    public class HttpConnectedEventArgs : EventArgs
    {
        public int StatusCode { get; }
        public string Description { get; }
        /// <summary>
        /// TcpHTTP raises both OnConnected and OnDisconnected with 0 and "OK"; OnDisconnected gets
        /// these even after a failed request.
        /// </summary>
        public HttpConnectedEventArgs(int statusCode, string description)
        {
            StatusCode = statusCode;
            Description = description;
        }
    }

    /// <summary>
    /// Event args for each response header
    /// </summary>
    public class HttpHeaderEventArgs : EventArgs
    {
        public string Field { get; }
        public string Value { get; }
        /// <summary>
        /// Field is a header name from the response, and a null value arrives here as an empty
        /// string.
        /// </summary>
        public HttpHeaderEventArgs(string field, string value)
        {
            Field = field;
            Value = value;
        }
    }

    /// <summary>
    /// Event args for the response status line
    /// </summary>
    public class HttpStatusEventArgs : EventArgs
    {
        public int StatusCode { get; }
        public string StatusLine { get; }
        /// <summary>
        /// StatusLine is rebuilt from the parsed response, e.g. version 1.1, code 404 and
        /// description "Not Found" give "HTTP/1.1 404 Not Found".
        /// </summary>
        public HttpStatusEventArgs(int statusCode, string statusLine)
        {
            StatusCode = statusCode;
            StatusLine = statusLine;
        }
    }

    /// <summary>
    /// Which side of the exchange a transfer belongs to
    /// </summary>
    public enum HttpTransferStates { htRequest = 0, htResponse = 1 }

    /// <summary>
    /// Event args for the start and end of a transfer
    /// </summary>
    public class HttpTransferStateEventArgs : EventArgs
    {
        public HttpTransferStates Direction { get; }
        /// <summary>
        /// Request-side transfers raise only OnStartTransfer; OnEndTransfer is raised with
        /// htResponse alone.
        /// </summary>
        public HttpTransferStateEventArgs(HttpTransferStates direction)
        {
            Direction = direction;
        }
    }

    /// <summary>
    /// Event args for each block of data transferred
    /// </summary>
    public class HttpTransferEventArgs : EventArgs
    {
        /// <summary>
        /// TcpHTTP always passes 0 here.
        /// </summary>
        public int Direction { get; }
        /// <summary>
        /// A running total, not the size of this block: reads of 8192 and then 100 bytes report
        /// 8192 and then 8292.
        /// </summary>
        public long BytesTransferred { get; }
        /// <summary>-1 when the response gives no Content-Length</summary>
        public long ContentLength { get; }
        /// <summary>
        /// A fresh array holding exactly this block's bytes, so a handler may keep it after the
        /// read buffer is reused.
        /// </summary>
        public byte[] Data { get; }
        public HttpTransferEventArgs(int direction, long bytesTransferred, long contentLength, byte[] data)
        {
            Direction = direction;
            BytesTransferred = bytesTransferred;
            ContentLength = contentLength;
            Data = data;
        }
    }

    /// <summary>
    /// Event args for each cookie the server sets
    /// </summary>
    public class HttpSetCookieEventArgs : EventArgs
    {
        public string Name { get; }
        public string Value { get; }
        public string Domain { get; }
        public string Path { get; }
        public DateTime Expires { get; }
        /// <summary>
        /// Values are copied from each System.Net.Cookie in the response.
        /// </summary>
        public HttpSetCookieEventArgs(string name, string value, string domain, string path, DateTime expires)
        {
            Name = name;
            Value = value;
            Domain = domain;
            Path = path;
            Expires = expires;
        }
    }

    /// <summary>
    /// Event args for a redirect response that was not followed
    /// </summary>
    public class HttpRedirectEventArgs : EventArgs
    {
        public string Location { get; }
        /// <summary>
        /// The Location header exactly as the server sent it, so it may be relative; it is not
        /// resolved against the request URI.
        /// </summary>
        public HttpRedirectEventArgs(string location)
        {
            Location = location;
        }
    }

    /// <summary>
    /// HTTP client component using HttpWebRequest (.NET 4.8)
    /// </summary>
    [ToolboxItem(true)]
    [DesignerCategory("Component")]
    public class TcpHTTP : Component, ITcpComponent
    {
        /// <summary>
        /// Raw values stored by Config under case-insensitive keys; only four of these keys also
        /// change a property.
        /// </summary>
        private readonly Dictionary<string, string> _configSettings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Headers copied onto every request. Keys are case-insensitive, so "accept" and "Accept"
        /// replace each other.
        /// </summary>
        private readonly Dictionary<string, string> _headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One container for the component's lifetime, so cookies the server sets are sent again on
        /// later requests from the same instance.
        /// </summary>
        private readonly CookieContainer _cookieContainer = new CookieContainer();
        /// <summary>
        /// Replaced at the start of each request; Interrupt and Dispose cancel whichever source is
        /// current.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Captured once in the constructor and used by FireEvent for marshalling.
        /// </summary>
        private readonly SynchronizationContext? _syncContext;
        private bool _disposed;

        #region Properties

        /// <summary>URL to request</summary>
        public string URL
        {
            get;
            set;
        } = string.Empty;

        /// <summary>HTTP method (GET, POST, PUT, DELETE, HEAD)</summary>
        public string Method
        {
            get;
            set;
        } = "GET";

        /// <summary>Content type for request</summary>
        public string ContentType
        {
            get;
            set;
        } = string.Empty;

        /// <summary>Post data as string</summary>
        public string PostData
        {
            get;
            set;
        } = string.Empty;

        /// <summary>Post data as bytes</summary>
        public byte[]? PostDataB
        {
            get;
            set;
        }

        /// <summary>File to attach to request</summary>
        public string AttachedFile
        {
            get;
            set;
        } = string.Empty;

        /// <summary>Local file to save response to</summary>
        public string LocalFile
        {
            get;
            set;
        } = string.Empty;

        /// <summary>Username for authentication</summary>
        public string User
        {
            get;
            set;
        } = string.Empty;

        /// <summary>Password for authentication</summary>
        public string Password
        {
            get;
            set;
        } = string.Empty;

        /// <summary>Authorization header value</summary>
        public string Authorization
        {
            get;
            set;
        } = string.Empty;

        /// <summary>Authentication scheme</summary>
        public HttpAuthSchemes AuthScheme
        {
            get;
            set;
        } = HttpAuthSchemes.Basic;

        /// <summary>Redirect handling</summary>
        public HttpFollowRedirects FollowRedirects
        {
            // Always hands redirects to HttpWebRequest, SameScheme is followed by
            // ExecuteWithHttpWebRequestAsync, and any other value leaves the 3xx response in place
            // and raises OnRedirect.
            get;
            set;
        }

        /// <summary>Accepted content types</summary>
        public string Accept
        {
            get;
            set;
        } = string.Empty;

        /// <summary>User-Agent header</summary>
        public string UserAgent
        {
            get;
            set;
        } = "TcpWorks/1.0";

        /// <summary>Referer header</summary>
        public string Referer
        {
            get;
            set;
        } = string.Empty;

        /// <summary>Additional HTTP headers</summary>
        public string OtherHeaders
        {
            get;
            set;
        } = string.Empty;

        /// <summary>Request timeout in milliseconds</summary>
        public int Timeout
        {
            // Also arms CancelAfter for the whole exchange. HttpWebRequest ignores its own Timeout
            // for the Begin/End calls used here, so the token is what enforces the limit; 0 or
            // less arms no deadline.
            get;
            set;
        } = 60000;

        /// <summary>Whether the component is idle</summary>
        public bool Idle
        {
            // False from the start of ExecuteRequestAsync until its finally block.
            get;
            private set;
        } = true;

        /// <summary>Whether currently connected</summary>
        public bool Connected
        {
            // Set just before the response is requested and cleared in the finally block. For a
            // method without a body, no network call has been made at that point.
            get;
            private set;
        }

        /// <summary>Response data received</summary>
        public byte[] TransferredData
        {
            get;
            private set;
        } = Array.Empty<byte>();

        /// <summary>Response data as string (using specified charset)</summary>
        public string TransferredDataString
        {
            // Decoded with Charset on every read, so changing Charset changes the result without a
            // new request.
            get { return _charset.GetString(TransferredData); }
        }

        /// <summary>Raw HTTP response headers</summary>
        public string TransferredHeaders
        {
            get;
            private set;
        } = string.Empty;

        /// <summary>HTTP version to use</summary>
        public string HTTPVersion
        {
            get;
            set;
        } = "1.1";

        /// <summary>Character set for string operations</summary>
        public Encoding Charset
        {
            get { return _charset; }
            // Null falls back to the same encoding the field starts with.
            set { _charset = value ?? Encoding.GetEncoding("iso-8859-9"); }
        }

        /// <summary>Enable HTTP content compression</summary>
        public bool AllowHTTPCompression
        {
            get;
            set;
        } = true;

        /// <summary>Status line from response</summary>
        public string StatusLine
        {
            get;
            private set;
        } = string.Empty;

        /// <summary>HTTP status code from response</summary>
        public int StatusCode
        {
            get;
            private set;
        }

        /// <summary>Dictionary of parsed response headers</summary>
        public Dictionary<string, string> ParsedHeaders
        {
            // Cleared at the start of each request and filled with one entry per response header
            // name.
            get;
        } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Cookie container for cookie persistence</summary>
        public CookieContainer Cookies
        {
            get { return _cookieContainer; }
        }

        /// <summary>Custom request headers</summary>
        public Dictionary<string, string> Headers
        {
            get { return _headers; }
        }

        /// <summary>Proxy server address</summary>
        public string ProxyServer
        {
            get;
            set;
        } = string.Empty;

        /// <summary>Proxy username</summary>
        public string ProxyUser
        {
            get;
            set;
        } = string.Empty;

        /// <summary>Proxy password</summary>
        public string ProxyPassword
        {
            get;
            set;
        } = string.Empty;

        /// <summary>Proxy port</summary>
        public int ProxyPort
        {
            get;
            set;
        }

        /// <summary>Accept any SSL server certificate</summary>
        public bool SSLAcceptServerCert
        {
            get;
            set;
        }

        /// <summary>Client certificate for SSL</summary>
        public System.Security.Cryptography.X509Certificates.X509Certificate2? SSLCert
        {
            get;
            set;
        }

        /// <summary>Server certificate received during SSL handshake</summary>
        public System.Security.Cryptography.X509Certificates.X509Certificate? SSLServerCert
        {
            // Taken from the request's ServicePoint after the response arrives; it is null when no
            // TLS handshake took place.
            get;
            private set;
        }

        /// <summary>Last error code</summary>
        public int LastErrorCode
        {
            // 1 for a cancel or timeout, 2 for any other failure. Only Reset sets it back to 0, so
            // after a successful request it still holds the last failure.
            get;
            private set;
        }

        /// <summary>Last error message</summary>
        public string LastError
        {
            get;
            private set;
        } = string.Empty;

        private Encoding _charset = Encoding.GetEncoding("iso-8859-9");

        #endregion

        #region Events

        /// <summary>Raised when connection established</summary>
        public event EventHandler<HttpConnectedEventArgs>? OnConnected;

        /// <summary>Raised when disconnected</summary>
        public event EventHandler<HttpConnectedEventArgs>? OnDisconnected;

        /// <summary>Raised on redirect</summary>
        public event EventHandler<HttpRedirectEventArgs>? OnRedirect;

        /// <summary>Raised for each response header</summary>
        public event EventHandler<HttpHeaderEventArgs>? OnHeader;

        /// <summary>Raised during data transfer</summary>
        public event EventHandler<HttpTransferEventArgs>? OnTransfer;

        /// <summary>Raised when transfer begins</summary>
        public event EventHandler<HttpTransferStateEventArgs>? OnStartTransfer;

        /// <summary>Raised when transfer completes</summary>
        public event EventHandler<HttpTransferStateEventArgs>? OnEndTransfer;

        /// <summary>Raised when status line received</summary>
        public event EventHandler<HttpStatusEventArgs>? OnStatus;

        /// <summary>Raised when cookie received</summary>
        public event EventHandler<HttpSetCookieEventArgs>? OnSetCookie;

        /// <summary>Raised on error</summary>
        public event EventHandler<TcpErrorEventArgs>? OnError;

        #endregion

        #region Constructor

        public TcpHTTP()
        {
            // A context set in TcpSettings wins; otherwise the one current on the constructing
            // thread is used, so building the component on a UI thread marshals events there.
            _syncContext = TcpSettings.SynchronizationContext ?? SynchronizationContext.Current;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Configure the component with a setting
        /// </summary>
        public string Config(string setting, string value)
        {
            // An empty value turns the call into a read: it returns the stored raw string, or
            // empty for an unknown key.
            if (string.IsNullOrEmpty(value))
            {
                return _configSettings.TryGetValue(setting, out var val) ? val : string.Empty;
            }

            // The raw text is stored even when parsing fails below. Config("Timeout", "abc")
            // stores "abc", leaves Timeout unchanged, and a later Config("TIMEOUT", "") returns
            // "abc".
            _configSettings[setting] = value;

            // Keys are matched case-insensitively; an unrecognised key is only stored.
            switch (setting.ToUpperInvariant())
            {
                case "TIMEOUT":
                    if (int.TryParse(value, out var timeout)) Timeout = timeout;
                    break;
                case "USERAGENT":
                    UserAgent = value;
                    break;
                case "FOLLOWREDIRECTS":
                    // The number is cast straight to the enum, so Config("FollowRedirects", "1")
                    // selects whichever member has the value 1.
                    if (int.TryParse(value, out var fr)) FollowRedirects = (HttpFollowRedirects)fr;
                    break;
                case "ALLOWHTTPCOMPRESSION":
                    if (bool.TryParse(value, out var compress)) AllowHTTPCompression = compress;
                    break;
            }

            // Echoes the value that was written, whether or not it was parsed.
            return value;
        }

        /// <summary>
        /// Reset all component properties to default values
        /// </summary>
        public void Reset()
        {
            // UserAgent, Timeout, HTTPVersion, Charset, AllowHTTPCompression, proxy and SSL
            // settings, cookies and Config values are left as they are.
            URL = string.Empty;
            Method = "GET";
            ContentType = string.Empty;
            PostData = string.Empty;
            PostDataB = null;
            AttachedFile = string.Empty;
            LocalFile = string.Empty;
            User = string.Empty;
            Password = string.Empty;
            Authorization = string.Empty;
            AuthScheme = HttpAuthSchemes.Basic;
            FollowRedirects = HttpFollowRedirects.Never;
            Accept = string.Empty;
            Referer = string.Empty;
            OtherHeaders = string.Empty;
            TransferredData = Array.Empty<byte>();
            TransferredHeaders = string.Empty;
            StatusLine = string.Empty;
            StatusCode = 0;
            ParsedHeaders.Clear();
            _headers.Clear();
            LastErrorCode = 0;
            LastError = string.Empty;
        }

        /// <summary>
        /// Perform HTTP GET request
        /// </summary>
        public string Get(string url)
        {
            // The async method runs on the thread pool, so its continuations do not need the
            // caller's blocked context. Events posted to a UI context from this thread run only
            // after this call returns.
            return Task.Run(() => GetAsync(url)).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Perform HTTP GET request asynchronously
        /// </summary>
        public async Task<string> GetAsync(string url)
        {
            // URL and Method stay set after the call. The result is empty when the request fails
            // before the body is read, because TransferredData is cleared first.
            URL = url;
            Method = "GET";
            await ExecuteRequestAsync();
            return TransferredDataString;
        }

        /// <summary>
        /// Perform HTTP POST request
        /// </summary>
        public string Post(string url, string data)
        {
            return Task.Run(() => PostAsync(url, data)).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Perform HTTP POST request asynchronously
        /// </summary>
        public async Task<string> PostAsync(string url, string data)
        {
            URL = url;
            Method = "POST";
            // PostData outlives the call. A later GET sends no body, because only POST, PUT and
            // PATCH write one.
            PostData = data;
            await ExecuteRequestAsync();
            return TransferredDataString;
        }

        /// <summary>
        /// Perform HTTP PUT request
        /// </summary>
        public string Put(string url, string data)
        {
            return Task.Run(() => PutAsync(url, data)).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Perform HTTP PUT request asynchronously
        /// </summary>
        public async Task<string> PutAsync(string url, string data)
        {
            URL = url;
            Method = "PUT";
            PostData = data;
            await ExecuteRequestAsync();
            return TransferredDataString;
        }

        /// <summary>
        /// Perform HTTP DELETE request
        /// </summary>
        public string Delete(string url)
        {
            return Task.Run(() => DeleteAsync(url)).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Perform HTTP DELETE request asynchronously
        /// </summary>
        public async Task<string> DeleteAsync(string url)
        {
            URL = url;
            Method = "DELETE";
            await ExecuteRequestAsync();
            return TransferredDataString;
        }

        /// <summary>
        /// Perform HTTP HEAD request
        /// </summary>
        public void Head(string url)
        {
            // Waits like Get but returns nothing; the outcome is read from StatusCode, StatusLine
            // and the header properties.
            Task.Run(() => HeadAsync(url)).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Perform HTTP HEAD request asynchronously
        /// </summary>
        public async Task HeadAsync(string url)
        {
            URL = url;
            Method = "HEAD";
            await ExecuteRequestAsync();
        }

        /// <summary>
        /// Interrupt the current request
        /// </summary>
        public void Interrupt()
        {
            // Cancelling fires the Abort registered in ExecuteWithHttpWebRequestAsync, and
            // ExecuteRequestAsync then records error 1. Before the first request there is no
            // source, so nothing happens.
            _cts?.Cancel();
        }

        /// <summary>
        /// Add a cookie to the cookie container
        /// </summary>
        public void AddCookie(string name, string value, string domain = "", string path = "/")
        {
            // URL must already hold an absolute URI, or the Uri constructor throws.
            var uri = new Uri(URL);
            var cookie = new Cookie(name, value, path, string.IsNullOrEmpty(domain) ? uri.Host : domain);
            _cookieContainer.Add(uri, cookie);
        }

        /// <summary>
        /// Add a custom header
        /// </summary>
        public void AddHeader(string name, string value)
        {
            // Setting an existing name replaces its value. Restricted headers such as User-Agent
            // or Content-Type must go through their properties, because setting them on
            // HttpWebRequest's header collection throws and ends the request as error 2.
            _headers[name] = value;
        }

        /// <summary>
        /// Clear all custom headers
        /// </summary>
        public void ResetHeaders()
        {
            // Besides headers, this clears LocalFile and AttachedFile, so responses stop being
            // saved and no file is uploaded.
            _headers.Clear();
            Accept = string.Empty;
            Referer = string.Empty;
            OtherHeaders = string.Empty;
            LocalFile = string.Empty;
            AttachedFile = string.Empty;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Execute the HTTP request
        /// </summary>
        private async Task ExecuteRequestAsync()
        {
            // These checks run before the try block, so a disposed component or an empty URL
            // throws to the caller instead of raising OnError, and Idle stays true.
            ThrowIfDisposed();

            if (string.IsNullOrEmpty(URL))
                throw new InvalidOperationException("URL must be set.");

            Idle = false;
            // StatusCode, StatusLine and SSLServerCert are not cleared; they keep the previous
            // response's values until a new response arrives.
            TransferredData = Array.Empty<byte>();
            TransferredHeaders = string.Empty;
            ParsedHeaders.Clear();

            // The previous source is dropped first, so Interrupt from here on cancels this
            // request.
            _cts?.Dispose();
            _cts = new CancellationTokenSource();
            if (Timeout > 0)
                _cts.CancelAfter(Timeout);

            try
            {
                await ExecuteWithHttpWebRequestAsync(_cts.Token);
            }
            // The aborted or timed-out request ends in a WebException, so the token and its status
            // tell a cancel or timeout.
            catch (Exception ex) when (_cts.IsCancellationRequested || ex is WebException { Status: WebExceptionStatus.Timeout })
            {
                // Failures are recorded rather than rethrown, so GetAsync and the other verbs
                // still complete and return whatever TransferredData holds.
                SetError(1, "Request was cancelled or timed out");
            }
            catch (Exception ex)
            {
                // Covers everything else, such as name resolution errors, a bad HTTPVersion or a
                // failed file write; the exception is passed along with code 2.
                SetError(2, ex.Message, ex);
            }
            finally
            {
                // Runs on every path that got past the checks, so each request ends with Idle true
                // and one OnDisconnected.
                Idle = true;
                Connected = false;
                FireEvent(OnDisconnected, new HttpConnectedEventArgs(0, "OK"));
            }
        }

        /// <summary>
        /// Execute request using HttpWebRequest (.NET 4.8 compatible)
        /// </summary>
        private async Task ExecuteWithHttpWebRequestAsync(CancellationToken ct, string? url = null)
        {
            // url is set only by the SameScheme redirect call below; the URL property keeps the
            // address the caller asked for.
            var request = (HttpWebRequest)WebRequest.Create(url ?? URL);
            // Interrupt and the timeout cancel the token; aborting is what ends a pending request.
            using var abortOnCancel = ct.Register(request.Abort);
            request.Method = Method;
            // Version.Parse needs at least major and minor: "1.1" works, while "1" throws and ends
            // the request as error 2.
            request.ProtocolVersion = Version.Parse(HTTPVersion);
            request.Timeout = Timeout;
            // HttpWebRequest stores Set-Cookie values in this shared container and sends its
            // cookies on later requests.
            request.CookieContainer = _cookieContainer;
            request.AllowAutoRedirect = FollowRedirects == HttpFollowRedirects.Always;

            // Set compression
            if (AllowHTTPCompression)
            {
                // HttpWebRequest then asks for gzip or deflate and decompresses, so
                // TransferredData holds decoded bytes.
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            }

            // Set headers
            if (!string.IsNullOrEmpty(UserAgent))
                request.UserAgent = UserAgent;

            if (!string.IsNullOrEmpty(Accept))
                request.Accept = Accept;

            if (!string.IsNullOrEmpty(Referer))
                request.Referer = Referer;

            if (!string.IsNullOrEmpty(ContentType))
                request.ContentType = ContentType;

            // Set authorization
            if (!string.IsNullOrEmpty(Authorization))
            {
                // An explicit Authorization value is sent verbatim and takes precedence over User
                // and Password.
                request.Headers["Authorization"] = Authorization;
            }
            else if (!string.IsNullOrEmpty(User) && AuthScheme == HttpAuthSchemes.Basic)
            {
                // Sent on the first request without waiting for a challenge. User "u" and Password
                // "p" encode "u:p" to "dTpw", giving "Basic dTpw"; characters outside ASCII become
                // '?'.
                var credentials = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{User}:{Password}"));
                request.Headers["Authorization"] = $"Basic {credentials}";
            }
            else if (!string.IsNullOrEmpty(User) && AuthScheme == HttpAuthSchemes.Digest)
            {
                // Digest needs the server's challenge, so the request answers it itself.
                request.Credentials = new NetworkCredential(User, Password);
            }

            // Set custom headers
            foreach (var header in _headers)
            {
                // Applied after the property-based headers, so an entry here replaces a same-named
                // value set above, Authorization included.
                request.Headers[header.Key] = header.Value;
            }

            // Each "Name: value" line of OtherHeaders is one header
            foreach (var line in OtherHeaders.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Add(string) splits each line at its colon and appends to any existing header of
                // that name; a line without a colon throws and ends the request as error 2.
                request.Headers.Add(line);
            }

            // Set proxy
            if (!string.IsNullOrEmpty(ProxyServer))
            {
                // The proxy address is built from host and port, with credentials only when
                // ProxyUser is set.
                var proxy = new WebProxy(ProxyServer, ProxyPort);
                if (!string.IsNullOrEmpty(ProxyUser))
                    proxy.Credentials = new NetworkCredential(ProxyUser, ProxyPassword);
                request.Proxy = proxy;
            }

            // Set SSL options
            if (SSLAcceptServerCert)
            {
                // Set on this request only, so other requests from the process keep their own
                // certificate checks.
                request.ServerCertificateValidationCallback =
                    (sender, certificate, chain, sslPolicyErrors) => true;
            }

            if (SSLCert != null)
            {
                request.ClientCertificates.Add(SSLCert);
            }

            // Write post data
            if (Method == "POST" || Method == "PUT" || Method == "PATCH")
            {
                byte[] contentData;

                // Data passed to Post or Put wins over PostDataB left from an earlier request.
                if (string.IsNullOrEmpty(PostData) && PostDataB != null && PostDataB.Length > 0)
                {
                    // PostDataB is used only when PostData is empty, then PostData, then the file.
                    contentData = PostDataB;
                }
                else if (!string.IsNullOrEmpty(PostData))
                {
                    // Always UTF-8 regardless of Charset, so "é" is sent as 2 bytes.
                    contentData = Encoding.UTF8.GetBytes(PostData);
                }
                else if (!string.IsNullOrEmpty(AttachedFile) && File.Exists(AttachedFile))
                {
                    // The whole file is read into memory; a missing file falls through to an empty
                    // body without an error.
                    contentData = File.ReadAllBytes(AttachedFile);
                }
                else
                {
                    contentData = Array.Empty<byte>();
                }

                // Must be set before the request stream is opened; an empty body sends
                // Content-Length 0.
                request.ContentLength = contentData.Length;

                // Request bytes raise no OnTransfer and no matching OnEndTransfer.
                FireEvent(OnStartTransfer, new HttpTransferStateEventArgs(HttpTransferStates.htRequest));

                // FromAsync wraps the Begin/End pair; an Abort from the cancellation registration
                // ends the wait with a WebException.
                using (var reqStream = await Task.Factory.FromAsync(
                    request.BeginGetRequestStream,
                    request.EndGetRequestStream, null))
                {
                    await reqStream.WriteAsync(contentData, 0, contentData.Length, ct);
                }
            }

            Connected = true;
            FireEvent(OnConnected, new HttpConnectedEventArgs(0, "OK"));

            HttpWebResponse response;
            try
            {
                // HttpWebRequest reports 4xx and 5xx statuses as a WebException carrying the
                // response; the filter keeps that response so its status, headers and body are
                // read like any other. Exceptions without a response propagate.
                response = (HttpWebResponse)await Task.Factory.FromAsync(
                    request.BeginGetResponse,
                    request.EndGetResponse, null);
            }
            catch (WebException webEx) when (webEx.Response is HttpWebResponse errorResponse)
            {
                response = errorResponse;
            }

            // The response is disposed on every exit, including the early return after a followed
            // redirect.
            using (response)
            {
                // SameScheme follows a redirect that keeps the request's scheme, as Always does;
                // any other is reported through OnRedirect below.
                var target = response.Headers["Location"] is string next ? new Uri(request.RequestUri, next) : null;
                // Each hop rebuilds the whole request, body included, and shares ct, so Timeout
                // covers the whole chain. A 302 from https to https is followed; one from https to
                // http falls through and is reported through OnRedirect.
                if (FollowRedirects == HttpFollowRedirects.SameScheme && (int)response.StatusCode / 100 == 3
                    && target?.Scheme == request.RequestUri.Scheme)
                {
                    await ExecuteWithHttpWebRequestAsync(ct, target.AbsoluteUri);
                    return;
                }

                StatusCode = (int)response.StatusCode;
                // Read after the response, when the TLS handshake has taken place.
                SSLServerCert = request.ServicePoint.Certificate;
                StatusLine = $"HTTP/{response.ProtocolVersion} {StatusCode} {response.StatusDescription}";

                FireEvent(OnStatus, new HttpStatusEventArgs(StatusCode, StatusLine));

                // Parse headers
                var headerBuilder = new StringBuilder();
                // WebHeaderCollection joins repeated headers into one comma-separated value, so
                // each name appears once. TransferredHeaders is rebuilt as "Key: value" lines
                // without the status line.
                foreach (string key in response.Headers.AllKeys)
                {
                    var value = response.Headers[key];
                    ParsedHeaders[key] = value ?? string.Empty;
                    headerBuilder.AppendLine($"{key}: {value}");
                    FireEvent(OnHeader, new HttpHeaderEventArgs(key, value ?? string.Empty));
                }
                TransferredHeaders = headerBuilder.ToString();

                // Reached when redirects are not followed, or when a SameScheme redirect changes
                // scheme.
                if (StatusCode >= 300 && StatusCode < 400 && ParsedHeaders.TryGetValue("Location", out var location))
                {
                    FireEvent(OnRedirect, new HttpRedirectEventArgs(location));
                }

                // Handle cookies
                foreach (Cookie cookie in response.Cookies)
                {
                    FireEvent(OnSetCookie, new HttpSetCookieEventArgs(
                        cookie.Name, cookie.Value, cookie.Domain, cookie.Path, cookie.Expires));
                }

                FireEvent(OnStartTransfer, new HttpTransferStateEventArgs(HttpTransferStates.htResponse));

                using (var respStream = response.GetResponseStream()!)
                using (var ms = new MemoryStream())
                {
                    // The read buffer is sized by TcpSettings and reused for every read.
                    var buffer = new byte[TcpSettings.DefaultBufferSize];
                    long totalRead = 0;
                    // HttpWebResponse reports -1 when the length is unknown, for instance with
                    // chunked encoding.
                    long contentLength = response.ContentLength;
                    int bytesRead;

                    // Passing ct lets Interrupt or the deadline stop a body mid-read; the loop
                    // ends when a read returns 0.
                    while ((bytesRead = await respStream.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
                    {
                        totalRead += bytesRead;
                        // Each block gets its own array because the buffer is overwritten by the
                        // next read.
                        var chunk = new byte[bytesRead];
                        Array.Copy(buffer, chunk, bytesRead);
                        await ms.WriteAsync(chunk, 0, bytesRead, ct);

                        FireEvent(OnTransfer, new HttpTransferEventArgs(0, totalRead, contentLength, chunk));
                    }

                    // Set only after the whole body is read, so a cancelled transfer leaves
                    // TransferredData empty.
                    TransferredData = ms.ToArray();

                    // Save to file if specified
                    if (!string.IsNullOrEmpty(LocalFile))
                    {
                        // Creates or overwrites the file. A failure here is reported as error 2
                        // even though TransferredData already holds the body.
                        File.WriteAllBytes(LocalFile, TransferredData);
                    }
                }
                // Reached only when the body was read in full; failures skip it.
                FireEvent(OnEndTransfer, new HttpTransferStateEventArgs(HttpTransferStates.htResponse));
            }
        }

        /// <summary>
        /// Stores the code and message first, so OnError handlers can read them from the
        /// properties.
        /// </summary>
        private void SetError(int code, string message, Exception? ex = null)
        {
            LastErrorCode = code;
            LastError = message;
            FireEvent(OnError, new TcpErrorEventArgs(code, message, ex));
        }

        /// <summary>
        /// With marshalling on, Post queues the handler and returns, so it may run after later
        /// steps have changed the properties; Data arrays stay valid because each is its own copy.
        /// Without marshalling, a handler runs inline and any exception it throws ends the request
        /// as error 2.
        /// </summary>
        private void FireEvent<T>(EventHandler<T>? handler, T args) where T : EventArgs
        {
            if (handler == null) return;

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
            if (_disposed) throw new ObjectDisposedException(GetType().FullName);
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Component's own Dispose also ends in the override below, so both routes do the same
        /// work.
        /// </summary>
        public new void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected override void Dispose(bool disposing)
        {
            // Repeated calls return here, so cleanup runs once.
            if (_disposed) return;

            if (disposing)
            {
                // Cancelling aborts a pending request, which ExecuteRequestAsync then records as
                // error 1.
                _cts?.Cancel();
            }

            // Any later request throws ObjectDisposedException from ThrowIfDisposed.
            _disposed = true;
            base.Dispose(disposing);
        }

        #endregion
    }
}

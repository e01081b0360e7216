/*
 * These tests cover TcpHTTP against two kinds of loopback peers. One is an HttpListener whose
 * ServeAsync loop echoes "METHOD:body" and stores the last request for assertions. The others are
 * raw TCP peers from RawPeer that read the request head and write fixed reply text. Every OnError
 * is added to _events as "error N", so tests assert exact error sequences. Requests are made
 * synchronously or awaited before the fields written by the server threads are read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace TcpWorks.Tests;

public class HTTPTests : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _url;
    private readonly TcpHTTP _http = new();
    private readonly List<string> _events = new();
    private HttpListenerRequest? _request;
    private string _requestBody = "";

    public HTTPTests()
    {
        TcpSettings.MarshalEventsToUIThread = false;
        // FreePort supplies the port, and the trailing slash is required by HttpListener prefixes
        // and is reused to build every request URL.
        _url = $"http://127.0.0.1:{TestUtil.FreePort()}/";
        _listener.Prefixes.Add(_url);
        _listener.Start();
        _ = Task.Run(ServeAsync);
        _http.OnError += (s, e) => _events.Add("error " + e.ErrorCode);
    }

    public void Dispose()
    {
        _listener.Close();
        _http.Dispose();
    }

    /// <summary>Answers by path: /redirect (?https to change scheme), /gzip, /cookie; anything else echoes the method and body.</summary>
    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); } catch { return; }
            _request = context.Request;
            // The last request and its body are kept in fields, so tests can inspect headers after
            // a call returns.
            _requestBody = new StreamReader(context.Request.InputStream).ReadToEnd();
            var response = context.Response;
            // For a GET with no body this is "GET:", 4 bytes, which is the "transfer 4" the event
            // test expects.
            var body = Encoding.UTF8.GetBytes(context.Request.HttpMethod + ":" + _requestBody);
            response.AddHeader("X-Test", "1");
            switch (context.Request.Url.AbsolutePath)
            {
                case "/redirect":
                    response.StatusCode = 302;
                    response.RedirectLocation = (context.Request.Url.Query == "?https" ? "https" + _url.Substring(4) : _url) + "target";
                    break;
                case "/gzip":
                    var packed = new MemoryStream();
                    // The GZipStream is disposed before ToArray, so the compressed data is
                    // complete in the MemoryStream.
                    using (var gzip = new GZipStream(packed, CompressionMode.Compress)) gzip.Write(body, 0, body.Length);
                    body = packed.ToArray();
                    response.AddHeader("Content-Encoding", "gzip");
                    break;
                case "/cookie":
                    response.AppendHeader("Set-Cookie", "session=abc; Path=/");
                    break;
            }
            // For /gzip, the length is that of the compressed bytes, since body was replaced.
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }
    }

    /// <summary>A raw peer on loopback: it hands each accepted stream to the handler.</summary>
    private static int RawPeer(Action<TcpClient> handler)
    {
        // Port 0 lets the operating system choose a free port, which is read back from
        // LocalEndpoint after Start.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Task.Run(() =>
        {
            // Clients are accepted one at a time, and each is disposed once its handler returns,
            // which closes the connection.
            while (true)
            {
                using var client = listener.AcceptTcpClient();
                handler(client);
            }
        });
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private static string ReadHead(Stream stream)
    {
        var head = new StringBuilder();
        while (!head.ToString().EndsWith("\r\n\r\n")) head.Append((char)stream.ReadByte());
        return head.ToString();
    }

    private static void WriteText(Stream stream, string text)
    {
        var bytes = Encoding.ASCII.GetBytes(text);
        stream.Write(bytes, 0, bytes.Length);
    }

    [Fact]
    public async Task Requests_ReturnBody_FillResponse_AndRaiseEvents()
    {
        _http.OnConnected += (s, e) => _events.Add("connected");
        _http.OnStatus += (s, e) => _events.Add("status " + e.StatusCode);
        _http.OnHeader += (s, e) => { if (e.Field == "X-Test") _events.Add("header " + e.Value); };
        _http.OnStartTransfer += (s, e) => _events.Add("start " + e.Direction);
        _http.OnTransfer += (s, e) => _events.Add("transfer " + e.BytesTransferred);
        _http.OnEndTransfer += (s, e) => _events.Add("end " + e.Direction);
        _http.OnDisconnected += (s, e) => _events.Add("disconnected");

        Assert.Equal("GET:", _http.Get(_url));
        // The exact order is asserted: connect, status, headers, then the response transfer with
        // its 4 bytes, end, and disconnect.
        Assert.Equal(new[] { "connected", "status 200", "header 1", "start htResponse", "transfer 4", "end htResponse", "disconnected" }, _events);
        Assert.Equal((200, "HTTP/1.1 200 OK", "1"), (_http.StatusCode, _http.StatusLine, _http.ParsedHeaders["X-Test"]));
        Assert.Contains("X-Test: 1", _http.TransferredHeaders);

        Assert.Equal("POST:a=1", await _http.PostAsync(_url, "a=1"));
        Assert.Contains("start htRequest", _events);
        Assert.Equal("PUT:b", _http.Put(_url, "b"));
        Assert.Equal("DELETE:", await _http.DeleteAsync(_url));
        _http.Head(_url);
        // A HEAD request returns no body, so TransferredData is empty.
        Assert.Equal(("HEAD", 0), (_request!.HttpMethod, _http.TransferredData.Length));
    }

    [Fact]
    public void RequestOptions_AreSent()
    {
        _http.User = "user";
        _http.Password = "pw";
        _http.Accept = "text/plain";
        _http.Referer = "http://referer/";
        _http.UserAgent = "agent/1";
        _http.ContentType = "application/x-test";
        _http.HTTPVersion = "1.0";
        _http.AddHeader("X-Extra", "yes");
        // Each CRLF-separated line of OtherHeaders must arrive as its own header.
        _http.OtherHeaders = "X-One: 1\r\nX-Two: 2";
        _http.Post(_url, "x");
        var headers = _request!.Headers;
        // Basic authentication sends the Base64 of "user:pw" after the word Basic.
        Assert.Equal("Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("user:pw")), headers["Authorization"]);
        Assert.Equal(("text/plain", "http://referer/", "agent/1"), (headers["Accept"], headers["Referer"], headers["User-Agent"]));
        Assert.Equal(("application/x-test", "yes", "1.0"), (headers["Content-Type"], headers["X-Extra"], _request.ProtocolVersion.ToString()));
        Assert.Equal(("1", "2"), (headers["X-One"], headers["X-Two"]));

        _http.Authorization = "Bearer token";
        // After ResetHeaders, the header added with AddHeader is gone, while the Authorization
        // value set just before still goes out.
        _http.ResetHeaders();
        _http.Get(_url);
        Assert.Equal(("Bearer token", null), (_request.Headers["Authorization"], _request.Headers["X-Extra"]));
    }

    [Fact]
    public void Cookies_AreReported_AndKeptBetweenRequests()
    {
        var cookies = new List<string>();
        _http.OnSetCookie += (s, e) => cookies.Add(e.Name + "=" + e.Value);
        _http.Get(_url + "cookie");
        // The Set-Cookie header from /cookie raises OnSetCookie with its name and value only,
        // without the Path attribute.
        Assert.Equal(new[] { "session=abc" }, cookies);
        _http.AddCookie("extra", "1");
        _http.Get(_url);
        // The stored session cookie and the one from AddCookie are both sent on the next request.
        Assert.Contains("session=abc", _request!.Headers["Cookie"]);
        Assert.Contains("extra=1", _request.Headers["Cookie"]);
    }

    [Fact]
    public void GzipResponse_IsDecompressed()
    {
        Assert.Equal("GET:", _http.Get(_url + "gzip"));
    }

    [Fact]
    public void DigestAuthentication_AnswersChallenge()
    {
        var heads = new List<string>();
        int port = RawPeer(client =>
        {
            var stream = client.GetStream();
            var head = ReadHead(stream);
            heads.Add(head);
            // The peer answers 401 with a Digest challenge until a request carries a Digest
            // Authorization header, so a 200 reply proves that the client retried with an answer.
            WriteText(stream, head.Contains("Authorization: Digest")
                ? "HTTP/1.1 200 OK\r\nContent-Length: 2\r\nConnection: close\r\n\r\nok"
                : "HTTP/1.1 401 Unauthorized\r\nWWW-Authenticate: Digest realm=\"r\", nonce=\"n1\", qop=\"auth\"\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
        });
        _http.AuthScheme = HttpAuthSchemes.Digest;
        _http.User = "user";
        _http.Password = "pw";
        Assert.Equal("ok", _http.Get($"http://127.0.0.1:{port}/secret"));
        Assert.Contains("username=\"user\"", heads[heads.Count - 1]);
    }

    [Fact]
    public void Proxy_ReceivesAbsoluteRequestLine()
    {
        string requestLine = "";
        int port = RawPeer(client =>
        {
            var stream = client.GetStream();
            requestLine = ReadHead(stream).Split('\r')[0];
            WriteText(stream, "HTTP/1.1 200 OK\r\nContent-Length: 7\r\nConnection: close\r\n\r\nproxied");
        });
        _http.ProxyServer = "127.0.0.1";
        _http.ProxyPort = port;
        // The .invalid name is reserved and never resolves, so "proxied" can only come from the
        // peer, which must see the absolute URL in the request line.
        Assert.Equal("proxied", _http.Get("http://tcpworks.invalid/page"));
        Assert.Equal("GET http://tcpworks.invalid/page HTTP/1.1", requestLine);
    }

    [Fact]
    public void Files_AreReceivedAndSent()
    {
        var dir = Path.GetTempPath();
        _http.LocalFile = Path.Combine(dir, Guid.NewGuid() + ".out");
        // With LocalFile set, the response body is written to that file.
        _http.Get(_url);
        Assert.Equal("GET:", File.ReadAllText(_http.LocalFile));
        File.Delete(_http.LocalFile);
        _http.LocalFile = "";

        _http.AttachedFile = Path.Combine(dir, Guid.NewGuid() + ".in");
        File.WriteAllText(_http.AttachedFile, "from file");
        // With an empty post string, the content of AttachedFile becomes the request body.
        Assert.Equal("POST:from file", _http.Post(_url, ""));
        File.Delete(_http.AttachedFile);

        _http.PostDataB = Encoding.ASCII.GetBytes("bytes");
        // PostDataB supplies raw bytes as the body in the same way.
        Assert.Equal("POST:bytes", _http.Post(_url, ""));
    }

    [Fact]
    public void Https_AcceptsServerCert_AndOffersClientCert()
    {
        string clientSubject = "";
        int port = RawPeer(client =>
        {
            // The validation callback accepts any client certificate, and the catch lets the loop
            // go on after the failed first handshake.
            using var ssl = new SslStream(client.GetStream(), false, (s, c, ch, e) => true);
            try
            {
                ssl.AuthenticateAsServer(TestUtil.Certificate, true, TcpSettings.MinimumTlsVersion, false);
                clientSubject = ssl.RemoteCertificate?.Subject ?? "";
                ReadHead(ssl);
                WriteText(ssl, "HTTP/1.1 200 OK\r\nContent-Length: 6\r\nConnection: close\r\n\r\nsecure");
            }
            catch (Exception) { }
        });
        var url = $"https://127.0.0.1:{port}/";
        _http.Get(url);
        // With SSLAcceptServerCert at its default, the request to this self-signed server ends
        // with a single error code 2.
        Assert.Equal("error 2", Assert.Single(_events));

        _http.SSLAcceptServerCert = true;
        _http.SSLCert = TestUtil.Certificate;
        Assert.Equal("secure", _http.Get(url));
        Assert.Equal(TestUtil.Certificate.Subject, _http.SSLServerCert!.Subject);
        // The server sees the client certificate TestUtil.Certificate, whose subject is
        // CN=localhost.
        Assert.Equal("CN=localhost", clientSubject);
    }

    [Fact]
    public void Redirects_AreFollowedOrReported()
    {
        var redirects = new List<string>();
        _http.OnRedirect += (s, e) => redirects.Add(e.Location);
        // By default the redirect is not followed: StatusCode stays 302 and OnRedirect reports the
        // target.
        _http.Get(_url + "redirect");
        Assert.Equal(302, _http.StatusCode);
        Assert.Equal(new[] { _url + "target" }, redirects);

        _http.FollowRedirects = HttpFollowRedirects.Always;
        Assert.Equal("GET:", _http.Get(_url + "redirect"));
        // A followed redirect raises no OnRedirect, so the count stays at 1.
        Assert.Equal((200, 1), (_http.StatusCode, redirects.Count));

        _http.FollowRedirects = HttpFollowRedirects.SameScheme;
        Assert.Equal("GET:", _http.Get(_url + "redirect"));
        Assert.Equal((200, 1), (_http.StatusCode, redirects.Count));
        _http.Get(_url + "redirect?https");
        // SameScheme does not follow a change from http to https, so the 302 stands and the https
        // target is reported.
        Assert.Equal((302, "https" + _url.Substring(4) + "target"), (_http.StatusCode, redirects[1]));
    }

    [Fact]
    public void UnreachableHost_Timeout_AndInterrupt_EndInError()
    {
        // Nothing listens on a fresh FreePort port, so the connection fails with error code 2.
        _http.Get($"http://127.0.0.1:{TestUtil.FreePort()}/");
        Assert.Equal("error 2", Assert.Single(_events));
        Assert.NotEqual("", _http.LastError);

        // This peer accepts and then stays silent for 20 seconds.
        int silent = RawPeer(client => Thread.Sleep(20000));
        _http.Timeout = 500;
        _http.Get($"http://127.0.0.1:{silent}/");
        // With a 500 ms Timeout, the silent peer causes error code 1 with the
        // cancelled-or-timed-out message.
        Assert.Equal(("error 1", "Request was cancelled or timed out"), (_events[1], _http.LastError));

        _http.Timeout = 60000;
        var pending = _http.GetAsync($"http://127.0.0.1:{silent}/");
        Thread.Sleep(300);
        // Interrupt ends the pending GetAsync well within the 5-second wait and also reports error
        // code 1.
        _http.Interrupt();
        Assert.True(pending.Wait(5000));
        Assert.Equal("error 1", _events[2]);
    }

    [Fact]
    public void Config_AndReset()
    {
        _http.Config("TIMEOUT", "1234");
        // The value "1" maps to HttpFollowRedirects.Always.
        _http.Config("FOLLOWREDIRECTS", "1");
        _http.Config("ALLOWHTTPCOMPRESSION", "false");
        _http.Config("USERAGENT", "custom");
        Assert.Equal((1234, HttpFollowRedirects.Always, false, "custom"), (_http.Timeout, _http.FollowRedirects, _http.AllowHTTPCompression, _http.UserAgent));
        // Config keys are matched without regard to case, and an empty value reads the current
        // setting back as text.
        Assert.Equal("1234", _http.Config("timeout", ""));

        _http.User = "u";
        _http.Get(_url);
        _http.Reset();
        // Reset restores Never, an empty User and URL, and StatusCode 0, even after a completed
        // request.
        Assert.Equal((HttpFollowRedirects.Never, "", 0, ""), (_http.FollowRedirects, _http.User, _http.StatusCode, _http.URL));
    }
}

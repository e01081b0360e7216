/*
 * Runs two loopback echo servers on ports taken from the command line and keeps them up until
 * Enter is read. Each server's OnDataIn handler writes the received data back to the same
 * ConnectionId, and the other handlers only log. With --tls, one self-signed certificate from
 * TcpCertMgr is given to both servers. The using declarations dispose wsServer, then lineServer,
 * then certMgr when Main returns.
 */
using System;

namespace TcpWorks.Example;

/// <summary>
/// Two echo servers on loopback: TcpSSLServer sends each received line back and TcpWSServer each
/// message. With --tls both use a self-signed certificate made by TcpCertMgr.
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        // The two ports must be the first two arguments and parse as integers; for example
        // "Example.exe 9000 9001 --tls" gives linePort 9000 and wsPort 9001, and a missing or
        // non-numeric port returns exit code 1.
        if (args.Length < 2 || !int.TryParse(args[0], out var linePort) || !int.TryParse(args[1], out var wsPort))
        {
            Console.Error.WriteLine("usage: mono Example.exe LINEPORT WSPORT [--tls]");
            return 1;
        }
        // The flag is found at any index, but it cannot take the place of either port.
        bool tls = Array.IndexOf(args, "--tls") >= 0;

        using var certMgr = new TcpCertMgr();
        if (tls)
        {
            certMgr.CreateCertificate("CN=localhost");
            // A null Cert here ends the program with LastError printed, before either server
            // starts.
            if (certMgr.Cert is null)
            {
                Console.Error.WriteLine(certMgr.LastError);
                return 1;
            }
        }

        using var lineServer = new TcpSSLServer { LocalHost = "127.0.0.1", LocalPort = linePort, UseSSL = tls, SSLCert = certMgr.Cert };
        lineServer.OnConnected += (s, e) => Console.WriteLine($"line {e.ConnectionId}: connected");
        lineServer.OnDataIn += (s, e) =>
        {
            Console.WriteLine($"line {e.ConnectionId}: {e.Text}");
            // CRLF is appended so that each echo goes back as a complete line.
            lineServer.SendText(e.ConnectionId, e.Text + "\r\n");
        };
        lineServer.OnDisconnected += (s, e) => Console.WriteLine($"line {e.ConnectionId}: disconnected");
        lineServer.OnConnectionError += (s, e) => Console.WriteLine($"line {e.ConnectionId}: {e.Description}");

        using var wsServer = new TcpWSServer { LocalHost = "127.0.0.1", LocalPort = wsPort, UseSSL = tls, SSLCert = certMgr.Cert! };
        wsServer.OnConnected += (s, e) => Console.WriteLine($"ws {e.ConnectionId}: connected");
        wsServer.OnDataIn += (s, e) =>
        {
            // Binary messages are echoed with SendBytes and all others with SendText, so the
            // client gets back the same frame type it sent.
            if (e.DataFormat == WSDataFormat.Binary)
            {
                Console.WriteLine($"ws {e.ConnectionId}: {e.Data.Length} bytes");
                wsServer.SendBytes(e.ConnectionId, e.Data);
            }
            else
            {
                Console.WriteLine($"ws {e.ConnectionId}: {e.Text}");
                wsServer.SendText(e.ConnectionId, e.Text);
            }
        };
        wsServer.OnDisconnected += (s, e) => Console.WriteLine($"ws {e.ConnectionId}: disconnected ({e.StatusCode})");
        wsServer.OnError += (s, e) => Console.WriteLine($"ws: {e.Description}");

        // Both servers start accepting only after all of their handlers are attached.
        lineServer.StartListening();
        wsServer.StartListening();
        Console.WriteLine($"line server on 127.0.0.1:{linePort}, WebSocket server on 127.0.0.1:{wsPort}" +
                          (tls ? " with TLS" : "") + "; press Enter to stop");
        Console.ReadLine();
        return 0;
    }
}

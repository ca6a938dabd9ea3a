/*
 * Hosts the outside-server stubs in-process for one test. It picks two adjacent free loopback
 * ports, starts OutsideServers on them with a fresh temp data folder, and offers helpers for
 * writing files the servers serve and for reaching them over https. Port carries plain http and
 * Port + 1 carries https. Dispose stops the app and deletes the folder, so each test wraps a Stub
 * in a using.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Sluice.Stubs;

namespace Sluice.Core.Tests;

/// <summary>The outside-servers stand-in, on a free local port pair, with its own data folder.</summary>
internal sealed class Stub : IDisposable
{
    private readonly WebApplication _app;

    public Stub()
    {
        Folder = Directory.CreateTempSubdirectory("sluice-stub").FullName;
        // Both Port and Port + 1 must be free, because Https connects to Port + 1.
        Port = FreePortPair();
        _app = OutsideServers.Start(Port, Folder);
    }

    public string Folder { get; }
    public int Port { get; }
    public string Http => $"http://127.0.0.1:{Port}";

    /// <summary>Any host asked for over https reaches the stand-in, whose certificate is the only one trusted.</summary>
    public HttpMessageHandler Https() => new SocketsHttpHandler
    {
        ConnectCallback = async (_, cancel) =>
        {
            // The requested host is ignored and the socket always goes to loopback Port + 1. TLS
            // then accepts only a certificate whose hash equals the stub's own certificate hash.
            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
            await socket.ConnectAsync(IPAddress.Loopback, Port + 1, cancel);
            return new NetworkStream(socket, ownsSocket: true);
        },
        SslOptions = { RemoteCertificateValidationCallback = (_, cert, _, _) =>
            cert?.GetCertHashString() == OutsideServers.Certificate.GetCertHashString() },
    };

    public void Write(string path, string text)
    {
        // The path is relative to Folder, and any missing parent folders are created first.
        var full = Path.Combine(Folder, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, text);
    }

    private static int FreePortPair()
    {
        // The OS picks a free port, and the loop checks whether the next port up can also be
        // bound. If it cannot, SocketException is caught and the loop tries again. The first
        // listener is always stopped before returning, so the server can bind that port.
        while (true)
        {
            var first = new TcpListener(IPAddress.Loopback, 0);
            first.Start();
            var port = ((IPEndPoint)first.LocalEndpoint).Port;
            try
            {
                var second = new TcpListener(IPAddress.Loopback, port + 1);
                second.Start();
                second.Stop();
                return port;
            }
            catch (SocketException) { }
            finally { first.Stop(); }
        }
    }

    public void Dispose()
    {
        // Dispose is synchronous, so it blocks until the app has stopped and only then deletes the
        // data folder.
        _app.StopAsync().GetAwaiter().GetResult();
        Directory.Delete(Folder, true);
    }
}

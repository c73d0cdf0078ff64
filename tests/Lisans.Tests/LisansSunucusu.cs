/*
 * Starts the Python script lisans_sunucusu.py as a local HTTP server on a free loopback port and
 * publishes its URL. The instance lives for the whole test class, and Dispose kills the process.
 * The repository root is found by walking up from the test output folder until a folder containing
 * stubs appears.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Lisans.Tests;

/// <summary>stubs/lisans_sunucusu.py'yi boş bir yerel kapıda başlatır (her isteği reddeder).</summary>
public sealed class LisansSunucusu : IDisposable
{
    private readonly Process _p;
    public string Url { get; }

    public LisansSunucusu()
    {
        var kok = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(kok, "stubs"))) kok = Path.GetDirectoryName(kok)!;
        // Binding port 0 lets the OS choose a free port. The listener is stopped right away so
        // that the script can bind that port itself.
        var dinle = new TcpListener(IPAddress.Loopback, 0);
        dinle.Start();
        var port = ((IPEndPoint)dinle.LocalEndpoint).Port;
        dinle.Stop();
        _p = Process.Start("python3", [Path.Combine(kok, "stubs", "lisans_sunucusu.py"), port.ToString()]);
        Url = $"http://127.0.0.1:{port}/";
        // The constructor waits up to 100×100 ms for the server to accept a TCP connection. It
        // returns at the first success, or after the last attempt either way.
        for (var i = 0; i < 100; i++)
        {
            try { using var c = new TcpClient("127.0.0.1", port); return; }
            catch (SocketException) { Thread.Sleep(100); }
        }
    }

    public void Dispose() { _p.Kill(); _p.Dispose(); }
}

/*
 * Starts a helper process on a free loopback port and waits until it accepts TCP connections, so
 * tests can reach it through Port. Dispose kills the process. Kok is found once by walking up from
 * the test binary directory to the first folder that holds stubs, and it anchors both the process
 * paths and the PATH prefix that PathEkle adds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace VeriCek.Tests
{
    /// <summary>stubs/ altındaki bir stand-in'i boş bir yerel kapıda başlatır.</summary>
    public sealed class Stub : IDisposable
    {
        public static readonly string Kok = KokBul();
        private readonly Process _p;
        public int Port { get; }

        public Stub(string dosya, params string[] ek)
        {
            // Binding port 0 makes the OS choose a free port. The listener is stopped at once so
            // the child process can bind that port.
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); Port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            // A stand-in in stubs/ gets its port as the first argument; a command line names it with {port}.
            var komut = dosya.Contains(" ") ? dosya.Replace("{port}", Port.ToString()).Split(new[] { ' ' }, 2)
                : new[] { dosya.EndsWith(".py") ? "python3" : "dotnet", "\"" + Path.Combine(Kok, "stubs", dosya) + "\" " + Port + " " + string.Join(" ", ek) };
            // A command line is split at its first space into program and arguments. A bare file
            // name runs under python3 if it ends in .py, otherwise under dotnet, with its quoted
            // path, the port and any extra arguments.
            _p = Process.Start(new ProcessStartInfo(komut[0], komut[1]) { UseShellExecute = false });
            // Polls up to 200 times at 100 ms intervals, about 20 seconds in all. If no connection
            // succeeds, the constructor still returns without an error.
            for (int i = 0; i < 200; i++)
            {
                try { using (new TcpClient("127.0.0.1", Port)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
        }

        /// <summary>stubs/bin (tarayıcı ve schtasks stand-in'leri) PATH'in önüne.</summary>
        public static void PathEkle()
        {
            var bin = Path.Combine(Kok, "stubs", "bin");
            var path = Environment.GetEnvironmentVariable("PATH");
            // The prefix check keeps repeated calls from adding stubs/bin more than once.
            if (!path.StartsWith(bin)) Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
        }

        private static string KokBul()
        {
            // Trimming the trailing slash makes GetDirectoryName go up one level on each pass
            // instead of only dropping the slash.
            var d = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
            return d;
        }

        /// <summary>
        /// Kill errors, such as a process that has already exited, are swallowed so that _p.Dispose
        /// is always reached.
        /// </summary>
        public void Dispose() { try { _p.Kill(); } catch { } _p.Dispose(); }
    }
}

/*
 * Appends timestamped lines to a log file in the user's temp folder, silently ignoring write
 * failures; exceptions are logged as type and message plus the first inner message.
 */
using System;
using System.IO;

namespace VeriCek
{
    internal static class Log
    {
        private static readonly string Path_ = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "VeriCek_addin.log");
        public static void Write(string m) { try { File.AppendAllText(Path_, DateTime.Now.ToString("HH:mm:ss.fff") + "  " + m + Environment.NewLine); } catch { } }
        public static void Ex(string where, Exception e) { Write("HATA [" + where + "]: " + e.GetType().Name + " - " + e.Message); if (e.InnerException != null) Write("   inner: " + e.InnerException.Message); }
    }
}

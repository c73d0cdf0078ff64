/*
 * Hosts a WebView2 browser in a COM-visible WinForms control and loads the HTML interface from a
 * "ui" folder beside the assembly through a virtual host name. JSON messages from the page go to
 * Engine.Handle along with the Excel Application given by Init, and the JSON reply is posted back
 * to the page. Log appends timestamped lines to one temp-folder file and never lets its own
 * failures reach the caller.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Application = Microsoft.Office.Interop.Excel.Application;

namespace VeriCek
{
    internal static class Log
    {
        /// <summary>
        /// One log file in the user's temp folder is shared by every caller, and this code only
        /// appends to it.
        /// </summary>
        private static readonly string Path_ = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "VeriCek_addin.log");
        public static void Write(string m)
        {
            // Timestamps carry milliseconds but no date. Any I/O failure is swallowed so that
            // logging cannot throw.
            try { File.AppendAllText(Path_, DateTime.Now.ToString("HH:mm:ss.fff") + "  " + m + Environment.NewLine); }
            catch { }
        }
        public static void Ex(string where, Exception e)
        {
            Write("HATA [" + where + "]: " + e.GetType().Name + " - " + e.Message);
            // Only one level of inner exception is logged, and only its message.
            if (e.InnerException != null) Write("   inner: " + e.InnerException.Message);
        }
    }

    [ComVisible(true)]
    [Guid("7E3B9C14-2A5D-4F88-9B21-0C6A5E7D1A02")]
    [ProgId("VeriCek.PaneControl")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class PaneControl : UserControl
    {
        private readonly WebView2 _web;
        private Application _app;

        public PaneControl()
        {
            try
            {
                Log.Write("PaneControl ctor");
                // Construction errors are logged and not rethrown, so the host still gets a
                // control, possibly empty.
                _web = new WebView2 { Dock = DockStyle.Fill };
                Controls.Add(_web);
                // Async void is not awaited, so setup finishes after the constructor returns. Its
                // errors are handled inside InitAsync.
                InitAsync();
            }
            catch (Exception e) { Log.Ex("PaneControl.ctor", e); }
        }

        private async void InitAsync()
        {
            try
            {
                // WebView2'e yazilabilir kullanici-veri klasoru.
                Log.Write("WebView2 CreateAsync...");
                var udf = System.IO.Path.Combine(Path.GetTempPath(), "VeriCekWV2");
                // A null browser folder makes WebView2 use the installed runtime.
                var env = await CoreWebView2Environment.CreateAsync(null, udf);
                await _web.EnsureCoreWebView2Async(env);
                // Subscribing before Navigate means no message from the loaded page can arrive
                // unhandled.
                _web.CoreWebView2.WebMessageReceived += OnMessage;
                // Arayuz disarida (ui/index.html).
                // Sanal host haritalama: sayfa https://vericek.local'da calisir.
                var uiDir = System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(typeof(PaneControl).Assembly.Location),
                    "ui");
                _web.CoreWebView2.SetVirtualHostNameToFolderMapping(
                    "vericek.local", uiDir,
                    CoreWebView2HostResourceAccessKind.Allow);
                _web.CoreWebView2.Navigate("https://vericek.local/index.html");
                Log.Write("WebView2 hazir, HTML yuklendi (vhost ui=" + uiDir + ").");
            }
            catch (Exception e)
            {
                // On failure, a fill-docked label with the error text is placed in front of the
                // WebView.
                Log.Ex("PaneControl.InitAsync", e);
                try
                {
                    var lbl = new System.Windows.Forms.Label
                    {
                        Dock = System.Windows.Forms.DockStyle.Fill,
                        AutoSize = false,
                        Text = "WebView2 baslatilamadi:\r\n" + e.Message
                    };
                    Controls.Add(lbl);
                    lbl.BringToFront();
                }
                catch { }
            }
        }

        /// <summary>
        /// Until this is called, _app is null, and OnMessage passes that null to Engine.Handle.
        /// </summary>
        public void Init(Application app) { _app = app; }

        // index.html, dll'e gomulu kaynaktan okunur
        private string LoadHtml()
        {
            var asm = Assembly.GetExecutingAssembly();
            // If the resource name is absent, the stream is null and the StreamReader constructor
            // throws.
            using (var s = asm.GetManifestResourceStream("VeriCek.ui.index.html"))
            using (var r = new StreamReader(s))
                return r.ReadToEnd();
        }

        private void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string result;
            try
            {
                // Every message gets exactly one reply. A parse error or an exception from
                // Engine.Handle becomes {"error": message}.
                var msg = JObject.Parse(e.WebMessageAsJson);
                string action = (string)msg["action"];
                result = Engine.Handle(_app, action, msg);
            }
            catch (Exception ex)
            {
                result = new JObject { ["error"] = ex.Message }.ToString();
            }
            _web.CoreWebView2.PostWebMessageAsJson(result);
        }

        [ComRegisterFunction]
        public static void Reg(Type t)
        {
            // On COM registration, adds an empty "Control" subkey under the class's CLSID, with
            // the GUID upper-cased and in braces. That subkey marks the class as an ActiveX
            // control.
            var key = Microsoft.Win32.Registry.ClassesRoot.CreateSubKey(
                "CLSID\\{" + t.GUID.ToString().ToUpper() + "}\\Control");
            try { }
            finally { if (key != null) key.Dispose(); }
        }
        [ComUnregisterFunction]
        public static void Unreg(Type t)
        {
            // Passing false means a missing key raises no error, and any other failure is ignored.
            try { Microsoft.Win32.Registry.ClassesRoot.DeleteSubKey(
                "CLSID\\{" + t.GUID.ToString().ToUpper() + "}\\Control", false); }
            catch { }
        }
    }
}

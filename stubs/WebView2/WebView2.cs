// Stand-in for WebView2 (Microsoft.Web.WebView2.WinForms / .Core; not the real control): a WinForms
// control whose environment and core start at once. Navigate loads the file that the virtual host
// mapping points at (and fails when it is missing); no page runs, so the host delivers a message as
// the page would (Gonder raises WebMessageReceived) and reads what PostWebMessageAsJson sent back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, object options = null)
            => Task.FromResult(new CoreWebView2Environment());
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public CoreWebView2WebMessageReceivedEventArgs(string json) { WebMessageAsJson = json; }
        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2
    {
        private readonly Dictionary<string, string> _hostlar = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        /// <summary>Every JSON string the host side posted to the page, in order.</summary>
        public List<string> Gonderilenler { get; } = new List<string>();
        public string Source { get; private set; }
        /// <summary>The text of the page that Navigate loaded.</summary>
        public string Sayfa { get; private set; }

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
            => _hostlar[hostName] = folderPath;

        public void Navigate(string uri)
        {
            var u = new Uri(uri);
            if (!_hostlar.TryGetValue(u.Host, out var klasor)) throw new ArgumentException("No folder is mapped for " + u.Host);
            var yol = Path.Combine(klasor, u.AbsolutePath.TrimStart('/'));
            if (!File.Exists(yol)) throw new FileNotFoundException("The page was not found", yol);
            Sayfa = File.ReadAllText(yol);
            Source = uri;
        }

        public void PostWebMessageAsJson(string webMessageAsJson) => Gonderilenler.Add(webMessageAsJson);

        /// <summary>Delivers a message as the page's postMessage would; returns what was posted back.</summary>
        public string Gonder(string json)
        {
            int once = Gonderilenler.Count;
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json));
            return Gonderilenler.Count > once ? Gonderilenler[Gonderilenler.Count - 1] : null;
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2();
            return Task.CompletedTask;
        }
    }
}

/*
 * Drives the add-in's Connect entry point and its task pane through App and talks to the pane's
 * web view. Gonder delivers a JSON message, and the test reads the single JSON reply that was
 * posted back. The first test follows one connect and disconnect cycle, checking that the
 * double-click handling and the pane are hooked up and then released. The second test initialises
 * a PaneControl on its own and checks the page and its replies.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace VeriCek.Tests
{
    /// <summary>Eklentinin Excel'e bağlanması ve görev bölmesinin mesaj yolu.</summary>
    public class BaslangicTests : Ortam
    {
        /// <summary>
        /// Single requires exactly one WebView2 among the pane control's direct children and throws
        /// otherwise.
        /// </summary>
        private static Microsoft.Web.WebView2.Core.CoreWebView2 Sayfa(object bolme)
            => ((Control)bolme).Controls.OfType<WebView2>().Single().CoreWebView2;

        [Fact]
        public void Baglanti_cift_tiklamayi_ve_bolmeyi_baglar_kopunca_birakir()
        {
            // The license helper path points at a file that does not exist, so the license check
            // fails in a predictable way and produces the status text asserted below.
            Environment.SetEnvironmentVariable("VERICEK_LISANS_EXE", "/yok/VeriCek.Lisans.exe");
            App.Workbooks.Add();
            var ws = (Excel.Worksheet)App.ActiveSheet;
            // The sheet's settings JSON sits in XFD1, the last column of row 1. A2 is the cell the
            // test expects to react to a double-click, while B2 is not.
            ws.Range["XFD1"].Value2 = "{\"ds\":\"satis\",\"kod\":\"KOD\",\"kodcol\":1,\"dr\":2,\"level\":0}";
            ws.Range["A2"].Value2 = "001";
            var eklenti = new Connect();
            Array bos = new object[0];
            eklenti.OnConnection(App, Extensibility.ext_ConnectMode.ext_cm_Startup, null, ref bos);
            Assert.Same(App, LogoBaglam.Uygulama);

            var fabrika = new CTPFactory();
            eklenti.CTPFactoryAvailable(fabrika);
            eklenti.TogglePane(new RibbonControl("bVC"));
            // After the pane is toggled, the ping reply must report excel as true.
            Assert.True((bool)JObject.Parse(Sayfa(fabrika.Bolmeler.Single().ContentControl).Gonder("{\"action\":\"ping\"}"))["excel"]);

            // The double-click on A2 is handled, and the failed license check is reported in the
            // status bar.
            Assert.True(App.CiftTikla(ws, ws.Range["A2"]));
            Assert.StartsWith("VeriÇek: Lisans denetlenemedi", (string)App.StatusBar);
            Assert.False(App.CiftTikla(ws, ws.Range["B2"]));

            eklenti.OnDisconnection(Extensibility.ext_DisconnectMode.ext_dm_HostShutdown, ref bos);
            // The status bar is reset first, so any text written by a double-click after
            // disconnecting would show up in the next assertion.
            App.StatusBar = false;
            Assert.False(App.CiftTikla(ws, ws.Range["A2"]));
            Assert.False(App.StatusBar is string);
            Assert.Null(LogoBaglam.Uygulama);
            Assert.Null(fabrika.Bolmeler.Single().ContentControl);
        }

        [Fact]
        public void Bolme_sayfayi_yukler_her_mesaja_tek_yanit_verir()
        {
            using (var bolme = new PaneControl())
            {
                bolme.Init(App);
                var sayfa = Sayfa(bolme);
                // Navigate throws when the virtual host has no mapping or the file is missing.
                // Reaching this point therefore means index.html was found in the mapped folder.
                Assert.Equal("https://vericek.local/index.html", sayfa.Source);
                Assert.Contains("window.chrome.webview.postMessage", sayfa.Sayfa);
                Assert.True((bool)JObject.Parse(sayfa.Gonder("{\"action\":\"ping\",\"lang\":\"en\"}"))["pong"]);
                // An unknown action and a JSON array each still get exactly one error reply, so
                // three messages leave three posts.
                Assert.Equal("unknown action: yok", (string)JObject.Parse(sayfa.Gonder("{\"action\":\"yok\"}"))["error"]);
                Assert.NotNull(JObject.Parse(sayfa.Gonder("[1]"))["error"]);
                Assert.Equal(3, sayfa.Gonderilenler.Count);
            }
        }
    }
}

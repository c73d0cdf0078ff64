/*
 * An Excel COM add-in that connects to the host, sends sheet double-clicks to Drill, builds a
 * ribbon whose labels follow Excel's interface language, and routes each ribbon button to a helper
 * for refreshing, exporting, version checks or the task pane. Excel calls OnConnection first,
 * which stores the application in the static App that the other members and helpers read. The task
 * pane factory arrives separately through CTPFactoryAvailable, and the pane itself is created only
 * on the first TogglePane click after that. OnDisconnection undoes the hook, deletes the pane and
 * clears the shared references.
 */
using Excel = Microsoft.Office.Interop.Excel;
using Core = Microsoft.Office.Core;
using Newtonsoft.Json.Linq;
using System;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace VeriCek
{
    /// <summary>
    /// VeriÇek Excel COM eklentisi: şerit düğmeleri ve görev bölmesi
    /// </summary>
    [ComVisible(true)]
    [Guid("7E3B9C14-2A5D-4F88-9B21-0C6A5E7D1A01")]
    [ProgId("VeriCek.Connect")]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    public partial class Connect : Extensibility.IDTExtensibility2, Core.IRibbonExtensibility, Core.ICustomTaskPaneConsumer
    {
        internal static Excel.Application App;
        Core.ICTPFactory _ctpFactory;
        Core.CustomTaskPane _pane;
        /// <summary>
        /// Stored so OnDisconnection can unsubscribe this same delegate; a null value there means
        /// there is nothing to remove.
        /// </summary>
        Excel.AppEvents_SheetBeforeDoubleClickEventHandler _dblHandler;
        /// <summary>
        /// ThreadStatic makes the recursion guard per thread, so a log write on one thread does not
        /// suppress logging of first-chance exceptions raised on another.
        /// </summary>
        [ThreadStatic] static bool _fceYaziliyor;

        static Connect()
        {
            // When normal probing fails, a dependency is looked up by its simple name next to this
            // add-in's assembly; for example a request for "Newtonsoft.Json, Version=…, Culture=…"
            // becomes Newtonsoft.Json.dll in that folder. Returning null lets the load fail as
            // usual.
            AppDomain.CurrentDomain.AssemblyResolve += (s, args) =>
            {
                try
                {
                    var dir = Path.GetDirectoryName(typeof(Connect).Assembly.Location);
                    var name = new System.Reflection.AssemblyName(args.Name).Name + ".dll";
                    var p = System.IO.Path.Combine(dir, name);
                    return System.IO.File.Exists(p) ? System.Reflection.Assembly.LoadFrom(p) : null;
                }
                catch { return null; }
            };
            AppDomain.CurrentDomain.FirstChanceException += (s, e) =>
            {
                // A write that fails (a locked log file) raises a first-chance exception of its
                // own; that one is not logged again, or the handler would recurse.
                if (_fceYaziliyor) return;
                _fceYaziliyor = true;
                try { Log.Write("FCE: " + e.Exception.GetType().Name + " - " + e.Exception.Message); } catch { }
                finally { _fceYaziliyor = false; }
            };
            Log.Write("=== Connect yuklendi; AssemblyResolve kuruldu. dir=" + Path.GetDirectoryName(typeof(Connect).Assembly.Location));
        }
        public Connect() { Log.Write("Connect instance ctor"); }

        public void OnConnection(object Application, Extensibility.ext_ConnectMode ConnectMode, object AddInInst, ref Array custom)
        {
            // App is static and internal so helpers can reach Excel; LogoBaglam receives the same
            // reference.
            App = (Excel.Application)Application;
            LogoBaglam.Uygulama = App;
            _dblHandler = OnSheetDblClick;
            App.SheetBeforeDoubleClick += _dblHandler;
        }

        public void OnDisconnection(Extensibility.ext_DisconnectMode removeMode, ref Array custom)
        {
            // Each cleanup step has its own try, so a failure while unhooking the event does not
            // skip deleting the pane or clearing the static references.
            try { if (App != null && _dblHandler != null) { App.SheetBeforeDoubleClick -= _dblHandler; _dblHandler = null; } } catch { }
            try
            {
                if (_pane != null) { _pane.Delete(); _pane = null; }
            }
            catch (Exception ex) { Log.Ex("OnDisconnection", ex); }
            // Cleared so neither this class nor LogoBaglam keeps a COM reference to an Excel
            // instance that is going away.
            App = null;
            LogoBaglam.Uygulama = null;
            Lisans.Kapat();
        }

        /// <summary>Sayfaya çift tıklama: Drill işleyebiliyorsa Excel'in varsayılan davranışı iptal edilir</summary>
        void OnSheetDblClick(object Sh, Excel.Range Target, ref bool Cancel)
        {
            // Cancel is set only when Drill reports that it handled the cell, which suppresses
            // Excel's own double-click action. On an exception Cancel stays false, so Excel
            // behaves normally.
            try { if (Drill.TryHandle(App, Sh, Target)) Cancel = true; }
            catch (Exception ex) { Log.Ex("OnSheetDblClick", ex); }
        }
        public void OnAddInsUpdate(ref Array custom) { }
        public void OnStartupComplete(ref Array custom)
        {
            EnsureFormulas();
        }

        internal static void EnsureFormulas()
        {
            try
            {
                // Quietly does nothing if Excel is not connected yet or the formulas add-in's
                // ProgID is not registered on this machine.
                if (App == null || Type.GetTypeFromProgID("VeriCek.Formulas") == null) return;
                // If the add-in is already in Excel's list it is only switched on. Otherwise it is
                // added without copying (false) and then installed.
                foreach (Excel.AddIn a in App.AddIns)
                    if (string.Equals(a.progID, "VeriCek.Formulas", StringComparison.OrdinalIgnoreCase))
                    { if (!a.Installed) a.Installed = true; Log.Write("Formulas etkin (listede)"); return; }
                var ai = App.AddIns.Add("VeriCek.Formulas", false);
                if (!ai.Installed) ai.Installed = true;
                Log.Write("Formulas etkin");
            }
            catch (Exception ex)
            {
                // Failure is only logged; startup continues without the formulas add-in.
                Log.Write("Formulas etkinlestirilemedi (OPEN kaydi kurulumdan ya da ilk giristen gelir): " + ex.Message);
            }
        }
        public void OnBeginShutdown(ref Array custom) { }

        /// <summary>
        /// Excel supplies the factory independently of OnConnection; until it arrives, EnsurePane
        /// cannot create a pane.
        /// </summary>
        public void CTPFactoryAvailable(Core.ICTPFactory CTPFactoryInst)
        {
            try { _ctpFactory = CTPFactoryInst; Log.Write("CTPFactoryAvailable"); } catch (Exception ex) { Log.Ex("CTPFactoryAvailable", ex); }
        }

        void EnsurePane()
        {
            try
            {
                // Both early returns leave _pane null, so a click before the factory exists does
                // nothing and the next TogglePane tries again.
                if (_pane != null) { Log.Write("EnsurePane: pane zaten var"); return; }
                if (_ctpFactory == null) { Log.Write("EnsurePane: ctpFactory henuz yok"); return; }
                Log.Write("EnsurePane: CreateCTP cagiriliyor...");
                _pane = _ctpFactory.CreateCTP("VeriCek.PaneControl", "VeriÇek", Type.Missing);
                _pane.Width = 460;
                _pane.DockPosition = Core.MsoCTPDockPosition.msoCTPDockPositionRight;
                _pane.Visible = true;
                // The as-cast yields null if the hosted control is not a PaneControl; then Init is
                // skipped and the actual type is logged.
                var pc = _pane.ContentControl as PaneControl;
                if (pc != null) { pc.Init(App); Log.Write("EnsurePane: pane olusturuldu + Init"); }
                else Log.Write("EnsurePane: ContentControl PaneControl'e cast edilemedi (tip: " + (_pane.ContentControl == null ? "null" : _pane.ContentControl.GetType().FullName) + ")");
            }
            catch (Exception ex) { Log.Ex("EnsurePane", ex); }
        }

        // ------- Ribbon -------
        public string GetCustomUI(string RibbonID)
        {
            Log.Write("GetCustomUI cagrildi");
            // L.T picks between its Turkish and English arguments based on L.Lang, so the language
            // must be set before the XML is assembled.
            L.Lang = UiLang();
            return
"<customUI xmlns='http://schemas.microsoft.com/office/2009/07/customui'><ribbon><tabs>" +
"<tab id='tabVC' label='VeriÇek'>" +
  "<group id='gVC' label='" + L.T("Panel", "Panel") + "'>" +
    "<button id='bVC' label='" + L.T("VeriÇek Paneli", "VeriÇek Panel") + "' size='large' imageMso='PropertySheet' onAction='TogglePane'/>" +
    "<button id='bVCRef' label='" + L.T("Tümünü Yenile", "Refresh All") + "' size='large' imageMso='RefreshAll' screentip='" + L.T("VeriÇek raporlarını ve panolarını yenile", "Refresh VeriÇek reports and dashboards") + "' onAction='RefreshAllClick'/>" +
    "<button id='bVCExp' label='" + L.T("Sayfayı Dışa Aktar", "Export Sheet") + "' size='large' imageMso='FileSaveAs' screentip='" + L.T("Etkin sayfayı bağlantısız Excel dosyası olarak kaydeder", "Saves the active sheet as a standalone Excel file") + "' onAction='SayfaAktarClick'/>" +
  "</group>" +
  "<group id='gVCYardim' label='" + L.T("Yardım", "Help") + "'>" +
    "<button id='bVCUpd' label='" + L.T("Güncellemeleri Denetle", "Check for Updates") + "' size='large' imageMso='Refresh' screentip='VeriÇek " + SurumDenetim.Mevcut() + "' onAction='SurumDenetleClick'/>" +
    "<button id='bVCAbout' label='" + L.T("Hakkında", "About") + "' size='large' imageMso='Info' screentip='VeriÇek " + SurumDenetim.Mevcut() + " · galritix.com.tr' onAction='HakkindaClick'/>" +
  "</group>" +
"</tab></tabs></ribbon></customUI>";
        }

        public void RefreshAllClick(Core.IRibbonControl control)
        {
            try
            {
                L.Lang = UiLang();
                var r = Refresh.All(App);
                // Refresh.All returns an object with counts and an error list. For example,
                // tablo=3, pano=1, model=0, ok=false and two entries in hatalar, with English UI,
                // gives "VeriÇek: 3 tables, 1 dashboards, 0 model connections refreshed — 2 errors
                // (log)".
                App.StatusBar = "VeriÇek: " + L.T(((int)r["tablo"]) + " tablo, " + ((int)r["pano"]) + " pano, " + ((int)r["model"]) + " model bağlantısı yenilendi",
                                                 ((int)r["tablo"]) + " tables, " + ((int)r["pano"]) + " dashboards, " + ((int)r["model"]) + " model connections refreshed")
                                + ((bool)r["ok"] ? "" : " — " + ((JArray)r["hatalar"]).Count + L.T(" hata (günlük)", " errors (log)"));
            }
            catch (Exception ex) { Log.Ex("RefreshAllClick", ex); try { App.StatusBar = L.T("VeriÇek yenileme hatası: ", "VeriÇek refresh error: ") + ex.Message; } catch { } }
        }


        public void SayfaAktarClick(Core.IRibbonControl control)
        {
            // The error path writes to the status bar inside its own try, because App itself may
            // be what failed.
            try { L.Lang = UiLang(); SayfaAktar.Calistir(App); }
            catch (Exception ex) { Log.Ex("SayfaAktarClick", ex); try { App.StatusBar = L.T("VeriÇek dışa aktarma hatası: ", "VeriÇek export error: ") + ex.Message; } catch { } }
        }

        public void HakkindaClick(Core.IRibbonControl control)
        {
            Log.Write("HakkindaClick");
            try { SurumDenetim.Ac("https://galritix.com.tr"); }
            catch (Exception ex) { Log.Ex("HakkindaClick", ex); }
        }

        public void SurumDenetleClick(Core.IRibbonControl control)
        {
            Log.Write("SurumDenetleClick");
            L.Lang = UiLang();
            // Wraps Excel's window handle so the message boxes below are owned by Excel's window.
            var sahip = new PencereSahibi(new IntPtr(App.Hwnd));
            var baslik = L.T("VeriÇek güncelleme", "VeriÇek update");
            try
            {
                // The check runs on a thread-pool thread while Excel's UI thread blocks until it
                // finishes. Any exception from Denetle is rethrown by GetResult and lands in the
                // catch, which reports a connectivity problem.
                var sonuc = System.Threading.Tasks.Task.Run(() => SurumDenetim.Denetle()).GetAwaiter().GetResult();
                if (!sonuc.Yeni)
                    MessageBox.Show(sahip, L.T("En güncel sürümü kullanıyorsunuz: ", "You are using the latest version: ") + sonuc.Mevcut, baslik);
                else if (MessageBox.Show(sahip, L.T("Yeni sürüm var: ", "New version available: ") + sonuc.Son + "\n" + L.T("Kullandığınız: ", "Your version: ") + sonuc.Mevcut + "\n\n" + L.T("İndirme sayfası açılsın mı? Kurulum yönetici onayı ister.", "Open the download page? Setup needs administrator approval."), baslik, MessageBoxButtons.YesNo) == DialogResult.Yes)
                    SurumDenetim.Ac(sonuc.Indirme);
            }
            catch (Exception ex)
            {
                Log.Ex("SurumDenetleClick", ex);
                MessageBox.Show(sahip, L.T("Sürüm denetlenemedi. İnternet bağlantınızı kontrol edin.", "The version could not be checked. Check your internet connection."), baslik);
            }
        }

        /// <summary>Excel'in arayüz dili; okunamazsa "tr"</summary>
        internal static string UiLang()
        {
            // Any failure here, such as App being null, falls back to Turkish.
            try { return L.FromLcid(App.LanguageSettings.get_LanguageID(Core.MsoAppLanguageID.msoLanguageIDUI)); }
            catch { return "tr"; }
        }
        /// <summary>Pencere sahibi (Excel hwnd'si sarılır)</summary>
        sealed class PencereSahibi : IWin32Window
        {
            public PencereSahibi(IntPtr h) => Handle = h;
            public IntPtr Handle { get; }
        }

        public void TogglePane(Core.IRibbonControl control)
        {
            Log.Write("TogglePane");
            try
            {
                // The first click creates and shows the pane; later clicks only flip its
                // visibility. The pane is destroyed only in OnDisconnection.
                if (_pane == null) EnsurePane();
                else _pane.Visible = !_pane.Visible;
            }
            catch (Exception ex) { Log.Ex("TogglePane", ex); }
        }
    }
}

/*
 * Serves as Excel's COM add-in entry point, with the ribbon, task pane and startup flow. Its
 * static constructor runs before any instance exists. It installs an assembly resolver and
 * first-chance exception logging. The custom task pane factory arrives through
 * CTPFactoryAvailable. EnsurePane builds the pane from either that callback or OnStartupComplete,
 * whichever finds the factory ready. Ribbon XML names TogglePane and RefreshAllClick as callbacks,
 * so those public method names must stay in step with it. OnDisconnection detaches the
 * double-click handler, deletes the pane and clears the shared static App.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using Extensibility;

namespace VeriCek
{
    /// <summary>
    /// Excel COM eklentisi: şerit, görev paneli ve başlangıç akışı.
    /// </summary>
    [ComVisible(true)]
    [Guid("7E3B9C14-2A5D-4F88-9B21-0C6A5E7D1A01")]
    [ProgId("VeriCek.Connect")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(Extensibility.IDTExtensibility2))]
    public partial class Connect : Extensibility.IDTExtensibility2, IRibbonExtensibility, ICustomTaskPaneConsumer
    {
        /// <summary>
        /// Shared by the static helpers EnsureFormulas and UiLang. It is null once OnDisconnection
        /// has run, and both helpers guard against that.
        /// </summary>
        internal static Microsoft.Office.Interop.Excel.Application App;
        /// <summary>
        /// Thread-static, so the reentrancy flag set while one thread logs does not suppress
        /// logging of exceptions raised on another thread.
        /// </summary>
        [ThreadStatic] private static bool _fceYaziliyor;

        static Connect()
        {
            // When the runtime cannot find an assembly, it is looked up by simple name in the
            // folder holding this add-in's DLL. For example, a request for "Newtonsoft.Json,
            // Version=…" becomes Newtonsoft.Json.dll there, whatever version that file is.
            // Returning null lets the load fail as it would have.
            AppDomain.CurrentDomain.AssemblyResolve += (s, args) =>
            {
                try
                {
                    string dizin = Path.GetDirectoryName(typeof(Connect).Assembly.Location);
                    string ad = new System.Reflection.AssemblyName(args.Name).Name + ".dll";
                    string yol = Path.Combine(dizin, ad);
                    return File.Exists(yol) ? System.Reflection.Assembly.LoadFrom(yol) : null;
                }
                catch { return null; }
            };
            // This logs every first-chance exception, including ones caught and handled later. The
            // try keeps a logging failure from escaping the handler, and the flag keeps the
            // first-chance exception of a failing write (a locked log file) from being logged again.
            AppDomain.CurrentDomain.FirstChanceException += (s, e) =>
            {
                if (_fceYaziliyor) return;
                _fceYaziliyor = true;
                try { Log.Write("FCE: " + e.Exception.GetType().Name + " - " + e.Exception.Message); }
                catch { }
                finally { _fceYaziliyor = false; }
            };
            // A static constructor runs once per AppDomain, so this line marks each time the
            // add-in assembly is loaded.
            Log.Write("=== Connect yuklendi; AssemblyResolve kuruldu. dir=" + Path.GetDirectoryName(typeof(Connect).Assembly.Location));
        }
        private Microsoft.Office.Core.ICTPFactory _ctpFactory;
        private CustomTaskPane _pane;

        /// <summary>Hücrede çift tıklayınca kaynağa geri-giden-sorgu (drill-through).</summary>
        private AppEvents_SheetBeforeDoubleClickEventHandler _dblHandler;

        public Connect() { Log.Write("Connect instance ctor"); }

        public void OnDisconnection(Extensibility.ext_DisconnectMode RemoveMode, ref Array custom)
        {
            // Removal needs the same delegate instance that was added, hence the stored field.
            // Errors are swallowed so that pane cleanup still runs.
            try { if (App != null && _dblHandler != null) { App.SheetBeforeDoubleClick -= _dblHandler; _dblHandler = null; } } catch { }
            try
            {
                if (_pane != null)
                {
                    _pane.Delete();
                    _pane = null;
                }
            }
            catch (Exception e) { Log.Ex("OnDisconnection", e); }
            // Cleared only after the handler removal above, which needs App.
            App = null;
            Lisans.Kapat();
        }
        // ---- Hücrede çift tıkla → kaynağa geri-git (drill-through) ----

        private void OnSheetDblClick(object Sh, Microsoft.Office.Interop.Excel.Range Target, ref bool Cancel)
        {
            // Cancel is set only when Drill handles the cell, which suppresses Excel's own
            // double-click behaviour. Otherwise the double click behaves as usual.
            try { if (Drill.TryHandle(App, Sh, Target)) Cancel = true; }
            catch (Exception e) { Log.Ex("OnSheetDblClick", e); }
        }

        public void OnAddInsUpdate(ref Array custom) { }

        public void OnStartupComplete(ref Array custom)
        {
            // Görev paneli zaten varsa yeniden oluşturma.
            try { EnsurePane(); } catch (Exception e) { Log.Ex("OnStartupComplete", e); }
            // Runs even if pane creation failed, since EnsureFormulas catches its own errors. The
            // licence check that follows runs on a thread-pool task so startup is not blocked.
            EnsureFormulas();
            // Lisans durumu arka planda denetlenir (arayüz donmaz)
            System.Threading.Tasks.Task.Run(() => Lisans.Durum(false));
        }

        /// <summary>VeriCek.Formulas eklentisini etkinleştir.</summary>
        internal static void EnsureFormulas()
        {
            try
            {
                if (App == null) return;
                // An unregistered ProgID means nothing to enable, so the method returns without
                // touching the add-in list.
                if (Type.GetTypeFromProgID("VeriCek.Formulas") == null) return;  // kurulu değil
                foreach (Microsoft.Office.Interop.Excel.AddIn a in App.AddIns)
                {
                    // If the add-in is already listed, it is only switched to installed, and the
                    // method returns before adding a duplicate entry.
                    if (string.Equals(a.progID, "VeriCek.Formulas", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!a.Installed) a.Installed = true;
                        Log.Write("Formulas etkin (listede)");
                        return;
                    }
                }
                // Only reached when the add-in is absent from the list. Any COM failure here lands
                // in the catch below and is only logged.
                var eklenti = App.AddIns.Add("VeriCek.Formulas", false);
                if (!eklenti.Installed) eklenti.Installed = true;
                Log.Write("Formulas etkin");
            }
            catch (Exception e)
            {
                Log.Write("Formulas etkinlestirilemedi (kurulum OPEN anahtari yukler): " + e.Message);
            }
        }

        public void OnBeginShutdown(ref Array custom) { }

        // ================================================================
        // ICustomTaskPaneConsumer
        // ================================================================
        public void CTPFactoryAvailable(Microsoft.Office.Core.ICTPFactory CTPFactoryInst)
        {
            try
            {
                // The factory is stored before EnsurePane, so later calls from OnStartupComplete
                // or TogglePane can create the pane if this attempt fails.
                _ctpFactory = CTPFactoryInst;
                Log.Write("CTPFactoryAvailable");
                EnsurePane();
            }
            catch (Exception e) { Log.Ex("CTPFactoryAvailable", e); }
        }

        private void EnsurePane()
        {
            try
            {
                // These two guards make EnsurePane a no-op when the pane exists or the factory has
                // not arrived, which is why several callers can invoke it freely.
                if (_pane != null) { Log.Write("EnsurePane: pane zaten var"); return; }
                if (_ctpFactory == null) { Log.Write("EnsurePane: ctpFactory henuz yok"); return; }
                Log.Write("EnsurePane: CreateCTP cagiriliyor...");
                _pane = _ctpFactory.CreateCTP("VeriCek.PaneControl", "VeriÇek");
                _pane.Width = 460;
                _pane.DockPosition = Microsoft.Office.Core.MsoCTPDockPosition.msoCTPDockPositionRight;
                _pane.Visible = true;
                var pc = _pane.ContentControl as PaneControl;
                // If the hosted control is not a PaneControl, the pane stays visible but
                // uninitialized. The log records the actual type.
                if (pc != null) { pc.Init(App); Log.Write("EnsurePane: pane olusturuldu + Init"); }
                else Log.Write("EnsurePane: ContentControl PaneControl'e cast edilemedi (tip: " + (_pane.ContentControl == null ? "null" : _pane.ContentControl.GetType().FullName) + ")");
            }
            catch (Exception e) { Log.Ex("EnsurePane", e); }
        }

        // ================================================================
        // IRibbonExtensibility
        // ================================================================
        public string GetCustomUI(string RibbonID)
        {
            Log.Write("GetCustomUI cagrildi");
            // The language is set first because L.T returns its first argument (Turkish) or its
            // second (English) according to L.Lang.
            L.Lang = UiLang();
            return "<customUI xmlns='http://schemas.microsoft.com/office/2009/07/customui'><ribbon><tabs>" +
                   "<tab id='tabVC' label='VeriÇek'>" +
                   "<group id='gVC' label='" + L.T("Panel","Panel") + "'>" +
                   "<button id='bVC' label='" + L.T("VeriÇek Paneli","VeriÇek Panel") + "' size='large' imageMso='Home' onAction='TogglePane'/>" +
                   "<button id='bVCRef' label='" + L.T("Tümünü Yenile","Refresh All") + "' size='large' imageMso='RefreshAll' screentip='" + L.T("VeriÇek raporlarını ve panolarını yenile","Refresh VeriÇek reports and dashboards") + "' onAction='RefreshAllClick'/>" +
                   "</group></tab></tabs></ribbon></customUI>";
        }

        /// <summary>VeriÇek raporlarını, panolarını ve model bağlantılarını yenile; sonuç durum çubuğuna yazılır.</summary>
        public void RefreshAllClick(Microsoft.Office.Core.IRibbonControl control)
        {
            try
            {
                L.Lang = UiLang();
                var r = Refresh.All(App);
                // Refresh.All returns counts and an error list. For example, tablo=3, pano=1,
                // model=0 and ok=false with two errors shows "VeriÇek: 3 tables, 1 dashboards, 0
                // model connections refreshed — 2 errors (log)" in English.
                App.StatusBar = "VeriÇek: " + L.T((int)r["tablo"] + " tablo, " + (int)r["pano"] + " pano, " + (int)r["model"] + " model bağlantısı yenilendi",
                                                 (int)r["tablo"] + " tables, " + (int)r["pano"] + " dashboards, " + (int)r["model"] + " model connections refreshed") + ((bool)r["ok"] ? "" : " — " + ((Newtonsoft.Json.Linq.JArray)r["hatalar"]).Count + L.T(" hata (günlük)"," errors (log)"));
            }
            catch (Exception e) { Log.Ex("RefreshAllClick", e); try { App.StatusBar = L.T("VeriÇek yenileme hatası: ","VeriÇek refresh error: ") + e.Message; } catch { } }
        }

        /// <summary>Excel arayüz dilinden UI dili.</summary>
        internal static string UiLang()
        {
            // Falls back to "tr" when App is null or the Office call throws.
            try { return L.FromLcid(App.LanguageSettings.get_LanguageID(Microsoft.Office.Core.MsoAppLanguageID.msoLanguageIDUI)); }
            catch { return "tr"; }
        }

        public void TogglePane(Microsoft.Office.Core.IRibbonControl control)
        {
            try
            {
                // The first click creates the pane, which EnsurePane makes visible. Later clicks
                // flip visibility. With no factory yet, the click does nothing.
                if (_pane == null) EnsurePane();
                else _pane.Visible = !_pane.Visible;
            }
            catch (Exception e) { Log.Ex("TogglePane", e); }
        }
    }
}

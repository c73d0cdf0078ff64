// Stand-in for Microsoft.Office.Core and Extensibility (not the real assemblies): only the members
// the add-in calls, so that it runs without Office.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Extensibility
{
    /// <summary>
    /// Imitates the Office add-in and ribbon interfaces with plain types. Task panes are built from
    /// loaded .NET classes that carry the requested ProgId, not from registered COM controls.
    /// </summary>
    public enum ext_ConnectMode { ext_cm_AfterStartup, ext_cm_Startup, ext_cm_External, ext_cm_CommandLine }
    public enum ext_DisconnectMode { ext_dm_HostShutdown, ext_dm_UserClosed }

    public interface IDTExtensibility2
    {
        void OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom);
        void OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom);
        void OnAddInsUpdate(ref Array custom);
        void OnStartupComplete(ref Array custom);
        void OnBeginShutdown(ref Array custom);
    }
}

namespace Microsoft.Office.Core
{
    public enum MsoAppLanguageID { msoLanguageIDInstall = 1, msoLanguageIDUI = 2 }
    public enum MsoCTPDockPosition { msoCTPDockPositionLeft, msoCTPDockPositionTop, msoCTPDockPositionRight, msoCTPDockPositionBottom, msoCTPDockPositionFloating }
    public enum MsoTriState { msoTrue = -1, msoFalse = 0 }

    public interface IRibbonExtensibility { string GetCustomUI(string RibbonID); }
    public interface IRibbonControl { string Id { get; } object Context { get; } string Tag { get; } }
    public interface ICustomTaskPaneConsumer { void CTPFactoryAvailable(ICTPFactory CTPFactoryInst); }
    public interface ICTPFactory { CustomTaskPane CreateCTP(string CTPAxID, string CTPTitle, object CTPParentWindow); }

    public interface CustomTaskPane
    {
        string Title { get; }
        object ContentControl { get; }
        int Width { get; set; }
        bool Visible { get; set; }
        MsoCTPDockPosition DockPosition { get; set; }
        void Delete();
    }

    /// <summary>Ribbon control handed to onAction callbacks.</summary>
    public sealed class RibbonControl : IRibbonControl
    {
        public RibbonControl(string id) { Id = id; }
        public string Id { get; }
        /// <summary>
        /// This is always null here, whereas Office passes the window that holds the control.
        /// </summary>
        public object Context => null;
        public string Tag => "";
    }

    /// <summary>Task pane factory: CreateCTP makes the class whose [ProgId] is given.</summary>
    public sealed class CTPFactory : ICTPFactory
    {
        /// <summary>Every pane this factory created, in order.</summary>
        public List<CustomTaskPane> Bolmeler { get; } = new List<CustomTaskPane>();

        public CustomTaskPane CreateCTP(string CTPAxID, string CTPTitle, object CTPParentWindow)
        {
            var tip = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => { try { return a.GetTypes(); } catch { return new Type[0]; } })
                .FirstOrDefault(t => t.GetCustomAttributes(typeof(ProgIdAttribute), false).OfType<ProgIdAttribute>().Any(p => p.Value == CTPAxID))
                ?? throw new COMException("No class is registered for " + CTPAxID);
            var bolme = new Pane(CTPTitle, Activator.CreateInstance(tip));
            Bolmeler.Add(bolme);
            return bolme;
        }

        private sealed class Pane : CustomTaskPane
        {
            public Pane(string title, object content) { Title = title; ContentControl = content; }
            public string Title { get; }
            public object ContentControl { get; private set; }
            public int Width { get; set; }
            public bool Visible { get; set; }
            public MsoCTPDockPosition DockPosition { get; set; }
            public void Delete() { (ContentControl as IDisposable)?.Dispose(); ContentControl = null; }
        }
    }

    public class LanguageSettings
    {
        /// <summary>UI language id; 1055 is Turkish.</summary>
        public int UiLcid { get; set; } = 1055;
        /// <summary>
        /// The requested language type is ignored, so the install and UI languages both return
        /// UiLcid.
        /// </summary>
        public int get_LanguageID(MsoAppLanguageID id) => UiLcid;
    }
}

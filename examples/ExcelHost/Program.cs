// Example host: does Excel's part for the VeriCek add-in on the Excel stand-in (stubs/Excel), as
// Excel would: loads Connect, hands it the application, creates the task pane, then reads stdin:
//   {json}                  a message the pane's page posts; the reply is printed
//   RibbonCallbackName      a ribbon button's onAction (TogglePane, RefreshAllClick, SurumDenetleClick, ...)
//   yaz SHEET!A1 VALUE      the user types a value into a cell
//   dblclick SHEET!A1       a double click on a cell (SheetBeforeDoubleClick)
//   fx VCTOPLA [args...]    a worksheet function call, args as a JSON array
//   sheets                  prints the active workbook's sheets, their cells and the status bar
//   dosya PATH              the path the next file dialog (and Excel's Save As) is answered with
// Message boxes and file dialogs are printed and answered by the host. End of input unloads the add-in.
using System;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json.Linq;
using Excel = Microsoft.Office.Interop.Excel;

internal static class Program
{
    private static string _dosya;

    [STAThread]
    private static int Main()
    {
        Console.OutputEncoding = new System.Text.UTF8Encoding(false);
        // Excel's main window, owner of the add-in's message boxes.
        var pencere = new Form { Text = "Excel" };
        var app = new Excel.Application { Hwnd = (int)pencere.Handle };
        app.Workbooks.Add();
        var eklenti = new VeriCek.Connect();
        Array bos = new object[0];
        eklenti.OnConnection(app, Extensibility.ext_ConnectMode.ext_cm_Startup, null, ref bos);
        eklenti.GetCustomUI("Microsoft.Excel.Workbook");
        var fabrika = new CTPFactory();
        eklenti.CTPFactoryAvailable(fabrika);
        eklenti.OnStartupComplete(ref bos);
        eklenti.TogglePane(new RibbonControl("bVC"));
        var web = ((Control)fabrika.Bolmeler.Last().ContentControl).Controls.OfType<WebView2>().First().CoreWebView2;
        Console.WriteLine("pane: " + web.Source);

        // Excel's modal windows get no user here: a timer on the UI thread prints and answers them.
        var zamanlayici = new Timer { Interval = 300 };
        zamanlayici.Tick += (s, e) => Yanitla();
        zamanlayici.Start();

        string satir;
        while ((satir = Console.ReadLine()) != null)
        {
            satir = satir.Trim();
            if (satir.Length == 0) continue;
            try
            {
                if (satir.StartsWith("{")) Console.WriteLine(web.Gonder(satir));
                else if (satir == "sheets") Yazdir(app);
                else if (satir.StartsWith("dosya ")) app.KaydetmeYolu = _dosya = satir.Substring(6);
                else if (satir.StartsWith("yaz "))
                {
                    var p = satir.Substring(4).Split(new[] { ' ' }, 2);
                    var a = p[0].Split('!');
                    ((Excel.Worksheet)app.ActiveWorkbook.Worksheets[a[0]]).Range[a[1]].Value2 = p.Length > 1 ? p[1] : null;
                }
                else if (satir.StartsWith("dblclick "))
                {
                    var p = satir.Substring(9).Split('!');
                    var ws = (Excel.Worksheet)app.ActiveWorkbook.Worksheets[p[0]];
                    Console.WriteLine("cancel: " + app.CiftTikla(ws, ws.Range[p[1]]));
                }
                else if (satir.StartsWith("fx "))
                {
                    var p = satir.Substring(3).Split(new[] { ' ' }, 2);
                    var f = Activator.CreateInstance(Type.GetType("VeriCek.Formulas, VeriCek"));
                    var m = f.GetType().GetMethod(p[0]);
                    var args = p.Length > 1 ? JArray.Parse(p[1]).Select(a => ((JValue)a).Value).ToArray() : new object[0];
                    var tum = Enumerable.Range(0, m.GetParameters().Length).Select(i => i < args.Length ? args[i] : Type.Missing).ToArray();
                    Console.WriteLine(m.Invoke(f, tum));
                }
                else
                {
                    typeof(VeriCek.Connect).GetMethod(satir).Invoke(eklenti, new object[] { new RibbonControl(satir) });
                    Application.DoEvents();
                    Console.WriteLine("status: " + app.StatusBar);
                }
            }
            catch (Exception ex) { Console.WriteLine("host error: " + (ex.InnerException ?? ex).Message); }
        }
        zamanlayici.Stop();
        eklenti.OnBeginShutdown(ref bos);
        eklenti.OnDisconnection(Extensibility.ext_DisconnectMode.ext_dm_HostShutdown, ref bos);
        return 0;
    }

    /// <summary>Prints an open message box and presses its first button; fills a file dialog with the chosen path.</summary>
    private static void Yanitla()
    {
        foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
        {
            var dugmeler = Tum(f).OfType<Button>().Where(b => b.Visible).ToList();
            var ad = Tum(f).OfType<ComboBox>().FirstOrDefault(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle != ComboBoxStyle.DropDownList);
            if (f.GetType().Name.Contains("MessageBox"))
            {
                // Mono's message box draws its text itself and keeps it in a private field.
                var metin = f.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(f);
                Console.WriteLine("messagebox: " + f.Text + ": " + metin + " [" + string.Join("|", dugmeler.Select(b => b.Text)) + "]");
                dugmeler.First().PerformClick();
            }
            else if (ad != null && f.AcceptButton is IButtonControl tamam)
            {
                Console.WriteLine("filedialog: " + f.Text + " <- " + (_dosya ?? "(cancel)"));
                if (_dosya == null) f.CancelButton?.PerformClick();
                else { ad.Text = _dosya; _dosya = null; tamam.PerformClick(); }
            }
        }
    }

    private static System.Collections.Generic.IEnumerable<Control> Tum(Control c)
        => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Tum(x)));

    private static void Yazdir(Excel.Application app)
    {
        foreach (Excel.Worksheet ws in app.ActiveWorkbook.Worksheets)
        {
            Console.WriteLine("[" + ws.Name + "]");
            var u = ws.UsedRange;
            for (int r = u.Row; r < u.Row + u.Rows.Count; r++)
            {
                var hucreler = Enumerable.Range(u.Column, u.Columns.Count).Select(c => ws.Cells[r, c])
                    .Where(h => h.Value2 != null || (string)h.Formula != "").Select(h => h.get_Address(false, false) + "=" + (h.Value2 ?? h.Formula));
                var s = string.Join("  ", hucreler);
                if (s.Length > 0) Console.WriteLine("  " + s);
            }
        }
        Console.WriteLine("status: " + app.StatusBar);
    }
}

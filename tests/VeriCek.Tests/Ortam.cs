using System;
using System.IO;
using Newtonsoft.Json.Linq;
using VeriCek;
using Excel = Microsoft.Office.Interop.Excel;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VeriCek.Tests
{
    /// <summary>Her test için boş kullanıcı klasörü (VERICEK_HOME) ve şablon klasörü; Excel stand-in'i.</summary>
    public abstract class Ortam : IDisposable
    {
        protected readonly string Ev = Yeni("ev");
        protected readonly string Sablonlar = Yeni("sablon");
        protected readonly Excel.Application App = new Excel.Application();

        protected Ortam()
        {
            Environment.SetEnvironmentVariable("VERICEK_HOME", Ev);
            Environment.SetEnvironmentVariable("VERICEK_TEMPLATES", Sablonlar);
            // Lisans yardımcısı varsayılan yerinde (test klasöründe) yok: kapılar reddeder.
            Environment.SetEnvironmentVariable("VERICEK_LISANS_EXE", null);
            L.Lang = "tr";
        }

        protected static string Yeni(string ad)
        {
            var d = Path.Combine(Path.GetTempPath(), "vct-" + ad + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>Excel'in eklentiyi yüklediği gibi: Connect.OnConnection uygulamayı verir.</summary>
        protected void Bagla()
        {
            Array bos = new object[0];
            new Connect().OnConnection(App, Extensibility.ext_ConnectMode.ext_cm_Startup, null, ref bos);
        }

        /// <summary>Bölmenin gönderdiği gibi Engine.Handle.</summary>
        protected JObject H(string action, string json = "{}") => JObject.Parse(Engine.Handle(App, action, JObject.Parse(json)));

        /// <summary>Bir iş için kullanılabilecek depodaki JSON dosyası.</summary>
        protected JObject Dosya(string sub, string id) => JObject.Parse(File.ReadAllText(Path.Combine(Ev, sub, id + ".json")));

        public virtual void Dispose()
        {
            Lisans.Kapat();
            Environment.SetEnvironmentVariable("VERICEK_HOME", null);
        }
    }
}

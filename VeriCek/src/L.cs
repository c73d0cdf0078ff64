/*
 * L chooses between a Turkish and an English string for each thread. Lisans gates features by
 * sending one-line JSON requests to a helper process and reading one-line JSON replies. Every
 * Lisans call goes through Istek, which calls the replaceable Saglayici, turns exceptions into a
 * {"hata"} reply and caches the latest reply that carries a "durum". The process, the cached state
 * and the formula cache are shared across threads under the Kilit lock. Gerekli throws
 * LisansException, whose message is built by Neden.
 */
using System;
using System.Text;
using Newtonsoft.Json.Linq;

namespace VeriCek
{
    /// <summary>
    /// Dil kancasi. Etkin dili is parcacigi basina (ThreadStatic) tasir;
    /// dil bilinmiyorsa TR davranir.
    /// </summary>
    public static class L
    {
        /// <summary>
        /// Each thread starts with null, which reads as "tr"; setting it on one thread is not seen
        /// on other threads.
        /// </summary>
        [ThreadStatic] private static string _lang;

        /// <summary>"en" → English; digerleri TR.</summary>
        public static string Lang { get => _lang ?? "tr"; set => _lang = string.Equals(value, "en", StringComparison.OrdinalIgnoreCase) ? "en" : "tr"; }
        public static bool En => Lang == "en";

        /// <summary>Kullanim: T("Kaydedildi: ", "Saved: ") + name.</summary>
        public static string T(string tr, string en) => En ? en : tr;

        /// <summary>
        /// Saves the raw field, possibly null, rather than Lang, so disposing restores an unset
        /// language. Inside using (L.Use("en")), T returns English; after disposal it returns the
        /// previous choice. Dispose must run on the same thread.
        /// </summary>
        public static IDisposable Use(string lang) { string p = _lang; Lang = lang; return new Restore(p); }

        /// <summary>LCID'den dil: Turkce (0x041F) → tr, digerleri en.</summary>
        public static string FromLcid(int lcid) => lcid == 0x041F ? "tr" : "en";

        private sealed class Restore : IDisposable
        {
            private readonly string _prev;
            public Restore(string prev) { _prev = prev; }
            public void Dispose() { _lang = _prev; }
        }
    }

    /// <summary>Ozellik/modul lisans kapisi. Istekler ayri bir lisans yardimci
    /// surecine (satir basina bir JSON, stdin/stdout) iletilir.</summary>
    internal static class Lisans
    {
        /// <summary>
        /// These module ids are sent as "modul" in "gerekli" requests.
        /// </summary>
        public const string Rapor = "VERICEK.RAPOR.001";
        public const string Logo = "VERICEK.LOGO.001";
        public const string Dagitim = "VERICEK.DAGITIM.001";
        public const string Formul = "VERICEK.FORMUL.001";

        // ---- Saglayici ----
        private static System.Diagnostics.Process _p;

        private static readonly object Kilit = new object();
        /// <summary>
        /// The latest reply that carried a durum, exposed through Son.
        /// </summary>
        private static JObject _son;
        /// <summary>
        /// MinValue marks the formula cache as expired.
        /// </summary>
        private static DateTime _formulZaman = DateTime.MinValue;
        private static bool _formulIzin;
        /// <summary>
        /// Maximum wait for one reply line from the helper.
        /// </summary>
        private const int ZamanAsimiMs = 45000;

        /// <summary>Lisans isteklerinin gittigi saglayici; degistirilince son durum
        /// ve formul onbellegi sifirlanir.</summary>
        internal static Func<JObject, JObject> Saglayici { get => _saglayici; set { lock (Kilit) { _saglayici = value; _son = null; _formulZaman = DateTime.MinValue; } } }

        /// <summary>Gercek saglayici: lisans yardimci sureci.</summary>
        internal static readonly Func<JObject, JObject> Gercek = YardimciIstek;
        /// <summary>
        /// Replacing the provider also clears the cached state, so no earlier answer leaks into a
        /// new provider.
        /// </summary>
        private static Func<JObject, JObject> _saglayici = Gercek;

        /// <summary>VERICEK_LISANS_EXE ortam degiskeni varsa o, yoksa kurulum klasorundeki lisans\VeriCek.Lisans.exe.</summary>
        internal static string ExeYolu() => Environment.GetEnvironmentVariable("VERICEK_LISANS_EXE")
            ?? System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(Lisans).Assembly.Location), "lisans", "VeriCek.Lisans.exe");

        /// <summary>En son alinan lisans durumu.</summary>
        public static JObject Son
        {
            get { lock (Kilit) return _son; }
        }

        // ---- Cagri ----
        /// <summary>Saglayiciya istek gonderir; yanit durum iceriyorsa son durum olarak saklanir.</summary>
        public static JObject Istek(JObject istek)
        {
            JObject y;
            // A null reply and any exception both become a {"hata"} object, so callers always
            // receive a JObject.
            try { y = Saglayici(istek) ?? Hata(L.T("lisans yardımcısı yanıt vermedi", "licence helper did not respond")); }
            catch (Exception e) { Log.Ex("Lisans." + (string)istek["op"], e); y = Hata(e.Message); }
            // Only replies carrying durum update Son, and each such reply also expires the formula
            // cache.
            if (y["durum"] != null) lock (Kilit) { _son = y; _formulZaman = DateTime.MinValue; }
            return y;
        }

        /// <summary>Lisans durumu; tazele ise yenileme istenir.</summary>
        public static JObject Durum(bool tazele = false)
            => Istek(new JObject { ["op"] = tazele ? "yenile" : "durum" });

        /// <summary>Modul lisansli degilse LisansException firlatir.</summary>
        public static void Gerekli(string modul)
        {
            JObject y = Istek(new JObject { ["op"] = "gerekli", ["modul"] = modul });
            // Passes only when ok is a real JSON boolean true; a string "true" or a missing ok
            // throws.
            if ((y["ok"] as JValue)?.Type == JTokenType.Boolean && (bool)y["ok"]) return;
            throw new LisansException(modul, y);
        }

        /// <summary>Formul modulu lisansli mi; sonuc 60 sn onbellekte tutulur.</summary>
        public static bool FormulIzinli()
        {
            // A result checked at t=0 is reused until t=60 s, unless Istek or Saglayici expires it
            // earlier.
            lock (Kilit) if ((DateTime.UtcNow - _formulZaman).TotalSeconds < 60) return _formulIzin;
            bool kurulu; try { Gerekli(Formul); kurulu = true; } catch (LisansException) { kurulu = false; }
            lock (Kilit) { _formulIzin = kurulu; _formulZaman = DateTime.UtcNow; }
            return kurulu;
        }

        /// <summary>Red sebebi (kullaniciya gosterilecek metin).</summary>
        public static string Neden(JObject r, string modul = null)
        {
            if (r == null) return L.T("Lisans denetlenemedi.", "Licence could not be checked.");
            // A helper error is reported before any durum is considered.
            if (r["hata"] != null) return L.T("Lisans denetlenemedi: ", "Licence could not be checked: ") + (string)r["hata"];
            switch ((string)r["durum"])
            {
                case "Valid": case "Grace": case "Offline":
                    // The licence itself is valid here, so the refusal names the module; with no
                    // module given, the text is empty.
                    return modul != null ? L.T("Bu özellik lisansınızda yok: ", "This feature is not in your licence: ") + modul : "";
                case "Expired": return L.T("Lisans süreniz doldu.", "Your licence has expired.");
                case "SeatLimit": return L.T("Lisanstaki tüm kullanıcı koltukları kullanımda.", "All user seats on the licence are in use.");
                case "DeviceLimit": return L.T("Lisansın cihaz sınırı doldu.", "The licence device limit has been reached.");
                case "Suspended": return L.T("Lisans askıya alındı.", "The licence is suspended.");
                case "Revoked": return L.T("Lisans iptal edildi.", "The licence has been revoked.");
                case "NotStarted": return L.T("Lisans henüz başlamadı.", "The licence has not started yet.");
                case "ModuleNotLicensed": return L.T("Bu özellik lisansınızda yok.", "This feature is not in your licence.");
                default: return L.T("Geçerli lisans bulunamadı.", "No valid licence found.");
            }
        }

        /// <summary>Lisans yardimci surecini kapatir.</summary>
        public static void Kapat()
        {
            // Closing stdin lets the helper exit on its own; after 5 seconds it is killed, and
            // errors are ignored.
            lock (Kilit)
            {
                try { _p?.StandardInput.Close(); } catch { }
                try { if (_p != null && !_p.WaitForExit(5000)) _p.Kill(); } catch { }
                _p = null;
            }
        }

        private static JObject Hata(string m) => new JObject { ["hata"] = m };

        // ---- Calisan surec ----
        private static JObject YardimciIstek(JObject istek)
        {
            // The whole write-and-read exchange runs under the lock so replies from concurrent
            // callers cannot interleave; the lock can be held for up to ZamanAsimiMs.
            lock (Kilit)
            {
                // Two attempts let one restart of a crashed helper happen before giving up.
                for (int tekrar = 0; tekrar < 2; tekrar++)
                {
                    if (!Hazir()) return Hata(L.T("lisans yardımcısı bulunamadı: ", "licence helper not found: ") + ExeYolu());
                    try
                    {
                        // Non-ASCII characters are escaped and no indentation is used, so each
                        // request is a single ASCII line.
                        _p.StandardInput.WriteLine(Newtonsoft.Json.JsonConvert.SerializeObject(istek, new Newtonsoft.Json.JsonSerializerSettings { StringEscapeHandling = Newtonsoft.Json.StringEscapeHandling.EscapeNonAscii }));
                        _p.StandardInput.Flush();
                        var cevap = _p.StandardOutput.ReadLineAsync();
                        // A timeout kills the helper and returns an error without retrying.
                        if (!cevap.Wait(ZamanAsimiMs)) { Durdur(); return Hata(L.T("lisans yardımcısı zaman aşımına uğradı", "licence helper timed out")); }
                        // A null line means the helper closed its output; it is stopped and the
                        // loop tries again with a fresh process.
                        if (cevap.Result == null) { Durdur(); continue; }
                        return JObject.Parse(cevap.Result);
                    }
                    catch (System.IO.IOException) { Durdur(); }   // surec coktu: bir DEFA tekrar dene
                }
                // Reached only when both attempts ended with a crash or a closed output.
                return Hata(L.T("lisans yardımcısı çalışmıyor", "licence helper is not running"));
            }
        }

        private static bool Hazir()
        {
            // A running helper is reused, and a new one is started only when none is running.
            if (_p != null && !_p.HasExited) return true;
            string exe = ExeYolu();
            if (!System.IO.File.Exists(exe)) return false;
            _p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardInput = true, RedirectStandardOutput = true,
                StandardOutputEncoding = new UTF8Encoding(false),
            });
            _p.StandardInput.AutoFlush = true;
            Log.Write("Lisans yardimcisi basladi (pid " + _p.Id + ")");
            return true;
        }

        /// <summary>
        /// Clearing _p makes the next Hazir start a fresh process.
        /// </summary>
        private static void Durdur()
        {
            try { if (_p != null && !_p.HasExited) _p.Kill(); } catch { }
            _p = null;
        }
    }

    /// <summary>Lisanssiz ozellik denemesi.</summary>
    internal sealed class LisansException : Exception
    {
        public string Modul { get; }
        public JObject Durum { get; }
        /// <summary>
        /// The message pairs the reason from Neden with a pointer to the panel's licence page.
        /// </summary>
        public LisansException(string modul, JObject durum)
            : base(Lisans.Neden(durum, modul) + " " + L.T("(VeriÇek Paneli › Lisans)", "(VeriÇek Panel › Licence)")) { Modul = modul; Durum = durum; }
    }
}

using System;
using System.Diagnostics;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace VeriCek
{
    /// <summary>Sürüm denetimi: eklentinin sürümü, güncelleme beslemesindeki son sürüm ve adres açma.</summary>
    internal static class SurumDenetim
    {
        /// <summary>
        /// Güncelleme beslemesinin adresi (VERICEK_SURUM_URL). Besleme bir JSON nesnesidir:
        /// {"surum": "1.2.0", "indirme": "https://..."}.
        /// </summary>
        internal static string BeslemeAdresi() => Environment.GetEnvironmentVariable("VERICEK_SURUM_URL");

        /// <summary>Eklentinin sürümü (ana.ara.yapı).</summary>
        public static string Mevcut() => typeof(SurumDenetim).Assembly.GetName().Version.ToString(3);

        public sealed class Sonuc
        {
            public bool Yeni;
            public string Mevcut, Son, Indirme;
        }

        /// <summary>Beslemeden son sürümü ve indirme adresini okur; yeni sürüm varsa Yeni true.</summary>
        public static Sonuc Denetle()
        {
            string adres = BeslemeAdresi();
            if (string.IsNullOrEmpty(adres)) throw new InvalidOperationException("VERICEK_SURUM_URL tanımlı değil");
            using (var w = new WebClient { Encoding = Encoding.UTF8 })
            {
                var j = JObject.Parse(w.DownloadString(adres));
                string son = (string)j["surum"] ?? throw new FormatException("beslemede surum yok");
                return new Sonuc
                {
                    Mevcut = Mevcut(), Son = son, Indirme = (string)j["indirme"],
                    Yeni = Version.Parse(son) > Version.Parse(Mevcut())
                };
            }
        }

        /// <summary>Adresi varsayılan tarayıcıda açar (Linux'ta masaüstünün açıcısı xdg-open ile; Mono'nun
        /// kabuk yürütmesi orada adres açamaz).</summary>
        public static void Ac(string url) => Process.Start(Environment.OSVersion.Platform == PlatformID.Unix
            ? new ProcessStartInfo("xdg-open", "\"" + url + "\"") { UseShellExecute = false }
            : new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
    }
}

/*
 * Works out when each stored subscription is next due, builds its report or dashboard as an HTML
 * e-mail body plus an Excel attachment, and mails it over SMTP or into a pickup folder. RunDue
 * loads every subscription, asks Due (which uses Sonraki and the saved sonCalisma) whether a slot
 * has passed, and hands each due one to RunOne. RunOne calls Uret, which runs the SQL through
 * Query and writes the HTML and xlsx, and then Send. After every attempt, good or failed, the
 * subscription's status and run time are saved back. The schtasks helpers register a runner that
 * calls this about every 15 minutes.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using Newtonsoft.Json.Linq;

namespace VeriCek
{
    /// Raporların/panoların zamanlı otomatik gönderimi.
    /// Her aboneliğin son çalışma zamanı kayda yazılır; çalıştırıcı (Windows Görev Zamanlayıcı) ne zaman gelirse gelsin, zamanı geldiyse gönderir.
    public static class Dagitim
    {
        /// <summary>
        /// Store collection name that every subscription load, save and list in this class goes
        /// through.
        /// </summary>
        public const string SUB = "abonelikler";   // abonelikler/{id}.json

        // ------------------------------------------------------------------ program
        public static DateTime Sonraki(JObject z, DateTime after)
        {
            // Missing settings fall back to a daily schedule at 08:00, and a monthly day is
            // clamped into 1..31.
            string tip = ((string)z?["tip"] ?? "gunluk").ToLowerInvariant();
            TimeSpan saat = ParseSaat((string)z?["saat"]);
            var gunler = ((z?["gunler"] as JArray) ?? new JArray()).Select(x => (int)x).ToList();
            int ayGunu = z?["ayGunu"] != null ? Math.Max(1, Math.Min(31, (int)z["ayGunu"])) : 1;
            // Scans day by day for up to 401 days from the date of `after`, so any valid weekly or
            // monthly rule is found well within the limit.
            for (int i = 0; i <= 400; i++)
            {
                DateTime d = after.Date.AddDays(i);
                DateTime cand = d.Add(saat);
                // Only slots strictly later than `after` count, so a run saved exactly at 08:00
                // does not select that same 08:00 slot again.
                if (cand <= after) continue;
                if (tip == "haftalik")
                {
                    // Maps .NET's Sunday=0 numbering to Monday=1..Sunday=7, e.g. Sunday (0+6)%7+1
                    // = 7 and Monday (1+6)%7+1 = 1.
                    int hafta = ((int)d.DayOfWeek + 6) % 7 + 1;   // 1=Pzt..7=Paz
                    // With no days listed, a weekly schedule fires on Mondays only. Example: after
                    // = Wednesday 10:00, saat 08:00 gives Wednesday 08:00 (not later, skipped),
                    // Thursday to Sunday (not Monday, skipped), then Monday 08:00.
                    if (gunler.Count == 0 ? hafta != 1 : !gunler.Contains(hafta)) continue;
                }
                else if (tip == "aylik")
                {
                    int sonGun = DateTime.DaysInMonth(d.Year, d.Month);
                    // A day past the month's end falls back to the last day, so ayGunu 31 fires on
                    // the 30th in a 30-day month.
                    if (d.Day != Math.Min(ayGunu, sonGun)) continue;
                }
                return cand;
            }
            throw new Exception(L.T("zamanlama hesaplanamadı", "schedule could not be calculated"));
        }

        /// Gönderim anı geldi mi?
        public static bool Due(JObject ab, DateTime now)
        {
            // Only an explicit false disables; a missing aktif key leaves the subscription active.
            if ((bool?)ab["aktif"] == false) return false;
            // With no last run and no creation time, the baseline is one minute ago, so the
            // subscription is due only if a slot falls inside that last minute.
            DateTime son = Dt(ab["sonCalisma"]) ?? Dt(ab["olusturma"]) ?? now.AddMinutes(-1);
            return Sonraki((JObject)ab["zamanlama"], son) <= now;
        }

        private static TimeSpan ParseSaat(string s)
        {
            TimeSpan t;
            // Accepts "8:30" or "08:30"; anything unparsable, or null, ends up as 08:00.
            return TimeSpan.TryParseExact(s ?? "08:00", new[] { "h\\:mm", "hh\\:mm" }, CultureInfo.InvariantCulture, out t)
                ? t : new TimeSpan(8, 0, 0);
        }
        /// <summary>
        /// Round-trip parsing keeps the Kind of the "o"-formatted value written by RunOneCore.
        /// </summary>
        private static DateTime? Dt(JToken t)
        { return t == null || t.Type == JTokenType.Null ? (DateTime?)null : DateTime.Parse((string)t, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind); }

        // ------------------------------------------------------------------ dönem
        /// Gönderim zamanına göre tarih aralığı. Geçersizse null (süzgeç dokunulmaz).
        public static Tuple<DateTime, DateTime> Donem(string donem, DateTime today)
        {
            // Time of day is dropped so every range is whole dates; both ends are inclusive.
            today = today.Date;
            switch ((donem ?? "").ToLowerInvariant())
            {
                case "dun": return Tuple.Create(today.AddDays(-1), today.AddDays(-1));
                // Steps back to Monday: on a Thursday (DayOfWeek 4), (4+6)%7 = 3 days back, and
                // the range runs Monday to today.
                case "buhafta": { var p = today.AddDays(-(((int)today.DayOfWeek + 6) % 7)); return Tuple.Create(p, today); }
                // Same Monday offset plus seven more days, giving last week's Monday through its
                // Sunday (Monday + 6).
                case "gecenhafta": { var p = today.AddDays(-(((int)today.DayOfWeek + 6) % 7) - 7); return Tuple.Create(p, p.AddDays(6)); }
                case "buay": { var p = new DateTime(today.Year, today.Month, 1); return Tuple.Create(p, today); }
                // First day of the previous month through the day before this month's first, which
                // handles 28 to 31-day months.
                case "gecenay": { var p = new DateTime(today.Year, today.Month, 1).AddMonths(-1); return Tuple.Create(p, p.AddMonths(1).AddDays(-1)); }
                case "buyil": { var p = new DateTime(today.Year, 1, 1); return Tuple.Create(p, today); }
                // Seven days including today, hence -6; son30 likewise uses -29.
                case "son7": return Tuple.Create(today.AddDays(-6), today);
                case "son30": return Tuple.Create(today.AddDays(-29), today);
                default: return null;
            }
        }

        /// Dönemi aktif tarih süzgecine uygular (varsa üzerine yazar/yoksa ekler).
        internal static JObject ApplyDonem(JObject profil, JObject filtre, string donem, DateTime today)
        {
            // Works on a deep copy, so the stored report filter is never changed by applying a
            // period.
            var f = filtre ?? new JObject { ["kosullar"] = new JArray() };
            var y = (JObject)f.DeepClone();
            if (!(y["kosullar"] is JArray)) y["kosullar"] = new JArray();
            var d = Donem(donem, today);
            // An unknown or empty period returns the copy unchanged.
            if (d == null) return y;
            // ilk tarih aralığı süzgecinin kolonu
            var tf = Sql.NormalizeFiltreler(profil["filtreler"]).FirstOrDefault(x => (string)x["tip"] == "tarihAralik");
            // If the data set defines no date-range filter there is no column to apply the period
            // to, so the filter is left as it is.
            if (tf == null) return y;
            var kol = (string)tf["kolon"];
            var js = (JArray)y["kosullar"];
            // Removes any existing date conditions on that column before adding the new one, so
            // the period replaces rather than stacks; ToList avoids changing the array while
            // iterating it.
            foreach (var k in js.Where(k => (string)k["kolon"] == kol && ((string)k["tip"] ?? "") == "tarih").ToList()) k.Remove();
            js.Add(new JObject { ["kolon"] = kol, ["tip"] = "tarih", ["t1"] = d.Item1.ToString("yyyy-MM-dd"), ["t2"] = d.Item2.ToString("yyyy-MM-dd") });
            return y;
        }

        // ------------------------------------------------------------------ üretim
        public sealed class Cikti { public string Baslik; public string Html; public string XlsxPath; public int Satir; }

        /// <summary>
        /// Formatting culture for dates and numbers in the mail, chosen from L.En.
        /// </summary>
        private static CultureInfo Tr { get { return CultureInfo.GetCultureInfo(L.En ? "en-US" : "tr-TR"); } }

        /// <summary>
        /// Builds one output from the subscription's target: "pano" runs every tile of a dashboard,
        /// and anything else runs a single report. Either way an xlsx is written to outDir and its
        /// path returned along with the HTML.
        /// </summary>
        public static Cikti Uret(JObject ab, DateTime now, string outDir)
        {
            var hedef = (JObject)ab["hedef"];
            string kind = ((string)hedef?["kind"] ?? "report").ToLowerInvariant();
            string donem = (string)ab["donem"];
            var xlsx = new List<XlsxSheet>();
            var h = new StringBuilder();
            string baslik; int satir = 0;

            if (kind == "pano")
            {
                var pano = Store.Load("panolar", (string)hedef["id"]);
                baslik = (string)(pano["ad"] ?? "Pano");
                var kpis = new List<Tuple<string, double?>>();       // e-posta üstü KPI şeridi
                var kartlar = new List<XlsxSheet>();
                foreach (var d in (pano["dosemeler"] as JArray) ?? new JArray())
                {
                    var r = Store.Load("raporlar", (string)d["raporId"]);
                    var profil = Store.Load("profiller", (string)r["veriSetiId"]);
                    // Each tile's report gets the subscription's period applied to its own filter
                    // copy.
                    var q2 = ApplyDonem(profil, r["filtre"] as JObject, donem, now);
                    string tip = ((string)d["tip"] ?? "").ToLowerInvariant();
                    string dkAd = (string)(d["baslik"] ?? r["ad"]);
                    var kolonlar = (JObject)profil["kolonlar"];
                    if (tip == "kpi")
                    {
                        // The totals query returns one row; its columns are matched by position to
                        // the profile's measures.
                        var qr = Query(profil, Sql.AggTotals(LogoBaglam.Kaynak(profil), q2, kolonlar), 1);
                        var olculer = (kolonlar?["olculer"] as JArray) ?? new JArray();
                        for (int i = 0; i < qr.Columns.Count; i++)
                        {
                            // Columns beyond the listed measures get the row-count label.
                            string olcuAd = olculer.Count > i ? (string)(olculer[i]["etiket"] ?? olculer[i]["kolon"]) : L.T("Kayıt sayısı", "Row count");
                            // When the tile names a measure, only the column whose label matches
                            // it (case-insensitively) goes into the KPI strip.
                            if (d["olcu"] != null && !string.Equals((string)d["olcu"], olcuAd, StringComparison.OrdinalIgnoreCase)) continue; // hangi ölçü şeride düşsün
                            var cell = qr.Rows.Count > 0 ? qr.Rows[0][i] : null;
                            // The label is "tile title · measure" when the tile has a title,
                            // otherwise just the measure.
                            kpis.Add(Tuple.Create(string.IsNullOrEmpty((string)d["baslik"]) ? olcuAd : (string)d["baslik"] + " · " + olcuAd,
                                cell == null || cell is DBNull ? (double?)null : Convert.ToDouble(cell, CultureInfo.InvariantCulture)));
                        }
                    }
                    else
                    {
                        // Row limit is the tile's n, else 20 for tables and 10 for charts and
                        // others.
                        int dn = d["n"] != null ? (int)d["n"] : tip == "tablo" ? 20 : 10;
                        if (tip == "grafik")
                        {
                            // A chart groups by the tile's grup, otherwise by the profile's ad
                            // column, then kod.
                            string grp = (string)d["grup"] ?? (string)(kolonlar["ad"] ?? kolonlar["kod"]);
                            var olcularA = kolonlar?["olculer"] as JArray;
                            var ol = olcularA != null && olcularA.Count > 0
                                ? (d["olcu"] != null ? (olcularA.FirstOrDefault(x => (string)x["etiket"] == (string)d["olcu"]) ?? olcularA[0]) : olcularA[0]) : null;
                            var q = Sql.GroupTop(LogoBaglam.Kaynak(profil), q2, grp, (string)ol?["kolon"], (string)ol?["toplama"], dn, (string)d["siralama"]);
                            var qr = Query(profil, q, dn);
                            // Result columns are relabelled as group column and measure label
                            // ("Adet" without a measure) for the sheet and e-mail.
                            qr.Columns = new List<string>{ grp, (string)(ol?["etiket"] ?? "Adet") };
                            kartlar.Add(new XlsxSheet { Name = dkAd, Title = dkAd, Columns = qr.Columns, Rows = qr.Rows });
                        }
                        else if (tip == "tablo")
                        {
                            var qr = Query(profil, Sql.TopN(LogoBaglam.Kaynak(profil), q2, dn), dn);
                            kartlar.Add(new XlsxSheet { Name = dkAd, Title = dkAd, Columns = qr.Columns, Rows = qr.Rows });
                        }
                        else
                        {   // pivot: satırlar+sütunlar+ölçüler tam tablosu
                            // Pivot tiles fetch up to 1,000,000 rows.
                            var qr = Query(profil, Sql.BuildTable(LogoBaglam.Kaynak(profil), q2, kolonlar, true), 1000000);
                            kartlar.Add(new XlsxSheet { Name = dkAd, Title = dkAd, Columns = qr.Columns, Rows = qr.Rows });
                        }
                    }
                }
                // KPIs go into a leading summary sheet, ahead of the tile sheets.
                if (kpis.Count > 0) xlsx.Add(new XlsxSheet { Name = L.T("Özet", "Summary"), Title = baslik, Columns = new List<string> { L.T("Gösterge", "Indicator"), L.T("Değer", "Value") }, Rows = kpis.Select(k => new object[] { k.Item1, k.Item2 }).ToList() });
                xlsx.AddRange(kartlar);
                // Row count covers tile sheets only; KPI values are not counted.
                satir = kartlar.Sum(b => b.Rows.Count);
                HtmlHead(h, baslik, now, donem);
                if (kpis.Count > 0)
                {
                    h.Append("<table role=\"presentation\" cellspacing=\"0\" cellpadding=\"0\" style=\"margin:0 0 18px\"><tr>");
                    int i = 0;
                    foreach (var k in kpis)
                    {
                        // Starts a new table row after every third card, e.g. five KPIs lay out as
                        // 3 + 2.
                        if (i > 0 && i % 3 == 0) h.Append("</tr><tr>");
                        h.Append("<td style=\"padding:0 10px 10px 0\"><div style=\"background:#eef1ff;border-left:4px solid #4f46e5;border-radius:8px;padding:10px 14px;min-width:150px\">")
                         .Append("<div style=\"font-size:11px;color:#6a7180;font-weight:600\">").Append(H(k.Item1)).Append("</div>")
                         .Append("<div style=\"font-size:20px;color:#4f46e5;font-weight:700\">").Append(k.Item2 == null ? "—" : k.Item2.Value.ToString("#,##0", Tr)).Append("</div></div></td>");
                        i++;
                    }
                    h.Append("</tr></table>");
                }
                // The e-mail shows at most 10 rows per tile; the rest are only in the attachment.
                foreach (var s in kartlar) HtmlTable(h, s, 10);
            }
            else
            {
                var rapor = Store.Load("raporlar", (string)hedef["id"]);
                var profil = Store.Load("profiller", (string)rapor["veriSetiId"]);
                var q2 = ApplyDonem(profil, rapor["filtre"] as JObject, donem, now);
                // Pivot reports, or profiles marked ozet, pass true to Sql.BuildTable.
                bool all = ((string)rapor["tip"] ?? "tablo") == "pivot" || ((bool?)profil["ozet"] == true);
                baslik = (string)(rapor["ad"] ?? "Rapor");
                var qr = Query(profil, Sql.BuildTable(LogoBaglam.Kaynak(profil), q2, (JObject)profil["kolonlar"], all), 1000000);
                var sheet = new XlsxSheet { Name = baslik, Title = baslik, Columns = qr.Columns, Rows = qr.Rows };
                xlsx.Add(sheet);
                satir = qr.Rows.Count;
                HtmlHead(h, baslik, now, donem);
                // A single report shows up to 15 rows in the body.
                HtmlTable(h, sheet, 15);
            }
            h.Append("<p style=\"font-size:11px;color:#9aa1b0;margin-top:22px\">" + L.T("Tüm veriler ekteki Excel dosyasındadır · VeriÇek otomatik gönderimi", "All data is in the attached Excel file · sent automatically by VeriÇek") + "</p></div></body></html>");

            Directory.CreateDirectory(outDir);
            // File name is the title with invalid path characters replaced, plus the run time to
            // the minute.
            string xlsxPath = Path.Combine(outDir, Safe(baslik) + " " + now.ToString("yyyy-MM-dd HHmm") + ".xlsx");
            XlsxWriter.Write(xlsxPath, xlsx);
            return new Cikti { Baslik = baslik, Html = h.ToString(), XlsxPath = xlsxPath, Satir = satir };
        }

        private static void HtmlHead(StringBuilder h, string baslik, DateTime now, string donem)
        {
            h.Append("<!doctype html><html><body style=\"margin:0;background:#f6f7fb;font-family:Segoe UI,Arial,sans-serif;color:#1c2030\">")
             .Append("<div style=\"max-width:760px;margin:0 auto;padding:20px\">")
             .Append("<div style=\"background:#4f46e5;color:#fff;border-radius:10px;padding:14px 18px;margin-bottom:16px\">")
             .Append("<div style=\"font-size:18px;font-weight:700\">").Append(H(baslik)).Append("</div>")
             .Append("<div style=\"font-size:12px;opacity:.85\">").Append(now.ToString(L.En ? "dd MMM yyyy HH:mm" : "dd.MM.yyyy HH:mm", Tr));
            // Period shown in the header uses the same Donem calculation as the filter, from the
            // same now.
            var d = Donem(donem, now);
            if (d != null) h.Append(L.T(" · Dönem: ", " · Period: ")).Append(d.Item1.ToString("dd.MM.yyyy", Tr)).Append(" – ").Append(d.Item2.ToString("dd.MM.yyyy", Tr));
            h.Append("</div></div>");
        }
        private static void HtmlTable(StringBuilder h, XlsxSheet s, int max)
        {
            h.Append("<div style=\"font-size:13px;font-weight:700;color:#4f46e5;margin:14px 0 6px\">").Append(H(s.Title ?? s.Name)).Append("</div>")
             .Append("<table cellspacing=\"0\" cellpadding=\"0\" style=\"border-collapse:collapse;width:100%;font-size:12px;background:#fff;border:1px solid #e7e9f1\"><tr>");
            foreach (var c in s.Columns) h.Append("<th style=\"text-align:left;background:#eef1ff;color:#4f46e5;padding:6px 8px\">").Append(H(c)).Append("</th>");
            h.Append("</tr>");
            // Only the first max rows are rendered.
            foreach (var row in s.Rows.Take(max))
            {
                h.Append("<tr>");
                foreach (var v in row)
                {
                    // Integer and floating types are right-aligned, matching the types Fmt formats
                    // as numbers.
                    bool num = v is double || v is decimal || v is float || v is int || v is long || v is short;
                    h.Append("<td style=\"padding:5px 8px;border-top:1px solid #e7e9f1" + (num ? ";text-align:right" : "") + "\">").Append(H(Fmt(v))).Append("</td>");
                }
                h.Append("</tr>");
            }
            h.Append("</table>");
            // Reports the hidden rows, e.g. 25 rows with max 10 gives "… 15".
            if (s.Rows.Count > max) h.Append("<div style=\"font-size:11px;color:#6a7180;margin-top:4px\">… ").Append(s.Rows.Count - max).Append(L.T(" satır daha (ekte)", " more rows (attached)")).Append("</div>");
        }
        private static string Fmt(object v)
        {
            if (v == null || v is DBNull) return "";
            if (v is DateTime dt) return dt.ToString("dd.MM.yyyy", Tr);
            // Fractional numbers get two decimals in the mail culture, e.g. 1234.5 becomes
            // "1.234,50" in tr-TR and "1,234.50" in en-US.
            if (v is double || v is decimal || v is float) return Convert.ToDouble(v).ToString("#,##0.00", Tr);
            if (v is int || v is long || v is short) return Convert.ToInt64(v).ToString("#,##0", Tr);
            return Convert.ToString(v, Tr);
        }
        /// <summary>
        /// HTML-encodes every value placed in the body; null becomes empty.
        /// </summary>
        private static string H(string s) { return WebUtility.HtmlEncode(s ?? ""); }
        private static string Safe(string s) { foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_'); return s.Trim(); }

        /// <summary>
        /// Column names plus rows as object arrays, with database NULLs stored as null.
        /// </summary>
        internal sealed class QResult { public List<string> Columns = new List<string>(); public List<object[]> Rows = new List<object[]>(); }
        /// <summary>
        /// Opens a connection built from the profile's baglanti settings, runs the query with its
        /// parameters and reads rows until max is reached.
        /// </summary>
        internal static QResult Query(JObject profil, SqlResult q, int max)
        {
            var qr = new QResult();
            using (var conn = new SqlConnection(Conn.SqlClientCs((JObject)profil["baglanti"], (string)profil["id"])))
            {
                conn.Open();
                using (var cmd = new SqlCommand(q.Sql, conn))
                {
                    // Ten-minute timeout for heavy report queries.
                    cmd.CommandTimeout = 600;
                    // Null parameter values are sent as DBNull so SqlClient accepts them.
                    foreach (var p in q.Pars) cmd.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
                    using (var rd = cmd.ExecuteReader())
                    {
                        for (int i = 0; i < rd.FieldCount; i++) qr.Columns.Add(rd.GetName(i));
                        // Reading stops once max rows are collected.
                        while (rd.Read() && qr.Rows.Count < max)
                        {
                            var vals = new object[rd.FieldCount];
                            for (int i = 0; i < vals.Length; i++) vals[i] = rd.IsDBNull(i) ? null : rd.GetValue(i);
                            qr.Rows.Add(vals);
                        }
                    }
                }
            }
            return qr;
        }

        // ------------------------------------------------------------------ SMTP
        /// smtp.json { sunucu, port, ssl, kullanici, gonderen, gonderenAd, pickupDir } — şifre kimlik kasasında (_smtp)
        public static JObject SmtpLoad()
        {
            string p = Path.Combine(Store.Root(""), "smtp.json");
            // A missing settings file yields defaults of port 587 with SSL on.
            return File.Exists(p) ? Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(p, Encoding.UTF8))
                : new JObject { ["port"] = 587, ["ssl"] = true };
        }
        public static void SmtpSave(JObject cfg, string sifre)
        {
            // Strips any sifre field so the password is never written to smtp.json.
            var c2 = (JObject)cfg.DeepClone(); c2.Remove("sifre");
            Directory.CreateDirectory(Store.Root(""));
            File.WriteAllText(Path.Combine(Store.Root(""), "smtp.json"), c2.ToString(Newtonsoft.Json.Formatting.Indented), new UTF8Encoding(false));
            // The password is stored only when given, so saving with an empty one keeps the
            // previously stored password.
            if (!string.IsNullOrEmpty(sifre)) Cred.Write("_smtp", (string)c2["kullanici"], sifre);
        }
        public static void Send(JObject cfg, IEnumerable<string> to, string subject, string html, string attachment)
        {
            string from = (string)cfg["gonderen"];
            if (string.IsNullOrWhiteSpace(from)) throw new Exception(L.T("SMTP gönderen adresi tanımlı değil.", "SMTP sender address is not set."));
            using (var msg = new MailMessage())
            {
                msg.From = new MailAddress(from, (string)cfg["gonderenAd"] ?? "VeriÇek");
                // Blank addresses are skipped and the rest trimmed; no remaining recipient throws.
                foreach (var a in to.Where(x => !string.IsNullOrWhiteSpace(x))) msg.To.Add(a.Trim());
                if (msg.To.Count == 0) throw new Exception(L.T("alıcı yok", "no recipients"));
                msg.Subject = subject; msg.SubjectEncoding = Encoding.UTF8;
                msg.Body = html; msg.IsBodyHtml = true; msg.BodyEncoding = Encoding.UTF8;
                if (!string.IsNullOrEmpty(attachment)) msg.Attachments.Add(new Attachment(attachment));
                using (var smtp = new SmtpClient())
                {
                    string drop = (string)cfg["pickupDir"];
                    // With a pickup folder, messages are written there as files and no server,
                    // port or login is used.
                    if (!string.IsNullOrEmpty(drop)) { Directory.CreateDirectory(drop); smtp.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory; smtp.PickupDirectoryLocation = drop; }
                    else
                    {
                        if (string.IsNullOrWhiteSpace((string)cfg["sunucu"])) throw new Exception(L.T("SMTP sunucusu tanımlı değil.", "SMTP server is not set."));
                        smtp.Host = (string)cfg["sunucu"];
                        smtp.Port = (int?)cfg["port"] ?? 587;
                        smtp.EnableSsl = (bool?)cfg["ssl"] ?? true;
                        smtp.Timeout = 60000;
                        string u = (string)cfg["kullanici"];
                        // Credentials are attached only when a user name is configured; the
                        // password comes from the credential store under "_smtp".
                        if (!string.IsNullOrEmpty(u)) smtp.Credentials = new NetworkCredential(u, Cred.Read("_smtp"));
                    }
                    smtp.Send(msg);
                }
            }
        }

        // ------------------------------------------------------------------ çalıştır
        /// Bir aboneliği şimdi çalıştırır (zamanı gelmiş mi denetlenmez — elle gönder butonu).
        public static JObject RunOne(string id, DateTime now)
        {
            var ab = Store.Load(SUB, id);
            // RunOneCore runs inside the language scope selected by the subscription's dil,
            // defaulting to "tr".
            using (L.Use((string)ab["dil"] ?? "tr"))   // e-postanın içindeki alan adları kaydedenin diliyle yazılır
            return RunOneCore(id, ab, now);
        }

        /// <summary>
        /// Produces and sends one output and records the result on the subscription; exceptions are
        /// caught, logged and returned as ok=false with the message instead of propagating.
        /// </summary>
        private static JObject RunOneCore(string id, JObject ab, DateTime now)
        {
            var got = new JObject { ["id"] = id, ["ad"] = ab["ad"] };
            try
            {
                Lisans.Gerekli("VERICEK.DAGITIM.001");
                // Files go under gonderilen, one folder per month of the run.
                var outDir = Path.Combine(Store.Root("gonderilen"), now.ToString("yyyy-MM"));
                var cikti = Uret(ab, now, outDir);
                var konu = string.IsNullOrWhiteSpace((string)ab["konu"])
                    ? cikti.Baslik + " — " + now.ToString("dd.MM.yyyy", Tr) : (string)ab["konu"];
                var alicilar = ((ab["alicilar"] as JArray) ?? new JArray()).Select(x => (string)x).ToList();
                Send(SmtpLoad(), alicilar, konu, cikti.Html, cikti.XlsxPath);
                // On success the previous error is cleared and row and recipient counts recorded.
                ab["sonDurum"] = "ok"; ab["sonSatir"] = cikti.Satir; ab["sonAlici"] = alicilar.Count; ab.Remove("sonHata");
                got["ok"] = true; got["dosya"] = cikti.XlsxPath; got["satir"] = cikti.Satir;
            }
            catch (Exception exh) { Log.Ex("Dagitim.RunOne " + id, exh); ab["sonDurum"] = "hata"; ab["sonHata"] = exh.Message; got["ok"] = false; got["error"] = exh.Message; }
            // Run time is saved after failures too, so Due waits for the next slot instead of
            // retrying a failed one.
            ab["sonCalisma"] = now.ToString("o", CultureInfo.InvariantCulture);
            Store.Save(SUB, id, ab);
            return got;
        }

        /// Zamanı gelmiş tüm abonelikleri çalıştırır (elle ya da Windows Görev Zamanlayıcı tarafından).
        public static JArray RunDue(DateTime now)
        {
            var outArr = new JArray();
            // RunOne reloads each due subscription by id before running it.
            foreach (var ab in Store.List(SUB).Cast<JObject>())
                if (Due(ab, now)) outArr.Add(RunOne((string)ab["id"], now));
            Log.Write("Dagitim.RunDue: " + outArr.Count + " abonelik calisti");
            return outArr;
        }

        // ------------------------------------------------------------------ Windows Görev Zamanlayıcı
        public static string TASK { get { return Environment.GetEnvironmentVariable("VERICEK_TASK") ?? "VeriCek Abonelikler"; } }
        public static string RunnerPath()
        {
            // The runner path can be overridden by environment variable; otherwise it sits next to
            // this assembly.
            return Environment.GetEnvironmentVariable("VERICEK_RUNNER")
                ?? Path.Combine(Path.GetDirectoryName(typeof(Dagitim).Assembly.Location), "VeriCek.Runner.exe");
        }
        public static JObject TaskStatus()
        {
            var q = Schtasks("/Query /TN \"" + TASK + "\" /FO CSV /NH");
            // Installed means the schtasks query exited with 0; detay holds its raw output.
            return new JObject { ["kurulu"] = (q.Item1 == 0), ["runner"] = File.Exists(RunnerPath()), ["detay"] = q.Item2.Trim() };
        }
        public static JObject TaskInstall()
        {
            if (!File.Exists(RunnerPath())) throw new Exception(L.T("VeriCek.Runner.exe bulunamadı: ", "VeriCek.Runner.exe not found: ") + RunnerPath());
            // 15 dakikada bir çalışır; Runner zamanı gelmişleri kendisi ayıklar (saatler için saatlik tetik yetmez)
            var r = Schtasks("/Create /F /TN \"" + TASK + "\" /SC MINUTE /MO 15 /TR \"\\\"" + RunnerPath() + "\\\" --due\"");
            // /F replaces an existing task of the same name; the escaped quotes keep a runner path
            // with spaces intact.
            if (r.Item1 != 0) throw new Exception(L.T("Görev oluşturulamadı: ", "Task could not be created: ") + r.Item2.Trim());
            return TaskStatus();
        }
        /// <summary>
        /// The delete result is not checked; the returned status shows whether the task is gone.
        /// </summary>
        public static JObject TaskRemove() { Schtasks("/Delete /F /TN \"" + TASK + "\""); return TaskStatus(); }
        private static Tuple<int, string> Schtasks(string args)
        {
            var psi = new System.Diagnostics.ProcessStartInfo("schtasks.exe", args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
            using (var p = System.Diagnostics.Process.Start(psi))
            {
                // Output and error text are read fully before waiting, then joined into one
                // string.
                string o = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                // Waits up to 30 seconds for schtasks to exit.
                p.WaitForExit(30000);
                return Tuple.Create(p.ExitCode, o);
            }
        }
    }
}

/*
 * Exposes worksheet functions to Excel over COM and answers each one with a single-value SQL query
 * against a stored dataset profile. Each public formula method reads its Excel arguments as plain
 * values and pairs up the optional column/value criteria. It then calls FormulaEngine inside Safe,
 * which checks the licence and turns any exception into "#VC! " cell text. FormulaEngine resolves
 * the profile, learns column types from one schema-only query per dataset and source, turns each
 * criterion into a typed JSON clause, has Sql build the query and runs it through a result cache.
 * Both caches last for the process until ClearCache runs, so cells do not see database changes
 * before then.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using Excel = Microsoft.Office.Interop.Excel;

namespace VeriCek
{
    /// <summary>COM-visible worksheet formulas.</summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.Guid("7E3B9C14-2A5D-4F88-9B21-0C6A5E7D1A03")]
    [System.Runtime.InteropServices.ProgId("VeriCek.Formulas")]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
    public class Formulas
    {
        // criteria pairs are variadic: column, value, column, value ...

        public object VCTOPLA(object veriSeti, object olcu, [System.Runtime.InteropServices.Optional] object k1, [System.Runtime.InteropServices.Optional] object d1, [System.Runtime.InteropServices.Optional] object k2, [System.Runtime.InteropServices.Optional] object d2, [System.Runtime.InteropServices.Optional] object k3, [System.Runtime.InteropServices.Optional] object d3, [System.Runtime.InteropServices.Optional] object k4, [System.Runtime.InteropServices.Optional] object d4, [System.Runtime.InteropServices.Optional] object k5, [System.Runtime.InteropServices.Optional] object d5, [System.Runtime.InteropServices.Optional] object k6, [System.Runtime.InteropServices.Optional] object d6, [System.Runtime.InteropServices.Optional] object k7, [System.Runtime.InteropServices.Optional] object d7, [System.Runtime.InteropServices.Optional] object k8, [System.Runtime.InteropServices.Optional] object d8)
        {
            // Always sums, whatever aggregate the profile sets for the measure; up to eight
            // column/value pairs are accepted.
            return Safe(() => FormulaEngine.Aggregate(Arg(veriSeti), Arg(olcu), "SUM", Pairs(k1, d1, k2, d2, k3, d3, k4, d4, k5, d5, k6, d6, k7, d7, k8, d8)));
        }

        public object VCOLCU(object veriSeti, object olcu, [System.Runtime.InteropServices.Optional] object k1, [System.Runtime.InteropServices.Optional] object d1, [System.Runtime.InteropServices.Optional] object k2, [System.Runtime.InteropServices.Optional] object d2, [System.Runtime.InteropServices.Optional] object k3, [System.Runtime.InteropServices.Optional] object d3, [System.Runtime.InteropServices.Optional] object k4, [System.Runtime.InteropServices.Optional] object d4, [System.Runtime.InteropServices.Optional] object k5, [System.Runtime.InteropServices.Optional] object d5, [System.Runtime.InteropServices.Optional] object k6, [System.Runtime.InteropServices.Optional] object d6, [System.Runtime.InteropServices.Optional] object k7, [System.Runtime.InteropServices.Optional] object d7, [System.Runtime.InteropServices.Optional] object k8, [System.Runtime.InteropServices.Optional] object d8)
        {
            // A null function makes Aggregate use the measure's own "toplama" setting from the
            // profile, with SUM as the fallback.
            return Safe(() => FormulaEngine.Aggregate(Arg(veriSeti), Arg(olcu), null, Pairs(k1, d1, k2, d2, k3, d3, k4, d4, k5, d5, k6, d6, k7, d7, k8, d8)));
        }

        public object VCSAY(object veriSeti, [System.Runtime.InteropServices.Optional] object k1, [System.Runtime.InteropServices.Optional] object d1, [System.Runtime.InteropServices.Optional] object k2, [System.Runtime.InteropServices.Optional] object d2, [System.Runtime.InteropServices.Optional] object k3, [System.Runtime.InteropServices.Optional] object d3, [System.Runtime.InteropServices.Optional] object k4, [System.Runtime.InteropServices.Optional] object d4, [System.Runtime.InteropServices.Optional] object k5, [System.Runtime.InteropServices.Optional] object d5, [System.Runtime.InteropServices.Optional] object k6, [System.Runtime.InteropServices.Optional] object d6, [System.Runtime.InteropServices.Optional] object k7, [System.Runtime.InteropServices.Optional] object d7, [System.Runtime.InteropServices.Optional] object k8, [System.Runtime.InteropServices.Optional] object d8)
        {
            // COUNT takes no measure, so Aggregate skips measure resolution entirely.
            return Safe(() => FormulaEngine.Aggregate(Arg(veriSeti), null, "COUNT", Pairs(k1, d1, k2, d2, k3, d3, k4, d4, k5, d5, k6, d6, k7, d7, k8, d8)));
        }

        public object VCAD(object veriSeti, object kod)
        {
            // Looks up the name that goes with a code in the dataset's configured code/name
            // columns.
            return Safe(() => FormulaEngine.Name(Arg(veriSeti), Arg(kod)));
        }

        /// <summary>Excel cell reference parameters (Range) are read as its current value; blank → empty.</summary>
        static object Arg(object a)
        {
            // COM passes Missing for omitted optional arguments, so an omitted argument and a
            // blank one both become null here.
            if (a == null || a is Missing || a is DBNull) return null;
            var r = a as Excel.Range;
            // Value2 gives dates as double serials, which Criterion relies on for date columns; an
            // empty-string cell becomes null so it adds no criterion.
            if (r != null) { var v = r.Value2; return (v is string && ((string)v).Length == 0) ? null : v; }
            return a;
        }

        static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, object>> Pairs(params object[] a)
        {
            var l = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, object>>();
            // Steps two at a time and stops before a lone trailing argument; the sixteen optional
            // arguments give eight pairs.
            for (int i = 0; i + 1 < a.Length; i += 2)
            {
                object col = Arg(a[i]);
                // A pair with a blank column is dropped even if it has a value; a pair with a
                // blank value is kept with null, and Criterion then yields no clause for it.
                if (col != null) l.Add(new System.Collections.Generic.KeyValuePair<string, object>(Convert.ToString(col, CultureInfo.InvariantCulture), Arg(a[i + 1])));
            }
            return l;
        }

        static object Safe(Func<object> f)
        {
            // Picks "tr" for a Turkish UI culture and "en" for any other, set again on every call.
            L.Lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "tr" ? "tr" : "en";
            try
            {
                // formulas are a licensed feature — without a licence the cells turn into this marker
                if (!Lisans.FormulIzinli()) return "#VC! " + L.T("lisans gerekli (VeriÇek Paneli › Lisans)", "licence required (VeriÇek Panel › Licence)");
                return f() ?? "";   // never return null to Excel
            }
            catch (Exception ex)
            {
                Log.Ex("Formulas", ex);
                // Dataset, column, date and SQL errors all end up here; since a throwing GetOrAdd
                // factory stores nothing, the failed call is retried next time.
                return "#VC! " + ex.Message;
            }
        }

        [System.Runtime.InteropServices.ComRegisterFunction]
        public static void Reg(Type t)
        {
            // On COM registration, creates an empty "Programmable" key under the class's CLSID,
            // the marker Excel looks for when listing automation add-ins; the using block only
            // closes the key.
            using (var k = Registry.ClassesRoot.CreateSubKey("CLSID\\{" + t.GUID.ToString().ToUpper() + "}\\Programmable")) { }
        }

        [System.Runtime.InteropServices.ComUnregisterFunction]
        public static void Unreg(Type t)
        {
            // Passing false means a missing key raises no error, and the catch lets unregistration
            // go on past any other failure.
            try { Registry.ClassesRoot.DeleteSubKey("CLSID\\{" + t.GUID.ToString().ToUpper() + "}\\Programmable", false); } catch { }
        }
    }

    /// <summary>Evaluates formula calls against the configured datasets.</summary>
    public static class FormulaEngine
    {
        // cache key → result; a new key (value change) fetches
        static readonly System.Collections.Concurrent.ConcurrentDictionary<string, object> Cache
            = new System.Collections.Concurrent.ConcurrentDictionary<string, object>();

        // dataset+source → column type map (one expensive schema-only query per dataset)
        static readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Collections.Generic.Dictionary<string, Type>> ColTypes
            = new System.Collections.Concurrent.ConcurrentDictionary<string, System.Collections.Generic.Dictionary<string, Type>>();

        /// <summary>
        /// Clearing both means the next call re-reads column types and re-runs every query.
        /// </summary>
        public static void ClearCache() { Cache.Clear(); ColTypes.Clear(); }
        public static int CacheCount { get { return Cache.Count; } }

        /// <summary>
        /// Tries the argument as a profile id first, then as a trimmed, case-insensitive match on
        /// each profile's "ad"; for example "sales" finds a profile named " Sales " when no id
        /// "sales" exists.
        /// </summary>
        public static Newtonsoft.Json.Linq.JObject ResolveDataset(object veriSeti)
        {
            string key = Convert.ToString(veriSeti, CultureInfo.InvariantCulture)?.Trim();
            if (string.IsNullOrEmpty(key)) throw new Exception(L.T("veri seti gerekli", "dataset is required"));
            if (Store.Exists("profiller", key)) return Store.Load("profiller", key);
            var named = Store.List("profiller")
                .Where(p => string.Equals(((string)p["ad"] ?? "").Trim(), key, StringComparison.CurrentCultureIgnoreCase)).ToList();
            if (named.Count == 1) return named[0];
            if (named.Count > 1) throw new Exception(L.T("aynı adda birden çok veri seti: ", "more than one dataset with this name: ") + key + L.T(" (kimliğini kullanın)", " (use its id)"));
            throw new Exception(L.T("veri seti bulunamadı: ", "dataset not found: ") + key);
        }

        /// <summary>Column label (or the column name itself) → actual column name.</summary>
        internal static string ResolveColumn(Newtonsoft.Json.Linq.JObject profil, string name, System.Collections.Generic.Dictionary<string, Type> types)
        {
            // Checks real column names from the schema first, then measure labels, then filter
            // labels, so a column wins over a label with the same text.
            if (string.IsNullOrWhiteSpace(name)) throw new Exception(L.T("kolon adı boş", "column name is empty"));
            var hit = types.Keys.FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));
            if (hit != null) return hit;
            foreach (Newtonsoft.Json.Linq.JToken o in ((profil["kolonlar"]?["olculer"]) as Newtonsoft.Json.Linq.JArray) ?? new Newtonsoft.Json.Linq.JArray())
                if (string.Equals((string)o["etiket"], name, StringComparison.CurrentCultureIgnoreCase)) return (string)o["kolon"];
            foreach (Newtonsoft.Json.Linq.JToken f in Sql.NormalizeFiltreler(profil["filtreler"]))
                if (string.Equals((string)f["etiket"], name, StringComparison.CurrentCultureIgnoreCase)) return (string)f["kolon"];
            throw new Exception(L.T("kolon bulunamadı: ", "column not found: ") + name);
        }

        /// <summary>
        /// Matches the measure by column name and returns its "toplama", or SUM when the measure is
        /// not listed or has none.
        /// </summary>
        static string MeasureAgg(Newtonsoft.Json.Linq.JObject profil, string kolon)
        {
            foreach (Newtonsoft.Json.Linq.JToken o in ((profil["kolonlar"]?["olculer"]) as Newtonsoft.Json.Linq.JArray) ?? new Newtonsoft.Json.Linq.JArray())
                if (string.Equals((string)o["kolon"], kolon, StringComparison.OrdinalIgnoreCase)) return (string)o["toplama"] ?? "SUM";
            return "SUM";
        }

        internal static System.Collections.Generic.Dictionary<string, Type> Types(Newtonsoft.Json.Linq.JObject profil)
        {
            string id = (string)profil["id"];
            // The key includes the serialized source, so editing a profile's source gets a fresh
            // schema even though its id stays the same.
            return ColTypes.GetOrAdd(id + "|" + profil["kaynak"]?.ToString(Newtonsoft.Json.Formatting.None), _ =>
            {
                var d = new System.Collections.Generic.Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
                using (var con = new System.Data.SqlClient.SqlConnection(Conn.SqlClientCs((Newtonsoft.Json.Linq.JObject)profil["baglanti"], id)))
                {
                    con.Open();
                    // SchemaOnly returns column metadata without reading rows; the names feed a
                    // case-insensitive map, and a repeated name keeps the last type.
                    using (var cmd = new System.Data.SqlClient.SqlCommand(Sql.PreviewSql(LogoBaglam.Kaynak(profil), 1), con))
                    using (var r = cmd.ExecuteReader(System.Data.CommandBehavior.SchemaOnly))
                        for (int i = 0; i < r.FieldCount; i++) d[r.GetName(i)] = r.GetFieldType(i);
                }
                return d;
            });
        }

        /// <summary>Criterion value → typed clause. Excel date serial, text wildcards/operators are understood:
        /// "North", "No*", "Zone *", "X |Y", "25.10.2025..31.10.2025", ">=500", "<>ABC".</summary>
        internal static Newtonsoft.Json.Linq.JObject Criterion(string kolon, Type t, object v)
        {
            // The column's type sets how values are normalized: "date", "num", or "str" for
            // everything else.
            bool date = t == typeof(DateTime) || t == typeof(DateTimeOffset);
            bool num = t == typeof(int) || t == typeof(long) || t == typeof(short) || t == typeof(byte)
                       || t == typeof(decimal) || t == typeof(double) || t == typeof(float);
            // A blank value means no filter on that column.
            if (v == null) return null;
            // Numbers from cells: for a date column the serial loses its time, e.g. 45658.75 gives
            // "2025-01-01"; a numeric column uses round-trip text; a text column gets plain text,
            // so 1001 matches "1001".
            if (v is double d && !(v is string))
            {
                if (date) { var dt = DateTime.FromOADate(d); return new Newtonsoft.Json.Linq.JObject { ["kolon"] = kolon, ["tip"] = "cmp", ["op"] = "=", ["v"] = dt.Date.ToString("yyyy-MM-dd"), ["vt"] = "date" }; }
                return new Newtonsoft.Json.Linq.JObject
                {
                    ["kolon"] = kolon, ["tip"] = "cmp", ["op"] = "=",
                    ["v"] = num ? d.ToString("R", CultureInfo.InvariantCulture) : Convert.ToString(d, CultureInfo.InvariantCulture),
                    ["vt"] = num ? "num" : "str"
                };
            }
            // Booleans compare as numbers, 1 for TRUE and 0 for FALSE.
            if (v is bool b) return new Newtonsoft.Json.Linq.JObject { ["kolon"] = kolon, ["tip"] = "cmp", ["op"] = "=", ["v"] = b ? "1" : "0", ["vt"] = "num" };
            string s = Convert.ToString(v, CultureInfo.InvariantCulture).Trim();
            string vt = date ? "date" : num ? "num" : "str";
            // Pipes are checked before ranges and operators, so "X |Y" gives ["X","Y"], empty
            // entries such as in "X||Y" are dropped, and "A|B..C" keeps "B..C" as one literal
            // entry.
            if (s.Contains("|"))
                return new Newtonsoft.Json.Linq.JObject
                {
                    ["kolon"] = kolon, ["tip"] = "cmpIn", ["vt"] = vt,
                    ["degerler"] = new Newtonsoft.Json.Linq.JArray(s.Split('|').Select(x => Norm(x.Trim(), vt)).Where(x => x.Length > 0))
                };
            int dots = s.IndexOf("..", StringComparison.Ordinal);
            // A range needs text before the dots; on a date column "25.10.2025..31.10.2025" gives
            // a = "2025-10-25" and b = "2025-10-31".
            if (dots > 0)
                return new Newtonsoft.Json.Linq.JObject
                {
                    ["kolon"] = kolon, ["tip"] = "cmpRange", ["vt"] = vt,
                    ["a"] = Norm(s.Substring(0, dots).Trim(), vt), ["b"] = Norm(s.Substring(dots + 2).Trim(), vt)
                };
            // Two-character operators come first so ">=500" reads as ">=" with 500, not ">" with
            // "=500".
            foreach (string op in new[] { ">=", "<=", "<>", ">", "<", "=" })
                if (s.StartsWith(op, StringComparison.Ordinal))
                    return new Newtonsoft.Json.Linq.JObject
                    {
                        ["kolon"] = kolon, ["tip"] = "cmp", ["op"] = op,
                        ["v"] = Norm(s.Substring(op.Length).Trim(), vt), ["vt"] = vt
                    };
            // Wildcards apply only to text columns, and the raw text is passed on without Norm.
            if (vt == "str" && (s.Contains("*") || s.Contains("?")))
                return new Newtonsoft.Json.Linq.JObject { ["kolon"] = kolon, ["tip"] = "cmpLike", ["v"] = s };
            return new Newtonsoft.Json.Linq.JObject { ["kolon"] = kolon, ["tip"] = "cmp", ["op"] = "=", ["v"] = Norm(s, vt), ["vt"] = vt };
        }

        static string Norm(string s, string vt)
        {
            if (vt == "date")
            {
                DateTime dt;
                // Only these four day-first or ISO layouts parse; anything else, such as
                // "2025.10.25", raises an error naming the expected form.
                if (DateTime.TryParseExact(s, new[] { "dd.MM.yyyy", "d.M.yyyy", "yyyy-MM-dd", "dd/MM/yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                    return dt.ToString("yyyy-MM-dd");
                throw new Exception(L.T("tarih anlaşılamadı: ", "date not understood: ") + s + L.T(" (gg.aa.yyyy)", " (dd.mm.yyyy)"));
            }
            // Spaces go first; when a comma is present, dots are taken as thousands separators and
            // the comma as the decimal mark, so "1.234,5" becomes "1234.5", while "1234.5" stays
            // as is.
            if (vt == "num") { s = s.Replace(" ", ""); return s.Contains(",") ? s.Replace(".", "").Replace(",", ".") : s; }
            return s;
        }

        public static object Aggregate(object veriSeti, object olcu, string fn, System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, object>> kriter)
        {
            var profil = ResolveDataset(veriSeti);
            var types = Types(profil);
            string measure = null;
            // Only non-COUNT calls need a measure; a null fn from VCOLCU is replaced by the
            // measure's own aggregate.
            if (fn != "COUNT")
            {
                if (olcu == null) throw new Exception(L.T("ölçü gerekli", "measure is required"));
                measure = ResolveColumn(profil, Convert.ToString(olcu, CultureInfo.InvariantCulture), types);
                if (fn == null) fn = MeasureAgg(profil, measure);   // default: the measure's own aggregate
            }
            var conds = new Newtonsoft.Json.Linq.JArray();
            foreach (var kv in kriter)
            {
                // Criterion columns resolve by name or label the same way as the measure, and an
                // unknown one raises an error.
                string col = ResolveColumn(profil, kv.Key, types);
                var cl = Criterion(col, types[col], kv.Value);
                if (cl != null) conds.Add(cl);
            }
            var q = Sql.Scalar(LogoBaglam.Kaynak(profil), new Newtonsoft.Json.Linq.JObject { ["kosullar"] = conds }, fn, measure);
            // Null or DBNull becomes 0.0, so a sum over no matching rows shows 0 rather than a
            // blank cell.
            return Run(profil, q, v => v == null || v is DBNull ? 0.0 : Convert.ToDouble(v, CultureInfo.InvariantCulture));
        }

        public static object Name(object veriSeti, object kod)
        {
            var profil = ResolveDataset(veriSeti);
            // The code/name check runs before the null-code check, so a profile without them
            // errors even for a blank code.
            var c = (profil["kolonlar"] as Newtonsoft.Json.Linq.JObject);
            string kod2 = (string)c?["kod"], ad = (string)c?["ad"];
            if (string.IsNullOrEmpty(kod2) || string.IsNullOrEmpty(ad)) throw new Exception(L.T("veri setinde kod/ad kolonu tanımlı değil", "the dataset has no code/name column"));
            if (kod == null) return "";
            // Numeric codes use round-trip text so the parameter keeps the double's full
            // precision.
            string v = kod is double dd ? dd.ToString("R", CultureInfo.InvariantCulture) : Convert.ToString(kod, CultureInfo.InvariantCulture);
            var q = Sql.NameOf(LogoBaglam.Kaynak(profil), kod2, ad, v);
            return Run(profil, q, v2 => v2 == null || v2 is DBNull ? "" : Convert.ToString(v2, CultureInfo.CurrentCulture));
        }

        static object Run(Newtonsoft.Json.Linq.JObject profil, SqlResult q, Func<object, object> conv)
        {
            // The key joins profile id, SQL text and each parameter as name=value in invariant
            // culture, so identical calls in many cells share one query result.
            string key = (string)profil["id"] + "|" + q.Sql + "|" + string.Join("|", q.Pars.Select(p => p.Key + "=" + Convert.ToString(p.Value, CultureInfo.InvariantCulture)));
            return Cache.GetOrAdd(key, _ =>
            {
                using (var con = new System.Data.SqlClient.SqlConnection(Conn.SqlClientCs((Newtonsoft.Json.Linq.JObject)profil["baglanti"], (string)profil["id"])))
                {
                    con.Open();
                    // Allows up to 300 seconds per query.
                    using (var cmd = new System.Data.SqlClient.SqlCommand(q.Sql, con) { CommandTimeout = 300 })
                    {
                        // A null parameter value is sent as DBNull.Value, because AddWithValue
                        // with null leaves the parameter unsent.
                        foreach (var p in q.Pars) cmd.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
                        // ExecuteScalar returns the first column of the first row; the converted
                        // value is what gets cached.
                        return conv(cmd.ExecuteScalar());
                    }
                }
            });
        }

        /// <summary>Formula text inserted by the ribbon ("VCTOPLA(...)").</summary>
        public static string Build(string fn, string veriSeti, string olcu, System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> kriter)
        {
            // For example Build("VCTOPLA", "Sales", "Amount", [("Region","North")]) gives
            // =VCTOPLA("Sales","Amount","Region","North").
            var parts = new System.Collections.Generic.List<string> { Q(veriSeti) };
            if (fn != "VCSAY" && fn != "VCAD") parts.Add(Q(olcu));
            // VCAD takes the first criterion's value as its code; with no criteria the default
            // pair yields an empty quoted string.
            if (fn == "VCAD") parts.Add(Q(kriter.FirstOrDefault().Value));
            else foreach (var kv in kriter) { parts.Add(Q(kv.Key)); parts.Add(Q(kv.Value)); }
            return "=" + fn + "(" + string.Join(",", parts) + ")";
        }
        /// <summary>
        /// Embedded quotes are doubled for Excel, so a"b becomes "a""b".
        /// </summary>
        static string Q(string s) { return "\"" + (s ?? "").Replace("\"", "\"\"") + "\""; }
    }
}

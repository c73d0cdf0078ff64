/*
 * Builds T-SQL text that reads a configured source, either a named view or a free SELECT, under
 * JSON-described filter conditions, grouping and aggregates. Each public builder that filters
 * calls BuildWhere first and BaseSelect second, because BaseSelect only wraps a free SELECT as a
 * derived table when a WHERE will follow. The result is then wrapped again for totals, grouping,
 * top-N or lookup queries. Filter values go into SqlResult.Pars as @p0, @p1, … in the order their
 * placeholders are written. BuildModel instead writes them into the text as quoted literals.
 * Column names are bracketed by Brk before they enter the SQL.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace VeriCek
{
    /// <summary>
    /// Holds a query's text together with its parameters, kept in placeholder order.
    /// </summary>
    public class SqlResult
    {
        public string Sql;
        public List<KeyValuePair<string, object>> Pars = new List<KeyValuePair<string, object>>();
    }

    public static class Sql
    {
        public static SqlResult BuildTable(JObject kaynak, JObject filtre, JObject kolonlar, bool ozet)
        {
            SqlResult r = new SqlResult();
            // The WHERE is built before the FROM part because its emptiness decides whether
            // BaseSelect must wrap a free SELECT.
            string where = BuildWhere(filtre, false, r.Pars);
            string baseFrom = BaseSelect(kaynak, where.Length > 0);
            r.Sql = where.Length > 0 ? baseFrom + " WHERE " + where : baseFrom;
            if (ozet)
                r.Sql = Agg(r.Sql, kolonlar);
            return r;
        }

        /// Parametresiz, değerleri SQL içine gömülü tam bir T-SQL SELECT döndürür.
        public static string BuildModel(JObject kaynak, JObject filtre, JObject kolonlar, bool ozet)
        {
            // Literal mode never reads this list; it is only passed because BuildWhere's parameter
            // path shares the signature.
            List<KeyValuePair<string, object>> pars = new List<KeyValuePair<string, object>>();
            string where = BuildWhere(filtre, true, pars);
            string baseFrom = BaseSelect(kaynak, where.Length > 0);
            string sel = where.Length > 0 ? baseFrom + " WHERE " + where : baseFrom;
            if (ozet)
                sel = Agg(sel, kolonlar);
            return sel;
        }

        /// tip "view": SELECT * FROM görünüm · tip "select": kullanıcı SQL'i, gerekirse ({sql}) AS _q altsorgusu olarak.
        /// Sarmalama sadece filtre uygulanırken yapılır; aksi halde metin sondaki ';' karakterleri dışında olduğu gibi döner.
        private static string BaseSelect(JObject kaynak, bool needWrap)
        {
            // A missing "tip" means a view, and "SELECT" in any letter case selects the free-SQL
            // path.
            if (((string)kaynak["tip"] ?? "view").ToLower() == "select")
            {
                string sel = ((string)kaynak["sql"] ?? "").Trim();
                while (sel.EndsWith(";")) sel = sel.Substring(0, sel.Length - 1).Trim();
                if (needWrap)
                {
                    // SQL Server rejects ORDER BY inside a derived table without TOP, so a
                    // top-level ORDER BY is refused before wrapping.
                    if (HasTopLevelOrderBy(sel))
                        throw new Exception(L.T("Serbest SELECT sonunda ORDER BY içeremez (filtre uygulanacak).",
                            "A free SELECT cannot end with ORDER BY (filters are applied)."));
                    return "SELECT * FROM (" + sel + ") AS _q";
                }
                return sel;
            }
            // The view name is appended as given, without Brk.
            return "SELECT * FROM " + (string)kaynak["ad"];
        }

        /// Dize / parantez / köşeli parantez / yorum hariç, en üst düzeyde ORDER BY tümcesi var mı?
        internal static bool HasTopLevelOrderBy(string sql)
        {
            // Nesting level of parentheses outside strings, brackets and comments; only level 0 is
            // checked for ORDER BY.
            int depth = 0;
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c == '\'')
                {
                    // Skips a quoted string; a doubled '' is an escaped quote and the scan stays
                    // inside the string, and the loop's own i++ then steps past the closing quote.
                    for (i++; i < sql.Length; i++)
                        if (sql[i] == '\'') { if (i + 1 < sql.Length && sql[i + 1] == '\'') { i++; continue; } break; }
                    continue;
                }
                if (c == '[')
                {
                    // Skips a bracketed identifier up to ']', so "[order by]" is not matched.
                    for (; i < sql.Length && sql[i] != ']'; i++) { }
                    continue;
                }
                if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                {
                    for (; i < sql.Length && sql[i] != '\n'; i++) { }
                    continue;
                }
                if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
                {
                    int e = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    // An unclosed block comment ends the scan; otherwise i lands on the closing
                    // '/' and the loop's i++ moves past it.
                    i = e < 0 ? sql.Length : e + 1;
                    continue;
                }
                if (c == '(') { depth++; continue; }
                if (c == ')') { depth--; continue; }
                if (depth != 0) continue;
                // The previous character must not be a letter or digit, so "REORDER BY" does not
                // match; the regex then looks at up to 20 characters for ORDER, whitespace, BY and
                // a word boundary, in any case.
                if ((c == 'O' || c == 'o') && (i == 0 || !char.IsLetterOrDigit(sql[i - 1])) &&
                    System.Text.RegularExpressions.Regex.IsMatch(sql.Substring(i, Math.Min(20, sql.Length - i)), @"^ORDER\s+BY\b",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Turns the "kosullar" array into AND-joined predicates; a null filter or missing array
        /// gives "", and so do conditions without "kolon" or with an unknown "tip", which are
        /// skipped.
        /// </summary>
        private static string BuildWhere(JObject f, bool lit, List<KeyValuePair<string, object>> pars)
        {
            List<string> p = new List<string>();
            JArray kos = f?["kosullar"] as JArray;
            if (kos == null) return "";
            foreach (JToken k in kos)
            {
                string kol = (string)k["kolon"];
                string tip = ((string)k["tip"] ?? "").ToLowerInvariant();
                if (string.IsNullOrEmpty(kol)) continue;
                switch (tip)
                {
                    case "tarih":
                        // t1 is an inclusive lower bound; t2 is inclusive of its whole day because
                        // it becomes "< DATEADD(DAY,1,t2)".
                        if (HasVal(k["t1"])) { DateTime t = k["t1"].Value<DateTime>(); p.Add(DateCmp(kol, ">=", t, lit, pars, false)); }
                        if (HasVal(k["t2"])) { DateTime t2 = k["t2"].Value<DateTime>(); p.Add(DateCmp(kol, "<", t2, lit, pars, true)); }
                        break;
                    case "in":
                        JArray arr = k["degerler"] as JArray;
                        if (arr != null && arr.Count > 0)
                        {
                            List<string> parts = new List<string>();
                            foreach (JToken v in arr)
                            {
                                string s = (string)v;
                                // Literal mode doubles each ' inside an N'…' literal; parameter
                                // mode numbers the placeholder from the current count before AddP
                                // adds the value.
                                if (lit) parts.Add("N'" + s.Replace("'", "''") + "'");
                                else { parts.Add("@p" + pars.Count); AddP(pars, s); }
                            }
                            p.Add(Brk(kol) + " IN (" + string.Join(", ", parts) + ")");
                        }
                        break;
                    case "like":
                        if (HasVal(k["q"]))
                        {
                            // Brackets make [, % and _ match themselves, and the value is then
                            // wrapped in % for a contains search: "50%" becomes "%50[%]%".
                            string q = ((string)k["q"]).Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]");
                            if (lit) p.Add(Brk(kol) + " LIKE N'%" + q.Replace("'", "''") + "%'");
                            else { p.Add(Brk(kol) + " LIKE @p" + pars.Count); AddP(pars, "%" + q + "%"); }
                        }
                        break;
                    case "aralik":
                        // "aralik" compares as strings, so order follows the column's collation,
                        // not numeric value.
                        if (HasVal(k["a"])) p.Add(StrCmp(kol, ">=", (string)k["a"], lit, pars));
                        if (HasVal(k["b"])) p.Add(StrCmp(kol, "<=", (string)k["b"], lit, pars));
                        break;
                    case "sayiaralik":
                        // NumCmp yields "1=1" for an unparsable bound, so that bound silently
                        // drops out instead of failing.
                        if (HasVal(k["min"])) p.Add(NumCmp(kol, ">=", (string)k["min"], lit, pars));
                        if (HasVal(k["max"])) p.Add(NumCmp(kol, "<=", (string)k["max"], lit, pars));
                        break;
                    case "cmp":
                        string op = (string)k["op"] ?? "=";
                        // Only these six operators pass; anything else throws, so "op" is never
                        // written into the SQL unchecked.
                        if (Array.IndexOf(new[] { "=", "<>", ">", ">=", "<", "<=" }, op) < 0) throw new Exception(L.T("geçersiz işleç: ", "invalid operator: ") + op);
                        p.Add(TypedCmp(kol, op, (string)k["v"], (string)k["vt"], lit, pars));
                        break;
                    case "cmpin":
                        JArray arr2 = k["degerler"] as JArray;
                        if (arr2 != null && arr2.Count > 0)
                            p.Add("(" + string.Join(" OR ", System.Linq.Enumerable.Select(arr2, x => TypedCmp(kol, "=", (string)x, (string)k["vt"], lit, pars))) + ")");
                        break;
                    case "cmprange":
                        if (HasVal(k["a"])) p.Add(TypedCmp(kol, ">=", (string)k["a"], (string)k["vt"], lit, pars));
                        if (HasVal(k["b"]))
                        {
                            // tarihte üst sınır günü dahildir: ertesi günden küçük
                            if ((string)k["vt"] == "date") { DateTime t2 = DateTime.Parse((string)k["b"], CultureInfo.InvariantCulture); p.Add(DateCmp(kol, "<", t2, lit, pars, true)); }
                            else p.Add(TypedCmp(kol, "<=", (string)k["b"], (string)k["vt"], lit, pars));
                        }
                        break;
                    case "cmplike":
                        if (HasVal(k["v"]))
                        {
                            // Literal [, % and _ are escaped first, then the user wildcards * and
                            // ? become % and _: "a_b*" becomes "a[_]b%". No % is added around it,
                            // so the pattern must match the whole value.
                            string cl = ((string)k["v"]).Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]").Replace("*", "%").Replace("?", "_");
                            if (lit) p.Add(Brk(kol) + " LIKE N'" + cl.Replace("'", "''") + "'");
                            else { p.Add(Brk(kol) + " LIKE @p" + pars.Count); AddP(pars, cl); }
                        }
                        break;
                }
            }
            return string.Join(" AND ", p);
        }

        /// <summary>
        /// Absent, JSON null, empty and whitespace-only values all count as "no value".
        /// </summary>
        static bool HasVal(JToken t) { return t != null && t.Type != JTokenType.Null && !string.IsNullOrWhiteSpace(t.ToString()); }

        static string DateCmp(string kol, string op, DateTime d, bool lit, List<KeyValuePair<string, object>> pars, bool plusDay)
        {
            string v;
            if (lit) v = Dt(d);
            else { v = "@p" + pars.Count; AddP(pars, d.Date); }
            // plusDay moves the bound to the next day on the server, turning "< d+1" into an
            // inclusive "through day d".
            if (plusDay) return Brk(kol) + " " + op + " DATEADD(DAY,1," + v + ")";
            return Brk(kol) + " " + op + " " + v;
        }

        static string StrCmp(string kol, string op, string v, bool lit, List<KeyValuePair<string, object>> pars)
        {
            // In literal mode a null value becomes N''; in parameter mode the null itself is
            // stored as the parameter value.
            if (lit) return Brk(kol) + " " + op + " N'" + (v ?? "").Replace("'", "''") + "'";
            else { string p = "@p" + pars.Count; AddP(pars, v); return Brk(kol) + " " + op + " " + p; }
        }

        static string NumCmp(string kol, string op, string v, bool lit, List<KeyValuePair<string, object>> pars)
        {
            decimal d;
            // A comma is read as the decimal point, so "12,5" gives 12.5 under the invariant
            // culture.
            if (!decimal.TryParse(v.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out d)) return "1=1";
            if (lit) return Brk(kol) + " " + op + " " + d.ToString(CultureInfo.InvariantCulture);
            else { string p = "@p" + pars.Count; AddP(pars, d); return Brk(kol) + " " + op + " " + p; }
        }

        /// dizi olduğu gibi döner; eski {tarihKolonu,...} sözlüğü filtre dizisine dönüştürülür
        public static JArray NormalizeFiltreler(JToken f)
        {
            // An array is returned as the same instance; an object is converted from its legacy
            // keys; any other token gives an empty array.
            JArray arr = f as JArray;
            if (arr != null) return arr;
            JArray o = new JArray();
            JObject ob = f as JObject;
            if (ob != null)
            {
                if (ob["tarihKolonu"] != null)
                    o.Add(new JObject { ["tip"] = "tarihAralik", ["etiket"] = "Tarih", ["kolon"] = (string)ob["tarihKolonu"], ["vars"] = "buYil" });
                if (ob["kodFiltreKolonu"] != null)
                    o.Add(new JObject { ["tip"] = "kodCoklu", ["etiket"] = "Kod", ["kolon"] = (string)ob["kodFiltreKolonu"] });
            }
            return o;
        }

        static string TypedCmp(string kol, string op, string v, string vt, bool lit, List<KeyValuePair<string, object>> pars)
        {
            if (vt == "date")
            {
                // DateTime.Parse throws on an unparsable date, which aborts the whole build.
                DateTime dt = DateTime.Parse(v, CultureInfo.InvariantCulture);
                if (op == "=")
                    return "(" + DateCmp(kol, ">=", dt, lit, pars, false) + " AND " + DateCmp(kol, "<", dt, lit, pars, true) + ")";
                // "<> d" leaves out the whole day, as "=" takes it.
                if (op == "<>")
                    return "(" + DateCmp(kol, "<", dt, lit, pars, false) + " OR " + DateCmp(kol, ">=", dt, lit, pars, true) + ")";
                // "> d" becomes ">= d+1" and "<= d" becomes "< d+1", so both treat d as a whole
                // day; "<" and ">=" fall through unchanged.
                if (op == ">" || op == "<=")
                    return DateCmp(kol, op == ">" ? ">=" : "<", dt, lit, pars, true);
                return DateCmp(kol, op, dt, lit, pars, false);
            }
            if (vt == "num")
            {
                decimal d;
                // Unlike NumCmp, a bad number here throws; a comma is the decimal separator, as there.
                if (!decimal.TryParse(v.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out d)) throw new Exception(L.T("sayı anlaşılamadı: ", "number not understood: ") + v);
                if (lit) return Brk(kol) + " " + op + " " + d.ToString(CultureInfo.InvariantCulture);
                string p = "@p" + pars.Count; AddP(pars, d);
                return Brk(kol) + " " + op + " " + p;
            }
            // Any other or missing "vt" compares as a string.
            return StrCmp(kol, op, v, lit, pars);
        }

        public static SqlResult Scalar(JObject kaynak, JObject filtre, string fn, string kol)
        {
            SqlResult r = new SqlResult();
            string where = BuildWhere(filtre, false, r.Pars);
            string baseFrom = BaseSelect(kaynak, where.Length > 0);
            string sel = where.Length > 0 ? baseFrom + " WHERE " + where : baseFrom;
            string f = AggFn(fn);
            // AVG casts to float so an integer column is not averaged with integer division; COUNT
            // without a column counts rows.
            string expr = (f == "COUNT" && string.IsNullOrEmpty(kol)) ? "COUNT(*)" : f + "(" + (f == "AVG" ? "CAST(" + Brk(kol) + " AS float)" : Brk(kol)) + ")";
            r.Sql = "SELECT " + expr + " FROM (" + sel + ") AS _vq";
            return r;
        }

        /// kod → ad başvurusu
        public static SqlResult NameOf(JObject kaynak, string kodKol, string adKol, string kod)
        {
            SqlResult r = new SqlResult();
            // The single code value always travels as the fixed @k parameter, and only the first
            // match is returned.
            r.Pars.Add(new KeyValuePair<string, object>("@k", kod));
            r.Sql = "SELECT TOP (1) " + Brk(adKol) + " FROM (" + BaseSelect(kaynak, false) + ") AS _q WHERE " + Brk(kodKol) + " = @k";
            return r;
        }

        /// <summary>
        /// n is an int written straight into TOP; neither helper applies filters.
        /// </summary>
        public static string PreviewSql(JObject kaynak, int n) { return "SELECT TOP (" + n + ") * FROM (" + BaseSelect(kaynak, false) + ") AS _q"; }
        public static string MaxDateSql(JObject kaynak, string kol) { return "SELECT MAX(" + Brk(kol) + ") FROM (" + BaseSelect(kaynak, false) + ") AS _q"; }

        /// Kod/ad başvuru listesi. set=true ise arama metni uygulanmaz.
        public static SqlResult BuildLookup(JObject kaynak, string kol, string adKol, string q, bool set, int n)
        {
            SqlResult r = new SqlResult();
            string baseQ = BaseSelect(kaynak, false);
            // Aliases k and a give callers fixed result column names regardless of the source's
            // names.
            string inner = Brk(kol) + " AS k" + (string.IsNullOrEmpty(adKol) ? "" : ", " + Brk(adKol) + " AS a");
            string where = Brk(kol) + " IS NOT NULL";
            if (!set && !string.IsNullOrWhiteSpace(q))
            {
                // The search text gets the same [ % _ escaping as "like", then is wrapped in % for
                // a contains match.
                string qq = q.Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]");
                string c = Brk(kol) + " LIKE @q";
                // One @q parameter serves both the code test and the name test.
                if (!string.IsNullOrEmpty(adKol)) c = "(" + c + " OR " + Brk(adKol) + " LIKE @q)";
                where += " AND " + c;
                r.Pars.Add(new KeyValuePair<string, object>("@q", "%" + qq + "%"));
            }
            // DISTINCT with ORDER BY k returns unique codes sorted by code, capped at n.
            r.Sql = "SELECT DISTINCT TOP (" + n + ") " + inner + " FROM (" + baseQ + ") AS _q WHERE " + where + " ORDER BY k";
            return r;
        }

        /// özet ölçülerinin toplam satırı (filtreli tüm satırlar üzerinde; ölçü yoksa COUNT(*))
        public static SqlResult AggTotals(JObject kaynak, JObject filtre, JObject kolonlar)
        {
            SqlResult r = new SqlResult();
            string where = BuildWhere(filtre, false, r.Pars);
            string baseFrom = BaseSelect(kaynak, where.Length > 0);
            string sel = where.Length > 0 ? baseFrom + " WHERE " + where : baseFrom;
            List<string> cols = new List<string>();
            JArray meas = kolonlar?["olculer"] as JArray;
            if (meas != null && meas.Count > 0)
            {
                int i = 0;
                foreach (JToken o in meas)
                {
                    // Aliases c0, c1, … follow the order of "olculer", so callers read totals by
                    // position.
                    cols.Add(AggFn((string)o["toplama"]) + "(" + Brk((string)o["kolon"]) + ") AS c" + i);
                    i++;
                }
            }
            else cols.Add("COUNT(*) AS c0");
            r.Sql = "SELECT " + string.Join(", ", cols) + " FROM (" + sel + ") AS _vq";
            return r;
        }

        /// filtreli SELECT'in kategori (grp) × ölçü (val) kümesi: ilk N grup
        public static SqlResult GroupTop(JObject kaynak, JObject filtre, string grpKol, string measKol, string aggFn, int n, string siralama = null)
        {
            SqlResult r = new SqlResult();
            string where = BuildWhere(filtre, false, r.Pars);
            string baseFrom = BaseSelect(kaynak, where.Length > 0);
            string sel = where.Length > 0 ? baseFrom + " WHERE " + where : baseFrom;
            string expr = string.IsNullOrEmpty(measKol) ? "COUNT(*)" : AggFn(aggFn) + "(" + Brk(measKol) + ")";
            bool byGroup = string.Equals(siralama, "grup", StringComparison.OrdinalIgnoreCase);
            // Groups with a null key are left out. The default keeps the n largest values; "grup"
            // keeps the n highest group keys.
            r.Sql = "SELECT TOP (" + n + ") " + Brk(grpKol) + " AS grp, " + expr + " AS val FROM (" + sel + ") AS _vq" +
                    " WHERE " + Brk(grpKol) + " IS NOT NULL GROUP BY " + Brk(grpKol) + (byGroup ? " ORDER BY grp DESC" : " ORDER BY val DESC");
            // The outer select re-sorts the kept groups ascending: with n=3 and keys 1..10, it
            // returns 8, 9, 10.
            if (byGroup) r.Sql = "SELECT grp, val FROM (" + r.Sql + ") AS _g ORDER BY grp ASC"; // en küçükten büyüğe
            return r;
        }

        /// filtreli SELECT'in ilk N satırı
        public static SqlResult TopN(JObject kaynak, JObject filtre, int n)
        {
            SqlResult r = new SqlResult();
            string where = BuildWhere(filtre, false, r.Pars);
            string baseFrom = BaseSelect(kaynak, where.Length > 0);
            string sel = where.Length > 0 ? baseFrom + " WHERE " + where : baseFrom;
            r.Sql = "SELECT TOP (" + n + ") * FROM (" + sel + ") AS _vq";
            return r;
        }

        static string Agg(string inner, JObject kol)
        {
            List<string> g = GroupCols(kol);
            // Without grouping columns the filtered rows come back unchanged and the measures are
            // ignored.
            if (g.Count == 0) return inner;
            List<string> cols = new List<string>(System.Linq.Enumerable.Select(g, Brk));
            JArray meas = kol?["olculer"] as JArray;
            if (meas != null)
                foreach (JToken o in meas)
                    cols.Add(AggFn((string)o["toplama"]) + "(" + Brk((string)o["kolon"]) + ") AS " + Brk((string)o["kolon"]));
            return "SELECT " + string.Join(", ", cols) + " FROM (" + inner + ") AS _vq GROUP BY " + string.Join(", ", System.Linq.Enumerable.Select(g, Brk));
        }

        static List<string> GroupCols(JObject kol)
        {
            List<string> g = new List<string>();
            if (kol == null) return g;
            // Grouping order is code, then name, then each dimension in array order; empty code or
            // name entries are skipped.
            if (!string.IsNullOrEmpty((string)kol["kod"])) g.Add((string)kol["kod"]);
            if (!string.IsNullOrEmpty((string)kol["ad"])) g.Add((string)kol["ad"]);
            JArray d = kol["boyutlar"] as JArray;
            if (d != null) foreach (JToken t in d) g.Add((string)t);
            return g;
        }

        static string AggFn(string t)
        {
            // Case-insensitive; null or any unrecognised name falls back to SUM.
            switch ((t ?? "SUM").ToUpperInvariant()) { case "AVERAGE": case "AVG": case "ORT": return "AVG"; case "MIN": return "MIN"; case "MAX": return "MAX"; case "COUNT": case "ADET": return "COUNT"; default: return "SUM"; }
        }

        /// <summary>
        /// Doubles each ']' so a name cannot close the bracket early; null gives "[]".
        /// </summary>
        static string Brk(string c) { return "[" + (c ?? "").Replace("]", "]]") + "]"; }
        static string Dt(DateTime d) { return "'" + d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "'"; }
        /// <summary>
        /// The name comes from the list count, so placeholder text must be formed before this call
        /// to match.
        /// </summary>
        static void AddP(List<KeyValuePair<string, object>> p, object v) { p.Add(new KeyValuePair<string, object>("@p" + p.Count, v)); }
    }
}

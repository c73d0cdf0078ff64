// Part of the SQL Server stand-in: rewrites the T-SQL the add-in sends where SQLite lacks it:
// [bracket] names with ]] inside, N'...' literals, TOP (n) / TOP n (also after DISTINCT and inside
// derived tables) as LIMIT, DATEADD(DAY|MONTH|YEAR, n, x), LIKE with [%] [_] [[] classes, and
// sys.databases listing the data folder's databases. Everything else goes to SQLite as it is.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServer.StandIn;

/// <summary>
/// Turns T-SQL into SQL that SQLite runs, token by token, so only the listed constructs behave as
/// SQL Server does and everything else follows SQLite's rules.
/// </summary>
public static class Ceviri
{
    private enum T { Bosluk, Kelime, Metin, Ad, Isaret }
    private sealed record Parca(T Tur, string Yazi);

    /// <summary>Registers the LIKE-pattern function on a new connection.</summary>
    public static void Kur(SqliteConnection db)
        => db.CreateFunction("tsql_like", (string? p) => p is null ? null : Desen(p), isDeterministic: true);

    /// <summary>
    /// Splits a batch into statements at top-level semicolons, and before a top-level SET that
    /// starts a statement of its own (SqlClient sends "...query SET FMTONLY OFF;").
    /// </summary>
    public static List<string> Bol(string sql)
    {
        var sonuc = new List<string>();
        var sb = new StringBuilder();
        int derinlik = 0;
        foreach (var p in Parcala(sql))
        {
            if (p.Tur == T.Isaret && p.Yazi == ";") { Ekle(); continue; }
            if (p.Tur == T.Isaret) derinlik += p.Yazi == "(" ? 1 : p.Yazi == ")" ? -1 : 0;
            if (derinlik == 0 && Kelime(p, "SET") && sb.ToString().Trim() is { Length: > 0 } once
                && !once.StartsWith("UPDATE", StringComparison.OrdinalIgnoreCase)) Ekle();
            sb.Append(p.Yazi);
        }
        Ekle();
        return sonuc;
        void Ekle() { if (sb.ToString().Trim() is { Length: > 0 } s) sonuc.Add(s); sb.Clear(); }
    }

    /// <summary>A SET statement: its option and whether it is ON; null for any other statement.</summary>
    public static (string Ad, bool Acik)? Set(string ifade)
    {
        var m = Regex.Match(ifade, @"^\s*SET\s+(\w+)(?:\s+(\w+))?", RegexOptions.IgnoreCase);
        return m.Success && !ifade.TrimStart().StartsWith("SET @", StringComparison.Ordinal)
            ? (m.Groups[1].Value, m.Groups[2].Value.Equals("ON", StringComparison.OrdinalIgnoreCase)) : null;
    }

    /// <summary>A parameter value as SQLite stores it: dates as ISO text, decimals as REAL.</summary>
    public static object Deger(object? d) => d switch
    {
        null => DBNull.Value,
        DateTime t => t.TimeOfDay == TimeSpan.Zero ? t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : t.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        decimal m => (double)m,
        bool b => b ? 1L : 0L,
        Guid g => g.ToString(),
        _ => d
    };

    /// <summary>Rewrites one statement for SQLite; sys.databases is filled from the data folder.</summary>
    public static string Cevir(string ifade, string klasor, SqliteConnection db)
    {
        if (ifade.Contains("sys.databases", StringComparison.OrdinalIgnoreCase)) Veritabanlari(db, klasor);
        var parcalar = Parcala(ifade);
        return Yaz(parcalar, 0, parcalar.Count);
    }

    private static void Veritabanlari(SqliteConnection db, string klasor)
    {
        using var k = db.CreateCommand();
        k.CommandText = "SELECT count(*) FROM pragma_database_list WHERE name='sys'";
        if ((long)k.ExecuteScalar()! == 0) { k.CommandText = "ATTACH ':memory:' AS sys"; k.ExecuteNonQuery(); }
        // Unlike SQL Server, this view has only name and database_id columns and is rebuilt for
        // every statement that names sys.databases. The four system databases are fixed at ids 1
        // to 4.
        k.CommandText = "CREATE TABLE IF NOT EXISTS sys.databases(name TEXT, database_id INT); DELETE FROM sys.databases;" +
            " INSERT INTO sys.databases VALUES ('master',1),('tempdb',2),('model',3),('msdb',4)";
        k.ExecuteNonQuery();
        // User databases are numbered from 5 in file-name order, so adding a.db shifts b.db from 5
        // to 6, where SQL Server keeps an id once assigned.
        int id = 5;
        foreach (var f in Directory.EnumerateFiles(klasor, "*.db").Order(StringComparer.OrdinalIgnoreCase))
        {
            k.CommandText = "INSERT INTO sys.databases VALUES ($ad, $id)";
            k.Parameters.Clear();
            k.Parameters.AddWithValue("$ad", Path.GetFileNameWithoutExtension(f));
            k.Parameters.AddWithValue("$id", id++);
            k.ExecuteNonQuery();
        }
    }

    private static List<Parca> Parcala(string s)
    {
        var l = new List<Parca>();
        int i = 0;
        while (i < s.Length)
        {
            char c = s[i];
            int bas = i;
            if (char.IsWhiteSpace(c)) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; l.Add(new(T.Bosluk, s[bas..i])); }
            else if (c == '-' && i + 1 < s.Length && s[i + 1] == '-') { while (i < s.Length && s[i] != '\n') i++; l.Add(new(T.Bosluk, " ")); }
            else if (c == '/' && i + 1 < s.Length && s[i + 1] == '*') { int e = s.IndexOf("*/", i + 2, StringComparison.Ordinal); i = e < 0 ? s.Length : e + 2; l.Add(new(T.Bosluk, " ")); }
            else if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < s.Length && s[i + 1] == '\'' && (i == 0 || !KelimeHarfi(s[i - 1]))))
            {
                if (c != '\'') i++;
                var sb = new StringBuilder("'");
                for (i++; i < s.Length; i++)
                {
                    if (s[i] == '\'') { if (i + 1 < s.Length && s[i + 1] == '\'') { sb.Append("''"); i++; } else { i++; break; } }
                    else sb.Append(s[i]);
                }
                l.Add(new(T.Metin, sb.Append('\'').ToString()));
            }
            else if (c == '[')
            {
                var sb = new StringBuilder();
                for (i++; i < s.Length; i++)
                {
                    if (s[i] == ']') { if (i + 1 < s.Length && s[i + 1] == ']') { sb.Append(']'); i++; } else { i++; break; } }
                    else sb.Append(s[i]);
                }
                l.Add(new(T.Ad, "\"" + sb.ToString().Replace("\"", "\"\"") + "\""));
            }
            else if (c == '"') { int e = s.IndexOf('"', i + 1); i = e < 0 ? s.Length : e + 1; l.Add(new(T.Ad, s[bas..i])); }
            else if (KelimeHarfi(c)) { while (i < s.Length && KelimeHarfi(s[i])) i++; l.Add(new(T.Kelime, s[bas..i])); }
            else { i++; l.Add(new(T.Isaret, c.ToString())); }
        }
        return l;
    }

    private static bool KelimeHarfi(char c) => char.IsLetterOrDigit(c) || c is '_' or '@' or '#' or '$' or '.';

    private static bool Kelime(Parca p, string k) => p.Tur == T.Kelime && p.Yazi.Equals(k, StringComparison.OrdinalIgnoreCase);

    private static int Sonraki(List<Parca> l, int i, int son) { while (i < son && l[i].Tur == T.Bosluk) i++; return i; }

    /// <summary>The index just past the parenthesis that closes the one at i.</summary>
    private static int Kapanis(List<Parca> l, int i, int son)
    {
        for (int d = 0; i < son; i++)
        {
            if (l[i].Tur != T.Isaret) continue;
            if (l[i].Yazi == "(") d++;
            else if (l[i].Yazi == ")" && --d == 0) return i + 1;
        }
        return son;
    }

    /// <summary>Writes tokens [bas, son) rewritten; a parenthesised part is written recursively.</summary>
    private static string Yaz(List<Parca> l, int bas, int son)
    {
        var sb = new StringBuilder();
        string? sinir = null;
        for (int i = bas; i < son; i++)
        {
            var p = l[i];
            if (p.Tur == T.Isaret && p.Yazi == "(")
            {
                int k = Kapanis(l, i, son);
                sb.Append('(').Append(Yaz(l, i + 1, k - 1)).Append(')');
                i = k - 1;
                continue;
            }
            if (Kelime(p, "TOP"))
            {
                int j = Sonraki(l, i + 1, son);
                if (j < son && l[j].Yazi == "(") { int k = Kapanis(l, j, son); sinir = Yaz(l, j + 1, k - 1); i = k - 1; }
                else if (j < son) { sinir = l[j].Yazi; i = j; }
                continue;
            }
            if (Kelime(p, "DATEADD") && Sonraki(l, i + 1, son) is var a && a < son && l[a].Yazi == "(")
            {
                int k = Kapanis(l, a, son);
                var arg = Argumanlar(l, a + 1, k - 1);
                // Only day, month and year units are translated, and any other unit SQL Server
                // accepts, such as HOUR, raises error 155 here.
                string birim = Yaz(l, arg[0].Item1, arg[0].Item2).Trim().ToUpperInvariant() switch
                {
                    "DAY" or "DD" or "D" => "days", "MONTH" or "MM" or "M" => "months", "YEAR" or "YY" or "YYYY" => "years",
                    var b => throw new SunucuHatasi(155, 15, $"'{b}' is not a recognized dateadd option in this stand-in.")
                };
                string n = Yaz(l, arg[1].Item1, arg[1].Item2), x = Yaz(l, arg[2].Item1, arg[2].Item2);
                // SQLite's month arithmetic rolls over, so 2023-01-31 plus one month gives
                // 2023-03-03, where SQL Server gives 2023-02-28. The result is text, not a
                // datetime.
                sb.Append($"strftime(CASE WHEN length({x}) <= 10 THEN '%Y-%m-%d' ELSE '%Y-%m-%d %H:%M:%S' END, {x}, ({n}) || ' {birim}')");
                i = k - 1;
                continue;
            }
            if (Kelime(p, "LIKE"))
            {
                int j = Sonraki(l, i + 1, son);
                if (j < son && (l[j].Tur == T.Metin || l[j].Yazi.StartsWith('@')))
                {
                    string desen = l[j].Tur == T.Metin ? "'" + Desen(l[j].Yazi[1..^1].Replace("''", "'")).Replace("'", "''") + "'" : "tsql_like(" + l[j].Yazi + ")";
                    sb.Append("LIKE ").Append(desen).Append(" ESCAPE '\\'");
                    i = j;
                    continue;
                }
            }
            sb.Append(p.Yazi);
        }
        if (sinir is not null) sb.Append(" LIMIT ").Append(sinir);
        return sb.ToString();
    }

    private static List<(int, int)> Argumanlar(List<Parca> l, int bas, int son)
    {
        var r = new List<(int, int)>();
        int b = bas;
        for (int i = bas; i < son; i++)
        {
            if (l[i].Yazi == "(") { i = Kapanis(l, i, son) - 1; continue; }
            if (l[i].Tur == T.Isaret && l[i].Yazi == ",") { r.Add((b, i)); b = i + 1; }
        }
        r.Add((b, son));
        return r;
    }

    /// <summary>A T-SQL LIKE pattern in SQLite's form with '\' as escape: [%] [_] [[] become literals.</summary>
    public static string Desen(string p)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < p.Length; i++)
        {
            // Only one-character bracket classes are translated. Ranges like [a-c] and negations
            // like [^a] stay as written, and SQLite's LIKE then matches those brackets literally,
            // unlike SQL Server.
            if (p[i] == '[' && i + 2 < p.Length && p[i + 2] == ']')
            {
                char c = p[i + 1];
                sb.Append(c is '%' or '_' or '\\' ? "\\" + c : c.ToString());
                i += 2;
            }
            else if (p[i] == '\\') sb.Append("\\\\");
            else sb.Append(p[i]);
        }
        return sb.ToString();
    }
}

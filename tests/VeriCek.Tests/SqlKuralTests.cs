/*
 * Checks the SQL builder against the database of the shared LogoVeritabani fixture. Each test
 * builds a query with the Sql methods, runs it through Sorgu and compares the returned rows with
 * fixed expected values. Fisler also runs every filter twice, once as parameterized SQL and once
 * in the inline model form, and requires both forms to select the same rows.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace VeriCek.Tests
{
    /// <summary>SQL kurucusunun kuralları, SQL Server stand-in'inin sonuçlarıyla.</summary>
    public class SqlKuralTests : Ortam, IClassFixture<LogoVeritabani>
    {
        private readonly LogoVeritabani _db;
        private readonly JObject _kaynak;
        /// <summary>
        /// Column spec shared by the table builds: KOD as key, AD as name, and a SUM over TUTAR as
        /// the single measure.
        /// </summary>
        private static readonly JObject Kolonlar = JObject.Parse("{kod:'KOD',ad:'AD',olculer:[{kolon:'TUTAR',toplama:'SUM'}]}");

        public SqlKuralTests(LogoVeritabani db)
        {
            _db = db;
            // The source section of the fixture's profile, reused by most builder calls below.
            _kaynak = (JObject)db.Profil("x")["kaynak"];
        }

        /// <summary>
        /// Opens a fresh connection per call and copies each row into its own array with GetValues,
        /// so rows stay valid after the reader closes. pars may be null for queries without
        /// parameters.
        /// </summary>
        private List<object[]> Sorgu(string sql, IEnumerable<KeyValuePair<string, object>> pars = null)
        {
            var l = new List<object[]>();
            using (var cn = new SqlConnection(Conn.SqlClientCs(_db.Baglanti(), "_kural", LogoVeritabani.Sifre)))
            {
                cn.Open();
                using (var k = new SqlCommand(sql, cn))
                {
                    // A null value is sent as DBNull.Value, because ADO.NET treats a parameter
                    // whose Value is null as not supplied.
                    foreach (var p in pars ?? new KeyValuePair<string, object>[0]) k.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
                    using (var r = k.ExecuteReader())
                        while (r.Read()) { var s = new object[r.FieldCount]; r.GetValues(s); l.Add(s); }
                }
            }
            return l;
        }

        /// <summary>Bir koşulun parametreli ve gömülü (model) biçimi aynı faturaları seçer.</summary>
        private string[] Fisler(string kosul)
        {
            var f = new JObject { ["kosullar"] = new JArray(JObject.Parse(kosul)) };
            var param = Sql.BuildTable(_kaynak, f, Kolonlar, false);
            // Rows are keyed by the first and fifth columns, e.g. "C1/50", and sorted as strings,
            // so "C1/100" comes before "C1/50". Sorting lets the two SQL forms return their rows
            // in any order.
            var satir = Sorgu(param.Sql, param.Pars).Select(s => s[0] + "/" + s[4]).OrderBy(x => x).ToArray();
            var gomulu = Sorgu(Sql.BuildModel(_kaynak, f, Kolonlar, false)).Select(s => s[0] + "/" + s[4]).OrderBy(x => x).ToArray();
            Assert.Equal(satir, gomulu);
            return satir;
        }

        [Fact]
        public void Her_filtre_turu_parametreli_ve_gomulu()
        {
            Assert.Equal(new[] { "C1/50", "C2/200" }, Fisler("{kolon:'TARIH',tip:'tarih',t1:'2024-02-01',t2:'2024-02-10'}"));
            Assert.Equal(new[] { "C3/25.5" }, Fisler("{kolon:'AD',tip:'in',degerler:['Ayşe']}"));
            Assert.Equal(new[] { "C2/200" }, Fisler("{kolon:'AD',tip:'like',q:'el'}"));
            // A '%' in the search text must match nothing, so it is taken literally and not as a
            // wildcard.
            Assert.Empty(Fisler("{kolon:'AD',tip:'like',q:'%'}"));
            Assert.Equal(new[] { "C2/200", "C3/25.5" }, Fisler("{kolon:'KOD',tip:'aralik',a:'C2',b:'C3'}"));
            // The decimal comma is read as 60.5, so 100 and 200 pass while 50 and 25.5 do not.
            Assert.Equal(new[] { "C1/100", "C2/200" }, Fisler("{kolon:'TUTAR',tip:'sayiAralik',min:'60,5'}"));
            Assert.Equal(new[] { "C1/100", "C1/50", "C2/200" }, Fisler("{kolon:'TUTAR',tip:'cmp',op:'>',v:'30',vt:'num'}"));
            Assert.Equal(new[] { "C1/100" }, Fisler("{kolon:'TARIH',tip:'cmp',op:'=',v:'2024-01-05',vt:'date'}"));
            Assert.Equal(new[] { "C1/100", "C2/200" }, Fisler("{kolon:'TUTAR',tip:'cmp',op:'>',v:'60,5',vt:'num'}"));
            Assert.Equal(new[] { "C2/200", "C3/25.5" }, Fisler("{kolon:'KOD',tip:'cmpIn',degerler:['C2','C3'],vt:'str'}"));
            Assert.Equal(new[] { "C1/50", "C3/25.5" }, Fisler("{kolon:'TARIH',tip:'cmpRange',a:'2024-02-05',b:'2024-03-15',vt:'date'}"));
            Assert.Equal(new[] { "C3/25.5" }, Fisler("{kolon:'AD',tip:'cmpLike',v:'A?ş*'}"));
            // xUnit's Throws requires exactly System.Exception, so an unknown operator must raise
            // that type and not a subclass.
            Assert.Throws<Exception>(() => Fisler("{kolon:'KOD',tip:'cmp',op:'; DROP',v:'x'}"));
        }

        [Fact]
        public void Serbest_select_order_by_yalniz_filtresizken_gecer()
        {
            var sirali = new JObject { ["tip"] = "select", ["sql"] = "SELECT * FROM LG_001_CLCARD ORDER BY CODE DESC;" };
            // Without filters the free SELECT keeps its ORDER BY, so the first row's second column
            // holds the highest CODE.
            Assert.Equal("C3", Sorgu(Sql.BuildTable(sirali, null, null, false).Sql)[0][1]);
            var f = JObject.Parse("{kosullar:[{kolon:'CITY',tip:'in',degerler:['İzmir']}]}");
            // Adding a filter to a statement that ends in ORDER BY must be refused.
            Assert.Throws<Exception>(() => Sql.BuildTable(sirali, f, null, false));
            var icte = new JObject { ["tip"] = "select", ["sql"] = "SELECT * FROM (SELECT TOP (2) * FROM LG_001_CLCARD ORDER BY CODE) AS t" };
            // An ORDER BY inside a subquery is accepted. Of the first two codes, only C1 passes
            // the city filter.
            var q = Sql.BuildTable(icte, f, null, false);
            Assert.Equal(new[] { "C1" }, Sorgu(q.Sql, q.Pars).Select(s => (string)s[1]));
        }

        [Fact]
        public void Arama_grup_siralamasi_ve_toplama()
        {
            var ara = Sql.BuildLookup(_kaynak, "KOD", "AD", "li", false, 50);
            Assert.Equal(new[] { "C1", "C2" }, Sorgu(ara.Sql, ara.Pars).Select(s => (string)s[0]));
            var kume = Sql.BuildLookup(_kaynak, "SEHIR", null, "li", true, 1);
            // In set mode with a limit of 1, only one distinct city comes back.
            Assert.Equal("Bursa", Sorgu(kume.Sql, kume.Pars).Single()[0]);

            var enIyi = Sql.GroupTop(_kaynak, null, "KOD", "TUTAR", "SUM", 2);
            // Top two keys by summed TUTAR: C2 with 200 comes ahead of C1 with 100+50=150.
            Assert.Equal(new[] { "C2", "C1" }, Sorgu(enIyi.Sql).Select(s => (string)s[0]));
            var grupSirali = Sql.GroupTop(_kaynak, null, "KOD", null, null, 2, "grup");
            // SelectMany flattens the two returned rows into one sequence of key, value, key,
            // value.
            Assert.Equal(new object[] { "C2", 1, "C3", 1 }, Sorgu(grupSirali.Sql).SelectMany(s => s));

            var ozet = Sql.BuildTable(_kaynak, null, Kolonlar, true);
            // The expected numbers are doubles, so the aggregated column must come back as a
            // float. C1's two rows sum to 150.
            Assert.Equal(new object[] { "C1", "Ali", 150.0 }, Sorgu(ozet.Sql).OrderBy(s => s[0]).First());
            var toplam = Sql.AggTotals(_kaynak, null, JObject.Parse("{olculer:[{kolon:'TUTAR',toplama:'AVG'},{kolon:'TUTAR',toplama:'MAX'}]}"));
            // AVG = (100+50+200+25.5)/4 = 93.875, and MAX = 200.
            Assert.Equal(new object[] { 93.875, 200.0 }, Sorgu(toplam.Sql).Single());
            var say = Sql.Scalar(_kaynak, null, "COUNT", null);
            // There are four rows in total, and the count must arrive as an int.
            Assert.Equal(4, Sorgu(say.Sql).Single()[0]);
        }
    }
}

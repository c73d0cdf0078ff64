/*
 * Builds SQL Server connection strings from a JSON profile object, reading its "sunucu",
 * "veritabani", "auth" and "kullanici" keys. IsWin picks Windows or SQL login for all three
 * builders. SqlClientCs and OledbCs target a named database and fetch the stored password through
 * Cred.Read by profile id. MasterCs connects to the server alone and uses only a password passed
 * in.
 */
using System;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Data.Odbc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VeriCek
{
    /// <summary>Bağlantı kimlik bilgisi: ortak alanlar JSON'da, şifre DPAPI'da (profil başına).</summary>
    public static class Conn
    {
        private static bool IsWin(JObject b)
        {
            // A missing "auth" counts as Windows, and the value is lowercased first, so "Windows"
            // also matches. Any other value, such as "sql", selects a SQL login.
            return ((string)b["auth"] ?? "windows").ToLower() == "windows";
        }

        /// <summary>ADO.NET (SqlClient) bağlantı dizgisi.</summary>
        public static string SqlClientCs(JObject b, string profilId, string inlinePass = null)
        {
            string s = "Server=" + (string)b["sunucu"] + ";";
            string db = (string)b["veritabani"];
            // A null or empty database name adds no Database key at all.
            if (!string.IsNullOrEmpty(db)) s += "Database=" + db + ";";
            if (IsWin(b))
            {
                s += "Integrated Security=true;";
            }
            else
            {
                // The ?? operator only replaces null, so an inline "" is used as the password,
                // while a null inline value makes the stored credential be read.
                s += "User ID=" + (string)b["kullanici"] + ";Password=" + (inlinePass ?? Cred.Read(profilId)) + ";";
            }
            s += "Encrypt=true;Connect Timeout=30;";
            return s;
        }

        /// <summary>Veritabanı belirtmeden sunucuya bağlantı (test).</summary>
        public static string MasterCs(JObject b, string inlinePass = null)
        {
            string s = "Server=" + (string)b["sunucu"] + ";";
            // Cred is never consulted here; a null inlinePass yields "Password=;". The timeout is
            // 15 seconds instead of the 30 used above.
            if (IsWin(b))
                s += "Integrated Security=true;";
            else
                s += "User ID=" + (string)b["kullanici"] + ";Password=" + inlinePass + ";";
            s += "Encrypt=true;Connect Timeout=15;";
            return s;
        }

        /// <summary>OLE DB (MSOLEDBSQL) dizgisi — doğrudan Excel'e QueryTable için.</summary>
        public static string OledbCs(JObject b, string profilId)
        {
            // The leading "OLEDB;" is the prefix Excel expects on QueryTable connection strings.
            string s = "OLEDB;Provider=MSOLEDBSQL;Data Source=" + (string)b["sunucu"] + ";";
            string db = (string)b["veritabani"];
            if (!string.IsNullOrEmpty(db)) s += "Initial Catalog=" + db + ";";
            // Windows login uses SSPI here. SQL login always reads the stored password, with no
            // inline override.
            if (IsWin(b))
                s += "Integrated Security=SSPI;";
            else
                s += "User ID=" + (string)b["kullanici"] + ";Password=" + Cred.Read(profilId) + ";";
            s += "Encrypt=Yes;";
            return s;
        }
    }
}

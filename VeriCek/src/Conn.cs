/*
 * Builds connection strings from a JSON connection profile: the server, an optional database, and
 * either Windows or SQL login. For SQL login the password comes from an inline value or from the
 * profile's stored credential. The SqlClient and test strings differ in the database clause and
 * the timeout, and the OLE DB form adds the prefix Excel's QueryTable connection expects.
 */
using Excel = Microsoft.Office.Interop.Excel;
using Newtonsoft.Json.Linq;
using System;
using System.Data.OleDb;
using System.Threading;
using System.Windows.Forms;

namespace VeriCek
{
    /// <summary>Bağlantı dizgesi üretici: SqlClient ve OLEDB</summary>
    public static class Conn
    {
        static bool IsWin(JObject b) => ((string)b["auth"] ?? "windows").ToLower() == "windows";

        public static string SqlClientCs(JObject b, string profilId, string inlinePass = null)
        {
            var cs = "Server=" + (string)b["sunucu"] + ";";
            // A missing or empty database drops the clause, so {sunucu:"S"} under Windows login
            // gives "Server=S;Integrated Security=true;…".
            var d = (string)b["veritabani"]; if (!string.IsNullOrEmpty(d)) cs += "Database=" + d + ";";
            // Any auth value other than windows, compared after lowercasing, takes the SQL login
            // branch, where inlinePass wins over Cred.Read.
            if (IsWin(b)) cs += "Integrated Security=true;";
            else cs += "User ID=" + (string)b["kullanici"] + ";Password=" + (inlinePass ?? Cred.Read(profilId)) + ";";
            cs += "TrustServerCertificate=true;Encrypt=true;Connect Timeout=30;";
            return cs;
        }
        public static string MasterCs(JObject b, string inlinePass = null)
        {
            var cs = "Server=" + (string)b["sunucu"] + ";";
            // Under SQL login this test string reads only inlinePass, and a null inlinePass
            // concatenates as an empty Password.
            if (IsWin(b)) cs += "Integrated Security=true;";
            else cs += "User ID=" + (string)b["kullanici"] + ";Password=" + inlinePass + ";";
            cs += "TrustServerCertificate=true;Encrypt=true;Connect Timeout=15;";
            return cs;
        }
        public static string OledbCs(JObject b, string profilId)
        {
            var cs = "OLEDB;Provider=MSOLEDBSQL;Data Source=" + (string)b["sunucu"] + ";";
            var d = (string)b["veritabani"]; if (!string.IsNullOrEmpty(d)) cs += "Initial Catalog=" + d + ";";
            // There is no inline password here, so SQL login always reads the stored credential.
            if (IsWin(b)) cs += "Integrated Security=SSPI;";
            else cs += "User ID=" + (string)b["kullanici"] + ";Password=" + Cred.Read(profilId) + ";";
            cs += "TrustServerCertificate=Yes;Encrypt=Yes;";
            return cs;
        }
    }
}

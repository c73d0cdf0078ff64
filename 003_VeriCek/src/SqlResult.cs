using System.Collections.Generic;

namespace VeriCek
{
    /// <summary>
    /// SQL text with its parameters as ordered name/value pairs.
    /// </summary>
    public class SqlResult
    {
        public string Sql;
        public List<KeyValuePair<string, object>> Pars = new List<KeyValuePair<string, object>>();
    }
}

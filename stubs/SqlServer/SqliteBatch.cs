// Part of the SQL Server stand-in (stubs/SqlServer): one connection's databases as SQLite files
// (<data folder>/<database>.db). Runs a T-SQL batch statement by statement, translating what SQLite
// lacks in the shapes this project sends, and writes each result as TDS tokens.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServer
{
    public class SqliteBatch : IDisposable
    {
        const RegexOptions IC = RegexOptions.IgnoreCase;
        readonly SqliteConnection db;
        readonly string folder;
        readonly TdsServer server;
        readonly Dictionary<string, string> schemas = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public SqliteBatch(string folder, string database, TdsServer server)
        {
            this.folder = folder;
            this.server = server;
            schemas[database] = "main";
            db = new SqliteConnection("Data Source=" + Path.Combine(folder, database + ".db"));
            db.Open();
        }

        public void Dispose() { db.Dispose(); }

        public void Run(string batch, Tokens w)
        {
            // DECLARE @t TABLE(..) lives as a temporary table [@t] until the batch ends.
            var tables = new List<string>();
            batch = Regex.Replace(batch, @"\bDECLARE\s+(@\w+)\s+TABLE\b", m => { tables.Add(m.Groups[1].Value); return "CREATE TEMP TABLE " + m.Groups[1].Value; }, IC);
            foreach (string t in tables) batch = Regex.Replace(batch, t + @"\b", "[" + t + "]");
            List<string> statements = Split(batch);
            try
            {
                for (int i = 0; i < statements.Count; i++)
                {
                    int more = i < statements.Count - 1 ? 1 : 0;
                    // SET statements are answered with an empty DONE and never run, so session
                    // options such as NOCOUNT or DATEFORMAT have no effect here, whereas SQL
                    // Server applies them.
                    if (Regex.IsMatch(statements[i], @"^\s*SET\s", IC)) { w.Done(more, 0); continue; }
                    using (var cmd = new SqliteCommand(Translate(statements[i]), db))
                    using (var r = cmd.ExecuteReader())
                    {
                        int fields = r.FieldCount, count = fields == 0 ? 0 : Result(r, w);
                        r.Close();
                        w.Done(more | 0x10, fields == 0 ? r.RecordsAffected : count, fields == 0 ? 0 : 0xC1);
                    }
                }
                if (statements.Count == 0) w.Done(0, 0);
            }
            catch (Exception e)
            {
                // Every failure is reported as error number 50000 with SQLite's message, and the
                // statements after the failing one are not run; SQL Server gives each kind of
                // failure its own error number.
                w.Error(50000, e.Message);
                w.Done(2, 0);
            }
            finally
            {
                foreach (string t in tables) new SqliteCommand("DROP TABLE IF EXISTS temp.[" + t + "]", db).ExecuteNonQuery();
            }
        }

        // A batch's statements follow each other without ';': a new one starts at a statement keyword
        // outside parentheses and quotes, except a SELECT that continues a UNION or an INSERT.
        static List<string> Split(string batch)
        {
            var list = new List<string>();
            int start = 0, depth = 0;
            string prev = "";
            for (int i = 0; i < batch.Length; i++)
            {
                char c = batch[i];
                if (c == '\'' || c == '[') { i = batch.IndexOf(c == '[' ? ']' : '\'', i + 1); if (i < 0) break; prev = ""; continue; }
                if (c == '(') depth++;
                if (c == ')') depth--;
                if (c == ';' && depth == 0) { list.Add(batch.Substring(start, i - start)); start = i + 1; }
                if (!char.IsLetter(c) || (i > 0 && (char.IsLetterOrDigit(batch[i - 1]) || batch[i - 1] == '_' || batch[i - 1] == '@'))) continue;
                int end = i;
                while (end < batch.Length && (char.IsLetterOrDigit(batch[end]) || batch[end] == '_')) end++;
                string word = batch.Substring(i, end - i).ToUpperInvariant(), current = batch.Substring(start, i - start).Trim().ToUpperInvariant();
                bool starts = Regex.IsMatch(word, "^(INSERT|UPDATE|DELETE|DECLARE|CREATE|DROP|ALTER|TRUNCATE)$")
                    || (word == "SET" && !current.StartsWith("UPDATE"))
                    || (word == "SELECT" && !Regex.IsMatch(prev, "^(UNION|ALL|EXCEPT|INTERSECT|AS)$")
                        && !(current.StartsWith("INSERT") && !Regex.IsMatch(current, @"\b(VALUES|SELECT)\b")));
                if (starts && depth == 0 && current != "") { list.Add(batch.Substring(start, i - start)); start = i; }
                prev = word;
                i = end - 1;
            }
            list.Add(batch.Substring(start));
            return list.FindAll(s => s.Trim() != "");
        }

        string Translate(string s)
        {
            s = Regex.Replace(s, @"\bWITH\s*\(\s*NOLOCK\s*\)", "", IC);
            s = Regex.Replace(s, @"\bSERVERPROPERTY\s*\(\s*'productversion'\s*\)", "'" + server.ProductVersion.Replace("'", "''") + "'", IC);
            s = Regex.Replace(s, @"\bCOLLATE\s+\w+_CS_\w+", "COLLATE BINARY", IC);
            s = Regex.Replace(s, @"\bCOLLATE\s+\w+_CI_\w+", "COLLATE NOCASE", IC);
            // 'yyyyMMdd' bounds of a date: compared as SQLite's 'yyyy-MM-dd HH:mm:ss' text.
            s = Regex.Replace(s, @"([\w.\[\]]+)\s+BETWEEN\s+'(\d{4})(\d{2})(\d{2})'\s*AND\s*'(\d{4})(\d{2})(\d{2})'",
                "datetime($1) BETWEEN '$2-$3-$4 00:00:00' AND '$5-$6-$7 00:00:00'", IC);
            // 'text' + x concatenates.
            s = Regex.Replace(s, @"('(?:[^']|'')*')\s*\+", "$1 ||");
            s = Regex.Replace(s, @"\+\s*('(?:[^']|'')*')", "|| $1");
            // Database..Table: the other database's file is attached under its name.
            s = Regex.Replace(s, @"\[?(\w+)\]?\.\.", m => Schema(m.Groups[1].Value) + ".");
            // CONVERT(type, x) is CAST(x AS type).
            for (Match m; (m = Regex.Match(s, @"\bCONVERT\s*\(", IC)).Success;)
            {
                int depth = 0, comma = -1, end = m.Index + m.Length;
                for (; end < s.Length; end++)
                {
                    if (s[end] == '(') depth++;
                    else if (s[end] == ')' && depth-- == 0) break;
                    else if (s[end] == ',' && depth == 0 && comma < 0) comma = end;
                }
                if (comma < 0 || end >= s.Length) break;
                s = s.Substring(0, m.Index) + "CAST(" + s.Substring(comma + 1, end - comma - 1) + " AS " + s.Substring(m.Index + m.Length, comma - m.Index - m.Length) + s.Substring(end);
            }
            return s;
        }

        string Schema(string database)
        {
            string schema;
            if (!schemas.TryGetValue(database, out schema))
            {
                using (var attach = new SqliteCommand("ATTACH DATABASE @file AS [" + database + "]", db))
                {
                    attach.Parameters.AddWithValue("@file", Path.Combine(folder, database + ".db"));
                    attach.ExecuteNonQuery();
                }
                schemas[database] = schema = "[" + database + "]";
            }
            return schema;
        }

        // COLMETADATA and ROW tokens; the column's declared type, or else its values, gives its SQL Server
        // type: int, bigint, float, bit, datetime, or nvarchar(max).
        static int Result(SqliteDataReader r, Tokens w)
        {
            var rows = new List<object[]>();
            while (r.Read()) { var row = new object[r.FieldCount]; r.GetValues(row); rows.Add(row); }
            var kinds = new char[r.FieldCount];
            w.Bytes(0x81).Short(r.FieldCount);
            for (int c = 0; c < kinds.Length; c++)
            {
                string decl = (r.GetDataTypeName(c) ?? "").ToUpperInvariant();
                // A column declared DECIMAL, NUMERIC or MONEY is sent as float, and one declared
                // DATE or TIME is sent as datetime, where SQL Server sends decimal, money, date or
                // time values in their own types.
                char k = decl.Contains("BIGINT") ? 'b' : decl.Contains("INT") ? 'i' : decl.Contains("BIT") ? 'x'
                    : decl.Contains("DATE") || decl.Contains("TIME") ? 'd'
                    : Regex.IsMatch(decl, "REAL|FLOA|DOUB|DEC|NUM|MONEY") ? 'f' : decl != "" ? 's' : '?';
                if (k == '?')
                {
                    var values = rows.ConvertAll(row => row[c]).FindAll(v => !(v is DBNull));
                    k = values.Count == 0 ? 's'
                        : values.TrueForAll(v => v is long || v is int) ? (values.TrueForAll(v => Convert.ToInt64(v) == Convert.ToInt32(v)) ? 'i' : 'b')
                        : values.TrueForAll(v => v is long || v is int || v is double) ? 'f' : 's';
                }
                kinds[c] = k;
                w.Int(0).Short(1);
                // Every text column is described as nvarchar(max) with one fixed collation,
                // whatever length or type it was declared with, where SQL Server reports the
                // declared type and length.
                if (k == 'b' || k == 'i') w.Bytes(0x26, (byte)(k == 'b' ? 8 : 4));
                else if (k == 'f') w.Bytes(0x6D, 8);
                else if (k == 'x') w.Bytes(0x68, 1);
                else if (k == 'd') w.Bytes(0x6F, 8);
                else w.Bytes(0xE7, 0xFF, 0xFF).Bytes(Tokens.Collation);
                w.BVarChar(r.GetName(c) ?? "");
            }
            foreach (object[] row in rows)
            {
                w.Bytes(0xD1);
                for (int c = 0; c < kinds.Length; c++)
                {
                    object v = row[c];
                    if (v is DBNull) { if (kinds[c] == 's') w.Long(-1); else w.Bytes(0); }
                    else if (kinds[c] == 'b') w.Bytes(8).Long(Convert.ToInt64(v));
                    else if (kinds[c] == 'i') w.Bytes(4).Int(Convert.ToInt32(v));
                    else if (kinds[c] == 'f') w.Bytes(8).Bytes(BitConverter.GetBytes(Convert.ToDouble(v)));
                    else if (kinds[c] == 'x') w.Bytes(1, (byte)(Convert.ToBoolean(v) ? 1 : 0));
                    else if (kinds[c] == 'd')
                    {
                        DateTime t = Convert.ToDateTime(v, CultureInfo.InvariantCulture);
                        w.Bytes(8).Int((t.Date - new DateTime(1900, 1, 1)).Days).Int((long)(t.TimeOfDay.TotalMilliseconds * 0.3));
                    }
                    else
                    {
                        byte[] text = Encoding.Unicode.GetBytes(v is DateTime ? ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss") : Convert.ToString(v, CultureInfo.InvariantCulture));
                        w.Long(text.Length);
                        if (text.Length > 0) w.Int(text.Length).Bytes(text);
                        w.Int(0);
                    }
                }
            }
            return rows.Count;
        }
    }
}

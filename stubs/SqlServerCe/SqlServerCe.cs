// Stand-in for SQL Server Compact 4.0 (System.Data.SqlServerCe, not served for this project):
// the members this project calls, handing on to SQLite through Mono.Data.Sqlite. SQL Server's
// convert(type, value) is provided as a SQLite function: the type name is passed to it as text
// (SqlCeCommand rewrites "convert(datetime," to "convert('datetime',"), and a datetime value is
// stored in the form Mono.Data.Sqlite reads back as a DateTime; other values pass unchanged.
using System;
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public class SqlCeEngine : IDisposable
    {
        private readonly string connectionString;

        public SqlCeEngine(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public void CreateDatabase()
        {
            SqliteConnection.CreateFile(new SqliteConnectionStringBuilder(connectionString).DataSource);
        }

        public void Dispose() { }
    }

    public class SqlCeConnection : IDisposable
    {
        internal readonly SqliteConnection Inner;

        static SqlCeConnection()
        {
            SqliteFunction.RegisterFunction(typeof(ConvertFunction));
        }

        public SqlCeConnection(string connectionString)
        {
            // No enlisting in an ambient transaction: Mono's WCF leaves one on the thread that
            // opened a ServiceHost, and a connection enlisted there never commits.
            Inner = new SqliteConnection(new SqliteConnectionStringBuilder(connectionString) { Enlist = false }.ConnectionString);
        }

        public ConnectionState State => Inner.State;

        public void Open() => Inner.Open();

        public void Close() => Inner.Close();

        public void Dispose() => Inner.Dispose();

        [SqliteFunction(Name = "convert", Arguments = 2, FuncType = FunctionType.Scalar)]
        private class ConvertFunction : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                if (string.Equals(args[0] as string, "datetime", StringComparison.OrdinalIgnoreCase) && args[1] is string text)
                    return DateTime.Parse(text, CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture);
                return args[1];
            }
        }
    }

    public class SqlCeCommand : IDisposable
    {
        internal readonly SqliteCommand Inner;

        public SqlCeCommand(string commandText, SqlCeConnection connection)
        {
            Inner = new SqliteCommand(Translate(commandText), connection.Inner);
        }

        private static readonly Regex ConvertType = new Regex(@"\bconvert\s*\(\s*([A-Za-z]\w*)\s*,", RegexOptions.IgnoreCase);

        /// <summary>
        /// Quotes the type name of convert(type, value) outside string literals, so SQLite passes
        /// it to the convert function instead of reading it as a column.
        /// </summary>
        private static string Translate(string sql)
        {
            var result = new StringBuilder();
            var parts = sql.Split('\'');
            for (int i = 0; i < parts.Length; i++)
            {
                if (i > 0) result.Append('\'');
                // Even pieces lie outside literals; a doubled quote inside a literal gives an
                // empty odd/even pair and keeps the count right.
                result.Append(i % 2 == 0 ? ConvertType.Replace(parts[i], "convert('$1',") : parts[i]);
            }
            return result.ToString();
        }

        public int ExecuteNonQuery()
        {
            try
            {
                return Inner.ExecuteNonQuery();
            }
            catch (SqliteException e)
            {
                throw new SqlCeException(e);
            }
        }

        public SqlCeDataReader ExecuteReader() => new SqlCeDataReader(Inner.ExecuteReader());

        public void Dispose() => Inner.Dispose();
    }

    public class SqlCeDataReader : IDisposable
    {
        private readonly SqliteDataReader inner;

        internal SqlCeDataReader(SqliteDataReader inner)
        {
            this.inner = inner;
        }

        public bool Read() => inner.Read();

        public object GetValue(int i) => inner.GetValue(i);

        public void Dispose() => inner.Dispose();
    }

    public class SqlCeDataAdapter
    {
        private readonly SqlCeCommand command;

        public SqlCeDataAdapter(SqlCeCommand command)
        {
            this.command = command;
        }

        public int Fill(DataTable table) => new SqliteDataAdapter(command.Inner).Fill(table);
    }

    public class SqlCeException : Exception
    {
        /// <summary>SQL Server Compact's number for a duplicate key.</summary>
        private const int DuplicateKey = 25016;

        /// <summary>SQL Server Compact's number for a null in a column that allows none.</summary>
        private const int NullNotAllowed = 25005;

        public int NativeError { get; }

        internal SqlCeException(SqliteException inner) : base(inner.Message, inner)
        {
            NativeError = inner.ErrorCode != SQLiteErrorCode.Constraint ? (int)inner.ErrorCode
                : inner.Message.Contains("NOT NULL") ? NullNotAllowed : DuplicateKey;
        }
    }
}

// Stand-in for SQL Server Compact 4.0 (System.Data.SqlServerCe, not served for this project):
// the members this project calls, handing on to SQLite through Mono.Data.Sqlite. SQL Server's
// convert(type, value) is provided as a SQLite function that returns the value.
using System;
using System.Data;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public class SqlCeEngine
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
            Inner = new SqliteConnection(connectionString);
        }

        public ConnectionState State => Inner.State;

        public void Open() => Inner.Open();

        public void Close() => Inner.Close();

        public void Dispose() => Inner.Dispose();

        [SqliteFunction(Name = "convert", Arguments = 2, FuncType = FunctionType.Scalar)]
        private class ConvertFunction : SqliteFunction
        {
            public override object Invoke(object[] args) => args[1];
        }
    }

    public class SqlCeCommand : IDisposable
    {
        internal readonly SqliteCommand Inner;

        public SqlCeCommand(string commandText, SqlCeConnection connection)
        {
            Inner = new SqliteCommand(commandText, connection.Inner);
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

        public int NativeError { get; }

        internal SqlCeException(SqliteException inner) : base(inner.Message, inner)
        {
            NativeError = inner.ErrorCode == SQLiteErrorCode.Constraint ? DuplicateKey : (int)inner.ErrorCode;
        }
    }
}

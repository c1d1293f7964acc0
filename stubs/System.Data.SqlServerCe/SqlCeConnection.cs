// Stand-in for SQL Server Compact: the work is done by SQLite through Mono.Data.Sqlite.
using System;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public class SqlCeConnection : IDisposable
    {
        SqliteConnection connection;

        public SqlCeConnection(string connectionString)
        {
            bool readOnly;
            SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder();
            builder.DataSource = SqlCeEngine.ParseConnectionString(connectionString, out readOnly);
            builder.ReadOnly = readOnly;
            connection = new SqliteConnection(builder.ConnectionString);
        }

        public void Open()
        {
            connection.Open();
            // Other connections and processes share the file: wait for their locks.
            using (SqliteCommand cmd = connection.CreateCommand())
            {
                cmd.CommandText = "PRAGMA busy_timeout = 30000";
                cmd.ExecuteNonQuery();
            }
        }

        public SqlCeCommand CreateCommand()
        {
            return new SqlCeCommand(connection);
        }

        public void Dispose()
        {
            connection.Dispose();
        }
    }
}

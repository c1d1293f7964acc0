// Stand-in for SQL Server Compact: the work is done by SQLite through Mono.Data.Sqlite.
using System;
using System.Data.SqlTypes;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public class SqlCeDataReader : IDisposable
    {
        SqliteCommand command;
        SqliteDataReader reader;

        internal SqlCeDataReader(SqliteCommand command, SqliteDataReader reader)
        {
            this.command = command;
            this.reader = reader;
        }

        public bool Read()
        {
            return reader.Read();
        }

        public string GetString(int ordinal)
        {
            return reader.GetString(ordinal);
        }

        public int GetInt32(int ordinal)
        {
            return reader.GetInt32(ordinal);
        }

        public bool IsDBNull(int ordinal)
        {
            return reader.IsDBNull(ordinal);
        }

        public int GetOrdinal(string name)
        {
            int ordinal = reader.GetOrdinal(name);
            if (ordinal < 0)
            {
                throw new IndexOutOfRangeException(name);
            }
            return ordinal;
        }

        public SqlBinary GetSqlBinary(int ordinal)
        {
            if (reader.IsDBNull(ordinal))
            {
                return SqlBinary.Null;
            }
            return new SqlBinary((byte[])reader.GetValue(ordinal));
        }

        public void Close()
        {
            if (command != null)
            {
                reader.Close();
                command.Dispose();
                command = null;
            }
        }

        public void Dispose()
        {
            Close();
        }
    }
}

// Stand-in for SQL Server Compact: the work is done by SQLite through Mono.Data.Sqlite.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public enum ResultSetOptions
    {
        Updatable
    }

    public class SqlCeParameter
    {
        internal string name;

        internal SqlCeParameter(string name, object value)
        {
            this.name = name;
            Value = value;
        }

        public object Value { get; set; }
    }

    public class SqlCeParameterCollection
    {
        internal List<SqlCeParameter> items = new List<SqlCeParameter>();

        public SqlCeParameter AddWithValue(string parameterName, object value)
        {
            SqlCeParameter p = new SqlCeParameter(parameterName, value);
            items.Add(p);
            return p;
        }

        // The type is left to SQLite, which stores the value with its own type.
        public SqlCeParameter Add(string parameterName, SqlDbType type)
        {
            return AddWithValue(parameterName, null);
        }
    }

    public class SqlCeCommand : IDisposable
    {
        SqliteConnection connection;
        List<SqlCeDataReader> readers = new List<SqlCeDataReader>();

        internal SqlCeCommand(SqliteConnection connection)
        {
            this.connection = connection;
            Parameters = new SqlCeParameterCollection();
        }

        public string CommandText { get; set; }

        public SqlCeParameterCollection Parameters { get; private set; }

        // Every execution gets its own SqliteCommand, so an earlier reader may stay open.
        // SQLite matches parameter names without regard to case and ignores unused ones.
        SqliteCommand NewSqliteCommand(string text)
        {
            SqliteCommand cmd = connection.CreateCommand();
            cmd.CommandText = text;
            foreach (SqlCeParameter p in Parameters.items)
            {
                cmd.Parameters.AddWithValue(p.name, p.Value);
            }
            return cmd;
        }

        public int ExecuteNonQuery()
        {
            using (SqliteCommand cmd = NewSqliteCommand(CommandText))
            {
                return cmd.ExecuteNonQuery();
            }
        }

        public SqlCeDataReader ExecuteReader()
        {
            SqliteCommand cmd = NewSqliteCommand(CommandText);
            SqlCeDataReader reader = new SqlCeDataReader(cmd, cmd.ExecuteReader());
            readers.Add(reader);
            return reader;
        }

        // The SQL is "SELECT <columns> FROM <table> ...": the rowid is selected too,
        // so that Update can write the row back to the table.
        public SqlCeResultSet ExecuteResultSet(ResultSetOptions options)
        {
            string table = Regex.Match(CommandText, @"\bfrom\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
            string text = Regex.Replace(CommandText, @"^\s*select\s", "SELECT rowid, ", RegexOptions.IgnoreCase);
            using (SqliteCommand cmd = NewSqliteCommand(text))
            {
                return new SqlCeResultSet(connection, table, cmd);
            }
        }

        // Closes the readers left open, so that the file is not kept locked.
        public void Dispose()
        {
            foreach (SqlCeDataReader reader in readers)
            {
                reader.Close();
            }
            readers.Clear();
        }
    }
}

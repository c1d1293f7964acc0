// Stand-in for SQL Server Compact: the work is done by SQLite through Mono.Data.Sqlite.
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    // Takes the column names and the rowids of the selected rows when it is made;
    // Update writes the changed columns of the current row back to the table by rowid.
    public class SqlCeResultSet : IDisposable
    {
        SqliteConnection connection;
        string table;
        List<string> columns = new List<string>();
        List<long> rowids = new List<long>();
        int current = -1;
        Dictionary<int, object> changes = new Dictionary<int, object>();

        // The command selects the rowid first, then the columns of the caller's SQL.
        internal SqlCeResultSet(SqliteConnection connection, string table, SqliteCommand command)
        {
            this.connection = connection;
            this.table = table;
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                for (int i = 1; i < reader.FieldCount; i++)
                {
                    columns.Add(reader.GetName(i));
                }
                while (reader.Read())
                {
                    rowids.Add(reader.GetInt64(0));
                }
            }
        }

        public int GetOrdinal(string name)
        {
            for (int i = 0; i < columns.Count; i++)
            {
                if (string.Equals(columns[i], name, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            throw new IndexOutOfRangeException(name);
        }

        public bool Read()
        {
            changes.Clear();
            if (current < rowids.Count)
            {
                current++;
            }
            return current < rowids.Count;
        }

        public void SetSqlInt32(int ordinal, SqlInt32 value)
        {
            changes[ordinal] = value.IsNull ? (object)DBNull.Value : value.Value;
        }

        public void SetSqlBinary(int ordinal, SqlBinary value)
        {
            changes[ordinal] = value.IsNull ? (object)DBNull.Value : value.Value;
        }

        public void Update()
        {
            if (changes.Count == 0)
            {
                return;
            }
            using (SqliteCommand cmd = connection.CreateCommand())
            {
                List<string> sets = new List<string>();
                foreach (KeyValuePair<int, object> change in changes)
                {
                    sets.Add("\"" + columns[change.Key] + "\" = @v" + change.Key);
                    cmd.Parameters.AddWithValue("@v" + change.Key, change.Value);
                }
                cmd.CommandText = "UPDATE \"" + table + "\" SET " + string.Join(", ", sets) + " WHERE rowid = @rowid";
                cmd.Parameters.AddWithValue("@rowid", rowids[current]);
                cmd.ExecuteNonQuery();
            }
            changes.Clear();
        }

        /// <summary>
        /// Dispose does nothing in this stub, unlike SQL Server Compact, whose Dispose releases the
        /// result set's resources. Here the constructor has already closed its reader, and the
        /// connection it was given is left open.
        /// </summary>
        public void Dispose()
        {
        }
    }
}

// Stand-in for SQL Server Compact: the work is done by SQLite through Mono.Data.Sqlite.
using System;
using System.IO;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public class SqlCeEngine : IDisposable
    {
        string connectionString;

        public SqlCeEngine(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public void CreateDatabase()
        {
            bool readOnly;
            string path = ParseConnectionString(connectionString, out readOnly);
            // An existing file gives an IOException in this stub, where SQL Server Compact throws
            // a SqlCeException.
            if (File.Exists(path))
            {
                throw new IOException("The database file already exists: " + path);
            }
            SqliteConnection.CreateFile(path);
        }

        public void Dispose()
        {
        }

        // Reads 'Data Source' (the file name, backslashes kept as they are) and
        // 'SSCE:Mode=Read Only'; every other key (Encrypt, Password, ...) is ignored.
        internal static string ParseConnectionString(string connectionString, out bool readOnly)
        {
            string path = null;
            readOnly = false;
            foreach (string part in connectionString.Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq < 0)
                {
                    continue;
                }
                string key = part.Substring(0, eq).Trim();
                string value = part.Substring(eq + 1).Trim().Trim('\'', '"');
                if (string.Equals(key, "Data Source", StringComparison.OrdinalIgnoreCase))
                {
                    path = value;
                }
                else if (string.Equals(key, "SSCE:Mode", StringComparison.OrdinalIgnoreCase))
                {
                    readOnly = string.Equals(value, "Read Only", StringComparison.OrdinalIgnoreCase);
                }
            }
            if (path == null)
            {
                throw new ArgumentException("The connection string has no Data Source.");
            }
            return path;
        }
    }
}

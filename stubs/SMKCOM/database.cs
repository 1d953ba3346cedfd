// Stand-in for SMKCOM.database from the maker's common library, which is not served.
// Queries the plug-in's local SQLite file, Data/socrates.db under the working folder, through
// Mono.Data.Sqlite. A missing file is created from the schema Data/socrates.sql. Every call
// opens its own connection (write-ahead log, busy timeout), so the caller's thread and a
// background thread can use it at once.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using Mono.Data.Sqlite;

namespace SMKCOM
{
    public class database
    {
        private static readonly object sync = new object();
        private static readonly LOG log = new LOG();

        /// <summary>Readers handed out on this thread, closed by closeDatabase.</summary>
        [ThreadStatic]
        private static List<SqliteDataReader> openReaders;

        public void connectDatabase()
        {
            open().Close();
        }

        public void closeDatabase()
        {
            if (openReaders == null) return;
            foreach (SqliteDataReader reader in openReaders) reader.Close();
            openReaders.Clear();
        }

        public static SqliteDataReader executeSelect(string sql)
        {
            SqliteConnection conn = open();
            SqliteDataReader reader = new SqliteCommand(sql, conn).ExecuteReader(CommandBehavior.CloseConnection);
            if (openReaders == null) openReaders = new List<SqliteDataReader>();
            openReaders.Add(reader);
            return reader;
        }

        /// <summary>Runs every statement of sql in one transaction; false when any fails.</summary>
        public static bool execQuery(string sql)
        {
            try
            {
                using (SqliteConnection conn = open())
                using (SqliteTransaction transaction = conn.BeginTransaction())
                using (SqliteCommand command = new SqliteCommand(sql, conn, transaction))
                {
                    command.ExecuteNonQuery();
                    transaction.Commit();
                }
                return true;
            }
            catch (SqliteException e)
            {
                log.Error("SMKCOM.database", "Error en la consulta: " + e.Message + " [" + sql + "]");
                return false;
            }
        }

        /// <summary>The first column of the first row; "" for no row or SQL NULL.</summary>
        public static string executeScalar(string sql)
        {
            using (SqliteConnection conn = open())
            using (SqliteCommand command = new SqliteCommand(sql, conn))
            {
                object value = command.ExecuteScalar();
                return value == null || value is DBNull ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>The count that a "select count(...)" query returns.</summary>
        public static int numRows(string sql)
        {
            string count = executeScalar(sql);
            return count == "" ? 0 : Convert.ToInt32(count, CultureInfo.InvariantCulture);
        }

        private static SqliteConnection open()
        {
            string folder = Path.Combine(Directory.GetCurrentDirectory(), "Data");
            string file = Path.Combine(folder, "socrates.db");
            lock (sync)
            {
                if (!File.Exists(file))
                {
                    using (SqliteConnection conn = new SqliteConnection(connectionString(file)))
                    using (SqliteCommand schema = new SqliteCommand(File.ReadAllText(Path.Combine(folder, "socrates.sql")), conn))
                    {
                        conn.Open();
                        schema.ExecuteNonQuery();
                    }
                }
            }
            SqliteConnection connection = new SqliteConnection(connectionString(file));
            connection.Open();
            using (SqliteCommand timeout = new SqliteCommand("PRAGMA busy_timeout=10000;", connection))
            {
                timeout.ExecuteNonQuery();
            }
            return connection;
        }

        private static string connectionString(string file)
        {
            return "Data Source=" + file + ";Journal Mode=WAL";
        }
    }
}

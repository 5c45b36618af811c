/*
 * Wraps one shared SQLite connection to Guardo.db in the program's base directory.
 * PrepareConnections opens it and has to run first: before that, or after Dispose, Query and
 * Execute return an empty list without touching the database. Every use of the shared connection
 * is serialized by locking on the path string.
 */
namespace GuardoBO.Service
{
    using Microsoft.Data.Sqlite;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Linq;
    using System.Net;

    public static class DbHelper
    {
        private static readonly string _Path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Guardo.db");
        private static SqliteConnection _Connection;

        public static bool IsDatabaseExist() => File.Exists(_Path);

        public static bool CheckDbConnection(out Exception err)
        {
            err = null;
            try
            {
                // Opens and immediately disposes a separate connection only to learn whether the
                // file can be opened.
                Open().Dispose();
            }
            catch (Exception ex)
            {
                err = ex;
            }
            return err == null;
        }

        private static SqliteConnection Open()
        {
            // Mode=ReadWrite makes a missing file fail to open instead of being created, and with
            // pooling off disposing the connection releases the file.
            var connection = new SqliteConnection("Data Source=" + _Path + ";Mode=ReadWrite;Pooling=False");
            connection.Open();
            return connection;
        }

        public static void PrepareConnections() => _Connection = Open();

        /// <summary>
        /// Execute goes through the same reader path and drops the rows, so statements with
        /// RETURNING work here as well.
        /// </summary>
        public static void Execute(string sql, params object[] values) => Query(sql, values);

        public static List<object[]> Query(string sql, params object[] values)
        {
            var rows = new List<object[]>();
            lock (_Path)
                if (_Connection?.State == ConnectionState.Open)
                    using (var command = new SqliteCommand(sql, _Connection))
                    {
                        // Values bind by position as @p0, @p1 and so on, so the SQL text has to
                        // use those names.
                        for (var i = 0; i < values.Length; i++)
                            command.Parameters.AddWithValue("@p" + i, values[i]);
                        using (var reader = command.ExecuteReader())
                            while (reader.Read())
                                rows.Add(Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue).ToArray());
                    }
            return rows;
        }

        public static void SyncWithServer() => LogManager.Try(() =>
        {
            // Uploads the current blocks one per line, address and source separated by a tab;
            // failures are only logged.
            using (var client = new WebClient())
                client.UploadString(SettingsHelper.Config.ServerUrl + "/sync", string.Join("\n", Query("SELECT Ip, Source FROM Blocks").Select(r => r[0] + "\t" + r[1])));
        });

        public static void Dispose()
        {
            lock (_Path)
                _Connection?.Dispose();
        }
    }
}

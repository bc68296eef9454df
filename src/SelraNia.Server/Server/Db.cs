/*
 * Wraps Npgsql. Each call opens a new connection from ConnectionString, binds its arguments as
 * @p0, @p1 and so on in order, runs the SQL and disposes everything. ConnectionString must be set,
 * by ServerSetup.Setup, before the first call.
 */
using System;
using System.Data;
using Npgsql;

namespace SelraNia.Server.Data
{
    /// <summary>Plain access to the SelraNia database (PostgreSQL); parameters are named @p0, @p1, ...</summary>
    internal static class Db
    {
        internal static string ConnectionString { get; set; }

        private static NpgsqlCommand Command(NpgsqlConnection connection, string sql, object[] args)
        {
            NpgsqlCommand command = new NpgsqlCommand(sql, connection);
            for (int i = 0; i < args.Length; i++)
            {
                // A C# null is turned into DBNull.Value so that it is sent as SQL NULL.
                command.Parameters.AddWithValue("p" + i, args[i] ?? DBNull.Value);
            }
            return command;
        }

        private static NpgsqlConnection Open()
        {
            NpgsqlConnection connection = new NpgsqlConnection(ConnectionString);
            connection.Open();
            return connection;
        }

        public static int Execute(string sql, params object[] args)
        {
            using (NpgsqlConnection connection = Open())
            using (NpgsqlCommand command = Command(connection, sql, args))
            {
                // Returns the number of rows the statement affected.
                return command.ExecuteNonQuery();
            }
        }

        public static object Scalar(string sql, params object[] args)
        {
            using (NpgsqlConnection connection = Open())
            using (NpgsqlCommand command = Command(connection, sql, args))
            {
                // Gives the first column of the first row, null when there are no rows, and DBNull
                // when that value is SQL NULL.
                return command.ExecuteScalar();
            }
        }

        public static DataTable Query(string sql, params object[] args)
        {
            using (NpgsqlConnection connection = Open())
            using (NpgsqlCommand command = Command(connection, sql, args))
            using (NpgsqlDataReader reader = command.ExecuteReader())
            {
                DataTable table = new DataTable();
                // Load reads every row into memory, so the table stays usable after the reader and
                // the connection are disposed.
                table.Load(reader);
                return table;
            }
        }
    }
}

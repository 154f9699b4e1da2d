/*
 * Builds a connection string for the configured provider and hands the new connection to
 * OpenAsync. On failure, OpenAsync disposes the connection before rethrowing. MySQL connections
 * come from MySqlConnectionStringBuilder; every other provider goes through SqlClient. For LocalDb
 * only, a SqlException on open can trigger creation of the instance through the SqlLocalDB tool,
 * followed by exactly one more open. On success the caller owns the returned open connection and
 * must dispose it.
 */
using System;
using System.Data.Common;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Threading.Tasks;
using ArbeitszeiterfassungMA.Models;
using MySql.Data.MySqlClient;

namespace ArbeitszeiterfassungMA.Services
{
    /// <summary>
    /// Opens connections for the configured provider. useMasterDatabase connects without the
    /// application database (MySQL) or to master (SQL Server), so the database can be created.
    /// </summary>
    public sealed class DatabaseConnectionFactory
    {
        /// <summary>
        /// The same name goes into DataSource and into the SqlLocalDB create command, so the
        /// instance created is the one the retry connects to.
        /// </summary>
        private const string LocalDbInstanz = "MSSQLLocalDB";

        public async Task<DbConnection> CreateOpenConnectionAsync(DatabaseSettings settings, bool useMasterDatabase = false, bool allowServerCreation = true)
        {
            if (settings.Provider == DatabaseProvider.MySql)
            {
                // AllowUserVariables is needed by the bootstrap scripts, which use @sql user
                // variables.
                MySqlConnectionStringBuilder mySqlBuilder = new MySqlConnectionStringBuilder
                {
                    Server = settings.Server,
                    Port = (uint)settings.Port,
                    UserID = settings.UserName,
                    Password = settings.Password,
                    AllowUserVariables = true
                };
                // Without a Database entry, the connection reaches the server only, which works
                // before the application database exists.
                if (!useMasterDatabase)
                {
                    mySqlBuilder.Database = settings.DatabaseName;
                }

                return await OpenAsync(new MySqlConnection(mySqlBuilder.ConnectionString)).ConfigureAwait(false);
            }

            // Example: with LocalDb and Server "(localdb)\Dev", that name is kept; with Server "."
            // or null, the data source becomes (localdb)\MSSQLLocalDB.
            bool istLocalDb = settings.Provider == DatabaseProvider.LocalDb;
            SqlConnectionStringBuilder sqlBuilder = new SqlConnectionStringBuilder
            {
                // LocalDb uses the default instance unless Server already names a LocalDB
                // instance.
                DataSource = istLocalDb && (settings.Server ?? string.Empty).IndexOf("(localdb)", StringComparison.OrdinalIgnoreCase) < 0
                    ? @"(localdb)\" + LocalDbInstanz
                    : settings.Server,
                InitialCatalog = useMasterDatabase ? "master" : settings.DatabaseName,
                IntegratedSecurity = settings.IntegratedSecurity,
                TrustServerCertificate = settings.TrustServerCertificate
            };
            // With integrated security, UserName and Password are not put into the connection
            // string.
            if (!settings.IntegratedSecurity)
            {
                sqlBuilder.UserID = settings.UserName;
                sqlBuilder.Password = settings.Password;
            }

            // Other SqlExceptions, and any SqlException when allowServerCreation is false, pass to
            // the caller unchanged.
            try
            {
                return await OpenAsync(new SqlConnection(sqlBuilder.ConnectionString)).ConfigureAwait(false);
            }
            catch (SqlException) when (istLocalDb && allowServerCreation)
            {
                // A LocalDB instance that does not exist yet is created and started, then the
                // open is tried once more.
                await ErstelleLocalDbInstanzAsync().ConfigureAwait(false);
                // This second attempt has no catch, so if the instance still cannot be opened, its
                // exception reaches the caller.
                return await OpenAsync(new SqlConnection(sqlBuilder.ConnectionString)).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Disposes a connection that failed to open, so it is not left behind. The bare throw
        /// keeps the original exception and stack.
        /// </summary>
        private static async Task<DbConnection> OpenAsync(DbConnection connection)
        {
            try
            {
                await connection.OpenAsync().ConfigureAwait(false);
                return connection;
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }

        /// <summary>
        /// "-s" starts the instance after creating it. The exit code is not read, so a failed
        /// create shows up only when the retried open fails.
        /// </summary>
        private static async Task ErstelleLocalDbInstanzAsync()
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("SqlLocalDB", "create " + LocalDbInstanz + " -s")
            {
                CreateNoWindow = true,
                UseShellExecute = false
            };

            using (Process process = Process.Start(startInfo)!)
            {
                await process.WaitForExitAsync().ConfigureAwait(false);
            }
        }
    }
}

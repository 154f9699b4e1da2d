/*
 * Builds one database and one set of connected services that every test class in the "Datenbank"
 * collection shares, and gives the tests helpers for raw SQL, new employees, settings columns,
 * password hashes and weekdays. Parallel test runs are turned off for the whole assembly, because
 * the tests share this database, the process environment variables and the INI folder. Before any
 * test code runs, the module initializer points the config home to a new temp folder. The fixture
 * then saves the settings there, wires the store, connection factory, bootstrap and time entry
 * service, and runs the bootstrap. Dispose drops the database again.
 */
using System;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using ArbeitszeiterfassungMA.Models;
using ArbeitszeiterfassungMA.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ArbeitszeiterfassungMA.Tests
{
    internal static class TestUmgebung
    {
        /// <summary>
        /// All INI files of the program land in one temp folder for the whole test run.
        /// </summary>
        [ModuleInitializer]
        internal static void Initialisieren()
        {
            // The GUID gives each run its own folder, so INI files from earlier runs are never
            // read back.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "azma-tests-" + Guid.NewGuid().ToString("N")));
        }
    }

    /// <summary>
    /// Ties the collection name used in [Collection("Datenbank")] to one DatenbankFixture, which
    /// xUnit creates once and hands to every class in the collection.
    /// </summary>
    [CollectionDefinition("Datenbank")]
    public sealed class DatenbankCollection : ICollectionFixture<DatenbankFixture>
    {
    }

    /// <summary>
    /// A fresh MariaDB database for the run, joined as App joins the services. The connection
    /// data comes from tests/run-tests.sh.
    /// </summary>
    public sealed class DatenbankFixture : IDisposable
    {
        public DatenbankFixture()
        {
            // The database name is "azma_" plus the first 12 hex digits of a GUID, so every run
            // creates and later drops a database of its own. Each connection value falls back to a
            // local default when its variable is unset.
            Settings = new DatabaseSettings
            {
                Provider = DatabaseProvider.MySql,
                Server = Environment.GetEnvironmentVariable("AZMA_TEST_DB_HOST") ?? "127.0.0.1",
                Port = int.Parse(Environment.GetEnvironmentVariable("AZMA_TEST_DB_PORT") ?? "3306", CultureInfo.InvariantCulture),
                UserName = Environment.GetEnvironmentVariable("AZMA_TEST_DB_USER") ?? "root",
                Password = Environment.GetEnvironmentVariable("AZMA_TEST_DB_PASSWORD") ?? string.Empty,
                DatabaseName = "azma_" + Guid.NewGuid().ToString("N").Substring(0, 12)
            };
            SettingsStore = new IniDatabaseSettingsStore();
            // The bootstrap and the service are given the store, not the settings, so the settings
            // must be written before they run. The calls block because a constructor cannot await.
            SettingsStore.SaveAsync(Settings).GetAwaiter().GetResult();
            ConnectionFactory = new DatabaseConnectionFactory();
            Bootstrap = new DatabaseBootstrapService(SettingsStore, ConnectionFactory);
            Service = new TimeEntryService(SettingsStore, ConnectionFactory, Bootstrap);
            // Throwing here fails every test in the collection with the bootstrap's own message.
            OperationResult bereit = Bootstrap.EnsureDatabaseReadyAsync().GetAwaiter().GetResult();
            if (!bereit.Success)
            {
                throw new InvalidOperationException(bereit.Message);
            }
        }

        public DatabaseSettings Settings { get; }
        public IniDatabaseSettingsStore SettingsStore { get; }
        public DatabaseConnectionFactory ConnectionFactory { get; }
        public DatabaseBootstrapService Bootstrap { get; }
        public TimeEntryService Service { get; }

        /// <summary>
        /// The id is read back by name, so names must be unique within a run.
        /// </summary>
        public async Task<int> NeuerMitarbeiterAsync(string name, string passwort = "geheim", bool aktiv = true, decimal tagesStunden = 6m, bool primaerHomeoffice = false)
        {
            await AusfuehrenAsync(
                "INSERT INTO Mitarbeiter (Name, PasswortHash, Aktiv, TagesStunden, PrimaerHomeoffice) VALUES (@p0, @p1, @p2, @p3, @p4);",
                name, Hash(passwort), aktiv, tagesStunden, primaerHomeoffice);
            return Convert.ToInt32(await WertAsync("SELECT Id FROM Mitarbeiter WHERE Name = @p0;", name), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Sets a column of the settings row, adding it first when the boss program's schema has
        /// it and ours does not.
        /// </summary>
        public async Task SetzeEinstellungAsync(string spalte, int wert)
        {
            // A column name cannot be passed as a parameter, so it goes into the SQL text in
            // backticks. ADD COLUMN IF NOT EXISTS lets a test set the same setting again without
            // an error.
            await AusfuehrenAsync("ALTER TABLE Einstellungen ADD COLUMN IF NOT EXISTS `" + spalte + "` INT NULL;");
            // Only row Id 1 is updated; the bootstrap is expected to create it, as DatenbankTests
            // checks.
            await AusfuehrenAsync("UPDATE Einstellungen SET `" + spalte + "` = @p0 WHERE Id = 1;", wert);
        }

        public async Task AusfuehrenAsync(string sql, params object[] werte)
        {
            // Each helper call opens and closes its own connection.
            using (DbConnection connection = await ConnectionFactory.CreateOpenConnectionAsync(Settings))
            using (DbCommand command = Befehl(connection, sql, werte))
            {
                await command.ExecuteNonQueryAsync();
            }
        }

        public async Task<object> WertAsync(string sql, params object[] werte)
        {
            using (DbConnection connection = await ConnectionFactory.CreateOpenConnectionAsync(Settings))
            using (DbCommand command = Befehl(connection, sql, werte))
            {
                // ExecuteScalarAsync returns the first column of the first row, or null when there
                // is no row. A MySQL COUNT comes back as a long, which is why DatenbankTests
                // compares with 1L.
                return await command.ExecuteScalarAsync();
            }
        }

        /// <summary>
        /// The result has the form "PBKDF2$10000$salt$hash": a 16-byte random salt, 10000 rounds of
        /// PBKDF2 with SHA-256, a 32-byte key, with salt and key in Base64. The same password
        /// therefore hashes differently on each call.
        /// </summary>
        public static string Hash(string passwort)
        {
            byte[] salt = RandomNumberGenerator.GetBytes(16);
            byte[] hash = Rfc2898DeriveBytes.Pbkdf2(passwort, salt, 10000, HashAlgorithmName.SHA256, 32);
            return "PBKDF2$10000$" + Convert.ToBase64String(salt) + "$" + Convert.ToBase64String(hash);
        }

        /// <summary>
        /// The first Monday to Friday on or after the date.
        /// </summary>
        public static DateTime Werktag(DateTime ab)
        {
            // The time of day is dropped. A Saturday takes two steps to reach Monday; Monday to
            // Friday come back unchanged.
            DateTime datum = ab.Date;
            while (datum.DayOfWeek == DayOfWeek.Saturday || datum.DayOfWeek == DayOfWeek.Sunday)
            {
                datum = datum.AddDays(1);
            }

            return datum;
        }

        public void Dispose()
        {
            // Any failure during cleanup is swallowed, so Dispose never throws; in that case the
            // test database stays on the server.
            try
            {
                // The run's settings are written back to the INI store first, in case a test left
                // other values in it.
                SettingsStore.SaveAsync(Settings).GetAwaiter().GetResult();
                using (DbConnection connection = ConnectionFactory.CreateOpenConnectionAsync(Settings, useMasterDatabase: true).GetAwaiter().GetResult())
                using (DbCommand command = Befehl(connection, "DROP DATABASE IF EXISTS `" + Settings.DatabaseName + "`;"))
                {
                    command.ExecuteNonQuery();
                }
            }
            catch
            {
            }
        }

        private static DbCommand Befehl(DbConnection connection, string sql, params object[] werte)
        {
            DbCommand command = connection.CreateCommand();
            command.CommandText = sql;
            for (int i = 0; i < werte.Length; i++)
            {
                DbParameter parameter = command.CreateParameter();
                parameter.ParameterName = "@p" + i.ToString(CultureInfo.InvariantCulture);
                parameter.Value = werte[i] ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }

            return command;
        }
    }
}

/*
 * Start inserts one row for the running program and reads its new Id back, stores that Id under
 * _syncRoot and only then creates the timer. Each tick sends an UPDATE for that Id, and Dispose
 * sends a DELETE. _sitzungId and _timer are the state shared by the UI thread and the timer
 * thread. Dispose takes both fields out under the lock, so calling it twice, or without a
 * successful Start, sends no second DELETE. All SQL goes through Ausfuehren, which opens a fresh
 * connection for each statement and blocks until the open completes.
 */
using System;
using System.Data.Common;
using System.Globalization;
using System.Reflection;
using System.Threading;
using ArbeitszeiterfassungMA.Models;
using ArbeitszeiterfassungMA.Services;

namespace Arbeitszeiterfassung.Sitzungspruefung
{
    /// <summary>
    /// Erstellen only passes both arguments to the constructor; it opens no connection, and Start
    /// must still be called to register the session.
    /// </summary>
    public static class ProgrammSitzungsFactory
    {
        public static ProgrammSitzungsService Erstellen(DatabaseSettings settings, DatabaseConnectionFactory connectionFactory)
        {
            return new ProgrammSitzungsService(settings, connectionFactory);
        }
    }

    /// <summary>
    /// Registers the running program in ProgrammSitzungen and keeps LetzteAktivitaetAm fresh every
    /// 60 seconds until Dispose removes the row. Every call is synchronous on its own connection,
    /// so Start can run on the UI thread.
    /// </summary>
    public sealed class ProgrammSitzungsService : IDisposable
    {
        /// <summary>
        /// Used as both the first delay and the period, so the first refresh comes 60 seconds after
        /// Start, not at Start.
        /// </summary>
        private static readonly TimeSpan Intervall = TimeSpan.FromSeconds(60);
        private readonly DatabaseSettings _settings;
        private readonly DatabaseConnectionFactory _connectionFactory;
        /// <summary>
        /// Guards _timer and _sitzungId, so Start and Dispose see the two fields change together.
        /// </summary>
        private readonly object _syncRoot = new object();
        private Timer _timer;
        /// <summary>
        /// Null means no row is registered; both Dispose and the timer callback then do nothing.
        /// </summary>
        private int? _sitzungId;

        public ProgrammSitzungsService(DatabaseSettings settings, DatabaseConnectionFactory connectionFactory)
        {
            _settings = settings;
            _connectionFactory = connectionFactory;
        }

        /// <summary>
        /// A failure here throws, so the caller can dispose the service.
        /// </summary>
        public void Start(int? mitarbeiterId, string benutzername)
        {
            // Each variant inserts the row and returns the new Id as a single scalar, so that
            // ExecuteScalar in Ausfuehren yields it. MySQL uses a second SELECT LAST_INSERT_ID(),
            // SQL Server uses OUTPUT INSERTED.Id. @jetzt fills both timestamps, so a new row
            // starts with equal GestartetAm and LetzteAktivitaetAm.
            string sql = _settings.Provider == DatabaseProvider.MySql
                ? "INSERT INTO `ProgrammSitzungen` (`MitarbeiterId`, `Benutzername`, `Rechnername`, `Programmversion`, `GestartetAm`, `LetzteAktivitaetAm`)\nVALUES (@mitarbeiterId, @benutzername, @rechnername, @programmversion, @jetzt, @jetzt);\nSELECT LAST_INSERT_ID();"
                : "INSERT INTO dbo.ProgrammSitzungen (MitarbeiterId, Benutzername, Rechnername, Programmversion, GestartetAm, LetzteAktivitaetAm)\nOUTPUT INSERTED.Id\nVALUES (@mitarbeiterId, @benutzername, @rechnername, @programmversion, @jetzt, @jetzt);";
            object id = Ausfuehren(sql, command =>
            {
                TimeEntryService.AddParameter(command, "@mitarbeiterId", mitarbeiterId);
                TimeEntryService.AddParameter(command, "@benutzername", benutzername ?? string.Empty);
                TimeEntryService.AddParameter(command, "@rechnername", Environment.MachineName);
                // Falls back to an empty string when the entry assembly or its version is
                // unavailable.
                TimeEntryService.AddParameter(command, "@programmversion", Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? string.Empty);
                TimeEntryService.AddParameter(command, "@jetzt", DateTime.Now);
            });

            lock (_syncRoot)
            {
                // Convert.ToInt32 accepts whatever numeric type the provider returns for the Id.
                // If the insert throws, neither field is set, so a following Dispose returns at
                // once.
                _sitzungId = Convert.ToInt32(id, CultureInfo.InvariantCulture);
                _timer = new Timer(_ => AktualisiereAktivitaet(), null, Intervall, Intervall);
            }
        }

        public void Dispose()
        {
            Timer timer;
            int? sitzungId;
            // Taking and clearing both fields under the lock makes a second Dispose find null and
            // skip the DELETE.
            lock (_syncRoot)
            {
                timer = _timer;
                sitzungId = _sitzungId;
                _timer = null;
                _sitzungId = null;
            }

            // Disposing the timer first stops further ticks. A tick already running may still
            // finish, and its UPDATE then matches no row once the DELETE has run.
            timer?.Dispose();
            if (!sitzungId.HasValue)
            {
                return;
            }

            try
            {
                Ausfuehren(
                    _settings.Provider == DatabaseProvider.MySql ? "DELETE FROM `ProgrammSitzungen` WHERE `Id` = @id;" : "DELETE FROM dbo.ProgrammSitzungen WHERE Id = @id;",
                    command => TimeEntryService.AddParameter(command, "@id", sitzungId.Value));
            }
            catch
            {
                // Dispose runs while the program ends and must not throw.
            }
        }

        private void AktualisiereAktivitaet()
        {
            // The field is copied once, so the check and the parameter use the same value even if
            // Dispose clears the field in between.
            int? sitzungId = _sitzungId;
            if (!sitzungId.HasValue)
            {
                return;
            }

            try
            {
                Ausfuehren(
                    _settings.Provider == DatabaseProvider.MySql
                        ? "UPDATE `ProgrammSitzungen` SET `LetzteAktivitaetAm` = @jetzt WHERE `Id` = @id;"
                        : "UPDATE dbo.ProgrammSitzungen SET LetzteAktivitaetAm = @jetzt WHERE Id = @id;",
                    command =>
                    {
                        TimeEntryService.AddParameter(command, "@jetzt", DateTime.Now);
                        TimeEntryService.AddParameter(command, "@id", sitzungId.Value);
                    });
            }
            catch
            {
                // A failed refresh is tried again at the next tick.
            }
        }

        private object Ausfuehren(string sql, Action<DbCommand> setzeParameter)
        {
            // allowServerCreation is false, so a missing LocalDB instance is not created from
            // here; the exception reaches the caller or the catch blocks. For UPDATE and DELETE,
            // ExecuteScalar returns null, and the result is ignored.
            using (DbConnection connection = _connectionFactory.CreateOpenConnectionAsync(_settings, allowServerCreation: false).GetAwaiter().GetResult())
            using (DbCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                setzeParameter(command);
                return command.ExecuteScalar();
            }
        }
    }
}

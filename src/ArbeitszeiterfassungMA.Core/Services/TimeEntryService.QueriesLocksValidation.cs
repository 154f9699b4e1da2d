/*
 * Reads an employee's time entries from MySQL or SQL Server, takes and releases named per-employee
 * database locks, and checks a proposed work entry before it is saved. Every query picks its SQL
 * text by provider, builds its command through CreateCommand and AddParameter, and turns rows into
 * records through ReadEntry, so each SELECT list must keep the column order ReadEntry expects.
 * Validation runs in two steps: BuildEntryForValidationAsync assembles the candidate record, then
 * ValidateEntryBeforeSaveAsync runs its checks in a fixed order and stops at the first group that
 * yields an error. On SQL Server the save lock belongs to the caller's transaction, while every
 * MySQL lock and the login lock must be released explicitly.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using ArbeitszeiterfassungMA.Models;

namespace ArbeitszeiterfassungMA.Services
{
    public sealed partial class TimeEntryService
    {
        /// <summary>
        /// Returns only 'Arbeit' and 'Gleitzeit' entries for one employee and one day. They are
        /// ordered by start time, or by end time where the start is null, with Id as the
        /// tie-breaker. An empty list comes back when nothing matches.
        /// </summary>
        private static async Task<IReadOnlyList<ZeiteintragRecord>> GetEntriesForDateInternalAsync(
    DbConnection connection,
    DbTransaction transaction,
    DatabaseProvider provider,
    int mitarbeiterId,
    DateTime datum)
        {
            // The two SQL variants differ only in the dbo schema prefix and the N'' Unicode
            // literals. Both must keep the ten columns in the order ReadEntry reads them by index.
            const string mySqlSql =
    @"SELECT z.Id, z.MitarbeiterId, z.Datum, z.Beginn, z.Ende, z.PauseMinuten, z.Typ, z.Arbeitsort, z.ProjektId, p.Name AS ProjektName
FROM Zeiteintraege z
LEFT JOIN Projekte p ON p.Id = z.ProjektId
WHERE z.MitarbeiterId = @mitarbeiterId
  AND z.Datum = @datum
  AND z.Typ IN ('Arbeit', 'Gleitzeit')
ORDER BY COALESCE(z.Beginn, z.Ende) ASC, z.Id ASC;";

            const string sqlServerSql =
    @"SELECT z.Id, z.MitarbeiterId, z.Datum, z.Beginn, z.Ende, z.PauseMinuten, z.Typ, z.Arbeitsort, z.ProjektId, p.Name AS ProjektName
FROM Zeiteintraege z
LEFT JOIN dbo.Projekte p ON p.Id = z.ProjektId
WHERE z.MitarbeiterId = @mitarbeiterId
  AND z.Datum = @datum
  AND z.Typ IN (N'Arbeit', N'Gleitzeit')
ORDER BY COALESCE(z.Beginn, z.Ende) ASC, z.Id ASC;";

            using (var command = CreateCommand(connection, transaction))
            {
                // Every provider other than MySql gets the SQL Server text.
                command.CommandText = provider == DatabaseProvider.MySql ? mySqlSql : sqlServerSql;
                command.CommandType = System.Data.CommandType.Text;

                AddParameter(command, "@mitarbeiterId", mitarbeiterId);
                // Only the date part is bound, so a time of day on the argument does not affect
                // the Datum comparison.
                AddParameter(command, "@datum", datum.Date);

                using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    var items = new List<ZeiteintragRecord>();

                    while (await reader.ReadAsync().ConfigureAwait(false))
                    {
                        items.Add(ReadEntry(reader));
                    }

                    return items;
                }
            }
        }

        /// <summary>
        /// Returns entries of every type from fromDate to toDate, both dates included; a null bound
        /// leaves that side open. With excludeIds the records carry Id 0 instead of their database
        /// id.
        /// </summary>
        private static async Task<IReadOnlyList<ZeiteintragRecord>> GetEntriesInRangeInternal(
            DbConnection connection,
            DbTransaction transaction,
            DatabaseProvider provider,
            int mitarbeiterId,
            DateTime? fromDate,
            DateTime? toDate,
            bool excludeIds)
        {
            // Only one of two constant table names is spliced into the SQL. All caller values
            // still go in as parameters.
            string projekteTable = provider == DatabaseProvider.MySql ? "Projekte" : "dbo.Projekte";
            // Each date filter line is added only when its bound has a value. For example,
            // fromDate set and toDate null yields "z.Datum >= @fromDate" and no upper limit.
            // Results are sorted by day first, then by start (or end) and Id.
            string sql = "SELECT z.Id, z.MitarbeiterId, z.Datum, z.Beginn, z.Ende, z.PauseMinuten, z.Typ, z.Arbeitsort, z.ProjektId, p.Name AS ProjektName\n"
                + "FROM Zeiteintraege z\n"
                + "LEFT JOIN " + projekteTable + " p ON p.Id = z.ProjektId\n"
                + "WHERE z.MitarbeiterId = @mitarbeiterId\n"
                + (fromDate.HasValue ? "  AND z.Datum >= @fromDate\n" : string.Empty)
                + (toDate.HasValue ? "  AND z.Datum <= @toDate\n" : string.Empty)
                + "ORDER BY z.Datum ASC, COALESCE(z.Beginn, z.Ende) ASC, z.Id ASC;";

            using (var command = CreateCommand(connection, transaction))
            {
                command.CommandText = sql;
                command.CommandType = System.Data.CommandType.Text;
                AddParameter(command, "@mitarbeiterId", mitarbeiterId);
                // Parameters are added under the same HasValue conditions as the SQL lines above.
                // If one side is changed without the other, the SQL uses a parameter that was
                // never declared, or the reverse.
                if (fromDate.HasValue)
                {
                    AddParameter(command, "@fromDate", fromDate.Value.Date);
                }

                if (toDate.HasValue)
                {
                    AddParameter(command, "@toDate", toDate.Value.Date);
                }

                using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    var items = new List<ZeiteintragRecord>();
                    while (await reader.ReadAsync().ConfigureAwait(false))
                    {
                        var entry = ReadEntry(reader);
                        if (excludeIds)
                        {
                            // Ids are cleared after the row is read, so callers get records with
                            // Id 0 instead of database keys.
                            entry.Id = 0;
                        }

                        items.Add(entry);
                    }

                    return items;
                }
            }
        }

        /// <summary>
        /// Passes null for both bounds, so no date filter is applied and every entry of the
        /// employee comes back, sorted by date.
        /// </summary>
        private static Task<IReadOnlyList<ZeiteintragRecord>> GetAllEntriesInternal(
            DbConnection connection,
            DbTransaction transaction,
            DatabaseProvider provider,
            int mitarbeiterId,
            bool excludeIds)
        {
            return GetEntriesInRangeInternal(connection, transaction, provider, mitarbeiterId, null, null, excludeIds);
        }

        /// <summary>
        /// Finds the newest work or flexitime entry that has a start but no end. Ordering is latest
        /// date, then latest start, then highest Id. Returns null when no such entry exists.
        /// </summary>
        private static async Task<ZeiteintragRecord> GetLatestOpenEntryInternalAsync(
            DbConnection connection,
            DbTransaction transaction,
            DatabaseProvider provider,
            int mitarbeiterId)
        {
            const string mySqlSql =
    @"SELECT z.Id, z.MitarbeiterId, z.Datum, z.Beginn, z.Ende, z.PauseMinuten, z.Typ, z.Arbeitsort, z.ProjektId, p.Name AS ProjektName
FROM Zeiteintraege z
LEFT JOIN Projekte p ON p.Id = z.ProjektId
WHERE z.MitarbeiterId = @mitarbeiterId
  AND z.Typ IN ('Arbeit', 'Gleitzeit')
  AND z.Beginn IS NOT NULL
  AND z.Ende IS NULL
ORDER BY z.Datum DESC, z.Beginn DESC, z.Id DESC
LIMIT 1;";

            // SQL Server limits the result with TOP 1 where MySQL uses LIMIT 1. Both return the
            // same single row.
            const string sqlServerSql =
                @"SELECT TOP 1 z.Id, z.MitarbeiterId, z.Datum, z.Beginn, z.Ende, z.PauseMinuten, z.Typ, z.Arbeitsort, z.ProjektId, p.Name AS ProjektName
FROM Zeiteintraege z
LEFT JOIN dbo.Projekte p ON p.Id = z.ProjektId
WHERE z.MitarbeiterId = @mitarbeiterId
  AND z.Typ IN (N'Arbeit', N'Gleitzeit')
  AND z.Beginn IS NOT NULL
  AND z.Ende IS NULL
ORDER BY z.Datum DESC, z.Beginn DESC, z.Id DESC;";

            using (var command = CreateCommand(connection, transaction))
            {
                command.CommandText = provider == DatabaseProvider.MySql ? mySqlSql : sqlServerSql;
                command.CommandType = System.Data.CommandType.Text;
                AddParameter(command, "@mitarbeiterId", mitarbeiterId);

                using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    if (!await reader.ReadAsync().ConfigureAwait(false))
                    {
                        return null;
                    }

                    return ReadEntry(reader);
                }
            }
        }

        /// <summary>
        /// Looks up one entry by Id with no employee filter, so any ownership check is up to the
        /// caller. Returns null when the Id does not exist.
        /// </summary>
        private static async Task<ZeiteintragRecord> GetEntryByIdInternalAsync(
            DbConnection connection,
            DbTransaction transaction,
            DatabaseProvider provider,
            int entryId)
        {
            const string mySqlSql =
    @"SELECT z.Id, z.MitarbeiterId, z.Datum, z.Beginn, z.Ende, z.PauseMinuten, z.Typ, z.Arbeitsort, z.ProjektId, p.Name AS ProjektName
FROM Zeiteintraege z
LEFT JOIN Projekte p ON p.Id = z.ProjektId
WHERE z.Id = @id
LIMIT 1;";

            const string sqlServerSql =
                @"SELECT TOP 1 z.Id, z.MitarbeiterId, z.Datum, z.Beginn, z.Ende, z.PauseMinuten, z.Typ, z.Arbeitsort, z.ProjektId, p.Name AS ProjektName
FROM Zeiteintraege z
LEFT JOIN dbo.Projekte p ON p.Id = z.ProjektId
WHERE z.Id = @id;";

            using (var command = CreateCommand(connection, transaction))
            {
                command.CommandText = provider == DatabaseProvider.MySql ? mySqlSql : sqlServerSql;
                command.CommandType = System.Data.CommandType.Text;
                AddParameter(command, "@id", entryId);

                using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    if (!await reader.ReadAsync().ConfigureAwait(false))
                    {
                        return null;
                    }

                    return ReadEntry(reader);
                }
            }
        }
        /// <summary>
        /// Tries once to take a lock on the connection itself, with timeout 0, so it never waits.
        /// MySQL GET_LOCK returns 1 on success, 0 on timeout and NULL on error, so only 1 counts as
        /// acquired. sp_getapplock returns 0 or 1 when granted and a negative code otherwise, hence
        /// the &gt;= 0 test. The lock is session-owned and no transaction is attached, so it stays
        /// held until released or the connection ends.
        /// </summary>
        private static async Task<bool> AcquireLoginSessionLockAsync(DbConnection connection, DatabaseProvider provider, string lockName)
        {
            using (var command = CreateCommand(connection))
            {
                command.CommandType = System.Data.CommandType.Text;
                if (provider == DatabaseProvider.MySql)
                {
                    command.CommandText = "SELECT GET_LOCK(@lockName, @timeoutSeconds);";
                    AddParameter(command, "@lockName", lockName);
                    AddParameter(command, "@timeoutSeconds", 0);
                    var mysqlResult = await command.ExecuteScalarAsync().ConfigureAwait(false);
                    return mysqlResult != null
                        && mysqlResult != DBNull.Value
                        && Convert.ToInt32(mysqlResult, CultureInfo.InvariantCulture) == 1;
                }

                command.CommandText =
                    @"DECLARE @result int;
EXEC @result = sp_getapplock
    @Resource = @lockName,
    @LockMode = 'Exclusive',
    @LockOwner = 'Session',
    @LockTimeout = @timeoutMs;
SELECT @result;";
                AddParameter(command, "@lockName", lockName);
                AddParameter(command, "@timeoutMs", 0);
                var sqlServerResult = await command.ExecuteScalarAsync().ConfigureAwait(false);
                return sqlServerResult != null
                    && sqlServerResult != DBNull.Value
                    && Convert.ToInt32(sqlServerResult, CultureInfo.InvariantCulture) >= 0;
            }
        }

        /// <summary>
        /// Checks whether the login lock is free by acquiring it and immediately releasing it.
        /// Returns false without releasing anything when the acquire fails.
        /// </summary>
        private static async Task<bool> TesteLoginSessionLockFreiAsync(
            DbConnection connection,
            DatabaseProvider provider,
            string lockName)
        {
            var locked = await AcquireLoginSessionLockAsync(connection, provider, lockName).ConfigureAwait(false);
            if (!locked)
            {
                return false;
            }

            await ReleaseLoginSessionLockAsync(connection, provider, lockName).ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// Releases the login lock taken by AcquireLoginSessionLockAsync on the same connection.
        /// The scalar result is not inspected.
        /// </summary>
        internal static async Task ReleaseLoginSessionLockAsync(DbConnection connection, DatabaseProvider provider, string lockName)
        {
            using (var command = CreateCommand(connection))
            {
                command.CommandType = System.Data.CommandType.Text;
                if (provider == DatabaseProvider.MySql)
                {
                    command.CommandText = "SELECT RELEASE_LOCK(@lockName);";
                    AddParameter(command, "@lockName", lockName);
                }
                else
                {
                    command.CommandText =
                        @"DECLARE @result int;
EXEC @result = sp_releaseapplock
    @Resource = @lockName,
    @LockOwner = 'Session';
SELECT @result;";
                    AddParameter(command, "@lockName", lockName);
                }

                await command.ExecuteScalarAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Builds the name from the employee Id in invariant culture, for example Id 42 gives a
        /// name ending in ":42". The "Login" segment keeps it distinct from the save-lock name, so
        /// the two locks never contend with each other.
        /// </summary>
        private static string BuildLoginSessionLockName(int mitarbeiterId)
        {
            return "EZALC:Login:Mitarbeiter:" + mitarbeiterId.ToString(CultureInfo.InvariantCulture);
        }


        /// <summary>
        /// Takes the per-employee save lock and waits up to 10 seconds for it (MySQL takes seconds,
        /// SQL Server takes 10000 milliseconds). Success is judged like the login lock: 1 on MySQL,
        /// any non-negative code on SQL Server.
        /// </summary>
        private static async Task<bool> AcquireUserSaveLockAsync(
            DbConnection connection,
            DbTransaction transaction,
            DatabaseProvider provider,
            int mitarbeiterId)
        {
            if (provider == DatabaseProvider.MySql)
            {
                using (var command = CreateCommand(connection, transaction))
                {
                    command.CommandType = System.Data.CommandType.Text;
                    command.CommandText = "SELECT GET_LOCK(@lockName, @timeoutSeconds);";
                    AddParameter(command, "@lockName", BuildUserLockName(mitarbeiterId));
                    AddParameter(command, "@timeoutSeconds", 10);

                    var result = await command.ExecuteScalarAsync().ConfigureAwait(false);
                    return result != null
                        && result != DBNull.Value
                        && Convert.ToInt32(result, CultureInfo.InvariantCulture) == 1;
                }
            }

            using (var command = CreateCommand(connection, transaction))
            {
                command.CommandType = System.Data.CommandType.Text;
                // The owner here is 'Transaction', so SQL Server frees the lock by itself at
                // commit or rollback. That only works if a transaction was passed to
                // CreateCommand.
                command.CommandText =
                    @"DECLARE @result int;
EXEC @result = sp_getapplock
    @Resource = @lockName,
    @LockMode = 'Exclusive',
    @LockOwner = 'Transaction',
    @LockTimeout = @timeoutMs;
SELECT @result;";
                AddParameter(command, "@lockName", BuildUserLockName(mitarbeiterId));
                AddParameter(command, "@timeoutMs", 10000);

                var sqlServerResult = await command.ExecuteScalarAsync().ConfigureAwait(false);
                return sqlServerResult != null
                    && sqlServerResult != DBNull.Value
                    && Convert.ToInt32(sqlServerResult, CultureInfo.InvariantCulture) >= 0;
            }
        }

        private static async Task ReleaseUserSaveLockAsync(
            DbConnection connection,
            DbTransaction transaction,
            DatabaseProvider provider,
            int mitarbeiterId)
        {
            // SQL Server needs no explicit release, because its transaction-owned lock ends with
            // the transaction.
            if (provider != DatabaseProvider.MySql)
            {
                return;
            }

            // MySQL GET_LOCK is held by the session, not by a transaction. The lock therefore
            // survives commit or rollback and must be released with this command, which is not
            // enlisted in any transaction.
            using (var command = CreateCommand(connection))
            {
                command.CommandType = System.Data.CommandType.Text;
                command.CommandText = "SELECT RELEASE_LOCK(@lockName);";
                AddParameter(command, "@lockName", BuildUserLockName(mitarbeiterId));
                await command.ExecuteScalarAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Uses a prefix different from the login lock, so saving and login locking for the same
        /// employee stay independent.
        /// </summary>
        private static string BuildUserLockName(int mitarbeiterId)
        {
            return "EZALC:Zeiteintrag:Mitarbeiter:" + mitarbeiterId.ToString(CultureInfo.InvariantCulture);
        }


        /// <summary>
        /// Attaches the transaction only when one is given. Providers such as SqlClient require
        /// every command on a connection with a pending transaction to carry that transaction.
        /// </summary>
        private static DbCommand CreateCommand(DbConnection connection, DbTransaction transaction = null)
        {
            var command = connection.CreateCommand();
            if (transaction != null)
            {
                command.Transaction = transaction;
            }

            return command;
        }

        /// <summary>
        /// Maps a row by column position 0 to 9, matching the SELECT lists above. Null defaults
        /// are: pause 0, type "Arbeit", project name empty string, and work location VorOrt. The
        /// FieldCount checks let shorter result sets fall back to those same defaults. Start and
        /// end are cast straight to TimeSpan, so the provider must return time columns as TimeSpan.
        /// </summary>
        private static ZeiteintragRecord ReadEntry(DbDataReader reader)
        {
            return new ZeiteintragRecord
            {
                Id = Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture),
                MitarbeiterId = Convert.ToInt32(reader.GetValue(1), CultureInfo.InvariantCulture),
                Datum = reader.GetDateTime(2),
                Beginn = reader.IsDBNull(3) ? null : (TimeSpan?)reader.GetValue(3),
                Ende = reader.IsDBNull(4) ? null : (TimeSpan?)reader.GetValue(4),
                PauseMinuten = reader.IsDBNull(5) ? 0 : Convert.ToInt32(reader.GetValue(5), CultureInfo.InvariantCulture),
                Typ = reader.IsDBNull(6) ? "Arbeit" : Convert.ToString(reader.GetValue(6), CultureInfo.InvariantCulture),
                Arbeitsort = reader.FieldCount > 7 && !reader.IsDBNull(7)
    ? ArbeitsortHelper.Normalisieren(Convert.ToInt32(reader.GetValue(7), CultureInfo.InvariantCulture))
    : ArbeitsortHelper.VorOrt,
                ProjektId = reader.FieldCount > 8 && !reader.IsDBNull(8) ? (int?)Convert.ToInt32(reader.GetValue(8), CultureInfo.InvariantCulture) : null,
                ProjektName = reader.FieldCount > 9 && !reader.IsDBNull(9) ? Convert.ToString(reader.GetValue(9), CultureInfo.InvariantCulture) : string.Empty
            };
        }

        /// <summary>
        /// Builds the record to validate. Null means no valid candidate exists. With a positive
        /// existingOpenEntryId, the stored entry must exist and belong to the same employee. It
        /// supplies the missing start, the type, the location and the project, and its IsOffen
        /// value marks the save as closing an open entry. Without an Id, a start is mandatory, and
        /// the result is a new record with Id 0 and type "Arbeit".
        /// </summary>
        private async Task<ZeiteintragRecord> BuildEntryForValidationAsync(
            DbConnection connection,
            DbTransaction transaction,
            DatabaseProvider provider,
            int mitarbeiterId,
            DateTime datum,
            TimeSpan? beginn,
            TimeSpan? ende,
            int pauseMinuten,
            int existingOpenEntryId)
        {
            if (existingOpenEntryId > 0)
            {
                var existingEntry = await GetEntryByIdInternalAsync(connection, transaction, provider, existingOpenEntryId).ConfigureAwait(false);

                if (existingEntry == null || existingEntry.MitarbeiterId != mitarbeiterId)
                {
                    return null;
                }

                // A start given by the caller wins over the stored one. Closing an entry stored as
                // 08:00 with beginn null and ende 16:30 keeps 08:00.
                var startZeit = beginn.HasValue ? beginn : existingEntry.Beginn;
                if (!startZeit.HasValue)
                {
                    return null;
                }

                return new ZeiteintragRecord
                {
                    Id = existingOpenEntryId,
                    MitarbeiterId = mitarbeiterId,
                    Datum = datum.Date,
                    Beginn = startZeit,
                    Ende = ende,
                    PauseMinuten = pauseMinuten,
                    Typ = IstZeiteintrag(existingEntry.Typ) ? NormalizeEntryType(existingEntry.Typ) : "Arbeit",
                    Arbeitsort = ArbeitsortHelper.Normalisieren(existingEntry.Arbeitsort),
                    ProjektId = existingEntry.ProjektId,
                    IstAbschlussOffenerEintrag = existingEntry.IsOffen
                };
            }

            if (!beginn.HasValue)
            {
                return null;
            }

            return new ZeiteintragRecord
            {
                Id = 0,
                MitarbeiterId = mitarbeiterId,
                Datum = datum.Date,
                Beginn = beginn,
                Ende = ende,
                PauseMinuten = pauseMinuten,
                Typ = "Arbeit"
            };
        }

        /// <summary>
        /// Returns the violations found. An empty list means the entry may be saved. Checks run in
        /// this order: pause range, start present, valid time window, future-booking rule, absence
        /// on the same day, overlap, pause versus duration, then the configured working-time rules.
        /// Each stage that finds an error returns at once, so later checks only ever see entries
        /// that passed the earlier ones.
        /// </summary>
        private async Task<IReadOnlyList<ArbeitszeitRegelViolation>> ValidateEntryBeforeSaveAsync(
            DbConnection connection,
            DbTransaction transaction,
            DatabaseProvider provider,
            ZeiteintragRecord eintrag,
            bool istAbschlussOffenerEintrag = false)
        {
            var verstoesse = new List<ArbeitszeitRegelViolation>();

            // Pause must lie in 0 to 999 minutes, both ends included. Checking it first means the
            // later duration arithmetic never sees a negative pause.
            if (eintrag.PauseMinuten < 0 || eintrag.PauseMinuten > 999)
            {
                verstoesse.Add(CreateViolation(
                    "ENTRY_PAUSE_RANGE",
                    ArbeitszeitRegelSeverity.Fehler,
                    "Pause muss zwischen 0 und 999 Minuten liegen."));
                return verstoesse;
            }

            if (!eintrag.Beginn.HasValue)
            {
                verstoesse.Add(CreateViolation(
                    "ENTRY_BEGIN_MISSING",
                    ArbeitszeitRegelSeverity.Fehler,
                    "Für einen neuen Eintrag muss zuerst eine Komme-Zeit gesetzt werden."));
                return verstoesse;
            }

            DateTime start;
            DateTime? ende;
            string fehler;

            // Turns date plus start and end into DateTime values. If that fails,
            // TryErmittleZeitfenster's own message is used, or a generic one when it gives none.
            if (!TryErmittleZeitfenster(eintrag, out start, out ende, out fehler))
            {
                verstoesse.Add(CreateViolation(
                    "ENTRY_TIME_INVALID",
                    ArbeitszeitRegelSeverity.Fehler,
                    fehler ?? "Der eingegebene Zeitraum ist ungültig."));
                return verstoesse;
            }

            // The employee's rule settings are loaded only after the cheap local checks have
            // passed.
            var regelEinstellungen = await LoadArbeitszeitRegelSettingsAsync(
                connection,
                transaction,
                provider,
                eintrag.MitarbeiterId).ConfigureAwait(false);

            // The future-booking check is skipped when either the argument or the record marks
            // this save as closing an open entry.
            PruefeZukunftseinbuchungArbeit(eintrag, start, ende, regelEinstellungen, verstoesse, istAbschlussOffenerEintrag || eintrag.IstAbschlussOffenerEintrag);

            // The future-booking check can add both a start and an end error, so its result is
            // tested here rather than returned from inside it.
            if (verstoesse.Any(x => x.Severity == ArbeitszeitRegelSeverity.Fehler))
            {
                return verstoesse;
            }

            // Loads one extra day on each side, so entries that cross midnight are caught. A shift
            // on day D from 22:00 to 02:00 the next day loads days D-1 through D+2.
            var tagesstart = start.Date.AddDays(-1);
            var tagesende = (ende ?? start).Date.AddDays(1);

            var vorhandeneEintraege = await GetEntriesInRangeInternal(
                connection,
                transaction,
                provider,
                eintrag.MitarbeiterId,
                tagesstart,
                tagesende,
                false).ConfigureAwait(false);

            // Vacation or sick leave counts as a conflict only when it has the same Datum as the
            // entry. The entry's own Id is excluded, so re-saving an existing record does not
            // conflict with itself.
            var abwesenheitskonflikt = vorhandeneEintraege.FirstOrDefault(x =>
                x.Id != eintrag.Id &&
                x.Datum.Date == eintrag.Datum.Date &&
                (x.IsUrlaub || x.IsKrank));

            if (abwesenheitskonflikt != null)
            {
                verstoesse.Add(CreateViolation(
                    "ENTRY_WORK_ABSENCE_CONFLICT",
                    ArbeitszeitRegelSeverity.Fehler,
                    "Am " + eintrag.Datum.ToString("dd.MM.yyyy", GermanCulture)
                    + " ist bereits " + NormalizeEntryType(abwesenheitskonflikt.Typ)
                    + " erfasst. Arbeitszeit und diese Abwesenheit dürfen nicht gleichzeitig am selben Tag vorhanden sein."));

                return verstoesse;
            }

            // Overlap is tested against the same loaded range, so entries on neighbouring days
            // that reach past midnight are included.
            if (HatZeitkonflikt(vorhandeneEintraege, eintrag))
            {
                verstoesse.Add(CreateViolation(
                    "ENTRY_OVERLAP",
                    ArbeitszeitRegelSeverity.Fehler,
                    "Der neue Eintrag überschneidet sich mit einem vorhandenen Eintrag. Bitte den vorhandenen Eintrag bearbeiten oder eine freie Zeit wählen."));
                return verstoesse;
            }

            if (eintrag.Ende.HasValue)
            {
                // A null net duration means the pause is equal to or longer than the span from
                // start to end. This check only runs once an end exists.
                var netto = CalculateEffectiveHours(eintrag.Beginn, eintrag.Ende, eintrag.PauseMinuten);

                if (!netto.HasValue)
                {
                    verstoesse.Add(CreateViolation(
                        "ENTRY_PAUSE_TOO_LONG",
                        ArbeitszeitRegelSeverity.Fehler,
                        "Die Pause darf nicht größer oder gleich der erfassten Arbeitszeit sein."));
                    return verstoesse;
                }

                // The configured rule checks run only for closed entries. Their results are
                // appended without an early return, so an open entry never reaches them.
                verstoesse.AddRange(PruefeArbeitszeitregeln(eintrag, vorhandeneEintraege, regelEinstellungen));
            }

            return verstoesse;
        }

        /// <summary>
        /// Limits work and flexitime entries to today, within one hour either side of the current
        /// time. The check is skipped entirely when closing an open entry, when the settings allow
        /// future booking, or for non-work types. For an existing entry (Id &gt; 0), only the end
        /// is checked. A new open entry only needs a start no later than now plus one hour. A new
        /// closed entry needs both start and end inside the window, and can collect two errors.
        /// </summary>
        private static void PruefeZukunftseinbuchungArbeit(
            ZeiteintragRecord eintrag,
            DateTime start,
            DateTime? ende,
            ArbeitszeitRegelSettings einstellungen,
            ICollection<ArbeitszeitRegelViolation> verstoesse,
            bool istAbschlussOffenerEintrag)
        {
            if (istAbschlussOffenerEintrag)
            {
                return;
            }

            if (einstellungen.ArbeitszeitZukunftEinbuchungErlaubt
                || eintrag == null
                || !IstZeiteintrag(eintrag.Typ))
            {
                return;
            }

            // Uses local time, so start and end must be local values too. At 14:00 the window runs
            // from 13:00 to 15:00, and a new entry from 08:00 to 14:30 fails on its start only.
            var jetzt = DateTime.Now;
            var heute = jetzt.Date;
            var nichtFrueher = jetzt.AddHours(-1);
            var nichtSpaeter = jetzt.AddHours(1);

            if (eintrag.Datum.Date != heute)
            {
                verstoesse.Add(CreateViolation(
                    "ENTRY_DATE_NOT_TODAY",
                    ArbeitszeitRegelSeverity.Fehler,
                    "Arbeitszeiten können im Mitarbeiterprogramm nur für den aktuellen Tag gespeichert werden."));
                return;
            }

            if (eintrag.Id > 0)
            {
                if (ende.HasValue && !LiegtImErlaubtenZeitfenster(ende.Value, nichtFrueher, nichtSpaeter))
                {
                    verstoesse.Add(CreateViolation(
                        "ENTRY_END_OUT_OF_ALLOWED_TIME_WINDOW",
                        ArbeitszeitRegelSeverity.Fehler,
                        "Die Gehe-Zeit darf höchstens eine Stunde vor oder nach der aktuellen Uhrzeit liegen."));
                }

                return;
            }

            if (!ende.HasValue)
            {
                // A new open entry has no lower bound on its start: it may begin any time earlier
                // today, but at most one hour in the future.
                if (start > nichtSpaeter)
                {
                    verstoesse.Add(CreateViolation(
                        "ENTRY_BEGIN_IN_FUTURE",
                        ArbeitszeitRegelSeverity.Fehler,
                        "Die Komme-Zeit darf höchstens eine Stunde in der Zukunft liegen."));
                }

                return;
            }

            if (!LiegtImErlaubtenZeitfenster(start, nichtFrueher, nichtSpaeter))
            {
                verstoesse.Add(CreateViolation(
                    "ENTRY_BEGIN_OUT_OF_ALLOWED_TIME_WINDOW",
                    ArbeitszeitRegelSeverity.Fehler,
                    "Die Komme-Zeit darf höchstens eine Stunde vor oder nach der aktuellen Uhrzeit liegen."));
            }

            if (!LiegtImErlaubtenZeitfenster(ende.Value, nichtFrueher, nichtSpaeter))
            {
                verstoesse.Add(CreateViolation(
                    "ENTRY_END_OUT_OF_ALLOWED_TIME_WINDOW",
                    ArbeitszeitRegelSeverity.Fehler,
                    "Die Gehe-Zeit darf höchstens eine Stunde vor oder nach der aktuellen Uhrzeit liegen."));
            }
        }

        /// <summary>
        /// Both bounds are inclusive: a value exactly one hour before or after now passes.
        /// </summary>
        private static bool LiegtImErlaubtenZeitfenster(DateTime wert, DateTime von, DateTime bis)
        {
            return wert >= von && wert <= bis;
        }

        /// <summary>
        /// Returns true when the new entry's interval overlaps any other work or flexitime entry.
        /// Intervals are half-open, so 08:00–12:00 and 12:00–13:00 do not conflict, because 12:00
        /// &lt; 12:00 is false. A missing end counts as DateTime.MaxValue, so an open entry
        /// overlaps everything after its start. Null records, the entry's own Id, other types and
        /// entries whose time window cannot be built are skipped. An invalid new entry returns
        /// false.
        /// </summary>
        private static bool HatZeitkonflikt(IReadOnlyList<ZeiteintragRecord> vorhandeneEintraege, ZeiteintragRecord neuerEintrag)
        {
            DateTime neuStart;
            DateTime? neuEnde;
            string fehler;

            if (!TryErmittleZeitfenster(neuerEintrag, out neuStart, out neuEnde, out fehler))
            {
                return false;
            }

            var neuEndeOderUnbegrenzt = neuEnde ?? DateTime.MaxValue;

            foreach (var vorhandener in vorhandeneEintraege)
            {
                if (vorhandener == null || vorhandener.Id == neuerEintrag.Id || !IstZeiteintrag(vorhandener.Typ))
                {
                    continue;
                }

                DateTime vorhandenStart;
                DateTime? vorhandenEnde;
                if (!TryErmittleZeitfenster(vorhandener, out vorhandenStart, out vorhandenEnde, out fehler))
                {
                    continue;
                }

                var vorhandenEndeOderUnbegrenzt = vorhandenEnde ?? DateTime.MaxValue;

                if (neuStart < vorhandenEndeOderUnbegrenzt && neuEndeOderUnbegrenzt > vorhandenStart)
                {
                    return true;
                }
            }

            return false;
        }
    }
}

/*
 * Decides whether an employee may still edit a day's time entry and supplies per-employee values:
 * daily target hours, primary home office, default work place and the projects offered for an
 * entry. The edit check runs in a fixed order: employment window, then the month-closing row, then
 * a look-back of three working days. A working day there is any day whose target hours from
 * LoadEmployeeTargetHoursAsync are above zero. Optional tables and columns are probed with
 * GetTableColumnsAsync first, so a missing table yields a neutral answer instead of a query. Every
 * statement has a MySQL and a SQL Server form, chosen by DatabaseProvider.
 */
using ArbeitszeiterfassungMA.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace ArbeitszeiterfassungMA.Services
{
    /// <summary>
    /// Fachlogik für die Zeiterfassung:
    /// - normale Arbeitszeiten
    /// - Urlaub
    /// - Krankheit
    /// - Feiertage
    ///
    /// Zusätzliche Vorgaben:
    /// - Mitarbeiter dürfen nur ab Einstellungsdatum buchen
    /// - Mitarbeiter dürfen nicht über das Abgangsdatum hinaus buchen
    /// - Monat muss bis zum Monatsabschluss frei sein
    /// - Datumsrand 3 individuelle Planarbeitstage zurück auf Mitarbeiterbasis
    /// </summary>
    public sealed partial class TimeEntryService
    {
        /// <summary>
        /// Returns a German message for the first rule the date breaks, or null when the entry may
        /// be edited. A date outside employment is reported as such even if its month is also
        /// closed. Only dates up to today are held to the three-working-day limit; future dates
        /// skip it.
        /// </summary>
        private static async Task<string?> GetEmployeeEditRestrictionInternalAsync(DbConnection connection, DbTransaction? transaction, DatabaseProvider provider, int mitarbeiterId, DateTime datum)
        {
            // Time of day is dropped so every comparison below works on calendar days.
            var targetDate = datum.Date;
            var today = DateTime.Today;
            var beschaeftigung = await LoadMitarbeiterBeschaeftigungAsync(connection, transaction, provider, mitarbeiterId, null).ConfigureAwait(false);
            if (!IstBeschaeftigtAmTag(targetDate, beschaeftigung.Einstellungsdatum, beschaeftigung.Abgang))
            {
                // The two inner tests pick the precise message, naming the hiring or leaving date
                // in dd.MM.yyyy format.
                if (beschaeftigung.Einstellungsdatum.HasValue && targetDate < beschaeftigung.Einstellungsdatum.Value.Date)
                    return $"Das Datum liegt vor dem Einstellungsdatum {beschaeftigung.Einstellungsdatum.Value.ToString("dd.MM.yyyy", GermanCulture)}.";
                if (beschaeftigung.Abgang.HasValue && targetDate > beschaeftigung.Abgang.Value.Date)
                    return $"Das Datum liegt nach dem Abgang {beschaeftigung.Abgang.Value.ToString("dd.MM.yyyy", GermanCulture)}.";
                return "Das Datum liegt außerhalb des Beschäftigungszeitraums.";
            }
            if (await IsMonthClosedForEmployeeAsync(connection, transaction, provider, mitarbeiterId, targetDate.Year, targetDate.Month).ConfigureAwait(false))
                return $"Der Monat {targetDate.ToString("MM/yyyy", GermanCulture)} ist abgeschlossen und kann nicht mehr geändert werden.";
            // Example: today is a Thursday and the employee has positive target hours Monday to
            // Friday. Counting back Wednesday, Tuesday and Monday makes Monday the earliest
            // editable date, so the previous Friday is rejected.
            if (targetDate <= today)
            {
                var earliestEditableDate = await GetEarliestEditableDateForEmployeeAsync(connection, transaction, provider, mitarbeiterId, today, 3).ConfigureAwait(false);
                if (targetDate < earliestEditableDate)
                    return "Der Eintrag liegt mehr als 3 individuelle Arbeitstage zurück und kann nicht mehr geändert werden.";
            }
            return null;
        }

        /// <summary>
        /// Steps back from the day before today until maxWorkingDaysBack days accepted by
        /// IsWorkingDay have been passed, and returns the last day counted. Today itself is never
        /// counted. With maxWorkingDaysBack of 0 the result is today.
        /// </summary>
        private static DateTime GetEarliestEditableDate(DateTime today, int maxWorkingDaysBack)
        {
            var date = today.Date;
            var count = 0;
            while (count < maxWorkingDaysBack)
            {
                date = date.AddDays(-1);
                if (IsWorkingDay(date))
                    count++;
            }
            return date;
        }

        /// <summary>
        /// Same backward count, but a working day is one with positive target hours for this
        /// employee, so the free days of a personal model are skipped. The guard stops the search
        /// after 370 days. If fewer than maxWorkingDaysBack working days were found by then, the
        /// result falls back to the employee-independent GetEarliestEditableDate. That happens, for
        /// example, for an employee hired only recently or whose model has no target minutes.
        /// </summary>
        private static async Task<DateTime> GetEarliestEditableDateForEmployeeAsync(DbConnection connection, DbTransaction? transaction, DatabaseProvider provider, int mitarbeiterId, DateTime today, int maxWorkingDaysBack)
        {
            var date = today.Date;
            var workingDays = 0;
            var guard = 0;
            while (workingDays < maxWorkingDaysBack && guard < 370)
            {
                date = date.AddDays(-1);
                guard++;
                // Each step runs a full target-hours lookup with a fresh cache, so the queries are
                // repeated for every day stepped back.
                if (await IsEmployeeWorkingDayAsync(connection, transaction, provider, mitarbeiterId, date).ConfigureAwait(false))
                    workingDays++;
            }
            return workingDays < maxWorkingDaysBack ? GetEarliestEditableDate(today, maxWorkingDaysBack) : date;
        }

        /// <summary>
        /// True only when a Monatsabschluesse row exists for the employee, year and month and its
        /// status converts to 1. The month counts as open when any of the following holds: the
        /// table is missing; one of the four columns is missing under every accepted spelling;
        /// there is no row; or the status is NULL.
        /// </summary>
        private static async Task<bool> IsMonthClosedForEmployeeAsync(DbConnection connection, DbTransaction? transaction, DatabaseProvider provider, int mitarbeiterId, int jahr, int monat)
        {
            var columns = await GetTableColumnsAsync(connection, transaction, provider, "Monatsabschluesse").ConfigureAwait(false);
            if (columns.Count == 0)
                return false;
            var employeeColumn = ResolveFirstExistingColumn(columns, "MitarbeiterId", "MitarbeiterID", "IdMitarbeiter");
            var yearColumn = ResolveFirstExistingColumn(columns, "Jahr", "Year");
            var monthColumn = ResolveFirstExistingColumn(columns, "Monat", "Month");
            var statusColumn = ResolveFirstExistingColumn(columns, "Status", "AbschlussStatus");
            if (string.IsNullOrWhiteSpace(employeeColumn) || string.IsNullOrWhiteSpace(yearColumn) || string.IsNullOrWhiteSpace(monthColumn) || string.IsNullOrWhiteSpace(statusColumn))
                return false;
            // Column names come from the table's own schema and are escaped per provider, while
            // the values are bound as parameters.
            var tableName = provider == DatabaseProvider.MySql ? "`Monatsabschluesse`" : "dbo.Monatsabschluesse";
            var sql = provider == DatabaseProvider.MySql
                ? $"SELECT {EscapeIdentifier(statusColumn, provider)} FROM {tableName} WHERE {EscapeIdentifier(employeeColumn, provider)} = @mitarbeiterId AND {EscapeIdentifier(yearColumn, provider)} = @jahr AND {EscapeIdentifier(monthColumn, provider)} = @monat LIMIT 1;"
                : $"SELECT TOP 1 {EscapeIdentifier(statusColumn, provider)} FROM {tableName} WHERE {EscapeIdentifier(employeeColumn, provider)} = @mitarbeiterId AND {EscapeIdentifier(yearColumn, provider)} = @jahr AND {EscapeIdentifier(monthColumn, provider)} = @monat;";
            using var command = CreateCommand(connection, transaction);
            command.CommandText = sql;
            command.CommandType = CommandType.Text;
            AddParameter(command, "@mitarbeiterId", mitarbeiterId);
            AddParameter(command, "@jahr", jahr);
            AddParameter(command, "@monat", monat);
            var value = await command.ExecuteScalarAsync().ConfigureAwait(false);
            return value != null && value != DBNull.Value && Convert.ToInt32(value, CultureInfo.InvariantCulture) == 1;
        }

        /// <summary>
        /// Days outside employment and free model days are not working days. Without a model,
        /// neither are days that IsWorkingDay rejects.
        /// </summary>
        private static async Task<bool> IsEmployeeWorkingDayAsync(DbConnection connection, DbTransaction? transaction, DatabaseProvider provider, int mitarbeiterId, DateTime datum)
        {
            return await LoadEmployeeTargetHoursAsync(connection, transaction, provider, mitarbeiterId, datum).ConfigureAwait(false) > 0;
        }

        /// <summary>
        /// Counts the employee's rows in MitarbeiterArbeitszeitmodell, whatever their validity
        /// dates. LoadEmployeeTargetHoursAsync uses this to return zero on a day no assignment
        /// covers, instead of using the monthly daily value.
        /// </summary>
        private static async Task<bool> HasArbeitszeitmodellAssignmentsAsync(DbConnection connection, DbTransaction? transaction, DatabaseProvider provider, int mitarbeiterId)
        {
            var columns = await GetTableColumnsAsync(connection, transaction, provider, "MitarbeiterArbeitszeitmodell").ConfigureAwait(false);
            if (columns.Count == 0)
                return false;
            var mitarbeiterColumn = ResolveFirstExistingColumn(columns, "MitarbeiterId", "MitarbeiterID", "IdMitarbeiter");
            if (string.IsNullOrWhiteSpace(mitarbeiterColumn))
                return false;
            var tableName = provider == DatabaseProvider.MySql ? "`MitarbeiterArbeitszeitmodell`" : "dbo.MitarbeiterArbeitszeitmodell";
            var sql = $"SELECT COUNT(*) FROM {tableName} WHERE {EscapeIdentifier(mitarbeiterColumn, provider)} = @mitarbeiterId;";
            using var command = CreateCommand(connection, transaction);
            command.CommandText = sql;
            command.CommandType = CommandType.Text;
            AddParameter(command, "@mitarbeiterId", mitarbeiterId);
            var value = await command.ExecuteScalarAsync().ConfigureAwait(false);
            return value != null && value != DBNull.Value && Convert.ToInt32(value, CultureInfo.InvariantCulture) > 0;
        }

        /// <summary>
        /// Looks up by id only; an id of 0 or below returns false without opening a connection.
        /// </summary>
        public async Task<bool> IsPrimaerHomeofficeAsync(int mitarbeiterId)
        {
            return await IsPrimaerHomeofficeAsync(mitarbeiterId, null, false).ConfigureAwait(false);
        }

        /// <summary>
        /// With neither a positive id nor a name, fallback is returned without touching the
        /// database. Otherwise a connection is opened just for this one lookup.
        /// </summary>
        public async Task<bool> IsPrimaerHomeofficeAsync(int mitarbeiterId, string? mitarbeiterName, bool fallback)
        {
            if (mitarbeiterId <= 0 && string.IsNullOrWhiteSpace(mitarbeiterName))
                return fallback;
            var settings = await _settingsStore.LoadAsync().ConfigureAwait(false);
            using var connection = await _connectionFactory.CreateOpenConnectionAsync(settings, false).ConfigureAwait(false);
            return await LoadPrimaerHomeofficeAsync(connection, settings.Provider, mitarbeiterId, mitarbeiterName, fallback).ConfigureAwait(false);
        }

        /// <summary>
        /// Primary home office wins over any model. Otherwise the work place comes from the
        /// ArbeitszeitmodellTage row for the date's weekday in an assignment valid on that date.
        /// Without the needed columns or without a matching row, the result is
        /// ArbeitsortHelper.VorOrt.
        /// </summary>
        public async Task<int> GetDefaultArbeitsortAsync(int mitarbeiterId, DateTime datum)
        {
            if (mitarbeiterId <= 0)
                return ArbeitsortHelper.VorOrt;
            var settings = await _settingsStore.LoadAsync().ConfigureAwait(false);
            using var connection = await _connectionFactory.CreateOpenConnectionAsync(settings, false).ConfigureAwait(false);
            if (await LoadPrimaerHomeofficeAsync(connection, settings.Provider, mitarbeiterId).ConfigureAwait(false))
                return ArbeitsortHelper.Homeoffice;
            var fallbackArbeitsort = ArbeitsortHelper.VorOrt;
            var modellTageColumns = await GetTableColumnsAsync(connection, null, settings.Provider, "ArbeitszeitmodellTage").ConfigureAwait(false);
            var zuordnungColumns = await GetTableColumnsAsync(connection, null, settings.Provider, "MitarbeiterArbeitszeitmodell").ConfigureAwait(false);
            // The join needs these three exact column names; if any is absent, no query is run.
            if (!modellTageColumns.Contains("Arbeitsort") || !zuordnungColumns.Contains("MitarbeiterId") || !zuordnungColumns.Contains("ArbeitszeitmodellId"))
                return fallbackArbeitsort;
            // Sorting by GueltigVon descending makes the most recently started of several
            // overlapping assignments decide.
            var sql = settings.Provider == DatabaseProvider.MySql
                ? @"SELECT t.Arbeitsort
FROM `MitarbeiterArbeitszeitmodell` z
INNER JOIN `ArbeitszeitmodellTage` t ON t.`ArbeitszeitmodellId` = z.`ArbeitszeitmodellId`
WHERE z.`MitarbeiterId` = @mitarbeiterId
  AND z.`GueltigVon` <= @datum
  AND (z.`GueltigBis` IS NULL OR z.`GueltigBis` >= @datum)
  AND t.`Wochentag` = @wochentag
ORDER BY z.`GueltigVon` DESC
LIMIT 1;"
                : @"SELECT TOP 1 t.Arbeitsort
FROM dbo.MitarbeiterArbeitszeitmodell z
INNER JOIN dbo.ArbeitszeitmodellTage t ON t.ArbeitszeitmodellId = z.ArbeitszeitmodellId
WHERE z.MitarbeiterId = @mitarbeiterId
  AND z.GueltigVon <= @datum
  AND (z.GueltigBis IS NULL OR z.GueltigBis >= @datum)
  AND t.Wochentag = @wochentag
ORDER BY z.GueltigVon DESC;";
            using var command = CreateCommand(connection, null);
            command.CommandText = sql;
            command.CommandType = CommandType.Text;
            AddParameter(command, "@mitarbeiterId", mitarbeiterId);
            AddParameter(command, "@datum", datum.Date);
            // ZuIsoWochentag converts DayOfWeek into the numbering that t.Wochentag is compared
            // with.
            AddParameter(command, "@wochentag", ZuIsoWochentag(datum.DayOfWeek));
            var value = await command.ExecuteScalarAsync().ConfigureAwait(false);
            return value == null || value == DBNull.Value ? fallbackArbeitsort : ArbeitsortHelper.Normalisieren(Convert.ToInt32(value, CultureInfo.InvariantCulture));
        }

        private static Task<bool> LoadPrimaerHomeofficeAsync(DbConnection connection, DatabaseProvider provider, int mitarbeiterId)
        {
            return LoadPrimaerHomeofficeAsync(connection, provider, mitarbeiterId, null, false);
        }

        /// <summary>
        /// Tries criteria in order and returns the first one that finds a Mitarbeiter row. With
        /// both an id and a name it tries id plus name, then name alone, then id alone, so a
        /// matching name wins over an id that does not match it. Names are trimmed on both sides
        /// before they are compared. If no criterion finds a row, fallback is returned.
        /// </summary>
        private static async Task<bool> LoadPrimaerHomeofficeAsync(DbConnection connection, DatabaseProvider provider, int mitarbeiterId, string? mitarbeiterName, bool fallback)
        {
            var normalizedName = string.IsNullOrWhiteSpace(mitarbeiterName) ? null : mitarbeiterName.Trim();
            // Each tuple holds the criterion label, whether the id parameter is bound and whether
            // the name parameter is bound.
            var criteria = new List<Tuple<string, bool, bool>>();
            if (mitarbeiterId > 0 && !string.IsNullOrWhiteSpace(normalizedName))
            {
                criteria.Add(Tuple.Create("IdUndName", true, true));
                criteria.Add(Tuple.Create("Name", false, true));
                criteria.Add(Tuple.Create("Id", true, false));
            }
            else if (!string.IsNullOrWhiteSpace(normalizedName))
            {
                criteria.Add(Tuple.Create("Name", false, true));
            }
            else if (mitarbeiterId > 0)
            {
                criteria.Add(Tuple.Create("Id", true, false));
            }
            foreach (var criterion in criteria)
            {
                var whereClause = criterion.Item1 == "IdUndName"
                    ? (provider == DatabaseProvider.MySql
                        ? "`Id` = @mitarbeiterId AND TRIM(`Name`) = @mitarbeiterName"
                        : "Id = @mitarbeiterId AND LTRIM(RTRIM(Name)) = @mitarbeiterName")
                    : criterion.Item1 == "Name"
                        ? (provider == DatabaseProvider.MySql
                            ? "TRIM(`Name`) = @mitarbeiterName"
                            : "LTRIM(RTRIM(Name)) = @mitarbeiterName")
                        : provider == DatabaseProvider.MySql
                            ? "`Id` = @mitarbeiterId"
                            : "Id = @mitarbeiterId";
                // A NULL PrimaerHomeoffice reads as 0. ORDER BY Id picks the lowest id when
                // several employees share a trimmed name.
                var sql = provider == DatabaseProvider.MySql
                    ? $"SELECT CASE WHEN COALESCE(`PrimaerHomeoffice`, 0) <> 0 THEN 1 ELSE 0 END FROM `Mitarbeiter` WHERE {whereClause} ORDER BY `Id` LIMIT 1;"
                    : $"SELECT TOP 1 CASE WHEN ISNULL(PrimaerHomeoffice, 0) = 1 THEN 1 ELSE 0 END FROM dbo.Mitarbeiter WHERE {whereClause} ORDER BY Id;";
                using var command = CreateCommand(connection, null);
                command.CommandText = sql;
                command.CommandType = CommandType.Text;
                if (criterion.Item2)
                    AddParameter(command, "@mitarbeiterId", mitarbeiterId);
                if (criterion.Item3)
                    AddParameter(command, "@mitarbeiterName", normalizedName!);
                var value = await command.ExecuteScalarAsync().ConfigureAwait(false);
                // No row for this criterion, so the next, looser criterion is tried.
                if (value == null || value == DBNull.Value)
                    continue;
                return Convert.ToInt32(value, CultureInfo.InvariantCulture) != 0;
            }
            return fallback;
        }

        /// <summary>
        /// Returns false when the bootstrap reports failure, when the Einstellungen row with Id 1
        /// is missing or its flag is NULL, or when anything throws. The module therefore counts as
        /// locked whenever the setting cannot be read.
        /// </summary>
        public async Task<bool> IsProjektarbeitModulFreigeschaltetAsync()
        {
            try
            {
                var bootstrapResult = await _bootstrapService.EnsureDatabaseReadyAsync().ConfigureAwait(false);
                if (!bootstrapResult.Success)
                    return false;
                var settings = await _settingsStore.LoadAsync().ConfigureAwait(false);
                using var connection = await _connectionFactory.CreateOpenConnectionAsync(settings, false).ConfigureAwait(false);
                using var command = CreateCommand(connection, null);
                command.CommandType = CommandType.Text;
                command.CommandText = settings.Provider == DatabaseProvider.MySql
                    ? "SELECT `ProjektarbeitModulFreigeschaltet` FROM `Einstellungen` WHERE `Id` = 1 LIMIT 1;"
                    : "SELECT TOP 1 ProjektarbeitModulFreigeschaltet FROM dbo.Einstellungen WHERE Id = 1;";
                return ConvertToNullableBool(await command.ExecuteScalarAsync().ConfigureAwait(false)) ?? false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The list always starts with the entry "kein Projekt" with Id 0. It stays at that single
        /// entry for an employee id of 0 or below or while the module is locked. With
        /// bestehendeZuordnungBehalten set, a kept project that is not among the offered ones is
        /// appended. If it is inactive, its name is marked "(nicht mehr auswählbar)", so an older
        /// entry still shows its project.
        /// </summary>
        public async Task<IReadOnlyList<ProjektOption>> GetProjektOptionenAsync(int mitarbeiterId, DateTime datum, int arbeitsort, int? projektIdBehalten, bool bestehendeZuordnungBehalten = false)
        {
            var result = new List<ProjektOption> { new ProjektOption { Id = 0, Name = "kein Projekt", Aktiv = true } };
            if (mitarbeiterId <= 0 || !await IsProjektarbeitModulFreigeschaltetAsync().ConfigureAwait(false))
                return result;
            var settings = await _settingsStore.LoadAsync().ConfigureAwait(false);
            using var connection = await _connectionFactory.CreateOpenConnectionAsync(settings, false).ConfigureAwait(false);
            var projekte = await LoadProjektOptionenInternalAsync(connection, null, settings.Provider, datum.Date, arbeitsort).ConfigureAwait(false);
            result.AddRange(projekte);
            var keepId = projektIdBehalten ?? 0;
            if (bestehendeZuordnungBehalten && keepId > 0 && !result.Any(x => x.Id == keepId))
            {
                var current = await LoadProjektOptionInternalAsync(connection, null, settings.Provider, keepId).ConfigureAwait(false);
                if (current != null)
                    result.Add(new ProjektOption { Id = current.Id, Name = current.Aktiv ? current.Name : current.Name + " (nicht mehr auswählbar)", Aktiv = current.Aktiv });
            }
            return result;
        }

        /// <summary>
        /// Active projects running on the date whose allowed place admits the entry's place,
        /// ordered by name. Without the Projekte table the list is empty.
        /// </summary>
        private static async Task<IReadOnlyList<ProjektOption>> LoadProjektOptionenInternalAsync(DbConnection connection, DbTransaction? transaction, DatabaseProvider provider, DateTime datum, int arbeitsort)
        {
            var result = new List<ProjektOption>();
            if ((await GetTableColumnsAsync(connection, transaction, provider, "Projekte").ConfigureAwait(false)).Count == 0)
                return result;
            var sql = provider == DatabaseProvider.MySql
                ? "SELECT `Id`, `Name`, `Aktiv`, `ArbeitsortErlaubt` FROM `Projekte` WHERE `Aktiv` = 1 AND `Beginn` <= @datum AND (`Ende` IS NULL OR `Ende` >= @datum) ORDER BY `Name`;"
                : "SELECT Id, Name, Aktiv, ArbeitsortErlaubt FROM dbo.Projekte WHERE Aktiv = 1 AND Beginn <= @datum AND (Ende IS NULL OR Ende >= @datum) ORDER BY Name;";
            using var command = CreateCommand(connection, transaction);
            command.CommandText = sql;
            command.CommandType = CommandType.Text;
            AddParameter(command, "@datum", datum.Date);
            using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                // A NULL allowed place counts as both places, like the column default 2.
                var arbeitsortErlaubt = reader.IsDBNull(3) ? ProjektArbeitsortHelper.Beides : Convert.ToInt32(reader.GetValue(3), CultureInfo.InvariantCulture);
                if (ProjektArbeitsortHelper.IstErlaubt(arbeitsortErlaubt, arbeitsort))
                    result.Add(ReadProjektOption(reader));
            }
            return result;
        }

        /// <summary>
        /// Loads one project, active or not; null when the table or the row is missing.
        /// </summary>
        private static async Task<ProjektOption?> LoadProjektOptionInternalAsync(DbConnection connection, DbTransaction? transaction, DatabaseProvider provider, int projektId)
        {
            if ((await GetTableColumnsAsync(connection, transaction, provider, "Projekte").ConfigureAwait(false)).Count == 0)
                return null;
            using var command = CreateCommand(connection, transaction);
            command.CommandText = provider == DatabaseProvider.MySql
                ? "SELECT `Id`, `Name`, `Aktiv` FROM `Projekte` WHERE `Id` = @projektId LIMIT 1;"
                : "SELECT TOP 1 Id, Name, Aktiv FROM dbo.Projekte WHERE Id = @projektId;";
            command.CommandType = CommandType.Text;
            AddParameter(command, "@projektId", projektId);
            using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            return await reader.ReadAsync().ConfigureAwait(false) ? ReadProjektOption(reader) : null;
        }

        /// <summary>
        /// Reads by position: 0 is Id, 1 is Name and 2 is Aktiv, so every query feeding this reader
        /// must select them first in that order. A NULL name becomes empty. Aktiv is true only when
        /// ConvertToNullableBool yields true.
        /// </summary>
        private static ProjektOption ReadProjektOption(DbDataReader reader)
        {
            return new ProjektOption
            {
                Id = Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture),
                Name = reader.IsDBNull(1) ? string.Empty : Convert.ToString(reader.GetValue(1), CultureInfo.InvariantCulture)!,
                Aktiv = !reader.IsDBNull(2) && ConvertToNullableBool(reader.GetValue(2)) == true
            };
        }

        /// <summary>
        /// Keeps a project only when it is offered for the date and place, or when the entry
        /// already carries it; anything else, and ids of 0 or below, become no project.
        /// </summary>
        private static async Task<int?> NormalizeProjektIdForSaveAsync(DbConnection connection, DbTransaction? transaction, DatabaseProvider provider, DateTime datum, int arbeitsort, int? projektId, int? bestehendeProjektId)
        {
            if (!projektId.HasValue || projektId.Value <= 0)
                return null;
            // An unchanged project is kept without checking whether it is still active, still
            // running or allowed at the entry's place.
            if (projektId == bestehendeProjektId)
                return projektId;
            var angeboten = await LoadProjektOptionenInternalAsync(connection, transaction, provider, datum.Date, arbeitsort).ConfigureAwait(false);
            return angeboten.Any(x => x.Id == projektId.Value) ? projektId : null;
        }

        /// <summary>
        /// A fresh cache per call, so nothing is shared between separate calls.
        /// </summary>
        private static Task<decimal> LoadEmployeeTargetHoursAsync(DbConnection connection, DbTransaction? transaction, DatabaseProvider provider, int mitarbeiterId, DateTime datum)
        {
            return LoadEmployeeTargetHoursAsync(connection, transaction, provider, mitarbeiterId, datum, new SollstundenBerechnungCache());
        }

        /// <summary>
        /// Outside employment the result is 0. With a model valid on the date, the weekday row
        /// decides. Without a valid model, any assignment row gives 0. Otherwise a day IsWorkingDay
        /// rejects gives 0, and other days take the monthly daily hours.
        /// </summary>
        private static async Task<decimal> LoadEmployeeTargetHoursAsync(DbConnection connection, DbTransaction? transaction, DatabaseProvider provider, int mitarbeiterId, DateTime datum, SollstundenBerechnungCache cache)
        {
            datum = datum.Date;
            // A null cache is replaced, so callers may pass null.
            cache ??= new SollstundenBerechnungCache();
            var beschaeftigung = await LoadMitarbeiterBeschaeftigungAsync(connection, transaction, provider, mitarbeiterId, cache).ConfigureAwait(false);
            if (!IstBeschaeftigtAmTag(datum, beschaeftigung.Einstellungsdatum, beschaeftigung.Abgang))
                return 0m;
            var modell = await LoadArbeitszeitmodellKontextAsync(connection, transaction, provider, mitarbeiterId, datum, cache).ConfigureAwait(false);
            if (modell != null)
            {
                var isoWeekday = ZuIsoWochentag(datum.DayOfWeek);
                var tag = modell.Tage.FirstOrDefault(x => x.Wochentag == isoWeekday);
                // A missing weekday row, a day marked non-working or SollMinuten of 0 or below all
                // give zero hours.
                if (tag == null || !tag.IstArbeitstag || tag.SollMinuten <= 0)
                    return 0m;
                // Berechnungsart 1 derives the day's hours from the monthly hours through
                // BerechneDynamischeTagesstunden, which also receives the hiring and leaving
                // dates.
                if (modell.AbwesenheitsBerechnungsart == 1)
                {
                    var monatsvorgabe = await LoadMonatsvorgabeStundenAsync(connection, transaction, provider, mitarbeiterId, datum, cache).ConfigureAwait(false);
                    return BerechneDynamischeTagesstunden(modell, monatsvorgabe.MonatsStunden, datum, beschaeftigung.Einstellungsdatum, beschaeftigung.Abgang);
                }
                // Example: 450 target minutes give 450 / 60 = 7.5 hours.
                return tag.SollMinuten / 60m;
            }
            // An employee whose assignments exist but none covers this date gets zero hours rather
            // than the monthly daily value.
            if (await HasArbeitszeitmodellAssignmentsAsync(connection, transaction, provider, mitarbeiterId).ConfigureAwait(false))
                return 0m;
            if (!IsWorkingDay(datum))
                return 0m;
            var legacy = await LoadMonatsvorgabeStundenAsync(connection, transaction, provider, mitarbeiterId, datum, cache).ConfigureAwait(false);
            // Example: TagesStunden of 0 gives 6 hours, while 7.8 stays 7.8.
            return legacy.TagesStunden > 0 ? legacy.TagesStunden : 6m;
        }

        /// <summary>
        /// Sets BewerteteSollStunden on every vacation, sick or holiday entry to that day's target
        /// hours; other entries stay untouched. Each distinct date is computed once, in ascending
        /// order, and one cache is passed to every lookup across the dates. Null entries and an
        /// empty or null list are skipped.
        /// </summary>
        private static async Task BewerteAbwesenheitsSollstundenAsync(DbConnection connection, DbTransaction? transaction, DatabaseProvider provider, int mitarbeiterId, IReadOnlyList<ZeiteintragRecord> eintraege)
        {
            if (eintraege == null || eintraege.Count == 0)
                return;
            var abwesenheitTage = eintraege
                .Where(x => x != null && (x.IsUrlaub || x.IsKrank || x.IsFeiertag))
                .Select(x => x.Datum.Date)
                .Distinct()
                .OrderBy(x => x)
                .ToList();
            if (abwesenheitTage.Count == 0)
                return;
            var cache = new SollstundenBerechnungCache();
            foreach (var datum in abwesenheitTage)
            {
                var sollstunden = await LoadEmployeeTargetHoursAsync(connection, transaction, provider, mitarbeiterId, datum, cache).ConfigureAwait(false);
                // Several absence entries on the same date all receive the same value.
                foreach (var eintrag in eintraege.Where(x => x != null && x.Datum.Date == datum && (x.IsUrlaub || x.IsKrank || x.IsFeiertag)))
                    eintrag.BewerteteSollStunden = sollstunden;
            }
        }

        /// <summary>
        /// Both bounds are inclusive and a missing bound is open, so the hiring day and the leaving
        /// day both count as employed.
        /// </summary>
        private static bool IstBeschaeftigtAmTag(DateTime datum, DateTime? einstellungsdatum, DateTime? abgang)
        {
            datum = datum.Date;
            if (einstellungsdatum.HasValue && datum < einstellungsdatum.Value.Date)
                return false;
            if (abgang.HasValue && datum > abgang.Value.Date)
                return false;
            return true;
        }
    }
}

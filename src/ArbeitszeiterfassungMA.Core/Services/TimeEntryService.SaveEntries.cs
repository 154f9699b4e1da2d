/*
 * Saves one employee's time entries, either as a single entry or as a whole vacation range, each
 * inside a serializable transaction guarded by a per-employee save lock. SaveEntryAsync normalizes
 * its input and checks edit restrictions. It then takes the lock and either completes an open
 * entry or inserts a new one, committing only when the result succeeds. SaveVacationRangeAsync
 * builds one context per day from stored entries, the holiday calendar and target hours, and lets
 * UrlaubszeitraumPlaner choose the vacation days. It checks restrictions for those days and
 * re-reads each day before inserting. Both methods release the lock in a finally block, after the
 * transaction has been committed or rolled back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Arbeitszeiterfassung.Urlaubsplanung;
using ArbeitszeiterfassungMA.Models;

namespace ArbeitszeiterfassungMA.Services
{
    public sealed partial class TimeEntryService
    {
        /// <summary>
        /// Reads the MariaeHimmelfahrtAktiv flag from the employee's Mitarbeiter row first, and
        /// from the Einstellungen row with Id 1 otherwise. Columns are discovered at runtime, so
        /// either spelling of the flag column is accepted and a missing column leads to the next
        /// source instead of a SQL error. It returns false when Einstellungen has no such column or
        /// its value is NULL or not true.
        /// </summary>
        private static async Task<bool> LoadMariaeHimmelfahrtAktivAsync(
            DbConnection connection,
            DbTransaction transaction,
            DatabaseProvider provider,
            int mitarbeiterId)
        {
            var mitarbeiterColumns = await GetTableColumnsAsync(connection, transaction, provider, "Mitarbeiter").ConfigureAwait(false);
            // The first name in the array that exists in the table wins, so the ASCII spelling is
            // preferred when both exist.
            string activeColumn = ResolveFirstExistingColumn(mitarbeiterColumns, new[] { "MariaeHimmelfahrtAktiv", "MariäHimmelfahrtAktiv" });
            string idColumn = ResolveFirstExistingColumn(mitarbeiterColumns, new[] { "Id", "MitarbeiterId" });

            // The employee-level lookup needs both the flag column and an id column; if either is
            // missing, the code goes straight to the Einstellungen fallback.
            if (!string.IsNullOrWhiteSpace(activeColumn) && !string.IsNullOrWhiteSpace(idColumn))
            {
                // Quoting differs per provider: backtick names for MySQL, a dbo-qualified name
                // otherwise.
                string mitarbeiterTable = provider == DatabaseProvider.MySql ? "`Mitarbeiter`" : "dbo.Mitarbeiter";
                string activeExpression = EscapeIdentifier(activeColumn, provider);
                string idExpression = EscapeIdentifier(idColumn, provider);
                // Column names come from the table's own schema and are escaped per provider. The
                // employee id is bound as a parameter, and the row limit is LIMIT for MySQL and
                // TOP otherwise.
                string sql = provider == DatabaseProvider.MySql
                    ? $"SELECT {activeExpression} FROM {mitarbeiterTable} WHERE {idExpression} = @mitarbeiterId LIMIT 1;"
                    : $"SELECT TOP 1 {activeExpression} FROM {mitarbeiterTable} WHERE {idExpression} = @mitarbeiterId;";

                using (var command = CreateCommand(connection, transaction))
                {
                    command.CommandText = sql;
                    AddParameter(command, "@mitarbeiterId", mitarbeiterId);

                    object result = await command.ExecuteScalarAsync().ConfigureAwait(false);
                    // A non-null employee value is final, even when it is false. Only a missing
                    // row or a NULL value falls through to the global setting.
                    if (result != null && result != DBNull.Value)
                    {
                        // Comparing with true makes a value that converts to null count as false.
                        return ConvertToNullableBool(result) == true;
                    }
                }
            }

            // This fallback runs when the employee lookup was skipped or returned no usable value.
            var einstellungenColumns = await GetTableColumnsAsync(connection, transaction, provider, "Einstellungen").ConfigureAwait(false);
            activeColumn = ResolveFirstExistingColumn(einstellungenColumns, new[] { "MariaeHimmelfahrtAktiv", "MariäHimmelfahrtAktiv" });
            if (string.IsNullOrWhiteSpace(activeColumn))
            {
                return false;
            }

            string einstellungenTable = provider == DatabaseProvider.MySql ? "`Einstellungen`" : "dbo.Einstellungen";
            string fallbackActiveExpression = EscapeIdentifier(activeColumn, provider);
            // The global settings are read from the single row with Id 1, quoted per provider.
            string fallbackSql = provider == DatabaseProvider.MySql
                ? $"SELECT {fallbackActiveExpression} FROM {einstellungenTable} WHERE `Id` = 1 LIMIT 1;"
                : $"SELECT TOP 1 {fallbackActiveExpression} FROM {einstellungenTable} WHERE [Id] = 1;";

            using (var command = CreateCommand(connection, transaction))
            {
                command.CommandText = fallbackSql;

                object result = await command.ExecuteScalarAsync().ConfigureAwait(false);
                // Null, DBNull and values that do not convert to true all yield false.
                return result != null && result != DBNull.Value && ConvertToNullableBool(result) == true;
            }
        }

        /// <summary>
        /// Builds the German rejection text for a range with conflicting days and lists at most 20
        /// of them. For example, 25 conflicts give 20 dated lines plus "- und 5 weitere Konflikte".
        /// </summary>
        private static string BuildVacationConflictMessage(UrlaubszeitraumPlan plan)
        {
            var zeilen = plan.Konflikte
                .Take(20)
                .Select(x => $"- {x.Datum.ToString("dd.MM.yyyy", GermanCulture)}: {x.Hinweis}")
                .ToList();

            // zeilen holds only the taken conflicts at this point, so the difference is the number
            // left out.
            if (plan.Konflikte.Count > zeilen.Count)
            {
                zeilen.Add($"- und {(plan.Konflikte.Count - zeilen.Count).ToString(CultureInfo.InvariantCulture)} weitere Konflikte");
            }

            return "Der Urlaubszeitraum kann nicht gespeichert werden, weil an folgenden Arbeitstagen bereits andere Einträge vorhanden sind:" + Environment.NewLine + Environment.NewLine +
                   string.Join(Environment.NewLine, zeilen) + Environment.NewLine + Environment.NewLine +
                   "Bitte die vorhandenen Einträge zuerst prüfen.";
        }

        /// <summary>
        /// Builds the German summary after planning. It has a singular, zero or plural line for
        /// saved days, then counts for holidays, free days and days that already had vacation, each
        /// only when non-zero. Holiday details follow, capped at 10; for example, 12 holidays give
        /// 10 dated lines plus "- und 2 weitere Feiertage".
        /// </summary>
        private static string BuildVacationResultMessage(UrlaubszeitraumPlan plan, int gespeichert)
        {
            var zeilen = new List<string>();
            zeilen.Add(gespeichert == 1
                ? "1 Urlaubstag wurde gespeichert."
                : gespeichert == 0
                    ? "Es wurden keine neuen Urlaubstage gespeichert."
                    : gespeichert.ToString(CultureInfo.InvariantCulture) + " Urlaubstage wurden gespeichert.");

            if (plan.Feiertage.Count > 0)
            {
                zeilen.Add(plan.Feiertage.Count == 1
                    ? "1 Feiertag wurde nicht als Urlaubstag erfasst."
                    : plan.Feiertage.Count.ToString(CultureInfo.InvariantCulture) + " Feiertage wurden nicht als Urlaubstage erfasst.");
            }

            if (plan.FreieTage.Count > 0)
            {
                zeilen.Add(plan.FreieTage.Count == 1
                    ? "1 freier Tag laut Arbeitsplan wurde ausgelassen."
                    : plan.FreieTage.Count.ToString(CultureInfo.InvariantCulture) + " freie Tage laut Arbeitsplan wurden ausgelassen.");
            }

            if (plan.BereitsErfassteUrlaubstage.Count > 0)
            {
                zeilen.Add(plan.BereitsErfassteUrlaubstage.Count == 1
                    ? "1 bereits erfasster Urlaubstag wurde nicht doppelt angelegt."
                    : plan.BereitsErfassteUrlaubstage.Count.ToString(CultureInfo.InvariantCulture) + " bereits erfasste Urlaubstage wurden nicht doppelt angelegt.");
            }

            // The empty entry becomes a blank line after the join, which separates the counts from
            // the holiday list.
            if (plan.Feiertage.Count > 0)
            {
                zeilen.Add(string.Empty);
                zeilen.Add("Berücksichtigte Feiertage:");
                zeilen.AddRange(plan.Feiertage
                    .Take(10)
                    .Select(x => $"- {x.Datum.ToString("dd.MM.yyyy", GermanCulture)}: {x.Hinweis}"));

                if (plan.Feiertage.Count > 10)
                {
                    zeilen.Add($"- und {(plan.Feiertage.Count - 10).ToString(CultureInfo.InvariantCulture)} weitere Feiertage");
                }
            }

            return string.Join(Environment.NewLine, zeilen);
        }

        /// <summary>
        /// Only Saturday and Sunday are excluded; holidays are not considered here.
        /// </summary>
        private static bool IsWorkingDay(DateTime date)
        {
            return date.DayOfWeek != DayOfWeek.Saturday && date.DayOfWeek != DayOfWeek.Sunday;
        }

        /// <summary>
        /// Maps .NET's DayOfWeek, where Sunday is 0, to ISO numbering from Monday = 1 to Sunday =
        /// 7. Monday keeps its enum value 1, and Sunday becomes 7.
        /// </summary>
        private static int ZuIsoWochentag(DayOfWeek dayOfWeek)
        {
            return dayOfWeek == DayOfWeek.Sunday ? 7 : (int)dayOfWeek;
        }

        /// <summary>
        /// Saves one entry. A positive existingOpenEntryId completes that open entry; otherwise a
        /// new entry is inserted. All input normalization happens before the connection opens, and
        /// every failure after that rolls back and returns a Fail result instead of throwing.
        /// </summary>
        public async Task<OperationResult> SaveEntryAsync(
            int mitarbeiterId,
            DateTime datum,
            TimeSpan? beginn,
            TimeSpan? ende,
            int pauseMinuten,
            int existingOpenEntryId,
            string typ,
            int arbeitsort,
            int? projektId)
        {
            // The pause range is checked before any database work, so invalid input costs no
            // connection.
            if (pauseMinuten < 0 || pauseMinuten > 999)
            {
                return OperationResult.Fail("Pause muss zwischen 0 und 999 Minuten liegen.");
            }

            if (!IsSupportedEntryType(typ))
            {
                return OperationResult.Fail("Die ausgewählte Art ist ungültig.");
            }

            // The type is validated first and then normalized, so every later IstZeiteintrag check
            // and the stored value use the normalized form.
            typ = NormalizeEntryType(typ);
            // Only time entries keep a work location; every other type is forced to
            // ArbeitsortHelper.VorOrt.
            arbeitsort = IstZeiteintrag(typ)
                ? ArbeitsortHelper.Normalisieren(arbeitsort)
                : ArbeitsortHelper.VorOrt;

            // A project id of zero or less counts as no project, as does any project on a non-time
            // entry.
            if (!IstZeiteintrag(typ) || projektId.GetValueOrDefault() <= 0)
            {
                projektId = null;
            }

            // Non-time entries carry no start, end or pause, whatever the caller passed.
            if (!IstZeiteintrag(typ))
            {
                beginn = null;
                ende = null;
                pauseMinuten = 0;
                projektId = null;
            }

            // The module check runs only when a project is still set. If the module is not
            // enabled, the project is dropped silently instead of failing the save.
            if (projektId.HasValue && !await IsProjektarbeitModulFreigeschaltetAsync().ConfigureAwait(false))
            {
                projektId = null;
            }

            DatabaseSettings settings = await _settingsStore.LoadAsync().ConfigureAwait(false);

            // Serializable isolation keeps the restriction checks and the write consistent within
            // one transaction, and the connection is opened without creating a server.
            using (DbConnection connection = await _connectionFactory.CreateOpenConnectionAsync(settings, allowServerCreation: false).ConfigureAwait(false))
            using (DbTransaction transaction = connection.BeginTransaction(IsolationLevel.Serializable))
            {
                // lockAcquired lets the finally block release only a lock this call actually took.
                bool lockAcquired = false;
                try
                {
                    // When an open entry is completed, the restriction is checked against that
                    // entry's stored date, not against the datum argument.
                    if (existingOpenEntryId > 0)
                    {
                        ZeiteintragRecord existing = await GetEntryByIdInternalAsync(connection, transaction, settings.Provider, existingOpenEntryId).ConfigureAwait(false);
                        // The entry must exist, belong to the same employee and still be open;
                        // otherwise nothing is changed.
                        if (existing == null || existing.MitarbeiterId != mitarbeiterId || !existing.IsOffen)
                        {
                            transaction.Rollback();
                            return OperationResult.Fail("Der offene Eintrag konnte nicht geladen werden oder ist bereits abgeschlossen.");
                        }

                        string openEntryRestriction = await GetOpenEntryCompletionRestrictionInternalAsync(
                            connection,
                            transaction,
                            settings.Provider,
                            mitarbeiterId,
                            existing.Datum).ConfigureAwait(false);

                        if (!string.IsNullOrWhiteSpace(openEntryRestriction))
                        {
                            transaction.Rollback();
                            return OperationResult.Fail(openEntryRestriction);
                        }
                    }
                    else
                    {
                        // A new entry is checked against the date it will be saved on.
                        string editRestriction = await GetEmployeeEditRestrictionInternalAsync(
                            connection,
                            transaction,
                            settings.Provider,
                            mitarbeiterId,
                            datum).ConfigureAwait(false);

                        if (!string.IsNullOrWhiteSpace(editRestriction))
                        {
                            transaction.Rollback();
                            return OperationResult.Fail(editRestriction);
                        }
                    }

                    // The lock is taken after the restriction checks, so those early returns have
                    // nothing to release.
                    lockAcquired = await AcquireUserSaveLockAsync(connection, transaction, settings.Provider, mitarbeiterId).ConfigureAwait(false);
                    if (!lockAcquired)
                    {
                        transaction.Rollback();
                        return OperationResult.Fail("Der Benutzer wird gerade in einer anderen Sitzung gespeichert. Bitte erneut versuchen.");
                    }

                    OperationResult result;
                    if (existingOpenEntryId > 0)
                    {
                        // This check fails after the lock is held, and the finally block still
                        // releases the lock.
                        if (!IstZeiteintrag(typ))
                        {
                            transaction.Rollback();
                            return OperationResult.Fail("Ein offener Arbeitseintrag kann nur als Arbeit oder Gleitzeit bearbeitet werden.");
                        }

                        // beginn is not passed here; completing an open entry supplies end, pause,
                        // type, location and project.
                        result = await UpdateOpenEntryAsync(
                            connection,
                            transaction,
                            settings.Provider,
                            mitarbeiterId,
                            datum,
                            ende,
                            pauseMinuten,
                            existingOpenEntryId,
                            typ,
                            arbeitsort,
                            projektId).ConfigureAwait(false);
                    }
                    else
                    {
                        result = await InsertNewEntryAsync(
                            connection,
                            transaction,
                            settings.Provider,
                            mitarbeiterId,
                            datum,
                            beginn,
                            ende,
                            pauseMinuten,
                            typ,
                            arbeitsort,
                            projektId).ConfigureAwait(false);
                    }

                    // A failed insert or update result is rolled back, so partial writes from it
                    // are undone.
                    if (!result.Success)
                    {
                        transaction.Rollback();
                        return result;
                    }

                    transaction.Commit();
                    return result;
                }
                catch (Exception ex)
                {
                    // A failing rollback is ignored, so the caller sees the original exception
                    // message.
                    try { transaction.Rollback(); } catch { }
                    return OperationResult.Fail("Der Eintrag konnte nicht gespeichert werden: " + ex.Message);
                }
                finally
                {
                    // The lock is released with the same connection and transaction after the
                    // commit or rollback has run.
                    if (lockAcquired)
                    {
                        await ReleaseUserSaveLockAsync(connection, transaction, settings.Provider, mitarbeiterId).ConfigureAwait(false);
                    }
                }
            }
        }

        /// <summary>
        /// Records vacation for every planned day from von to bis inclusive. Either every planned
        /// day is written in one transaction, or none is when a conflict, restriction or error
        /// occurs.
        /// </summary>
        public async Task<OperationResult> SaveVacationRangeAsync(int mitarbeiterId, DateTime von, DateTime bis)
        {
            // Times are stripped so the day loop and the comparisons work on whole dates; von
            // equal to bis means a single day.
            von = von.Date;
            bis = bis.Date;

            if (mitarbeiterId <= 0)
            {
                return OperationResult.Fail("Der angemeldete Mitarbeiter konnte nicht ermittelt werden.");
            }

            if (bis < von)
            {
                return OperationResult.Fail("Das Bis-Datum darf nicht vor dem Von-Datum liegen.");
            }

            DatabaseSettings settings = await _settingsStore.LoadAsync().ConfigureAwait(false);

            using (DbConnection connection = await _connectionFactory.CreateOpenConnectionAsync(settings, allowServerCreation: false).ConfigureAwait(false))
            using (DbTransaction transaction = connection.BeginTransaction(IsolationLevel.Serializable))
            {
                bool lockAcquired = false;

                try
                {
                    // Here the lock is taken before any reads, so building the contexts and the
                    // later inserts all run under it.
                    lockAcquired = await AcquireUserSaveLockAsync(connection, transaction, settings.Provider, mitarbeiterId).ConfigureAwait(false);
                    if (!lockAcquired)
                    {
                        transaction.Rollback();
                        return OperationResult.Fail("Ihre Einträge werden gerade in einer anderen Sitzung gespeichert. Bitte erneut versuchen.");
                    }

                    // An open entry on any date blocks the whole range until it is completed.
                    ZeiteintragRecord offenerEintrag = await GetLatestOpenEntryInternalAsync(connection, transaction, settings.Provider, mitarbeiterId).ConfigureAwait(false);
                    if (offenerEintrag != null)
                    {
                        transaction.Rollback();
                        return OperationResult.Fail("Gehen vom " + offenerEintrag.KurzDatumText + " fehlt, bitte zuerst abschließen.");
                    }

                    // One range query loads all existing entries, and grouping by date gives each
                    // day a direct lookup.
                    IReadOnlyList<ZeiteintragRecord> tagesEintraege = await GetEntriesInRangeInternal(connection, transaction, settings.Provider, mitarbeiterId, von, bis, excludeIds: false).ConfigureAwait(false);
                    var eintraegeNachDatum = tagesEintraege
                        .GroupBy(x => x.Datum.Date)
                        .ToDictionary(x => x.Key, x => x.ToList());

                    bool mariaHimmelfahrtAktiv = await LoadMariaeHimmelfahrtAktivAsync(connection, transaction, settings.Provider, mitarbeiterId).ConfigureAwait(false);
                    // The cache is shared between the context loop and the insert loop, so target
                    // hours for the same date can be reused.
                    var sollstundenCache = new SollstundenBerechnungCache();
                    var kontexte = new Dictionary<DateTime, UrlaubsTagKontext>();

                    // The loop includes both ends and covers weekends too, so the planner's lookup
                    // below finds a context for each date from von to bis.
                    for (DateTime datum = von; datum <= bis; datum = datum.AddDays(1))
                    {
                        List<ZeiteintragRecord> tageseintraege;
                        if (!eintraegeNachDatum.TryGetValue(datum.Date, out tageseintraege))
                        {
                            tageseintraege = new List<ZeiteintragRecord>();
                        }

                        string feiertagsname;
                        // A day counts as a holiday when the calendar computes one or when a
                        // stored holiday entry exists. A stored holiday without a computed name
                        // gets the generic name "Feiertag".
                        bool berechneterFeiertag = Feiertagskalender.IstBayerischerFeiertag(datum, mariaHimmelfahrtAktiv, out feiertagsname);
                        ZeiteintragRecord gespeicherterFeiertag = tageseintraege.FirstOrDefault(x => x.IsFeiertag);
                        if (gespeicherterFeiertag != null && string.IsNullOrWhiteSpace(feiertagsname))
                        {
                            feiertagsname = "Feiertag";
                        }

                        // Conflicts are all entries that are neither vacation nor holiday, reduced
                        // to distinct normalized type names ignoring case. For example, two work
                        // entries on one day produce the name once, giving "Vorhanden: " followed
                        // by that type.
                        var konflikte = tageseintraege
                            .Where(x => !x.IsUrlaub && !x.IsFeiertag)
                            .Select(x => NormalizeEntryType(x.Typ))
                            .Where(x => !string.IsNullOrWhiteSpace(x))
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .ToList();

                        kontexte[datum.Date] = new UrlaubsTagKontext
                        {
                            Datum = datum.Date,
                            SollStunden = await LoadEmployeeTargetHoursAsync(connection, transaction, settings.Provider, mitarbeiterId, datum, sollstundenCache).ConfigureAwait(false),
                            IstFeiertag = berechneterFeiertag || gespeicherterFeiertag != null,
                            Feiertagsname = feiertagsname ?? string.Empty,
                            UrlaubBereitsErfasst = tageseintraege.Any(x => x.IsUrlaub),
                            Konfliktbeschreibung = konflikte.Count == 0 ? string.Empty : "Vorhanden: " + string.Join(", ", konflikte)
                        };
                    }

                    // The planner decides which days become vacation, holidays, free days, days
                    // already recorded or conflicts, using only the contexts built above.
                    UrlaubszeitraumPlan plan = new UrlaubszeitraumPlaner().Planen(von, bis, datum => kontexte[datum.Date]);
                    // A single conflicting day rejects the whole range before anything is written.
                    if (plan.Konflikte.Count > 0)
                    {
                        transaction.Rollback();
                        return OperationResult.Fail(BuildVacationConflictMessage(plan));
                    }

                    // With no days to save, the result is still Ok with the summary; the rollback
                    // only ends the unused transaction.
                    if (plan.Urlaubstage.Count == 0)
                    {
                        transaction.Rollback();
                        return OperationResult.Ok(BuildVacationResultMessage(plan, 0));
                    }

                    var einschraenkungen = new List<string>();
                    // Restrictions are collected for every planned day before any insert, so one
                    // blocked date stops the whole range. The message lists up to 20 dates plus a
                    // count of the rest.
                    foreach (UrlaubsTagErgebnis urlaubstag in plan.Urlaubstage.OrderBy(x => x.Datum))
                    {
                        string restriction = await GetEmployeeEditRestrictionInternalAsync(
                            connection,
                            transaction,
                            settings.Provider,
                            mitarbeiterId,
                            urlaubstag.Datum).ConfigureAwait(false);

                        if (!string.IsNullOrWhiteSpace(restriction))
                        {
                            einschraenkungen.Add(urlaubstag.Datum.ToString("dd.MM.yyyy", GermanCulture) + ": " + restriction);
                        }
                    }

                    if (einschraenkungen.Count > 0)
                    {
                        transaction.Rollback();
                        return OperationResult.Fail("Der Urlaubszeitraum kann an folgenden Tagen nicht gespeichert werden:" + Environment.NewLine + Environment.NewLine +
                                                    string.Join(Environment.NewLine, einschraenkungen.Take(20)) +
                                                    (einschraenkungen.Count > 20 ? Environment.NewLine + "- und " + (einschraenkungen.Count - 20).ToString(CultureInfo.InvariantCulture) + " weitere Tage" : string.Empty));
                    }

                    // Vacation rows have no start or end, zero pause and Arbeitsort 0, and their
                    // effective hours equal the day's target hours.
                    const string einfuegenSql =
        @"INSERT INTO Zeiteintraege
(MitarbeiterId, Datum, Beginn, Ende, PauseMinuten, EffektivStunden, Typ, Arbeitsort, Notiz)
VALUES
(@mitarbeiterId, @datum, NULL, NULL, 0, @effektivStunden, @typ, 0, @notiz);";

                    int gespeichert = 0;
                    foreach (UrlaubsTagErgebnis urlaubstag in plan.Urlaubstage.OrderBy(x => x.Datum))
                    {
                        // Each day is read again just before its insert, and a new conflicting
                        // entry aborts everything.
                        IReadOnlyList<ZeiteintragRecord> aktuelleTageseintraege = await GetEntriesInRangeInternal(connection, transaction, settings.Provider, mitarbeiterId, urlaubstag.Datum, urlaubstag.Datum, excludeIds: false).ConfigureAwait(false);
                        ZeiteintragRecord vorhandenerUrlaub = aktuelleTageseintraege.FirstOrDefault(x => x.IsUrlaub);
                        // Any non-vacation entry, holiday entries included, counts as a conflict,
                        // and the rollback also discards days already inserted in this loop.
                        ZeiteintragRecord konflikt = aktuelleTageseintraege.FirstOrDefault(x => !x.IsUrlaub);
                        if (konflikt != null)
                        {
                            transaction.Rollback();
                            return OperationResult.Fail("Am " + urlaubstag.Datum.ToString("dd.MM.yyyy", GermanCulture) + " wurde zwischenzeitlich ein Eintrag vom Typ " + NormalizeEntryType(konflikt.Typ) + " angelegt.");
                        }

                        // A day that already has vacation is skipped and not counted, which keeps
                        // vacation from being saved twice.
                        if (vorhandenerUrlaub != null)
                        {
                            continue;
                        }

                        // Days whose target hours are zero or less get no row and are not counted
                        // in gespeichert.
                        decimal effektivStunden = await LoadEmployeeTargetHoursAsync(connection, transaction, settings.Provider, mitarbeiterId, urlaubstag.Datum, sollstundenCache).ConfigureAwait(false);
                        if (effektivStunden <= 0m)
                        {
                            continue;
                        }

                        using (DbCommand command = CreateCommand(connection, transaction))
                        {
                            command.CommandType = CommandType.Text;
                            command.CommandText = einfuegenSql;
                            AddParameter(command, "@mitarbeiterId", mitarbeiterId);
                            AddParameter(command, "@datum", urlaubstag.Datum.Date);
                            AddParameter(command, "@effektivStunden", effektivStunden);
                            AddParameter(command, "@typ", "Urlaub");
                            AddParameter(command, "@notiz", "Urlaub über das Mitarbeitermodul erfasst");

                            await command.ExecuteNonQueryAsync().ConfigureAwait(false);
                        }

                        // gespeichert counts only rows actually inserted, and the result message
                        // reports that number.
                        gespeichert++;
                    }

                    // Commit happens once after all days, so every inserted row is kept together.
                    transaction.Commit();
                    return OperationResult.Ok(BuildVacationResultMessage(plan, gespeichert));
                }
                catch (Exception ex)
                {
                    // A failing rollback is ignored, so the caller sees the original exception
                    // message.
                    try { transaction.Rollback(); } catch { }
                    return OperationResult.Fail("Der Urlaubszeitraum konnte nicht gespeichert werden: " + ex.Message);
                }
                finally
                {
                    if (lockAcquired)
                    {
                        await ReleaseUserSaveLockAsync(connection, transaction, settings.Provider, mitarbeiterId).ConfigureAwait(false);
                    }
                }
            }
        }
    }
}

/*
 * Saves time and absence entries for one employee. The public update method first checks and
 * normalizes its input. It then opens a serializable transaction, checks edit restrictions, takes
 * a per-employee save lock, loads the stored row and checks who owns it, and hands off to a
 * work-time or absence update. Work-time writes (update, closing an open entry, insert) share one
 * sequence: build a probe record, run rule validation and stop on the first error-level violation,
 * compute effective hours, normalize the project id, write the row, then record the remaining
 * violations in the audit. Absence writes instead check same-day conflicts and store the
 * employee's target hours with no times, pause or project. The private helpers run on the caller's
 * connection and transaction and leave commit and rollback to the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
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
        /// Public entry point for changing a stored entry. Input checks that need no database run
        /// first, so invalid input fails before a connection is opened.
        /// </summary>
        public async Task<OperationResult> UpdateExistingEntryAsync(
            int mitarbeiterId,
            int entryId,
            DateTime datum,
            TimeSpan? beginn,
            TimeSpan? ende,
            int pauseMinuten,
            string typ,
            int arbeitsort,
            int? projektId)
        {
            // Ids of zero or below can never match a stored row, so they are rejected at once.
            if (entryId <= 0)
                return OperationResult.Fail("Der zu aktualisierende Eintrag konnte nicht ermittelt werden.");

            // Accepts 0 through 999 inclusive. For example, 1000 or -1 fails here, while 999
            // passes on to the effective-hours check further down.
            if (pauseMinuten < 0 || pauseMinuten > 999)
                return OperationResult.Fail("Pause muss zwischen 0 und 999 Minuten liegen.");

            if (!IsSupportedEntryType(typ))
                return OperationResult.Fail("Die ausgewählte Art ist ungültig.");

            // The type is normalized before any IstZeiteintrag check, so every later branch sees
            // the normalized spelling.
            typ = NormalizeEntryType(typ);
            // Only work-time entries keep a chosen place. Absences are forced to
            // ArbeitsortHelper.VorOrt.
            arbeitsort = IstZeiteintrag(typ) ? ArbeitsortHelper.Normalisieren(arbeitsort) : ArbeitsortHelper.VorOrt;
            // A project is kept only for work-time entries with a positive id. For example,
            // projektId 0 on a work entry becomes null, and projektId 5 on an absence also becomes
            // null.
            projektId = IstZeiteintrag(typ) && projektId.GetValueOrDefault() > 0 ? projektId : null;

            // Abwesenheiten bleiben ganztägig. Projektarbeit und Projektbuchungen gehören ausschließlich zu Arbeitszeiten.
            if (!IstZeiteintrag(typ))
            {
                // Clearing the times and pause here makes SindZeitdatenUnveraendert and
                // UpdateAbsenceEntryAsync see an absence with no times. The absence UPDATE also
                // writes NULL times on its own.
                beginn = null;
                ende = null;
                pauseMinuten = 0;
                projektId = null;
            }

            // When the project module is not unlocked, the project is dropped quietly and the save
            // continues without one, rather than failing.
            if (projektId != null && !await IsProjektarbeitModulFreigeschaltetAsync().ConfigureAwait(false))
                projektId = null;

            DatabaseSettings settings = await _settingsStore.LoadAsync().ConfigureAwait(false);
            // The restriction checks, the ownership check, the conflict checks and the write all
            // run in this one serializable transaction, so they all read the same data.
            using (DbConnection connection = await _connectionFactory.CreateOpenConnectionAsync(settings, false).ConfigureAwait(false))
            using (DbTransaction transaction = connection.BeginTransaction(IsolationLevel.Serializable))
            {
                // Declared outside the try so the finally block knows whether a lock exists to
                // release, including after early returns and exceptions.
                bool lockAcquired = false;
                try
                {
                    // The first restriction check is against the new target date. A non-blank
                    // string means editing is not allowed, and that string is returned to the user
                    // as the message.
                    string restriction = await GetEmployeeEditRestrictionInternalAsync(connection, transaction, settings.Provider, mitarbeiterId, datum).ConfigureAwait(false);
                    if (!string.IsNullOrWhiteSpace(restriction))
                    {
                        transaction.Rollback();
                        return OperationResult.Fail(restriction);
                    }

                    // The save lock is per employee. When another session holds it, the method
                    // fails with a retry message instead of waiting.
                    lockAcquired = await AcquireUserSaveLockAsync(connection, transaction, settings.Provider, mitarbeiterId).ConfigureAwait(false);
                    if (!lockAcquired)
                    {
                        transaction.Rollback();
                        return OperationResult.Fail("Der Benutzer wird gerade in einer anderen Sitzung gespeichert. Bitte erneut versuchen.");
                    }

                    ZeiteintragRecord existingEntry = await GetEntryByIdInternalAsync(connection, transaction, settings.Provider, entryId).ConfigureAwait(false);
                    // An entry that belongs to another employee is reported the same way as a
                    // missing one, so the id alone cannot be used to change someone else's row.
                    if (existingEntry == null || existingEntry.MitarbeiterId != mitarbeiterId)
                    {
                        transaction.Rollback();
                        return OperationResult.Fail("Der Eintrag konnte nicht geladen werden.");
                    }

                    // The second restriction check uses the stored date. Moving an entry needs
                    // both days to be open. For example, an entry stored on a restricted day and
                    // moved to an open day passes the first check but fails here.
                    restriction = await GetEmployeeEditRestrictionInternalAsync(connection, transaction, settings.Provider, mitarbeiterId, existingEntry.Datum).ConfigureAwait(false);
                    if (!string.IsNullOrWhiteSpace(restriction))
                    {
                        transaction.Rollback();
                        return OperationResult.Fail(restriction);
                    }

                    // Computed from the stored row before any write, so the comparison is against
                    // the state before this update.
                    bool zeitdatenUnveraendert = SindZeitdatenUnveraendert(existingEntry, datum, beginn, ende, pauseMinuten, typ);
                    OperationResult result;
                    // The new type decides the branch. A stored work entry can become an absence
                    // and the reverse, because both branches rewrite every relevant column.
                    if (IstZeiteintrag(typ))
                    {
                        result = await UpdateWorkEntryAsync(connection, transaction, settings.Provider, mitarbeiterId, entryId, datum, beginn, ende, pauseMinuten, typ, arbeitsort, projektId, existingEntry.ProjektId, zeitdatenUnveraendert).ConfigureAwait(false);
                    }
                    else
                    {
                        result = await UpdateAbsenceEntryAsync(connection, transaction, settings.Provider, mitarbeiterId, entryId, datum, typ).ConfigureAwait(false);
                    }

                    // A failed helper result can come after partial work in this transaction, so
                    // it is rolled back rather than committed.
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
                    // The rollback is wrapped in its own try so that a second error, for example
                    // from a broken connection, does not hide the original exception message
                    // returned below.
                    try { transaction.Rollback(); } catch { }
                    return OperationResult.Fail($"Der Eintrag konnte nicht aktualisiert werden: {ex.Message}");
                }
                finally
                {
                    // Runs after Commit or Rollback on every path where the lock was taken, using
                    // the same connection and transaction objects.
                    if (lockAcquired)
                        await ReleaseUserSaveLockAsync(connection, transaction, settings.Provider, mitarbeiterId).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Updates a stored entry as work time, on the caller's transaction. Rule validation is
        /// skipped when only place, type or project changed.
        /// </summary>
        private async Task<OperationResult> UpdateWorkEntryAsync(
            DbConnection connection,
            DbTransaction transaction,
            DatabaseProvider provider,
            int mitarbeiterId,
            int entryId,
            DateTime datum,
            TimeSpan? beginn,
            TimeSpan? ende,
            int pauseMinuten,
            string typ,
            int arbeitsort,
            int? projektId,
            int? bestehendeProjektId,
            bool zeitdatenUnveraendert)
        {
            // An open entry may lack an end time, but a work entry without a start cannot be
            // saved.
            if (beginn == null)
                return OperationResult.Fail("Für einen Arbeitseintrag muss zuerst eine Komme-Zeit gesetzt werden.");

            // Probe record built from the new values with the real entry id, so validation can
            // tell this row apart from the employee's other entries.
            ZeiteintragRecord pruefEntry = new ZeiteintragRecord
            {
                Id = entryId,
                MitarbeiterId = mitarbeiterId,
                Datum = datum.Date,
                Beginn = beginn,
                Ende = ende,
                PauseMinuten = pauseMinuten,
                Arbeitsort = ArbeitsortHelper.Normalisieren(arbeitsort),
                Typ = typ
            };

            // Starts empty. When the time data is unchanged, no violations reach the note or the
            // audit below.
            IReadOnlyList<ArbeitszeitRegelViolation> violations = new List<ArbeitszeitRegelViolation>();
            if (!zeitdatenUnveraendert)
            {
                violations = await ValidateEntryBeforeSaveAsync(connection, transaction, provider, pruefEntry, false).ConfigureAwait(false);
                // Only violations with severity Fehler block the save. The first such violation
                // supplies the message, and any other severities are kept and saved with the
                // entry.
                ArbeitszeitRegelViolation blocking = violations.FirstOrDefault(x => x.Severity == ArbeitszeitRegelSeverity.Fehler);
                if (blocking != null)
                    return OperationResult.Fail(blocking.Meldung);
            }

            // A null result is treated as a pause that is not shorter than the recorded span, and
            // the save is refused.
            decimal? effektivStunden = CalculateEffectiveHours(beginn, ende, pauseMinuten);
            if (effektivStunden == null)
                return OperationResult.Fail("Die Pause darf nicht größer oder gleich der erfassten Arbeitszeit sein.");

            // The stored project id is passed in together with the new one, so the project
            // normalization also sees the entry's current assignment.
            projektId = await NormalizeProjektIdForSaveAsync(connection, transaction, provider, datum, arbeitsort, projektId, bestehendeProjektId).ConfigureAwait(false);

            using (DbCommand command = CreateCommand(connection, transaction))
            {
                command.CommandType = CommandType.Text;
                // The MitarbeiterId condition in WHERE repeats the ownership check at database
                // level.
                command.CommandText =
                    "UPDATE Zeiteintraege\nSET Datum = @datum,\n    Beginn = @beginn,\n    Ende = @ende,\n    PauseMinuten = @pauseMinuten,\n    EffektivStunden = @effektivStunden,\n    Typ = @typ,\n    Arbeitsort = @arbeitsort,\n    ProjektId = @projektId,\n    Notiz = @notiz\nWHERE Id = @id AND MitarbeiterId = @mitarbeiterId;";

                AddParameter(command, "@id", entryId);
                AddParameter(command, "@mitarbeiterId", mitarbeiterId);
                AddParameter(command, "@datum", datum.Date);
                AddParameter(command, "@beginn", beginn);
                AddParameter(command, "@ende", ende);
                AddParameter(command, "@pauseMinuten", pauseMinuten);
                AddParameter(command, "@effektivStunden", effektivStunden.Value);
                AddParameter(command, "@typ", typ);
                AddParameter(command, "@arbeitsort", ArbeitsortHelper.Normalisieren(arbeitsort));
                // Null, zero and negative project ids are all written as NULL.
                AddParameter(command, "@projektId", projektId.HasValue && projektId.Value > 0 ? (object)projektId.Value : DBNull.Value);
                // The note records that the change came from the employee module and receives the
                // remaining non-blocking violations.
                AddParameter(command, "@notiz", ErstelleMitarbeitermodulNotiz("Aktualisiert über Mitarbeitermodul", violations));

                int affectedRows = await command.ExecuteNonQueryAsync().ConfigureAwait(false);
                // Zero affected rows, for example when the row disappeared, is a failure result,
                // which the caller rolls back.
                if (affectedRows <= 0)
                    return OperationResult.Fail("Der Eintrag konnte nicht aktualisiert werden.");

                // Called only after a successful update, so audit rows always refer to a row that
                // was written.
                await SpeichereRegeluebersteuerungImAuditAsync(connection, transaction, provider, mitarbeiterId, entryId, datum.Date, violations).ConfigureAwait(false);
                return OperationResult.Ok("Der Zeiteintrag wurde aktualisiert.");
            }
        }

        /// <summary>
        /// Completes the employee's open entry (Gehe). The stored date and start stay as they are;
        /// end, pause, type, place and project come from the input.
        /// </summary>
        private async Task<OperationResult> UpdateOpenEntryAsync(
            DbConnection connection,
            DbTransaction transaction,
            DatabaseProvider provider,
            int mitarbeiterId,
            DateTime datum,
            TimeSpan? ende,
            int pauseMinuten,
            int existingOpenEntryId,
            string typ,
            int arbeitsort,
            int? projektId)
        {
            // The entry must still be open and belong to the employee. An entry already closed
            // elsewhere is rejected before any validation runs.
            ZeiteintragRecord existing = await GetEntryByIdInternalAsync(connection, transaction, provider, existingOpenEntryId).ConfigureAwait(false);
            if (existing == null || existing.MitarbeiterId != mitarbeiterId || !existing.IsOffen)
                return OperationResult.Fail("Der offene Eintrag konnte nicht geladen werden oder ist bereits abgeschlossen.");

            // Closing requires an end time, the reverse of UpdateWorkEntryAsync, which requires a
            // start.
            if (ende == null)
                return OperationResult.Fail("Für den Abschluss des offenen Eintrags muss eine Gehe-Zeit gesetzt werden.");

            // Date and start come from the stored entry, not from the datum parameter, so only the
            // end side of the entry changes.
            ZeiteintragRecord pruefEntry = new ZeiteintragRecord
            {
                Id = existing.Id,
                MitarbeiterId = mitarbeiterId,
                Datum = existing.Datum.Date,
                Beginn = existing.Beginn,
                Ende = ende,
                PauseMinuten = pauseMinuten,
                Arbeitsort = ArbeitsortHelper.Normalisieren(arbeitsort),
                Typ = typ,
                IstAbschlussOffenerEintrag = true
            };

            // Validation always runs when closing an entry. The closing flag is passed both on the
            // record and as an argument.
            IReadOnlyList<ArbeitszeitRegelViolation> violations = await ValidateEntryBeforeSaveAsync(connection, transaction, provider, pruefEntry, istAbschlussOffenerEintrag: true).ConfigureAwait(false);
            ArbeitszeitRegelViolation blocking = violations.FirstOrDefault(x => x.Severity == ArbeitszeitRegelSeverity.Fehler);
            if (blocking != null)
                return OperationResult.Fail(blocking.Meldung);

            // Uses the stored start, so the hours match what is actually written. For example, a
            // stored 08:00 start, an end of 16:30 and a 30-minute pause give the span from 08:00
            // to 16:30 less the pause.
            decimal? effektivStunden = CalculateEffectiveHours(existing.Beginn, ende, pauseMinuten);
            if (effektivStunden == null)
                return OperationResult.Fail("Die Pause darf nicht größer oder gleich der erfassten Arbeitszeit sein.");

            // The entry's stored date is used for project normalization, matching the date that
            // stays on the row.
            projektId = await NormalizeProjektIdForSaveAsync(connection, transaction, provider, existing.Datum, arbeitsort, projektId, existing.ProjektId).ConfigureAwait(false);

            using (DbCommand command = CreateCommand(connection, transaction))
            {
                command.CommandType = CommandType.Text;
                // Ende IS NULL keeps a second session from closing the same entry twice.
                command.CommandText =
                    "UPDATE Zeiteintraege\nSET Ende = @ende,\n    PauseMinuten = @pauseMinuten,\n    EffektivStunden = @effektivStunden,\n    Typ = @typ,\n    Arbeitsort = @arbeitsort,\n    ProjektId = @projektId,\n    Notiz = @notiz\nWHERE Id = @id AND MitarbeiterId = @mitarbeiterId AND Ende IS NULL;";

                AddParameter(command, "@id", existing.Id);
                AddParameter(command, "@mitarbeiterId", mitarbeiterId);
                AddParameter(command, "@ende", ende);
                AddParameter(command, "@pauseMinuten", pauseMinuten);
                AddParameter(command, "@effektivStunden", effektivStunden.Value);
                AddParameter(command, "@typ", typ);
                AddParameter(command, "@arbeitsort", ArbeitsortHelper.Normalisieren(arbeitsort));
                AddParameter(command, "@projektId", projektId.HasValue && projektId.Value > 0 ? (object)projektId.Value : DBNull.Value);
                AddParameter(command, "@notiz", ErstelleMitarbeitermodulNotiz("Abgeschlossen über Mitarbeitermodul", violations));

                int affectedRows = await command.ExecuteNonQueryAsync().ConfigureAwait(false);
                // Zero rows also covers the case where the Ende IS NULL condition no longer
                // matched because the entry had already been closed.
                if (affectedRows <= 0)
                    return OperationResult.Fail("Der offene Eintrag konnte nicht abgeschlossen werden.");

                await SpeichereRegeluebersteuerungImAuditAsync(connection, transaction, provider, mitarbeiterId, existing.Id, existing.Datum.Date, violations).ConfigureAwait(false);
                return OperationResult.Ok("Der Zeiteintrag wurde abgeschlossen.");
            }
        }

        /// <summary>
        /// Returns true only when both the stored type and the new type are work time and date,
        /// start, end and pause all match. For example, a stored 08:00–16:00 entry with a 30-minute
        /// pause, resaved with the same times but a new place, returns true. Changes to type
        /// between work types, place or project do not count.
        /// </summary>
        private static bool SindZeitdatenUnveraendert(ZeiteintragRecord bestehenderEintrag, DateTime datum, TimeSpan? beginn, TimeSpan? ende, int pauseMinuten, string typ)
        {
            // A null stored entry, or an absence on either side, always counts as changed, which
            // forces full validation.
            if (bestehenderEintrag == null || !IstZeiteintrag(bestehenderEintrag.Typ) || !IstZeiteintrag(typ))
                return false;

            // Dates are compared without their time part. Nullable TimeSpan equality treats two
            // nulls as equal, so two open entries with matching starts compare as unchanged.
            return bestehenderEintrag.Datum.Date == datum.Date
                && bestehenderEintrag.Beginn == beginn
                && bestehenderEintrag.Ende == ende
                && bestehenderEintrag.PauseMinuten == pauseMinuten;
        }

        /// <summary>
        /// Rewrites a stored entry as a full-day absence, on the caller's transaction.
        /// </summary>
        private async Task<OperationResult> UpdateAbsenceEntryAsync(
            DbConnection connection,
            DbTransaction transaction,
            DatabaseProvider provider,
            int mitarbeiterId,
            int entryId,
            DateTime datum,
            string typ)
        {
            // The entry being updated is excluded from the conflict search, so an absence does not
            // conflict with its own current row.
            string konflikt = await PruefeAbwesenheitsKonfliktAsync(connection, transaction, provider, mitarbeiterId, datum, typ, entryId).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(konflikt))
                return OperationResult.Fail(konflikt);

            // The employee's target hours for that day become the absence's effective hours. A day
            // with 0 or fewer target hours cannot hold an absence.
            decimal sollStunden = await LoadEmployeeTargetHoursAsync(connection, transaction, provider, mitarbeiterId, datum).ConfigureAwait(false);
            if (sollStunden <= 0)
                return OperationResult.Fail($"Für {datum.ToString("dd.MM.yyyy", GermanCulture)} ist kein Soll-Arbeitstag hinterlegt. {typ} kann für diesen Tag nicht erfasst werden.");

            using (DbCommand command = CreateCommand(connection, transaction))
            {
                command.CommandType = CommandType.Text;
                // Times and project are cleared and the place is set to 0 directly in SQL, so
                // parameters cannot leave old work values on the row.
                command.CommandText =
                    "UPDATE Zeiteintraege\nSET Datum = @datum,\n    Beginn = NULL,\n    Ende = NULL,\n    PauseMinuten = 0,\n    EffektivStunden = @effektivStunden,\n    Typ = @typ,\n    Arbeitsort = 0,\n    ProjektId = NULL,\n    Notiz = @notiz\nWHERE Id = @id AND MitarbeiterId = @mitarbeiterId;";

                AddParameter(command, "@id", entryId);
                AddParameter(command, "@mitarbeiterId", mitarbeiterId);
                AddParameter(command, "@datum", datum.Date);
                AddParameter(command, "@effektivStunden", sollStunden);
                AddParameter(command, "@typ", typ);
                // The note uses a fixed text with the type, with no violation details, because
                // absences are not run through rule validation.
                AddParameter(command, "@notiz", $"{typ} aktualisiert über Mitarbeitermodul");

                int affectedRows = await command.ExecuteNonQueryAsync().ConfigureAwait(false);
                return affectedRows > 0
                    ? OperationResult.Ok($"{typ} wurde aktualisiert.")
                    : OperationResult.Fail("Der Eintrag konnte nicht aktualisiert werden.");
            }
        }

        /// <summary>
        /// Inserts a new entry on the caller's transaction. Absences are handed to
        /// InsertAbsenceEntryAsync, and work time goes through validation, hours and project
        /// normalization.
        /// </summary>
        private async Task<OperationResult> InsertNewEntryAsync(
            DbConnection connection,
            DbTransaction transaction,
            DatabaseProvider provider,
            int mitarbeiterId,
            DateTime datum,
            TimeSpan? beginn,
            TimeSpan? ende,
            int pauseMinuten,
            string typ,
            int arbeitsort,
            int? projektId)
        {
            if (!IsSupportedEntryType(typ))
                return OperationResult.Fail("Die ausgewählte Art ist ungültig.");

            // Normalized here because this method does not go through the normalization in
            // UpdateExistingEntryAsync.
            typ = NormalizeEntryType(typ);

            if (!IstZeiteintrag(typ))
                return await InsertAbsenceEntryAsync(connection, transaction, provider, mitarbeiterId, datum, typ).ConfigureAwait(false);

            if (beginn == null)
                return OperationResult.Fail("Für einen neuen Eintrag muss zuerst eine Komme-Zeit gesetzt werden.");

            // Any open entry of the employee blocks a new work entry until it is closed. The
            // message shows that entry's short date.
            ZeiteintragRecord offenerEintrag = await GetLatestOpenEntryInternalAsync(connection, transaction, provider, mitarbeiterId).ConfigureAwait(false);
            if (offenerEintrag != null)
                return OperationResult.Fail($"Gehen vom {offenerEintrag.KurzDatumText} fehlt, bitte abschließen.");

            // Id 0 marks the probe as a new row that has no stored counterpart yet.
            ZeiteintragRecord pruefEntry = new ZeiteintragRecord
            {
                Id = 0,
                MitarbeiterId = mitarbeiterId,
                Datum = datum.Date,
                Beginn = beginn,
                Ende = ende,
                PauseMinuten = pauseMinuten,
                Arbeitsort = ArbeitsortHelper.Normalisieren(arbeitsort),
                Typ = typ
            };

            IReadOnlyList<ArbeitszeitRegelViolation> violations = await ValidateEntryBeforeSaveAsync(connection, transaction, provider, pruefEntry, false).ConfigureAwait(false);
            ArbeitszeitRegelViolation blocking = violations.FirstOrDefault(x => x.Severity == ArbeitszeitRegelSeverity.Fehler);
            if (blocking != null)
                return OperationResult.Fail(blocking.Meldung);

            decimal? effektivStunden = CalculateEffectiveHours(beginn, ende, pauseMinuten);
            if (effektivStunden == null)
                return OperationResult.Fail("Die Pause darf nicht größer oder gleich der erfassten Arbeitszeit sein.");

            // A null stored project is passed because a new row has no previous assignment.
            projektId = await NormalizeProjektIdForSaveAsync(connection, transaction, provider, datum, arbeitsort, projektId, null).ConfigureAwait(false);

            using (DbCommand command = CreateCommand(connection, transaction))
            {
                command.CommandType = CommandType.Text;
                // The MySql branch plainly inserts. The other branch uses OUTPUT INSERTED.Id, SQL
                // Server syntax that returns the new identity from the same statement.
                command.CommandText = provider == DatabaseProvider.MySql
                    ? "INSERT INTO Zeiteintraege\n(MitarbeiterId, Datum, Beginn, Ende, PauseMinuten, EffektivStunden, Typ, Arbeitsort, ProjektId, Notiz)\nVALUES\n(@mitarbeiterId, @datum, @beginn, @ende, @pauseMinuten, @effektivStunden, @typ, @arbeitsort, @projektId, @notiz);"
                    : "INSERT INTO Zeiteintraege\n(MitarbeiterId, Datum, Beginn, Ende, PauseMinuten, EffektivStunden, Typ, Arbeitsort, ProjektId, Notiz)\nOUTPUT INSERTED.Id\nVALUES\n(@mitarbeiterId, @datum, @beginn, @ende, @pauseMinuten, @effektivStunden, @typ, @arbeitsort, @projektId, @notiz);";

                AddParameter(command, "@mitarbeiterId", mitarbeiterId);
                AddParameter(command, "@datum", datum.Date);
                AddParameter(command, "@beginn", beginn);
                AddParameter(command, "@ende", ende);
                AddParameter(command, "@pauseMinuten", pauseMinuten);
                AddParameter(command, "@effektivStunden", effektivStunden.Value);
                AddParameter(command, "@typ", typ);
                AddParameter(command, "@arbeitsort", ArbeitsortHelper.Normalisieren(arbeitsort));
                AddParameter(command, "@projektId", projektId.HasValue && projektId.Value > 0 ? (object)projektId.Value : DBNull.Value);
                AddParameter(command, "@notiz", ErstelleMitarbeitermodulNotiz("Erfasst über Mitarbeitermodul", violations));

                int? newId;
                if (provider == DatabaseProvider.MySql)
                {
                    await command.ExecuteNonQueryAsync().ConfigureAwait(false);
                    // The new id is read in a second query on the same connection and transaction
                    // right after the insert.
                    newId = await ErmittleLetzteMySqlInsertIdAsync(connection, transaction).ConfigureAwait(false);
                }
                else
                {
                    object executeResult = await command.ExecuteScalarAsync().ConfigureAwait(false);
                    // A null or DBNull scalar leaves newId null. The audit call below still runs
                    // with that null id.
                    newId = executeResult == null || executeResult == DBNull.Value
                        ? (int?)null
                        : Convert.ToInt32(executeResult, CultureInfo.InvariantCulture);
                }

                // The audit receives the new row's id, or null when it could not be determined.
                await SpeichereRegeluebersteuerungImAuditAsync(connection, transaction, provider, mitarbeiterId, newId, datum.Date, violations).ConfigureAwait(false);
                return OperationResult.Ok("Der Zeiteintrag wurde gespeichert.");
            }
        }

        /// <summary>
        /// Inserts a full-day absence with the target hours as effective hours, on the caller's
        /// transaction.
        /// </summary>
        private async Task<OperationResult> InsertAbsenceEntryAsync(
            DbConnection connection,
            DbTransaction transaction,
            DatabaseProvider provider,
            int mitarbeiterId,
            DateTime datum,
            string typ)
        {
            if (!IsSupportedEntryType(typ))
                return OperationResult.Fail("Die ausgewählte Art ist ungültig.");

            // Checks the type again itself and rejects work types, so this method only ever writes
            // absence rows whatever the caller passed.
            typ = NormalizeEntryType(typ);
            if (IstZeiteintrag(typ))
                return OperationResult.Fail("Die ausgewählte Art ist ungültig.");

            // An open work entry blocks absences as well, matching the check in
            // InsertNewEntryAsync.
            ZeiteintragRecord offenerEintrag = await GetLatestOpenEntryInternalAsync(connection, transaction, provider, mitarbeiterId).ConfigureAwait(false);
            if (offenerEintrag != null)
                return OperationResult.Fail($"Gehen vom {offenerEintrag.KurzDatumText} fehlt, bitte zuerst abschließen.");

            // A null exclusion id means every entry of that day is checked, since a new row has
            // nothing to exclude.
            string konflikt = await PruefeAbwesenheitsKonfliktAsync(connection, transaction, provider, mitarbeiterId, datum, typ, null).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(konflikt))
                return OperationResult.Fail(konflikt);

            decimal sollStunden = await LoadEmployeeTargetHoursAsync(connection, transaction, provider, mitarbeiterId, datum).ConfigureAwait(false);
            if (sollStunden <= 0)
                return OperationResult.Fail($"Für {datum.ToString("dd.MM.yyyy", GermanCulture)} ist kein Soll-Arbeitstag hinterlegt. {typ} kann für diesen Tag nicht erfasst werden.");

            using (DbCommand command = CreateCommand(connection, transaction))
            {
                command.CommandType = CommandType.Text;
                // The column list has no ProjektId, and the times, pause and place are fixed
                // literals.
                command.CommandText =
                    "INSERT INTO Zeiteintraege\n(MitarbeiterId, Datum, Beginn, Ende, PauseMinuten, EffektivStunden, Typ, Arbeitsort, Notiz)\nVALUES\n(@mitarbeiterId, @datum, NULL, NULL, 0, @effektivStunden, @typ, 0, @notiz);";

                AddParameter(command, "@mitarbeiterId", mitarbeiterId);
                AddParameter(command, "@datum", datum.Date);
                AddParameter(command, "@effektivStunden", sollStunden);
                AddParameter(command, "@typ", typ);
                AddParameter(command, "@notiz", $"{typ} erfasst über Mitarbeitermodul");

                await command.ExecuteNonQueryAsync().ConfigureAwait(false);
                return OperationResult.Ok($"{typ} wurde gespeichert.");
            }
        }

        /// <summary>
        /// Returns a message describing the first conflict on the given day, or null when there is
        /// none. Callers treat a blank result as no conflict.
        /// </summary>
        private static async Task<string> PruefeAbwesenheitsKonfliktAsync(
            DbConnection connection,
            DbTransaction transaction,
            DatabaseProvider provider,
            int mitarbeiterId,
            DateTime datum,
            string typ,
            int? ausgenommenerEintragId)
        {
            // Loads only the single day, from datum to datum. The Where filter keeps every entry
            // when no exclusion id is given, and otherwise drops just that one id.
            List<ZeiteintragRecord> eintraege = (await GetEntriesInRangeInternal(connection, transaction, provider, mitarbeiterId, datum.Date, datum.Date, false).ConfigureAwait(false))
                .Where(x => !ausgenommenerEintragId.HasValue || x.Id != ausgenommenerEintragId.Value)
                .ToList();

            // Work time on the day always conflicts with an absence, whatever its type.
            if (eintraege.Any(x => IstZeiteintrag(x.Typ)))
            {
                return $"Am {datum.ToString("dd.MM.yyyy", GermanCulture)} ist bereits Arbeitszeit erfasst. Arbeitszeit und {typ} dürfen nicht gleichzeitig am selben Tag vorhanden sein.";
            }

            // Only Urlaub, Krank and Feiertag rows count as existing full-day absences. The first
            // one found is named in the message with its normalized type.
            ZeiteintragRecord bestehendeAbwesenheit = eintraege.FirstOrDefault(x => x.IsUrlaub || x.IsKrank || x.IsFeiertag);
            if (bestehendeAbwesenheit != null)
            {
                string bestehend = NormalizeEntryType(bestehendeAbwesenheit.Typ);
                return $"Am {datum.ToString("dd.MM.yyyy", GermanCulture)} ist bereits {bestehend} erfasst. Mehrere ganztägige Abwesenheiten am selben Tag sind nicht zulässig.";
            }

            return null;
        }
    }
}

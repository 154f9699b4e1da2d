/*
 * Authenticates employees against the Mitarbeiter table, reads stored fingerprint templates, takes
 * per-employee login session locks, and serves time entries, entry defaults, validation results
 * and edit restrictions. Each public method loads the database settings, opens its own connection
 * and disposes it before returning; AcquireLoginSessionAsync is the exception and hands its open
 * connection to a LoginSessionLease. Login, the fingerprint list, the employee list and the list
 * of other logged-in users first run the bootstrap check. Login returns a failed LoginResult when
 * that check fails, while the other three throw. The Mitarbeiter column names are discovered at
 * runtime and escaped per provider before SQL is built. The private helpers take connection,
 * optional transaction and provider, so several steps can share one connection.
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
        /// Calendar days after an entry's date during which the employee may still complete an open
        /// entry. For an entry dated 10.03 the last allowed day is 13.03.
        /// </summary>
        private const int MaximaleTageZumAbschlussOffenerEintraege = 3;

        private readonly IniDatabaseSettingsStore _settingsStore;
        private readonly DatabaseConnectionFactory _connectionFactory;
        private readonly DatabaseBootstrapService _bootstrapService;

        /// <summary>
        /// Stores the three collaborators as given; no connection is opened until a method runs.
        /// </summary>
        public TimeEntryService(
            IniDatabaseSettingsStore settingsStore,
            DatabaseConnectionFactory connectionFactory,
            DatabaseBootstrapService bootstrapService)
        {
            _settingsStore = settingsStore;
            _connectionFactory = connectionFactory;
            _bootstrapService = bootstrapService;
        }

        /// <summary>
        /// Looks up exactly one row whose trimmed Name equals the trimmed input. It rejects a
        /// deactivated user, then verifies the password against the stored hash, and on success
        /// reloads the home-office flag. Every failure is returned as a LoginResult message; none
        /// is thrown.
        /// </summary>
        public async Task<LoginResult> AuthenticateAsync(string userName, string password)
        {
            // Trimming comes before the emptiness check, so a name made only of spaces counts as
            // missing. The trimmed value is also what the query compares against the trimmed Name
            // column.
            userName = (userName ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(userName))
            {
                return LoginResult.Fail("Bitte Benutzername eingeben.");
            }

            // A null password becomes an empty string. It still goes through hash verification
            // instead of being rejected here.
            password = password ?? string.Empty;

            // A failed bootstrap is returned as a login failure carrying the bootstrap message,
            // rather than thrown.
            var bootstrap = await _bootstrapService.EnsureDatabaseReadyAsync().ConfigureAwait(false);
            if (!bootstrap.Success)
            {
                return LoginResult.Fail(bootstrap.Message);
            }

            var settings = await _settingsStore.LoadAsync().ConfigureAwait(false);

            using (var connection = await _connectionFactory.CreateOpenConnectionAsync(settings).ConfigureAwait(false))
            {
                // An empty column set is read as an unreadable or empty table, and login stops
                // before any SQL is built.
                var mitarbeiterSpalten = await GetMitarbeiterColumnsAsync(connection, settings.Provider).ConfigureAwait(false);
                if (mitarbeiterSpalten.Count == 0)
                {
                    return LoginResult.Fail("Die Tabelle 'Mitarbeiter' konnte nicht gelesen werden oder enthält keine Spalten.");
                }

                // Only these exact column names are accepted here. GetActiveMitarbeiterAsync also
                // accepts alternatives such as Benutzername or IsActive.
                var idSpalte = ResolveFirstExistingColumn(mitarbeiterSpalten, "Id");
                var nameSpalte = ResolveFirstExistingColumn(mitarbeiterSpalten, "Name");
                var passwortSpalte = ResolveFirstExistingColumn(mitarbeiterSpalten, "PasswortHash");
                var aktivSpalte = ResolveFirstExistingColumn(mitarbeiterSpalten, "Aktiv");
                var arbeitszeitpruefungAktivSpalte = ResolveFirstExistingColumn(mitarbeiterSpalten, "ArbeitszeitpruefungAktiv");
                var primaerHomeofficeSpalte = ResolveFirstExistingColumn(mitarbeiterSpalten, "PrimaerHomeoffice");
                var tagesStundenSpalte = ResolveFirstExistingColumn(mitarbeiterSpalten, "TagesStunden");
                var monatsStundenSpalte = ResolveFirstExistingColumn(mitarbeiterSpalten, "MonatsStunden");

                // Id, Name and PasswortHash are mandatory; all other columns are optional.
                if (string.IsNullOrWhiteSpace(idSpalte)
                    || string.IsNullOrWhiteSpace(nameSpalte)
                    || string.IsNullOrWhiteSpace(passwortSpalte))
                {
                    return LoginResult.Fail("Die Tabelle 'Mitarbeiter' enthält nicht die erwarteten Anmeldespalten Id, Name und PasswortHash.");
                }

                var escapedIdSpalte = EscapeIdentifier(idSpalte, settings.Provider);
                var escapedNameSpalte = EscapeIdentifier(nameSpalte, settings.Provider);
                var escapedPasswortSpalte = EscapeIdentifier(passwortSpalte, settings.Provider);
                // Missing optional columns are passed to BuildAuthenticateSql as null. The reader
                // below reads ordinals 0 to 6 without checking FieldCount, so the SELECT must keep
                // that column order whatever is missing.
                var escapedAktivSpalte = string.IsNullOrWhiteSpace(aktivSpalte) ? null : EscapeIdentifier(aktivSpalte, settings.Provider);
                var escapedTagesStundenSpalte = string.IsNullOrWhiteSpace(tagesStundenSpalte) ? null : EscapeIdentifier(tagesStundenSpalte, settings.Provider);
                var escapedMonatsStundenSpalte = string.IsNullOrWhiteSpace(monatsStundenSpalte) ? null : EscapeIdentifier(monatsStundenSpalte, settings.Provider);
                var escapedArbeitszeitpruefungAktivSpalte = string.IsNullOrWhiteSpace(arbeitszeitpruefungAktivSpalte) ? null : EscapeIdentifier(arbeitszeitpruefungAktivSpalte, settings.Provider);
                var escapedPrimaerHomeofficeSpalte = string.IsNullOrWhiteSpace(primaerHomeofficeSpalte) ? null : EscapeIdentifier(primaerHomeofficeSpalte, settings.Provider);
                // Both variants strip surrounding spaces from the stored name. A stored " anna "
                // therefore matches the input "anna".
                var normalizedUserNameSql = settings.Provider == DatabaseProvider.MySql ? "TRIM(" + escapedNameSpalte + ") = @userName" : "LTRIM(RTRIM(" + escapedNameSpalte + ")) = @userName";

                var sql = BuildAuthenticateSql(
                    settings.Provider,
                    escapedIdSpalte,
                    escapedNameSpalte,
                    escapedPasswortSpalte,
                    escapedAktivSpalte,
                    escapedTagesStundenSpalte,
                    escapedMonatsStundenSpalte,
                    escapedArbeitszeitpruefungAktivSpalte,
                    escapedPrimaerHomeofficeSpalte,
                    normalizedUserNameSql);

                using (var command = CreateCommand(connection))
                {
                    command.CommandText = sql;
                    command.CommandType = CommandType.Text;
                    // The user name goes in as a parameter and is never concatenated into the SQL
                    // text.
                    AddParameter(command, "@userName", userName);

                    MitarbeiterOption user;
                    string storedHash;
                    bool? active;

                    using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        // An unknown user gets the same message as a wrong password.
                        if (!await reader.ReadAsync().ConfigureAwait(false))
                        {
                            return LoginResult.Fail("Benutzername oder Passwort ist falsch.");
                        }

                        // Column order: 0 Id, 1 Name, 2 hash, 3 active, 4 daily hours, 5 monthly
                        // hours, 6 check flag, 7 home office. A null Name falls back to the typed
                        // name, and null hours become 6 and 120. A null check flag means enabled.
                        // Home office is false when null or when fewer than eight columns come
                        // back.
                        user = new MitarbeiterOption
                        {
                            Id = Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture),
                            Name = reader.IsDBNull(1) ? userName : Convert.ToString(reader.GetValue(1), CultureInfo.InvariantCulture),
                            TagesStunden = reader.IsDBNull(4) ? 6m : Convert.ToDecimal(reader.GetValue(4), CultureInfo.InvariantCulture),
                            MonatsStunden = reader.IsDBNull(5) ? 120m : Convert.ToDecimal(reader.GetValue(5), CultureInfo.InvariantCulture),
                            ArbeitszeitpruefungAktiv = reader.IsDBNull(6) || ReadBool(reader, 6, true),
                            PrimaerHomeoffice = reader.FieldCount > 7 && !reader.IsDBNull(7) && ReadBool(reader, 7, false)
                        };

                        storedHash = reader.IsDBNull(2) ? null : Convert.ToString(reader.GetValue(2), CultureInfo.InvariantCulture);
                        // A null Aktiv value stays null and is not treated as deactivated.
                        active = reader.IsDBNull(3) ? (bool?)null : ConvertToNullableBool(reader.GetValue(3));

                        // A second matching row makes the name ambiguous, and login fails before
                        // the password is checked.
                        if (await reader.ReadAsync().ConfigureAwait(false))
                        {
                            return LoginResult.Fail("Der Benutzername ist mehreren Mitarbeitern zugeordnet. Bitte die Namen im Chefprojekt eindeutig vergeben.");
                        }
                    }

                    // Only an explicit false blocks login. This runs before the password check, so
                    // a deactivated account gets this message whatever password was typed.
                    if (active.HasValue && !active.Value)
                    {
                        return LoginResult.Fail("Der Benutzer ist deaktiviert.");
                    }

                    if (!PasswordHashVerifier.Verify(password, storedHash))
                    {
                        return LoginResult.Fail("Benutzername oder Passwort ist falsch.");
                    }

                    // Runs after the reader block has closed, so the same connection can execute
                    // another command. The value read by the login query is passed in as the
                    // starting value.
                    user.PrimaerHomeoffice = await LoadPrimaerHomeofficeAsync(connection, settings.Provider, user.Id, user.Name, user.PrimaerHomeoffice).ConfigureAwait(false);

                    return LoginResult.Ok(user);
                }
            }
        }

        /// <summary>
        /// Returns one record per row from BuildFingerprintLoginSql, and an empty list when there
        /// are no rows. Null columns get defaults: empty name, fixed scanner and format strings, an
        /// empty template, quality 0 and DateTime.MinValue.
        /// </summary>
        public async Task<IReadOnlyList<MitarbeiterFingerprintRecord>> GetActiveMitarbeiterFingerprintsAsync()
        {
            var bootstrap = await _bootstrapService.EnsureDatabaseReadyAsync().ConfigureAwait(false);
            if (!bootstrap.Success)
            {
                throw new InvalidOperationException(bootstrap.Message);
            }

            var settings = await _settingsStore.LoadAsync().ConfigureAwait(false);

            using (var connection = await _connectionFactory.CreateOpenConnectionAsync(settings).ConfigureAwait(false))
            using (var command = CreateCommand(connection))
            {
                command.CommandType = CommandType.Text;
                command.CommandText = BuildFingerprintLoginSql(settings.Provider);

                using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    var result = new List<MitarbeiterFingerprintRecord>();
                    while (await reader.ReadAsync().ConfigureAwait(false))
                    {
                        result.Add(new MitarbeiterFingerprintRecord
                        {
                            Id = Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture),
                            MitarbeiterId = Convert.ToInt32(reader.GetValue(1), CultureInfo.InvariantCulture),
                            MitarbeiterName = reader.IsDBNull(2) ? string.Empty : Convert.ToString(reader.GetValue(2), CultureInfo.InvariantCulture),
                            Slot = Convert.ToInt32(reader.GetValue(3), CultureInfo.InvariantCulture),
                            ScannerProvider = reader.IsDBNull(4) ? "SecuGenHamsterPro20" : Convert.ToString(reader.GetValue(4), CultureInfo.InvariantCulture),
                            TemplateFormat = reader.IsDBNull(5) ? "SG400" : Convert.ToString(reader.GetValue(5), CultureInfo.InvariantCulture),
                            TemplateData = reader.IsDBNull(6) ? new byte[0] : (byte[])reader.GetValue(6),
                            Quality = reader.IsDBNull(7) ? 0 : Convert.ToInt32(reader.GetValue(7), CultureInfo.InvariantCulture),
                            AktualisiertAm = reader.IsDBNull(8) ? DateTime.MinValue : reader.GetDateTime(8)
                        });
                    }

                    return result;
                }
            }
        }

        /// <summary>
        /// Does not run the bootstrap check. The connection is not wrapped in using, because on
        /// success the lease takes it over with the lock name, provider and employee data. Only the
        /// failure paths dispose it here.
        /// </summary>
        public async Task<LoginSessionResult> AcquireLoginSessionAsync(int mitarbeiterId, string benutzername)
        {
            if (mitarbeiterId <= 0)
            {
                return LoginSessionResult.Fail("Der angemeldete Benutzer konnte nicht ermittelt werden.");
            }

            var settings = await _settingsStore.LoadAsync().ConfigureAwait(false);
            var connection = await _connectionFactory.CreateOpenConnectionAsync(settings).ConfigureAwait(false);
            // The lock name depends only on the employee id, so every session of the same employee
            // competes for the same lock.
            var lockName = BuildLoginSessionLockName(mitarbeiterId);

            try
            {
                // A false result means the lock is already held elsewhere. The unused connection
                // is closed and the caller gets the multiple-login message.
                if (!await AcquireLoginSessionLockAsync(connection, settings.Provider, lockName).ConfigureAwait(false))
                {
                    connection.Dispose();
                    return LoginSessionResult.Fail("Dieser Benutzer ist bereits angemeldet. Eine Mehrfachanmeldung ist nicht erlaubt.");
                }

                return LoginSessionResult.Ok(new LoginSessionLease(connection, settings.Provider, lockName, mitarbeiterId, benutzername));
            }
            catch (Exception ex)
            {
                // Errors from disposing are swallowed so the caller still gets the message of the
                // exception that caused the failure.
                try
                {
                    connection.Dispose();
                }
                catch
                {
                }

                return LoginSessionResult.Fail("Die Anmeldesperre konnte nicht gesetzt werden: " + ex.Message);
            }
        }

        /// <summary>
        /// Lists employees, other than the current one, whose session lock is not free.
        /// GetActiveMitarbeiterAsync runs the bootstrap check again and uses its own connection.
        /// The lock tests then share one connection and run one query per employee.
        /// </summary>
        public async Task<IReadOnlyList<string>> GetAndereAngemeldeteBenutzerAsync(int aktuellerMitarbeiterId)
        {
            var bootstrap = await _bootstrapService.EnsureDatabaseReadyAsync().ConfigureAwait(false);
            if (!bootstrap.Success)
            {
                throw new InvalidOperationException(bootstrap.Message);
            }

            var mitarbeiter = await GetActiveMitarbeiterAsync().ConfigureAwait(false);
            var angemeldeteBenutzer = new List<string>();
            var settings = await _settingsStore.LoadAsync().ConfigureAwait(false);

            using (var connection = await _connectionFactory.CreateOpenConnectionAsync(settings).ConfigureAwait(false))
            {
                foreach (var item in mitarbeiter)
                {
                    // Null entries, ids of zero or below and the current user are skipped, so the
                    // caller never sees itself.
                    if (item == null || item.Id <= 0 || item.Id == aktuellerMitarbeiterId)
                    {
                        continue;
                    }

                    var lockName = BuildLoginSessionLockName(item.Id);
                    if (!await TesteLoginSessionLockFreiAsync(connection, settings.Provider, lockName).ConfigureAwait(false))
                    {
                        // A blank name is shown by id instead, for example "Mitarbeiter 12".
                        angemeldeteBenutzer.Add(string.IsNullOrWhiteSpace(item.Name)
                            ? "Mitarbeiter " + item.Id.ToString(CultureInfo.InvariantCulture)
                            : item.Name);
                    }
                }
            }

            // Names differing only in case are merged, and the result is sorted by current-culture
            // rules.
            return angemeldeteBenutzer
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Does not run the bootstrap check. An id of zero or below returns the fallback without
        /// touching the database.
        /// </summary>
        public async Task<bool> GetArbeitszeitpruefungAktivAsync(int mitarbeiterId, bool fallback = true)
        {
            if (mitarbeiterId <= 0)
            {
                return fallback;
            }

            var settings = await _settingsStore.LoadAsync().ConfigureAwait(false);

            using (var connection = await _connectionFactory.CreateOpenConnectionAsync(settings).ConfigureAwait(false))
            {
                return await LadeArbeitszeitpruefungAktivFuerMitarbeiterAsync(connection, null, settings.Provider, mitarbeiterId, fallback).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Accepts several alternative spellings for each column and throws when no id or name
        /// column is found. Daily and monthly hours are not read here; every item gets the defaults
        /// 6 and 120.
        /// </summary>
        public async Task<IReadOnlyList<MitarbeiterOption>> GetActiveMitarbeiterAsync()
        {
            var bootstrap = await _bootstrapService.EnsureDatabaseReadyAsync().ConfigureAwait(false);
            if (!bootstrap.Success)
            {
                throw new InvalidOperationException(bootstrap.Message);
            }

            var settings = await _settingsStore.LoadAsync().ConfigureAwait(false);

            using (var connection = await _connectionFactory.CreateOpenConnectionAsync(settings).ConfigureAwait(false))
            {
                var mitarbeiterSpalten = await GetMitarbeiterColumnsAsync(connection, settings.Provider).ConfigureAwait(false);
                var idSpalte = ResolveFirstExistingColumn(mitarbeiterSpalten, "Id", "MitarbeiterId");
                var nameSpalte = ResolveFirstExistingColumn(mitarbeiterSpalten, "Name", "Benutzername", "LoginName", "UserName", "Username", "Kurzname", "Benutzer");
                var aktivSpalte = ResolveFirstExistingColumn(mitarbeiterSpalten, "Aktiv", "IsActive", "Active", "Aktiviert");
                var arbeitszeitpruefungAktivSpalte = ResolveFirstExistingColumn(mitarbeiterSpalten, "ArbeitszeitpruefungAktiv", "ArbeitszeitPruefungAktiv", "ArbeitszeitprüfungAktiv");
                // The home-office column is found by a dedicated resolver, not by a list of names.
                var primaerHomeofficeSpalte = ResolvePrimaerHomeofficeColumn(mitarbeiterSpalten);

                if (string.IsNullOrWhiteSpace(idSpalte) || string.IsNullOrWhiteSpace(nameSpalte))
                {
                    throw new InvalidOperationException("Die Tabelle 'Mitarbeiter' enthält nicht die erwarteten Spalten für die Benutzerliste.");
                }

                var sql = BuildMitarbeiterListSql(settings.Provider, idSpalte, nameSpalte, aktivSpalte, arbeitszeitpruefungAktivSpalte, primaerHomeofficeSpalte);

                using (var command = CreateCommand(connection))
                {
                    command.CommandText = sql;
                    command.CommandType = CommandType.Text;

                    using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        var items = new List<MitarbeiterOption>();

                        while (await reader.ReadAsync().ConfigureAwait(false))
                        {
                            // A null Name comes back from Convert.ToString as an empty string, not
                            // null. The check flag means enabled when the column is missing or
                            // null. Home office is true only when column 3 exists and reads true.
                            items.Add(new MitarbeiterOption
                            {
                                Id = Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture),
                                Name = Convert.ToString(reader.GetValue(1), CultureInfo.InvariantCulture),
                                TagesStunden = 6m,
                                MonatsStunden = 120m,
                                ArbeitszeitpruefungAktiv = reader.FieldCount <= 2 || reader.IsDBNull(2) || ReadBool(reader, 2, true),
                                PrimaerHomeoffice = reader.FieldCount > 3 && !reader.IsDBNull(3) && ReadBool(reader, 3, false)
                            });
                        }

                        return items;
                    }
                }
            }
        }

        /// <summary>
        /// Passes true as the last flag; GetDisplayEntriesAsync passes false for the same range.
        /// </summary>
        public async Task<IReadOnlyList<ZeiteintragRecord>> GetRecentEntriesAsync(int mitarbeiterId, DateTime fromDate, DateTime toDate)
        {
            var settings = await _settingsStore.LoadAsync().ConfigureAwait(false);

            using (var connection = await _connectionFactory.CreateOpenConnectionAsync(settings).ConfigureAwait(false))
            {
                return await GetEntriesInRangeInternal(connection, null, settings.Provider, mitarbeiterId, fromDate, toDate, true).ConfigureAwait(false);
            }
        }

        public async Task<IReadOnlyList<ZeiteintragRecord>> GetDisplayEntriesAsync(int mitarbeiterId, DateTime fromDate, DateTime toDate)
        {
            var settings = await _settingsStore.LoadAsync().ConfigureAwait(false);

            using (var connection = await _connectionFactory.CreateOpenConnectionAsync(settings).ConfigureAwait(false))
            {
                var eintraege = await GetEntriesInRangeInternal(connection, null, settings.Provider, mitarbeiterId, fromDate, toDate, false).ConfigureAwait(false);
                // Works on the loaded entry objects in place over the same connection, so the
                // returned list already carries its results.
                await BewerteAbwesenheitsSollstundenAsync(connection, null, settings.Provider, mitarbeiterId, eintraege).ConfigureAwait(false);
                return eintraege;
            }
        }

        /// <summary>
        /// Same as GetDisplayEntriesAsync but without a date range, covering every entry of the
        /// employee.
        /// </summary>
        public async Task<IReadOnlyList<ZeiteintragRecord>> GetAllDisplayEntriesAsync(int mitarbeiterId)
        {
            var settings = await _settingsStore.LoadAsync().ConfigureAwait(false);

            using (var connection = await _connectionFactory.CreateOpenConnectionAsync(settings).ConfigureAwait(false))
            {
                var eintraege = await GetAllEntriesInternal(connection, null, settings.Provider, mitarbeiterId, false).ConfigureAwait(false);
                await BewerteAbwesenheitsSollstundenAsync(connection, null, settings.Provider, mitarbeiterId, eintraege).ConfigureAwait(false);
                return eintraege;
            }
        }

        /// <summary>
        /// Thin wrapper that opens a connection and delegates; GetLatestOpenEntryAsync below
        /// follows the same pattern.
        /// </summary>
        public async Task<IReadOnlyList<ZeiteintragRecord>> GetEntriesForDateAsync(int mitarbeiterId, DateTime datum)
        {
            var settings = await _settingsStore.LoadAsync().ConfigureAwait(false);

            using (var connection = await _connectionFactory.CreateOpenConnectionAsync(settings).ConfigureAwait(false))
            {
                return await GetEntriesForDateInternalAsync(connection, null, settings.Provider, mitarbeiterId, datum).ConfigureAwait(false);
            }
        }

        public async Task<ZeiteintragRecord> GetLatestOpenEntryAsync(int mitarbeiterId)
        {
            var settings = await _settingsStore.LoadAsync().ConfigureAwait(false);

            using (var connection = await _connectionFactory.CreateOpenConnectionAsync(settings).ConfigureAwait(false))
            {
                return await GetLatestOpenEntryInternalAsync(connection, null, settings.Provider, mitarbeiterId).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Daily hours come from the employee defaults, or 6 when none are stored; a positive
        /// monthly target per day replaces them. An explicit core end time wins outright. Otherwise
        /// the end is derived from start, hours and break. The Quelle text records which source was
        /// used.
        /// </summary>
        public async Task<TimeEntryDefaults> GetEntryDefaultsAsync(int mitarbeiterId, DateTime datum)
        {
            // Returned unchanged for an invalid id: start 08:00, 6 hours, default rule settings.
            var fallback = BuildDefaultsFromDailyHours(new TimeSpan(8, 0, 0), 6m, new ArbeitszeitRegelSettings(), "Standard");

            if (mitarbeiterId <= 0)
            {
                return fallback;
            }

            var settings = await _settingsStore.LoadAsync().ConfigureAwait(false);

            using (var connection = await _connectionFactory.CreateOpenConnectionAsync(settings).ConfigureAwait(false))
            {
                var regelSettings = await LoadArbeitszeitRegelSettingsAsync(connection, null, settings.Provider).ConfigureAwait(false);
                var mitarbeiterDefaults = await LoadMitarbeiterEntryDefaultsAsync(connection, settings.Provider, mitarbeiterId).ConfigureAwait(false);

                var tagesStunden = mitarbeiterDefaults?.TagesStunden ?? fallback.TagesStunden;
                var monatsstundenTagesStunden = await LoadMonatsvorgabeTagesStundenAsync(connection, settings.Provider, mitarbeiterId, datum).ConfigureAwait(false);
                // A monthly value of zero or below does not replace the daily hours.
                if (monatsstundenTagesStunden.HasValue && monatsstundenTagesStunden.Value > 0m)
                {
                    tagesStunden = monatsstundenTagesStunden.Value;
                }
                var beginn = mitarbeiterDefaults?.Beginn ?? new TimeSpan(8, 0, 0);

                // With a stored end time, the stored break is used when present, otherwise a
                // suggestion computed from the daily hours and rules. Either value is floored at
                // zero.
                if (mitarbeiterDefaults?.Ende != null)
                {
                    return new TimeEntryDefaults
                    {
                        Beginn = NormalisiereTageszeit(beginn),
                        Ende = NormalisiereTageszeit(mitarbeiterDefaults.Ende.Value),
                        PauseMinuten = Math.Max(0, mitarbeiterDefaults.PauseMinuten ?? BerechnePausenvorschlag(tagesStunden, regelSettings)),
                        TagesStunden = tagesStunden,
                        Quelle = "Kernarbeitszeit",
                        ArbeitszeitZukunftEinbuchungErlaubt = regelSettings.ArbeitszeitZukunftEinbuchungErlaubt
                    };
                }

                var defaults = BuildDefaultsFromDailyHours(beginn, tagesStunden, regelSettings, monatsstundenTagesStunden.HasValue ? "Monatsvorgabe" : "Tagesstunden");
                // A stored break replaces the suggested one, so the end is recalculated. For
                // example, start 08:00 with 6 hours (360 minutes) and 30 break minutes gives
                // 14:30.
                if (mitarbeiterDefaults?.PauseMinuten != null)
                {
                    defaults.PauseMinuten = Math.Max(0, mitarbeiterDefaults.PauseMinuten.Value);
                    defaults.Ende = AddiereMinuten(defaults.Beginn, DezimalstundenZuMinuten(defaults.TagesStunden) + defaults.PauseMinuten);
                }

                return defaults;
            }
        }

        /// <summary>
        /// Builds the entry as it would be saved, then runs the same rule check as the save path.
        /// When no entry can be built, the method returns one error that cannot be overridden.
        /// </summary>
        public async Task<IReadOnlyList<ArbeitszeitRegelViolation>> ValidateEntryAsync(
            int mitarbeiterId,
            DateTime datum,
            TimeSpan? beginn,
            TimeSpan? ende,
            int pauseMinuten,
            int existingOpenEntryId)
        {
            var settings = await _settingsStore.LoadAsync().ConfigureAwait(false);

            using (var connection = await _connectionFactory.CreateOpenConnectionAsync(settings).ConfigureAwait(false))
            {
                var entry = await BuildEntryForValidationAsync(
                    connection,
                    null,
                    settings.Provider,
                    mitarbeiterId,
                    datum,
                    beginn,
                    ende,
                    pauseMinuten,
                    existingOpenEntryId).ConfigureAwait(false);

                if (entry == null)
                {
                    return new[]
                    {
                        new ArbeitszeitRegelViolation
                        {
                            Code = "ENTRY_INVALID",
                            Severity = ArbeitszeitRegelSeverity.Fehler,
                            KannUebersteuertWerden = false,
                            Meldung = existingOpenEntryId > 0
                                ? "Der bestehende Eintrag konnte nicht geladen werden."
                                : "Für einen neuen Eintrag muss zuerst eine Komme-Zeit gesetzt werden."
                        }
                    };
                }

                return await ValidateEntryBeforeSaveAsync(connection, null, settings.Provider, entry, entry.IstAbschlussOffenerEintrag).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Returns null when the employee may still complete the open entry, otherwise a reason
        /// text. Invalid ids return a message without opening a connection.
        /// </summary>
        public async Task<string> GetOpenEntryCompletionRestrictionAsync(int mitarbeiterId, int openEntryId)
        {
            if (mitarbeiterId <= 0)
            {
                return "Der angemeldete Benutzer konnte nicht ermittelt werden.";
            }

            if (openEntryId <= 0)
            {
                return "Der offene Eintrag konnte nicht ermittelt werden.";
            }

            var settings = await _settingsStore.LoadAsync().ConfigureAwait(false);

            using (var connection = await _connectionFactory.CreateOpenConnectionAsync(settings).ConfigureAwait(false))
            {
                var entry = await GetEntryByIdInternalAsync(connection, null, settings.Provider, openEntryId).ConfigureAwait(false);
                // A missing entry, one belonging to another employee and an already closed entry
                // all get the same message.
                if (entry == null || entry.MitarbeiterId != mitarbeiterId || !entry.IsOffen)
                {
                    return "Der offene Eintrag konnte nicht geladen werden oder ist bereits abgeschlossen.";
                }

                return await GetOpenEntryCompletionRestrictionInternalAsync(connection, null, settings.Provider, mitarbeiterId, entry.Datum).ConfigureAwait(false);
            }
        }

        public async Task<string> GetEmployeeEditRestrictionAsync(int mitarbeiterId, DateTime datum)
        {
            if (mitarbeiterId <= 0)
            {
                return "Der angemeldete Benutzer konnte nicht ermittelt werden.";
            }

            var settings = await _settingsStore.LoadAsync().ConfigureAwait(false);

            using (var connection = await _connectionFactory.CreateOpenConnectionAsync(settings).ConfigureAwait(false))
            {
                // Only the date part is passed on, so the time of day cannot change the outcome.
                return await GetEmployeeEditRestrictionInternalAsync(connection, null, settings.Provider, mitarbeiterId, datum.Date).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Needs no database: applies only the fixed month and working-day rules and returns true
        /// when no reason is produced.
        /// </summary>
        public static bool CanEmployeeEditDate(DateTime datum, out string reason)
        {
            reason = GetFallbackEditRestriction(datum);
            return string.IsNullOrWhiteSpace(reason);
        }

        /// <summary>
        /// Checks the closed month first, then the completion window. A closed month blocks
        /// completion even inside the window.
        /// </summary>
        private static async Task<string> GetOpenEntryCompletionRestrictionInternalAsync(
            DbConnection connection,
            DbTransaction transaction,
            DatabaseProvider provider,
            int mitarbeiterId,
            DateTime eintragsdatum)
        {
            var datum = eintragsdatum.Date;

            if (await IsMonthClosedForEmployeeAsync(connection, transaction, provider, mitarbeiterId, datum.Year, datum.Month).ConfigureAwait(false))
            {
                return "Der Monat "
                    + datum.ToString("MM/yyyy", GermanCulture)
                    + " ist abgeschlossen. Der offene Eintrag kann nur durch einen Administrator oder Chef bearbeitet oder abgeschlossen werden.";
            }

            var letzterOffenerTagFuerMitarbeiter = datum.AddDays(MaximaleTageZumAbschlussOffenerEintraege);
            // The window is measured against the local DateTime.Today. For an entry dated 10.03,
            // completing it on 13.03 is allowed, while on 14.03 this message is returned.
            if (DateTime.Today > letzterOffenerTagFuerMitarbeiter)
            {
                return "Der offene Eintrag vom "
                    + datum.ToString("dd.MM.yyyy", GermanCulture)
                    + " kann nur bis einschließlich "
                    + letzterOffenerTagFuerMitarbeiter.ToString("dd.MM.yyyy", GermanCulture)
                    + " durch den Mitarbeiter bearbeitet oder abgeschlossen werden. Danach kann ihn nur ein Administrator oder Chef bearbeiten oder abschließen.";
            }

            return null;
        }

        /// <summary>
        /// Returns null when the date may be edited. Any date before the first of the current month
        /// is rejected. Dates up to today must not be older than the earliest editable day, three
        /// working days back. Later dates in the current month are always allowed.
        /// </summary>
        private static string GetFallbackEditRestriction(DateTime datum)
        {
            var normalizedDatum = datum.Date;
            var heute = DateTime.Today;
            var aktuellerMonatsstart = new DateTime(heute.Year, heute.Month, 1);

            // The month rule comes first: with today on 05.04, a date of 31.03 is rejected as a
            // closed month.
            if (normalizedDatum < aktuellerMonatsstart)
            {
                return "Der Eintrag liegt in einem abgeschlossenen Monat und kann nicht mehr geändert werden.";
            }

            if (normalizedDatum <= heute)
            {
                // The three working days are written here as a literal and do not come from
                // MaximaleTageZumAbschlussOffenerEintraege.
                var aeltesterBearbeitbarerTag = GetEarliestEditableDate(heute, 3);
                if (normalizedDatum < aeltesterBearbeitbarerTag)
                {
                    return "Der Eintrag liegt mehr als 3 Arbeitstage zurück und kann nicht mehr geändert werden.";
                }
            }

            return null;
        }
    }
}

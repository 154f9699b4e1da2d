/*
 * Provides the private helpers of TimeEntryService that adapt to whatever schema the database
 * actually has and turn its loosely typed values into settings, times and hours. Queries run on
 * the caller's connection and transaction through CreateCommand, and a MySql or other
 * DatabaseProvider picks the SQL dialect. Loading rule settings chains three steps: probe the
 * Einstellungen columns, select them with NULL placeholders for absent ones, then read each
 * ordinal with a fallback and apply the per-employee switch. Time helpers work in whole minutes of
 * a day and wrap at 1440, treating an end before its start as crossing midnight. The SQL builders
 * keep a fixed result shape by aliasing missing optional columns as NULL.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ArbeitszeiterfassungMA.Models;

namespace ArbeitszeiterfassungMA.Services
{
    public sealed partial class TimeEntryService
    {
        /// <summary>
        /// Returns true only when all thirteen listed columns exist on AuditProtokoll; extra
        /// columns do not matter, and a null or DBNull count gives false. MySQL looks in the
        /// current database, the other provider in schema dbo.
        /// </summary>
        private static async Task<bool> IstAuditProtokollKompatibelAsync(DbConnection connection, DbTransaction transaction, DatabaseProvider provider)
        {
            using (DbCommand command = CreateCommand(connection, transaction))
            {
                command.CommandType = CommandType.Text;
                command.CommandText = provider == DatabaseProvider.MySql
                    ? "SELECT COUNT(*)\nFROM INFORMATION_SCHEMA.COLUMNS\nWHERE TABLE_SCHEMA = DATABASE()\n  AND TABLE_NAME = 'AuditProtokoll'\n  AND COLUMN_NAME IN\n      ('Zeitpunkt', 'BenutzerMitarbeiterId', 'BenutzerName', 'BetroffenerMitarbeiterId',\n       'BetroffenerMitarbeiterName', 'Aktion', 'Entitaet', 'EntitaetId', 'Datum',\n       'AlterWert', 'NeuerWert', 'Begruendung', 'RegelCodes');"
                    : "SELECT COUNT(*)\nFROM INFORMATION_SCHEMA.COLUMNS\nWHERE TABLE_SCHEMA = 'dbo'\n  AND TABLE_NAME = 'AuditProtokoll'\n  AND COLUMN_NAME IN\n      ('Zeitpunkt', 'BenutzerMitarbeiterId', 'BenutzerName', 'BetroffenerMitarbeiterId',\n       'BetroffenerMitarbeiterName', 'Aktion', 'Entitaet', 'EntitaetId', 'Datum',\n       'AlterWert', 'NeuerWert', 'Begruendung', 'RegelCodes');";

                object result = await command.ExecuteScalarAsync().ConfigureAwait(false);
                return result != null
                    && result != DBNull.Value
                    && Convert.ToInt32(result, CultureInfo.InvariantCulture) == 13;
            }
        }

        /// <summary>
        /// Never returns an empty name: a missing row, NULL or blank value yields "Mitarbeiter "
        /// plus the id, e.g. "Mitarbeiter 42"; otherwise the stored name trimmed.
        /// </summary>
        private static async Task<string> LadeMitarbeiterNameAsync(DbConnection connection, DbTransaction transaction, DatabaseProvider provider, int mitarbeiterId)
        {
            using (DbCommand command = CreateCommand(connection, transaction))
            {
                command.CommandType = CommandType.Text;
                command.CommandText = provider == DatabaseProvider.MySql
                    ? "SELECT `Name` FROM `Mitarbeiter` WHERE `Id` = @mitarbeiterId LIMIT 1;"
                    : "SELECT TOP 1 [Name] FROM dbo.Mitarbeiter WHERE [Id] = @mitarbeiterId;";
                AddParameter(command, "@mitarbeiterId", mitarbeiterId);
                object result = await command.ExecuteScalarAsync().ConfigureAwait(false);
                string wert = result == null || result == DBNull.Value ? string.Empty : Convert.ToString(result, CultureInfo.InvariantCulture);
                return string.IsNullOrWhiteSpace(wert) ? "Mitarbeiter " + mitarbeiterId.ToString(CultureInfo.InvariantCulture) : wert.Trim();
            }
        }

        /// <summary>
        /// Maps the optional arguments one to one onto the violation's properties;
        /// darfUeberschriebenWerden becomes KannUebersteuertWerden and defaults to false, all
        /// measurement fields default to null.
        /// </summary>
        private static ArbeitszeitRegelViolation CreateViolation(
            string code,
            ArbeitszeitRegelSeverity severity,
            string meldung,
            bool darfUeberschriebenWerden = false,
            int? istPauseMinuten = null,
            int? sollPauseMinuten = null,
            decimal? istNettoStunden = null,
            DateTime? zeitraumVon = null,
            DateTime? zeitraumBis = null)
        {
            return new ArbeitszeitRegelViolation
            {
                Code = code,
                Severity = severity,
                Meldung = meldung,
                KannUebersteuertWerden = darfUeberschriebenWerden,
                ErfasstePauseMinuten = istPauseMinuten,
                ErforderlichePauseMinuten = sollPauseMinuten,
                NettoStunden = istNettoStunden,
                ZeitraumBeginn = zeitraumVon,
                ZeitraumEnde = zeitraumBis
            };
        }

        /// <summary>
        /// Every setting starts from the value of a new ArbeitszeitRegelSettings and is replaced
        /// only by a readable database value, so a missing table, missing row or NULL column keeps
        /// that starting value.
        /// </summary>
        private async Task<ArbeitszeitRegelSettings> LoadArbeitszeitRegelSettingsAsync(
            DbConnection connection,
            DbTransaction transaction,
            DatabaseProvider provider,
            int? mitarbeiterId = null)
        {
            ArbeitszeitRegelSettings settings = new ArbeitszeitRegelSettings();
            HashSet<string> columns = await GetEinstellungenColumnsAsync(connection, transaction, provider).ConfigureAwait(false);
            // An empty column set means the Einstellungen table is absent, so no query is
            // attempted.
            if (columns.Count == 0)
            {
                return settings;
            }

            // The order of this array fixes the reader ordinals 0 to 12 used below; a new field
            // must be appended here and read at the matching next ordinal.
            string[] felder = new[]
            {
                "ArbeitszeitpruefungAktiv",
                "TagesmaximumNormalStunden",
                "TagesmaximumAbsolutStunden",
                "PauseAbSechsStundenMinuten",
                "PauseAbNeunStundenMinuten",
                "PausenverstossAlsFehler",
                "MindestruhezeitStunden",
                "RuhezeitverstossAlsFehler",
                "SonnFeiertagAlsFehler",
                "NachtarbeitPruefen",
                "ArbeitszeitZukunftEinbuchungErlaubt",
                "NachtarbeitVonMinuten",
                "NachtarbeitBisMinuten"
            };
            // A missing column is still selected as NULL under its own name, so ordinals never
            // shift; the NULL then makes the Read helper return the current default.
            string select = string.Join(", ", felder.Select(name =>
                columns.Contains(name)
                    ? EscapeIdentifier(name, provider) + " AS " + EscapeIdentifier(name, provider)
                    : "NULL AS " + EscapeIdentifier(name, provider)));
            // Only the settings row with Id 1 is read.
            string sql = provider == DatabaseProvider.MySql
                ? "SELECT " + select + " FROM `Einstellungen` WHERE `Id` = 1 LIMIT 1;"
                : "SELECT TOP 1 " + select + " FROM dbo.Einstellungen WHERE Id = 1;";

            using (DbCommand command = CreateCommand(connection, transaction))
            {
                command.CommandText = sql;
                command.CommandType = CommandType.Text;
                using (DbDataReader reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    // No row with Id 1 leaves all defaults in place.
                    if (!await reader.ReadAsync().ConfigureAwait(false))
                    {
                        return settings;
                    }

                    settings.ArbeitszeitpruefungAktiv = ReadBool(reader, 0, settings.ArbeitszeitpruefungAktiv);
                    settings.TagesmaximumNormalStunden = ReadDecimal(reader, 1, settings.TagesmaximumNormalStunden);
                    settings.TagesmaximumAbsolutStunden = ReadDecimal(reader, 2, settings.TagesmaximumAbsolutStunden);
                    settings.PauseAbSechsStundenMinuten = ReadInt(reader, 3, settings.PauseAbSechsStundenMinuten);
                    settings.PauseAbNeunStundenMinuten = ReadInt(reader, 4, settings.PauseAbNeunStundenMinuten);
                    settings.PausenverstossAlsFehler = ReadBool(reader, 5, settings.PausenverstossAlsFehler);
                    settings.MindestruhezeitStunden = ReadDecimal(reader, 6, settings.MindestruhezeitStunden);
                    settings.RuhezeitverstossAlsFehler = ReadBool(reader, 7, settings.RuhezeitverstossAlsFehler);
                    settings.SonnFeiertagAlsFehler = ReadBool(reader, 8, settings.SonnFeiertagAlsFehler);
                    settings.NachtarbeitPruefen = ReadBool(reader, 9, settings.NachtarbeitPruefen);
                    settings.ArbeitszeitZukunftEinbuchungErlaubt = ReadBool(reader, 10, settings.ArbeitszeitZukunftEinbuchungErlaubt);
                    settings.NachtarbeitVonMinuten = ReadInt(reader, 11, settings.NachtarbeitVonMinuten);
                    settings.NachtarbeitBisMinuten = ReadInt(reader, 12, settings.NachtarbeitBisMinuten);
                }
            }

            // A positive employee id lets that employee's own flag override
            // ArbeitszeitpruefungAktiv, using the global value as the fallback; null or ids of
            // zero or below keep the global value.
            if (mitarbeiterId.HasValue && mitarbeiterId.Value > 0)
            {
                settings.ArbeitszeitpruefungAktiv = await LadeArbeitszeitpruefungAktivFuerMitarbeiterAsync(connection, transaction, provider, mitarbeiterId.Value, settings.ArbeitszeitpruefungAktiv).ConfigureAwait(false);
            }

            return settings;
        }

        /// <summary>
        /// Thin wrapper so settings code does not repeat the table name.
        /// </summary>
        private static Task<HashSet<string>> GetEinstellungenColumnsAsync(DbConnection connection, DbTransaction transaction, DatabaseProvider provider)
        {
            return GetTableColumnsAsync(connection, transaction, provider, "Einstellungen");
        }

        /// <summary>
        /// Column names of any table, case-insensitive; an empty set when the table does not
        /// exist, which callers read as "table absent".
        /// </summary>
        private static async Task<HashSet<string>> GetTableColumnsAsync(DbConnection connection, DbTransaction transaction, DatabaseProvider provider, string tableName)
        {
            HashSet<string> columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (DbCommand command = CreateCommand(connection, transaction))
            {
                // On SQL Server the query filters on user tables (type 'U') by name only, without
                // a schema filter, while MySQL restricts to the current database.
                command.CommandText = provider == DatabaseProvider.MySql
                    ? "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @tableName;"
                    : "SELECT c.name FROM sys.columns c INNER JOIN sys.objects o ON c.object_id = o.object_id WHERE o.type = 'U' AND o.name = @tableName;";
                command.CommandType = CommandType.Text;
                AddParameter(command, "@tableName", tableName);
                using (DbDataReader reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (await reader.ReadAsync().ConfigureAwait(false))
                    {
                        // NULL names are skipped; the set's case-insensitive comparer makes later
                        // Contains checks ignore case.
                        if (!reader.IsDBNull(0))
                        {
                            columns.Add(Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture));
                        }
                    }
                }
            }

            return columns;
        }

        /// <summary>
        /// Note the parameter order differs from GetTableColumnsAsync: the transaction comes last
        /// and is optional.
        /// </summary>
        private static Task<HashSet<string>> GetMitarbeiterColumnsAsync(DbConnection connection, DatabaseProvider provider, DbTransaction transaction = null)
        {
            return GetTableColumnsAsync(connection, transaction, provider, "Mitarbeiter");
        }

        /// <summary>
        /// Accepts a real bool, or text that is "1", "true" or "ja" for true and "0", "false" or
        /// "nein" for false, ignoring case; a numeric 1 becomes "1" and is true. Any other value,
        /// e.g. 2 or "yes", falls back to defaultValue.
        /// </summary>
        private static bool ReadBool(DbDataReader reader, int ordinal, bool defaultValue)
        {
            if (reader.IsDBNull(ordinal))
            {
                return defaultValue;
            }

            object value = reader.GetValue(ordinal);
            if (value is bool)
            {
                return (bool)value;
            }

            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (string.Equals(text, "1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "ja", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.Equals(text, "0", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "false", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "nein", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return defaultValue;
        }

        /// <summary>
        /// Uses Convert.ToInt32, so a fractional value is rounded by Convert; non-numeric text or
        /// overflow is caught and yields defaultValue.
        /// </summary>
        private static int ReadInt(DbDataReader reader, int ordinal, int defaultValue)
        {
            if (reader.IsDBNull(ordinal))
            {
                return defaultValue;
            }

            try
            {
                return Convert.ToInt32(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Same pattern as ReadInt: NULL or any conversion failure returns defaultValue.
        /// </summary>
        private static decimal ReadDecimal(DbDataReader reader, int ordinal, decimal defaultValue)
        {
            if (reader.IsDBNull(ordinal))
            {
                return defaultValue;
            }

            try
            {
                return Convert.ToDecimal(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Returns fallback whenever the flag cannot be determined: no Mitarbeiter columns, no flag
        /// column, no id column, no matching row, NULL, or an unrecognised value via ReadBool.
        /// </summary>
        private static async Task<bool> LadeArbeitszeitpruefungAktivFuerMitarbeiterAsync(DbConnection connection, DbTransaction transaction, DatabaseProvider provider, int mitarbeiterId, bool fallback)
        {
            HashSet<string> columns = await GetMitarbeiterColumnsAsync(connection, provider, transaction).ConfigureAwait(false);
            // Candidates are tried in order; because the column set ignores case, the first match
            // decides and its spelling is what gets escaped.
            string spalte = ResolveFirstExistingColumn(columns, "ArbeitszeitpruefungAktiv", "ArbeitszeitPruefungAktiv", "ArbeitszeitprüfungAktiv");
            if (columns.Count == 0 || string.IsNullOrWhiteSpace(spalte))
            {
                return fallback;
            }

            // The employee key may be named Id or MitarbeiterId; Id wins when both exist.
            string idSpalte = ResolveFirstExistingColumn(columns, "Id", "MitarbeiterId");
            if (string.IsNullOrWhiteSpace(idSpalte))
            {
                return fallback;
            }

            string escapedSpalte = EscapeIdentifier(spalte, provider);
            string sql = provider == DatabaseProvider.MySql
                ? "SELECT " + escapedSpalte + " FROM `Mitarbeiter` WHERE " + EscapeIdentifier(idSpalte, provider) + " = @mitarbeiterId LIMIT 1;"
                : "SELECT TOP 1 " + escapedSpalte + " FROM dbo.Mitarbeiter WHERE " + EscapeIdentifier(idSpalte, provider) + " = @mitarbeiterId;";

            using (DbCommand command = CreateCommand(connection, transaction))
            {
                command.CommandText = sql;
                command.CommandType = CommandType.Text;
                AddParameter(command, "@mitarbeiterId", mitarbeiterId);
                using (DbDataReader reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    return await reader.ReadAsync().ConfigureAwait(false)
                        ? ReadBool(reader, 0, fallback)
                        : fallback;
                }
            }
        }

        /// <summary>
        /// Daily hours outside the range above 0 up to 23 are replaced by 6. Ende is Beginn plus
        /// working time plus break, wrapping past midnight: Beginn 08:00 with 8 h and a 30 minute
        /// break gives 480 + 30 = 510 minutes, so Ende 16:30; Beginn 22:00 with 6 h and no break
        /// gives 04:00.
        /// </summary>
        private static TimeEntryDefaults BuildDefaultsFromDailyHours(TimeSpan beginn, decimal tagesStunden, ArbeitszeitRegelSettings regelSettings, string quelle)
        {
            if (tagesStunden <= 0m || tagesStunden > 23m)
            {
                tagesStunden = 6m;
            }

            int pauseMinuten = BerechnePausenvorschlag(tagesStunden, regelSettings);
            int arbeitszeitMinuten = DezimalstundenZuMinuten(tagesStunden);
            TimeSpan beginnWert = NormalisiereTageszeit(beginn);
            TimeSpan ende = AddiereMinuten(beginnWert, arbeitszeitMinuten + pauseMinuten);

            return new TimeEntryDefaults
            {
                Beginn = beginnWert,
                Ende = ende,
                PauseMinuten = pauseMinuten,
                TagesStunden = tagesStunden,
                Quelle = quelle ?? string.Empty,
                ArbeitszeitZukunftEinbuchungErlaubt = regelSettings != null && regelSettings.ArbeitszeitZukunftEinbuchungErlaubt
            };
        }

        /// <summary>
        /// Up to 6 hours no break is suggested. Otherwise the six-hour break applies, or the
        /// nine-hour one when hours plus that break exceed 9: 8.5 h + 0.5 = 9.0 keeps 30 minutes,
        /// 8.75 h + 0.5 = 9.25 switches to the nine-hour value (45 by default).
        /// </summary>
        private static int BerechnePausenvorschlag(decimal tagesStunden, ArbeitszeitRegelSettings regelSettings)
        {
            if (tagesStunden <= 6m)
            {
                return 0;
            }

            // A missing settings object or a value of zero or less uses the built-in 30 and 45
            // minutes.
            int pauseAbSechs = regelSettings == null || regelSettings.PauseAbSechsStundenMinuten <= 0
                ? 30
                : regelSettings.PauseAbSechsStundenMinuten;
            int pauseAbNeun = regelSettings == null || regelSettings.PauseAbNeunStundenMinuten <= 0
                ? 45
                : regelSettings.PauseAbNeunStundenMinuten;

            int vorschlag = pauseAbSechs;
            if (tagesStunden + (vorschlag / 60m) > 9m)
            {
                vorschlag = pauseAbNeun;
            }

            return Math.Max(0, vorschlag);
        }

        /// <summary>
        /// Rounds half away from zero to whole minutes: 7.75 h gives 465, 7.775 h gives 466.5 and
        /// so 467.
        /// </summary>
        private static int DezimalstundenZuMinuten(decimal stunden)
        {
            return (int)Math.Round(stunden * 60m, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Rounds the start to whole minutes, adds, then wraps into 0 to 1439: 23:30 plus 90 gives
        /// 1500 % 1440 = 60, so 01:00; 00:15 minus 30 gives -15, which the C# remainder keeps
        /// negative, so 1440 is added for 23:45.
        /// </summary>
        private static TimeSpan AddiereMinuten(TimeSpan start, int minuten)
        {
            int minutenImTag = (int)Math.Round(start.TotalMinutes, MidpointRounding.AwayFromZero) + minuten;
            minutenImTag %= 1440;
            if (minutenImTag < 0)
            {
                minutenImTag += 1440;
            }

            return TimeSpan.FromMinutes(minutenImTag);
        }

        /// <summary>
        /// Rounds to whole minutes and drops whole days: 08:00:30 becomes 08:01 and 26:00 becomes
        /// 02:00; a negative value is moved into the same day range.
        /// </summary>
        private static TimeSpan NormalisiereTageszeit(TimeSpan value)
        {
            int minutenImTag = (int)Math.Round(value.TotalMinutes, MidpointRounding.AwayFromZero) % 1440;
            if (minutenImTag < 0)
            {
                minutenImTag += 1440;
            }

            return TimeSpan.FromMinutes(minutenImTag);
        }

        /// <summary>
        /// Database values may arrive as TimeSpan, DateTime or text. TimeSpans and parsed text are
        /// normalized to a whole-minute time of day, while a DateTime keeps its exact TimeOfDay;
        /// NULL, blank or unparseable text gives null.
        /// </summary>
        private static TimeSpan? ConvertToNullableTimeSpan(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return null;
            }

            if (value is TimeSpan)
            {
                return NormalisiereTageszeit((TimeSpan)value);
            }

            if (value is DateTime)
            {
                return ((DateTime)value).TimeOfDay;
            }

            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            TimeSpan parsed;
            // The strict hh:mm pattern is tried first, then a general invariant parse that also
            // accepts forms such as seconds or a day part, e.g. "1.02:00" becomes 26 h and is
            // normalized to 02:00.
            if (TimeSpan.TryParseExact(text.Trim(), @"hh\:mm", CultureInfo.InvariantCulture, out parsed)
                || TimeSpan.TryParse(text.Trim(), CultureInfo.InvariantCulture, out parsed))
            {
                return NormalisiereTageszeit(parsed);
            }

            return null;
        }

        /// <summary>
        /// Unlike ReadInt there is no default: NULL and unconvertible values both become null, so
        /// callers can tell "no value" from zero.
        /// </summary>
        private static int? ReadNullableInt(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return null;
            }

            try
            {
                return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Decimal counterpart of ReadNullableInt: NULL or conversion failure gives null.
        /// </summary>
        private static decimal? ReadNullableDecimal(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return null;
            }

            try
            {
                return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Only 0 to 1439 is a valid minute of the day; 1440 or -5 is replaced by defaultMinuten,
        /// which itself is not range-checked.
        /// </summary>
        private static TimeSpan MinutenZuTimeSpan(int minuten, int defaultMinuten)
        {
            if (minuten < 0 || minuten >= 1440)
            {
                minuten = defaultMinuten;
            }

            return TimeSpan.FromMinutes(minuten);
        }

        /// <summary>
        /// At most two decimals and no trailing zeros, in GermanCulture: 7.50 prints as 7 and 5
        /// with that culture's separator, 8.00 as 8.
        /// </summary>
        private static string FormatiereStunden(decimal wert)
        {
            return wert.ToString("0.##", GermanCulture);
        }

        /// <summary>
        /// Hours are total hours truncated, not wrapped at a day, so 1 day 2 h 15 min prints
        /// "26:15"; "00" is only a minimum width, so 100 hours prints "100".
        /// </summary>
        private static string FormatiereZeitspanne(TimeSpan wert)
        {
            int stunden = (int)wert.TotalHours;
            return stunden.ToString("00", CultureInfo.InvariantCulture)
                + ":"
                + wert.Minutes.ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Checks the new interval against each other entry of the list; excludeId skips the entry
        /// being edited and entries without Beginn are ignored. All times sit on one axis of up to
        /// 48 hours after the midnight adjustment below.
        /// </summary>
        private static bool HasOverlap(IReadOnlyList<ZeiteintragRecord> entries, TimeSpan start, TimeSpan? end, int? excludeId)
        {
            // An end before the start crosses midnight, as in CalculateEffectiveHours, so it is
            // compared as a time of the following day.
            if (end.HasValue && end.Value < start)
            {
                end = end.Value.Add(TimeSpan.FromDays(1));
            }

            foreach (ZeiteintragRecord entry in entries)
            {
                if (excludeId.HasValue && entry.Id == excludeId.Value)
                {
                    continue;
                }

                if (!entry.Beginn.HasValue)
                {
                    continue;
                }

                TimeSpan entryStart = entry.Beginn.Value;
                // An entry without Ende counts as running on indefinitely: any new interval that
                // starts at or after it, or ends at or after its start, collides with it.
                if (!entry.Ende.HasValue)
                {
                    if (!end.HasValue)
                    {
                        if (start >= entryStart)
                        {
                            return true;
                        }
                    }
                    else if (end.Value >= entryStart)
                    {
                        return true;
                    }

                    continue;
                }

                TimeSpan entryEnd = entry.Ende.Value;
                // The stored entry gets the same midnight wrap as the new interval.
                if (entryEnd < entryStart)
                {
                    entryEnd = entryEnd.Add(TimeSpan.FromDays(1));
                }

                // A new interval without an end collides only when its start lies within the
                // entry, both bounds inclusive.
                if (!end.HasValue)
                {
                    if (start >= entryStart && start <= entryEnd)
                    {
                        return true;
                    }

                    continue;
                }

                // Strict interval overlap, so intervals that only touch do not collide:
                // 08:00–12:00 and 12:00–16:00 pass.
                if (start < entryEnd && end.Value > entryStart)
                {
                    return true;
                }

                // Equal starts or equal ends always collide, which also catches zero-length
                // entries: an existing 08:00–08:00 fails the strict test against 08:00–09:00 but
                // matches here.
                if (start == entryStart || end.Value == entryEnd)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A missing Beginn or Ende gives 0, whereas an empty span or a break as long as the span
        /// gives null. Example: 22:00–06:00 wraps to 480 minutes, minus 30 break is 450, so 7.5 h;
        /// 08:00–16:20 with 25 minutes is 475 / 60 = 7.9166, rounded to 7.92.
        /// </summary>
        private static decimal? CalculateEffectiveHours(TimeSpan? beginn, TimeSpan? ende, int pauseMinuten)
        {
            if (!beginn.HasValue || !ende.HasValue)
            {
                return 0m;
            }

            TimeSpan actualEnd = ende.Value;
            if (actualEnd < beginn.Value)
            {
                actualEnd = actualEnd.Add(TimeSpan.FromDays(1));
            }

            decimal brutto = (decimal)(actualEnd - beginn.Value).TotalMinutes;
            // Given the wrap above, this only triggers when Beginn equals Ende.
            if (brutto <= 0m)
            {
                return null;
            }

            decimal netto = brutto - pauseMinuten;
            if (netto <= 0m)
            {
                return null;
            }

            return Math.Round(netto / 60m, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Candidate order is the priority order; the candidate's own spelling is returned, matched
        /// according to the set's comparer, and null means none exists.
        /// </summary>
        private static string ResolveFirstExistingColumn(HashSet<string> columns, params string[] candidates)
        {
            foreach (string candidate in candidates)
            {
                if (columns.Contains(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Keeps the candidates' order and drops repeated candidates; an empty list means none
        /// exist.
        /// </summary>
        private static List<string> GetExistingColumns(HashSet<string> columns, params string[] candidates)
        {
            List<string> result = new List<string>();
            foreach (string candidate in candidates)
            {
                if (columns.Contains(candidate) && !result.Contains(candidate))
                {
                    result.Add(candidate);
                }
            }

            return result;
        }

        /// <summary>
        /// Known spellings win in the listed order; only if none match does the fuzzy scan decide,
        /// and when it finds several, the first depends on the set's enumeration order.
        /// </summary>
        private static string ResolvePrimaerHomeofficeColumn(HashSet<string> columns)
        {
            string exact = ResolveFirstExistingColumn(
                columns,
                "PrimaerHomeoffice",
                "PrimaerHomeOffice",
                "PrimarHomeoffice",
                "PrimarHomeOffice",
                "PrimärHomeoffice",
                "PrimärHomeOffice",
                "Primaer_Homeoffice",
                "Primaer_HomeOffice",
                "Primaer Homeoffice",
                "Primär Homeoffice",
                "HomeofficePrimaer",
                "HomeOfficePrimaer",
                "ProimaerHomeoffice",
                "ProimärHomeoffice");
            if (!string.IsNullOrWhiteSpace(exact))
            {
                return exact;
            }

            return ResolvePrimaerHomeofficeColumns(columns).FirstOrDefault();
        }

        /// <summary>
        /// A column qualifies when its normalized name contains a primary marker together with
        /// "homeoffice" or "arbeitsort", or is exactly one of the standard home-office names.
        /// Example: "Primär_Homeoffice" normalizes to "primaerhomeoffice" and matches; "HomeOffice"
        /// matches as "homeoffice". A null or empty set gives an empty list.
        /// </summary>
        private static List<string> ResolvePrimaerHomeofficeColumns(HashSet<string> columns)
        {
            List<string> result = new List<string>();
            if (columns == null || columns.Count == 0)
            {
                return result;
            }

            foreach (string column in columns)
            {
                string normalized = NormalizeColumnName(column);
                bool hasPrimaer = normalized.Contains("primaer") || normalized.Contains("primar") || normalized.Contains("primary") || normalized.Contains("proimaer") || normalized.Contains("proimar");
                bool hasHomeoffice = normalized.Contains("homeoffice") && hasPrimaer;
                bool hasArbeitsort = normalized.Contains("arbeitsort") && hasPrimaer;
                bool standardColumn = normalized == "homeoffice" || normalized == "homeofficeflag" || normalized == "isthomeoffice" || normalized == "homeofficeaktiv" || normalized == "standardhomeoffice";

                // Duplicates are dropped ignoring case.
                if ((hasHomeoffice || hasArbeitsort || standardColumn) && !result.Contains(column, StringComparer.OrdinalIgnoreCase))
                {
                    result.Add(column);
                }
            }

            return result;
        }

        /// <summary>
        /// Trims, lowercases invariantly, spells out ä, ö, ü and ß, and keeps only letters and
        /// digits: "Primär Home-Office" becomes "primaerhomeoffice". Other non-ASCII letters pass
        /// through unchanged; null or blank input gives an empty string.
        /// </summary>
        private static string NormalizeColumnName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder(value.Length);
            string normalized = value.Trim().ToLowerInvariant();
            for (int i = 0; i < normalized.Length; i++)
            {
                char c = normalized[i];
                switch (c)
                {
                    case 'ä':
                        sb.Append("ae");
                        break;
                    case 'ö':
                        sb.Append("oe");
                        break;
                    case 'ü':
                        sb.Append("ue");
                        break;
                    case 'ß':
                        sb.Append("ss");
                        break;
                    default:
                        if (char.IsLetterOrDigit(c))
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Tries three readings in turn: the nullable-bool conversion, then any numeric type as
        /// non-zero, then text normalized by NormalizeColumnName compared to a fixed word list,
        /// e.g. "Home-Office" or "HO" give true. NULL and unmatched text give false.
        /// </summary>
        private static bool IsHomeofficeValue(object value)
        {
            bool? converted = ConvertToNullableBool(value);
            if (converted.HasValue)
            {
                return converted.Value;
            }

            if (value == null || value == DBNull.Value)
            {
                return false;
            }

            // A numeric conversion that throws, such as a double too large for decimal, is
            // swallowed and the value is tried as text.
            try
            {
                if (value is byte || value is sbyte || value is short || value is ushort || value is int || value is uint || value is long || value is ulong || value is decimal || value is double || value is float)
                {
                    return Convert.ToDecimal(value, CultureInfo.InvariantCulture) != 0m;
                }
            }
            catch
            {
            }

            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string normalized = NormalizeColumnName(text);
            return normalized == "homeoffice"
                || normalized == "homeofficeprimaer"
                || normalized == "primaerhomeoffice"
                || normalized == "ho"
                || normalized == "yes"
                || normalized == "x";
        }

        /// <summary>
        /// All identifiers must arrive already escaped, and whereClause is inserted verbatim.
        /// Optional columns that are blank become NULL under a fixed alias, so the result always
        /// has Id, Benutzername, Passwort, Aktiv, TagesStunden, MonatsStunden,
        /// ArbeitszeitpruefungAktiv and PrimaerHomeoffice in that order, sorted by id.
        /// </summary>
        private static string BuildAuthenticateSql(
            DatabaseProvider provider,
            string escapedId,
            string escapedDisplayName,
            string escapedPassword,
            string escapedActive,
            string escapedTagesStunden,
            string escapedMonatsStunden,
            string escapedArbeitszeitpruefung,
            string escapedPrimaerHomeoffice,
            string whereClause)
        {
            string aktivSelect = string.IsNullOrWhiteSpace(escapedActive) ? "NULL AS Aktiv" : escapedActive + " AS Aktiv";
            string tagesSelect = string.IsNullOrWhiteSpace(escapedTagesStunden) ? "NULL AS TagesStunden" : escapedTagesStunden + " AS TagesStunden";
            string monatsSelect = string.IsNullOrWhiteSpace(escapedMonatsStunden) ? "NULL AS MonatsStunden" : escapedMonatsStunden + " AS MonatsStunden";
            string arbeitszeitSelect = string.IsNullOrWhiteSpace(escapedArbeitszeitpruefung) ? "NULL AS ArbeitszeitpruefungAktiv" : escapedArbeitszeitpruefung + " AS ArbeitszeitpruefungAktiv";
            // The flag becomes 1 or 0 with NULL as 0; MySQL treats any non-zero value as 1, the
            // other provider only exactly 1.
            string primaerHomeofficeSelect = string.IsNullOrWhiteSpace(escapedPrimaerHomeoffice)
                ? "NULL AS PrimaerHomeoffice"
                : (provider == DatabaseProvider.MySql
                    ? "CASE WHEN COALESCE(" + escapedPrimaerHomeoffice + ", 0) <> 0 THEN 1 ELSE 0 END AS PrimaerHomeoffice"
                    : "CASE WHEN ISNULL(" + escapedPrimaerHomeoffice + ", 0) = 1 THEN 1 ELSE 0 END AS PrimaerHomeoffice");

            if (provider != DatabaseProvider.MySql)
            {
                return string.Format(
                    CultureInfo.InvariantCulture,
                    "SELECT {0} AS Id, {1} AS Benutzername, {2} AS Passwort, {3}, {4}, {5}, {6}, {7} FROM dbo.Mitarbeiter WHERE {8} ORDER BY {0};",
                    escapedId, escapedDisplayName, escapedPassword, aktivSelect, tagesSelect, monatsSelect, arbeitszeitSelect, primaerHomeofficeSelect, whereClause);
            }

            return string.Format(
                CultureInfo.InvariantCulture,
                "SELECT {0} AS Id, {1} AS Benutzername, {2} AS Passwort, {3}, {4}, {5}, {6}, {7} FROM Mitarbeiter WHERE {8} ORDER BY {0};",
                escapedId, escapedDisplayName, escapedPassword, aktivSelect, tagesSelect, monatsSelect, arbeitszeitSelect, primaerHomeofficeSelect, whereClause);
        }

        /// <summary>
        /// Unlike BuildAuthenticateSql this escapes the raw column names itself. Id and name keep
        /// their database names, the optional flags get fixed aliases, and rows are sorted by name.
        /// </summary>
        private static string BuildMitarbeiterListSql(DatabaseProvider provider, string idColumn, string nameColumn, string activeColumn, string arbeitszeitpruefungColumn, string primaerHomeofficeColumn)
        {
            string escapedId = EscapeIdentifier(idColumn, provider);
            string escapedName = EscapeIdentifier(nameColumn, provider);
            string arbeitszeitSelect = string.IsNullOrWhiteSpace(arbeitszeitpruefungColumn) ? "NULL AS ArbeitszeitpruefungAktiv" : EscapeIdentifier(arbeitszeitpruefungColumn, provider) + " AS ArbeitszeitpruefungAktiv";
            string primaerHomeofficeSelect = string.IsNullOrWhiteSpace(primaerHomeofficeColumn)
                ? "NULL AS PrimaerHomeoffice"
                : (provider == DatabaseProvider.MySql
                    ? "CASE WHEN COALESCE(" + EscapeIdentifier(primaerHomeofficeColumn, provider) + ", 0) <> 0 THEN 1 ELSE 0 END AS PrimaerHomeoffice"
                    : "CASE WHEN ISNULL(" + EscapeIdentifier(primaerHomeofficeColumn, provider) + ", 0) = 1 THEN 1 ELSE 0 END AS PrimaerHomeoffice");
            // Without an active column no filter is applied and every employee is listed.
            string whereClause = string.IsNullOrWhiteSpace(activeColumn)
                ? string.Empty
                : " WHERE " + EscapeIdentifier(activeColumn, provider) + " = 1";

            if (provider != DatabaseProvider.MySql)
            {
                return string.Format(
                    CultureInfo.InvariantCulture,
                    "SELECT {0}, {1}, {2}, {3} FROM dbo.Mitarbeiter{4} ORDER BY {1};",
                    escapedId, escapedName, arbeitszeitSelect, primaerHomeofficeSelect, whereClause);
            }

            return string.Format(
                CultureInfo.InvariantCulture,
                "SELECT {0}, {1}, {2}, {3} FROM Mitarbeiter{4} ORDER BY {1};",
                escapedId, escapedName, arbeitszeitSelect, primaerHomeofficeSelect, whereClause);
        }

        /// <summary>
        /// Returns nine fixed columns in ordinal order, from the fingerprint Id to AktualisiertAm.
        /// The inner join with the Aktiv = 1 filter leaves out inactive employees and employees
        /// without fingerprints; rows are ordered by name, then slot.
        /// </summary>
        private static string BuildFingerprintLoginSql(DatabaseProvider provider)
        {
            if (provider == DatabaseProvider.MySql)
            {
                return @"SELECT f.`Id`, f.`MitarbeiterId`, m.`Name`, f.`Slot`, f.`ScannerProvider`, f.`TemplateFormat`, f.`TemplateData`, f.`Quality`, f.`AktualisiertAm`
FROM `MitarbeiterFingerprints` f
INNER JOIN `Mitarbeiter` m ON m.`Id` = f.`MitarbeiterId`
WHERE m.`Aktiv` = 1
ORDER BY m.`Name`, f.`Slot`;";
            }

            return @"SELECT f.Id, f.MitarbeiterId, m.Name, f.Slot, f.ScannerProvider, f.TemplateFormat, f.TemplateData, f.Quality, f.AktualisiertAm
FROM dbo.MitarbeiterFingerprints f
INNER JOIN dbo.Mitarbeiter m ON m.Id = f.MitarbeiterId
WHERE m.Aktiv = 1
ORDER BY m.Name, f.Slot;";
        }
    }
}

/*
 * Works out an employee's target working time and loads the data it needs: employment dates, the
 * working-time model valid on a date, monthly presets and the employee's own hour values. Table
 * columns are matched at runtime against lists of candidate names, and each query is built in
 * either MySQL form (backtick table, LIMIT) or SQL Server form (dbo. table, TOP). An optional
 * SollstundenBerechnungCache is passed through the loaders, so calls that receive the same cache
 * share column sets, employment dates, employee hours, monthly presets and loaded models, and skip
 * repeated queries. BerechneDynamischeTagesstunden does no I/O: from a loaded model, the monthly
 * hours and the employment dates, it spreads the month's minutes over the model's workdays and
 * returns the share for one date. LoadMitarbeiterEntryDefaultsAsync and
 * LoadMonatsvorgabeTagesStundenAsync stand apart: they use neither a transaction nor the cache.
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
        /// Returns the target hours for one date by spreading the monthly target minutes over every
        /// model workday of that month in proportion to each weekday's SollMinuten. The monthly
        /// total is first cut to the share of model minutes that fall inside employment. Leftover
        /// whole minutes then go to the days with the largest fractional parts. Across the employed
        /// workdays, the values sum to exactly the prorated monthly minutes.
        /// </summary>
        private static decimal BerechneDynamischeTagesstunden(ArbeitszeitmodellKontext modell, decimal monatssollStunden, DateTime datum, DateTime? einstellungsdatum, DateTime? abgang)
        {
            // A missing model or a monthly target of zero or less gives 0 hours, not an error.
            if (modell == null || monatssollStunden <= 0)
            {
                return 0m;
            }

            // Loop dates are at midnight, so the time part is dropped here; otherwise the lookup
            // by Datum further down would never match.
            datum = datum.Date;
            // A date outside employment gets 0, whatever the model says for that weekday.
            if (!IstBeschaeftigtAmTag(datum, einstellungsdatum, abgang))
            {
                return 0m;
            }

            // Model weekdays are 1 = Monday through 7 = Sunday, as ZuIsoWochentag numbers them. If
            // a weekday appears more than once, the first matching row wins.
            var modellTagDatum = modell.Tage.FirstOrDefault(x => x.Wochentag == ZuIsoWochentag(datum.DayOfWeek));
            // A weekday without a row, one marked as non-working, or one with zero or negative
            // minutes gets 0.
            if (modellTagDatum == null || !modellTagDatum.IstArbeitstag || modellTagDatum.SollMinuten <= 0)
            {
                return 0m;
            }

            // The monthly target is rounded to whole minutes, so the distribution below works only
            // with integers; 120.5 hours becomes 7230 minutes.
            int monatssollMinuten = ZuVolleMinuten(monatssollStunden);
            // A tiny positive target such as 0.004 hours is 0.24 minutes and rounds to 0, so it is
            // caught here as well.
            if (monatssollMinuten <= 0)
            {
                return 0m;
            }

            // Half-open month range: the loop below stops before the first day of the next month.
            var monatsStart = new DateTime(datum.Year, datum.Month, 1);
            var monatsEnde = monatsStart.AddMonths(1);

            // modellTage collects every model workday of the month with its minutes;
            // beschaeftigteModellTage holds the same tuples, but only for days inside employment.
            var modellTage = new List<Tuple<DateTime, int>>();
            var beschaeftigteModellTage = new List<Tuple<DateTime, int>>();

            // Each calendar day is checked against its weekday row with the same rules as the
            // requested date above.
            for (var lauf = monatsStart; lauf < monatsEnde; lauf = lauf.AddDays(1))
            {
                var modellTag = modell.Tage.FirstOrDefault(x => x.Wochentag == ZuIsoWochentag(lauf.DayOfWeek));
                if (modellTag == null || !modellTag.IstArbeitstag || modellTag.SollMinuten <= 0)
                {
                    continue;
                }

                var item = Tuple.Create(lauf.Date, modellTag.SollMinuten);
                modellTage.Add(item);

                // Days before hiring or after leaving still count in modellTage, and this is what
                // makes the proration below shrink the monthly target.
                if (IstBeschaeftigtAmTag(lauf, einstellungsdatum, abgang))
                {
                    beschaeftigteModellTage.Add(item);
                }
            }

            // No employed workday in the month leaves nothing to distribute.
            if (beschaeftigteModellTage.Count == 0)
            {
                return 0m;
            }

            // Sums are taken as long, so large per-day minute values cannot overflow an int while
            // being added.
            long monatsModellMinuten = modellTage.Sum(x => (long)x.Item2);
            long beschaeftigterModellMinuten = beschaeftigteModellTage.Sum(x => (long)x.Item2);

            if (monatsModellMinuten <= 0 || beschaeftigterModellMinuten <= 0)
            {
                return 0m;
            }

            // Prorates the monthly minutes by the employed share of model minutes. Example: 7200
            // minutes, 22 model days of 480 minutes (10560), employed on 11 of them (5280), gives
            // 7200 × 5280 / 10560 = 3600 minutes.
            int beschaeftigterMonatsMinuten = (int)Math.Round(
                (decimal)monatssollMinuten * beschaeftigterModellMinuten / monatsModellMinuten,
                0,
                MidpointRounding.AwayFromZero);

            var verteilung = new List<TagesMinutenVerteilung>();
            int basisMinutenSumme = 0;

            // Each employed day gets the floor of its proportional share, and the fractional
            // remainder is kept for the tie-break below.
            foreach (var tag in beschaeftigteModellTage)
            {
                // With 7200 minutes, 480-minute days and 10560 employed model minutes, raw is
                // 327.27…, so basis is 327 and Restanteil is 0.27….
                decimal raw = (decimal)beschaeftigterMonatsMinuten * tag.Item2 / beschaeftigterModellMinuten;
                int basis = (int)Math.Floor(raw);

                verteilung.Add(new TagesMinutenVerteilung
                {
                    Datum = tag.Item1,
                    BasisMinuten = basis,
                    Restanteil = raw - basis
                });

                basisMinutenSumme += basis;
            }

            // Flooring loses minutes; in the example 22 × 327 = 7194, so 6 minutes remain to hand
            // out. The Max guards against a negative count.
            int extraMinuten = Math.Max(0, beschaeftigterMonatsMinuten - basisMinutenSumme);

            // Largest-remainder rule: the days with the biggest fractions each get one extra
            // minute, and equal fractions go to the earlier date. In the example all fractions are
            // equal, so the first six workdays get 328 minutes.
            var tageMitExtra = verteilung
                .OrderByDescending(x => x.Restanteil)
                .ThenBy(x => x.Datum)
                .Take(extraMinuten)
                .Select(x => x.Datum)
                .ToHashSet();

            // Finds the requested date among the employed workdays; without an entry the result is
            // 0.
            var aktuellerTag = verteilung.FirstOrDefault(x => x.Datum == datum);
            if (aktuellerTag == null)
            {
                return 0m;
            }

            // Adds the extra minute if this date won one, then converts to hours with decimal
            // division: 327 minutes gives 5.45 and 328 gives 5.4666….
            int minutenFuerTag = aktuellerTag.BasisMinuten + (tageMitExtra.Contains(datum) ? 1 : 0);
            return minutenFuerTag / 60m;
        }

        /// <summary>
        /// Negative hours are clamped to 0 before rounding, and halves round away from zero; 7.5
        /// hours gives 450 minutes.
        /// </summary>
        private static int ZuVolleMinuten(decimal stunden)
        {
            return (int)Math.Round(Math.Max(0m, stunden) * 60m, 0, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Reads the hiring and leaving dates from MitarbeiterDetails. Either date stays null when
        /// the table, the id column, both date columns or the row are missing, or when the value is
        /// NULL. The result is stored in the cache even when it is empty.
        /// </summary>
        private static async Task<MitarbeiterBeschaeftigung> LoadMitarbeiterBeschaeftigungAsync(
            DbConnection connection,
            DbTransaction transaction,
            DatabaseProvider provider,
            int mitarbeiterId,
            SollstundenBerechnungCache cache)
        {
            // The flag, not a null check, marks the cache as filled, so a stored result with no
            // dates is still reused.
            if (cache != null && cache.BeschaeftigungGeladen)
            {
                return cache.Beschaeftigung;
            }

            var result = new MitarbeiterBeschaeftigung();
            // With an empty column set no query runs and both dates stay null.
            var columns = await GetTableColumnsCachedAsync(connection, transaction, provider, "MitarbeiterDetails", cache).ConfigureAwait(false);
            if (columns.Count > 0)
            {
                var idColumn = ResolveFirstExistingColumn(columns, "MitarbeiterId", "MitarbeiterID", "IdMitarbeiter");
                var einstellungColumn = ResolveFirstExistingColumn(columns, "Einstellungsdatum", "Einstellung", "Eintrittsdatum", "Eintritt");
                var abgangColumn = ResolveFirstExistingColumn(columns, "Abgang", "Austrittsdatum", "Austritt");

                // The id column is required, and at least one date column must exist, or there is
                // nothing to select.
                if (!string.IsNullOrWhiteSpace(idColumn) && (!string.IsNullOrWhiteSpace(einstellungColumn) || !string.IsNullOrWhiteSpace(abgangColumn)))
                {
                    // A missing date column is selected as a literal NULL, so the reader always
                    // has the start date at ordinal 0 and the end date at ordinal 1.
                    var einstellungSelect = string.IsNullOrWhiteSpace(einstellungColumn) ? "NULL" : EscapeIdentifier(einstellungColumn, provider);
                    var abgangSelect = string.IsNullOrWhiteSpace(abgangColumn) ? "NULL" : EscapeIdentifier(abgangColumn, provider);
                    var tableName = provider == DatabaseProvider.MySql ? "`MitarbeiterDetails`" : "dbo.MitarbeiterDetails";
                    var sql = provider == DatabaseProvider.MySql
                        ? "SELECT " + einstellungSelect + ", " + abgangSelect + " FROM " + tableName + " WHERE " + EscapeIdentifier(idColumn, provider) + " = @mitarbeiterId LIMIT 1;"
                        : "SELECT TOP 1 " + einstellungSelect + ", " + abgangSelect + " FROM " + tableName + " WHERE " + EscapeIdentifier(idColumn, provider) + " = @mitarbeiterId;";

                    using (var command = CreateCommand(connection, transaction))
                    {
                        command.CommandText = sql;
                        command.CommandType = System.Data.CommandType.Text;
                        AddParameter(command, "@mitarbeiterId", mitarbeiterId);
                        using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                        {
                            if (await reader.ReadAsync().ConfigureAwait(false))
                            {
                                // Values are converted with the invariant culture and cut to the
                                // date, so the day comparisons in IstBeschaeftigtAmTag work on
                                // whole days.
                                result.Einstellungsdatum = reader.IsDBNull(0) ? (DateTime?)null : Convert.ToDateTime(reader.GetValue(0), CultureInfo.InvariantCulture).Date;
                                result.Abgang = reader.IsDBNull(1) ? (DateTime?)null : Convert.ToDateTime(reader.GetValue(1), CultureInfo.InvariantCulture).Date;
                            }
                        }
                    }
                }
            }

            // Stores the result and the loaded flag together, so later calls with this cache skip
            // both the column lookup and the query.
            if (cache != null)
            {
                cache.Beschaeftigung = result;
                cache.BeschaeftigungGeladen = true;
            }

            return result;
        }

        /// <summary>
        /// Loads the employee's working-time model valid on a date: its absence calculation mode
        /// and its weekday rows. Returns null when a needed table or column is missing, when no
        /// assignment covers the date, or when the model has no day rows. Only complete models are
        /// added to the cache.
        /// </summary>
        private static async Task<ArbeitszeitmodellKontext> LoadArbeitszeitmodellKontextAsync(
            DbConnection connection,
            DbTransaction transaction,
            DatabaseProvider provider,
            int mitarbeiterId,
            DateTime datum,
            SollstundenBerechnungCache cache)
        {
            var zuordnungColumns = await GetTableColumnsCachedAsync(connection, transaction, provider, "MitarbeiterArbeitszeitmodell", cache).ConfigureAwait(false);
            var modellTageColumns = await GetTableColumnsCachedAsync(connection, transaction, provider, "ArbeitszeitmodellTage", cache).ConfigureAwait(false);

            // Both the assignment table and the day table must exist; the model table itself is
            // optional.
            if (zuordnungColumns.Count == 0 || modellTageColumns.Count == 0)
            {
                return null;
            }

            var mitarbeiterColumn = ResolveFirstExistingColumn(zuordnungColumns, "MitarbeiterId", "MitarbeiterID", "IdMitarbeiter");
            var modellColumn = ResolveFirstExistingColumn(zuordnungColumns, "ArbeitszeitmodellId", "ArbeitszeitModellId");
            var gueltigVonColumn = ResolveFirstExistingColumn(zuordnungColumns, "GueltigVon", "GültigVon");
            var gueltigBisColumn = ResolveFirstExistingColumn(zuordnungColumns, "GueltigBis", "GültigBis");
            var zuordnungIdColumn = ResolveFirstExistingColumn(zuordnungColumns, "Id");

            // Employee, model and start-date columns are required; the end date and the Id column
            // are optional.
            if (string.IsNullOrWhiteSpace(mitarbeiterColumn) || string.IsNullOrWhiteSpace(modellColumn) || string.IsNullOrWhiteSpace(gueltigVonColumn))
            {
                return null;
            }

            var gueltigBisSelect = string.IsNullOrWhiteSpace(gueltigBisColumn) ? "NULL" : EscapeIdentifier(gueltigBisColumn, provider);
            // When two assignments start on the same day, the one with the higher Id wins; without
            // an Id column the database's order decides.
            var orderSuffix = string.IsNullOrWhiteSpace(zuordnungIdColumn) ? string.Empty : ", " + EscapeIdentifier(zuordnungIdColumn, provider) + " DESC";
            var zuordnungTable = provider == DatabaseProvider.MySql ? "`MitarbeiterArbeitszeitmodell`" : "dbo.MitarbeiterArbeitszeitmodell";
            // Picks the assignment with the latest start on or before the date whose end is NULL
            // or on or after the date. Without an end column the condition becomes 1=1, so every
            // assignment counts as open-ended and GueltigBis is read as NULL.
            var zuordnungSql = provider == DatabaseProvider.MySql
                ? "SELECT " + EscapeIdentifier(modellColumn, provider) + ", " + EscapeIdentifier(gueltigVonColumn, provider) + ", " + gueltigBisSelect + " FROM " + zuordnungTable + " WHERE " + EscapeIdentifier(mitarbeiterColumn, provider) + " = @mitarbeiterId AND " + EscapeIdentifier(gueltigVonColumn, provider) + " <= @datum AND (" + (string.IsNullOrWhiteSpace(gueltigBisColumn) ? "1=1" : EscapeIdentifier(gueltigBisColumn, provider) + " IS NULL OR " + EscapeIdentifier(gueltigBisColumn, provider) + " >= @datum") + ") ORDER BY " + EscapeIdentifier(gueltigVonColumn, provider) + " DESC" + orderSuffix + " LIMIT 1;"
                : "SELECT TOP 1 " + EscapeIdentifier(modellColumn, provider) + ", " + EscapeIdentifier(gueltigVonColumn, provider) + ", " + gueltigBisSelect + " FROM " + zuordnungTable + " WHERE " + EscapeIdentifier(mitarbeiterColumn, provider) + " = @mitarbeiterId AND " + EscapeIdentifier(gueltigVonColumn, provider) + " <= @datum AND (" + (string.IsNullOrWhiteSpace(gueltigBisColumn) ? "1=1" : EscapeIdentifier(gueltigBisColumn, provider) + " IS NULL OR " + EscapeIdentifier(gueltigBisColumn, provider) + " >= @datum") + ") ORDER BY " + EscapeIdentifier(gueltigVonColumn, provider) + " DESC" + orderSuffix + ";";

            int modellId;
            DateTime gueltigVon;
            DateTime? gueltigBis;

            using (var command = CreateCommand(connection, transaction))
            {
                command.CommandText = zuordnungSql;
                command.CommandType = System.Data.CommandType.Text;
                AddParameter(command, "@mitarbeiterId", mitarbeiterId);
                // Only the date is bound, so a time on datum cannot push it past an end date on
                // the same day.
                AddParameter(command, "@datum", datum.Date);

                using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    // No assignment covers the date, so null is returned before anything is
                    // cached.
                    if (!await reader.ReadAsync().ConfigureAwait(false))
                    {
                        return null;
                    }

                    modellId = Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture);
                    gueltigVon = Convert.ToDateTime(reader.GetValue(1), CultureInfo.InvariantCulture).Date;
                    gueltigBis = reader.IsDBNull(2) ? (DateTime?)null : Convert.ToDateTime(reader.GetValue(2), CultureInfo.InvariantCulture).Date;
                }
            }

            if (cache != null)
            {
                // The assignment valid on the date is looked up for every date, since a newer
                // assignment may start inside the range of an older open-ended one. Only the
                // model loaded for that assignment is reused.
                var gecachtesModell = cache.Arbeitszeitmodelle.FirstOrDefault(x => x.ArbeitszeitmodellId == modellId && x.GueltigVon == gueltigVon);
                if (gecachtesModell != null)
                {
                    return gecachtesModell;
                }
            }

            // The mode defaults to 0. It stays 0 when the model table or its columns are missing,
            // when there is no row, or when the value is NULL.
            int berechnungsart = 0;
            var modellColumns = await GetTableColumnsCachedAsync(connection, transaction, provider, "Arbeitszeitmodelle", cache).ConfigureAwait(false);
            var modellIdColumn = ResolveFirstExistingColumn(modellColumns, "Id");
            var berechnungsartColumn = ResolveFirstExistingColumn(modellColumns, "AbwesenheitsBerechnungsart", "AbwesenheitsBerechnung");

            if (!string.IsNullOrWhiteSpace(modellIdColumn) && !string.IsNullOrWhiteSpace(berechnungsartColumn))
            {
                var modellTable = provider == DatabaseProvider.MySql ? "`Arbeitszeitmodelle`" : "dbo.Arbeitszeitmodelle";
                var modellSql = provider == DatabaseProvider.MySql
                    ? "SELECT " + EscapeIdentifier(berechnungsartColumn, provider) + " FROM " + modellTable + " WHERE " + EscapeIdentifier(modellIdColumn, provider) + " = @id LIMIT 1;"
                    : "SELECT TOP 1 " + EscapeIdentifier(berechnungsartColumn, provider) + " FROM " + modellTable + " WHERE " + EscapeIdentifier(modellIdColumn, provider) + " = @id;";

                using (var command = CreateCommand(connection, transaction))
                {
                    command.CommandText = modellSql;
                    AddParameter(command, "@id", modellId);
                    var scalar = await command.ExecuteScalarAsync().ConfigureAwait(false);
                    if (scalar != null && scalar != DBNull.Value)
                    {
                        // Only a stored 1 is kept; any other number, for example 2, becomes 0.
                        berechnungsart = Convert.ToInt32(scalar, CultureInfo.InvariantCulture) == 1 ? 1 : 0;
                    }
                }
            }

            var modellIdColumnTage = ResolveFirstExistingColumn(modellTageColumns, "ArbeitszeitmodellId", "ArbeitszeitModellId");
            var wochentagColumn = ResolveFirstExistingColumn(modellTageColumns, "Wochentag");
            var sollMinutenColumn = ResolveFirstExistingColumn(modellTageColumns, "SollMinuten");
            var arbeitstagColumn = ResolveFirstExistingColumn(modellTageColumns, "IstArbeitstag");

            // All four day columns are needed to build a weekday row, so if one is missing the
            // whole model is treated as absent.
            if (string.IsNullOrWhiteSpace(modellIdColumnTage) || string.IsNullOrWhiteSpace(wochentagColumn) || string.IsNullOrWhiteSpace(sollMinutenColumn) || string.IsNullOrWhiteSpace(arbeitstagColumn))
            {
                return null;
            }

            var modellTageTable = provider == DatabaseProvider.MySql ? "`ArbeitszeitmodellTage`" : "dbo.ArbeitszeitmodellTage";
            // There is no row limit, so one statement serves both providers; the rows come back
            // ordered by weekday number.
            var modellTageSql = "SELECT " + EscapeIdentifier(wochentagColumn, provider) + ", " + EscapeIdentifier(sollMinutenColumn, provider) + ", " + EscapeIdentifier(arbeitstagColumn, provider) + " FROM " + modellTageTable + " WHERE " + EscapeIdentifier(modellIdColumnTage, provider) + " = @modellId ORDER BY " + EscapeIdentifier(wochentagColumn, provider) + ";";

            var result = new ArbeitszeitmodellKontext
            {
                ArbeitszeitmodellId = modellId,
                GueltigVon = gueltigVon,
                GueltigBis = gueltigBis,
                AbwesenheitsBerechnungsart = berechnungsart
            };

            using (var command = CreateCommand(connection, transaction))
            {
                command.CommandText = modellTageSql;
                AddParameter(command, "@modellId", modellId);
                using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (await reader.ReadAsync().ConfigureAwait(false))
                    {
                        // A NULL minutes value becomes 0, and a day counts as a workday only when
                        // its flag is non-NULL and converts to true; either case makes the
                        // distribution skip that weekday.
                        result.Tage.Add(new ArbeitszeitmodellTagKontext
                        {
                            Wochentag = Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture),
                            SollMinuten = reader.IsDBNull(1) ? 0 : Convert.ToInt32(reader.GetValue(1), CultureInfo.InvariantCulture),
                            IstArbeitstag = !reader.IsDBNull(2) && ConvertToNullableBool(reader.GetValue(2)) == true
                        });
                    }
                }
            }

            // A model without day rows returns null and is not cached, so a later call queries it
            // again.
            if (result.Tage.Count == 0)
            {
                return null;
            }

            // The entry is found again through the lookup above by model id and start date.
            if (cache != null)
            {
                cache.Arbeitszeitmodelle.Add(result);
            }

            return result;
        }

        /// <summary>
        /// Returns the month and day hours that apply to the month of datum. It starts from the
        /// employee's own values or fallbacks, then replaces each with a positive value from the
        /// month's MitarbeiterMonatsvorgaben row. Results are cached per year and month.
        /// </summary>
        private static async Task<MonatsvorgabeStunden> LoadMonatsvorgabeStundenAsync(
            DbConnection connection,
            DbTransaction transaction,
            DatabaseProvider provider,
            int mitarbeiterId,
            DateTime datum,
            SollstundenBerechnungCache cache)
        {
            // The key is the year, a dash and the two-digit month, so month 3 gives a key ending
            // in -03; every date in a month shares one entry.
            var key = datum.Year.ToString(CultureInfo.InvariantCulture) + "-" + datum.Month.ToString("00", CultureInfo.InvariantCulture);
            if (cache != null && cache.Monatsvorgaben.TryGetValue(key, out var gecachteVorgabe))
            {
                return gecachteVorgabe;
            }

            // LoadMitarbeiterStundenAsync returns a new object on every call, so the changes below
            // do not touch the employee values stored in the cache.
            var result = await LoadMitarbeiterStundenAsync(connection, transaction, provider, mitarbeiterId, cache).ConfigureAwait(false);

            var columns = await GetTableColumnsCachedAsync(connection, transaction, provider, "MitarbeiterMonatsvorgaben", cache).ConfigureAwait(false);

            if (columns.Count > 0)
            {
                var mitarbeiterColumn = ResolveFirstExistingColumn(columns, "MitarbeiterId", "MitarbeiterID", "IdMitarbeiter");
                var jahrColumn = ResolveFirstExistingColumn(columns, "Jahr", "Year");
                var monatColumn = ResolveFirstExistingColumn(columns, "Monat", "Month");
                var monatsStundenColumn = ResolveFirstExistingColumn(columns, "MonatsStunden", "Monatsstunden", "Monatssoll");
                var tagesStundenColumn = ResolveFirstExistingColumn(columns, "TagesStunden", "Tagessoll", "SollStundenTag");

                // Employee, year and month columns are required, plus at least one hours column; a
                // missing hours column is selected as NULL to keep ordinals 0 and 1.
                if (!string.IsNullOrWhiteSpace(mitarbeiterColumn) && !string.IsNullOrWhiteSpace(jahrColumn) && !string.IsNullOrWhiteSpace(monatColumn) && (!string.IsNullOrWhiteSpace(monatsStundenColumn) || !string.IsNullOrWhiteSpace(tagesStundenColumn)))
                {
                    var monatsStundenSelect = string.IsNullOrWhiteSpace(monatsStundenColumn) ? "NULL" : EscapeIdentifier(monatsStundenColumn, provider);
                    var tagesStundenSelect = string.IsNullOrWhiteSpace(tagesStundenColumn) ? "NULL" : EscapeIdentifier(tagesStundenColumn, provider);
                    var tableName = provider == DatabaseProvider.MySql ? "`MitarbeiterMonatsvorgaben`" : "dbo.MitarbeiterMonatsvorgaben";
                    var sql = provider == DatabaseProvider.MySql
                        ? "SELECT " + monatsStundenSelect + ", " + tagesStundenSelect + " FROM " + tableName + " WHERE " + EscapeIdentifier(mitarbeiterColumn, provider) + " = @mitarbeiterId AND " + EscapeIdentifier(jahrColumn, provider) + " = @jahr AND " + EscapeIdentifier(monatColumn, provider) + " = @monat LIMIT 1;"
                        : "SELECT TOP 1 " + monatsStundenSelect + ", " + tagesStundenSelect + " FROM " + tableName + " WHERE " + EscapeIdentifier(mitarbeiterColumn, provider) + " = @mitarbeiterId AND " + EscapeIdentifier(jahrColumn, provider) + " = @jahr AND " + EscapeIdentifier(monatColumn, provider) + " = @monat;";

                    using (var command = CreateCommand(connection, transaction))
                    {
                        command.CommandText = sql;
                        AddParameter(command, "@mitarbeiterId", mitarbeiterId);
                        AddParameter(command, "@jahr", datum.Year);
                        AddParameter(command, "@monat", datum.Month);
                        using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                        {
                            if (await reader.ReadAsync().ConfigureAwait(false))
                            {
                                // Set as soon as a row exists, even when both values are NULL or
                                // not positive and the employee values remain.
                                result.IstExpliziteMonatsvorgabe = true;
                                var monatsStunden = reader.IsDBNull(0) ? null : ReadNullableDecimal(reader.GetValue(0));
                                var tagesStunden = reader.IsDBNull(1) ? null : ReadNullableDecimal(reader.GetValue(1));
                                // Zero or negative monthly hours do not override; the employee
                                // value or the 120-hour fallback stays.
                                if (monatsStunden.HasValue && monatsStunden.Value > 0m)
                                {
                                    result.MonatsStunden = monatsStunden.Value;
                                }

                                if (tagesStunden.HasValue && tagesStunden.Value > 0m)
                                {
                                    result.TagesStunden = tagesStunden.Value;
                                }
                            }
                        }
                    }
                }
            }

            // Stored even when no preset row exists, so each month is looked up at most once per
            // cache.
            if (cache != null)
            {
                cache.Monatsvorgaben[key] = result;
            }

            return result;
        }

        /// <summary>
        /// Reads the employee's own presets for a new entry: daily hours and the optional core-time
        /// columns. Returns null when the employee row is missing; an absent column gives null for
        /// that value.
        /// </summary>
        private static async Task<MitarbeiterEntryDefaults> LoadMitarbeiterEntryDefaultsAsync(
            DbConnection connection,
            DatabaseProvider provider,
            int mitarbeiterId)
        {
            // Columns come from the employee table through GetMitarbeiterColumnsAsync. This loader
            // takes no transaction and no cache.
            var columns = await GetMitarbeiterColumnsAsync(connection, provider).ConfigureAwait(false);
            var idColumn = ResolveFirstExistingColumn(columns, "Id", "MitarbeiterId");
            if (string.IsNullOrWhiteSpace(idColumn))
            {
                return null;
            }

            // Missing columns are selected as NULL so the reader ordinals 0 to 3 stay fixed.
            var selects = new[]
            {
                ResolveFirstExistingColumn(columns, "TagesStunden", "Tagessoll", "SollStundenTag"),
                ResolveFirstExistingColumn(columns, "KernzeitBeginn", "KernarbeitszeitBeginn", "StandardBeginn"),
                ResolveFirstExistingColumn(columns, "KernzeitEnde", "KernarbeitszeitEnde", "StandardEnde"),
                ResolveFirstExistingColumn(columns, "StandardPauseMinuten", "PauseMinuten")
            }.Select(x => string.IsNullOrWhiteSpace(x) ? "NULL" : EscapeIdentifier(x, provider));
            var tableName = provider == DatabaseProvider.MySql ? "`Mitarbeiter`" : "dbo.Mitarbeiter";
            var sql = provider == DatabaseProvider.MySql
                ? "SELECT " + string.Join(", ", selects) + " FROM " + tableName + " WHERE " + EscapeIdentifier(idColumn, provider) + " = @id LIMIT 1;"
                : "SELECT TOP 1 " + string.Join(", ", selects) + " FROM " + tableName + " WHERE " + EscapeIdentifier(idColumn, provider) + " = @id;";

            // The command is created without a transaction, unlike the cached loaders in this
            // file.
            using (var command = CreateCommand(connection))
            {
                command.CommandText = sql;
                AddParameter(command, "@id", mitarbeiterId);
                using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    if (!await reader.ReadAsync().ConfigureAwait(false))
                    {
                        return null;
                    }

                    // Only positive daily hours count; zero or NULL leaves the caller's fallback.
                    var tagesStunden = ReadNullableDecimal(reader.GetValue(0));
                    return new MitarbeiterEntryDefaults
                    {
                        TagesStunden = tagesStunden.HasValue && tagesStunden.Value > 0m ? tagesStunden : null,
                        Beginn = ConvertToNullableTimeSpan(reader.GetValue(1)),
                        Ende = ConvertToNullableTimeSpan(reader.GetValue(2)),
                        PauseMinuten = ReadNullableInt(reader.GetValue(3))
                    };
                }
            }
        }

        /// <summary>
        /// The daily hours stored in MitarbeiterMonatsvorgaben for the month of datum. Null when
        /// the table, a column or the row is missing or the value is NULL; a stored 0 is returned
        /// as 0.
        /// </summary>
        private static async Task<decimal?> LoadMonatsvorgabeTagesStundenAsync(
            DbConnection connection,
            DatabaseProvider provider,
            int mitarbeiterId,
            DateTime datum)
        {
            // The column set is fetched directly with a null transaction, not through the
            // per-calculation cache.
            var columns = await GetTableColumnsAsync(connection, null, provider, "MitarbeiterMonatsvorgaben").ConfigureAwait(false);
            var mitarbeiterColumn = ResolveFirstExistingColumn(columns, "MitarbeiterId", "MitarbeiterID", "IdMitarbeiter");
            var jahrColumn = ResolveFirstExistingColumn(columns, "Jahr", "Year");
            var monatColumn = ResolveFirstExistingColumn(columns, "Monat", "Month");
            var tagesStundenColumn = ResolveFirstExistingColumn(columns, "TagesStunden", "Tagessoll", "SollStundenTag");
            if (string.IsNullOrWhiteSpace(mitarbeiterColumn) || string.IsNullOrWhiteSpace(jahrColumn) || string.IsNullOrWhiteSpace(monatColumn) || string.IsNullOrWhiteSpace(tagesStundenColumn))
            {
                return null;
            }

            var tableName = provider == DatabaseProvider.MySql ? "`MitarbeiterMonatsvorgaben`" : "dbo.MitarbeiterMonatsvorgaben";
            // The FROM and WHERE part is shared, so the two dialects differ only in TOP versus
            // LIMIT.
            var where = " FROM " + tableName + " WHERE " + EscapeIdentifier(mitarbeiterColumn, provider) + " = @mitarbeiterId AND " + EscapeIdentifier(jahrColumn, provider) + " = @jahr AND " + EscapeIdentifier(monatColumn, provider) + " = @monat";
            var sql = provider == DatabaseProvider.MySql
                ? "SELECT " + EscapeIdentifier(tagesStundenColumn, provider) + where + " LIMIT 1;"
                : "SELECT TOP 1 " + EscapeIdentifier(tagesStundenColumn, provider) + where + ";";

            using (var command = CreateCommand(connection))
            {
                command.CommandText = sql;
                AddParameter(command, "@mitarbeiterId", mitarbeiterId);
                AddParameter(command, "@jahr", datum.Year);
                AddParameter(command, "@monat", datum.Month);
                // ExecuteScalarAsync yields the first column of the first row; ReadNullableDecimal
                // turns that into the nullable result.
                return ReadNullableDecimal(await command.ExecuteScalarAsync().ConfigureAwait(false));
            }
        }

        /// <summary>
        /// Reads the employee's monthly and daily target hours from the Mitarbeiter table. A value
        /// is replaced only when the table, the id column and the row exist and the stored value is
        /// positive; otherwise it stays at 120 monthly and 6 daily hours.
        /// </summary>
        private static async Task<MonatsvorgabeStunden> LoadMitarbeiterStundenAsync(
            DbConnection connection,
            DbTransaction transaction,
            DatabaseProvider provider,
            int mitarbeiterId,
            SollstundenBerechnungCache cache)
        {
            // Cached values are copied into a new object, so a caller can change the result
            // without touching the cache.
            if (cache != null && cache.MitarbeiterStundenGeladen)
            {
                return new MonatsvorgabeStunden
                {
                    MonatsStunden = cache.MitarbeiterMonatsStunden,
                    TagesStunden = cache.MitarbeiterTagesStunden
                };
            }

            // Fallbacks that stay in effect for every missing column, missing row, NULL, zero or
            // negative value below.
            decimal monatsStunden = 120m;
            decimal tagesStunden = 6m;

            var columns = await GetTableColumnsCachedAsync(connection, transaction, provider, "Mitarbeiter", cache).ConfigureAwait(false);
            var idColumn = ResolveFirstExistingColumn(columns, "Id", "MitarbeiterId");
            var monatsColumn = ResolveFirstExistingColumn(columns, "MonatsStunden", "Monatsstunden", "Monatssoll");
            var tagesColumn = ResolveFirstExistingColumn(columns, "TagesStunden", "Tagessoll", "SollStundenTag");

            // The id column is required, and at least one of the two hour columns must exist; a
            // missing one is selected as NULL.
            if (!string.IsNullOrWhiteSpace(idColumn) && (!string.IsNullOrWhiteSpace(monatsColumn) || !string.IsNullOrWhiteSpace(tagesColumn)))
            {
                var monatSelect = string.IsNullOrWhiteSpace(monatsColumn) ? "NULL" : EscapeIdentifier(monatsColumn, provider);
                var tagesSelect = string.IsNullOrWhiteSpace(tagesColumn) ? "NULL" : EscapeIdentifier(tagesColumn, provider);
                var tableName = provider == DatabaseProvider.MySql ? "`Mitarbeiter`" : "dbo.Mitarbeiter";
                var sql = provider == DatabaseProvider.MySql
                    ? "SELECT " + monatSelect + ", " + tagesSelect + " FROM " + tableName + " WHERE " + EscapeIdentifier(idColumn, provider) + " = @id LIMIT 1;"
                    : "SELECT TOP 1 " + monatSelect + ", " + tagesSelect + " FROM " + tableName + " WHERE " + EscapeIdentifier(idColumn, provider) + " = @id;";

                using (var command = CreateCommand(connection, transaction))
                {
                    command.CommandText = sql;
                    AddParameter(command, "@id", mitarbeiterId);
                    using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        if (await reader.ReadAsync().ConfigureAwait(false))
                        {
                            var monatValue = reader.IsDBNull(0) ? null : ReadNullableDecimal(reader.GetValue(0));
                            var tagValue = reader.IsDBNull(1) ? null : ReadNullableDecimal(reader.GetValue(1));
                            // Each value is checked on its own, so a positive daily value can be
                            // used next to a fallback monthly value.
                            if (monatValue.HasValue && monatValue.Value > 0m)
                            {
                                monatsStunden = monatValue.Value;
                            }

                            if (tagValue.HasValue && tagValue.Value > 0m)
                            {
                                tagesStunden = tagValue.Value;
                            }
                        }
                    }
                }
            }

            // The final values are cached, fallbacks included, so later calls with this cache do
            // not query again.
            if (cache != null)
            {
                cache.MitarbeiterMonatsStunden = monatsStunden;
                cache.MitarbeiterTagesStunden = tagesStunden;
                cache.MitarbeiterStundenGeladen = true;
            }

            return new MonatsvorgabeStunden
            {
                MonatsStunden = monatsStunden,
                TagesStunden = tagesStunden
            };
        }

        /// <summary>
        /// Memoises column sets per table name in the cache; without a cache every call queries the
        /// column list.
        /// </summary>
        private static async Task<HashSet<string>> GetTableColumnsCachedAsync(
            DbConnection connection,
            DbTransaction transaction,
            DatabaseProvider provider,
            string tableName,
            SollstundenBerechnungCache cache)
        {
            if (cache != null && cache.Tabellenspalten.TryGetValue(tableName, out var gecacht))
            {
                return gecacht;
            }

            var spalten = await GetTableColumnsAsync(connection, transaction, provider, tableName).ConfigureAwait(false);
            // Whatever set comes back is stored, including an empty one, so later checks for that
            // table reuse it.
            if (cache != null)
            {
                cache.Tabellenspalten[tableName] = spalten;
            }

            return spalten;
        }
    }
}

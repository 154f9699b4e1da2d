/*
 * Checks the working-time rules through ValidateEntryAsync, which returns the violations found for
 * one planned entry, and through SaveEntryAsync, which acts on them. Each test first sets the
 * settings it depends on, because the database is shared and earlier tests may have changed them.
 * All entries fall on a weekday at least eight days ahead, so future booking has to be allowed.
 * Existing entries of the same employee feed into the checks, which is how rest periods and gaps
 * between entries are tested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArbeitszeiterfassungMA.Models;
using ArbeitszeiterfassungMA.Services;
using Xunit;

namespace ArbeitszeiterfassungMA.Tests
{
    [Collection("Datenbank")]
    public sealed class ArbeitszeitRegelTests
    {
        private readonly DatenbankFixture _db;

        public ArbeitszeitRegelTests(DatenbankFixture db)
        {
            _db = db;
        }

        /// <summary>
        /// Start and end are whole hours. The codes keep the order in which the service returns
        /// them, so the assertions check that order too.
        /// </summary>
        private async Task<IReadOnlyList<string>> CodesAsync(int id, DateTime tag, int beginnStunde, int endeStunde, int pause)
        {
            IReadOnlyList<ArbeitszeitRegelViolation> verstoesse = await _db.Service.ValidateEntryAsync(id, tag, new TimeSpan(beginnStunde, 0, 0), new TimeSpan(endeStunde, 0, 0), pause, 0);
            return verstoesse.Select(x => x.Code).ToList();
        }

        [Fact]
        public async Task RegelwarnungenDesArbeitszeitgesetzes()
        {
            await _db.SetzeEinstellungAsync("ArbeitszeitZukunftEinbuchungErlaubt", 1);
            await _db.SetzeEinstellungAsync("PausenverstossAlsFehler", 0);
            await _db.SetzeEinstellungAsync("NachtarbeitPruefen", 1);
            int id = await _db.NeuerMitarbeiterAsync("Vera Regeln");
            // Werktag moves a Saturday or Sunday forward to Monday. DayOfWeek counts Sunday as 0,
            // so on a Monday (1) AddDays(7 - 1) gives the Sunday that follows, and on a Friday (5)
            // it adds 2.
            DateTime tag = DatenbankFixture.Werktag(DateTime.Today.AddDays(8));
            DateTime sonntag = tag.AddDays(7 - (int)tag.DayOfWeek);
            // This entry on the day before ends at 23:00, so a start at 05:00 on the test day
            // leaves only six hours of rest.
            Assert.True((await _db.Service.SaveEntryAsync(id, tag.AddDays(-1), new TimeSpan(14, 0, 0), new TimeSpan(23, 0, 0), 30, 0, "Arbeit", 0, null)).Success);

            // Gross spans with breaks: 12 to 19 is seven hours without a break; 10 to 22 is twelve
            // hours less 60 minutes, so eleven hours net; 10 to 19 less 30 minutes is 8.5 hours
            // net. Each span is expected to produce exactly one code.
            Assert.Equal(new[] { "AZG_PAUSE_TOO_SHORT" }, await CodesAsync(id, tag, 12, 19, 0));
            Assert.Equal(new[] { "AZG_DAILY_GT_ABSOLUTE" }, await CodesAsync(id, tag, 10, 22, 60));
            Assert.Equal(new[] { "AZG_DAILY_GT_NORMAL" }, await CodesAsync(id, tag, 10, 19, 30));
            // Rest is checked before night work, as the expected code order shows.
            Assert.Equal(new[] { "AZG_REST_LT_MINIMUM", "AZG_NIGHT_WORK" }, await CodesAsync(id, tag, 5, 8, 0));
            Assert.Equal(new[] { "AZG_SUNDAY_WORK" }, await CodesAsync(id, sonntag, 9, 11, 0));
            // An end hour below the start hour is taken as a shift that runs past midnight. The
            // test day is Monday to Friday, so the day after it is never a Sunday and only the
            // night code is expected.
            Assert.Equal(new[] { "AZG_NIGHT_WORK" }, await CodesAsync(id, tag.AddDays(1), 22, 2, 0));
            Assert.Empty(await CodesAsync(id, tag, 12, 14, 0));
        }

        [Fact]
        public async Task PauseZaehltLueckenZwischenEintraegen()
        {
            await _db.SetzeEinstellungAsync("ArbeitszeitZukunftEinbuchungErlaubt", 1);
            await _db.SetzeEinstellungAsync("PausenverstossAlsFehler", 0);
            int id = await _db.NeuerMitarbeiterAsync("Walter Luecke");
            DateTime tag = DatenbankFixture.Werktag(DateTime.Today.AddDays(8));
            // The employee already has an entry from 8 to 12, so the planned entries below follow
            // on from it or leave a gap after it.
            Assert.True((await _db.Service.SaveEntryAsync(id, tag, new TimeSpan(8, 0, 0), new TimeSpan(12, 0, 0), 0, 0, "Arbeit", 0, null)).Success);

            // 8 to 12 and then 12 to 15 is seven hours of work; the 30 minutes of break recorded
            // here are enough.
            Assert.Empty(await CodesAsync(id, tag, 12, 15, 30));
            // The hour from 12 to 13 between the two entries is counted as a break, so no break
            // needs to be recorded.
            Assert.Empty(await CodesAsync(id, tag, 13, 16, 0));
            // Starting right at 12 with no break gives seven hours back to back, which is expected
            // to be too short a break.
            Assert.Equal(new[] { "AZG_PAUSE_TOO_SHORT" }, await CodesAsync(id, tag, 12, 15, 0));
        }

        [Fact]
        public async Task PausenverstossAlsFehlerBlockiertSpeichern()
        {
            await _db.SetzeEinstellungAsync("ArbeitszeitZukunftEinbuchungErlaubt", 1);
            int id = await _db.NeuerMitarbeiterAsync("Xaver Pausenfehler");
            DateTime tag = DatenbankFixture.Werktag(DateTime.Today.AddDays(8));

            // With this setting on, the break violation is expected to be a non-overridable error,
            // and saving fails with exactly its message.
            await _db.SetzeEinstellungAsync("PausenverstossAlsFehler", 1);
            ArbeitszeitRegelViolation fehler = (await _db.Service.ValidateEntryAsync(id, tag, new TimeSpan(8, 0, 0), new TimeSpan(15, 0, 0), 0, 0)).Single();
            OperationResult blockiert = await _db.Service.SaveEntryAsync(id, tag, new TimeSpan(8, 0, 0), new TimeSpan(15, 0, 0), 0, 0, "Arbeit", 0, null);
            // Switching the setting back turns the same violation into a warning. The save then
            // succeeds and records the confirmed code in the entry's note and in the audit log. It
            // also leaves the setting off for later tests.
            await _db.SetzeEinstellungAsync("PausenverstossAlsFehler", 0);
            OperationResult gewarnt = await _db.Service.SaveEntryAsync(id, tag, new TimeSpan(8, 0, 0), new TimeSpan(15, 0, 0), 0, 0, "Arbeit", 0, null);

            Assert.Equal(ArbeitszeitRegelSeverity.Fehler, fehler.Severity);
            Assert.False(fehler.KannUebersteuertWerden);
            Assert.False(blockiert.Success);
            Assert.Equal(fehler.Meldung, blockiert.Message);
            Assert.True(gewarnt.Success, gewarnt.Message);
            Assert.Equal("Erfasst über Mitarbeitermodul | Arbeitszeitregeln nach Warnhinweis bestätigt: AZG_PAUSE_TOO_SHORT", await _db.WertAsync("SELECT Notiz FROM Zeiteintraege WHERE MitarbeiterId = @p0;", id));
            Assert.Equal("AZG_PAUSE_TOO_SHORT", await _db.WertAsync("SELECT RegelCodes FROM AuditProtokoll WHERE BetroffenerMitarbeiterId = @p0;", id));
        }

        [Fact]
        public async Task PausenkorrekturVorschlag()
        {
            await _db.SetzeEinstellungAsync("ArbeitszeitZukunftEinbuchungErlaubt", 1);
            await _db.SetzeEinstellungAsync("PausenverstossAlsFehler", 0);
            int id = await _db.NeuerMitarbeiterAsync("Yvonne Vorschlag");
            DateTime tag = DatenbankFixture.Werktag(DateTime.Today.AddDays(8));
            // 8:00 to 17:50 is 590 minutes, of which 10 are recorded as break.
            ArbeitszeitRegelViolation verstoss = (await _db.Service.ValidateEntryAsync(id, tag, new TimeSpan(8, 0, 0), new TimeSpan(17, 50, 0), 10, 0)).Single(x => x.Code == "AZG_PAUSE_TOO_SHORT");

            // Expected values: 45 break minutes required, 45 - 10 = 35 missing, and a break of 45
            // for the current entry. Net hours stay at (590 - 10) / 60 = 9.666…, shown as 9.67, so
            // they are based on the break as recorded.
            PausenKorrekturVorschlag passt = TimeEntryService.ErstellePausenKorrekturVorschlag(verstoss, tag, new TimeSpan(8, 0, 0), new TimeSpan(17, 50, 0), 10);
            // 8:00 to 8:30 spans only 30 minutes, less than the 45 required, so the correction
            // cannot be created automatically and the hint points to a manual fix.
            PausenKorrekturVorschlag zuKurz = TimeEntryService.ErstellePausenKorrekturVorschlag(verstoss, tag, new TimeSpan(8, 0, 0), new TimeSpan(8, 30, 0), 10);

            Assert.Equal(45, verstoss.ErforderlichePauseMinuten);
            Assert.Equal(10, passt.ErfasstePauseMinuten);
            Assert.Equal(35, passt.FehlendePauseMinuten);
            Assert.Equal(45, passt.NeuePauseMinutenFuerAktuellenEintrag);
            Assert.Equal(9.67m, passt.NettoStunden);
            Assert.True(passt.KannAutomatischAngelegtWerden);
            Assert.False(zuKurz.KannAutomatischAngelegtWerden);
            Assert.Contains("manuell", zuKurz.AutomatikHinweis);
        }
    }
}

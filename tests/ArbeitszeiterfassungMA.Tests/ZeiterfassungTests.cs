/*
 * Exercises the employee time-entry service against the shared database. It covers clock-in and
 * clock-out today, the block on other days, full-day absences and their conflicts, editing and
 * overlaps, and the different entry lists. It also covers target hours from dated working-time
 * models, closed months, the look-back limit, default times from three sources, and project
 * choices by place of work. Tests that depend on the future-booking setting write it first,
 * because the fixture's data is shared across the collection and an earlier test may have changed
 * it. Several tests create optional tables or columns on demand before filling them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArbeitszeiterfassungMA.Models;
using Xunit;

namespace ArbeitszeiterfassungMA.Tests
{
    [Collection("Datenbank")]
    public sealed class ZeiterfassungTests
    {
        private readonly DatenbankFixture _db;

        public ZeiterfassungTests(DatenbankFixture db)
        {
            _db = db;
        }

        /// <summary>
        /// Drops seconds and fractions, so 10:17:42.5 becomes 10:17:00. The equality checks against
        /// Beginn and Ende then compare whole minutes.
        /// </summary>
        private static TimeSpan JetztAufMinute()
        {
            TimeSpan jetzt = DateTime.Now.TimeOfDay;
            return new TimeSpan(jetzt.Hours, jetzt.Minutes, 0);
        }

        [Fact]
        public async Task KommeUndGeheAmHeutigenTag()
        {
            await _db.SetzeEinstellungAsync("ArbeitszeitZukunftEinbuchungErlaubt", 0);
            int id = await _db.NeuerMitarbeiterAsync("Emil Komme");
            TimeSpan komme = JetztAufMinute();

            // With a start time, no end time and 0 in the id slot, the save opens a new entry.
            OperationResult kommen = await _db.Service.SaveEntryAsync(id, DateTime.Today, komme, null, 0, 0, "Arbeit", 0, null);
            ZeiteintragRecord offen = await _db.Service.GetLatestOpenEntryAsync(id);
            Assert.True(kommen.Success, kommen.Message);
            Assert.True(offen.IsOffen);
            Assert.Null(await _db.Service.GetOpenEntryCompletionRestrictionAsync(id, offen.Id));

            TimeSpan gehe = komme.Add(TimeSpan.FromMinutes(30));
            // Passing the open entry's id with only an end time completes that record instead of
            // adding a second one. The null open entry and Single() below confirm this.
            OperationResult gehen = await _db.Service.SaveEntryAsync(id, DateTime.Today, null, gehe, 0, offen.Id, "Arbeit", 0, null);

            Assert.True(gehen.Success, gehen.Message);
            Assert.Null(await _db.Service.GetLatestOpenEntryAsync(id));
            ZeiteintragRecord geschlossen = (await _db.Service.GetDisplayEntriesAsync(id, DateTime.Today.AddDays(-1), DateTime.Today.AddDays(1))).Single();
            Assert.Equal(komme, geschlossen.Beginn);
            Assert.Equal(gehe, geschlossen.Ende);
            // Thirty minutes with no break are stored as 0.5 effective hours.
            Assert.Equal(0.5m, await _db.WertAsync("SELECT EffektivStunden FROM Zeiteintraege WHERE Id = @p0;", offen.Id));
        }

        [Fact]
        public async Task ArbeitAnAnderemTagIstOhneFreigabeGesperrt()
        {
            await _db.SetzeEinstellungAsync("ArbeitszeitZukunftEinbuchungErlaubt", 0);
            int id = await _db.NeuerMitarbeiterAsync("Frieda Zukunft");

            // The day lies a week ahead and the setting is 0, so the error reported is the
            // today-only rule.
            OperationResult result = await _db.Service.SaveEntryAsync(id, DatenbankFixture.Werktag(DateTime.Today.AddDays(7)), new TimeSpan(8, 0, 0), new TimeSpan(12, 0, 0), 0, 0, "Arbeit", 0, null);

            Assert.False(result.Success);
            Assert.Equal("Arbeitszeiten können im Mitarbeiterprogramm nur für den aktuellen Tag gespeichert werden.", result.Message);
        }

        [Fact]
        public async Task KrankheitUndKonfliktMitArbeit()
        {
            // The setting is 1 so that the day a week ahead can be booked at all.
            await _db.SetzeEinstellungAsync("ArbeitszeitZukunftEinbuchungErlaubt", 1);
            int id = await _db.NeuerMitarbeiterAsync("Gustav Krank", tagesStunden: 7.5m);
            DateTime tag = DatenbankFixture.Werktag(DateTime.Today.AddDays(7));

            OperationResult krank = await _db.Service.SaveEntryAsync(id, tag, null, null, 0, 0, "Krank", 0, null);
            OperationResult arbeit = await _db.Service.SaveEntryAsync(id, tag, new TimeSpan(8, 0, 0), new TimeSpan(12, 0, 0), 0, 0, "Arbeit", 0, null);
            OperationResult urlaub = await _db.Service.SaveEntryAsync(id, tag, null, null, 0, 0, "Urlaub", 0, null);

            Assert.True(krank.Success, krank.Message);
            // A sick day without times is credited with the employee's daily hours, here 7.5.
            Assert.Equal(7.5m, await _db.WertAsync("SELECT EffektivStunden FROM Zeiteintraege WHERE MitarbeiterId = @p0 AND Typ = 'Krank';", id));
            // On a day already marked sick, a timed work entry and a second full-day absence are
            // both refused, each with its own message.
            Assert.False(arbeit.Success);
            Assert.Contains("ist bereits Krank erfasst", arbeit.Message);
            Assert.False(urlaub.Success);
            Assert.Contains("Mehrere ganztägige Abwesenheiten", urlaub.Message);
        }

        [Fact]
        public async Task AbwesenheitAmWochenendeWirdAbgelehnt()
        {
            int id = await _db.NeuerMitarbeiterAsync("Hanna Wochenende");
            // Days until the next Saturday are (6 - today + 7) % 7, which is 0 when today is
            // Saturday. Adding 7 moves one week further. From a Wednesday (3), (6 - 3 + 7) % 7 =
            // 3, and plus 7 gives a Saturday 10 days ahead.
            DateTime samstag = DateTime.Today.AddDays(7 + ((int)DayOfWeek.Saturday - (int)DateTime.Today.DayOfWeek + 7) % 7);

            // The future-booking setting is left as earlier tests set it, and the reason asserted
            // is the missing target workday.
            OperationResult result = await _db.Service.SaveEntryAsync(id, samstag, null, null, 0, 0, "Krank", 0, null);

            Assert.False(result.Success);
            Assert.Contains("kein Soll-Arbeitstag", result.Message);
        }

        [Fact]
        public async Task EintragBearbeiten()
        {
            await _db.SetzeEinstellungAsync("ArbeitszeitZukunftEinbuchungErlaubt", 1);
            int id = await _db.NeuerMitarbeiterAsync("Ida Bearbeiten");
            DateTime tag = DatenbankFixture.Werktag(DateTime.Today.AddDays(7));
            Assert.True((await _db.Service.SaveEntryAsync(id, tag, new TimeSpan(8, 0, 0), new TimeSpan(12, 0, 0), 0, 0, "Arbeit", 0, null)).Success);
            ZeiteintragRecord eintrag = (await _db.Service.GetEntriesForDateAsync(id, tag)).Single();

            // Going by the values, the arguments are entry id, date, start, end, break minutes,
            // type, place of work and project. The start, end, type and place of work are each
            // checked below.
            OperationResult result = await _db.Service.UpdateExistingEntryAsync(id, eintrag.Id, tag, new TimeSpan(9, 0, 0), new TimeSpan(14, 0, 0), 15, "Gleitzeit", 1, null);

            Assert.True(result.Success, result.Message);
            ZeiteintragRecord neu = (await _db.Service.GetEntriesForDateAsync(id, tag)).Single();
            Assert.Equal(new TimeSpan(9, 0, 0), neu.Beginn);
            Assert.Equal(new TimeSpan(14, 0, 0), neu.Ende);
            Assert.Equal("Gleitzeit", neu.Typ);
            Assert.Equal(1, neu.Arbeitsort);
            // 09:00 to 14:00 is 5 hours. Taking away the 15-minute break gives 4.75.
            Assert.Equal(4.75m, await _db.WertAsync("SELECT EffektivStunden FROM Zeiteintraege WHERE Id = @p0;", eintrag.Id));
        }

        [Fact]
        public async Task UeberschneidungWirdAbgelehnt()
        {
            await _db.SetzeEinstellungAsync("ArbeitszeitZukunftEinbuchungErlaubt", 1);
            int id = await _db.NeuerMitarbeiterAsync("Jonas Ueberschneidung");
            DateTime tag = DatenbankFixture.Werktag(DateTime.Today.AddDays(7));
            Assert.True((await _db.Service.SaveEntryAsync(id, tag, new TimeSpan(8, 0, 0), new TimeSpan(12, 0, 0), 0, 0, "Arbeit", 0, null)).Success);

            // 11:00-13:00 shares the hour from 11:00 to 12:00 with the saved 08:00-12:00 entry.
            OperationResult result = await _db.Service.SaveEntryAsync(id, tag, new TimeSpan(11, 0, 0), new TimeSpan(13, 0, 0), 0, 0, "Arbeit", 0, null);

            Assert.False(result.Success);
            Assert.StartsWith("Der neue Eintrag überschneidet sich", result.Message);
        }

        [Fact]
        public async Task EintragslistenDesMitarbeiters()
        {
            await _db.SetzeEinstellungAsync("ArbeitszeitZukunftEinbuchungErlaubt", 1);
            int id = await _db.NeuerMitarbeiterAsync("Karl Listen", tagesStunden: 8m);
            DateTime arbeitstag = DatenbankFixture.Werktag(DateTime.Today.AddDays(7));
            DateTime kranktag = DatenbankFixture.Werktag(arbeitstag.AddDays(1));
            Assert.True((await _db.Service.SaveEntryAsync(id, arbeitstag, new TimeSpan(8, 0, 0), new TimeSpan(12, 0, 0), 0, 0, "Arbeit", 0, null)).Success);
            Assert.True((await _db.Service.SaveEntryAsync(id, kranktag, null, null, 0, 0, "Krank", 0, null)).Success);

            // All three lists are read over the same two days so they can be compared.
            IReadOnlyList<ZeiteintragRecord> anzeige = await _db.Service.GetDisplayEntriesAsync(id, arbeitstag, kranktag);
            IReadOnlyList<ZeiteintragRecord> letzte = await _db.Service.GetRecentEntriesAsync(id, arbeitstag, kranktag);
            IReadOnlyList<ZeiteintragRecord> alle = await _db.Service.GetAllDisplayEntriesAsync(id);

            Assert.Equal(new[] { "Arbeit", "Krank" }, anzeige.Select(x => x.Typ));
            Assert.All(anzeige, x => Assert.True(x.Id > 0));
            // The sick day is valued at the employee's 8 daily hours.
            Assert.Equal(8m, anzeige[1].BewerteteSollStunden);
            // Every recent entry carries Id 0, while the display entries above have real ids.
            Assert.All(letzte, x => Assert.Equal(0, x.Id));
            Assert.Equal(2, alle.Count);
            Assert.Single(await _db.Service.GetEntriesForDateAsync(id, arbeitstag));
            // The per-date list holds the timed work entry but nothing for the sick day.
            Assert.Empty(await _db.Service.GetEntriesForDateAsync(id, kranktag));
        }

        [Fact]
        public async Task SollstundenFolgenDemNeuerenArbeitszeitmodell()
        {
            int id = await _db.NeuerMitarbeiterAsync("Karla Modellwechsel");
            DateTime alterTag = DatenbankFixture.Werktag(DateTime.Today.AddDays(7));
            DateTime neuerTag = DatenbankFixture.Werktag(alterTag.AddDays(1));
            // IF NOT EXISTS makes these statements do nothing when the tables are already there.
            await _db.AusfuehrenAsync("CREATE TABLE IF NOT EXISTS Arbeitszeitmodelle (Id INT AUTO_INCREMENT PRIMARY KEY, AbwesenheitsBerechnungsart INT NULL);");
            await _db.AusfuehrenAsync("CREATE TABLE IF NOT EXISTS ArbeitszeitmodellTage (Id INT AUTO_INCREMENT PRIMARY KEY, ArbeitszeitmodellId INT NOT NULL, Wochentag INT NOT NULL, SollMinuten INT NULL, IstArbeitstag TINYINT(1) NULL);");
            await _db.AusfuehrenAsync("CREATE TABLE IF NOT EXISTS MitarbeiterArbeitszeitmodell (Id INT AUTO_INCREMENT PRIMARY KEY, MitarbeiterId INT NOT NULL, ArbeitszeitmodellId INT NOT NULL, GueltigVon DATE NOT NULL, GueltigBis DATE NULL);");
            // The older open-ended model gives 8 hours a weekday, the newer one from neuerTag 4 hours.
            foreach (var (minuten, gueltigVon) in new[] { (480, alterTag.AddDays(-30)), (240, neuerTag) })
            {
                await _db.AusfuehrenAsync("INSERT INTO Arbeitszeitmodelle (AbwesenheitsBerechnungsart) VALUES (0);");
                // Reads the id just inserted by taking the highest id in the table.
                int modellId = System.Convert.ToInt32(await _db.WertAsync("SELECT MAX(Id) FROM Arbeitszeitmodelle;"));
                // Rows for Wochentag 1 to 5 each get the model's minutes: 480 for the older model
                // and 240 for the newer one.
                for (int wochentag = 1; wochentag <= 5; wochentag++)
                    await _db.AusfuehrenAsync("INSERT INTO ArbeitszeitmodellTage (ArbeitszeitmodellId, Wochentag, SollMinuten, IstArbeitstag) VALUES (@p0, @p1, @p2, 1);", modellId, wochentag, minuten);
                // Neither assignment sets GueltigBis, so the two models overlap from neuerTag on.
                await _db.AusfuehrenAsync("INSERT INTO MitarbeiterArbeitszeitmodell (MitarbeiterId, ArbeitszeitmodellId, GueltigVon) VALUES (@p0, @p1, @p2);", id, modellId, gueltigVon);
            }
            Assert.True((await _db.Service.SaveEntryAsync(id, alterTag, null, null, 0, 0, "Krank", 0, null)).Success);
            Assert.True((await _db.Service.SaveEntryAsync(id, neuerTag, null, null, 0, 0, "Krank", 0, null)).Success);

            IReadOnlyList<ZeiteintragRecord> anzeige = await _db.Service.GetDisplayEntriesAsync(id, alterTag, neuerTag);

            // 480 / 60 gives 8 hours on alterTag, and 240 / 60 gives 4 on neuerTag. Where both
            // models apply, the one with the later GueltigVon wins.
            Assert.Equal(new[] { 8m, 4m }, anzeige.Select(x => x.BewerteteSollStunden));
        }

        [Fact]
        public async Task AbgeschlossenerMonatSperrtBearbeitung()
        {
            int id = await _db.NeuerMitarbeiterAsync("Lena Monatsabschluss");
            // The first of the current month plus two months gives a day in a month that is still
            // ahead.
            DateTime tag = DatenbankFixture.Werktag(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(2));
            await _db.AusfuehrenAsync("CREATE TABLE IF NOT EXISTS Monatsabschluesse (Id INT AUTO_INCREMENT PRIMARY KEY, MitarbeiterId INT NOT NULL, Jahr INT NOT NULL, Monat INT NOT NULL, Status INT NOT NULL);");
            // A row with Status 1 for the day's year and month is what the restriction below
            // reports as a closed month.
            await _db.AusfuehrenAsync("INSERT INTO Monatsabschluesse (MitarbeiterId, Jahr, Monat, Status) VALUES (@p0, @p1, @p2, 1);", id, tag.Year, tag.Month);

            string einschraenkung = await _db.Service.GetEmployeeEditRestrictionAsync(id, tag);
            OperationResult krank = await _db.Service.SaveEntryAsync(id, tag, null, null, 0, 0, "Krank", 0, null);

            // MM.yyyy writes the month as two digits, then the four-digit year.
            Assert.Equal("Der Monat " + tag.ToString("MM.yyyy") + " ist abgeschlossen und kann nicht mehr geändert werden.", einschraenkung);
            Assert.False(krank.Success);
            // Saving is refused with exactly the restriction text.
            Assert.Equal(einschraenkung, krank.Message);
            // The following month has no such row and can still be edited.
            Assert.Null(await _db.Service.GetEmployeeEditRestrictionAsync(id, tag.AddMonths(1)));
        }

        [Fact]
        public async Task AlteTageSindFuerMitarbeiterGesperrt()
        {
            int id = await _db.NeuerMitarbeiterAsync("Max Vergangenheit");

            // Two weeks back is beyond the three individual workdays named in the message, while
            // today is within them.
            string einschraenkung = await _db.Service.GetEmployeeEditRestrictionAsync(id, DateTime.Today.AddDays(-14));

            Assert.Equal("Der Eintrag liegt mehr als 3 individuelle Arbeitstage zurück und kann nicht mehr geändert werden.", einschraenkung);
            Assert.Null(await _db.Service.GetEmployeeEditRestrictionAsync(id, DateTime.Today));
        }

        [Fact]
        public async Task VorgabenAusTagesstunden()
        {
            int id = await _db.NeuerMitarbeiterAsync("Nina Vorgaben", tagesStunden: 8m);

            TimeEntryDefaults vorgaben = await _db.Service.GetEntryDefaultsAsync(id, DatenbankFixture.Werktag(DateTime.Today.AddDays(7)));

            // The source is the daily hours. Starting at 08:00, 8 hours plus a 30-minute break end
            // at 16:30.
            Assert.Equal("Tagesstunden", vorgaben.Quelle);
            Assert.Equal(new TimeSpan(8, 0, 0), vorgaben.Beginn);
            Assert.Equal(30, vorgaben.PauseMinuten);
            Assert.Equal(new TimeSpan(16, 30, 0), vorgaben.Ende);
        }

        [Fact]
        public async Task VorgabenAusKernarbeitszeitUndMonatsvorgabe()
        {
            int kernzeitId = await _db.NeuerMitarbeiterAsync("Otto Kernzeit", tagesStunden: 8m);
            int monatsId = await _db.NeuerMitarbeiterAsync("Paula Monatsvorgabe", tagesStunden: 8m);
            DateTime tag = DatenbankFixture.Werktag(DateTime.Today.AddDays(7));
            // The core-time columns are added only when they are missing.
            await _db.AusfuehrenAsync("ALTER TABLE Mitarbeiter ADD COLUMN IF NOT EXISTS KernzeitBeginn TIME NULL, ADD COLUMN IF NOT EXISTS KernzeitEnde TIME NULL;");
            await _db.AusfuehrenAsync("UPDATE Mitarbeiter SET KernzeitBeginn = '07:30', KernzeitEnde = '15:45' WHERE Id = @p0;", kernzeitId);
            await _db.AusfuehrenAsync("CREATE TABLE IF NOT EXISTS MitarbeiterMonatsvorgaben (Id INT AUTO_INCREMENT PRIMARY KEY, MitarbeiterId INT NOT NULL, Jahr INT NOT NULL, Monat INT NOT NULL, MonatsStunden DECIMAL(6,2) NULL, TagesStunden DECIMAL(4,2) NULL);");
            // Only TagesStunden is set for the entry's month; MonatsStunden stays NULL.
            await _db.AusfuehrenAsync("INSERT INTO MitarbeiterMonatsvorgaben (MitarbeiterId, Jahr, Monat, TagesStunden) VALUES (@p0, @p1, @p2, 4);", monatsId, tag.Year, tag.Month);

            TimeEntryDefaults kernzeit = await _db.Service.GetEntryDefaultsAsync(kernzeitId, tag);
            TimeEntryDefaults monat = await _db.Service.GetEntryDefaultsAsync(monatsId, tag);

            // The core time is used as given for start and end, and a 30-minute break is still
            // reported.
            Assert.Equal("Kernarbeitszeit", kernzeit.Quelle);
            Assert.Equal(new TimeSpan(7, 30, 0), kernzeit.Beginn);
            Assert.Equal(new TimeSpan(15, 45, 0), kernzeit.Ende);
            Assert.Equal(30, kernzeit.PauseMinuten);
            // The month row's 4 hours replace the employee's 8 for that month.
            Assert.Equal("Monatsvorgabe", monat.Quelle);
            Assert.Equal(4m, monat.TagesStunden);
            Assert.Equal(new TimeSpan(12, 0, 0), monat.Ende);
        }

        [Fact]
        public async Task ProjekteUndArbeitsort()
        {
            int id = await _db.NeuerMitarbeiterAsync("Quirin Projekt");
            int homeofficeId = await _db.NeuerMitarbeiterAsync("Rosa Homeoffice", primaerHomeoffice: true);
            DateTime heute = DateTime.Today;
            await _db.SetzeEinstellungAsync("ProjektarbeitModulFreigeschaltet", 1);
            // ArbeitsortErlaubt 0, 1 and 2 go with the names for on-site, home office and both.
            // One project is inactive and one ended yesterday.
            await _db.AusfuehrenAsync(
                "INSERT INTO Projekte (Name, Beginn, Ende, ArbeitsortErlaubt, Aktiv) VALUES ('P Vor Ort', @p0, NULL, 0, 1), ('P Homeoffice', @p0, NULL, 1, 1), ('P Beides', @p0, NULL, 2, 1), ('P Inaktiv', @p0, NULL, 2, 0), ('P Beendet', @p0, @p1, 2, 1);",
                heute.AddDays(-30), heute.AddDays(-1));
            int inaktivId = System.Convert.ToInt32(await _db.WertAsync("SELECT Id FROM Projekte WHERE Name = 'P Inaktiv';"));

            // Place 0 with no current project gives "kein Projekt" first. After it come, by name,
            // only active, running projects that allow that place.
            IReadOnlyList<ProjektOption> vorOrt = await _db.Service.GetProjektOptionenAsync(id, heute, 0, null);
            // Place 1 with the inactive project's id and true keeps that project, marked as no
            // longer selectable. The ended project is still left out.
            IReadOnlyList<ProjektOption> behalten = await _db.Service.GetProjektOptionenAsync(id, heute, 1, inaktivId, true);

            Assert.True(await _db.Service.IsProjektarbeitModulFreigeschaltetAsync());
            Assert.Equal(new[] { "kein Projekt", "P Beides", "P Vor Ort" }, vorOrt.Select(x => x.Name));
            Assert.Equal(new[] { "kein Projekt", "P Beides", "P Homeoffice", "P Inaktiv (nicht mehr auswählbar)" }, behalten.Select(x => x.Name));
            // Employees default to 0 unless they were created with primaerHomeoffice, which gives
            // 1.
            Assert.Equal(0, await _db.Service.GetDefaultArbeitsortAsync(id, heute));
            Assert.Equal(1, await _db.Service.GetDefaultArbeitsortAsync(homeofficeId, heute));
        }

        [Fact]
        public async Task NichtAngebotenesProjektWirdNichtGespeichert()
        {
            await _db.SetzeEinstellungAsync("ArbeitszeitZukunftEinbuchungErlaubt", 1);
            await _db.SetzeEinstellungAsync("ProjektarbeitModulFreigeschaltet", 1);
            int id = await _db.NeuerMitarbeiterAsync("Sven Projektbuchung");
            DateTime tag = DatenbankFixture.Werktag(DateTime.Today.AddDays(7));
            await _db.AusfuehrenAsync("INSERT INTO Projekte (Name, Beginn, ArbeitsortErlaubt, Aktiv) VALUES ('Nur Homeoffice', @p0, 1, 1), ('Ueberall', @p0, 2, 1);", DateTime.Today);
            int nurHomeoffice = System.Convert.ToInt32(await _db.WertAsync("SELECT Id FROM Projekte WHERE Name = 'Nur Homeoffice';"));
            int ueberall = System.Convert.ToInt32(await _db.WertAsync("SELECT Id FROM Projekte WHERE Name = 'Ueberall';"));

            // With place 0 the home-office-only project is not offered, yet the save still
            // succeeds.
            Assert.True((await _db.Service.SaveEntryAsync(id, tag, new TimeSpan(8, 0, 0), new TimeSpan(10, 0, 0), 0, 0, "Arbeit", 0, nurHomeoffice)).Success);
            Assert.True((await _db.Service.SaveEntryAsync(id, tag, new TimeSpan(11, 0, 0), new TimeSpan(12, 0, 0), 0, 0, "Arbeit", 0, ueberall)).Success);

            IReadOnlyList<ZeiteintragRecord> eintraege = await _db.Service.GetEntriesForDateAsync(id, tag);
            // The entries are indexed in start order. The project was dropped from the first entry
            // instead of the save failing, and the allowed project is kept along with its name.
            Assert.Null(eintraege[0].ProjektId);
            Assert.Equal(ueberall, eintraege[1].ProjektId);
            Assert.Equal("Ueberall", eintraege[1].ProjektName);
        }
    }
}

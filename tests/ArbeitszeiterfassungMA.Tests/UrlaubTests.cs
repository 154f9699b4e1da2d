/*
 * Tests vacation booking over date ranges. The service skips weekends and public holidays, names
 * the holidays in its message, and saves nothing new when the same range is sent again. It rejects
 * the whole range when any day in it already holds another absence. The third test calls the range
 * planner directly with hand-made day contexts to show which list each kind of day lands in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Arbeitszeiterfassung.Urlaubsplanung;
using ArbeitszeiterfassungMA.Models;
using Xunit;

namespace ArbeitszeiterfassungMA.Tests
{
    [Collection("Datenbank")]
    public sealed class UrlaubTests
    {
        private readonly DatenbankFixture _db;

        public UrlaubTests(DatenbankFixture db)
        {
            _db = db;
        }

        [Fact]
        public async Task UrlaubUeberWochenendeUndFeiertag()
        {
            int id = await _db.NeuerMitarbeiterAsync("Tina Urlaub");
            // 1 to 7 January of next year holds Neujahr, Heilige Drei Könige and one weekend.
            DateTime von = new DateTime(DateTime.Today.Year + 1, 1, 1);
            DateTime bis = von.AddDays(6);
            // Builds the expected days by hand. If the 1st is a Wednesday, the 4th and 5th form
            // the weekend and the 1st and 6th are holidays. That leaves the 2nd, 3rd and 7th, so
            // the message must start with "3 Urlaubstage wurden gespeichert."
            List<DateTime> erwartet = Enumerable.Range(0, 7).Select(x => von.AddDays(x))
                .Where(x => x.DayOfWeek != DayOfWeek.Saturday && x.DayOfWeek != DayOfWeek.Sunday && x.Day != 1 && x.Day != 6)
                .ToList();

            OperationResult result = await _db.Service.SaveVacationRangeAsync(id, von, bis);
            // The identical second call finds every day already booked.
            OperationResult wiederholt = await _db.Service.SaveVacationRangeAsync(id, von, bis);

            Assert.True(result.Success, result.Message);
            Assert.StartsWith(erwartet.Count + " Urlaubstage wurden gespeichert.", result.Message);
            Assert.Contains("Heilige Drei Könige", result.Message);
            Assert.Equal(erwartet, (await _db.Service.GetDisplayEntriesAsync(id, von, bis)).Select(x => x.Datum));
            Assert.StartsWith("Es wurden keine neuen Urlaubstage gespeichert.", wiederholt.Message);
        }

        [Fact]
        public async Task UrlaubMitKonfliktWirdAbgelehnt()
        {
            int id = await _db.NeuerMitarbeiterAsync("Uwe Konflikt");
            DateTime krank = DatenbankFixture.Werktag(new DateTime(DateTime.Today.Year + 1, 2, 10));
            Assert.True((await _db.Service.SaveEntryAsync(id, krank, null, null, 0, 0, "Krank", 0, null)).Success);

            // The range runs from the day before the sick day to the day after it.
            OperationResult result = await _db.Service.SaveVacationRangeAsync(id, krank.AddDays(-1), krank.AddDays(1));

            Assert.False(result.Success);
            Assert.Contains("Vorhanden: Krank", result.Message);
            // Only the sick day remains in the three-day window, so nothing was saved for the
            // conflict-free days around it.
            Assert.Single(await _db.Service.GetDisplayEntriesAsync(id, krank.AddDays(-1), krank.AddDays(1)));
        }

        [Fact]
        public void PlanerOrdnetJedenTagGenauEinerListeZu()
        {
            DateTime von = new DateTime(2030, 3, 4);
            var kontexte = new Dictionary<DateTime, UrlaubsTagKontext>
            {
                [von] = new UrlaubsTagKontext { SollStunden = 0m, IstFeiertag = true, Feiertagsname = "Feiertag", Konfliktbeschreibung = "Vorhanden: Arbeit" },
                [von.AddDays(1)] = new UrlaubsTagKontext { SollStunden = 0m, UrlaubBereitsErfasst = true },
                [von.AddDays(2)] = new UrlaubsTagKontext { SollStunden = 8m, UrlaubBereitsErfasst = true, Konfliktbeschreibung = "Vorhanden: Krank" },
                [von.AddDays(3)] = new UrlaubsTagKontext { SollStunden = 8m, Konfliktbeschreibung = "Vorhanden: Arbeit" },
                [von.AddDays(4)] = new UrlaubsTagKontext { SollStunden = 8m }
            };

            // The lookup throws for any date not in the dictionary, so this passes only if the
            // planner asks about days from von through bis and no others.
            UrlaubszeitraumPlan plan = new UrlaubszeitraumPlaner().Planen(von, von.AddDays(4), x => kontexte[x]);

            // Day 0 also carries a conflict and day 2 also carries one, yet each lands in exactly
            // one list. A holiday goes before a conflict, and an already booked vacation goes
            // before a conflict. Zero target hours without a holiday make a free day.
            Assert.Equal(new[] { von }, plan.Feiertage.Select(x => x.Datum));
            Assert.Equal("Feiertag", plan.Feiertage[0].Hinweis);
            Assert.Equal(new[] { von.AddDays(1) }, plan.FreieTage.Select(x => x.Datum));
            Assert.Equal(new[] { von.AddDays(2) }, plan.BereitsErfassteUrlaubstage.Select(x => x.Datum));
            Assert.Equal(new[] { von.AddDays(3) }, plan.Konflikte.Select(x => x.Datum));
            Assert.Equal("Vorhanden: Arbeit", plan.Konflikte[0].Hinweis);
            Assert.Equal(new[] { von.AddDays(4) }, plan.Urlaubstage.Select(x => x.Datum));
        }
    }
}

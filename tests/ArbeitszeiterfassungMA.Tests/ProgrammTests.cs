/*
 * Checks two startup services against the shared database fixture. Saving single program options
 * in separate calls must leave the other options as they were. A program session must write one
 * row for its employee when started and remove that row when disposed. The session test runs Start
 * on its own thread under a synchronization context that drops posted work, then joins that thread
 * with a time limit.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Arbeitszeiterfassung.Sitzungspruefung;
using ArbeitszeiterfassungMA.Services;
using Xunit;

namespace ArbeitszeiterfassungMA.Tests
{
    /// <summary>
    /// Classes in the same xUnit collection receive the same fixture instance and do not run in
    /// parallel with each other.
    /// </summary>
    [Collection("Datenbank")]
    public sealed class ProgrammTests
    {
        private readonly DatenbankFixture _db;

        public ProgrammTests(DatenbankFixture db)
        {
            _db = db;
        }

        private sealed class WartenderUiKontext : SynchronizationContext
        {
            /// <summary>
            /// Posted callbacks are thrown away, so an await that resumes through this context
            /// never continues. Start has to finish without such a continuation for the join below
            /// to succeed.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state)
            {
            }
        }

        [Fact]
        public void ProgrammoptionenBleibenNebeneinanderErhalten()
        {
            ProgramOptionsService.SaveFingerprintScanner(true, "SecuGenHamsterPro20");
            ProgramOptionsService.SaveStatusmeldungenAnzeigen(false);
            ProgramOptionsService.SaveBeimProgrammstartAufUpdatePruefen(false);
            // This is read after all three saves, so it shows whether each single-option save kept
            // the values that the other saves wrote.
            ProgramOptions erste = ProgramOptionsService.Load();
            ProgramOptionsService.SaveBeimProgrammstartAufUpdatePruefen(true);
            ProgramOptions zweite = ProgramOptionsService.Load();

            Assert.False(erste.BeimProgrammstartAufUpdatePruefen);
            Assert.False(erste.StatusmeldungenAnzeigen);
            Assert.True(erste.FingerprintScannerAktiv);
            Assert.Equal("SecuGenHamsterPro20", erste.FingerprintScannerProvider);
            Assert.True(ProgramOptionsService.LoadBeimProgrammstartAufUpdatePruefen());
            Assert.False(zweite.StatusmeldungenAnzeigen);
            Assert.True(zweite.FingerprintScannerAktiv);
        }

        [Fact]
        public async Task ProgrammsitzungWirdAngemeldetUndEntfernt()
        {
            int id = await _db.NeuerMitarbeiterAsync("Zoe Sitzung");
            ProgrammSitzungsService sitzung = ProgrammSitzungsFactory.Erstellen(await _db.SettingsStore.LoadAsync(), _db.ConnectionFactory);

            // App calls Start on the UI thread and waits for it there; a continuation that needs
            // that thread would never run.
            Thread uiThread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WartenderUiKontext());
                sitzung.Start(id, "Zoe Sitzung");
            }) { IsBackground = true };
            uiThread.Start();
            // Join returns false after 30 seconds if Start is still blocked, so the test fails
            // instead of hanging.
            Assert.True(uiThread.Join(TimeSpan.FromSeconds(30)));
            object angemeldet = await _db.WertAsync("SELECT COUNT(*) FROM ProgrammSitzungen WHERE MitarbeiterId = @p0 AND Benutzername = 'Zoe Sitzung';", id);
            sitzung.Dispose();

            // The count must be exactly one while the session runs, and the next check must find
            // zero once Dispose has run.
            Assert.Equal(1L, angemeldet);
            Assert.Equal(0L, await _db.WertAsync("SELECT COUNT(*) FROM ProgrammSitzungen WHERE MitarbeiterId = @p0;", id));
        }
    }
}

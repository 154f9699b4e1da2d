/*
 * Checks the database bootstrap, the connection test and the INI settings round trip against the
 * shared fixture database, which the bootstrap has already set up once.
 */
using System.Threading.Tasks;
using ArbeitszeiterfassungMA.Models;
using ArbeitszeiterfassungMA.Services;
using Xunit;

namespace ArbeitszeiterfassungMA.Tests
{
    [Collection("Datenbank")]
    public sealed class DatenbankTests
    {
        private readonly DatenbankFixture _db;

        public DatenbankTests(DatenbankFixture db)
        {
            _db = db;
        }

        [Fact]
        public async Task BootstrapLegtDatenbankAnUndLaesstSichWiederholen()
        {
            OperationResult erster = await _db.Bootstrap.EnsureDatabaseReadyAsync();
            // A second run on the existing database must also succeed and must not add a second
            // settings row.
            OperationResult zweiter = await _db.Bootstrap.EnsureDatabaseReadyAsync();

            Assert.True(erster.Success, erster.Message);
            Assert.True(zweiter.Success, zweiter.Message);
            Assert.Equal(1L, await _db.WertAsync("SELECT COUNT(*) FROM Einstellungen WHERE Id = 1;"));
            Assert.True((await _db.Bootstrap.TestConnectionAsync()).Success);
        }

        [Fact]
        public async Task FalschesPasswortLaesstVerbindungstestScheitern()
        {
            DatabaseSettings falsch = await _db.SettingsStore.LoadAsync();
            falsch.Password = "falsch";
            // The wrong password is written to the INI file, because the connection test reads its
            // settings from the store. The finally block restores the run's settings so that later
            // tests in the collection can still connect.
            await _db.SettingsStore.SaveAsync(falsch);
            try
            {
                OperationResult result = await _db.Bootstrap.TestConnectionAsync();

                Assert.False(result.Success);
                Assert.StartsWith("Verbindung fehlgeschlagen:", result.Message);
            }
            finally
            {
                await _db.SettingsStore.SaveAsync(_db.Settings);
            }
        }

        [Fact]
        public async Task EinstellungenKommenAusDerIniDateiZurueck()
        {
            DatabaseSettings geladen = await _db.SettingsStore.LoadAsync();

            Assert.Equal(DatabaseProvider.MySql, geladen.Provider);
            Assert.Equal(_db.Settings.Port, geladen.Port);
            Assert.Equal(_db.Settings.DatabaseName, geladen.DatabaseName);
            Assert.Equal(_db.Settings.Password, geladen.Password);
            // Backslashes are replaced so that the ending also matches a Windows path.
            Assert.EndsWith("ArbeitszeiterfassungMA/datenbank.ini", _db.SettingsStore.GetStoragePath().Replace('\\', '/'));
        }
    }
}

/*
 * Checks password login, the single-session login lock and the parsing of stored password hashes,
 * the first two against the shared test database. Each test creates its own employees under names
 * no other test uses, because the database lives for the whole run and the fixture looks employees
 * up by name.
 */
using System.Threading.Tasks;
using ArbeitszeiterfassungMA.Models;
using ArbeitszeiterfassungMA.Services;
using Xunit;

namespace ArbeitszeiterfassungMA.Tests
{
    [Collection("Datenbank")]
    public sealed class AnmeldungTests
    {
        private readonly DatenbankFixture _db;

        public AnmeldungTests(DatenbankFixture db)
        {
            _db = db;
        }

        [Fact]
        public async Task PasswortAnmeldung()
        {
            // Both employees get the same password, so the two results can differ only through the
            // name and the active flag.
            int id = await _db.NeuerMitarbeiterAsync("Anna Anmeldung", "richtig");
            await _db.NeuerMitarbeiterAsync("Bernd Deaktiviert", "richtig", aktiv: false);

            // The name has spaces around it, so this success shows that the name is trimmed before
            // the lookup.
            LoginResult erfolg = await _db.Service.AuthenticateAsync("  Anna Anmeldung ", "richtig");
            LoginResult falsch = await _db.Service.AuthenticateAsync("Anna Anmeldung", "falsch");
            LoginResult deaktiviert = await _db.Service.AuthenticateAsync("Bernd Deaktiviert", "richtig");
            // A name made only of spaces is expected to be rejected with its own message, not with
            // the wrong-password message.
            LoginResult leer = await _db.Service.AuthenticateAsync("  ", "richtig");

            Assert.True(erfolg.Success, erfolg.Message);
            Assert.Equal(id, erfolg.User.Id);
            Assert.Equal("Benutzername oder Passwort ist falsch.", falsch.Message);
            Assert.Equal("Der Benutzer ist deaktiviert.", deaktiviert.Message);
            Assert.Equal("Bitte Benutzername eingeben.", leer.Message);
        }

        [Fact]
        public async Task AnmeldesperreVerhindertMehrfachanmeldung()
        {
            int id = await _db.NeuerMitarbeiterAsync("Clara Sperre");
            int andererId = await _db.NeuerMitarbeiterAsync("Dieter Beobachter");

            LoginSessionResult erste = await _db.Service.AcquireLoginSessionAsync(id, "Clara Sperre");
            LoginSessionResult zweite = await _db.Service.AcquireLoginSessionAsync(id, "Clara Sperre");
            Assert.True(erste.Success, erste.Message);
            Assert.False(zweite.Success);
            // Another employee's list of logged-in users shows the name while the first lease is
            // held.
            Assert.Contains("Clara Sperre", await _db.Service.GetAndereAngemeldeteBenutzerAsync(andererId));

            // Disposing the same lease twice must not throw. After the release the name leaves the
            // list and a new acquire succeeds again.
            erste.Lease.Dispose();
            erste.Lease.Dispose();

            Assert.DoesNotContain("Clara Sperre", await _db.Service.GetAndereAngemeldeteBenutzerAsync(andererId));
            LoginSessionResult dritte = await _db.Service.AcquireLoginSessionAsync(id, "Clara Sperre");
            Assert.True(dritte.Success, dritte.Message);
            dritte.Lease.Dispose();
        }

        /// <summary>
        /// Each case breaks the "PBKDF2$iterations$salt$hash" form in a different way: a null or
        /// empty value, a salt that is not Base64, zero iterations, a different algorithm tag, or a
        /// missing hash part.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData("PBKDF2$10000$nichtbase64$AAAA")]
        [InlineData("PBKDF2$0$AAAA$AAAA")]
        [InlineData("SHA1$10000$AAAA$AAAA")]
        [InlineData("PBKDF2$10000$AAAA")]
        public void UngueltigerHashWirdAbgelehnt(string hash)
        {
            Assert.False(PasswordHashVerifier.Verify("geheim", hash));
        }

        [Fact]
        public void GueltigerHashPrueftDasPasswort()
        {
            // Hash writes the same four-part form that the verifier parses, with a fresh random
            // salt.
            string hash = DatenbankFixture.Hash("geheim");

            Assert.True(PasswordHashVerifier.Verify("geheim", hash));
            // Only the case of one letter differs here, so this checks that the comparison is
            // case-sensitive.
            Assert.False(PasswordHashVerifier.Verify("Geheim", hash));
        }
    }
}

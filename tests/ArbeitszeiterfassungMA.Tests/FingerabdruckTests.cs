/*
 * Runs SecuGenFingerprintScannerService on top of the SGFingerPrintManager from stubs, where the
 * device counts as present while SECUGEN_STANDIN_FINGER names a file, and that file's bytes are
 * the scanned image. A finger is a file of seeded random bytes: the same number always gives the
 * same image, and different numbers give unrelated ones. The manager's templates are block
 * averages compared by correlation, so the same image correlates at 1, above the 0.9 threshold,
 * while unrelated random images correlate near zero. The tests change the environment variable and
 * rename the SDK assembly in the output folder, which relies on the assembly-wide setting that
 * turns off parallel test runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ArbeitszeiterfassungMA.Models;
using ArbeitszeiterfassungMA.Services.Fingerprint;
using Xunit;

namespace ArbeitszeiterfassungMA.Tests
{
    /// <summary>
    /// Runs the scanner service against the SecuGen stand-in from stubs/, which the test project
    /// copies into its output folder. The finger on the scanner is a file of the test's own.
    /// </summary>
    [Collection("Datenbank")]
    public sealed class FingerabdruckTests : IDisposable
    {
        /// <summary>
        /// Must equal SGFingerPrintManager.FingerVariable, since OpenDevice reads the path from
        /// that variable.
        /// </summary>
        private const string FingerVariable = "SECUGEN_STANDIN_FINGER";
        private readonly DatenbankFixture _db;
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder, and
        /// Dispose deletes it.
        /// </summary>
        private readonly string _ordner = Path.Combine(Path.GetTempPath(), "azma-finger-" + Guid.NewGuid().ToString("N"));

        public FingerabdruckTests(DatenbankFixture db)
        {
            _db = db;
            Directory.CreateDirectory(_ordner);
        }

        public void Dispose()
        {
            // Clearing the variable leaves the next test with no device unless it places a finger
            // itself.
            Environment.SetEnvironmentVariable(FingerVariable, null);
            Directory.Delete(_ordner, true);
        }

        private void FingerAuflegen(int finger)
        {
            byte[] bild = new byte[300 * 400];
            // The seed makes the content repeatable: finger 1 yields the same 120000 bytes every
            // time.
            new Random(finger).NextBytes(bild);
            string datei = Path.Combine(_ordner, "finger" + finger + ".raw");
            File.WriteAllBytes(datei, bild);
            // The path takes effect at the next OpenDevice, which reads the variable again.
            Environment.SetEnvironmentVariable(FingerVariable, datei);
        }

        [Fact]
        public async Task EinlernenUndWiedererkennen()
        {
            FingerAuflegen(1);
            using (SecuGenFingerprintScannerService scanner = new SecuGenFingerprintScannerService())
            {
                FingerprintCaptureResult eingelernt = await scanner.CaptureEnrollmentAsync();
                FingerprintCaptureResult gleicherFinger = await scanner.CaptureVerificationAsync();
                // After this Dispose the finger changes. The later capture is expected to open the
                // device again and read finger 2's file, because otherwise it would still see
                // finger 1 and match.
                scanner.Dispose();
                FingerAuflegen(2);
                FingerprintCaptureResult andererFinger = await scanner.CaptureVerificationAsync();

                Assert.Equal("SG400", eingelernt.TemplateFormat);
                // Same file, same template, correlation 1. A different seed gives a correlation
                // near zero, far below 0.9.
                Assert.True(scanner.Match(eingelernt.Template, gleicherFinger.Template));
                Assert.False(scanner.Match(eingelernt.Template, andererFinger.Template));
            }
        }

        [Fact]
        public void LeeresTemplateBeruehrtDenScannerNicht()
        {
            using (SecuGenFingerprintScannerService scanner = new SecuGenFingerprintScannerService())
            {
                // An empty or null template is expected to give false without an exception, even
                // though no finger file is set here.
                Assert.False(scanner.Match(Array.Empty<byte>(), new byte[] { 1, 2, 3 }));
                Assert.False(scanner.Match(new byte[] { 1, 2, 3 }, null));
            }
        }

        [Fact]
        public void ScannerpruefungMitUndOhneFinger()
        {
            FingerAuflegen(3);
            string bereit;
            using (SecuGenFingerprintScannerService scanner = new SecuGenFingerprintScannerService())
            {
                bereit = scanner.TestConnection();
            }

            // With a finger placed, the check is expected to report the scanner as found, with the
            // same text as TestConnection.
            FingerprintScannerStatus gefunden = FingerprintScannerService.PruefeScanner("SecuGenHamsterPro20", true);
            Environment.SetEnvironmentVariable(FingerVariable, null);
            FingerprintScannerStatus ohneFinger = FingerprintScannerService.PruefeScanner("SecuGenHamsterPro20", true);

            Assert.StartsWith("Scanner bereit.", bereit);
            Assert.True(gefunden.ScannerGefunden);
            Assert.Equal(bereit, gefunden.Meldung);
            Assert.False(ohneFinger.ScannerGefunden);
            Assert.StartsWith("SecuGen-Scanner konnte nicht initialisiert werden.", ohneFinger.Meldung);
            // With the variable cleared, OpenDevice returns its no-device code, and TestConnection
            // is expected to throw.
            Assert.Throws<InvalidOperationException>(() => new SecuGenFingerprintScannerService().TestConnection());
        }

        [Fact]
        public void ScannerpruefungAusgeschaltetOderUnbekannt()
        {
            FingerAuflegen(4);

            FingerprintScannerStatus aus = FingerprintScannerService.PruefeScanner("SecuGenHamsterPro20", false);
            FingerprintScannerStatus unbekannt = FingerprintScannerService.PruefeScanner("AndererScanner", true);
            FingerprintScannerStatus leer = FingerprintScannerService.PruefeScanner(null, true);

            Assert.False(aus.ScannerGefunden);
            Assert.Equal("Der Fingerabdruckscanner ist ausgeschaltet.", aus.Meldung);
            Assert.False(unbekannt.ScannerGefunden);
            Assert.Equal("Der ausgewählte Fingerabdruckscanner wird nicht unterstützt.", unbekannt.Meldung);
            // A null provider id gets the same message as an unknown one.
            Assert.Equal(unbekannt.Meldung, leer.Meldung);
            Assert.Equal(new[] { "SecuGenHamsterPro20" }, FingerprintScannerService.LadeUnterstuetzteProvider().Select(x => x.Id));
        }

        [Fact]
        public void ScannerpruefungOhneSdkImProgrammordner()
        {
            FingerAuflegen(6);
            string sdk = Path.Combine(AppContext.BaseDirectory, "SecuGen.FDxSDKPro.Windows.dll");
            // Without the SDK assembly in the output folder, the check is expected to report it as
            // not found. The finally block moves the file back so later tests can load it.
            File.Move(sdk, sdk + ".weg");
            try
            {
                FingerprintScannerStatus status = FingerprintScannerService.PruefeScanner("SecuGenHamsterPro20", true);

                Assert.False(status.ScannerGefunden);
                Assert.StartsWith("SecuGen SDK-Assembly nicht gefunden.", status.Meldung);
            }
            finally
            {
                File.Move(sdk + ".weg", sdk);
            }
        }

        [Fact]
        public async Task GespeicherterFingerabdruckMeldetAktivenMitarbeiterAn()
        {
            int aktivId = await _db.NeuerMitarbeiterAsync("Finn Finger");
            int deaktiviertId = await _db.NeuerMitarbeiterAsync("Gerda Gesperrt", aktiv: false);
            FingerAuflegen(5);
            using (SecuGenFingerprintScannerService scanner = new SecuGenFingerprintScannerService())
            {
                FingerprintCaptureResult eingelernt = await scanner.CaptureEnrollmentAsync();
                foreach (int id in new[] { aktivId, deaktiviertId })
                {
                    // Both employees get the identical template in slot 1, so only the
                    // active-employee filter can tell them apart.
                    await _db.AusfuehrenAsync(
                        "INSERT INTO MitarbeiterFingerprints (MitarbeiterId, Slot, TemplateFormat, TemplateData, Quality) VALUES (@p0, 1, @p1, @p2, @p3);",
                        id, eingelernt.TemplateFormat, eingelernt.Template, eingelernt.Quality);
                }

                FingerprintCaptureResult probe = await scanner.CaptureVerificationAsync();
                var gespeichert = await _db.Service.GetActiveMitarbeiterFingerprintsAsync();
                // First takes the first record that matches. Both stored templates match the
                // probe, so the active employee is found only if the deactivated one is missing
                // from the list.
                MitarbeiterFingerprintRecord treffer = gespeichert.First(x => scanner.Match(x.TemplateData, probe.Template));

                Assert.Equal(aktivId, treffer.MitarbeiterId);
                Assert.Equal("Finn Finger", treffer.MitarbeiterName);
                Assert.DoesNotContain(gespeichert, x => x.MitarbeiterId == deaktiviertId);
            }
        }
    }
}

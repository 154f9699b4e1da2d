/*
 * Lists the supported scanners and checks one on request, returning a status object instead of
 * throwing. The check runs in a fixed order: switched off, then unknown provider, then a real open
 * of the device.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ArbeitszeiterfassungMA.Services.Fingerprint
{
    public sealed class FingerprintScannerOption
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
    }

    public sealed class FingerprintScannerStatus
    {
        public bool ScannerGefunden { get; set; }
        public string Meldung { get; set; } = string.Empty;
    }

    /// <summary>
    /// The scanners the program supports and the check behind "Scanner prüfen".
    /// </summary>
    public static class FingerprintScannerService
    {
        /// <summary>
        /// Compared case-insensitively against the provider Id that PruefeScanner receives.
        /// </summary>
        private const string SecuGenHamsterPro20 = "SecuGenHamsterPro20";

        /// <summary>
        /// A new array on each call, holding a single entry.
        /// </summary>
        public static IReadOnlyList<FingerprintScannerOption> LadeUnterstuetzteProvider()
        {
            return new[]
            {
                new FingerprintScannerOption { Id = SecuGenHamsterPro20, Name = "SecuGen Hamster Pro 20" }
            };
        }

        /// <summary>
        /// Opens the scanner once and closes it again; any error is reported as not found with its
        /// message.
        /// </summary>
        public static FingerprintScannerStatus PruefeScanner(string providerId, bool aktiv)
        {
            if (!aktiv)
            {
                return new FingerprintScannerStatus { Meldung = "Der Fingerabdruckscanner ist ausgeschaltet." };
            }

            // Example: "secugenhamsterpro20" passes because the comparison ignores case; null,
            // blank or any other Id is rejected before the device is touched.
            if (string.IsNullOrWhiteSpace(providerId) || !LadeUnterstuetzteProvider().Any(x => string.Equals(x.Id, providerId, StringComparison.OrdinalIgnoreCase)))
            {
                return new FingerprintScannerStatus { Meldung = "Der ausgewählte Fingerabdruckscanner wird nicht unterstützt." };
            }

            try
            {
                // The SecuGen service is opened for any supported Id; using disposes it after
                // TestConnection returns or throws.
                using (SecuGenFingerprintScannerService scanner = new SecuGenFingerprintScannerService())
                {
                    // Meldung carries the text TestConnection returns.
                    return new FingerprintScannerStatus { ScannerGefunden = true, Meldung = scanner.TestConnection() };
                }
            }
            catch (Exception ex)
            {
                return new FingerprintScannerStatus { Meldung = ex.Message };
            }
        }
    }
}

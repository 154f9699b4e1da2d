/*
 * Reads programmoptionen.ini through the shared INI reader, starting from the ProgramOptions
 * defaults and overriding only keys that are present and readable. Load reads the file again on
 * every call; nothing is cached. Each Save method reads the whole file, replaces its own keys and
 * writes everything back, so keys written by other callers survive. Booleans are written as "1" or
 * "0", but reading also accepts "true" and "false".
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ArbeitszeiterfassungMA.Services
{
    public sealed class ProgramOptions
    {
        /// <summary>
        /// Defaults to true when the key is missing or unreadable.
        /// </summary>
        public bool BeimProgrammstartAufUpdatePruefen { get; set; } = true;
        public bool StatusmeldungenAnzeigen { get; set; } = true;
        /// <summary>
        /// Defaults to false and an empty provider when the keys are missing.
        /// </summary>
        public bool FingerprintScannerAktiv { get; set; }
        public string FingerprintScannerProvider { get; set; } = string.Empty;
        /// <summary>
        /// Folder with version.txt for the start-up update check; empty means no check.
        /// </summary>
        public string UpdateVerzeichnis { get; set; } = string.Empty;
    }

    /// <summary>
    /// Program options in programmoptionen.ini beside datenbank.ini. Each Save writes only its own
    /// keys and keeps the others.
    /// </summary>
    public static class ProgramOptionsService
    {
        private const string FileName = "programmoptionen.ini";

        /// <summary>
        /// Each property is read with its initializer value as the fallback, so the class defaults
        /// are the only place defaults are set.
        /// </summary>
        public static ProgramOptions Load()
        {
            Dictionary<string, string> werte = IniDatabaseSettingsStore.ReadIniFile(GetPath());
            ProgramOptions options = new ProgramOptions();
            options.BeimProgrammstartAufUpdatePruefen = ReadBool(werte, nameof(ProgramOptions.BeimProgrammstartAufUpdatePruefen), options.BeimProgrammstartAufUpdatePruefen);
            options.StatusmeldungenAnzeigen = ReadBool(werte, nameof(ProgramOptions.StatusmeldungenAnzeigen), options.StatusmeldungenAnzeigen);
            options.FingerprintScannerAktiv = ReadBool(werte, nameof(ProgramOptions.FingerprintScannerAktiv), options.FingerprintScannerAktiv);
            string text;
            if (werte.TryGetValue(nameof(ProgramOptions.FingerprintScannerProvider), out text))
            {
                // Trimmed here, although ReadIniFile keeps the value exactly as written.
                options.FingerprintScannerProvider = text.Trim();
            }

            if (werte.TryGetValue(nameof(ProgramOptions.UpdateVerzeichnis), out text))
            {
                options.UpdateVerzeichnis = text.Trim();
            }

            return options;
        }

        /// <summary>
        /// Reads and parses the whole file just to return one value.
        /// </summary>
        public static bool LoadBeimProgrammstartAufUpdatePruefen()
        {
            return Load().BeimProgrammstartAufUpdatePruefen;
        }

        public static void SaveBeimProgrammstartAufUpdatePruefen(bool wert)
        {
            Save(nameof(ProgramOptions.BeimProgrammstartAufUpdatePruefen), wert ? "1" : "0");
        }

        public static void SaveStatusmeldungenAnzeigen(bool wert)
        {
            Save(nameof(ProgramOptions.StatusmeldungenAnzeigen), wert ? "1" : "0");
        }

        public static void SaveFingerprintScanner(bool aktiv, string provider)
        {
            // Both keys go into a single read-and-write pass.
            Save(nameof(ProgramOptions.FingerprintScannerAktiv), aktiv ? "1" : "0", nameof(ProgramOptions.FingerprintScannerProvider), provider ?? string.Empty);
        }

        private static string GetPath()
        {
            return Path.Combine(IniDatabaseSettingsStore.GetStorageDirectory(), FileName);
        }

        /// <summary>
        /// Takes key and value in turns; the file is read first so the other keys stay.
        /// </summary>
        private static void Save(params string[] schluesselUndWerte)
        {
            Dictionary<string, string> werte = IniDatabaseSettingsStore.ReadIniFile(GetPath());
            // The condition i + 1 < Length pairs the arguments as (0,1), (2,3) and so on; a
            // trailing key without a value is ignored.
            for (int i = 0; i + 1 < schluesselUndWerte.Length; i += 2)
            {
                werte[schluesselUndWerte[i]] = schluesselUndWerte[i + 1];
            }

            // ReadIniFile drops comment lines and section headers, so the rewritten file holds
            // only key=value lines.
            IniDatabaseSettingsStore.WriteIniFile(GetPath(), werte);
        }

        /// <summary>
        /// Example: " TRUE " gives true and "0" gives false, while "yes" or an empty value gives
        /// the passed default.
        /// </summary>
        private static bool ReadBool(Dictionary<string, string> werte, string schluessel, bool standard)
        {
            string text;
            if (!werte.TryGetValue(schluessel, out text))
            {
                return standard;
            }

            text = text.Trim();
            if (text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (text == "0" || string.Equals(text, "false", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return standard;
        }
    }
}

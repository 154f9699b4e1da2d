using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using Arbeitszeiterfassung.Sitzungspruefung;

namespace ArbeitszeiterfassungMA.Services
{
    /// <summary>
    /// Start-up update check against version.txt in ProgramOptions.UpdateVerzeichnis: line 1 is
    /// the newest version, line 2 the installer's file name in the same folder.
    /// </summary>
    public static class ProgrammUpdateService
    {
        public static async Task PruefeBeimProgrammstartAsync(Window owner, ProgrammSitzungsService? sitzung)
        {
            string verzeichnis = ProgramOptionsService.Load().UpdateVerzeichnis;
            if (string.IsNullOrWhiteSpace(verzeichnis))
            {
                return;
            }

            string[] zeilen;
            try
            {
                zeilen = await File.ReadAllLinesAsync(Path.Combine(verzeichnis, "version.txt"));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
            {
                // A missing or unreadable version file means no update is offered.
                return;
            }

            Version? neueste;
            if (zeilen.Length < 2 || !Version.TryParse(zeilen[0].Trim(), out neueste) || string.IsNullOrWhiteSpace(zeilen[1]))
            {
                return;
            }

            Version installiert = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0);
            if (neueste <= installiert)
            {
                return;
            }

            MessageBoxResult antwort = MessageBox.Show(
                owner,
                "Version " + neueste + " ist verfügbar (installiert: " + installiert + "). Jetzt aktualisieren? Das Programm wird dafür beendet.",
                "Update verfügbar",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (antwort != MessageBoxResult.Yes)
            {
                return;
            }

            // The session row is removed before the installer replaces the program.
            sitzung?.Dispose();
            Process.Start(new ProcessStartInfo(Path.Combine(verzeichnis, zeilen[1].Trim())) { UseShellExecute = true });
            Application.Current.Shutdown();
        }
    }
}

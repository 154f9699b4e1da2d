/*
 * Maps help context Ids to German help texts and shows the matching text in a modal information
 * box; an unknown Id gets a general text about the program.
 */
using System.Collections.Generic;
using System.Windows;

namespace ArbeitszeiterfassungMA.Services
{
    public static class HelpService
    {
        /// <summary>
        /// The indexer form of the initializer sets entries one by one, so two equal HelpContextIds
        /// values would silently keep the later text instead of throwing.
        /// </summary>
        private static readonly Dictionary<int, string> HilfeTexte = new Dictionary<int, string>
        {
            [HelpContextIds.MitarbeiterHauptfenster] = "Im Hauptfenster erfassen Sie Ihre Arbeitszeit. Beim Kommen speichern Sie die Komme-Zeit ohne Gehe-Zeit; beim Gehen wird der offene Eintrag mit der Gehe-Zeit abgeschlossen. Die Liste zeigt die Einträge der letzten 31 Tage; ein ausgewählter Eintrag wird zum Bearbeiten in das Formular geladen, sofern er noch geändert werden darf.",
            [HelpContextIds.MitarbeiterAnmeldung] = "Melden Sie sich mit Ihrem Benutzernamen und Passwort oder mit Ihrem Fingerabdruck an. Mit \"Anmeldedaten speichern\" werden Name und Passwort in der Windows-Anmeldeinformationsverwaltung abgelegt. Ein Benutzer kann nur an einem Arbeitsplatz gleichzeitig angemeldet sein.",
            [HelpContextIds.MitarbeiterErfassung] = "Erfassen Sie Datum, Art, Komme- und Gehe-Zeit im Format HH:mm sowie die Pause in Minuten. Urlaub und Krankheit werden ganztägig ohne Zeiten erfasst. Verstöße gegen das Arbeitszeitgesetz werden vor dem Speichern angezeigt.",
            [HelpContextIds.MitarbeiterHistorie] = "Die Historie zeigt alle Ihre Einträge. Über Monat und Jahr filtern Sie die Liste; die Summen darunter gelten für die angezeigten Einträge. Die Liste kann nach Excel exportiert oder gedruckt werden.",
            [HelpContextIds.MitarbeiterEinstellungen] = "Hier legen Sie die Datenbankverbindung fest und testen sie. Beim Speichern wird die Datenbank bei Bedarf angelegt. Außerdem stellen Sie ein, ob beim Start nach Updates gesucht wird, ob Statusmeldungen erscheinen und ob ein Fingerabdruckscanner verwendet wird.",
            [HelpContextIds.MitarbeiterUrlaubszeitraum] = "Wählen Sie den ersten und den letzten Urlaubstag. Feiertage und freie Tage laut Arbeitsplan werden nicht als Urlaub gebucht; bereits vorhandene Einträge im Zeitraum verhindern das Speichern.",
            [HelpContextIds.MitarbeiterPausenkorrektur] = "Die erfasste Pause ist für die Arbeitszeit des Tages zu kurz. \"Pause anlegen\" ergänzt die fehlende Pause im aktuellen Eintrag, \"Ohne Korrektur speichern\" speichert den Eintrag mit dem bestätigten Hinweis, \"Abbrechen\" speichert nichts."
        };

        /// <summary>
        /// Blocks until the user closes the message box, which is shown as a modal child of owner.
        /// </summary>
        public static void OpenHelp(Window owner, int helpContextId)
        {
            string? text;
            // Any Id without an entry, including 0 or negative values, falls back to the general
            // text.
            if (!HilfeTexte.TryGetValue(helpContextId, out text))
            {
                text = "Mit dem Mitarbeiterprogramm erfassen Sie Arbeitszeit, Urlaub und Krankheit und sehen Ihre Historie. Drücken Sie F1 in einem Fenster, um Hilfe zu diesem Fenster zu erhalten.";
            }

            MessageBox.Show(owner, text, "Hilfe", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}

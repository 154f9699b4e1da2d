/*
 * Shows a modal dialog with a proposed break correction and the working-time rule violations that
 * triggered it. The user can add the break automatically, save without a correction, or cancel.
 * The constructor fills the text areas from the proposal and enables each action button from a
 * flag: one flag comes from the proposal, the other from the caller. Each click handler sets
 * Entscheidung before DialogResult, so the caller can read the choice once ShowDialog returns.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ArbeitszeiterfassungMA.Models;
using ArbeitszeiterfassungMA.Services;

namespace ArbeitszeiterfassungMA.Windows
{
    public partial class PausenkorrekturDialogWindow : Window
    {
        /// <summary>
        /// The caller reads this after the dialog closes. Only the button handlers change it, so
        /// closing the window any other way reports Abbrechen.
        /// </summary>
        public PausenkorrekturDialogEntscheidung Entscheidung { get; private set; }

        public PausenkorrekturDialogWindow(
            PausenKorrekturVorschlag vorschlag,
            IReadOnlyList<ArbeitszeitRegelViolation> verstoesse,
            bool ohneKorrekturErlaubt)
        {
            InitializeComponent();

            PreviewKeyDown += (sender, e) =>
            {
                if (e.Key == Key.F1)
                {
                    HelpService.OpenHelp(this, HelpContextIds.MitarbeiterPausenkorrektur);
                    e.Handled = true;
                }
            };

            // Sets the cancel value up front so that a window closed without pressing a button
            // still has a defined decision.
            Entscheidung = PausenkorrekturDialogEntscheidung.Abbrechen;

            CultureInfo germanCulture = CultureInfo.GetCultureInfo("de-DE");

            // A null violation list is treated as empty. Each message becomes one display line
            // prefixed with "- ".
            VerstoesseItemsControl.ItemsSource = (verstoesse ?? new List<ArbeitszeitRegelViolation>())
                .Select(x => "- " + x.Meldung)
                .ToList();

            // The date and hours use German formatting, and "0.##" drops trailing zeros: 7.50
            // hours shows as "7,5" and 8.0 shows as "8". The minute values use invariant
            // formatting. The proposal itself is dereferenced here, so it must not be null.
            PauseDetailsTextBlock.Text =
                "Datum: " + vorschlag.Datum.ToString("dd.MM.yyyy", germanCulture) + "\n" +
                "Arbeitszeit: " + vorschlag.NettoStunden.ToString("0.##", germanCulture) + " Std.\n" +
                "Erfasste Pause: " + vorschlag.ErfasstePauseMinuten.ToString(CultureInfo.InvariantCulture) + " Min.\n" +
                "Erforderliche Pause: " + vorschlag.ErforderlichePauseMinuten.ToString(CultureInfo.InvariantCulture) + " Min.\n" +
                "Fehlende Pause: " + vorschlag.FehlendePauseMinuten.ToString(CultureInfo.InvariantCulture) + " Min.";

            PauseHinweisTextBlock.Text = vorschlag.AutomatikHinweis ?? string.Empty;

            // The automatic add is offered only when the proposal says the break can be created.
            // Otherwise the tooltip points the user to a manual correction.
            PauseAnlegenButton.IsEnabled = vorschlag.KannAutomatischAngelegtWerden;
            if (!vorschlag.KannAutomatischAngelegtWerden)
            {
                PauseAnlegenButton.ToolTip = "Die Pause kann nicht automatisch ergänzt werden. Bitte den Eintrag manuell korrigieren.";
            }

            // The caller decides whether this violation may be saved uncorrected. When it is
            // configured as an error, the button stays disabled.
            OhneKorrekturButton.IsEnabled = ohneKorrekturErlaubt;
            if (!ohneKorrekturErlaubt)
            {
                OhneKorrekturButton.ToolTip = "Dieser Pausenverstoß ist als Fehler konfiguriert und kann nicht ohne Korrektur gespeichert werden.";
            }
        }

        private void PauseAnlegenButton_OnClick(object sender, RoutedEventArgs e)
        {
            Entscheidung = PausenkorrekturDialogEntscheidung.PauseAnlegen;
            // Setting DialogResult closes a window shown with ShowDialog, so Entscheidung is
            // assigned first.
            DialogResult = true;
        }

        private void OhneKorrekturButton_OnClick(object sender, RoutedEventArgs e)
        {
            Entscheidung = PausenkorrekturDialogEntscheidung.OhneKorrekturSpeichern;
            DialogResult = true;
        }

        private void AbbrechenButton_OnClick(object sender, RoutedEventArgs e)
        {
            Entscheidung = PausenkorrekturDialogEntscheidung.Abbrechen;
            DialogResult = false;
        }
    }
}

/*
 * Main window for a signed-in employee: it lists entries of the last 30 days and has a form that
 * records, completes or edits one time entry. The form has three modes, chosen by two fields: a
 * new entry (both null), completing the latest open entry (_offenerEintrag set), and editing an
 * entry picked in the list (_bearbeiteterEintrag set, which wins on save). The _isLoading flag is
 * raised while code fills the list or form, so the change handlers ignore those changes. Saving
 * may run the working-time rule check first, then sends the entry to TimeEntryService; on success
 * it reloads the list and resets the form.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ArbeitszeiterfassungMA.Models;
using ArbeitszeiterfassungMA.Services;

namespace ArbeitszeiterfassungMA.Windows
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Order matters: index 0, Arbeit, is the default type for a new entry and the fallback for
        /// a missing selection on save.
        /// </summary>
        private static readonly string[] Arten = { "Arbeit", "Gleitzeit", "Urlaub", "Krank" };
        private readonly TimeEntryService _timeEntryService;
        private readonly DatabaseBootstrapService _bootstrapService;
        private readonly IniDatabaseSettingsStore _settingsStore;
        private readonly WindowsCredentialStore _credentialStore;
        private readonly MitarbeiterOption _user;
        private readonly LoginSessionLease _sessionLease;
        /// <summary>
        /// Read once on load, this flag decides whether the project controls are shown and whether
        /// a project id is sent on save.
        /// </summary>
        private bool _projektarbeitModulFreigeschaltet;
        /// <summary>
        /// The latest entry without Gehe, reloaded on every form reset. While it is set, date and
        /// Komme are locked unless an entry is being edited.
        /// </summary>
        private ZeiteintragRecord? _offenerEintrag;
        /// <summary>
        /// The entry picked in the list for editing; every form reset clears it.
        /// </summary>
        private ZeiteintragRecord? _bearbeiteterEintrag;
        /// <summary>
        /// True while code changes the list or form, so the change handlers do not treat those
        /// changes as user input.
        /// </summary>
        private bool _isLoading;

        public MainWindow(
            TimeEntryService timeEntryService,
            DatabaseBootstrapService bootstrapService,
            IniDatabaseSettingsStore settingsStore,
            WindowsCredentialStore credentialStore,
            MitarbeiterOption user,
            LoginSessionLease sessionLease)
        {
            _timeEntryService = timeEntryService;
            _bootstrapService = bootstrapService;
            _settingsStore = settingsStore;
            _credentialStore = credentialStore;
            _user = user;
            _sessionLease = sessionLease;

            InitializeComponent();

            cmbTyp.ItemsSource = Arten;
            // Arbeitsort is read back from SelectedValue as an int; 0 is used wherever no int is
            // selected.
            cmbArbeitsort.ItemsSource = new[]
            {
                new KeyValuePair<int, string>(0, "Vor Ort"),
                new KeyValuePair<int, string>(1, "Homeoffice")
            };

            WindowPlacementService.Attach(this);
            PreviewKeyDown += (sender, e) =>
            {
                if (e.Key == Key.F1)
                {
                    HelpService.OpenHelp(this, HelpContextIds.MitarbeiterHauptfenster);
                    e.Handled = true;
                }
            };

            // The login lock lives as long as the lease, so closing the window frees the user.
            Closed += (sender, e) => _sessionLease?.Dispose();
            Loaded += MainWindow_Loaded;
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            txtUserName.Text = _user.Name;

            try
            {
                _projektarbeitModulFreigeschaltet = await _timeEntryService.IsProjektarbeitModulFreigeschaltetAsync();
                Visibility projektSichtbar = _projektarbeitModulFreigeschaltet ? Visibility.Visible : Visibility.Collapsed;
                lblProjekt.Visibility = projektSichtbar;
                cmbProjekt.Visibility = projektSichtbar;
                colProjekt.Visibility = projektSichtbar;

                // Other signed-in users are shown only when there are any. An error in this block
                // is shown, but the entries and the form still load.
                IReadOnlyList<string> andere = await _timeEntryService.GetAndereAngemeldeteBenutzerAsync(_user.Id);
                txtAndereBenutzer.Text = "Ebenfalls angemeldet: " + string.Join(", ", andere);
                txtAndereBenutzer.Visibility = andere.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                ShowStatus(ex.Message, true);
            }

            // This runs even after a failure above; in that case the flag keeps its default of
            // false and the project list stays empty.
            await LadeEintraegeAsync();
            await SetzeFormularZurueckAsync();
        }

        private async Task LadeEintraegeAsync()
        {
            // Raised so that replacing ItemsSource does not let a grid selection change load an
            // entry into the form.
            _isLoading = true;
            try
            {
                IReadOnlyList<ZeiteintragRecord> eintraege = await _timeEntryService.GetDisplayEntriesAsync(_user.Id, DateTime.Today.AddDays(-30), DateTime.Today);
                // Sorted newest date first and, within one day, by the later time first. Ende is
                // used when Beginn is missing, and midnight when both are missing.
                dgEintraege.ItemsSource = eintraege
                    .OrderByDescending(x => x.Datum)
                    .ThenByDescending(x => x.Beginn ?? x.Ende ?? TimeSpan.Zero)
                    .ToList();
            }
            catch (Exception ex)
            {
                ShowStatus(ex.Message, true);
            }
            finally
            {
                _isLoading = false;
            }
        }

        /// <summary>
        /// An open entry puts the form into "Gehen" mode for that entry; otherwise a new entry for
        /// today starts with the current time as Komme.
        /// </summary>
        private async Task SetzeFormularZurueckAsync()
        {
            // Edit mode is left first, so the handlers and the save path fall back to new-entry or
            // open-entry mode.
            _bearbeiteterEintrag = null;
            _isLoading = true;
            try
            {
                _offenerEintrag = await _timeEntryService.GetLatestOpenEntryAsync(_user.Id);
                // When completing an open entry, its date and Komme stay as stored; only Gehe and
                // the other fields can change.
                dpDatum.IsEnabled = _offenerEintrag == null;
                txtKomme.IsEnabled = _offenerEintrag == null;
                // The save button is re-enabled on every reset; only a completion restriction
                // below turns it off again.
                btnSpeichern.IsEnabled = true;

                if (_offenerEintrag == null)
                {
                    txtModus.Text = "Neuer Eintrag";
                    dpDatum.SelectedDate = DateTime.Today;
                    cmbTyp.SelectedItem = Arten[0];
                    await FuelleVorgabenAsync(DateTime.Today);
                }
                else
                {
                    txtModus.Text = "Gehen für den offenen Eintrag vom " + _offenerEintrag.KurzDatumText;
                    dpDatum.SelectedDate = _offenerEintrag.Datum;
                    cmbTyp.SelectedItem = _offenerEintrag.Typ;
                    txtKomme.Text = FormatiereZeit(_offenerEintrag.Beginn);
                    // Gehe is proposed as the current time, for example 16:42, for the user to
                    // confirm or change.
                    txtGehe.Text = FormatiereZeit(DateTime.Now.TimeOfDay);
                    txtPause.Text = _offenerEintrag.PauseMinuten.ToString(CultureInfo.InvariantCulture);
                    cmbArbeitsort.SelectedValue = _offenerEintrag.Arbeitsort;

                    // A non-empty restriction means the open entry cannot be completed now, so
                    // saving stays disabled and the reason is shown.
                    string? einschraenkung = await _timeEntryService.GetOpenEntryCompletionRestrictionAsync(_user.Id, _offenerEintrag.Id);
                    if (!string.IsNullOrWhiteSpace(einschraenkung))
                    {
                        btnSpeichern.IsEnabled = false;
                        ShowStatus(einschraenkung, true);
                    }
                }

                // In open-entry mode that entry's project is kept in the list; in new-entry mode
                // nothing is kept.
                await LadeProjekteAsync(_offenerEintrag?.ProjektId);
            }
            catch (Exception ex)
            {
                ShowStatus(ex.Message, true);
            }
            finally
            {
                _isLoading = false;
            }
        }

        /// <summary>
        /// Today gets the current time as Komme and no Gehe; other dates get the employee's entry
        /// defaults.
        /// </summary>
        private async Task FuelleVorgabenAsync(DateTime datum)
        {
            // The Arbeitsort default is set first for every date, because LadeProjekteAsync later
            // reads it to pick the project list.
            cmbArbeitsort.SelectedValue = await _timeEntryService.GetDefaultArbeitsortAsync(_user.Id, datum);
            // Today starts with Komme set to now, an empty Gehe (which saves as an open entry) and
            // a pause of 0.
            if (datum.Date == DateTime.Today)
            {
                txtKomme.Text = FormatiereZeit(DateTime.Now.TimeOfDay);
                txtGehe.Text = string.Empty;
                txtPause.Text = "0";
                return;
            }

            // Other dates get the employee's stored start, end and pause for that day.
            TimeEntryDefaults vorgaben = await _timeEntryService.GetEntryDefaultsAsync(_user.Id, datum);
            txtKomme.Text = FormatiereZeit(vorgaben.Beginn);
            txtGehe.Text = FormatiereZeit(vorgaben.Ende);
            txtPause.Text = vorgaben.PauseMinuten.ToString(CultureInfo.InvariantCulture);
        }

        private async Task LadeProjekteAsync(int? projektIdBehalten)
        {
            if (!_projektarbeitModulFreigeschaltet)
            {
                cmbProjekt.ItemsSource = null;
                return;
            }

            // Projects depend on the date (today when none is picked) and on Arbeitsort (0 when
            // none is picked). The last two arguments pass the project to keep and whether there
            // is one.
            IReadOnlyList<ProjektOption> projekte = await _timeEntryService.GetProjektOptionenAsync(
                _user.Id,
                dpDatum.SelectedDate ?? DateTime.Today,
                cmbArbeitsort.SelectedValue is int arbeitsort ? arbeitsort : 0,
                projektIdBehalten,
                projektIdBehalten.HasValue);
            cmbProjekt.ItemsSource = projekte;
            // 0 is tried when nothing is to be kept. If no item has the tried value, the first
            // item is selected instead, so a non-empty list always shows a selection.
            cmbProjekt.SelectedValue = projektIdBehalten ?? 0;
            if (cmbProjekt.SelectedItem == null)
            {
                cmbProjekt.SelectedIndex = 0;
            }
        }

        private async void dpDatum_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            // Defaults are refilled only when the user changes the date in new-entry mode.
            // Open-entry and edit modes keep their values, and changes made by code are skipped
            // through _isLoading.
            if (_isLoading || _offenerEintrag != null || _bearbeiteterEintrag != null || !dpDatum.SelectedDate.HasValue)
            {
                return;
            }

            // Raised so the Arbeitsort change made by FuelleVorgabenAsync does not start a second
            // project load through cmbArbeitsort_SelectionChanged.
            _isLoading = true;
            try
            {
                await FuelleVorgabenAsync(dpDatum.SelectedDate.Value);
                await LadeProjekteAsync(null);
            }
            catch (Exception ex)
            {
                ShowStatus(ex.Message, true);
            }
            finally
            {
                _isLoading = false;
            }
        }

        private async void cmbArbeitsort_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isLoading)
            {
                return;
            }

            try
            {
                // The current project is passed so it stays selected if the new list still
                // contains it.
                await LadeProjekteAsync(cmbProjekt.SelectedValue as int?);
            }
            catch (Exception ex)
            {
                ShowStatus(ex.Message, true);
            }
        }

        /// <summary>
        /// An entry that the employee may still change is loaded into the form; otherwise the
        /// reason is shown and the form stays as it is.
        /// </summary>
        private async void dgEintraege_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isLoading || !(dgEintraege.SelectedItem is ZeiteintragRecord eintrag))
            {
                return;
            }

            _isLoading = true;
            try
            {
                // Whether an entry may still be changed is decided from its date alone.
                string? einschraenkung = await _timeEntryService.GetEmployeeEditRestrictionAsync(_user.Id, eintrag.Datum);
                if (!string.IsNullOrWhiteSpace(einschraenkung))
                {
                    ShowStatus(einschraenkung, true);
                    return;
                }

                ShowStatus(null, false);
                // Edit mode lasts until the next form reset. _offenerEintrag is left as it is, but
                // the edited entry takes precedence when saving.
                _bearbeiteterEintrag = eintrag;
                txtModus.Text = "Eintrag vom " + eintrag.KurzDatumText + " bearbeiten";
                // Date and Komme are unlocked even if the form was completing an open entry.
                dpDatum.IsEnabled = true;
                txtKomme.IsEnabled = true;
                btnSpeichern.IsEnabled = true;
                // With _isLoading raised, this date change does not overwrite the loaded times
                // with defaults.
                dpDatum.SelectedDate = eintrag.Datum;
                cmbTyp.SelectedItem = eintrag.Typ;
                txtKomme.Text = FormatiereZeit(eintrag.Beginn);
                txtGehe.Text = FormatiereZeit(eintrag.Ende);
                txtPause.Text = eintrag.PauseMinuten.ToString(CultureInfo.InvariantCulture);
                cmbArbeitsort.SelectedValue = eintrag.Arbeitsort;
                await LadeProjekteAsync(eintrag.ProjektId);
            }
            catch (Exception ex)
            {
                ShowStatus(ex.Message, true);
            }
            finally
            {
                _isLoading = false;
            }
        }

        private async void btnSpeichern_Click(object sender, RoutedEventArgs e)
        {
            ShowStatus(null, false);
            TimeSpan? komme;
            TimeSpan? gehe;
            int pause;
            // An empty Gehe is valid and saves the entry as still open; an invalid time stops here
            // with its message.
            if (!TryLeseZeit(txtKomme.Text, "Komme", out komme) || !TryLeseZeit(txtGehe.Text, "Gehe", out gehe))
            {
                return;
            }

            if (!int.TryParse(txtPause.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out pause))
            {
                ShowStatus("Die Pause muss als ganze Zahl in Minuten angegeben werden.", true);
                return;
            }

            // Missing selections fall back to today, Arbeit and Arbeitsort 0; a project id is sent
            // only when the module is enabled.
            DateTime datum = dpDatum.SelectedDate ?? DateTime.Today;
            string typ = cmbTyp.SelectedItem as string ?? Arten[0];
            int arbeitsort = cmbArbeitsort.SelectedValue is int ort ? ort : 0;
            int? projektId = _projektarbeitModulFreigeschaltet ? cmbProjekt.SelectedValue as int? : null;
            // The rule check gets the edited entry's id first, then the open entry's id, else 0
            // for a new entry.
            int bestehenderEintragId = _bearbeiteterEintrag?.Id ?? _offenerEintrag?.Id ?? 0;

            // The reload after a successful save sets the button itself, since an open entry may
            // no longer be closable.
            btnSpeichern.IsEnabled = false;
            bool neuGeladen = false;
            try
            {
                // Rules are checked only for Arbeit and Gleitzeit entries that have a Gehe time,
                // and only when the check is active for this employee.
                bool istZeiteintrag = typ == "Arbeit" || typ == "Gleitzeit";
                if (istZeiteintrag && gehe.HasValue && await _timeEntryService.GetArbeitszeitpruefungAktivAsync(_user.Id))
                {
                    int? bestaetigtePause = await PruefeArbeitszeitregelnAsync(datum, komme, gehe.Value, pause, bestehenderEintragId);
                    if (!bestaetigtePause.HasValue)
                    {
                        // Cancelling a rule dialog aborts the save, and the finally block
                        // re-enables the button.
                        return;
                    }

                    pause = bestaetigtePause.Value;
                    // The confirmed pause, possibly corrected in the dialog, is written back to
                    // the form and used for saving.
                    txtPause.Text = pause.ToString(CultureInfo.InvariantCulture);
                }

                // In edit mode the selected entry is updated. Otherwise SaveEntryAsync gets the
                // open entry's id to complete it, or 0 to create a new entry.
                OperationResult result = _bearbeiteterEintrag != null
                    ? await _timeEntryService.UpdateExistingEntryAsync(_user.Id, _bearbeiteterEintrag.Id, datum, komme, gehe, pause, typ, arbeitsort, projektId)
                    : await _timeEntryService.SaveEntryAsync(_user.Id, datum, komme, gehe, pause, _offenerEintrag?.Id ?? 0, typ, arbeitsort, projektId);
                ShowStatus(result.Message, !result.Success);
                if (result.Success)
                {
                    await LadeEintraegeAsync();
                    await SetzeFormularZurueckAsync();
                    // This records that the reset has decided the button state, so the finally
                    // block leaves it alone.
                    neuGeladen = true;
                }
            }
            catch (Exception ex)
            {
                ShowStatus(ex.Message, true);
            }
            finally
            {
                if (!neuGeladen)
                {
                    btnSpeichern.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Shows the rule findings before saving. Returns the pause to save, or null when the user
        /// cancels: a short break opens the break-correction dialog, other warnings ask Yes/No.
        /// </summary>
        private async Task<int?> PruefeArbeitszeitregelnAsync(DateTime datum, TimeSpan? komme, TimeSpan gehe, int pause, int bestehenderEintragId)
        {
            IReadOnlyList<ArbeitszeitRegelViolation> verstoesse = await _timeEntryService.ValidateEntryAsync(_user.Id, datum, komme, gehe, pause, bestehenderEintragId);
            // The too-short-break finding gets its own dialog and is left out of the Yes/No list
            // below.
            ArbeitszeitRegelViolation? pausenverstoss = verstoesse.FirstOrDefault(x => x.Code == "AZG_PAUSE_TOO_SHORT");
            if (pausenverstoss != null)
            {
                // A missing Komme is passed to the suggestion as 00:00.
                PausenKorrekturVorschlag vorschlag = TimeEntryService.ErstellePausenKorrekturVorschlag(pausenverstoss, datum, komme.GetValueOrDefault(), gehe, pause);
                // The third argument tells the dialog whether this finding may be overridden.
                PausenkorrekturDialogWindow dialog = new PausenkorrekturDialogWindow(vorschlag, verstoesse, pausenverstoss.KannUebersteuertWerden) { Owner = this };
                dialog.ShowDialog();
                if (dialog.Entscheidung == PausenkorrekturDialogEntscheidung.Abbrechen)
                {
                    return null;
                }

                // PauseAnlegen replaces the entered pause with the suggested minutes; any other
                // decision except cancel keeps the entered pause.
                if (dialog.Entscheidung == PausenkorrekturDialogEntscheidung.PauseAnlegen)
                {
                    pause = vorschlag.NeuePauseMinutenFuerAktuellenEintrag;
                }
            }

            // Only findings of severity Warnung are asked about here; findings of other severities
            // do not stop the save in this method.
            List<ArbeitszeitRegelViolation> warnungen = verstoesse
                .Where(x => x.Code != "AZG_PAUSE_TOO_SHORT" && x.Severity == ArbeitszeitRegelSeverity.Warnung)
                .ToList();
            // Warnings A and B are shown as "- A" and "- B", then a blank line and the question;
            // any answer but Yes cancels.
            if (warnungen.Count > 0
                && MessageBox.Show(
                    this,
                    string.Join(Environment.NewLine, warnungen.Select(x => "- " + x.Meldung)) + Environment.NewLine + Environment.NewLine + "Trotzdem speichern?",
                    "Arbeitszeitregeln",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return null;
            }

            return pause;
        }

        private async void btnUrlaub_Click(object sender, RoutedEventArgs e)
        {
            UrlaubszeitraumWindow fenster = new UrlaubszeitraumWindow(dpDatum.SelectedDate ?? DateTime.Today, _user.Name) { Owner = this };
            if (fenster.ShowDialog() != true)
            {
                return;
            }

            try
            {
                // The whole date range goes to one service call. Its message is shown in a box
                // whether it succeeded or not, the list reloads either way, and the form is not
                // reset.
                OperationResult result = await _timeEntryService.SaveVacationRangeAsync(_user.Id, fenster.Von, fenster.Bis);
                MessageBox.Show(this, result.Message, "Urlaub eintragen", MessageBoxButton.OK, result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
                await LadeEintraegeAsync();
            }
            catch (Exception ex)
            {
                ShowStatus(ex.Message, true);
            }
        }

        private void btnHistorie_Click(object sender, RoutedEventArgs e)
        {
            // The history window gets the module flag, so it knows whether project work is
            // enabled.
            new HistoryWindow(_timeEntryService, _user, _projektarbeitModulFreigeschaltet) { Owner = this }.ShowDialog();
        }

        private void btnEinstellungen_Click(object sender, RoutedEventArgs e)
        {
            new SettingsWindow(_settingsStore, _bootstrapService) { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// Signing off forgets the saved login; closing the main window ends the program.
        /// </summary>
        private void btnAbmelden_Click(object sender, RoutedEventArgs e)
        {
            // The saved login is removed before closing, and the Closed handler then releases the
            // lease.
            _credentialStore.Delete();
            Close();
        }

        /// <summary>
        /// An empty text is no time (Gehe still open); anything else must read as HH:mm.
        /// </summary>
        private bool TryLeseZeit(string text, string bezeichnung, out TimeSpan? zeit)
        {
            zeit = null;
            if (string.IsNullOrWhiteSpace(text))
            {
                return true;
            }

            TimeSpan wert;
            // One- and two-digit hours are both accepted, for example "7:30" and "07:30"; seconds
            // and other separators are rejected.
            if (!TimeSpan.TryParseExact(text.Trim(), new[] { @"h\:mm", @"hh\:mm" }, CultureInfo.InvariantCulture, out wert))
            {
                ShowStatus("Die " + bezeichnung + "-Zeit \"" + text.Trim() + "\" ist ungültig. Bitte im Format HH:mm eingeben.", true);
                return false;
            }

            zeit = wert;
            return true;
        }

        private static string FormatiereZeit(TimeSpan? zeit)
        {
            // Two-digit hours and minutes with seconds dropped, so 7:05:42 becomes "07:05"; null
            // becomes empty.
            return zeit.HasValue ? zeit.Value.ToString(@"hh\:mm", CultureInfo.InvariantCulture) : string.Empty;
        }

        /// <summary>
        /// Errors are always shown; success messages only when the program options ask for them.
        /// </summary>
        private void ShowStatus(string? message, bool isError)
        {
            // Program options are loaded on each call, so a changed setting applies to the next
            // message. A suppressed success message also hides any earlier message.
            if (string.IsNullOrWhiteSpace(message) || (!isError && !ProgramOptionsService.Load().StatusmeldungenAnzeigen))
            {
                StatusBorder.Visibility = Visibility.Collapsed;
                txtStatus.Text = string.Empty;
                return;
            }

            StatusBorder.Visibility = Visibility.Visible;
            txtStatus.Text = message;
            StatusBorder.Background = (System.Windows.Media.Brush)FindResource(isError ? "StatusErrorBgBrush" : "StatusSuccessBgBrush");
            txtStatus.Foreground = (System.Windows.Media.Brush)FindResource(isError ? "StatusErrorTextBrush" : "StatusSuccessTextBrush");
        }
    }
}

/*
 * Login dialog that signs an employee in by name and password or by a fingerprint scan, then takes
 * the single-login lock before closing with a positive result. On load it fills the form from the
 * saved Windows credential and loads the names of active employees into the name box. Both sign-in
 * paths end in SperrenUndSchliessenAsync, which exposes the signed-in user and the lease to the
 * caller. While a sign-in runs, SetBusy disables the buttons so a second attempt cannot start.
 * Service errors are caught and shown in the status area, and the dialog stays open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ArbeitszeiterfassungMA.Models;
using ArbeitszeiterfassungMA.Services;
using ArbeitszeiterfassungMA.Services.Fingerprint;

namespace ArbeitszeiterfassungMA.Windows
{
    public partial class LoginWindow : Window
    {
        private readonly TimeEntryService _timeEntryService;
        private readonly DatabaseBootstrapService _bootstrapService;
        private readonly IniDatabaseSettingsStore _settingsStore;
        private readonly WindowsCredentialStore _credentialStore;

        public LoginWindow(
            TimeEntryService timeEntryService,
            DatabaseBootstrapService bootstrapService,
            IniDatabaseSettingsStore settingsStore,
            WindowsCredentialStore credentialStore)
        {
            _timeEntryService = timeEntryService;
            _bootstrapService = bootstrapService;
            _settingsStore = settingsStore;
            _credentialStore = credentialStore;

            InitializeComponent();

            // Placement is attached before the window is shown, so a restored position applies
            // from its first appearance.
            WindowPlacementService.Attach(this);
            PreviewKeyDown += (sender, e) =>
            {
                if (e.Key == Key.F1)
                {
                    HelpService.OpenHelp(this, HelpContextIds.MitarbeiterAnmeldung);
                    e.Handled = true;
                }
            };

            Loaded += LoginWindow_Loaded;
        }

        /// <summary>
        /// Set only together with SessionLease, right before the dialog closes with true.
        /// </summary>
        public MitarbeiterOption? AuthenticatedUser { get; private set; }
        public LoginSessionLease? SessionLease { get; private set; }

        private async void LoginWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Saved credentials are applied before the name list loads, and LoadUserNamesAsync
            // keeps this text when it replaces the list.
            StoredCredentials? gespeichert = _credentialStore.Load();
            if (gespeichert != null)
            {
                cmbUserName.Text = gespeichert.UserName;
                txtPassword.Password = gespeichert.Password;
                chkRemember.IsChecked = true;
            }

            await LoadUserNamesAsync();
        }

        /// <summary>
        /// A failure, such as a database that is not set up yet, is shown in the status area and
        /// leaves the name typed so far.
        /// </summary>
        private async Task LoadUserNamesAsync()
        {
            // The scanner button's visibility is read from the program options on each call, so it
            // follows changes made in the settings window.
            btnFingerprint.Visibility = ProgramOptionsService.Load().FingerprintScannerAktiv ? Visibility.Visible : Visibility.Collapsed;
            // Setting ItemsSource on the editable name box can replace its text, so the typed or
            // saved name is captured here and written back after the list is set.
            string eingegeben = cmbUserName.Text;

            try
            {
                IReadOnlyList<MitarbeiterOption> mitarbeiter = await _timeEntryService.GetActiveMitarbeiterAsync();
                cmbUserName.ItemsSource = mitarbeiter.Select(x => x.Name).ToList();
                cmbUserName.Text = eingegeben;
                ShowStatus(null, false);
            }
            catch (Exception ex)
            {
                ShowStatus(ex.Message, true);
            }
        }

        private async void btnLogin_Click(object sender, RoutedEventArgs e)
        {
            SetBusy(true);
            ShowStatus(null, false);

            try
            {
                // A failed result keeps the dialog open with its message, and the finally block
                // re-enables the buttons.
                LoginResult result = await _timeEntryService.AuthenticateAsync(cmbUserName.Text, txtPassword.Password);
                if (!result.Success)
                {
                    ShowStatus(result.Message, true);
                    return;
                }

                // Passing true means a password sign-in also saves or deletes the stored
                // credentials according to the checkbox.
                await SperrenUndSchliessenAsync(result.User, true);
            }
            catch (Exception ex)
            {
                ShowStatus(ex.Message, true);
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// One verification capture; the first stored fingerprint of an active employee that
        /// matches signs that employee in.
        /// </summary>
        private async void btnFingerprint_Click(object sender, RoutedEventArgs e)
        {
            SetBusy(true);
            ShowStatus("Bitte den Finger auf den Scanner legen.", false);

            try
            {
                MitarbeiterFingerprintRecord? treffer;
                // The scanner is disposed once the probe has been compared, before the employee
                // lookup and the lock.
                using (SecuGenFingerprintScannerService scanner = new SecuGenFingerprintScannerService())
                {
                    FingerprintCaptureResult probe = await scanner.CaptureVerificationAsync();
                    IReadOnlyList<MitarbeiterFingerprintRecord> gespeichert = await _timeEntryService.GetActiveMitarbeiterFingerprintsAsync();
                    // Stored templates are compared in list order and the first match wins;
                    // templates after it are not checked.
                    treffer = gespeichert.FirstOrDefault(x => scanner.Match(x.TemplateData, probe.Template));
                }

                // A matching template whose employee is not in the active list counts as not
                // recognized, the same as no match at all.
                MitarbeiterOption? user = treffer == null
                    ? null
                    : (await _timeEntryService.GetActiveMitarbeiterAsync()).FirstOrDefault(x => x.Id == treffer.MitarbeiterId);
                if (user == null)
                {
                    ShowStatus("Fingerabdruck nicht erkannt.", true);
                    return;
                }

                // Passing false leaves the saved password credentials unchanged on a fingerprint
                // sign-in.
                await SperrenUndSchliessenAsync(user, false);
            }
            catch (Exception ex)
            {
                ShowStatus(ex.Message, true);
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Takes the single-login lock and closes the dialog. Only a password login saves or
        /// deletes the stored credentials.
        /// </summary>
        private async Task SperrenUndSchliessenAsync(MitarbeiterOption user, bool anmeldedatenUebernehmen)
        {
            // If the lock is refused, the dialog stays open with the reason and the saved
            // credentials are not touched.
            LoginSessionResult sperre = await _timeEntryService.AcquireLoginSessionAsync(user.Id, user.Name);
            if (!sperre.Success)
            {
                ShowStatus(sperre.Message, true);
                return;
            }

            if (anmeldedatenUebernehmen)
            {
                if (chkRemember.IsChecked == true)
                {
                    // The name is saved trimmed, but the password exactly as typed.
                    _credentialStore.Save(new StoredCredentials { UserName = cmbUserName.Text.Trim(), Password = txtPassword.Password });
                }
                else
                {
                    _credentialStore.Delete();
                }
            }

            // Both properties are set just before DialogResult, which closes the modal dialog, so
            // the caller finds them set only after a successful sign-in.
            AuthenticatedUser = user;
            SessionLease = sperre.Lease;
            DialogResult = true;
        }

        private async void btnSettings_Click(object sender, RoutedEventArgs e)
        {
            new SettingsWindow(_settingsStore, _bootstrapService) { Owner = this }.ShowDialog();
            // Names and the scanner button are reloaded, so changes made in the settings take
            // effect without reopening the dialog.
            await LoadUserNamesAsync();
        }

        private void SetBusy(bool isBusy)
        {
            btnLogin.IsEnabled = !isBusy;
            btnFingerprint.IsEnabled = !isBusy;
            btnSettings.IsEnabled = !isBusy;
            // A null cursor restores the window's default cursor.
            Cursor = isBusy ? Cursors.Wait : null;
        }

        /// <summary>
        /// A null or blank message hides the status area.
        /// </summary>
        private void ShowStatus(string? message, bool isError)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                StatusBorder.Visibility = Visibility.Collapsed;
                txtStatus.Text = string.Empty;
                return;
            }

            StatusBorder.Visibility = Visibility.Visible;
            txtStatus.Text = message;
            // Colours come from brush resources looked up by key, one pair for errors and one for
            // success.
            StatusBorder.Background = (System.Windows.Media.Brush)FindResource(isError ? "StatusErrorBgBrush" : "StatusSuccessBgBrush");
            txtStatus.Foreground = (System.Windows.Media.Brush)FindResource(isError ? "StatusErrorTextBrush" : "StatusSuccessTextBrush");
        }
    }
}

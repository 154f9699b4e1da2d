/*
 * Edits the database connection settings and several program options. When the window loads,
 * stored database settings are read asynchronously and bound into the controls; Collect reads them
 * back into a new object when the user saves or tests. Saving writes the program options and the
 * database settings, then runs the database bootstrap, and closes the dialog with true only if
 * that succeeds. The update-check, status-message and fingerprint options are also written
 * immediately on each change; _isLoadingProgramOptions suppresses those writes while the controls
 * are being filled. The provider choice and the integrated-security checkbox decide which
 * connection fields are visible.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using ArbeitszeiterfassungMA.Models;
using ArbeitszeiterfassungMA.Services;
using ArbeitszeiterfassungMA.Services.Fingerprint;
using Microsoft.Win32;

namespace ArbeitszeiterfassungMA.Windows
{
    public partial class SettingsWindow : Window
    {
        private readonly IniDatabaseSettingsStore _settingsStore;
        private readonly DatabaseBootstrapService _bootstrapService;
        /// <summary>
        /// A fixed set of providers, bound to the provider combo box in this order.
        /// </summary>
        private readonly List<DatabaseProvider> _providers;
        private readonly List<FingerprintScannerOption> _fingerprintScannerOptionen;
        /// <summary>
        /// True only while LoadProgramOptions fills the controls. Setting checkboxes and the combo
        /// box in code raises their change handlers, which would otherwise write the values
        /// straight back.
        /// </summary>
        private bool _isLoadingProgramOptions;

        public SettingsWindow(IniDatabaseSettingsStore settingsStore, DatabaseBootstrapService bootstrapService)
        {
            _settingsStore = settingsStore;
            _bootstrapService = bootstrapService;
            _providers = new List<DatabaseProvider>
            {
                DatabaseProvider.SqlServer,
                DatabaseProvider.MySql,
                DatabaseProvider.LocalDb,
                DatabaseProvider.SqlExpress
            };
            // A copy of the supported scanner providers, bound to the scanner combo box once the
            // window has loaded.
            _fingerprintScannerOptionen = new List<FingerprintScannerOption>(FingerprintScannerService.LadeUnterstuetzteProvider());

            InitializeComponent();

            WindowPlacementService.Attach(this);
            PreviewKeyDown += (sender, e) =>
            {
                if (e.Key == Key.F1)
                {
                    HelpService.OpenHelp(this, HelpContextIds.MitarbeiterEinstellungen);
                    e.Handled = true;
                }
            };

            // The controls are filled on Loaded rather than in the constructor, because the
            // database settings load is awaited.
            Loaded += SettingsWindow_Loaded;
        }

        /// <summary>
        /// Both ItemsSources are assigned before any selection is restored, so the restored values
        /// can match existing items. The program options load synchronously; then the database
        /// settings are awaited and bound.
        /// </summary>
        private async void SettingsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            cmbProvider.ItemsSource = _providers;
            cmbFingerprintScannerProvider.ItemsSource = _fingerprintScannerOptionen;
            txtStoragePath.Text = "Speicherort der Konfiguration: " + _settingsStore.GetStoragePath();
            LoadProgramOptions();
            Bind(await _settingsStore.LoadAsync());
        }

        private void LoadProgramOptions()
        {
            _isLoadingProgramOptions = true;
            try
            {
                ProgramOptions options = ProgramOptionsService.Load();
                chkUpdateOnStartup.IsChecked = options.BeimProgrammstartAufUpdatePruefen;
                chkStatusmeldungenAnzeigen.IsChecked = options.StatusmeldungenAnzeigen;
                chkFingerprintScannerAktiv.IsChecked = options.FingerprintScannerAktiv;
                // A blank stored provider falls back to a fixed default value. If the value
                // matches no item, SelectedItem stays null and the first available option is
                // chosen instead.
                cmbFingerprintScannerProvider.SelectedValue = string.IsNullOrWhiteSpace(options.FingerprintScannerProvider)
                    ? "SecuGenHamsterPro20"
                    : options.FingerprintScannerProvider;
                if (cmbFingerprintScannerProvider.SelectedItem == null && _fingerprintScannerOptionen.Count > 0)
                {
                    cmbFingerprintScannerProvider.SelectedIndex = 0;
                }
            }
            finally
            {
                // The flag is reset even if loading throws, so later user changes are still saved.
                _isLoadingProgramOptions = false;
            }
        }

        private void Bind(DatabaseSettings settings)
        {
            // Assigning SelectedItem raises SelectionChanged only when the selection actually
            // changes. The explicit update calls at the end keep the field visibility correct even
            // when the provider stays the same.
            cmbProvider.SelectedItem = settings.Provider;
            txtServer.Text = settings.Server;
            txtDatabase.Text = settings.DatabaseName;
            txtPath.Text = settings.DataFilePath;
            txtPort.Text = settings.Port.ToString(CultureInfo.InvariantCulture);
            chkIntegratedSecurity.IsChecked = settings.IntegratedSecurity;
            chkTrustCertificate.IsChecked = settings.TrustServerCertificate;
            txtUserName.Text = settings.UserName;
            txtPassword.Password = settings.Password;
            UpdateProviderVisibility();
            UpdateCredentialControls();
        }

        /// <summary>
        /// Unselected provider falls back to LocalDb. Text fields are trimmed, but the password is
        /// not. The port is parsed even when it is hidden: NumberStyles.Integer accepts " 3307" as
        /// 3307, while an empty or non-numeric entry such as "abc" becomes 3306.
        /// </summary>
        private DatabaseSettings Collect()
        {
            int port;

            return new DatabaseSettings
            {
                Provider = cmbProvider.SelectedItem is DatabaseProvider provider ? provider : DatabaseProvider.LocalDb,
                Server = txtServer.Text.Trim(),
                DatabaseName = txtDatabase.Text.Trim(),
                DataFilePath = txtPath.Text.Trim(),
                Port = int.TryParse(txtPort.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out port) ? port : 3306,
                IntegratedSecurity = chkIntegratedSecurity.IsChecked == true,
                TrustServerCertificate = chkTrustCertificate.IsChecked == true,
                UserName = txtUserName.Text.Trim(),
                Password = txtPassword.Password
            };
        }

        /// <summary>
        /// The settings are collected and the program options saved before the store is written.
        /// The bootstrap call takes no settings, so the settings must be written before it runs.
        /// </summary>
        private async void btnSave_Click(object sender, RoutedEventArgs e)
        {
            SetBusy(true);
            ShowStatus(null, false);

            try
            {
                DatabaseSettings settings = Collect();
                SaveProgramOptions();
                await _settingsStore.SaveAsync(settings);
                OperationResult result = await _bootstrapService.EnsureDatabaseReadyAsync();
                // On success, "Einstellungen gespeichert. " is prefixed to the bootstrap message.
                // On failure, the message is shown as an error and the window stays open.
                ShowStatus(result.Success ? "Einstellungen gespeichert. " + result.Message : result.Message, !result.Success);

                if (result.Success)
                {
                    // Only a successful bootstrap closes the dialog with a positive result.
                    DialogResult = true;
                }
            }
            catch (Exception ex)
            {
                // Any exception from saving or bootstrapping is shown in the status area rather
                // than propagated.
                ShowStatus(ex.Message, true);
            }
            finally
            {
                // Always re-enables the buttons, whether the operation succeeded, failed or threw.
                SetBusy(false);
            }
        }

        /// <summary>
        /// The test also writes the current form to the store first, because TestConnectionAsync
        /// takes no settings. The edited settings therefore stay saved even if the user closes
        /// without pressing Save.
        /// </summary>
        private async void btnTestConnection_Click(object sender, RoutedEventArgs e)
        {
            SetBusy(true);
            ShowStatus(null, false);

            try
            {
                await _settingsStore.SaveAsync(Collect());
                OperationResult result = await _bootstrapService.TestConnectionAsync();
                ShowStatus(result.Message, !result.Success);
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
        /// Closes without setting DialogResult, so ShowDialog returns false.
        /// </summary>
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void cmbProvider_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            UpdateProviderVisibility();
            UpdateCredentialControls();
        }

        private void chkIntegratedSecurity_Changed(object sender, RoutedEventArgs e)
        {
            UpdateCredentialControls();
        }

        /// <summary>
        /// Each checkbox is written individually as soon as the user toggles it, independent of the
        /// Save button.
        /// </summary>
        private void chkUpdateOnStartup_Changed(object sender, RoutedEventArgs e)
        {
            if (_isLoadingProgramOptions)
            {
                return;
            }

            ProgramOptionsService.SaveBeimProgrammstartAufUpdatePruefen(chkUpdateOnStartup.IsChecked == true);
        }

        private void chkStatusmeldungenAnzeigen_Changed(object sender, RoutedEventArgs e)
        {
            if (_isLoadingProgramOptions)
            {
                return;
            }

            ProgramOptionsService.SaveStatusmeldungenAnzeigen(chkStatusmeldungenAnzeigen.IsChecked == true);
        }

        /// <summary>
        /// Writes the scanner's active flag and its provider together, using their current values.
        /// </summary>
        private void FingerprintOption_Changed(object sender, RoutedEventArgs e)
        {
            if (_isLoadingProgramOptions)
            {
                return;
            }

            SaveProgramOptions();
        }

        /// <summary>
        /// Checks the scanner using the values currently in the controls, not the stored options.
        /// The status is styled as an error when no scanner is found.
        /// </summary>
        private void btnFingerprintScannerPruefen_Click(object sender, RoutedEventArgs e)
        {
            FingerprintScannerStatus status = FingerprintScannerService.PruefeScanner(
                cmbFingerprintScannerProvider.SelectedValue as string,
                chkFingerprintScannerAktiv.IsChecked == true);

            ShowStatus(status.Meldung, !status.ScannerGefunden);
        }

        private void SaveProgramOptions()
        {
            // The result is null when nothing is selected or the selected value is not a string.
            string provider = cmbFingerprintScannerProvider.SelectedValue as string;
            ProgramOptionsService.SaveFingerprintScanner(chkFingerprintScannerAktiv.IsChecked == true, provider);
        }

        /// <summary>
        /// No selection is treated as LocalDb. MySQL shows the port and hides integrated security
        /// and the trust-certificate option; all other providers do the opposite.
        /// </summary>
        private void UpdateProviderVisibility()
        {
            DatabaseProvider provider = cmbProvider.SelectedItem is DatabaseProvider selected ? selected : DatabaseProvider.LocalDb;
            bool isMySql = provider == DatabaseProvider.MySql;

            lblPort.Visibility = isMySql ? Visibility.Visible : Visibility.Collapsed;
            txtPort.Visibility = isMySql ? Visibility.Visible : Visibility.Collapsed;
            lblIntegratedSecurity.Visibility = isMySql ? Visibility.Collapsed : Visibility.Visible;
            chkIntegratedSecurity.Visibility = isMySql ? Visibility.Collapsed : Visibility.Visible;
            lblTrustCertificate.Visibility = isMySql ? Visibility.Collapsed : Visibility.Visible;
            chkTrustCertificate.Visibility = isMySql ? Visibility.Collapsed : Visibility.Visible;
        }

        private void UpdateCredentialControls()
        {
            DatabaseProvider provider = cmbProvider.SelectedItem is DatabaseProvider selected ? selected : DatabaseProvider.LocalDb;
            bool integratedSecurity = chkIntegratedSecurity.IsChecked == true;
            // Credentials are shown for MySQL regardless of the hidden checkbox's value. For other
            // providers they appear only when integrated security is off.
            bool showCredentials = provider == DatabaseProvider.MySql || !integratedSecurity;

            lblUserName.Visibility = showCredentials ? Visibility.Visible : Visibility.Collapsed;
            txtUserName.Visibility = showCredentials ? Visibility.Visible : Visibility.Collapsed;
            lblPassword.Visibility = showCredentials ? Visibility.Visible : Visibility.Collapsed;
            txtPassword.Visibility = showCredentials ? Visibility.Visible : Visibility.Collapsed;
        }

        private void SetBusy(bool isBusy)
        {
            btnSave.IsEnabled = !isBusy;
            btnTestConnection.IsEnabled = !isBusy;
            btnClose.IsEnabled = !isBusy;
            // A null cursor lets the window fall back to its default cursor.
            Cursor = isBusy ? Cursors.Wait : null;
        }

        private void ShowStatus(string message, bool isError)
        {
            // A null or whitespace message hides the status area. The action handlers use this to
            // clear old messages before starting.
            if (string.IsNullOrWhiteSpace(message))
            {
                StatusBorder.Visibility = Visibility.Collapsed;
                txtStatus.Text = string.Empty;
                return;
            }

            StatusBorder.Visibility = Visibility.Visible;
            txtStatus.Text = message;
            // The brushes are resolved from resources by key, so error and success styling both
            // depend on these four keys existing.
            StatusBorder.Background = (System.Windows.Media.Brush)FindResource(isError ? "StatusErrorBgBrush" : "StatusSuccessBgBrush");
            txtStatus.Foreground = (System.Windows.Media.Brush)FindResource(isError ? "StatusErrorTextBrush" : "StatusSuccessTextBrush");
        }
        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            // CheckFileExists is off, so the user can pick a path for a .mdf file that does not
            // exist yet. The dialog opens at the current path.
            OpenFileDialog dialog = new OpenFileDialog
            {
                Filter = "SQL Server Datenbank (*.mdf)|*.mdf|Alle Dateien (*.*)|*.*",
                CheckFileExists = false,
                FileName = txtPath.Text
            };

            if (dialog.ShowDialog(this) == true)
            {
                txtPath.Text = dialog.FileName;
            }
        }
    }
}

/*
 * Starts the WPF application by creating the shared settings, connection, bootstrap, time entry
 * and credential services, then runs a login dialog. Only after a successful login does it start
 * the program session check for the user and open the main window, optionally followed by an
 * update check. Startup failures show a message and end the application, and the session service
 * is disposed on exit.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Arbeitszeiterfassung.Sitzungspruefung;
using ArbeitszeiterfassungMA.Models;
using ArbeitszeiterfassungMA.Services;
using ArbeitszeiterfassungMA.Windows;

namespace ArbeitszeiterfassungMA
{
    /// <summary>
    /// Interaktionslogik für "App.xaml"
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Created once during startup and handed to the login and main windows, so every window
        /// works with the same instances.
        /// </summary>
        private IniDatabaseSettingsStore _settingsStore;
        private DatabaseConnectionFactory _connectionFactory;
        private DatabaseBootstrapService _bootstrapService;
        private TimeEntryService _timeEntryService;
        private WindowsCredentialStore _credentialStore;
        /// <summary>
        /// Stays null until a user has logged in; it is also null when session initialisation
        /// failed.
        /// </summary>
        private ProgrammSitzungsService _programmSitzungsService;

        private async void Application_Startup(object sender, StartupEventArgs e)
        {
            try
            {
                // Prevents the application from ending when the modal login dialog closes, because
                // no other window exists at that point.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;

                _settingsStore = new IniDatabaseSettingsStore();
                _connectionFactory = new DatabaseConnectionFactory();
                _bootstrapService = new DatabaseBootstrapService(
                    _settingsStore,
                    _connectionFactory);

                _timeEntryService = new TimeEntryService(
                    _settingsStore,
                    _connectionFactory,
                    _bootstrapService);

                _credentialStore = new WindowsCredentialStore("ArbeitszeiterfassungMA");

                await ShowLoginFlowAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    ex.Message,
                    "Startfehler",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                Shutdown();
            }
        }

        private async Task ShowLoginFlowAsync()
        {
            var loginWindow = new LoginWindow(
                _timeEntryService,
                _bootstrapService,
                _settingsStore,
                _credentialStore);

            // Blocks until the dialog closes; cancelling or closing without an authenticated user
            // ends the application.
            bool? result = loginWindow.ShowDialog();

            if (result != true || loginWindow.AuthenticatedUser == null)
            {
                Shutdown();
                return;
            }

            await InitialisiereProgrammSitzungspruefungAsync(loginWindow.AuthenticatedUser);

            var mainWindow = new MainWindow(
                _timeEntryService,
                _bootstrapService,
                _settingsStore,
                _credentialStore,
                loginWindow.AuthenticatedUser,
                loginWindow.SessionLease);

            MainWindow = mainWindow;
            // Switched only now that a main window exists, so closing it ends the application.
            ShutdownMode = ShutdownMode.OnMainWindowClose;

            mainWindow.Show();

            // Runs after Show so the update check can use the visible main window as its owner.
            if (ProgramOptionsService.LoadBeimProgrammstartAufUpdatePruefen())
            {
                await ProgrammUpdateService.PruefeBeimProgrammstartAsync(
                    mainWindow,
                    _programmSitzungsService);
            }
        }

        private async Task InitialisiereProgrammSitzungspruefungAsync(MitarbeiterOption angemeldeterMitarbeiter)
        {
            try
            {
                // Resumes on the UI thread, because the window code that follows must run there.
                DatabaseSettings settings = await _settingsStore.LoadAsync().ConfigureAwait(true);

                _programmSitzungsService = ProgrammSitzungsFactory.Erstellen(
                    settings,
                    _connectionFactory);

                _programmSitzungsService.Start(
                    angemeldeterMitarbeiter?.Id,
                    angemeldeterMitarbeiter == null ? string.Empty : angemeldeterMitarbeiter.Name);
            }
            catch
            {
                // A failed session check does not stop the login; the partly created service is
                // disposed and the field reset to null.
                if (_programmSitzungsService != null)
                {
                    _programmSitzungsService.Dispose();
                    _programmSitzungsService = null;
                }
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Releases the session service exactly once, since the field is cleared afterwards.
            if (_programmSitzungsService != null)
            {
                _programmSitzungsService.Dispose();
                _programmSitzungsService = null;
            }

            base.OnExit(e);
        }

        private void Application_DispatcherUnhandledException(
            object sender,
            DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show(
                e.Exception.Message,
                "Unerwarteter Fehler",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            // Marks the exception as handled so the application keeps running after the message.
            e.Handled = true;
        }
    }
}

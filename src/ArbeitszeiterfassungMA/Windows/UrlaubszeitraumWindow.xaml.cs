/*
 * Modal dialog for choosing a vacation date range for one employee. Both pickers start on the
 * suggested date, or on today if none is given. Moving Von past Bis drags Bis along. Speichern
 * checks that both dates are set and that Bis is not earlier than Von before closing with true;
 * the caller then reads Von and Bis.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ArbeitszeiterfassungMA.Services;

namespace ArbeitszeiterfassungMA.Windows
{
    public partial class UrlaubszeitraumWindow : Window
    {
        public UrlaubszeitraumWindow(DateTime vorgeschlagenesDatum, string mitarbeiterName)
        {
            InitializeComponent();

            // default(DateTime) means no suggestion was given. Otherwise only the date part is
            // kept, so a suggestion at 14:30 starts both pickers at midnight of that day.
            DateTime datum = vorgeschlagenesDatum == default(DateTime) ? DateTime.Today : vorgeschlagenesDatum.Date;
            VonDatePicker.SelectedDate = datum;
            BisDatePicker.SelectedDate = datum;
            // A blank name shows a generic label instead; otherwise the name is trimmed.
            MitarbeiterTextBlock.Text = string.IsNullOrWhiteSpace(mitarbeiterName) ? "Angemeldeter Mitarbeiter" : mitarbeiterName.Trim();
            PreviewKeyDown += UrlaubszeitraumWindow_PreviewKeyDown;
			// Focus is requested once the window has loaded, so the Von picker starts with
			// keyboard focus.
			Loaded += (sender, e) => VonDatePicker.Focus();
        }

        /// <summary>
        /// Falls back to today when no Von date is picked. Bis falls back to Von, so an empty Bis
        /// yields a one-day range, but Speichern rejects either empty picker before closing.
        /// </summary>
        public DateTime Von
        {
            get { return VonDatePicker.SelectedDate.HasValue ? VonDatePicker.SelectedDate.Value.Date : DateTime.Today; }
        }

        public DateTime Bis
        {
            get { return BisDatePicker.SelectedDate.HasValue ? BisDatePicker.SelectedDate.Value.Date : Von; }
        }

        private void UrlaubszeitraumWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.F1)
            {
                return;
            }

            HelpService.OpenHelp(this, HelpContextIds.MitarbeiterUrlaubszeitraum);
            e.Handled = true;
        }

        /// <summary>
        /// Only pushes Bis forward. For example, if Bis is 10.05 and Von changes to 12.05, Bis
        /// becomes 12.05; moving Von earlier leaves Bis unchanged.
        /// </summary>
        private void VonDatePicker_OnSelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (VonDatePicker.SelectedDate.HasValue && BisDatePicker.SelectedDate.HasValue
                && BisDatePicker.SelectedDate.Value.Date < VonDatePicker.SelectedDate.Value.Date)
            {
                BisDatePicker.SelectedDate = VonDatePicker.SelectedDate.Value.Date;
            }
        }

        private void SpeichernButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!VonDatePicker.SelectedDate.HasValue)
            {
                MessageBox.Show(this, "Bitte das Von-Datum auswählen.", "Urlaubszeitraum", MessageBoxButton.OK, MessageBoxImage.Warning);
                VonDatePicker.Focus();
                return;
            }

            if (!BisDatePicker.SelectedDate.HasValue)
            {
                MessageBox.Show(this, "Bitte das Bis-Datum auswählen.", "Urlaubszeitraum", MessageBoxButton.OK, MessageBoxImage.Warning);
                BisDatePicker.Focus();
                return;
            }

            // Changing Bis does not adjust Von, so a range entered backwards through the Bis
            // picker is caught here.
            if (Bis < Von)
            {
                MessageBox.Show(this, "Das Bis-Datum darf nicht vor dem Von-Datum liegen.", "Urlaubszeitraum", MessageBoxButton.OK, MessageBoxImage.Warning);
                BisDatePicker.Focus();
                return;
            }

            // Reached only with both dates set and Bis on or after Von.
            DialogResult = true;
        }
    }
}

/*
 * Shows the signed-in user's time entries in a grid, filters them by month and year, and exports
 * or prints the filtered view. On load, all entries are fetched once into _allEntries. The month
 * and year combo boxes are then filled, and ApplyFilters derives the sorted list that becomes the
 * grid's ItemsSource. Export and print read that list back from the grid, so they always use the
 * current filter and sort. Both then run the shared summary calculation and lay out the rows
 * either as an Excel 2003 XML spreadsheet or as a FlowDocument sized to portrait A4. A shared
 * status banner reports success or failure, and SetBusy locks the controls while entries load.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Documents;
using System.Windows.Media;
using System.Printing;
using System.IO;
using System.Xml;
using Microsoft.Win32;
using ArbeitszeiterfassungMA.Models;
using ArbeitszeiterfassungMA.Services;

namespace ArbeitszeiterfassungMA.Windows
{
    public partial class HistoryWindow : Window
    {
        private readonly TimeEntryService _timeEntryService;
        private readonly MitarbeiterOption _loggedInUser;
        private readonly bool _projektarbeitModulFreigeschaltet;
        private static readonly CultureInfo GermanCulture = CultureInfo.GetCultureInfo("de-DE");
        /// <summary>
        /// Full, unfiltered result of the last load; the filters and year list are derived from it,
        /// and it starts as an empty list so nothing reads null before loading finishes.
        /// </summary>
        private IReadOnlyList<ZeiteintragRecord> _allEntries;
        /// <summary>
        /// Set while the combo boxes are being refilled so the SelectionChanged events raised by
        /// Clear and SelectedIndex do not trigger filtering on half-built lists.
        /// </summary>
        private bool _isLoading;

        /// <summary>
        /// The dependencies are stored before InitializeComponent. The Projekt column and the extra
        /// export column are shown only when projektarbeitModulFreigeschaltet is true.
        /// </summary>
        public HistoryWindow(
            TimeEntryService timeEntryService,
            MitarbeiterOption loggedInUser,
            bool projektarbeitModulFreigeschaltet)
        {
            _timeEntryService = timeEntryService;
            _loggedInUser = loggedInUser;
            _projektarbeitModulFreigeschaltet = projektarbeitModulFreigeschaltet;
            _allEntries = new List<ZeiteintragRecord>();

            InitializeComponent();
            WindowPlacementService.Attach(this);
            // PreviewKeyDown tunnels from the window down to the focused control, so F1 is caught
            // here before a child control can consume it; setting Handled stops further processing
            // of the key.
            PreviewKeyDown += (sender, e) =>
            {
                if (e.Key == Key.F1)
                {
                    HelpService.OpenHelp(this, HelpContextIds.MitarbeiterHistorie);
                    e.Handled = true;
                }
            };
            // Data loading waits for Loaded so the named controls from the XAML are fully
            // available.
            Loaded += HistoryWindow_Loaded;
        }

        /// <summary>
        /// Async void is needed for the event handler signature; LoadEntriesAsync catches its own
        /// exceptions, so nothing escapes from here.
        /// </summary>
        private async void HistoryWindow_Loaded(object sender, RoutedEventArgs e)
        {
            txtUserName.Text = _loggedInUser?.Name ?? string.Empty;

            // colProjekt is null-checked before its visibility is toggled to match the module
            // flag.
            if (colProjekt != null)
            {
                colProjekt.Visibility = _projektarbeitModulFreigeschaltet
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            await LoadEntriesAsync();
        }

        private async Task LoadEntriesAsync()
        {
            // An Id of zero or less is treated like a missing user: the grid is emptied, every
            // summary value shows "0 Min.", and the service is never called.
            if (_loggedInUser == null || _loggedInUser.Id <= 0)
            {
                ShowStatus("Der angemeldete Benutzer konnte nicht ermittelt werden.", true);
                dgHistory.ItemsSource = null;
                UpdateSummary(new List<ZeiteintragRecord>());
                return;
            }

            // Controls stay disabled until the finally block, so the filters and buttons cannot
            // act on a list that is still loading.
            SetBusy(true);

            try
            {
                _allEntries = await _timeEntryService.GetAllDisplayEntriesAsync(_loggedInUser.Id);
                // Both filters are rebuilt before ApplyFilters runs once explicitly; the
                // SelectionChanged events raised during the refill are suppressed by _isLoading.
                FillMonthFilter();
                FillYearFilter();
                ApplyFilters();
                ShowStatus(null, false);
            }
            catch (Exception ex)
            {
                // On failure the exception message goes to the status banner, and the grid and
                // totals are cleared rather than left showing stale data.
                ShowStatus(ex.Message, true);
                dgHistory.ItemsSource = null;
                UpdateSummary(new List<ZeiteintragRecord>());
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Builds a fixed list: "Alle", whose Tag is null so it means no month filter, then 1 to
        /// 12, each with its number as an int Tag that GetSelectedInt reads back.
        /// </summary>
        private void FillMonthFilter()
        {
            _isLoading = true;

            try
            {
                cmbMonth.Items.Clear();
                cmbMonth.Items.Add(new ComboBoxItem { Content = "Alle", Tag = null });

                for (int month = 1; month <= 12; month++)
                {
                    cmbMonth.Items.Add(new ComboBoxItem
                    {
                        Content = month.ToString(CultureInfo.InvariantCulture),
                        Tag = month
                    });
                }

                cmbMonth.SelectedIndex = 0;
            }
            finally
            {
                // Reset in finally so an exception during filling cannot leave filtering switched
                // off for good.
                _isLoading = false;
            }
        }

        /// <summary>
        /// Lists only years that occur in the loaded entries, newest first, after "Alle". For
        /// entries from 2023 and 2024 the items are Alle, 2024, 2023, and it resets to "Alle" on
        /// every reload.
        /// </summary>
        private void FillYearFilter()
        {
            _isLoading = true;

            try
            {
                cmbYear.Items.Clear();
                cmbYear.Items.Add(new ComboBoxItem { Content = "Alle", Tag = null });

                foreach (int year in _allEntries.Select(x => x.Datum.Year).Distinct().OrderByDescending(x => x))
                {
                    cmbYear.Items.Add(new ComboBoxItem
                    {
                        Content = year.ToString(CultureInfo.InvariantCulture),
                        Tag = year
                    });
                }

                cmbYear.SelectedIndex = 0;
            }
            finally
            {
                _isLoading = false;
            }
        }

        /// <summary>
        /// Filtering is skipped while _isLoading is set; otherwise any change in either filter
        /// recomputes the view.
        /// </summary>
        private void Filter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isLoading)
            {
                return;
            }

            ApplyFilters();
        }

        /// <summary>
        /// The month and year filters are independent: month 3 with year "Alle" keeps March entries
        /// from every year. A null value from GetSelectedInt means that filter is not applied.
        /// </summary>
        private void ApplyFilters()
        {
            IEnumerable<ZeiteintragRecord> filtered = _allEntries;

            int? selectedMonth = GetSelectedInt(cmbMonth);
            int? selectedYear = GetSelectedInt(cmbYear);

            if (selectedMonth.HasValue)
            {
                filtered = filtered.Where(x => x.Datum.Month == selectedMonth.Value);
            }

            if (selectedYear.HasValue)
            {
                filtered = filtered.Where(x => x.Datum.Year == selectedYear.Value);
            }

            // Sorted newest day first. Within a day, entries are ordered by start time falling
            // back to end time and then zero, and Id breaks remaining ties, so the order is stable
            // across reloads.
            List<ZeiteintragRecord> view = filtered
                .OrderByDescending(x => x.Datum)
                .ThenByDescending(x => x.Beginn ?? x.Ende ?? TimeSpan.Zero)
                .ThenByDescending(x => x.Id)
                .ToList();

            // The materialized List is assigned as ItemsSource; GetFilteredEntries relies on
            // casting it back to reuse the same filtered, sorted rows for export and print.
            dgHistory.ItemsSource = view;
            UpdateSummary(view);
        }

        /// <summary>
        /// Writes the five totals into the summary text blocks; an empty list gives "0 Min." in
        /// each.
        /// </summary>
        private void UpdateSummary(IEnumerable<ZeiteintragRecord> entries)
        {
            HoursSummary summary = CalculateSummary(entries);

            txtSummaryWork.Text = "Arbeitsstunden: " + FormatHours(summary.WorkHours);
            txtSummaryHoliday.Text = "Feiertage: " + FormatHours(summary.HolidayHours);
            txtSummaryVacation.Text = "Urlaub: " + FormatHours(summary.VacationHours);
            txtSummarySick.Text = "Krank: " + FormatHours(summary.SickHours);
            txtSummaryTotal.Text = "Gesamtstunden: " + FormatHours(summary.TotalHours);
        }

        /// <summary>
        /// Totals are built per calendar day. Null entries are skipped, and entries are grouped by
        /// Datum.Date so the time component of Datum cannot split a day into two groups.
        /// </summary>
        private HoursSummary CalculateSummary(IEnumerable<ZeiteintragRecord> entries)
        {
            HoursSummary summary = new HoursSummary();

            foreach (IGrouping<DateTime, ZeiteintragRecord> group in (entries ?? Enumerable.Empty<ZeiteintragRecord>())
                .Where(x => x != null)
                .GroupBy(x => x.Datum.Date)
                .OrderBy(x => x.Key))
            {
                List<ZeiteintragRecord> groupEntries = group.ToList();

                // Work entries are those flagged as none of holiday, vacation or sick.
                List<ZeiteintragRecord> workEntries = groupEntries
                    .Where(x => !x.IsFeiertag && !x.IsUrlaub && !x.IsKrank)
                    .ToList();

                // On a day with any work entry, only the worked time counts and any holiday, sick
                // or vacation entry on that day adds nothing.
                bool hasWorkEntries = workEntries.Count > 0;

                foreach (ZeiteintragRecord workEntry in workEntries)
                {
                    summary.WorkHours += CalculateWorkHours(workEntry);
                }

                // On a day with only special entries, just one is counted, chosen in the order
                // Feiertag, then Krank, then Urlaub. A day with a 3h holiday and an 8h vacation
                // entry adds 3h to HolidayHours and nothing to VacationHours.
                ZeiteintragRecord specialEntry = groupEntries.FirstOrDefault(x => x.IsFeiertag)
                                                 ?? groupEntries.FirstOrDefault(x => x.IsKrank)
                                                 ?? groupEntries.FirstOrDefault(x => x.IsUrlaub);

                if (specialEntry == null || hasWorkEntries)
                {
                    continue;
                }

                // The entry's rated target hours are used, with zero or negative values counted as
                // 0.
                decimal hours = specialEntry.BewerteteSollStunden > 0 ? specialEntry.BewerteteSollStunden : 0M;

                if (specialEntry.IsFeiertag)
                {
                    summary.HolidayHours += hours;
                }
                else if (specialEntry.IsKrank)
                {
                    summary.SickHours += hours;
                }
                else if (specialEntry.IsUrlaub)
                {
                    summary.VacationHours += hours;
                }
            }

            // Each category is rounded to whole minutes. The total is the sum of the rounded
            // parts, rounded again so that decimal division remainders from dividing by 60 do not
            // leave a fraction of a minute.
            summary.WorkHours = RoundToMinutes(summary.WorkHours);
            summary.HolidayHours = RoundToMinutes(summary.HolidayHours);
            summary.VacationHours = RoundToMinutes(summary.VacationHours);
            summary.SickHours = RoundToMinutes(summary.SickHours);
            summary.TotalHours = RoundToMinutes(
                summary.WorkHours + summary.HolidayHours + summary.VacationHours + summary.SickHours);

            return summary;
        }

        /// <summary>
        /// Returns 0 when the entry is null or either time is missing.
        /// </summary>
        private static decimal CalculateWorkHours(ZeiteintragRecord entry)
        {
            if (entry == null || !entry.Beginn.HasValue || !entry.Ende.HasValue)
            {
                return 0M;
            }

            TimeSpan end = entry.Ende.Value;
            // An end before the start is read as a shift past midnight. For 22:00 to 06:00 with 30
            // minutes of pause, end becomes 30:00, giving 480 − 30 = 450 minutes, or 7.5 hours.
            if (end < entry.Beginn.Value)
            {
                end = end.Add(TimeSpan.FromDays(1));
            }

            decimal totalMinutes = (decimal)(end - entry.Beginn.Value).TotalMinutes - entry.PauseMinuten;
            // A pause equal to or longer than the span yields 0 instead of negative hours.
            if (totalMinutes <= 0)
            {
                return 0M;
            }

            return totalMinutes / 60M;
        }

        /// <summary>
        /// Converts to minutes, rounds half away from zero and converts back. For example, 7.5083h
        /// becomes 450.5 minutes, then 451 minutes, then 7.5167h.
        /// </summary>
        private static decimal RoundToMinutes(decimal value)
        {
            return Math.Round(value * 60M, 0, MidpointRounding.AwayFromZero) / 60M;
        }

        /// <summary>
        /// Negative values are clamped to 0 before being rounded to whole minutes. Examples: 7.5 →
        /// 450 → "7 Std. 30 Min."; 2.0 → "2 Std."; 0.25 → "15 Min."; 0 → "0 Min.".
        /// </summary>
        private static string FormatHours(decimal value)
        {
            int totalMinutes = (int)Math.Round(Math.Max(0M, value) * 60M, 0, MidpointRounding.AwayFromZero);
            int hours = totalMinutes / 60;
            int minutes = totalMinutes % 60;

            if (hours > 0 && minutes > 0)
            {
                return hours.ToString(CultureInfo.InvariantCulture) + " Std. " + minutes.ToString(CultureInfo.InvariantCulture) + " Min.";
            }

            if (hours > 0)
            {
                return hours.ToString(CultureInfo.InvariantCulture) + " Std.";
            }

            return minutes.ToString(CultureInfo.InvariantCulture) + " Min.";
        }

        /// <summary>
        /// Returns null when nothing is selected or when "Alle" (Tag null) is selected. Otherwise
        /// it unboxes the int Tag set by the Fill*Filter methods.
        /// </summary>
        private static int? GetSelectedInt(ComboBox comboBox)
        {
            ComboBoxItem item = comboBox.SelectedItem as ComboBoxItem;
            if (item == null || item.Tag == null)
            {
                return null;
            }

            return (int)item.Tag;
        }

        /// <summary>
        /// Exports exactly the rows currently shown in the grid; with none, it reports an error and
        /// opens no dialog.
        /// </summary>
        private void btnExportExcel_Click(object sender, RoutedEventArgs e)
        {
            List<ZeiteintragRecord> entries = GetFilteredEntries();
            if (entries.Count == 0)
            {
                ShowStatus("Es sind keine Einträge für den Export vorhanden.", true);
                return;
            }

            // The content is always Excel 2003 XML, so choosing .xls or .xml only changes the
            // extension and which program opens the file.
            SaveFileDialog dialog = new SaveFileDialog
            {
                Title = "Historie nach Excel exportieren",
                Filter = "Excel-Datei (*.xls)|*.xls|Excel XML (*.xml)|*.xml",
                DefaultExt = ".xls",
                AddExtension = true,
                FileName = BuildExportFileName("Historie", entries)
            };

            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            try
            {
                string xml = BuildSpreadsheetXml(entries);
                // Written with a byte order mark, which matches the utf-8 encoding declared in the
                // XML header produced by BuildSpreadsheetXml.
                File.WriteAllText(dialog.FileName, xml, new UTF8Encoding(true));
                ShowStatus("Excel-Export erfolgreich gespeichert: " + dialog.FileName, false);
            }
            catch (Exception ex)
            {
                ShowStatus("Excel-Export fehlgeschlagen: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Printing uses the same filtered rows as the grid. Errors from the dialog, the layout or
        /// the printer end up in the status banner instead of propagating.
        /// </summary>
        private void btnPrint_Click(object sender, RoutedEventArgs e)
        {
            List<ZeiteintragRecord> entries = GetFilteredEntries();
            if (entries.Count == 0)
            {
                ShowStatus("Es sind keine Einträge zum Drucken vorhanden.", true);
                return;
            }

            try
            {
                PrintDialog printDialog = new PrintDialog();
                // Setting A4 portrait before showing the dialog makes it the preset selection.
                EnsureA4Portrait(printDialog);

                if (printDialog.ShowDialog() != true)
                {
                    return;
                }

                // A4 portrait is reapplied after the dialog, so layout and printing use portrait
                // A4 whatever was selected in the dialog.
                EnsureA4Portrait(printDialog);

                FlowDocument document = BuildPrintDocument(entries);
                // ColumnWidth is set to the page width so the FlowDocument lays out one full-width
                // column instead of splitting text into several columns per page.
                document.ColumnWidth = printDialog.PrintableAreaWidth;
                document.PageWidth = printDialog.PrintableAreaWidth;
                document.PageHeight = printDialog.PrintableAreaHeight;
                document.PagePadding = new Thickness(32);
                document.Name = "Historie";

                DocumentPaginator paginator = ((IDocumentPaginatorSource)document).DocumentPaginator;
                // The job name includes the user's name when there is one.
                printDialog.PrintDocument(paginator, "Historie - " + (_loggedInUser != null ? _loggedInUser.Name : string.Empty));
                ShowStatus("Historie wurde an den Drucker übergeben.", false);
            }
            catch (Exception ex)
            {
                ShowStatus("Drucken fehlgeschlagen: " + ex.Message, true);
            }
        }

        /// <summary>
        /// A missing print ticket is created first so the orientation and media size assignments
        /// have an object to set.
        /// </summary>
        private static void EnsureA4Portrait(PrintDialog printDialog)
        {
            if (printDialog == null)
            {
                return;
            }

            if (printDialog.PrintTicket == null)
            {
                printDialog.PrintTicket = new PrintTicket();
            }

            printDialog.PrintTicket.PageOrientation = PageOrientation.Portrait;
            printDialog.PrintTicket.PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA4);
        }

        /// <summary>
        /// Returns a copy of the grid's current rows, or an empty list when ItemsSource is null
        /// (for example after a load error), so callers can check Count safely.
        /// </summary>
        private List<ZeiteintragRecord> GetFilteredEntries()
        {
            IEnumerable<ZeiteintragRecord> entries = dgHistory.ItemsSource as IEnumerable<ZeiteintragRecord>;
            if (entries == null)
            {
                return new List<ZeiteintragRecord>();
            }

            return entries.ToList();
        }

        /// <summary>
        /// The name is built from the visible filter texts plus a local timestamp. With month 3 and
        /// year "Alle" it gives "Historie_3_Alle_20240131_101500.xls"; only when both are "Alle"
        /// are they left out.
        /// </summary>
        private string BuildExportFileName(string prefix, IList<ZeiteintragRecord> entries)
        {
            string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            string monthText = GetSelectedFilterText(cmbMonth, "Alle");
            string yearText = GetSelectedFilterText(cmbYear, "Alle");

            if (monthText == "Alle" && yearText == "Alle")
            {
                return prefix + "_" + timestamp + ".xls";
            }

            return string.Format(CultureInfo.InvariantCulture, "{0}_{1}_{2}_{3}.xls", prefix, monthText, yearText, timestamp);
        }

        /// <summary>
        /// Builds the whole workbook in memory as Excel 2003 XML Spreadsheet markup. The document
        /// is assembled in this order: styles, one worksheet, column widths, header block, data
        /// rows, then summary rows.
        /// </summary>
        private string BuildSpreadsheetXml(IList<ZeiteintragRecord> entries)
        {
            HoursSummary summary = CalculateSummary(entries);

            XmlWriterSettings settings = new XmlWriterSettings
            {
                Encoding = new UTF8Encoding(true),
                Indent = true,
                NewLineChars = Environment.NewLine,
                OmitXmlDeclaration = false
            };

            // Utf8StringWriter reports UTF-8, so the XML declaration says utf-8 instead of the
            // utf-16 a plain StringWriter would produce.
            using (Utf8StringWriter stringWriter = new Utf8StringWriter())
            using (XmlWriter writer = XmlWriter.Create(stringWriter, settings))
            {
                writer.WriteStartDocument();
                // This processing instruction is the well-known marker that makes Windows open the
                // XML file with Excel.
                writer.WriteProcessingInstruction("mso-application", "progid=\"Excel.Sheet\"");

                writer.WriteStartElement("Workbook", "urn:schemas-microsoft-com:office:spreadsheet");
                writer.WriteAttributeString("xmlns", "o", null, "urn:schemas-microsoft-com:office:office");
                writer.WriteAttributeString("xmlns", "x", null, "urn:schemas-microsoft-com:office:excel");
                writer.WriteAttributeString("xmlns", "ss", null, "urn:schemas-microsoft-com:office:spreadsheet");
                writer.WriteAttributeString("xmlns", "html", null, "http://www.w3.org/TR/REC-html40");

                WriteExcelStyles(writer);

                writer.WriteStartElement("Worksheet", "urn:schemas-microsoft-com:office:spreadsheet");
                writer.WriteAttributeString("ss", "Name", "urn:schemas-microsoft-com:office:spreadsheet", "Historie");

                writer.WriteStartElement("Table", "urn:schemas-microsoft-com:office:spreadsheet");
                // Number of table columns, used to pad the empty spacer rows to full width.
                int columnSpan = _projektarbeitModulFreigeschaltet ? 4 : 3;

                // Column widths are listed in the same order as the header cells: Tag, Zeit,
                // optional Projekt, Pause.
                WriteExcelColumn(writer, 180);
                WriteExcelColumn(writer, 120);
                if (_projektarbeitModulFreigeschaltet)
                {
                    WriteExcelColumn(writer, 180);
                }
                WriteExcelColumn(writer, 80);

                // The title row writes the text plus three empty cells, all with the Title style,
                // so the styling spans four columns.
                WriteExcelRow(writer, "Title", "Historie", null, null, null);
                WriteExcelRow(writer, null, "Benutzer", _loggedInUser != null ? _loggedInUser.Name : string.Empty, null, null);
                WriteExcelRow(writer, null, "Monat", GetSelectedFilterText(cmbMonth, "Alle"), null, null);
                WriteExcelRow(writer, null, "Jahr", GetSelectedFilterText(cmbYear, "Alle"), null, null);
                WriteEmptyExcelRow(writer, columnSpan);

                if (_projektarbeitModulFreigeschaltet)
                {
                    WriteExcelRow(writer, "Header", "Tag", "Zeit", "Projekt", "Pause");
                }
                else
                {
                    WriteExcelRow(writer, "Header", "Tag", "Zeit", "Pause");
                }

                foreach (ZeiteintragRecord entry in entries)
                {
                    // Rows are shaded by the first flag found in the order Feiertag, Urlaub,
                    // Krank; work rows get no style attribute and so use Default.
                    string styleId = entry.IsFeiertag
                        ? "Holiday"
                        : (entry.IsUrlaub ? "Vacation" : (entry.IsKrank ? "Sick" : null));

                    if (_projektarbeitModulFreigeschaltet)
                    {
                        WriteExcelRow(writer,
                            styleId,
                            entry.DatumText,
                            entry.ZeitspanneText,
                            entry.ProjektText,
                            entry.PauseText);
                    }
                    else
                    {
                        WriteExcelRow(writer,
                            styleId,
                            entry.DatumText,
                            entry.ZeitspanneText,
                            entry.PauseText);
                    }
                }

                WriteEmptyExcelRow(writer, columnSpan);
                // Each summary row writes a bold label, the formatted value and one empty styled
                // cell.
                WriteExcelRow(writer, "SummaryLabel", "Arbeitsstunden", FormatHours(summary.WorkHours), null);
                WriteExcelRow(writer, "SummaryLabel", "Feiertage", FormatHours(summary.HolidayHours), null);
                WriteExcelRow(writer, "SummaryLabel", "Urlaub", FormatHours(summary.VacationHours), null);
                WriteExcelRow(writer, "SummaryLabel", "Krank", FormatHours(summary.SickHours), null);
                WriteExcelRow(writer, "SummaryLabel", "Gesamtstunden", FormatHours(summary.TotalHours), null);

                // These close Table, Worksheet and Workbook, innermost first, matching the three
                // open elements.
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();

                // The writer is flushed just before this, so the returned string holds the
                // complete document.
                return stringWriter.ToString();
            }
        }

        /// <summary>
        /// Builds the printable version from the same rows and summary as the export. Page size,
        /// padding and column width are overwritten by the caller from the print dialog.
        /// </summary>
        private FlowDocument BuildPrintDocument(IList<ZeiteintragRecord> entries)
        {
            HoursSummary summary = CalculateSummary(entries);

            FlowDocument document = new FlowDocument
            {
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 12,
                ColumnWidth = double.PositiveInfinity,
                Background = Brushes.White
            };

            document.Blocks.Add(new Paragraph(new Run("Historie"))
            {
                FontSize = 22,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1F4E79")),
                Margin = new Thickness(0, 0, 0, 8)
            });

            document.Blocks.Add(new Paragraph(new Run("Benutzer: " + (_loggedInUser != null ? _loggedInUser.Name : string.Empty)))
            {
                Margin = new Thickness(0, 0, 0, 2)
            });

            document.Blocks.Add(new Paragraph(new Run("Monat: " + GetSelectedFilterText(cmbMonth, "Alle") + "    Jahr: " + GetSelectedFilterText(cmbYear, "Alle")))
            {
                Margin = new Thickness(0, 0, 0, 14)
            });

            Table table = new Table { CellSpacing = 0 };
            // The Tag column is wider when there is no Projekt column: 290 + 150 + 90 = 530 units
            // versus 210 + 150 + 180 + 90 = 630.
            table.Columns.Add(new TableColumn { Width = new GridLength(_projektarbeitModulFreigeschaltet ? 210 : 290) });
            table.Columns.Add(new TableColumn { Width = new GridLength(150) });
            if (_projektarbeitModulFreigeschaltet)
            {
                table.Columns.Add(new TableColumn { Width = new GridLength(180) });
            }
            table.Columns.Add(new TableColumn { Width = new GridLength(90) });

            TableRowGroup headerGroup = new TableRowGroup();
            table.RowGroups.Add(headerGroup);

            TableRow headerRow = new TableRow { Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DCE7F2")) };
            headerRow.Cells.Add(CreatePrintCell("Tag", true));
            headerRow.Cells.Add(CreatePrintCell("Zeit", true));
            if (_projektarbeitModulFreigeschaltet)
            {
                headerRow.Cells.Add(CreatePrintCell("Projekt", true));
            }
            headerRow.Cells.Add(CreatePrintCell("Pause", true));
            headerGroup.Rows.Add(headerRow);

            // Data rows go into the same row group as the header, directly after it.
            foreach (ZeiteintragRecord entry in entries)
            {
                TableRow row = new TableRow();

                // Row shading comes from the window's resources, in the order Feiertag, Urlaub,
                // Krank; FindResource throws if a key cannot be found, and the caller's catch
                // turns that into a status message.
                if (entry.IsFeiertag)
                {
                    row.Background = (Brush)FindResource("FeiertagBgBrush");
                }
                else if (entry.IsUrlaub)
                {
                    row.Background = (Brush)FindResource("UrlaubBgBrush");
                }
                else if (entry.IsKrank)
                {
                    row.Background = (Brush)FindResource("KrankBgBrush");
                }

                row.Cells.Add(CreatePrintCell(entry.DatumText, false));
                row.Cells.Add(CreatePrintCell(entry.ZeitspanneText, false));
                if (_projektarbeitModulFreigeschaltet)
                {
                    row.Cells.Add(CreatePrintCell(entry.ProjektText, false));
                }
                row.Cells.Add(CreatePrintCell(entry.PauseText, false));
                headerGroup.Rows.Add(row);
            }

            document.Blocks.Add(table);
            // An empty paragraph with a top margin separates the table from the totals.
            document.Blocks.Add(new Paragraph(new Run(string.Empty)) { Margin = new Thickness(0, 10, 0, 0) });
            document.Blocks.Add(new Paragraph(new Run("Arbeitsstunden: " + FormatHours(summary.WorkHours))) { Margin = new Thickness(0, 0, 0, 2) });
            document.Blocks.Add(new Paragraph(new Run("Feiertage: " + FormatHours(summary.HolidayHours))) { Margin = new Thickness(0, 0, 0, 2) });
            document.Blocks.Add(new Paragraph(new Run("Urlaub: " + FormatHours(summary.VacationHours))) { Margin = new Thickness(0, 0, 0, 2) });
            document.Blocks.Add(new Paragraph(new Run("Krank: " + FormatHours(summary.SickHours))) { Margin = new Thickness(0, 0, 0, 2) });
            document.Blocks.Add(new Paragraph(new Run("Gesamtstunden: " + FormatHours(summary.TotalHours))) 
            { 
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1F4E79"))
            });

            return document;
        }

        /// <summary>
        /// A null text prints as an empty cell. Every cell gets the same thin border and padding,
        /// and only bold versus normal weight differs between header and data cells.
        /// </summary>
        private static TableCell CreatePrintCell(string text, bool isHeader)
        {
            Paragraph paragraph = new Paragraph(new Run(text ?? string.Empty))
            {
                Margin = new Thickness(0)
            };
            paragraph.FontWeight = isHeader ? FontWeights.Bold : FontWeights.Normal;

            return new TableCell(paragraph)
            {
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D7E0EA")),
                BorderThickness = new Thickness(0.5),
                Padding = new Thickness(6, 4, 6, 4)
            };
        }

        /// <summary>
        /// Defines every style ID referenced by rows and cells; a StyleID with no matching entry
        /// here would not resolve in Excel.
        /// </summary>
        private static void WriteExcelStyles(XmlWriter writer)
        {
            writer.WriteStartElement("Styles", "urn:schemas-microsoft-com:office:spreadsheet");
            WriteExcelStyle(writer, "Default", null, null, false, false);
            WriteExcelStyle(writer, "Title", "#1F4E79", null, true, true);
            WriteExcelStyle(writer, "Header", null, "#DCE7F2", true, false);
            WriteExcelStyle(writer, "Holiday", null, "#E6F6E8", false, false);
            WriteExcelStyle(writer, "Vacation", null, "#FFF7CC", false, false);
            WriteExcelStyle(writer, "Sick", null, "#FFE4E6", false, false);
            WriteExcelStyle(writer, "SummaryLabel", null, null, true, false);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Every style gets centered vertical alignment, wrapped text, thin borders on all four
        /// sides and Segoe UI at 10pt (14pt when large is true). Font color and fill are written
        /// only when a value is supplied.
        /// </summary>
        private static void WriteExcelStyle(XmlWriter writer, string styleId, string fontColor, string interiorColor, bool bold, bool large)
        {
            writer.WriteStartElement("Style", "urn:schemas-microsoft-com:office:spreadsheet");
            writer.WriteAttributeString("ss", "ID", "urn:schemas-microsoft-com:office:spreadsheet", styleId);

            writer.WriteStartElement("Alignment", "urn:schemas-microsoft-com:office:spreadsheet");
            writer.WriteAttributeString("ss", "Vertical", "urn:schemas-microsoft-com:office:spreadsheet", "Center");
            writer.WriteAttributeString("ss", "WrapText", "urn:schemas-microsoft-com:office:spreadsheet", "1");
            writer.WriteEndElement();

            writer.WriteStartElement("Borders", "urn:schemas-microsoft-com:office:spreadsheet");
            WriteExcelBorder(writer, "Bottom");
            WriteExcelBorder(writer, "Left");
            WriteExcelBorder(writer, "Right");
            WriteExcelBorder(writer, "Top");
            writer.WriteEndElement();

            writer.WriteStartElement("Font", "urn:schemas-microsoft-com:office:spreadsheet");
            writer.WriteAttributeString("ss", "FontName", "urn:schemas-microsoft-com:office:spreadsheet", "Segoe UI");
            writer.WriteAttributeString("ss", "Size", "urn:schemas-microsoft-com:office:spreadsheet", large ? "14" : "10");
            if (bold)
            {
                writer.WriteAttributeString("ss", "Bold", "urn:schemas-microsoft-com:office:spreadsheet", "1");
            }
            if (!string.IsNullOrWhiteSpace(fontColor))
            {
                writer.WriteAttributeString("ss", "Color", "urn:schemas-microsoft-com:office:spreadsheet", fontColor);
            }
            writer.WriteEndElement();

            if (!string.IsNullOrWhiteSpace(interiorColor))
            {
                writer.WriteStartElement("Interior", "urn:schemas-microsoft-com:office:spreadsheet");
                writer.WriteAttributeString("ss", "Color", "urn:schemas-microsoft-com:office:spreadsheet", interiorColor);
                writer.WriteAttributeString("ss", "Pattern", "urn:schemas-microsoft-com:office:spreadsheet", "Solid");
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }

        private static void WriteExcelBorder(XmlWriter writer, string position)
        {
            writer.WriteStartElement("Border", "urn:schemas-microsoft-com:office:spreadsheet");
            writer.WriteAttributeString("ss", "Position", "urn:schemas-microsoft-com:office:spreadsheet", position);
            writer.WriteAttributeString("ss", "LineStyle", "urn:schemas-microsoft-com:office:spreadsheet", "Continuous");
            writer.WriteAttributeString("ss", "Weight", "urn:schemas-microsoft-com:office:spreadsheet", "1");
            writer.WriteAttributeString("ss", "Color", "urn:schemas-microsoft-com:office:spreadsheet", "#D7E0EA");
            writer.WriteEndElement();
        }

        private static void WriteExcelColumn(XmlWriter writer, int width)
        {
            writer.WriteStartElement("Column", "urn:schemas-microsoft-com:office:spreadsheet");
            writer.WriteAttributeString("ss", "Width", "urn:schemas-microsoft-com:office:spreadsheet", width.ToString(CultureInfo.InvariantCulture));
            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes a row of empty cells with no style or data, used as a visual spacer.
        /// </summary>
        private static void WriteEmptyExcelRow(XmlWriter writer, int cells)
        {
            writer.WriteStartElement("Row", "urn:schemas-microsoft-com:office:spreadsheet");
            for (int i = 0; i < cells; i++)
            {
                writer.WriteStartElement("Cell", "urn:schemas-microsoft-com:office:spreadsheet");
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes one cell per value, all with the same style; null values still produce a cell,
        /// which keeps the column positions aligned.
        /// </summary>
        private static void WriteExcelRow(XmlWriter writer, string styleId, params string[] values)
        {
            writer.WriteStartElement("Row", "urn:schemas-microsoft-com:office:spreadsheet");
            foreach (string value in values ?? new string[0])
            {
                WriteExcelCell(writer, styleId, value);
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// An empty or null value writes a Cell element without Data, so the cell is blank but
        /// still carries its style. All data is written as type String, so Excel does not
        /// reinterpret dates or times.
        /// </summary>
        private static void WriteExcelCell(XmlWriter writer, string styleId, string value)
        {
            writer.WriteStartElement("Cell", "urn:schemas-microsoft-com:office:spreadsheet");
            if (!string.IsNullOrWhiteSpace(styleId))
            {
                writer.WriteAttributeString("ss", "StyleID", "urn:schemas-microsoft-com:office:spreadsheet", styleId);
            }

            if (!string.IsNullOrEmpty(value))
            {
                writer.WriteStartElement("Data", "urn:schemas-microsoft-com:office:spreadsheet");
                writer.WriteAttributeString("ss", "Type", "urn:schemas-microsoft-com:office:spreadsheet", "String");
                writer.WriteString(value);
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// Returns the displayed text of the selection, such as "Alle", "3" or "2024", used in
        /// export headers, print headers and file names.
        /// </summary>
        private static string GetSelectedFilterText(ComboBox comboBox, string defaultValue)
        {
            ComboBoxItem item = comboBox.SelectedItem as ComboBoxItem;
            if (item == null || item.Content == null)
            {
                return defaultValue;
            }

            return Convert.ToString(item.Content, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Holds per-category hours as decimal hours; CalculateSummary fills these fields in and
        /// then rounds them to whole minutes.
        /// </summary>
        private sealed class HoursSummary
        {
            public decimal WorkHours { get; set; }
            public decimal HolidayHours { get; set; }
            public decimal VacationHours { get; set; }
            public decimal SickHours { get; set; }
            public decimal TotalHours { get; set; }
        }

        /// <summary>
        /// StringWriter normally reports UTF-16; overriding Encoding makes an XmlWriter built on it
        /// declare utf-8 in the XML header.
        /// </summary>
        private sealed class Utf8StringWriter : StringWriter
        {
            public override Encoding Encoding
            {
                get { return new UTF8Encoding(true); }
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Disables every button and both filters while loading; a null Cursor lets the window fall
        /// back to its inherited cursor.
        /// </summary>
        private void SetBusy(bool isBusy)
        {
            btnClose.IsEnabled = !isBusy;
            btnExportExcel.IsEnabled = !isBusy;
            btnPrint.IsEnabled = !isBusy;
            cmbMonth.IsEnabled = !isBusy;
            cmbYear.IsEnabled = !isBusy;
            Cursor = isBusy ? Cursors.Wait : null;
        }

        /// <summary>
        /// A null or whitespace message hides the banner. Otherwise the message is shown with the
        /// error or success brushes from the window's resources.
        /// </summary>
        private void ShowStatus(string message, bool isError)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                StatusBorder.Visibility = Visibility.Collapsed;
                txtStatus.Text = string.Empty;
                return;
            }

            StatusBorder.Visibility = Visibility.Visible;
            txtStatus.Text = message;
            StatusBorder.Background = (Brush)FindResource(isError ? "StatusErrorBgBrush" : "StatusSuccessBgBrush");
            txtStatus.Foreground = (Brush)FindResource(isError ? "StatusErrorTextBrush" : "StatusSuccessTextBrush");
        }
    }
}

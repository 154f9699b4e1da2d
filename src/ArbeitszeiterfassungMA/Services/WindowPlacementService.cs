/*
 * Remembers where each kind of window was last shown and restores it the next time one opens.
 * Attach reads the stored entry once, while the window is being set up. It also registers a
 * Closing handler that writes the current bounds back. Entries are keyed by the window's runtime
 * class name, so all instances of one class share one entry and the last one closed wins. Each
 * write re-reads the whole file and replaces only its own key, so entries of other windows are
 * kept.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;

namespace ArbeitszeiterfassungMA.Services
{
    /// <summary>
    /// Keeps position and size of each window type in fenster.ini beside datenbank.ini.
    /// </summary>
    public static class WindowPlacementService
    {
        /// <summary>
        /// The file sits in the storage directory returned by
        /// IniDatabaseSettingsStore.GetStorageDirectory, combined in GetPath.
        /// </summary>
        private const string FileName = "fenster.ini";

        /// <summary>
        /// A stored placement is used only when it lies on the virtual screen, so a window never
        /// opens on a monitor that is no longer there. Windows that size to their content keep
        /// that size.
        /// </summary>
        public static void Attach(Window window)
        {
            // The key is the runtime type name, for example "MainWindow", so a subclass of a
            // window gets an entry of its own.
            string schluessel = window.GetType().Name;
            string? text;
            if (IniDatabaseSettingsStore.ReadIniFile(GetPath()).TryGetValue(schluessel, out text))
            {
                Rect platz;
                Rect bildschirm = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop, SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
                // Rect.Contains requires the whole rectangle to lie inside the virtual screen, so
                // a window that would be only partly visible falls back to its default placement.
                if (TryParse(text, out platz) && bildschirm.Contains(platz))
                {
                    window.WindowStartupLocation = WindowStartupLocation.Manual;
                    window.Left = platz.Left;
                    window.Top = platz.Top;
                    // Only the position is applied to content-sized windows, so their own measured
                    // size still decides width and height.
                    if (window.SizeToContent == SizeToContent.Manual)
                    {
                        window.Width = platz.Width;
                        window.Height = platz.Height;
                    }
                }
            }

            window.Closing += (sender, e) =>
            {
                // When the window is maximized or minimized, Left, Top and the actual size are not
                // its normal bounds, so RestoreBounds supplies the bounds it returns to.
                Rect platz = window.WindowState == WindowState.Normal
                    ? new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight)
                    : window.RestoreBounds;
                if (platz.IsEmpty)
                {
                    return;
                }

                try
                {
                    Dictionary<string, string> werte = IniDatabaseSettingsStore.ReadIniFile(GetPath());
                    // Values are stored as whole numbers joined by semicolons in the invariant
                    // culture. For example, Left 100.6, Top 40 and a size of 800x600 give
                    // "101;40;800;600".
                    werte[schluessel] = string.Join(";", new[] { platz.Left, platz.Top, platz.Width, platz.Height }.Select(x => x.ToString("0", CultureInfo.InvariantCulture)));
                    IniDatabaseSettingsStore.WriteIniFile(GetPath(), werte);
                }
                catch (IOException)
                {
                    // A placement that cannot be stored only costs the next start its position.
                }
            };
        }

        private static string GetPath()
        {
            return Path.Combine(IniDatabaseSettingsStore.GetStorageDirectory(), FileName);
        }

        private static bool TryParse(string text, out Rect platz)
        {
            platz = Rect.Empty;
            // Exactly four parts are accepted. Left and Top may be negative, as on a monitor left
            // of or above the primary one, but width and height must be positive.
            string[] teile = text.Split(';');
            double[] zahlen = new double[4];
            if (teile.Length != 4)
            {
                return false;
            }

            for (int i = 0; i < 4; i++)
            {
                if (!double.TryParse(teile[i], NumberStyles.Float, CultureInfo.InvariantCulture, out zahlen[i]))
                {
                    return false;
                }
            }

            if (zahlen[2] <= 0 || zahlen[3] <= 0)
            {
                return false;
            }

            platz = new Rect(zahlen[0], zahlen[1], zahlen[2], zahlen[3]);
            return true;
        }
    }
}

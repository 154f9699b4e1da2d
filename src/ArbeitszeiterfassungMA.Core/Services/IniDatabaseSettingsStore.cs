using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using ArbeitszeiterfassungMA.Models;

namespace ArbeitszeiterfassungMA.Services
{
    /// <summary>
    /// Keeps the database settings in datenbank.ini, one key per DatabaseSettings property. The
    /// folder also holds the other INI files of the program.
    /// </summary>
    public sealed class IniDatabaseSettingsStore
    {
        private const string FileName = "datenbank.ini";

        public static string GetStorageDirectory()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ArbeitszeiterfassungMA");
        }

        public string GetStoragePath()
        {
            return Path.Combine(GetStorageDirectory(), FileName);
        }

        /// <summary>
        /// A missing file, a missing key or a value that does not convert keeps the
        /// DatabaseSettings default for that property.
        /// </summary>
        public Task<DatabaseSettings> LoadAsync()
        {
            DatabaseSettings settings = new DatabaseSettings();
            Dictionary<string, string> werte = ReadIniFile(GetStoragePath());
            foreach (PropertyInfo property in GetStoredProperties())
            {
                string text;
                if (!werte.TryGetValue(property.Name, out text))
                {
                    continue;
                }

                try
                {
                    property.SetValue(settings, property.PropertyType.IsEnum
                        ? Enum.Parse(property.PropertyType, text, true)
                        : Convert.ChangeType(text, property.PropertyType, CultureInfo.InvariantCulture));
                }
                catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException)
                {
                }
            }

            return Task.FromResult(settings);
        }

        public Task SaveAsync(DatabaseSettings settings)
        {
            WriteIniFile(GetStoragePath(), GetStoredProperties().ToDictionary(
                x => x.Name,
                x => Convert.ToString(x.GetValue(settings), CultureInfo.InvariantCulture) ?? string.Empty));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Reads key=value lines; section headers and lines starting with ';' or '#' are skipped.
        /// A missing file gives an empty dictionary.
        /// </summary>
        public static Dictionary<string, string> ReadIniFile(string path)
        {
            Dictionary<string, string> werte = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(path))
            {
                return werte;
            }

            foreach (string zeile in File.ReadAllLines(path, Encoding.UTF8))
            {
                string text = zeile.TrimStart();
                int trenner = text.IndexOf('=');
                if (trenner <= 0 || text.StartsWith(";", StringComparison.Ordinal) || text.StartsWith("#", StringComparison.Ordinal) || text.StartsWith("[", StringComparison.Ordinal))
                {
                    continue;
                }

                // The value is kept as written, so a password may start or end with spaces.
                werte[text.Substring(0, trenner).Trim()] = text.Substring(trenner + 1);
            }

            return werte;
        }

        /// <summary>
        /// Writes all values, creating the folder when it does not exist yet.
        /// </summary>
        public static void WriteIniFile(string path, IDictionary<string, string> werte)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllLines(path, werte.Select(x => x.Key + "=" + x.Value), new UTF8Encoding(false));
        }

        private static IEnumerable<PropertyInfo> GetStoredProperties()
        {
            // IsSqlServerFamily is derived from Provider and has no setter, so it is not stored.
            return typeof(DatabaseSettings).GetProperties().Where(x => x.CanWrite);
        }
    }
}

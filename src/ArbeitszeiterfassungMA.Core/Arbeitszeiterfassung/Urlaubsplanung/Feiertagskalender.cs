/*
 * Builds the public holidays of Bavaria for one calendar year, as date and German name pairs, and
 * tests whether a given date is one of them. Fixed-date holidays are listed directly, and movable
 * feasts are offset from Easter Sunday, which is calculated arithmetically for the Gregorian
 * calendar.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Arbeitszeiterfassung.Urlaubsplanung
{
    public static class Feiertagskalender
    {
        /// <summary>
        /// Returns a new list on each call, sorted by date; the caller decides whether 15 August is
        /// included, since it is a holiday only in some Bavarian communities.
        /// </summary>
        public static IReadOnlyList<KeyValuePair<DateTime, string>> GetBayerischeFeiertage(
            int jahr,
            bool includeMariaeHimmelfahrt)
        {
            DateTime ostern = BerechneOstern(jahr);

            var feiertage = new List<KeyValuePair<DateTime, string>>
            {
                Feiertag(new DateTime(jahr, 1, 1), "Neujahr"),
                Feiertag(new DateTime(jahr, 1, 6), "Heilige Drei Könige"),
                Feiertag(new DateTime(jahr, 5, 1), "Tag der Arbeit"),
                Feiertag(new DateTime(jahr, 10, 3), "Tag der Deutschen Einheit"),
                Feiertag(new DateTime(jahr, 11, 1), "Allerheiligen"),
                Feiertag(new DateTime(jahr, 12, 25), "1. Weihnachtstag"),
                Feiertag(new DateTime(jahr, 12, 26), "2. Weihnachtstag"),
                Feiertag(ostern.AddDays(-2), "Karfreitag"),
                Feiertag(ostern.AddDays(1), "Ostermontag"),
                Feiertag(ostern.AddDays(39), "Christi Himmelfahrt"),
                Feiertag(ostern.AddDays(50), "Pfingstmontag"),
                Feiertag(ostern.AddDays(60), "Fronleichnam")
            };

            if (includeMariaeHimmelfahrt)
            {
                // Added last and placed correctly by the sort below.
                feiertage.Add(Feiertag(new DateTime(jahr, 8, 15), "Mariä Himmelfahrt"));
            }

            // Movable feasts come after the fixed dates in the list, so without sorting
            // Ostermontag could follow Tag der Arbeit.
            return feiertage
                .OrderBy(x => x.Key)
                .ToList();
        }

        /// <summary>
        /// Rebuilds the year's list for every call and compares only the date part, so a time of
        /// day on datum does not matter; name is empty when false is returned.
        /// </summary>
        public static bool IstBayerischerFeiertag(
            DateTime datum,
            bool includeMariaeHimmelfahrt,
            out string name)
        {
            foreach (var feiertag in GetBayerischeFeiertage(datum.Year, includeMariaeHimmelfahrt))
            {
                if (feiertag.Key.Date == datum.Date)
                {
                    name = feiertag.Value;
                    return true;
                }
            }

            name = string.Empty;
            return false;
        }

        private static KeyValuePair<DateTime, string> Feiertag(DateTime datum, string name)
        {
            // Truncates to midnight so the keys match the date-only comparison above.
            return new KeyValuePair<DateTime, string>(datum.Date, name);
        }

        /// <summary>
        /// Computes Easter Sunday with integer arithmetic only; for 2024: a=10, b=20, c=24, h=4,
        /// l=5, m=0, so monat=123/31=3 and tag=123%31+1=31, giving 31 March 2024.
        /// </summary>
        private static DateTime BerechneOstern(int jahr)
        {
            int a = jahr % 19;
            int b = jahr / 100;
            int c = jahr % 100;

            int d = b / 4;
            int e = b % 4;
            int f = (b + 8) / 25;
            int g = (b - f + 1) / 3;

            int h = (19 * a + b - d - g + 15) % 30;
            int i = c / 4;
            int k = c % 4;

            int l = (32 + 2 * e + 2 * i - h - k) % 7;
            int m = (a + 11 * h + 22 * l) / 451;

            int monat = (h + l - 7 * m + 114) / 31;
            int tag = ((h + l - 7 * m + 114) % 31) + 1;

            return new DateTime(jahr, monat, tag);
        }
    }
}

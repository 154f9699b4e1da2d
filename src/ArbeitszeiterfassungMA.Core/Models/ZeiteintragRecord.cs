/*
 * Models one recorded day for an employee and formats its display texts in German. Whether the
 * entry is open comes from which times are set, and holiday, vacation and sick days come from a
 * case-insensitive match on Typ. ArbeitsortHelper maps the stored work-location number to "Vor
 * Ort" or "Homeoffice", with any value other than 1 treated as on-site.
 */
using System;
using System.Globalization;

namespace ArbeitszeiterfassungMA.Models
{
    internal static class ArbeitsortHelper
    {
        public const int VorOrt = 0;
        public const int Homeoffice = 1;

        public static int Normalisieren(int wert)
        {
            return wert == Homeoffice ? Homeoffice : VorOrt;
        }

        public static string Anzeigename(int wert)
        {
            return Normalisieren(wert) == Homeoffice ? "Homeoffice" : "Vor Ort";
        }
    }

    public sealed class ZeiteintragRecord
    {
        /// <summary>
        /// Used for dates so that weekday names come out in German, e.g. "01.03.2024, Freitag".
        /// </summary>
        private static readonly CultureInfo GermanCulture = CultureInfo.GetCultureInfo("de-DE");

        public int Id { get; set; }
        public int MitarbeiterId { get; set; }
        public DateTime Datum { get; set; }
        public TimeSpan? Beginn { get; set; }
        public TimeSpan? Ende { get; set; }
        public int PauseMinuten { get; set; }
        public int Arbeitsort { get; set; }
        public int? ProjektId { get; set; }
        public string ProjektName { get; set; }
        public string Typ { get; set; }
        public decimal BewerteteSollStunden { get; set; }
        public bool IstAbschlussOffenerEintrag { get; set; }

        /// <summary>
        /// Open means started but not ended. An entry with only Ende is not open.
        /// </summary>
        public bool IsOffen => Beginn.HasValue && !Ende.HasValue;
        public bool IsFeiertag => string.Equals(Typ, "Feiertag", StringComparison.OrdinalIgnoreCase);
        public bool IsUrlaub => string.Equals(Typ, "Urlaub", StringComparison.OrdinalIgnoreCase);
        public bool IsKrank => string.Equals(Typ, "Krank", StringComparison.OrdinalIgnoreCase);
        public string DatumText => Datum.ToString("dd.MM.yyyy, dddd", GermanCulture);
        public string KurzDatumText => Datum.ToString("dd.MM.yyyy", GermanCulture);
        /// <summary>
        /// Holiday, vacation and sick entries show no work location or project, even if values are
        /// stored.
        /// </summary>
        public string ArbeitsortText => IsUrlaub || IsKrank || IsFeiertag ? string.Empty : ArbeitsortHelper.Anzeigename(Arbeitsort);
        public string PauseText => PauseMinuten > 0 ? PauseMinuten.ToString(CultureInfo.InvariantCulture) + " min" : "-";
        public string ProjektText => IsUrlaub || IsKrank || IsFeiertag ? string.Empty : ProjektName ?? string.Empty;
        public string DauerAnzeige => BerechneDauerText();
        public string DauerText => DauerAnzeige;

        /// <summary>
        /// Net duration is end minus start minus pause. An end earlier than the start is treated as
        /// the next day. For example, 22:00 to 06:00 with 30 minutes pause gives 480 - 30 = 450
        /// minutes, shown as "7 Std. 30 Min.".
        /// </summary>
        private string BerechneDauerText()
        {
            if (IsOffen)
            {
                return "offen";
            }

            if (!Beginn.HasValue || !Ende.HasValue)
            {
                return "-";
            }

            var ende = Ende.Value;

            if (ende < Beginn.Value)
            {
                ende = ende.Add(TimeSpan.FromDays(1));
            }

            // A negative pause is clamped to zero, and fractional minutes are rounded away from
            // zero.
            var nettoMinuten = (int)Math.Round((ende - Beginn.Value).TotalMinutes - Math.Max(0, PauseMinuten), MidpointRounding.AwayFromZero);

            // Equal times, or a pause as long as the span, give zero or less. These show "-"
            // instead of a duration.
            if (nettoMinuten <= 0)
            {
                return "-";
            }

            var stunden = nettoMinuten / 60;
            var minuten = nettoMinuten % 60;

            if (stunden > 0 && minuten > 0)
            {
                return string.Format(CultureInfo.InvariantCulture, "{0} Std. {1} Min.", stunden, minuten);
            }

            if (stunden > 0)
            {
                return stunden.ToString(CultureInfo.InvariantCulture) + " Std.";
            }

            return minuten.ToString(CultureInfo.InvariantCulture) + " Min.";
        }

        public string ZeitspanneText
        {
            get
            {
                // Recorded times win over Typ, so a vacation entry with times shows its times.
                // Only with no times does Typ decide the text, with blank Typ shown as "Keine
                // Zeit".
                if (Beginn.HasValue && Ende.HasValue)
                {
                    return string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00} - {2:00}:{3:00}", Beginn.Value.Hours, Beginn.Value.Minutes, Ende.Value.Hours, Ende.Value.Minutes);
                }

                if (Beginn.HasValue)
                {
                    return string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00} - offen", Beginn.Value.Hours, Beginn.Value.Minutes);
                }

                if (Ende.HasValue)
                {
                    return string.Format(CultureInfo.InvariantCulture, "offen - {0:00}:{1:00}", Ende.Value.Hours, Ende.Value.Minutes);
                }

                if (IsFeiertag)
                {
                    return "Feiertag";
                }

                if (IsUrlaub)
                {
                    return "Urlaub";
                }

                if (IsKrank)
                {
                    return "Krank";
                }

                return string.IsNullOrWhiteSpace(Typ) ? "Keine Zeit" : Typ;
            }
        }
    }
}

/*
 * Private helper types and static utilities for TimeEntryService. One group holds target-hours
 * data: a per-calculation cache, employment dates, monthly hour presets, and working-time models
 * with their weekday rows. A second group holds entry defaults, working-time rule settings, a
 * daily time evaluation, and work intervals tied to time-entry records. The static helpers quote
 * SQL identifiers for the active database provider, attach command parameters, and read loosely
 * typed flag values from database results.
 */
using ArbeitszeiterfassungMA.Models;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;

namespace ArbeitszeiterfassungMA.Services
{
    public sealed partial class TimeEntryService
    {
        private static readonly CultureInfo GermanCulture = CultureInfo.GetCultureInfo("de-DE");

        /// <summary>
        /// The Geladen flags record whether a value has been loaded, so an employment that is
        /// loaded but null is not fetched again. Until the employee hours are loaded, the monthly
        /// and daily hours stay at their defaults of 120 and 6.
        /// </summary>
        private sealed class SollstundenBerechnungCache
        {
            public bool BeschaeftigungGeladen { get; set; }
            public MitarbeiterBeschaeftigung Beschaeftigung { get; set; }
            public bool MitarbeiterStundenGeladen { get; set; }
            public decimal MitarbeiterMonatsStunden { get; set; } = 120m;
            public decimal MitarbeiterTagesStunden { get; set; } = 6m;
            public List<ArbeitszeitmodellKontext> Arbeitszeitmodelle { get; } = new List<ArbeitszeitmodellKontext>();
            /// <summary>
            /// Lookups by key ignore case, so "Spalte" and "SPALTE" hit the same entry. For
            /// Tabellenspalten this applies only to the table-name key, because the inner sets get
            /// their comparer wherever they are created.
            /// </summary>
            public Dictionary<string, MonatsvorgabeStunden> Monatsvorgaben { get; } = new Dictionary<string, MonatsvorgabeStunden>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, HashSet<string>> Tabellenspalten { get; } = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        }

        private sealed class MitarbeiterBeschaeftigung
        {
            public DateTime? Einstellungsdatum { get; set; }
            public DateTime? Abgang { get; set; }
        }

        private sealed class MonatsvorgabeStunden
        {
            public decimal MonatsStunden { get; set; } = 120m;
            public decimal TagesStunden { get; set; } = 6m;
            /// <summary>
            /// This flag separates a stored monthly value from one that merely keeps the default
            /// 120/6, which would otherwise be indistinguishable.
            /// </summary>
            public bool IstExpliziteMonatsvorgabe { get; set; }
        }

        private sealed class ArbeitszeitmodellKontext
        {
            public int ArbeitszeitmodellId { get; set; }
            public DateTime GueltigVon { get; set; }
            public DateTime? GueltigBis { get; set; }
            public int AbwesenheitsBerechnungsart { get; set; }
            public List<ArbeitszeitmodellTagKontext> Tage { get; } = new List<ArbeitszeitmodellTagKontext>();
        }

        private sealed class ArbeitszeitmodellTagKontext
        {
            public int Wochentag { get; set; }
            public int SollMinuten { get; set; }
            public bool IstArbeitstag { get; set; }
        }

        private sealed class TagesMinutenVerteilung
        {
            public DateTime Datum { get; set; }
            public int BasisMinuten { get; set; }
            public decimal Restanteil { get; set; }
        }

        private sealed class MitarbeiterEntryDefaults
        {
            public TimeSpan? Beginn { get; set; }
            public TimeSpan? Ende { get; set; }
            public int? PauseMinuten { get; set; }
            public decimal? TagesStunden { get; set; }
        }

        private sealed class ArbeitszeitRegelSettings
        {
            public bool ArbeitszeitpruefungAktiv { get; set; } = true;
            public decimal TagesmaximumNormalStunden { get; set; } = 8m;
            public decimal TagesmaximumAbsolutStunden { get; set; } = 10m;
            public int PauseAbSechsStundenMinuten { get; set; } = 30;
            public int PauseAbNeunStundenMinuten { get; set; } = 45;
            public bool PausenverstossAlsFehler { get; set; }
            public decimal MindestruhezeitStunden { get; set; } = 11m;
            public bool RuhezeitverstossAlsFehler { get; set; }
            public bool SonnFeiertagAlsFehler { get; set; }
            public bool NachtarbeitPruefen { get; set; }
            public int NachtarbeitVonMinuten { get; set; } = 1380;
            public int NachtarbeitBisMinuten { get; set; } = 360;
            public bool ArbeitszeitZukunftEinbuchungErlaubt { get; set; }
        }

        private sealed class TagesArbeitszeitAuswertung
        {
            public decimal NettoStunden { get; set; }
            public int ExplizitePauseMinuten { get; set; }
            public int ZwischenEintraegenPauseMinuten { get; set; }
            /// <summary>
            /// This is computed on each read and never stored. For example, 30 explicit minutes
            /// plus 15 minutes between entries gives 45.
            /// </summary>
            public int AnrechenbarePauseMinuten => ExplizitePauseMinuten + ZwischenEintraegenPauseMinuten;
            public DateTime? ZeitraumBeginn { get; set; }
            public DateTime? ZeitraumEnde { get; set; }
        }

        private sealed class ArbeitsIntervall
        {
            /// <summary>
            /// All properties have private setters, so an interval is fixed once it is constructed.
            /// </summary>
            public ArbeitsIntervall(ZeiteintragRecord eintrag, DateTime start, DateTime ende, bool istNeuerEintrag)
            {
                Eintrag = eintrag;
                Start = start;
                Ende = ende;
                IstNeuerEintrag = istNeuerEintrag;
            }

            public ZeiteintragRecord Eintrag { get; private set; }
            public DateTime Start { get; private set; }
            public DateTime Ende { get; private set; }
            public bool IstNeuerEintrag { get; private set; }
        }

        /// <summary>
        /// Escaping doubles the closing quote character, so any character in the name stays inside
        /// the quotes. For example, a]b becomes [a]]b] and a`b becomes `a``b` on MySql. Any
        /// provider other than MySql gets bracket quoting. A null identifier throws on Replace.
        /// </summary>
        private static string EscapeIdentifier(string identifier, DatabaseProvider provider)
        {
            return provider == DatabaseProvider.MySql
                ? "`" + identifier.Replace("`", "``") + "`"
                : "[" + identifier.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// A null value is stored as DBNull.Value because ADO.NET does not send a parameter whose
        /// Value is null as SQL NULL. The name is used as given, so the caller must supply any
        /// provider-specific prefix.
        /// </summary>
        internal static void AddParameter(DbCommand command, string name, object value)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }

        /// <summary>
        /// A real bool is returned directly. Any other value is turned into invariant text and
        /// matched case-insensitively, so "JA" and "True" give true. An int 1 becomes "1" and gives
        /// true, but a decimal 1.0 becomes "1.0" and gives null. Text is not trimmed, so " 1" also
        /// gives null. Null, DBNull, blank text and any unrecognised text all return null rather
        /// than false.
        /// </summary>
        private static bool? ConvertToNullableBool(object value)
        {
            if (value == null || value == DBNull.Value)
                return null;

            if (value is bool)
                return (bool)value;

            var text = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(text))
                return null;

            if (string.Equals(text, "1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "ja", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.Equals(text, "0", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "false", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "nein", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return null;
        }
    }
}

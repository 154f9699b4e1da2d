/*
 * Holds one finding of a working-time rule check: its code, severity, message and whether it may
 * be overridden. The nullable pause, net-hour and period fields are filled only where a check
 * supplies them.
 */
using System;

namespace ArbeitszeiterfassungMA.Models
{
    public enum ArbeitszeitRegelSeverity
    {
        Info = 0,
        Warnung = 1,
        Fehler = 2
    }

    public sealed class ArbeitszeitRegelViolation
    {
        /// <summary>
        /// Code and Meldung start as empty strings, not null. The nullable figures stay null until
        /// set.
        /// </summary>
        public ArbeitszeitRegelViolation()
        {
            Code = string.Empty;
            Meldung = string.Empty;
        }

        public string Code { get; set; }
        public ArbeitszeitRegelSeverity Severity { get; set; }
        public string Meldung { get; set; }
        public bool KannUebersteuertWerden { get; set; }
        public int? ErfasstePauseMinuten { get; set; }
        public int? ErforderlichePauseMinuten { get; set; }
        public decimal? NettoStunden { get; set; }
        public DateTime? ZeitraumBeginn { get; set; }
        public DateTime? ZeitraumEnde { get; set; }
    }
}

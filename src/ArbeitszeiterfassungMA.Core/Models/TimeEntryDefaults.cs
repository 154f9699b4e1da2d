/*
 * Holds preset start, end, pause and daily hours for a new time entry, the source of these values,
 * and whether future bookings are allowed.
 */
using System;

namespace ArbeitszeiterfassungMA.Models
{
    public sealed class TimeEntryDefaults
    {
        public TimeSpan Beginn { get; set; }
        public TimeSpan Ende { get; set; }
        public int PauseMinuten { get; set; }
        public decimal TagesStunden { get; set; }
        public string Quelle { get; set; }
        public bool ArbeitszeitZukunftEinbuchungErlaubt { get; set; }
    }
}

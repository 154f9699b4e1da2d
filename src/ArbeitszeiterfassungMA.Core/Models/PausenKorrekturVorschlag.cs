/*
 * Holds a suggested pause correction for one date, comparing recorded, required and missing pause
 * minutes, the new pause for the current entry, and whether it can be applied automatically.
 */
using System;

namespace ArbeitszeiterfassungMA.Models
{
    public sealed class PausenKorrekturVorschlag
    {
        public PausenKorrekturVorschlag()
        {
            AutomatikHinweis = string.Empty;
        }

        public DateTime Datum { get; set; }
        public decimal NettoStunden { get; set; }
        public int ErfasstePauseMinuten { get; set; }
        public int ErforderlichePauseMinuten { get; set; }
        public int FehlendePauseMinuten { get; set; }
        public int NeuePauseMinutenFuerAktuellenEintrag { get; set; }
        public bool KannAutomatischAngelegtWerden { get; set; }
        public string AutomatikHinweis { get; set; }
    }
}

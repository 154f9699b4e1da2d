using System;
using System.Collections.Generic;

namespace Arbeitszeiterfassung.Urlaubsplanung
{
    /// <summary>
    /// What is known about one day of a requested vacation range before it is planned.
    /// </summary>
    public sealed class UrlaubsTagKontext
    {
        public DateTime Datum { get; set; }
        public decimal SollStunden { get; set; }
        public bool IstFeiertag { get; set; }
        public string Feiertagsname { get; set; } = string.Empty;
        public bool UrlaubBereitsErfasst { get; set; }
        public string Konfliktbeschreibung { get; set; } = string.Empty;
    }

    public sealed class UrlaubsTagErgebnis
    {
        public DateTime Datum { get; set; }
        public string Hinweis { get; set; } = string.Empty;
    }

    /// <summary>
    /// Every day of the range lands in exactly one of the lists.
    /// </summary>
    public sealed class UrlaubszeitraumPlan
    {
        public List<UrlaubsTagErgebnis> Urlaubstage { get; } = new List<UrlaubsTagErgebnis>();
        public List<UrlaubsTagErgebnis> Feiertage { get; } = new List<UrlaubsTagErgebnis>();
        public List<UrlaubsTagErgebnis> FreieTage { get; } = new List<UrlaubsTagErgebnis>();
        public List<UrlaubsTagErgebnis> BereitsErfassteUrlaubstage { get; } = new List<UrlaubsTagErgebnis>();
        public List<UrlaubsTagErgebnis> Konflikte { get; } = new List<UrlaubsTagErgebnis>();
    }

    public sealed class UrlaubszeitraumPlaner
    {
        /// <summary>
        /// Sorts each day from von to bis, both included, by the first rule that fits: holiday,
        /// free day (no target hours), vacation already booked, conflict, else a vacation day.
        /// </summary>
        public UrlaubszeitraumPlan Planen(DateTime von, DateTime bis, Func<DateTime, UrlaubsTagKontext> kontextFuerTag)
        {
            UrlaubszeitraumPlan plan = new UrlaubszeitraumPlan();
            for (DateTime datum = von.Date; datum <= bis.Date; datum = datum.AddDays(1))
            {
                UrlaubsTagKontext kontext = kontextFuerTag(datum);
                if (kontext.IstFeiertag)
                {
                    plan.Feiertage.Add(new UrlaubsTagErgebnis { Datum = datum, Hinweis = kontext.Feiertagsname ?? string.Empty });
                }
                else if (kontext.SollStunden <= 0m)
                {
                    plan.FreieTage.Add(new UrlaubsTagErgebnis { Datum = datum });
                }
                else if (kontext.UrlaubBereitsErfasst)
                {
                    plan.BereitsErfassteUrlaubstage.Add(new UrlaubsTagErgebnis { Datum = datum });
                }
                else if (!string.IsNullOrWhiteSpace(kontext.Konfliktbeschreibung))
                {
                    plan.Konflikte.Add(new UrlaubsTagErgebnis { Datum = datum, Hinweis = kontext.Konfliktbeschreibung });
                }
                else
                {
                    plan.Urlaubstage.Add(new UrlaubsTagErgebnis { Datum = datum });
                }
            }

            return plan;
        }
    }
}

/*
 * Checks a time entry being saved against working-time rules and records warnings the user has
 * confirmed. PruefeArbeitszeitregeln first checks the settings and the entry's window. It then
 * runs the daily-hours and break check, the rest-period check, the Sunday/holiday check and the
 * night-work check, and each adds its findings to one shared list in that order. The daily, rest
 * and Sunday/holiday checks read the stored entries and drop any with the same Id as the new
 * entry, so an edited entry is counted once. Warning findings can later become a note text and an
 * audit row, and a break finding can become a pause-correction proposal. Time windows come from
 * TryErmittleZeitfenster, which moves an end earlier than the begin into the next day.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using ArbeitszeiterfassungMA.Models;

namespace ArbeitszeiterfassungMA.Services
{
    public sealed partial class TimeEntryService
    {
        /// <summary>
        /// Returns an empty list when checking is switched off, the entry is not Arbeit or
        /// Gleitzeit, or it lacks a valid begin and end. Otherwise findings appear in this order:
        /// daily hours, break, rest, Sunday/holiday, night.
        /// </summary>
        private static IReadOnlyList<ArbeitszeitRegelViolation> PruefeArbeitszeitregeln(
            ZeiteintragRecord eintrag,
            IReadOnlyList<ZeiteintragRecord> vorhandeneEintraege,
            ArbeitszeitRegelSettings einstellungen)
        {
            var verstoesse = new List<ArbeitszeitRegelViolation>();

            if (!einstellungen.ArbeitszeitpruefungAktiv || !IstZeiteintrag(eintrag.Typ))
            {
                return verstoesse;
            }

            if (!eintrag.Beginn.HasValue || !eintrag.Ende.HasValue)
            {
                return verstoesse;
            }

            DateTime start;
            DateTime? ende;
            string ungueltigesZeitfenster;
            // An entry whose end equals its begin fails TryErmittleZeitfenster, so it gets no
            // findings at all. The window computed here is passed on only to the night check.
            if (!TryErmittleZeitfenster(eintrag, out start, out ende, out ungueltigesZeitfenster) || !ende.HasValue)
            {
                return verstoesse;
            }

            PruefeTagesArbeitszeitUndPause(eintrag, vorhandeneEintraege, einstellungen, verstoesse);
            PruefeRuhezeit(eintrag, vorhandeneEintraege, einstellungen, verstoesse);
            PruefeSonnUndFeiertag(eintrag, vorhandeneEintraege, einstellungen, verstoesse);
            PruefeNachtarbeit(eintrag, einstellungen, start, ende.Value, verstoesse);

            return verstoesse;
        }

        /// <summary>
        /// Evaluates the whole calendar day of the entry and adds at most one daily-hours finding,
        /// where absolute beats normal, and at most one break finding.
        /// </summary>
        private static void PruefeTagesArbeitszeitUndPause(
            ZeiteintragRecord eintrag,
            IReadOnlyList<ZeiteintragRecord> vorhandeneEintraege,
            ArbeitszeitRegelSettings einstellungen,
            ICollection<ArbeitszeitRegelViolation> verstoesse)
        {
            // The stored entry with the same Id is removed before the entry itself is added, so
            // editing an entry replaces its stored version instead of counting it twice. Day
            // membership is by Datum alone, so an overnight entry counts fully for its start date.
            var tagesEintraege = vorhandeneEintraege
                .Where(x => x.Id != eintrag.Id && x.Datum.Date == eintrag.Datum.Date && IstZeiteintrag(x.Typ))
                .ToList();
            tagesEintraege.Add(eintrag);

            var auswertung = ErmittleTagesArbeitszeitAuswertung(tagesEintraege);
            var nettoStunden = auswertung.NettoStunden;
            // Non-positive settings fall back to 8 and 10 hours. If the absolute maximum is set
            // below the normal one, it is raised to match, which keeps normal at or below
            // absolute.
            var normalStunden = einstellungen.TagesmaximumNormalStunden <= 0m ? 8m : einstellungen.TagesmaximumNormalStunden;
            var absolutStunden = einstellungen.TagesmaximumAbsolutStunden <= 0m ? 10m : einstellungen.TagesmaximumAbsolutStunden;

            if (absolutStunden < normalStunden)
            {
                absolutStunden = normalStunden;
            }

            // Example with defaults: 10.5 net hours exceeds 10 and yields only
            // AZG_DAILY_GT_ABSOLUTE. 9 hours yields AZG_DAILY_GT_NORMAL. Exactly 8.00 yields
            // nothing because both comparisons are strict.
            if (nettoStunden > absolutStunden)
            {
                verstoesse.Add(CreateViolation(
                    "AZG_DAILY_GT_ABSOLUTE",
                    ArbeitszeitRegelSeverity.Warnung,
                    $"Tägliche Arbeitszeit am {eintrag.Datum.ToString("dd.MM.yyyy", GermanCulture)}: {FormatiereStunden(nettoStunden)} Std. Das Tagesmaximum von {FormatiereStunden(absolutStunden)} Std. wurde überschritten. Ausnahme und Ausgleich müssen geprüft werden.",
                    darfUeberschriebenWerden: true));
            }
            else if (nettoStunden > normalStunden)
            {
                verstoesse.Add(CreateViolation(
                    "AZG_DAILY_GT_NORMAL",
                    ArbeitszeitRegelSeverity.Warnung,
                    $"Tägliche Arbeitszeit am {eintrag.Datum.ToString("dd.MM.yyyy", GermanCulture)}: {FormatiereStunden(nettoStunden)} Std. Normalwert: {FormatiereStunden(normalStunden)} Std. Ausgleich prüfen.",
                    darfUeberschriebenWerden: true));
            }

            // The required break depends on the summed net hours, not on the span from first begin
            // to last end. For example, 6.5 net hours need 30 minutes with default settings.
            var erforderlichePause = ErmittleErforderlichePauseMinuten(nettoStunden, einstellungen);
            // The break check uses AnrechenbarePauseMinuten, which adds the breaks recorded on the
            // entries to the gaps between entries. The message below shows both parts separately
            // when there are gaps.
            if (erforderlichePause > 0 && auswertung.AnrechenbarePauseMinuten < erforderlichePause)
            {
                // When configured as an error, a break violation cannot be overridden by
                // confirmation.
                verstoesse.Add(CreateViolation(
                    "AZG_PAUSE_TOO_SHORT",
                    einstellungen.PausenverstossAlsFehler ? ArbeitszeitRegelSeverity.Fehler : ArbeitszeitRegelSeverity.Warnung,
                    ErstellePausenverstossMeldung(eintrag.Datum, auswertung, erforderlichePause),
                    darfUeberschriebenWerden: !einstellungen.PausenverstossAlsFehler,
                    istPauseMinuten: auswertung.AnrechenbarePauseMinuten,
                    sollPauseMinuten: erforderlichePause,
                    istNettoStunden: nettoStunden,
                    zeitraumVon: auswertung.ZeitraumBeginn,
                    zeitraumBis: auswertung.ZeitraumEnde));
            }
        }

        /// <summary>
        /// Builds the proposal of the break-correction dialog from an AZG_PAUSE_TOO_SHORT finding
        /// of the entry being saved: the missing minutes are added to this entry's own pause.
        /// </summary>
        public static PausenKorrekturVorschlag ErstellePausenKorrekturVorschlag(
            ArbeitszeitRegelViolation verstoss,
            DateTime datum,
            TimeSpan beginn,
            TimeSpan ende,
            int pauseMinuten)
        {
            // The counted pause comes from the finding when one is given, and that value can
            // include gaps between entries. Without a finding, this entry's own pause, clamped at
            // zero, is used.
            var erfasst = verstoss?.ErfasstePauseMinuten ?? Math.Max(0, pauseMinuten);
            var erforderlich = verstoss?.ErforderlichePauseMinuten ?? 0;
            // Example: counted 20 and required 30 leave 10 minutes missing, so an own pause of 15
            // is raised to 25. Only this entry changes; other entries of the day stay as they are.
            var fehlend = Math.Max(0, erforderlich - erfasst);
            var neuePause = pauseMinuten + fehlend;
            // Automatic creation is offered only when the new pause stays within 0 to 999 minutes
            // and CalculateEffectiveHours still returns a value for begin, end and the larger
            // pause. The hint text tells these two failure cases apart.
            var innerhalbBereich = neuePause >= 0 && neuePause <= 999;
            var kannAnlegen = innerhalbBereich && CalculateEffectiveHours(beginn, ende, neuePause).HasValue;

            return new PausenKorrekturVorschlag
            {
                Datum = datum.Date,
                NettoStunden = verstoss?.NettoStunden ?? 0m,
                ErfasstePauseMinuten = erfasst,
                ErforderlichePauseMinuten = erforderlich,
                FehlendePauseMinuten = fehlend,
                NeuePauseMinutenFuerAktuellenEintrag = neuePause,
                KannAutomatischAngelegtWerden = kannAnlegen,
                AutomatikHinweis = kannAnlegen
                    ? $"\"Pause anlegen\" erhöht die Pause dieses Eintrags von {pauseMinuten.ToString(CultureInfo.InvariantCulture)} auf {neuePause.ToString(CultureInfo.InvariantCulture)} Min. und speichert ihn."
                    : innerhalbBereich
                        ? "Mit der fehlenden Pause bliebe in diesem Eintrag keine Arbeitszeit übrig. Bitte den Eintrag manuell korrigieren."
                        : "Die Pause dieses Eintrags würde 999 Min. überschreiten. Bitte den Eintrag manuell korrigieren."
            };
        }

        /// <summary>
        /// Net hours are the sum of each entry's already rounded net hours, and explicit pauses are
        /// summed as well. The sorted windows give the gaps between consecutive entries and the
        /// earliest begin and latest end.
        /// </summary>
        private static TagesArbeitszeitAuswertung ErmittleTagesArbeitszeitAuswertung(IEnumerable<ZeiteintragRecord> tagesEintraege)
        {
            var intervalle = new List<ArbeitsIntervall>();
            decimal nettoStunden = 0m;
            int explizitePauseMinuten = 0;
            DateTime? frueheste = null;
            DateTime? spaeteste = null;

            // An entry without a complete window still adds its pause minutes, but it contributes
            // zero net hours and no interval.
            foreach (var z in tagesEintraege.Where(x => IstZeiteintrag(x.Typ)))
            {
                nettoStunden += BerechneNettoStunden(z);
                explizitePauseMinuten += Math.Max(0, z.PauseMinuten);

                DateTime start;
                DateTime? ende;
                string ignorierterFehler;
                if (TryErmittleZeitfenster(z, out start, out ende, out ignorierterFehler) && ende.HasValue)
                {
                    intervalle.Add(new ArbeitsIntervall(z, start, ende.Value, false));
                    if (!frueheste.HasValue || start < frueheste.Value)
                    {
                        frueheste = start;
                    }

                    if (!spaeteste.HasValue || ende.Value > spaeteste.Value)
                    {
                        spaeteste = ende.Value;
                    }
                }
            }

            // Sorting by start, then by end, makes each gap the distance from one entry's end to
            // the next entry's start.
            intervalle = intervalle
                .OrderBy(x => x.Start)
                .ThenBy(x => x.Ende)
                .ToList();

            int zwischenPauseMinuten = 0;
            for (var i = 0; i < intervalle.Count - 1; i++)
            {
                var zeitLuecke = intervalle[i + 1].Start - intervalle[i].Ende;
                // Touching or overlapping entries produce no gap.
                if (zeitLuecke <= TimeSpan.Zero)
                {
                    continue;
                }

                // Gaps are rounded to whole minutes away from zero, and only gaps of 15 minutes or
                // more count. For example, 08:00–12:00 and 12:20–16:00 add 20 minutes, a 10-minute
                // gap adds nothing, and 14.5 minutes rounds to 15 and counts.
                var zeitLueckeMinuten = (int)Math.Round(zeitLuecke.TotalMinutes, MidpointRounding.AwayFromZero);
                if (zeitLueckeMinuten < 15)
                {
                    continue;
                }

                // Hinweis: Lücken zwischen nacheinander erfassten Eintraegen zählen faktisch als
                // Unterbrechung/Pause.
                zwischenPauseMinuten += zeitLueckeMinuten;
            }

            // ZeitraumBeginn and ZeitraumEnde stay null when no entry of the day had a complete
            // window.
            return new TagesArbeitszeitAuswertung
            {
                NettoStunden = Math.Round(nettoStunden, 2, MidpointRounding.AwayFromZero),
                ExplizitePauseMinuten = Math.Max(0, explizitePauseMinuten),
                ZwischenEintraegenPauseMinuten = Math.Max(0, zwischenPauseMinuten),
                ZeitraumBeginn = frueheste,
                ZeitraumEnde = spaeteste
            };
        }

        /// <summary>
        /// The split into entry pauses and gaps is shown only when gaps contributed. Otherwise the
        /// recorded pause alone is reported as "erfasst".
        /// </summary>
        private static string ErstellePausenverstossMeldung(
            DateTime datum,
            TagesArbeitszeitAuswertung auswertung,
            int erforderlichePause)
        {
            if (auswertung.ZwischenEintraegenPauseMinuten > 0)
            {
                return
                    $"Pause am {datum.ToString("dd.MM.yyyy", GermanCulture)} zu kurz: anrechenbar {auswertung.AnrechenbarePauseMinuten.ToString(CultureInfo.InvariantCulture)} Min. (Eintragspausen {auswertung.ExplizitePauseMinuten.ToString(CultureInfo.InvariantCulture)} Min., Unterbrechungen zwischen Einträgen {auswertung.ZwischenEintraegenPauseMinuten.ToString(CultureInfo.InvariantCulture)} Min.), erforderlich {erforderlichePause.ToString(CultureInfo.InvariantCulture)} Min.";
            }

            return $"Pause am {datum.ToString("dd.MM.yyyy", GermanCulture)} zu kurz: erfasst {auswertung.ExplizitePauseMinuten.ToString(CultureInfo.InvariantCulture)} Min., erforderlich {erforderlichePause.ToString(CultureInfo.InvariantCulture)} Min.";
        }

        /// <summary>
        /// The thresholds are strict and checked from the top. Over 9 net hours returns the
        /// nine-hour value (default 45), over 6 returns the six-hour value (default 30), and 6.00
        /// or less needs no break. Non-positive settings fall back to these defaults.
        /// </summary>
        private static int ErmittleErforderlichePauseMinuten(decimal nettoStunden, ArbeitszeitRegelSettings einstellungen)
        {
            var pausePlusSechs = einstellungen.PauseAbSechsStundenMinuten <= 0 ? 30 : einstellungen.PauseAbSechsStundenMinuten;
            var pausePlusNeun = einstellungen.PauseAbNeunStundenMinuten <= 0 ? 45 : einstellungen.PauseAbNeunStundenMinuten;

            if (nettoStunden > 9m)
            {
                return pausePlusNeun;
            }

            if (nettoStunden > 6m)
            {
                return pausePlusSechs;
            }

            return 0;
        }

        private static void PruefeRuhezeit(
            ZeiteintragRecord eintrag,
            IReadOnlyList<ZeiteintragRecord> vorhandeneEintraege,
            ArbeitszeitRegelSettings einstellungen,
            ICollection<ArbeitszeitRegelViolation> verstoesse)
        {
            // Non-positive settings default to 11 hours of rest.
            var mindestRuhezeit = einstellungen.MindestruhezeitStunden <= 0m ? 11m : einstellungen.MindestruhezeitStunden;
            var mindestRuhezeitSpanne = TimeSpan.FromHours((double)mindestRuhezeit);

            var intervalle = new List<ArbeitsIntervall>();
            foreach (var vorhandenerEintrag in vorhandeneEintraege)
            {
                // Null records and the stored version of the entry itself are skipped.
                if (vorhandenerEintrag == null || vorhandenerEintrag.Id == eintrag.Id || !IstZeiteintrag(vorhandenerEintrag.Typ))
                {
                    continue;
                }

                DateTime start;
                DateTime? ende;
                string ignorierterFehler;
                if (TryErmittleZeitfenster(vorhandenerEintrag, out start, out ende, out ignorierterFehler) && ende.HasValue)
                {
                    intervalle.Add(new ArbeitsIntervall(vorhandenerEintrag, start, ende.Value, false));
                }
            }

            DateTime neuerStart;
            DateTime? neuesEnde;
            string neuerFehler;
            // An entry without a complete window is not added, so no pair includes it and no rest
            // finding results.
            if (TryErmittleZeitfenster(eintrag, out neuerStart, out neuesEnde, out neuerFehler) && neuesEnde.HasValue)
            {
                intervalle.Add(new ArbeitsIntervall(eintrag, neuerStart, neuesEnde.Value, true));
            }

            intervalle = intervalle
                .OrderBy(x => x.Start)
                .ThenBy(x => x.Ende)
                .ToList();

            for (var i = 0; i < intervalle.Count - 1; i++)
            {
                var vorher = intervalle[i];
                var nachher = intervalle[i + 1];
                // Only the entry's direct neighbours in time are checked, so pairs made of two
                // stored entries never produce a finding.
                if (!vorher.IstNeuerEintrag && !nachher.IstNeuerEintrag)
                {
                    continue;
                }

                // Neighbours with the same date are skipped here. Gaps within a day are handled by
                // the break check's gap counting instead.
                if (vorher.Eintrag.Datum.Date == nachher.Eintrag.Datum.Date)
                {
                    continue;
                }

                // Example: a stored entry ending at 22:00 and the new entry starting at 07:00 the
                // next day give 9 hours. That is below the default 11, so AZG_REST_LT_MINIMUM is
                // added.
                var ruhezeit = nachher.Start - vorher.Ende;
                if (ruhezeit >= mindestRuhezeitSpanne)
                {
                    continue;
                }

                verstoesse.Add(CreateViolation(
                    "AZG_REST_LT_MINIMUM",
                    einstellungen.RuhezeitverstossAlsFehler ? ArbeitszeitRegelSeverity.Fehler : ArbeitszeitRegelSeverity.Warnung,
                    $"Ruhezeit zwischen {vorher.Ende.ToString("dd.MM.yyyy HH:mm", GermanCulture)} und {nachher.Start.ToString("dd.MM.yyyy HH:mm", GermanCulture)}: {FormatiereZeitspanne(ruhezeit)} statt mindestens {FormatiereStunden(mindestRuhezeit)} Std.",
                    darfUeberschriebenWerden: !einstellungen.RuhezeitverstossAlsFehler));
            }
        }

        private static void PruefeSonnUndFeiertag(
            ZeiteintragRecord eintrag,
            IReadOnlyList<ZeiteintragRecord> vorhandeneEintraege,
            ArbeitszeitRegelSettings einstellungen,
            ICollection<ArbeitszeitRegelViolation> verstoesse)
        {
            // Only the entry's Datum is tested, not the date its end rolls into. A holiday is
            // recognised solely by another stored entry of type Feiertag on that date.
            var istSonntag = eintrag.Datum.DayOfWeek == DayOfWeek.Sunday;
            var feiertag = vorhandeneEintraege.Any(x =>
                x.Id != eintrag.Id &&
                x.Datum.Date == eintrag.Datum.Date &&
                string.Equals(x.Typ, "Feiertag", StringComparison.OrdinalIgnoreCase));

            if (!istSonntag && !feiertag)
            {
                return;
            }

            // When both apply, the code is AZG_HOLIDAY_WORK with the combined label. A Sunday
            // alone yields AZG_SUNDAY_WORK.
            var bezeichnung = istSonntag && feiertag
                ? "Sonn-/Feiertagsarbeit"
                : istSonntag
                    ? "Sonntagsarbeit"
                    : "Feiertagsarbeit";

            verstoesse.Add(CreateViolation(
                feiertag ? "AZG_HOLIDAY_WORK" : "AZG_SUNDAY_WORK",
                einstellungen.SonnFeiertagAlsFehler ? ArbeitszeitRegelSeverity.Fehler : ArbeitszeitRegelSeverity.Warnung,
                $"{bezeichnung} am {eintrag.Datum.ToString("dd.MM.yyyy", GermanCulture)} erfasst. Ausnahme/Ersatzruhe prüfen.",
                darfUeberschriebenWerden: !einstellungen.SonnFeiertagAlsFehler));
        }

        private static void PruefeNachtarbeit(
            ZeiteintragRecord eintrag,
            ArbeitszeitRegelSettings einstellungen,
            DateTime start,
            DateTime ende,
            ICollection<ArbeitszeitRegelViolation> verstoesse)
        {
            // Unlike the other checks, a night finding is always a warning that may be overridden.
            if (!einstellungen.NachtarbeitPruefen)
            {
                return;
            }

            // The window bounds come from the settings as minutes after midnight, with 23:00 and
            // 06:00 passed as minute counts in the second argument.
            var nachtVon = MinutenZuTimeSpan(einstellungen.NachtarbeitVonMinuten, 23 * 60);
            var nachtBis = MinutenZuTimeSpan(einstellungen.NachtarbeitBisMinuten, 6 * 60);

            if (!UeberschneidetNachtfenster(start, ende, nachtVon, nachtBis))
            {
                return;
            }

            // The message shows the configured window, not the part of the entry that overlapped
            // it.
            verstoesse.Add(CreateViolation(
                "AZG_NIGHT_WORK",
                ArbeitszeitRegelSeverity.Warnung,
                $"Nachtarbeit im Zeitraum {nachtVon.ToString("hh\\:mm", CultureInfo.InvariantCulture)} - {nachtBis.ToString("hh\\:mm", CultureInfo.InvariantCulture)} erkannt. Ausgleich/Zuschlag prüfen.",
                darfUeberschriebenWerden: true));
        }

        private static bool UeberschneidetNachtfenster(DateTime start, DateTime ende, TimeSpan nachtVon, TimeSpan nachtBis)
        {
            // Tests every daily night window that could touch the span, starting with the window
            // that opens on the day before the start. This catches a window that began the
            // previous evening.
            for (var tag = start.Date.AddDays(-1); tag <= ende.Date; tag = tag.AddDays(1))
            {
                var fensterStart = tag.Add(nachtVon);
                var fensterEnde = tag.Add(nachtBis);
                // A window whose end is not after its start wraps past midnight, and equal bounds
                // give a 24-hour window.
                if (nachtBis <= nachtVon)
                {
                    fensterEnde = fensterEnde.AddDays(1);
                }

                // The overlap test is half-open: an entry ending exactly at the window start, or
                // starting exactly at its end, does not count. With 23:00–06:00, an entry from
                // 05:00 to 13:00 overlaps the window that opened the evening before, while
                // 06:00–14:00 does not.
                if (start < fensterEnde && ende > fensterStart)
                {
                    return true;
                }
            }

            return false;
        }

        private static decimal BerechneNettoStunden(ZeiteintragRecord eintrag)
        {
            DateTime start;
            DateTime? ende;
            string ignorierterFehler;
            if (!TryErmittleZeitfenster(eintrag, out start, out ende, out ignorierterFehler) || !ende.HasValue)
            {
                return 0m;
            }

            // Example: 08:00–16:30 with a 30-minute pause gives 8.00 hours. A negative pause
            // counts as zero, and a pause longer than the span yields 0 instead of a negative
            // value.
            var nettoSpanne = ende.Value - start - TimeSpan.FromMinutes(Math.Max(0, eintrag.PauseMinuten));
            if (nettoSpanne < TimeSpan.Zero)
            {
                return 0m;
            }

            // The result is rounded to two decimals away from zero, so 7 h 20 min becomes 7.33.
            return Math.Round((decimal)nettoSpanne.TotalHours, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Combines Datum with Beginn and Ende into absolute times. Non-time entries fail without a
        /// message, and a missing begin fails with one. A missing end succeeds with ende null, so
        /// callers that need a closed window must also test ende.HasValue.
        /// </summary>
        private static bool TryErmittleZeitfenster(ZeiteintragRecord eintrag, out DateTime start, out DateTime? ende, out string fehler)
        {
            start = default;
            ende = null;
            fehler = null;

            if (!IstZeiteintrag(eintrag.Typ))
            {
                return false;
            }

            if (!eintrag.Beginn.HasValue)
            {
                fehler = "Beginn muss angegeben werden.";
                return false;
            }

            start = eintrag.Datum.Date.Add(eintrag.Beginn.Value);
            if (!eintrag.Ende.HasValue)
            {
                return true;
            }

            var e = eintrag.Datum.Date.Add(eintrag.Ende.Value);
            // An end earlier than the begin is read as the next day, so 22:00–06:00 becomes eight
            // hours ending the following morning. An end equal to the begin is not rolled over and
            // fails below.
            if (e < start)
            {
                e = e.AddDays(1);
            }

            if (e <= start)
            {
                fehler = "Ende muss nach Beginn liegen.";
                return false;
            }

            ende = e;
            return true;
        }

        /// <summary>
        /// Maps the four listed types case-insensitively to their canonical spelling; anything
        /// else, including null, becomes Arbeit.
        /// </summary>
        private static string NormalizeEntryType(string typ)
        {
            if (string.Equals(typ, "Gleitzeit", StringComparison.OrdinalIgnoreCase))
            {
                return "Gleitzeit";
            }

            if (string.Equals(typ, "Urlaub", StringComparison.OrdinalIgnoreCase))
            {
                return "Urlaub";
            }

            if (string.Equals(typ, "Krank", StringComparison.OrdinalIgnoreCase))
            {
                return "Krank";
            }

            if (string.Equals(typ, "Feiertag", StringComparison.OrdinalIgnoreCase))
            {
                return "Feiertag";
            }

            return "Arbeit";
        }

        /// <summary>
        /// Accepts Arbeit, Gleitzeit, Urlaub and Krank in any casing. Feiertag is not accepted
        /// here, although NormalizeEntryType maps it.
        /// </summary>
        private static bool IsSupportedEntryType(string typ)
        {
            return string.Equals(typ, "Arbeit", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(typ, "Gleitzeit", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(typ, "Urlaub", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(typ, "Krank", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only these two types count as worked time for the rule checks and day totals; null gives
        /// false.
        /// </summary>
        private static bool IstZeiteintrag(string typ)
        {
            return string.Equals(typ, "Arbeit", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(typ, "Gleitzeit", StringComparison.OrdinalIgnoreCase);
        }

        private static string ErstelleMitarbeitermodulNotiz(string basisText, IReadOnlyList<ArbeitszeitRegelViolation> pruefung)
        {
            var basis = string.IsNullOrWhiteSpace(basisText) ? "Mitarbeitermodul" : basisText.Trim();
            // Warning codes are trimmed and deduplicated case-insensitively, keeping first-seen
            // order, and error findings are left out. Example result: "Mitarbeitermodul |
            // Arbeitszeitregeln nach Warnhinweis bestätigt: AZG_NIGHT_WORK", cut to 500 characters
            // if longer.
            var regelCodes = (pruefung ?? Array.Empty<ArbeitszeitRegelViolation>())
                .Where(x => x != null && x.Severity == ArbeitszeitRegelSeverity.Warnung && !string.IsNullOrWhiteSpace(x.Code))
                .Select(x => x.Code.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (regelCodes.Count == 0)
            {
                return basis;
            }

            var notiz = basis + " | Arbeitszeitregeln nach Warnhinweis bestätigt: " + string.Join(", ", regelCodes);
            return notiz.Length <= 500
                ? notiz
                : notiz.Substring(0, 500);
        }

        private static async Task<int?> ErmittleLetzteMySqlInsertIdAsync(DbConnection connection, DbTransaction transaction)
        {
            using (var command = CreateCommand(connection, transaction))
            {
                command.CommandType = CommandType.Text;
                // In MySQL, LAST_INSERT_ID reports the last auto-increment value generated on the
                // same connection, so this must run on the connection of the preceding insert. A
                // null or DBNull result gives null.
                command.CommandText = "SELECT LAST_INSERT_ID();";
                var ergebnis = await command.ExecuteScalarAsync().ConfigureAwait(false);
                return ergebnis == null || ergebnis == DBNull.Value
                    ? (int?)null
                    : Convert.ToInt32(ergebnis, CultureInfo.InvariantCulture);
            }
        }

        private static async Task SpeichereRegeluebersteuerungImAuditAsync(
            DbConnection connection,
            DbTransaction transaction,
            DatabaseProvider provider,
            int mitarbeiterId,
            int? eintragId,
            DateTime datum,
            IReadOnlyList<ArbeitszeitRegelViolation> pruefung)
        {
            // Only warning findings are audited, and without any, nothing is written.
            var warnungen = (pruefung ?? Array.Empty<ArbeitszeitRegelViolation>())
                .Where(x => x != null && x.Severity == ArbeitszeitRegelSeverity.Warnung)
                .ToList();

            if (warnungen.Count == 0)
            {
                return;
            }

            try
            {
                // When the audit table check returns false, the method returns without writing.
                if (!await IstAuditProtokollKompatibelAsync(connection, transaction, provider).ConfigureAwait(false))
                {
                    return;
                }

                var mitarbeiterName = await LadeMitarbeiterNameAsync(connection, transaction, provider, mitarbeiterId)
                    .ConfigureAwait(false);

                using (var command = CreateCommand(connection, transaction))
                {
                    command.CommandType = CommandType.Text;
                    command.CommandText =
                        "INSERT INTO AuditProtokoll\n" +
                        "(Zeitpunkt, BenutzerMitarbeiterId, BenutzerName, BetroffenerMitarbeiterId, BetroffenerMitarbeiterName,\n" +
                        " Aktion, Entitaet, EntitaetId, Datum, AlterWert, NeuerWert, Begruendung, RegelCodes)\n" +
                        "VALUES\n" +
                        "(@zeitpunkt, @benutzerMitarbeiterId, @benutzerName, @betroffenerMitarbeiterId, @betroffenerMitarbeiterName,\n" +
                        " @aktion, @entitaet, @entitaetId, @datum, @alterWert, @neuerWert, @begruendung, @regelCodes);";

                    // The timestamp is local time. The same employee id and name fill both the
                    // acting-user and affected-person columns.
                    AddParameter(command, "@zeitpunkt", DateTime.Now);
                    AddParameter(command, "@benutzerMitarbeiterId", mitarbeiterId);
                    AddParameter(command, "@benutzerName", mitarbeiterName);
                    AddParameter(command, "@betroffenerMitarbeiterId", mitarbeiterId);
                    AddParameter(command, "@betroffenerMitarbeiterName", mitarbeiterName);
                    AddParameter(command, "@aktion", "Regel übersteuert");
                    AddParameter(command, "@entitaet", "Zeiteintrag");
                    // A missing or non-positive entry id is stored as NULL.
                    AddParameter(command, "@entitaetId", eintragId.HasValue && eintragId.Value > 0 ? (object)eintragId.Value : DBNull.Value);
                    AddParameter(command, "@datum", datum.Date);
                    AddParameter(command, "@alterWert", string.Empty);
                    // NeuerWert holds one "code: message" line per warning, repeats included,
                    // while RegelCodes lists each non-blank code once.
                    AddParameter(command, "@neuerWert", string.Join(Environment.NewLine, warnungen.Select(x => x.Code + ": " + x.Meldung)));
                    AddParameter(command, "@begruendung", "Vom Mitarbeiter im Mitarbeitermodul nach Warnhinweis ausdrücklich bestätigt.");
                    AddParameter(command, "@regelCodes", string.Join(", ", warnungen.Select(x => x.Code).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase)));
                    await command.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
            }
            catch
            {
                // Der fachliche Eintrag wurde bereits erfolgreich gespeichert. Ein Auditfehler darf
                // die Erfassung nicht rückwirkend als fehlgeschlagen melden.
            }
        }
    }
}

/*
 * Holds a selectable project whose display name falls back to a placeholder when there is no real
 * id. It also limits project work-location values and checks a location against a project's
 * allowed setting.
 */
namespace ArbeitszeiterfassungMA.Models
{
    public sealed class ProjektOption
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool Aktiv { get; set; }

        public string Anzeigename
        {
            // Any Id of zero or below is shown as "kein Projekt", whatever Name holds.
            get { return Id <= 0 ? "kein Projekt" : Name; }
        }

        public override string ToString()
        {
            return Anzeigename;
        }
    }

    /// <summary>
    /// Datenbank-/UI-Werte für zulässige Projekt-Arbeitsorte.
    /// 
    /// 0 = vor Ort
    /// 1 = Homeoffice
    /// 2 = beides möglich
    /// </summary>
    public static class ProjektArbeitsortHelper
    {
        public const int VorOrt = 0;
        public const int Homeoffice = 1;
        public const int Beides = 2;

        /// <summary>
        /// Unknown values fall back to VorOrt. For example, 7 or -1 both become 0.
        /// </summary>
        public static int Normalisieren(int wert)
        {
            switch (wert)
            {
                case Homeoffice:
                    return Homeoffice;

                case Beides:
                    return Beides;

                default:
                    return VorOrt;
            }
        }

        /// <summary>
        /// The actual location is normalized by ArbeitsortHelper, which knows only 0 and 1. So an
        /// actual value of 2 counts as VorOrt: an allowed value of 1 with an actual value of 2
        /// returns false, while an allowed value of 2 accepts any input.
        /// </summary>
        public static bool IstErlaubt(int arbeitsortErlaubt, int arbeitsort)
        {
            var erlaubt = Normalisieren(arbeitsortErlaubt);
            var ist = ArbeitsortHelper.Normalisieren(arbeitsort);

            return erlaubt == Beides || erlaubt == ist;
        }
    }
}

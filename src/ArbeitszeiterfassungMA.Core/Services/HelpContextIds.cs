/*
 * Fixed WinForms help context numbers for each window of the employee application, numbered
 * consecutively from 200. Keep the values stable so that help lookups stay linked.
 */
namespace ArbeitszeiterfassungMA.Services
{
    public static class HelpContextIds
    {
        // Feste WinForms-HelpContextIds der Mitarbeiteranwendung.
        public const int MitarbeiterHauptfenster = 200;
        public const int MitarbeiterAnmeldung = 201;
        public const int MitarbeiterErfassung = 202;
        public const int MitarbeiterHistorie = 203;
        public const int MitarbeiterEinstellungen = 204;
        public const int MitarbeiterUrlaubszeitraum = 205;
        public const int MitarbeiterPausenkorrektur = 206;
    }
}

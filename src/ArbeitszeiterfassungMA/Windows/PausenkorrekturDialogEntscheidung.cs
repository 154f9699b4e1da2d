/*
 * Lists the choices a user can make in the pause-correction dialog.
 */
namespace ArbeitszeiterfassungMA.Windows
{
    public enum PausenkorrekturDialogEntscheidung
    {
        Abbrechen,
        PauseAnlegen,
        OhneKorrekturSpeichern
    }
}

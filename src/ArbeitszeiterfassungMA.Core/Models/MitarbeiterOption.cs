/*
 * Represents an employee with daily and monthly target hours, a primary home-office flag, and a
 * working-time check flag that defaults to on.
 */
namespace ArbeitszeiterfassungMA.Models
{
    public sealed class MitarbeiterOption
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public decimal TagesStunden { get; set; }
        public decimal MonatsStunden { get; set; }
        public bool PrimaerHomeoffice { get; set; }
        public bool ArbeitszeitpruefungAktiv { get; set; } = true;

        /// <summary>
        /// A null Name shows as an empty string.
        /// </summary>
        public override string ToString() => Name ?? string.Empty;
    }
}

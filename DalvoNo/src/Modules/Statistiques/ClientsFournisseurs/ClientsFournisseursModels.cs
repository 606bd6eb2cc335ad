/*
 * Plain data holders for the clients and suppliers statistics page. They carry account balances
 * with an optional ceiling, supplier due dates with their delay, and summary totals. Each class
 * adds read-only string properties that format its numbers for display, so bindings never format
 * anything themselves.
 */
using System;

namespace DalvoNo.Modules.Statistiques.ClientsFournisseurs
{
    public class CompteSolde
    {
        public string Nom { get; set; }
        public decimal Solde { get; set; }
        public decimal Plafond { get; set; }
        public bool Depassement { get; set; }
        public string SoldeStr => $"{Solde:N2}";
        /// <summary>
        /// A ceiling of zero or less shows a dash rather than "0". For example, 150000 shows as
        /// "150 000" in a French culture, and 0 shows as "—".
        /// </summary>
        public string PlafondStr => Plafond > 0 ? $"{Plafond:N0}" : "—";
    }

    public class EcheanceFournisseur
    {
        public string Nom { get; set; }
        public decimal Solde { get; set; }
        public DateTime Echeance { get; set; }
        public int JoursRetard { get; set; }
        public bool EstDepassee { get; set; }
        public string SoldeStr => $"{Solde:N2}";
        public string EcheanceStr => Echeance.ToString("dd/MM/yyyy");
        /// <summary>
        /// An overdue date shows as "+12 j". One that is not yet due shows as "J12", using the same
        /// day count.
        /// </summary>
        public string EtatStr => EstDepassee ? $"+{JoursRetard} j" : $"J{JoursRetard}";
    }

    public class ClientsFournisseursKpis
    {
        public decimal TotalCreances { get; set; }
        public int NbDebiteurs { get; set; }
        public int NbDepassementPlafond { get; set; }
        public decimal TotalDettes { get; set; }
        public int NbCrediteurs { get; set; }
        public decimal MontantEcheancesDepassees { get; set; }
        public int NbEcheancesDepassees { get; set; }

        public string TotalCreancesStr => $"{TotalCreances:N0} DA";
        public string TotalDettesStr => $"{TotalDettes:N0} DA";
        public string MontantEcheancesDepasseesStr => $"{MontantEcheancesDepassees:N0} DA";
        /// <summary>
        /// Receivables minus payables, so a negative value means the business owes more than it is
        /// owed. For example, 800000 − 1200000 gives −400000.
        /// </summary>
        public decimal PositionNette => TotalCreances - TotalDettes;
        public string PositionNetteStr => $"{PositionNette:N0} DA";
    }
}

/*
 * Read-only row for one client's purchases of a product: init-only raw totals plus computed
 * display strings for name, phone, quantity, amount, purchase count and last date.
 */
namespace DalvoNo.Modules.Produits
{
    /// <summary>DTO pour historique clients par produit</summary>
    public class ClientAchatDto
    {
        public int ClientId { get; init; }
        public string? Nom { get; init; }
        public string? Prenom { get; init; }
        public string? Telephone { get; init; }

        public string NomComplet
        {
            get
            {
                // Trimming removes the stray space when Nom or Prenom is missing; if both are
                // blank, ClientId 42 yields "Client #42".
                var full = ((Nom ?? "") + " " + (Prenom ?? "")).Trim();
                return string.IsNullOrWhiteSpace(full) ? $"Client #{ClientId}" : full;
            }
        }

        public string TelephoneStr => !string.IsNullOrWhiteSpace(Telephone) ? Telephone : "";

        public decimal TotalQte { get; init; }
        public string TotalQteStr => $"{TotalQte:0.##} u.";

        public decimal TotalMontant { get; init; }
        /// <summary>
        /// Zero or negative amounts show as an empty string.
        /// </summary>
        public string TotalMontantStr => TotalMontant > 0 ? $"{TotalMontant:0.00} DA" : "";

        public int NbVentes { get; init; }
        /// <summary>
        /// Any count of 1 or less, including 0, reads "1 achat".
        /// </summary>
        public string NbVentesStr => NbVentes > 1 ? $"{NbVentes} achats" : "1 achat";

        public DateTime DernierAchat { get; init; }
        public string DernierAchatStr => DernierAchat.ToString("dd/MM/yyyy");

        public string Resume => NbVentesStr + " · dernier " + DernierAchatStr;
    }
}

/*
 * Display row for one stock movement of a product: raw date, type, quantity, lot, expiry and
 * price, with formatted strings derived from them.
 */
namespace DalvoNo.Modules.Produits
{
    /// <summary>DTO pour les mouvements grossistiques (Entrée = fourni, Vente = consommé)</summary>
    public class MouvementDto
    {
        public DateTime Date { get; init; }
        /// <summary>"Entrée" (achat/fourni), "Vente" (consommé) ou "Retour"</summary>
        public string? Type { get; init; }
        public decimal Qte { get; init; }
        public string? Lot { get; init; }
        public DateTime? Expiration { get; init; }
        public decimal Prix { get; init; }

        public string DateStr => Date.ToString("dd/MM/yyyy");
        /// <summary>
        /// The sign comes from Type, not from Qte: Entrée 5 gives "+5", Vente 5 gives "-5", Retour
        /// -3 gives "+3"; any other or null type prints Qte unchanged.
        /// </summary>
        public string QteStr => Type switch
                                 {
                                     "Entrée" => $"+{Qte:0.##}",
                                     "Vente" => $"-{Qte:0.##}",
                                     "Retour" => $"+{Math.Abs(Qte):0.##}",
                                     _ => Qte.ToString("0.##")
                                 };
        /// <summary>
        /// Zero or negative prices show as an empty string.
        /// </summary>
        public string PrixStr => Prix > 0 ? $"{Prix:0.00} DA" : "";
        /// <summary>
        /// Empty without a lot; with an expiry it appends month and two-digit year, otherwise just
        /// "Lot A1".
        /// </summary>
        public string LotStr => string.IsNullOrWhiteSpace(Lot) ? "" : Expiration.HasValue ? $"Lot {Lot} · Exp {Expiration:MM/yy}" : "Lot " + Lot;
    }
}

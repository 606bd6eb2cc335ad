/*
 * Read-only row of a product's purchase history that formats its values for display and picks an
 * origin label. The label is the supplier for a supplier entry; otherwise it is the stock-return
 * reason, then the counterpart, then the origin, in that order.
 */
using System;

namespace DalvoNo.Modules.Stock.LigneEntrees
{
    public class AchatHistoriqueDto
    {
        public DateTime Date { get; init; }
        public string? Fournisseur { get; init; }
        public decimal Qte { get; init; }
        public decimal PrixAchat { get; init; }
        public decimal PrixVente { get; init; }
        public decimal MargePourcent { get; init; }
        public bool EstFournisseur { get; init; }
        public string? Origine { get; init; }
        public string? Contrepartie { get; init; }
        public string? Observation { get; init; }
        public string? EntreeObservation { get; init; }
        /// <summary>
        /// The only property with a public setter, so it can be flagged after the rows are built.
        /// </summary>
        public bool IsLatest { get; set; }

        public bool IsMargePositive => MargePourcent > 0;

        public string DateStr => Date.ToString("dd/MM/yyyy");
        public string OrigineStr
        {
            get
            {
                // A supplier entry shows only the supplier, or a dash when that name is blank.
                if (EstFournisseur)
                    return string.IsNullOrWhiteSpace(Fournisseur) ? "—" : Fournisseur;

                // Une reprise de stock.
                string? motif = Models.RepriseStock.Origine(Observation, EntreeObservation);
                if (!string.IsNullOrEmpty(motif))
                    return string.IsNullOrWhiteSpace(Origine) ? motif : $"{Origine} · {motif}";

                if (!string.IsNullOrWhiteSpace(Contrepartie))
                    return $"{Origine} · {Contrepartie}";

                return string.IsNullOrWhiteSpace(Origine) ? "—" : Origine;
            }
        }
        public string QteStr => $"{Qte:0.##}";
        public string PrixAchatStr => $"{PrixAchat:0.00}";
        public string PrixVenteStr => $"{PrixVente:0.00}";
        /// <summary>
        /// MargePourcent is held as a fraction: 0.256 becomes "25.6 %", with the decimal separator
        /// of the current culture.
        /// </summary>
        public string MargeStr => $"{MargePourcent * 100:0.#} %";
    }
}

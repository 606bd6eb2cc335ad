namespace DalvoNo.Models
{
    /// <summary>Client ayant acheté un produit en quantité : dernier achat
    /// + total acheté, pour proposer la prévente ou une réservation.</summary>
    public class GrandConsommateurEntry
    {
        /// <summary>
        /// Rows are for display only, and every Str property formats a stored value.
        /// </summary>
        public string Client { get; set; }
        public decimal DerniereQte { get; set; }
        public DateTime DerniereFois { get; set; }
        public decimal QteTotale { get; set; }
        /// <summary>
        /// Fixed day-first format regardless of culture, for example 05/03/2024.
        /// </summary>
        public string DerniereFoisStr => DerniereFois.ToString("dd/MM/yyyy");
        public string DerniereQteStr => DerniereQte.ToString("0.##");
        public string QteTotaleStr => QteTotale.ToString("0.##");
    }
}

/*
 * Display row for one equivalent product, holding stock, daily rotation and net price, with labels
 * derived from them.
 */
namespace DalvoNo.Models
{
    /// <summary>Ligne equivalents produit : fiche stock +
    /// prix net centrale + type.</summary>
    public class EquivalentEntry
    {
        private const decimal JoursParMois = 30m;
        public Guid ProduitId { get; set; }
        public string NomProduit { get; set; }
        public string Fabricant { get; set; }
        public decimal QteStock { get; set; }
        public bool EnStock => QteStock > 0m;
        public decimal Rotation { get; set; }
        /// <summary>
        /// Rotation is per day, so 0.5 gives 15 per month (30-day month) and 3.5 per week.
        /// </summary>
        public decimal RotationMensuelle => Rotation * JoursParMois;
        public decimal RotationHebdo => Rotation * 7m;
        public decimal QteACommander { get; set; }
        public decimal PrixNet { get; set; }
        /// <summary>
        /// A zero or negative price shows as "net —".
        /// </summary>
        public string PrixNetStr => PrixNet > 0 ? "net " + PrixNet.ToString("N2", System.Globalization.CultureInfo.CurrentCulture) : "net —";
        public string TypeLabel { get; set; }
    }
}

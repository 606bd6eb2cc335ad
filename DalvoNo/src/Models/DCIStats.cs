namespace DalvoNo.Models
{
    /// <summary>
    /// Snapshot calculé des métriques par DCI — matérialisé par le job
    /// de compute pour la perf des vues (dashboard, SavGlobal, etc.).
    /// </summary>
    public class DCIStats
    {
        /// <summary>
        /// One row per DCI; the values are correct only as of LastComputed.
        /// </summary>
        public int DCIId { get; set; }

        /// <summary>Somme des quantités en stock (alive + non périmé) sur tous les produits de la DCI</summary>
        public decimal QteStockTotale { get; set; }

        /// <summary>Unités vendues sur les 30 derniers jours, tous produits confondus</summary>
        public decimal UnitesVendues30J { get; set; }

        /// <summary>UnitesVendues30J / 30 — vélocité moyenne quotidienne de la DCI</summary>
        public decimal VelociteTotale { get; set; }

        /// <summary>Nombre de produits en IsGeneric=true</summary>
        public int NombreGeneriques { get; set; }

        public DateTime LastComputed { get; set; }
    }
}

using DalvoNo.Modules.Configurations.Parametres.Services;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes.Services
{
    public sealed class CentraleOptions
    {
        /// <summary>
        /// Read live from the parameter cache on every access, so settings changes apply without
        /// rebuilding the options.
        /// </summary>
        public int DelaiLivraisonJours => ParametresCache.Current.DelaiLivraisonJours;
        public int StockSecuriteJours => ParametresCache.Current.StockSecuriteJours;
        /// <summary>
        /// For example, 3 delivery days plus 7 safety days give a target coverage of 10 days.
        /// </summary>
        public int CouvertureViseeJours => DelaiLivraisonJours + StockSecuriteJours;

        public int DrainIntervalSeconds { get; set; } = 30;
        public int DrainBatchSize { get; set; } = 500;
        /// <summary>Nombre de produits traités par lot lors du FullPass.</summary>
        public int FullPassChunkSize { get; set; } = 2000;
        /// <summary>Heure locale du FullPass nocturne (filet de sécurité, une fois par jour).</summary>
        public int NightlyFullPassHour { get; set; } = 2;
    }
}

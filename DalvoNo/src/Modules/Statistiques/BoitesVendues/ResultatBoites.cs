/*
 * Groups one result: totals, optional comparison totals, and row lists per supplier, client,
 * product, DCI and day, all set by callers through public setters.
 */
using System.Collections.Generic;

namespace DalvoNo.Modules.Statistiques.BoitesVendues
{
    public sealed class ResultatBoites
    {
        public TotauxBoites Totaux { get; set; } = new();
        /// <summary>
        /// Unlike Totaux, which starts as an empty instance, this may be null, so readers must
        /// check it before use.
        /// </summary>
        public TotauxBoites? TotauxComparaison { get; set; }
        /// <summary>
        /// Each list starts empty, so it can be enumerated without a null check unless a caller
        /// assigns null.
        /// </summary>
        public List<BoitesFournisseurRow> Fournisseurs { get; set; } = new();
        public List<BoitesClientRow> Clients { get; set; } = new();
        public List<BoitesProduitRow> Produits { get; set; } = new();
        public List<BoitesDciRow> Dcis { get; set; } = new();
        public List<BoitesJourBrut> Jours { get; set; } = new();
        public bool ProduitsTronques { get; set; }
    }
}

using System;
using DalvoNo.Models;

namespace DalvoNo.Modules.Sorties.Ventes.VenteChifa
{
    /// <summary>
    /// Valeur ajoutée d'un lot dans le scoring legacy Chifa :
    /// MargeReelle + majoration locale + bonus générique, en DA.
    ///
    /// ⚠️ Ce scoring n'intègre PAS la majoration TarifRef (relative à
    /// l'ordonnance et non au lot) ; il sert au scoring legacy / dialogue lot.
    /// La sélection bénéfice-optimal des lots de la facture passe par
    /// <see cref="ChifaLotSelectorService.ChoisirMeilleursLots"/>.
    /// </summary>
    public static class LigneEntreeSetChifaExtensions
    {
        /// <summary>
        /// Score for a single lot in DA. The local rate 0.20 and the generic bonus 15 are literals
        /// here and do not follow ChifaRates, so this score can differ from the selector.
        /// </summary>
        public static decimal ScoreChifaLot(this LigneEntreeSet lot, decimal tauxRemboursement)
        {
            var taux = tauxRemboursement;
            var med = lot.Produit as SPMedicament;
            var tarifRef = med?.TarifRef ?? 0M;
            var prix = ChifaLotSelectorService.PrixLigneCnas(lot);
            // Same TarifRef cap as the selector's reimbursement base, applied to one box rather
            // than to the line quantity.
            var prixCap = tarifRef > 0 && prix > tarifRef ? tarifRef : prix;
            var majPharmacieLocale = med?.IsLocal == true && med?.Remboursable == true
                ? Math.Round(prixCap * taux * 0.20M, 2)
                : 0M;

            // The generic bonus applies to any "G" product, without checking that a princeps was
            // prescribed.
            return lot.MargeReelle
                 + majPharmacieLocale
                 + (med?.Generic == "G" ? 15.00M : 0M);
        }
    }
}

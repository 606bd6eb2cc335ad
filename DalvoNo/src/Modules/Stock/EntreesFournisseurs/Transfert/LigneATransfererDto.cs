using System;
using System.Collections.Generic;
using Prism.Mvvm;
using DalvoNo.Models;

namespace DalvoNo.Modules.Stock.EntreesFournisseurs.Transfert
{
    /// <summary>Une ligne d'entrée telle qu'elle apparaît dans la boîte de transfert, cochable.</summary>
    public sealed class LigneATransfererDto : BindableBase
    {
        /// <summary>
        /// Backing field for IsSelected, so the setter can raise change notification.
        /// </summary>
        private bool _isSelected;

        public int LigneId { get; set; }
        public string Produit { get; set; }
        public string Lot { get; set; }
        public DateTime? Expiration { get; set; }
        public decimal Qte { get; set; }
        /// <summary>Le lot porte un avoir auprès de son fournisseur : il ne peut pas partir ailleurs.</summary>
        public bool SousAvoir { get; set; }

        // Les deux coûts de revient possibles de la ligne : le transfert choisit le bon selon
        // la remise globale de l'entrée qui accueille la ligne.
        public decimal ApportHorsRemiseGlobale { get; set; }
        public decimal ApportSousRemiseGlobale { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            // SetProperty raises PropertyChanged only when the value changes, which keeps the
            // checkbox and anything bound to the selection in step.
            set => SetProperty(ref _isSelected, value);
        }

        /// <summary>Ce que la ligne apporte au net de l'entrée qui l'accueille.</summary>
        public decimal Apport(bool remiseGlobale) => remiseGlobale ? ApportSousRemiseGlobale : ApportHorsRemiseGlobale;

        /// <summary>Détails d'affichage : lot, péremption, quantité.</summary>
        public string Details
        {
            get
            {
                var parties = new List<string>();
                // Lot and expiry are left out when absent, but the quantity always appears, so the
                // text is never empty.
                if (!string.IsNullOrWhiteSpace(Lot))
                {
                    parties.Add($"Lot {Lot}");
                }
                if (Expiration is { } expiration)
                {
                    parties.Add($"{expiration:MM/yyyy}");
                }
                // "0.##" drops trailing zeros: a quantity of 12.50 shows as "Qté 12,5" under a
                // French culture.
                parties.Add($"Qté {Qte:0.##}");
                return string.Join(" · ", parties);
            }
        }

        /// <summary>Coût de revient de la ligne avant d'être transférée : son poids dans le net de l'entrée d'origine.</summary>
        public decimal Net => ApportHorsRemiseGlobale;
    }
}

using System;

namespace DalvoNo.Models
{
    public class PromotionGrossisteSet
    {
        /// <summary>
        /// Une offre fournisseur sans date de fin saisie expire par défaut après ce nombre de jours
        /// à compter de sa création (cf. <see cref="EstValable"/>).
        /// </summary>
        public const int DureeSansFinJours = 30;

        public int Id { get; set; }
        public Guid FournisseurId { get; set; }
        public Guid ProduitId { get; set; }

        public TypeBonus TypeBonus { get; set; }
        public decimal ValeurBonus { get; set; }
        public decimal BoitesPayees { get; set; }
        public decimal PalierMin { get; set; }
        public decimal RemiseSupplementaire { get; set; }
        public decimal? PrixTarif { get; set; }

        /// <summary>
        /// <c>null</c> ⇒ sans date de fin saisie : l'offre reste valable
        /// <see cref="DureeSansFinJours"/> jours à partir de <see cref="DateCreation"/>,
        /// cf. <see cref="EstValable"/>.
        /// </summary>
        public DateTime? DateFin { get; set; }
        public DateTime DateCreation { get; set; }

        /// <summary>
        /// Vrai si l'offre est encore valable à la date <paramref name="aujourdhui"/> :
        /// date de fin saisie ⇒ valable tant qu'elle n'est pas dépassée ; sinon
        /// <see cref="DateCreation"/> + <see cref="DureeSansFinJours"/> jours (date de création
        /// inconnue ⇒ valable).
        /// </summary>
        public bool EstValable(DateTime aujourdhui)
        {
            // An entered end date always wins; the comparison is on dates only, so the offer is
            // still valid for the whole of its last day.
            if (DateFin is { } dateFin)
            {
                return dateFin.Date >= aujourdhui.Date;
            }

            // A default DateCreation means the creation date is unknown, and the offer is then
            // treated as valid. Example: created on 1 March with no end date, it stays valid
            // through 31 March.
            return DateCreation == default || DateCreation.Date.AddDays(DureeSansFinJours) >= aujourdhui.Date;
        }

        /// <summary>
        /// Libellé court de l'offre (type + valeur + éventuel tarif), sans contexte de
        /// fournisseur/produit/période.
        /// </summary>
        public string Libelle
        {
            get
            {
                var culture = System.Globalization.CultureInfo.CurrentCulture;

                // A tariff counts only when it is present and strictly positive; null or zero
                // prices add nothing to the label.
                var partTarif = (PrixTarif is { } tarif && tarif > 0)
                    ? $"Tarif {tarif.ToString("N2", culture)} DA"
                    : null;

                // With a tariff and neither a bonus nor an extra discount, the label is just the
                // tariff, so no "Remise 0 %" is shown.
                if (partTarif is not null && ValeurBonus <= 0 && RemiseSupplementaire <= 0)
                {
                    return partTarif;
                }

                var prefixe = partTarif is not null ? partTarif + " · " : "";

                // ValeurBonus is a fraction for percentage types (0.1 gives "Remise 10 %") but a
                // box count for UG_Qte, where BoitesPayees 10 and ValeurBonus 2 give "UG 10+2".
                // Any other type falls into the percentage UG form.
                var partBonus = TypeBonus == TypeBonus.Remise_Pourcent
                    ? $"Remise {(ValeurBonus * 100m).ToString("0.##", culture)} %"
                    : TypeBonus == TypeBonus.UG_Qte
                        ? $"UG {BoitesPayees.ToString("0.##", culture)}+{ValeurBonus.ToString("0.##", culture)}"
                        : $"UG {(ValeurBonus * 100m).ToString("0.##", culture)} %";

                var partRemise = RemiseSupplementaire > 0
                    ? $" + remise {(RemiseSupplementaire * 100m).ToString("0.##", culture)} %"
                    : "";

                return prefixe + partBonus + partRemise;
            }
        }

        /// <summary>
        /// Résumé complet d'une offre pour les suggestions visibles par l'utilisateur : le
        /// bonus et la remise (<see cref="Libelle"/>), le palier nécessaire, et jusqu'à quand
        /// l'offre reste valable.
        /// </summary>
        public string Description
        {
            get
            {
                var palier = PalierMin > 0 ? $" dès {PalierMin:0.##} boîte(s) payée(s)" : "";
                // Without an end date, the shown validity repeats the rule in EstValable; the
                // fixed "30 j" text used when DateCreation is unknown does not follow
                // DureeSansFinJours if that constant changes.
                var validite = DateFin is { } dateFin
                    ? $", jusqu'au {dateFin:dd/MM/yyyy}"
                    : DateCreation != default
                        ? $", sans date de fin (valable jusqu'au {DateCreation.AddDays(DureeSansFinJours):dd/MM})"
                        : ", sans date de fin (valable 30 j)";
                return Libelle + palier + validite;
            }
        }
    }
}

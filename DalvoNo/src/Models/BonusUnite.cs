namespace DalvoNo.Models
{
    /// <summary>
    /// Unité de saisie du bonus d'une ligne d'entrée. Les types en pourcentage
    /// se saisissent comme un pourcentage : le champ Bonus est stocké en
    /// fraction (0,05 pour 5 %) et converti pour l'affichage et la saisie.
    /// Saisir « 5 » pour 5 % n'est donc plus interprété comme 500 %.
    /// </summary>
    public static class BonusUnite
    {
        /// <summary>Vrai si le type est saisi en pourcentage (et non en boîtes).</summary>
        public static bool EnPourcentage(TypeBonus type)
            => type == TypeBonus.UG_Pourcent || type == TypeBonus.Remise_Pourcent || type == TypeBonus.Ristourne;

        /// <summary>Valeur stockée → valeur affichée dans le champ.</summary>
        public static decimal VersSaisie(TypeBonus type, decimal valeur)
            => EnPourcentage(type) ? valeur * 100m : valeur;

        /// <summary>Valeur saisie dans le champ → valeur stockée.</summary>
        public static decimal DepuisSaisie(TypeBonus type, decimal saisie)
            => EnPourcentage(type) ? saisie / 100m : saisie;

        /// <summary>Libellé de l'unité du champ selon le type.</summary>
        public static string Libelle(TypeBonus type)
            => EnPourcentage(type) ? "Valeur (%)" : "Valeur (boîtes)";

        /// <summary>Affichage lisible du bonus saisi pour un type donné.</summary>
        public static string Afficher(TypeBonus type, decimal valeur)
            => EnPourcentage(type)
                ? $"{VersSaisie(type, valeur):0.####} %"
                : $"{valeur:0.##} bte(s)";
    }
}

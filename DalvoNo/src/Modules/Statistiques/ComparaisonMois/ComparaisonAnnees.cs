using System;

namespace DalvoNo.Modules.Statistiques.ComparaisonMois
{
    /// <summary>
    /// Données agrégées d'une année pour l'écran "comparer année vs autre".
    /// </summary>
    public class ComparaisonAnnee
    {
        public int Annee { get; set; }

        public string Libelle { get; set; }

        public decimal CA { get; set; }

        public decimal CoutAchat { get; set; }

        public decimal Unites { get; set; }

        public int NbLignes { get; set; }

        public int NbJoursActifs { get; set; }

        public int NbVentes { get; set; }

        public decimal CaLibre { get; set; }

        public decimal CaChifa { get; set; }

        public decimal CaPreparation { get; set; }

        public decimal CaMedicament { get; set; }

        public decimal CaParapharmacie { get; set; }

        public decimal CaIngredient { get; set; }

        /// <summary>Évolution du CA vs année précédente, en %.</summary>
        public double? EvolutionCa { get; set; }

        /// <summary>Évolution de la marge vs année précédente, en %.</summary>
        public double? EvolutionMarge { get; set; }

        /// <summary>Évolution du nombre de ventes vs année précédente, en %.</summary>
        public double? EvolutionNbVentes { get; set; }

        /// <summary>Évolution du panier moyen vs année précédente, en %.</summary>
        public double? EvolutionPanier { get; set; }

        /// <summary>Largeur proportionnelle de la barre CA.</summary>
        public double CaBarWidth { get; set; }

        /// <summary>
        /// Gross margin in currency; negative when purchase cost exceeds sales.
        /// </summary>
        public decimal Marge => CA - CoutAchat;

        /// <summary>Taux de marge en % (Marge / CA * 100). 0 si CA = 0.</summary>
        public double TauxMarge => CA > 0 ? (double)(Marge / CA) * 100.0 : 0;

        /// <summary>Panier moyen = CA / NbVentes. 0 si pas de ventes.</summary>
        public decimal PanierMoyen => NbVentes > 0 ? Math.Round(CA / NbVentes, 2) : 0;

        /// <summary>CA moyen par jour actif.</summary>
        public decimal CaParJour => NbJoursActifs > 0 ? Math.Round(CA / NbJoursActifs, 2) : 0;

        /// <summary>Nombre moyen de lignes par vente (taille du panier en produits).</summary>
        public decimal LignesParVente => NbVentes > 0 ? Math.Round((decimal)NbLignes / NbVentes, 1) : 0;

        /// <summary>% du CA réalisé en CHIFA.</summary>
        public decimal PartChifa => CA > 0 ? Math.Round(CaChifa / CA * 100, 1) : 0;

        /// <summary>% du CA réalisé sur le rayon parapharmacie.</summary>
        public decimal PartParapharmacie => CA > 0 ? Math.Round(CaParapharmacie / CA * 100, 1) : 0;

        public string CAStr => $"{CA:N2}";
        public string CoutAchatStr => $"{CoutAchat:N2}";
        public string MargeStr => $"{Marge:N2}";
        public string TauxMargeStr => $"{TauxMarge:0.##} %";
        public string NbVentesStr => $"{NbVentes:N0}";
        public string PanierMoyenStr => $"{PanierMoyen:N2}";
        public string UnitesStr => $"{Unites:N0}";
        public string NbLignesStr => $"{NbLignes:N0}";
        public string NbJoursActifsStr => $"{NbJoursActifs:N0}";
        public string CaParJourStr => $"{CaParJour:N2}";
        public string LignesParVenteStr => $"{LignesParVente:N1}";
        public string CaLibreStr => $"{CaLibre:N2}";
        public string CaChifaStr => $"{CaChifa:N2}";
        public string CaPreparationStr => $"{CaPreparation:N2}";
        public string CaMedicamentStr => $"{CaMedicament:N2}";
        public string CaParapharmacieStr => $"{CaParapharmacie:N2}";
        public string CaIngredientStr => $"{CaIngredient:N2}";
        public string PartChifaStr => $"{PartChifa:0.#} %";
        public string PartParapharmacieStr => $"{PartParapharmacie:0.#} %";

        public string EvolutionCaStr => Format(EvolutionCa);
        public string EvolutionMargeStr => Format(EvolutionMarge);
        public string EvolutionNbVentesStr => Format(EvolutionNbVentes);
        public string EvolutionPanierStr => Format(EvolutionPanier);

        /// <summary>
        /// Null means no comparison is available (first year or no base) and shows a dash, not 0 %;
        /// zero counts as a rise and gets the up arrow.
        /// </summary>
        private static string Format(double? evolution)
        {
            if (!evolution.HasValue) return "—";
            return evolution.Value >= 0
                ? $"▲ +{evolution.Value:0.#} %"
                : $"▼ {evolution.Value:0.#} %";
        }

        /// <summary>
        /// A missing evolution reads as 0 and so as a rise; pair these flags with the Str
        /// properties, which show a dash in that case.
        /// </summary>
        public bool CaEnHausse => EvolutionCa.GetValueOrDefault() >= 0;
        public bool MargeEnHausse => EvolutionMarge.GetValueOrDefault() >= 0;
        public bool NbVentesEnHausse => EvolutionNbVentes.GetValueOrDefault() >= 0;
        public bool PanierEnHausse => EvolutionPanier.GetValueOrDefault() >= 0;
    }

    public class ComparaisonSynthese
    {
        public string Periode { get; set; } = "—";

        public int NbAnnees { get; set; }

        public decimal CaPremier { get; set; }

        public decimal CaDernier { get; set; }

        /// <summary>Évolution globale en % entre la première et la dernière année.</summary>
        public double? EvolutionGlobaleCa { get; set; }

        /// <summary>Croissance annuelle moyenne, en %.</summary>
        public double? CroissanceAnnuelleMoyenne { get; set; }

        public string CaPremierStr => $"{CaPremier:N2}";
        public string CaDernierStr => $"{CaDernier:N2}";
        /// <summary>
        /// Zero gets an explicit plus sign; negative values carry their own minus from formatting.
        /// </summary>
        public string EvolutionGlobaleCaStr =>
            EvolutionGlobaleCa.HasValue ? $"{(EvolutionGlobaleCa.Value >= 0 ? "+" : "")}{EvolutionGlobaleCa.Value:0.#} %" : "—";
        public string CroissanceAnnuelleMoyenneStr =>
            CroissanceAnnuelleMoyenne.HasValue ? $"{(CroissanceAnnuelleMoyenne.Value >= 0 ? "+" : "")}{CroissanceAnnuelleMoyenne.Value:0.#} % / an" : "—";
        /// <summary>
        /// True when the global evolution is null, same as the per-year flags.
        /// </summary>
        public bool EnHausse => EvolutionGlobaleCa.GetValueOrDefault() >= 0;
    }

    public class ComparaisonFournisseur
    {
        public string Fournisseur { get; set; }

        /// <summary>
        /// Une cellule par année dans la plage.
        /// </summary>
        public System.Collections.Generic.List<ComparaisonFournisseurCellule> Cellules { get; set; } = new();

        /// <summary>Évolution du CA, en %.</summary>
        public double? Evolution { get; set; }

        public string EvolutionStr =>
            Evolution.HasValue ? $"{(Evolution.Value >= 0 ? "+" : "")}{Evolution.Value:0.#} %" : "—";
        public bool EnHausse => Evolution.GetValueOrDefault() >= 0;
    }

    public class ComparaisonFournisseurCellule
    {
        public int Annee { get; set; }

        public decimal CA { get; set; }

        public string CaStr => $"{CA:N2}";
    }
}

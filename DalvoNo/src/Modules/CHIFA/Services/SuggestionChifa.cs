using DalvoNo.Modules.Sorties.Ventes.VenteChifa;

namespace DalvoNo.Modules.CHIFA.Services
{
    /// <summary>
    /// Suggestion d'optimisation des marges pour une vente CHIFA.
    /// Compare la vente actuelle (B actuel) avec l'alternative optimale (B optimal).
    /// </summary>
    public sealed record SuggestionChifa(
        SelectionResult Selection,
        decimal BeneficeActuel,
        decimal BeneficeOptimal,
        decimal GainPotentiel,
        bool ComporteSubstitution,
        bool LigneCasseType2AvecAlternative,
        bool HydratationIncomplete,
        IReadOnlyList<ChangementLigne> Changements,
        decimal MajorationActuelle = 0m,
        decimal MajorationOptimale = 0m,
        OptionMajorationMax MajorationMax = null)
    {
        /// <summary>
        /// Redeclared with init so a copy made with a with-expression can replace the surcharge;
        /// defaults to zero when not given.
        /// </summary>
        public decimal MajorationActuelle { get; init; } = MajorationActuelle;
        public decimal MajorationOptimale { get; init; } = MajorationOptimale;

        /// <summary>
        /// Two goals are offered exactly when a maximum-surcharge option is present.
        /// </summary>
        public bool OffreDeuxObjectifs => MajorationMax != null;

        /// <summary>
        /// True when a maximum-surcharge option exists but no line changes are proposed, so that
        /// option is the only thing offered. Changements must not be null here, or reading Count
        /// throws.
        /// </summary>
        public bool SeulementMajorationMax => MajorationMax != null && Changements.Count == 0;
    }
}

using System.Collections.Generic;
using System.Linq;
using DalvoNo.Modules.Stock.EntreesFournisseurs.Import;

namespace DalvoNo.Modules.Stock.LigneEntrees.ImportVignettes
{
    /// <summary>
    /// Une ligne vignette + le résultat de son match contre la BD.
    /// </summary>
    public class VignetteLineMatch
    {
        /// <summary>
        /// Defaults to an empty draft so the summary counts can read Source.NumeroEnregistrement
        /// without a null check, unless a caller assigns null.
        /// </summary>
        public LigneVignetteDraft Source { get; set; } = new();

        /// <summary>Matched = une seule ligne existante · Ambiguous = plusieurs candidats
        /// · Unmatched = aucune ligne existante.</summary>
        public MatchStatus Status { get; set; } = MatchStatus.Unmatched;

        /// <summary>
        /// Starts empty rather than null, so an unmatched line can be enumerated safely.
        /// </summary>
        public List<ProduitLite> Candidates { get; set; } = new();
        public ProduitLite? Resolved { get; set; }
        /// <summary>Critère ayant produit le match.</summary>
        public MatchedBy MatchedBy { get; set; }
    }

    /// <summary>
    /// Résultat de l'affectation des lignes vignettes aux ProduitLite existants.
    /// </summary>
    public class MatchedVignettes
    {
        public VignetteParseResult Source { get; set; } = new();
        public List<VignetteLineMatch> Lines { get; set; } = new();

        /// <summary>
        /// Each count walks Lines again on every read, so cache the value if it is read in a loop.
        /// A line has exactly one status, so Matched + Ambiguous + Unmatched always equals
        /// Lines.Count.
        /// </summary>
        public int MatchedCount    => Lines.Count(l => l.Status == MatchStatus.Matched);
        public int AmbiguousCount  => Lines.Count(l => l.Status == MatchStatus.Ambiguous);
        public int UnmatchedCount  => Lines.Count(l => l.Status == MatchStatus.Unmatched);

        /// <summary>Lignes Matched gagnées au n° d'enregistrement.</summary>
        public int ParDeCount      => Lines.Count(l => l.Status == MatchStatus.Matched
                                                       && l.MatchedBy == MatchedBy.NumeroEnregistrement);
        /// <summary>Lignes sans n° d'enregistrement.</summary>
        public int SansDeCount     => Lines.Count(l => string.IsNullOrWhiteSpace(l.Source.NumeroEnregistrement));
    }
}

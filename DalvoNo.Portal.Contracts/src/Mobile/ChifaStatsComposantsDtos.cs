/*
 * Immutable positional records carrying aggregated statistics as plain data: one summary of totals
 * and counts, plus rows by month, by centre and by ranked medicine.
 */
namespace DalvoNo.Portal.Contracts.Mobile
{
    /// <summary>
    /// DuCaisse and Recouvre default to null, so callers may omit them, and null stays distinct
    /// from zero.
    /// </summary>
    public record ChifaStatsSummaryDto(
        decimal TotalFacture,
        decimal PartCnas,
        decimal PartOfficine,
        decimal PartMutuelle,
        decimal MontantMajoration,
        int NbFactures,
        int NbBeneficiaires,
        int NbLignes,
        decimal QteDispensee,
        decimal MontantVire,
        int NbBordereaux,
        decimal? DuCaisse = null,
        decimal? Recouvre = null
    );

    public record ChifaMoisStatDto(
        int Annee,
        int Mois,
        decimal Total,
        decimal Cnas,
        int Nb
    );

    public record ChifaCentreStatDto(
        string Code,
        string Nom,
        decimal Total,
        decimal Cnas,
        int Nb
    );

    /// <summary>
    /// Rang is stored as given; no ordering is enforced here.
    /// </summary>
    public record ChifaMedicamentStatDto(
        int Rang,
        string NumEnr,
        string Nom,
        string Dci,
        decimal Montant,
        decimal Qte,
        int NbLignes
    );
}

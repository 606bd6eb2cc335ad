namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Détail complet d'une facture CHIFA (en-tête + lignes d'articles remboursés).
/// </summary>
public record ChifaFactureDetailDto(
    ChifaFactureJournalDto Entete,
    IReadOnlyList<ChifaLigneFactureDto> Lignes)
{
    /// <summary>Téléphone mémorisé du bénéficiaire (null s'il n'est pas connu).</summary>
    public string? Telephone { get; init; }

    /// <summary>Vrai quand ce numéro est celui d'un membre de la famille.</summary>
    public bool? TelephoneFamille { get; init; }
}

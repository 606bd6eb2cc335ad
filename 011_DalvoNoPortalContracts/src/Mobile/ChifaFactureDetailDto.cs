namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Détail complet d'une facture CHIFA (en-tête + lignes d'articles remboursés).
/// </summary>
public record ChifaFactureDetailDto(
    ChifaFactureJournalDto Entete,
    IReadOnlyList<ChifaLigneFactureDto> Lignes);

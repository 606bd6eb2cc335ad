using System.Collections.Generic;

namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Détail d'un bénéficiaire CHIFA : en-tête + factures + attestations.
/// TotalFactures : nombre total de factures de l'assuré.
/// </summary>
public record ChifaBeneficiaireDetailDto(
    ChifaBeneficiaireJournalDto        Entete,
    IReadOnlyList<ChifaFactureBenefDto> Factures,
    IReadOnlyList<ChifaAttestationDto>  Attestations,
    int                                 TotalFactures = 0);

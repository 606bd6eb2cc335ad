namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>Stats agrégées Clients + Fournisseurs côté mobile.</summary>
public record ClientsFournisseursStatsDto(
    decimal TotalCreances,
    int NbDebiteurs,
    int NbDepassementPlafond,
    decimal TotalDettes,
    int NbCrediteurs,
    decimal MontantEcheancesDepassees,
    int NbEcheancesDepassees,
    IReadOnlyList<CompteSoldeDto> TopClients,
    IReadOnlyList<CompteSoldeDto> TopFournisseurs,
    IReadOnlyList<EcheanceFournisseurDto> Echeances,
    SyntheseStatDto? Synthese = null);

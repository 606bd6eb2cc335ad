/*
 * Immutable records for an admin view: AdminClesApiDto bundles a status, counts, nullable UTC
 * timestamps and lists of the smaller records, and AdminCleApiAjoutRequest carries three strings
 * for a new entry.
 */
namespace DalvoNo.Portal.Contracts.Mobile.Admin;

public record AdminCouvertureOperationDto(string Code, string Libelle, int ClesActives);

public record AdminUsageOperationDto(string Operation, int Appels);

public record AdminUsagePosteDto(string NomPc, string Officine, int Requetes);

/// <summary>
/// Record equality compares the list members by reference, so two instances holding lists with the
/// same contents are still unequal.
/// </summary>
public record AdminClesApiDto(
    AdminProxyStatut Statut,
    int ClesActives,
    int ClesTotal,
    int AppelsRecents,
    int EchecsRecents,
    DateTime? DernierSuccesUtc,
    DateTime? DernierEchecUtc,
    IReadOnlyList<AdminCouvertureOperationDto> Couverture,
    IReadOnlyList<AdminCleApiDto> Cles,
    IReadOnlyList<AdminOperationIADto> Operations,
    IReadOnlyList<AdminUsageOperationDto> UsageParOperation,
    int TokensActifs,
    int RequetesCeMois,
    IReadOnlyList<AdminUsagePosteDto> TopPostes);

public record AdminCleApiAjoutRequest(string Libelle, string Valeur, string Operation);

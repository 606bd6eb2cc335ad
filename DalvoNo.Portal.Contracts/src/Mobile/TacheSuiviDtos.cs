/*
 * Immutable records bundle per-employee task counters, recipients and task lists into one view,
 * plus a single-task request.
 */
namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// EmployeId, both average durations in minutes and TauxALHeure are nullable, so a missing value is
/// null rather than zero.
/// </summary>
public record IndicateursEmployeDto(
    int? EmployeId,
    string Nom,
    string Presence,
    int PrevuesAujourdhui,
    int FaitesAujourdhui,
    int Ouvertes,
    int EnRetard,
    int EnCours,
    int Bloquees,
    int AValider,
    int NonVues,
    int Programmees,
    double? DelaiMoyenPriseMinutes,
    double? DelaiMoyenRealisationMinutes,
    int? TauxALHeure,
    int FaitesPeriode,
    int Refus);

public record TacheDestinataireDto(
    string Valeur,
    string Libelle);

public record TachesSuiviDto(
    IReadOnlyList<IndicateursEmployeDto> Employes,
    IReadOnlyList<TacheDto> Taches,
    IReadOnlyList<TacheEvenementDto> Fil,
    IReadOnlyList<TacheDestinataireDto> Destinataires);

public record TacheDetailRequest(Guid TacheId);

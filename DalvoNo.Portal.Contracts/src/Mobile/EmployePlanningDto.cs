using System;

namespace DalvoNo.Portal.Contracts.Mobile;

// ─── Écriture : upsert d'un jour (semaine fixe Lundi → Dimanche) ───────────

/// <summary>
/// Upsert d'un jour de travail. <c>Id=null</c> crée ;
/// <c>Id=valeur</c> met à jour. Les 4 heures nulles = « Aucun quart » (jour off).
/// </summary>
public record EnregistrerJourTravailRequest(
    int?      Id,
    int       EmployeId,
    int       Jour,
    TimeOnly? Shift1Debut = null,
    TimeOnly? Shift1Fin   = null,
    TimeOnly? Shift2Debut = null,
    TimeOnly? Shift2Fin   = null);

/// <summary>Suppression du shift d'un jour.</summary>
public record SupprimerJourTravailRequest(int JourTravailId);

/// <summary>Confirmation de suppression.</summary>
public record JourTravailSupprimeDto(int JourTravailId);

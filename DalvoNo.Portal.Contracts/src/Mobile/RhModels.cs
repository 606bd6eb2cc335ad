/*
 * Immutable request and result records for mobile payroll-slip maintenance and work-schedule
 * listing, holding data only with no behaviour. The System import supplies TimeOnly, which the
 * nullable shift start and end times use.
 */
using System;

namespace DalvoNo.Portal.Contracts.Mobile
{
    // ─── Fiche de paie : CRUD ─────────────────────────────────────────────────

    /// <summary>
    /// Enregistrer une fiche de paie (upsert).
    /// </summary>
    public record EnregistrerFichePaieRequest(
        int? Id,
        int EmployeId,
        int Mois,
        int Annee,
        decimal SalaireDeBase = 0,
        int NbrHeuresSup50 = 0,
        int NbrHeuresSup75 = 0,
        decimal PrimeRisque = 0,
        decimal PrimeCaisse = 0,
        decimal PrimePanier = 0,
        decimal PrimeTransport = 0,
        decimal RetenueAbsence = 0,
        decimal Avance = 0,
        decimal Irg = 0);

    /// <summary>
    /// Carries only the key of the payroll slip to delete.
    /// </summary>
    public record SupprimerFichePaieRequest(int FichePaieId);

    /// <summary>
    /// Carries only the key of the deleted payroll slip.
    /// </summary>
    public record FichePaieSupprimeeDto(int FichePaieId);

    // ─── Emploi du temps : liste ──────────────────────────────────────────────

    public record JourTravailDto(
        int Id,
        int EmployeId,
        string EmployeNomComplet,
        int Jour,
        string JourLibelle,
        TimeOnly? Shift1Debut,
        TimeOnly? Shift1Fin,
        TimeOnly? Shift2Debut,
        TimeOnly? Shift2Fin);

    /// <summary>
    /// EmployeId defaults to null, so the request can be built with no arguments.
    /// </summary>
    public record EmploiDuTempsListRequest(int? EmployeId = null);
}

using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalvoNo.Portal.Contracts.Mobile;

// ─── CONGÉS ───────────────────────────────────────────────────────────────────

/// <summary>Paramètres de requête pour la liste des congés.</summary>
public record CongesListRequest(int? EmployeId = null, int? Annee = null);

/// <summary>
/// Requête d'enregistrement (création ou modification) d'un congé.
/// Si <paramref name="Id"/> est renseigné, il s'agit d'une modification.
/// </summary>
public record EnregistrerCongeRequest(
    int?         Id,
    int          EmployeId,
    TypeCongeMobile Type,
    DateOnly     DateDebut,
    DateOnly     DateFin,
    string?      Motif = null);

/// <summary>Requête de suppression d'un congé.</summary>
public record SupprimerCongeRequest(int CongeId);

// ─── RÉPONSES ─────────────────────────────────────────────────────────────────

/// <summary>Solde des congés d'un collaborateur.</summary>
public record SoldeCongesDto(int EmployeId, decimal CongesPris, decimal ReliquatConges);

/// <summary>Réponse retournée après un <c>EnregistrerConge</c> réussi.</summary>
/// <param name="Conge">Le congé créé ou modifié.</param>
/// <param name="Solde">Soldes mis à jour du collaborateur concerné.</param>
public record CongeEnregistreDto(CongeDto Conge, SoldeCongesDto Solde);

/// <summary>Réponse retournée après un <c>SupprimerConge</c> réussi.</summary>
/// <param name="CongeId">L'Id du congé supprimé.</param>
/// <param name="Solde">Soldes mis à jour du collaborateur concerné.</param>
public record CongeSupprimeDto(int CongeId, SoldeCongesDto Solde);

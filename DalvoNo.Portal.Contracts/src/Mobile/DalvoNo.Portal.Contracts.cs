/*
 * Immutable records for mobile journal data: a paged, filtered list request whose page size
 * defaults to a shared constant, row shapes for creances, supplier balances and sessions, and a
 * request for one session's detail.
 */
namespace DalvoNo.Portal.Contracts.Mobile;
using System;

// ====== Journal Payload Types ======
public record CreancesListRequest(
    FiltreCreances Filtre = FiltreCreances.Toutes,
    string? Recherche = null,
    int Page = 1,
    int TaillePage = JournalConventions.TaillePageDefaut,
    string? CriteresJson = null);

public record CreanceJournalDto(
    Guid FournisseurId,
    string Fournisseur,
    DateTime Echeance,
    decimal Montant,
    int NbFactures,
    bool EstEchue);

public record FournisseurSoldeJournalDto(
    Guid Id,
    string Nom,
    decimal TotalAchats,
    decimal TotalPaiements,
    decimal Solde);

/// <summary>
/// DateCloture, MontantCloture and Difference are nullable, so a row can be built without those
/// values.
/// </summary>
public record SessionJournalDto(
    int Id,
    string Poste,
    string Employe,
    DateTime DateOuverture,
    DateTime? DateCloture,
    decimal FondCaisse,
    decimal MontantTheorique,
    decimal? MontantCloture,
    decimal? Difference,
    string? Observations);

public record SessionDetailRequest(int SessionId);

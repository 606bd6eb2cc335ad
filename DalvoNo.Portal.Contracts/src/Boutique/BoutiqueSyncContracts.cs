using System;
using System.Collections.Generic;

namespace DalvoNo.Portal.Contracts.Boutique;

/// <summary>
/// Reponse de la synchronisation boutique. <see cref="Commandes"/> = la tranche
/// de la boutique web pour cette officine. <see cref="Curseur"/> = valeur a
/// renvoyer au prochain tour.
/// </summary>
public record BoutiqueSyncResponse(
    IReadOnlyList<CommandeBoutiqueDto> Commandes,
    DateTime? Curseur);

/// <summary>Changement de statut d'une commande boutique, pousse par l'agent.</summary>
public record CommandeBoutiqueStatutRequest(
    StatutCommandeBoutique Statut,
    string? Motif,
    Guid OperationId);

/// <summary>Resultat d'un changement de statut.</summary>
public record CommandeBoutiqueStatutResponse(
    Guid Id,
    StatutCommandeBoutique Statut,
    DateTime ModifieLeUtc);

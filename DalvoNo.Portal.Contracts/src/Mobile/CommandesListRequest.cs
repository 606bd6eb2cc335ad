using System;

namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Filtres optionnels sur l'historique des commandes. Tous les champs sont nullables.
/// </summary>
public record CommandesListRequest(
    Guid? FournisseurId = null,
    StatutCommandeMobile? Statut = null,
    DateOnly? Du = null,
    DateOnly? Au = null);

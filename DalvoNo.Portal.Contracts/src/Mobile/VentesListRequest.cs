using System;

namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Requête de filtre du Journal des Ventes : période, canal de vente (<see cref="CanalVente"/>),
/// recherche libre et pagination.
///
/// <para><c>CriteresJson</c> est une représentation JSON facultative de critères de filtrage,
/// transmise telle quelle.</para>
/// </summary>
public record VentesListRequest(
    DateOnly? Du = null,
    DateOnly? Au = null,
    CanalVente? Canal = null,
    string? Recherche = null,
    int Page = 1,
    int TaillePage = JournalConventions.TaillePageDefaut,
    string? CriteresJson = null,
    bool AvecLignes = false);

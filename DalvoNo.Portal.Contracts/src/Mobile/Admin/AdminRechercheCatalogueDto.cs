using System.Collections.Generic;

namespace DalvoNo.Portal.Contracts.Mobile.Admin;

/// <summary>
/// Réponse de la recherche dans le catalogue : les candidats trouvés,
/// ou une erreur explicite.
/// </summary>
public record AdminRechercheCatalogueDto(
    IReadOnlyList<AdminProduitCatalogueDto> Candidats,
    string?                                 Erreur);

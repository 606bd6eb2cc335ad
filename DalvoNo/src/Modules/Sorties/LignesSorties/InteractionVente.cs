using DalvoNo.Models.SyncMirror;

namespace DalvoNo.Modules.Sorties.LignesSorties;

/// <summary>
/// Variante d'alerte destinée aux <b>ventes déjà enregistrées</b>.
/// Diffère de <see cref="InteractionAlerte"/> en retenant la référence
/// <see cref="InteractionId"/> côté référentiel.
/// </summary>
public readonly record struct InteractionVente(
    string ProduitA,
    string ProduitB,
    int InteractionId,
    InteractionSeverity Severity,
    string Description,
    string ConduiteATenir);

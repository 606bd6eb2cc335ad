namespace DalvoNo.Modules.Produits.Trace;

/// <summary>
/// Vue en lecture sur une <see cref="LigneAvoir"/> — retour fournisseur sur un lot.
/// </summary>
/// <param name="LigneAvoirId">Id de la ligne d’avoir.</param>
/// <param name="AvoirId">Id de l’avoir parent.</param>
/// <param name="Date">Date de l’avoir.</param>
/// <param name="Numero">Numéro d’imprimé de l’avoir.</param>
/// <param name="Fournisseur">Fournisseur concerné.</param>
/// <param name="Observation">Observation interne.</param>
public sealed record AvoirSource(
    int LigneAvoirId,
    int AvoirId,
    DateTime Date,
    string? Numero,
    string? Fournisseur,
    string? Observation);

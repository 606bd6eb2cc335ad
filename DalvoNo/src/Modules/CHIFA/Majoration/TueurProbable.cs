namespace DalvoNo.Modules.CHIFA.Majoration;

/// <summary>
/// Produit tueur probable, avec sa probabilité, la raison, la molécule concernée et
/// l'indication que le produit a déjà été servi.
/// </summary>
public sealed record TueurProbable(
    ProduitTueur Tueur,
    double Probabilite,
    string Raison,
    string Molecule,
    bool ProduitDejaServi);

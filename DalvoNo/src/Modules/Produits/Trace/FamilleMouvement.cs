namespace DalvoNo.Modules.Produits.Trace;

/// <summary>
/// Famille d'un mouvement de stock dans la trace : elle décide de son libellé, de son ton
/// (TraceStock.Ton) et de la colonne de synthèse où il compte (SyntheseTraceCalcul).
/// </summary>
public enum FamilleMouvement
{
    Autre,
    Reception,
    CorrectionReception,
    AchatClient,
    EchangeRecu,
    Regularisation,
    InventaireEntree,
    InventaireSortie,
    Ajustement,
    AjustementEntree,
    AjustementSortie,
    FauxStock,
    Transfert,
    VenteLibre,
    VenteChifa,
    Chifa,
    BonMedical,
    Instance,
    Preparation,
    RetourClient,
    EchangeEnvoye,
    Perime,
    Abime,
    Avoir
}

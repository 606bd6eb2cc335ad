namespace DalvoNo.Models;

/// <summary>
/// Reason of a cash operation, stored as its number: 0 free sale, 1 CHIFA sale, 8 withdrawal,
/// 9 cash float (the migrations' SQL relies on these).
/// </summary>
public enum MotifOperationCaisse
{
    VenteLibre = 0,
    VenteChifa = 1,
    SolderCreditClient,
    SolderCreditFamille,
    SolderCreditCarte,
    Depenses,
    RetourClient,
    PaiementDuCarnet,
    RetraitCaisse = 8,
    AlimentationCaisse = 9,
    AjustementSolde,
    VersementClient,
    VersementSurCreditClient,
    AvanceClientSurCommande,
    ServicePharmacie,
}

namespace DalvoNo.Models;

/// <summary>
/// Sens d'une opération de caisse ; valeurs stockées en base (0 = entrée, 1 = sortie, cf. migrations).
/// </summary>
public enum TypeOperationCaisse
{
    Entree = 0,
    Sortie = 1,
}

/// <summary>
/// Motif d'une opération de caisse ; valeurs stockées en base. Fixées par les migrations :
/// 0 vente libre, 1 vente CHIFA, 8 retrait de la caisse, 9 alimentation de la caisse.
/// </summary>
public enum MotifOperationCaisse
{
    VenteLibre = 0,
    VenteChifa = 1,
    VersementClient = 2,
    SolderCreditClient = 3,
    SolderCreditCarte = 4,
    SolderCreditFamille = 5,
    RetourClient = 6,
    AvanceClientSurCommande = 7,
    RetraitDeCaisse = 8,
    AlimentationDeCaisse = 9,
    AjustementSolde = 10,
    VersementSurCreditClient = 11,
    ServicePharmacie = 12,

    // Second spelling used by the journal and the client badges.
    RetraitCaisse = RetraitDeCaisse,
    AlimentationCaisse = AlimentationDeCaisse,
}

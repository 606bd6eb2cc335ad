namespace DalvoNo.Modules.Produits.Blocages;

/// <summary>
/// Un lot et les blocages de vente qui le visent : celui du lot et celui de tout le produit,
/// avec les stocks du lot et du produit. <see cref="LotsDuProduit"/> n'est rempli que sous un
/// blocage produit (les lots dont les quantités demandées comptent ensemble).
/// </summary>
public sealed record SituationBlocageLot(
    int LigneEntreeId,
    Guid ProduitId,
    string NomProduit,
    string CodeBarre,
    string Lot,
    decimal StockLot,
    decimal StockProduit,
    BlocageVenteRegle? BlocageLot,
    BlocageVenteRegle? BlocageProduit,
    IReadOnlyCollection<int> LotsDuProduit);

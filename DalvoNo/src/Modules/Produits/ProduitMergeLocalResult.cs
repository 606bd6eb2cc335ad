namespace DalvoNo.Modules.Produits;

/// <summary>Résultat agrégé de la fusion locale de copies.</summary>
/// <param name="CopiesDesactivees">Copies passées Actif=false (= doublons fusionnés).</param>
/// <param name="LotsRepointed">Lignes Lot repointées / supprimées.</param>
/// <param name="LignesCommandeRepointed">Lignes de commande fournisseur repointées / supprimées.</param>
/// <param name="CommandesClientRepointed">Lignes de commande client repointées / supprimées.</param>
/// <param name="ProduitsManquantsRepointed">Doublons du carnet de manques fusionnés.</param>
/// <param name="FaitsVentesRepointed">Faits de vente repointés / supprimés.</param>
/// <param name="FaitsAchatsRepointed">Faits d'achat repointés / supprimés.</param>
/// <param name="CodesBarresRegeneres">Codes-barres régénérés.</param>
public sealed record ProduitMergeLocalResult(
    int CopiesDesactivees,
    int LotsRepointed,
    int LignesCommandeRepointed,
    int CommandesClientRepointed,
    int ProduitsManquantsRepointed,
    int FaitsVentesRepointed,
    int FaitsAchatsRepointed,
    int CodesBarresRegeneres);

namespace DalvoNo.Modules.Fournisseurs.Prestataires.Fournisseurs;

/// <summary>Bilan d'une fusion de fournisseurs.</summary>
public sealed record FournisseurMergeResult(
    int CopiesDeleted,
    int EntreesRepointed,
    int AvoirsRepointed,
    int PaiementsRepointed,
    int CommandesRepointed,
    int ProduitStatsRepointed,
    int FaitsAnalytiquesRepointed,
    decimal SoldeInitialAbsorbed);

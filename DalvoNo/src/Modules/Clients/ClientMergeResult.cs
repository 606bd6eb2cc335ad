/*
 * Immutable record carrying eight integer counts and one decimal amount; being a record, two
 * results with equal values compare as equal.
 */
namespace DalvoNo.Modules.Clients;

public sealed record ClientMergeResult(
    int CopiesDeleted,
    int VentesRepointed,
    int OperationsRepointed,
    int FacturesRepointed,
    int CommandesRepointed,
    int AchatsClientRepointed,
    int FaitsAnalytiquesRepointed,
    int TraitementsMerged,
    decimal SoldeInitialeAbsorbed);

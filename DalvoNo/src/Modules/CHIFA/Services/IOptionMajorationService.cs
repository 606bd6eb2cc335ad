/*
 * Defines the result of a surcharge option: its totals and gains, plus the per-line product or lot
 * changes it proposes, each flagged as substitution or not.
 */
namespace DalvoNo.Modules.CHIFA.Services;

public sealed record OptionMajorationMax(
    decimal Majoration,
    decimal Benefice,
    decimal GainMajoration,
    decimal EcartBenefice,
    bool ComporteSubstitution,
    IReadOnlyList<ChangementLigne> Changements);

public sealed record ChangementLigne(
    int LigneEntreesIdActuel,
    int LotSuggereId,
    Guid ProduitIdActuel,
    Guid ProduitIdSuggere,
    string ProduitActuelNom,
    string ProduitSuggereNom,
    string LotSuggereLot,
    string LotSuggereCodeBarre,
    decimal PrixVenteSuggere,
    decimal Qte,
    decimal GainLigne,
    bool EstSubstitution,
    decimal GainMajorationLigne = 0m);

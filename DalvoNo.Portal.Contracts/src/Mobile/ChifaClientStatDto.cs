/*
 * Immutable positional record for one ranked client row with counts and a decimal amount.
 */
namespace DalvoNo.Portal.Contracts.Mobile;

public record ChifaClientStatDto(
    int    Rang,
    string NumAssure,
    string Nom,
    int    NbBeneficiaires,
    int    Nb,
    decimal Montant);

/*
 * Carries the outcome of one bordereau status query. Ok sets Success and fills the state, the
 * optional amount and the raw payment date. Fail fills only Message, with Success false, so
 * callers test Success before reading either group.
 */
namespace DalvoNo.Modules.CHIFA.Services;

/// <summary>
/// Résultat de l'appel WS CNAS d'état d'un bordereau.
/// </summary>
public sealed class BordereauSuiviResult
{
    /// <summary>
    /// True only through Ok; Fail leaves Etat, Montant and DatePaiement null.
    /// </summary>
    public bool Success { get; init; }

    /// <summary>État lisible du bordereau (affiché tel quel).</summary>
    public string? Etat { get; init; }

    /// <summary>Montant si le WS le retourne.</summary>
    public decimal? Montant { get; init; }

    /// <summary>Date de paiement, texte brut du WS, ex. « 16/03/2024 ».</summary>
    public string? DatePaiement { get; init; }

    public string? Message { get; init; }

    public static BordereauSuiviResult Ok(string etat, decimal? montant = null, string? paiement = null) =>
        new BordereauSuiviResult { Success = true, Etat = etat, Montant = montant, DatePaiement = paiement };

    public static BordereauSuiviResult Fail(string msg) => new BordereauSuiviResult { Success = false, Message = msg };
}

/*
 * Immutable notice line holding a designation, quantity, accepted and rejected quantities, and
 * amount.
 */
namespace DalvoNo.Modules.CHIFA.ControleMedical;

public sealed record LigneAvisControleMedical(
    string? NumEnr,
    string? Designation,
    decimal Qte,
    decimal? QteAccord,
    decimal? QteRej,
    decimal Montant);

/*
 * Carries a journal rejection's identifiers, status, correction flag and rejected-line count, with
 * optional totals and optional VenteLigneDto lines.
 */
using System.Text.Json.Serialization;

namespace DalvoNo.Portal.Contracts.Mobile;

public record RejetJournalDto(
    int Id,
    DateTime Date,
    string NumeroFacture,
    string Client,
    string Nss,
    string Employe,
    string Statut,
    bool EstCorrige,
    int NbLignesRejetees,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] decimal? MontantRejete,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] decimal? TotalNet,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] decimal? TotalTrAssure,
    IReadOnlyList<VenteLigneDto>? Lignes = null);

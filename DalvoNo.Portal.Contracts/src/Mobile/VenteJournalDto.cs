/*
 * Defines the sales journal record sent to mobile clients, which can also carry its lines and
 * interactions, plus a request holding one sale id. When TotalNet, Versement or MontantTPE is
 * null, System.Text.Json leaves that property out instead of writing null.
 */
using System.Text.Json.Serialization;

namespace DalvoNo.Portal.Contracts.Mobile;

// ---- Mobile Journal des Ventes contracts ------------------------------------

public record VenteJournalDto(
    int Id,
    CanalVente Canal,
    DateTime Date,
    string? NumeroFacture,
    string? Client,
    string? Employe,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] decimal? TotalNet,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] decimal? Versement,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] decimal? MontantTPE,
    int NbLignes,
    bool EstInstance,
    bool EstRejetee,
    IReadOnlyList<VenteLigneDto>? Lignes = null,
    IReadOnlyList<InteractionVenteDto>? Interactions = null);

/// <summary>
/// Carries one int id, the same type as VenteJournalDto.Id.
/// </summary>
public record VenteDetailRequest(int VenteId);

/*
 * Describes one sale in full for the mobile contract: its channel, date, parties, money totals,
 * observation, Chifa data, item lines, and optional missing products and interactions.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// The five money fields are nullable and are left out of System.Text.Json output when null, so
/// such a sale sends no key for them. The two trailing lists default to null and carry no such
/// attribute.
/// </summary>
public record VenteDetailDto(
    int                                Id,
    CanalVente                         Canal,
    DateTime                           Date,
    string                             Client,
    string                             Nss,
    string                             Employe,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    decimal?                           TotalSortie,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    decimal?                           TotalRemise,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    decimal?                           TotalNet,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    decimal?                           Versement,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    decimal?                           MontantTPE,
    string                             Observation,
    VenteChifaInfoDto                  Chifa,
    IReadOnlyList<VenteLigneDto>       Lignes,
    IReadOnlyList<ProduitManquantDto>? ProduitsManquants = null,
    IReadOnlyList<InteractionVenteDto>? Interactions     = null);

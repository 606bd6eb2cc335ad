/*
 * Immutable positional records with value equality carry statistics; VentesStatsDto gathers lists
 * of other statistic records into one value bounded by the dates Du and Au.
 */
using System.Collections.Generic;

namespace DalvoNo.Portal.Contracts.Mobile;

public record UgVenduesStatDto(decimal CaAvecUg, decimal CaSansUg, decimal CaUgFacture, decimal CaUgBl, decimal BoitesUgFacture, decimal BoitesUgBl);

/// <summary>
/// Annee and Mois are plain ints with no range check, so any year or month value passes through
/// unchanged.
/// </summary>
public record FournisseurVenteMoisStatDto(string Fournisseur, int Annee, int Mois, decimal CA, decimal CoutAchat);

/// <summary>
/// The last five parameters default to null, so a caller may pass only the dates and five lists;
/// consumers must null-check the rest.
/// </summary>
public record VentesStatsDto(
    System.DateOnly Du,
    System.DateOnly Au,
    IReadOnlyList<ProduitCaStatDto> ParProduit,
    IReadOnlyList<MoisCaStatDto> ParMois,
    IReadOnlyList<JourSemaineCaStatDto> ParJourSemaine,
    IReadOnlyList<HeureCaStatDto> ParHeure,
    IReadOnlyList<FournisseurCaStatDto> AchatsParFournisseur,
    SyntheseStatDto? Synthese = null,
    decimal? TotalProduits = null,
    IReadOnlyList<FournisseurVenteMoisStatDto>? VentesParFournisseur = null,
    InstancesEnAttenteStatDto? InstancesEnAttente = null,
    UgVenduesStatDto? UgVendues = null
);

public record BeneficeMoisStatDto(
    int Annee,
    int Mois,
    decimal CaGlobal,
    decimal Achat,
    decimal Majoration
);

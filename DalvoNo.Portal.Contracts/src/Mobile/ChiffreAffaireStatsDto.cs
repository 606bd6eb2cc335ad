/*
 * Immutable record contracts for mobile statistics: a detailed Ca breakdown over a date range, a
 * request for comparing a month across years, and one comparison row per year.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DalvoNo.Portal.Contracts.Mobile
{
    /// <summary>
    /// Groupes and Stock share the CaDetailGroupeDto shape, and the last four sections default to
    /// null so callers may omit them.
    /// </summary>
    public record CaDetailleStatsDto(DateOnly Du, DateOnly Au, IReadOnlyList<CaDetailGroupeDto> Groupes, decimal MajorationCnas,
    IReadOnlyList<CaDetailGroupeDto> Stock, SyntheseStatDto? Synthese = null,
    IReadOnlyList<CaDetailLigneDto>? Fournisseurs = null, InstancesEnAttenteStatDto? InstancesEnAttente = null,
    UgVenduesStatDto? UgVendues = null);
    /// <summary>
    /// Requête d'une demande de comparaison sur plusieurs années
    /// </summary>
    public record StatsComparaisonMoisRequest(int? Mois = null,int? NbAnnees = null);
    
    /// <summary>
    /// The Evolution values are nullable doubles, unlike the decimal amounts, so a row may carry no
    /// evolution figures.
    /// </summary>
    public record ComparaisonMoisAnneeDto(int Annee, string Libelle,decimal CA, decimal CoutAchat, decimal Unites,
    int NbLignes, int NbJoursActifs, int NbVentes,
    decimal CaLibre, decimal CaChifa, decimal CaPreparation, decimal CaMedicament, decimal CaParapharmacie, decimal CaIngredient,
    double? EvolutionCa, double? EvolutionMarge, double? EvolutionNbVentes, double? EvolutionPanier);
}

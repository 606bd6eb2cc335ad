using System;
using System.Text.Json.Serialization;

namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Ligne du journal des retours internes.
/// </summary>
public record RetourJournalDto(
    long Id,
    DateTime Date,
    string Produit,
    string CodeBarre,
    string Lot,
    DateOnly? Expiration,
    decimal Qte,
    decimal PrixVente,
    string Origine,
    string CreePar);

/// <summary>
/// Ligne du journal des regularisations. TotalNet n'est pas serialise
/// lorsqu'il est absent.
/// </summary>
public record RegularisationJournalDto(
    int Id,
    DateTime Date,
    string Employe,
    string Motif,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    decimal? TotalNet,
    int NbLignes);

/// <summary>
/// Inventaire en tant qu'unite logique. DateCloture reste vide tant que
/// l'inventaire est ouvert ; TotalDiff n'est pas serialise lorsqu'il est
/// absent.
/// </summary>
public record InventaireJournalDto(
    int Id,
    DateTime DateOuverture,
    DateTime? DateCloture,
    string Employe,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    decimal? TotalDiff);

/// <summary>
/// En-tete d'un transfert inter-depot, avec le nombre de lignes du bon.
/// </summary>
public record TransfertJournalDto(
    int Id,
    DateTime Date,
    string DepotSource,
    string DepotDestination,
    string Employe,
    int NbLignes,
    string Observations,
    bool EstAnnule);

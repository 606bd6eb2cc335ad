using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DalvoNo.Portal.Contracts.Mobile;

// Entête d'une facture soumise à une décision CM.
public record ChifaFactureCmJournalDto(
    string?   NumFact,
    DateTime? DateFact,
    DateOnly? DateCm,
    string?   NumAssure,
    string?   RangAd,
    string?   CodeCentre,
    string?   NumBord,
    string?   RefCm,
    int?      DecisionCm,
    string?   MotifCm,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] decimal? MontFact,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] decimal? MontAs,
    string?   Etat);

// Demande de détail d'un CM par numéro de facture.
public record ChifaFactureCmDetailRequest(string NumFact);

// Ligne de CM.
public record ChifaLigneFactureCmDto(
    string  NumEnr,
    string  Produit,
    decimal Qte,
    decimal QteAccord,
    decimal QteRej,
    decimal Ppa,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] decimal? Mont,
    string? DecisionCm);

// Détail d'un CM : entête + ses lignes.
public record ChifaFactureCmDetailDto(
    ChifaFactureCmJournalDto        Entete,
    IReadOnlyList<ChifaLigneFactureCmDto> Lignes);

using System;
using System.Text.Json.Serialization;

namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Informations CHIFA d'une vente dont la facture a été envoyée à la CNAM.
/// </summary>
public record VenteChifaInfoDto(
    string NumeroFacture,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    decimal? TotalTrAssure,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    decimal? TotalOfficine,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    decimal? TotalNonRembourse,
    DateTime? DateSignature,
    bool EstInstance,
    bool EstInstanceReglee,
    DateTime? DatePrevueSignature,
    DateTime? DateEcheance,
    string MotifsInstance,
    bool EstDepannage,
    bool EstRejetee,
    bool RejetCorrige,
    string MotifRejet,
    bool ManqueCachetMedecin = false,
    bool ManqueCachetHopital = false,
    bool ARature = false);

using System.Text.Json.Serialization;

namespace DalvoNo.Portal.Contracts.Notifications;

/// <summary>Détail du digest quotidien.</summary>
public record DigestQuotidienData(
    decimal CA,
    decimal Marge,
    int NbVentes,
    int Ruptures,
    int LotsPerimes,
    int LotsProchesPeremption,
    int RejetsAcorriger,
    int FacturesEchues);

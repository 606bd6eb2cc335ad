using System;
using System.Collections.Generic;

namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Payload de création d'une instance de facturation, accompagné d'une liste facultative de
/// photos d'ordonnancier.
/// </summary>
public record InstanceCreerRequest(
    int SessionSetId,
    int ClientId,
    IReadOnlyList<LignePanierRequest> Lignes,
    string? MotifsInstance = null,
    DateTime? DatePrevueSignature = null,
    DateTime? DateEcheance = null,
    bool EstDepannage = false,
    bool ManqueCachetMedecin = false,
    bool ManqueCachetHopital = false,
    bool ARature = false,
    IReadOnlyList<PhotoOrdonnancierRequest>? Photos = null);

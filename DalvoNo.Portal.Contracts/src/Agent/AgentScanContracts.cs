using System.Collections.Generic;

namespace DalvoNo.Portal.Contracts.Agent;

/// <summary>
/// Demande d'extraction IA d'une facture, par référence d'images
/// ou par images transmises directement.
/// </summary>
public record FactureExtraireRequest(
    string? ImagesRef = null,
    IReadOnlyList<ImageScanDto>? Images = null);

/// <summary>
/// Catalogage de masse : 1 image = 1 produit/article.
/// </summary>
public record ProduitProvisionnerRequest(string ImagesRef);

/// <summary>Catalogage de masse relayé : une référence d'images par produit.</summary>
public record ProduitsProvisionnerLotRelayeRequest(IReadOnlyList<string> ImagesRefs);

/// <summary>
/// Lot d'images transmises en une seule requête.
/// </summary>
public record LotImagesDto(IReadOnlyList<ImageScanDto> Images);

/// <summary>
/// Each image carries its MIME type and its content as Base64 text, so a batch travels inside one
/// JSON request.
/// </summary>
public record ImageScanDto(string MimeType, string Base64);

/// <summary>
/// A null Quota means no limit applies; Raison stays null unless the caller sets it.
/// </summary>
public record AgentTelegramConsommerResponse(bool Autorise, int Utilise, int? Quota, string? Raison = null);

/// <summary>
/// Same null convention as the consume response: null Quota is an unlimited plan.
/// </summary>
public record AgentTelegramQuotaResponse(int? Quota, int Utilise);

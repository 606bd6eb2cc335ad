using System.Text.Json.Serialization;

namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Photo d'ordonnance capturée côté mobile, transmise dans la requête de vente.
/// </summary>
/// <param name="Type">Type de la photo.</param>
/// <param name="JpegBase64">
/// Image JPEG encodée en Base64.
/// </param>
public record PhotoOrdonnancierRequest(
    TypePhotoOrdonnancierMobile Type,
    string JpegBase64);

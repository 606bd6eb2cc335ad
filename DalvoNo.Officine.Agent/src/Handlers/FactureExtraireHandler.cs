/*
 * Answers the "facture.extraire" request from the mobile app. It checks the caller's permission,
 * then reads the payload, which holds either a reference to stored images or images sent inline.
 * Inline images are checked against size, count and type limits. The pages go through
 * PortalIaClient for AI extraction, and the JSON reply is deserialized into an InvoiceParseResult.
 * That result is projected into a mobile DTO together with the AI quota and header totals
 * recomputed from the lines.
 */
using Microsoft.Extensions.Logging;
using DalvoNo.Models;
using DalvoNo.Modules.Core.AI;
using DalvoNo.Modules.Produits;
using DalvoNo.Modules.Stock.EntreesFournisseurs.Import;
using DalvoNo.Modules.Stock.LigneEntrees;
using DalvoNo.Officine.Agent.Services;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;
using System.Text.Json;

namespace DalvoNo.Officine.Agent.Handlers;

public class FactureExtraireHandler : IAgentHandler
{
    private static readonly LigneEntreeUpdater FormulesLigne = new();
    private readonly PortalIaClient _ia;
    private readonly Func<AppDbContext> _dbFactory;
    private readonly ILogger<FactureExtraireHandler> _logger;

    /// <summary>
    /// These limits are enforced by Verifier, which ExecuterAsync calls only for images sent
    /// inline.
    /// </summary>
    private const int MaxImages = 20;
    private const long MaxOctetsParImage = 10 * 1024 * 1024;
    private static readonly string[] TypesAcceptes = ["image/jpeg", "image/png", "image/webp"];

    public FactureExtraireHandler(PortalIaClient ia, Func<AppDbContext> dbFactory, ILogger<FactureExtraireHandler> logger)
    {
        _ia = ia;
        _dbFactory = dbFactory;
        _logger = logger;
    }

    public string Methode => "facture.extraire";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // The permission check comes before payload parsing, so an unauthorized caller is refused
        // even when the payload is malformed.
        await GardePermission.ExigerAsync(_dbFactory, requete.EmployeId, "EntreeFournisseurJournal", "Create", ct);

        var demande = JsonSerializer.Deserialize<FactureExtraireRequest>(requete.PayloadJson ?? "{}", WireJson.Options);
        var enLigne = demande?.Images;
        // A missing payload becomes "{}", which deserializes to a request with no images and ends
        // here as aucune_image.
        if (demande is null || (string.IsNullOrWhiteSpace(demande.ImagesRef) && (enLigne is null || enLigne.Count <= 0)))
            throw new ErreurMetierException("aucune_image", "Photographiez au moins une page de la facture.");
        // Images envoyées en ligne : vérifiées localement avant l'appel.
        if (string.IsNullOrWhiteSpace(demande.ImagesRef))
            Verifier(enLigne);

        var resultat = await LireAsync(_ia, InvoicePrompts.Extraction(null), demande.ImagesRef, enLigne, null, ct);
        // On failure, only the parse error and the length of the raw reply are logged, not its
        // content.
        if (!resultat.IsSuccess)
        {
            _logger.LogWarning("Extraction facture: {Motif} ({Taille} car).", resultat.ParseError, resultat.RawJson.Length);
            throw new ErreurMetierException("extraction_illisible",
                "L'IA n'a pas pu lire cette facture. Reprenez la photo à plat, bien éclairée.");
        }

        // The quota is read only after a successful read. It is attached to both the accepted and
        // the rejected projections.
        var quota = await _ia.LireQuotaAsync(ct);
        return Projeter(resultat.Parsed, quota);
    }

    /// <summary>
    /// Lit une facture. Images référencées : passe unique jusqu'à cinq pages, sinon elles sont
    /// téléchargées puis lues par paquets, comme les images envoyées en ligne.
    /// </summary>
    internal static async Task<AiAnalysisResult<InvoiceParseResult>> LireAsync(PortalIaClient ia, string prompt,
        string? imagesRef, IReadOnlyList<ImageScanDto>? enLigne, string? operation, CancellationToken ct)
    {
        if (!string.IsNullOrWhiteSpace(imagesRef))
        {
            // Referenced images are downloaded only to count the pages. Up to five pages are sent
            // in one call, by reference and not as bytes.
            var octets = await ia.TelechargerImagesAsync(imagesRef, ct);
            if (octets.Count <= 5)
                return await AppelerAsync(ia, prompt, imagesRef, null, operation, ct);
            // Beyond five pages, each downloaded file gets a MIME type sniffed from its content
            // and is re-encoded in base64 for batch extraction.
            enLigne = octets.Select(o => new ImageScanDto(TypeMime(o), Convert.ToBase64String(o))).ToList();
        }
        // The null-forgiving operator relies on the caller. From ExecuterAsync, either imagesRef
        // is set or at least one inline image exists.
        return await ExtractionParPaquets.ExtraireAsync(enLigne!, prompt,
            (promptPaquet, pages) => AppelerAsync(ia, promptPaquet, null, pages, operation, ct));
    }

    private static async Task<AiAnalysisResult<InvoiceParseResult>> AppelerAsync(PortalIaClient ia, string prompt,
        string? imagesRef, IReadOnlyList<ImageScanDto>? images, string? operation, CancellationToken ct)
    {
        var brut = await ia.GenererAsync(prompt, imagesRef, true, ct, images, operation);
        // A reply that does not deserialize still yields a result. Its parsed value is null, it
        // keeps the raw text, and the error is "JSON non conforme".
        var resultat = JsonIa.Deserialiser<InvoiceParseResult>(brut);
        return new AiAnalysisResult<InvoiceParseResult>(resultat, brut, resultat is null ? "JSON non conforme" : null);
    }

    internal static string TypeMime(byte[] o)
    {
        // Type déduit de la signature du contenu : PNG, WebP, sinon JPEG.
        if (o.Length >= 4 && o[0] == 0x89 && o[1] == 0x50 && o[2] == 0x4E && o[3] == 0x47) return "image/png";
        // Only partial signatures are compared: four leading bytes for PNG, and two bytes at
        // offset 0 plus two at offset 8 for WebP. Shorter or unmatched content is labelled JPEG.
        if (o.Length >= 12 && o[0] == 0x52 && o[1] == 0x49 && o[8] == 0x57 && o[9] == 0x45) return "image/webp";
        return "image/jpeg";
    }

    internal static void Verifier(IReadOnlyList<ImageScanDto>? images)
    {
        // The list must not be null here; the null-forgiving operator turns a null into a
        // NullReferenceException and not a business error.
        if (images!.Count > MaxImages)
            throw new ErreurMetierException("trop_de_photos", $"Maximum {MaxImages} pages par facture.");
        foreach (var image in images)
        {
            if (string.IsNullOrWhiteSpace(image.Base64))
                throw new ErreurMetierException("photo_vide", "Une des photos est vide.");
            // The declared MIME type is checked case-insensitively; the bytes themselves are not
            // inspected.
            if (!TypesAcceptes.Contains(image.MimeType, StringComparer.OrdinalIgnoreCase))
                throw new ErreurMetierException("format_non_supporte", "Envoyez des photos JPEG, PNG ou WebP.");
            // The decoded size is estimated as three quarters of the base64 length, computed in
            // long. For example, 14,000,000 characters give 10,500,000 bytes, which is above
            // 10,485,760 and so rejected.
            if (image.Base64.Length * 3L / 4L > MaxOctetsParImage)
                throw new ErreurMetierException("photo_trop_volumineuse", $"Chaque photo doit peser moins de {MaxOctetsParImage / 1024 / 1024} Mo.");
        }
    }

    private static FactureExtraiteDto Projeter(InvoiceParseResult r, QuotaIaDto? quota)
    {
        var validation = r.Validation;
        // A document that is not an invoice, or is of poor quality, produces an unsuccessful DTO.
        // It carries the reason, or a default message when none is given, plus zero totals, no
        // lines and the quota.
        if (!(validation.IsInvoice && validation.QualityOk))
        {
            var motif = string.IsNullOrWhiteSpace(validation.RejectReason)
                ? "Ce document n'est pas une facture exploitable."
                : validation.RejectReason;
            return new FactureExtraiteDto(false, motif, Vide(validation.DocumentType), null, null, null,
                0, 0, 0, [], VersQuota(quota));
        }

        var lignes = r.LigneEntrees.Select(l => new LigneFactureExtraiteDto(
            l.NomCommercial, Vide(l.Dosage), Vide(l.Conditionnement), l.Qte, Vide(l.Lot), Vide(l.Expiration),
            l.PrixHt, l.Ppa, l.IsUncertain, Vide(l.UncertaintyReason),
            l.QteUg > 0m ? l.QteUg : 0m, l.Shp, TvaImport.Lue(l.Tva))).ToList();
        // The totals read from the document and the recomputed ones are both returned, so the two
        // can be compared on screen.
        return new FactureExtraiteDto(true, null, Vide(r.TypeEntree), Vide(r.Fournisseur.Nom), Vide(r.Numero),
            Vide(r.DateEntree), r.TotalHt, r.TotalTva, r.TotalNet, lignes, VersQuota(quota),
            r.TotalTtc, r.TotalRemise, r.TotalPpa, r.TotalShp, r.IsRemiseGlobale,
            Recalculer(r));
    }

    /// <summary>
    /// « A/V — n lignes · H qté · U unités gratuites » : recalcul local de l'en-tête à partir
    /// des lignes, avec les mêmes formules qu'à l'enregistrement. La validation d'ici reste
    /// la revue humaine : aucune écriture, aucun cache métier.
    /// </summary>
    private static TotauxFactureDto? Recalculer(InvoiceParseResult r)
    {
        try
        {
            _ = FormulesLigne;
            // Each line is wrapped in a LigneMatch that holds only its source. The header is built
            // in memory and never saved.
            var entree = InvoiceMaterializer.Build(new MatchedInvoice
            {
                Source = r,
                Lines = r.LigneEntrees.Select(l => new LigneMatch { Source = l }).ToList()
            }, 1);
            entree.UpdateTotals(entree.LigneEntrees);
            // The summary counts come straight from the parsed lines. For example, quantities 10
            // and 5 with free units 2 and -1 give 2 lines, a quantity of 15 and 2 free units.
            return new TotauxFactureDto(entree.TotalHt, entree.TotalRemise, entree.TotalTva, entree.TotalTtc,
                entree.TotalNet, entree.TotalPpa, entree.TotalShp, r.LigneEntrees.Count,
                r.LigneEntrees.Sum(l => l.Qte), r.LigneEntrees.Sum(l => l.QteUg > 0 ? l.QteUg : 0m));
        }
        catch
        {
            return null; // Recalcul indisponible : les totaux lus du document restent affichés.
        }
    }

    /// <summary>
    /// A missing quota is shown as 0 of 0 instead of failing the response.
    /// </summary>
    private static QuotaIaMobileDto VersQuota(QuotaIaDto? q) => new QuotaIaMobileDto(q?.Quota ?? 0, q?.Utilise ?? 0);

    /// <summary>
    /// Blank or whitespace-only fields are sent as null.
    /// </summary>
    private static string? Vide(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;
}

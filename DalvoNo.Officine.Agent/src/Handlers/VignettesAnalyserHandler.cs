/*
 * Analyses photos of product labels for the mobile app and writes nothing to the database. It
 * checks that the employee holds at least one of three permissions, reads and checks the photos,
 * and asks the AI client for an extraction whose prompt depends on whether quantities were sent. A
 * parsed extraction that the AI rejected comes back as a normal refusal carrying the quota. An
 * accepted extraction is matched against the product list, each line's prices are reconciled, and
 * every line becomes a DTO with a status, up to six candidates and a quantity of at least 1.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using DalvoNo.Models;
using DalvoNo.Modules.Produits;
using DalvoNo.Modules.Stock.EntreesFournisseurs.Import;
using DalvoNo.Modules.Stock.LigneEntrees.ImportVignettes;
using DalvoNo.Officine.Agent.Services;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Mobile : extrait les lignes d'un ensemble de vignettes produit, résout les
/// produits et reconcilie les prix — sans rien écrire.
/// </summary>
public class VignettesAnalyserHandler : IAgentHandler
{
    private readonly PortalIaClient ia;
    /// <summary>
    /// Each call creates a fresh context; the permission checks and the product repository both
    /// receive this factory.
    /// </summary>
    private readonly Func<AppDbContext> dbFactory;
    private readonly ILogger<VignettesAnalyserHandler> logger;

    /// <summary>Plafond de photos acceptées par requête.</summary>
    private const int MaxImages = 8;
    /// <summary>Plafond par photo : 10 Mo.</summary>
    private const long MaxOctetsParImage = 10L * 1024 * 1024;
    /// <summary>Candidats envoyés au mobile par ligne.</summary>
    private const int MaxCandidats = 6;
    /// <summary>
    /// Verifier compares against this list ignoring case, so "IMAGE/PNG" passes while any other
    /// type is refused.
    /// </summary>
    private static readonly string[] TypesAcceptes = { "image/jpeg", "image/png", "image/webp" };

    public VignettesAnalyserHandler(
        PortalIaClient ia,
        Func<AppDbContext> dbFactory,
        ILogger<VignettesAnalyserHandler> logger)
    {
        this.ia = ia;
        this.dbFactory = dbFactory;
        this.logger = logger;
    }

    public string Methode => "vignettes.analyser";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // Une seule des permissions suffit : inventaire, ou création / modification de régularisation.
        if (!await GardePermission.AccordeAsync(dbFactory, requete.EmployeId, "Inventaires", "Valider", ct)
            && !await GardePermission.AccordeAsync(dbFactory, requete.EmployeId, "RegularisationSetJournal", "Create", ct)
            && !await GardePermission.AccordeAsync(dbFactory, requete.EmployeId, "RegularisationSetJournal", "Update", ct))
        {
            throw new AgentPermissionException("permission_refusee");
        }

        // A null payload is read as "{}", so it yields a request with no images and ends in
        // "aucune_image" rather than a JSON error.
        var demande = JsonSerializer.Deserialize<VignettesAnalyserRequest>(
            requete.PayloadJson ?? "{}", WireJson.Options);
        var images = demande?.Images;
        if (images is null || images.Count == 0)
            throw new ErreurMetierException("aucune_image", "Photographiez au moins un produit.");

        // The checks run before the AI call, so an invalid batch never consumes a generation.
        Verifier(images);

        // The null-forgiving operator holds because non-empty images imply a deserialized request.
        // Example: quantities [null, 0, 3] give true, and [null, 0] give false.
        var quantites = demande!.Quantites ?? Array.Empty<int?>();
        var aDesQuantites = quantites.Any(q => q is > 0);

        var brut = await ia.GenererAsync(
            VignettePrompts.Extraction(aDesQuantites), null, true, ct, images, null);

        // Null means the raw text could not be parsed into the expected shape.
        var extrait = JsonIa.Deserialiser<VignetteParseResult>(brut);
        if (extrait is null)
        {
            // Only the length of the raw answer is logged, not its content.
            logger.LogWarning("Extraction vignettes : JSON non conforme ({Taille} car).", brut.Length);
            throw new ErreurMetierException("extraction_illisible", "L'IA n'a pas pu lire ces vignettes. Reprenez les photos, bien éclairées.");
        }

        // Quota lu après l'appel IA ; s'il est indisponible, le mobile reçoit un quota nul.
        var quotaDto = await ia.LireQuotaAsync(ct);
        // A missing quota or missing fields become 0, so the mobile sees a quota of 0 used out of
        // 0.
        var quota = new QuotaIaMobileDto(quotaDto?.Quota ?? 0, quotaDto?.Utilise ?? 0);

        var validation = extrait.Validation;
        // Either flag being false is enough to refuse, and a blank reason is replaced by the
        // default sentence.
        if (!validation.IsInvoice || !validation.QualityOk)
        {
            // Une extraction rejetée est une réponse normale du module, pas une erreur.
            return new VignettesAnalyseDto(
                false,
                string.IsNullOrWhiteSpace(validation.RejectReason)
                    ? "Les photos ne montrent pas de vignette produit exploitable."
                    : validation.RejectReason,
                Array.Empty<LigneVignetteDto>(),
                quota);
        }

        // Casing and the mobile's quantities are applied before matching, so the matcher and the
        // DTOs see the adjusted lines.
        extrait.NormaliserCasse();
        VignetteQuantites.Appliquer(extrait.LigneEntrees, quantites);

        var repository = new ProduitsRepository(() => dbFactory());
        var produits = await repository.GetProduitLitesAsync();

        // Every extracted line yields exactly one DTO, whatever its match status.
        var lignes = VignetteMatcher.Match(extrait, produits).Lines.Select(m =>
        {
            var l = m.Source;
            // Prix réconciliés (PPA, SHP, prix de vente).
            var prix = VignettePriceReconciler.Reconcile(l.Ppa, l.Shp, l.PrixVente);
            // Any status other than Matched or Ambiguous, including future values, maps to
            // "inconnu".
            var statut = m.Status switch
            {
                MatchStatus.Matched => "reconnu",
                MatchStatus.Ambiguous => "ambigu",
                _ => "inconnu"
            };
            return new LigneVignetteDto(
                Numero: l.Photo,
                Designation: l.DesignationComplete,
                Statut: statut,
                ProduitId: m.Resolved?.Id,
                NomProduit: m.Resolved?.NomCommercial,
                Candidats: m.Candidates
                    .Take(MaxCandidats)
                    .Select(c => new ProduitCandidatDto(c.Id, c.NomCommercial))
                    .ToList(),
                Quantite: l.Qte > 0 ? l.Qte : 1,
                Lot: NullSiVide(l.Lot),
                Expiration: NullSiVide(l.Expiration),
                Ppa: prix.Ppa,
                Shp: prix.Shp,
                PrixVente: prix.PrixVente,
                Incertaine: l.IsUncertain,
                RaisonIncertitude: NullSiVide(l.UncertaintyReason));
        }).ToList();

        return new VignettesAnalyseDto(true, null, lignes, quota);
    }

    private static void Verifier(IReadOnlyList<ImageScanDto> images)
    {
        // Exactly 8 photos pass, and 9 are refused.
        if (images.Count > MaxImages)
            throw new ErreurMetierException("trop_de_photos", $"Maximum {MaxImages} photos par analyse.");

        foreach (var image in images)
        {
            if (string.IsNullOrWhiteSpace(image.Base64))
                throw new ErreurMetierException("photo_vide", "Une des photos est vide.");
            if (!TypesAcceptes.Contains(image.MimeType, StringComparer.OrdinalIgnoreCase))
                throw new ErreurMetierException("format_non_supporte", "Envoyez des photos JPEG, PNG ou WebP.");

            // Base64 turns every 4 characters into 3 bytes, and padding is ignored. Example:
            // 14,000,000 characters give 10,500,000 bytes, which is over 10,485,760 and is
            // refused.
            var octets = image.Base64.Length * 3L / 4L;
            if (octets > MaxOctetsParImage)
                throw new ErreurMetierException(
                    "photo_trop_volumineuse",
                    $"Chaque photo doit peser moins de {MaxOctetsParImage / (1024 * 1024)} Mo.");
        }
    }

    /// <summary>
    /// Blank or whitespace strings become null, so the mobile receives no empty values.
    /// </summary>
    private static string? NullSiVide(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;
}

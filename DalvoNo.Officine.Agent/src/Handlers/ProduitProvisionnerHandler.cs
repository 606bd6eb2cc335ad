/*
 * Identifies a product photographed on mobile against the central catalog. It first checks the
 * employee's parapharmacy create permission and requires an images reference in the payload. It
 * then hands the provisioning work to Idempotence keyed by OperationId. Provisioning loads the
 * post's settings, requires sync credentials, downloads the referenced images, and sends them all
 * as one batch item to a catalog client built with the machine ID. Each catalog result is mapped
 * to a DTO. Failures reach the caller as ErreurMetierException carrying a code and a user message.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using DalvoNo.Models;
using DalvoNo.Modules.Produits.Parapharmacie.PhotoSubmission;
using DalvoNo.Officine.Agent.Services;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;
using DalvoNo.Setup;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Identifie, auprès du catalogue central, le produit photographié par le pharmacien (mobile).
///
/// Les images référencées par la requête sont téléchargées via <see cref="PortalIaClient"/>, puis
/// <see cref="TaxonomyProvisionClient.ProvisionBatchAsync"/> fait le reste.
///
/// Idempotence par <c>OperationId</c> — <see cref="Idempotence.ExecuterUneFoisAsync{TResult}"/>.
/// </summary>
public class ProduitProvisionnerHandler : IAgentHandler
{
    private readonly PortalIaClient _ia;
    private readonly Func<AppDbContext> _dbFactory;
    private readonly Idempotence _idempotence;
    /// <summary>
    /// Read only for MachineId when building the catalog client.
    /// </summary>
    private readonly IOptions<AgentOptions> _options;
    private readonly Microsoft.Extensions.Logging.ILogger<ProduitProvisionnerHandler> _logger;

    public ProduitProvisionnerHandler(
        PortalIaClient ia, Func<AppDbContext> dbFactory, Idempotence idempotence,
        IOptions<AgentOptions> options, Microsoft.Extensions.Logging.ILogger<ProduitProvisionnerHandler> logger)
    {
        _ia = ia;
        _dbFactory = dbFactory;
        _idempotence = idempotence;
        _options = options;
        _logger = logger;
    }

    public string Methode => "produit.provisionnerPhoto";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // Exige la permission PrincipleParapharmacie/Create de l'employé.
        await GardePermission.ExigerAsync(_dbFactory, requete.EmployeId, "PrincipleParapharmacie", "Create", ct);

        // A null payload is read as "{}", so it fails the ImagesRef check below rather than the
        // deserializer.
        ProduitProvisionnerRequest? demande = JsonSerializer.Deserialize<ProduitProvisionnerRequest>(requete.PayloadJson ?? "{}", WireJson.Options);
        if (demande is null || string.IsNullOrWhiteSpace(demande.ImagesRef))
            throw new ErreurMetierException("aucune_photo", "Photographiez le produit avant de l'envoyer.");

        // The work is passed as a delegate, so Idempotence decides whether ProvisionnerAsync runs.
        // The permission and payload checks above still run on every call, including repeats.
        return await _idempotence.ExecuterUneFoisAsync(requete.OperationId, Methode, requete.EmployeId == null ? null : (int?)requete.EmployeId,
            () => ProvisionnerAsync(demande.ImagesRef, ct), ct);
    }

    private async Task<ProvisionPhotoResponse> ProvisionnerAsync(string imagesRef, CancellationToken ct)
    {
        // Settings are loaded on each call rather than held by the handler.
        ApplicationSettings reglages = SettingsService.Load()
            ?? throw new ErreurMetierException("configuration_absente", "Configuration de l'officine introuvable sur ce poste.");
        // Only the username and password are checked here. The URL is passed on unchecked.
        if (string.IsNullOrWhiteSpace(reglages.SyncApiUsername) || string.IsNullOrWhiteSpace(reglages.SyncApiPassword))
            throw new ErreurMetierException("sync_api_non_configuree",
                "Les identifiants de synchronisation ne sont pas configurés sur le poste serveur.");

        IReadOnlyList<byte[]> images = await _ia.TelechargerImagesAsync(imagesRef, ct);
        // A reference that yields no images reports the same "aucune_photo" code as a missing
        // reference.
        if (images.Count == 0)
            throw new ErreurMetierException("aucune_photo", "Aucune photo exploitable reçue.");

        // A new catalog client is built for each provisioning, from the settings just loaded.
        TaxonomyProvisionClient clientCatalogue = new(reglages.SyncApiUrl, reglages.SyncApiUsername, reglages.SyncApiPassword, _options.Value.MachineId);

        // All photos go into a single item, so the batch always holds exactly one item even though
        // several results may come back.
        ProvisionRequestItem item = new();
        foreach (byte[] image in images)
            item.Photos.Add(image);
        List<ProvisionResultData> resultats;
        try
        {
            // Only HttpRequestException is converted into a business error. Any other exception
            // from the catalog propagates unchanged.
            resultats = await clientCatalogue.ProvisionBatchAsync(new[] { item });
        }
        catch (HttpRequestException erreur)
        {
            _logger.LogWarning(erreur, "Provisionnement du catalogue en échec.");
            throw new ErreurMetierException("catalogue_injoignable", "Le catalogue central n'a pas répondu — réessayez dans un instant.");
        }

        _logger.LogInformation("Provisionnement photo: {N} produit(s) identifié(s).", resultats.Count);
        // A missing verdict is reported as "rejected", blank text fields become null, and the last
        // flag is always false.
        return new ProvisionPhotoResponse(resultats.Select(r => new ProduitIdentifieDto(
            r.Verdict ?? "rejected",
            r.CommittedProductId,
            NullSiVide(r.NomCommercial),
            NullSiVide(r.Fabricant),
            NullSiVide(r.CategorieNom),
            NullSiVide(r.FormeNom),
            NullSiVide(r.VerdictReason),
            false)).ToList());
    }

    /// <summary>
    /// For example, "  " and "" both become null, while "Gel" is kept as is.
    /// </summary>
    private static string? NullSiVide(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;
}

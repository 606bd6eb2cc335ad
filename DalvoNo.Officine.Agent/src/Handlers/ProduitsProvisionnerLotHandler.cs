/*
 * Validates a batch of product photos sent as base64, decodes them and forwards them to the
 * central catalogue, which returns one verdict per product. ExecuterAsync checks the permission,
 * filters the payload and enforces the size limits before the Idempotence wrapper runs
 * ProvisionnerAsync. ProvisionnerAsync decodes the photos and rejects the whole batch if any
 * product is left with none. The shared static ProvisionnerAuCatalogueAsync, also called by the
 * relay handler, loads the workstation settings, calls the catalogue and maps each result to a
 * DTO.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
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
/// Identification photographique d'un lot de produits sur le poste de l'officine.
///
/// Les photos sont déléguées au catalogue central, qui rend un verdict par produit. Un lot est
/// refusé entièrement si un seul produit n'a aucune image lisible.
///
/// Idempotence (<see cref="Idempotence.ExecuterUneFoisAsync" />) : un envoi rejoué avec la même
/// opération n'est exécuté qu'une fois.
/// </summary>
public class ProduitsProvisionnerLotHandler : IAgentHandler
{
    /// <summary>
    /// Also used by the relay handler, so both paths share one batch limit.
    /// </summary>
    public const int MaxProduits = 10;

    // On garde les 8 premières photos de chaque produit.
    public const int MaxPhotosParProduit = 8;

    private Func<AppDbContext> _dbFactory;

    private Idempotence _idempotence;

    private IOptions<AgentOptions> _options;

    private ILogger<ProduitsProvisionnerLotHandler> _logger;

    public ProduitsProvisionnerLotHandler(
        Func<AppDbContext> dbFactory,
        Idempotence idempotence,
        IOptions<AgentOptions> options,
        ILogger<ProduitsProvisionnerLotHandler> logger)
    {
        _dbFactory = dbFactory;
        _idempotence = idempotence;
        _options = options;
        _logger = logger;
    }

    /// <inheritdoc />
    public string Methode => "produits.provisionnerLot";

    /// <inheritdoc />
    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // The permission is checked before the payload is read, so an unauthorised caller gets a
        // permission error even with a malformed payload.
        await GardePermission.ExigerAsync(_dbFactory, requete.EmployeId, "PrincipleParapharmacie", "Create", ct, false);
        var demande = JsonSerializer.Deserialize<ProvisionnerLotRequest>(requete.PayloadJson ?? "{}", WireJson.Options);
        // Products whose photo list is null or empty are dropped before counting, so 12 products
        // with 3 empty ones count as 9 and pass the limit.
        var produits = (demande?.Produits ?? new List<ProduitAPhotographierRequest>())
            .Where(p => p.JpegBase64 is { Count: > 0 }).ToList();
        if (produits.Count == 0)
            throw new ErreurMetierException("aucune_photo", "Photographiez au moins un produit avant d'envoyer.");
        if (produits.Count > MaxProduits)
            throw new ErreurMetierException("trop_de_produits", $"{MaxProduits} produits au plus par envoi.");

        // The validation above runs on every call, replays included; only the work in the lambda
        // goes through the once-per-operation guard.
        return await _idempotence.ExecuterUneFoisAsync(requete.OperationId, Methode, (int?)requete.EmployeId,
            () => ProvisionnerAsync(produits, ct), ct);
    }

    private Task<ProvisionLotResponse> ProvisionnerAsync(List<ProduitAPhotographierRequest> produits, CancellationToken ct)
    {
        var items = new List<ProvisionRequestItem>();
        foreach (var produit in produits)
        {
            var item = new ProvisionRequestItem();
            // With 10 strings, only the first 8 are decoded; a corrupt one among them is dropped,
            // not replaced by the ninth.
            foreach (var b64 in produit.JpegBase64.Take(MaxPhotosParProduit))
            {
                try { item.Photos.Add(Convert.FromBase64String(b64)); }
                catch (FormatException) { /* image corrompue : écartée plutôt que de faire échouer le lot */ }
            }

            items.Add(item);
        }

        // One product whose kept photos all fail to decode rejects the whole batch, although other
        // products decoded fine.
        if (items.Any(i => i.Photos.Count == 0))
            throw new ErreurMetierException("aucune_photo", "Une photo n'a pas pu être lue — reprenez-la.");

        return ProvisionnerAuCatalogueAsync(items, _options.Value.MachineId, _logger);
    }

    /// <summary>La délégation elle-même, hors basculement local/relais (cf. <see cref="ProduitsProvisionnerLotRelayeHandler" />) — les deux voies n'en sont que deux sources de photos différentes.</summary>
    internal static async Task<ProvisionLotResponse> ProvisionnerAuCatalogueAsync(List<ProvisionRequestItem> items, string machineId, ILogger logger)
    {
        // The settings are read again on each call, and missing sync credentials stop the batch
        // before any network call.
        var settings = SettingsService.Load()
            ?? throw new ErreurMetierException("configuration_absente", "Configuration de l'officine introuvable sur ce poste.");
        if (string.IsNullOrWhiteSpace(settings.SyncApiUsername) || string.IsNullOrWhiteSpace(settings.SyncApiPassword))
            throw new ErreurMetierException("sync_api_non_configuree", "Les identifiants de synchronisation ne sont pas configurés sur le poste serveur.");

        var client = new TaxonomyProvisionClient(settings.SyncApiUrl, settings.SyncApiUsername, settings.SyncApiPassword, machineId);
        List<ProvisionResultData> resultats;
        // Only HttpRequestException is turned into a business error; any other exception from the
        // client propagates unchanged.
        try { resultats = await client.ProvisionBatchAsync(items); }
        catch (HttpRequestException ex)
        {
            logger.LogWarning(ex, "Provisionnement par lot du catalogue en échec.");
            throw new ErreurMetierException("catalogue_injoignable", "Le catalogue central n'a pas répondu — réessayez dans un instant.");
        }

        logger.LogInformation("Provisionnement photo par lot : {N} produit(s) envoyé(s), {A} approuvé(s).",
            items.Count, resultats.Count(r => r.IsApproved));

        // Results map one for one, and a null verdict becomes "rejected"; PrixHtRecu is always
        // false on this path.
        return new ProvisionLotResponse(resultats.Select(r => new ProduitIdentifieDto(
            Verdict: r.Verdict ?? "rejected",
            CatalogueProductId: r.CommittedProductId,
            NomCommercial: NullSiVide(r.NomCommercial),
            Fabricant: NullSiVide(r.Fabricant),
            CategorieNom: NullSiVide(r.CategorieNom),
            FormeNom: NullSiVide(r.FormeNom),
            VerdictReason: NullSiVide(r.VerdictReason),
            PrixHtRecu: false)).ToList());
    }

    /// <summary>
    /// Turns empty or whitespace-only catalogue fields into null, so "  " and null reach the caller
    /// the same way.
    /// </summary>
    private static string? NullSiVide(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;
}

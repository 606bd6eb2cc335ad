using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using DalvoNo.Models;
using DalvoNo.Officine.Agent.Services;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Identification d'un lot de produits vers le catalogue commun — la moitié « relais » du
/// basculement local/relais.
///
/// <para>Le handler reçoit des références d'images déjà envoyées, télécharge les photos par
/// <c>PortalIaClient</c>, puis les délègue au catalogue par le même chemin que la saisie locale
/// (<see cref="ProduitsProvisionnerLotHandler" />).</para>
/// </summary>
public class ProduitsProvisionnerLotRelayeHandler : IAgentHandler
{
    private PortalIaClient _ia;

    private Func<AppDbContext> _dbFactory;

    private Idempotence _idempotence;

    private IOptions<AgentOptions> _options;

    private ILogger<ProduitsProvisionnerLotRelayeHandler> _logger;

    public ProduitsProvisionnerLotRelayeHandler(
        PortalIaClient ia,
        Func<AppDbContext> dbFactory,
        Idempotence idempotence,
        IOptions<AgentOptions> options,
        ILogger<ProduitsProvisionnerLotRelayeHandler> logger)
    {
        _ia = ia;
        _dbFactory = dbFactory;
        _idempotence = idempotence;
        _options = options;
        _logger = logger;
    }

    /// <inheritdoc />
    public string Methode => "produits.provisionnerLotRelaye";

    /// <inheritdoc />
    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        await GardePermission.ExigerAsync(_dbFactory, requete.EmployeId, "PrincipleParapharmacie", "Create", ct, false);
        var demande = JsonSerializer.Deserialize<ProduitsProvisionnerLotRelayeRequest>(requete.PayloadJson ?? "{}", WireJson.Options);
        // Blank references are dropped before the count limits, the same way empty photo lists are
        // in the local handler.
        var references = (demande?.ImagesRefs ?? new List<string>())
            .Where(r => !string.IsNullOrWhiteSpace(r)).ToList();
        if (references.Count == 0)
            throw new ErreurMetierException("aucune_photo", "Photographiez au moins un produit avant d'envoyer.");
        // The limits come from the local handler so both paths accept the same batch size.
        if (references.Count > ProduitsProvisionnerLotHandler.MaxProduits)
            throw new ErreurMetierException("trop_de_produits", $"{ProduitsProvisionnerLotHandler.MaxProduits} produits au plus par envoi.");

        return await _idempotence.ExecuterUneFoisAsync(requete.OperationId, Methode, (int?)requete.EmployeId,
            () => ProvisionnerAsync(references, ct), ct);
    }

    private async Task<ProvisionLotResponse> ProvisionnerAsync(List<string> references, CancellationToken ct)
    {
        var items = new List<DalvoNo.Modules.Produits.Parapharmacie.PhotoSubmission.ProvisionRequestItem>();
        foreach (var reference in references)
        {
            // Downloads run one after another; the first reference with no images stops the batch,
            // and the ones after it are not fetched.
            var photos = await _ia.TelechargerImagesAsync(reference, ct);
            // An empty download is reported as expired photos, asking the user to retake them
            // rather than retry.
            if (photos.Count == 0)
                throw new ErreurMetierException("photos_expirees", "L'envoi a pris trop de temps — reprenez les photos.");

            var item = new DalvoNo.Modules.Produits.Parapharmacie.PhotoSubmission.ProvisionRequestItem();
            // Downloaded bytes are added without decoding, so the unreadable-photo check of the
            // local path does not apply here.
            foreach (var jpeg in photos.Take(ProduitsProvisionnerLotHandler.MaxPhotosParProduit))
                item.Photos.Add(jpeg);
            items.Add(item);
        }

        // Une fois les images en main, chemin strictement identique à la saisie de bureau : aucune
        // duplication de la logique de délégation + verdict.
        return await ProduitsProvisionnerLotHandler.ProvisionnerAuCatalogueAsync(items, _options.Value.MachineId, _logger);
    }
}

/*
 * Turns photographed invoice pages into a reviewable pre-filled supplier entry and writes nothing
 * to the database. It checks the permission and reads the request, then asks the AI to extract the
 * invoice using hints built from past purchases. Documents the AI marks as not an invoice, or as
 * too poor in quality, get a rejection. Otherwise lines are matched to local suppliers and
 * products in a second AI pass and built into an in-memory entry. Totals and doubtful values are
 * then checked against recent purchases and noted, and a duplicate is looked for. The supplier
 * list and learning data loaded early are reused by the later steps, and both outcomes carry the
 * current AI quota.
 */
using Microsoft.Extensions.Logging;
using DalvoNo.Modules.Core.AI;
using DalvoNo.Modules.Fournisseurs.Prestataires.Fournisseurs;
using DalvoNo.Modules.Stock.EntreesFournisseurs;
using DalvoNo.Modules.Stock.EntreesFournisseurs.Import;
using DalvoNo.Modules.Stock.EntreesFournisseurs.Import.Apprentissage;
using DalvoNo.Modules.Stock.LigneEntrees;
using DalvoNo.Officine.Agent.Services;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;
using DalvoNo.Models;
using System.Text.Json;

namespace DalvoNo.Officine.Agent.Handlers
{
    /// <summary>
    /// Lecture d'une facture photographiée sur le téléphone : extraction et validation par l'IA, appariement au
    /// catalogue chargé ici (seconde passe IA), contrôle des totaux et recherche d'un doublon. Un document refusé
    /// renvoie un rejet ; sinon un pré-remplissage à réviser. PAS d'écriture en base. Permission :
    /// <c>EntreeFournisseurJournal.ImporterFacture</c>.
    /// </summary>
    public class FactureAnalyserHandler : IAgentHandler
    {
        private static readonly LigneEntreeUpdater FormulesLigne = new();

        private readonly PortalIaClient _ia;
        private readonly Func<AppDbContext> _dbFactory;
        private readonly ILogger<FactureAnalyserHandler> _logger;

        public FactureAnalyserHandler(PortalIaClient ia, Func<AppDbContext> dbFactory,
            ILogger<FactureAnalyserHandler> logger)
        {
            _ia = ia;
            _dbFactory = dbFactory;
            _logger = logger;
        }

        public string Methode => "facture.analyser";

        public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
        {
            await GardePermission.ExigerAsync(_dbFactory, requete.EmployeId,
                "EntreeFournisseurJournal", "ImporterFacture", ct);

            FactureAnalyserRequest? demande = JsonSerializer.Deserialize<FactureAnalyserRequest>(requete.PayloadJson ?? "{}", WireJson.Options);
            IReadOnlyList<ImageScanDto>? images = demande?.Images;
            // A null PayloadJson becomes "{}", which yields a request with neither ImagesRef nor
            // Images and so fails here. A request passes with either a reference or at least one
            // inline image.
            if (demande == null || (string.IsNullOrWhiteSpace(demande.ImagesRef) && (images == null || images.Count == 0)))
                throw new ErreurMetierException("aucune_image", "Photographiez au moins une page de la facture.");
            // Inline images are verified only when no reference is given; with ImagesRef set, the
            // inline list is passed on unchecked.
            if (string.IsNullOrWhiteSpace(demande.ImagesRef))
                FactureExtraireHandler.Verifier(images!);

            LigneEntreeUpdater formules = FormulesLigne;

            // Le savoir des achats passés est remis au modèle sous forme d'indices pour le prompt d'extraction.
            ApprentissageFactureRepository apprentissage = new(() => _dbFactory());
            ApprentissageFacture appris = await apprentissage.ChargerAsync();

            // ToDictionary needs distinct supplier ids, otherwise it throws; without learned hints
            // the prompt gets an empty string.
            var fournisseurs = await new FournisseursRepository(() => _dbFactory()).GetFournisseurLitesAsync();
            string indices = appris.AIndices
                ? appris.Indices(fournisseurs.ToDictionary(f => f.Id, f => f.Nom))
                : string.Empty;

            // Both the reference and the inline images are handed to the reader, which decides
            // which one to use.
            AiAnalysisResult<InvoiceParseResult> resultat = await FactureExtraireHandler.LireAsync(_ia,
                InvoicePrompts.Extraction(indices), demande!.ImagesRef, images, "FactureImport", ct);
            InvoiceParseResult? lu = resultat.Parsed;
            if (!resultat.IsSuccess || lu == null)
            {
                // Only the parse error and the raw reply length are logged, not the reply itself.
                _logger.LogWarning("Analyse facture : {Motif} ({Taille} car).", resultat.ParseError, resultat.RawJson.Length);
                throw new ErreurMetierException("extraction_illisible",
                    "L'IA n'a pas pu lire cette facture. Reprenez la photo à plat, bien éclairée.");
            }

            InvoiceValidation validation = lu.Validation;
            if (!validation.IsInvoice || !validation.QualityOk)
            {
                // The AI's own reason wins; otherwise a non-invoice is named with its detected
                // type, e.g. DocumentType "devis" gives "… (type détecté : devis)."; otherwise the
                // quality message is used.
                string motif = !string.IsNullOrWhiteSpace(validation.RejectReason) ? validation.RejectReason
                    : !validation.IsInvoice
                        ? "Le document n'est pas une facture d'achat" + (string.IsNullOrWhiteSpace(validation.DocumentType)
                            ? "." : " (type détecté : " + validation.DocumentType + ").")
                        : "La qualité de la photo est insuffisante. Reprenez la photo dans de meilleures conditions.";
                // A rejection is returned as a normal result, not thrown, so the phone still gets
                // the quota.
                return ImportFactureMobile.Rejet(motif, await QuotaAsync(ct));
            }

            // The returned flag is only carried through to the projection sent back.
            bool ordreRetabli = AnalyseFactureImport.PreparerLignes(lu);
            var produits = await CatalogueImport.ProduitsAsync(_dbFactory, true);

            // A second-pass reply that does not deserialize comes back as a result carrying "JSON
            // non conforme" rather than an exception, so matching can carry on past a failed
            // batch.
            AnalyseFactureImport.ResultatAppariement appariement = await AnalyseFactureImport.ApparierAsync(
                lu, fournisseurs, produits, appris, async prompt =>
                {
                    string json = await _ia.GenererAsync(prompt, null, true, ct, null, "FactureImport");
                    var passe2 = JsonIa.Deserialiser<InvoiceMatchResponse>(json);
                    return new AiAnalysisResult<InvoiceMatchResponse>(passe2, json,
                        passe2 == null ? "JSON non conforme" : null);
                });

            var (depots, depotParDefaut) = await CatalogueImport.DepotsAsync(_dbFactory, ct);
            EntreeFournisseurSet entree = InvoiceMaterializer.Build(appariement.Facture, depotParDefaut);
            // Totals are recomputed from the built lines before ControlerTotaux compares them with
            // what was read.
            entree.UpdateTotals(entree.LigneEntrees);
            var revues = AnalyseFactureImport.Revues(entree, appariement.Facture);
            // The three most recent purchases from this supplier for the entry's products feed the
            // total controls.
            var achatsPasses = await apprentissage.DerniersAchatsAsync(entree.FournisseurId,
                entree.LigneEntrees.Select(l => l.ProduitId), 3);
            string notes = AnalyseFactureImport.ControlerTotaux(entree, revues, lu, appris, achatsPasses);
            var contextesShp = await apprentissage.ContexteShpAsync(entree.LigneEntrees.Select(l => l.ProduitId));
            // Doubtful-value notes are appended after the total notes, with the instruction shown
            // to the phone user.
            notes += AnalyseFactureImport.SignalerShpDouteux(entree, revues, lu, contextesShp,
                "touchez la ligne pour la raison, choisissez la bonne valeur.");

            var fournisseur = appariement.Facture.Fournisseur.Resolved;
            // A due date is computed only when the matched supplier resolved to a local one.
            DateTime? echeance = fournisseur != null
                ? EcheanceFournisseurCalculator.Calculer(entree.DateEntree, fournisseur.DelaiEcheanceJours)
                : null;

            // Without a resolved supplier (Guid.Empty) the duplicate search is skipped and
            // refusDoublon stays null.
            string? refusDoublon = entree.FournisseurId == Guid.Empty ? null
                : await FactureEnDouble.RefusAsync(entree);

            _logger.LogInformation(
                "Analyse facture : {N} ligne(s), {M} reconnue(s), {S} sans IA, {L} lot(s) de passe 2 ({E} en échec).",
                appariement.Facture.Lines.Count, appariement.Facture.MatchedCount, appariement.NbSansIA,
                appariement.NbLots, appariement.LotsEnEchec);

            return ImportFactureMobile.Projeter(entree, revues, appariement, lu, ordreRetabli,
                notes, refusDoublon, fournisseurs, depots, echeance, await QuotaAsync(ct));
        }

        private async Task<QuotaIaMobileDto> QuotaAsync(CancellationToken ct)
        {
            QuotaIaDto? q = await _ia.LireQuotaAsync(ct);
            // A missing quota reply is sent as 0 allowed, 0 used.
            return new QuotaIaMobileDto(q?.Quota ?? 0, q?.Utilise ?? 0);
        }
    }
}

/*
 * Creates and saves a supplier entry from an invoice the user reviewed on the phone. After the
 * permission check and payload validation, the work runs through Idempotence, keyed by operation
 * id, method and employee. The entry is rebuilt from the local supplier, the active catalogue and
 * a local depot rather than from the phone's data. It is refused if it duplicates a saved invoice,
 * then stored. Learning observations, barcodes and margin-rule notifications follow the save, all
 * inside the ambient employee scope.
 */
using Microsoft.Extensions.Logging;
using DalvoNo.Modules.Core.Notifications;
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
    /// Création d'une entrée active depuis une facture lue sur le téléphone. Le brouillon est recomposé
    /// depuis les données locales (fournisseur, produits) : ce que le téléphone renvoie n'est pas cru.
    /// Permission : <c>EntreeFournisseurJournal.ImporterFacture</c>.
    /// </summary>
    public class FactureCreerEntreeHandler : IAgentHandler
    {
        private static readonly LigneEntreeUpdater FormulesLigne = new();

        private readonly Func<AppDbContext> _dbFactory;
        private readonly Idempotence _idempotence;
        private readonly NotificationsOfficineService _notifications;
        private readonly ILogger<FactureCreerEntreeHandler> _logger;

        public FactureCreerEntreeHandler(Func<AppDbContext> dbFactory, Idempotence idempotence,
            NotificationsOfficineService notifications, ILogger<FactureCreerEntreeHandler> logger)
        {
            _dbFactory = dbFactory;
            _idempotence = idempotence;
            _notifications = notifications;
            _logger = logger;
        }

        public string Methode => "facture.creerEntree";

        public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
        {
            await GardePermission.ExigerAsync(_dbFactory, requete.EmployeId,
                "EntreeFournisseurJournal", "ImporterFacture", ct);

            // An empty payload string makes Deserialize throw a JsonException; only a literal JSON
            // null reaches the ArgumentException.
            FactureCreerEntreeRequest demande = JsonSerializer.Deserialize<FactureCreerEntreeRequest>(requete.PayloadJson ?? "", WireJson.Options)
                ?? throw new ArgumentException("Charge utile absente pour facture.creerEntree.");
            if (demande.Lignes is not { Count: > 0 })
                throw new ErreurMetierException("aucune_ligne", "Aucune ligne à enregistrer.");
            if (demande.FournisseurId == Guid.Empty)
                throw new ErreurMetierException("fournisseur_requis", "Choisissez le fournisseur.");
            if (demande.Lignes.Any(l => l.ProduitId == Guid.Empty))
                throw new ErreurMetierException("produit_non_resolu", "Choisissez le produit de chaque ligne.");
            // Qte may not be negative, and Qte plus the positive part of QteUg must exceed zero:
            // Qte 0 with QteUg 2 passes, but Qte 0 with QteUg -1 gives 0 and is refused.
            if (demande.Lignes.Any(l => l.Qte + Math.Max(0m, l.QteUg) <= 0 || l.Qte < 0))
                throw new ErreurMetierException("quantite_invalide", "Chaque ligne doit avoir une quantité positive.");

            // Totals visibility is resolved before the idempotent block and captured by the
            // closure.
            bool voitTotaux = await GardePermission.VoitTotauxEntreesAsync(_dbFactory, requete.EmployeId, ct);
            return await _idempotence.ExecuterUneFoisAsync(requete.OperationId, Methode, (int?)requete.EmployeId,
                () => CreerAsync(demande, requete.EmployeId, voitTotaux, ct), ct);
        }

        private async Task<FactureEntreeCreeeDto> CreerAsync(FactureCreerEntreeRequest demande, long? employeId,
            bool voitTotaux, CancellationToken ct)
        {
            LigneEntreeUpdater formules = FormulesLigne;
            // Every read and write below runs with this employee set as the ambient one until the
            // scope is disposed.
            using (AmbianceEmploye.Definir((int?)employeId))
            {
            var fournisseurs = await new FournisseursRepository(() => _dbFactory()).GetFournisseurLitesAsync();
            // The supplier is looked up again locally, so one deleted since the analysis is
            // refused here.
            FournisseurLite fournisseur = fournisseurs.FirstOrDefault(f => f.Id == demande.FournisseurId)
                ?? throw new ErreurMetierException("fournisseur_requis", "Ce fournisseur n'existe plus.");

            var produits = await CatalogueImport.ProduitsAsync(_dbFactory, true);
            var catalogue = produits.ToDictionary(p => p.Id);
            // Every line's product must be in the catalogue loaded here; ToDictionary also
            // requires distinct product ids.
            if (demande.Lignes.Any(l => !catalogue.ContainsKey(l.ProduitId)))
                throw new ErreurMetierException("produit_inactif", "Un produit choisi n'est plus actif : choisissez-en un autre.");

            var (depots, depotParDefaut) = await CatalogueImport.DepotsAsync(_dbFactory, ct);
            // A depot unknown locally falls back to the default: DepotId 7 with local depots 1 and
            // 2 gives depotParDefaut.
            int depotId = depots.Any(d => d.Id == demande.DepotId) ? demande.DepotId : depotParDefaut;
            EntreeFournisseurSet entree = ImportFactureMobile.Construire(demande, catalogue, fournisseur, depotId);

            // The duplicate check runs before anything is written, so a refused invoice leaves no
            // trace.
            if (await FactureEnDouble.RefusAsync(entree) is { } refus)
                throw new ErreurMetierException("facture_en_double", "Cette facture est déjà enregistrée.");

            // L'apprentissage peut échouer : l'entrée est enregistrée quand même, sans observations.
            ApprentissageFactureRepository apprentissage = new(() => _dbFactory());
            List<ObservationFacture> observations;
            // Observations are computed before the save from the phone's reading and the validated
            // lines; any failure leaves an empty list.
            try
            {
                ApprentissageFacture appris = await apprentissage.ChargerAsync();
                observations = AnalyseFactureImport.Observer(entree,
                    ImportFactureMobile.Lecture(demande.Lecture),
                    ImportFactureMobile.LignesValidees(demande, entree), appris);
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Import facture : apprentissage non calculé.");
                observations = new();
            }

            // The entry is saved in its own short-lived context; the line ids used below for
            // barcodes and notifications are read after this save.
            using (var db = _dbFactory())
            {
                db.Add(entree);
                await db.SaveChangesAsync(ct);
            }

            // Barcodes are set only once the lines exist in the database.
            await new LigneEntreeRepository(() => _dbFactory()).SetCodeBarresAsync(entree.LigneEntrees);

            if (observations.Count > 0)
            {
                // Recording uses local time, and a failure is only logged, so the saved entry
                // stays.
                try { await apprentissage.EnregistrerAsync(observations, DateTime.Now); }
                catch (Exception e) { _logger.LogWarning(e, "Import facture : apprentissage non enregistré."); }
            }

            // Les règles de marge sur les lignes entrées sont relues, sans attendre le résultat.
            NotifierRegles.PourMargesEntreeAsync(_notifications, entree.LigneEntrees.Select(l => l.Id).ToList());

            _logger.LogInformation("Import facture au téléphone : entrée {Id} ({N} ligne(s)) chez {Fournisseur}.",
                entree.Id, entree.LigneEntrees.Count, fournisseur.Nom);

            // Libellé : type de pièce + numéro + fournisseur.
            string libelle = ImportFactureMobile.TypePiece(entree.TypeEntree)
                + (string.IsNullOrWhiteSpace(entree.Numero) ? "" : " n° " + entree.Numero)
                + " — " + fournisseur.Nom;
            // Totals are sent back only to employees allowed to see entry totals; others get null.
            return new FactureEntreeCreeeDto(entree.Id, libelle, entree.LigneEntrees.Count,
                voitTotaux ? ImportFactureMobile.Totaux(entree) : null);
            }
        }
    }
}

using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using DalvoNo.Infrastructure.Media;
using DalvoNo.Modules.Clients.Credit;
using DalvoNo.Modules.Configurations.Depots;
using DalvoNo.Modules.Core.DependenciesUpdater;
using DalvoNo.Modules.Core.Notifications;
using DalvoNo.Modules.Produits.Lots;
using DalvoNo.Modules.Sorties.LignesSorties;
using DalvoNo.Modules.Sorties.Ventes.Ordonnancier;
using DalvoNo.Modules.Sorties.Ventes.Ordonnancier.Services;
using DalvoNo.Modules.Stock.LigneEntrees;
using DalvoNo.Models;
using DalvoNo.Officine.Agent.Services;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;
using TypePhotoOrdo = DalvoNo.Models.TypePhotoOrdonnancier;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Enregistre une vente libre passée au téléphone. La caisse de la session doit être
/// ouverte, le client éventuel doit exister et rester sous son seuil de crédit.
///
/// Le prix et le stock de chaque lot sont relus côté serveur. Une ligne rejetée
/// (lot introuvable, psychotrope, périmé, stock insuffisant, retour excessif) refuse
/// toute la vente : le panier revient avec ses rejets, rien n'est enregistré.
/// </summary>
public class VenteLibreHandler(Func<AppDbContext> dbFactory, Idempotence idempotence, TicketImpression tickets,
                               DalvoNo.Modules.Core.Notifications.NotificationsOfficineService notifications,
                               ILogger<VenteLibreHandler> logger)
    : IAgentHandler
{
    private static readonly LigneSortieUpdater Formules = new();

    public string Methode => "vente.libre.creer";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        var demande = JsonSerializer.Deserialize<VenteLibreRequest>(requete.PayloadJson ?? "", WireJson.Options)
            ?? throw new ArgumentException("Charge utile absente pour vente.libre.creer.");
        // A basket made only of zero-quantity lines passes this check and is refused later, line
        // by line, as qte_invalide.
        if (demande.Lignes.Count == 0 && (demande.Services?.Count ?? 0) == 0
                                      && (demande.PreparationIds?.Count ?? 0) == 0)
        {
            throw new ArgumentException("Panier vide.");
        }

        // Permission is checked on every send, replays included, before the idempotent result can
        // be returned.
        await GardePermission.ExigerAsync(dbFactory, requete.EmployeId, "JournalVentes",
            "Create", ct, true);

        // L'idempotence absorbe un rejeu : le résultat de la première exécution revient,
        // rien ne se réécrit.
        return await idempotence.ExecuterUneFoisAsync<VenteResultatDto>(requete.OperationId, Methode,
            (int?)requete.EmployeId,
            () => EncaisserAsync(demande, CleOperationVente.Normaliser(requete.OperationId), requete.EmployeId, ct),
            ct);
    }

    /// <summary>
    /// Enregistre la vente sous l'employé de la demande : contrôles, lignes résolues côté
    /// serveur, enregistrement, ordonnancier, notifications, ticket et tiroir-caisse.
    /// </summary>
    private async Task<VenteResultatDto> EncaisserAsync(VenteLibreRequest demande, string? cle, long? employeId,
                                                        CancellationToken ct)
    {
        // The employee context covers the whole recording, including the photo log, notifications
        // and ticket.
        using (AmbianceEmploye.Definir((int?)employeId))
        {
            // This repeats the replay check inside the one-shot call, by the sale's own key, for a
            // sale already saved when the idempotence record was missing.
            var dejaEnregistree = await LireVenteDejaEnregistreeAsync(cle, ct);
            if (dejaEnregistree is not null)
            {
                return dejaEnregistree;
            }

            await ExigerSessionOuverteAsync(demande.SessionSetId, ct);
            if (demande.ClientId is int clientId)
            {
                await ExigerClientAsync(clientId, ct);
            }

            var (lignes, rejets, psychotropes) = await ConstruireLignesAsync(demande, ct);
            // Any rejected line refuses the whole basket before a context is opened or anything is
            // written.
            if (rejets.Count > 0)
            {
                return Refusee(rejets);
            }

            await using var db = dbFactory();
            var services = await ConstruireServicesAsync(db, demande.Services, ct);
            var preparations = await ChargerPreparationsAsync(db, demande.PreparationIds, ct);
            var sortie = ConstruireSortie(demande, lignes, services, preparations);
            sortie.OperationId = cle;
            // The credit check needs the final net and payment, so it runs after the document is
            // built and before anything is saved.
            if (sortie.ClientSetId is int clientSeuilId)
            {
                await ExigerSeuilCreditAsync(clientSeuilId, sortie, ct);
            }

            await db.AddAsync(sortie, ct);
            try
            {
                await db.SaveChangesAsync(ct);
            }
            catch (DbUpdateException ex) when (CleOperationVente.EstDoublon(ex))
            {
                logger.LogWarning(ex, "Vente {OperationId} déjà enregistrée par un envoi concurrent.", cle);
                // If the key is taken but no free sale carries it, the key belongs to another kind
                // of operation and the request fails.
                return await LireVenteDejaEnregistreeAsync(cle, ct)
                    ?? throw new InvalidOperationException("Cette opération a déjà écrit autre chose qu'une vente libre.", ex);
            }

            // The photo log runs only after the save succeeds, so it needs the generated sale Id
            // and cannot roll the sale back.
            if (psychotropes)
            {
                await EnregistrerOrdonnancierAsync(sortie, demande.Photos, ct);
            }

            // Notifications receive the product lines only; services and preparations are not
            // passed.
            NotifierRegles.PourVenteAsync(notifications, sortie, lignes.Cast<LigneSortieSet>().ToList());

            var (imprime, messageTicket) = await tickets.ImprimerVenteLibreAsync(sortie.Id, ct);
            // The drawer opens only when part of the payment is in cash; a sale paid wholly by
            // card prints without opening it.
            if (sortie.Versement - sortie.MontantTPE != 0)
            {
                await OuvrirTiroirSiCEstLeNotreAsync(demande.SessionSetId, ct);
            }

            return new VenteResultatDto(true, sortie.Id, sortie.TotalNet, sortie.TotalMarge,
                sortie.Versement - sortie.MontantTPE, sortie.MontantTPE, imprime, messageTicket, []);
        }
    }

    /// <summary>
    /// La vente déjà enregistrée sous cette clé, relue pour un rejeu.
    /// </summary>
    private async Task<VenteResultatDto?> LireVenteDejaEnregistreeAsync(string? cle, CancellationToken ct)
    {
        if (cle == null)
        {
            return null;
        }

        await using var db = dbFactory();
        var existante = await db.Set<SortieVenteLibreSet>().AsNoTracking()
            .Where(s => s.OperationId == cle)
            .Select(s => new { s.Id, s.TotalNet, s.TotalMarge, s.Versement, s.MontantTPE })
            .FirstOrDefaultAsync(ct);
        if (existante is null)
        {
            return null;
        }

        logger.LogWarning("Vente {OperationId} déjà enregistrée ({SortieId}) : résultat relu dans la base.",
            cle, existante.Id);
        return new VenteResultatDto(true, existante.Id, existante.TotalNet, existante.TotalMarge,
            existante.Versement - existante.MontantTPE, existante.MontantTPE, false,
            "Vente déjà enregistrée : réimprimez le ticket au poste si besoin.", []);
    }

    /// <summary>
    /// Ouvre le tiroir-caisse seulement si la session de la vente appartient à ce poste.
    /// </summary>
    private async Task OuvrirTiroirSiCEstLeNotreAsync(int sessionId, CancellationToken ct)
    {
        try
        {
            var posteSession = await TiroirCaisse.PosteDeLaSessionAsync(dbFactory, sessionId, ct);
            var monPoste = await TiroirCaisse.MonPosteIdAsync(dbFactory, ct);
            // When either station cannot be determined, the drawer stays closed.
            if (posteSession == null || monPoste == null || posteSession != monPoste)
            {
                return;
            }

            TiroirCaisse.Actionner(logger);
        }
        catch (Exception ex)
        {
            // Le tiroir est un confort du comptoir : la vente est déjà enregistrée et le
            // ticket imprimé, un souci mécanique n'a pas à faire remonter une erreur.
            logger.LogWarning(ex, "Tiroir-caisse : ouverture après vente impossible.");
        }
    }

    /// <summary>
    /// Construit le document de vente à partir des éléments déjà résolus : totaux, remise,
    /// versement et montant TPE ; les préparations jointes sont marquées encaissées.
    /// </summary>
    private SortieVenteLibreSet ConstruireSortie(VenteLibreRequest demande, List<LigneSortieLibreSet> lignes,
                                                 List<LigneServiceVenteLibreSet> services,
                                                 List<Preparation> preparations)
    {
        var totalLignes = lignes.Sum(l => l.TotalVente);
        var totalMarge = lignes.Sum(l => l.TotalMajoration);
        var totalServices = services.Sum(s => s.PrixUnitaire * s.Quantite);
        var totalPreparations = preparations.Sum(p => p.TotalNet);
        var totalSortie = totalLignes + totalServices + totalPreparations;

        var remise = demande.Remise;
        // The discount may equal the total, but the zero-net check below then refuses the sale.
        if (remise < 0 || (remise > 0 && remise > totalSortie))
        {
            throw new ErreurMetierException("remise_invalide",
                "La remise doit être comprise entre 0 et le total de la vente.");
        }

        var totalNet = totalSortie - remise;
        // A negative net, for example from a basket made only of returns, passes this check.
        if (totalNet == 0)
        {
            throw new ErreurMetierException("total_nul", "Le total de la vente est nul : rien à encaisser.");
        }

        // Sans client, tout le net est versé. Le TPE est borné entre 0 et le versement.
        var versement = !demande.ClientId.HasValue && totalNet != 0
            ? totalNet
            : demande.Versement ?? totalNet;
        // The card amount is clamped to the range 0 to the payment: a requested 80 against a
        // payment of 50 gives 50, and a requested -10 gives 0.
        var montantTpe = Math.Max(0, Math.Min(demande.MontantTPE, versement));

        var caisse = new SortieVenteLibreSet
        {
            Date = DateTime.Now,
            SessionSetId = demande.SessionSetId,
            ClientSetId = demande.ClientId,
            TotalSortie = totalLignes,
            TotalMarge = totalMarge,
            TotalRemise = remise,
            TotalNet = totalNet,
            Versement = versement,
            MontantTPE = montantTpe,
        };
        foreach (var ligne in lignes)
        {
            caisse.LigneSortieSets.Add(ligne);
        }

        foreach (var service in services)
        {
            caisse.LigneServices.Add(service);
        }

        foreach (var prep in preparations)
        {
            caisse.LignesPreparation.Add(new LignePreparationVenteSet
            {
                PreparationId = prep.Id,
                Montant = prep.TotalNet,
            });
            // Preparations are loaded with tracking, so marking them paid here is saved in the
            // same SaveChanges as the sale.
            prep.EstEncaissee = true;
            prep.DateEncaissee = DateTime.Now;
        }

        return caisse;
    }

    /// <summary>
    /// Les demandes du panier joints aux services du catalogue : le nom et le prix sont
    /// relus côté serveur à l'instant de l'encaissement — le client ne fixe jamais le prix.
    /// Plusieurs lignes d'un même service sont regroupées par quantité.
    /// </summary>
    private static async Task<List<LigneServiceVenteLibreSet>> ConstruireServicesAsync(
        AppDbContext db, IReadOnlyList<ServiceVenteRequest>? demandes, CancellationToken ct)
    {
        if (demandes == null || demandes.Count == 0)
        {
            return [];
        }

        var quantites = demandes.GroupBy(d => d.ServicePharmacieId)
            .ToDictionary(g => g.Key, g => g.Sum(d => Math.Max(1, d.Quantite)));
        var ids = quantites.Keys.ToList();
        var reels = await db.Set<ServicePharmacieSet>().AsNoTracking()
            .Where(s => ids.Contains(s.Id)).ToListAsync(ct);
        // The ids are distinct after grouping, so any shortfall means at least one service is no
        // longer in the catalogue.
        if (reels.Count != ids.Count)
        {
            throw new ErreurMetierException("service_introuvable", "Un service de la vente n'existe plus à l'officine.");
        }

        return reels.Select(s => new LigneServiceVenteLibreSet
        {
            ServicePharmacieSetId = s.Id,
            Nom = s.Nom,
            PrixUnitaire = s.Prix,
            Quantite = quantites[s.Id],
        }).ToList();
    }

    /// <summary>
    /// Les préparations à encaisser sur ce ticket, relues côté serveur : le montant
    /// reste celui de la préparation, jamais celui annoncé par le mobile, et une
    /// préparation déjà encaissée (ou disparue) interdit la vente — pas de recette
    /// comptée deux fois.
    /// </summary>
    private static async Task<List<Preparation>> ChargerPreparationsAsync(AppDbContext db,
                                                                          IReadOnlyList<int>? ids,
                                                                          CancellationToken ct)
    {
        if (ids == null || ids.Count == 0)
        {
            return [];
        }

        var voulues = ids.Distinct().ToList();
        var reelles = await db.Set<Preparation>()
            .Where(p => voulues.Contains(p.Id)).ToListAsync(ct);
        // Duplicate ids were removed first, so a count mismatch means a preparation is missing
        // rather than listed twice.
        if (reelles.Count != voulues.Count || reelles.Any(p => p.EstEncaissee))
        {
            throw new ErreurMetierException("preparation_deja_encaissee",
                "Une préparation de la vente a déjà été encaissée ou n'existe plus.");
        }

        return reelles;
    }

    /// <summary>
    /// Dépôt des photos d'ordonnancier après une vente de psychotropes. La vente est déjà
    /// enregistrée : un échec est journalisé sans l'annuler.
    /// </summary>
    private async Task EnregistrerOrdonnancierAsync(SortieVenteLibreSet sortie,
                                                    IReadOnlyList<PhotoOrdonnancierRequest>? photos, CancellationToken ct)
    {
        try
        {
            // A photo that is not valid base64 throws here and is caught below, so no photo is
            // stored for this sale while the sale stands.
            var depot = (photos ?? []).Select(p => (
                type: p.Type == TypePhotoOrdonnancierMobile.Client ? TypePhotoOrdo.CNI : TypePhotoOrdo.Ordonnance,
                bytes: Convert.FromBase64String(p.JpegBase64))).ToList();
            var service = new OrdonnancierService(new OrdonnancierPhotoRepository(), () => dbFactory());
            // An empty photo list is passed as null.
            await service.DetectAndUpdateAsync(sortie, depot.Count > 0 ? depot : null);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Ordonnancier : enregistrement après la vente {SortieId} impossible.", sortie.Id);
        }
    }

    /// <summary>
    /// Construit les lignes de vente à partir des lignes du panier. Le prix et le stock du
    /// lot sont lus côté serveur. Une vente refuse les lots introuvables, les psychotropes
    /// non gérés, les lots périmés et les quantités au-delà du stock ; un retour refuse les
    /// lots introuvables et les quantités au-delà de ce qui est sorti.
    /// </summary>
    private async Task<(List<LigneSortieLibreSet> Lignes, List<LigneRejeteeDto> Rejets, bool Psychotrope)>
        ConstruireLignesAsync(VenteLibreRequest vente, CancellationToken ct)
    {
        var lignes = new List<LigneSortieLibreSet>();
        var rejets = new List<LigneRejeteeDto>();
        var psychotropes = false;
        var depotId = DepotsCache.PrincipalId;

        var demandesVente = vente.Lignes.Where(l => l.Qte > 0).ToList();
        var demandesRetour = vente.Lignes.Where(l => l.Qte < 0).ToList();

        // Les lots vendus sont lus un à un, dans l'ordre des lignes du panier.
        var lots = new Dictionary<int, Modules.Stock.LigneEntrees.LigneStockDto?>();
        // Each distinct lot is read once even when several lines share it, and the reads run one
        // after another.
        foreach (var id in demandesVente.Select(l => l.LigneEntreeId).Distinct())
        {
            lots[id] = await LireLotAsync(id, depotId, ct);
        }

        // Zero-quantity lines are neither sales nor returns; each is rejected with no name, since
        // its lot is never read.
        foreach (var demande in vente.Lignes.Where(l => l.Qte == 0))
        {
            rejets.Add(new LigneRejeteeDto(demande.LigneEntreeId, "", "qte_invalide"));
        }

        foreach (var demande in demandesVente)
        {
            var lot = lots.GetValueOrDefault(demande.LigneEntreeId);
            if (lot == null)
            {
                rejets.Add(await DecrireLotAbsentAsync(demande.LigneEntreeId, ct));
                continue;
            }

            if (lot.EstPsychotrope)
            {
                // A psychotropic lot is refused only when the phone states it cannot handle them;
                // otherwise the flag triggers the photo log after the save.
                if (!vente.PsychotropesGeres)
                {
                    rejets.Add(new LigneRejeteeDto(lot.Id, lot.NomCommercial, "psychotrope"));
                    continue;
                }

                psychotropes = true;
            }

            // The expiry check comes after the psychotropic check, so an expired psychotropic on a
            // phone that cannot handle them is reported as psychotrope.
            if (lot.IsPerime)
            {
                rejets.Add(new LigneRejeteeDto(lot.Id, lot.NomCommercial, "perime"));
                continue;
            }

            // Toutes les lignes d'un même lot sont comptées ensemble, en boîtes.
            var quantiteBoites = demandesVente.Where(l => l.LigneEntreeId == lot.Id)
                .Sum(l => QteBoites(l, lot.NbrUnitesParConditionnement));
            // The 0.0001 tolerance absorbs rounding from loose units divided into boxes, so a sale
            // that exactly empties a lot (for example 3 boxes of 10 sold as 30 loose units against
            // a stock of 3) is not refused.
            if (quantiteBoites > lot.Qte + 0.0001m)
            {
                rejets.Add(new LigneRejeteeDto(lot.Id, lot.NomCommercial, "stock_insuffisant", QteSortie: lot.Qte));
                continue;
            }

            lignes.Add(ConstruireLigne(demande, lot.Id, lot.PrixAchat, lot.PrixVente, lot.PrixVrac,
                lot.NbrUnitesParConditionnement));
        }

        if (demandesRetour.Count > 0)
        {
            var idsLots = demandesRetour.Select(l => l.LigneEntreeId).Distinct().ToList();
            await using var db = dbFactory();

            // Un retour se rembourse au net du lot ; seuls les lots déjà sortis sont rendables.
            var lotsRendables = await db.Set<LigneEntreeSet>().AsNoTracking()
                .Where(l => idsLots.Contains(l.Id) && l.LigneSortieSets.Any())
                .Select(l => new LotRendable(l.Id, l.Produit.NomCommercial, l.Net,
                    l.PrixVente, l.PrixVrac,
                    l.Produit is SPMedicament ? ((SPMedicament)l.Produit).NbrUnitesParConditionnement
                        : l.Produit is ParapharmacieSet ? ((ParapharmacieSet)l.Produit).NbrUnitesParConditionnement : 0,
                    l.QteSortie))
                .ToDictionaryAsync(l => l.Id, ct);

            foreach (var groupe in demandesRetour.GroupBy(l => l.LigneEntreeId))
            {
                if (!lotsRendables.TryGetValue(groupe.Key, out var lot))
                {
                    rejets.Add(new LigneRejeteeDto(groupe.Key, "", "lot_introuvable"));
                    continue;
                }

                // Return lines carry a negative Qte, so the sign is flipped to compare a positive
                // number of boxes with QteSortie.
                var quantite = groupe.Sum(l => -QteBoites(l, lot.NbU));
                // A lot whose QteSortie is zero or negative is not capped here; only a positive
                // quantity already sold limits the return.
                if (lot.QteSortie > 0 && quantite > lot.QteSortie + 0.0001m)
                {
                    rejets.Add(new LigneRejeteeDto(lot.Id, lot.Nom, "retour_excessif", QteSortie: lot.QteSortie));
                    continue;
                }

                foreach (var demande in groupe)
                {
                    // A returned line is priced at the lot's Net rather than its purchase price,
                    // which is the refund basis given above.
                    lignes.Add(ConstruireLigne(demande, lot.Id, lot.Net, lot.PrixVente, lot.PrixVrac,
                        lot.NbU));
                }
            }
        }

        return (lignes, rejets, psychotropes);
    }

    /// <summary>
    /// Combien de boîtes sort une ligne : une quantité en vrac est ramenée en boîtes selon
    /// le nombre d'unités par boîte. Le calcul de stock se fait toujours en boîtes.
    /// </summary>
    private static decimal QteBoites(LignePanierRequest demande, int nbUnitesParBoite)
        => demande.EnVrac && nbUnitesParBoite > 0 ? demande.Qte / nbUnitesParBoite : demande.Qte;

    /// <summary>
    /// Lot relu côté serveur pour la vente, par son code-barre dans le dépôt donné, via
    /// <see cref="StockRepository"/>.
    /// </summary>
    private async Task<Modules.Stock.LigneEntrees.LigneStockDto?> LireLotAsync(int ligneEntreeId, int depotId,
                                                                               CancellationToken ct)
    {
        await using var db = dbFactory();
        var codeBarreLot = await db.Set<LigneEntreeSet>().AsNoTracking()
            .Where(l => l.Id == ligneEntreeId).Select(l => l.CodeBarre).FirstOrDefaultAsync(ct);
        if (string.IsNullOrEmpty(codeBarreLot))
        {
            return null;
        }

        var lots = await new StockRepository(() => dbFactory()).GetLigneEntreeDtoByCodeBarreAsync(codeBarreLot, depotId);
        // Several lots may share a barcode, so the one with the requested id is picked; one
        // outside the given depot returns null and is described by the lot-absence lookup.
        return lots.FirstOrDefault(l => l.Id == ligneEntreeId);
    }

    /// <summary>
    /// Motif de rejet d'un lot que la relecture ne trouve plus : un lot qui existe encore
    /// est motivé « stock insuffisant », un lot réellement absent « lot introuvable ».
    /// </summary>
    private async Task<LigneRejeteeDto> DecrireLotAbsentAsync(int ligneEntreeId, CancellationToken ct)
    {
        await using var db = dbFactory();
        var nom = await db.Set<LigneEntreeSet>().AsNoTracking()
            .Where(l => l.Id == ligneEntreeId).Select(l => l.Produit.NomCommercial)
            .FirstOrDefaultAsync(ct);
        // A lot still present in the database but missing from the depot read is reported as out
        // of stock with zero available.
        return nom is null
            ? new LigneRejeteeDto(ligneEntreeId, "", "lot_introuvable")
            : new LigneRejeteeDto(ligneEntreeId, nom, "stock_insuffisant", QteSortie: 0m);
    }

    /// <summary>
    /// L'image d'un lot utile au retour : le remboursement au net, les prix de vente, le
    /// nombre d'unités par boîte et la quantité déjà sortie.
    /// </summary>
    private sealed record LotRendable(int Id, string Nom, decimal Net,
                                     decimal PrixVente, decimal PrixVrac, int NbU, decimal QteSortie);

    /// <summary>
    /// Ligne persistée d'une vente libre : les formules des lignes de sortie recalculent la
    /// quantité, le total de vente et la majoration.
    /// </summary>
    private static LigneSortieLibreSet ConstruireLigne(LignePanierRequest demande, int ligneEntreeId,
                                                       decimal prixAchat, decimal prixVente, decimal prixVrac,
                                                       int nbUnitesParConditionnement)
    {
        var ligne = new LigneSortieLibreSet
        {
            LigneEntreesId = ligneEntreeId,
            PrixAchat = prixAchat,
            PrixVente = prixVente,
            PrixVrac = prixVrac,
            NbrUnitesParConditionnement = nbUnitesParConditionnement,
            IsVrac = demande.EnVrac,
            SaisieManuelle = demande.SaisieManuelle,
        };
        // A loose line keeps the requested count in QteUnites and lets the Qte formula derive the
        // boxes; a boxed line sets Qte directly.
        if (demande.EnVrac)
        {
            ligne.QteUnites = demande.Qte;
        }
        else
        {
            ligne.Qte = demande.Qte;
        }

        // Once Qte or QteUnites is set, the three shared formulas run in this order, because
        // TotalVente and TotalMajoration read the recomputed Qte.
        ligne.Qte = PropertyUpdater<LigneSortieSet>.Functions["Qte"].Invoke(ligne);
        ligne.TotalVente = PropertyUpdater<LigneSortieSet>.Functions["TotalVente"].Invoke(ligne);
        ligne.TotalMajoration = PropertyUpdater<LigneSortieSet>.Functions["TotalMajoration"].Invoke(ligne);
        return ligne;
    }

    /// <summary>
    /// Refuse la vente si la caisse de la session a été clôturée.
    /// </summary>
    private async Task ExigerSessionOuverteAsync(int sessionId, CancellationToken ct)
    {
        await using var db = dbFactory();
        var ouverte = await db.Set<SessionSet>().AsNoTracking()
            .AnyAsync(s => s.Id == sessionId && s.DateCloture == null, ct);
        if (!ouverte)
        {
            throw new ErreurMetierException("caisse_cloturee", "Cette caisse a été clôturée — la vente n'a pas été enregistrée.");
        }
    }

    /// <summary>Client relu côté serveur : la vente est refusée s'il n'existe plus.</summary>
    private async Task ExigerClientAsync(int clientId, CancellationToken ct)
    {
        await using var db = dbFactory();
        if (!await db.Clients.AsNoTracking().AnyAsync(c => c.Id == clientId, ct))
        {
            throw new ErreurMetierException("client_introuvable", "Ce client n'existe plus à l'officine.");
        }
    }

    /// <summary>
    /// Seuil de crédit client : la contribution de la vente au solde est évaluée face au
    /// plafond avant l'enregistrement. Un client sans seuil n'est pas contrôlé.
    /// </summary>
    private async Task ExigerSeuilCreditAsync(int clientId, SortieVenteLibreSet sortie, CancellationToken ct)
    {
        // A null result means the client has no limit, and the sale is not checked.
        var situation = await new SeuilCreditRepository(() => dbFactory()).LireAsync(clientId, 0, ct);
        if (situation is null)
        {
            return;
        }

        // The sale counts as not yet paid, so only the unpaid part of the net (net less payment)
        // weighs on the balance.
        var contribution = SeuilCreditClient.ContributionAuSolde(sortie.TotalNet, sortie.Versement, instanceEnAttente: false);
        var depassement = SeuilCreditClient.EvaluerVente(situation, contribution);
        if (depassement is not null)
        {
            throw new ErreurMetierException("seuil_credit_depasse",
                SeuilCreditClient.Message(depassement) + " La dérogation du titulaire se fait au poste. La vente n'a pas été enregistrée.");
        }
    }

    /// <summary>Résultat d'une vente refusée : rien n'est enregistré, les rejets reviennent.</summary>
    private static VenteResultatDto Refusee(List<LigneRejeteeDto> rejets)
        => new(false, null, 0m, 0m, 0m, 0m, false, null, rejets);
}

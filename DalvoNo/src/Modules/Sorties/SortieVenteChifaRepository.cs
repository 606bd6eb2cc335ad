using DalvoNo.Core.DataAccess;
using DalvoNo.Models;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using System;
using DalvoNo.Modules.Sorties.Rejets;
using DalvoNo.Modules.Sorties.Instances.Transfert;

namespace DalvoNo.Modules.Sorties
{
    /// <summary>
    /// Repository pour gérer la persistance des sorties de vente CHIFA.
    /// Hérite de Repository<SortieVenteChifaSet> et gère les opérations CRUD sur les SortieVenteChifaSet,
    /// y compris leurs LigneSortieSets associées.
    /// </summary>
    public class SortieVenteChifaRepository : Repository<SortieVenteChifaSet>
    {
        public SortieVenteChifaRepository(Func<DbContext> dbContextFactory)
            : base(dbContextFactory)
        {
        }

        /// <summary>Levé après chaque enregistrement d'une vente, une fois son Id persisté.</summary>
        public event EventHandler? ApresValidationPrelevements;

        public override async Task<SortieVenteChifaSet> AddAsync(SortieVenteChifaSet entity, DbContext? dbcontext = null, params string[] unchangedProps)
        {
            var vente = await base.AddAsync(entity, dbcontext, unchangedProps);
            ApresValidationPrelevements?.Invoke(this, EventArgs.Empty);
            return vente;
        }

        public override async Task<int> UpdateAsync(SortieVenteChifaSet entity, DbContext? dbcontext = null, params string[] unchangedProps)
        {
            var n = await base.UpdateAsync(entity, dbcontext, unchangedProps);
            ApresValidationPrelevements?.Invoke(this, EventArgs.Empty);
            return n;
        }

        /// <summary>Expose la factory de <c>DbContext</c> pour les requêtes transverses.</summary>
        public Func<DbContext> DbContextFactory => _dbContextFactory;


        /// <summary>
        /// Numéros de prise en charge CNAS (CodeCNAS) encore <b>rejetés</b> pour un assuré (NSS) donné,
        /// pris sur les lignes CHIFA hors contrôle médical, les plus récents d'abord. Sert d'avertissement
        /// avant facturation. Une erreur BD est remontée à l'appelant.
        /// </summary>
        public async Task<List<RejetClientApercu>> GetRejetsNonRegularisesParNssAsync(string nss, int max, CancellationToken ct = default)
        {
            using var context = _dbContextFactory.Invoke();
            return await context.Set<SortieVenteChifaSet>()
                .AsNoTracking()
                .Where(s => s.ClientSet != null && s.ClientSet.NSS == nss
                    && s.LigneSortieSets.OfType<LigneSortieChifaSet>().Any(l => l.IsRejected && l.IsControleMedical == false
                        && l.CodeCNAS != null && l.CodeCNAS != ""))
                .OrderByDescending(s => s.Date)
                .Select(s => new RejetClientApercu
                {
                    SortieId = s.Id, NumeroFacture = s.NumeroFacture, Date = s.Date,
                    Beneficiaire = s.ClientSet!.Nom + " " + s.ClientSet.Prenom,
                    RejetTotal = s.IsRejected,
                    NbLignesRejetees = s.LigneSortieSets.OfType<LigneSortieChifaSet>().Count(l => l.IsRejected),
                    MontantRejete = s.LigneSortieSets.OfType<LigneSortieChifaSet>().Where(l => l.IsRejected).Sum(l => l.MtRejete),
                    Motif = s.MotifRejet,
                })
                .Take(max)
                .ToListAsync(ct);
        }

        /// <summary>Quantité à solder pour une ligne d'instance.</summary>
        public sealed record LigneSoldeSelection(int LigneId, decimal QteASolder);

        /// <summary>
        /// Lignes figées : instance soldée, ou reliquat d'un solde partiel non servi intégralement,
        /// quelle que soit sa date de signature prévue.
        /// </summary>
        public static bool LignesVerrouillees(bool reglee, bool partielle, bool integrale, DateTime? datePrevueSignature)
            => reglee || (partielle && !integrale);

        /// <summary>
        /// Crée un reliquat d'instance : copie du reste de l'instance, avec les sélections partielles appliquées.
        /// Tout ou rien (une transaction).
        /// </summary>
        public async Task<int?> SolderPartiellementAsync(int instanceId, IReadOnlyList<LigneSoldeSelection> selections, int sessionCouranteId)
        {
            using var context = _dbContextFactory.Invoke();
            using var trans = await context.Database.BeginTransactionAsync();
            try
            {
                var instance = await context.Set<SortieVenteChifaSet>()
                                            .Include(s => s.LigneSortieSets)
                                            .FirstOrDefaultAsync(s => s.Id == instanceId)
                               ?? throw new InvalidOperationException("Instance introuvable.");
                if (!instance.IsInstance || instance.IsInstanceReglee)
                    throw new InvalidOperationException("Cette vente n'est pas une instance en attente.");

                var lignes = instance.LigneSortieSets.OfType<LigneSortieChifaSet>().ToList();
                // Selections are keyed by line id; if the same line id appears several times, only
                // its last quantity counts. A null selections list is treated as empty, which then
                // fails the "nothing selected" check below.
                var selByLigne = (selections ?? Array.Empty<LigneSoldeSelection>())
                                 .GroupBy(s => s.LigneId)
                                 .ToDictionary(g => g.Key, g => g.Last().QteASolder);

                var lignesSolde = new List<LigneSortieChifaSet>();          // soldées en totalité : restent sur l'instance
                var aReparenter = new List<LigneSortieChifaSet>();          // -> reliquat (non sélectionnées)
                var partielles = new List<(LigneSortieChifaSet Ligne, decimal QteSoldee, decimal QteReste)>();

                foreach (var ligne in lignes)
                {
                    // Périmètre réel : l'UNITÉ AFFICHÉE (Qte en boîtes, QteUnites en vrac).
                    var qteReelle = ligne.QteAffichee;
                    selByLigne.TryGetValue(ligne.Id, out var aSolder);

                    // A line with zero or negative displayed quantity (a return or an empty line)
                    // cannot be split. Any non-zero selection keeps it whole on the instance, and
                    // no selection sends it to the remainder.
                    if (qteReelle <= 0)
                    {
                        if (aSolder != 0) lignesSolde.Add(ligne);
                        else aReparenter.Add(ligne);
                        continue;
                    }

                    // The requested quantity is clamped to 0..qteReelle, so negatives count as
                    // "not selected" and overshoots count as "fully settled". Example: with
                    // qteReelle = 5, a request of 7 settles 5 and a request of 2 settles 2 and
                    // leaves 3.
                    var solde = Math.Clamp(aSolder, 0, qteReelle);
                    if (solde <= 0) aReparenter.Add(ligne);           // non sélectionnée : reportée
                    else if (solde >= qteReelle) lignesSolde.Add(ligne);
                    else partielles.Add((ligne, solde, qteReelle - solde));
                }

                // If no line is settled at all, nothing changes and the whole transaction is
                // rolled back by the catch.
                if (lignesSolde.Count == 0 && partielles.Count == 0)
                    throw new InvalidOperationException("Aucun produit sélectionné : rien à solder.");

                // Rien à reporter (uniquement lignes soldées à 100 %) : pas de reliquat, on solde l'origine.
                if (aReparenter.Count == 0 && partielles.Count == 0)
                {
                    // Every positive line is fully settled, so the instance itself is closed and
                    // no remainder is created. Callers get null instead of a new id.
                    instance.IsInstanceReglee = true;
                    context.Update(instance);
                    await context.SaveChangesAsync();
                    await trans.CommitAsync();
                    return null;
                }

                // 1) Reliquat : porteur des lignes du reste.
                var reliquat = new SortieVenteChifaSet
                {
                    IsInstance = true,
                    IsInstanceReglee = false,
                    ReliquatDeSortieId = instance.Id,
                    NumeroFacture = string.Empty,
                    ClientSetId = instance.ClientSetId,
                    EmployeSetId = instance.EmployeSetId,
                    Date = instance.Date,
                    Taux = instance.Taux,
                    MotifsInstance = instance.MotifsInstance,
                    Observation = instance.Observation,
                    DatePrevueSignature = instance.DatePrevueSignature,
                    DateEcheance = instance.DateEcheance,
                    IsDepannage = instance.IsDepannage,
                    IsManqueCachetHopital = instance.IsManqueCachetHopital,
                    IsManqueCachetMedecin = instance.IsManqueCachetMedecin,
                    HasRature = instance.HasRature,
                    IsControleMedical = instance.IsControleMedical,
                    TotalRemise = 0,
                    SessionSetId = sessionCouranteId
                };
                // The remainder must be saved first, because lines are moved to it by its
                // generated Id. Before this save, reliquat.Id is still 0.
                await context.Set<SortieVenteChifaSet>().AddAsync(reliquat);
                await context.SaveChangesAsync();   // génère reliquat.Id

                // 2) Les lignes non sélectionnées passent sur le reliquat ; les partielles
                //    gardent sur l'instance la quantité soldée.
                foreach (var e in aReparenter)
                {
                    // The line is moved by foreign key only, so the tracked line keeps its other
                    // values.
                    e.SortieId = reliquat.Id;
                    context.Update(e);
                }
                foreach (var (ligne, qteSoldee, qteReste) in partielles)
                {
                    // A partial line keeps the settled quantity on the original instance, written
                    // into the field that matches its displayed unit (QteUnites for bulk, Qte for
                    // boxes). The remaining quantity is recreated as a clone in the next step.
                    if (ligne.IsVrac) ligne.QteUnites = qteSoldee;
                    else ligne.Qte = qteSoldee;
                    context.Update(ligne);
                }
                // The original lines are saved before the clones are added, so both changes belong
                // to the same open transaction.
                await context.SaveChangesAsync();

                // 3) Le reste des lignes partielles est cloné sur le reliquat.
                foreach (var (ligne, _, qteReste) in partielles)
                    await context.Set<LigneSortieChifaSet>().AddAsync(ClonerLigne(ligne, reliquat.Id, qteReste));
                await context.SaveChangesAsync();

                // 4) Les deux agrégats (facture ET instance) sont recalculés depuis les lignes :
                //    un solde partiel modifie les totaux des deux côtés, sinon l'état imprimé est faux.
                await RecalculerEtMajAgregatsAsync(context, instance.Id);
                // Both headers are reloaded from the database with their lines. This is why the
                // line changes must already be saved at this point.
                await RecalculerEtMajAgregatsAsync(context, reliquat.Id);

                // The original instance is marked settled even when a remainder exists. Pending
                // work continues on the remainder, which refers back through ReliquatDeSortieId.
                instance.IsInstanceReglee = true;
                context.Update(instance);
                await context.SaveChangesAsync();

                await trans.CommitAsync();
                return reliquat.Id;
            }
            catch
            {
                // Any failure undoes every save made above, including the remainder row that was
                // already inserted.
                await trans.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Duplique une ligne de sortie sur une autre sortie, avec la quantité (unité affichée) donnée.
        /// </summary>
        public static LigneSortieChifaSet ClonerLigne(LigneSortieChifaSet ligne, int sortieId, decimal qteAffichee)
        {
            // Only the listed fields are copied. Id is left at 0 so EF inserts a new row. Qte and
            // QteUnites are not copied; only the field matching IsVrac is set below.
            var clone = new LigneSortieChifaSet
            {
                SortieId = sortieId,
                LigneEntreesId = ligne.LigneEntreesId,
                Lot = ligne.Lot,
                Expiration = ligne.Expiration,
                Origine = ligne.Origine,
                CodeCNAS = ligne.CodeCNAS,
                NumeroOrdreOrdonnancier = ligne.NumeroOrdreOrdonnancier,
                SaisieManuelle = ligne.SaisieManuelle,
                NumEnrPrescrit = ligne.NumEnrPrescrit,
                Duree = ligne.Duree,
                NbrUnite = ligne.NbrUnite,
                Forme = ligne.Forme,
                NbrFrequencePrise = ligne.NbrFrequencePrise,
                FrequencePrise = ligne.FrequencePrise,
                IsMedic = ligne.IsMedic,
                PrixVente = ligne.PrixVente,
                PrixAchat = ligne.PrixAchat,
                PrixVrac = ligne.PrixVrac,
                NbrUnitesParConditionnement = ligne.NbrUnitesParConditionnement,
                TarifRef = ligne.TarifRef,
                ApplicTR = ligne.ApplicTR,
                Taux = ligne.Taux,
                IsLocal = ligne.IsLocal,
                IsSubstitue = ligne.IsSubstitue,
                IsLSPLV = ligne.IsLSPLV,
                IsTS = ligne.IsTS,
                IsVrac = ligne.IsVrac,
                IsRembourse = ligne.IsRembourse,
                IsControleMedical = ligne.IsControleMedical,
            };
            // The quantity goes into the displayed unit: units for bulk lines, boxes otherwise,
            // which mirrors QteAffichee.
            if (clone.IsVrac) clone.QteUnites = qteAffichee;
            else clone.Qte = qteAffichee;
            return clone;
        }

        /// <summary>Ligne soldable d'une instance.</summary>
        public sealed record LignePourSolde(
            int LigneId, string Produit, string? Lot, string Unite,
            decimal QteMax, decimal PrixUnitaire);

        public async Task<List<LignePourSolde>> GetLignesPourSoldeAsync(int sortieId)
        {
            using var context = _dbContextFactory.Invoke();

            var lignes = await context.Set<LigneSortieChifaSet>()
                .AsNoTracking()
                .Where(l => l.SortieId == sortieId)
                .Select(l => new { l.Id, Produit = l.LigneEntreesSet.Produit.NomCommercial, l.LigneEntreesSet.Lot,
                                   l.IsVrac, l.Qte, l.QteUnites, l.PrixVente, l.PrixVrac })
                .ToListAsync();

            // Unit, maximum quantity and price follow the displayed unit. Bulk lines use "U",
            // QteUnites and PrixVrac; box lines use "bte", Qte and PrixVente. The mapping runs in
            // memory after the query.
            return lignes.Select(l => new LignePourSolde(
                    l.Id, l.Produit, l.Lot,
                    l.IsVrac ? "U" : "bte",
                    l.IsVrac ? l.QteUnites : l.Qte,
                    l.IsVrac ? l.PrixVrac : l.PrixVente)).ToList();
        }

        /// <summary>Une ligne d'instance prélevée pour la vente, avec la quantité demandée
        /// (unité affichée de la ligne).</summary>
        public sealed record PrelevementVenteDemande(int LigneId, int InstanceId, decimal Qte);

        /// <summary>
        /// Prélève des lignes d'instances pour une vente : une ligne prélevée en totalité passe
        /// sur la vente, une ligne prélevée en partie est scindée. Les instances vidées sont
        /// marquées réglées et leurs identifiants renvoyés. Tout manque → rejet, rien n'est prélevé.
        /// </summary>
        public async Task<IReadOnlyList<int>> PreleverPourVenteAsync(int venteId, IReadOnlyList<PrelevementVenteDemande> demandes)
        {
            // An empty or null request is a no-op: no transaction is opened and no instance is
            // marked.
            if (demandes is null || demandes.Count == 0) return Array.Empty<int>();

            // A line may be requested only once. Two requests for the same line would each be
            // checked against the full stock and together could take more than it holds.
            if (demandes.Select(x => x.LigneId).Distinct().Count() != demandes.Count)
                throw new InvalidOperationException("Un même lot est demandé plusieurs fois.");

            using var context = _dbContextFactory.Invoke();
            using var trans = await context.Database.BeginTransactionAsync();
            try
            {
                var vente = await context.Set<SortieVenteChifaSet>()
                                         .FirstOrDefaultAsync(s => s.Id == venteId)
                             ?? throw new InvalidOperationException("Vente introuvable — rien n'a été prélevé.");
                // Lines may only move onto a sale or a settled instance, never onto a pending
                // instance.
                if (vente.IsInstance && !vente.IsInstanceReglee)
                    throw new InvalidOperationException("La cible est elle-même une instance en attente : prélèvement refusé.");

                var instanceIds = demandes.Select(x => x.InstanceId).Distinct().ToList();
                var instances = await context.Set<SortieVenteChifaSet>()
                                              .Include(s => s.LigneSortieSets)
                                              .Where(s => instanceIds.Contains(s.Id))
                                              .ToDictionaryAsync(s => s.Id);

                var aConsommer = new List<LigneSortieChifaSet>();
                var aScinder = new List<(LigneSortieChifaSet Ligne, decimal Consomme, decimal Reste)>();

                foreach (var d in demandes)
                {
                    // Each request is checked before anything is written, so a single invalid
                    // request rejects the whole batch.
                    if (!instances.TryGetValue(d.InstanceId, out var instance))
                        throw new InvalidOperationException("Instance introuvable — elle a pu être réglée entre-temps.");
                    if (!instance.IsInstance || instance.IsInstanceReglee)
                        throw new InvalidOperationException($"L'instance du {instance.Date:dd/MM/yyyy} n'est plus en attente — rien n'a été prélevé.");

                    var ligne = instance.LigneSortieSets.OfType<LigneSortieChifaSet>()
                                        .FirstOrDefault(l => l.Id == d.LigneId)
                                ?? throw new InvalidOperationException("Un lot demandé n'est plus sur son instance (transféré ou soldé ailleurs) — rien n'a été prélevé.");

                    // Quantité dans l'unité affichée de la ligne (boîtes, ou unités en vrac).
                    var stock = ligne.QteAffichee;
                    if (stock <= 0)
                        throw new InvalidOperationException($"« {ligne.Produit} » n'est pas prélevable (retour ou quantité nulle).");
                    // The quantity must lie between 1 and the displayed stock. Example: with a
                    // stock of 4, the value 4 moves the whole line and 1 to 3 split it.
                    if (d.Qte < 1 || d.Qte > stock)
                        throw new InvalidOperationException($"Quantité invalide pour « {ligne.Produit} » : {d.Qte:N0} (borne : 1 à {stock:N0}).");

                    if (d.Qte >= stock)
                    {
                        aConsommer.Add(ligne);
                    }
                    else
                    {
                        aScinder.Add((ligne, d.Qte, stock - d.Qte));
                    }
                }

                foreach (var ligne in aConsommer)
                {
                    ligne.SortieId = venteId;
                    context.Update(ligne);
                }
                foreach (var (ligne, consomme, reste) in aScinder)
                {
                    // A split line keeps the remainder on its instance, and the consumed part is
                    // cloned onto the sale below. Example: stock 4 with 3 requested leaves 1 on
                    // the instance and puts 3 on the sale.
                    if (ligne.IsVrac) ligne.QteUnites = reste;
                    else ligne.Qte = reste;
                    context.Update(ligne);
                }
                // Quantities are reduced and whole lines moved before the clones are inserted, all
                // inside the one transaction.
                await context.SaveChangesAsync();

                foreach (var (ligne, consomme, reste) in aScinder)
                {
                    await context.Set<LigneSortieChifaSet>().AddAsync(ClonerLigne(ligne, venteId, consomme));
                }
                await context.SaveChangesAsync();

                // Reliquat entièrement consommé : l'instance est soldée.
                var aMarquer = new List<int>();
                // Instances are counted from the database after the saves above. An instance
                // counts as emptied only when no line row refers to it any more.
                foreach (var (id, _) in instances)
                {
                    // This counts rows of every kind under the instance, not only the CHIFA lines.
                    var reliquat = await context.Set<LigneSortieChifaSet>().CountAsync(l => l.SortieId == id);
                    if (reliquat == 0)
                    {
                        instances[id].IsInstanceReglee = true;
                        context.Update(instances[id]);
                        aMarquer.Add(id);
                    }
                    // Agrégats de l'instance : ses lignes ont bougé.
                    await RecalculerEtMajAgregatsAsync(context, id);
                }
                // Agrégats de la vente : ses lignes ont bougé aussi.
                await RecalculerEtMajAgregatsAsync(context, venteId);

                // A single save writes the settled flags together with every recalculated
                // aggregate.
                await context.SaveChangesAsync();
                await trans.CommitAsync();
                return aMarquer;
            }
            catch
            {
                await trans.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Recharge le SortieSet associé à la sortieId et met à jour les agrégats
        /// via la méthode métier RecalculerAggregatsLignes.
        /// </summary>
        internal static async System.Threading.Tasks.Task RecalculerEtMajAgregatsAsync(Microsoft.EntityFrameworkCore.DbContext context, int sortieId)
        {
            // The header is loaded with its lines so aggregates come from what is stored. A
            // missing id is silently ignored, and the result is persisted only by the caller's
            // next SaveChanges.
            var entete = await context.Set<SortieVenteChifaSet>()
                                       .Include(s => s.LigneSortieSets)
                                       .FirstOrDefaultAsync(s => s.Id == sortieId);
            if (entete is null) return;

            var lignes = entete.LigneSortieSets.OfType<LigneSortieChifaSet>().ToList();
            entete.RecalculerAggregatsLignes(lignes);
        }

        /// <summary>
        /// Supprime définitivement une vente CHIFA : opérations de caisse liées d'abord, puis la vente
        /// (ses lignes disparaissent par cascade).
        /// </summary>
        public async Task SupprimerVenteChifaAsync(int sortieId)
        {
            using var context = _dbContextFactory.Invoke();
            using var trans = await context.Database.BeginTransactionAsync();

            try
            {
                // Cash operations are removed first and saved separately, because they point at
                // the sale by SortieId.
                var operationsCaisse = await context.Set<OperationCaisseSet>()
                    .Where(o => o.SortieId == sortieId)
                    .ToListAsync();

                if (operationsCaisse.Count > 0)
                {
                    context.Set<OperationCaisseSet>().RemoveRange(operationsCaisse);
                    await context.SaveChangesAsync();
                }

                var vente = await context.Set<SortieVenteChifaSet>().FirstOrDefaultAsync(s => s.Id == sortieId);
                // An unknown sale id is not an error; the transaction still commits after the
                // cash-operation step.
                if (vente is not null)
                {
                    context.Set<SortieVenteChifaSet>().Remove(vente);
                    await context.SaveChangesAsync();
                }

                await trans.CommitAsync();
            }
            catch
            {
                await trans.RollbackAsync();
                throw;
            }
        }

        /// <summary>Date une vente CHIFA au jour de sa facture et note la réparation dans l'observation.</summary>
        public async Task DecalerDateVenteEtClotureManuelleAsync(int sortieId, DateTime date, string note, CancellationToken ct = default)
        {
            using var context = _dbContextFactory.Invoke();
            var vente = await context.Set<SortieVenteChifaSet>().FirstAsync(s => s.Id == sortieId, ct);
            vente.Date = date;
            vente.Observation = string.IsNullOrWhiteSpace(vente.Observation) ? note : vente.Observation.TrimEnd() + Environment.NewLine + note;
            await context.SaveChangesAsync(ct);
        }

        /// <summary>Numérote une instance restée en attente pour <paramref name="motif"/> ; faux si elle ne l'est plus.</summary>
        public async Task<bool> MettreAJourNumFactureAsync(int sortieId, string numFact, string motif, CancellationToken ct = default)
        {
            using var context = _dbContextFactory.Invoke();
            var vente = await context.Set<SortieVenteChifaSet>().FirstOrDefaultAsync(s => s.Id == sortieId, ct);
            if (vente == null || !vente.IsInstance || vente.IsInstanceReglee || vente.MotifsInstance != motif)
                return false;
            vente.NumeroFacture = numFact;
            vente.DateSignature ??= vente.Date;
            vente.IsInstance = false;
            vente.MotifsInstance = null;
            await context.SaveChangesAsync(ct);
            return true;
        }

        /// <summary>
        /// Annule une facture CNAS et la remet en instance : n° de facture vidé, signature supprimée,
        /// motif d'annulation ajouté aux motifs de l'instance. Renvoie l'ancien n° de facture.
        /// Refuse une instance déjà en attente, une vente sans lignes et une vente portant un rejet CNAS
        /// (à traiter d'abord dans l'écran « Rejets CHIFA »).
        /// </summary>
        public async Task<string?> RemettreEnInstanceAsync(int sortieId, string? motif = null)
        {
            using var context = _dbContextFactory.Invoke();
            using var trans = await context.Database.BeginTransactionAsync();

            try
            {
                var vente = await context.Set<SortieVenteChifaSet>()
                    .FirstOrDefaultAsync(s => s.Id == sortieId)
                    ?? throw new InvalidOperationException("Vente CHIFA introuvable.");

                // A sale that is already pending is refused. A settled instance may be reopened.
                if (vente.IsInstance && !vente.IsInstanceReglee)
                    throw new InvalidOperationException("Cette vente est déjà une instance en attente.");

                // Une vente sans lignes donnerait une instance vide.
                var nbLignes = await context.Set<LigneSortieChifaSet>().CountAsync(l => l.SortieId == sortieId);
                if (nbLignes == 0)
                    throw new InvalidOperationException("Cette vente n'a plus aucune ligne : la remettre en instance créerait une instance vide.");

                // A rejection on either the header or any of its lines blocks the reopening.
                var rejeteeDejaMarquee = vente.IsRejected ||
                    await context.Set<LigneSortieChifaSet>().AnyAsync(l => l.SortieId == sortieId && l.IsRejected);
                if (rejeteeDejaMarquee)
                    throw new InvalidOperationException("Cette vente porte un rejet CNAS. Traitez d'abord le rejet dans l'écran « Rejets CHIFA » avant de la remettre en instance.");

                // The old invoice number is kept for the cancellation note and for the return
                // value. It may be empty.
                var ancienNumero = vente.NumeroFacture;
                vente.NumeroFacture = string.Empty;
                vente.DateSignature = null;
                vente.IsInstance = true;
                vente.IsInstanceReglee = false;

                // The note records the local date and time. The wording depends on whether an
                // invoice number existed.
                var annulation = string.IsNullOrWhiteSpace(ancienNumero)
                    ? $"Vente remise en instance le {DateTime.Now:dd/MM/yyyy HH:mm}."
                    : $"Facture N° {ancienNumero} annulée le {DateTime.Now:dd/MM/yyyy HH:mm}.";

                if (!string.IsNullOrWhiteSpace(motif))
                    annulation += " " + motif.Trim();

                // New notes are appended on a new line, so earlier reasons are kept.
                vente.MotifsInstance = string.IsNullOrWhiteSpace(vente.MotifsInstance)
                    ? annulation
                    : vente.MotifsInstance.TrimEnd() + Environment.NewLine + annulation;

                await context.SaveChangesAsync();
                await trans.CommitAsync();
                return ancienNumero;
            }
            catch
            {
                await trans.RollbackAsync();
                throw;
            }
        }

        public async Task<bool> ValiderSortieVenteChifaImporteAsync(SortieVenteChifaSet sortieVenteChifaSet, IEnumerable<LigneSortieChifaSet> ligneSortieChifaSets, SortieVenteChifaSet? instance)
        {
            using var context = _dbContextFactory.Invoke();

            // This transaction is disposed only through the context, and errors are shown in a
            // MessageBox and not rethrown; the method returns whether the save succeeded.
            var trans = await context.Database.BeginTransactionAsync();

            try
            {
                int sortieId = 0;

                // Aggregates of the incoming sale are computed in memory before it is added.
                sortieVenteChifaSet.RecalculerAggregatsLignes(ligneSortieChifaSets.ToList());
                // La facture importée est déjà signée dans CHIFA.
                sortieVenteChifaSet.DateSignature ??= sortieVenteChifaSet.Date;

                if (instance is not null)
                {
                    SortieVenteChifaSet? sortie;
                    var instanceCharge = await context.Set<SortieVenteChifaSet>().FirstOrDefaultAsync(i => i.Id == instance.Id);

                    // If the instance still has lines on the passed object, the imported lines go
                    // onto a new sale. If it has none, the instance itself becomes the invoiced
                    // sale.
                    if (instance.LigneSortieSets.Count > 0)
                    {
                        instance.RecalculerAggregatsLignes(instance.LigneSortieSets.OfType<LigneSortieChifaSet>().ToList());

                        // Not all lignes are issued from instance: a new sortie is created
                        sortie = (await context.AddAsync(sortieVenteChifaSet)).Entity;
                        await context.SaveChangesAsync();    // génère sortie.Id

                        // The remaining lignes stay on the instance
                        foreach (var item in instance.LigneSortieSets)
                        {
                            // Lines still held by the instance object are re-pointed to the
                            // instance before the imported lines are attached to the new sale.
                            item.SortieId = instance.Id;
                            context.Update(item);
                        }

                        sortieId = sortie.Id;
                    }
                    else
                    {
                        // All ligne are issued from instance
                        instanceCharge!.RecalculerAggregatsLignes(ligneSortieChifaSets.ToList());
                        // In the "all lines" case the stored instance takes over the invoice
                        // number and rate, and is closed.
                        instanceCharge!.Taux = sortieVenteChifaSet.Taux;
                        instanceCharge!.IsInstanceReglee = true;
                        instanceCharge!.NumeroFacture = sortieVenteChifaSet.NumeroFacture;
                        instanceCharge!.DateSignature ??= sortieVenteChifaSet.DateSignature;
                        context.Update(instanceCharge);

                        sortieId = instance.Id;
                    }

                    await context.SaveChangesAsync();
                }
                else
                {
                    // Case where sortie haven't instance, so we have to save SortieVenteChifaSet with ID
                    var sortie = (await context.AddAsync(sortieVenteChifaSet)).Entity;
                    await context.SaveChangesAsync();    // génère sortie.Id

                    sortieId = sortie.Id;
                }

                // In the end, we save all LigneSortieChifaSet lines.
                foreach (var ligne in ligneSortieChifaSets)
                {
                    ligne.SortieId = sortieId;
                    // Lines with Id 0 are new and inserted; any other line is updated and moved to
                    // the target sale.
                    if (ligne.Id == 0)
                    {
                        await context.AddAsync(ligne);
                    }
                    else
                    {
                        context.Update(ligne);
                    }
                }

                await context.SaveChangesAsync();

                // Recompute aggregates
                foreach (var id in new[] { sortieId, instance?.Id ?? 0 }.Where(i => i > 0).Distinct())
                {
                    await RecalculerEtMajAgregatsAsync(context, id);
                }

                await context.SaveChangesAsync();
                await trans.CommitAsync();
                return true;
            }
            catch (Exception ex)
            {
                var msg = ex.Message;
                MessageBox.Show(msg);

                await trans.RollbackAsync();
                return false;
            }

        }

        /// <summary>
        /// Liste les ventes CHIFA d'un client qui ne sont pas des instances, avec leurs lignes et entrées.
        /// </summary>
        public async Task<IEnumerable<SortieVenteChifaSet>> GetInstancesByClientIdAsync(int clientId)
        {
            using var context = _dbContextFactory();
            // The filter is !IsInstance, so this returns non-instance sales despite the method
            // name.
            return await context.Set<SortieVenteChifaSet>()
                .Where(s => s.ClientSetId == clientId && !s.IsInstance)
                .Include(s => s.LigneSortieSets)
                    .ThenInclude(l => l.LigneEntreesSet)
                .ToListAsync();
        }

        /// <summary>
        /// Instances répondant au filtre, les plus récentes d'abord.
        /// Sert à la vue « Transfert d'instances ».
        /// </summary>
        public async Task<List<InstanceCibleDto>> GetInstancesCiblesAsync(
            System.Linq.Expressions.Expression<Func<SortieVenteChifaSet, bool>> predicate)
        {
            using var context = _dbContextFactory();

            // Projection : la liste n'a besoin que des métadonnées de l'instance — pas des lignes ni des
            // entrées.
            return await context.Set<SortieVenteChifaSet>()
                .Where(predicate)
                .OrderByDescending(s => s.Date)
                .Select(s => new InstanceCibleDto
                {
                    Id = s.Id,
                    Date = s.Date,
                    NumeroFacture = s.NumeroFacture,
                    ClientLabel = s.ClientSet == null ? null : s.ClientSet.Nom + " " + s.ClientSet.Prenom,
                    NbLignes = s.LigneSortieSets.Count(),
                    Total = s.LigneSortieSets.OfType<LigneSortieChifaSet>()
                        .Sum(l => (decimal?)l.MtAssure) ?? 0m,
                })
                .ToListAsync();
        }

        /// <summary>
        /// Déplace une ligne de vente vers une autre sortie et recalcule les agrégats
        /// de la sortie source et de la destination.
        /// </summary>
        public async Task TransfererLigneVersInstanceAsync(int ligneId, int destinationSortieId)
        {
            using var context = _dbContextFactory.Invoke();
            using var trans = await context.Database.BeginTransactionAsync();

            try
            {
                var ligne = await context.Set<LigneSortieChifaSet>()
                                          .FirstOrDefaultAsync(l => l.Id == ligneId)
                                          ?? throw new InvalidOperationException("Ligne introuvable.");

                int sourceSortieId = ligne.SortieId;
                // Moving a line to its own sale returns early. The transaction is then disposed
                // without commit, and nothing has been written.
                if (sourceSortieId == destinationSortieId)
                    return; // pas de changement

                ligne.SortieId = destinationSortieId;
                context.Update(ligne);
                await context.SaveChangesAsync();

                // Agrégats recalculés pour source et destination
                await RecalculerEtMajAgregatsAsync(context, sourceSortieId);
                // Both sides are recalculated after the move has been saved, because the lines are
                // re-read from the database.
                await RecalculerEtMajAgregatsAsync(context, destinationSortieId);

                await context.SaveChangesAsync();
                await trans.CommitAsync();
            }
            catch
            {
                await trans.RollbackAsync();
                throw;
            }
        }
    }
}

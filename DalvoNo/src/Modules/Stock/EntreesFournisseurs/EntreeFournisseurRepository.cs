using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.DataAccess;
using DalvoNo.Modules.Stock.EntreesFournisseurs.Transfert;
using DalvoNo.Modules.Stock.LigneEntrees;
using DalvoNo.Models;

namespace DalvoNo.Modules.Stock.EntreesFournisseurs
{
    public class EntreeFournisseurRepository(Func<DbContext> dbContextFactory) : Repository<EntreeFournisseurSet>(dbContextFactory)
    {
        public Func<DbContext> DbContextFactory => _dbContextFactory;

        public async Task<EntreeFournisseurSet> GetEFJournalEntryDisplayedEntityByIdAsync(int id)
        {
            using var context = _dbContextFactory.Invoke();
            return await context.Set<EntreeFournisseurSet>()
                                .AsNoTracking()
                                .FirstOrDefaultAsync(x => x.Id == id);
        }

        /// <summary>
        /// Récupère toutes les entrées fournisseurs qui ont soit un en-tête soit des lignes avec une réclamation.
        /// Charge les relations nécessaires pour l'affichage rapide sur tout Reclamation mais pas quand elle est regle
        /// </summary>
        public async Task<IList<EntreeFournisseurSet>> GetReclamationsAsync(System.Linq.Expressions.Expression<Func<EntreeFournisseurSet, bool>>? predicate = null)
        {
            using var context = _dbContextFactory.Invoke();

            var query = context.Set<EntreeFournisseurSet>()
                               .AsNoTracking()
                               .Include(ef => ef.Fournisseur)
                               .Include(ef => ef.EmployeSet)
                               .Include(ef => ef.LigneEntrees).ThenInclude(l => l.Produit)
                               .Where(ef => ef.IsReclamationRegle != true);

            if (predicate != null)
                query = query.Where(predicate);

            var result = await query
                               .OrderByDescending(ef => ef.DateEntree)
                               .ToListAsync();

            // Filtre : garder l'entrée si au moins une de ses lignes a une réclamation
            // ou si elle-même a une réclamation
            var filtered = result.Where(ef =>
                (!string.IsNullOrEmpty(ef.Reclamation)) ||
                ef.LigneEntrees.Any(l => !string.IsNullOrEmpty(l.Reclamation))
            ).ToList();

            return filtered;
        }
        public async Task SetEntreeReclamationRegleeAsync(int entreeId, bool value)
        {
            using var context = _dbContextFactory.Invoke();
            var entree = await context.Set<EntreeFournisseurSet>().FindAsync(entreeId);
            // An unknown id is ignored and nothing is saved.
            if (entree == null) return;
            entree.IsReclamationRegle = value;
            await context.SaveChangesAsync();
        }

        public async Task SetLigneReclamationRegleeAsync(int ligneId, bool value)
        {
            using var context = _dbContextFactory.Invoke();
            var ligne = await context.Set<LigneEntreeSet>().FindAsync(ligneId);
            if (ligne == null) return;
            ligne.IsReclamationRegle = value;
            await context.SaveChangesAsync();
        }
        /// <summary>
        /// Recherche les entrées fournisseurs pour le formulaire de liaison (sélection étendue)
        /// </summary>
        public async Task<IList<EntreeFournisseurSet>> SearchEntreesForFormAsync(string searchText)
        {
            using var context = _dbContextFactory.Invoke();
            var query = context.Set<EntreeFournisseurSet>().AsNoTracking().Include(ef => ef.Fournisseur).AsQueryable();
            if (!string.IsNullOrWhiteSpace(searchText))
                query = query.Where(ef => ef.Numero.Contains(searchText) || ef.Fournisseur.Nom.Contains(searchText));
            // With no search text, this returns the 50 most recent receipts.
            return await query.OrderByDescending(ef => ef.DateEntree).Take(50).ToListAsync();
        }

        /// <summary>
        /// Récupère les lignes d'une entrée fournisseur (sélection étendue)
        /// </summary>
        public async Task<IList<LigneEntreeSet>> GetLignesForEntreeAsync(int entreeId)
        {
            using var context = _dbContextFactory.Invoke();
            return await context.Set<LigneEntreeSet>()
                .AsNoTracking()
                .Include(le => le.Produit)
                .Where(le => le.EntreeId == entreeId)
                .ToListAsync();
        }

        /// <summary>
        /// Pour une entrée donnée, calcule le nombre de lignes dont le lot apparaît
        /// aussi sur au moins un bon de vente (hors remise financière) et retourne
        /// jusqu'à <paramref name="maxExemples"/> exemples "lot - nom produit",
        /// DISTINCT (un lot donné n'apparaît qu'une fois, même s'il est vendu
        /// plusieurs fois). Utilisé par l'UI pour informer l'utilisateur des lots
        /// déjà vendus lors de la réception d'une marchandise.
        /// </summary>
        public async Task<(int nombreLots, IReadOnlyList<string> exemples)> LotsDejaVendusAsync(int entreeId, int maxExemples = 5)
        {
            using var context = _dbContextFactory.Invoke();
            var lots = await context.Set<LigneEntreeSet>()
                .Where(le => le.EntreeId == entreeId
                          && le.Lot != null && le.Lot != ""
                          && context.Set<LigneSortieSet>().Any(lv => lv.LigneEntreesId == le.Id && lv.Qte > 0 && lv.Sortie is SortieVenteSetBase))
                .Select(le => new { le.Lot, le.ProduitId })
                .Distinct()
                .ToListAsync();

            // The product names come from a second query keyed on the product ids found above; an
            // id with no product shows "?" in the example text.
            var noms = await context.Set<ProduitSet>()
                .Where(p => lots.Select(l => l.ProduitId).Contains(p.Id))
                .Select(p => new { p.Id, p.NomCommercial })
                .ToDictionaryAsync(p => p.Id, p => p.NomCommercial);

            var exemples = lots
                .Select(l => $"{l.Lot} - {(noms.TryGetValue(l.ProduitId, out var nom) ? nom : "?")}")
                .Take(maxExemples)
                .ToList();

            return (lots.Count, exemples);
        }
        public async Task SetEntreeReclamationAsync(int entreeId, string? reclamation, decimal? qteReclamation)
        {
            using var context = _dbContextFactory.Invoke();
            var entree = await context.Set<EntreeFournisseurSet>().FindAsync(entreeId);
            if (entree == null) return;

            entree.Reclamation = reclamation;
            entree.QteReclamation = qteReclamation;
            // Recording a claim always reopens it, even when the same claim had already been
            // settled.
            entree.IsReclamationRegle = false; // Une nouvelle réclamation est non réglée par défaut
            await context.SaveChangesAsync();
        }

        public async Task SetLigneReclamationAsync(int ligneId, string? reclamation, decimal? qteReclamation)
        {
            using var context = _dbContextFactory.Invoke();
            var ligne = await context.Set<LigneEntreeSet>().FindAsync(ligneId);
            if (ligne == null) return;

            ligne.Reclamation = reclamation;
            ligne.QteReclamation = qteReclamation;
            // Recording a claim always reopens it, even when the same claim had already been
            // settled.
            ligne.IsReclamationRegle = false; // Une nouvelle réclamation est non réglée par défaut
            await context.SaveChangesAsync();
        }

        /// <summary>
        /// Récupère l'ensemble des IDs d'entrées fournisseurs qui possèdent au moins une ligne avec une réclamation.
        /// </summary>
        public async Task<HashSet<int>> GetEntryIdsWithLigneReclamationAsync()
        {
            using var context = _dbContextFactory.Invoke();
            var ids = await context.Set<LigneEntreeSet>()
                .Where(le => le.Reclamation != null && le.Reclamation != "")
                .Select(le => le.EntreeId)
                .Distinct()
                .ToListAsync();
            return ids.ToHashSet();
        }
        public async Task<int> GetDelaiEcheanceJoursAsync(Guid fournisseurId)
        {
            // An empty supplier id returns 0 without a query; an unknown supplier also yields 0
            // through FirstOrDefault.
            if (fournisseurId == Guid.Empty) return 0;
            using var context = _dbContextFactory.Invoke();
            return await context.Set<FournisseurSet>()
                .AsNoTracking()
                .Where(f => f.Id == fournisseurId)
                .Select(f => f.DelaiEcheanceJours)
                .FirstOrDefaultAsync();
        }

        /// <summary>
        /// Applique un même échéancier (ou le retire si <paramref name="echeance"/> est null) à un
        /// ensemble d'entrées fournisseur. Ignore les entrées
        /// introuvables. Retourne le nombre d'entrées réellement mises à jour.
        /// </summary>
        public async Task<int> AppliquerEcheanceAsync(IEnumerable<int> entreeIds, DateTime? echeance)
        {
            using var context = _dbContextFactory.Invoke();

            // Duplicate ids are removed before building the database IN list.
            var ids = entreeIds.Distinct().ToList();
            var entrees = await context.Set<EntreeFournisseurSet>()
                .Where(e => ids.Contains(e.Id))
                .ToListAsync();

            foreach (var entree in entrees)
            {
                entree.Echeance = echeance;
            }

            // This returns the number of rows EF Core saved, so receipts whose due date already
            // had the same value are not counted, and ids that do not exist are skipped without
            // error.
            return await context.SaveChangesAsync();
        }

        /// <summary>
        /// L'entrée-source (id + numéro + ses lignes dispo pour un transfert) d'une ligne donnée,
        /// ou <c>null</c> si la ligne/entrée n'existe pas ou si l'entrée est une remise financière.
        /// La ligne donnée est placée en tête de liste.
        /// </summary>
        public async Task<EntreeSourceDto?> GetEntreeSourceAsync(int ligneId)
        {
            using var context = _dbContextFactory.Invoke();

            var entreeId = await context.Set<LigneEntreeSet>()
                .AsNoTracking()
                .Where(l => l.Id == ligneId)
                .Select(l => (int?)l.EntreeId)
                .FirstOrDefaultAsync();

            if (!entreeId.HasValue)
                return null;

            var en_tete = await context.Set<EntreeFournisseurSet>()
                .AsNoTracking()
                .Where(e => e.Id == entreeId.Value && !e.IsRemiseFinanciere)
                .Select(e => new
                {
                    e.Id,
                    e.Numero,
                    e.TypeEntree,
                    e.DateEntree,
                    e.FournisseurId,
                    Fournisseur = e.Fournisseur!.Nom,
                    e.IsRemiseGlobal,
                    e.TotalNet,
                    e.TotalNetFacture,
                })
                .FirstOrDefaultAsync();

            if (en_tete == null)
                return null;

            var lignes_entree = await context.Set<LigneEntreeSet>()
                .AsNoTracking()
                .Include(l => l.Produit)
                .Where(l => l.EntreeId == entreeId.Value)
                .OrderBy(l => l.Id)
                .ToListAsync();

            // The set holds the ids of this receipt's lines that have at least one credit note
            // attached; it feeds the SousAvoir flag on each line.
            var avoirsSousRemiseGlobale = (await context.Set<LigneAvoirSet>()
                .AsNoTracking()
                .Where(a => a.LigneEntreeSet.EntreeId == entreeId.Value)
                .Select(a => a.LigneEntreeSetId)
                .Distinct()
                .ToListAsync()).ToHashSet();

            var formules = LigneEntreeUpdater.Formules;

            return new EntreeSourceDto
            {
                EntreeId = en_tete.Id,
                Numero = en_tete.Numero,
                TypeEntree = en_tete.TypeEntree,
                DateEntree = en_tete.DateEntree,
                FournisseurId = en_tete.FournisseurId,
                Fournisseur = en_tete.Fournisseur,
                IsRemiseGlobal = en_tete.IsRemiseGlobal,
                TotalNet = en_tete.TotalNet,
                TotalNetFacture = en_tete.TotalNetFacture,
                Lignes = lignes_entree
                    .OrderBy(l => l.Id == ligneId ? 0 : 1)
                    .Select(l =>
                    {
                        decimal fNet = formules["TotalTtc"](l);
                        decimal fNetRemise = formules["TotalRemise"](l);

                        return new LigneATransfererDto
                        {
                            LigneId = l.Id,
                            Produit = l.Produit?.NomCommercial,
                            Lot = l.Lot,
                            Expiration = l.Expiration,
                            Qte = l.Qte,
                            SousAvoir = avoirsSousRemiseGlobale.Contains(l.Id),
                            ApportHorsRemiseGlobale = Math.Round(fNet - fNetRemise, 2),
                            ApportSousRemiseGlobale = fNet,
                            IsSelected = l.Id == ligneId,
                        };
                    })
                    .ToList(),
            };
        }

        /// <summary>
        /// Candidates de destination pour un transfert = toutes les entrées fournisseur autres que
        /// la source et qui ne sont pas des remises financières.
        /// Le tri final se fait côté appelant après avoir déterminé lesquelles ont des lignes
        /// compatibles.
        /// </summary>
        public async Task<(List<EntreeCibleDto> Retenues, bool Tronque)> GetEntreesCiblesAsync(
            int sourceId, string? recherche, Guid? fournisseurId, int maximum)
        {
            using var context = _dbContextFactory.Invoke();

            var requete = context.Set<EntreeFournisseurSet>()
                .AsNoTracking()
                .Where(e => e.Id != sourceId && !e.IsRemiseFinanciere);

            if (fournisseurId != null)
            {
                requete = requete.Where(e => e.FournisseurId == fournisseurId);
            }

            var recherche_nettoyee = recherche?.Trim();
            if (!string.IsNullOrWhiteSpace(recherche_nettoyee))
            {
                // '@' is used as the LIKE escape character, so '@', '%' and '_' in the search text
                // are matched literally; it is doubled first so that the escapes added afterwards
                // are not escaped again.
                var pattern = $"%{recherche_nettoyee.Replace("@", "@@").Replace("%", "@%").Replace("_", "@_")}%";
                requete = requete.Where(e =>
                    EF.Functions.Like(
                        e.Numero + "@" + e.Fournisseur!.Nom,
                        pattern, "@"));
            }

            // Five times the requested maximum is fetched because the caller later drops receipts
            // that have no compatible lines; with maximum = 10, up to 50 candidates are returned.
            var maximum_candidats = maximum * 5; // marge pour le filtre de compatibilité appliqué après
            var documents = await requete
                .OrderByDescending(e => e.DateEntree)
                .Take(maximum_candidats + 1)
                .Select(e => new EntreeCibleDto
                {
                    Id = e.Id,
                    Numero = e.Numero,
                    TypeEntree = e.TypeEntree,
                    DateEntree = e.DateEntree,
                    FournisseurId = e.FournisseurId,
                    Fournisseur = e.Fournisseur!.Nom,
                    IsRemiseGlobal = e.IsRemiseGlobal,
                    TotalNet = e.TotalNet,
                    TotalNetFacture = e.TotalNetFacture,
                })
                .ToListAsync();

            var tronque = documents.Count > maximum_candidats;
            return (documents.Take(maximum_candidats).ToList(), tronque);
        }

        /// <summary>
        /// Transfère des lignes vers une autre entrée fournisseur, dans une transaction EF Core,
        /// puis recalcule les totaux des entrées source et destination.
        /// </summary>
        public async Task TransfererLignesVersEntreeAsync(IReadOnlyCollection<int> ligneIds, int destinationEntreeId)
        {
            using var context = _dbContextFactory.Invoke();
            using var transaction = await context.Database.BeginTransactionAsync();

            var ids = ligneIds.ToList();

            var lignes = await context.Set<LigneEntreeSet>()
                .Where(l => ids.Contains(l.Id))
                .ToListAsync();

            var sourceIds = lignes.Select(l => l.EntreeId).Distinct().ToList();

            var entreesImpactees = await context.Set<EntreeFournisseurSet>()
                .Where(e => sourceIds.Contains(e.Id) || e.Id == destinationEntreeId)
                .Select(e => new { e.Id, Inventaire = e.DateCloture != null })
                .ToListAsync();

            var impactesInventaires = entreesImpactees
                .Where(e => e.Inventaire)
                .Select(e => e.Id)
                .ToList();
            // The whole transfer is refused if any receipt involved, as source or as destination,
            // is an inventory or an inventory correction; the message names only the first such
            // receipt.
            if (impactesInventaires.Count > 0)
                throw new InvalidOperationException(
                    $"L'opération porte sur l'entrée {impactesInventaires[0]}, clôturée par inventaire.");

            // Ids that match no line are ignored, so an empty or stale selection still recomputes
            // the destination totals without moving anything.
            foreach (var ligne in lignes)
            {
                ligne.EntreeId = destinationEntreeId;
            }

            await context.SaveChangesAsync();

            // Totals are recomputed only after the first save, because the recalculation queries
            // lines from the database by EntreeId; before that save the moved lines would still be
            // counted on their old receipt. Each source receipt and the destination are recomputed
            // once, since sourceIds is already distinct.
            foreach (var entreeId in sourceIds.Concat(new[] { destinationEntreeId }))
            {
                await RecalculerTotauxEnteteAsync(context, entreeId);
            }

            // The second save persists the recomputed header totals, and the commit makes the line
            // moves and the new totals visible together; if anything throws before the commit,
            // disposing the transaction leaves both receipts unchanged.
            await context.SaveChangesAsync();
            await transaction.CommitAsync();
        }

        /// <summary>Écrase les totaux (en-tête) de <paramref name="entreeId"/> par une agrégation
        /// des lignes (<see cref="EntreeFournisseurSet.UpdateTotals"/>).</summary>
        private static async Task RecalculerTotauxEnteteAsync(Microsoft.EntityFrameworkCore.DbContext context, int entreeId)
        {
            // FirstAsync throws if the receipt does not exist, for example an unknown destination
            // id, and that exception cancels the whole transfer.
            var entete = await context.Set<EntreeFournisseurSet>().FirstAsync(e => e.Id == entreeId);
            // The lines are read without tracking, straight from the database, so they reflect the
            // moves already saved inside the same transaction.
            var lignes = await context.Set<LigneEntreeSet>().AsNoTracking().Where(l => l.EntreeId == entreeId).ToListAsync();
            entete.UpdateTotals(lignes);
        }
        
        /// <summary>
        /// Met à jour les données de réclamation d'une ligne spécifique
        /// </summary>
        public async Task UpdateLigneReclamationAsync(int ligneId, string reclamation, decimal? qteReclamation, bool isReclamationRegle)
        {
            using var context = _dbContextFactory.Invoke();
            var ligne = await context.Set<LigneEntreeSet>().FindAsync(ligneId);
            if (ligne == null) return;

            ligne.Reclamation = reclamation;
            ligne.QteReclamation = qteReclamation;
            // Unlike SetLigneReclamationAsync, this keeps the settled state passed in by the
            // caller instead of forcing it to false.
            ligne.IsReclamationRegle = isReclamationRegle;

            await context.SaveChangesAsync();
        }
    }
}

/*
 * Saves the edited line set of one sale by comparing the incoming lines with those stored for the
 * same sale, then deleting, updating or inserting them inside one transaction. The sale's
 * aggregates are then recomputed through SortieVenteChifaRepository. Writes are split into two
 * flushes: lines for which OrdreEcritureStock.RendDuStock is true are saved before the others. A
 * static projection expression also flattens a line and its stock entry into one object for read
 * queries. Each save creates and disposes its own context from the factory passed to the
 * constructor.
 */
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;
using DalvoNo.Modules.Sorties;

namespace DalvoNo.Modules.CHIFA
{
    /// <summary>
    /// Adds a whole-sale save and a read projection on top of the generic Repository for sale
    /// lines.
    /// </summary>
    public class LigneSortieChifaSetRepository :
        Repository<LigneSortieChifaSet>
    {
        /// <summary>
        /// The factory is kept by the base class as _dbContextFactory. The save method calls it
        /// once per call, so no context outlives a save.
        /// </summary>
        public LigneSortieChifaSetRepository(Func<DbContext> dbContextFactory)
            : base(dbContextFactory) { }

        public async Task SaveRangeModifiedLigneSortieChifaSets(IEnumerable<LigneSortieChifaSet> ligneSortieChifaSets)
        {
            // Only positive SortieIds count, so lines not yet attached (SortieId 0) do not make
            // the set look mixed. For example, ids {5, 5, 0} give {5}.
            var sortieIdsByLine = ligneSortieChifaSets
                    .Where(l => l.SortieId > 0)
                    .Select(l => l.SortieId)
                    .ToHashSet();

            // Lines from two different sales in one call are rejected before any database access.
            if(sortieIdsByLine.Count > 1)
                throw new Exception("Wrong SortieId");


            // An empty input returns without opening a context.
            if (ligneSortieChifaSets.Any())
            {
                using var dbContext = _dbContextFactory();

                // Holds 0 once per new line. It is used only to find stored lines that are missing
                // from the input, which are then deleted.
                var existingIds = ligneSortieChifaSets.Select(l => l.Id).ToList();
                int sortieId = 0;

                // If no line carries a positive SortieId, nothing is written: the context is
                // opened and disposed unused.
                if (sortieIdsByLine.Count != 0)// Si il y a SortieId, c'est que c'est une mise à jour des lignes 
                {
                    // Sortie Id
                    sortieId = sortieIdsByLine.First();

                    // Vérification anti-orpheline : la sortie doit encore exister en base
                    // (elle a pu être supprimée depuis un autre poste). Sans ce contrôle, les
                    // lignes seraient insérées sans la moindre vente et resteraient orphelines.
                    var sortieExiste = await dbContext.Set<SortieBase>()
                        .AsNoTracking()
                        .AnyAsync(s => s.Id == sortieId);
                    if (!sortieExiste)
                        throw new InvalidOperationException(
                            $"L'instance #{sortieId} n'existe plus : elle a probablement été supprimée " +
                            "depuis un autre poste. Rafraîchissez la liste des instances avant d'enregistrer, " +
                            "sinon les lignes seraient rattachées à une vente disparue.");

                    // Lignes déjà en base
                    var lignesEnBase = await dbContext.Set<LigneSortieChifaSet>()
                        .AsNoTracking()
                        .Where(l => l.SortieId == sortieId)
                        .ToListAsync();

                    // Keyed by primary key so that each incoming line can find its stored previous
                    // quantity and stock entry.
                    var sortieLignes = lignesEnBase.ToDictionary(l => l.Id);

                    // Lignes qui ne seront plus dans la sortie
                    var ligneASupprim = lignesEnBase
                        .Where(l => !existingIds.Contains(l.Id))
                        .ToList();

                    // Lignes qui ont peut être changé
                    var aSave = ligneSortieChifaSets
                        .Where(l => l.Id > 0)
                        .ToList();

                    // Nouvelles lignes à insérer
                    var aInsert = ligneSortieChifaSets
                        .Where(l => l.Id == 0)
                        .ToList();

                    // Both flushes, the aggregate recalculation and its save share this
                    // transaction. An exception before CommitAsync leaves it uncommitted, and
                    // disposal rolls it back.
                    await using var transaction = await dbContext.Database.BeginTransactionAsync();

                    // Lignes qui rendent du stock : traitées en premier
                    var aSuppr = ligneASupprim
                        .Where(l => OrdreEcritureStock.RendDuStock(l.Qte, null))
                        .ToList();

                    // Lignes modifiées
                    var aUpdate = aSave.Where(l =>
                    {
                        // A positive Id not found among this sale's stored lines is handled like a
                        // new line, with no old quantity to compare against the new one.
                        if (!sortieLignes.TryGetValue(l.Id, out var ancienne))
                            return OrdreEcritureStock.RendDuStock(null, l.Qte);

                        // The third argument flags that the line now points to a different stock
                        // entry, so the change of entry is weighed alongside the two quantities.
                        return OrdreEcritureStock.RendDuStock(ancienne.Qte, l.Qte, ancienne.LigneEntreesId != l.LigneEntreesId);
                    })
                        .ToList();

                    // New lines have Id 0, so the lookup is expected to miss, and the first branch
                    // decides with (null, Qte).
                    var aAddQte = aInsert.Where(l =>
                    {
                        if (!sortieLignes.TryGetValue(l.Id, out var ancienne))
                            return OrdreEcritureStock.RendDuStock(null, l.Qte);

                        return OrdreEcritureStock.RendDuStock(ancienne.Qte, l.Qte, ancienne.LigneEntreesId != l.LigneEntreesId);
                    })
                        .ToList();

                    // Only the subsets selected by RendDuStock are staged in this first phase.
                    if (aSuppr.Count > 0)
                        dbContext.RemoveRange(aSuppr);

                    if (aUpdate.Count > 0)
                        dbContext.UpdateRange(aUpdate);

                    if (aAddQte.Count > 0)
                        dbContext.AddRange(aAddQte);

                    // This flush writes only the stock-returning changes, so they reach the
                    // database ahead of the remaining ones within the same transaction.
                    if (aSuppr.Count + aUpdate.Count + aAddQte.Count > 0)
                        dbContext.SaveChanges();

                    // These are the complements of the three first-phase subsets. Together, the
                    // two phases cover every removed, kept and new line exactly once.
                    var lignesNonQuantifieAjour = ligneASupprim.Except(aSuppr).ToList();

                    var aUpdateQteAjour = aSave.Except(aUpdate).ToList();

                    var aAddQteAjour = aInsert.Except(aAddQte).ToList();

                    // MaJ des lignes restantes
                    if (lignesNonQuantifieAjour.Count > 0)
                        dbContext.RemoveRange(lignesNonQuantifieAjour);

                    if (aUpdateQteAjour.Count > 0)
                        dbContext.UpdateRange(aUpdateQteAjour);

                    if (aAddQteAjour.Count > 0)
                        dbContext.AddRange(aAddQteAjour);

                    // Runs even when the three lists are empty, in which case it writes nothing.
                    dbContext.SaveChanges();

                    // Called after both flushes so the totals reflect the final line set. Its
                    // changes are persisted by the next save, before the commit.
                    await SortieVenteChifaRepository.RecalculerEtMajAgregatsAsync(dbContext, sortieId);

                    await dbContext.SaveChangesAsync();

                    await transaction.CommitAsync();
                }
            }
        }

        /// <summary>
        /// Kept as an Expression so the LINQ provider can translate it into the query. The display
        /// fields Produit, Lot, Expiration and CodeBarre are read through LigneEntreesSet. CodeCNAS
        /// is filled only when the product is an SPMedicament and is otherwise "". Origine is the
        /// supplier name for an EntreeFournisseurSet, the partner pharmacy name for an
        /// EntreesEchangeRecuSet, and "" for any other entry type.
        /// </summary>
        public static Expression<Func<LigneSortieChifaSet, IPKable<int>>> LigneSortieChifaSetProjector { get; } = ligneSortie => new LigneSortieChifaSet()
        {
            Id = ligneSortie.Id,
            Qte = ligneSortie.Qte,
            PrixVente = ligneSortie.PrixVente,
            SortieId = ligneSortie.SortieId,
            LigneEntreesId = ligneSortie.LigneEntreesId,
            PrixAchat = ligneSortie.PrixAchat,
            Produit = ligneSortie.LigneEntreesSet.Produit.NomCommercial,
            Lot = ligneSortie.LigneEntreesSet.Lot,
            Expiration = ligneSortie.LigneEntreesSet.Expiration,
            CodeBarre = ligneSortie.LigneEntreesSet.CodeBarre,
            CodeCNAS = ligneSortie.LigneEntreesSet.Produit is SPMedicament
                ? ((SPMedicament)ligneSortie.LigneEntreesSet.Produit).CodeCNAS
                : "",
            IsRembourse = ligneSortie.IsRembourse,
            IsControleMedical = ligneSortie.IsControleMedical,
            Origine = ligneSortie.LigneEntreesSet.Entree is EntreeFournisseurSet
                ? ((EntreeFournisseurSet)ligneSortie.LigneEntreesSet.Entree).Fournisseur.Nom
                : ligneSortie.LigneEntreesSet.Entree is EntreesEchangeRecuSet
                    ? ((EntreesEchangeRecuSet)ligneSortie.LigneEntreesSet.Entree).PharmaciePartenaireSet.Nom
                    : "",
            TarifRef = ligneSortie.TarifRef,
            ApplicTR = ligneSortie.ApplicTR,
            IsLocal = ligneSortie.IsLocal,
            IsMedic = ligneSortie.IsMedic,
            IsSubstitue = ligneSortie.IsSubstitue,
            NumEnrPrescrit = ligneSortie.NumEnrPrescrit,
            Taux = ligneSortie.Taux,
            IsInfTR = ligneSortie.IsInfTR,
            MontantPS = ligneSortie.MontantPS,
            MtAssure = ligneSortie.MtAssure,
            MajLocal = ligneSortie.MajLocal,
            MajSub = ligneSortie.MajSub,
            MajInfTR = ligneSortie.MajInfTR
        };
    }
}

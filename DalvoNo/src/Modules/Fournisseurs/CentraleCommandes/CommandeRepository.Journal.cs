/*
 * Data access for the ordering hub, where each method opens its own context from
 * _dbContextFactory. It enriches order lines with same-DCI equivalents, last purchase data and
 * ProduitStats figures, and gathers supplier conditions, current sale prices, yearly averages and
 * top buyers per product. It writes orders, their status, supplier announcements and the commanded
 * flag on missing-product instances. It also queues recomputes in StatsRecomputeQueue for the
 * aggregator that drains it. Several helpers take the caller's context, and their changes apply
 * only as that caller saves or awaits.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;
using DCI = DalvoNo.Models.SyncMirror.DCI;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes;

public partial class CommandeRepository : Repository<CommandeSet, Guid>
{
    /// <summary>Jours d'avance pour constituer le stock avant le pic saisonnier (réglable au poste).</summary>
    internal static int DelaiConstitutionSaisonJours { get; set; } = 14;

    /// <summary>Équivalents (même DCI, actifs) de chaque ligne, avec le stock de la molécule.</summary>
    private static async Task LoadEquivalentsAsync(DbContext context, IReadOnlyList<LigneCommandeSet> lignes, CancellationToken ct)
    {
        // Each product is queried once, even when several lines carry it.
        var ids = lignes.Select(l => l.ProduitId).Distinct().ToList();
        // Medicines with DCIId 0 and products that are not SPMedicament rows get no entry, and
        // their lines are skipped below.
        var dciDe = await context.Set<SPMedicament>().AsNoTracking()
            .Where(m => ids.Contains(m.Id) && m.DCIId != 0)
            .ToDictionaryAsync(m => m.Id, m => m.DCIId, ct);
        // When no line has a DCI there is nothing to look up, and every line is left unchanged.
        if (dciDe.Count == 0) return;
        var dciIds = dciDe.Values.Distinct().ToList();
        var dcis = await context.Set<DCI>().AsNoTracking().Where(d => dciIds.Contains(d.Id)).ToDictionaryAsync(d => d.Id, ct);
        // All active holders of the DCIs are read in one query and then split per line in memory.
        // This list includes the line's own product when it is active.
        var porteurs = await context.Set<SPMedicament>().AsNoTracking()
            .Where(m => dciIds.Contains(m.DCIId) && m.Actif)
            .Select(m => new { m.Id, m.DCIId, m.NomCommercial, m.QteStock })
            .ToListAsync(ct);
        foreach (var l in lignes)
        {
            if (!dciDe.TryGetValue(l.ProduitId, out var dciId)) continue;
            // Equivalents exclude the product of the line itself.
            var eq = porteurs.Where(p => p.DCIId == dciId && p.Id != l.ProduitId).ToList();
            // When the DCI row is missing, the code and the label become null.
            l.CodeDci = dcis.GetValueOrDefault(dciId)?.Code;
            l.DciLabel = dcis.GetValueOrDefault(dciId)?.Nom;
            // Example: product A with 10 in stock, B with 5 and C with 0, all active and sharing a
            // DCI. A's line gets QteStockDci 15, NbEquivalents 2, NbEquivalentsEnStock 1, and
            // Equivalents B then C, capped at MaxEquivalentsAffiches.
            l.QteStockDci = porteurs.Where(p => p.DCIId == dciId).Sum(p => p.QteStock);
            l.NbEquivalents = eq.Count;
            l.NbEquivalentsEnStock = eq.Count(p => p.QteStock > 0);
            l.Equivalents = eq.OrderByDescending(p => p.QteStock).Take(MaxEquivalentsAffiches)
                .Select(p => new EquivalentEntry { ProduitId = p.Id, NomProduit = p.NomCommercial, QteStock = p.QteStock, TypeLabel = "DCI" })
                .ToList();
        }
    }

    /// <summary>Ligne d'un produit chez un grossiste (saisie d'appel) : stock, équivalents, dernier bonus et statistiques.</summary>
    public async Task<LigneCommandeSet> BuildLigneAsync(Guid produitId, Guid fournisseurId, string nomFournisseur, int? horizonJours = null)
    {
        // An unknown product throws instead of returning an empty line.
        var ligne = await GetEquivalentsProduitAsync(produitId) ?? throw new InvalidOperationException("Produit introuvable.");
        ligne.FournisseurId = fournisseurId;
        ligne.NomFournisseur = nomFournisseur;
        using var db = _dbContextFactory();
        // The line is wrapped in a one-item array so the batch helper can be reused, with no
        // cancellation.
        await ApplyDernierEntreeBonusesAsync([ligne], db, default);
        // Without a ProduitStats row, velocity, prices and the suggested quantity keep the values
        // GetEquivalentsProduitAsync gave them.
        if (await db.Set<ProduitStats>().AsNoTracking().FirstOrDefaultAsync(s => s.ProduitId == produitId) is { } st)
        {
            ligne.Velocite = st.Velocite;
            // Both the working purchase price and the last purchase price take the stored last
            // purchase price.
            ligne.PrixAchat = ligne.PrixDernierAchat = st.DernierPrixAchat;
            // With a horizon, the suggestion is recomputed from velocity, that many days and the
            // line's stock, with the other arguments fixed at 0, 0 and false. Without one, the
            // stored suggestion is used.
            ligne.QteSuggere = horizonJours is int h
                ? ReapproCalculator.SuggestionDirecte(st.Velocite, h, ligne.QteStock, 0m, 0m, false)
                : st.QteSuggere;
        }
        return ligne;
    }

    /// <summary>Dernières conditions de chaque grossiste ayant livré ces produits.</summary>
    public async Task<Dictionary<Guid, List<(Guid Id, string Nom, ConditionsAchat C)>>> GetConditionsTousGrossistesAsync(
        IReadOnlyCollection<Guid> produitIds, CancellationToken ct = default)
    {
        List<(Guid Id, string Nom)> grossistes;
        // Suppliers are those that delivered at least one of the products. Distinct keeps one pair
        // per supplier, and the context is disposed before the conditions are fetched.
        using (var db = _dbContextFactory())
            grossistes = (await (from le in db.Set<LigneEntreeSet>().AsNoTracking()
                                 join e in db.Set<EntreeFournisseurSet>().AsNoTracking() on le.EntreeId equals e.Id
                                 where produitIds.Contains(le.ProduitId)
                                 select new { e.FournisseurId, e.Fournisseur.Nom }).Distinct().ToListAsync(ct))
                .Select(g => (g.FournisseurId, g.Nom)).ToList();
        var resultat = new Dictionary<Guid, List<(Guid Id, string Nom, ConditionsAchat C)>>();
        // GetConditionsChezAsync is awaited once per supplier, in sequence, and returns products
        // outside the list, which the test below drops.
        foreach (var (id, nom) in grossistes)
            foreach (var (produitId, c) in await GetConditionsChezAsync(id, ct))
                if (produitIds.Contains(produitId))
                {
                    // The list for a product is created at its first supplier. Products no
                    // supplier has conditions for never appear in the result.
                    if (!resultat.TryGetValue(produitId, out var liste)) resultat[produitId] = liste = [];
                    liste.Add((id, nom, c));
                }
        return resultat;
    }

    /// <summary>Annonce du grossiste pour un produit (disponibilité, quantité accordée en quota).</summary>
    public async Task AnnoncerAsync(Guid fournisseurId, Guid produitId, DisponibiliteFournisseur dispo, decimal qteAccordee)
    {
        using var db = _dbContextFactory();
        // Each call adds a new row stamped with local time, and earlier announcements are never
        // replaced.
        db.Add(new AnnonceGrossisteSet { FournisseurId = fournisseurId, ProduitId = produitId, Disponibilite = dispo, QteAccordee = qteAccordee, Date = DateTime.Now });
        await db.SaveChangesAsync();
    }

    /// <summary>Prix de vente du dernier lot reçu de chaque produit.</summary>
    public async Task<Dictionary<Guid, decimal>> GetPrixVenteActuelsAsync(IReadOnlyCollection<Guid> produitIds, CancellationToken ct = default)
    {
        using var db = _dbContextFactory();
        // Lots with a zero or negative sale price are ignored, so a product whose lots are all
        // unpriced is missing from the result.
        var lots = await db.Set<LigneEntreeSet>().AsNoTracking()
            .Where(le => produitIds.Contains(le.ProduitId) && le.PrixVente > 0)
            .Select(le => new { le.ProduitId, le.Id, le.PrixVente }).ToListAsync(ct);
        // The latest lot is the one with the highest Id, not the latest date. Example: lots 4 at
        // 120 and 9 at 130 give 130.
        return lots.GroupBy(l => l.ProduitId).ToDictionary(g => g.Key, g => g.MaxBy(l => l.Id)!.PrixVente);
    }

    /// <summary>Ventes journalières moyennes sur les 365 derniers jours.</summary>
    public async Task<Dictionary<Guid, decimal>> GetMoyennesAnnuellesAsync(IReadOnlyCollection<Guid> produitIds, CancellationToken ct = default)
    {
        using var db = _dbContextFactory();
        // The divisor is always 365, even for a product sold for only part of the year. Example:
        // 730 units sold gives 2 per day.
        var debut = DateTime.Today.AddDays(-365);
        // Only lines of sale outputs with a positive quantity count, and products with no such
        // sale are absent.
        return await db.Set<LigneSortieSet>().AsNoTracking()
            .Where(l => l.Sortie is SortieVenteSetBase && l.Sortie.Date >= debut
                && produitIds.Contains(l.LigneEntreesSet.ProduitId) && l.Qte > 0m)
            .GroupBy(l => l.LigneEntreesSet.ProduitId)
            .ToDictionaryAsync(g => g.Key, g => g.Sum(l => l.Qte) / 365m, ct);
    }

    /// <summary>Les plus gros acheteurs de chaque produit sur la fenêtre, par quantité.</summary>
    public async Task<Dictionary<Guid, List<GrandConsommateurEntry>>> GetGrandsConsommateursAsync(
        IReadOnlyCollection<Guid> produitIds, CancellationToken ct = default)
    {
        using var db = _dbContextFactory();
        // The window runs FenetreConsommateursMois whole months back from today.
        var depuis = DateTime.Today.AddMonths(-FenetreConsommateursMois);
        // The where clause joins each sale to its client, so sales without a client drop out.
        var lignes = await (from l in db.Set<LigneSortieSet>().AsNoTracking()
                            join v in db.Set<SortieVenteSetBase>().AsNoTracking() on l.SortieId equals v.Id
                            from c in db.Set<ClientSet>().AsNoTracking()
                            where v.ClientSetId == c.Id && v.Date >= depuis && l.Qte > 0m
                                && produitIds.Contains(l.LigneEntreesSet.ProduitId)
                            select new { l.LigneEntreesSet.ProduitId, c.Id, c.Nom, c.Prenom, v.Date, l.Qte }).ToListAsync(ct);
        // Lines are grouped per product and then per client. The latest visit gives the name, last
        // quantity and date, the total sums all visits, and the top MaxConsommateursParProduit are
        // kept by total. Example: visits of 2 and then 3 units give DerniereQte 3 and QteTotale 5.
        // Trim removes the trailing space when Prenom is empty.
        return lignes.GroupBy(x => x.ProduitId).ToDictionary(g => g.Key, g => g
            .Select(x => new PassageClient(x.Id, x.Nom, x.Prenom, x.Date, x.Qte))
            .GroupBy(p => p.ClientId)
            .Select(pc => { var dernier = pc.MaxBy(p => p.Jour); return new GrandConsommateurEntry
            {
                Client = $"{dernier.Nom} {dernier.Prenom}".Trim(), DerniereQte = dernier.Qte,
                DerniereFois = dernier.Jour, QteTotale = pc.Sum(p => p.Qte),
            }; })
            .OrderByDescending(e => e.QteTotale).Take(MaxConsommateursParProduit).ToList());
    }

    /// <summary>
    /// A product with no buyer in the window yields an empty list, never null.
    /// </summary>
    public async Task<List<GrandConsommateurEntry>> GetGrandsConsommateursProduitAsync(Guid produitId, CancellationToken ct = default)
        => (await GetGrandsConsommateursAsync([produitId], ct)).GetValueOrDefault(produitId) ?? [];

    /// <summary>Produits actifs du catalogue, sur lesquels se calcule le besoin de saison.</summary>
    private async Task<List<Guid>> ContexteProduitsAsync(CancellationToken ct)
    {
        using var db = _dbContextFactory();
        // Inactive products are left out, so they get no seasonal need.
        return await db.Set<ProduitSet>().AsNoTracking().Where(p => p.Actif).Select(p => p.Id).ToListAsync(ct);
    }

    /// <summary>Journal des commandes, la plus récente en tête ; chaque filtre null est ignoré.</summary>
    public async Task<List<CommandeJournalEntry>> GetCommandesAsync(Guid? fournisseurId, CommandeStatut? statut,
        DateTime? du, DateTime? au, CancellationToken ct = default)
    {
        using var db = _dbContextFactory();
        // Each non-null filter narrows the query, and null filters add no condition.
        var q = db.Set<CommandeSet>().AsNoTracking();
        if (fournisseurId != null) q = q.Where(c => c.FournisseurId == fournisseurId);
        if (statut != null) q = q.Where(c => c.Statut == statut);
        if (du != null) q = q.Where(c => c.Date >= du);
        // Both bounds are inclusive and compared as full DateTime values, so a bound at midnight
        // excludes orders later that day.
        if (au != null) q = q.Where(c => c.Date <= au);
        // VersJournal is an expression tree, so the projection, including the supplier and
        // employee names, is translated to SQL instead of loading whole entities.
        return await q.OrderByDescending(c => c.Date).Select(VersJournal).ToListAsync(ct);
    }

    /// <summary>
    /// Employe is null when the order has no employee, and then no name is built.
    /// </summary>
    internal static readonly Expression<Func<CommandeSet, CommandeJournalEntry>> VersJournal = c => new CommandeJournalEntry
    {
        Id = c.Id, Date = c.Date, FournisseurId = c.FournisseurId, FournisseurNom = c.Fournisseur.Nom,
        Employe = c.EmployeSet != null ? c.EmployeSet.Nom + " " + c.EmployeSet.Prenom : null,
        TotalLignes = c.TotalLignes, TotalQte = c.TotalQte, TotalMontant = c.TotalMontant,
        Observation = c.Observation, Statut = c.Statut,
    };

    public async Task<List<LigneCommandeJournalEntry>> GetCommandeLignesAsync(Guid commandeId, CancellationToken ct = default)
    {
        using var db = _dbContextFactory();
        // The product is included for its name, which becomes an empty string when the product is
        // missing.
        var lignes = await db.Set<LigneCommandeSet>().AsNoTracking().Include(l => l.Produit)
            .Where(l => l.CommandeId == commandeId).ToListAsync(ct);
        return lignes.Select(l => new LigneCommandeJournalEntry
        {
            NomProduit = l.Produit?.NomCommercial ?? string.Empty, QteCommandee = l.QteCommandee,
            Gratuites = l.UgAttendues,
            PrixTarif = l.PrixTarif, PrixAchat = l.PrixAchat, MontantLigne = l.MontantLigne,
            TypeBonus = l.TypeBonus, ValeurBonus = l.ValeurBonus, Disponibilite = l.Disponibilite, Expiration = l.Expiration,
        }).ToList();
    }

    /// <summary>
    /// A single order goes through the batch path, so it is saved the same way.
    /// </summary>
    public Task CreateCommandeAsync(CommandeSet commande) => CreateCommandesAsync([commande]);

    /// <summary>Enregistre les bons et leurs lignes en une seule sauvegarde.</summary>
    public async Task CreateCommandesAsync(IEnumerable<CommandeSet> commandes)
    {
        using var db = _dbContextFactory();
        // AddRange tracks the orders and the lines reachable from them, and the single
        // SaveChangesAsync writes them together.
        db.Set<CommandeSet>().AddRange(commandes);
        await db.SaveChangesAsync();
    }

    public async Task SetCommandeStatutAsync(Guid commandeId, CommandeStatut statut)
    {
        using var db = _dbContextFactory();
        // The order is loaded tracked, so changing Statut is enough for SaveChangesAsync. A
        // deleted order throws.
        var commande = await db.Set<CommandeSet>().FindAsync(commandeId)
            ?? throw new InvalidOperationException("Cette commande n'existe plus.");
        commande.Statut = statut;
        await db.SaveChangesAsync();
    }

    /// <summary>Les instances manquantes des produits du bon redeviennent à commander.</summary>
    private static Task RouvrirInstancesDuBonAsync(DbContext context, Guid commandeId)
    {
        // produits is never enumerated here. It stays a subquery inside the bulk update, which
        // runs straight in the database through the caller's context, and the caller must await it
        // before disposing that context.
        var produits = context.Set<LigneCommandeSet>().Where(l => l.CommandeId == commandeId).Select(l => l.ProduitId);
        // Only instances already marked as ordered are reset, with their order date cleared.
        return context.Set<ProduitsManquantsSet>().Where(m => m.EstCommande && produits.Contains(m.ProduitId))
            .ExecuteUpdateAsync(s => s.SetProperty(m => m.EstCommande, false).SetProperty(m => m.DateCommande, (DateTime?)null));
    }

    /// <summary>Marque commandées (ou non) les instances ouvertes d'un produit manquant.</summary>
    public async Task MarquerManquantsCommandesAsync(Guid produitId, bool estCommande)
    {
        using var db = _dbContextFactory();
        // Only instances of unsettled pending sales change, and the bulk update applies at once
        // without SaveChangesAsync. DateCommande is set to now when marking and cleared when
        // unmarking.
        await db.Set<ProduitsManquantsSet>()
            .Where(m => m.ProduitId == produitId && m.SortieVente.IsInstance && !m.SortieVente.IsInstanceReglee)
            .ExecuteUpdateAsync(s => s.SetProperty(m => m.EstCommande, estCommande)
                .SetProperty(m => m.DateCommande, estCommande ? DateTime.Now : (DateTime?)null));
    }

    /// <summary>
    /// One queue row per product, saved only when the caller saves its context. Repeated products
    /// give repeated rows, which DrainOnceAsync merges through Distinct.
    /// </summary>
    private static void EnfilerRecalcul(DbContext context, IEnumerable<Guid> produits)
        => context.Set<StatsRecomputeQueue>().AddRange(produits.Select(p => new StatsRecomputeQueue { ProduitId = p }));

    /// <summary>Une demande client avec son prix de référence (dernier prix d'achat connu).</summary>
    private CommandeClientEntry ToClientEntry(int id, Guid produitId, string nomProduit, string client, string? telephone,
        decimal qte, DateTime dateDemande, StatutCommandeClient statut, Dictionary<Guid, ProduitStats> statById) => new()
    {
        Id = id, ProduitId = produitId, NomProduit = nomProduit ?? "—",
        Client = string.IsNullOrWhiteSpace(client) ? "—" : client.Trim(),
        Telephone = telephone, Qte = qte, DateDemande = dateDemande, Statut = statut,
        PrixAchat = statById.TryGetValue(produitId, out var st) ? st.DernierPrixAchat : 0m,
    };

    /// <summary>
    /// Follows the same pattern as SetCommandeStatutAsync but on client orders, keyed by an int.
    /// </summary>
    public async Task SetCommandeClientStatutAsync(int commandeClientId, StatutCommandeClient statut)
    {
        using var db = _dbContextFactory();
        var commande = await db.Set<CommandeClientSet>().FindAsync(commandeClientId)
            ?? throw new InvalidOperationException("Cette commande client n'existe plus.");
        commande.Statut = statut;
        await db.SaveChangesAsync();
    }
}

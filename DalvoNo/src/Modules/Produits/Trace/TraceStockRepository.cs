/*
 * Looks up products and their stock lots through EF Core and turns scanned codes, CNAS codes or
 * typed names into lot and product ids. ChargerAsync then gathers the full stock history of one
 * product into a DonneesTrace. It works in steps: the product, its lots, the stock transactions of
 * those lots, then the exit lines, credit-note lines and adjustments those transactions or lots
 * point to, then depots and sale blocks. Each public method opens and disposes its own context
 * from the factory, so no state is shared between calls.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;

namespace DalvoNo.Modules.Produits.Trace;

/// <summary>Charge l'historique de traçabilité d'un produit.</summary>
public class TraceStockRepository
{
    /// <summary>
    /// Called once per method call; the returned context is disposed by the caller's await using,
    /// so the factory must hand out a fresh context each time.
    /// </summary>
    private readonly Func<DbContext> _contextFactory;
    public TraceStockRepository(Func<DbContext> contextFactory) => _contextFactory = contextFactory;

    /// <summary>Produit d'un lot.</summary>
    public async Task<Guid> GetProduitIdDuLotAsync(int lotId, CancellationToken ct = default)
    {
        await using var ctx = _contextFactory();
        // An unknown lot id gives the default Guid, i.e. Guid.Empty, not an exception.
        return await ctx.Set<LigneEntreeSet>().AsNoTracking()
            .Where(l => l.Id == lotId).Select(l => l.ProduitId)
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// Produit d'un code CNAS. En cas de doublon (plusieurs fiches partageant le
    /// code CNAS), la fiche active non supprimée l'emporte, puis le plus fort stock.
    /// </summary>
    public async Task<Guid> GetProduitIdDuCodeCnasAsync(string codeCnas, CancellationToken ct = default)
    {
        codeCnas = codeCnas?.Trim() ?? "";
        if (codeCnas.Length == 0) return Guid.Empty;

        await using var ctx = _contextFactory();
        // Ordering on the boolean descending puts true rows first, so an active, non-deleted
        // record outranks one with more stock. Materialising one row then using FirstOrDefault
        // yields Guid.Empty when no record has the code.
        return (await ctx.Set<SPMedicament>().AsNoTracking()
            .Where(m => m.CodeCNAS == codeCnas)
            .OrderByDescending(m => m.Actif && !m.IsDeleted)
            .ThenByDescending(m => m.QteStock)
            .Select(m => m.Id)
            .Take(1)
            .ToListAsync(ct)).FirstOrDefault();
    }

    /// <summary>
    /// Résout un code scanné/saisi en lot : son Id s'il désigne un seul lot
    /// (CodeBarre du lot) ; sinon le produit si tous les lots portant ce code
    /// appartiennent au même produit.
    /// </summary>
    public async Task<(int lotId, Guid produitId)> ResoudreCodeLotAsync(string code, CancellationToken ct = default)
    {
        code = code?.Trim() ?? "";
        if (code.Length == 0) return (0, Guid.Empty);

        await using var ctx = _contextFactory();

        // At most 20 rows are read; only their lot and product ids are needed to decide the
        // outcome below.
        var lots = await ctx.Set<LigneEntreeSet>().AsNoTracking()
            .Where(l => l.CodeBarre == code)
            .Select(l => new { l.Id, l.ProduitId })
            .Take(20)
            .ToListAsync(ct);
        // Exactly one lot matches, so both ids are known.
        if (lots.Count == 1) return (lots[0].Id, lots[0].ProduitId);

        // Several lots, e.g. three lots of the same product, give one distinct product and return
        // (0, thatProduct). Zero lots or lots of two products give (0, Guid.Empty).
        var prods = lots.Select(l => l.ProduitId).Distinct().ToList();
        return prods.Count == 1 ? (0, prods[0]) : (0, Guid.Empty);
    }

    /// <summary>
    /// Résout un nom (saisi, sans lancer le scanner) en produit : nom exact
    /// insensible à la casse, parmi les produits actifs non supprimés.
    /// Guid.Empty si aucune correspondance ou si plusieurs candidats
    /// (ambiguïté → l'appelant reste sur l'écran courant).
    /// </summary>
    public async Task<Guid> ResoudreNomAsync(string nom, CancellationToken ct = default)
    {
        nom = nom?.Trim() ?? "";
        if (nom.Length == 0) return Guid.Empty;

        await using var ctx = _contextFactory();

        // Échappement des jokers SQL LIKE/ILike (backslash d'abord).
        var motif = nom.Replace("\\", @"\\").Replace("%", @"\%").Replace("_", @"\_");
        // No % is added around the escaped pattern, so ILike behaves as a case-insensitive exact
        // comparison. Escaping the backslash first keeps the backslashes added for % and _ from
        // being doubled; "10%_x" becomes "10\%\_x".
        var ids = await ctx.Set<ProduitSet>().AsNoTracking()
            .Where(p => p.Actif && !p.IsDeleted
                && EF.Functions.ILike(p.NomCommercial, motif))
            .Select(p => p.Id)
            .Take(2)
            .ToListAsync(ct);

        // Two rows are enough to tell a unique match from an ambiguous one.
        return ids.Count == 1 ? ids[0] : Guid.Empty;
    }

    /// <summary>
    /// Search in two stages: an exact lot barcode first, and only if none matches, a product
    /// search.
    /// </summary>
    public async Task<List<ResultatRechercheTrace>> RechercherAsync(string texte, CancellationToken ct = default)
    {
        texte = texte?.Trim() ?? "";
        // A term shorter than two characters after trimming yields an empty list without touching
        // the database.
        if (texte.Length < 2) return new();

        await using var ctx = _contextFactory();
        // Lot results carry the lot id and a label built from the barcode, plus " · n° " and the
        // lot number when that number is non-empty.
        var res = await ctx.Set<LigneEntreeSet>().AsNoTracking()
            .Where(l => l.CodeBarre == texte)
            .Select(l => new ResultatRechercheTrace(l.ProduitId, l.Id, l.Produit.NomCommercial, "Lot " + l.CodeBarre + (l.Lot != null && l.Lot != "" ? " · n° " + l.Lot : ""), l.QteStock))
            .Take(5).ToListAsync(ct);
        // Any lot hit ends the search, so products whose name merely contains the text are not
        // listed.
        if (res.Count > 0) return res;

        // The term is escaped as in ResoudreNomAsync and wrapped in % for a contains match; "ab_c"
        // becomes "%ab\_c%".
        var motif = "%" + texte.Replace("\\", @"\\").Replace("%", @"\%").Replace("_", @"\_") + "%";
        // Matches on exact product barcode, name containing the text, or exact CNAS code for
        // medicines. Ranking: exact barcode first, then products with stock above zero, then by
        // name, capped at 30. Product results have a null lot id.
        var p = await ctx.Set<ProduitSet>().AsNoTracking()
            .Where(p => !p.IsDeleted && p.Actif &&
                        (p.CodeBarre == texte ||
                         EF.Functions.ILike(p.NomCommercial, motif) ||
                         (p is SPMedicament && ((SPMedicament)p).CodeCNAS == texte)))
            .OrderByDescending(p => p.CodeBarre == texte)
            .ThenByDescending(p => p.QteStock > 0)
            .ThenBy(p => p.NomCommercial)
            .Select(p => new ResultatRechercheTrace(p.Id, null,
                p.NomCommercial,
                p is SPMedicament ? "Médicament" : (p is ParapharmacieSet ? "Parapharmacie" : "Produit"),
                p.QteStock)).Take(30)
            .ToListAsync(ct);

        return p;
    }

    /// <summary>Données brutes de la trace d'un produit ; null si le produit n'existe pas.</summary>
    public async Task<DonneesTrace?> ChargerAsync(Guid produitId, CancellationToken ct = default)
    {
        await using var ctx = _contextFactory();
        // Type tests are checked in order and the first match wins; medicine-only and
        // parapharmacy-only fields are null for other product types.
        var produit = await ctx.Set<ProduitSet>().AsNoTracking().Where(x => x.Id == produitId)
            .Select(x => new ProduitTraceInfo
            {
                Id = x.Id, Nom = x.NomCommercial ?? "", CodeBarre = x.CodeBarre, CodeCourt = x.CodeCourt,
                Type = x is SPMedicament ? "Médicament" : x is ParapharmacieSet ? "Parapharmacie"
                     : x is IngredientPreparationSet ? "Ingrédient" : "Produit",
                Dci = x is SPMedicament ? ((SPMedicament)x).DCI.Nom : null,
                Dosage = x is SPMedicament ? ((SPMedicament)x).Dosage : null,
                Conditionnement = x is SPMedicament ? ((SPMedicament)x).Conditionnement : null,
                CodeCnas = x is SPMedicament ? ((SPMedicament)x).CodeCNAS : null,
                Fabricant = x is SPMedicament ? ((SPMedicament)x).Fabricant.Nom
                          : x is ParapharmacieSet ? ((ParapharmacieSet)x).Fabricant.Nom : null,
                TarifRef = x is SPMedicament ? ((SPMedicament)x).TarifRef : null,
                Remboursable = x is SPMedicament && ((SPMedicament)x).Remboursable,
                Actif = x.Actif, Supprime = x.IsDeleted, QteStockCache = x.QteStock, NbUnites = x.NbrUnitesParConditionnement
            })
            .FirstOrDefaultAsync(ct);
        // Later queries run only when the product exists.
        if (produit is null) return null;

        // Produit is filled from the already loaded product name rather than a join. Entry type
        // tests give NatureEntree, and any entry not matched falls back to Fournisseur.
        var lots = await ctx.Set<LigneEntreeSet>().AsNoTracking().Where(l => l.ProduitId == produitId)
            .Select(l => new LotSource
            {
                Id = l.Id, ProduitId = l.ProduitId, Produit = produit.Nom, CodeBarre = l.CodeBarre ?? "",
                NumeroLot = l.Lot ?? "", Expiration = l.Expiration, QteRecue = l.Qte, DepotId = l.DepotSetId,
                EntreeId = l.EntreeId, InventaireId = l.Entree is EntreeInventaireSet ? ((EntreeInventaireSet)l.Entree).InventairesSetId : null,
                NatureEntree = l.Entree is EntreeInventaireSet ? NatureEntree.Inventaire
                             : l.Entree is EntreeRegularisationSet ? NatureEntree.Regularisation
                             : l.Entree is EntreesEchangeRecuSet ? NatureEntree.EchangeRecu : NatureEntree.Fournisseur,
                DateEntree = l.Entree.DateEntree, DateSaisie = l.Entree.DateSaisie,
                NumeroPiece = (l.Entree is EntreeFournisseurSet ? ((EntreeFournisseurSet)l.Entree).Numero : null) ?? "",
                Tiers = (l.Entree is EntreeFournisseurSet ? ((EntreeFournisseurSet)l.Entree).Fournisseur.Nom : null) ?? "",
                TypeDocument = l.Entree.TypeEntree, DateCloture = l.Entree.DateCloture,
                PrixAchatTtc = l.PrixAchatTtc, Net = l.Net, PrixVente = l.PrixVente, Ppa = l.Ppa, Shp = l.Shp,
                IsVrac = l.IsVrac, Observation = l.Observation ?? "", ObservationEntree = l.Entree.Observation ?? "",
                StockActuel = l.QteStock
            })
            .ToListAsync(ct);
        // These lot ids scope the transaction, adjustment and block queries.
        var lotIds = lots.Select(l => l.Id).ToList();

        // Contains on the id list becomes an IN filter; with no lots, nothing matches.
        var transactions = await ctx.Set<StockTransaction>().AsNoTracking()
            .Where(t => lotIds.Contains(t.LigneEntreeId))
            .Select(t => new TransactionSource(t.Id, t.LigneEntreeId, t.DepotSetId, t.Qte, t.LastModified,
                t.StockTransactionType, t.LigneSortieId, t.LigneAvoirId))
            .ToListAsync(ct);
        // Each transaction may point to an exit line or a credit-note line. Distinct ids keep the
        // follow-up IN lists short.
        var ligneSortieIds = transactions.Where(t => t.LigneSortieId != null).Select(t => t.LigneSortieId!.Value).Distinct().ToList();
        var ligneAvoirIds = transactions.Where(t => t.LigneAvoirId != null).Select(t => t.LigneAvoirId!.Value).Distinct().ToList();

        // Exit lines are joined to their header to get date, employee and nature. Any exit type
        // not listed falls back to VenteLibre. InventaireId is the exit's own id for inventory
        // exits.
        var sorties = await ctx.Set<LigneSortieSet>().AsNoTracking().Where(l => ligneSortieIds.Contains(l.Id))
            .Join(ctx.Set<SortieBase>(), l => l.SortieId, s => s.Id, (l, s) => new SortieSource
            {
                LigneSortieId = l.Id, SortieId = s.Id, Date = s.Date,
                Nature = s is SortieVenteChifaSet ? NatureSortie.VenteChifa : s is Preparation ? NatureSortie.Preparation
                       : s is SortieEchangeEnvoyeSet ? NatureSortie.EchangeEnvoye : s is SortieProduitsPerimesSet ? NatureSortie.Perimes
                       : s is SortieProduitsAbimesSet ? NatureSortie.Abimes : s is SortieInventaireSet ? NatureSortie.Inventaire
                       : NatureSortie.VenteLibre,
                InventaireId = s is SortieInventaireSet ? s.Id : null,
                Employe = s.EmployeSet != null ? s.EmployeSet.Nom + " " + s.EmployeSet.Prenom : null,
                Qte = l.Qte, PrixVente = l.PrixVente, PrixAchat = l.PrixAchat, IsVrac = l.IsVrac,
                QteUnites = l.QteUnites, Observation = s.Observation
            })
            .ToListAsync(ct);

        // Credit-note lines carry their header's date, number, supplier name and observation.
        var avoirs = await ctx.Set<LigneAvoirSet>().AsNoTracking().Where(a => ligneAvoirIds.Contains(a.Id))
            .Select(a => new AvoirSource(a.Id, a.EntreeAvoirSetId, a.EntreeAvoirSet.DateEntree, a.EntreeAvoirSet.Numero,
                a.EntreeAvoirSet.Fournisseur.Nom, a.EntreeAvoirSet.Observation))
            .ToListAsync(ct);

        // Rows are materialised first and Nom is applied in memory, since that helper is plain C#.
        // Nom joins surname and first name and returns null when both are empty; ("Ali", null)
        // gives "Ali".
        var ajustements = (await ctx.Set<AjustementStockSet>().AsNoTracking().Where(a => lotIds.Contains(a.LigneEntreeSetId))
            .Select(a => new { a.Id, a.LigneEntreeSetId, a.DepotSetId, a.Date, a.QteDiff, a.Type, a.Motif,
                Nom = a.EmployeSet != null ? a.EmployeSet.Nom : null, Prenom = a.EmployeSet != null ? a.EmployeSet.Prenom : null })
            .ToListAsync(ct))
            .Select(a => new AjustementSource(a.Id, a.LigneEntreeSetId, a.DepotSetId, a.Date, a.QteDiff, a.Type, a.Motif, Nom(a.Nom, a.Prenom)))
            .ToList();

        // Every depot is loaded, not only those used by this product, as an id-to-designation map.
        var depots = await ctx.Set<DepotSet>().AsNoTracking().ToDictionaryAsync(d => d.Id, d => d.Designation, ct);
        // Maps lot id to barcode for the block labels below.
        var codes = lots.ToDictionary(l => l.Id, l => l.CodeBarre);
        // Takes product-wide blocks and blocks on any of this product's lots. A block with a lot
        // id is labelled "Lot " plus that lot's barcode; one without is labelled "Produit".
        var blocages = (await ctx.Set<BlocageVenteSet>().AsNoTracking()
            .Where(b => b.ProduitId == produitId || (b.LigneEntreeId != null && lotIds.Contains(b.LigneEntreeId.Value)))
            .ToListAsync(ct))
            .Select(b => new BlocageTrace(b.LigneEntreeId,
                b.LigneEntreeId is int id ? "Lot " + codes.GetValueOrDefault(id) : "Produit", b.Seuil, b.Motif, b.CreeLe))
            .ToList();

        // Raw data only; the collections are returned unmerged, each as its query produced it.
        return new DonneesTrace
        {
            Produit = produit, Lots = lots, Transactions = transactions, Sorties = sorties, Avoirs = avoirs,
            Ajustements = ajustements, Depots = depots, Blocages = blocages
        };
    }

    // ============================================================
    // --- MAPPING HELPERS -----------------------------------------------------
    // ============================================================

    private static string? Nom(string? nom, string? prenom)
    { var s = ((nom ?? "") + " " + (prenom ?? "")).Trim(); return s.Length == 0 ? null : s; }
}

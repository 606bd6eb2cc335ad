using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes.Rapprochement;

/// <summary>
/// Rapproche une commande fournisseur des réceptions qui l'ont servie
/// (CommandeEntree) et compare le commandé au reçu.
/// </summary>
public class RapprochementRepository
{
    private readonly Func<AppDbContext> dbFactory;

    public RapprochementRepository(Func<AppDbContext> dbFactory) => this.dbFactory = dbFactory;

    /// <summary>
    /// Réceptions du même fournisseur, dans <see cref="FenetreCandidates"/> jours
    /// autour de la commande — les deux comptés : une réception juste avant la
    /// commande est aussi valable qu'une réception juste après.
    /// </summary>
    public async Task<IReadOnlyList<EntreeRapprochable>> EntreesCandidatesAsync(Guid commandeId, CancellationToken ct = default)
    {
        await using var db = dbFactory();
        var commande = await db.Commandes.AsNoTracking().FirstOrDefaultAsync(c => c.Id == commandeId, ct)
            ?? throw new RapprochementException("commande_introuvable", "Commande introuvable.");

        // The window is inclusive on both ends: an order on day D accepts receipts from D-90 to
        // D+90.
        var depuis = commande.Date - FenetreCandidates;
        var limite = commande.Date + FenetreCandidates;

        var dejaLiees = await db.CommandeEntrees.AsNoTracking()
            .Where(l => l.CommandeId == commandeId).Select(l => l.EntreeId).ToListAsync(ct);

        var entrees = await db.Set<EntreeFournisseurSet>().AsNoTracking()
            .Where(e => e.FournisseurId == commande.FournisseurId
                     && e.DateCloture == null
                     && e.DateEntree >= depuis && e.DateEntree <= limite)
            .Select(e => new
            {
                e.Id, e.Numero, e.DateEntree, e.TotalNet,
                NbLignes = db.LigneEntrees.Count(l => l.EntreeId == e.Id),
                // Autres commandes auxquelles cette réception est déjà liée.
                Autres = db.CommandeEntrees.Count(l => l.EntreeId == e.Id && l.CommandeId != commandeId)
            })
            .ToListAsync(ct);

        return entrees
            .Select(e => new EntreeRapprochable(e.Id, e.Numero, e.DateEntree, e.TotalNet, e.NbLignes,
                                                dejaLiees.Contains(e.Id), e.Autres))
            // En tête : les réceptions déjà liées, puis les plus récentes.
            .OrderByDescending(e => e.Liee).ThenByDescending(e => e.DateEntree).ToList();
    }

    public async Task LierAsync(Guid commandeId, int entreeId, int? employeId, CancellationToken ct = default)
    {
        await using var db = dbFactory();
        var commande = await db.Commandes.FirstOrDefaultAsync(c => c.Id == commandeId, ct)
            ?? throw new RapprochementException("commande_introuvable", "Commande introuvable.");

        // This is checked before any link is written, so a cancelled order never gets a new link
        // or a status change.
        if (commande.Statut == CommandeStatut.Annulee)
            throw new RapprochementException("commande_annulee", "Une commande annulée ne se rapproche pas.");

        var entree = await db.Set<EntreeFournisseurSet>().AsNoTracking()
            .Where(e => e.Id == entreeId)
            .Select(e => new { e.FournisseurId })
            .FirstOrDefaultAsync(ct)
            ?? throw new RapprochementException("entree_introuvable", "Réception introuvable.");

        // Une réception d'un autre fournisseur ne se rattache pas à la commande.
        if (entree.FournisseurId != commande.FournisseurId)
            throw new RapprochementException("fournisseur_different", "Cette réception est d'un autre fournisseur que la commande.");

        var dejaLiee = await db.CommandeEntrees.AnyAsync(
            l => l.CommandeId == commandeId && l.EntreeId == entreeId, ct);

        // Linking is idempotent: linking the same receipt again adds no second row but still saves
        // and recounts.
        if (!dejaLiee)
        {
            db.CommandeEntrees.Add(new CommandeEntreeSet
            {
                CommandeId = commandeId,
                EntreeId = entreeId,
                DateLiaison = DateTime.Now,
                EmployeSetId = employeId is > 0 ? employeId.Value : null
            });
        }

        // Première réception liée : la commande (brouillon, envoyée, ou transmise par le portail)
        // passe à Reçue ; une commande déjà plus avancée ne change pas.
        if (commande.Statut is CommandeStatut.Brouillon or CommandeStatut.Envoyee or CommandeStatut.Transmise)
            commande.Statut = CommandeStatut.Recue;

        // The link must be committed first, because the recount reloads the order through a new
        // context and would not see an unsaved link.
        await db.SaveChangesAsync(ct);
        await MettreAJourQteRecueAsync(commandeId, ct);
    }

    public async Task DelierAsync(Guid commandeId, int entreeId, CancellationToken ct = default)
    {
        // The delete runs at once in the database, without SaveChanges. The context is disposed
        // before the recount, which opens its own context. Removing a link that does not exist is
        // a no-op.
        await using (var db = dbFactory())
        {
            await db.CommandeEntrees
                .Where(l => l.CommandeId == commandeId && l.EntreeId == entreeId)
                .ExecuteDeleteAsync(ct);
        }
        await MettreAJourQteRecueAsync(commandeId, ct);
    }

    /// <summary>
    /// Verdict de conformité d'une commande : commandé contre reçu ligne à ligne.
    /// </summary>
    public async Task<RapportRapprochement> ChargerAsync(Guid commandeId, TolerancesRapprochement? tolerances = null, CancellationToken ct = default)
    {
        await using var db = dbFactory();

        var commande = await db.Commandes.FirstOrDefaultAsync(c => c.Id == commandeId, ct)
            ?? throw new RapprochementException("commande_introuvable", "Commande introuvable.");

        if (commande.Statut == CommandeStatut.Annulee)
            throw new RapprochementException("commande_annulee", "Une commande annulée ne se rapproche pas.");

        var lignes = await db.LignesCommande
            .Include(l => l.Produit)
            .Where(l => l.CommandeId == commandeId)
            .ToListAsync(ct);

        var liaisons = await db.CommandeEntrees
            .AsNoTracking()
            .Include(l => l.Entree!).ThenInclude(e => e.LigneEntrees)
            .Where(l => l.CommandeId == commandeId)
            .ToListAsync(ct);

        var resultat = RapprochementCommande.Calculer(
            lignes.Select(LigneCommandeRapprochee.DepuisLigneCommande),
            liaisons.Select(l => l.Entree).Distinct().SelectMany(e => e!.LigneEntrees),
            tolerances ?? TolerancesRapprochement.DepuisParametres());

        return new RapportRapprochement(commande.Id, commande.FournisseurId, commande.Statut,
            [.. liaisons.Select(l => new EntreeRapprochable(l.EntreeId, (l.Entree as EntreeFournisseurSet)?.Numero,
                l.Entree.DateEntree, l.Entree.TotalNet, l.Entree.LigneEntrees.Count, true, 0))],
            resultat);
    }

    /// <summary>
    /// Après chaque lien ou délien : QteRecue de chaque ligne de commande est
    /// réécrite avec la quantité reçue calculée par le rapprochement.
    /// </summary>
    private async Task MettreAJourQteRecueAsync(Guid commandeId, CancellationToken ct)
    {
        var rapport = await ChargerAsync(commandeId, ct: ct);

        // Each product must appear only once in the result lines, since ToDictionary throws on a
        // duplicate key.
        var parProduit = rapport.Resultat.Lignes.ToDictionary(l => l.ProduitId, l => l.QteFacturee);

        await using var db = dbFactory();
        var lignes = await db.LignesCommande.Where(l => l.CommandeId == commandeId).ToListAsync(ct);

        foreach (var l in lignes)
            l.QteRecue = parProduit.TryGetValue(l.ProduitId, out var q) ? q : 0;

        await db.SaveChangesAsync(ct);
    }

    private static IEnumerable<LigneCommandeRapprochee> LignesCommande(CommandeSet commande)
        => commande.Lignes.Select(LigneCommandeRapprochee.DepuisLigneCommande);

    // ── Reports de bonus ───────────────────────────────────────────────

    /// <summary>
    /// Écart maximal, de part et d'autre de la date de commande, pour qu'une
    /// réception soit proposée au rapprochement.
    /// </summary>
    public static readonly TimeSpan FenetreCandidates = TimeSpan.FromDays(90);

    /// <summary>
    /// Reporte les bonus de la commande sur les lignes des réceptions qui lui
    /// sont liées.
    /// </summary>
    public async Task<ResultatReportBonus> ReporterBonusAsync(Guid commandeId, CancellationToken ct = default)
    {
        await using var db = dbFactory();

        // Lignes de bonus de la commande. Par produit : deux lignes d'un même
        // produit → ambiguïté ; la première l'emporte.
        var commande = await db.Commandes.Include(c => c.Lignes).AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == commandeId, ct)
            ?? throw new RapprochementException("commande_introuvable", "Commande introuvable.");

        var lignesBonus = commande.Lignes
            .Where(l => l.ValeurBonus > 0)
            .GroupBy(l => l.ProduitId)
            .ToDictionary(g => g.Key, g => g.First());

        if (lignesBonus.Count == 0)
            return new ResultatReportBonus(0, 0, Array.Empty<string>());

        // Seules les réceptions liées à cette commande reçoivent ses bonus.
        var fourniesIds = await db.CommandeEntrees.AsNoTracking()
            .Where(l => l.CommandeId == commandeId).Select(l => l.EntreeId).ToListAsync(ct);

        var entrees = await db.Set<EntreeFournisseurSet>()
            .Include(e => e.LigneEntrees).ThenInclude(l => l.Produit)
            .Where(e => fourniesIds.Contains(e.Id))
            .ToListAsync(ct);

        int reportes = 0, refuses = 0;
        var raisonsRefus = new List<string>();

        foreach (var entree in entrees)
        {
            // Clôturée : ses lignes ne se modifient plus.
            if (entree.DateCloture != null)
            {
                // A closed receipt refuses the whole receipt at once, not each of its lines.
                raisonsRefus.Add($"Réception {entree.Numero ?? entree.Id.ToString()} " +
                    ": clôturée par l'administrateur, bonus non reportés.");
                continue;
            }

            // Remise globale : les bonus de ligne ne s'y appliquent pas.
            if (entree.IsRemiseGlobal)
            {
                raisonsRefus.Add($"Réception {entree.Numero ?? entree.Id.ToString()}" +
                    " : remise globale, bonus de ligne non applicables.");
                continue;
            }

            var touchee = false;
            foreach (var ligne in entree.LigneEntrees)
            {
                if (!lignesBonus.TryGetValue(ligne.ProduitId, out var bonusRef)) continue;

                // Ligne déjà bonifiée : comptée à part, jamais écrasée.
                if (ligne.ValeurBonus > 0) { refuses++; continue; }

                var valeurEffective = bonusRef.TypeBonus == TypeBonus.UG_Qte
                    ? ProrataUgQte(bonusRef, ligne)
                    : bonusRef.ValeurBonus;

                // A share that rounds to 0 carries nothing and adds no refusal reason.
                if (valeurEffective <= 0) continue;

                // Any non-empty message from the domain check blocks the carry-over for this line
                // only; other lines of the same receipt still go on.
                var raison = Stock.LigneEntrees.BonusDomaine.ErreurBonus(
                    bonusRef.TypeBonus, valeurEffective, ligne.Qte);
                if (raison is { Length: > 0 })
                {
                    raisonsRefus.Add($"{ligne.Produit?.NomCommercial ?? "Produit"} : {raison}");
                    continue;
                }

                ligne.Entree = entree;
                ligne.TypeBonus = bonusRef.TypeBonus;
                ligne.ValeurBonus = valeurEffective;
                reportes++;
                touchee = true;
            }

            // The totals are recomputed only for receipts where at least one line changed.
            if (touchee)
                // Les bonus reportés entrent dans les totaux de la réception.
                entree.UpdateTotals(entree.LigneEntrees);
        }

        // Nothing is written when no line received a bonus, even if some receipts were refused.
        if (reportes > 0)
            await db.SaveChangesAsync(ct);

        return new ResultatReportBonus(reportes, refuses, raisonsRefus);
    }

    // Part des gratuits d'une ligne UG_Qte qui revient à cette réception : au prorata
    // de sa quantité sur le total commandé (payé + gratuit), arrondie et plafonnée à
    // la quantité reçue.
    private static decimal ProrataUgQte(LigneCommandeSet cmd, LigneEntreeSet ligne)
    {
        // With no paid quantity there is nothing to prorate against, so the whole bonus goes to
        // this line, capped at what was received.
        if (cmd.QteCommandee <= 0)
            return Math.Min(cmd.ValeurBonus, ligne.Qte);

        // The share is the received quantity over the total ordered, paid plus free, capped at 1.
        // For example, 100 ordered with 10 free and 55 received gives 55/110 = 0.5, so 5 free. A
        // receipt larger than the order still gets at most the whole bonus.
        var part = Math.Min(1m, ligne.Qte / (cmd.QteCommandee + cmd.ValeurBonus));
        // A midpoint rounds up, so 2.5 free becomes 3. A small receipt can round down to 0, and
        // the caller then skips that line without giving a reason.
        var gratuits = Math.Round(cmd.ValeurBonus * part, 0, MidpointRounding.AwayFromZero);
        return Math.Min(gratuits, ligne.Qte);
    }
}

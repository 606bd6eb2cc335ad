using System.Globalization;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes;

public partial class CommandeRepository : Repository<CommandeSet, Guid>
{
    public async Task SupprimerPromotionAsync(int id)
    {
        using var context = _dbContextFactory();
        // The delete runs directly in the database, without loading or tracking the entity.
        // Deleting an id that does not exist does nothing.
        await context.Set<PromotionGrossisteSet>().Where(p => p.Id == id).ExecuteDeleteAsync();
    }

    // ------------------------------------------------------------------
    // Besoins de saison
    // ------------------------------------------------------------------

    /// <summary>
    /// Pic de ventes de l'an dernier par produit : moyenne journalière du meilleur bloc
    /// de 14 jours (voir <see cref="GetPicsAnDernierAsync"/>).
    /// </summary>
    public async Task<Dictionary<Guid, decimal>> GetVentesAnDernierAsync(IReadOnlyCollection<Guid> produitIds, int horizonJours, CancellationToken ct = default)
    {
        var pics = await GetPicsAnDernierAsync(produitIds, horizonJours, ct);
        return pics.ToDictionary(kv => kv.Key, kv => kv.Value.Pic);
    }

    /// <summary>
    /// Pic saisonnier de l'an dernier (volume et début du bloc gagnant, en jours depuis
    /// l'ancre) sur une fenêtre d'au moins 42 jours, placée une fois à la même date
    /// civile et une fois à la même date hégirienne ; <see cref="PicPrefere"/> départage.
    /// </summary>
    public async Task<Dictionary<Guid, (decimal Pic, int DebutJours)>> GetPicsAnDernierAsync(
        IReadOnlyCollection<Guid> produitIds, int horizonJours, CancellationToken ct = default)
    {
        var resultat = new Dictionary<Guid, (decimal Pic, int DebutJours)>();
        if (produitIds is null || produitIds.Count == 0) return resultat;
        // Each placement queries jours + 21 days. For example, a horizon of 30 is raised to 42, so
        // each query covers 63 days, starting 21 days before its anchor.
        var jours = Math.Max(42, horizonJours);

        var aujourdhui = DateTime.Now.Date;
        // Ancre civile : même date l'an dernier.
        var anGlissant = aujourdhui.AddYears(-1);
        // Ancre hégirienne : même date l'an dernier dans le calendrier Umm al-Qura
        // (354 jours en arrière à défaut).
        DateTime anHegirien;
        try
        {
            var cal = new UmAlQuraCalendar();
            // UmAlQuraCalendar accepts only a bounded date range and throws outside it. The catch
            // then falls back to a fixed 354-day shift.
            anHegirien = cal.AddYears(aujourdhui, -1).Date;
        }
        catch
        {
            anHegirien = aujourdhui.AddDays(-354);
        }

        // Chaque placement commence 21 j avant son ancre ; le pic hégirien remplace le
        // pic civil lorsque PicPrefere le retient.
        var placementCivil       = await VentesSurFenetreAsync(produitIds, anGlissant.AddDays(-21), jours + 21, ct);
        var placementHegirien    = await VentesSurFenetreAsync(produitIds, anHegirien.AddDays(-21), jours + 21, ct);

        // The query returns StartJour from the start of the fetched window, which begins 21 days
        // before the anchor. Subtracting 21 makes DebutJours relative to the anchor, so it is
        // negative when the winning block starts before the anchor date.
        foreach (var (produitId, pic, startJour) in placementCivil)
            resultat[produitId] = (pic, startJour - 21);

        // The lunar peak wins when the civil placement found no sales for that product, or when
        // PicPrefere prefers it. On equal volume and equal position the civil peak stays, because
        // the comparison is strict.
        foreach (var (produitId, picHegirien, startJourHegirien) in placementHegirien)
            if (!resultat.TryGetValue(produitId, out var gregorien) || PicPrefere(
                    (picHegirien, startJourHegirien - 21), gregorien))
                resultat[produitId] = (picHegirien, startJourHegirien - 21);

        return resultat;
    }

    /// <summary>
    /// Indique si le pic <paramref name="candidat"/> doit remplacer <paramref name="actuel"/> :
    /// un pic qui démarre au plus tard à <see cref="DelaiConstitutionSaisonJours"/> l'emporte
    /// sur un pic plus tardif ; sinon, le plus grand volume l'emporte.
    /// </summary>
    public static bool PicPrefere(
        (decimal Volume, int DebutJours) candidat,
        (decimal Volume, int DebutJours) actuel)
    {
        // DebutJours here is relative to the anchor, so a block starting before the anchor always
        // counts as early.
        var candidatDemarreTot = candidat.DebutJours <= DelaiConstitutionSaisonJours;
        var actuelDemarreTot = actuel.DebutJours <= DelaiConstitutionSaisonJours;
        if (candidatDemarreTot != actuelDemarreTot)
            return candidatDemarreTot;                // Un seul démarre tôt → celui-là
        return candidat.Volume > actuel.Volume;       // Même position → le plus fort volume
    }

    // Ventes (positives) des sorties de la fenêtre, groupées par produit et par jour depuis
    // le début ; le pic est calculé par blocs de 14 j (voir PicEtDebutSur14Jours).
    private async Task<List<(Guid Produit, decimal Volume, int StartJour)>> VentesSurFenetreAsync(
        IReadOnlyCollection<Guid> produitIds, DateTime debut, int jours, CancellationToken ct)
    {
        await using var context = _dbContextFactory();
        var fin = debut.AddDays(jours);

        // Sale lines of the window (positive quantities); with none, no product gets an entry.
        var agregats = await context.Set<LigneSortieSet>().AsNoTracking()
            .Where(l => l.Sortie is SortieVenteSetBase && l.Sortie.Date >= debut && l.Sortie.Date < fin
                && produitIds.Contains(l.LigneEntreesSet.ProduitId) && l.Qte > 0m)
            .GroupBy(l => new { l.LigneEntreesSet.ProduitId, l.Qte, l.Sortie.Date })
            .Select(g => new { g.Key.ProduitId, Quantite = g.Key.Qte, DateVente = g.Key.Date })
            .ToListAsync(ct);

        // Sales are placed by calendar day relative to debut. Rows outside [0, jours) are dropped,
        // so the day keys always fall inside the window.
        var rows = agregats
            .Select(x => new
            {
                x.ProduitId,
                Jour = (int)(x.DateVente.Date - debut).TotalDays,
                x.Quantite
            })
            .Where(x => x.Jour >= 0 && x.Jour < jours)
            .GroupBy(x => x.ProduitId)
            .Select(g => new
            {
                ProduitId = g.Key,
                ParJour = g.GroupBy(x => x.Jour).ToDictionary(j => j.Key, j => j.Sum(x => x.Quantite))
            });

        var pics = new List<(Guid Produit, decimal Volume, int StartJour)>();

        foreach (var row in rows)
        {
            var (pic, debutJour) = PicEtDebutSur14Jours(row.ParJour, jours);
            pics.Add((row.ProduitId, pic, debutJour));
        }

        return pics;
    }

    /// <summary>
    /// Pic sur 14 j : la plus forte moyenne journalière parmi les blocs de 14 jours
    /// décalés de 7 en 7 (0, 7, 14, …), arrondie à 4 décimales.
    /// </summary>
    public static decimal PicSur14Jours(IReadOnlyDictionary<int, decimal> ventesParJour, int jours)
        => PicEtDebutSur14Jours(ventesParJour, jours).Pic;

    /// <summary>
    /// Même calcul que <see cref="PicSur14Jours"/>, avec en plus le début du bloc gagnant
    /// (en jours depuis le début de la fenêtre).
    /// </summary>
    public static (decimal Pic, int DebutJours) PicEtDebutSur14Jours(
        IReadOnlyDictionary<int, decimal> ventesParJour, int jours)
    {
        if (ventesParJour is null || ventesParJour.Count == 0)
            return (0m, 0);
        decimal maxPic = 0m;
        int debut = 0;
        // Math.Max(14, jours) guarantees at least one block, even when the window is shorter than
        // 14 days. Blocks never run past the window. With jours = 63, the starts are 0, 7, …, 49,
        // and the last block covers days 49 to 62.
        for (int start = 0; start + 14 <= Math.Max(14, jours); start += 7)
        {
            decimal somme = 0m;
            for (int j = start; j < start + 14; j++)
                if (ventesParJour.TryGetValue(j, out var v)) somme += v;
            // Moyenne sur le bloc entier (dénominateur fixe 14), pas sur les seuls jours actifs.
            var moy = somme / 14m;
            // The strict comparison keeps the earliest block on ties. If every block sums to zero,
            // the result is (0, 0).
            if (moy > maxPic)
            {
                maxPic = moy;
                debut = start;
            }
        }
        // Rounding happens only after the comparison, so blocks are ranked on their exact
        // averages.
        return (Math.Round(maxPic, 4), debut);
    }

    /// <summary>
    /// Besoin de saison par produit (pic de 14 j de l'an dernier).
    /// </summary>
    public async Task<Dictionary<Guid, decimal>> GetBesoinsDeSaisonAsync(int horizonJours, CancellationToken ct = default)
    {
        var details = await GetBesoinsDeSaisonDetailAsync(horizonJours, ct);
        return details.ToDictionary(kv => kv.Key, kv => kv.Value.Besoin);
    }

    /// <summary>
    /// Besoin de saison par produit et début du pic (en jours depuis le début de la
    /// fenêtre de référence).
    /// </summary>
    public async Task<Dictionary<Guid, (decimal Besoin, int DebutJours)>> GetBesoinsDeSaisonDetailAsync(int horizonJours, CancellationToken ct = default)
    {
        var picsAnDernier = await GetPicsAnDernierAsync(
            await ContexteProduitsAsync(ct),
            horizonJours, ct);

        var resultat = new Dictionary<Guid, (decimal Besoin, int DebutJours)>();
        foreach (var (produitId, pic) in picsAnDernier)
        {
            resultat[produitId] = (pic.Pic, pic.DebutJours);
        }
        return resultat;
    }

    // ------------------------------------------------------------------
    // Compte grossiste
    // ------------------------------------------------------------------

    /// <summary>
    /// Impute le solde aux factures les plus récentes d'abord et renvoie la plus proche
    /// échéance de la part imputée, ainsi que le montant déjà échu.
    /// </summary>
    public static (DateTime? ProchaineEcheance, bool Echu, decimal MontantEchu) EcheanceDuSolde(
        decimal solde,
        IReadOnlyList<(DateTime Date, decimal Montant, DateTime? Echeance, int Ordre)> factures,
        DateTime aujourdhui)
    {
        if (solde <= 0m || factures is null || factures.Count == 0)
            return (null, false, 0m);

        var reste = solde;
        var tranches = new List<(decimal Montant, DateTime? Echeance)>();
        // Newest invoices absorb the balance first. Ordre breaks ties between invoices dated the
        // same day, higher first.
        foreach (var facture in factures.OrderByDescending(f => f.Date).ThenByDescending(f => f.Ordre))
        {
            if (reste <= 0m) break;
            // Each invoice takes at most its own amount. For example, a balance of 150 against
            // invoices of 100 (newest) and 80 gives tranches of 100 and 50, and older invoices get
            // nothing.
            var part = Math.Min(reste, facture.Montant);
            tranches.Add((part, facture.Echeance));
            reste -= part;
        }

        // Tranches without a due date count neither toward the next due date nor toward the
        // overdue amount. If none is dated, nothing is reported.
        var datees = tranches.Where(t => t.Echeance.HasValue).ToList();
        if (datees.Count == 0)
            return (null, false, 0m);

        var montantEchu = datees
            .Where(t => t.Echeance!.Value.Date < aujourdhui.Date)
            .Sum(t => t.Montant);
        return (datees.Min(t => t.Echeance), montantEchu > 0m, montantEchu);
    }

    /// <summary>Quantité payée une fois les unités gratuites déduites.</summary>
    internal static decimal QtePayeeDe(TypeBonus type, decimal valeur, decimal qte)
    {
        // A zero or negative bonus value means no free goods, so the whole quantity is paid.
        if (valeur <= 0m) return qte;
        return type switch
        {
            TypeBonus.UG_Pourcent => qte / (1m + valeur),
            TypeBonus.UG_Qte => Math.Max(0m, qte - valeur),
            _ => qte
        };
    }

    public async Task HydraterEquivalentsEtBonusAsync(IReadOnlyList<LigneCommandeSet> lignes, CancellationToken ct = default)
    {
        if (lignes is null || lignes.Count == 0) return;
        using var context = _dbContextFactory();
        await HydraterAsync(context, lignes, ct);
    }

    private static async Task HydraterAsync(DbContext context, IReadOnlyList<LigneCommandeSet> lignes, CancellationToken ct)
    {
        await LoadEquivalentsAsync(context, lignes, ct);
        await ApplyDernierEntreeBonusesAsync(lignes, context, ct);
    }

    public async Task<(string Nom, decimal Solde, DateTime? ProchaineEcheance, bool ADesFacturesEchues)> GetFournisseurEnteteAsync(Guid fournisseurId)
    {
        var compte = await GetCompteGrossisteAsync(fournisseurId);
        return (compte.Nom, compte.Solde, compte.ProchaineEcheance, compte.ADesFacturesEchues);
    }

    public async Task<Guid> GetProduitIdDeLigneEntreeAsync(int ligneEntreeId, CancellationToken ct = default)
    {
        using var context = _dbContextFactory();
        // An unknown line id yields Guid.Empty rather than an exception.
        return await context.Set<LigneEntreeSet>()
            .AsNoTracking()
            .Where(l => l.Id == ligneEntreeId)
            .Select(l => l.ProduitId)
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>Produit actif portant ce code CNAS (le mieux stocké en cas de doublon).</summary>
    public async Task<Guid> GetProduitIdDeCodeCnasAsync(string codeCnas, CancellationToken ct = default)
    {
        // A null, empty or whitespace-only code returns Guid.Empty without querying.
        codeCnas = codeCnas?.Trim();
        if (string.IsNullOrEmpty(codeCnas)) return Guid.Empty;
        using var context = _dbContextFactory();
        // When several active products share the code, the one with the largest stock is returned.
        // When none matches, Guid.Empty is returned.
        return await context.Set<SPMedicament>()
            .AsNoTracking()
            .Where(m => m.CodeCNAS == codeCnas && m.Actif && !m.IsDeleted)
            .OrderByDescending(m => m.QteStock)
            .Select(m => m.Id)
            .FirstOrDefaultAsync(ct);
    }
}

using DalvoNo.Models;

namespace DalvoNo.Modules.Produits.Trace;

/// <summary>
/// Calcul PUR de la synthèse d'un article (onglet « Synthèse »). Aucun accès DB :
/// tout est calculé localement à partir des mouvements bruts et des lots source.
/// Aucune dépendance UI (collections/logique testables).
///
/// Sens des quantités : une vente est stockée NÉGATIVE, un retour/entrée
/// POSITIF. « Vendu » = <c>-Qte</c> des mouvements de vente, net des retours <c>RetourClient</c>.
/// </summary>
public static class SyntheseTraceCalcul
{
    /// <summary>Nombre de mois affichés dans le graphe des ventes par mois (12 glissants).</summary>
    public const int MoisGraphe = 12;

    /// <summary>
    /// Calcule la synthèse de l'article. <paramref name="mouvements"/> = mouvements entrées/sorties
    /// de l'article dans le dépôt ; <paramref name="lots"/> = lots source de l'article ;
    /// <paramref name="depots"/> = libellés des dépôts par identifiant ;
    /// <paramref name="aujourdhui"/> = date de référence des fenêtres et des péremptions.
    /// </summary>
    public static SyntheseTrace Calculer(
        IReadOnlyList<MouvementTrace> mouvements,
        IReadOnlyList<LotSource> lots,
        IReadOnlyDictionary<int, string> depots,
        DateTime aujourdhui)
    {
        var jour = aujourdhui.Date;

        // -------- Agrégats sur les mouvements (KPI) --------
        var ventes = mouvements.Where(m => TraceStock.EstVente(m.Famille)).ToList();
        var vendu = QuantiteSortie(ventes);
        // Returns are stored positive, so they are summed as is rather than through
        // QuantiteSortie.
        var retours = mouvements.Where(m => m.Famille == FamilleMouvement.RetourClient).Sum(m => m.Qte);
        var pertes = QuantiteSortie(mouvements.Where(m => TraceStock.EstPerte(m.Famille)));
        var avoirs = QuantiteSortie(mouvements.Where(m => m.Famille == FamilleMouvement.Avoir));
        var ajustements = mouvements.Where(m => m.Famille == FamilleMouvement.Ajustement).Sum(m => m.Qte);
        var recu = mouvements.Where(m => TraceStock.EstEntreeExterne(m.Famille)).Sum(m => m.Qte);

        // -------- Ventes fenêtrées (30/90/365 j) --------
        decimal Fenetre(int jours) => QuantiteSortie(ventes.Where(m => m.Date >= jour.AddDays(-jours + 1)))
                                      - mouvements.Where(m => m.Famille == FamilleMouvement.RetourClient
                                                              && m.Date >= jour.AddDays(-jours + 1))
                                                 .Sum(m => m.Qte);
        var v30 = Fenetre(30);
        var v90 = Fenetre(90);
        var v365 = Fenetre(365);

        // -------- État du stock (lots avec stock restant) --------
        var stock = lots.Sum(l => l.StockActuel);
        // Days of stock at the 90-day net sales rate: 180 units with 90 sold in 90 days gives 180
        // / 1 = 180 days. null when net sales over 90 days are zero or negative, since no rate can
        // be derived.
        var couverture = v90 > 0 ? (int?)Math.Round(stock / (v90 / 90m)) : null;

        // Only external entries with a positive quantity date the first and last receipt, so a
        // negative correction in that family does not move them.
        var entrees = mouvements.Where(m => TraceStock.EstEntreeExterne(m.Famille) && m.Qte > 0).ToList();
        var ventesDateMax = ventes.Count > 0 ? ventes.Max(m => m.Date) : (DateTime?)null;

        var lotsStock = lots.Where(l => l.StockActuel > 0).ToList();
        // Expiry is compared on the date part only, so a lot expiring today counts as not yet
        // expired.
        var lotsPerimes = lotsStock.Where(l => l.Expiration is { } e && e.Date < jour).ToList();

        // Lots with no expiry date are left out of both expired and upcoming-expiry counts.
        var lotsNonPerimes = lotsStock.Where(l => l.Expiration is { } e && e.Date >= jour)
                              .OrderBy(l => l.Expiration).ToList();
        var prochaineP = lotsNonPerimes.FirstOrDefault()?.Expiration;

        // -------- Tableaux --------
        var clients = ventes.Concat(mouvements.Where(m => m.Famille == FamilleMouvement.RetourClient))
            .Where(m => !string.IsNullOrWhiteSpace(m.Tiers))
            .GroupBy(m => (m.ClientId, Nom: m.Tiers!.Trim()))
            .Select(g => new ClientTrace(
                g.Key.ClientId,
                g.Key.Nom,
                -g.Sum(m => m.Qte),   // vendu net (retours déduits)
                g.Select(m => m.Piece).Distinct().Count(),
                g.Max(m => m.Date)))
            .Where(c => c.Qte != 0)
            .OrderByDescending(c => c.Qte).ThenByDescending(c => c.Dernier)
            .ToList();

        // ToDictionary throws on a duplicate lot Id, so the lot list must hold each Id once.
        var byId = lots.ToDictionary(l => l.Id);

        var fournisseurs = lots
            .Where(l => l.NatureEntree == NatureEntree.Fournisseur && !string.IsNullOrWhiteSpace(l.Tiers))
            .GroupBy(l => l.Tiers!.Trim())
            .Select(g =>
            {
                var derniere = g.OrderByDescending(l => l.DateEntree).ThenByDescending(l => l.Id).First();
                // DefaultIfEmpty keeps Min and Max from throwing when every lot of the supplier
                // has no positive cost; the supplier then shows 0 for both.
                var couts = g.Where(l => l.Net > 0).Select(l => l.Net).DefaultIfEmpty(0).ToList();
                return new FournisseurTrace(g.Key, g.Sum(l => l.QteRecue), g.Select(l => l.EntreeId).Distinct().Count(),
                                            derniere.DateEntree, derniere.Net, couts.Min(), couts.Max());
            })
            .OrderByDescending(f => f.QteRecue).ToList();

        // -------- Indicateurs --------
        // Dernier lot entré (le plus récent, puis l'identifiant le plus grand).
        var dernier = lots.OrderByDescending(l => l.DateEntree).ThenByDescending(l => l.Id).FirstOrDefault();
        // Coût pondéré PAR LOT (Net × QteRecue du lot), sur les lots à coût et quantité reçue positifs.
        var commandesNettes = lots.Where(l => l.Net > 0 && l.QteRecue > 0).ToList();
        // Quantity-weighted cost: lots of 10 at 2.00 and 30 at 3.00 give (20 + 90) / 40 = 2.75.
        // Lots with no cost or no received quantity are excluded so they do not drag the average
        // to zero.
        decimal? coutMoyen = commandesNettes.Sum(l => l.QteRecue) is { } sq && sq > 0
            ? Math.Round(commandesNettes.Sum(l => l.Net * l.QteRecue) / sq, 2)
            : null;
        decimal? valeur = lotsStock.Any(l => l.Net > 0) ? Math.Round(lotsStock.Sum(l => l.StockActuel * l.Net), 2) : null;

        // Prix de vente : lot en stock non périmé le plus proche de sa péremption (sans date en dernier),
        // à défaut le dernier lot entré.
        var lotPrixVente = lotsStock.Where(l => l.Expiration is not { } e || e.Date >= jour)
                                  .OrderBy(l => l.Expiration ?? DateTime.MaxValue)
                                  .FirstOrDefault() ?? dernier;

        // -------- Répartition par lot --------
        var lotLignes = ResumerLots(mouvements, lots, depots, jour);

        // Délai moyen d'écoulement : moyenne de JoursPourEcouler sur les lots entièrement écoulés
        // (un lot non écoulé a une durée qui ne s'arrête pas — biaiserait à la hausse). null si aucun.
        var joursEcoules = lotLignes.Where(r => r.JoursPourEcouler.HasValue)
                                    .Select(r => r.JoursPourEcouler!.Value).ToList();

        // Only the ventes windows subtract client returns, so Vendu is gross while
        // Vendu30j/90j/365j are net; Vendu minus Retours is the net total over all time.
        return new SyntheseTrace
        {
            Stock = stock, Recu = recu, Vendu = vendu,
            VenduChifa = QuantiteSortie(ventes.Where(m => m.Famille == FamilleMouvement.Chifa
                                            || m.Famille == FamilleMouvement.BonMedical)),
            VenduLibre = QuantiteSortie(ventes.Where(m => m.Famille == FamilleMouvement.VenteLibre
                                            || m.Famille == FamilleMouvement.Preparation)),
            Retours = retours, Avoirs = avoirs, Pertes = pertes, Ajustements = ajustements,
            Vendu30j = v30, Vendu90j = v90, Vendu365j = v365,
            MoyenneMensuelle = Math.Round(v365 / MoisGraphe, 1), CouvertureJours = couverture,
            PremiereEntree = entrees.Count > 0 ? entrees.Min(m => m.Date) : null,
            DerniereEntree = entrees.Count > 0 ? entrees.Max(m => m.Date) : null,
            DerniereVente = ventesDateMax,
            JoursSansVente = ventesDateMax is { } vj ? (int?)(jour - vj.Date).TotalDays : null,
            NbLots = lots.Count, NbLotsEnStock = lotsStock.Count,
            QtePerimeeEnStock = lotsPerimes.Sum(l => l.StockActuel),
            ProchainePeremption = prochaineP,
            JoursProchainePeremption = prochaineP is { } pp ? (int?)(pp.Date - jour).TotalDays : null,
            QteProchePeremption = lotsNonPerimes.Where(l => l.Expiration is { } pe && (pe.Date - jour).TotalDays <= 90)
                                        .Sum(l => l.StockActuel),
            NbClients = clients.Count,
            NbPassages = ventes.Select(m => m.Piece).Distinct().Count(),
            NbFournisseurs = fournisseurs.Count,
            DernierCout = dernier is { } dc && dc.Net > 0 ? dc.Net : null,
            CoutMoyenPondere = coutMoyen,
            PrixVenteActuel = lotPrixVente is { } pv && pv.PrixVente > 0 ? pv.PrixVente : null,
            ValeurStock = valeur,
            DelaiMoyenEcoulementJours = joursEcoules.Count > 0
                ? (int?)Math.Round(joursEcoules.Average()) : null,
            Provenance = Parts(mouvements.Where(m => m.Qte > 0
                && m.Famille != FamilleMouvement.Transfert), true),
            Destination = Parts(mouvements.Where(m => m.Qte < 0
                && m.Famille != FamilleMouvement.Transfert), false),
            VentesParMois = Mois(mouvements, jour),
            Clients = clients,
            Fournisseurs = fournisseurs,
            Lots = lotLignes,
        };
    }

    /// <summary>
    /// Répartition en couronne d'un ensemble de mouvements par famille : |Qte| agrégé par famille,
    /// familles à quantité nulle exclues, triées par quantité décroissante.
    /// </summary>
    private static List<PartFlux> Parts(IEnumerable<MouvementTrace> ms, bool positif)
    {
        // Sum is taken before Abs, so within one family opposite signs cancel, and a family whose
        // net is zero disappears from the ring.
        var groupes = ms.GroupBy(m => m.Famille)
            .Select(g => (Famille: g.Key, Q: Math.Abs(g.Sum(m => m.Qte))))
            .Where(g => g.Q > 0)
            .ToList();
        // Shares are relative to the sum of families in this set only, so provenance and
        // destination each add up to 1 on their own.
        var total = groupes.Sum(g => g.Q);

        return groupes.OrderByDescending(g => g.Q)
            .Select(g => new PartFlux(
                TraceStock.LibelleFamille(g.Famille),
                g.Q,
                total > 0 ? (double)(g.Q / total) : 0d,
                g.Famille))
            .ToList();
    }

    /// <summary>Barres du graphe : 12 mois glissants finissant au mois courant.
    /// Quantité vendue nette par mois, ramenée à zéro si négative (un mois sans vente = barre nulle).</summary>
    internal static List<BarreMois> Mois(IReadOnlyList<MouvementTrace> mouvements, DateTime jour)
    {
        // First day of the month eleven months back, so the 12 bars end on the current month: for
        // mid-March the range starts on the 1st of the previous April.
        var debut = new DateTime(jour.Year, jour.Month, 1).AddMonths(-(MoisGraphe - 1));
        var parMois = mouvements.Where(m => m.Date >= debut
                && (TraceStock.EstVente(m.Famille) || m.Famille == FamilleMouvement.RetourClient))
            .GroupBy(m => new DateTime(m.Date.Year, m.Date.Month, 1))
            .ToDictionary(g => g.Key, g => -g.Sum(m => m.Qte));

        var donnees = Enumerable.Range(0, MoisGraphe)
            .Select(i => debut.AddMonths(i))
            .Select(mo => (Mois: mo, Q: Math.Max(0m, parMois.TryGetValue(mo, out var q) ? q : 0m)))
            .ToList();
        // Bars are scaled against the tallest month; when every month is 0, every ratio is 0
        // instead of dividing by zero.
        var max = donnees.Max(v => v.Q);
        return donnees.Select(v => new BarreMois(v.Mois, v.Q,
            max > 0 ? (double)(v.Q / max) : 0d)).ToList();
    }

    /// <summary>
    /// Répartition par lot d'entrée : pour chaque lot, origine, quantités reçue/vendue/retournée/perdue,
    /// stock restant, taux d'écoulement, âge et date d'épuisement. Les lots en stock viennent en tête,
    /// puis par péremption ascendante, puis par entrée la plus récente.
    /// </summary>
    internal static List<LotResume> ResumerLots(
        IReadOnlyList<MouvementTrace> mouvements,
        IReadOnlyList<LotSource> lots,
        IReadOnlyDictionary<int, string> depots,
        DateTime jour)
    {
        // Mouvements groupés par lot d'entrée, dans leur ordre d'origine.
        var parLot = mouvements.GroupBy(m => m.LotId)
            .ToDictionary(g => g.Key, g => g.ToList());

        var resultats = new List<LotResume>();
        foreach (var l in lots)
        {
            // A lot with no movements gets an empty list, so its sold, returned and lost
            // quantities come out as 0.
            parLot.TryGetValue(l.Id, out var movs);
            movs ??= new List<MouvementTrace>();
            var vendu = movs.Where(m => TraceStock.EstVente(m.Famille)).Sum(m => -m.Qte);
            var retours = movs.Where(m => m.Famille == FamilleMouvement.RetourClient).Sum(m => m.Qte);
            DateTime? epuise = null;
            // The depletion date is only sought for lots with no stock left; a lot still holding
            // stock keeps Epuise null, so it never enters the average depletion delay.
            if (l.StockActuel <= 0 && movs.Count > 0)
                epuise = movs.LastOrDefault(m => m.SoldeLot <= 0 && m.Qte < 0)?.Date;

            resultats.Add(new LotResume
            {
                LotId = l.Id, CodeBarre = l.CodeBarre, NumeroLot = l.NumeroLot, Expiration = l.Expiration,
                JoursAvantPeremption = l.Expiration is { } fl ? (int?)(fl.Date - jour).TotalDays : null,
                DateEntree = l.DateEntree,
                Origine = l.NatureEntree switch
                {
                    NatureEntree.Fournisseur => l.TypeDocument == TypeEntree.BL ? "BL fournisseur" : "Facture fournisseur",
                    NatureEntree.Inventaire => "Inventaire",
                    NatureEntree.Regularisation => "Régularisation",
                    NatureEntree.AchatClient => "Achat client",
                    NatureEntree.EchangeRecu => "Échange reçu",
                    _ => "Autre",
                },
                Fournisseur = l.Tiers, Piece = l.NumeroPiece,
                Depot = depots.TryGetValue(l.DepotId, out var dn) ? dn : "",
                Recu = l.QteRecue, Vendu = vendu, Retours = retours,
                Pertes = movs.Where(m => TraceStock.EstPerte(m.Famille)).Sum(m => -m.Qte),
                Avoirs = movs.Where(m => m.Famille == FamilleMouvement.Avoir).Sum(m => -m.Qte),
                Stock = l.StockActuel,
                Ecoulement = l.QteRecue > 0 ? Math.Min(1, Math.Max(0,
                    (double)((l.QteRecue - l.StockActuel) / l.QteRecue))) : 0,
                AgeJours = Math.Max(0, (int)(jour - l.DateEntree.Date).TotalDays),
                Epuise = epuise,
                JoursPourEcouler = epuise is { } tE ? Math.Max(0, (int)(tE.Date - l.DateEntree.Date).TotalDays) : null,
                PrixVente = l.PrixVente, CoutUnitaire = l.Net,
                Cloturee = l.DateCloture is not null,
            });
        }
        // Lots en stock en tête, puis par péremption ascendante (sans date en dernier), puis entrée la plus récente.
        return resultats
            .OrderByDescending(r => r.Stock > 0)
            .ThenBy(r => r.Expiration ?? DateTime.MaxValue)
            .ThenByDescending(r => r.DateEntree)
            .ToList();
    }

    /// <summary>Quantité sortie (somme des <c>-Qte</c>) d'un ensemble de mouvements.</summary>
    internal static decimal QuantiteSortie(IEnumerable<MouvementTrace> ms) => ms.Sum(m => -m.Qte);
}

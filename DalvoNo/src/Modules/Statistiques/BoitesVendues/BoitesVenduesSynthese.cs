using System;
using System.Collections.Generic;
using System.Linq;
using DalvoNo.Modules.Statistiques.Synthese;

namespace DalvoNo.Modules.Statistiques.BoitesVendues;

/// <summary>
/// Synthèse automatique de l'analyse « Boîtes vendues ».
///
/// Elle dit ce que l'utilisateur ne voit pas : est-ce qu'on vend plus sans gagner plus,
/// quelles références font l'essentiel du volume, quels tiers pèsent trop lourd — et
/// d'abord si les chiffres totaux concordent avec le détail : on le vérifie, et à défaut
/// on le signale sans rien conclure.
///
/// Pur et sans état : les mêmes données produisent toujours les mêmes phrases.
/// Voir <see cref="SyntheseResultat"/> pour la convention.
/// </summary>
public static class BoitesVenduesSynthese
{
    /// <summary>Écart toléré entre le total et la somme du détail avant de le signaler.</summary>
    public const double ToleranceCoherence = 0.01;

    /// <summary>Part du volume d'un fournisseur qui rend dépendant.</summary>
    public const double PartFournisseurDominante = 60;

    /// <summary>Part du CA d'un client au-delà de laquelle un départ ferait peser sur le comptoir.</summary>
    public const double PartClientDominante = 20;

    /// <summary>Variation en pourcentage à partir de laquelle on la nomme.</summary>
    public const double VariationNotable = 10;

    /// <summary>En dessous de ce volume, un fournisseur n'est pas comparé (taux de marge peu signifiant).</summary>
    public const double PartMinFournisseurCompare = 5;

    /// <summary>Part du CA sans fournisseur au-delà de laquelle l'analyse par fournisseur est biaisée.</summary>
    public const double PartSansFournisseurElevee = 50;

    /// <summary>
    /// Écart de taux de marge à partir duquel un fournisseur est signalé comme moins
    /// rentable que la moyenne (points, pas pourcentage relatif).
    /// </summary>
    public const decimal EcartMargeFournisseur = 5m;

    /// <summary>Écart relatif entre deux montants.</summary>
    private static decimal Ecart(decimal a, decimal b)
    {
        // The larger magnitude is the base, so the result stays in 0..1 whatever the order of
        // arguments, and two zeros give 0 rather than a division by zero. Example: 1000 and 990
        // give 10 / 1000 = 0.01.
        var reference = Math.Max(Math.Abs(a), Math.Abs(b));
        return reference == 0 ? 0 : Math.Abs(a - b) / reference;
    }

    /// <summary>
    /// The plural is chosen on the absolute value before rounding, so 1.6 prints as "2 boîte" and
    /// -3 as "-3 boîtes".
    /// </summary>
    private static string Boites(decimal n) =>
        Fmt.N(Math.Round(n, 0)) + (Math.Abs(n) >= 2 ? " boîtes" : " boîte");

    public static SyntheseResultat Construire(
        TotauxBoites totaux,
        TotauxBoites? comparaison,
        string libelleComparaison,
        IReadOnlyList<BoitesFournisseurRow> fournisseurs,
        IReadOnlyList<BoitesClientRow> clients,
        IReadOnlyList<BoitesProduitRow> produits,
        DateTime du,
        DateTime au,
        string? perimetre = null,
        IReadOnlyList<BoitesDciRow>? dcis = null)
    {
        // Null lists and totals are replaced by empty ones, so everything below can enumerate and
        // sum without null checks.
        var b = new SyntheseBuilder();
        totaux ??= new TotauxBoites();
        fournisseurs ??= new List<BoitesFournisseurRow>();
        clients ??= new List<BoitesClientRow>();
        produits ??= new List<BoitesProduitRow>();

        // --- Aucune vente : pas de phrase analytique, jamais de zéro déguisé ---
        if (totaux.EstVide)
        {
            b.Info(perimetre is null
                ? "Aucune boîte vendue sur la période."
                : $"Aucune boîte vendue sur la période pour {perimetre}.");

            // The comparison period is quoted only for the record; no variation is computed
            // against an empty period.
            if (comparaison is not null && !comparaison.EstVide)
                b.Info($"Pour mémoire, {libelleComparaison} : {Boites(comparaison.Boites)} pour {Fmt.Da(comparaison.CA)}.");

            return b.Construire();
        }

        // --- Cohérence totaux / détail : d'abord, avant de rien conclure ---
        var sommeCaFournisseurs = fournisseurs.Sum(f => f.CA);
        var sommeCaClients = clients.Sum(c => c.CA);

        // The check is skipped when a detail list is empty, because an empty list sums to 0 and
        // would always look inconsistent.
        var incoherenceFournisseurs = fournisseurs.Count > 0 && Ecart(totaux.CA, sommeCaFournisseurs) > (decimal)ToleranceCoherence;
        var incoherenceClients = clients.Count > 0 && Ecart(totaux.CA, sommeCaClients) > (decimal)ToleranceCoherence;

        if (incoherenceFournisseurs || incoherenceClients)
        {
            b.Attention($"Chiffres incohérents : {Fmt.Da(totaux.CA)} au total, {Fmt.Da(sommeCaFournisseurs)} par fournisseur, {Fmt.Da(sommeCaClients)} par client. " +
                        "Aucune conclusion n'est tirée tant que l'écart n'est pas résolu.")
             .Recommander("Lancer « Tout recalculer » dans Contrôles & alertes, puis rouvrir cet écran.");
            // Returning here means no key figure, comparison or alert is produced from figures
            // that disagree with their detail.
            return b.Construire();
        }

        // --- Lecture d'ensemble ---
        var nbJours = (au.Date - du.Date).Days + 1;
        // Both bounds are inclusive: 1 to 31 of the same month gives 30 + 1 = 31 days.
        b.Donnee("Période", $"{du:dd/MM/yyyy} – {au:dd/MM/yyyy} ({Fmt.Pluriel(nbJours, "jour")})");
        if (perimetre is not null) b.Donnee("Filtres", perimetre);

        b.Donnee("Boîtes vendues", Fmt.N(totaux.Boites))
         .Donnee("Chiffre d'affaires", Fmt.Da(totaux.CA))
         .Donnee("Bénéfice", Fmt.Da(totaux.Benefice))
         .Donnee("Taux de marge (bénéfice / CA)", Fmt.Pct(totaux.TauxMarge))
         .Donnee("Prix moyen d'une boîte", Fmt.Da(totaux.PrixMoyenBoite))
         .Donnee("Bénéfice moyen par boîte", Fmt.Da(totaux.BeneficeParBoite))
         .Donnee("Ventes (tickets)", Fmt.N(totaux.NbVentes))
         .Donnee("Produits différents", Fmt.N(totaux.NbProduits))
         .Donnee("Encaissé en espèces", Fmt.Da(totaux.Especes))
         .Donnee("Encaissé par TPE", Fmt.Da(totaux.Tpe))
         .Donnee("Part organisme (CHIFA, payée par la caisse)", Fmt.Da(totaux.PartCaisse))
         .Donnee("Non encaissé à la vente (crédit, reste dû)", Fmt.Da(totaux.NonEncaisse));

        // Principaux fournisseurs, clients, DCI et produits.
        foreach (var f in fournisseurs.Take(10))
            b.Donnee($"Fournisseur {f.Fournisseur}", $"{Boites(f.Boites)}, {Fmt.Da(f.CA)}, bénéfice {Fmt.Da(f.Benefice)}");
        foreach (var c in clients.Take(10))
            b.Donnee($"Client {c.Client}", $"{Boites(c.Boites)}, {Fmt.Da(c.CA)}, bénéfice {Fmt.Da(c.Benefice)}");
        // Rows with DciId 0 are skipped from the listing; they are still counted in the totals.
        foreach (var d in (dcis ?? new List<BoitesDciRow>()).Where(d => d.DciId != 0).Take(10))
            b.Donnee($"DCI {d.Dci}", $"{Boites(d.Boites)}, {Fmt.Da(d.CA)}, {Fmt.Pluriel(d.NbProduits, "marque")}");
        foreach (var p in produits.Take(10))
            b.Donnee($"Produit {p.Produit}", Boites(p.Boites) + ", " + Fmt.Da(p.CA));

        // --- Comparaison à la période équivalente : volume vs bénéfice ---
        if (comparaison is not null && !string.IsNullOrEmpty(libelleComparaison))
        {
            if (comparaison.EstVide)
            {
                b.Info($"Aucune vente sur {libelleComparaison} : pas de point de comparaison.");
            }
            else
            {
                // A variation may be null, and then the volume/profit sentence is skipped entirely
                // while the margin check below still runs.
                var variationBoites = Fmt.Variation(comparaison.Boites, totaux.Boites);
                var variationBenefice = Fmt.Variation(comparaison.Benefice, totaux.Benefice);
                var variationMarge = totaux.TauxMarge - comparaison.TauxMarge;

                b.Donnee($"Boîtes sur {libelleComparaison}", Fmt.N(comparaison.Boites))
                 .Donnee($"Bénéfice sur {libelleComparaison}", Fmt.Da(comparaison.Benefice));

                if (variationBoites is { } vb)
                {
                    if (variationBenefice is { } vbe)
                    {
                        // Branch order matters: the "more volume, less profit" case is tested
                        // before the volume drop, so a rise in boxes with a profit fall is never
                        // reported as stable.
                        if (vb >= VariationNotable && vbe <= -VariationNotable)
                        {
                            b.Attention($"On vend plus mais on gagne moins : {Fmt.Evolution(vb)} de boîtes, mais {Fmt.Evolution(vbe)} de bénéfice par rapport à {libelleComparaison}.")
                             .Recommander("Comparer les prix de vente et les coûts d'achat des produits les plus vendus : une remise fournisseur perdue ou un prix de vente non mis à jour suffit à l'expliquer.", true);
                        }
                        else if (vb >= VariationNotable && vbe >= VariationNotable)
                        {
                            b.Positif($"Activité en hausse : {Fmt.Evolution(vb)} de boîtes et {Fmt.Evolution(vbe)} de bénéfice par rapport à {libelleComparaison}.");
                        }
                        else if (vb >= VariationNotable)
                        {
                            b.Info($"Plus de boîtes vendues : {Fmt.Evolution(vb)} par rapport à {libelleComparaison}, pour {Fmt.Evolution(vbe)} de bénéfice.");
                        }
                        else if (vb <= -VariationNotable)
                        {
                            b.Attention($"Moins de boîtes vendues : {Fmt.Evolution(vb)} par rapport à {libelleComparaison} ({Boites(comparaison.Boites)} → {Boites(totaux.Boites)}).")
                             .Recommander("Repérer dans l'onglet « Par produit » les références qui ont décroché, et vérifier qu'elles n'ont pas été en rupture.");
                        }
                        else
                        {
                            b.Info($"Volume stable par rapport à {libelleComparaison} : {Fmt.Evolution(vb)} de boîtes, {Fmt.Evolution(vbe)} de bénéfice.");
                        }
                    }
                }

                // The margin change is a difference of two rates, so the threshold of 2 is in
                // points, not a relative percentage.
                if (Math.Abs(variationMarge) >= 2)
                {
                    var sens = variationMarge > 0 ? "en hausse" : "en baisse";
                    b.Info($"Taux de marge {sens} de {Fmt.Pct(Math.Abs(variationMarge))} point(s) : {Fmt.Pct(comparaison.TauxMarge)} → {Fmt.Pct(totaux.TauxMarge)}.");
                }
            }
        }

        // --- Encaissements ---
        var encaissements = totaux.Especes + totaux.Tpe;
        // The TPE share is computed over cash plus TPE only, not over the turnover, so the CHIFA
        // part and unpaid amounts do not dilute it.
        if (encaissements > 0)
        {
            var partTpe = Fmt.Part(totaux.Tpe, encaissements);
            b.Info(totaux.Tpe > 0
                ? $"Encaissé au comptoir : {Fmt.Da(totaux.Especes)} en espèces et {Fmt.Da(totaux.Tpe)} par TPE ({Fmt.Pct(partTpe)} de l'encaissé)."
                : $"Encaissé au comptoir : {Fmt.Da(totaux.Especes)}, entièrement en espèces.");
        }

        if (totaux.CA > 0 && totaux.NonEncaisse > 0)
        {
            var partNon = Fmt.Part(totaux.NonEncaisse, totaux.CA);
            // VariationNotable is reused here as a share threshold: 10 % of the turnover left
            // unpaid at the time of sale.
            if (partNon >= VariationNotable)
                b.Info($"{Fmt.Da(totaux.NonEncaisse)} ({Fmt.Pct(partNon)} du CA) n'ont été encaissés ni en espèces ni par TPE au moment de la vente : " +
                       "crédit client, ou ticket modérateur CHIFA versé à part.");
        }

        // --- Ventes à perte ---
        if (totaux.NbLignesAPerte > 0)
        {
            // Examples come from the product detail and are sorted from the largest loss; the list
            // is empty when no product is at a loss overall even though individual lines are, and
            // then no examples are shown.
            var pire = produits.Where(p => p.Benefice < 0).OrderBy(p => p.Benefice).ToList();
            var exemples = pire.Count > 0
                ? " — " + Fmt.Liste(pire.Select(p => $"{p.Produit} ({Fmt.Da(p.Benefice)})"), 3)
                : "";
            b.Alerte($"{Fmt.Pluriel(totaux.NbLignesAPerte, "ligne vendue", "lignes vendues")} sous le coût d'achat, pour {Fmt.Da(totaux.PerteLignes)} de perte{exemples}.")
             .Recommander("Contrôler le prix de vente et le prix d'achat du lot de ces produits : un prix d'achat mal saisi à l'entrée fausse le bénéfice, un prix de vente oublié fait perdre de l'argent à chaque boîte.", true);
        }

        // --- Part des lignes sans fournisseur : analyse par fournisseur biaisée ---
        var fournisseursAttribues = fournisseurs.Where(f => f.CA > 0).ToList();
        // Only rows with a positive turnover are kept, so a supplier-less row with no turnover
        // cannot trigger the notice.
        var sansFournisseur = fournisseursAttribues.FirstOrDefault(f => f.FournisseurId == Guid.Empty);
        if (sansFournisseur is not null && sansFournisseur.PartCA >= PartSansFournisseurElevee)
            b.Info($"{Fmt.Pct(sansFournisseur.PartCA)} du CA vient de lots sans fournisseur (inventaire de reprise, régularisation) : " +
                   "l'analyse par fournisseur ne porte que sur le reste.");

        // --- Concentration fournisseurs et points de marge ---
        var parFournisseur = fournisseursAttribues
            .Where(f => f.FournisseurId != Guid.Empty)
            .OrderByDescending(f => f.Boites)
            .ToList();
        // The volume excludes supplier-less lots, so the top supplier's share is measured against
        // attributed boxes only.
        var volumeFournisseurs = parFournisseur.Sum(f => f.Boites);

        // With a single supplier a 100 % share would be meaningless, so at least two are required.
        if (parFournisseur.Count >= 2 && volumeFournisseurs > 0)
        {
            var premier = parFournisseur[0];
            var partPremier = Fmt.Part(premier.Boites, volumeFournisseurs);

            if (partPremier >= PartFournisseurDominante)
            {
                b.Attention($"{premier.Fournisseur} a fourni {Fmt.Pct(partPremier)} des boîtes vendues (hors lots sans fournisseur).")
                 .Recommander($"S'appuyer sur ce volume pour négocier avec {premier.Fournisseur}, ou mettre un second grossiste en concurrence sur ses produits les plus vendus.");
            }
            else
            {
                b.Info($"Premier fournisseur en boîtes vendues : {premier.Fournisseur}, {Boites(premier.Boites)} ({Fmt.Pct(partPremier)}).");
            }

            // Rentabilité selon le fournisseur : fournisseurs significatifs seulement,
            // sinon le taux de marge d'un fournisseur à 0,3 % du CA n'a aucun poids.
            var significatifs = parFournisseur.Where(f => f.PartCA >= PartMinFournisseurCompare).ToList();
            // The weakest margin is compared with the overall margin, which includes supplier-less
            // lots; EcartMargeFournisseur is in points, for example 25 % against 19 % gives a
            // 6-point gap.
            if (significatifs.Count >= 2)
            {
                var plusFaible = significatifs.OrderBy(f => f.TauxMarge).First();
                if (totaux.TauxMarge - plusFaible.TauxMarge >= EcartMargeFournisseur)
                {
                    b.Info($"Les boîtes de {plusFaible.Fournisseur} rapportent le moins : {Fmt.Pct(plusFaible.TauxMarge)} de marge, " +
                           $"contre {Fmt.Pct(totaux.TauxMarge)} en moyenne, pour {Fmt.Pct(plusFaible.PartCA)} du CA.")
                     .Recommander($"Revoir les remises et unités gratuites obtenues chez {plusFaible.Fournisseur} : à volume égal, quelques points de marge gagnés là rapportent le plus.");
                }
            }
        }

        // --- Concentration clients : les ventes au comptoir sans client ne comptent pas ---
        var clientsReels = clients.Where(c => !c.EstComptoir && c.CA > 0).ToList();
        // The counter row is reported separately and excluded from concentration, since it groups
        // anonymous sales.
        var comptoir = clients.FirstOrDefault(c => c.EstComptoir);

        if (comptoir is not null && totaux.CA > 0)
            b.Info($"Ventes au comptoir sans client : {Fmt.Pct(Fmt.Part(comptoir.CA, totaux.CA))} du CA. {Fmt.Pluriel(clientsReels.Count, "client identifié", "clients identifiés")} pour le reste.");

        if (clientsReels.Count > 0 && totaux.CA > 0)
        {
            var premierClient = clientsReels.OrderByDescending(c => c.CA).First();
            var partClient = Fmt.Part(premierClient.CA, totaux.CA);
            // The share is taken over the full turnover, counter included. A single identified
            // client is not flagged as a dependence.
            if (partClient >= PartClientDominante && clientsReels.Count >= 2)
            {
                b.Attention($"{premierClient.Client} représente à lui seul {Fmt.Pct(partClient)} du CA ({Fmt.Da(premierClient.CA)}, {Boites(premierClient.Boites)}).")
                 .Recommander($"Vérifier le crédit en cours de {premierClient.Client} et ne pas dépendre de ce seul compte : un départ ferait perdre {Fmt.Pct(partClient)} du chiffre.");
            }

            var top5 = clientsReels.OrderByDescending(c => c.CA).Take(5).ToList();
            // The top-5 sentence appears only when there are more than five clients; with five or
            // fewer it would cover all of them.
            if (clientsReels.Count > 5)
                b.Info($"Les 5 premiers clients font {Fmt.Pct(Fmt.Part(top5.Sum(c => c.CA), totaux.CA))} du CA : {Fmt.Liste(top5.Select(c => c.Client), 5)}.");
        }

        return b.Construire();
    }
}

using DalvoNo.Modules.Statistiques.Synthese;

namespace DalvoNo.Modules.Statistiques.Details;

public static class StatsDetailsSynthese
{
    /* Seuils métier, groupés pour rester visibles et modifiables d'un seul endroit. */
    public const double MargeAlerte      = 13;  // marge globale sous laquelle on alerte
    public const double MargeFaible      = 18;  // en dessous, on recommande des remises
    public const double EcartMargeFacture = 5;  // écart de marge facturé/BL qui interpelle
    public const double PartMinSignificative = 2; // % sous lequel une ligne est jugée anecdotique
    public const int    JoursMinCouverture  = 7;  // en deçà, la couverture du stock n'est pas représentative
    public const double CouvertureForte     = 120; // jours de ventes → stock trop immobilisé
    public const double CouvertureFaible    = 10;  // jours de ventes → risque de rupture

    /// <summary>
    /// Synthèse exécutive des statistiques : KPI, répartition des ventes par catégorie,
    /// marges, ventes facturées vs BL, impact de la majoration CNAS, état du stock et
    /// couverture des ventes, avec recommandations. <paramref name="voirMarges"/> reflète
    /// le droit applicatif <c>marge.voir</c> : sans lui, aucun chiffre de bénéfice ni de
    /// marge n'y apparaît (ni dans les recommandations).
    /// </summary>
    public static SyntheseResultat Construire(
        IReadOnlyList<CaDetailGroupe> groupes,
        decimal majorationCnas,
        IReadOnlyList<CaDetailGroupe> stock,
        DateTime du,
        DateTime au,
        bool voirMarges)
    {
        var b = new SyntheseBuilder();
        // A null list is treated as empty. The summary then falls into the "no sales" branch
        // instead of failing.
        groupes ??= [];
        stock ??= [];

        du = du.Date;
        au = au.Date;
        // Reversed bounds are swapped rather than rejected, so the period is always du ≤ au.
        if (au < du) { (du, au) = (au, du); }
        // Both ends count as days: 1st to 30th of a month gives 30. The minimum is 1, so later
        // divisions by nbJours never see zero.
        var nbJours = (au - du).Days + 1;

        // Groupe global : porte la ligne « Total » (Vente directe TTC) de chaque regroupement.
        var global = groupes.FirstOrDefault(g => g.Titre == "Global");
        var total  = Ligne(global, "Total");

        // Catégories = tous les regroupements sauf le global.
        var categories = groupes
            .Where(g => !ReferenceEquals(g, global) && Ligne(g, "Total") is not null)
            .ToList();

        // With no "Total" line or no positive revenue, only the info message and the stock facts
        // are produced. achatPeriode is null there, so no coverage in days is computed.
        if (total is null || total.CA <= 0)
        {
            b.Info($"Aucune vente enregistrée du {du:dd/MM/yyyy} au {au:dd/MM/yyyy}.");
            AjouterStock(b, stock, achatPeriode: null, nbJours, voirMarges);
            return b.Construire();
        }

        // Checked against MargeAlerte and MargeFaible as a percentage of revenue. For example,
        // 15,000 profit on 100,000 of revenue gives 15, which is "modest".
        var margeGlobale = Fmt.Part(total.Benefice, total.CA);

        // --- Faits ---
        b.Donnee("Période", $"{du:dd/MM/yyyy} – {au:dd/MM/yyyy} ({Fmt.Pluriel(nbJours, "jour")})");

        foreach (var g in groupes)
        {
            // Lines with neither revenue nor purchase cost would only add noise to the facts list.
            foreach (var l in g.Lignes.Where(x => x.CA != 0 || x.Achat != 0))
            {
                b.Donnee($"{g.Titre} — {l.Libelle}",
                    $"CA {Fmt.Da(l.CA)}, achat {Fmt.Da(l.Achat)}" +
                    (voirMarges
                        ? $", bénéfice {Fmt.Da(l.Benefice)} ({Fmt.Pct(Fmt.Part(l.Benefice, l.CA))} du CA)"
                        : ""));
            }
        }

        b.Donnee("Majoration CNAS", Fmt.Da(majorationCnas));
        if (voirMarges)
        {
            // A loss takes priority over the margin thresholds. Only one of the four messages is
            // ever emitted.
            if (total.Benefice < 0)
                b.Alerte($"Les ventes de la période sont à perte : bénéfice de {Fmt.Da(total.Benefice)} sur {Fmt.Da(total.CA)} de CA.")
                 .Recommander("Contrôler les prix d'achat saisis sur les entrées (remises, unités gratuites) : un bénéfice négatif vient le plus souvent d'un coût d'achat mal saisi.", true);
            else if (margeGlobale < MargeAlerte)
                b.Alerte($"Marge très faible : {Fmt.Pct(margeGlobale)} du CA ({Fmt.Da(total.Benefice)} de bénéfice).")
                 .Recommander("Vérifier les remises accordées en caisse et les prix de vente de la parapharmacie, puis renégocier les remises des principaux fournisseurs.", true);
            else if (margeGlobale < MargeFaible)
                b.Attention($"Marge modeste : {Fmt.Pct(margeGlobale)} du CA ({Fmt.Da(total.Benefice)} de bénéfice).")
                 .Recommander("Comparer les conditions d'achat (remises, unités gratuites) des fournisseurs dans « Répartition des achats » et revoir les prix de la parapharmacie.", false);
            else
                b.Positif($"Marge saine : {Fmt.Pct(margeGlobale)} du CA, soit {Fmt.Da(total.Benefice)} de bénéfice.");
        }

        // --- Catégories : répartition du chiffre d'affaire ---
        var repartition = categories
            .Select(g => (Groupe: g, Ligne: Ligne(g, "Total")!))
            .Where(x => Fmt.Part(x.Ligne.CA, total.CA) >= PartMinSignificative)
            .ToList();
        if (repartition.Count > 0)
            b.Info("Répartition du CA : " + Fmt.Liste(
                repartition.OrderByDescending(x => x.Ligne.CA)
                           .Select(x => $"{x.Groupe.Titre} {Fmt.Pct(Fmt.Part(x.Ligne.CA, total.CA))}"), 5) + ".");

        // Only categories above PartMinSignificative are checked, so a tiny category with no cost
        // does not raise a warning.
        var sansAchat = repartition.Where(x => x.Ligne.CA > 0 && x.Ligne.Achat <= 0).ToList();
        if (sansAchat.Count > 0)
            b.Attention("Coût d'achat nul pour " + Fmt.Liste(
                    sansAchat.Select(x => $"{x.Groupe.Titre} ({Fmt.Da(x.Ligne.CA)} de CA)"), 5) +
                " : ces ventes n'ont pas de prix d'achat connu.")
             .Recommander("Renseigner le prix d'achat des produits concernés sur leurs entrées : sans lui, le bénéfice affiché est surestimé.", false);

        if (voirMarges)
        {
            var enPerte = repartition.Where(x => x.Ligne.Benefice < 0).ToList();
            // When the whole period is already at a loss, the global alert above covers it, so the
            // per-category list is suppressed.
            if (enPerte.Count > 0 && total.Benefice >= 0)
                b.Alerte("Vendu à perte : " + Fmt.Liste(
                        enPerte.Select(x => $"{x.Groupe.Titre} ({Fmt.Da(x.Ligne.Benefice)})"), 5) + ".")
                 .Recommander("Comparer prix de vente et prix d'achat des produits de cette catégorie : une vente sous le coût vient d'un prix mal saisi ou d'un lot acheté trop cher.", true);

            // La parapharmacie a des prix de vente libres : c'est le levier de marge le plus simple.
            var para = repartition.FirstOrDefault(x => x.Groupe.Titre == "Parapharmacie");
            var med  = repartition.FirstOrDefault(x => x.Groupe.Titre == "Médicament");
            // FirstOrDefault on a tuple yields a default tuple whose Ligne is null. That null
            // check is what detects a missing category. A loss-making parapharmacie is already
            // reported above.
            if (para.Ligne is not null && med.Ligne is not null && para.Ligne.Benefice >= 0)
            {
                var margePara = Fmt.Part(para.Ligne.Benefice, para.Ligne.CA);
                var margeMed  = Fmt.Part(med.Ligne.Benefice, med.Ligne.CA);
                if (margePara < margeMed)
                    b.Attention($"La parapharmacie marge moins que le médicament ({Fmt.Pct(margePara)} contre {Fmt.Pct(margeMed)} du CA).")
                     .Recommander("Revoir les prix de vente de la parapharmacie : ils sont libres et devraient dégager plus de marge que le médicament.", false);
            }
        }

        // --- Ventes facturées vs BL / tickets ---
        var facture = Ligne(global, "Facturé");
        var bl      = Ligne(global, "BL");
        if (facture is { CA: > 0 })
        {
            // The invoiced share is measured against the global total, not against invoiced plus
            // BL.
            var partFacture = Fmt.Part(facture.CA, total.CA);
            b.Info($"Ventes facturées : {Fmt.Da(facture.CA)}, soit {Fmt.Pct(partFacture)} du CA ; le reste passe en BL / ticket.");

            if (voirMarges && bl is { CA: > 0 } && partFacture >= PartMinSignificative)
            {
                var margeFacture = Fmt.Part(facture.Benefice, facture.CA);
                var margeBl      = Fmt.Part(bl.Benefice, bl.CA);
                // Warns only when the gap reaches EcartMargeFacture points. For example, invoiced
                // 10 and BL 16 gives 10 ≤ 11, so it warns; invoiced 12 and BL 16 does not.
                if (margeFacture <= margeBl - EcartMargeFacture)
                    b.Attention($"Les ventes facturées margent nettement moins que les ventes en BL ({Fmt.Pct(margeFacture)} contre {Fmt.Pct(margeBl)} du CA).")
                     .Recommander("Revoir les remises consenties aux clients facturés (collectivités, conventions) : elles absorbent une grande partie de la marge.", false);
            }
        }

        // --- Impact majoration CNAS ---
        var module = groupes.FirstOrDefault(g => g.Titre == "Médicament");
        var ligneMed = Ligne(module, "Total");
        // The missing-fee hint is shown only when medicines actually sold. A pharmacy without
        // medicine sales gets no message.
        if (majorationCnas > 0)
        {
            // The share is taken over profit plus the fee. For example, a 20,000 fee and 80,000 of
            // profit gives 20 %. It is hidden when profit ≤ 0, because the ratio would be
            // meaningless.
            var part = voirMarges && total.Benefice > 0
                ? $", soit {Fmt.Pct(Fmt.Part(majorationCnas, total.Benefice + majorationCnas))} du bénéfice majoration comprise"
                : "";
            b.Info($"La majoration CNAS (honoraire CHIFA) apporte {Fmt.Da(majorationCnas)}{part}.");
        }
        else if (ligneMed is { CA: > 0 })
        {
            b.Info("Aucune majoration CNAS sur la période.")
             .Recommander("Si l'officine facture en tiers payant CHIFA, vérifier que la base CHIFA du poste est bien connectée : sans elle, l'honoraire n'apparaît pas ici.", false);
        }

        // Coverage is based on the purchase cost of the period's sales, so it compares with stock
        // valued at purchase price.
        AjouterStock(b, stock, achatPeriode: total.Achat, nbJours, voirMarges);
        return b.Construire();
    }

    /// <summary>Faits et recommandations sur l'état du stock courant et sa couverture des ventes.</summary>
    private static void AjouterStock(SyntheseBuilder b, IReadOnlyList<CaDetailGroupe> stock, decimal? achatPeriode, int nbJours, bool voirMarges)
    {
        var global   = stock.FirstOrDefault(g => g.Titre == "Global");
        var stockGbl = Ligne(global, "Total");
        // Without a stock total that has a positive purchase value, no stock fact is emitted at
        // all. This also protects the coverage division from meaningless results.
        if (stockGbl is null || stockGbl.Achat <= 0) return;

        // Sans marge.voir : valeurs du stock et couverture en jours de ventes uniquement ;
        // pas de bénéfice latent ni de contrôle de valorisation, ni dans les recommandations.
        b.Donnee("Stock courant au prix d'achat", Fmt.Da(stockGbl.Achat))
         .Donnee("Stock courant au prix de vente", Fmt.Da(stockGbl.CA));
        if (voirMarges)
            b.Donnee("Bénéfice latent du stock", Fmt.Da(stockGbl.Benefice));

        // Stock valorisé sous le coût d'achat : la marge latente est déjà négative.
        if (voirMarges)
        {
        // The global group is excluded, so only categories are listed. Groups without a "Total"
        // line or with zero cost are ignored.
        var valeursNegatives = stock
            .Where(g => !ReferenceEquals(g, global))
            .Select(g => (Groupe: g, Ligne: Ligne(g, "Total")))
            .Where(x => x.Ligne is not null && x.Ligne.Achat > 0 && x.Ligne.Benefice < 0)
            .ToList();
        if (valeursNegatives.Count > 0)
            b.Alerte("Stock valorisé sous son coût d'achat : " + Fmt.Liste(
                    valeursNegatives.Select(x => $"{x.Groupe.Titre} ({Fmt.Da(x.Ligne!.Benefice)})"), 5) + ".")
             .Recommander("Rechercher les lots dont le prix de vente est inférieur au prix d'achat (onglet « Stock détaillé ») et corriger le prix avant de les vendre.", true);
        }

        // Couverture : combien de jours de ventes représente le stock actuel (au prix d'achat).
        if (achatPeriode is > 0 && nbJours >= JoursMinCouverture)
        {
            var venteMensuelle = achatPeriode.Value / nbJours;
            // For example, 600,000 of purchase cost over 30 days gives 20,000 per day. A stock of
            // 300,000 then covers 15 days, which is between CouvertureFaible and CouvertureForte.
            var jours = (double)(stockGbl.Achat / venteMensuelle);
            b.Donnee("Couverture du stock", $"{Fmt.N(jours)} jours de ventes");
            if (jours >= CouvertureForte)
                b.Attention($"Le stock ({Fmt.Da(stockGbl.Achat)} au prix d'achat) représente environ {Fmt.N(jours)} jours de ventes : c'est de la trésorerie immobilisée.")
                 .Recommander("Réduire les commandes sur les produits à rotation lente et repérer les lots proches de la péremption dans « Stock & Péremption ».", false);
            else if (jours < CouvertureFaible)
                b.Attention($"Le stock ne couvre qu'environ {Fmt.N(jours)} jours de ventes : risque de ruptures.")
                 .Recommander("Relever les seuils de commande des produits les plus vendus (onglet par produit de « Chiffre d'affaire »).", false);
            else
                b.Info($"Le stock couvre environ {Fmt.N(jours)} jours de ventes.");
        }
    }

    /// <summary>
    /// Returns null when the group is missing, its lines are null, or no line matches exactly
    /// (case-sensitive).
    /// </summary>
    private static CaDetailLigne? Ligne(CaDetailGroupe? groupe, string libelle)
        => groupe?.Lignes?.FirstOrDefault(l => l.Libelle == libelle);
}

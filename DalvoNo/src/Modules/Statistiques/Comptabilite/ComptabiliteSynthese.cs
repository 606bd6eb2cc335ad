/*
 * Builds a list of findings for the accounting tab from the VAT return, sales VAT bands,
 * cash-invoice stamp duties and the purchase journal. Nulls are first replaced with empty data,
 * and a fully empty period ends early with a single info line. Otherwise key figures are recorded,
 * then independent checks each add a warning, info or recommendation to one shared builder. The
 * builder's result is returned at the end. A positive line is added only when the journal is
 * non-empty and none of the journal or band checks fired.
 */
using DalvoNo.Modules.Statistiques.Synthese;

namespace DalvoNo.Modules.Statistiques.Comptabilite;

/// <summary>
/// Synthèse analytique de l'onglet COMPTABILITÉ.
///
/// Cette synthèse relit l'essentiel du formulaire (ventes taxées, achats taxés, factures
/// espèces) et signale les bandes de ventes sans TVA, les taux incohérents et les pièces
/// du journal des achats sans NIF.
/// </summary>
public static class ComptabiliteSynthese
{
    /// <summary>Écart admis entre la TVA calculée et le taux affiché sur le bandeau.</summary>
    public const double ToleranceTauxPoints = 1.0;
    /// <summary>Au-dessus, la TVA d'un achat dépasse le taux normal : erreur de saisie probable.</summary>
    public const double TauxAchatMaximal = 20.0;
    /// <summary>Droits de timbre rapportés aux espèces dépassant ce taux : barème faux.</summary>
    public const double TauxTimbreMaximal = 2.1;
    /// <summary>Durée de période à partir de laquelle l'absence de tout achat est signalée.</summary>
    public const int JoursSansAchatSignificatifs = 7;
    /// <summary>Base HT à partir de laquelle une bande de TVA est contrôlée.</summary>
    public static readonly decimal BaseMinimaleControle = 1000m;
    /// <summary>Facture espèces moyenne en dessous de laquelle un timbre à zéro est plausible.</summary>
    public static readonly decimal SeuilExonerationTimbre = 300m;

    /// <summary>
    /// Each argument may be null and is then treated as empty; aujourdhui is only used to tell
    /// whether the period is still open.
    /// </summary>
    public static SyntheseResultat Construire(
        DeclarationTva tva,
        IReadOnlyList<BandeTva> bandes,
        RegistreTimbre timbres,
        IReadOnlyList<JournalAchatLigne> journal,
        DateTime du,
        DateTime au,
        DateTime aujourdhui)
    {
        // Every finding in the method is added to this one builder, so the order of the checks
        // below is the order they are added in.
        var s = new SyntheseBuilder();
        // Defaults let every later check read counts and sums without null tests.
        tva   ??= new DeclarationTva();
        bandes ??= Array.Empty<BandeTva>();
        timbres ??= new RegistreTimbre();
        journal ??= Array.Empty<JournalAchatLigne>();

        var baseHtVentes = bandes.Sum(x => x.BaseHt);
        // The stamp register counts here only through NbFactures, so a register with cash amounts
        // but zero invoices still counts as empty.
        bool vide = tva.Collectee == 0 && tva.Deductible == 0 && baseHtVentes == 0
                    && journal.Count == 0 && timbres.NbFactures == 0;
        if (vide)
        {
            s.Info("Aucune vente, aucun achat ni facture espèces enregistré sur la période.");
            // Returning here skips all key figures, so an empty period yields only the single info
            // line.
            return s.Construire();
        }

        // Les avoirs sont recensés à part pour la revue, sans les sortir du journal.
        var achats  = journal.Where(l => !l.EstAvoir).ToList();
        // Some checks below read achats and others the whole journal (credit notes included),
        // which changes their counts.
        var avoirs  = journal.Where(l => l.EstAvoir).ToList();

        // ── Lecture d'ensemble — TVA collectée / déductible / nette
        s.Donnee("Période", $"{du:dd/MM/yyyy} – {au:dd/MM/yyyy}")
         .Donnee("TVA collectée", Fmt.Da(tva.Collectee))
         .Donnee("TVA déductible", Fmt.Da(tva.Deductible))
         .Donnee("TVA nette", $"{Fmt.Da(tva.Nette)} ({tva.SensStr})")
         .Donnee("Base HT des ventes", Fmt.Da(baseHtVentes));
        // Only the first eight bands are listed as key figures, in the order given; all bands
        // still feed the checks.
        foreach (var b in bandes.Take(8))
            s.Donnee($"Bande {b.Libelle} ({b.TauxStr})", $"base {Fmt.Da(b.BaseHt)}, TVA {Fmt.Da(b.Tva)}");
        s.Donnee("Pièces d'achat", $"{Fmt.N(achats.Count)} pour {Fmt.Da(achats.Sum(l => l.Ttc))} net à payer")
         .Donnee("Avoirs", $"{Fmt.N(avoirs.Count)} pour {Fmt.Da(avoirs.Sum(l => l.Ttc))}")
         .Donnee("Factures espèces", Fmt.N(timbres.NbFactures))
         .Donnee("Montant TTC espèces", Fmt.Da(timbres.MontantTtcEspeces))
         .Donnee("Droit de timbre", Fmt.Da(timbres.MontantTimbres));
        // Purchases are grouped by supplier, with a missing name shown as "—". The five largest by
        // total TTC are listed.
        foreach (var (frs, ttc, nb) in achats.GroupBy(l => l.Fournisseur ?? "—")
                                             .Select(g => (Frs: g.Key, Ttc: g.Sum(l => l.Ttc), Nb: g.Count()))
                                             .OrderByDescending(x => x.Ttc).Take(5))
        {
            s.Donnee($"Achats {frs}", $"{Fmt.Da(ttc)} ({Fmt.Pluriel(nb, "pièce")})");
        }

        // A period ending today or later is flagged as partial; this is informational and does not
        // stop the checks.
        if (au.Date >= aujourdhui.Date)
        {
            s.Info($"La période s'arrête au {aujourdhui:dd/MM/yyyy} : les montants sont partiels tant que le mois n'est pas clos.")
             .Recommander("Attendre la fin du mois (et la saisie de toutes les factures reçues) avant de reporter ces montants.", prioritaire: false);
        }

        // ── Solde de TVA
        if (tva.Collectee != 0 || tva.Deductible != 0)
        {
            // When VAT is not payable, the credit is shown as -Nette, so a Nette of -500 displays
            // as a 500 credit.
            if (tva.EstAPayer)
            {
                s.Info($"TVA collectée {Fmt.Da(tva.Collectee)}, TVA déductible {Fmt.Da(tva.Deductible)} : solde de {Fmt.Da(tva.Nette)} (TVA à payer).");
            }
            else
            {
                s.Info($"TVA déductible ({Fmt.Da(tva.Deductible)}) supérieure à la TVA collectée ({Fmt.Da(tva.Collectee)}) : crédit de {Fmt.Da(-tva.Nette)}.")
                 .Recommander("Relire dans le journal des achats les pièces à forte TVA pour écarter une erreur de saisie avant de transmettre ces chiffres au comptable.", prioritaire: false);
            }
        }
        // This is checked apart from the balance above, so a negative deductible can raise both
        // the credit info and this warning.
        if (tva.Deductible < 0)
            s.Attention($"TVA déductible négative ({Fmt.Da(tva.Deductible)}) : les avoirs de la période dépassent les achats taxés.")
             .Recommander("Vérifier la date et le montant des avoirs de la période dans le journal des achats.", prioritaire: false);

        // ── TVA incohérente avec le taux affiché sur le bandeau
        var incoherentes = bandes.Where(x => x.BaseHt >= BaseMinimaleControle)
            .Where(x => Math.Abs(Fmt.Part(x.Tva, x.BaseHt) - (double)(x.Taux * 100)) > ToleranceTauxPoints)
            .ToList();
        // Only bands with a base of at least 1000 are compared. The test treats Part as percentage
        // points against Taux×100, allowed 1 point apart. If Part gives 100×Tva/BaseHt, a base of
        // 10,000 with 2,100 VAT at a displayed rate of 0.19 gives 21 against 19: a 2-point gap, so
        // the band is flagged.
        if (incoherentes.Count > 0)
            s.Attention("TVA incohérente avec le taux affiché sur " + Fmt.Liste(incoherentes.Select(x => $"{x.Libelle} ({x.TauxStr} affiché, {Fmt.Pct(Fmt.Part(x.Tva, x.BaseHt))} calculé)"), 3) + ".")
             .Recommander("Contrôler le taux de TVA sur la fiche des produits concernés, puis faire vérifier les ventes de la période par le comptable.", prioritaire: false);

        // ── Parapharmacie vendue sans TVA
        var paraSansTva = bandes.Where(x => x.Taux == 0 && x.BaseHt >= BaseMinimaleControle
                                          && (x.Libelle ?? "").StartsWith("Parapharmacie", StringComparison.OrdinalIgnoreCase)).ToList();
        // This only matches zero-rate bands of at least 1000 whose label starts with
        // "Parapharmacie", ignoring case.
        if (paraSansTva.Count > 0)
            s.Attention($"{Fmt.Da(paraSansTva.Sum(x => x.BaseHt))} de ventes de parapharmacie sans TVA sur la période.")
             .Recommander("Vérifier le taux de TVA des produits de parapharmacie vendus sans TVA : un taux manquant sur la fiche produit se répercute sur la TVA collectée.", prioritaire: false);

        // ── Catégorie inconnue / ventes non rattachées
        var inconnues = bandes.Where(x => (x.Libelle ?? "").StartsWith("Inconnu", StringComparison.OrdinalIgnoreCase)
                                          && x.BaseHt > 0).ToList();
        // Unlike the other band checks, any positive base counts here, with no minimum.
        if (inconnues.Count > 0)
            s.Attention($"{Fmt.Da(inconnues.Sum(x => x.BaseHt))} de ventes rattachées à une catégorie de produit inconnue.")
             .Recommander("Identifier ces ventes dans « Contrôles & alertes » avant d'utiliser le bloc TVA.", prioritaire: false);

        // ── Journal des achats applicables à la synthèse
        if (journal.Count == 0 && baseHtVentes > 0
            && (au.Date - du.Date).TotalDays >= JoursSansAchatSignificatifs)
        {
            // This needs at least seven days between du and au: the 1st to the 8th qualifies, the
            // 1st to the 7th does not. An empty journal over a shorter period gets neither this
            // warning nor the info below.
            s.Attention("Aucune pièce d'achat enregistrée sur la période alors que des ventes existent.")
             .Recommander("Vérifier que les factures fournisseurs de la période ont bien été saisies en entrées de stock.", prioritaire: false);
        }
        else if (journal.Count > 0)
        {
            // The credit-note clause is added only when there are credit notes, so the sentence
            // always ends with a full stop.
            s.Info($"Journal des achats : {Fmt.Pluriel(achats.Count, "pièce")} pour {Fmt.Da(achats.Sum(l => l.Ttc))} net à payer"
                   + (avoirs.Count > 0 ? $", et {Fmt.Pluriel(avoirs.Count, "avoir")} pour {Fmt.Da(avoirs.Sum(l => l.Ttc))}." : "."));
        }

        // ── Pièces du journal sans NIF fournisseur
        var sansNif = journal.Where(l => string.IsNullOrWhiteSpace(l.Nif)).ToList();
        if (sansNif.Count > 0)
        {
            // Each supplier name is listed once, and only the first four are named in the message.
            var frsSansNif = sansNif.Select(l => l.Fournisseur ?? "—").Distinct().ToList();
            s.Attention($"{Fmt.Pluriel(sansNif.Count, "pièce")} du journal sans NIF fournisseur ({Fmt.Liste(frsSansNif, 4)}).")
             .Recommander("Compléter le NIF sur la fiche de ces fournisseurs : le journal des achats le reprend à chaque pièce.", prioritaire: false);
        }
        // "—" counts as missing because it is the placeholder that null names become in the
        // listings above.
        var sansFrs = journal.Count(l => string.IsNullOrWhiteSpace(l.Fournisseur) || l.Fournisseur == "—");
        if (sansFrs > 0)
            s.Attention($"{Fmt.Pluriel(sansFrs, "pièce")} du journal sans fournisseur identifié.");

        // ── Pièces à montant TTC ou HT nul / TVA incohérente avec le HT
        var montantsNuls = achats.Where(l => l.Ht <= 0 || l.Ttc <= 0).ToList();
        // Credit notes are left out here, so their amounts are not counted as zero or negative
        // purchases.
        if (montantsNuls.Count > 0)
            s.Attention($"{Fmt.Pluriel(montantsNuls.Count, "pièce")} d'achat à montant nul ou négatif ({Fmt.Liste(montantsNuls.Select(l => l.Fournisseur + " du " + l.Date), 3)}).")
             .Recommander("Reprendre ces entrées : prix d'achat manquants ou quantités à zéro faussent le journal et la TVA déductible.", prioritaire: false);
        // Ht > 0 keeps Part from dividing by zero. This runs over the whole journal, so credit
        // notes with a positive HT are checked as well.
        var tvaForte = journal.Where(l => l.Ht > 0 && Fmt.Part(l.Tva, l.Ht) > TauxAchatMaximal).ToList();
        if (tvaForte.Count > 0)
            s.Attention($"{Fmt.Pluriel(tvaForte.Count, "pièce")} dont la TVA dépasse {Fmt.Pct(TauxAchatMaximal)} du HT ({Fmt.Liste(tvaForte.Select(l => l.Fournisseur + " du " + l.Date), 3)}).")
             .Recommander("Comparer ces pièces à la facture papier : une TVA supérieure au taux normal vient d'une erreur de saisie.", prioritaire: false);

        // ── Droits de timbre
        if (timbres.NbFactures > 0 && timbres.MontantTtcEspeces > 0)
        {
            // The outer test ensures MontantTtcEspeces is positive before it is used as a divisor.
            var txTimbre = Fmt.Part(timbres.MontantTimbres, timbres.MontantTtcEspeces);
            // NbFactures is above zero here, so the average is defined: 20 invoices for 9,000 give
            // 450.
            var moyEspece = timbres.MontantTtcEspeces / timbres.NbFactures;
            // The zero-stamp test comes before the rate test. With 20 invoices for 5,000 (average
            // 250, under 300), a zero stamp falls through and ends as the plain info line.
            if (timbres.MontantTimbres == 0 && moyEspece > SeuilExonerationTimbre)
            {
                s.Attention($"{Fmt.Pluriel(timbres.NbFactures, "facture")} espèces pour {Fmt.Da(timbres.MontantTtcEspeces)} (moyenne {Fmt.Da(moyEspece)}) sans aucun droit de timbre calculé.")
                 .Recommander("Ouvrir quelques factures espèces de la période pour vérifier que le timbre y figure.", prioritaire: false);
            }
            else if (txTimbre > TauxTimbreMaximal)
            {
                // This is reached only when the stamp rate is above 2.1 and the zero-stamp case
                // did not apply.
                s.Attention($"Droit de timbre de {Fmt.Da(timbres.MontantTimbres)}, soit {Fmt.Pct(txTimbre)} du TTC espèces : plus que le barème affiché ne le permet.")
                 .Recommander("Vérifier le montant du timbre sur les factures espèces de la période.", prioritaire: false);
            }
            else
            {
                s.Info($"Droit de timbre : {Fmt.Da(timbres.MontantTimbres)} sur {Fmt.Pluriel(timbres.NbFactures, "facture")} espèces ({Fmt.Da(timbres.MontantTtcEspeces)} TTC).");
            }
        }
        else if (baseHtVentes > 0)
        {
            // This is said only when sales exist; a period with no sales and no cash invoices adds
            // nothing here.
            s.Info("Aucune facture de vente au comptant espèces sur la période : pas de droit de timbre enregistré.");
        }

        // Besides the journal checks, this also requires that no sales band was found incoherent.
        if (journal.Count > 0 && sansNif.Count == 0 && sansFrs == 0
            && montantsNuls.Count == 0 && tvaForte.Count == 0 && incoherentes.Count == 0)
        {
            s.Positif("Journal des achats complet : chaque pièce porte un fournisseur, un NIF et une TVA cohérente.");
        }

        // Every path that passes the empty-period test ends here.
        return s.Construire();
    }
}

/*
 * Turns cash-register figures, per-session gaps and per-employee gap summaries into a
 * SyntheseResultat of findings, recommendations and key figures. Construire replaces null inputs
 * with empty values and returns a single Info line when the period is empty. Otherwise it records
 * the key figures first, then adds findings on net flow, customer credit, cumulative shortfalls,
 * individual and recurring shortfalls, surpluses and uncounted sessions. The public constants
 * above set every threshold. Since SyntheseBuilder sorts findings by level and then by insertion
 * order, the order of the calls below decides display order within a level.
 */
using DalvoNo.Modules.Statistiques.Synthese;

namespace DalvoNo.Modules.Statistiques.Tresorerie;

/// <summary>
/// Synthèse trésorerie pure — les écarts de caisse et le numéraire manquant sont de
/// l'argent que la pharmacie ne récupère pas : ici ils sont rapprochés des sessions
/// qui sont des irrégularités (sans comptage) et des employés qui reviennent.
/// Les seuils sont des conventions métier, déclarées ci-dessous.
/// </summary>
public static class TresorerieSynthese
{
    /// <summary>Nombre de sessions d'un employé avec manquant au-delà de l'écart significatif pour signaler une récurrence.</summary>
    public const int RepetitionsAlerte = 3;

    /// <summary>Part du crédit accordé aux clients, en % des encaissements, au-delà de laquelle il est signalé.</summary>
    public const double PartCreditForte = 15.0;

    /// <summary>Écart en valeur absolue à partir duquel une session est signalée comme significative.</summary>
    public static readonly decimal EcartSignificatif = 500m;

    /// <summary>Manquant cumulé de la période à partir duquel l'alerte est remontée.</summary>
    public static readonly decimal ManquantsAlerte = 10000m;

    /// <summary>
    /// Any of the three arguments may be null; each is replaced by an empty value before use.
    /// </summary>
    public static SyntheseResultat Construire(
        TresorerieKpis kpis,
        IReadOnlyList<EcartSession> sessions,
        IReadOnlyList<EcartEmploye> employes)
    {
        var b = new SyntheseBuilder();
        kpis ??= new TresorerieKpis();
        sessions ??= Array.Empty<EcartSession>();
        employes ??= Array.Empty<EcartEmploye>();

        // Employee summaries are not checked here, so a period with no cash flow, no credit and no
        // session yields only this line, with no key figures.
        if (kpis.Encaissements == 0 && kpis.Decaissements == 0 && kpis.CreditAccorde == 0 && sessions.Count == 0)
        {
            b.Info("Aucune opération de caisse ni clôture de session sur la période.");
            return b.Construire();
        }

        // Sessions closed without a count are kept apart and never classified as shortfall or
        // surplus.
        var comptees = sessions.Where(s => !s.SansComptage).ToList();
        var sansComptage = sessions.Where(s => s.SansComptage).ToList();
        // A gap qualifies once its magnitude reaches EcartSignificatif: −500 counts, −499.99 does
        // not. Sorting most-negative first makes the later Take(3) pick the largest shortfalls.
        var manquants = comptees.Where(s => s.Ecart <= -EcartSignificatif).OrderBy(s => s.Ecart).ToList();
        // Surpluses are sorted largest first, mirroring the shortfall list.
        var excedents = comptees.Where(s => s.Ecart >= EcartSignificatif).OrderByDescending(s => s.Ecart).ToList();

        // KPI résumés.
        b.Donnee("Encaissements", Fmt.Da(kpis.Encaissements))
         .Donnee("dont TPE (carte)", Fmt.Da(kpis.EncaissementsTpe))
         .Donnee("Décaissements (espèces sorties du tiroir)", Fmt.Da(kpis.Decaissements))
         .Donnee("Flux net", Fmt.Da(kpis.FluxNet))
         .Donnee("Crédit accordé aux clients", Fmt.Da(kpis.CreditAccorde))
         .Donnee("Sessions clôturées comptées", Fmt.N(kpis.NbSessions))
         .Donnee("Écart de caisse total", Fmt.Da(kpis.EcartTotal))
         .Donnee("Manquants", Fmt.Da(kpis.Manquants))
         .Donnee("Excédents", Fmt.Da(kpis.Excedents))
         .Donnee("Sessions sans comptage", Fmt.N(sansComptage.Count))
         .Donnee("Sessions avec manquant ≥ " + Fmt.Da(EcartSignificatif), Fmt.N(manquants.Count));

        // Only the first ten employees, in the order supplied, get a key-figure line.
        foreach (var e in employes.Take(10))
            b.Donnee($"Écart employé {e.Employe}",
                $"{Fmt.Da(e.EcartTotal)} sur {Fmt.Pluriel(e.NbSessions, "session")} (moyenne {Fmt.Da(e.EcartMoyen)})");

        // Flux de la période.
        if (kpis.Encaissements > 0 || kpis.Decaissements > 0)
        {
            // A negative net flow gets an Attention and a recommendation in place of the neutral
            // Info summary.
            if (kpis.FluxNet < 0)
            {
                b.Attention($"Plus d'espèces sorties du tiroir ({Fmt.Da(kpis.Decaissements)}) que d'encaissements " +
                            $"({Fmt.Da(kpis.Encaissements)}) : flux net de {Fmt.Da(kpis.FluxNet)}.")
                 .Recommander("Revoir les retraits et retours au comptoir de la période : chaque sortie " +
                              "d'espèces doit avoir un motif et un justificatif.");
            }
            else
            {
                // Card share of takings; for example 300 000 by card out of 1 200 000 gives 25,
                // shown as « 25 % ».
                var partTpe = Fmt.Part(kpis.EncaissementsTpe, kpis.Encaissements);
                b.Info($"Encaissements de {Fmt.Da(kpis.Encaissements)}" +
                       (kpis.EncaissementsTpe > 0 ? $" (dont {Fmt.Pct(partTpe)} par carte)" : "") +
                       $", décaissements de {Fmt.Da(kpis.Decaissements)} : flux net de {Fmt.Da(kpis.FluxNet)}.");
            }
        }

        // Both amounts must be positive, so the share is never computed against zero takings.
        if (kpis.CreditAccorde > 0 && kpis.Encaissements > 0)
        {
            var partCredit = Fmt.Part(kpis.CreditAccorde, kpis.Encaissements);
            // For example 180 000 of credit on 1 000 000 of takings gives 18, which reaches the
            // threshold of 15 and raises an Attention.
            if (partCredit >= PartCreditForte)
                b.Attention($"Le crédit laissé aux clients ({Fmt.Da(kpis.CreditAccorde)}) représente " +
                            $"{Fmt.Pct(partCredit)} des encaissements de la période.")
                 .Recommander("Relancer les clients débiteurs et vérifier les dépassements de plafond " +
                              "dans « Clients & Fournisseurs ».");
        }

        // Écarts de caisse.
        if (kpis.Manquants >= ManquantsAlerte)
            b.Alerte($"Manquants de caisse cumulés : {Fmt.Da(kpis.Manquants)} sur {Fmt.Pluriel(kpis.NbSessions, "session")}.")
             .Recommander("Compter le tiroir à chaque clôture en présence du vendeur et rapprocher tout " +
                          "manquant des opérations de la session le jour même.", prioritaire: true);

        if (manquants.Count > 0)
        {
            // These are the three largest shortfalls because of the earlier sort. With a maximum
            // of 3, Liste never appends « et N autres ».
            var exemples = manquants.Take(3)
                .Select(s => $"{s.Date} ({s.Employe}, {Fmt.Da(s.Ecart)})");
            b.Attention($"{Fmt.Pluriel(manquants.Count, "session")} avec un manquant d'au moins {Fmt.Da(EcartSignificatif)}, " +
                        $"dont {Fmt.Liste(exemples, 3)}.");
        }

        // Employés récurrents en manquants.
        var recurrents = manquants
            .GroupBy(s => s.Employe ?? "")
            .Where(g => g.Count() >= RepetitionsAlerte)
            .OrderByDescending(g => g.Count())
            .ToList();
        // Shortfalls are grouped by employee name, with null read as "". Each group of at least
        // three sessions gets an Alerte and a priority recommendation. The summed Ecart is
        // negative, so the total is shown with its sign.
        foreach (var g in recurrents)
            b.Alerte($"Manquants répétés pour {g.Key} : {Fmt.Pluriel(g.Count(), "session")} à au moins " +
                     $"{Fmt.Da(EcartSignificatif)} de manquant, {Fmt.Da(g.Sum(s => s.Ecart))} au total.")
             .Recommander($"Contrôler les sessions de {g.Key} : recompter le fond de caisse avec lui à " +
                          $"l'ouverture et à la clôture, et vérifier ses retours et ventes annulées.",
                 prioritaire: true);

        // Autres employés à écart moyen négatif, non déjà signalés.
        var dejaSignales = new HashSet<string>(recurrents.Select(g => g.Key));
        // Picks employees averaging at least 500 short over at least three sessions. Names are
        // matched on the same null-to-"" key as the recurring groups, so nobody is reported twice.
        var employesAMoyenneNegative = employes
            .Where(e => e.NbSessions >= RepetitionsAlerte && e.EcartMoyen <= -EcartSignificatif
                        && !dejaSignales.Contains(e.Employe ?? ""))
            .ToList();
        // All matching employees go into one Attention sentence; Liste cuts the list after five
        // names.
        if (employesAMoyenneNegative.Count > 0)
            b.Attention("Écart moyen négatif par session chez " +
                        Fmt.Liste(employesAMoyenneNegative.Select(e =>
                            $"{e.Employe} ({Fmt.Da(e.EcartMoyen)} sur {Fmt.Pluriel(e.NbSessions, "session")})")) + ".")
             .Recommander("Comparer les sessions de ces employés dans « Perf. employés » et revoir avec eux " +
                          "la procédure d'encaissement.");

        // A single large surplus is not reported; it takes at least RepetitionsAlerte surplus
        // sessions.
        if (excedents.Count >= RepetitionsAlerte)
            b.Attention($"{Fmt.Pluriel(excedents.Count, "session")} avec un excédent d'au moins {Fmt.Da(EcartSignificatif)} " +
                        $"({Fmt.Da(kpis.Excedents)} d'excédents au total).")
             .Recommander("Un excédent régulier signale souvent des ventes encaissées sans être saisies : " +
                          "rappeler que chaque vente passe par le logiciel avant l'encaissement.");

        // Pluriel already pluralises « session », so the participle gets its own « s » by hand.
        if (sansComptage.Count > 0)
            b.Attention($"{Fmt.Pluriel(sansComptage.Count, "session")} clôturée" +
                        (sansComptage.Count > 1 ? "s" : "") +
                        " sans comptage (réel à 0) : l'écart n'y est pas mesuré.")
             .Recommander("Saisir le montant réellement compté à chaque clôture de session, sinon les " +
                          "manquants échappent au contrôle.");

        // Convergence positive.
        if (kpis.NbSessions >= RepetitionsAlerte && manquants.Count == 0 && excedents.Count == 0)
            b.Positif($"Caisse fiable : aucun écart d'au moins {Fmt.Da(EcartSignificatif)} " +
                      $"sur {Fmt.Pluriel(kpis.NbSessions, "session")} comptée{(kpis.NbSessions > 1 ? "s" : "")}.");
        else if (kpis.NbSessions > 0 && kpis.Manquants < ManquantsAlerte)
            b.Info($"Écart de caisse net sur la période : {Fmt.Da(kpis.EcartTotal)} " +
                   $"({Fmt.Da(kpis.Manquants)} de manquants, {Fmt.Da(kpis.Excedents)} d'excédents).");

        // The builder merges findings with identical text, keeping the highest level, and moves
        // priority recommendations first.
        return b.Construire();
    }
}

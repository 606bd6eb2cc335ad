/*
 * Builds a list of findings about client receivables and supplier debts from one snapshot:
 * headline figures, due dates that have passed or are coming up, credit limits and concentration.
 * Construire first records raw facts through Donnee, then adds alerts, warnings, positives and
 * info lines, each optionally followed by a recommendation. The constants at the top of the class
 * set every threshold. Counts and totals come from the kpis object, while the named examples come
 * from the lists. The two sources are not cross-checked, so a count can be positive while its list
 * is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalvoNo.Modules.Statistiques.Synthese;

namespace DalvoNo.Modules.Statistiques.ClientsFournisseurs;

/// <summary>
/// Transforme l'instantané clients/fournisseurs en constats exploitables : créances qui gonflent,
/// dettes qui dérivent des échéances, plafonds de crédit dépassés…
/// </summary>
public static class ClientsFournisseursSynthese
{
    /// <summary>Part d'une créance au-dessus de laquelle un seul client est signalé comme concentration.</summary>
    public const double PartClientConcentree = 30;
    /// <summary>Retard (en jours) au-delà duquel un fournisseur à régler devient un constat sévère.</summary>
    public const int RetardAncien = 60;
    /// <summary>Fenêtre "dans les X jours" des échéances fournisseurs proches.</summary>
    public const int HorizonProchesEcheances = 7;
    /// <summary>Seuil d'avertissement quand les créances dépassent ce pourcentage des dettes fournisseurs.</summary>
    public const double PartCreancesSurDettesForte = 50;
    /// <summary>Sans plafond défini, un solde de cet ordre mérite un avertissement (crédit non encadré).</summary>
    public const decimal SoldeSansPlafondSignale = 20000m;

    public static SyntheseResultat Construire(ClientsFournisseursKpis kpis,
        IReadOnlyList<CompteSolde> clients, IReadOnlyList<CompteSolde> fournisseurs,
        IReadOnlyList<EcheanceFournisseur> echeances, DateTime aujourdhui)
    {
        var s = new SyntheseBuilder();
        // Null inputs become empty values here, so nothing below checks for null.
        kpis ??= new ClientsFournisseursKpis();
        clients ??= Array.Empty<CompteSolde>();
        fournisseurs ??= Array.Empty<CompteSolde>();
        echeances ??= Array.Empty<EcheanceFournisseur>();

        // The method stops early only when both counts and both balance lists are empty. The
        // due-date list is not consulted for this test.
        if (kpis.NbDebiteurs == 0 && kpis.NbCrediteurs == 0
            && clients.Count == 0 && fournisseurs.Count == 0)
        {
            s.Info("Aucune créance client ni dette fournisseur en cours.");
            return s.Construire();
        }

        var depassees = echeances.Where(e => e.EstDepassee)
            .OrderByDescending(e => e.JoursRetard).ToList();
        // A due date counts as upcoming when it has not passed and JoursRetard is at least -7. A
        // value of -5 passes because 5 ≤ 7, while -10 is left out. The list is sorted so the
        // nearest date comes first.
        var prochaines = echeances.Where(e => !e.EstDepassee && -e.JoursRetard <= HorizonProchesEcheances)
            .OrderBy(e => e.Echeance).ToList();
        // Clients are sorted by how far their balance exceeds the limit, so the largest overrun is
        // listed first.
        var aFortPlafond = clients.Where(c => c.Depassement).OrderByDescending(c => c.Solde - c.Plafond).ToList();

        // Donnee calls chain on the builder, so the headline facts are recorded in this order
        // before any finding.
        s.Donnee("Date", aujourdhui.ToString("dd/MM/yyyy"))
            .Donnee("Créances clients", Fmt.Da(kpis.TotalCreances) + $" ({Fmt.Pluriel(kpis.NbDebiteurs, "débiteur")})")
            .Donnee("Clients au-delà de leur plafond", Fmt.N(kpis.NbDepassementPlafond))
            .Donnee("Dettes fournisseurs", Fmt.Da(kpis.TotalDettes) + $" ({Fmt.Pluriel(kpis.NbCrediteurs, "créditeur")})")
            .Donnee("Fournisseurs avec échéance dépassée", Fmt.N(kpis.NbEcheancesDepassees)
                + $" (solde {Fmt.Da(kpis.MontantEcheancesDepassees)})")
            .Donnee("Position nette (créances − dettes)", Fmt.Da(kpis.PositionNette));

        // Clients and suppliers are not sorted here, so the first five depend on the order the
        // caller supplied. The overdue list, by contrast, shows the five longest delays.
        foreach (var c in clients.Take(5))
            s.Donnee($"Client {c.Nom}", Fmt.Da(c.Solde) + (c.Plafond > 0 ? $" (plafond {Fmt.Da(c.Plafond)})" : " (sans plafond)"));
        foreach (var f in fournisseurs.Take(5))
            s.Donnee($"Fournisseur {f.Nom}", Fmt.Da(f.Solde));
        foreach (var e in depassees.Take(5))
            s.Donnee($"Échéance dépassée {e.Nom}", $"{e.EcheanceStr}, {e.JoursRetard} j de retard, solde {Fmt.Da(e.Solde)}");

        // ------------------------------ Échéances fournisseurs ------------------------------
        if (kpis.NbEcheancesDepassees > 0)
        {
            // If the kpis report overdue suppliers but the list holds none, the sentence ends with
            // a plain period instead of names.
            var noms = depassees.Count > 0 ? " : " + Fmt.Liste(depassees.Select(e => $"{e.Nom} ({e.JoursRetard} j)"), 4) : ".";
            s.Alerte($"{Fmt.Pluriel(kpis.NbEcheancesDepassees, "fournisseur")} avec une échéance dépassée, "
                + $"pour un solde de {Fmt.Da(kpis.MontantEcheancesDepassees)}{noms}")
             .Recommander("Planifier les règlements en commençant par les échéances les plus anciennes, et prévenir ces fournisseurs de la date de paiement pour préserver les remises et les livraisons.");

            // The 60-day threshold is inclusive, and the list keeps the longest-delay-first order
            // of depassees.
            var tresVieux = depassees.Where(e => e.JoursRetard >= RetardAncien).ToList();
            if (tresVieux.Count > 0)
                s.Attention($"Retard de plus de {RetardAncien} jours chez {Fmt.Liste(tresVieux.Select(e => e.Nom), 4)}.")
                 .Recommander("Vérifier dans « Dettes fournisseurs » que les paiements déjà faits à ces fournisseurs ont bien été saisis : un vieux retard est souvent un règlement oublié.", false);
        }
        else if (kpis.NbCrediteurs > 0)
            s.Positif("Aucune échéance fournisseur dépassée.");

        // Upcoming payments are reported whether or not any due date has already passed.
        if (prochaines.Count > 0)
            s.Info($"{Fmt.Pluriel(prochaines.Count, "fournisseur")} à régler dans les {HorizonProchesEcheances} prochains jours : "
                   + $"{Fmt.Liste(prochaines.Select(e => e.Nom + " (" + e.EcheanceStr + ")"), 4)}.")
             .Recommander("Prévoir la trésorerie de ces échéances proches avant de passer de nouvelles commandes.", false);

        // ------------------------------ Clients & plafonds ------------------------------
        if (kpis.NbDepassementPlafond > 0)
        {
            var noms = aFortPlafond.Count > 0
                ? " : " + Fmt.Liste(aFortPlafond.Select(c => $"{c.Nom} ({Fmt.Da(c.Solde)} pour {Fmt.Da(c.Plafond)})"), 4)
                : ".";
            // The possessive agrees with the count: "leur" for several clients, "son" for one.
            s.Alerte($"{Fmt.Pluriel(kpis.NbDepassementPlafond, "client")} au-delà de "
                     + $"{(kpis.NbDepassementPlafond > 1 ? "leur" : "son")} plafond de crédit{noms}")
             .Recommander("Suspendre tout nouveau crédit pour ces clients et les relancer pour un versement.");
        }
        else if (kpis.NbDebiteurs > 0)
            s.Positif("Aucun client au-delà de son plafond de crédit.");

        // Dette élevée sans plafond défini : signalée explicitement (un crédit non encadré ne se voit pas ici).
        var sansPlafond = clients.Where(c => c.Plafond <= 0 && c.Solde >= SoldeSansPlafondSignale).ToList();
        // Only clients with no limit, meaning a limit of 0 or below, qualify. The threshold is
        // inclusive, so a balance of 20000.00 is flagged and one of 19999.99 is not. The verb then
        // agrees with the count ("doivent" or "doit").
        if (sansPlafond.Count > 0)
            s.Attention($"{Fmt.Pluriel(sansPlafond.Count, "client")} doi{(sansPlafond.Count > 1 ? "vent" : "t")} au moins "
                        + $"{Fmt.Da(SoldeSansPlafondSignale)} sans plafond de crédit : "
                        + $"{Fmt.Liste(sansPlafond.Select(c => c.Nom + " (" + Fmt.Da(c.Solde) + ")"), 4)}.")
             .Recommander("Fixer un plafond de crédit sur la fiche de ces clients : sans plafond, aucune alerte ne se déclenche quand la dette grossit.", false);

        // Concentration des créances sur un seul client.
        if (kpis.TotalCreances > 0 && clients.Count > 0)
        {
            // The client with the largest balance is measured against the total receivables. A
            // concentration warning needs more than one debtor, so a single debtor, whatever its
            // share, falls through to the plain info line.
            var tete = clients.OrderByDescending(c => c.Solde).First();
            var pctTete = Fmt.Part(tete.Solde, kpis.TotalCreances);
            if (pctTete >= PartClientConcentree && kpis.NbDebiteurs > 1)
                s.Attention($"{tete.Nom} porte à lui seul {Fmt.Pct(pctTete)} des créances clients ({Fmt.Da(tete.Solde)}).")
                 .Recommander($"Convenir avec {tete.Nom} d'un échéancier de remboursement.", false);
            else
                s.Info($"Créances clients : {Fmt.Da(kpis.TotalCreances)} sur {Fmt.Pluriel(kpis.NbDebiteurs, "débiteur")}.");
        }

        // Crédit accordé aux clients rapporté aux dettes fournisseurs : où va l'argent des créances.
        if (kpis.TotalDettes > 0 && kpis.TotalCreances > 0)
        {
            // This compares receivables with supplier debts on the same scale as the threshold of
            // 50, and warns when the threshold is met. Nothing is said when the ratio stays below
            // it.
            var pct = Fmt.Part(kpis.TotalCreances, kpis.TotalDettes);
            if (pct >= PartCreancesSurDettesForte)
                s.Attention($"Le crédit client ({Fmt.Da(kpis.TotalCreances)}) équivaut à {Fmt.Pct(pct)} des dettes fournisseurs ({Fmt.Da(kpis.TotalDettes)}).")
                 .Recommander("Relancer les principaux débiteurs : l'argent qu'ils doivent servirait à régler les fournisseurs.", false);
        }

        if (kpis.TotalDettes > 0 && fournisseurs.Count > 0)
        {
            // When balances tie, OrderByDescending keeps list order, so the earlier supplier is
            // named.
            var tete = fournisseurs.OrderByDescending(f => f.Solde).First();
            s.Info($"Dettes fournisseurs : {Fmt.Da(kpis.TotalDettes)}, dont {Fmt.Pct(Fmt.Part(tete.Solde, kpis.TotalDettes))} chez {tete.Nom} ({Fmt.Da(tete.Solde)}).");
        }

        // Fournisseurs à régler qui n'ont aucune échéance datée : ils n'apparaissent nulle part dans l'échéancier.
        if (echeances.Count < 50)
        {
            // Names are matched exactly and case-sensitively, and a null name is treated as the
            // empty string on both sides. This check runs only when there are fewer than 50
            // due-date entries.
            var nomsAvecEcheance = new HashSet<string>(echeances.Select(e => e.Nom ?? ""));
            var sansEcheance = fournisseurs.Where(f => !nomsAvecEcheance.Contains(f.Nom ?? "")).ToList();
            if (sansEcheance.Count > 0)
                s.Info($"{Fmt.Pluriel(sansEcheance.Count, "fournisseur")} créditeur{(sansEcheance.Count > 1 ? "s" : "")} sans aucune échéance datée : "
                       + $"{Fmt.Liste(sansEcheance.Select(f => f.Nom), 4)}.")
                 .Recommander("Renseigner le délai de paiement sur la fiche de ces fournisseurs pour qu'ils apparaissent dans l'échéancier.", false);
        }

        // Every path ends with this call, including the early return for an empty snapshot.
        return s.Construire();
    }
}

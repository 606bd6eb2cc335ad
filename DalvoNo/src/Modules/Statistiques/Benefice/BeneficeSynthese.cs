/*
 * Turns a year's monthly profit rows and their total row into the lines of a synthesis built
 * through SyntheseBuilder: key figures first, then one figure per month, then alerts, warnings,
 * positive notes, info lines and recommendations. Months without turnover are dropped and the rest
 * are ordered chronologically. The month matching today's year and month is shown but left out of
 * every month-to-month comparison. Annual rates come from the total row and serve as the yardstick
 * for each month.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalvoNo.Modules.Statistiques.Synthese;

namespace DalvoNo.Modules.Statistiques.Benefice;

/// <summary>
/// Synthèse du bénéfice mensuel d'une année.
///
/// Les deux postes de bénéfice sont distingués :
///  - le bénéfice commercial (CA − achat) mesure ce que rapporte la vente ;
///  - la majoration CHIFA, ajoutée pour former le bénéfice total.
/// </summary>
public static class BeneficeSynthese
{
    /// <summary>Marge commerciale sous ce taux ⇒ alerte (très faible en pharmacie).</summary>
    public const double MargeAlerte = 15.0;

    /// <summary>Marge commerciale sous ce taux ⇒ point d'attention.</summary>
    public const double MargeFaible = 22.0;

    /// <summary>Part de la majoration au-delà de laquelle la rentabilité dépend du CHIFA.</summary>
    public const double PartMajorationForte = 40.0;

    /// <summary>
    /// The total row is read for every annual figure, so it should sum the same rows passed in
    /// mois, as BeneficeRepository builds it. The mois list may be unordered and may contain
    /// zero-turnover months.
    /// </summary>
    public static SyntheseResultat Construire(
        IReadOnlyList<BeneficeMois> mois, BeneficeMois? total, int annee, DateTime aujourdhui)
    {
        var b = new SyntheseBuilder();

        // Mois ayant un CA, dans l'ordre chronologique.
        var donnees = mois.Where(m => m.CaGlobal > 0).OrderBy(m => m.MoisNum).ToList();

        // With no turnover in any month, no total, or a total without turnover, the result holds
        // only one info line. This also keeps total.CaGlobal above zero where it is used as the
        // base of partMarge.
        if (donnees.Count == 0 || total is null || total.CaGlobal <= 0)
        {
            b.Info($"Aucune vente enregistrée pour {annee}.");
            return b.Construire();
        }

        // Le mois en cours est incomplet : ses chiffres ne sont pas comparés aux autres mois.
        var complets = donnees.Where(m => !(m.Annee == aujourdhui.Year && m.MoisNum == aujourdhui.Month))
                              .ToList();

        // Pourcent returns 0 when Achat is 0, so the rate branches below all require Achat > 0.
        // For example, a CA of 1 200 000 and an achat of 1 000 000 give a 200 000 profit and a 20
        // % rate, which lies between MargeAlerte and MargeFaible and yields the Attention line.
        var tauxAnnuel = total.Pourcent;                          // Benefice / Achat
        var partMarge = Fmt.Part(total.Benefice, total.CaGlobal);
        // With a zero or negative total profit the share is forced to 0, so a positive majoration
        // then falls to the closing info line instead of the dependency warning.
        var partMaj = total.BenefTotal > 0 ? Fmt.Part(total.Majoration, total.BenefTotal) : 0.0;

        b.Donnee("Année", $"{annee}")
         .Donnee("CA global", Fmt.Da(total.CaGlobal))
         .Donnee("Achat (coût des ventes)", Fmt.Da(total.Achat))
         .Donnee("Bénéfice commercial", Fmt.Da(total.Benefice))
         .Donnee("Majoration CHIFA", Fmt.Da(total.Majoration))
         .Donnee("Bénéfice total", Fmt.Da(total.BenefTotal))
         .Donnee("Taux de marge sur coût d'achat", Fmt.Pct(tauxAnnuel))
         .Donnee("Marge sur CA", Fmt.Pct(partMarge))
         .Donnee("Part de la majoration dans le bénéfice total", Fmt.Pct(partMaj));

        foreach (var m in donnees)
        {
            var enCours = m.Annee == aujourdhui.Year && m.MoisNum == aujourdhui.Month;
            b.Donnee(m.Mois + (enCours ? " (en cours)" : ""),
                $"CA {Fmt.Da(m.CaGlobal)}, bénéfice {Fmt.Da(m.Benefice)}, majoration {Fmt.Da(m.Majoration)}, marge {Fmt.Pct(m.Pourcent)}");
        }

        // ── Rentabilité annuelle ─────────────────────────────────
        if (total.Benefice < 0)
        {
            // The branches run from worst to best and only one of them fires. A negative profit is
            // tested first because its rate is negative too. With Achat at 0 and no loss, no rate
            // line is written.
            b.Alerte($"Sur {annee}, les ventes coûtent plus cher qu'elles ne rapportent : bénéfice commercial de {Fmt.Da(total.Benefice)}.")
             .Recommander("Contrôler les prix d'achat saisis sur les entrées (remises, unités gratuites) : un bénéfice négatif vient le plus souvent d'un coût d'achat mal saisi.", true);
        }
        else if (total.Achat > 0 && tauxAnnuel < MargeAlerte)
        {
            b.Alerte($"Taux de marge très faible : {Fmt.Pct(tauxAnnuel)} sur le coût d'achat ({Fmt.Pct(partMarge)} du CA).")
             .Recommander("Vérifier les prix de vente de la parapharmacie et les remises accordées en caisse, puis renégocier les remises avec les principaux fournisseurs.", true);
        }
        else if (total.Achat > 0 && tauxAnnuel < MargeFaible)
        {
            b.Attention($"Taux de marge modeste : {Fmt.Pct(tauxAnnuel)} sur le coût d'achat ({Fmt.Pct(partMarge)} du CA).")
             .Recommander("Chercher les produits vendus à faible marge dans « CA détaillé » et comparer les conditions d'achat entre fournisseurs.", false);
        }
        else if (total.Achat > 0)
        {
            b.Positif($"Marge saine : {Fmt.Pct(tauxAnnuel)} sur le coût d'achat, soit {Fmt.Da(total.Benefice)} de bénéfice commercial.");
        }

        // ── Mois perdants ────────────────────────────────────────
        var perdants = complets.Where(m => m.Benefice < 0).ToList();
        // Losing months are reported only when the year itself is not in loss, so they do not
        // repeat the annual alert.
        if (perdants.Count > 0 && total.Benefice >= 0)
        {
            b.Alerte("Bénéfice négatif en " + Fmt.Liste(perdants.Select(m => m.Mois), 5) + ".")
             .Recommander("Reprendre les entrées de ces mois : un prix d'achat trop élevé (ou une remise oubliée) fait passer des ventes sous leur coût.", true);
        }

        // ── Mois dont la marge décroche par rapport à l'année ────
        if (total.Achat > 0)
        {
            // A month lags when its rate is more than 10 points under the annual one: with a 25 %
            // year, a month at 14 % is listed and one at 16 % is not. Losing months are left out
            // because they are already reported above.
            var decroches = complets.Where(m => m.Achat > 0 && m.Benefice >= 0
                                                && m.Pourcent < tauxAnnuel - 10.0).ToList();
            if (decroches.Count > 0)
            {
                b.Attention($"Marge nettement plus basse que la moyenne ({Fmt.Pct(tauxAnnuel)}) en {Fmt.Liste(decroches.Select(m => m.Mois + " (" + Fmt.Pct(m.Pourcent) + ")"), 5)}.")
                 .Recommander("Examiner les ventes de ces mois dans « CA détaillé » : remises exceptionnelles, prix modifiés ou lots achetés plus cher.", false);
            }
        }

        // ── Mois extrêmes ────────────────────────────────────────
        if (complets.Count >= 3)
        {
            // Both orderings are stable, so among months with equal totals the earliest one is
            // kept.
            var meilleur = complets.OrderByDescending(m => m.BenefTotal).First();
            var faible = complets.OrderBy(m => m.BenefTotal).First();
            b.Info($"Meilleur mois : {meilleur.Mois} ({Fmt.Da(meilleur.BenefTotal)} de bénéfice total) ; le plus faible : {faible.Mois} ({Fmt.Da(faible.BenefTotal)}).");
        }

        // ── Tendance sur les trois derniers mois complets ─────────
        if (complets.Count >= 6)
        {
            // The complets list is chronological, so with eight complete months from January to
            // August the recent block is June to August and the previous block is March to May.
            var recent3 = complets.TakeLast(3).ToList();
            var precedent3 = complets.Skip(complets.Count - 6).Take(3).ToList();
            var ecart = Fmt.Variation(precedent3.Sum(m => m.BenefTotal), recent3.Sum(m => m.BenefTotal));

            // A change is reported only if Variation returned a value and the earlier block's
            // total is positive. Changes between −10 % and +10 % produce no line.
            if (ecart is double delta && precedent3.Sum(m => m.BenefTotal) > 0)
            {
                if (delta <= -10.0)
                {
                    b.Attention($"Le bénéfice total recule de {Fmt.Pct(-delta)} sur les 3 derniers mois complets par rapport aux 3 précédents.")
                     .Recommander("Comparer ces mois à l'année précédente dans « Comparaison mensuelle » pour distinguer un effet saisonnier d'une vraie baisse.", false);
                }
                else if (delta >= 10.0)
                {
                    b.Positif($"Le bénéfice total progresse de {Fmt.Pct(delta)} sur les 3 derniers mois complets par rapport aux 3 précédents.");
                }
            }
        }

        // ── Part des honoraires CHIFA ─────────────────────────────
        if (total.Majoration <= 0)
        {
            b.Info("Aucune majoration CHIFA sur l'année.")
             .Recommander("Si l'officine facture en tiers payant CHIFA, vérifier que la base CHIFA du poste est bien connectée : sans elle, l'honoraire n'apparaît pas ici.", false);
        }
        else if (partMaj >= PartMajorationForte)
        {
            b.Attention($"L'honoraire CHIFA pèse {Fmt.Pct(partMaj)} du bénéfice total : la rentabilité dépend fortement du tiers payant.")
             .Recommander("Suivre de près les rejets et les bordereaux CHIFA : chaque facture rejetée ampute directement le bénéfice.", false);
        }
        else
        {
            b.Info($"L'honoraire CHIFA apporte {Fmt.Da(total.Majoration)}, soit {Fmt.Pct(partMaj)} du bénéfice total.");
        }

        // ── Mois incomplet signalé ────────────────────────────────
        if (donnees.Any(m => m.Annee == aujourdhui.Year && m.MoisNum == aujourdhui.Month))
        {
            b.Info($"{donnees.First(m => m.Annee == aujourdhui.Year && m.MoisNum == aujourdhui.Month).Mois} est en cours : ses chiffres sont partiels et ne sont pas comparés aux autres mois.");
        }

        return b.Construire();
    }
}

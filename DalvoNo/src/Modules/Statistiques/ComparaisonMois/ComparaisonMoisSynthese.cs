/*
 * Turns the per-year figures for one calendar month into findings and recommendations through
 * SyntheseBuilder. Years with sales are sorted ascending and each is listed as a data line, with
 * overall growth added when the summary spans two years or more. The latest year is compared with
 * the one before it on sales (per active day when the month is still running), the cause of a
 * decline, active days, margins, the CHIFA share and the parapharmacy share. The best month and
 * the multi-year trend are added once at least three finished years exist. Every cut-off comes
 * from the public constants.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalvoNo.Modules.Statistiques.Synthese;
using static DalvoNo.Modules.Statistiques.Synthese.Fmt;

namespace DalvoNo.Modules.Statistiques.ComparaisonMois;

/// <summary>
/// Bilan en clair des « Conclusions » de la Comparaison mensuelle : le mois
/// choisi (<paramref name="mois"/>) est regardé sur les dernières années
/// (en cours comprise). Le CA d'un mois n'a de sens que rapporté aux jours
/// réellement ouverts ; et le mois de l'année en cours est comparé depuis ses
/// débuts au même mois des années précédentes — jamais au total du mois qui
/// n'est pas fini.
/// </summary>
public static class ComparaisonMoisSynthese
{
    /// <summary>Sous cet écart en %, un fait simplement raconté sans alerte.</summary>
    public const double VariationSignificative = 10;
    /// <summary>
    /// A sales drop of this percentage or more is raised as an alert with an urgent recommendation
    /// instead of a simple warning.
    /// </summary>
    public const double ReculAlerte = 25;
    /// <summary>Marge perdue en points de CA sur le mois.</summary>
    public const double BaisseTauxMarge = 3;
    /// <summary>Écart de jours actifs qui fausse la comparaison à jour égal.</summary>
    public const int EcartJoursActifs = 2;
    /// <summary>Écart de part (en points) jugé notable.</summary>
    public const double EcartPartNotable = 5;
    /// <summary>
    /// A percentage cut-off shared by the sales-count and basket decomposition and by the average
    /// yearly growth verdict.
    /// </summary>
    public const double CroissanceNette = 5;

    public static SyntheseResultat Construire(
        IReadOnlyList<ComparaisonAnnee> lignes,
        ComparaisonSynthese synthese,
        int mois,
        DateTime aujourdhui,
        bool voirMarges)
    {
        var b = new SyntheseBuilder();
        // A null list is treated as empty. Years whose sales are zero or negative are dropped, so
        // a year without sales is never used as a comparison point.
        var annees = (lignes ?? Array.Empty<ComparaisonAnnee>())
            .Where(l => l.CA > 0).OrderBy(l => l.Annee).ToList();
        // The clamp keeps the index within the 12 names. A month of 0 reads as January and 13 as
        // December instead of throwing.
        string moisNom = ComparaisonMoisRepository.MoisFr[Math.Clamp(mois, 1, 12) - 1].ToLowerInvariant();
        if (annees.Count == 0)
        {
            b.Info("Aucune vente en " + moisNom + " sur les années demandées.");
            return b.Construire();
        }

        foreach (var l in annees)
        {
            b.Donnee(l.Libelle,
                $"CA {Da(l.CA)}, {Pluriel(l.NbVentes, "vente")}, panier {Da(l.PanierMoyen)}, " +
                $"{Pluriel(l.NbJoursActifs, "jour")} d'activité, CA/jour {Da(l.CaParJour)}, " +
                $"CHIFA {Pct(l.PartChifa)}, parapharmacie {Pct(l.PartParapharmacie)}" +
                (voirMarges ? $", marge {Da(l.Marge)} ({Pct(l.TauxMarge)})" : ""));
        }

        // Requires a non-null summary covering at least two years. Either growth figure may still
        // be missing and is then skipped.
        if (synthese is { NbAnnees: >= 2 })
        {
            if (synthese.EvolutionGlobaleCa is { } evG)
                b.Donnee("Évolution totale du CA", Evolution(evG));
            if (synthese.CroissanceAnnuelleMoyenne is { } evMoy)
                b.Donnee("Croissance annuelle moyenne", Evolution(evMoy) + " / an");
        }

        var derniere = annees[^1];
        // True only when the latest year with sales is the current year and the chosen month is
        // the current month. Its totals are then partial.
        bool enCours = derniere.Annee == aujourdhui.Year && mois == aujourdhui.Month;
        if (annees.Count == 1)
        {
            b.Info("Seul " + derniere.Libelle + " a des ventes : il faut au moins deux années pour comparer.");
            if (enCours)
                b.Info(derniere.Libelle + " est en cours : ses chiffres sont partiels.");
            return b.Construire();
        }
        // This is the previous year that has sales, which is not necessarily the calendar year
        // before when a year in between was dropped.
        var precedente = annees[^2];

        // A running month is compared on sales per active day, so a half-finished month is not
        // judged against a full one. If Variation yields null, no sales verdict or decline
        // analysis is produced.
        double? variationCa = enCours
            ? Variation(precedente.CaParJour, derniere.CaParJour)
            : Variation(precedente.CA, derniere.CA);
        string grandeur = enCours ? "Le CA par jour d'activité" : "Le CA";
        if (enCours)
        {
            b.Info($"{derniere.Libelle} est en cours : on compare le CA par jour d'activité " +
                   $"({Da(derniere.CaParJour)} contre {Da(precedente.CaParJour)}), pas le total.");
        }
        if (variationCa is { } v)
        {
            // The bands include their bounds. For example, −30 % gives an alert, −25 % an alert,
            // −15 % a warning, −10 % a warning, +12 % a positive note and −5 % "stable".
            if (v <= -ReculAlerte)
            {
                b.Alerte($"{grandeur} {De(derniere.Libelle)} chute de {Pct(-v)} par rapport à {precedente.Libelle}.")
                 .Recommander("Chercher la cause sans attendre : ruptures sur les produits phares (« Chiffre d'affaire », onglet par produit), ouverture d'une officine voisine, changement d'horaires ou de personnel.", true);
            }
            else if (v <= -VariationSignificative)
            {
                b.Attention($"{grandeur} {De(derniere.Libelle)} recule de {Pct(-v)} par rapport à {precedente.Libelle}.");
            }
            else if (v >= VariationSignificative)
            {
                b.Positif($"{grandeur} {De(derniere.Libelle)} progresse de {Pct(v)} par rapport à {precedente.Libelle}.");
            }
            else
            {
                b.Info($"{grandeur} {De(derniere.Libelle)} est stable par rapport à {precedente.Libelle} ({Evolution(v)}).");
            }

            // Le pourquoi du recul : moins de ventes, ou paniers plus petits.
            if (!enCours && v <= -VariationSignificative)
            {
                double? vVentes = Variation(precedente.NbVentes, derniere.NbVentes);
                double? vPanier = Variation(precedente.PanierMoyen, derniere.PanierMoyen);
                // Missing variations count as 0. Fewer visits wins when the sales count fell by 5
                // % or more and fell further than the basket. For example, sales −12 % with basket
                // −3 % points to fewer visits, while sales −2 % with basket −9 % points to the
                // basket.
                double vv = vVentes ?? 0, pp = vPanier ?? 0;
                if (vVentes is not null && vv <= -CroissanceNette && pp > vv)
                {
                    b.Attention($"La baisse vient surtout de la fréquentation : {Pluriel(derniere.NbVentes, "vente")} " +
                                $"contre {Fmt.N(precedente.NbVentes)} ({Evolution(vv)}).")
                     .Recommander("Vérifier la disponibilité des produits les plus demandés et relancer les clients réguliers (crédits soldés, ordonnances renouvelables) : un client qui ne trouve pas son produit va ailleurs.");
                }
                else if (vPanier is not null && pp <= -CroissanceNette)
                {
                    b.Attention($"La baisse vient surtout du panier moyen : {Da(derniere.PanierMoyen)} contre " +
                                $"{Da(precedente.PanierMoyen)} ({Evolution(pp)}).")
                     .Recommander("Relancer le conseil associé au comptoir (parapharmacie, compléments en accompagnement d'une ordonnance) pour remonter le panier moyen.");
                }
            }

            // For example, 24 active days against 26 is a gap of 2. That triggers a note restating
            // the change on a per-day basis, because sales totals from unequal day counts are not
            // comparable.
            if (!enCours && Math.Abs(derniere.NbJoursActifs - precedente.NbJoursActifs) >= EcartJoursActifs)
            {
                b.Info($"{derniere.Libelle} compte {Pluriel(derniere.NbJoursActifs, "jour")} d'activité contre " +
                       $"{Fmt.N(precedente.NbJoursActifs)} en {precedente.Libelle} : " +
                       $"à jour égal, le CA varie de {Evolution(Variation(precedente.CaParJour, derniere.CaParJour) ?? 0)}.");
            }

            // Applies to running months as well, unlike the decomposition above.
            if (v <= -VariationSignificative)
            {
                b.Recommander("Regarder les autres mois dans « Comparaison mensuelle » : si seul " + moisNom +
                              " recule, c'est un accident ; si tous reculent, c'est une tendance.");
            }
        }

        // Marges — gardées par la permission.
        if (voirMarges && !enCours && precedente.CA > 0 && derniere.CA > 0)
        {
            // The change in margin rate in points. A negative margin is checked first, so a
            // loss-making month raises the alert instead of a rate warning. For example, 28 %
            // falling to 24 % gives −4, which is a warning.
            double? dMarge = derniere.TauxMarge - precedente.TauxMarge;
            if (derniere.Marge < 0)
            {
                b.Alerte(derniere.Libelle + " est vendu à perte : marge de " + Da(derniere.Marge) + ".")
                 .Recommander("Contrôler les prix d'achat saisis sur les entrées de ce mois (remises, unités gratuites) : une marge négative vient le plus souvent d'un coût mal saisi.", true);
            }
            else if (dMarge is <= -BaisseTauxMarge)
            {
                b.Attention($"Le taux de marge passe de {Pct(precedente.TauxMarge)} à {Pct(derniere.TauxMarge)} du CA entre " +
                            $"{precedente.Libelle} et {derniere.Libelle}.")
                 .Recommander("Comparer les conditions d'achat (remises, UG) des principaux fournisseurs et vérifier les remises accordées en caisse ; le détail mois par mois est dans « Bénéfice ».");
            }
            else if (dMarge is >= BaisseTauxMarge)
            {
                b.Positif($"Le taux de marge s'améliore : {Pct(derniere.TauxMarge)} du CA contre " +
                          $"{Pct(precedente.TauxMarge)} en {precedente.Libelle}.");
            }
        }

        // A CHIFA shift of 5 points or more is reported neutrally in either direction, with no
        // recommendation.
        if (Math.Abs((double)(derniere.PartChifa - precedente.PartChifa)) >= EcartPartNotable)
        {
            b.Info($"La part CHIFA passe de {Pct(precedente.PartChifa)} à {Pct(derniere.PartChifa)} du CA.");
        }
        // A parapharmacy drop of 5 points or more gives a warning with a recommendation. A rise of
        // the same size gives a positive note.
        double dPara = (double)(derniere.PartParapharmacie - precedente.PartParapharmacie);
        if (dPara <= -EcartPartNotable)
        {
            b.Attention($"La parapharmacie recule dans les ventes : {Pct(derniere.PartParapharmacie)} du CA " +
                        $"contre {Pct(precedente.PartParapharmacie)} en {precedente.Libelle}.")
             .Recommander("Revoir l'assortiment et la mise en avant de la parapharmacie ; « Assortiment (ABC) » montre les références qui ne tournent plus.");
        }
        else if (dPara >= EcartPartNotable)
        {
            b.Positif($"La parapharmacie gagne du terrain : {Pct(derniere.PartParapharmacie)} du CA " +
                      $"contre {Pct(precedente.PartParapharmacie)} en {precedente.Libelle}.");
        }

        // Meilleur mois de la série (jamais l'année en cours, partielle par
        // nature) + tendance des années terminées.
        var termines = annees.Where(l => l.Annee != aujourdhui.Year || mois != aujourdhui.Month).ToList();
        // Needs at least three finished years. With fewer, no best month or trend is reported.
        if (termines.Count >= 3)
        {
            var meilleure = termines.OrderByDescending(l => l.CA).First();
            b.Info($"Meilleur {moisNom} de la série : {meilleure.Libelle} ({Da(meilleure.CA)}).");

            // The null-conditional is needed because the summary can be null here. A yearly
            // average of −5 % or worse gives a warning, and +5 % or better a positive note.
            if (!enCours && synthese?.CroissanceAnnuelleMoyenne is { } moy)
            {
                if (moy <= -CroissanceNette)
                    b.Attention($"Sur {Pluriel(synthese.NbAnnees, "année")}, le CA {De(moisNom)} baisse en moyenne " +
                                $"de {Pct(-moy)} par an.")
                     .Recommander("Une baisse régulière sur plusieurs années appelle une revue de fond : assortiment, prix de la parapharmacie, horaires d'ouverture et accueil au comptoir.");
                else if (moy >= CroissanceNette)
                    b.Positif($"Sur {Pluriel(synthese.NbAnnees, "année")}, le CA {De(moisNom)} progresse en moyenne " +
                              $"de {Pct(moy)} par an.");
            }
        }

        return b.Construire();
    }

    /// <summary>
    /// Elides "de" before a vowel or y, accented or not. For example, "avril" becomes "d'avril" and
    /// "mars" becomes "de mars". An empty word gives "de ".
    /// </summary>
    private static string De(string mot) =>
        string.IsNullOrEmpty(mot) || "AEIOUYÉÈÊÂÎÔÛaeiouyéèêâîôû".IndexOf(mot[0]) < 0
            ? "de " + mot : "d'" + mot;
}

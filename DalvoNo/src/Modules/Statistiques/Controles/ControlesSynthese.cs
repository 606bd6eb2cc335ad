/*
 * Turns anomalies and completeness figures that have already been read into a prioritised
 * conclusion for the controls tab, without touching the database. Construire first records every
 * raw figure as a data line. It then writes an overall verdict, a correction order and targeted
 * alert and advice pairs for each known anomaly type, which it finds through the local Ano lookup.
 * A generic line covers any other type, and completeness notes come last. Every lookup compares
 * Type by exact string equality, so the Type constants have to match the labels on the anomalies
 * that ControlesRepository builds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalvoNo.Modules.Statistiques.Synthese;

namespace DalvoNo.Modules.Statistiques.Controles;

/// <summary>
/// Conclusion de l'onglet « Contrôles & alertes ».
///
/// Pure : prend les anomalies et la complétude déjà lues, sans accès à la base. Elle dit
/// quel contrôle traiter en priorité et pourquoi, sous forme de « correction recommandée »,
/// ordonnée pour viser d'abord ce qui touche l'argent (écart de caisse) puis la donnée.
/// </summary>
public static class ControlesSynthese
{
    /// <summary>Seuil au-delà duquel l'absence d'identification du vendeur mérite d'être dite
    /// (en deçà, les ventes administrateur sont une pratique légitime et ponctuelle).</summary>
    public const int VentesSansEmployeSignificatif = 50;

    /// <summary>Nombre de jours sans vente au-delà duquel les statistiques semblent ne plus être à jour.</summary>
    public const int JoursSansVenteSuspect = 7;

    /// <summary>Seuil en dessous duquel une perte est anecdotique (remise commerciale consentie).</summary>
    public const decimal PerteMargeSignificative = 10000m;

    // Libellés des anomalies émises par ControlesRepository : comparaisons centralisées.
    public const string TypeEcartCaisse = "Écart de caisse important";
    /// <summary>
    /// These labels are compared character for character. A change of wording or accent, here or in
    /// the repository, detaches that anomaly from its targeted advice and sends it to the generic
    /// fallback instead.
    /// </summary>
    public const string TypePerimes = "Lots périmés en stock";
    public const string TypeMargeNegative = "Marge négative";
    public const string TypeNonClasse = "Produit non classé";
    public const string TypeCaAberrant = "Jour à CA aberrant";

    /// <summary>Ordre de correction, du plus coûteux au moins urgent.</summary>
    private static readonly string[] OrdreCorrection =
        { TypeEcartCaisse, TypePerimes, TypeMargeNegative, TypeNonClasse, TypeCaAberrant };

    /// <summary>
    /// The current day is passed in rather than read here, so the result depends only on the three
    /// arguments and the staleness check is decided by the caller.
    /// </summary>
    public static SyntheseResultat Construire(
        IReadOnlyList<Anomalie> anomalies, Completude completude, DateTime aujourdhui)
    {
        // Null inputs are replaced by empty ones so the rest never has to check for null. A null
        // completude therefore counts as zero days of sales.
        anomalies ??= new List<Anomalie>();
        completude ??= new();
        var b = new SyntheseBuilder();

        // Only this case produces a single informational line. A non-empty anomaly list with zero
        // sale days still goes through the full analysis.
        if (anomalies.Count == 0 && completude.NbJoursAvecVentes == 0)
        {
            b.Info("Aucune vente dans les statistiques : il n'y a encore rien à contrôler.");
            return b.Construire();
        }

        // The raw figures are listed first, whatever the verdicts below say. A missing first or
        // last date shows as a dash.
        b.Donnee("Jours avec ventes", Fmt.N(completude.NbJoursAvecVentes))
         .Donnee("Première vente", completude.PremiereVente ?? "—")
         .Donnee("Dernière vente", completude.DerniereVente ?? "—")
         .Donnee("Produits vendus non classés", Fmt.N(completude.NbProduitsNonClasses))
         .Donnee("Ventes sans employé", Fmt.N(completude.NbVentesSansEmploye))
         .Donnee("Sessions de caisse non clôturées (jours précédents)", Fmt.N(completude.NbSessionsNonCloturees));

        // Every anomaly gets a data line, including one with a zero count. The amount is added
        // only when non-zero, so unclassified products, whose amount the repository sets to 0,
        // show a count alone.
        foreach (var a in anomalies)
            b.Donnee($"Anomalie « {a.Type} » ({a.Gravite})",
                     a.Montant != 0m
                         ? $"{Fmt.N(a.Compte)} cas, {Fmt.Da(a.Montant)}"
                         : $"{Fmt.N(a.Compte)} cas");

        // Only high-severity anomalies with at least one case feed the summary alert. When
        // anomalies exist but none is grave, no overall verdict is written.
        var graves = anomalies.Where(a => a.EstHaute && a.Compte > 0).ToList();
        if (anomalies.Count == 0)
            b.Positif("Aucune anomalie détectée : les chiffres des statistiques sont fiables.");
        else if (graves.Count > 0)
            b.Alerte(Fmt.Pluriel(graves.Count, "anomalie grave", "anomalies graves")
                     + " : " + Fmt.Liste(graves.Select(a => a.Type.ToLowerInvariant()), 5) + ".");

        // Ordre de correction : les anomalies réellement présentes, dans l'ordre de gravité.
        var ordre = OrdreCorrection
            .Where(t => anomalies.Any(a => a.Type == t && a.Compte > 0))
            .Concat(anomalies.Where(a => a.Compte > 0 && !OrdreCorrection.Contains(a.Type))
                             .Select(a => a.Type))
            .ToList();
        // Known types come first in OrdreCorrection's fixed order, followed by unknown types in
        // list order. A single type gives no order sentence. For example, a cash gap plus
        // unclassified products yields "écart de caisse important → produit non classé".
        if (ordre.Count >= 2)
            b.Recommander("Corriger dans cet ordre : "
                          + string.Join(" → ", ordre.Select(t => t.ToLowerInvariant()))
                          + ". L'argent d'abord, la qualité des données ensuite.");

        // Conseils ciblés, du plus spécifique au plus général.
        var ecarts = Ano(TypeEcartCaisse);
        if (ecarts is not null)
        {
            // Montant is the signed sum of the session differences that passed the threshold, so
            // opposite gaps offset each other. For example, -800 and +300 give -500, reported as a
            // net shortfall of 500.
            var sens = ecarts.Montant < 0m ? $"manquant net de {Fmt.Da(-ecarts.Montant)}"
                     : ecarts.Montant > 0m ? $"excédent net de {Fmt.Da(ecarts.Montant)}"
                     : "manquants et excédents se compensent";
            b.Alerte($"{Fmt.Pluriel(ecarts.Compte, "session", null)} de caisse "
                     + $"{(ecarts.Compte > 1 ? "ont été clôturées" : "a été clôturée")} avec un "
                     + $"écart important ({sens}).")
             .Recommander("Reprendre ces sessions dans « Trésorerie & caisse » : vérifier les "
                          + "opérations de caisse, les retours et les paiements TPE saisis en "
                          + "espèces avant d'accepter l'écart.",
                          prioritaire: true);
        }

        var perimes = Ano(TypePerimes);
        if (perimes is not null)
        {
            // The amount is the remaining quantity times the lot's net purchase price, summed over
            // expired lots that still hold stock, hence "at cost".
            b.Alerte($"{Fmt.Pluriel(perimes.Compte, "lot", null)} "
                     + $"{(perimes.Compte > 1 ? "périmés sont" : "périmé est")} encore en stock "
                     + $"({Fmt.Da(perimes.Montant)} au coût) : risque de vendre un produit périmé.")
             .Recommander("Retirer ces lots du rayon aujourd'hui (liste dans « Stock & Péremption »), "
                          + "demander un retour ou un avoir au fournisseur, puis les sortir du stock "
                          + "comme périmés.",
                          prioritaire: true);
        }

        var marges = Ano(TypeMargeNegative);
        if (marges is not null)
        {
            // Each loss line contributes quantity × (sale price − purchase price), which is
            // negative, so the total is turned positive. For example, -12 500 gives 12 500, which
            // is at least 10 000, so the advice is flagged as a priority.
            var perte = Math.Abs(marges.Montant);
            b.Alerte($"{Fmt.Pluriel(marges.Compte, "ligne", null)} de vente sous le coût "
                     + $"d'achat, pour {Fmt.Da(perte)} de marge perdue.")
             .Recommander("Chercher ces ventes dans « CA détaillé » et corriger le prix d'achat saisi "
                          + "sur l'entrée du lot (remise ou unités gratuites oubliées) ou le prix de vente.",
                          prioritaire: perte >= PerteMargeSignificative);
        }

        // Both sources count distinct products in the "Inconnu" category, and the larger one is
        // kept. If the anomaly list came back empty while completude reports 12, the warning still
        // shows 12.
        var nonClasses = Math.Max(Ano(TypeNonClasse)?.Compte ?? 0, completude.NbProduitsNonClasses);
        if (nonClasses > 0)
        {
            b.Attention($"{Fmt.Pluriel(nonClasses, "produit vendu", "produits vendus")} sans catégorie "
                        + "(ni médicament ni parapharmacie) : la TVA de « Comptabilité (G50) » "
                        + "et l'« Assortiment (ABC) » en sont faussés.")
             .Recommander("Ouvrir la fiche de ces produits et les rattacher à la bonne catégorie "
                          + "(médicament ou parapharmacie).");
        }

        var caAb = Ano(TypeCaAberrant);
        // The text's "5 times the median" matches the repository test, which only runs once there
        // are at least five days of sales.
        if (caAb is not null)
            b.Attention($"{Fmt.Pluriel(caAb.Compte, "journée", null)} à CA plus de 5 fois supérieur "
                        + "à la médiane : possible erreur de saisie (quantité ou prix).")
             .Recommander("Contrôler ces journées dans « Chiffre d'affaire » : une vente mal saisie "
                          + "(quantité ou prix) fausse toutes les moyennes.");

        // Anomalies qui ne font partie d'aucun conseil ciblé ci-dessus : on ne doit jamais
        // en écarter une sans la faire apparaître.
        foreach (var a in anomalies.Where(x => x.Compte > 0 && !OrdreCorrection.Contains(x.Type)))
        {
            // Types outside OrdreCorrection have no tailored advice, so each one is still reported
            // here with its count and any non-zero amount.
            var detail = $"{a.Type} : {Fmt.N(a.Compte)} cas" +
                         (a.Montant != 0m ? $" ({Fmt.Da(a.Montant)})." : ".");
            // Severity chooses the channel: high-severity anomalies become alerts and all others
            // become warnings.
            if (a.EstHaute) b.Alerte(detail); else b.Attention(detail);
        }

        // Complétude des données
        if (completude.NbSessionsNonCloturees > 0)
            b.Attention($"{Fmt.Pluriel(completude.NbSessionsNonCloturees, "session", null)} de "
                        + $"caisse des jours précédents {(completude.NbSessionsNonCloturees > 1 ? "restent ouvertes" : "reste ouverte")} "
                        + ": leur écart de caisse n'est pas encore connu.")
             .Recommander("Clôturer les sessions de caisse restées ouvertes en comptant le tiroir : tant qu'elles "
                          + "sont ouvertes, un manquant peut passer inaperçu.");

        // At 50 or more unattributed sales, a warning and advice are given. For example, 30 gives
        // only an informational line, and 0 gives nothing.
        if (completude.NbVentesSansEmploye >= VentesSansEmployeSignificatif)
            b.Attention($"{Fmt.Pluriel(completude.NbVentesSansEmploye, "vente", null)} sans vendeur "
                        + "identifié (session administrateur) : « Perf. employés » et « Analyse équipe » "
                        + "sont incomplets.")
             .Recommander("Faire vendre chaque employé sous sa propre session plutôt qu'en administrateur, "
                          + "et activer la demande de code PIN sur les actions critiques dans les Paramètres : "
                          + "chaque vente est alors attribuée à son vendeur.");
        else if (completude.NbVentesSansEmploye > 0)
            b.Info($"{Fmt.Pluriel(completude.NbVentesSansEmploye, "vente", null)} sans vendeur identifié.");

        if (completude.NbJoursAvecVentes > 0)
        {
            b.Info($"Les statistiques couvrent {Fmt.Pluriel(completude.NbJoursAvecVentes, "jour", null)} "
                   + $"de ventes, du {completude.PremiereVente} au {completude.DerniereVente}.");
            // The formatted last-sale text is parsed back into a date. If it does not match this
            // exact pattern, the staleness check is skipped without a message.
            if (DateTime.TryParseExact(completude.DerniereVente, "dd/MM/yyyy",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var derniere))
            {
                // This counts whole days with times dropped. A last sale 9 days ago gives 9, which
                // is above 7, so a warning follows, while exactly 7 stays silent.
                var jours = (aujourdhui.Date - derniere.Date).Days;
                if (jours > JoursSansVenteSuspect)
                    b.Attention($"Aucune vente enregistrée depuis {Fmt.Pluriel(jours, "jour", null)} "
                                + $"(dernière le {completude.DerniereVente}) : les statistiques ne sont peut-être "
                                + "plus à jour.")
                     .Recommander("Si l'officine a vendu depuis, cliquer sur « ↻ Actualiser » et vérifier "
                                  + "la connexion du poste à la base.");
            }
        }

        return b.Construire();

        // A local helper declared after the return. It yields the first anomaly of that type with
        // at least one case, so zero-count entries behave as absent.
        Anomalie? Ano(string type) => anomalies.FirstOrDefault(a => a.Type == type && a.Compte > 0);
    }
}

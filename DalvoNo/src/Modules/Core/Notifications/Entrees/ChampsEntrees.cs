using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using DalvoNo.Models;
using BrinoVan.DomainModels.Models;

namespace DalvoNo.Modules.Core.Notifications.Entrees
{
    /// <summary>
    /// Un champ journalisable d'une entrée : la propriété de l'entité et le libellé UTILISATEUR.
    /// </summary>
    /// <param name="Propriete">Nom de la propriété CLR de l'entité.</param>
    /// <param name="Libelle">Libellé lisible affiché à l'utilisateur (pas le nom de propriété).</param>
    /// <param name="Format">Mode d'affichage de la valeur.</param>
    /// <param name="Identite">
    /// VRAI si le champ désigne la ligne elle-même (produit, lot, dépôt, bon d'entrée, inventaire).
    /// </param>
    /// <remarks>
    /// Les valeurs affichées ne sont JAMAIS les ids : les champs FK portent un format dédié résolu
    /// côté interface (<see cref="FormatChamp.Client"/>, <see cref="FormatChamp.Depot"/>…). Afficher
    /// « Client #42 » à l'utilisateur rendrait l'historique illisible.
    /// </remarks>
    public sealed record Champ(string Propriete, string Libelle, FormatChamp Format, bool Identite = false);

    /// <summary>Nature d'une entrée — détermine ses champs spécifiques.</summary>
    /// <param name="Cle">Clé de la nature.</param>
    /// <param name="Libelle">Libellé affiché dans le titre.</param>
    /// <param name="Type">Type d'entité correspondant à la nature.</param>
    /// <param name="Feminin">Vrai si « supprimée » / « modifiée » s'accordent au féminin.</param>
    public sealed record NatureEntree(string Cle, string Libelle, Type Type, bool Feminin)
    {
        /// <summary>Accorde un participe passé au genre de la nature (« supprimée », « modifié », « créé »).</summary>
        public string Accorder(string participe) => Feminin ? participe + "e" : participe;
    }

    /// <summary>
    /// Référentiel statique des champs journalisés par les entrées.
    /// </summary>
    public static class ChampsEntrees
    {
        // ══════════════════════════════ RÉFÉRENTIEL ══════════════════════════════
        //
        // Le nom de propriété CLR sert d'identité STABLE : le libellé affiché à l'utilisateur peut
        // évoluer sans toucher aux instantanés déjà pris.

        /// <summary>Champs de l'en-tête commun à toutes les entrées.</summary>
        private static readonly Champ[] EnteteCommun =
        [
            new(nameof(EntreeSet.DateEntree),        "Date",                  FormatChamp.Date),
            new(nameof(EntreeSet.Observation),       "Observation",           FormatChamp.Texte),
            new(nameof(EntreeSet.TotalHt),           "Total HT",              FormatChamp.Montant),
            new(nameof(EntreeSet.TotalTva),          "TVA",                   FormatChamp.Montant),
            new(nameof(EntreeSet.TotalTtc),          "Total TTC",             FormatChamp.Montant),
            new(nameof(EntreeSet.TotalRemise),       "Remise",                FormatChamp.Montant),
            new(nameof(EntreeSet.IsRemiseGlobal),        "Remise globale",          FormatChamp.Booleen),
            new(nameof(EntreeSet.IsRistourneDeduite),    "Ristourne déduite",       FormatChamp.Booleen),
            new(nameof(EntreeSet.TotalRemiseGlobal),     "Montant de la remise globale", FormatChamp.Montant),
            new(nameof(EntreeSet.TotalNet),          "Total net",             FormatChamp.Montant),
            new(nameof(EntreeSet.TotalPpa),          "Total PPA",             FormatChamp.Montant),
            new(nameof(EntreeSet.EmployeSetId),      "Employé",               FormatChamp.Employe),
        ];

        /// <summary>Champs propres à chaque nature d'entrée, en tête de l'en-tête.</summary>
        private static readonly Dictionary<Type, Champ[]> EnteteSpecifique = new()
        {
            [typeof(EntreeFournisseurSet)] =
            [
                new(nameof(EntreeFournisseurSet.Numero),        "N° facture",            FormatChamp.Texte, Identite: true),
                new(nameof(EntreeFournisseurSet.FournisseurId), "Fournisseur",           FormatChamp.Fournisseur, Identite: true),
                new(nameof(EntreeFournisseurSet.TypeEntree),    "Pièce",                 FormatChamp.Enumere),
                new(nameof(EntreeFournisseurSet.Echeance),      "Échéance",              FormatChamp.Date),
                new(nameof(EntreeFournisseurSet.TotalNetFacture),"Net à payer (facture)", FormatChamp.Montant),
                new(nameof(EntreeFournisseurSet.IsRemiseFinanciere), "Remise financière",  FormatChamp.Booleen),
            ],
            [typeof(EntreeAvoirSet)] =
            [
                new(nameof(EntreeAvoirSet.Numero),        "N° avoir",             FormatChamp.Texte, Identite: true),
                new(nameof(EntreeAvoirSet.FournisseurId), "Fournisseur",          FormatChamp.Fournisseur, Identite: true),
                new(nameof(EntreeAvoirSet.Echeance),      "Échéance",             FormatChamp.Date),
                new(nameof(EntreeAvoirSet.TotalNetFacture),"Net (pièce)",         FormatChamp.Montant),
            ],
            [typeof(EntreeInventaireSet)] =
            [
                new(nameof(EntreeInventaireSet.InventairesSetId), "Inventaire",     FormatChamp.Inventaire, Identite: true),
            ],
            // Le seul champ propre à la régularisation est son motif.
            [typeof(EntreeRegularisationSet)] =
            [
                new(nameof(EntreeRegularisationSet.Motif),  "Motif",              FormatChamp.Texte, Identite: true),
            ],
            [typeof(EntreesAchatClientSet)] =
            [
                new(nameof(EntreesAchatClientSet.ClientSetId), "Client",          FormatChamp.Client, Identite: true),
            ],
            [typeof(EntreesEchangeRecuSet)] =
            [
                new(nameof(EntreesEchangeRecuSet.PharmaciePartenaireId), "Pharmacie partenaire", FormatChamp.Pharmacie, Identite: true),
            ],
        };

        /// <summary>Référentiel des natures d'entrée, dans l'ordre de repli de <see cref="NatureDe"/>.</summary>
        public static readonly IReadOnlyList<NatureEntree> Natures =
        [
            new("Fournisseur",     "Entrée fournisseur",  typeof(EntreeFournisseurSet),      Feminin: true),
            new("Avoir",           "Avoir fournisseur",    typeof(EntreeAvoirSet),            Feminin: false),
            new("Inventaire",      "Entrée d'inventaire",  typeof(EntreeInventaireSet),       Feminin: true),
            new("Regularisation",  "Régularisation de stock", typeof(EntreeRegularisationSet),Feminin: true),
            new("AchatClient",     "Achat client",        typeof(EntreesAchatClientSet),     Feminin: false),
            new("Echange",         "Échange reçu",         typeof(EntreesEchangeRecuSet),     Feminin: false),
        ];

        /// <summary>Filet de sécurité : type non répertorié → nature générique.</summary>
        private static readonly NatureEntree NatureInconnue = new("Autre", "Entrée", typeof(EntreeSet), Feminin: true);

        /// <summary>Nature d'une entrée d'après son type d'entité. Jamais <c>null</c> (repli « Autre »).</summary>
        public static NatureEntree NatureDe(Type? type) => type == null
            ? NatureInconnue
            : Natures.FirstOrDefault(n => n.Type.IsAssignableFrom(type)) ?? NatureInconnue;

        /// <summary>
        /// En-tête COMPLET d'une nature : ses champs spécifiques puis les communs.
        /// </summary>
        public static IReadOnlyList<Champ> Entete(Type? type)
        {
            // The fallback nature's type is EntreeSet, which has no entry in EnteteSpecifique, so
            // an unknown or null type gets only the common header fields.
            var nature = NatureDe(type);
            // Specific fields come first so that identity fields such as the invoice number or
            // supplier lead the header; the common array is returned as is when there is nothing
            // to add.
            return EnteteSpecifique.TryGetValue(nature.Type, out var specifiques)
                ? [.. specifiques, .. EnteteCommun]
                : EnteteCommun;
        }

        /// <summary>Champs des lignes d'un bon d'entrée (liste fixe — aucun champ n'est propre à un type).</summary>
        public static readonly IReadOnlyList<Champ> LigneEntree =
        [
            new(nameof(LigneEntreeSet.ProduitId),     "Produit",            FormatChamp.Produit, Identite: true),
            new(nameof(LigneEntreeSet.Lot),           "Lot",                FormatChamp.Texte, Identite: true),
            new(nameof(LigneEntreeSet.Qte),           "Qté",                FormatChamp.Quantite),
            new(nameof(LigneEntreeSet.Expiration),    "Péremption",         FormatChamp.Date),
            new(nameof(LigneEntreeSet.PrixHt),        "Prix d'achat HT",    FormatChamp.Montant),
            new(nameof(LigneEntreeSet.Tva),           "TVA",                FormatChamp.Quantite),
            new(nameof(LigneEntreeSet.Ppa),           "PPA",                FormatChamp.Montant),
            new(nameof(LigneEntreeSet.Shp),           "SHP",                FormatChamp.Montant),
            new(nameof(LigneEntreeSet.PrixVente),     "Prix de vente",      FormatChamp.Montant),
            new(nameof(LigneEntreeSet.TypeBonus),     "Type de bonus",      FormatChamp.Enumere),
            new(nameof(LigneEntreeSet.ValeurBonus),   "Bonus",              FormatChamp.Quantite),
            new(nameof(LigneEntreeSet.Remise),        "Remise",             FormatChamp.Montant),
            new(nameof(LigneEntreeSet.IsVrac),        "Vrac",               FormatChamp.Booleen),
            new(nameof(LigneEntreeSet.PrixVrac),      "Prix vrac",          FormatChamp.Montant),
            // Le dépôt de la ligne : ce qu'on a reçu où.
            new(nameof(LigneEntreeSet.DepotSetId),    "Dépôt",              FormatChamp.Depot),
            new(nameof(LigneEntreeSet.CodeBarre),     "Code-barres",        FormatChamp.Texte),
            new(nameof(LigneEntreeSet.Observation),   "Observation",        FormatChamp.Texte),
            new(nameof(LigneEntreeSet.TotalNet),      "Total net",          FormatChamp.Montant),
        ];

        /// <summary>Champs des lignes d'un avoir : le lot SORTI et le montant du retour.</summary>
        public static readonly IReadOnlyList<Champ> LigneAvoir =
        [
            new(nameof(LigneAvoirSet.LigneEntreeSetId), "Lot",          FormatChamp.LotEntree, Identite: true),
            new(nameof(LigneAvoirSet.Qte),              "Qté",          FormatChamp.Quantite),
            new(nameof(LigneAvoirSet.TotalTtc),         "Total TTC",    FormatChamp.Montant),
            new(nameof(LigneAvoirSet.TotalNet),         "Total net",    FormatChamp.Montant),
        ];

        /// <summary>Propriétés CLR des natures d'entrée, mises en cache par couple (type, propriété).</summary>
        private static readonly ConcurrentDictionary<(Type, string), PropertyInfo?> Proprietes = new();

        /// <summary>
        /// Instantané des champs donnés sur une entité.
        /// Clé = propriété CLR : le renommage d'un libellé ne casse pas les instantanés déjà pris.
        /// </summary>
        public static Dictionary<string, object?> Instantane(object entite, IReadOnlyList<Champ> champs)
        {
            // Keys are the CLR property names, not the labels, so a snapshot stays comparable
            // after a label is renamed.
            var resultat = new Dictionary<string, object?>(champs.Count);
            var type = entite.GetType();

            foreach (var champ in champs)
            {
                // The cache key includes the concrete runtime type, because the same property name
                // can resolve differently on two entry types; a missing property is cached as null
                // too, so the reflection lookup runs once per pair.
                var propriete = Proprietes.GetOrAdd((type, champ.Propriete),
                    k => k.Item1.GetProperty(k.Item2, BindingFlags.Public | BindingFlags.Instance));
                // A field whose property does not exist on this type is recorded as null rather
                // than throwing, so a shared field list can be applied to every nature.
                resultat[champ.Propriete] = propriete?.GetValue(entite);
            }

            // The result holds one key per field name; a field listed twice keeps only its last
            // value.
            return resultat;
        }

        /// <summary>
        /// Comparaison de deux valeurs d'instantané : les chaînes sont rognées (blanches = nulles),
        /// les dates sont comparées au tick près.
        /// </summary>
        public static bool Egal(object? a, object? b)
        {
            // Blank strings become null and the rest are trimmed, so "" versus null or "abc "
            // versus "abc" is not reported as a change.
            if (a is string sa) a = string.IsNullOrWhiteSpace(sa) ? null : sa.Trim();
            if (b is string sb) b = string.IsNullOrWhiteSpace(sb) ? null : sb.Trim();

            // A null on one side only counts as a difference; two nulls count as equal.
            if (a == null || b == null) return a == null && b == null;
            // Ticks are compared directly, so two DateTime values with the same instant but a
            // different Kind still count as equal.
            if (a is DateTime da && b is DateTime db) return da.Ticks == db.Ticks;

            // Equals is the boxed value equality, so an int 5 and a decimal 5 are unequal; both
            // snapshots must come from the same property type.
            return a.Equals(b);
        }

        /// <summary>
        /// Valeur VIDE au sens métier.
        /// Chaîne vide, zéro, false, Guid vide et date par défaut sont tenus pour absents.
        /// </summary>
        public static bool EstVide(object? v) => v switch
        {
            null     => true,
            string s => string.IsNullOrWhiteSpace(s),
            decimal d => d == 0m,
            int i    => i == 0,
            bool b   => !b,
            Guid g   => g == Guid.Empty,
            DateTime t => t == default,
            _        => false,
        };

        /// <summary>Culture de formatage : séparateur de milliers ESPACE.</summary>
        public static readonly CultureInfo Culture = CreerCulture();

        /// <summary>
        /// The culture is cloned because cultures from GetCultureInfo are read-only and setting the
        /// separator on them would throw.
        /// </summary>
        private static CultureInfo CreerCulture()
        {
            var c = (CultureInfo)CultureInfo.GetCultureInfo("fr-DZ").Clone();
            // With this separator, 1234567.5 formatted as "N2" gives "1 234 567,50".
            c.NumberFormat.NumberGroupSeparator = " ";
            return c;
        }

        /// <summary>
        /// Mise en forme d'une valeur pour l'affichage selon le format du champ ; les champs FK
        /// sont nommés par <paramref name="nommer"/>.
        /// </summary>
        public static string Formater(Champ champ, object? valeur, Func<FormatChamp, object, string?> nommer)
        {
            // Null and blank strings both show as a dash before any format-specific handling, so
            // the converters below never see them.
            if (valeur is null || valeur is string s && string.IsNullOrWhiteSpace(s))
                return "—";

            // Convert.ToDecimal throws on a value that is not numeric, so Montant and Quantite
            // fields must hold numbers. For example, 12.50 formatted as "0.##" gives "12,5".
            return champ.Format switch
            {
                FormatChamp.Montant  => Convert.ToDecimal(valeur, CultureInfo.InvariantCulture).ToString("N2", Culture),
                FormatChamp.Quantite => Convert.ToDecimal(valeur, CultureInfo.InvariantCulture).ToString("0.##", Culture),
                FormatChamp.Date     => valeur is DateTime t ? t.ToString("dd/MM/yyyy", Culture) : valeur.ToString()!,
                FormatChamp.Booleen  => valeur is true ? "oui" : "non",
                FormatChamp.Texte    => valeur.ToString()!.Trim(),
                FormatChamp.Enumere  => valeur.ToString()!.Trim(),
                _                    => EstVide(valeur) ? "—" : nommer(champ.Format, valeur) ?? $"(inconnu : {valeur})",
            };
        }
    }
}

using DalvoNo.Modules.CHIFA.Models;

namespace DalvoNo.Modules.CHIFA.Importation.NonImportees;

/// <summary>
/// Ce que "facture importée" veut dire — en une seule version, pour tout le monde.
///
/// Une facture CHIFA est réputée importée quand son numéro, ramené à sa clé de rapprochement
/// (<see cref="Cle"/>), se retrouve parmi les numéros de ventes de l'officine.
///
/// Seule une facture ANNULÉE (<c>CODE_ETAT_FACT = 'A'</c>) est exclue : elle n'a pas à être importée.
/// </summary>
public static class FacturesNonImportees
{
    /// <summary><c>CODE_ETAT_FACT = 'A'</c> : facture annulée — jamais à importer.</summary>
    public const char EtatAnnulee = 'A';

    /// <summary>
    /// Au-delà, la facture est signalée en retard. Sert à libeller, jamais à filtrer — on les voit TOUTES.
    /// </summary>
    public const int RetardJours = 3;

    /// <summary>
    /// Clé de rapprochement d'un numéro de facture CHIFA. Le zéro de tête n'est pas identifiant —
    /// même règle que pour les ventes.
    /// </summary>
    public static string Cle(string? numero)
    {
        // Null, empty or blank numbers give an empty key; callers drop empty keys so they never
        // match anything.
        if (string.IsNullOrWhiteSpace(numero))
            return string.Empty;

        // Trim, upper-case, then strip leading zeros: "00123a" and "123A" share the key "123A".
        var propre = numero.Trim().ToUpperInvariant().TrimStart('0');
        // A number made only of zeros, such as "000", keeps the key "0" rather than becoming empty
        // and being discarded.
        return propre.Length == 0 ? "0" : propre;
    }

    /// <summary>
    /// Clé du bénéficiaire pour reconnaître une instance en attente : NSS + rang.
    /// </summary>
    public static string CleBeneficiaire(string? nss, string? rang)
        => $"{nss?.Trim()}|{rang?.Trim()}";

    /// <summary>Montant en dinars algériens, comme dans le reste du module CHIFA.</summary>
    public static string Da(decimal montant)
        => $"{montant.ToString("N2", Fr).Replace('\u202F', ' ').Replace('\u00A0', ' ')} DA";

    /// <summary>
    /// Ce qui doit être affiché : les non-annulées de la période dont le numéro ne se retrouve dans
    /// aucune vente.
    ///
    /// Si la période contient des factures mais qu'AUCUNE n'est rapprochée d'une vente, le
    /// rapprochement ne peut rien conclure : le bilan le dit tel quel plutôt que de tout signaler.
    /// </summary>
    public static BilanNonImportees Calculer(IEnumerable<FactureChifaApercu> factures,
                                             IEnumerable<string> numerosVentes,
                                             IEnumerable<string>? beneficiairesEnInstance,
                                             DateTime depuis, DateTime maintenant)
    {
        // Sale numbers with no usable key are dropped, so a blank sale number can never mark a
        // blank invoice as imported.
        var cles = numerosVentes.Select(Cle).Where(c => c.Length > 0).ToHashSet();
        // With no beneficiary list, no invoice is flagged as having a pending instance.
        var beneficiaires = beneficiairesEnInstance?.ToHashSet() ?? [];

        // Cancelled invoices and invoices without a number are left out of the period count as
        // well as the alerts.
        var periode = factures
            .Where(f => f.Etat != EtatAnnulee && !string.IsNullOrWhiteSpace(f.NumFact))
            .ToList();

        // Keeps the matched keys, so the report can tell whether the match against sales proved
        // anything at all.
        var importees = new HashSet<string>();

        var aNotifier = new List<FactureNonImportee>();

        foreach (var facture in periode)
        {
            // Both sides use the same key, so leading zeros or letter case never make a false
            // mismatch.
            var cle = Cle(facture.NumFact);

            if (cles.Contains(cle))
            {
                importees.Add(cle);
                continue;
            }

            // Age is counted in calendar days and clamped to zero, so an invoice dated in the
            // future shows 0 rather than a negative age.
            var age = Math.Max(0, (maintenant.Date - facture.DateFact.Date).Days);

            aNotifier.Add(new FactureNonImportee(
                facture,
                age,
                // Signée il y a moins de Recul : peut-être encore en cours d'enregistrement.
                maintenant - facture.DateFact < Recul,
                // Le bénéficiaire a une instance en attente : la facture est à importer dessus.
                !string.IsNullOrWhiteSpace(facture.Nss) &&
                beneficiaires.Contains(CleBeneficiaire(facture.Nss, facture.Rang))));
        }

        // Ni "rien à signaler" ni "tout va bien" : la période contient des factures, c'est la
        // présence des mêmes numéros côté ventes qui manque pour clore le rapprochement.
        var etat = periode.Count > 0 && importees.Count == 0
            ? EtatBilanNonImportees.AucunePreuveDeRapprochement
            : EtatBilanNonImportees.Etabli;

        // When nothing matched, the list is returned empty so that no invoice is reported on
        // unproven grounds. The period count is still carried through.
        return new BilanNonImportees(
            etat,
            etat == EtatBilanNonImportees.Etabli
                ? aNotifier.OrderByDescending(f => f.DateFact).ToList()
                : [],
            importees,
            depuis,
            maintenant,
            periode.Count);
    }

    /// <summary>Libellé de l'onglet : il dit d'abord ce qui exige une action.</summary>
    public static string LibellePastille(int nombre)
        => nombre > 0 ? $"CHIFA · {nombre} à importer" : string.Empty;

    /// <summary>Phrase du panneau : on dit d'abord si l'on est sûr, puis ce qui est en attente.</summary>
    public static string Resume(BilanNonImportees bilan)
    {
        // The uncertain states are worded before any count, so the operator first learns whether
        // the figure can be trusted.
        return bilan.Etat switch
        {
            EtatBilanNonImportees.Inconnu => "Rapprochement en cours…",
            EtatBilanNonImportees.BaseChifaInjoignable
                => "Base CHIFA injoignable : impossible de dire quelles factures restent à importer.",
            EtatBilanNonImportees.BaseOfficineInjoignable
                => "Base de l'officine injoignable : rapprochement impossible pour l'instant.",
            EtatBilanNonImportees.AucunePreuveDeRapprochement
                => "Aucune facture CHIFA de la période n'est rattachée à une vente DalvoNo : "
                   + "le rapprochement ne peut rien conclure.",
            _ when bilan.Nombre == 0
                => bilan.Factures.Count == 0
                    ? "Toutes les factures CHIFA de la période sont importées."
                    : "Rien en attente — la facture signée à l'instant est en cours d'enregistrement.",
            _ => BilanLibelleAImporter(bilan)
        };

        // The age appears only when the oldest invoice is at least one day old; on the same day
        // the clause is left out.
        static string BilanLibelleAImporter(BilanNonImportees b)
        {
            var nombre = b.Nombre == 1 ? "1 facture CHIFA à importer" : $"{b.Nombre} factures CHIFA à importer";
            var anciennete = b.PlusAncienne is { AgeJours: > 0 } plus ? $" · la plus ancienne {plus.AgeLibelle}" : string.Empty;
            return $"{nombre} · part caisse {Da(b.TotalPartCaisse)}{anciennete}";
        }
    }

    /// <summary>
    /// Invoices signed within the last ten minutes are marked as possibly still being recorded.
    /// </summary>
    public static readonly TimeSpan Recul = TimeSpan.FromMinutes(10);

    /// <summary>
    /// The French culture sets the separators in Da. Its non-breaking spaces are then swapped for
    /// plain spaces, for example "1 234,50 DA".
    /// </summary>
    internal static readonly System.Globalization.CultureInfo Fr =
        System.Globalization.CultureInfo.GetCultureInfo("fr-FR");
}

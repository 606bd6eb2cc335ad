using System.Globalization;
using System.Text;
using DalvoNo.Modules.CHIFA.Exploration;
using DalvoNo.Modules.CHIFA.Models;

namespace DalvoNo.Modules.CHIFA.Services;

/// <summary>
/// Messages Telegram CHIFA : règlement du bordereau (montant viré) et accusé des journaux de paiement.
/// Ce fichier n'est que du rendu HTML, sans SQL.
/// </summary>
public static class BordereauRegleTelegramMessage
{
    /// <summary>Budget de caractères du message normal, marge sous la limite Telegram de 4096.</summary>
    private const int BudgetCaracteres = 3900;

    /// <summary>Pied renvoyant vers la fiche détaillée d'une ordonnance.</summary>
    private const string PiedDetail =
        "\nDétail complet : DalvoNo ▸ CHIFA ▸ Bordereaux CHIFA.";

    /// <summary>
    /// Budget des ordonnances payées : 3780 + pied (≈85 car.) ≈ 3865, sous les 3900 du budget normal.
    /// La liste des rejets reste bornée par son propre budget.
    /// </summary>
    private const int BudgetPayees = 3780;

    /// <summary>Forfait ajouté par dossier au montant payé d'une facture du journal.</summary>
    private const decimal FaeParDossier = 5m;

    /// <summary>
    /// Message « bordereau réglé » : montant viré + bilan reconciliation (rejets/payées).
    /// </summary>
    public static string ComposerHtml(
        string numBord,
        string? centre,
        int nbOrdonnances,
        decimal montantVire,
        string? datePaiement,
        BordereauRejetAnalyse? analyse)
    {
        var sb = new StringBuilder();
        sb.Append("💰 <b>Bordereau réglé par la CNAS</b>\n\n");
        sb.Append("Bordereau <b>N° ").Append(H(numBord)).Append("</b>");
        if (!string.IsNullOrWhiteSpace(centre))
            sb.Append(" — centre ").Append(H(centre));
        sb.Append('\n');
        sb.Append("🧾 ").Append(nbOrdonnances).Append(" ordonnance(s) transmise(s)\n");
        sb.Append("💵 Montant viré : <b>").Append(Da(montantVire)).Append("</b>\n");
        if (!string.IsNullOrWhiteSpace(datePaiement))
            sb.Append("📅 Payé le ").Append(H(datePaiement)).Append('\n');

        // When there is no analysis, or it was not verified, only the transferred amount is
        // reliable. This takes the fallback path and returns early, so no balance or rejection
        // list is built from unchecked data.
        if (analyse == null || !analyse.Verifie)
        {
            AjouterDetailIndisponible(sb, analyse, montantVire);
            return sb.ToString();
        }

        AjouterBilan(sb, analyse, "Bilan du règlement");
        // The footer pointing to the detailed record is appended only when at least one rejected
        // prescription was listed. A batch paid in full ends without it.
        if (AjouterRejets(sb, analyse))
            sb.Append(PiedDetail);
        return sb.ToString();
    }

    /// <summary>
    /// « Journal de paiement disponible » : info utile (payé / en attente) avant le virement.
    /// Si <paramref name="analyse"/> est vérifiée et porte des factures, le message s'y appuie ;
    /// sinon il dégrade vers un résumé par journal.
    /// </summary>
    public static string ComposerJournalHtml(
        string numBord,
        string? centre,
        int nbOrdonnances,
        JournalPaiement journal,
        BordereauRejetAnalyse? analyse)
    {
        var sb = new StringBuilder();
        sb.Append("📑 <b>Journal de paiement CNAS disponible</b>\n\n");
        sb.Append("Bordereau <b>N° ").Append(H(numBord)).Append("</b>");
        if (!string.IsNullOrWhiteSpace(centre))
            sb.Append(" — centre ").Append(H(centre));
        sb.Append('\n');
        if (nbOrdonnances > 0)
            sb.Append("🧾 ").Append(nbOrdonnances).Append(" ordonnance(s) transmise(s)\n");
        sb.Append("⏳ Virement pas encore constaté — vous serez prévenu au règlement.\n");

        // The journal message uses the reconciliation only if it is verified and holds invoices.
        // Otherwise it falls back to totals recomputed from the journal lines alone.
        if (analyse != null && analyse.Verifie && analyse.NbFactures > 0)
        {
            AjouterBilan(sb, analyse, "Bilan du journal");
            AjouterRejets(sb, analyse);
            AjouterPayees(sb, analyse.Factures.Where(f => f.Statut == RejetStatut.Paye)
                .Select(f => (f.NumFact, f.BeneficiaireNom, f.MontantPaye)).ToList());
        }
        else
        {
            AjouterJournalSeul(sb, journal);
        }
        // Unlike ComposerHtml, the journal message always ends with the footer, whichever branch
        // ran.
        sb.Append(PiedDetail);
        return sb.ToString();
    }

    /// <summary>
    /// Section « ✅ Ordonnances payées » (numéro + nom + net payé), bornée par <see cref="BudgetPayees"/>
    /// avec le même mécanisme « … et N autre(s) ordonnance(s) payée(s). » que les rejets.
    /// </summary>
    private static void AjouterPayees(StringBuilder sb, IReadOnlyList<(string NumFact, string? BeneficiaireNom, decimal MontantPaye)> payees)
    {
        if (payees.Count == 0)
            return;

        sb.Append('\n');
        sb.Append("✅ <b>Ordonnances payées (").Append(payees.Count).Append(")</b>\n");
        var ecrites = 0;
        foreach (var (numFact, nom, montant) in payees)
        {
            var entree = new StringBuilder()
                .Append("• N° ").Append(H(numFact))
                .Append(string.IsNullOrWhiteSpace(nom) ? "" : " — " + H(nom.Trim()))
                .Append(" — ").Append(Da(montant))
                .Append('\n')
                .ToString();
            // The test measures the whole message built so far, header and earlier sections
            // included, not just this list. When rejections come before it and take up much of the
            // space, fewer paid entries fit. The first entry that does not fit stops the loop, so
            // later shorter entries are never tried.
            if (sb.Length + entree.Length > BudgetPayees)
                break;
            sb.Append(entree);
            ecrites++;
        }

        // Skipped entries are counted and summarised in one line so that the total in the heading
        // still adds up.
        if (ecrites < payees.Count)
            sb.Append("… et ").Append(payees.Count - ecrites).Append(" autre(s) ordonnance(s) payée(s).\n");
    }

    /// <summary>
    /// Regroupe les lignes du journal par facture (MontPs + MontMaj, plus un forfait par dossier)
    /// pour la liste des payées, puis affiche le résumé du journal. Repli quand la reconciliation
    /// échoue (base CHIFA illisible).
    /// </summary>
    private static void AjouterJournalSeul(StringBuilder sb, JournalPaiement journal)
    {
        var detail = journal.DetailJournal ?? new List<LigneJournalPaiement>();
        // Lines without an invoice number are ignored, and numbers are trimmed before grouping, so
        // "12 " and "12" merge. Each group's amount is the sum of MontPs plus MontMaj, with null
        // counted as 0, plus 5 DA for each line in the group. For example, two lines of 100+20 and
        // 50+0 give 170 + 2×5 = 180.
        var payees = detail.Where(l => !string.IsNullOrWhiteSpace(l.NumFact))
            .GroupBy(l => l.NumFact!.Trim())
            .Select(g => (Num: g.Key, (string?)null, Montant: g.Sum(l => (l.MontPs ?? 0m) + (l.MontMaj ?? 0m)) + g.Count() * FaeParDossier))
            .Where(p => p.Montant > 0)
            .OrderBy(p => p.Num)
            .ToList();

        sb.Append('\n');
        sb.Append("📊 <b>Bilan du journal</b>\n");
        sb.Append("Payé : <b>").Append(Da(payees.Sum(p => p.Montant))).Append("</b> · ✅ ").Append(payees.Count).Append(" payée(s)\n");
        sb.Append("ℹ️ Rejets non déterminables pour le moment (factures de la base CHIFA ")
          .Append("illisibles) — consultez Bordereaux CHIFA dans DalvoNo.\n");
        AjouterPayees(sb, payees);
    }

    /// <summary>Lignes « Dû X → payé Y (Z %) », « ✅ n payée(s) · ⚠️ r · ⛔ t », puis « ⏳ n en attente ».</summary>
    private static void AjouterBilan(StringBuilder sb, BordereauRejetAnalyse analyse, string titre)
    {
        sb.Append('\n');
        sb.Append("📊 <b>").Append(titre).Append("</b>\n");
        sb.Append("Dû ").Append(Da(analyse.TotalFacture)).Append(" → payé ").Append(Da(analyse.TotalPaye));
        // The percentage is skipped when the amount due is zero, which avoids a division by zero.
        // For example, 9 000 paid on 10 000 due shows "(90 %)".
        if (analyse.TotalFacture > 0)
            sb.Append(" (").Append(((double)(analyse.TotalPaye / analyse.TotalFacture) * 100d)
                .ToString("0.#", CultureDz)).Append(" %)");
        sb.Append('\n');
        if (analyse.TotalRejete > 0)
            sb.Append("Rejeté : <b>").Append(Da(analyse.TotalRejete)).Append("</b>\n");
        sb.Append("✅ ").Append(analyse.NbPaye).Append(" payée(s) · ⚠️ ")
          .Append(analyse.NbRejetPartiel).Append(" rejet(s) partiel(s) · ⛔ ")
          .Append(analyse.NbRejetTotal).Append(" rejet(s) total");
        if (analyse.NbEnAttente > 0)
            sb.Append(" · ⏳ ").Append(analyse.NbEnAttente).Append(" en attente");
        sb.Append('\n');
    }

    /// <summary>
    /// Section « ⛔ Ordonnances rejetées » : une entrée dense par facture rejetée (N°, date, nom du
    /// bénéficiaire, n° d'assuré s'il est connu, montant, écart et médicaments REFUS probables).
    /// Bornée par <see cref="BudgetCaracteres"/> : « … et N autre(s) ordonnance(s) rejetée(s). ».
    /// </summary>
    private static bool AjouterRejets(StringBuilder sb, BordereauRejetAnalyse analyse)
    {
        var rejetees = analyse.Factures
            .Where(f => f.Statut is RejetStatut.RejetPartiel or RejetStatut.RejetTotal)
            .ToList();
        // With no rejections, the "all paid" line appears only if something was actually paid, so
        // a batch that is entirely pending does not claim full payment. Returning false tells the
        // caller that no rejection list was written.
        if (rejetees.Count == 0)
        {
            if (analyse.NbPaye > 0 && analyse.NbEnAttente == 0)
                sb.Append("\n✅ Aucun rejet : toutes les ordonnances ont été payées.\n");
            return false;
        }

        sb.Append('\n');
        sb.Append("⛔ <b>Ordonnances rejetées (").Append(rejetees.Count).Append(")</b>\n");
        var ecrites = 0;
        foreach (var f in rejetees)
        {
            var entree = ComposerEntreeRejet(f);
            // This uses the same cumulative-length rule as the paid list, against the larger
            // overall budget, so the message stays under Telegram's 4096-character limit.
            if (sb.Length + entree.Length > BudgetCaracteres)
                break;
            sb.Append(entree);
            ecrites++;
        }

        if (ecrites < rejetees.Count)
            sb.Append("… et ").Append(rejetees.Count - ecrites).Append(" autre(s) ordonnance(s) rejetée(s).\n");
        return true;
    }

    /// <summary>Une entrée dense d'ordonnance rejetée : ligne facture + ligne indentée (assuré, montants).</summary>
    private static string ComposerEntreeRejet(FactureRejetEntry f)
    {
        var sb = new StringBuilder();
        var total = f.Statut == RejetStatut.RejetTotal;
        sb.Append(total ? "⛔" : "⚠️").Append(" <b>N° ").Append(H(f.NumFact)).Append("</b>");
        if (f.DateFact.HasValue)
            sb.Append(" du ").Append(f.DateStr);
        // The beneficiary name is trimmed and escaped. A blank name is replaced by a fixed
        // placeholder so the entry line keeps its shape.
        sb.Append(" — ").Append(H(string.IsNullOrWhiteSpace(f.BeneficiaireNom) ? "bénéficiaire inconnu" : f.BeneficiaireNom!.Trim()));
        sb.Append('\n');
        // Indentation de 4 espaces de la seconde ligne.
        sb.Append("    ");
        if (!string.IsNullOrWhiteSpace(f.NumAssure))
            sb.Append("assuré ").Append(H(f.NumAssure)).Append(" · ");
        if (total)
        {
            sb.Append("rejet TOTAL : <b>").Append(Da(f.MontantFacture)).Append("</b>");
            if (f.Medicaments is { Count: > 0 })
                sb.Append(" · ").Append(f.Medicaments.Count).Append(" médicament(s)");
            sb.Append('\n');
        }
        else
        {
            sb.Append("payé ").Append(Da(f.MontantPaye))
              .Append(" sur ").Append(Da(f.MontantFacture))
              .Append(" — manque <b>").Append(Da(f.Ecart)).Append("</b>\n");
            // Only medicines flagged as probable rejections are listed, and only for partial
            // rejections. A total rejection shows just the medicine count.
            var probables = f.Medicaments?.Where(m => m.RejetProbable).ToList();
            if (probables is { Count: > 0 })
                sb.Append("    ↳ refus probable : ")
                  .Append(string.Join(", ", probables.Select(m => H(m.Medicament) + " (" + Da(m.Mont) + ")")))
                  .Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Repli « CHIFA injoignable » : on n'a que le montant viré ; le dû vient de l'analyse
    /// si elle porte des factures. Écart &gt; 0,01 DA → rejet(s) probable(s).
    /// </summary>
    private static void AjouterDetailIndisponible(StringBuilder sb, BordereauRejetAnalyse? analyse, decimal montantVire)
    {
        sb.Append('\n');
        sb.Append("ℹ️ Détail des rejets indisponible pour le moment (journal de paiement CNAS ")
          .Append("injoignable) — consultez Bordereaux CHIFA dans DalvoNo.\n");
        if (analyse is { NbFactures: > 0 })
        {
            sb.Append("Dû total : ").Append(Da(analyse.TotalFacture)).Append('\n');
            var ecart = analyse.TotalFacture - montantVire;
            // A tolerance of 0.01 DA absorbs rounding, so a difference of a cent or less does not
            // trigger a rejection warning. A transfer larger than the amount due gives a negative
            // difference and produces no warning.
            if (ecart > 0.01m)
                sb.Append("⚠️ Écart de <b>").Append(Da(ecart)).Append("</b> entre le dû et le viré — des rejets sont probables.\n");
        }
    }

    /// <summary>Montant au format « N2 » suivi de « DA », séparateur de milliers espace insécable
    /// de la culture officine.</summary>
    private static string Da(decimal montant) => montant.ToString("N2", CultureDz) + " DA";

    /// <summary>
    /// The ampersand must be escaped first. Otherwise the "&amp;" inside the "&amp;lt;" and
    /// "&amp;gt;" produced next would be escaped a second time. Only &amp;, &lt; and &gt; are
    /// escaped, which is enough for text placed between Telegram HTML tags.
    /// </summary>
    private static string H(string? texte) =>
        (texte ?? string.Empty).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    /// <summary>Séparateur de milliers = espace insécable (culture officine).</summary>
    public static readonly CultureInfo CultureDz = CreerCultureDz();

    private static CultureInfo CreerCultureDz()
    {
        // The culture is cloned because GetCultureInfo returns a read-only instance whose
        // NumberFormat cannot be modified.
        var culture = (CultureInfo)CultureInfo.GetCultureInfo("fr-DZ").Clone();
        // A non-breaking space keeps a figure such as "12 345,00 DA" from being split across lines
        // in the chat.
        culture.NumberFormat.NumberGroupSeparator = "\u00A0";
        return culture;
    }
}

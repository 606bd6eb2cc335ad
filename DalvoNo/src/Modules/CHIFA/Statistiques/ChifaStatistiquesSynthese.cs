/*
 * Turns CHIFA billing figures into a management summary for a chosen period: it first records the
 * raw figures as data lines, then adds graded messages (alert, attention, info, positive) and
 * recommendations for recovery, open or unpaid bordereaux, medical-control rejections, billing
 * trend, gap months, concentration and the current month. Every check writes into one
 * SyntheseBuilder, and the ordered result comes from its final Construire call. The current month
 * is set apart from complete months by comparing year and month with the supplied aujourdhui date,
 * so results depend on that argument rather than on the system clock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalvoNo.Modules.Statistiques.Synthese;

namespace DalvoNo.Modules.CHIFA.Statistiques;

/// <summary>
/// Synthèse des statistiques CHIFA : conseils de gestion tirés des chiffres de facturation,
/// des bordereaux et du contrôle médical de la CNAS.
/// </summary>
public static class ChifaStatistiquesSynthese
{
    /// <summary>
    /// Day counts are measured from the end of the period (au), not from each invoice; the double
    /// thresholds are percentages compared with rates such as TauxRecouvrement and TauxRejet.
    /// </summary>
    public const int JoursVirementAttendu = 90;
    public const int JoursClotureAttendue = 45;
    public const double RecouvrementAttendu = 90;
    public const double RejetCmAlerte = 10;
    public const double RejetCmAttention = 5;
    public const double RejetCmFaible = 2;
    public const double VariationTendance = 15;
    public const double PartTop5Medicaments = 30;

    /// <summary>
    /// Each check below runs independently and in a fixed order, so messages appear in that order.
    /// Passing aujourdhui in keeps the result reproducible for a given date.
    /// </summary>
    public static SyntheseResultat Construire(
        ChifaStatsSummary s, IReadOnlyList<MoisStat> mensuel, IReadOnlyList<CentreStat> centres,
        IReadOnlyList<MedicamentStat> medicaments, IReadOnlyList<TauxStat> taux, CmStat cm,
        IReadOnlyList<MotifRejetStat> motifs, IReadOnlyList<BordereauEtatStat> bordereaux,
        IReadOnlyList<PrescripteurStat> prescripteurs, DateTime du, DateTime au, DateTime aujourdhui)
    {
        var b = new SyntheseBuilder();
        // With no summary or zero invoices, only this one info message is produced and none of the
        // figures are listed.
        if (s == null || s.NbFactures == 0)
        {
            b.Info("Aucune facture CHIFA sur la période (ou base CHIFA du poste injoignable).");
            return b.Construire();
        }
        // Null lists become empty so the LINQ calls below never throw; checks on empty input
        // simply produce nothing.
        mensuel ??= [];
        centres  ??= [];
        medicaments ??= [];
        taux ??= [];
        cm ??= new CmStat();
        motifs ??= [];
        bordereaux ??= [];
        prescripteurs ??= [];

        // Days since the period ended, e.g. au = 1 Jan and today = 15 Apr gives 104. If au is in
        // the future this is negative, so none of the "period closed since" branches fire.
        int depuisFin = (int)(aujourdhui.Date - au.Date).TotalDays;
        // Complete months only; the trend and gap checks use this list so a partial current month
        // cannot look like a drop or a gap.
        var hors = mensuel.Where(m => !(m.Annee == aujourdhui.Year && m.Mois == aujourdhui.Month)).ToList();

        b.Donnee("Période", $"{du:dd/MM/yyyy} – {au:dd/MM/yyyy}")
         .Donnee("Total facturé", Fmt.Da(s.TotalFacture))
         .Donnee("Factures", Fmt.N(s.NbFactures))
         .Donnee("Bénéficiaires", Fmt.N(s.NbBeneficiaires))
         .Donnee("Part assuré (payée au comptoir)", Fmt.Da(s.PartCnas))
         .Donnee("Part caisse (remboursée par la CNAS)", Fmt.Da(s.PartOfficine))
         .Donnee("Majoration", Fmt.Da(s.MontantMajoration))
         .Donnee("Dû par la caisse", Fmt.Da(s.DuCaisse))
         .Donnee("Recouvré (bordereaux virés)", Fmt.Da(s.Recouvre))
         .Donnee("Reste à recouvrer", Fmt.Da(s.CreanceChifa))
         .Donnee("Taux de recouvrement", Fmt.Pct(s.TauxRecouvrement))
         .Donnee("Contrôle médical : quantités rejetées", Fmt.Pct(cm.TauxRejet));
        // One line per bordereau state; NomEtat turns the state code into a label.
        foreach (var bo in bordereaux)
            b.Donnee("Bordereaux « " + NomEtat(bo.Etat) + " »", Fmt.N(bo.Nb));
        foreach (var m in mensuel.TakeLast(12))
            b.Donnee("Facturé " + m.Label + (m.Annee == aujourdhui.Year && m.Mois == aujourdhui.Month ? " (en cours)" : ""), Fmt.Da(m.Total) + " (" + Fmt.Pluriel(m.Nb, "facture") + ")");
        // These lines keep the input order of centres and medicaments, whereas the checks further
        // down sort by amount.
        foreach (var c in centres.Take(3)) b.Donnee("Centre " + c.Display, Fmt.Da(c.Total) + " (" + Fmt.Pct(c.Pct) + ")");
        foreach (var m in medicaments.Take(5)) b.Donnee("Médicament " + m.Nom, Fmt.Da(m.Montant));

        // 1. Recouvrement de la caisse — distinguer "à relancer" de "simplement en cours"
        if (s.DuCaisse > 0)
        {
            // All three conditions are needed: e.g. 104 days since the end, 80 % recovered and
            // money still owed gives an alert; at 60 days the same amounts only give an info
            // message.
            if (depuisFin > JoursVirementAttendu && s.TauxRecouvrement < RecouvrementAttendu && s.CreanceChifa > 0)
                b.Alerte($"Période close depuis plus de {JoursVirementAttendu} jours, mais {Fmt.Da(s.CreanceChifa)} restent à recouvrer ({Fmt.Pct(s.TauxRecouvrement)} du dû viré).")
                 .Recommander("Vérifier dans CHIFA que toutes les factures de la période figurent dans un bordereau clôturé et déposé, puis relancer le centre CNAS pour les bordereaux non virés.", true);
            else if (s.CreanceChifa > 0)
                b.Info($"Reste à recouvrer : {Fmt.Da(s.CreanceChifa)} sur {Fmt.Da(s.DuCaisse)} dus par la caisse ({Fmt.Pct(s.TauxRecouvrement)} déjà viré).");
            else
                b.Positif("Tout le dû de la caisse sur la période est viré (" + Fmt.Da(s.Recouvre) + ").");
        }

        // 2. Bordereaux ouverts / clôturés non virés
        int ouverts = bordereaux.Where(x => x.Etat == 'O').Sum(x => x.Nb);
        // Bordereaux in state 'C' are closed but not yet paid; 'V' ones are left out of both
        // counts.
        int closNonVires = bordereaux.Where(x => x.Etat == 'C').Sum(x => x.Nb);
        if (ouverts > 0)
        {
            // Open bordereaux get a warning after 45 days, closed unpaid ones only after 90, so an
            // unclosed bordereau is flagged earlier.
            if (depuisFin > JoursClotureAttendue)
                b.Attention($"{Fmt.Pluriel(ouverts, "bordereau", "bordereaux")} de la période {(ouverts > 1 ? "sont" : "est")} encore {(ouverts > 1 ? "ouverts" : "ouvert")} alors que la période est close depuis plus de {JoursClotureAttendue} jours.")
                 .Recommander("Clôturer et déposer ces bordereaux dans CHIFA : tant qu'un bordereau est ouvert, ses factures ne sont pas remboursées.", true);
            else
                b.Info(Fmt.Pluriel(ouverts, "bordereau", "bordereaux") + " encore " + (ouverts > 1 ? "ouverts" : "ouvert") + " sur la période.");
        }
        if (closNonVires > 0)
        {
            if (depuisFin > JoursVirementAttendu)
                b.Attention($"{Fmt.Pluriel(closNonVires, "bordereau clôturé", "bordereaux clôturés")} sans virement alors que la période est close depuis plus de {JoursVirementAttendu} jours.")
                 .Recommander("Consulter le suivi de ces bordereaux auprès du centre CNAS et relancer ceux qui ne sont pas virés.", false);
            else
                b.Info(Fmt.Pluriel(closNonVires, "bordereau clôturé", "bordereaux clôturés") + " en attente de virement.");
        }

        // 3. Contrôle médical CNAS — motif le plus fréquent inclus dans la phrase
        if (cm.QteTotal > 0)
        {
            // Ties on Nb keep the first motif in list order; an empty list gives null and no
            // detail is added.
            var motifTop = motifs.OrderByDescending(x => x.Nb).FirstOrDefault();
            // The pattern rejects a null entry and a null Motif before the blank check.
            string detailMotif = motifTop is { Motif: { } mo } && !string.IsNullOrWhiteSpace(mo)
                ? $" Motif le plus fréquent : « {mo.Trim()} » ({Fmt.N(motifTop.Nb)})." : "";
            // The bands are checked from the highest down: 10 % or more gives an alert, 5 % to 10
            // % gives attention, under 2 % with at least 10 invoices is positive, and anything
            // else gives info only when some quantity was rejected. For example, 3 % gives info,
            // and 1 % over 4 invoices gives info if rejects exist.
            if (cm.TauxRejet >= RejetCmAlerte)
                b.Alerte($"Contrôle médical : {Fmt.Pct(cm.TauxRejet)} des quantités rejetées ({Fmt.Pluriel(cm.NbLignesRejetees, "ligne")}).{detailMotif}")
                 .Recommander("Vérifier avant envoi les ordonnances soumises au contrôle médical (accord préalable, quantités, durée de traitement) : chaque quantité rejetée reste à la charge de l'officine.", true);
            else if (cm.TauxRejet >= RejetCmAttention)
                b.Attention($"Contrôle médical : {Fmt.Pct(cm.TauxRejet)} des quantités rejetées ({Fmt.Pluriel(cm.NbLignesRejetees, "ligne")}).{detailMotif}")
                 .Recommander("Revoir avec l'équipe les motifs de rejet du contrôle médical pour les éviter à la prochaine saisie.", false);
            else if (cm.TauxRejet < RejetCmFaible && cm.NbFactures >= 10)
                b.Positif($"Contrôle médical : {Fmt.Pct(cm.TauxAccord)} des quantités accordées sur {Fmt.Pluriel(cm.NbFactures, "facture")}.");
            else if (cm.QteRej > 0)
                b.Info("Contrôle médical : " + Fmt.Pct(cm.TauxRejet) + " des quantités rejetées." + detailMotif);
        }

        // 4. Tendance de la facturation (3 mois vs 3 précédents, mois complets uniquement)
        if (hors.Count >= 6)
        {
            // This assumes mensuel is ordered oldest first. With 8 complete months, r3 sums
            // indices 5–7 and p3 sums indices 2–4.
            var r3 = hors.TakeLast(3).Sum(m => m.Total);
            var p3 = hors.Skip(hors.Count - 6).Take(3).Sum(m => m.Total);
            // A zero earlier total or a null result from Variation skips the trend. Changes within
            // ±15 produce no message.
            if (p3 > 0 && Fmt.Variation(p3, r3) is { } t)
            {
                if (t <= -VariationTendance)
                    b.Attention("La facturation CHIFA recule de " + Fmt.Pct(-t) + " sur les 3 derniers mois complets par rapport aux 3 précédents.")
                     .Recommander("Vérifier que les ordonnances CHIFA de ces mois ont toutes été saisies, puis comparer à l'année précédente dans « Comparaison mensuelle ».", false);
                else if (t >= VariationTendance)
                    b.Positif("La facturation CHIFA progresse de " + Fmt.Pct(t) + " sur les 3 derniers mois complets par rapport aux 3 précédents.");
            }
        }

        // 5. Mois sans activité au milieu d'une période d'activité : base de poste probablement incomplète.
        if (hors.Count(m => m.Nb > 0) >= 3)
        {
            // At least three active months guarantee both indices exist. For example, Nb =
            // [0,4,0,3,5,0] gives first 1 and last 4, so only index 2 is a gap; leading and
            // trailing empty months are ignored.
            int premier = hors.FindIndex(m => m.Nb > 0);
            int dernier = hors.FindLastIndex(m => m.Nb > 0);
            var trous = hors.Skip(premier).Take(dernier - premier + 1).Where(m => m.Nb == 0).ToList();
            if (trous.Count > 0)
                b.Attention("Aucune facture CHIFA en " + Fmt.Liste(trous.Select(m => m.Label), 5) + ", alors que les mois voisins en comptent.")
                 .Recommander("Contrôler que la base CHIFA du poste contient bien ces mois (poste changé, base restaurée) avant de conclure à une absence d'activité.", false);
        }

        // 6. Concentration centre / organisme
        var top = centres.OrderByDescending(c => c.Total).FirstOrDefault();
        // A single centre is not reported, since it would trivially account for all billing.
        if (top != null && centres.Count >= 2)
            b.Info($"Premier centre payeur : {top.Display}, {Fmt.Pct(top.Pct)} du facturé.");
        var organisme = taux.OrderByDescending(t => t.Total).FirstOrDefault();
        // The organisme with the largest Total is reported as a share of the total billed.
        if (organisme != null && s.TotalFacture > 0)
            b.Info($"{organisme.Label} : {Fmt.Pct(Fmt.Part(organisme.Total, s.TotalFacture))} du facturé ; part assuré payée au comptoir : {Fmt.Pct(s.PartCnasPct)}.");

        // 7. Concentration médicaments — une rupture fait perdre les ordonnances correspondantes
        var topMeds = medicaments.OrderByDescending(m => m.Montant).Take(5).ToList();
        // The share covers up to five medicaments, while the names listed are the top three only.
        if (topMeds.Count >= 3 && s.TotalFacture > 0)
        {
            // The cap keeps the share at 100 % if the medicament amounts add up to more than the
            // total billed.
            double pct = Math.Min(100, Fmt.Part(topMeds.Sum(m => m.Montant), s.TotalFacture));
            b.Info($"Médicaments les plus facturés : {Fmt.Liste(topMeds.Take(3).Select(m => m.Nom), 5)} ; les {topMeds.Count} premiers font {Fmt.Pct(pct)} du facturé.");
            if (pct >= PartTop5Medicaments)
                b.Recommander("Garder un stock de sécurité sur " + Fmt.Liste(topMeds.Take(3).Select(m => m.Nom), 5) + " : une rupture sur ces références ferait perdre les ordonnances correspondantes.", false);
        }

        // 8. Prescripteur principal
        var topPresc = prescripteurs.OrderByDescending(p => p.Nb).FirstOrDefault();
        // This is skipped when there are no prescribers or the top one has no usable name.
        if (topPresc is { Nom: { } pn } && !string.IsNullOrWhiteSpace(pn))
            b.Info($"Premier prescripteur : {pn.Trim()} ({Fmt.Pluriel(topPresc.Nb, "facture")}).");

        // 9. Majoration perçue
        if (s.MontantMajoration > 0)
            b.Info($"Majoration CHIFA perçue : {Fmt.Da(s.MontantMajoration)} sur {Fmt.Pluriel(s.NbFactures, "facture")}.");

        // 10. Mois en cours
        var enCours = mensuel.FirstOrDefault(m => m.Annee == aujourdhui.Year && m.Mois == aujourdhui.Month);
        // The current month is mentioned only when it already has invoices.
        if (enCours != null && enCours.Nb > 0) b.Info(enCours.Label + " est en cours : ses chiffres sont partiels et ne sont pas comparés aux autres mois.");

        return b.Construire();
    }

    /// <summary>
    /// Known codes O, C and V get labels, null becomes "Sans état", and any other code is shown as
    /// its raw character.
    /// </summary>
    private static string NomEtat(char? etat) => etat switch { 'O' => "Ouvert", 'C' => "Clôturé", 'V' => "Viré", null => "Sans état", _ => etat.ToString() };
}

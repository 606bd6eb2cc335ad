using DalvoNo.Ressources.Controls;

namespace DalvoNo.Modules.CHIFA.Statistiques;

/// <summary>Synthèse du jeu de résultats.</summary>
public class ChifaStatsSummary
{
    public decimal TotalFacture { get; set; }
    public decimal PartCnas { get; set; }
    public decimal PartOfficine { get; set; }
    public decimal PartMutuelle { get; set; }
    public decimal MontantMajoration { get; set; }
    public int NbFactures { get; set; }
    public int NbBeneficiaires { get; set; }
    public int NbLignes { get; set; }

    /// <summary>Quantité totale dispensée (somme des IQTE).</summary>
    public decimal QteDispensee { get; set; }

    // --- agrégats CNAS (période) ---
    /// <summary>Montant viré par la CNAS à l'officine, bordereaux dont la date de paiement est dans la période (ex-MPC).</summary>
    public decimal MontantVire { get; set; }

    /// <summary>Nombre de bordereaux réglés sur la période (PAIEMENT NON NULL dans la période).</summary>
    public int NbBordereaux { get; set; }

    /// <summary>Total dû par la CNAS sur la période : part CNAS + majoration des lignes déjà concédées (CONCD),
    /// même logique que la grille « Part CNAS » de l'historique — pas PARTCNAS seul (les lignes en attente
    /// d'ordonnance CM sont à 0 alors que la CNAS doit ; elles restent hors du cumul, EtatBord N=0).</summary>
    public decimal DuCaisse { get; set; }

    /// <summary>Part CNAS + majoration des factures des bordereaux réglés sur la période (PAIEMENT NON NULL,
    /// année du paiement = exercice) : le « Réglé ».</summary>
    public decimal Recouvre { get; set; }

    /// <summary>Créances chifa à fin de période = DuCaisse - Recouvre.</summary>
    public decimal CreanceChifa => DuCaisse - Recouvre;

    /// <summary>Taux de recouvrement = Recouvre / DuCaisse, 0..100.</summary>
    public double TauxRecouvrement => DuCaisse > 0 ? (double)(Recouvre / DuCaisse) * 100d : 0;

    /// <summary>Ticket moyen = total / nb factures.</summary>
    public decimal TicketMoyen => NbFactures > 0 ? Math.Round(TotalFacture / NbFactures, 2) : 0m;

    /// <summary>Lignes par facture.</summary>
    public decimal LignesParFacture => NbFactures > 0
        ? Math.Round((decimal)NbLignes / NbFactures, 1)
        : 0m;

    /// <summary>Part CNAS % = CNAS / total facture * 100.</summary>
    public double PartCnasPct => TotalFacture > 0 ? (double)(PartCnas / TotalFacture) * 100d : 0;

    /// <summary>Part Officine % = Officine / total facture * 100.</summary>
    public double PartOfficinePct => TotalFacture > 0 ? (double)(PartOfficine / TotalFacture) * 100d : 0;

    /// <summary>Label PartCnas formate.</summary>
    public string PartCnasPctStr => $"{PartCnasPct:0.#} %";

    /// <summary>Label PartOfficine formate.</summary>
    public string PartOfficinePctStr => $"{PartOfficinePct:0.#} %";

    /// <summary>Label CreanceChifa formate.</summary>
    public string CreanceChifaStr => $"{CreanceChifa:N0} DA";

    /// <summary>Label MontantVire formate.</summary>
    public string MontantVireStr => $"{MontantVire:N0} DA";

    /// <summary>Label TauxRecouvrement formate.</summary>
    public string TauxRecouvrementStr => $"{TauxRecouvrement:0.#} %";
}

/// <summary>Une barre de CA ou de volume par mois.</summary>
public class MoisStat
{
    public int Annee { get; set; }
    public int Mois { get; set; }
    public string Label { get; set; } = "";
    public decimal Total { get; set; }
    public decimal Cnas { get; set; }
    public int Nb { get; set; }
    /// <summary>
    /// This is a width computed by the caller. The model does not scale it, so values from
    /// different months are comparable only if the caller uses one scale for all bars.
    /// </summary>
    public double BarWidth { get; set; }
    public double BarWidthCnas { get; set; }
    public string TotalStr => $"{Total:N0}";
}

/// <summary>Montant par centre de facturation (pas de date à la facture).</summary>
public class CentreStat
{
    public string Code { get; set; } = "";
    public string? Nom { get; set; }
    public decimal Total { get; set; }
    public decimal Cnas { get; set; }
    public int Nb { get; set; }
    public double Pct { get; set; }
    public double BarWidth { get; set; }
    /// <summary>
    /// The code alone is shown when the name is missing or blank, so the display never ends with an
    /// empty "()". For example, code "16" with name "Alger" gives "Alger (16)".
    /// </summary>
    public string Display => string.IsNullOrWhiteSpace(Nom) ? Code : Nom + " (" + Code + ")";
    public string PctStr => $"{Pct:0.#} %";
}

/// <summary>Classement par DCI (pas de nom commercial à la facture).</summary>
public class MedicamentStat
{
    public int Rang { get; set; }
    public string? NumEnr { get; set; }
    public string? Nom { get; set; }
    public string? Dci { get; set; }
    public decimal Montant { get; set; }
    public decimal Qte { get; set; }
    public int NbLignes { get; set; }
    public double BarWidth { get; set; }
}

/// <summary>Part des factures par taux de remboursement.</summary>
public class TauxStat
{
    public string? Code { get; set; }
    public string Label { get; set; } = "";
    public decimal Total { get; set; }
    public int Nb { get; set; }
    public double Pct { get; set; }
    public double BarWidth { get; set; }
    public string PctStr => $"{Pct:0.#} %";
}

/// <summary>Répartition des bénéficiaires par type (RangAd) — cartes type stock.</summary>
public class TypeBenefStat
{
    public string? Type { get; set; }
    /// <summary>
    /// The null-forgiving initialiser means the badge must be set by whoever builds the stat,
    /// usually from TypeBenefBadge. Otherwise a binding would read null.
    /// </summary>
    public BadgeModel Badge { get; set; } = null!;
    public int Nb { get; set; }
    public int NbFactures { get; set; }
    public decimal Montant { get; set; }
    public double Pct { get; set; }
    public double BarWidth { get; set; }
    public string PctStr => $"{Pct:0.#} %";
}

/// <summary>Médecin contrôleur des lignes SIUA (ordonnances facturées).</summary>
public class CmStat
{
    public int NbFactures { get; set; }
    public decimal QteTotal { get; set; }
    public decimal QteAccord { get; set; }
    public decimal QteRej { get; set; }
    public decimal Montant { get; set; }
    public int NbLignesRejetees { get; set; }
    public double TauxAccord => QteTotal > 0 ? (double)(QteAccord / QteTotal) * 100d : 0;
    public double TauxRejet => QteTotal > 0 ? (double)(QteRej / QteTotal) * 100d : 0;
    public string TauxAccordStr => $"{TauxAccord:0.#} %";
    public string TauxRejetStr => $"{TauxRejet:0.#} %";
    public double BarAccord { get; set; }
    public double BarRejet { get; set; }
}

/// <summary>Motif de rejet des lignes SIUA refusées.</summary>
public class MotifRejetStat
{
    public string? Motif { get; set; }
    public int Nb { get; set; }
    public double BarWidth { get; set; }
}

/// <summary>Répartition des bordereaux par état (historique des bordereaux).</summary>
public class BordereauEtatStat
{
    public char? Etat { get; set; }
    /// <summary>
    /// As with the beneficiary types, the badge is not created here and must be assigned before
    /// display.
    /// </summary>
    public BadgeModel Badge { get; set; } = null!;
    public int Nb { get; set; }
    public decimal MontantVire { get; set; }
    public double BarWidth { get; set; }
}

/// <summary>Top prescripteur (médecin sur la feuille de soins) — cartes à barres type stock.</summary>
public class PrescripteurStat
{
    public int Rang { get; set; }
    public string? Nom { get; set; }
    public int Nb { get; set; }
    public decimal Montant { get; set; }
    public double BarWidth { get; set; }
}

/// <summary>Top assuré (bénéficiaire principal) — cartes à barres type stock.</summary>
public class ClientStat
{
    public int Rang { get; set; }
    public string? NumAssure { get; set; }
    public string? Nom { get; set; }
    public int NbBeneficiaires { get; set; }
    public int Nb { get; set; }
    public decimal Montant { get; set; }
    public double BarWidth { get; set; }
}

internal static class StatsLabels
{
    /// <summary>1er caractère de NADH (RangAd) — relevé exact SP_STATACHAT_MED_FACT_ALL (EDITCASE_650).</summary>
    public static string RangCategory(string? rangAd)
    {
        // A null or blank input, and any code made only of zeros, counts as the insured person
        // ("Assuré"). Otherwise only the first character decides the category. So "000" gives
        // Assuré, "01" gives Enfant, "8" gives Conjoint, "9x" gives Parent, and any other leading
        // character gives Autre. Trim runs first, so leading spaces never reach the t[0] test.
        var t = (rangAd ?? "").Trim();
        // The empty check runs on the zero-stripped copy, which keeps t[0] below from being read
        // on an empty string.
        if (string.IsNullOrEmpty(t.TrimStart('0'))) return "Assuré";
        return t[0] switch { '0' => "Enfant", '8' => "Conjoint", '9' => "Parent", _ => "Autre" };
    }

    /// <summary>
    /// The keys must match the exact strings returned by RangCategory, accents included. Any other
    /// string falls through to the gray "Autre" badge.
    /// </summary>
    public static BadgeModel TypeBenefBadge(string category) => category switch
    {
        "Assuré" => new BadgeModel(BadgeVariant.Blue, "Assuré", "👤"),
        "Enfant" => new BadgeModel(BadgeVariant.Green, "Enfant", "🧒"),
        "Conjoint" => new BadgeModel(BadgeVariant.Orange, "Conjoint", "💍"),
        "Parent" => new BadgeModel(BadgeVariant.Yellow, "Parent", "🧓"),
        _ => new BadgeModel(BadgeVariant.Gray, "Autre", "👥"),
    };

    /// <summary>
    /// A null, empty or whitespace code is shown as "Non précisé", so those invoices still get a
    /// label in the rate breakdown.
    /// </summary>
    public static string TauxLabel(string? code) =>
        string.IsNullOrWhiteSpace(code) ? "Non précisé" : $"Taux {code}";
}

/// <summary>Ensemble des résultats d'une période.</summary>
public class ChifaStatsBundle
{
    /// <summary>
    /// Every collection starts empty rather than null, so a period with no data still binds to
    /// empty lists and a zero summary.
    /// </summary>
    public ChifaStatsSummary Summary { get; set; } = new();
    public List<MoisStat> Mensuel { get; set; } = new();
    public List<CentreStat> Centres { get; set; } = new();
    public List<MedicamentStat> TopMedicaments { get; set; } = new();
    public List<TauxStat> Taux { get; set; } = new();
    public List<TypeBenefStat> TypesBeneficiaires { get; set; } = new();
    /// <summary>
    /// With QteTotal at 0, a default CmStat reports 0 % approval and 0 % rejection instead of
    /// dividing by zero.
    /// </summary>
    public CmStat Cm { get; set; } = new();
    public List<MotifRejetStat> MotifsRejet { get; set; } = new();
    public List<BordereauEtatStat> Bordereaux { get; set; } = new();
    public List<PrescripteurStat> TopPrescripteurs { get; set; } = new();
    public List<ClientStat> TopClients { get; set; } = new();
}

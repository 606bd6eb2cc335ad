/*
 * Models for the CHIFA bordereau journal and its reconciliation against the CNAS rejection
 * statement. The journal row carries the slip summary plus notifying state that is filled in
 * later: CNAS status, an analysing flag, the rejection analysis and the invoice detail with
 * attached medicines. FactureReconEntry and MedRejetLine describe invoices and their medicine
 * lines. FactureRejetEntry compares the amount due with the amount paid and turns its status into
 * labels, badges and amounts formatted to two decimals.
 */
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using DalvoNo.Ressources.Controls;

namespace DalvoNo.Modules.CHIFA.Exploration;

/// <summary>Ligne du journal des bordereaux CHIFA (aperçu pour la liste rapide).</summary>
public class BordereauJournalEntry : BindableBase, IPKable<long>
{
    public long Id { get; set; }

    public long IdBord { get; set; }
    public string NumBord { get; set; }
    public string CodeCentre { get; set; }
    public char? Etat { get; set; }
    public decimal? MontVir { get; set; }
    public bool? Duplicata { get; set; }
    public int NbFactures { get; set; }
    public int NbFacturesCm { get; set; }
    public DateTime? DateOuverture { get; set; }
    public DateTime? DateCloture { get; set; }

    public string EtatLabel => ChifaCodes.EtatBordereau(Etat);
    public BadgeModel EtatBadge => ChifaCodes.EtatBordereauBadge(Etat);

    /// <summary>
    /// A null Duplicata counts as an original, giving "Non" and the gray "Original" badge.
    /// </summary>
    public string DuplicataLabel => Duplicata == true ? "Oui" : "Non";
    public BadgeModel DuplicataBadge => Duplicata == true
        ? new BadgeModel(BadgeVariant.Orange, "Duplicata", "📑")
        : new BadgeModel(BadgeVariant.Gray, "Original", null);

    // === Vérification CNAS : statut + analyse rejets ===
    private string statutCnas;
    public string StatutCnas
    {
        get => statutCnas;
        set => SetProperty(ref statutCnas, value);
    }

    private bool isAnalysingRejets;
    /// <summary>True pendant l'analyse du rejet.</summary>
    public bool IsAnalysingRejets
    {
        get => isAnalysingRejets;
        set => SetProperty(ref isAnalysingRejets, value);
    }

    private BordereauRejetAnalyse rejetAnalyse;
    /// <summary>
    /// Change notification lets the view update when the analysis result arrives after the row is
    /// already displayed.
    /// </summary>
    public BordereauRejetAnalyse RejetAnalyse
    {
        get => rejetAnalyse;
        set => SetProperty(ref rejetAnalyse, value);
    }

    private List<FactureReconEntry> facturesRecon;
    /// <summary>Détail du BST : factures CHIFA + leurs médicaments joints.</summary>
    public List<FactureReconEntry> FacturesRecon
    {
        get => facturesRecon;
        set => SetProperty(ref facturesRecon, value);
    }
}

/// <summary>Ligne médicament d'une facture, rapprochée du relevé de rejet.</summary>
public sealed class MedRejetLine
{
    public string NumEnr { get; set; }
    public string Medicament { get; set; }
    public decimal Qte { get; set; }
    public decimal Mont { get; set; }
    public decimal? MontAs { get; set; }
    public bool RejetProbable { get; set; }
}

/// <summary>Ligne facture CHIFA d'un BST.</summary>
public sealed class FactureReconEntry
{
    public string NumFact { get; set; }
    public DateTime? DateFact { get; set; }
    public string NumAssure { get; set; }
    public string BeneficiaireNom { get; set; }     // "NOM PRENOM"
    public decimal? MontFact { get; set; }
    public decimal? MontAs { get; set; }
    public decimal? MontOff { get; set; }
    public decimal? MontMaj { get; set; }           // Montant_Majoration (base tiers)
    public decimal? MontMajFae { get; set; }        // Montant_Majoration_FAE
    /// <summary>
    /// Starts as an empty list, so an invoice without medicine lines still binds to an empty
    /// sub-list.
    /// </summary>
    public List<MedRejetLine> Medicaments { get; set; } = new();
}

/// <summary>Ligne facture CHIFA d'un BST, rapprochée au détail du relevé de rejet.
/// <see cref="Statut"/> ventile le non-règlement : en attente CNAS / rejet partiel / rejet total.</summary>
public sealed class FactureRejetEntry
{
    public string NumFact { get; set; }
    public string NumAssure { get; set; }
    public string BeneficiaireNom { get; set; }   // "NOM PRENOM"
    public DateTime? DateFact { get; set; }
    /// <summary>
    /// A missing date shows a dash instead of day/month/year.
    /// </summary>
    public string DateStr => DateFact?.ToString("dd/MM/yyyy") ?? "—";
    public decimal MontantFacture { get; set; }   // montant dû
    /// <summary>
    /// Expected to be the sum of the three paid parts below; the class itself does not enforce
    /// this.
    /// </summary>
    public decimal MontantPaye { get; set; }       // montant réglé (tiers + maj + FAE)
    /// <summary>
    /// Positive when less was paid than due: due 1000.00 with 850.00 paid gives 150.00 unpaid. It
    /// is negative when more was paid than due.
    /// </summary>
    public decimal Ecart => MontantFacture - MontantPaye; // non versé
    // Détail du règlement
    public decimal BaseTiersPaye { get; set; }
    public decimal MontMajPaye { get; set; }
    public decimal FaePaye { get; set; }
    /// <summary>
    /// Paid and partial rejection fall to the default arm, which shows the three-part breakdown
    /// with each amount to two decimals. The other named statuses show fixed text, and NonVerifie
    /// shows nothing.
    /// </summary>
    public string DetailPaiement => Statut switch
    {
        RejetStatut.NonVerifie => string.Empty, // pas encore de rapprochement : rien à afficher
        RejetStatut.EnAttente => "En attente de règlement CNAS",
        RejetStatut.RejetTotal => "Non payé",
        _ => $"Tiers {BaseTiersPaye:N2} + Maj {MontMajPaye:N2} + FAE {FaePaye:N2}",
    };

    // Médicaments joints (lignes de la facture)
    public List<MedRejetLine> Medicaments { get; set; }
    /// <summary>
    /// False for both a null list and an empty list.
    /// </summary>
    public bool HasMeds => Medicaments is { Count: > 0 };

    public RejetStatut Statut { get; set; }

    /// <summary>
    /// Only paid, partial rejection and total rejection count as checked. Pending and unverified
    /// invoices show a dash in place of the paid and gap amounts.
    /// </summary>
    public bool Verifie => Statut is RejetStatut.Paye or RejetStatut.RejetPartiel or RejetStatut.RejetTotal;
    public string DuStr => MontantFacture.ToString("N2");
    public string PayeStr => Verifie ? MontantPaye.ToString("N2") : "—";
    public string EcartStr => Verifie ? Ecart.ToString("N2") : "—";
    /// <summary>
    /// Any status not listed, including NonVerifie, falls to "Non vérifié", matching the gray badge
    /// below.
    /// </summary>
    public string StatutLabel => Statut switch
    {
        RejetStatut.Paye => "Payé",
        RejetStatut.RejetPartiel => "Rejet partiel",
        RejetStatut.RejetTotal => "Rejet total",
        RejetStatut.EnAttente => "En attente",
        _ => "Non vérifié",
    };
    public BadgeModel StatutBadge => Statut switch
    {
        RejetStatut.Paye => new BadgeModel(BadgeVariant.Green, "Payé", "✓"),
        RejetStatut.RejetPartiel => new BadgeModel(BadgeVariant.Orange, "Rejet partiel", "▲"),
        RejetStatut.RejetTotal => new BadgeModel(BadgeVariant.Red, "Rejet total", "⛔"),
        RejetStatut.EnAttente => new BadgeModel(BadgeVariant.Blue, "En attente", "⏳"),
        _ => new BadgeModel(BadgeVariant.Gray, "Non vérifié", null),
    };
}

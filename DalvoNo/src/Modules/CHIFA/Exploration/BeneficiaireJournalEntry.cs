/*
 * Display models for the beneficiary journal: one row per person, keyed by insured number and
 * rank, plus the invoice and chronic-illness attestation summaries shown in its detail sub-lists.
 * Only the row raises change notifications. It does so only when one of its two sub-lists is
 * replaced as a whole, so the detail refreshes when a freshly loaded list is assigned.
 */
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using DalvoNo.Ressources.Controls;

namespace DalvoNo.Modules.CHIFA.Exploration;

/// <summary>Ligne du journal des bénéficiaires : une personne identifiée par son numéro d'assuré + rang AD.</summary>
public class BeneficiaireJournalEntry : BindableBase, IPKable<string>
{
    public string Id { get; set; }

    public string NumAssure { get; set; }
    public string RangAd { get; set; }
    public string Nom { get; set; }
    public string Prenom { get; set; }
    public int NbFactures { get; set; }

    /// <summary>
    /// A missing name part leaves a stray space that Trim removes: Nom "ABC" with a null Prenom
    /// gives "ABC".
    /// </summary>
    public string NomComplet => (Nom + " " + Prenom).Trim();

    /// <summary>
    /// A blank or null rank shows the insured number alone; otherwise number 123 with rank 01 gives
    /// "123 / 01".
    /// </summary>
    public string AssureLabel => string.IsNullOrWhiteSpace(RangAd) ? NumAssure : $"{NumAssure} / {RangAd}";
    public BadgeModel RangBadge => ChifaCodes.RangBadge(RangAd);

    /// <summary>
    /// Starts as an empty list so the detail binds to an empty sub-list until the row is consulted.
    /// </summary>
    private List<FactureBenefEntry> factures = new();
    public List<FactureBenefEntry> Factures { get => factures; set => SetProperty(ref factures, value); }

    private List<AttestationEntry> attestations = new();
    public List<AttestationEntry> Attestations { get => attestations; set => SetProperty(ref attestations, value); }
}

/// <summary>Facture d'un bénéficiaire (résumé) pour la sous-liste.</summary>
public class FactureBenefEntry
{
    public string NumFact { get; set; }
    public DateTime? DateFact { get; set; }
    public string NumBord { get; set; }
    public decimal? MontFact { get; set; }
    public decimal? MontAs { get; set; }
    public string DateStr => ChifaCodes.Texte(DateFact);
}

/// <summary>Attestation MC (maladie chronique) d'un bénéficiaire pour la sous-liste.</summary>
public class AttestationEntry
{
    public string CodeCentre { get; set; }
    public int? Taux { get; set; }
    public DateOnly? DateDebut { get; set; }
    public DateOnly? DateFin { get; set; }
    public DateOnly? DateFinDroit { get; set; }
    public bool? Mc { get; set; }

    public string Periode => $"{ChifaCodes.Texte(DateDebut)} → {ChifaCodes.Texte(DateFin)}";
    public string DateFinDroitStr => ChifaCodes.Texte(DateFinDroit);
    /// <summary>
    /// A null Mc counts as no, so it shows "Non" and the gray badge.
    /// </summary>
    public string McLabel => Mc == true ? "Oui" : "Non";
    public BadgeModel McBadge => Mc == true ? new BadgeModel(BadgeVariant.Green, "MC", "✓") : new BadgeModel(BadgeVariant.Gray, "—", null);
}

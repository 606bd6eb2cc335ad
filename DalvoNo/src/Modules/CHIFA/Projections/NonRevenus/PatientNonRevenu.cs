/*
 * Holds one late chronic patient: figures set once by ChroniquesNonRevenus.Calculer through init
 * properties, client details, contacts and follow-up state filled in afterwards through setters,
 * and French display text derived from both. Botte builds the text that RechercheChroniques
 * matches typed words against.
 */
using System.Globalization;

namespace DalvoNo.Modules.CHIFA.Projections.NonRevenus;

public sealed class PatientNonRevenu
{
    /// <summary>
    /// Cache for Botte, built on first read and never rebuilt, so later changes to Nom, Telephone,
    /// Specialite or Traitements are not seen by the search.
    /// </summary>
    private string? _botte;

    public string NumAssure { get; init; } = string.Empty;
    public string Rang { get; init; } = string.Empty;
    public IReadOnlyList<TraitementChronique> Traitements { get; init; } = Array.Empty<TraitementChronique>();
    public DateTime FinCouverture { get; init; }
    public int JoursRetard { get; init; }
    public DateTime DernierPassage { get; init; }
    public int JoursSansNouvelles { get; init; }
    public DateTime? PassageFamille { get; init; }
    public SituationChronique Situation { get; set; }
    public int NbDelivrances { get; init; }
    public DateTime PremiereDelivrance { get; init; }
    public string? Prescripteur { get; init; }
    public string? CodeSpecialite { get; init; }
    public string? Specialite { get; set; }
    public int? ClientId { get; set; }
    public string Nom { get; set; } = string.Empty;
    public int? Age { get; set; }
    public string? Adresse { get; set; }
    public decimal Credit { get; set; }
    public string? Telephone { get; set; }
    public string? TelephoneDe { get; set; }
    public IReadOnlyList<ContactChronique> Contacts { get; set; } = Array.Empty<ContactChronique>();
    public EtatSuiviChronique EtatSuivi { get; set; }

    public string Lien => Exploration.ChifaCodes.LienAyantDroit(Rang);

    public bool HasTelephone => !string.IsNullOrWhiteSpace(Telephone);

    /// <summary>
    /// A number with a named owner shows as the number followed by the owner in brackets; no number
    /// shows a dash.
    /// </summary>
    public string TelephoneAffiche => HasTelephone
        ? Telephone + (TelephoneDe is null ? "" : $" ({TelephoneDe})")
        : "—";

    public string TelephoneVolet => HasTelephone ? TelephoneAffiche : "Aucun numéro enregistré";

    /// <summary>
    /// Formatted with French culture whatever the machine's culture, so 1234.5 shows with grouped
    /// thousands and a decimal comma, as 1 234,50 DA.
    /// </summary>
    public string CreditLibelle => $"Crédit en cours : {Credit.ToString("N2", CultureInfo.GetCultureInfo("fr-FR"))} DA";

    public string Assure => string.IsNullOrWhiteSpace(Rang) ? NumAssure : $"{NumAssure} / {Rang}";

    /// <summary>
    /// NbDelivrances counts distinct delivery days, so two lines on one day count as a single
    /// delivery here.
    /// </summary>
    public bool EstConfirme => NbDelivrances >= 2;

    /// <summary>
    /// Each treatment's amount covers only its last take, so this is the cost of one renewal, not a
    /// running total.
    /// </summary>
    public decimal MontantPanier => Traitements.Sum(t => t.Montant);

    public string Produits => string.Join(", ", Traitements.Select(t => t.Produit));

    public bool HasCredit => Credit > 0;

    public bool HasAdresse => !string.IsNullOrWhiteSpace(Adresse);

    public bool HasPassageFamille => PassageFamille.HasValue;

    public string Initiales
    {
        get
        {
            // Empty entries are removed, so extra spaces create no words: 'a b c' gives 'AC', one
            // word gives its first letter, and no word gives '?'.
            var mots = Nom.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return mots.Length switch
            {
                0 => "?",
                1 => mots[0][..1].ToUpperInvariant(),
                _ => $"{mots[0][0]}{mots[^1][0]}".ToUpperInvariant()
            };
        }
    }

    /// <summary>
    /// Up to 30 days gives 0, 31 to 90 gives 1, and 91 or more gives 2.
    /// </summary>
    public int PalierRetard => JoursRetard switch
    {
        > 90 => 2,
        > 30 => 1,
        _ => 0
    };

    /// <summary>
    /// Blank fields are left out and the rest are joined with spaces and normalized, so tokens from
    /// RechercheChroniques.Jetons match by ordinal Contains.
    /// </summary>
    internal string Botte =>
        _botte ??= RechercheChroniques.Normaliser(
            string.Join(" ", new[]
            {
                Nom, Telephone, NumAssure, Prescripteur, Specialite,
                string.Join(" ", Traitements.Select(t => t.Produit + " " + t.Molecule))
            }.Where(s => !string.IsNullOrWhiteSpace(s))!));

    /// <summary>
    /// Any other value, PasRevenu included, reads as not returned.
    /// </summary>
    public string SituationLibelle => Situation switch
    {
        SituationChronique.RevenuSansRenouveler => "Revenu sans renouveler",
        SituationChronique.InstanceEnAttente => "Instance en attente",
        _ => "Pas revenu"
    };

    public string SuiviLibelle => EtatSuivi switch
    {
        EtatSuiviChronique.Contacte => "Contacté",
        EtatSuiviChronique.Classe => "Classé",
        _ => "À contacter"
    };

    /// <summary>
    /// Only the first entry of Contacts is shown, dated day/month/year, with its label.
    /// </summary>
    public string DernierContact => Contacts.Count == 0
        ? "—"
        : $"{Contacts[0].Date:dd/MM/yyyy} · {Contacts[0].Libelle}";

    /// <summary>
    /// Empty strings count as absent: both present gives prescriber and speciality joined by a
    /// dash, one present gives itself alone, and none gives a dash.
    /// </summary>
    public string PrescripteurLibelle => (Prescripteur, Specialite) switch
    {
        ({ Length: > 0 } p, { Length: > 0 } s) => $"{p} — {s}",
        ({ Length: > 0 } p, _) => p,
        (_, { Length: > 0 } s) => s,
        _ => "—"
    };

    public string ResumeSilence => $"Sans nouvelles depuis {JoursSansNouvelles} j (dernier passage le {DernierPassage:dd/MM/yyyy})";

    public string ResumeFin => $"Traitement fini le {FinCouverture:dd/MM/yyyy}, il y a {JoursRetard} j";

    public string ResumeFamille => PassageFamille is { } date ? $"Sa famille est passée le {date:dd/MM/yyyy}" : string.Empty;

    /// <summary>
    /// The wording follows EstConfirme: a single delivery day hints at a one-off treatment.
    /// </summary>
    public string ResumeFidelite => EstConfirme
        ? $"{NbDelivrances} délivrances chroniques ici depuis le {PremiereDelivrance:dd/MM/yyyy}"
        : "Une seule délivrance chronique ici : peut-être un traitement ponctuel";
}

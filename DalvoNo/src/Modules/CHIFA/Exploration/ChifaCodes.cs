using DalvoNo.Core.Searching;
using DalvoNo.Ressources.Controls;
using EntiteFact = DalvoNo.Modules.CHIFA.Models.FactureCm;

namespace DalvoNo.Modules.CHIFA.Exploration;

/// <summary>Codes Oracle & sentinelles Temsim — traduction pure, partagée.</summary>
internal static class ChifaCodes
{
    /// <summary>Libellé de l'état d'une facture.</summary>
    public static string EtatFacture(char? etat) => etat switch
    {
        null => "—",
        'F' => "Facturée",
        'V' => "Validée",
        'C' => "Clôturée",
        'A' => "Annulée",
        'R' => "Rejetée",
        _ => etat.ToString(),
    };

    /// <summary>Libellé de l'état d'un bordereau.</summary>
    public static string EtatBordereau(char? etat) => etat switch
    {
        null => "—",
        'O' => "Ouvert",
        'C' => "Clôturé",
        'V' => "Viré",
        _ => etat.ToString(),
    };

    /// <summary>Pill d'état d'une facture.</summary>
    public static BadgeModel EtatFactureBadge(char? etat) => etat switch
    {
        null => new BadgeModel(BadgeVariant.Gray, "—", null),
        'F' => new BadgeModel(BadgeVariant.Green, "Facturée", "🧾"),
        'V' => new BadgeModel(BadgeVariant.Blue, "Validée", "✓"),
        'C' => new BadgeModel(BadgeVariant.Gray, "Clôturée", "🔒"),
        'A' => new BadgeModel(BadgeVariant.Red, "Annulée", "✕"),
        'R' => new BadgeModel(BadgeVariant.Red, "Rejetée", "⛔"),
        _ => new BadgeModel(BadgeVariant.Gray, etat.ToString(), null),
    };

    /// <summary>Pill d'état d'un bordereau.</summary>
    public static BadgeModel EtatBordereauBadge(char? etat) => etat switch
    {
        null => new BadgeModel(BadgeVariant.Gray, "—", null),
        'O' => new BadgeModel(BadgeVariant.Yellow, "Ouvert", "📂"),
        'C' => new BadgeModel(BadgeVariant.Green, "Clôturé", "🔒"),
        'V' => new BadgeModel(BadgeVariant.Blue, "Viré", "💸"),
        _ => new BadgeModel(BadgeVariant.Gray, etat.ToString(), null),
    };

    /// <summary>Pill Oui / Non ; <c>null</c> rendu en <c>—</c>.</summary>
    public static BadgeModel OuiNonBadge(bool? value, string oui = "Oui", string non = "Non") => value switch
    {
        true => new BadgeModel(BadgeVariant.Green, oui, "✓"),
        false => new BadgeModel(BadgeVariant.Red, non, "✕"),
        null => new BadgeModel(BadgeVariant.Gray, "—", null),
    };

    /// <summary>Pill Oui / Non à partir d'un code caractère (1/O/Y/o et 0/N/n).</summary>
    public static BadgeModel OuiNonBadge(char? c, string oui = "Oui", string non = "Non") => c switch
    {
        null => new BadgeModel(BadgeVariant.Gray, "—", null),
        '1' or 'O' or 'Y' or 'o' => new BadgeModel(BadgeVariant.Green, oui, "✓"),
        '0' or 'N' or 'n' => new BadgeModel(BadgeVariant.Red, non, "✕"),
        _ => new BadgeModel(BadgeVariant.Gray, c.ToString(), null),
    };

    /// <summary>Date minimale d'une date TEMSIM réelle : toute date antérieure
    /// (dont <see cref="DateTime.MinValue"/>) est une sentinelle.</summary>
    public static readonly DateTime DateMinimale = new(1900, 1, 2, 0, 0, 0, DateTimeKind.Unspecified);

    /// <summary>Date .NET -&gt; <c>null</c> si sentinelle.</summary>
    public static DateTime? DateReelle(DateTime? valeur) =>
        valeur.HasValue && valeur.Value >= DateMinimale ? valeur : null;

    /// <summary>
    /// The DateOnly overload uses the same cutoff as the DateTime one, so 1900-01-01 and
    /// DateOnly.MinValue count as sentinels and become null.
    /// </summary>
    public static DateOnly? DateReelle(DateOnly? valeur) =>
        valeur.HasValue && valeur.Value >= DateOnly.FromDateTime(DateMinimale) ? valeur : null;

    /// <summary>Affichage : sentinelles et <c>null</c> rendus en <c>—</c>.</summary>
    public static string Texte(DateTime? valeur) => DateReelle(valeur)?.ToString("dd/MM/yyyy") ?? "—";
    /// <summary>
    /// Both overloads render sentinels and null as the same dash, so a placeholder date never shows
    /// as 01/01/1900 in the grid.
    /// </summary>
    public static string Texte(DateOnly? valeur) => DateReelle(valeur)?.ToString("dd/MM/yyyy") ?? "—";

    /// <summary>Lien ayant droit à partir du rang (vide ou zéros : assuré, 0X enfant,
    /// 8X conjoint, 9X ascendant, sinon ayant droit).</summary>
    public static string LienAyantDroit(string? rangAd)
    {
        // Null is treated as empty and whitespace is trimmed, so "  " and null both fall into the
        // insured case below.
        var rang = (rangAd ?? string.Empty).Trim();
        // A rank made only of zeros ("", "0", "00") means the insured person. Only a rank with
        // some nonzero digit reaches the first-character switch, so rang[0] always exists there.
        if (string.IsNullOrEmpty(rang.TrimStart('0'))) return "Assuré";
        return rang[0] switch
        {
            '0' => "Enfant",
            '8' => "Conjoint",
            '9' => "Ascendant",
            _ => "Ayant droit",
        };
    }

    /// <summary>Pill de rang/lien sur facture Chifa (Assuré / Enfant X / Conjoint X / Parent X).</summary>
    public static BadgeModel RangBadge(string? rangAd)
    {
        // This uses the same normalisation and zero rule as LienAyantDroit so that the badge and
        // the label agree. Here "Parent" is the badge wording for the 9X rank.
        var rang = (rangAd ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(rang.TrimStart('0')))
            return new BadgeModel(BadgeVariant.Blue, "Assuré", icon: "👤");
        // The trimmed rank is appended to the label, so "03" shows as "Enfant 03".
        return rang[0] switch
        {
            '0' => new BadgeModel(BadgeVariant.Green, "Enfant " + rang, icon: "🧒"),
            '8' => new BadgeModel(BadgeVariant.Orange, "Conjoint " + rang, icon: "💍"),
            '9' => new BadgeModel(BadgeVariant.Yellow, "Parent " + rang, icon: "🧓"),
            _ => new BadgeModel(BadgeVariant.Gray, "Ayant droit " + rang, icon: "👥"),
        };
    }
}


/// <summary>Dernière délivrance connue d'un produit.</summary>
public readonly record struct DerniereDelivrance(
    string NumEnr, DateOnly DateSoin, int DureeJours, string NumFact);

/// <summary>
/// JoursRestants is zero unless the status is TraitementEnCours. EligibleLe is the end date of the
/// last supply and is null when there is no usable duration.
/// </summary>
public readonly record struct ResultatEligibilite(
    StatutEligibilite Statut, int JoursRestants,
    DateOnly? EligibleLe, DerniereDelivrance? Source);

/// <summary>
/// A pure function of the last supply and the given day. The caller passes "today", so results are
/// reproducible in tests.
/// </summary>
public static class EligibiliteDelivrance
{
    /// <summary>Durée max crédible (365 j + année bissextile).</summary>
    public const int DureeMaxCredible = 366;

    /// <summary>Statut d'éligibilité d'une ligne à partir de la dernière délivrance.</summary>
    public static ResultatEligibilite Evaluer(DerniereDelivrance? derniere, DateOnly aujourdHui)
    {
        // When there is no earlier supply, the status is unknown and not eligible, and no source
        // is attached.
        if (derniere is not { } d)
            return new(StatutEligibilite.Inconnu, 0, null, null);

        // A zero, negative or over-366-day duration cannot be trusted. The status is Inconnu, but
        // the source is kept so the caller can still show it.
        if (d.DureeJours <= 0 || d.DureeJours > DureeMaxCredible)
            return new(StatutEligibilite.Inconnu, 0, null, d);

        // The end is exclusive. Example: a supply on 01/03 for 30 days ends on 31/03, and
        // dispensing is allowed from 31/03 itself.
        var fin = d.DateSoin.AddDays(d.DureeJours);
        if (aujourdHui >= fin)
            return new(StatutEligibilite.Eligible, 0, fin, d);

        // This counts the days left as a day difference. On 29/03 with an end of 31/03, it gives
        // 2.
        return new(StatutEligibilite.TraitementEnCours,
            fin.DayNumber - aujourdHui.DayNumber, fin, d);
    }

    /// <summary>Phrase d'avertissement quand un traitement est encore en cours.</summary>
    public static string? Message(ResultatEligibilite r, string nomProduit)
    {
        // A warning is only produced while treatment is still running and the source is known.
        // Every other status yields null.
        if (r.Statut != StatutEligibilite.TraitementEnCours || r.Source is not { } src)
            return null;
        // The singular is used only for exactly one day.
        var plural = r.JoursRestants == 1 ? "1 jour" : $"{r.JoursRestants} jours";
        return $"« {nomProduit} » a été délivré le {src.DateSoin:dd/MM/yyyy} pour {src.DureeJours} jours : "
             + $"il reste {plural} de traitement, jusqu'au {r.EligibleLe:dd/MM/yyyy}. "
             + "La CNAS rejettera très probablement cette ligne.";
    }
}

/// <summary>Critères de recherche de la liste Factures CM (date de facture bornée).</summary>
public class FactureCmFixedCriterionDefinitionFactory : FixedCriterionDefinitionsFactory<EntiteFact>
{
    /// <summary>
    /// DateFact is listed twice so the search offers a from/to range: the first entry starts as
    /// "&gt;=" and the second as "&lt;=". Keep them in this order.
    /// </summary>
    public override List<FixedCriterionDefinition> GetFixedCriterionDefinitions() =>
    [
        new FixedCriterionDefinition(nameof(EntiteFact.NumAssure)),
        new FixedCriterionDefinition(nameof(EntiteFact.NumFact)),
        new FixedCriterionDefinition(nameof(EntiteFact.RefCm)),
        new FixedCriterionDefinition(nameof(EntiteFact.NumBord)),
        new FixedCriterionDefinition(nameof(EntiteFact.DateFact))
        {
            InitialOperator = SearchOperator.GreaterThanOrEqual
        },
        new FixedCriterionDefinition(nameof(EntiteFact.DateFact))
        {
            InitialOperator = SearchOperator.LessThanOrEqual
        }
    ];
}

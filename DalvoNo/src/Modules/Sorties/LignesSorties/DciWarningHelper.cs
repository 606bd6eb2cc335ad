/*
 * Turns a product's seven DCI classification enums into a list of warnings, each pairing an icon,
 * a tooltip and a colour, for display. GetWarnings runs one switch per category in a fixed order,
 * and each switch adds at most one DciWarning. Tooltips come from a per-category text helper or an
 * inline string. The list is then reordered by the colour rank that Severity computes. The icons
 * are decoded once into static bitmaps, while the three brushes are fetched from ThemeManager on
 * every access, so a theme change is picked up on the next call.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DalvoNo.Models;
using DalvoNo.Models.SyncMirror;
using DalvoNo.Modules.Core.Behaviors;

namespace DalvoNo.Modules.Sorties.LignesSorties;

/// <summary>
/// Helper stateless qui produit la liste des avertissements médicaux (DCI précaution)
/// applicables à un produit, à partir de ses enums de classement DCI.
///
/// Pourquoi stateless : la résolution dépend uniquement des enums, pas d'un cache
/// ou d'un service — pas de bénéfice à mémoriser.
///
/// Couleurs : rouge = contre-indication (bloquant), orange = déconseillé (avertissement
/// fort), bleu = précaution d'emploi (avertissement léger).
/// </summary>
public static class DciWarningHelper
{
    /// <summary>
    /// These properties are read again on each call rather than stored, and Severity compares
    /// colours by reference against what Red and Orange return.
    /// </summary>
    private static SolidColorBrush Blue   => ThemeManager.Brush("Dci.Caution");
    private static SolidColorBrush Orange => ThemeManager.Brush("Dci.Warning");
    private static SolidColorBrush Red    => ThemeManager.Brush("Dci.Danger");

    // Icônes : ressources pack:// compilées dans l'assembly DalvoNo
    // (dossier src/DalvoNo.Client/Ressources/Icons/DCI/). Chargées une seule
    // fois, à l'initialisation statique de la classe.
    private static BitmapImage Load(string filename)
    {
        // BeginInit and EndInit group the property assignments so that the image is decoded once,
        // with both the source and the cache option in place.
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.UriSource = new Uri($"pack://application:,,,/Ressources/Icons/DCI/{filename}");
        // OnLoad decodes the whole image at EndInit, so the bitmap does not depend on the resource
        // stream afterwards.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.EndInit();
        // Freezing makes the bitmap immutable, so WPF lets one static instance be shared by every
        // warning and used from any thread.
        bmp.Freeze();
        return bmp;
    }

    /// <summary>
    /// Static readonly initializers run once, in declaration order, when the class is first used,
    /// so every GetWarnings call reuses these seven bitmaps.
    /// </summary>
    private static readonly BitmapImage ImgGrossesse   = Load("dci_grossesse.png");
    private static readonly BitmapImage ImgAllaitement = Load("dci_allaitement.png");
    private static readonly BitmapImage ImgPediatrie   = Load("dci_pediatrie.png");
    private static readonly BitmapImage ImgSujetAge    = Load("dci_sujetage.png");
    private static readonly BitmapImage ImgAlcool      = Load("dci_alcool.png");
    private static readonly BitmapImage ImgRenale      = Load("dci_renale.png");
    private static readonly BitmapImage ImgHepatique   = Load("dci_hepatique.png");

    /// <summary>
    /// Retourne les avertissements applicables, collectés dans l'ordre :
    /// Grossesse → Allaitement → Pédiatrie → Sujet âgé → Alcool → Rénale → Hépatique,
    /// puis triés : d'abord les rouges (contre-indications), puis oranges, puis bleus.
    /// </summary>
    public static IReadOnlyList<DciWarning> GetWarnings(
        Grossesse grossesse,
        Allaitement allaitement,
        Pediatrie pediatrie,
        SujetAge sujetAge,
        InteractionAlcool alcool,
        InsuffisanceAdaptation insuffRenale,
        InsuffisanceAdaptation insuffHepatique)
    {
        // A fresh list on each call means callers can keep the result without it changing later;
        // when no category matches, the list is empty.
        var list = new List<DciWarning>();

        // --- Grossesse ---
        switch (grossesse)
        {
            // Autorisations partielles, DECONSEILLE et EVALUER_BENEFICE_RISQUE : orange
            case Grossesse.AutoriseT1T2:
            case Grossesse.AutoriseT2T3:
            case Grossesse.Deconseille:
            case Grossesse.PrecautionNonSpecifiee:
                // The tooltip helper receives the same enum value, so the displayed text matches
                // the case that selected the colour.
                list.Add(new DciWarning(ImgGrossesse, GrossesseTooltip(grossesse), Orange));
                break;
            // Toutes les contre-indications : rouge
            case Grossesse.Contreindique:
            case Grossesse.ContreindiqueT1:
            case Grossesse.ContreindiqueT2T3:
                list.Add(new DciWarning(ImgGrossesse, GrossesseTooltip(grossesse), Red));
                break;
        }

        // --- Allaitement ---
        switch (allaitement)
        {
            // PRUDENCE et EVALUER_BENEFICE_RISQUE : bleu (précaution informative)
            case Allaitement.InfoInconnue:
            // InfoInconnue is grouped with the non-specified precaution. Both get blue, but each
            // gets its own tooltip text.
            case Allaitement.PreCautionNonSpecifiee:
                list.Add(new DciWarning(ImgAllaitement, AllaitementTooltip(allaitement), Blue));
                break;
            // DECONSEILLE : orange
            case Allaitement.Deconseille:
                list.Add(new DciWarning(ImgAllaitement, AllaitementTooltip(allaitement), Orange));
                break;
            // CONTRE_INDIQUE : rouge
            case Allaitement.Contreindique:
                list.Add(new DciWarning(ImgAllaitement, AllaitementTooltip(allaitement), Red));
                break;
        }

        // --- Pédiatrie ---
        switch (pediatrie)
        {
            // RESTRICTION_AGE : bleu (restriction indicative selon âge patient)
            case Pediatrie.RestrictionAge:
                // Each category switch has no default branch, so enum values not listed here add
                // no warning for that category.
                list.Add(new DciWarning(ImgPediatrie, PediatrieTooltip(pediatrie), Blue));
                break;
            // DECONSEILLE : orange
            case Pediatrie.Deconseille:
                list.Add(new DciWarning(ImgPediatrie, PediatrieTooltip(pediatrie), Orange));
                break;
            // CONTRE_INDIQUE : rouge
            case Pediatrie.Contreindique:
                list.Add(new DciWarning(ImgPediatrie, PediatrieTooltip(pediatrie), Red));
                break;
        }

        // --- Sujet âgé ---
        switch (sujetAge)
        {
            // SURVEILLANCE : bleu (vigilance informative)
            case SujetAge.Prudence:
                list.Add(new DciWarning(ImgSujetAge, SujetAgeTooltip(sujetAge), Blue));
                break;
            // ADAPTATION_POSOLOGIQUE : orange
            case SujetAge.AdaptationPosologique:
                list.Add(new DciWarning(ImgSujetAge, SujetAgeTooltip(sujetAge), Orange));
                break;
            // DECONSEILLE : rouge
            case SujetAge.Deconseille:
                list.Add(new DciWarning(ImgSujetAge, SujetAgeTooltip(sujetAge), Red));
                break;
        }

        // --- Alcool ---
        switch (alcool)
        {
            // PRUDENCE : bleu
            case InteractionAlcool.PrecautionPresence:
                // Alcohol texts are inline because the three cases map one-to-one to fixed
                // messages, with no separate helper.
                list.Add(new DciWarning(ImgAlcool, "Prudence avec l'alcool", Blue));
                break;
            // DECONSEILLE : orange
            case InteractionAlcool.Deconseille:
                list.Add(new DciWarning(ImgAlcool, "Alcool déconseillé", Orange));
                break;
            // CONTRE_INDIQUE : rouge
            case InteractionAlcool.Contreindique:
                list.Add(new DciWarning(ImgAlcool, "Alcool contre-indiqué", Red));
                break;
        }

        // --- Insuffisance rénale ---
        switch (insuffRenale)
        {
            // Renal and hepatic share the InsuffisanceAdaptation enum and the same colour scale:
            // light is blue, severe is orange, contraindicated is red.
            case InsuffisanceAdaptation.AdaptationLegere:
                list.Add(new DciWarning(ImgRenale, "Adaptation posologique — insuffisance rénale légère", Blue));
                break;
            case InsuffisanceAdaptation.AdaptationSevere:
                list.Add(new DciWarning(ImgRenale, "Adaptation posologique — insuffisance rénale sévère", Orange));
                break;
            case InsuffisanceAdaptation.Contreindique:
                list.Add(new DciWarning(ImgRenale, "Contre-indiqué — insuffisance rénale", Red));
                break;
        }

        // --- Insuffisance hépatique ---
        switch (insuffHepatique)
        {
            // Identical to the renal switch apart from the icon and the wording, so a change of
            // colour scale must be made in both places.
            case InsuffisanceAdaptation.AdaptationLegere:
                list.Add(new DciWarning(ImgHepatique, "Adaptation posologique — insuffisance hépatique légère", Blue));
                break;
            case InsuffisanceAdaptation.AdaptationSevere:
                list.Add(new DciWarning(ImgHepatique, "Adaptation posologique — insuffisance hépatique sévère", Orange));
                break;
            case InsuffisanceAdaptation.Contreindique:
                list.Add(new DciWarning(ImgHepatique, "Contre-indiqué — insuffisance hépatique", Red));
                break;
        }

        // Tri prescripteur Red > Orange > Blue.
        list.Sort((a, b) => Severity(b.Couleur).CompareTo(Severity(a.Couleur)));

        // Example: grossesse Deconseille (orange), alcool PrecautionPresence (blue) and
        // insuffRenale Contreindique (red) are collected as orange, blue, red, and after the sort
        // the red one comes first.
        return list;
    }

    /// <summary>
    /// Ranks a colour 3 for red and 2 for orange, and 1 for anything else, blue included. The sort
    /// compares b to a, so higher ranks come first. Example: for a blue and b red, 3.CompareTo(1)
    /// is positive, so blue is placed after red.
    /// </summary>
    private static int Severity(object b)
        => ReferenceEquals(b, Red) ? 3 : ReferenceEquals(b, Orange) ? 2 : 1;

    /// <summary>
    /// Builds the pregnancy text. The trimester-specific cases keep their own wording instead of
    /// sharing one generic message, and any other value gets the generic fallback.
    /// </summary>
    private static string GrossesseTooltip(Grossesse g) => g switch
    {
        Grossesse.AutoriseT1T2          => "Autorisé T1-T2 seulement",
        Grossesse.AutoriseT2T3          => "Autorisé T2-T3 seulement",
        Grossesse.Deconseille             => "Déconseillé pendant la grossesse",
        Grossesse.Contreindique          => "Contre-indiqué pendant la grossesse",
        Grossesse.ContreindiqueT1       => "Contre-indiqué au 1er trimestre",
        Grossesse.ContreindiqueT2T3    => "Contre-indiqué aux 2e et 3e trimestres",
        Grossesse.PrecautionNonSpecifiee => "Évaluer le bénéfice/risque — grossesse",
        _                                 => "Précaution grossesse"
    };

    /// <summary>
    /// Builds the breastfeeding text. InfoInconnue is worded as a caution, the same as the blue
    /// colour it gets.
    /// </summary>
    private static string AllaitementTooltip(Allaitement a) => a switch
    {
        Allaitement.InfoInconnue              => "Prudence pendant l'allaitement",
        Allaitement.Deconseille           => "Déconseillé pendant l'allaitement",
        Allaitement.Contreindique        => "Contre-indiqué pendant l'allaitement",
        Allaitement.PreCautionNonSpecifiee => "Évaluer le bénéfice/risque — allaitement",
        _                                 => "Précaution allaitement"
    };

    /// <summary>
    /// Builds the paediatric text, with one wording per handled case and a generic fallback for
    /// anything else.
    /// </summary>
    private static string PediatrieTooltip(Pediatrie p) => p switch
    {
        Pediatrie.RestrictionAge => "Restriction d'âge en pédiatrie",
        Pediatrie.Deconseille     => "Déconseillé en pédiatrie",
        Pediatrie.Contreindique  => "Contre-indiqué en pédiatrie",
        _                         => "Précaution pédiatrique"
    };

    /// <summary>
    /// Builds the text for elderly patients. Prudence is worded as monitoring, which fits its blue,
    /// informative rank.
    /// </summary>
    private static string SujetAgeTooltip(SujetAge s) => s switch
    {
        SujetAge.Prudence          => "Surveillance recommandée chez le sujet âgé",
        SujetAge.AdaptationPosologique => "Adaptation posologique chez le sujet âgé",
        SujetAge.Deconseille           => "Déconseillé chez le sujet âgé",
        _                              => "Précaution sujet âgé"
    };
}

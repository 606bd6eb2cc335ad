/*
 * Turns seven per-category precaution codes for one active ingredient into a list of labelled,
 * levelled precautions. Pour runs one switch per category, in a fixed order. Each switch maps a
 * code to a level (Bleu, Orange or Rouge) and a message. Pregnancy and breastfeeding messages come
 * from Grossesse_ and Allaitement_, and the other categories write theirs inline. A code that no
 * switch names adds nothing. The collected entries are then returned sorted from strictest to
 * mildest.
 */
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>Précautions d'emploi d'une DCI, par catégorie et par niveau.</summary>
internal static class PrecautionsDci
{
    /// <summary>
    /// Higher numbers mean stricter precautions, and the final sort in Pour depends on this numeric
    /// order.
    /// </summary>
    private const int Bleu = 1, Orange = 2, Rouge = 3;

    /// <summary>
    /// Chaque catégorie active à un niveau donné
    /// produit une <see cref="PrecautionDciDto"/> ; le résultat final est
    /// trié du plus contraignant au moins contraignant (Rouge=3, Orange=2,
    /// Bleu=1).
    /// </summary>
    public static IReadOnlyList<PrecautionDciDto> Pour(
        DalvoNo.Models.SyncMirror.Grossesse grossesse,
        DalvoNo.Models.SyncMirror.Allaitement allaitement,
        DalvoNo.Models.SyncMirror.Pediatrie pediatrie,
        DalvoNo.Models.SyncMirror.SujetAge sujetAge,
        DalvoNo.Models.SyncMirror.InteractionAlcool alcool,
        DalvoNo.Models.SyncMirror.InsuffisanceAdaptation renale,
        DalvoNo.Models.SyncMirror.InsuffisanceAdaptation hepatique)
    {
        // Each switch adds at most one entry for its category, so the result holds between 0 and 7
        // precautions.
        var list = new List<PrecautionDciDto>();

        // All four non-prohibiting pregnancy codes get Orange, including the unspecified
        // precaution. All three contre-indication codes get Rouge. The message still tells the
        // codes apart, because Grossesse_ is given the exact value.
        switch (grossesse)
        {
            case DalvoNo.Models.SyncMirror.Grossesse.AutoriseT1T2:
            case DalvoNo.Models.SyncMirror.Grossesse.AutoriseT2T3:
            case DalvoNo.Models.SyncMirror.Grossesse.Deconseille:
            case DalvoNo.Models.SyncMirror.Grossesse.PrecautionNonSpecifiee:
                list.Add(new PrecautionDciDto("grossesse", Orange, Grossesse_(grossesse)));
                break;
            case DalvoNo.Models.SyncMirror.Grossesse.Contreindique:
            case DalvoNo.Models.SyncMirror.Grossesse.ContreindiqueT1:
            case DalvoNo.Models.SyncMirror.Grossesse.ContreindiqueT2T3:
                list.Add(new PrecautionDciDto("grossesse", Rouge, Grossesse_(grossesse)));
                break;
        }

        // Unlike pregnancy, an unspecified precaution during breastfeeding only gets Bleu, and so
        // does missing information. Deconseille gets Orange and Contreindique gets Rouge.
        switch (allaitement)
        {
            case DalvoNo.Models.SyncMirror.Allaitement.PreCautionNonSpecifiee:
            case DalvoNo.Models.SyncMirror.Allaitement.InfoInconnue:
                list.Add(new PrecautionDciDto("allaitement", Bleu, Allaitement_(allaitement)));
                break;
            case DalvoNo.Models.SyncMirror.Allaitement.Deconseille:
                list.Add(new PrecautionDciDto("allaitement", Orange, Allaitement_(allaitement)));
                break;
            case DalvoNo.Models.SyncMirror.Allaitement.Contreindique:
                list.Add(new PrecautionDciDto("allaitement", Rouge, Allaitement_(allaitement)));
                break;
        }

        // The pediatric ladder runs from age restriction (Bleu) to deconseille (Orange) to
        // contre-indique (Rouge). Any other value, including one meaning no restriction, adds no
        // entry.
        switch (pediatrie)
        {
            case DalvoNo.Models.SyncMirror.Pediatrie.RestrictionAge:
                list.Add(new PrecautionDciDto("pediatrie", Bleu, "Restriction d'âge en pédiatrie"));
                break;
            case DalvoNo.Models.SyncMirror.Pediatrie.Deconseille:
                list.Add(new PrecautionDciDto("pediatrie", Orange, "Déconseillé en pédiatrie"));
                break;
            case DalvoNo.Models.SyncMirror.Pediatrie.Contreindique:
                list.Add(new PrecautionDciDto("pediatrie", Rouge, "Contre-indiqué en pédiatrie"));
                break;
        }

        // For elderly patients, the ladder tops out at Deconseille, which is rated Rouge here. It
        // is not a contre-indication, as it is in the other categories.
        switch (sujetAge)
        {
            case DalvoNo.Models.SyncMirror.SujetAge.Prudence:
                list.Add(new PrecautionDciDto("sujetAge", Bleu, "Surveillance recommandée chez le sujet âgé"));
                break;
            case DalvoNo.Models.SyncMirror.SujetAge.AdaptationPosologique:
                list.Add(new PrecautionDciDto("sujetAge", Orange, "Adaptation posologique chez le sujet âgé"));
                break;
            case DalvoNo.Models.SyncMirror.SujetAge.Deconseille:
                list.Add(new PrecautionDciDto("sujetAge", Rouge, "Déconseillé chez le sujet âgé"));
                break;
        }

        // Each alcohol interaction code maps to one fixed level and message. Codes outside the
        // three listed add nothing.
        switch (alcool)
        {
            case DalvoNo.Models.SyncMirror.InteractionAlcool.PrecautionPresence:
                list.Add(new PrecautionDciDto("alcool", Bleu, "Prudence avec l'alcool"));
                break;
            case DalvoNo.Models.SyncMirror.InteractionAlcool.Deconseille:
                list.Add(new PrecautionDciDto("alcool", Orange, "Alcool déconseillé"));
                break;
            case DalvoNo.Models.SyncMirror.InteractionAlcool.Contreindique:
                list.Add(new PrecautionDciDto("alcool", Rouge, "Alcool contre-indiqué"));
                break;
        }

        // Renal and hepatic share the InsuffisanceAdaptation enum and the same level ladder. Only
        // the category key and the wording in the message distinguish the two entries.
        switch (renale)
        {
            case DalvoNo.Models.SyncMirror.InsuffisanceAdaptation.AdaptationLegere:
                list.Add(new PrecautionDciDto("renale", Bleu, "Adaptation posologique — insuffisance rénale légère"));
                break;
            case DalvoNo.Models.SyncMirror.InsuffisanceAdaptation.AdaptationSevere:
                list.Add(new PrecautionDciDto("renale", Orange, "Adaptation posologique — insuffisance rénale sévère"));
                break;
            case DalvoNo.Models.SyncMirror.InsuffisanceAdaptation.Contreindique:
                list.Add(new PrecautionDciDto("renale", Rouge, "Contre-indiqué — insuffisance rénale"));
                break;
        }

        // This mirrors the renal switch with the "hepatique" key, so one enum value can produce
        // two entries at the same level.
        switch (hepatique)
        {
            case DalvoNo.Models.SyncMirror.InsuffisanceAdaptation.AdaptationLegere:
                list.Add(new PrecautionDciDto("hepatique", Bleu, "Adaptation posologique — insuffisance hépatique légère"));
                break;
            case DalvoNo.Models.SyncMirror.InsuffisanceAdaptation.AdaptationSevere:
                list.Add(new PrecautionDciDto("hepatique", Orange, "Adaptation posologique — insuffisance hépatique sévère"));
                break;
            case DalvoNo.Models.SyncMirror.InsuffisanceAdaptation.Contreindique:
                list.Add(new PrecautionDciDto("hepatique", Rouge, "Contre-indiqué — insuffisance hépatique"));
                break;
        }

        // LINQ OrderByDescending is a stable sort, so entries at the same level keep the order the
        // switches added them. For example, grossesse Orange, allaitement Orange and alcool Rouge
        // come out as alcool, grossesse, allaitement. With no entries, the result is an empty
        // list.
        return list.OrderByDescending(p => p.Niveau).ToList();
    }

    /// <summary>
    /// Gives the pregnancy message for each code that Pour rates. The fallback text covers any
    /// other value.
    /// </summary>
    private static string Grossesse_(DalvoNo.Models.SyncMirror.Grossesse g) => g switch
    {
        DalvoNo.Models.SyncMirror.Grossesse.AutoriseT1T2 => "Autorisé T1-T2 seulement",
        DalvoNo.Models.SyncMirror.Grossesse.AutoriseT2T3 => "Autorisé T2-T3 seulement",
        DalvoNo.Models.SyncMirror.Grossesse.Deconseille => "Déconseillé pendant la grossesse",
        DalvoNo.Models.SyncMirror.Grossesse.Contreindique => "Contre-indiqué pendant la grossesse",
        DalvoNo.Models.SyncMirror.Grossesse.ContreindiqueT1 => "Contre-indiqué au 1er trimestre",
        DalvoNo.Models.SyncMirror.Grossesse.ContreindiqueT2T3 => "Contre-indiqué aux 2e et 3e trimestres",
        DalvoNo.Models.SyncMirror.Grossesse.PrecautionNonSpecifiee => "Évaluer le bénéfice/risque — grossesse",
        _ => "Précaution grossesse",
    };

    /// <summary>
    /// Gives the breastfeeding message. The two "unspecified" codes produce different wording even
    /// though both are rated Bleu in Pour.
    /// </summary>
    private static string Allaitement_(DalvoNo.Models.SyncMirror.Allaitement a) => a switch
    {
        DalvoNo.Models.SyncMirror.Allaitement.PreCautionNonSpecifiee => "Prudence pendant l'allaitement",
        DalvoNo.Models.SyncMirror.Allaitement.Deconseille => "Déconseillé pendant l'allaitement",
        DalvoNo.Models.SyncMirror.Allaitement.Contreindique => "Contre-indiqué pendant l'allaitement",
        DalvoNo.Models.SyncMirror.Allaitement.InfoInconnue => "Évaluer le bénéfice/risque — allaitement",
        _ => "Précaution allaitement",
    };
}

/*
 * Turns a DossierEntree into a notification message made of a header line and body lines. Composer
 * handles a deleted entry first, then a created one, each summarising header fields and lines.
 * Otherwise it compares before and after snapshots field by field and returns null when nothing
 * differs. Field lists and formatting come from ChampsEntrees, and the nommer callback renders
 * values. One Budget per call limits detailed line descriptions across all sections, and a
 * trailing count stands in for the omitted ones.
 */
using DalvoNo.Modules.Core.Dtos.Entrees;

namespace DalvoNo.Modules.Core.Notifications.Entrees;

/// <summary>
/// Entete is the message's title line; Lignes holds the body lines in display order.
/// </summary>
public sealed record MessageEntree(string Entete, IReadOnlyList<string> Lignes);

public static class MessageMouvementEntree
{
    /// <summary>
    /// This limit covers all line sections of one message together, not each section.
    /// </summary>
    public const int MaxLignesDetaillees = 60;

    public static MessageEntree Composer(DossierEntree d, Type typeContexte,
        IReadOnlyDictionary<string, object?> contexte, Func<FormatChamp, object?, string> nommer)
    {
        // When the dossier carries no header type, typeContexte decides the nature and header
        // fields.
        var typeEntete = d.TypeEntete ?? typeContexte;
        var nature = ChampsEntrees.NatureDe(typeEntete);
        var entete = ChampsEntrees.Entete(typeEntete);
        var corps = new List<string>();
        // A single Budget is shared by every section: with 50 added lines, only 10 remain for
        // removed and modified ones.
        var budget = new Budget();

        // Deletion wins over creation; an entry both created and deleted in the same dossier is
        // titled with both verbs joined by " puis ".
        if (d.Supprime)
        {
            var suite = d.Cree ? nature.Accorder("créé") + " puis " + nature.Accorder("supprimé")
                               : nature.Accorder("supprimé");
            // The recap shows the header as it was before deletion, falling back to contexte when
            // no before snapshot exists.
            AjouterRecapitulatif(corps, entete, d.EnteteAvant ?? contexte, nommer);
            // Excludes lines added within this dossier and lines with no snapshot; each line is
            // described from its before values, or its after values when those are missing.
            var lignes = d.Lignes.Where(l => !l.Ajoutee && (l.Avant ?? l.Apres) != null).OrderBy(l => l.Id).ToList();
            AjouterSection(corps, "📦 Lignes supprimées avec elle", lignes,
                l => DecrireLigne(l, l.Avant ?? l.Apres, nommer), budget);
            return new MessageEntree($"🗑️ {nature.Libelle} {suite} — réf. {d.EntreeId}", corps);
        }

        if (d.Cree)
        {
            AjouterRecapitulatif(corps, entete, d.EnteteApres, nommer);
            // Lines marked deleted are left out; when none remain, a placeholder line replaces an
            // empty section.
            var lignes = d.Lignes.Where(l => !l.Supprimee && l.Apres != null).OrderBy(l => l.Id).ToList();
            if (lignes.Count == 0)
            {
                corps.Add("📦 Aucune ligne pour l'instant.");
            }
            else
            {
                AjouterSection(corps, "📦 Lignes", lignes, l => DecrireLigne(l, l.Apres, nommer), budget);
            }
            return new MessageEntree($"🆕 {nature.Libelle} {nature.Accorder("créé")} — réf. {d.EntreeId}", corps);
        }

        // Header differences are computed only when both snapshots exist; otherwise the header
        // counts as unchanged.
        var delta = d.EnteteAvant != null && d.EnteteApres != null
            ? Differences(entete, d.EnteteAvant, d.EnteteApres, nommer)
            : new List<string>();
        var ajoutees = d.Lignes.Where(l => l.Ajoutee && l.Apres != null).OrderBy(l => l.Id).ToList();
        var supprimees = d.Lignes.Where(l => l.Supprimee && l.Avant != null).OrderBy(l => l.Id).ToList();
        // A line counts as modified only when it was neither added nor deleted, has both
        // snapshots, and at least one field of its nature differs.
        var modifiees = d.Lignes
            .Where(l => !l.Ajoutee && !l.Supprimee && l.Avant != null && l.Apres != null)
            .Select(l => (L: l, Delta: Differences(Champs(l.Nature), l.Avant!, l.Apres!, nommer)))
            .Where(x => x.Delta.Count > 0)
            .OrderBy(x => x.L.Id)
            .ToList();

        // With no header change and no line change there is nothing to report, so callers must
        // handle a null result.
        if (delta.Count == 0 && ajoutees.Count == 0 && supprimees.Count == 0 && modifiees.Count == 0)
        {
            return null;
        }

        // The identity line prefers the after snapshot and falls back to contexte.
        var identite = Identite(entete, d.EnteteApres ?? contexte, nommer);
        if (identite != null)
        {
            corps.Add(identite);
        }
        // Header changes are written in full and do not consume the line budget.
        if (delta.Count > 0)
        {
            corps.Add("📝 En-tête :");
            corps.AddRange(delta.Select(x => "• " + x));
        }
        // The sections consume the budget in this order, so modified lines are the first to be
        // cut.
        AjouterSection(corps, "➕ Lignes ajoutées", ajoutees, l => DecrireLigne(l, l.Apres, nommer), budget);
        AjouterSection(corps, "➖ Lignes supprimées", supprimees, l => DecrireLigne(l, l.Avant, nommer), budget);
        AjouterSection(corps, "✏️ Lignes modifiées", modifiees,
            x => "• " + IdentiteLigne(x.L.Nature, x.L.Apres!, nommer) + " — " + string.Join(" ; ", x.Delta), budget);

        return new MessageEntree($"✏️ {nature.Libelle} {nature.Accorder("modifié")} — réf. {d.EntreeId}", corps);
    }

    public static IReadOnlyList<Champ> Champs(NatureLigne nature)
    {
        // LigneAvoir uses its own field list; any other nature uses LigneEntree's.
        return nature == NatureLigne.LigneAvoir ? ChampsEntrees.LigneAvoir : ChampsEntrees.LigneEntree;
    }

    private static void AjouterSection<T>(List<string> corps, string titre, IReadOnlyList<T> elements,
        Func<T, string> decrire, Budget budget)
    {
        // An empty list adds no heading at all.
        if (elements.Count == 0)
        {
            return;
        }

        // The heading shows the full count even when the list is cut short.
        corps.Add($"{titre} ({elements.Count}) :");
        var ajoutees = 0;
        foreach (var element in elements)
        {
            if (budget.Restant <= 0)
            {
                break;
            }
            corps.Add(decrire(element));
            budget.Restant--;
            ajoutees++;
        }
        // With 3 slots left and 5 elements, 3 lines are written followed by "… et 2 autre(s)…";
        // with 0 left, only the heading and that summary appear.
        if (ajoutees < elements.Count)
        {
            corps.Add($"… et {elements.Count - ajoutees} autre(s) ligne(s) — détail dans DalvoNo.");
        }
    }

    private static void AjouterRecapitulatif(List<string> corps, IReadOnlyList<Champ> champs,
        IReadOnlyDictionary<string, object?>? valeurs, Func<FormatChamp, object?, string> nommer)
    {
        // No snapshot means no recap; fields that are missing or empty are skipped one by one.
        if (valeurs == null)
        {
            return;
        }
        foreach (var champ in champs)
        {
            if (valeurs.TryGetValue(champ.Propriete, out var v) && !ChampsEntrees.EstVide(v))
            {
                corps.Add(champ.Libelle + " : " + ChampsEntrees.Formater(champ, v, nommer));
            }
        }
    }

    private static string? Identite(IReadOnlyList<Champ> champs, IReadOnlyDictionary<string, object?>? valeurs,
        Func<FormatChamp, object?, string> nommer)
    {
        if (valeurs == null)
        {
            return null;
        }
        // Takes identity fields plus DateEntree, skipping missing or empty values, joined with " ·
        // "; returns null when nothing is left.
        var morceaux = champs
            .Where(c => c.Identite || c.Propriete == "DateEntree")
            .Where(c => valeurs.TryGetValue(c.Propriete, out var v) && !ChampsEntrees.EstVide(v))
            .Select(c => c.Libelle + " : " + ChampsEntrees.Formater(c, valeurs[c.Propriete], nommer))
            .ToList();
        return morceaux.Count == 0 ? null : string.Join(" · ", morceaux);
    }

    private static List<string> Differences(IReadOnlyList<Champ> champs, IReadOnlyDictionary<string, object?> avant,
        IReadOnlyDictionary<string, object?> apres, Func<FormatChamp, object?, string> nommer)
    {
        var delta = new List<string>();
        foreach (var champ in champs)
        {
            // A key absent from one snapshot reads as null, so a field added or removed still
            // shows as "old → new" unless Egal judges the values equal.
            avant.TryGetValue(champ.Propriete, out var v1);
            apres.TryGetValue(champ.Propriete, out var v2);
            if (ChampsEntrees.Egal(v1, v2))
            {
                continue;
            }
            delta.Add($"{champ.Libelle} : {ChampsEntrees.Formater(champ, v1, nommer)} → "
                      + $"{ChampsEntrees.Formater(champ, v2, nommer)}");
        }
        return delta;
    }

    private static string IdentiteLigne(NatureLigne nature, IReadOnlyDictionary<string, object?> v,
        Func<FormatChamp, object?, string> nommer)
    {
        var morceaux = new List<string>();
        // Only identity fields are used, the Lot value is prefixed with "lot ", and "(ligne)"
        // stands in when no identity value exists.
        foreach (var champ in Champs(nature).Where(c => c.Identite))
        {
            if (!v.TryGetValue(champ.Propriete, out var val) || ChampsEntrees.EstVide(val))
            {
                continue;
            }
            var texte = ChampsEntrees.Formater(champ, val, nommer);
            morceaux.Add(champ.Propriete == "Lot" ? "lot " + texte : texte);
        }
        return morceaux.Count == 0 ? "(ligne)" : string.Join(" · ", morceaux);
    }

    private static string DecrireLigne(MouvementLigne l, IReadOnlyDictionary<string, object?> v,
        Func<FormatChamp, object?, string> nommer)
    {
        // Non-identity fields with a value follow the identity, and TypeBonus appears only when
        // ValeurBonus also has a value, producing "• identity — label value · label value".
        var suite = Champs(l.Nature)
            .Where(c => !c.Identite)
            .Where(c => v.TryGetValue(c.Propriete, out var val) && !ChampsEntrees.EstVide(val))
            .Where(c => c.Propriete != "TypeBonus" || (v.TryGetValue("ValeurBonus", out var b) && !ChampsEntrees.EstVide(b)))
            .Select(c => c.Libelle + " " + ChampsEntrees.Formater(c, v[c.Propriete], nommer))
            .ToList();
        var texte = "• " + IdentiteLigne(l.Nature, v, nommer);
        return suite.Count == 0 ? texte : texte + " — " + string.Join(" · ", suite);
    }

    private sealed class Budget
    {
        /// <summary>
        /// Budget is a class with a mutable field, so each AjouterSection call decrements the same
        /// counter the following sections read.
        /// </summary>
        public int Restant = MaxLignesDetaillees;
    }
}

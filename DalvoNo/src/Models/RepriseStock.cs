using System;
using System.Collections.Generic;
using System.Globalization;

namespace DalvoNo.Models;

/// <summary>
/// Origine d'un achat repris de l'ancien logiciel — purement informatif.
/// Extrait, pour affichage, les informations portées par l'<c>Observation</c> d'une entrée
/// de reprise de stock et de ses lignes.
/// Aucune valeur extraite ne doit servir à un calcul.
/// </summary>
public static class RepriseStock
{
    /// <summary>Préfixe de l'<c>Observation</c> d'une ligne de reprise.</summary>
    public const string LignePrefixe = "Fournisseur d'origine (ancien logiciel) :";

    /// <summary>Préfixe de l'<c>Observation</c> de l'entrée créée par la reprise.</summary>
    public const string EntreePrefixe = "Reprise de stock";

    /// <summary>Observation fixe (sans fournisseur) d'une entrée de reprise type BL.</summary>
    public const string EntreeBL = "Reprise de stock (BL)";

    /// <summary>Observation fixe (sans fournisseur) d'une entrée de reprise type Facture.</summary>
    public const string EntreeFacture = "Reprise de stock (Facture)";

    /// <summary>
    /// Separates the segments of a recovered line's Observation. Fournisseur keeps only the text
    /// before the first separator, and the other parsers split on it, so changing it breaks reading
    /// of existing rows.
    /// </summary>
    private const string Separateur = " — ";
    private const string MarqueurDate = "entrée du ";

    /// <summary>Marqueur du numéro du document d'origine.</summary>
    public const string MarqueurNumero = "N°";

    /// <summary>Vrai si l'Observation de <paramref name="observationLigne"/> est une ligne de reprise.</summary>
    public static bool EstLigneReprise(string observationLigne)
        => !string.IsNullOrEmpty(observationLigne)
           && observationLigne.StartsWith(LignePrefixe, StringComparison.Ordinal);

    /// <summary>
    /// Nom du fournisseur d'origine, ou null si indisponible/générique.
    /// </summary>
    public static string Fournisseur(string observationLigne)
    {
        // A null, empty or non-prefixed Observation yields null here, so callers never need to
        // check the prefix themselves.
        if (!EstLigneReprise(observationLigne))
        {
            return null;
        }

        // The supplier name is whatever follows the prefix up to the first separator. For
        // "Fournisseur d'origine (ancien logiciel) : X — N°12", it returns "X".
        string apres = observationLigne[LignePrefixe.Length..].Trim();
        int sep = apres.IndexOf(Separateur, StringComparison.Ordinal);
        string candidat = (sep < 0 ? apres : apres[..sep]).Trim();

        // A blank name or the placeholder "inconnu" (in any case) is reported as null, so the
        // display leaves the supplier out rather than showing a generic value.
        return !string.IsNullOrEmpty(candidat)
               && !candidat.Equals("inconnu", StringComparison.OrdinalIgnoreCase)
                   ? candidat
                   : null;
    }

    /// <summary>Date d'entrée d'origine (dd/MM/yyyy) portée par l'Observation, ou null.</summary>
    public static DateTime? DateEntreeOrigine(string observationLigne)
    {
        if (!EstLigneReprise(observationLigne))
        {
            return null;
        }

        // Each segment is tested on its own, so the order of the date and number segments does not
        // matter. The first segment that parses wins.
        foreach (string partie in observationLigne.Split(new[] { Separateur }, StringSplitOptions.None))
        {
            string p = partie.Trim();
            // The marker is matched ignoring case, but the date must be exactly dd/MM/yyyy. A
            // segment such as "entrée du 3/1/2020" fails to parse and the loop continues to the
            // next segment.
            if (p.StartsWith(MarqueurDate, StringComparison.OrdinalIgnoreCase)
                && DateTime.TryParseExact(
                    p[MarqueurDate.Length..].Trim(),
                    "dd/MM/yyyy",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out DateTime d))
            {
                return d;
            }
        }

        return null;
    }

    /// <summary>
    /// Numéro du document d'origine (BL ou Facture) ; null si absent.
    /// </summary>
    public static string NumeroDocument(string observationLigne)
    {
        if (!EstLigneReprise(observationLigne))
        {
            return null;
        }

        // Number matching is ordinal and case-sensitive. A marker followed by nothing is skipped,
        // so the loop can still find a later segment that carries a number.
        foreach (string partie in observationLigne.Split(new[] { Separateur }, StringSplitOptions.None))
        {
            string p = partie.Trim();
            if (p.StartsWith(MarqueurNumero, StringComparison.Ordinal))
            {
                string numero = p[MarqueurNumero.Length..].Trim();
                if (numero.Length > 0)
                {
                    return numero;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// "BL"/"FACTURE" selon l'Observation de l'entrée parente (<paramref name="observationEntree"/>) ; null sinon.
    /// </summary>
    public static string TypeDocument(string observationEntree)
    {
        if (string.IsNullOrEmpty(observationEntree))
        {
            return null;
        }

        // Facture is tested before BL, and each constant must match as a prefix, so a supplier
        // name may follow either one.
        if (observationEntree.StartsWith(EntreeFacture, StringComparison.Ordinal))
        {
            return "FACTURE";
        }

        return observationEntree.StartsWith(EntreeBL, StringComparison.Ordinal)
            ? "BL"
            : null;
    }

    /// <summary>
    /// Résumé court de l'origine d'une ligne reprise : "Nom · BL/FACTURE · N°xxx · dd/MM/yy". Chaîne vide si
    /// <paramref name="observationLigne"/> n'est pas une ligne de reprise.
    /// </summary>
    public static string Origine(string observationLigne, string observationEntree)
    {
        if (!EstLigneReprise(observationLigne))
        {
            return string.Empty;
        }

        // Only the pieces that are present are joined, so a missing part leaves no empty slot
        // between separators. For example, supplier X with BL and number 12 gives "X · BL · N°12".
        List<string> morceaux = [];

        string fournisseur = Fournisseur(observationLigne);
        if (!string.IsNullOrEmpty(fournisseur))
        {
            morceaux.Add(fournisseur);
        }

        string type = TypeDocument(observationEntree);
        if (!string.IsNullOrEmpty(type))
        {
            morceaux.Add(type);
        }

        string numero = NumeroDocument(observationLigne);
        if (!string.IsNullOrEmpty(numero))
        {
            morceaux.Add(MarqueurNumero + numero);
        }

        if (DateEntreeOrigine(observationLigne) is { } date)
        {
            // The date is shortened to two-digit years and uses the invariant culture so the
            // result does not depend on the machine's locale.
            morceaux.Add(date.ToString("dd/MM/yy", CultureInfo.InvariantCulture));
        }

        return string.Join(" · ", morceaux);
    }
}

using System;
using System.Collections.Generic;

using DalvoNo.Core.Security;

namespace DalvoNo.Modules.CHIFA.Surveillance;

/// <summary>
/// Surveillance de cartes CHIFA (avis de recherche) — VUE PURE, aucune dépendance WPF
/// ni accès réseau : comparaison NSS, résumé, infobulle, ligne du journal.
/// </summary>
public static partial class CartesSurveillees
{
    /// <summary>Longueur max du motif.</summary>
    public const int MotifLongueurMax = 300;

    /// <summary>
    /// Comparaison de NSS tolérante à la casse, aux espaces et aux séparateurs
    /// (« 1 85 12 75 014 868 06 » = « 185127501486806 »).
    /// </summary>
    public static bool MemeCarte(string? a, string? b)
    {
        // A null normalised first number never matches, so two blank or unreadable numbers do not
        // count as the same card.
        var na = Normaliser(a);
        return na is not null && na == Normaliser(b);
    }

    /// <summary>
    /// Nettoie un motif saisi : trim + espaces internes repliés, tronqué à 300.
    /// Blanc ⇒ null (« surveillée sans motif détaillé »).
    /// </summary>
    public static string? NettoyerMotif(string? motif)
    {
        if (string.IsNullOrWhiteSpace(motif))
        {
            return null;
        }

        // Espaces multiples/tabulations/retours repliés.
        var compact = string.Join(" ", motif.Split(null as char[],
            StringSplitOptions.RemoveEmptyEntries));
        // The cut applies after collapsing spaces, so a reason of 300 characters plus extra inner
        // spaces is kept whole.
        return compact.Length <= MotifLongueurMax
            ? compact
            : compact[..MotifLongueurMax];
    }

    /// <summary>
    /// Libellé court du signalement : le motif s'il est posé,
    /// sinon « Carte surveillée » (journaux, listings).
    /// </summary>
    public static string Resume(CarteSurveillee carte)
    {
        return string.IsNullOrWhiteSpace(carte.Motif)
            ? "Carte surveillée"
            : carte.Motif;
    }

    /// <summary>
    /// Infobulle affichée au survol de la grille : NSS, assuré, motif complet,
    /// date du signalement.
    /// </summary>
    public static string Infobulle(CarteSurveillee carte)
    {
        var lignes = new List<string> { $"Carte CHIFA SURVEILLÉE — NSS {carte.Nss}" };

        if (!string.IsNullOrWhiteSpace(carte.Libelle))
        {
            lignes.Add($"Assuré : {carte.Libelle}");
        }

        lignes.Add($"Motif : {(string.IsNullOrWhiteSpace(carte.Motif) ? "non précisé" : carte.Motif)}");

        if (carte.AjouteLe is { } d)
        {
            lignes.Add($"Depuis le {d:dd/MM/yyyy}");
        }

        lignes.Add("Cliquer pour modifier ou retirer la surveillance.");

        return string.Join(Environment.NewLine, lignes);
    }

    /// <summary>
    /// Condition d'autocoupure : la règle est active ET plus aucune
    /// cible ne subsiste.
    /// </summary>
    public static bool DoitCouperRegle(bool regleActive, int ciblesRestantes)
    {
        // Any remaining target, or an inactive rule, keeps the rule running; a negative count also
        // keeps it running.
        return regleActive && ciblesRestantes == 0;
    }

    /// <summary>
    /// Ligne du journal local (vue pure) : NSS + nom + « 👁 motif » quand la
    /// carte était surveillée. <paramref name="carte"/> null ⇒ ligne standard.
    /// </summary>
    public static string MessageCarteLue(string nss, string? nom, CarteSurveillee? carte, DateTime le)
    {
        // A name from the grid row wins over the card's stored label; the fixed fallback is used
        // only when both are missing.
        var who = !string.IsNullOrWhiteSpace(nom) ? nom : carte?.Libelle ?? "assuré surveillé";

        // The message uses "\n" rather than Environment.NewLine, unlike the tooltip, so each log
        // line ends the same on every platform.
        var msg = $"💳 Carte CHIFA lue — {who}\nNSS : {nss}\n";
        if (carte is not null)
        {
            msg += $"👁 Carte surveillée — motif : {(string.IsNullOrWhiteSpace(carte.Motif) ? "non précisé" : carte.Motif)}\n";
        }

        return msg + $"Le : {le:dd/MM/yyyy HH:mm}";
    }

    /// <summary>Noms de propriétés du NSS, dans l'ordre de priorité.</summary>
    public static readonly string[] ProprietesNss =
        ["NSS", "Nss", "NumAssure", "NumAssur", "NssAssure", "NumeroAssure"];

    /// <summary>Noms de propriétés du nom affiché.</summary>
    public static readonly string[] ProprietesNom =
        ["NomComplet", "BeneficiaireComplet", "Beneficiaire", "NomBeneficiaire",
         "NomAssure", "Assure", "NomClient", "Client"];

    /// <summary>
    /// Lit (NSS, Nom) sur un enregistrement de grille quelconque, par réflexion.
    /// Null si aucun NSS exploitable n'est exposé.
    /// </summary>
    public static (string Nss, string? Nom)? LireLigne(object? ligne)
    {
        if (ligne is null)
        {
            return null;
        }

        var type = ligne.GetType();
        string? nss = null;
        foreach (var p in ProprietesNss)
        {
            var prop = type.GetProperty(p);
            if (prop is null || !prop.CanRead)
            {
                continue;
            }

            object? val;
            // A getter that throws only skips that property, so the next candidate name is still
            // tried.
            try { val = prop.GetValue(ligne); }
            catch { continue; }

            // A property counts only if its value normalises to a non-null number; a blank "NSS"
            // falls through to "Nss" and the rest.
            var n = Normaliser(val?.ToString());
            if (n is not null) { nss = n; break; }
        }

        if (nss is null)
        {
            return null;
        }

        string? nom = null;
        foreach (var p in ProprietesNom)
        {
            var prop = type.GetProperty(p);
            // Only string properties are taken for the name, so a "Client" that is an object is
            // ignored rather than shown through ToString.
            if (prop is null || !prop.CanRead || prop.PropertyType != typeof(string))
            {
                continue;
            }

            string? val;
            try { val = prop.GetValue(ligne) as string; }
            catch { continue; }

            if (!string.IsNullOrWhiteSpace(val)) { nom = val.Trim(); break; }
        }

        if (nom is null)
        {
            // Fallback joins "Nom" then "Prenom"; a missing part becomes empty, so one present
            // part still yields a name after the trim.
            var prenom = LireTexte(type, ligne, "Nom") + " " + LireTexte(type, ligne, "Prenom");
            // Both parts missing leaves only the joining space, which trims to empty and keeps the
            // name null.
            if (prenom.Trim().Length > 0) { nom = prenom.Trim(); }
        }

        return (nss, nom);
    }

    /// <summary>
    /// Lit une propriété texte par son nom ; null si absente, non texte ou en erreur.
    /// </summary>
    private static string? LireTexte(Type type, object ligne, string nomPropriete)
    {
        var prop = type.GetProperty(nomPropriete);
        if (prop is null || prop.PropertyType != typeof(string))
        {
            return null;
        }

        try { return prop.GetValue(ligne) as string; }
        catch { return null; }
    }
}

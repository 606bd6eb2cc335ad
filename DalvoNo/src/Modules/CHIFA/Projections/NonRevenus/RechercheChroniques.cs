using DalvoNo.Infrastructure.Text;

namespace DalvoNo.Modules.CHIFA.Projections.NonRevenus;

/// <summary>
/// La recherche libre de l’onglet : trouver un patient sans connaître son numéro d’assuré. Chaque mot
/// tapé doit se trouver quelque part dans la fiche : nom, téléphone, numéro, prescripteur ou produit.
/// </summary>
public static class RechercheChroniques
{
    /// <summary>La saisie découpée en mots, déjà normalisée. Vide : aucun filtre.</summary>
    public static string[] Jetons(string? saisie) =>
        string.IsNullOrWhiteSpace(saisie)
            ? Array.Empty<string>()
            : Normaliser(saisie).Split(' ', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Ordinal Contains works because both sides already went through Normaliser. Every token must
    /// appear, in any order and as a substring. For example "ben 0550" matches a patient whose name
    /// has BEN and whose phone has 0550.
    /// </summary>
    public static bool Correspond(PatientNonRevenu patient, string[] jetons) =>
        jetons.Length == 0 || jetons.All(j => patient.Botte.Contains(j, StringComparison.Ordinal));

    /// <summary>
    /// Sans accents et en majuscules, pour que la saisie et la fiche se comparent à l’identique.
    /// </summary>
    internal static string Normaliser(string? texte) =>
        string.IsNullOrEmpty(texte) ? string.Empty : TextNormalizer.StripDiacritics(texte).ToUpperInvariant();
}

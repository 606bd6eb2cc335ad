using DalvoNo.Models;

namespace DalvoNo.Modules.Sorties.LignesSorties;

/// <summary>
/// Règles de traitement thérapeutique Chifa, portées ici comme fonctions pures pour pouvoir être
/// testées sans UI ni base.
/// </summary>
public static class TraitementChifa
{
    /// <summary>
    /// Vrai quand deux lignes désignent la même molécule et se comptent donc ensemble dans la
    /// durée de traitement et la relance de délivrance.
    /// </summary>
    /// <remarks>
    /// La DCI structurée (<see cref="LigneSortieChifaSet.CodeDCI"/>) est comparée d'abord. En repli,
    /// le code CNAS de la ligne rapproche des lignes qui n'ont pas encore été structurées.
    /// </remarks>
    public static bool EstMemeTraitement(LigneSortieChifaSet a, LigneSortieChifaSet b)
    {
        // A line never matches itself, so counting lines of the same treatment excludes the line
        // being checked.
        if (a is null || b is null || ReferenceEquals(a, b))
        {
            return false;
        }
        // Both DCIs must be present. When they differ, the comparison still falls back to the CNAS
        // code.
        if (!string.IsNullOrEmpty(a.CodeDCI) && !string.IsNullOrEmpty(b.CodeDCI) && a.CodeDCI == b.CodeDCI)
        {
            return true;
        }
        // Only a's code is checked for emptiness; equality then implies b's code is not empty
        // either.
        return !string.IsNullOrEmpty(a.CodeCNAS) && a.CodeCNAS == b.CodeCNAS;
    }

    /// <summary>
    /// Durée adaptée d'un traitement par cumul des lots :
    /// <c>N de jours = Σ(contenance × unités des lots) / (dose par prise × nombre de prises par jour)</c>.
    /// </summary>
    /// <param name="lots">Chaque lot délivré : contenance et unités données.</param>
    /// <param name="dose">Quantité délivrée à chaque prise (dose × fraction d'unité).</param>
    /// <param name="prisesParJour">Nombre de prises par jour indiqué au médecin.</param>
    /// <remarks>
    /// Garde doubles : toute quantité nulle ou négative rend un résultat nul. Arrondi à l'entier
    /// supérieur, mesure indivisible.
    /// </remarks>
    public static int? DureeAdaptee(IEnumerable<(decimal Contenance, int Unites)> lots, double dose, int prisesParJour)
    {
        // A missing lot list, zero or negative dose, or zero prises per day gives no duration
        // rather than a division by zero.
        if (lots is null || dose <= 0 || prisesParJour <= 0)
        {
            return null;
        }
        var liste = lots.ToList();
        // A single invalid lot voids the whole result, as does an empty list.
        if (liste.Count == 0 || liste.Any(l => l.Contenance <= 0 || l.Unites <= 0))
        {
            return null;
        }
        // Example: lots (30, 2) and (10, 1) give 70 units; with a dose of 1.5 taken twice a day,
        // 70 / 3 = 23.33.
        decimal totalU = liste.Sum(l => l.Contenance * l.Unites);
        // A partial day is rounded up, so 23.33 becomes 24 days.
        return (int)Math.Ceiling(totalU / ((decimal)dose * prisesParJour));
    }
}

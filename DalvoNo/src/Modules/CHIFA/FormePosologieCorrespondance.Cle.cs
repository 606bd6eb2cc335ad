using System.Globalization;
using System.Text;

namespace DalvoNo.Modules.CHIFA;

public static partial class FormePosologieCorrespondance
{
    /// <summary>Clé de comparaison d'un libellé de forme : lettres et chiffres seuls, sans accents ni casse.</summary>
    private static string Cle(string libelle)
    {
        var sb = new StringBuilder(libelle.Length);
        foreach (var c in libelle.Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark && char.IsLetterOrDigit(c))
                sb.Append(char.ToLowerInvariant(c));
        return sb.ToString();
    }
}

using DalvoNo.Core.Utils;

namespace DalvoNo.Modules.Produits.Lots;

/// <summary>
/// Codes à barres des produits en vrac, marqués d'une lettre V au début ou à la fin.
/// </summary>
public static class CodeBarreVrac
{
    /// <summary>
    /// Vérifie si <paramref name="input"/> est un code à barres valide (<see cref="Rules.IsCodeBarre"/>) précédé ou suivi d'une lettre V, et si tel est le cas, fournit <paramref name="codeBoite"/> = ce code sans la lettre.
    /// </summary>
    /// <returns><c>true</c> si le code comportait un V au début ou à la fin et si le code résultant est un <see cref="Rules.IsCodeBarre"/> valide.</returns>
    public static bool TryParse(string? input, out string codeBoite)
    {
        // Callers must test the return value; codeBoite is only meaningful on true.
        codeBoite = null!;
        // Needs at least the V plus one character.
        if (string.IsNullOrEmpty(input) || input.Length < 2) return false;

        // A leading V is tried first, so input with a V at both ends loses the leading one if that
        // leaves a valid code.
        if (input[0] == 'V')
        {
            var rest = input[1..];
            if (Rules.IsCodeBarre(rest)) { codeBoite = rest; return true; }
        }
        if (input[^1] == 'V')
        {
            var rest = input[..^1];
            if (Rules.IsCodeBarre(rest)) { codeBoite = rest; return true; }
        }
        return false;
    }
}

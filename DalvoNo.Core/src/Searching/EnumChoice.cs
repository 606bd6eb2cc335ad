namespace DalvoNo.Core.Searching;

/// <summary>
/// Couple <c>(Value, Display)</c> représentant une option d'enum :
/// <list type="bullet">
///   <item><c>Value</c> = nom .NET de la valeur enum.</item>
///   <item><c>Display</c> = libellé utilisateur localisé.</item>
/// </list>
/// </summary>
public sealed class EnumChoice
{
    /// <summary>
    /// Nom .NET de la valeur enum.
    /// </summary>
    public string Value { get; set; } = string.Empty;

    /// <summary>
    /// Libellé utilisateur localisé.
    /// </summary>
    public string Display { get; set; } = string.Empty;

    /// <summary>
    /// Retourne le libellé s'il est renseigné, sinon le nom de la valeur.
    /// </summary>
    /// <returns>Display, ou Value si Display est vide.</returns>
    public override string ToString()
    {
        // An empty Display falls back to Value, so a choice without a label still shows its enum
        // name instead of a blank entry.
        return !string.IsNullOrEmpty(Display) ? Display : Value;
    }
}

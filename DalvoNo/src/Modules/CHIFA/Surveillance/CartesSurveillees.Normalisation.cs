namespace DalvoNo.Modules.CHIFA.Surveillance;

public static partial class CartesSurveillees
{
    /// <summary>Longueur d'un NSS (colonne fixe de 12 dans la base CHIFA).</summary>
    private const int NssLongueur = 12;

    /// <summary>
    /// Forme de comparaison d'un NSS : lettres et chiffres seuls, en majuscules (espaces, traits et
    /// autres séparateurs retirés). Null si le numéro est absent ou incomplet (moins de 12 caractères).
    /// </summary>
    public static string? Normaliser(string? nss)
    {
        if (string.IsNullOrWhiteSpace(nss)) return null;
        var n = new string(nss.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        return n.Length < NssLongueur ? null : n;
    }
}

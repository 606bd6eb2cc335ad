using System.Globalization;
using System.Text;

namespace DalvoNo.Modules.Stock.EntreesFournisseurs.Import;

/// <summary>
/// Index jeton → produits du catalogue, pour rapprocher un libellé (facture, vignette) des
/// noms commerciaux. Les jetons sont découpés comme <see cref="Tokenize"/> puis élagués à
/// <see cref="LongueurMaxJeton"/> caractères (l'OCR tronque ou altère souvent la fin des mots) ;
/// un jeton rare pèse plus qu'un jeton courant.
/// </summary>
public sealed class ProduitTokenIndex
{
    /// <summary>Longueur à laquelle les jetons de l'index sont bornés.</summary>
    private const int LongueurMaxJeton = 9;

    private readonly IReadOnlyList<ProduitLite> _produits;
    private readonly Dictionary<string, List<int>> _parJeton;

    private ProduitTokenIndex(IReadOnlyList<ProduitLite> produits, Dictionary<string, List<int>> parJeton)
    {
        _produits = produits;
        _parJeton = parJeton;
    }

    public static ProduitTokenIndex Build(IReadOnlyList<ProduitLite> produits)
    {
        ArgumentNullException.ThrowIfNull(produits);
        var parJeton = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        for (var i = 0; i < produits.Count; i++)
            foreach (var jeton in JetonsIndex(produits[i].NomCommercial))
            {
                if (!parJeton.TryGetValue(jeton, out var liste))
                    parJeton[jeton] = liste = new List<int>();
                liste.Add(i);
            }
        return new ProduitTokenIndex(produits, parJeton);
    }

    /// <summary>Produits partageant au moins un jeton avec le libellé, classés par score
    /// décroissant (somme des poids des jetons partagés).</summary>
    public List<(ProduitLite Produit, double Score)> Score(string libelle)
    {
        var scores = new Dictionary<int, double>();
        foreach (var jeton in JetonsIndex(libelle))
        {
            if (!_parJeton.TryGetValue(jeton, out var liste)) continue;
            var poids = Math.Log(1d + (double)_produits.Count / liste.Count);
            foreach (var i in liste)
                scores[i] = scores.GetValueOrDefault(i) + poids;
        }
        return scores
            .OrderByDescending(s => s.Value)
            .ThenBy(s => s.Key)
            .Select(s => (_produits[s.Key], s.Value))
            .ToList();
    }

    /// <summary>Produits partageant au moins un jeton avec le libellé, dans l'ordre du catalogue.</summary>
    public List<ProduitLite> SharingAnyToken(string libelle)
    {
        var indices = new SortedSet<int>();
        foreach (var jeton in JetonsIndex(libelle))
            if (_parJeton.TryGetValue(jeton, out var liste))
                indices.UnionWith(liste);
        return indices.Select(i => _produits[i]).ToList();
    }

    /// <summary>Mots du texte : accents retirés, majuscules, ponctuation assimilée à un espace.</summary>
    public static List<string> Tokenize(string texte)
    {
        var jetons = new List<string>();
        if (string.IsNullOrEmpty(texte)) return jetons;
        var sb = new StringBuilder();
        foreach (var c in RemoveDiacritics(texte).ToUpperInvariant())
        {
            if (char.IsLetterOrDigit(c)) { sb.Append(c); continue; }
            if (sb.Length > 0) { jetons.Add(sb.ToString()); sb.Clear(); }
        }
        if (sb.Length > 0) jetons.Add(sb.ToString());
        return jetons;
    }

    /// <summary>Les mots de <see cref="Tokenize"/> suivis de chaque paire de mots consécutifs
    /// (« A B »), ce qui garde l'ordre des mots.</summary>
    public static IEnumerable<string> TokenizeWithPairs(string texte)
    {
        var mots = Tokenize(texte);
        foreach (var m in mots) yield return m;
        for (var i = 0; i + 1 < mots.Count; i++)
            yield return mots[i] + " " + mots[i + 1];
    }

    public static string RemoveDiacritics(string texte)
    {
        if (string.IsNullOrEmpty(texte)) return string.Empty;
        var sb = new StringBuilder(texte.Length);
        foreach (var c in texte.Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>Jetons distincts de l'index pour un libellé (au moins 2 caractères, élagués).</summary>
    private static HashSet<string> JetonsIndex(string? texte)
        => Tokenize(texte ?? string.Empty)
            .Where(m => m.Length >= 2)
            .Select(m => m.Length > LongueurMaxJeton ? m[..LongueurMaxJeton] : m)
            .ToHashSet(StringComparer.Ordinal);
}

namespace DalvoNo.Modules.Stock.EntreesFournisseurs.Import;

public static partial class TextMatching
{
    /// <summary>Forme de comparaison d'un libellé : accents retirés, majuscules, ponctuation
    /// retirée, mots séparés d'un seul espace (même découpage que <see cref="ProduitTokenIndex.Tokenize"/>).</summary>
    public static string Normalize(string? texte)
        => string.Join(' ', ProduitTokenIndex.Tokenize(texte ?? string.Empty));
}

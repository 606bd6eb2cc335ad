using System.Globalization;
using System.Windows.Data;
using DalvoNo.Core.ForeignKeys;
using DalvoNo.Modules.Stock.EntreesFournisseurs.Import;

namespace DalvoNo.Modules.Produits.CodesCnas;

/// <summary>
/// Identifiant et nom du produit d'un élément de liste, qu'il s'agisse d'un
/// ProduitLite ou d'une clé étrangère.
/// </summary>
internal static class ProduitListeItem
{
    /// <summary>
    /// Guid.Empty for any other type, including null. The CNAS cache then reports the state as
    /// unknown.
    /// </summary>
    public static Guid Identifiant(object? item) => item switch
    {
        ProduitLite produit => produit.Id,
        ForeignKeyEntity<Guid> fk => fk.Id,
        _ => Guid.Empty
    };

    /// <summary>
    /// Other types fall back to ToString(), so any object still shows some text.
    /// </summary>
    public static string Nom(object? item) => item switch
    {
        ProduitLite produit => produit.NomCommercial,
        ForeignKeyEntity<Guid> fk => fk.Value,
        null => string.Empty,
        _ => item.ToString()!
    };
}

public sealed class ProduitNomConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => ProduitListeItem.Nom(value);

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}

/// <summary>
/// Badge CNAS d'un produit : vert avec le code s'il est présent, orange
/// « SANS CNAS » s'il est absent, aucun badge tant que l'état n'est pas connu.
/// </summary>
public sealed class ProduitCodeCnasBadgeConverter : IValueConverter
{
    /// <summary>
    /// Returns null, meaning no badge at all, for the unknown state, so nothing shows before the
    /// cache has an answer.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => ProduitsCodesCnasCache.Etat(ProduitListeItem.Identifiant(value), out var code) switch
        {
            EtatCodeCnas.Present => new DalvoNo.Ressources.Controls.BadgeModel(
                DalvoNo.Ressources.Controls.BadgeVariant.Green, "CNAS " + code),
            EtatCodeCnas.Absent => new DalvoNo.Ressources.Controls.BadgeModel(
                DalvoNo.Ressources.Controls.BadgeVariant.Orange, "SANS CNAS", "⚠"),
            _ => null
        };

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}

/// <summary>
/// INFOBULLE DU BADGE : « NomDuProduit\nCode CNAS : XXXXXXXXX » si le code est
/// trouvé, avertissement sinon.
/// </summary>
public sealed class ProduitCodeCnasInfoBulleConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var nom = ProduitListeItem.Nom(value);
        // With an unknown state only the name is shown, with no warning.
        return ProduitsCodesCnasCache.Etat(ProduitListeItem.Identifiant(value), out var code) switch
        {
            EtatCodeCnas.Present => nom + "\nCode CNAS : " + code,
            EtatCodeCnas.Absent => nom + "\n" + MessageSansCode,
            _ => nom
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;

    /// <summary>
    /// Public so other screens can show the same wording.
    /// </summary>
    public const string MessageSansCode = "Cette fiche ne porte AUCUN code CNAS : la ligne ne pourra pas être remboursée. Si le même produit existe en double, choisissez la fiche qui porte le code.";
}

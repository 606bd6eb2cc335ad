using System.Windows.Data;
using DalvoNo.Models;

namespace DalvoNo.Modules.Sorties.Instances;

/// <summary>
/// Donne une propriété du premier élément d'un <see cref="CollectionViewGroup"/>, pour afficher
/// la clé de regroupement dans l'en-tête du groupe.
/// </summary>
public class GroupFirstItemPropertyConverter : IValueConverter
{
    public object? Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value is not CollectionViewGroup group)
        {
            return null;
        }
        SortieInstanceJournalEntity? item;
        try
        {
            // ItemCount can be positive and the index can still fail if the group changes before
            // the read; that case is caught below.
            item = group.ItemCount > 0 ? group.Items[0] as SortieInstanceJournalEntity : null;
        }
        catch (ArgumentOutOfRangeException)
        {
            // Le groupe peut se vider entre le calcul du conteneur virtualisé et le rendu.
            return null;
        }
        // The first item stands for the whole group, so only values shared by the group make sense
        // here. Unknown parameters give null.
        return item is null ? null : parameter switch
        {
            "Client" => item.Client,
            "ClientAffiche" => item.ClientAffiche,
            "AClient" => item.AClient,
            // Identique pour toutes les instances d'un groupe.
            "NSS" => item.NSS,
            "ANss" => item.ANss,
            "Nombre" => group.ItemCount == 1 ? "1 instance" : $"{group.ItemCount} instances",
            _ => null,
        };
    }

    /// <summary>
    /// This converter is one-way; it is used only for display.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}

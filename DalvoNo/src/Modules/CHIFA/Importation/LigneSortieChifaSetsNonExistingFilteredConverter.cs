/*
 * Multi-value converter that takes an imported CHIFA row and the collection of sale lines and
 * returns a view of only the lines whose CNAS code equals the row's NumEnr. It returns null when
 * inputs are missing, of other types, or the collection is empty.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.UI;
using DalvoNo.Models;
namespace DalvoNo.Modules.CHIFA.Importation;

public class LigneSortieChifaSetsNonExistingFilteredConverter : IMultiValueConverter
{
    public object? Convert(object?[]? values, Type targetType, object? parameter, CultureInfo culture)
    {
        if (values is null || !values.Any()) return null;
        if (values[1] is not ObservableCollection<IPKable<int>> source || !source.Any()) return null;
        object? objectFromTextBox = values[0];
        if (objectFromTextBox is LigneSortieChifaImportation ligneSortieChifaImportation)
        {
            // Both codes must be non-empty, so blank codes never match each other.
            var k = CollectionViewFactory.Create<IPKable<int>>(source, (o) =>
                o is LigneSortieChifaSet ligneSortieChifaSet
                   && !string.IsNullOrEmpty(ligneSortieChifaSet.CodeCNAS)
                   && !string.IsNullOrEmpty(ligneSortieChifaImportation.NumEnr)
                   && ligneSortieChifaSet.CodeCNAS == ligneSortieChifaImportation.NumEnr
                );
            k.Refresh();
            return k;
        }
        return null;
    }
    public object[]? ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
    {
        // Conversion runs one way only.
        throw new NotImplementedException();
    }
}

using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace DalvoNo.Core.UI.Grid;

/// <summary>
/// DataGrid WPF classique (colonnes DataGrid*Column) qui publie les lignes qu'il affiche dans
/// <see cref="PagedSource"/>, à lier en OneWayToSource vers la vue-modèle.
/// </summary>
public class SpGrid : DataGrid
{
    public static readonly DependencyProperty PagedSourceProperty = DependencyProperty.Register(
        nameof(PagedSource), typeof(IEnumerable), typeof(SpGrid), new PropertyMetadata(null));

    /// <summary>Vue affichée (triée, filtrée) de la source ; null sans source.</summary>
    public IEnumerable PagedSource
    {
        get => (IEnumerable)GetValue(PagedSourceProperty);
        set => SetValue(PagedSourceProperty, value);
    }

    protected override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
    {
        base.OnItemsSourceChanged(oldValue, newValue);
        SetCurrentValue(PagedSourceProperty, newValue == null ? null : Items);
    }
}

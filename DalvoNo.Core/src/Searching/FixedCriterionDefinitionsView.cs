using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace DalvoNo.Core.Searching;

/// <summary>
/// Les critères d'un <see cref="SearchViewModel{TModel}"/> (SearchBagable), chacun montré par ItemTemplate.
/// </summary>
public class FixedCriterionDefinitionsView : ItemsControl
{
    public static readonly DependencyProperty SearchBagableProperty = DependencyProperty.Register(
        nameof(SearchBagable), typeof(object), typeof(FixedCriterionDefinitionsView),
        new PropertyMetadata(null, (d, e) =>
        {
            if (e.NewValue is null) d.ClearValue(ItemsSourceProperty);
            else BindingOperations.SetBinding(d, ItemsSourceProperty, new Binding("SearchCriteria") { Source = e.NewValue });
        }));

    public FixedCriterionDefinitionsView()
        => ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel)));

    public object SearchBagable
    {
        get => GetValue(SearchBagableProperty);
        set => SetValue(SearchBagableProperty, value);
    }
}

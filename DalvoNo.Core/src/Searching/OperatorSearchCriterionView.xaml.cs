using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace DalvoNo.Core.Searching;

/// <summary>
/// Opérateur et valeur d'un critère de recherche ; Entrée lance la recherche sur ce critère. Le texte
/// libre propose les Lookups.
/// </summary>
public partial class OperatorSearchCriterionView : UserControl
{
    public static readonly DependencyProperty OperatorSearchCriterionProperty = DependencyProperty.Register(
        nameof(OperatorSearchCriterion), typeof(object), typeof(OperatorSearchCriterionView));

    public static readonly DependencyProperty LookupsProperty = DependencyProperty.Register(
        nameof(Lookups), typeof(IEnumerable), typeof(OperatorSearchCriterionView));

    public OperatorSearchCriterionView() => InitializeComponent();

    public object OperatorSearchCriterion
    {
        get => GetValue(OperatorSearchCriterionProperty);
        set => SetValue(OperatorSearchCriterionProperty, value);
    }

    public IEnumerable Lookups
    {
        get => (IEnumerable)GetValue(LookupsProperty);
        set => SetValue(LookupsProperty, value);
    }
}

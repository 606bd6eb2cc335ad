using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace DalvoNo.Core.Searching;

/// <summary>
/// Un libellé (son contenu) suivi de son DataContext montré par ItemTemplate.
/// </summary>
public class DetailsItemView : StackPanel
{
    public static readonly DependencyProperty ItemTemplateProperty = DependencyProperty.Register(
        nameof(ItemTemplate), typeof(DataTemplate), typeof(DetailsItemView),
        new PropertyMetadata(null, (d, e) => ((DetailsItemView)d)._details.ContentTemplate = (DataTemplate)e.NewValue));

    private readonly ContentPresenter _details = new() { Margin = new Thickness(4, 0, 8, 0) };

    public DetailsItemView()
    {
        Orientation = Orientation.Horizontal;
        _details.SetBinding(ContentPresenter.ContentProperty, new Binding());
    }

    public DataTemplate ItemTemplate
    {
        get => (DataTemplate)GetValue(ItemTemplateProperty);
        set => SetValue(ItemTemplateProperty, value);
    }

    /// <summary>Le détail vient après le libellé donné en XAML.</summary>
    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);
        Children.Add(_details);
    }
}

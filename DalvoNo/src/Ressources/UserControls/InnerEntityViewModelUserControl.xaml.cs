/*
 * Hosts an entity grid supplied through EntitiesDataGrid and gives two parts from the markup,
 * CRUDContentControl and DisplayedEntityDialogUserControl, a fresh ResourceDictionary each. The
 * same dictionary objects are exposed as ThisResources and DisplayedEntityResources, so resources
 * added through these properties can be found inside those parts.
 */
using System.Windows;
using System.Windows.Controls;

namespace DalvoNo.Ressources.UserControls;

public partial class InnerEntityViewModelUserControl : UserControl
{
    #region Dependency Properties

    public static readonly DependencyProperty EntitiesDataGridProperty =
        DependencyProperty.Register(nameof(EntitiesDataGrid), typeof(UIElement),
            typeof(InnerEntityViewModelUserControl));

    public UIElement EntitiesDataGrid
    {
        get => (UIElement)GetValue(EntitiesDataGridProperty);
        set => SetValue(EntitiesDataGridProperty, value);
    }

    public static readonly DependencyProperty ThisResourcesProperty =
        DependencyProperty.Register(nameof(ThisResources), typeof(ResourceDictionary),
            typeof(InnerEntityViewModelUserControl));

    public ResourceDictionary ThisResources
    {
        get => (ResourceDictionary)GetValue(ThisResourcesProperty);
        set => SetValue(ThisResourcesProperty, value);
    }

    public static readonly DependencyProperty DisplayedEntityResourcesProperty =
        DependencyProperty.Register(nameof(DisplayedEntityResources), typeof(ResourceDictionary),
            typeof(InnerEntityViewModelUserControl));

    public ResourceDictionary DisplayedEntityResources
    {
        get => (ResourceDictionary)GetValue(DisplayedEntityResourcesProperty);
        set => SetValue(DisplayedEntityResourcesProperty, value);
    }

    #endregion

    public InnerEntityViewModelUserControl()
    {
        InitializeComponent();
        // Each instance gets its own new dictionaries; the same objects are then assigned to the
        // parts, so adding entries later through the properties reaches them. Assigning a
        // different dictionary to a property afterwards does not update the parts, which keep the
        // one set here.
        ThisResources = new ResourceDictionary();
        DisplayedEntityResources = new ResourceDictionary();
        CRUDContentControl.Resources = ThisResources;
        DisplayedEntityDialogUserControl.Resources = DisplayedEntityResources;
    }
}

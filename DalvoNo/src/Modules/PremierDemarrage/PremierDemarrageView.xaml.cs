using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace DalvoNo.Modules.PremierDemarrage;

/// <summary>
/// L'onglet « Premier démarrage ». Une seule chose : faire défiler la page
/// en haut quand la leçon change. Tout le reste passe par le ViewModel.
/// </summary>
public partial class PremierDemarrageView : TabItem
{
    private PremierDemarrageViewModel? _vm;

    public PremierDemarrageView()
    {
        InitializeComponent();
        // A new DataContext means a new view model: drop the old subscription before taking the
        // new one.
        DataContextChanged += (_, _) => Suivre();
        // Unsubscribing on unload keeps a long-lived view model from holding this tab alive
        // through its event.
        Unloaded               += (_, _) => Detacher();
    }

    private void Suivre()
    {
        Detacher();
        if (DataContext is not PremierDemarrageViewModel vm)
        {
            return;
        }

        _vm = vm;
        _vm.PropertyChanged += AuChangementDeLecon;
    }

    private void Detacher()
    {
        if (_vm is null)
        {
            return;
        }

        _vm.PropertyChanged -= AuChangementDeLecon;
        _vm = null;
    }

    /// <summary>
    /// A change of lesson or of training mode moves back to the top; other property changes leave
    /// the scroll position alone.
    /// </summary>
    private void AuChangementDeLecon(object? sender, PropertyChangedEventArgs e)
    {
        // Chaque leçon se lit depuis son début.
        if (e.PropertyName is nameof(PremierDemarrageViewModel.IndexLecon)
            or nameof(PremierDemarrageViewModel.EnFormation))
        {
            // Null-conditional because the named ScrollViewer may not exist yet if the event fires
            // early.
            Defilement?.ScrollToTop();
        }
    }
}

/*
 * User control whose visibility is decided once, on Loaded rather than in the constructor, when
 * Ecran has its value. It is shown only when the hover-bubble preferences enable the Details panel
 * for that screen; otherwise it collapses.
 */
namespace DalvoNo.Modules.Sorties.LotsSorties;

using DalvoNo.Modules.Core.Preferences;
using System.Windows;
using System.Windows.Controls;

public partial class LotSortieDetailsCard : UserControl
{
    public static readonly DependencyProperty EcranProperty =
        DependencyProperty.Register(nameof(Ecran), typeof(string), typeof(LotSortieDetailsCard), new PropertyMetadata(null));

    public string Ecran { get => (string)GetValue(EcranProperty); set => SetValue(EcranProperty, value); }

    public LotSortieDetailsCard()
    {
        this.InitializeComponent();
        Loaded += (_, _) => Visibility = BullesSurvol.Courant.EstActif(Ecran, PanneauBulle.Details) ? Visibility.Visible : Visibility.Collapsed;
    }
}

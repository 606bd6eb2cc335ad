using System.Windows.Controls;

namespace DalvoNo.Modules.Stock.Echanges.EnLigne;

/// <summary>Réceptionnaire des propositions déposées par les autres officines — stock. Voir
/// <see cref="EchangesEntrantsViewModel"/>.</summary>
public partial class EchangesEntrantsView : UserControl
{
	/// <summary>
	/// The code-behind only loads the XAML. All behaviour lives in EchangesEntrantsViewModel.
	/// </summary>
	public EchangesEntrantsView() => InitializeComponent();
}

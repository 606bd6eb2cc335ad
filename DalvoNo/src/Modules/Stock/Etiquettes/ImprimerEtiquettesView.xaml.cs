using System.Windows.Controls;

namespace DalvoNo.Modules.Stock.Etiquettes;

/// <summary>Dialogue d'impression des étiquettes de lots (entrée, gain…).</summary>
public partial class ImprimerEtiquettesView : UserControl
{
    /// <summary>
    /// Its data context is expected to be ImprimerEtiquettesViewModel.
    /// </summary>
    public ImprimerEtiquettesView() => InitializeComponent();
}

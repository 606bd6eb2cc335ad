namespace DalvoNo.Modules.Sorties.LotsProchePeremption;

public partial class LotsProchePeremptionView : TabItem
{
    /// <summary>
    /// All behaviour is in the XAML and the view model.
    /// </summary>
    public LotsProchePeremptionView() => InitializeComponent();
}

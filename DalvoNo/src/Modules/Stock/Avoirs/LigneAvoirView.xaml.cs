using System.Windows.Controls;

namespace DalvoNo.Modules.Stock.Avoirs
{
    /// <summary>
    /// Code-behind vide — la logique reste dans <see cref="LigneAvoirViewModel"/>.
    /// </summary>
    public partial class LigneAvoirView : UserControl
    {
        public LigneAvoirView()
        {
            // InitializeComponent loads the XAML markup, so it has to run before anything touches
            // the named controls.
            InitializeComponent();
        }
    }
}

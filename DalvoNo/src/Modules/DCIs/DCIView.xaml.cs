/*
 * Tab page navigated to by the name DCIView; its constructor only loads the XAML markup.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.DCIs
{
    /// <summary>Logique d'interaction pour DCIView.xaml</summary>
    public partial class DCIView : TabItem
    {
        public DCIView()
        {
            InitializeComponent();
        }
    }
}

/*
 * Code-behind of a tab page that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Clients.ClientsCredit
{
    public partial class ClientCreditView : TabItem
    {
        public ClientCreditView()
        {
            InitializeComponent();
        }
    }
}

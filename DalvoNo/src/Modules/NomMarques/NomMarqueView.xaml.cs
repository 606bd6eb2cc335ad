using System.Windows;
using System.Windows.Controls;

namespace DalvoNo.Modules.NomMarques
{
    /// <summary>
    /// Логика взаимодействия для NomMarqueView.xaml
    /// </summary>
    public partial class NomMarqueView : TabItem
    {
        public NomMarqueView()
        {
            InitializeComponent();
        }
    }
}

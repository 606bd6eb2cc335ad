/*
 * Code-behind for the PIN dialog view. Once the view has loaded, keyboard focus moves into the PIN
 * input field.
 */
namespace DalvoNo.Modules.Employes
{
    /// <summary>
    /// Interaction logic for PinView.xaml
    /// </summary>
    public partial class PinView
    {
        public PinView()
        {
            InitializeComponent();
            Loaded += PinView_Loaded;
        }
        private void PinView_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            PinInput.Focus();
        }
    }
}

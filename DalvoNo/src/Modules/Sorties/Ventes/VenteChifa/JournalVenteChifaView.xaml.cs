/*
 * Partial view class whose constructor only calls InitializeComponent to build its declared
 * components.
 */
namespace DalvoNo.Modules.Sorties.Ventes.VenteChifa
{
    public partial class JournalVenteChifaView
    {
        public JournalVenteChifaView()
        {
            InitializeComponent();
        }
    }
}

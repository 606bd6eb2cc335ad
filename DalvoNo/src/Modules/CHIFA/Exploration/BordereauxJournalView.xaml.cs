using System.Windows.Controls;
using DalvoNo.Modules.CHIFA.Services;

namespace DalvoNo.Modules.CHIFA.Exploration
{
    public partial class BordereauxJournalView : TabItem
    {
        /// <summary>
        /// The XAML holds the list, the unfolded invoices and the CNAS reconciliation.
        /// </summary>
        public BordereauxJournalView()
        {
            // Required to load the XAML part of this partial class.
            InitializeComponent();
        }
    }
}

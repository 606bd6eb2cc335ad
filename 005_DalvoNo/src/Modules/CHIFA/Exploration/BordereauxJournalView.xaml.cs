using System.Windows.Controls;
using DalvoNo.Modules.CHIFA.Services;

namespace DalvoNo.Modules.CHIFA.Exploration
{
    public partial class BordereauxJournalView : TabItem
    {
        /// <summary>
        /// The view has no content of its own beyond the tab.
        /// </summary>
        public BordereauxJournalView()
        {
            // Required to load the XAML part of this partial class.
            InitializeComponent();
        }
    }
}

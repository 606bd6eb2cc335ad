using System.Windows.Controls;

namespace DalvoNo.Modules.CHIFA.Exploration;

/// <summary>Journal des bénéficiaires / assurés CHIFA (liste + consultation détail).</summary>
public partial class BeneficiairesJournalView : TabItem
{
    /// <summary>
    /// The XAML holds the list and the unfolded detail rows.
    /// </summary>
    public BeneficiairesJournalView()
    {
        InitializeComponent();
    }
}

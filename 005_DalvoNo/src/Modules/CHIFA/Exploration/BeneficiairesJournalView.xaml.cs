using System.Windows.Controls;

namespace DalvoNo.Modules.CHIFA.Exploration;

/// <summary>Journal des bénéficiaires / assurés CHIFA (liste + consultation détail).</summary>
public partial class BeneficiairesJournalView : TabItem
{
    /// <summary>
    /// The XAML declares no content, so the tab body comes from elsewhere.
    /// </summary>
    public BeneficiairesJournalView()
    {
        InitializeComponent();
    }
}

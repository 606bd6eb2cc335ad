using System.Windows.Controls;

namespace DalvoNo.Modules.CHIFA.SuggestionDetails;

public partial class SuggestionChifaDialogView : UserControl
{
    /// <summary>
    /// Markup-only view with no code-behind logic.
    /// </summary>
    public SuggestionChifaDialogView()
    {
        InitializeComponent();
    }
}

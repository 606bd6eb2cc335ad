using System.Windows.Controls;

namespace DalvoNo.Modules.CHIFA.SuggestionDetails;

public partial class SuggestionChifaDialogView : UserControl
{
    /// <summary>
    /// The markup binds the suggestion, its changes and the two commands; no code-behind logic.
    /// </summary>
    public SuggestionChifaDialogView()
    {
        InitializeComponent();
    }
}

/*
 * Code-behind whose constructor only loads the view's XAML-defined content.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Produits.Parapharmacie.PhotoSubmission;

public partial class PhotoSubmissionView : UserControl
{
    public PhotoSubmissionView()
    {
        InitializeComponent();
    }
}

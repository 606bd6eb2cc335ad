using System.Windows.Controls;

namespace DalvoNo.Modules.Support;

/// <summary>Fiche « Signaler un problème » : sujet, description, captures/notes d'assistance.</summary>
public partial class SignalerProblemeView : UserControl
{
    /// <summary>
    /// Behaviour lives in SignalerProblemeViewModel; this view only loads its XAML.
    /// </summary>
    public SignalerProblemeView() => InitializeComponent();
}

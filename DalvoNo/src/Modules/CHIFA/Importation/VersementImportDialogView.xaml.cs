using System.Windows.Controls;

namespace DalvoNo.Modules.CHIFA.Importation
{
  /// <summary>
  /// Fenêtre de saisie du versement reçu du client lors d'une importation CHIFA.
  /// </summary>
  public partial class VersementImportDialogView : UserControl
  {
    #region ctor
    /// <summary>
    /// Its view model is VersementImportDialogViewModel, registered as a Prism dialog.
    /// </summary>
    public VersementImportDialogView()
    {
      this.InitializeComponent();
    }
    #endregion
  }
}

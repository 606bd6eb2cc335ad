using System.Threading.Tasks;
using Prism.Common;
using Prism.Services.Dialogs;

namespace DalvoNo.Modules.CHIFA.Importation
{
  /// <summary>
  /// Demande le versement du client AVANT la facturation d'une ordonnance chargée depuis INFIRMIERE :
  /// rien n'est écrit en base —
  /// la valeur est simplement renvoyée au code appelant.
  /// </summary>
  public static class VersementImportDialog
  {
    /// <summary>
    /// Affiche la fenêtre et renvoie le versement saisi, ou <c>null</c> si annulée.
    /// </summary>
    public static Task<decimal?> PromptAsync(IDialogService dialogService, decimal partAssure, decimal partNonRemboursee = decimal.Zero)
    {
      // This turns Prism's callback-based ShowDialog into an awaitable task; the task completes
      // once, when the dialog closes.
      var tcs = new TaskCompletionSource<decimal?>();
      var parameters = new DialogParameters { { "partAssure", partAssure }, { "partNonRemboursee", partNonRemboursee } };

      // OK returns the "versement" parameter. Any other result, including Cancel, gives null, so
      // the caller can tell "pays 0" apart from "cancelled".
      dialogService.ShowDialog(
        "VersementImportDialogView",
        parameters,
        result => tcs.SetResult(result.Result == ButtonResult.OK ? result.Parameters.GetValue<decimal>("versement") : null),
        "MessageBoxView");

      return tcs.Task;
    }
  }
}

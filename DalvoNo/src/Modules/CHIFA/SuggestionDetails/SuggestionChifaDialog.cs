using Prism.Services.Dialogs;
using DalvoNo.Modules.CHIFA.Services;

namespace DalvoNo.Modules.CHIFA.SuggestionDetails;

/// <summary>Point d'entrée du dialog « Détails de la suggestion ». Attend la décision du pharmacien:
/// <c>Appliquer</c> (retourne les changements acceptés) ou <c>Ignorer</c>.</summary>
public static class SuggestionChifaDialog
{
    /// <summary>Affiche le dialog et retourne la décision prise.</summary>
    public static Task<Resultat> PromptAsync(IDialogService dialogService, SuggestionChifa suggestion)
    {
        // The caller awaits this task instead of the callback; every branch below completes it
        // exactly once, so the await always resumes.
        var tcs = new TaskCompletionSource<Resultat>();
        var parametres = new DialogParameters { { "suggestion", suggestion } };
        dialogService.ShowDialog("SuggestionChifaDialogView", parametres, result =>
        {
            // Apply counts only when the accepted list is present too; an OK result without it
            // falls through to Fermer, like closing.
            if (result.Result == ButtonResult.OK
                && result.Parameters.TryGetValue<List<ChangementLigne>>("acceptes", out var acceptes))
                tcs.SetResult(new Resultat(Appliquer: true, Ignorer: false, ChangementsAcceptes: acceptes));
            else if (result.Result == ButtonResult.Retry)
                tcs.SetResult(new Resultat(Appliquer: false, Ignorer: true, ChangementsAcceptes: []));
            else
                tcs.SetResult(Resultat.Fermer);
        }, "MessageBoxView");
        return tcs.Task;
    }

    /// <summary>
    /// Appliquer and Ignorer are never both true; both false means the dialog was closed without a
    /// decision.
    /// </summary>
    public sealed record Resultat(bool Appliquer, bool Ignorer, IReadOnlyList<ChangementLigne> ChangementsAcceptes)
    {
        public static readonly Resultat Fermer = new(false, false, []);
    }
}

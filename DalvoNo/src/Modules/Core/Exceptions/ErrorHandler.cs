using Prism.Services.Dialogs;
using DalvoNo.Modules.Core.MessageBoxViews;
using DalvoNo.Modules.Support;

namespace DalvoNo.Modules.Core.Exceptions;

/// <summary>
/// Montre l'erreur traduite (<see cref="DbExceptionTranslator"/>) et la transmet au rapport
/// d'incident, qui écarte lui-même les règles métier et les pannes passagères.
/// </summary>
public class ErrorHandler(IDialogService dialogService) : IErrorHandler
{
    public void Handle(Exception ex, string contexte)
    {
        if (ex is null) return;
        var (titre, message) = DbExceptionTranslator.Translate(ex);
        var entete = string.IsNullOrWhiteSpace(contexte) ? titre : $"{contexte} — {titre}";
        if (DbExceptionTranslator.IsBusinessRule(ex) || DbExceptionTranslator.EstPanneTransitoire(ex))
            dialogService.ShowWarning(message, entete);
        else
        {
            dialogService.ShowError(message, entete);
            CrashReporter.Report(ex, contexte);
        }
    }
}

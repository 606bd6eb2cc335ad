/*
 * Collects a free-text reason in a dialog titled for opening the cash drawer. OK stays disabled
 * until the text is non-blank. Closing with OK hands back the trimmed text under the "motif" key,
 * while Cancel returns no parameters.
 */
using System;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using DalvoNo.Core.Base;

namespace DalvoNo.Modules.Sorties.Ventes.VenteLibre;

public class MotifOuvertureTiroirDialogViewModel : BindableBase, IDialogAware
{
    private string _motif = null!;

    public AppCommand ValiderCommand { get; }
    public AppCommand<string> CloseCommand { get; }

    private string _title = "Motif d'ouverture du tiroir caisse";
    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    public string Motif
    {
        get => _motif;
        set => SetProperty(ref _motif, value);
    }

    public MotifOuvertureTiroirDialogViewModel()
    {
        ValiderCommand = (AppCommand)new AppCommand(Valider, CanValider)
            .ObservesProperty(() => Motif);

        CloseCommand = new AppCommand<string>(_ =>
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel)));
    }

    /// <summary>
    /// Motif starts as null, which IsNullOrWhiteSpace counts as blank, so OK stays off until
    /// something other than spaces is typed.
    /// </summary>
    private bool CanValider() => !string.IsNullOrWhiteSpace(Motif);

    private void Valider()
    {
        var parameters = new DialogParameters
        {
            { "motif", Motif.Trim() }
        };

        RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameters));
    }

    public event Action<IDialogResult>? RequestClose;

    public bool CanCloseDialog() => true;
    public void OnDialogClosed() { }

    public void OnDialogOpened(IDialogParameters parameters) { }
}

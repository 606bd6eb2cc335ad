using System.Windows.Input;
using Prism.Commands;
using Prism.Ioc;
using Prism.Services.Dialogs;
using DalvoNo.Modules.Support;

namespace DalvoNo.Modules.Principal;

public partial class PrincipalViewModel
{
    /// <summary>Barre d'état : « Signaler un problème » ouvre le dialogue de signalement (<see cref="SignalerProblemeView"/>).</summary>
    public ICommand SignalerProblemeCommand { get; } = new DelegateCommand(() =>
        ContainerLocator.Current.Resolve<IDialogService>().ShowDialog(nameof(SignalerProblemeView), new DialogParameters(), _ => { }));
}

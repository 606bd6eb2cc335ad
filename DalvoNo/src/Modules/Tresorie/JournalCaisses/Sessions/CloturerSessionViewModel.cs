/*
 * Backs the Prism dialog that closes a cash-register session. The caller passes the register, the
 * opening employee and the opening date. The dialog returns OK with the counted amount and
 * observations, or Cancel with no parameters. Validation is enabled only once an amount has been
 * entered.
 */
using System.Windows.Media;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using DalvoNo.Modules.Core.Behaviors;

namespace DalvoNo.Modules.Tresorie.JournalCaisses.Sessions;

public class CloturerSessionViewModel : BindableBase, IDialogAware
{
    public string Title { get; } = "Clôture de session";

    public SolidColorBrush HeaderBrush => ThemeManager.Brush("Warning.Solid", null);

    public string? Caisse { get; private set; }
    public string? EmployeOuverture { get; private set; }
    public DateTime DateOuverture { get; private set; }

    private decimal? _montantCompte;
    /// <summary>Montant compté physiquement dans la caisse — donnée obligatoire de la clôture.</summary>
    public decimal? MontantCompte
    {
        get => _montantCompte;
        set
        {
            // Re-evaluates Valider whenever the amount changes, since its can-execute condition
            // depends on it.
            if (SetProperty(ref _montantCompte, value))
                ValiderCommand.RaiseCanExecuteChanged();
        }
    }

    private string? _observations;
    public string? Observations
    {
        get => _observations;
        set => SetProperty(ref _observations, value);
    }

    public DelegateCommand ValiderCommand { get; }
    public DelegateCommand AnnulerCommand { get; }

    public CloturerSessionViewModel()
    {
        ValiderCommand = new DelegateCommand(
            () =>
            {
                // Zero is a valid count: can-execute requires only HasValue, so an empty drawer
                // can be closed at 0.
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK, new DialogParameters
                {
                    { "montantCompte", MontantCompte ?? 0m },
                    { "observations", Observations }
                }));
            },
            () => MontantCompte.HasValue);

        AnnulerCommand = new DelegateCommand(
            () => RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel)));
    }

    public void OnDialogOpened(IDialogParameters parameters)
    {
        Caisse = parameters.GetValue<string>("caisse");
        EmployeOuverture = parameters.GetValue<string>("employeOuverture");
        DateOuverture = parameters.GetValue<DateTime>("dateOuverture");
        // These raises are needed because the three properties have private auto-setters that do
        // not notify.
        RaisePropertyChanged(nameof(Caisse));
        RaisePropertyChanged(nameof(EmployeOuverture));
        RaisePropertyChanged(nameof(DateOuverture));

        // Aucun montant proposé : l'utilisateur doit le saisir lui-même.
        MontantCompte = null;
    }

    public event Action<IDialogResult> RequestClose;

    public bool CanCloseDialog() => true;

    public void OnDialogClosed() { }
}

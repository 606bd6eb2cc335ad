/*
 * Backs the Prism dialog that corrects the counted amount of an already closed session. The
 * session's current counted amount is prefilled into the editable field. The dialog returns OK
 * with the new amount and a trimmed reason, or Cancel.
 */
using System.Windows.Media;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using DalvoNo.Modules.Core.Behaviors;

namespace DalvoNo.Modules.Tresorie.JournalCaisses.Sessions;

public class RecloturerSessionViewModel : BindableBase, IDialogAware
{
    public string Title { get; } = "Re-clôture de session";

    public SolidColorBrush HeaderBrush => ThemeManager.Brush("Warning.Solid", null);

    public string? Caisse { get; private set; }
    public DateTime DateOuverture { get; private set; }
    public DateTime? DateCloture { get; private set; }
    public decimal MontantActuel { get; private set; }

    private decimal? _montantCompte;
    public decimal? MontantCompte
    {
        get => _montantCompte;
        set
        {
            if (SetProperty(ref _montantCompte, value))
            {
                // EstInchange depends on this value, so its change is raised along with the
                // command's can-execute.
                RaisePropertyChanged(nameof(EstInchange));
                ValiderCommand.RaiseCanExecuteChanged();
            }
        }
    }

    private string? _motif;
    public string? Motif
    {
        get => _motif;
        set
        {
            if (SetProperty(ref _motif, value))
                ValiderCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Decimal comparison is by value, so 150.0 and 150.00 count as unchanged.
    /// </summary>
    public bool EstInchange => MontantCompte.HasValue && MontantCompte.Value == MontantActuel;

    public DelegateCommand ValiderCommand { get; }
    public DelegateCommand AnnulerCommand { get; }

    public RecloturerSessionViewModel()
    {
        // With a current amount of 150.00, the prefilled 150.00 keeps Valider disabled. Entering
        // 145.50 with a reason enables it, but a reason made only of spaces does not.
        ValiderCommand = new DelegateCommand(
            () =>
            {
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK, new DialogParameters
                {
                    { "montantCompte", MontantCompte ?? 0m },
                    { "motif", Motif?.Trim() }
                }));
            },
            // Le montant doit changer et un motif est obligatoire.
            () => MontantCompte.HasValue && !EstInchange && !string.IsNullOrWhiteSpace(Motif));

        AnnulerCommand = new DelegateCommand(
            () => RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel)));
    }

    public void OnDialogOpened(IDialogParameters parameters)
    {
        Caisse = parameters.GetValue<string>("caisse");
        DateOuverture = parameters.GetValue<DateTime>("dateOuverture");
        DateCloture = parameters.GetValue<DateTime?>("dateCloture");
        // MontantActuel is set before MontantCompte so that EstInchange compares against the new
        // session's amount.
        MontantActuel = parameters.GetValue<decimal>("montantActuel");
        RaisePropertyChanged(nameof(Caisse));
        RaisePropertyChanged(nameof(DateOuverture));
        RaisePropertyChanged(nameof(DateCloture));
        RaisePropertyChanged(nameof(MontantActuel));

        // On repart du montant déjà compté, pour que l'opérateur le corrige plutôt que de le deviner.
        MontantCompte = MontantActuel;
        // Clearing the reason forces a fresh one for each opening.
        Motif = null;
    }

    public event Action<IDialogResult> RequestClose;

    public bool CanCloseDialog() => true;

    public void OnDialogClosed() { }
}

/*
 * Backs the Prism dialog that opens a cash-register session. The caller supplies the register, the
 * employee, a proposed opening float and whether that float is fixed. The dialog returns OK with
 * the float and observations, or Cancel. Valider has no can-execute condition, so it is always
 * enabled.
 */
using System.Windows.Media;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace DalvoNo.Modules.Tresorie.JournalCaisses.Sessions;

public class OuvrirSessionViewModel : BindableBase, IDialogAware
{
    public string Title { get; } = "Ouverture de session";

    /// <summary>
    /// A fixed brush built once, not a theme resource.
    /// </summary>
    public SolidColorBrush HeaderBrush { get; } =
        new SolidColorBrush(Color.FromRgb(0x16, 0xA3, 0x4A));

    public string? Caisse { get; private set; }
    public string? Employe { get; private set; }

    private bool _isFondCaisseFix;
    /// <summary>Fond de caisse fixe : l'opérateur ne peut pas le modifier.</summary>
    public bool IsFondCaisseFix
    {
        get => _isFondCaisseFix;
        private set
        {
            // CanEditFond is computed from this flag, so its change is raised here for bindings.
            if (SetProperty(ref _isFondCaisseFix, value))
                RaisePropertyChanged(nameof(CanEditFond));
        }
    }

    public bool CanEditFond => !IsFondCaisseFix;

    private decimal _fondCaisse;
    public decimal FondCaisse
    {
        get => _fondCaisse;
        set => SetProperty(ref _fondCaisse, value);
    }

    private string? _observations;
    public string? Observations
    {
        get => _observations;
        set => SetProperty(ref _observations, value);
    }

    public DelegateCommand ValiderCommand { get; }
    public DelegateCommand AnnulerCommand { get; }

    public OuvrirSessionViewModel()
    {
        ValiderCommand = new DelegateCommand(() =>
        {
            // The float returned is whatever FondCaisse holds at validation: the prefilled value
            // unless the operator edited it.
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, new DialogParameters
            {
                { "fondCaisse", FondCaisse },
                { "observations", Observations }
            }));
        });

        AnnulerCommand = new DelegateCommand(() =>
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel)));
    }

    public void OnDialogOpened(IDialogParameters parameters)
    {
        Caisse = parameters.GetValue<string>("caisse");
        Employe = parameters.GetValue<string>("employe");
        // FondCaisse and IsFondCaisseFix notify through their setters; only Caisse and Employe
        // need the explicit raises below.
        FondCaisse = parameters.GetValue<decimal>("fondCaisse");
        IsFondCaisseFix = parameters.GetValue<bool>("isFondCaisseFix");
        RaisePropertyChanged(nameof(Caisse));
        RaisePropertyChanged(nameof(Employe));
    }

    public event Action<IDialogResult> RequestClose;

    public bool CanCloseDialog() => true;

    public void OnDialogClosed() { }
}

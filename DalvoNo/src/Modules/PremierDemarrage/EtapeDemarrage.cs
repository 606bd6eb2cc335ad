using System.Windows.Input;
using Prism.Mvvm;

namespace DalvoNo.Modules.PremierDemarrage;

/// <summary>
/// Une étape de la check-list affichée à droite de la vidéo.
/// </summary>
public sealed class EtapeDemarrage : BindableBase
{
    /// <summary>
    /// Number, title and description are set once when the step is built, and raise no change
    /// notification.
    /// </summary>
    public int Numero { get; init; }
    public string Titre { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;

    /// <summary>Action proposée par l'étape.</summary>
    public ICommand? ActionCommand { get; init; }

    private string _libelleAction = string.Empty;
    public string LibelleAction
    {
        get => _libelleAction;
        set => SetProperty(ref _libelleAction, value);
    }

    private bool _faite;
    public bool Faite
    {
        get => _faite;
        set
        {
            // Puce depends on Faite, so it is notified only when Faite really changes.
            if (SetProperty(ref _faite, value))
            {
                RaisePropertyChanged(nameof(Puce));
            }
        }
    }

    /// <summary>
    /// Starts true: a step's action is available unless it is turned off explicitly.
    /// </summary>
    private bool _actionnable = true;
    /// <summary>False : l'action reste affichée mais n'est pas encore
    /// disponible à cette étape.</summary>
    public bool Actionnable
    {
        get => _actionnable;
        set => SetProperty(ref _actionnable, value);
    }

    private bool _estCourante;
    /// <summary>L'étape en cours.</summary>
    public bool EstCourante
    {
        get => _estCourante;
        set => SetProperty(ref _estCourante, value);
    }

    private string _note = string.Empty;
    public string Note
    {
        get => _note;
        set => SetProperty(ref _note, value);
    }

    /// <summary>Puce : numéro encore à faire, coche quand c'est fait.</summary>
    public string Puce => Faite ? "✓" : Numero.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

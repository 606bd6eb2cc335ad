/*
 * Holds the officine-wide switches shown on the settings side: whether tasks are active, whether
 * the engine runs, Telegram escalation and the evening report with its time. TachesActives and
 * MoteurActif each re-raise the derived flags and the tooltip that read them. The engine,
 * escalation, report and report-time setters call MarquerReglagesModifies, which marks settings as
 * unsaved unless a settings load is in progress; the TachesActives setter does not.
 */
using Prism.Commands;

namespace DalvoNo.Modules.Taches.Ecran;

public partial class TachesOfficineViewModel
{
    private string _desactiveesDepuis;

    private bool _tachesActives = true;
    public bool TachesActives
    {
        get => _tachesActives;
        set
        {
            // SetProperty returns false when the value is unchanged, so the dependent
            // notifications are raised only on a real change.
            if (!SetProperty(ref _tachesActives, value)) return;
            RaisePropertyChanged(nameof(SystemeCoupe));
            RaisePropertyChanged(nameof(PeutDesactiver));
            RaisePropertyChanged(nameof(AnalyseCoupee));
            RaisePropertyChanged(nameof(InfobulleAnalyser));
        }
    }

    public bool SystemeCoupe => !TachesActives;
    public bool PeutActiver => EstAdmin;
    public bool ActivationReservee => !EstAdmin;
    /// <summary>
    /// Deactivating needs both an admin and tasks currently on, while activating only needs an
    /// admin, whatever the current state.
    /// </summary>
    public bool PeutDesactiver => TachesActives && EstAdmin;

    public DelegateCommand ActiverCommand { get; }
    public DelegateCommand DesactiverCommand { get; }

    private bool _moteurActif;
    public bool MoteurActif
    {
        get => _moteurActif;
        set
        {
            if (!SetProperty(ref _moteurActif, value)) return;
            RaisePropertyChanged(nameof(AnalyseCoupee));
            RaisePropertyChanged(nameof(InfobulleAnalyser));
            MarquerReglagesModifies();
        }
    }

    public string InfobulleAnalyser => TexteInfobulleAnalyser(TachesActives, MoteurActif);

    /// <summary>
    /// Tasks being off outranks the engine flag: (false, true) still gives the "disabled" text, not
    /// the engine text.
    /// </summary>
    public static string TexteInfobulleAnalyser(bool tachesActives, bool moteurActif)
    {
        if (!tachesActives)
            return "Tâches désactivées : rien à analyser tant que l'administrateur ne les a pas activées.";
        return moteurActif
            ? "Lance une passe tout de suite, sans attendre la minute : ferme ce qui est fait, crée ce qui manque."
            : "Ferme ce qui est fait ; ne crée rien tant que la case est décochée.";
    }

    private bool _escalade;
    public bool EscaladeTelegram
    {
        get => _escalade;
        set { if (SetProperty(ref _escalade, value)) MarquerReglagesModifies(); }
    }

    private bool _compteRendu;
    public bool CompteRenduSoir
    {
        get => _compteRendu;
        set { if (SetProperty(ref _compteRendu, value)) MarquerReglagesModifies(); }
    }

    private string _heureCompteRendu = "20:00";
    public string HeureCompteRendu
    {
        get => _heureCompteRendu;
        set
        {
            if (!SetProperty(ref _heureCompteRendu, value)) return;
            // A new time clears the previous parse error; the value is checked again only on save,
            // by TryHeure.
            HeureCompteRenduErreur = null;
            MarquerReglagesModifies();
        }
    }

    private string _dernierePasse;
    public string DernierePasse { get => _dernierePasse; set => SetProperty(ref _dernierePasse, value); }
}

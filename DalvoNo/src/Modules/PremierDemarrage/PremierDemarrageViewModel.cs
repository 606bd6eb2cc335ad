using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using DalvoNo.Core.Base;
using DalvoNo.Modules.Principal;
using Prism.Commands;
using Prism.Mvvm;

namespace DalvoNo.Modules.PremierDemarrage;

/// <summary>
/// L'onglet de formation rapide : les leçons de <see cref="FormationRapide"/> une à une, la
/// leçon quittée mémorisée pour le poste (<see cref="PremierDemarrageEtat"/>), et la vidéo résolue
/// par <see cref="VideoDemarrage"/>.
/// </summary>
public class PremierDemarrageViewModel : BindableBase
{
    private readonly IReadOnlyList<Lecon> _lecons;
    private int _indexLecon;
    private bool _enFormation;
    private string _messageVideoIndisponible = string.Empty;

    public PremierDemarrageViewModel() : this(FormationRapide.Lecons)
    {
        _ = ResoudreVideoAsync();
    }

    internal PremierDemarrageViewModel(IReadOnlyList<Lecon> lecons)
    {
        _lecons = lecons;
        var reprise = PremierDemarrageEtat.DerniereLecon;
        _indexLecon = reprise >= 1 && reprise <= lecons.Count ? reprise : 1;
        _enFormation = !PremierDemarrageEtat.FormationFaite;
        PrecedentCommand = new DelegateCommand(Precedent);
        SuivantCommand = new DelegateCommand(Suivant);
    }

    /// <summary>Numéro de la leçon affichée (1 = première).</summary>
    public int IndexLecon
    {
        get => _indexLecon;
        private set
        {
            if (!SetProperty(ref _indexLecon, value)) return;
            PremierDemarrageEtat.MemoriserLecon(value);
            RaisePropertyChanged(nameof(TitreLecon));
            RaisePropertyChanged(nameof(BilanLecon));
            RaisePropertyChanged(nameof(Resume));
            RaisePropertyChanged(nameof(CaptureLecon));
            RaisePropertyChanged(nameof(MessageFocus));
            RaisePropertyChanged(nameof(MessageFocusConnu));
            RaisePropertyChanged(nameof(PeutRevenir));
            RaisePropertyChanged(nameof(LibelleBoutonSuivant));
        }
    }

    /// <summary>Vrai tant que le parcours n'a pas été suivi jusqu'au bout.</summary>
    public bool EnFormation
    {
        get => _enFormation;
        private set
        {
            if (SetProperty(ref _enFormation, value)) RaisePropertyChanged(nameof(LibelleBoutonSuivant));
        }
    }

    private Lecon Courante => _lecons[IndexLecon - 1];

    public string TitreLecon => Courante.Titre;
    public string BilanLecon => Courante.Accroche;
    public IReadOnlyList<string> Resume => Courante.Points;
    /// <summary>URI pack de la capture de la leçon, ou null.</summary>
    public string? CaptureLecon => Courante.CaptureUri;
    /// <summary>Renvois vers l'aide utilisateur de la leçon.</summary>
    public string MessageFocus => Courante.Renvois;
    public bool MessageFocusConnu => !string.IsNullOrEmpty(MessageFocus);

    public string MessageVideoIndisponible
    {
        get => _messageVideoIndisponible;
        private set => SetProperty(ref _messageVideoIndisponible, value);
    }

    public bool PeutRevenir => IndexLecon > 1;

    public string LibelleBoutonSuivant => IndexLecon < _lecons.Count
        ? "Leçon suivante ▶"
        : EnFormation ? "Terminer la formation" : "Formation terminée — recommencer";

    public DelegateCommand PrecedentCommand { get; }
    public DelegateCommand SuivantCommand { get; }

    private void Precedent()
    {
        if (PeutRevenir) IndexLecon--;
    }

    /// <summary>Passe à la leçon suivante ; après la dernière, le parcours est marqué fait et
    /// reprend à la première.</summary>
    private void Suivant()
    {
        if (IndexLecon < _lecons.Count)
        {
            IndexLecon++;
            return;
        }

        if (EnFormation)
        {
            PremierDemarrageEtat.MarquerFormationFaite();
            EnFormation = false;
        }
        else
        {
            EnFormation = true;
            IndexLecon = 1;
        }
    }

    private async Task ResoudreVideoAsync()
    {
        try
        {
            var video = await VideoDemarrage.ResoudreAsync();
            MessageVideoIndisponible = video.Source == SourceVideo.Recherche
                ? "La vidéo n'a pas pu être récupérée : une recherche « " + video.Titre + " » sera proposée."
                : string.Empty;
        }
        catch
        {
            MessageVideoIndisponible = "La vidéo n'a pas pu être récupérée.";
        }
    }

    private static void OuvrirFormation()
    {
        Application.Current.Dispatcher.InvokeAsync(() =>
            PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", "PremierDemarrageView"));
    }

    /// <summary>Ouvre l'onglet de formation (carte de la page d'accueil).</summary>
    public static AppCommand AppCommand { get; set; } = new(OuvrirFormation)
    {
        Caption = "Formation rapide",
        ToolTip = "Dix leçons pour prendre en main DalvoNo",
        Resource = "PremierDemarrage",
        Action = "Read",
    };
}

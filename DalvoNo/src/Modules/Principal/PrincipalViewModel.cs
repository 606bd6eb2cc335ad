using System.Collections.ObjectModel;
using System.Windows.Input;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using DalvoNo.Models;
using DalvoNo.Core.Security.Services;
using DalvoNo.Modules.Acceuil;

using DalvoNo.Modules.Fournisseurs.CentraleCommandes;
using DalvoNo.Modules.Statistiques;

namespace DalvoNo.Modules.Principal;

/// <summary>
/// Vue principale : barre latérale des sections, recherche d'un écran, onglets des écrans
/// (<see cref="RegionNames.TabRegion"/>) et page d'accueil quand aucun onglet n'est ouvert.
/// Ses membres statiques sont l'état partagé de l'interface : gestionnaire de régions,
/// session de caisse courante, santé de la base CHIFA.
/// </summary>
public partial class PrincipalViewModel : BindableBase
{
    /// <summary>Le gestionnaire de régions de l'application, par lequel chaque écran s'ouvre.</summary>
    public static IRegionManager RegionManager { get; set; } = null!;

    /// <summary>La session de caisse ouverte sur ce poste, ou null.</summary>
    public static SessionSet? SessionCaisse
    {
        get => _sessionCaisse;
        set
        {
            _sessionCaisse = value;
            Current?.RaisePropertyChanged(nameof(EtatCaisse));
        }
    }
    private static SessionSet? _sessionCaisse;

    /// <summary>La vue principale en cours (une seule par application).</summary>
    public static PrincipalViewModel? Current { get; private set; }

    /// <summary>Vrai pour fermer l'application sans demander confirmation (arrêt voulu, restauration...).</summary>
    public static bool BypassCloseConfirmation { get; set; }

    /// <summary>La base CHIFA Officine répond-elle ? Un changement lève <see cref="ChifaDbHealthChanged"/>.</summary>
    public static bool ChifaDbConnected
    {
        get => _chifaDbConnected;
        set
        {
            if (_chifaDbConnected == value) return;
            _chifaDbConnected = value;
            ChifaDbHealthChanged?.Invoke(null, EventArgs.Empty);
        }
    }
    private static bool _chifaDbConnected;

    public static event EventHandler? ChifaDbHealthChanged;

    /// <summary>Levé chaque fois que la page d'accueil est montrée.</summary>
    public static event EventHandler? AccueilAffiche;

    private readonly ISecurityService _security;

    public PrincipalViewModel(IRegionManager regionManager, AnalyticsStatusViewModel analyticsStatus, CentraleStatusViewModel centraleStatus, ISecurityService security)
    {
        RegionManager = regionManager;
        _security = security;
        Current = this;
        AnalyticsStatus = analyticsStatus;
        CentraleStatus = centraleStatus;

        Sections = new ObservableCollection<IGrouping<string?, CommandSearchItem>>(
            CommandCatalog.GroupBy(c => c.Group));
        CloseTabCommand = new DelegateCommand<object>(FermerOnglet, v => v is not null);
        AfficherAccueilCommand = new DelegateCommand(AfficherAccueil);
        RetourOngletsCommand = new DelegateCommand(() => AccueilVisible = !OngletsVides());
        OuvrirCommand = new DelegateCommand<CommandSearchItem>(Ouvrir);
        ChargerActionsRapides();
    }

    /// <summary>Sections de la barre latérale et leurs écrans.</summary>
    public ObservableCollection<IGrouping<string?, CommandSearchItem>> Sections { get; }

    public ICommand CloseTabCommand { get; }
    public ICommand AfficherAccueilCommand { get; }
    public ICommand RetourOngletsCommand { get; }
    public ICommand OuvrirCommand { get; }

    private bool _accueilVisible = true;
    /// <summary>La page d'accueil couvre les onglets.</summary>
    public bool AccueilVisible
    {
        get => _accueilVisible;
        set => SetProperty(ref _accueilVisible, value);
    }

    private object? _ongletActif;
    /// <summary>L'onglet sélectionné ; un onglet qui s'ouvre ou qu'on choisit fait passer la page d'accueil derrière.</summary>
    public object? OngletActif
    {
        get => _ongletActif;
        set
        {
            if (SetProperty(ref _ongletActif, value) && value is not null) AccueilVisible = false;
        }
    }

    public string Version { get; } = typeof(PrincipalViewModel).Assembly.GetName().Version?.ToString(3) ?? string.Empty;

    /// <summary>Pastille de la barre d'état : recalcul des statistiques (agrégateur).</summary>
    public AnalyticsStatusViewModel AnalyticsStatus { get; }

    /// <summary>Pastille de la barre d'état : statistiques de réapprovisionnement (centrale).</summary>
    public CentraleStatusViewModel CentraleStatus { get; }

    public string EtatCaisse => SessionCaisse is null ? "Caisse fermée" : "Caisse ouverte";

    private string _recherche = string.Empty;
    /// <summary>« Rechercher une vue ou une action… » : filtre le catalogue sur tous les mots tapés.</summary>
    public string Recherche
    {
        get => _recherche;
        set
        {
            if (!SetProperty(ref _recherche, value)) return;
            ResultatsRecherche = Filtrer(CommandCatalog, value);
        }
    }

    private IReadOnlyList<CommandSearchItem> _resultatsRecherche = [];
    public IReadOnlyList<CommandSearchItem> ResultatsRecherche
    {
        get => _resultatsRecherche;
        private set => SetProperty(ref _resultatsRecherche, value);
    }

    internal static IReadOnlyList<CommandSearchItem> Filtrer(IEnumerable<CommandSearchItem> catalogue, string? texte)
    {
        var mots = Normaliser(texte ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (mots.Length == 0) return [];
        return catalogue.Where(c => mots.All(m => (c.SearchKey ?? Normaliser(c.Caption + " " + c.Group)).Contains(m)))
            .ToList();
    }

    private void Ouvrir(CommandSearchItem? item)
    {
        if (item?.Command is null || !item.Command.CanExecute()) return;
        Recherche = string.Empty;
        AccueilVisible = false;
        // Compte l'ouverture pour les « Vues fréquentes » de l'Accueil (même employé que son Top).
        VuesFrequentesStore.Default.Enregistrer(_security.CurrentUserId ?? 0, item.Key);
        item.Command.Execute();
    }

    /// <summary>Montre la page d'accueil par-dessus les onglets.</summary>
    public void AfficherAccueil()
    {
        AccueilVisible = true;
        AccueilAffiche?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Ferme les onglets des écrans qui exigent une session de caisse (<see cref="ISessionDependent"/>).</summary>
    public void CloseSessionDependentTabs()
    {
        var region = RegionOnglets();
        if (region is null) return;
        foreach (var vue in region.Views.ToList())
            if (vue is System.Windows.FrameworkElement { DataContext: ISessionDependent } || vue is ISessionDependent)
                FermerOnglet(vue);
    }

    private void FermerOnglet(object vue)
    {
        var region = RegionOnglets();
        if (region is null || vue is null || !region.Views.Contains(vue)) return;
        region.Remove(vue);
        if (vue is System.Windows.FrameworkElement { DataContext: IDisposable contexte }) contexte.Dispose();
        if (OngletsVides()) AfficherAccueil();
    }

    private bool OngletsVides() => RegionOnglets()?.Views.Any() != true;

    private static IRegion? RegionOnglets()
        => RegionManager?.Regions.ContainsRegionWithName(RegionNames.TabRegion) == true
            ? RegionManager.Regions[RegionNames.TabRegion]
            : null;
}

using System.Linq.Expressions;
using System.Windows;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Searching;
using DalvoNo.Modules.Core.Exceptions;
using DalvoNo.Modules.Principal;

namespace DalvoNo.Modules.Stock;

/// <summary>
/// Base des journaux (entrées, échanges, avoirs, sessions...) : liste paginée et filtrée des
/// entrées, consultation de la fiche, ouverture de la saisie d'une entrée dans un onglet
/// (<see cref="EntreeJournalConfig{T}.EntreeViewName"/>) et suppression.
/// </summary>
public class EntityJournal<T> : EntityViewModel<T>, INavigationAware, IViewModelHeader
    where T : BindableBase, IPKable, new()
{
    protected readonly EntreeJournalConfig<T>? Config;
    protected readonly ILogger? Logger;
    protected readonly IErrorHandler? ErrorHandler;
    /// <summary>Paramètres donnés à la construction (pour les journaux ouverts sur une sélection).</summary>
    protected readonly NavigationParameters? ParametresNavigation;

    public bool IsEditable { get; }

    public string Title => Config?.Title ?? string.Empty;
    public string IconParentCommand => Config?.IconParentCommand ?? string.Empty;

    /// <summary>Nouvelle entrée : ouvre la vue de saisie vide. Null pour un journal en lecture seule.</summary>
    public ICommand? PrimaryCommand { get; protected set; }

    public IEnumerable<ICommand> SecondaryCommands { get; protected set; }

    /// <summary>Ouvre l'entrée choisie dans sa vue de saisie.</summary>
    public AppCommand<IPKable>? UpdateEntreeCommand { get; }

    /// <summary>Supprime l'entrée choisie (après confirmation).</summary>
    public AppCommand<IPKable<int>>? SuppressionCommand { get; protected set; }

    public EntityJournal(Repository<T> repository, Expression<Func<T, int>> idSelector,
        EntreeJournalConfig<T>? config, NavigationParameters? navigationParameters = null,
        bool isEditable = true, SearchViewModel<T>? searchViewModel = null)
        : base(repository, idSelector, searchViewModel: searchViewModel ?? RechercheParDefaut())
    {
        Config = config ?? ConfigEnregistree();
        ParametresNavigation = navigationParameters;
        IsEditable = isEditable;

        var secondaires = new List<ICommand>();
        if (isEditable && !string.IsNullOrEmpty(Config?.EntreeViewName))
        {
            PrimaryCommand = new AppCommand(() => OuvrirEntree(null))
            {
                Caption = Config!.NouvelleEntreeCommandCaption,
                ToolTip = $"Nouvelle saisie : {Config.NouvelleEntreeCommandCaption}",
                Icon1Path = "pack://application:,,,/Ressources/Icons/Add.png",
            };
            UpdateEntreeCommand = new AppCommand<IPKable>(async e => await UpdateEntreeActionAsync(e))
            {
                Caption = "Modifier",
                Icon1Path = "pack://application:,,,/Ressources/Icons/Update.png",
            };
            secondaires.Add(UpdateEntreeCommand);
        }
        if (isEditable)
        {
            SuppressionCommand = new AppCommand<IPKable<int>>(async e => await DeleteActionAsync(e))
            {
                Caption = "Supprimer",
                Icon1Path = "pack://application:,,,/Ressources/Icons/Delete.png",
                WithConfirmation = true,
                ConfirmationMsg = "Confirmez vous la suppression ?",
            };
            secondaires.Add(SuppressionCommand);
        }
        SecondaryCommands = secondaires;
    }

    /// <summary>Journal éditable dont la configuration vient du conteneur.</summary>
    public EntityJournal(Repository<T> repository, IDialogService dialogService, ILogger logger, IErrorHandler errorHandler)
        : this(repository, e => e.Id, null)
    {
        Logger = logger;
        ErrorHandler = errorHandler;
    }

    /// <summary>
    /// Ouvre l'entrée dans sa vue de saisie, dans la région des onglets, avec son identifiant en
    /// paramètre « Id ».
    /// </summary>
    protected Task UpdateEntreeActionAsync(IPKable? entree)
    {
        if (entree is null) return Task.CompletedTask;
        OuvrirEntree(entree.Id);
        return Task.CompletedTask;
    }

    private void OuvrirEntree(int? id)
    {
        var vue = Config?.EntreeViewName;
        if (string.IsNullOrEmpty(vue)) return;
        var parametres = new NavigationParameters();
        if (id.HasValue) parametres.Add("Id", id.Value);
        void Naviguer() => PrincipalViewModel.RegionManager.RequestNavigate(RegionNames.TabRegion, vue, parametres);
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess()) Naviguer();
        else dispatcher.Invoke(Naviguer);
    }

    public virtual void OnNavigatedTo(NavigationContext navigationContext)
    {
        // Chaque arrivée sur l'onglet recharge la page avec le filtre courant.
        RefreshCommand.Execute();
    }

    /// <summary>Un journal ouvert est réutilisé : une seconde navigation revient sur le même onglet.</summary>
    public virtual bool IsNavigationTarget(NavigationContext navigationContext) => true;

    public virtual void OnNavigatedFrom(NavigationContext navigationContext)
    {
    }

    private static SearchViewModel<T>? RechercheParDefaut()
    {
        try
        {
            var fabrique = ContainerLocator.Container?.Resolve<Func<DbContext>>();
            return fabrique is null ? null : new SearchViewModel<T>(fabrique);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static EntreeJournalConfig<T>? ConfigEnregistree()
    {
        try
        {
            return ContainerLocator.Container?.Resolve<EntreeJournalConfig<T>>();
        }
        catch (Exception)
        {
            return null;
        }
    }
}

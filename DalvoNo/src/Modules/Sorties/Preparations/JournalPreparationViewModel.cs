/*
 * Drives the journal tab of magistral preparations, projecting each stored Preparation into a flat
 * PreparationJournalEntity row, newest date first. Consulting a row loads its sale lines and
 * service lines on demand and attaches a label print command before making it the displayed
 * entity. Edit and delete refuse rows already marked EstEncaissee. Edit navigates to
 * PreparationView with the Id. Delete reloads the record, checks the flag again, deletes it and
 * then drops the row from the list. The static AppCommand opens this journal, and the primary
 * command opens a new preparation only when SessionViewModel.EnsureOpen succeeds.
 */
using Prism.Commands;
using Prism.Ioc;
using Prism.Regions;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Searching;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Core.Security.Services;
using DalvoNo.Models;
using DalvoNo.Models.Enums;
using DalvoNo.Modules.Core.Printing;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.Sorties.LignesSorties;
using DalvoNo.Modules.Tresorie.JournalCaisses.Sessions;
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;

namespace DalvoNo.Modules.Sorties.Preparations;

[SecureResource("JournalPreparation")]
public class JournalPreparationViewModel : EntityViewModel<Preparation>, IViewModelHeader
{
    private readonly LigneSortieViewModel<LigneSortieSet> _ligneSortieViewModel;
    private readonly Repository<LigneServicePreparationSet> _ligneServiceRepository;
    private readonly IPreparationLabelService _labelService;
    private readonly Repository<OfficineSet> _officineRepository;
    private IEnumerable<ICommand>? _secondaryCommands;


    /// <summary>
    /// Commands, sort order and projector are all set before RefreshCommand runs, so the very first
    /// load already uses them.
    /// </summary>
    public JournalPreparationViewModel(Repository<Preparation> repository,
        LigneSortieViewModel<LigneSortieSet> ligneSortieViewModel,
        Repository<LigneServicePreparationSet> ligneServiceRepository,
        IPreparationLabelService labelService,
        Repository<OfficineSet> officineRepository)
        : base(repository, p => p.Id,
            searchViewModel: new SearchViewModel<Preparation>(repository.DbContextFactory, new PreparationFixedCriterionDefinitionsFactory()))
    {
        _ligneSortieViewModel = ligneSortieViewModel;
        _ligneServiceRepository = ligneServiceRepository;
        _labelService = labelService;
        _officineRepository = officineRepository;
        DisplayEntity = new DelegateCommand<PreparationJournalEntity>(ConsultEntity);
        UpdateCommand = new AppCommand<IPKable<int>>(EditNavigate);
        DeleteCommand = new AppCommand<IPKable<int>>(DeletePreparation);
        RefreshOrder = "Date desc";
        // Names are joined as Nom, a space, then Prenom. A missing client gives a null Patient,
        // while a missing employee shows as Admin, so Employe is never null in rows.
        CurrentProjector = p => new PreparationJournalEntity
        {
            Id = p.Id,
            ClientSetId = p.ClientSetId,
            Patient = p.ClientSet != null ? p.ClientSet.Nom + " " + p.ClientSet.Prenom : null,
            Employe = p.EmployeSet != null ? p.EmployeSet.Nom + " " + p.EmployeSet.Prenom : "Admin",
            Date = p.Date,
            CreatedAt = p.CreatedAt,
            Expiration = p.Expiration,
            FormeGaleniqueFinale = p.FormeGaleniqueFinale,
            TotalSortie = p.TotalSortie,
            TotalNet = p.TotalNet,
            TotalMarge = p.TotalMarge,
            CodeBarre = p.CodeBarre,
            Posologie = p.Posologie,
            EstEncaissee = p.EstEncaissee,
        };
        RefreshCommand.Execute();
    }

    public string IconParentCommand => "pack://application:,,,/Ressources/Icons/PreparationSidebar1.png";
    public string Title => "Journal préparations";
    public ICommand PrimaryCommand => new AppCommand(NouvellePreparationCommand)
    {
        Caption = "Préparation",
        ToolTip = "Ouvre un nouvel écran de préparation magistrale",
        Icon1Path = "pack://application:,,,/Ressources/Icons/IconPlus.png"
    };

    private void NouvellePreparationCommand()
    {
        if (!SessionViewModel.EnsureOpen())
            return;

        PrincipalViewModel.RegionManager!.RequestNavigate("TabRegion", nameof(PreparationView));
    }

    /// <summary>
    /// The list is built on first read and cached in _secondaryCommands, so later reads return the
    /// same instance.
    /// </summary>
    public IEnumerable<ICommand>? SecondaryCommands =>
        _secondaryCommands ??= [RefreshCommand];

    /// <summary>
    /// Being static, it needs no view model instance; its action performs the navigation through
    /// the application dispatcher.
    /// </summary>
    public static AppCommand AppCommand { get; set; } = new(async () => await AppCommandAction())
    {
        Caption = "Journal préparations",
        ToolTip = "Ouvre le journal des préparations magistrales",
        Icon1Path = "pack://application:,,,/Ressources/Icons/PreparationSidebar1.png",
        Icon2Path = "pack://application:,,,/Ressources/Icons/PreparationSidebar2.png"
    };

    private static async Task AppCommandAction()
    {
        await Application.Current.Dispatcher.InvokeAsync(static () =>
        {
            PrincipalViewModel.RegionManager!.RequestNavigate("TabRegion", nameof(JournalPreparationView));
        });
    }

    private async Task ConsultEntityAction(PreparationJournalEntity? entity)
    {
        if (entity is null) return;

        // The one shared line view model is filtered to lines whose SortieId equals this
        // preparation's Id, refreshed, then attached to the row. Consulting another row re-filters
        // this same instance, so every consulted row points to the latest filter.
        _ligneSortieViewModel.RefreshPredicate = l => l.SortieId == entity.Id;
        _ligneSortieViewModel.RefreshCommand.Execute();
        entity.LigneSortieViewModel = _ligneSortieViewModel;

        // A null result from GetAllAsync becomes an empty collection, so ServiceLines is never
        // null after consulting.
        var serviceLines = await _ligneServiceRepository.GetAllAsync(s => s.PreparationId == entity.Id);
        entity.ServiceLines = new ObservableCollection<LigneServicePreparationSet>(serviceLines ?? []);
        entity.PrintCommand = new DelegateCommand(() => PrintLabelAction(entity));

        DisplayedEntity = entity;
    }

    private async Task EditNavigateAsync(IPKable<int> projectedEntity)
    {
        if (projectedEntity is PreparationJournalEntity entity && entity.EstEncaissee)
        {
            MessageBox.Show(
                "Une préparation déjà encaissée ne peut pas être modifiée.",
                "Modification impossible",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // The preparation goes as an Id navigation parameter to the same TabRegion target that the
        // primary command opens without one.
        var parameters = new NavigationParameters { { "Id", projectedEntity.Id } };
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            PrincipalViewModel.RegionManager!.RequestNavigate("TabRegion", nameof(PreparationView), parameters);
        });
    }

    private async Task DeletePreparationAsync(IPKable<int> projectedEntity)
    {
        // This first check uses the flag captured when the journal was loaded and avoids a
        // database read.
        if (projectedEntity is PreparationJournalEntity journalEntity && journalEntity.EstEncaissee)
        {
            MessageBox.Show(
                "Une préparation déjà encaissée ne peut pas être supprimée.",
                "Suppression impossible",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // The record is reloaded and checked again, so a preparation cashed since the journal was
        // loaded is still refused; a record that no longer exists is silently ignored.
        var entity = await _repository.GetFirstOrDefaultAsync(p => p.Id == projectedEntity.Id);
        if (entity is null)
            return;

        if (entity.EstEncaissee)
        {
            MessageBox.Show(
                "Une préparation déjà encaissée ne peut pas être supprimée.",
                "Suppression impossible",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        await _repository.DeleteAsync(entity);

        // The row leaves ProjectedEntities only after DeleteAsync completes, and that removal runs
        // through the application dispatcher.
        Application.Current.Dispatcher.Invoke(() =>
        {
            return ProjectedEntities.Remove(projectedEntity);
        });
    }

    private async Task PrintLabelAction(PreparationJournalEntity? entity)
    {
        if (entity is null) return;

        // Takes the first officine record without any filter. With none stored, the label shows
        // Pharmacie and empty pharmacist, address and phone fields.
        var officine = await _officineRepository.GetFirstOrDefaultAsync(_ => true);
        // Example: NomPharmacien X and PrenomPharmacien Y give "Dr. X Y". A null Posologie becomes
        // an empty string, while CodeBarre and Patient are passed through unchanged.
        var data = new PreparationLabelData
        {
            NomOfficine = officine?.NomOfficine ?? "Pharmacie",
            NomPharmacien = officine is not null
                ? $"Dr. {officine.NomPharmacien} {officine.PrenomPharmacien}"
                : string.Empty,
            Adresse = officine?.Adresse ?? string.Empty,
            Telephone = officine?.Telephone ?? string.Empty,
            CodeBarre = entity.CodeBarre,
            Patient = entity.Patient,
            FormeGalenique = entity.FormeGaleniqueFinale.ToString(),
            Date = entity.Date,
            Expiration = entity.Expiration,
            Posologie = entity.Posologie ?? string.Empty,
            TotalNet = entity.TotalNet
        };

        _labelService.Show(data);
    }

    /// <summary>
    /// These async void wrappers adapt the Task-returning actions to the Action delegates that the
    /// command constructors take.
    /// </summary>
    private async void ConsultEntity(PreparationJournalEntity entity)
    {
        await ConsultEntityAction(entity);
    }

    private async void EditNavigate(IPKable<int> p)
    {
        await EditNavigateAsync(p);
    }

    private async void DeletePreparation(IPKable<int> p)
    {
        await DeletePreparationAsync(p);
    }
}

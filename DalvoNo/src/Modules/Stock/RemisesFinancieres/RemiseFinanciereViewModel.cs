/*
 * Editing of a supplier entry treated as a financial discount: every entry assigned to Entity is
 * flagged IsRemiseFinanciere and IsRemiseGlobal. Navigation either loads an entry by Id or starts
 * a new one, and an entry refused by the closing rules is replaced by a new one. Saving first
 * passes a PIN session check, then records the new Id. Deleting a saved entry navigates back to
 * the journal tab.
 */
using FluentValidation;
using Prism.Regions;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;
using DalvoNo.Modules.Principal;
using System.Collections;
using System.ComponentModel;
using System.Windows;
using DalvoNo.Core.Searching;
using DalvoNo.Core.ForeignKeys;
using DalvoNo.Core.Base;
using Prism.Commands;
using System.Windows.Input;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Modules.Stock.Cloture;
using DalvoNo.Modules.Core;
using DalvoNo.Modules.Fournisseurs.Prestataires.Fournisseurs;

namespace DalvoNo.Modules.Stock.RemisesFinancieres;

[SecureResource("RemiseFinanciereJournal")]
public class RemiseFinanciereViewModel : EntityViewModel<EntreeFournisseurSet>, INavigationAware
{
    private readonly FournisseursRepository _fournisseursRepository;
    /// <summary>
    /// One PIN session per view-model instance, consulted before each save and told the Id after
    /// it.
    /// </summary>
    private readonly EntreePinSession _pin = new();

    public bool IsDetailEnabled => Entity != null && Entity.Id > 0;
    /// <summary>
    /// Active suppliers, plus the entry's current supplier when it is no longer active, so an
    /// existing choice stays listed; if that supplier is not found at all, only active ones are
    /// returned.
    /// </summary>
    public IEnumerable<ForeignKeyEntity<Guid>> Fournisseurs
    {
        get
        {
            var actifs = _fournisseursRepository.ActiveFournisseurs;
            var fid = Entity?.FournisseurId ?? Guid.Empty;
            if (fid != Guid.Empty && !actifs.Any(f => f.Id == fid))
            {
                var sel = _fournisseursRepository.Fournisseurs.FirstOrDefault(f => f.Id == fid);
                if (sel != null) return actifs.Concat(new[] { sel });
            }
            return actifs;
        }
    }

    public IEnumerable<TypeEntree> TypesEntree
    {
        get
        {
            // Only Facture and BL are offered as entry types.
            return new[] { TypeEntree.Facture, TypeEntree.BL };
        }
    }
    
    public ICommand SupprimerCommand { get; }

    public RemiseFinanciereViewModel(
        RemiseFinanciereRepository repository,
        FournisseursRepository fournisseursRepository)
        : base(repository, e => e.Id)
    {
        _fournisseursRepository = fournisseursRepository;

        // Runs on every Entity assignment, then refreshes the detail flag and the supplier list,
        // which depends on the new entry's supplier.
        PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(Entity) && Entity != null)
            {
                Entity.IsRemiseFinanciere = true;
                Entity.IsRemiseGlobal = true;
                Entity.PropertyChanged += OnEntityPropertyChanged;
                RaisePropertyChanged(nameof(IsDetailEnabled));
                RaisePropertyChanged(nameof(Fournisseurs));
            }
        };

        SupprimerCommand = new DelegateCommand(async () =>
        {
            // Only saved entries (Id above 0) are deleted; navigation back to the journal goes
            // through the application dispatcher once the delete has completed.
            if (Entity?.Id > 0)
            {
                await _repository.DeleteAsync(Entity);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", "RemiseFinanciereJournalView");
                });
            }
        },
        () => IsDetailEnabled).ObservesProperty(() => IsDetailEnabled);
    }

    private void OnEntityPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Recomputed only when TotalTtc changes: TotalTtc 1000 with TotalRemiseGlobal 150 gives
        // TotalNet 850. A change to TotalRemiseGlobal alone does not recompute it.
        if (e.PropertyName == nameof(Entity.TotalTtc) && Entity.IsRemiseGlobal)
        {
            Entity.TotalNet = Entity.TotalTtc - Entity.TotalRemiseGlobal;
        }
    }

    public async void OnNavigatedTo(NavigationContext navigationContext)
    {
        // With no "Id" parameter of type int, a new entry is started.
        if (navigationContext?.Parameters.TryGetValue("Id", out int id) ?? false)
        {
            var entity = await _repository.GetByIdAsync(id);
            // A loaded entry that the closing rules refuse to edit is dropped and replaced by a
            // new one.
            if (ActionsClotureEntree.RefuserEdition(entity))
            {
                NouveauCommand.Execute();
                return;
            }
            Entity = entity;
            RaisePropertyChanged(nameof(IsDetailEnabled));
        }
        else
        {
            NouveauCommand.Execute();
        }
    }

    protected override async Task ValiderIPKableAction(string[] unchangedProps = null)
    {
        // A new entry passes 0; nothing is saved unless the check succeeds, and the Id assigned by
        // the save is recorded afterwards.
        if (await _pin.AutoriserAsync(Entity?.Id ?? 0))
        {
            await base.ValiderIPKableAction(unchangedProps);
            _pin.MemoriserApresCreation(Entity?.Id ?? 0);
        }
    }

    /// <summary>
    /// Returning false makes Prism create a new view for each navigation request rather than reuse
    /// an open one.
    /// </summary>
    public bool IsNavigationTarget(NavigationContext navigationContext) => false;

    public void OnNavigatedFrom(NavigationContext navigationContext)
    { }
}

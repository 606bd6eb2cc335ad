/*
 * Edits one received exchange entry on top of the entry master-detail base. The entry counts as
 * locked whenever its TransfertPortailId is set. A locked entry switches off editing and the
 * detail grid, and it stops the handling of entity property changes. Entity changes re-raise every
 * property derived from the lock so the view re-reads them. Partner pharmacies come from a
 * foreign-key loader built in the constructor. A vignette import command opens a dialog and, on
 * OK, reloads the lines and recomputes the totals.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Prism.Services.Dialogs;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.ForeignKeys;
using DalvoNo.Modules.Stock.Cloture;
using DalvoNo.Modules.Stock.Echanges.EnLigne;
using DalvoNo.Modules.Core.MessageBoxViews;
using DalvoNo.Modules.Core;
using DalvoNo.Modules.Stock.LigneEntrees;
using DalvoNo.Models;

namespace DalvoNo.Modules.Stock.Echanges.Recus;

public partial class EchangeRecuViewModel : EntreeMasterDetailViewModel<EntreesEchangeRecuSet>
{
    private readonly IDialogService _dialogService;

    public bool PeutModifier => !EstVerrouille;

    /// <summary>L'entrée vient d'un transfert portail accepté.</summary>
    public bool EstVerrouille => Entity?.TransfertPortailId is not null;
    /// <summary>
    /// The lock reason is asked for in the modification context (suppression: false), from the
    /// current entity's transfer id or null when no entity is loaded.
    /// </summary>
    public string? MessageVerrou => SuppressionEchange.MotifBlocageReception(Entity?.TransfertPortailId, suppression: false);

    /// <summary>
    /// This property hides the base member with new, so bindings through this type see base
    /// enablement AND not locked. Code reading it through a base-typed reference still gets the
    /// base value alone.
    /// </summary>
    public new bool IsDetailEnabled => base.IsDetailEnabled && !EstVerrouille;

    /// <summary>
    /// Ouvre la boîte de dialogue d'import des vignettes pour l'échange reçu affiché,
    /// puis rafraîchit ses lignes et ses totaux.
    /// </summary>
    public AppCommand ImporterVignettesCommand => new(() =>
    {
        // Entity must be loaded here, because both the entry id and the price rule are read from
        // it.
        var parametres = new DialogParameters
        {
            { "EntreeId", Entity.Id },
            { "PrixHtSuitPrixVente", LigneEntreesViewModel.PrixHtSuitPrixVente(Entity) }
        };
        // The callback runs only after the dialog closes; any result other than OK leaves the
        // lines and totals untouched.
        _dialogService.ShowDialog("ImportVignettesView", parametres, async r =>
        {
            if (r.Result == ButtonResult.OK)
            {
                // Rechargement complet des lignes puis recalcul des totaux de l'entrée.
                LigneEntreesViewModel.RefreshCommand.Execute();
                // Totals are recomputed after the refresh is triggered, so they reflect the newly
                // imported lines.
                await LigneEntreesViewModel.RaiseUpdateTotalsOnEntity(Entity);
            }
        }, "MessageBoxView");
    });

    /// <summary>Pharmacies partenaires actives, triées par nom.</summary>
    public IEnumerable<ForeignKeyEntity> Pharmacies
    {
        get
        {
            // EnsureLoaded runs before the collection is read, and the IsLoaded handler in the
            // constructor re-raises this property once loading ends so bindings fetch the filled
            // list.
            fkLoader.EnsureLoaded();
            return fkLoader.Collection;
        }
    }

    public EchangeRecuViewModel(Repository<EntreesEchangeRecuSet> repository,
        LigneEntreesViewModel ligneEntreesViewModel,
        IForeignKeyCacheService foreignKeyCacheService,
        IDialogService dialogService)
        : base(repository, ligneEntreesViewModel, foreignKeyCacheService)
    {
        _dialogService = dialogService;
        // The loader keeps only active partner pharmacies, shows each one by Nom and sorts them by
        // Nom.
        fkLoader = ForeignKeyLoaderFactory.CreateActiveFromSource<PharmaciePartenaireSet>(_foreignKeyCacheService,
            p => p.Nom, iQueriable => iQueriable.OrderBy(p => p.Nom));
        fkLoader.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == "IsLoaded")
                RaisePropertyChanged(nameof(Pharmacies));
        };
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs args)
    {
        base.OnPropertyChanged(args);
        // Lock state depends only on Entity, so its four dependent properties are re-raised
        // whenever Entity is replaced.
        if (args.PropertyName == nameof(Entity))
        {
            RaisePropertyChanged(nameof(EstVerrouille));
            RaisePropertyChanged(nameof(PeutModifier));
            RaisePropertyChanged(nameof(MessageVerrou));
            RaisePropertyChanged(nameof(IsDetailEnabled));
        }
    }

    /// <summary>Une entrée verrouillée ne propage pas les modifications de ses propriétés.</summary>
    public override async Task EntityPropertyChangedHandler(object? sender, PropertyChangedEventArgs e)
    {
        // For a locked entry the base handler is skipped entirely, so none of its processing runs
        // for that change.
        if (EstVerrouille) return;
        await base.EntityPropertyChangedHandler(sender, e);
    }
}

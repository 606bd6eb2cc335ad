/*
 * Backs a dialog that edits one entry line. OnDialogOpened copies the incoming parameters into
 * bindable properties, and each change of ProduitId starts a background database read that can
 * replace NbrUnitesParConditionnement with the product's value. That count drives VracPossible and
 * VracModifiable, which, together with IsVrac and the prices, decide whether ValiderCommand can
 * run. Valider returns the edited values in an OK result, and CloseCommand returns Cancel with no
 * parameters.
 */
using System.Collections.ObjectModel;
using Microsoft.EntityFrameworkCore;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.ForeignKeys;
using DalvoNo.Models;

namespace DalvoNo.Modules.Produits.Lots.ModifierLigne;

public class ModifierLigneEntreeViewModel : BindableBase, IDialogAware
{
    private readonly CollectionLazyLoader<ObservableCollection<ForeignKeyEntity<Guid>>, ForeignKeyEntity<Guid>> _produitsLoader;
    private readonly Func<DbContext> _dbContextFactory;

    public string Title => "Modifier la ligne d'entrée";
    public AppCommand ValiderCommand { get; }

    public ObservableCollection<ForeignKeyEntity<Guid>> Produits
    {
        get
        {
            // The loader is asked to load before its collection is returned, and the constructor's
            // IsLoaded handler re-raises Produits so bindings pick up the filled list.
            _produitsLoader.EnsureLoaded();
            return _produitsLoader.Collection;
        }
    }

    public ModifierLigneEntreeViewModel(IForeignKeyCacheService foreignKeyCacheService, Func<DbContext> dbContextFactory)
    {
        _dbContextFactory = dbContextFactory;
        // Product entries are labelled and sorted by NomCommercial.
        _produitsLoader = ForeignKeyLoaderFactory.CreateFromSource<ProduitSet, Guid>(
            foreignKeyCacheService,
            p => p.NomCommercial,
            q => q.OrderBy(p => p.NomCommercial));
        _produitsLoader.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(CollectionLazyLoader<ObservableCollection<ForeignKeyEntity<Guid>>, ForeignKeyEntity<Guid>>.IsLoaded))
                RaisePropertyChanged(nameof(Produits));
        };

        ValiderCommand = new AppCommand(Valider, CanValider)
        {
            Caption = "Valider",
            ToolTip = "Applique les modifications à la ligne d'entrée"
        };
        // VracPossible is not observed itself, but it follows from NbrUnitesParConditionnement,
        // which is, so a count arriving from the database also re-evaluates CanValider.
        ValiderCommand.ObservesProperty(() => ProduitId);
        ValiderCommand.ObservesProperty(() => PrixVente);
        ValiderCommand.ObservesProperty(() => IsVrac);
        ValiderCommand.ObservesProperty(() => PrixVrac);
        ValiderCommand.ObservesProperty(() => NbrUnitesParConditionnement);
    }

    private Guid produitId;
    public Guid ProduitId
    {
        get => produitId;
        set
        {
            // The read is fire-and-forget: the setter returns at once and the count is applied
            // later. Setting the same id again starts no read, because SetProperty returns false.
            if (SetProperty(ref produitId, value))
                _ = RelireConditionnementAsync(value);
        }
    }

    /// <summary>Relit le fichier produit — NbrUnitesParConditionnement est déterminé par le produit, pas par le lot.</summary>
    private async Task RelireConditionnementAsync(Guid id)
    {
        // An empty id means no product is selected, so nothing is queried.
        if (id == Guid.Empty) return;
        // Any failure while creating the context or querying is swallowed, which leaves
        // NbrUnitesParConditionnement unchanged.
        try
        {
            using var context = _dbContextFactory();
            var nbr = await context.Set<ProduitSet>()
                .AsNoTracking()
                .Where(p => p.Id == id)
                .Select(p => (int?)p.NbrUnitesParConditionnement)
                .FirstOrDefaultAsync(CancellationToken.None);
            // The produitId check drops stale results: if the product changes from A to B before
            // A's query finishes, A's count is ignored.
            if (nbr.HasValue && produitId == id)
                NbrUnitesParConditionnement = nbr.Value;
        }
        catch { }
    }

    private decimal prixVente;
    public decimal PrixVente { get => prixVente; set => SetProperty(ref prixVente, value); }

    private bool isVrac;
    public bool IsVrac
    {
        get => isVrac;
        set
        {
            // Returning early when the value is unchanged skips the derived notifications; both
            // MontrerPrixVrac and VracModifiable depend on IsVrac.
            if (!SetProperty(ref isVrac, value)) return;
            RaisePropertyChanged(nameof(MontrerPrixVrac));
            RaisePropertyChanged(nameof(VracModifiable));
        }
    }

    private decimal prixVrac;
    public decimal PrixVrac { get => prixVrac; set => SetProperty(ref prixVrac, value); }

    private int nbrUnitesParConditionnement;
    public int NbrUnitesParConditionnement
    {
        get => nbrUnitesParConditionnement;
        set
        {
            // VracPossible and VracModifiable are derived from this count, so they are re-raised
            // only on a real change.
            if (!SetProperty(ref nbrUnitesParConditionnement, value)) return;
            RaisePropertyChanged(nameof(VracPossible));
            RaisePropertyChanged(nameof(VracModifiable));
        }
    }

    public bool VracPossible => QteVrac.EstPossible(NbrUnitesParConditionnement);
    /// <summary>
    /// A line already flagged vrac stays modifiable even when the product's count makes vrac
    /// impossible.
    /// </summary>
    public bool VracModifiable => VracPossible || IsVrac;
    public bool MontrerPrixVrac => IsVrac;

    private decimal prixAchat;
    public decimal PrixAchat { get => prixAchat; set => SetProperty(ref prixAchat, value); }

    private DateTime? dateExpiration;
    public DateTime? DateExpiration { get => dateExpiration; set => SetProperty(ref dateExpiration, value); }

    private string nomCommercial;
    public string NomCommercial { get => nomCommercial; set => SetProperty(ref nomCommercial, value); }

    private string lotAffichage;
    public string LotAffichage { get => lotAffichage; set => SetProperty(ref lotAffichage, value); }

    /// <summary>
    /// With a product selected, PrixVente at 10 and IsVrac true, validation also needs VracPossible
    /// and a PrixVrac above 0. With IsVrac false, PrixVrac is ignored.
    /// </summary>
    private bool CanValider()
        => ProduitId != Guid.Empty
           && PrixVente > 0
           && (!IsVrac || (VracPossible && PrixVrac > 0));

    private void Valider()
    {
        // PrixVrac is sent as 0 when the line is not vrac. The expiration goes back under
        // DateExpiration although it arrives as Expiration, and NomCommercial and
        // NbrUnitesParConditionnement are not returned.
        var parameters = new DialogParameters
        {
            { "ProduitId", ProduitId },
            { "PrixVente", PrixVente },
            { "IsVrac", IsVrac },
            { "PrixVrac", IsVrac ? PrixVrac : 0m },
            { "PrixAchat", PrixAchat },
            { "DateExpiration", DateExpiration }
        };
        RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameters));
    }

    private AppCommand? closeCommand;
    /// <summary>
    /// The command is created on first read and then reused.
    /// </summary>
    public AppCommand CloseCommand => closeCommand ??= new AppCommand(() => RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel)))
    {
        ToolTip = "Ferme la fenêtre sans modifier la ligne"
    };

    public event Action<IDialogResult>? RequestClose;

    public bool CanCloseDialog() => true;

    public void OnDialogClosed() { }

    /// <summary>
    /// ProduitId is set before NbrUnitesParConditionnement, so the passed count applies at once and
    /// the database value can replace it when the background read completes.
    /// </summary>
    public void OnDialogOpened(IDialogParameters parameters)
    {
        if (parameters.TryGetValue<Guid>("ProduitId", out var p)) ProduitId = p;
        if (parameters.TryGetValue<decimal>("PrixVente", out var pv)) PrixVente = pv;
        if (parameters.TryGetValue<bool>("IsVrac", out var iv)) IsVrac = iv;
        if (parameters.TryGetValue<decimal>("PrixVrac", out var pvr)) PrixVrac = pvr;
        if (parameters.TryGetValue<int>("NbrUnitesParConditionnement", out var nb)) NbrUnitesParConditionnement = nb;
        if (parameters.TryGetValue<string>("NomCommercial", out var nc)) NomCommercial = nc;
        // Lot and Expiration are read unconditionally; a missing key leaves lot null and exp
        // without a value.
        parameters.TryGetValue<string>("Lot", out var lot);
        parameters.TryGetValue<DateTime?>("Expiration", out var exp);
        if (parameters.TryGetValue<decimal>("PrixAchat", out var pa)) PrixAchat = pa;
        // DateExpiration keeps its previous value when no expiration is passed.
        if (exp.HasValue) DateExpiration = exp;
        var quantities = new List<string>();
        if (!string.IsNullOrEmpty(lot)) quantities.Add($"Lot {lot}");
        if (exp.HasValue) quantities.Add($"Exp. {exp:dd/MM/yyyy}");
        // The present parts are joined with a middle dot. Lot A12 with an expiration gives "Lot
        // A12 · Exp. " followed by the date as dd/MM/yyyy, and with neither present the result is
        // an empty string.
        LotAffichage = string.Join(" · ", quantities);
    }
}

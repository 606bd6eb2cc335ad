/*
 * A bindable line of a sortie. It holds quantity (negative for a return), prices, vrac unit
 * selling, bonus entry, the linked entry line and sortie, product display data and expiry. Derived
 * properties such as QteAffichee, PrixUnitaireAffiche, VracDisponible and the expiry flags have no
 * backing field, and OnPropertyChanged raises them when an input they read changes. Each change is
 * handed first, with its name, to one static LigneSortieUpdater, then the derived names are
 * raised, and only then does the original notification go out.
 */
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Searching;
using DalvoNo.Modules.Sorties.LignesSorties;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;

namespace DalvoNo.Models;

public class LigneSortieSet : BindableBase, IPKable<int>, IPeremptionInfo
{
    /// <summary>
    /// Shared by every line, subclasses included. It receives each name before any notification,
    /// derived names re-entering OnPropertyChanged included.
    /// </summary>
    private static readonly LigneSortieUpdater _baseUpdater = new();
    /// <summary>
    /// Starts as an empty list rather than null, so bindings can enumerate it before any warning is
    /// set.
    /// </summary>
    private IReadOnlyList<DciWarning> dciWarnings = Array.Empty<DciWarning>();
    private int _id;

    public int Id { get => _id; set => SetProperty(ref _id, value); }

    private int _ligneEntreesId;

    public int LigneEntreesId
    {
        get { return _ligneEntreesId; }
        set { SetProperty(ref _ligneEntreesId, value); }
    }

    private decimal _qte;

    /// <summary>
    /// La quantité en négatif instaure un retour.
    /// </summary>
    public decimal Qte { get => _qte; set => SetProperty(ref _qte, value); }

    private decimal _prixVente;

    public decimal PrixVente { get => _prixVente; set => SetProperty(ref _prixVente, value); }

    private decimal _totalVente;

    public decimal TotalVente { get => _totalVente; set => SetProperty(ref _totalVente, value); }

    private decimal _marge;

    public decimal Marge { get => _marge; set => SetProperty(ref _marge, value); }

    private decimal _totalMajoration;

    public decimal TotalMajoration { get => _totalMajoration; set => SetProperty(ref _totalMajoration, value); }

    private int _sortieId;

    public int SortieId { get => _sortieId; set => SetProperty(ref _sortieId, value); }

    private bool _isVrac;

    public bool IsVrac { get => _isVrac; set => SetProperty(ref _isVrac, value); }

    private decimal _qteUnites;
    /// <summary>
    /// Delivered quantity in single units. QteAffichee reads it instead of Qte when IsVrac is set.
    /// </summary>
    public decimal QteUnites { get => _qteUnites; set => SetProperty(ref _qteUnites, value); }

    private int _nbrUnitesParConditionnement;
    public int NbrUnitesParConditionnement { get => _nbrUnitesParConditionnement; set => SetProperty(ref _nbrUnitesParConditionnement, value); }

    private decimal _prixVrac;
    public decimal PrixVrac { get => _prixVrac; set => SetProperty(ref _prixVrac, value); }

    /// <summary>
    /// Coût d'achat unitaire au moment de la saisie.
    /// </summary>
    private decimal _prixAchat;
    public decimal PrixAchat { get => _prixAchat; set => SetProperty(ref _prixAchat, value); }

    private bool _saisieManuelle;
    public bool SaisieManuelle { get => _saisieManuelle; set => SetProperty(ref _saisieManuelle, value); }

    /// <summary>Le vrac entre en jeu sur une ligne de conditionnement comptant plusieurs unités.</summary>
    [NotMapped]
    public bool VracDisponible => _nbrUnitesParConditionnement > 1 && _prixVrac > 0;

    /// <summary>Quantité réellement délivrée, exprimée dans l'unité sélectionnée.</summary>
    [NotMapped]
    public decimal QteAffichee => _isVrac ? _qteUnites : _qte;

    /// <summary>Prix unitaire dans l'unité sélectionnée.</summary>
    [NotMapped]
    public decimal PrixUnitaireAffiche => _isVrac ? _prixVrac : _prixVente;

    /// <summary>Suffixe accompagnant le prix.</summary>
    [NotMapped]
    public string UniteAffichee => _isVrac ? "U" : string.Empty;

    private TypeBonus _typeBonus;
    public TypeBonus TypeBonus
    {
        get => _typeBonus;
        set
        {
            // Returns without re-raising when the type is unchanged. Otherwise the entered value
            // and its label are both re-raised, since BonusUnite converts and labels them by type.
            if (!SetProperty(ref _typeBonus, value))
            {
                return;
            }
            RaisePropertyChanged(nameof(ValeurBonusSaisie));
            RaisePropertyChanged(nameof(LibelleValeurBonus));
        }
    }

    private decimal _valeurBonus;
    public decimal ValeurBonus
    {
        get => _valeurBonus;
        set
        {
            if (SetProperty(ref _valeurBonus, value))
            {
                RaisePropertyChanged(nameof(ValeurBonusSaisie));
            }
        }
    }

    /// <summary>
    /// Forme en service : la valeur telle qu'elle est saisie et affichée.
    /// </summary>
    [NotMapped]
    public decimal ValeurBonusSaisie
    {
        // Converts the stored ValeurBonus for entry according to TypeBonus, and converts an
        // entered value back before storing it.
        get => BonusUnite.VersSaisie(_typeBonus, _valeurBonus);
        set => ValeurBonus = BonusUnite.DepuisSaisie(_typeBonus, value);
    }

    /// <summary>
    /// Libellé visuel de <c>ValeurBonusSaisie</c> selon le mode.
    /// </summary>
    [NotMapped]
    public string LibelleValeurBonus => BonusUnite.Libelle(_typeBonus);

    /// <summary>Les types de bonus proposés à la saisie.</summary>
    [NotMapped]
    public static IEnumerable<TypeBonus> TypesBonus => Enum
        .GetValues(typeof(TypeBonus))
        .OfType<TypeBonus>()
        .Distinct();

    public virtual LigneEntreeSet LigneEntreesSet
    {
        get { return _ligneEntreesSet; }
        set { SetProperty(ref _ligneEntreesSet, value); }
    }
    private LigneEntreeSet _ligneEntreesSet;

    public virtual SortieBase Sortie
    {
        get { return _sortie; }
        set { SetProperty(ref _sortie, value); }
    }
    private SortieBase _sortie;

    /// <summary>
    /// A negative Qte marks a return; zero does not. OnPropertyChanged re-raises this whenever Qte
    /// changes.
    /// </summary>
    [NotMapped]
    public bool IsRetour => Qte < 0;

    /// <summary>
    /// Accroche de la politique de quantité qu'exige le produit.
    /// </summary>
    [NotMapped]
    public Guid ProduitId { get; set; }

    /// <summary>
    /// Vraie quand la politique du produit verrouille la quantité.
    /// </summary>
    [NotMapped]
    public bool QteVerrouillee => PolitiqueQteSortie.Verrouillee(ProduitId);

    /// <summary>
    /// Notifie un changement possible du verrou de quantité de cette ligne.
    /// </summary>
    public void RafraichirVerrouQte() => RaisePropertyChanged(nameof(QteVerrouillee));

    private string produit;
    [NotMapped]
    public string Produit
    {
        get => produit;
        set => SetProperty(ref produit, value);
    }

    private string codeDCI;
    [NotMapped]
    public string CodeDCI
    {
        get => codeDCI;
        set => SetProperty(ref codeDCI, value);
    }

    /// <summary>Accroche de la DCI du médicament sortant.</summary>
    [NotMapped]
    public int DciId { get; set; }

    private string codeBarre;
    [NotMapped]
    public string CodeBarre
    {
        get => codeBarre;
        set => SetProperty(ref codeBarre, value);
    }

    [SearchUI("Numéro d'ordre")]
    public int NumeroOrdreOrdonnancier { get; set; }
    /// <summary>
    /// Starts null and, unlike most properties here, raises no change notification.
    /// </summary>
    public string Lot { get; set; } = null;

    private DateTime? _expiration;
    public DateTime? Expiration
    {
        get => _expiration;
        set => SetProperty(ref _expiration, value);
    }

    /// <summary>
    /// PeremptionHelper computes the three expiry values from Expiration on each read.
    /// OnPropertyChanged re-raises all three whenever Expiration changes, including to null.
    /// </summary>
    [NotMapped]
    public bool IsPerime => PeremptionHelper.EstPerime(Expiration);

    /// <summary>
    /// Date de péremption proche — avertissement non bloquant.
    /// </summary>
    [NotMapped]
    public bool IsProchePeremption => PeremptionHelper.EstProchePeremption(Expiration);

    /// <summary>
    /// Nombre de jours avant péremption — pour l'affichage.
    /// </summary>
    [NotMapped]
    public int? JoursAvantPeremption => PeremptionHelper.JoursAvantPeremption(Expiration);

    public string Origine { get; set; }

    /// <summary>
    /// Initialised to an empty list, so a new line never exposes a null collection.
    /// </summary>
    public virtual ICollection<StockTransaction> StockTransactions { get; set; } = new List<StockTransaction>();

    [NotMapped]
    public IReadOnlyList<DciWarning> DciWarnings
    {
        get => dciWarnings;
        set => SetProperty(ref dciWarnings, value);
    }

    private bool _estPsychotrope;
    [NotMapped]
    public bool EstPsychotrope
    {
        get => _estPsychotrope;
        set => SetProperty(ref _estPsychotrope, value);
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs args)
    {
        // Runs before any derived notification and before listeners hear of the change, so the
        // updater sees the new value first.
        _baseUpdater.Update(this, args.PropertyName);

        if (args.PropertyName is nameof(Qte))
        {
            RaisePropertyChanged(nameof(IsRetour));
        }

        // VracDisponible is true only with more than one unit per pack and a positive PrixVrac; 20
        // units per pack with a PrixVrac of 0 gives false.
        if (args.PropertyName is nameof(NbrUnitesParConditionnement) or nameof(PrixVrac))
        {
            RaisePropertyChanged(nameof(VracDisponible));
        }

        // These three values switch between the vrac fields and the pack fields on IsVrac, so any
        // of these inputs re-raises all three. For example, IsVrac true with QteUnites 10 and
        // PrixVrac 12 shows 10 at 12 with suffix U.
        if (args.PropertyName is nameof(IsVrac) or nameof(Qte) or nameof(QteUnites) or nameof(PrixVente) or nameof(PrixVrac))
        {
            RaisePropertyChanged(nameof(QteAffichee));
            RaisePropertyChanged(nameof(PrixUnitaireAffiche));
            RaisePropertyChanged(nameof(UniteAffichee));
        }

        if (args.PropertyName is nameof(Expiration))
        {
            RaisePropertyChanged(nameof(IsPerime));
            RaisePropertyChanged(nameof(IsProchePeremption));
            RaisePropertyChanged(nameof(JoursAvantPeremption));
        }

        // Raised last, so PropertyChanged listeners receive the derived names before the name that
        // caused them.
        base.OnPropertyChanged(args);
    }
}

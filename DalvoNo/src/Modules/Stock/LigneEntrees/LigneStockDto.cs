using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using DalvoNo.Models;
using DalvoNo.Models.SyncMirror;
using DalvoNo.Modules.Core.Printing;
using DalvoNo.Modules.Produits.Lots;
using DalvoNo.Modules.Produits.Trace;
using DalvoNo.Modules.Sorties.LignesSorties;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel;

namespace DalvoNo.Modules.Stock.LigneEntrees;

public class LigneStockDto : BindableBase, IPKable<int>, IDisposable, IPrintableBarcodeTicket, IPeremptionInfo, ITraceable
{
    private int _id;
    private string? _entreeType;
    private string? _nomCommercial;
    private decimal? _impactChifaDa;
    private decimal _prixAchat;
    private decimal _prixVente;
    private decimal _prixRevient;
    private decimal _qte;
    private decimal qteInitiale;
    private decimal _secutiteQte;
    private decimal _vracQte;
    private bool _isVrac;
    private decimal _prixVrac;
    private int _nbrUnitesParConditionnement;
    private bool _scannedAsVrac;
    private bool _saisieManuelle;
    private decimal _totalVente;
    private string? _lot;
    private DateTime? _expiration;
    private string? _codeBarre;
    private int _entreeId;
    private DateTime _dateEntree;
    private string? _observation;
    private string? _entreeObservation;
    private bool isInventoried;
    private decimal ppa;
    private decimal shp;
    private decimal tva;
    private decimal marge;
    private decimal valeurBonus;
    private TypeBonus typeBonus;
    private string? fournisseur;
    private string? numeroEntree;
    private string? _clientName;
    private string? _pharmaciePartenaireName;
    private string? _motif;

    public int Id { get => _id; set => SetProperty(ref _id, value); }

    public int LigneEntreeId { get; set; }

    [NotMapped]
    public CibleTrace CibleTrace => new CibleTrace(LigneEntreeId > 0 ? LigneEntreeId : Id, ProduitId);

    public Guid ProduitId { get; set; }

    public string? EntreeType { get => _entreeType; set => _entreeType = value; }

    public string? NomCommercial { get => _nomCommercial; set => SetProperty(ref _nomCommercial, value); }

    // Impact Chifa (DA) comparé à la marque optimale pour ce DCI : 0 = optimal, positif = surcoût, négatif = économie.
    public decimal? ImpactChifaDa
    {
        get => _impactChifaDa;
        set
        {
            if (SetProperty(ref _impactChifaDa, value))
            {
                RaisePropertyChanged(nameof(HasImpactChifa));
                RaisePropertyChanged(nameof(IsMeilleurChifa));
                RaisePropertyChanged(nameof(ImpactChifaStr));
            }
        }
    }

    public bool HasImpactChifa => _impactChifaDa.HasValue;
    public bool IsMeilleurChifa => _impactChifaDa == 0;
    /// <summary>
    /// Exactly 0 shows "optimal". Otherwise the amount is signed with + or a typographic minus, and
    /// null shows an empty string.
    /// </summary>
    public string ImpactChifaStr => _impactChifaDa is 0m ? "optimal" : (_impactChifaDa.HasValue ? $"{_impactChifaDa:+0.00;−0.00} DA" : string.Empty);

    public decimal PrixAchat { get => _prixAchat; set => SetProperty(ref _prixAchat, value); }

    public decimal PrixVente { get => _prixVente; set => SetProperty(ref _prixVente, value); }

    // Prix de revient (PMP) — coût réel du stock restant, non persisté.
    public decimal PrixRevient { get => _prixRevient; set => SetProperty(ref _prixRevient, value); }

    /// <summary>
    /// A zero or negative cost means it is unknown. The margin percentage returns 0 instead of
    /// dividing by a zero cost.
    /// </summary>
    public bool CoutConnu => PrixRevient > 0;
    public decimal MargeUnitaire => PrixVente - PrixRevient;
    public decimal MargeUnitairePourcent => PrixRevient == 0 ? 0 : MargeUnitaire / PrixRevient * 100;

    /// <summary>Boîte vendue sous le prix de revient (règle d'entrée <c>MargeNegativeLot</c>).</summary>
    public bool IsMargeNegative =>
        MargeNegativeLot.BoiteAPerte(PrixVente, PrixRevient);

    /// <summary>Vrac vendu sous la valeur de la boîte au coût (règle d'entrée <c>MargeNegativeLot</c>).</summary>
    public bool IsMargeVracNegative =>
        MargeNegativeLot.VracAPerte(IsVrac, PrixVrac, NbrUnitesParConditionnement, PrixRevient);

    /// <summary>
    /// These three flags and AlerteMarge are computed, so they are only refreshed by the
    /// notifications raised in the PropertyChanged handler. Any new input to them must be added
    /// there.
    /// </summary>
    public bool IsAPerte => IsMargeNegative || IsMargeVracNegative;

    // Vrai quand le coût provient d'un écart de réception non justifié : prix de revient = prix facturé
    // (aucun rabais/cotation identifié). Permet de diagnostiquer une marge qui a l'air faible.
    public bool IsBlNonJustifie { get; set; }

    // Affichage niveau 1 : alerte marge négative. Le détail des causes BL non justifié vit dans la vue d'édition.
    public string? AlerteMarge => IsMargeNegative
        ? $"Vendu à perte : prix de vente {PrixVente:N2} < prix de revient {PrixRevient:N2} ({MargeUnitaire:N2} DA par boîte). Corrigez-le par « Modifier la ligne d'entrée »."
        : IsMargeVracNegative
            ? $"Vrac à perte : {NbrUnitesParConditionnement} U × {PrixVrac:N2} = {PrixVrac * NbrUnitesParConditionnement:N2} < prix de revient {PrixRevient:N2} de la boîte. Corrigez le prix vrac par « Modifier la ligne d'entrée »."
            : null;

    public decimal Qte { get => _qte; set => SetProperty(ref _qte, value); }
    public decimal QteInitiale { get => qteInitiale; set => SetProperty(ref qteInitiale, value); }
    public decimal SecutiteQte { get => _secutiteQte; set => SetProperty(ref _secutiteQte, value); }
    public decimal VracQte { get => _vracQte; set => SetProperty(ref _vracQte, value); }

    // Un lot « vrac » est toujours un lot vrac, quel que soit le déclenchement :
    // la flèche du scan, une case à cocher, ou le prix vrac de la ligne.
    public bool IsVrac { get => _isVrac; set => SetProperty(ref _isVrac, value); }

    public decimal PrixVrac { get => _prixVrac; set => SetProperty(ref _prixVrac, value); }

    // Nombre d'unités par conditionnement (issu du produit) — permet de distinguer vrac (convertible,
    // cas +1) et déconditionnement (irréversible, cas +35000).
    public int NbrUnitesParConditionnement
    {
        get => _nbrUnitesParConditionnement;
        set => SetProperty(ref _nbrUnitesParConditionnement, value);
    }

    /// <summary>
    /// This is the quantity in loose units. Example: 2 boxes of 10 gives 20.
    /// </summary>
    public decimal QteUnitesVrac => Qte * NbrUnitesParConditionnement;

    // Affichage « x / u. » : la quantité en boîtes et, si elle diffère du comptage vrac, le reste en unités.
    // Ex. 12 / u. 35.000 quand le vrac est 35000 ; « 2 / u. » quand il est déjà exact (2 × 10 = 20).
    public string QteAffichage =>
        QteVrac.Afficher(Qte, NbrUnitesParConditionnement);

    // Cas +35000 : le lot suit le vrac en unités (depuis le scan code2d tel que scanné, ou re-flèche de l'utilisateur).
    public bool ScannedAsVrac { get => _scannedAsVrac; set => SetProperty(ref _scannedAsVrac, value); }

    // La ligne a été ajoutée / modifiée à la main (séparée de la facture) : stock validé par l'utilisateur,
    // pas de manquant à signaler. Posée à l'ajout ou à la modification via la fenêtre de saisie manuelle.
    public bool SaisieManuelle { get => _saisieManuelle; set => SetProperty(ref _saisieManuelle, value); }

    public decimal TotalVente { get => _totalVente; set => SetProperty(ref _totalVente, value); }
    public string? Lot { get => _lot; set => SetProperty(ref _lot, value); }

    public DateTime? Expiration
    {
        get => _expiration;
        set
        {
            // The expiry indicators are computed from Expiration, so they are re-notified only
            // when the value actually changes.
            if (SetProperty(ref _expiration, value))
            {
                RaisePropertyChanged(nameof(IsPerime));
                RaisePropertyChanged(nameof(IsProchePeremption));
                RaisePropertyChanged(nameof(JoursAvantPeremption));
            }
        }
    }

    [NotMapped] public bool IsPerime => PeremptionHelper.EstPerime(Expiration);
    [NotMapped] public bool IsProchePeremption => PeremptionHelper.EstProchePeremption(Expiration);
    [NotMapped] public int? JoursAvantPeremption => PeremptionHelper.JoursAvantPeremption(Expiration);

    public string? CodeBarre { get => _codeBarre; set => SetProperty(ref _codeBarre, value); }
    public int EntreeId { get => _entreeId; set => SetProperty(ref _entreeId, value); }
    /// <summary>L'inventaire de l'entrée d'inventaire du lot (InventaireView s'ouvre sur lui).</summary>
    public int? InventaireId { get; set; }
    public DateTime DateEntree { get => _dateEntree; set => SetProperty(ref _dateEntree, value); }
    public string? Observation { get => _observation; set => SetProperty(ref _observation, value); }
    public string? EntreeObservation { get => _entreeObservation; set => SetProperty(ref _entreeObservation, value); }

    // Origine de la ligne d'inventaire : celle de la reprise de stock si elle est connue,
    // sinon composée du tiers (fournisseur, client ou pharmacie partenaire), du numéro et de la date d'entrée.
    public string? OrigineSubtitle
    {
        // A stock-takeover origin wins outright. Otherwise only the first non-empty party of
        // supplier, client or partner pharmacy is kept, then the number and the date. An unset
        // date is skipped, and the result is empty if nothing is known.
        get
        {
            string? origine = RepriseStock.Origine(Observation, EntreeObservation);
            if (!string.IsNullOrEmpty(origine))
            {
                return origine;
            }

            List<string> parties = new();
            if (!string.IsNullOrEmpty(Fournisseur))
            {
                parties.Add(Fournisseur);
            }
            else if (!string.IsNullOrEmpty(ClientName))
            {
                parties.Add(ClientName);
            }
            else if (!string.IsNullOrEmpty(PharmaciePartenaireName))
            {
                parties.Add(PharmaciePartenaireName);
            }

            if (!string.IsNullOrEmpty(NumeroEntree))
            {
                parties.Add("N°" + NumeroEntree);
            }

            if (_dateEntree != default)
            {
                // Example: supplier "X", number 42 and an entry date of 5 March 2024 give "X ·
                // N°42 · 05/03/24".
                parties.Add(_dateEntree.ToString("dd/MM/yy"));
            }

            return string.Join(" · ", parties);
        }
    }

    public bool IsInventoried { get => isInventoried; set => SetProperty(ref isInventoried, value); }

    public decimal Ppa { get => ppa; set => SetProperty(ref ppa, value); }
    public decimal Shp { get => shp; set => SetProperty(ref shp, value); }
    public decimal Tva { get => tva; set => SetProperty(ref tva, value); }
    public decimal Marge { get => marge; set => SetProperty(ref marge, value); }
    public decimal ValeurBonus { get => valeurBonus; set => SetProperty(ref valeurBonus, value); }
    public TypeBonus TypeBonus { get => typeBonus; set => SetProperty(ref typeBonus, value); }

    public string? Fournisseur { get => fournisseur; set => SetProperty(ref fournisseur, value); }
    public string? NumeroEntree { get => numeroEntree; set => SetProperty(ref numeroEntree, value); }
    public string? ClientName { get => _clientName; set => SetProperty(ref _clientName, value); }
    public string? PharmaciePartenaireName { get => _pharmaciePartenaireName; set => SetProperty(ref _pharmaciePartenaireName, value); }
    public string? Motif { get => _motif; set => SetProperty(ref _motif, value); }

    // Identité produit projetée sur le listing de stock / l'impression — récupérés via
    // QueryAsNoTracking depuis Produits plutôt qu'une seconde projection mirror.
    public string? CodeCNAS { get; internal set; }
    public string? CodeDCI { get; set; }
    public int DciId { get; set; }
    public Grossesse? DciGrossesse { get; set; }
    public Allaitement? DciAllaitement { get; set; }
    public Pediatrie? DciPediatrie { get; set; }
    public SujetAge? DciSujetAge { get; set; }
    public InteractionAlcool? DciAlcool { get; set; }
    public InsuffisanceAdaptation? DciInsuffisanceRenale { get; set; }
    public InsuffisanceAdaptation? DciInsuffisanceHepatique { get; set; }
    public bool EstPsychotrope { get; set; }

    // Posologie par défaut du listing de stock (CalculPosologie) — non persistée ;
    // chargée depuis la confirmation de prise du DCI.
    [NotMapped] public int Duree { get; set; }
    [NotMapped] public double NbrUnite { get; set; }
    [NotMapped] public string? Forme { get; set; }
    [NotMapped] public int NbrFrequencePrise { get; set; }
    [NotMapped] public string? FrequencePrise { get; set; }

    // Quantité prévue à la validation d'une sortie (LigneSortieListingView) — CalculerQuantitePrevue.
    public decimal QteSortie { get; set; }

    // Point de vente / dépôt (DepotSet.Id) du lot — porté par LigneStockWriter.MapperToDto et
    // par la recherche de letat de stock (listing). 0 = aucun.
    public int DepotSetId { get; set; }

    /// <summary>
    /// The object subscribes to its own events so totals and computed fields follow their inputs;
    /// Dispose detaches this handler.
    /// </summary>
    public LigneStockDto() =>
        PropertyChanged += LigneStockDto_PropertyChanged;

    private void LigneStockDto_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(Qte) or nameof(PrixVente))
        {
            // The sale total is recomputed on each Qte or PrixVente change, unrounded; setting it
            // raises its own notification in turn.
            TotalVente = Qte * PrixVente;
        }

        if (e.PropertyName is nameof(Qte) or nameof(NbrUnitesParConditionnement))
        {
            RaisePropertyChanged(nameof(QteAffichage));
        }

        // This list must stay in step with the inputs of the margin and loss properties, or the UI
        // will show stale values.
        if (e.PropertyName is nameof(PrixVente) or nameof(PrixRevient) or nameof(PrixVrac) or nameof(IsVrac) or nameof(NbrUnitesParConditionnement))
        {
            RaisePropertyChanged(nameof(CoutConnu));
            RaisePropertyChanged(nameof(MargeUnitaire));
            RaisePropertyChanged(nameof(MargeUnitairePourcent));
            RaisePropertyChanged(nameof(IsMargeNegative));
            RaisePropertyChanged(nameof(IsMargeVracNegative));
            RaisePropertyChanged(nameof(IsAPerte));
            RaisePropertyChanged(nameof(AlerteMarge));
        }
    }

    public override string ToString() => $"{NomCommercial} · Lot {Lot}";

    public void Dispose() =>
        PropertyChanged -= LigneStockDto_PropertyChanged;
}

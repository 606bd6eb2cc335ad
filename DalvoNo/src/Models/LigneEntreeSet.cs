using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Searching;
using DalvoNo.Modules.Core.Printing;
using DalvoNo.Modules.Sorties.LignesSorties;
using DalvoNo.Modules.Stock.LigneEntrees;
using System.ComponentModel.DataAnnotations.Schema;

namespace DalvoNo.Models;

/// <summary>
/// Ligne d'une entrée en stock. Conserve les prix d'achat (HT, TTC), le PPA,
/// les remises, le net et les marges théorique / réelle.
///
/// La <see cref="QteStock"/> est la quantité actuelle en stock pour cette ligne,
/// distincte de la quantité entrée : décrémentée par les sorties, recréditée par les avoirs.
///
/// Les valeurs persistées servent de snapshot commercial : elles correspondent aux
/// prix saisis à l'entrée. Les colonnes <c>TotalHt</c>, <c>TotalTtc</c>... sont
/// recalculées à partir de <c>Qte</c> à chaque modification.
/// </summary>
public class LigneEntreeSet : BindableBase, IPKable, IPrintableBarcodeTicket, IAuditable, IPeremptionInfo
{
    #region Identification

    private int id;
    /// <summary>
    /// Identifiant primaire de la ligne d'entrée.
    /// </summary>
    public int Id
    {
        get { return id; }
        set { SetProperty(ref id, value); }
    }

    #endregion

    #region Article

    private string codeBarre = string.Empty;

    /// <summary>
    /// Code-barres saisi ou importé pour identifier le produit.
    /// </summary>
    [SearchUI]
    public string CodeBarre
    {
        get { return codeBarre; }
        set { SetProperty(ref codeBarre, value); }
    }

    private Guid produitId;

    /// <summary>
    /// Référence logique du produit entré.
    /// </summary>
    [SearchUI]
    public Guid ProduitId
    {
        get { return produitId; }
        set { SetProperty(ref produitId, value); }
    }

    #endregion

    #region Quantités

    [NotMapped]
    public decimal LastQte { get; set; }
    private decimal qte;

    /// <summary>
    /// Quantité éditée pour cette ligne. Sert de base de recalcul des totaux.
    /// La valeur précédente est conservée dans <see cref="LastQte"/>.
    /// </summary>
    public decimal Qte
    {
        get { return qte; }
        set 
        {   
            // LastQte must be captured before SetProperty: SetProperty raises OnPropertyChanged,
            // which hands this line to LigneEntreeUpdater while the new value is already in place,
            // so the updater can only see the previous quantity through LastQte. LastQte is also
            // overwritten when the same value is assigned again, even though no change is raised
            // then.
            LastQte = qte;
            SetProperty(ref qte, value); 
        }
    }

    private decimal qteSortie;

    /// <summary>
    /// Quantité déjà sortie de cette ligne.
    /// </summary>
    public decimal QteSortie
    {
        get { return qteSortie; }
        set { SetProperty(ref qteSortie, value); }
    }

    private decimal qteStock;

    /// <summary>
    /// Quantité actuellement en stock pour cette ligne (suit les sorties / avoirs).
    /// </summary>
    public decimal QteStock
    {
        get { return qteStock; }
        set { SetProperty(ref qteStock, value); }
    }

    #endregion

    #region Lot & péremption

    /// <summary>
    /// The lot starts as an empty string rather than null, unlike the other text fields on the
    /// line.
    /// </summary>
    private string lot = "";

    /// <summary>
    /// Numéro de lot du produit pour cette entrée.
    /// </summary>
    [SearchUI]
    public string Lot
    {
        get { return lot; }
        set { SetProperty(ref lot, value); }
    }

    private DateTime? expiration;

    /// <summary>
    /// Date de péremption de la ligne actuelle d'entrée en stock.
    /// </summary>
    [SearchUI]
    public DateTime? Expiration
    {
        get { return expiration; }
        set { SetProperty(ref expiration, value); }
    }

    /// <summary>
    /// <c>true</c> si la date de péremption est dépassée.
    /// </summary>
    [NotMapped]
    public bool IsPerime => PeremptionHelper.EstPerime(Expiration);

    /// <summary>
    /// <c>true</c> si la date de péremption approche.
    /// </summary>
    [NotMapped]
    public bool IsProchePeremption => PeremptionHelper.EstProchePeremption(Expiration);

    /// <summary>
    /// Nombre de jours restant avant péremption si la date existe, sinon <c>null</c>.
    /// Une valeur négative indique que la date est dépassée.
    /// </summary>
    [NotMapped]
    public int? JoursAvantPeremption => PeremptionHelper.JoursAvantPeremption(Expiration);

    #endregion

    #region Prix (snapshots achat)

    private decimal prixHt;

    /// <summary>
    /// Prix d'achat hors taxe unitaire saisi pour cette entrée.
    /// </summary>
    public decimal PrixHt
    {
        get { return prixHt; }
        set
        {
            SetProperty(ref prixHt, value);
        }
    }

    private decimal prixAchatTtc;

    /// <summary>
    /// Prix d'achat TTC unitaire, calculé depuis HT et TVA.
    /// </summary>
    public decimal PrixAchatTtc
    {
        get { return prixAchatTtc; }
        set { SetProperty(ref prixAchatTtc, value); }
    }

    private decimal ppa;

    /// <summary>
    /// Prix pharmaceutique d'achat (PPA) unitaire.
    /// </summary>
    public decimal Ppa
    {
        get { return ppa; }
        set { SetProperty(ref ppa, value); }
    }

    private decimal tva;

    /// <summary>
    /// Taux de TVA appliqué à la ligne.
    /// </summary>
    public decimal Tva
    {
        get { return tva; }
        set { SetProperty(ref tva, value); }
    }

    private decimal tvaunitaire;

    /// <summary>
    /// Montant de TVA unitaire calculé depuis HT et taux.
    /// </summary>
    public decimal Tvaunitaire
    {
        get { return tvaunitaire; }
        set { SetProperty(ref tvaunitaire, value); }
    }

    private decimal shp;

    /// <summary>
    /// Montant SHP unitaire (Dh).
    /// </summary>
    public decimal Shp
    {
        get { return shp; }
        set { SetProperty(ref shp, value); }
    }

    private decimal prixVente;

    /// <summary>
    /// Prix unitaire de vente prévu ou constaté pour la ligne.
    /// </summary>
    public decimal PrixVente
    {
        get { return prixVente; }
        set { SetProperty(ref prixVente, value); }
    }

    #endregion

    #region Bonus

    private decimal valeurBonus;

    /// <summary>
    /// Bonus accordé par le fournisseur. En Dh si montant fixe, en % si bonus pourcentage.
    /// </summary>
    public decimal ValeurBonus
    {
        get { return valeurBonus; }
        set
        {
            // ValeurBonusSaisie has no field of its own, because it is derived from valeurBonus
            // through typeBonus. It must be raised here, otherwise the entry field keeps showing
            // the previous value. The raise is skipped when the value is unchanged.
            if (SetProperty(ref valeurBonus, value))
                RaisePropertyChanged(nameof(ValeurBonusSaisie));
        }
    }

    /// <summary>
    /// <c>true</c> si le mode de bonus est un pourcentage.
    /// </summary>
    [NotMapped]
    public bool BonusEnPourcentage => BonusUnite.EnPourcentage(typeBonus);

    /// <summary>
    /// Valeur du bonus exposée en pourcentage lisible (ex : <c>5</c>
    /// pour saisir 5 %). Stockée en interne sous forme de ratio (<c>0.05</c>).
    /// Le setter convertit automatiquement.
    /// </summary>
    [NotMapped]
    public decimal ValeurBonusSaisie
    {
        get => BonusUnite.VersSaisie(typeBonus, valeurBonus);
        // Writing goes through ValeurBonus rather than the field, so the line's change
        // notifications still fire, along with the updater and the recalculation of the parent
        // totals.
        set => ValeurBonus = BonusUnite.DepuisSaisie(typeBonus, value);
    }

    /// <summary>
    /// Libellé d'unité affichable à côté de l'input de <see cref="ValeurBonus"/>
    /// (<c>"%"</c> ou <c>"Dh"</c>).
    /// </summary>
    [NotMapped]
    public string LibelleValeurBonus => BonusUnite.Libelle(typeBonus);

    /// <summary>
    /// Liste des modes de bonus exposable à l'UI (pour ItemsSource de ComboBox).
    /// </summary>
    [NotMapped]
    public static IEnumerable<TypeBonus> TypesBonus => Enum.GetValues(typeof(TypeBonus)).OfType<TypeBonus>().Distinct();

    private TypeBonus typeBonus;

    /// <summary>
    /// Mode de calcul du bonus (montant fixe ou pourcentage).
    /// Modifier ce champ notifie aussi
    /// <see cref="BonusEnPourcentage"/>, <see cref="ValeurBonusSaisie"/> et
    /// <see cref="LibelleValeurBonus"/> pour rafraîchir l'UI.
    /// </summary>
    public TypeBonus TypeBonus
    {
        get { return typeBonus; }
        set
        {
            // An unchanged type returns early, so none of the three dependent properties is
            // raised. When the type changes, the stored valeurBonus is not converted. Only its
            // reading through ValeurBonusSaisie and the unit label change.
            if (!SetProperty(ref typeBonus, value))
                return;
            RaisePropertyChanged(nameof(BonusEnPourcentage));
            RaisePropertyChanged(nameof(ValeurBonusSaisie));
            RaisePropertyChanged(nameof(LibelleValeurBonus));
        }
    }

    #endregion

    #region Remise & net

    private decimal remise;

    /// <summary>
    /// Remise commerciale (Dh) appliquée sur le prix d'achat.
    /// </summary>
    public decimal Remise
    {
        get { return remise; }
        set
        {
            SetProperty(ref remise, value);
        }
    }

    private decimal net;

    /// <summary>
    /// Prix net = <c>PrixAchatTtc</c> - (<c>ValeurBonus</c> + <c>Remise</c>).
    /// </summary>
    public decimal Net
    {
        get { return net; }
        set { SetProperty(ref net, value); }
    }

    #endregion

    #region Marges

    private decimal margeTheorique;

    /// <summary>
    /// Marge brute théorique en valeur monétaire (Dh).
    /// </summary>
    public decimal MargeTheorique
    {
        get { return margeTheorique; }
        set { SetProperty(ref margeTheorique, value); }
    }

    private decimal margeTheoriquePourcent;

    /// <summary>
    /// Marge brute théorique en pourcentage du <c>PrixVente</c>.
    /// </summary>
    public decimal MargeTheoriquePourcent
    {
        get { return margeTheoriquePourcent; }
        set
        {
            SetProperty(ref margeTheoriquePourcent, value);
        }
    }

    /// <summary>
    /// Marge brute théorique en pourcentage affichable (ex : <c>33.33</c> pour 33,33 %).
    /// À privilégier dans l'UI ; <see cref="MargeTheoriquePourcent"/> reste un ratio brut (ex : <c>0.3333</c>).
    /// </summary>
    [NotMapped]
    public decimal MargePourcentAffichee => MargeTheoriquePourcent * 100m;

    private decimal margeReelle;

    /// <summary>
    /// Marge réelle en valeur monétaire (Dh), tenant compte des variations prix vente.
    /// </summary>
    public decimal MargeReelle
    {
        get { return margeReelle; }
        set { SetProperty(ref margeReelle, value); }
    }

    private decimal margeReellePourcent;

    /// <summary>
    /// Marge réelle en pourcentage du <c>PrixVente</c>.
    /// </summary>
    public decimal MargeReellePourcent
    {
        get { return margeReellePourcent; }
        set { SetProperty(ref margeReellePourcent, value); }
    }

    #endregion

    #region Vrac (vente au poids)

    private bool isVrac;

    /// <summary>
    /// <c>true</c> si la ligne correspond à un produit vendu au poids (vrac).
    /// </summary>
    [SearchUI("Vrac")]
    public bool IsVrac
    {
        get { return isVrac; }
        set { SetProperty(ref isVrac, value); }
    }

    private decimal prixVrac;

    /// <summary>
    /// Prix au kilo pour la vente en vrac (PrixVente normalement).
    /// </summary>
    public decimal PrixVrac
    {
        get { return prixVrac; }
        set { SetProperty(ref prixVrac, value); }
    }

    #endregion

    #region Totaux (calculés à la modification de Qte)

    private decimal totalHt;

    /// <summary>
    /// Total hors taxe = <c>PrixHt</c> x <c>Qte</c>. Recalculé à chaque modification de <c>Qte</c>.
    /// </summary>
    public decimal TotalHt
    {
        get { return totalHt; }
        set { SetProperty(ref totalHt, value); }
    }

    private decimal totalTtc;

    /// <summary>
    /// Total TTC = <c>PrixAchatTtc</c> x <c>Qte</c>. Recalculé à chaque modification de <c>Qte</c>.
    /// </summary>
    public decimal TotalTtc
    {
        get { return totalTtc; }
        set { SetProperty(ref totalTtc, value); }
    }

    private decimal totalPpa;

    /// <summary>
    /// Total PPA = <c>Ppa</c> x <c>Qte</c>.
    /// </summary>
    public decimal TotalPpa
    {
        get { return totalPpa; }
        set { SetProperty(ref totalPpa, value); }
    }

    private decimal totalTva;

    /// <summary>
    /// Total TVA = <c>Tvaunitaire</c> x <c>Qte</c>.
    /// </summary>
    public decimal TotalTva
    {
        get { return totalTva; }
        set { SetProperty(ref totalTva, value); }
    }

    private decimal totalShp;

    /// <summary>
    /// Total SHP = <c>Shp</c> x <c>Qte</c>.
    /// </summary>
    public decimal TotalShp
    {
        get { return totalShp; }
        set { SetProperty(ref totalShp, value); }
    }

    private decimal totalVente;

    /// <summary>
    /// Total vente = <c>PrixVente</c> x <c>Qte</c>.
    /// </summary>
    public decimal TotalVente
    {
        get { return totalVente; }
        set { SetProperty(ref totalVente, value); }
    }

    private decimal totalMarge;

    /// <summary>
    /// Total marge cumulée pour la ligne.
    /// </summary>
    public decimal TotalMarge
    {
        get { return totalMarge; }
        set { SetProperty(ref totalMarge, value); }
    }

    private decimal totalRemise;

    /// <summary>
    /// Total remise cumulée pour la ligne.
    /// </summary>
    public decimal TotalRemise
    {
        get { return totalRemise; }
        set { SetProperty(ref totalRemise, value); }
    }

    private decimal totalNet;

    /// <summary>
    /// Total net cumulé pour la ligne.
    /// </summary>
    public decimal TotalNet
    {
        get { return totalNet; }
        set { SetProperty(ref totalNet, value); }
    }

    private decimal totalMargeReelle;

    /// <summary>
    /// Total marge réelle cumulée pour la ligne.
    /// </summary>
    public decimal TotalMargeReelle
    {
        get { return totalMargeReelle; }
        set { SetProperty(ref totalMargeReelle, value); }
    }

    private decimal totalMargeTheorique;

    /// <summary>
    /// Total marge théorique cumulée pour la ligne.
    /// </summary>
    public decimal TotalMargeTheorique
    {
        get { return totalMargeTheorique; }
        set { SetProperty(ref totalMargeTheorique, value); }
    }

    #endregion

    #region Liens FK

    private int entreeId;

    /// <summary>
    /// Identifiant de l'entrée en stock parente.
    /// </summary>
    public int EntreeId
    {
        get { return entreeId; }
        set { SetProperty(ref entreeId, value); }
    }

    private int depotSetId;

    /// <summary>
    /// Identifiant du dépôt concerné par la ligne d'entrée.
    /// </summary>
    public int DepotSetId
    {
        get { return depotSetId; }
        set { SetProperty(ref depotSetId, value); }
    }

    #endregion

    #region Observations & réclamations

    private string observation = string.Empty;

    /// <summary>
    /// Observation ou commentaire libre sur la ligne d'entrée.
    /// </summary>
    [SearchUI("Observation")]
    public string Observation
    {
        get { return observation; }
        set { SetProperty(ref observation, value); }
    }

    private string reclamation = string.Empty;

    /// <summary>
    /// Texte de réclamation associé au produit ou à sa quantité.
    /// </summary>
    [SearchUI("Réclamation ligne")]
    public string Reclamation
    {
        get { return reclamation; }
        set { SetProperty(ref reclamation, value); }
    }

    private bool isReclamationRegle;

    /// <summary>
    /// Indique si la réclamation liée à cette ligne a été réglée avec le fournisseur.
    /// </summary>
    public bool IsReclamationRegle
    {
        get { return isReclamationRegle; }
        set { SetProperty(ref isReclamationRegle, value); }
    }

    private decimal? qteReclamation;

    /// <summary>
    /// Quantité concernée par la réclamation sur cette ligne.
    /// </summary>
    public decimal? QteReclamation
    {
        get { return qteReclamation; }
        set { SetProperty(ref qteReclamation, value); }
    }

    #endregion

    #region Navigation

    private ProduitSet produit;

    /// <summary>
    /// Produit associé à cette ligne d'entrée.
    /// </summary>
    public virtual ProduitSet Produit
    {
        get { return produit; }
        set { SetProperty(ref produit, value); }
    }

    private EntreeSet entree;

    /// <summary>
    /// Entrée parente qui regroupe cette ligne.
    /// </summary>
    public virtual EntreeSet Entree
    {
        get { return entree; }
        set { SetProperty(ref entree, value); }
    }

    /// <summary>
    /// Dépôt auquel est rattachée la ligne d'entrée.
    /// </summary>
    public virtual DepotSet DepotSet { get; set; }

    /// <summary>
    /// Lignes de sortie qui ont consommé cette ligne d'entrée.
    /// </summary>
    public virtual ICollection<LigneSortieSet> LigneSortieSets { get; set; } = new List<LigneSortieSet>();

    /// <summary>
    /// Transactions de stock enregistrées pour cette ligne.
    /// </summary>
    public virtual ICollection<StockTransaction> StockTransactions { get; set; } = new List<StockTransaction>();

    /// <summary>
    /// Lignes d'avoir associées à cette entrée de stock.
    /// </summary>
    public virtual ICollection<LigneAvoirSet> LigneAvoirSets { get; set; } = new List<LigneAvoirSet>();

    /// <summary>
    /// Stock physique persisté pour la ligne en fonction de la quantité entrée.
    /// </summary>
    public virtual ICollection<StockSet> StockSets { get; set; } = new List<StockSet>();

    #endregion

    #region Affichage (DTO helper)

    private string _nomCommercial;

    /// <summary>
    /// Nom commercial du produit. Si vide, retombe sur le nom commercial du <see cref="Produit"/>.
    /// </summary>
    [NotMapped]
    public string NomCommercial
    {
        get
        {
            // A blank local name, whether empty or whitespace only, falls back to the product's
            // name. The result is null when Produit is not loaded either.
            if (!string.IsNullOrWhiteSpace(_nomCommercial)) return _nomCommercial;
            return Produit?.NomCommercial;
        }
        set => SetProperty(ref _nomCommercial, value);
    }

    #endregion

    #region Audit

    /// <summary>
    /// Date de création de la ligne d'entrée.
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Identifiant de l'employé auteur de la création (<c>Employes.Id</c>).
    /// </summary>
    public int? CreatedBy { get; set; }

    /// <summary>
    /// Date de dernière modification de la ligne d'entrée.
    /// </summary>
    public DateTime? LastModifiedAt { get; set; }

    /// <summary>
    /// Identifiant de l'employé auteur de la dernière modification (<c>Employes.Id</c>).
    /// </summary>
    public int? LastModifiedBy { get; set; }

    /// <summary>Navigation vers l'employé auteur de la création.</summary>
    public virtual EmployeSet CreatedByEmploye { get; set; }

    /// <summary>Navigation vers l'employé auteur de la dernière modification.</summary>
    public virtual EmployeSet LastModifiedByEmploye { get; set; }

    /// <summary>
    /// Libellé d'affichage de l'employé auteur de la création.
    /// Rempli au chargement par le repository ; null si non résolu.
    /// </summary>
    [NotMapped]
    public string CreeParAffichage { get; set; }

    /// <summary>
    /// Libellé d'affichage de l'employé auteur de la dernière modification.
    /// Rempli au chargement par le repository ; null si non résolu.
    /// </summary>
    [NotMapped]
    public string ModifieParAffichage { get; set; }

    #endregion

    #region Affichage — flags UI (runtime)

    private bool isShpVisible;

    /// <summary>
    /// Indique si la colonne SHP est affichée dans l'UI.
    /// </summary>
    [NotMapped]
    public bool IsShpVisible
    {
        get => isShpVisible;
        set => SetProperty(ref isShpVisible, value);
    }

    private bool isTvaVisible;

    /// <summary>
    /// Indique si la colonne TVA dans les lignes est affichée dans l'UI.
    /// </summary>
    [NotMapped]
    public bool IsTvaVisible
    {
        get => isTvaVisible;
        set => SetProperty(ref isTvaVisible, value);
    }

    /// <summary>
    /// These display flags are true by default: bonus, expiry and lot are shown, and the product is
    /// treated as perishable and lot-managed until told otherwise.
    /// </summary>
    private bool isBonusVisible = true;

    /// <summary>
    /// Indique si la colonne bonus est affichée dans l'UI.
    /// </summary>
    [NotMapped]
    public bool IsBonusVisible
    {
        get => isBonusVisible;
        set => SetProperty(ref isBonusVisible, value);
    }

    private bool isParapharmacie;

    /// <summary>
    /// Indique si la ligne doit être traitée comme un produit de parapharmacie
    /// dans l'UI.
    /// </summary>
    [NotMapped]
    public bool IsParapharmacie
    {
        get => isParapharmacie;
        set => SetProperty(ref isParapharmacie, value);
    }

    private bool produitExpirable = true;

    /// <summary>
    /// Indique si le produit de cette ligne peut périmer (false = non expirable).
    /// Pilote la visibilité de l'expiration au niveau ligne.
    /// </summary>
    [NotMapped]
    public bool ProduitExpirable
    {
        get => produitExpirable;
        set => SetProperty(ref produitExpirable, value);
    }

    private bool produitGereLot = true;

    /// <summary>
    /// Indique si le produit gère les lots.
    /// </summary>
    [NotMapped]
    public bool ProduitGereLot
    {
        get => produitGereLot;
        set => SetProperty(ref produitGereLot, value);
    }

    private bool isExpirationVisible = true;

    /// <summary>
    /// Indique si la colonne expiration est affichée dans l'UI.
    /// </summary>
    [NotMapped]
    public bool IsExpirationVisible
    {
        get => isExpirationVisible;
        set => SetProperty(ref isExpirationVisible, value);
    }

    private bool isLotVisible = true;

    /// <summary>
    /// Indique si la colonne lot est affichée dans l'UI.
    /// </summary>
    [NotMapped]
    public bool IsLotVisible
    {
        get => isLotVisible;
        set => SetProperty(ref isLotVisible, value);
    }

    private bool isMargeFaible;

    /// <summary>
    /// Indique si la marge brute théorique de cette ligne est jugée faible.
    /// </summary>
    [NotMapped]
    public bool IsMargeFaible
    {
        get => isMargeFaible;
        set => SetProperty(ref isMargeFaible, value);
    }

    private decimal? margeMinimum;

    /// <summary>
    /// Marge minimum définie sur le produit (ratio, converti en % à l'affichage).
    /// <c>null</c> si aucun minimum n'est défini pour ce produit.
    /// </summary>
    [NotMapped]
    public decimal? MargeMinimum
    {
        get => margeMinimum;
        set
        {
            // AlerteMargeMinimum is computed from margeMinimum, so it is refreshed only on a real
            // change of the minimum.
            if (SetProperty(ref margeMinimum, value))
                RaisePropertyChanged(nameof(AlerteMargeMinimum));
        }
    }

    private bool isSousMargeMinimum;

    /// <summary>
    /// Indique si la marge passe sous la marge minimum fixée pour ce produit.
    /// </summary>
    [NotMapped]
    public bool IsSousMargeMinimum
    {
        get => isSousMargeMinimum;
        set => SetProperty(ref isSousMargeMinimum, value);
    }

    /// <summary>
    /// Message d'alerte affiché quand la marge passe sous le minimum fixé
    /// pour le produit. <c>null</c> quand aucun minimum n'est défini.
    /// </summary>
    [NotMapped]
    public string AlerteMargeMinimum
    {
        get
        {
            // With no minimum there is no message, which lets the view hide the alert on null. The
            // ratio is shown as a percentage, for example 0.15 gives "15 %" and 0.125 gives "12.5
            // %".
            if (margeMinimum is not decimal mm) return null;
            return $"Marge inférieure au minimum fixé pour ce produit ({mm * 100m:0.##} %)";
        }
    }

    private bool isBlNonJustifie;

    /// <summary>
    /// Indique si le bon de livraison est non justifié (affichage adapté dans l'UI).
    /// </summary>
    [NotMapped]
    public bool IsBlNonJustifie
    {
        get => isBlNonJustifie;
        set => SetProperty(ref isBlNonJustifie, value);
    }

    #endregion

    #region Auto-NPC du Produit

    /// <summary>
    /// Toute modif d'un champ sur la ligne est transmise à
    /// <see cref="LigneEntreeUpdater"/>, puis les totaux de l'entrée parente sont recalculés
    /// (sauf pour <c>Entree</c> et les propriétés d'alerte / d'affichage).
    /// </summary>
    protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs args)
    {
        // The updater runs first, before the derived notifications and the parent totals, so any
        // field it recomputes is already updated when Entree.UpdateTotals reads the lines. Fields
        // it sets raise this method again, so each of them causes another pass through the
        // updater.
        LigneEntreeUpdater.Instance.Update(this, args.PropertyName);

        // NomCommercial can depend on Produit, so it is refreshed when the navigation changes.
        if (args.PropertyName == nameof(Produit))
            RaisePropertyChanged(nameof(NomCommercial));

        // MargePourcentAffichee is computed, so it is refreshed here. For example, a ratio of
        // 0.3333 displays as 33.33.
        if (args.PropertyName == nameof(MargeTheoriquePourcent))
            RaisePropertyChanged(nameof(MargePourcentAffichee));

        // The three expiry indicators are computed from Expiration and have no setter, so this is
        // the only place they get notified.
        if (args.PropertyName == nameof(Expiration))
        {
            RaisePropertyChanged(nameof(IsPerime));
            RaisePropertyChanged(nameof(IsProchePeremption));
            RaisePropertyChanged(nameof(JoursAvantPeremption));
        }

        // Recalc auto des totaux de l'entrée parente. Ignore la navigation Entree
        // et les propriétés d'alerte de marge / d'affichage, qui n'affectent pas les totaux.
        if (args.PropertyName != nameof(Entree)
            && args.PropertyName is not (nameof(MargeMinimum)
                                        or nameof(IsSousMargeMinimum)
                                        or nameof(AlerteMargeMinimum)
                                        or nameof(IsBlNonJustifie))
            && Entree != null)
        {
            // Every qualifying change reruns the totals of the whole parent entry over all its
            // lines. A single edit that triggers several derived setters therefore recalculates
            // those totals several times. Nothing happens while Entree is still null, for example
            // on a line not yet attached.
            Entree.UpdateTotals(Entree.LigneEntrees);
        }

        // The base call comes last, so bindings see the changed property only after derived values
        // and parent totals have been refreshed.
        base.OnPropertyChanged(args);
    }
    #endregion
}

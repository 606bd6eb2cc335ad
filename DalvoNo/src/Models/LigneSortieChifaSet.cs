/*
 * Extends the base line with Chifa data: reimbursed and non-reimbursed quantities, TarifRef, Taux,
 * surcharges, rejection handling, dosage, suggestion display and selection for a VT ticket. Every
 * change passes through OnPropertyChanged, which first runs the base line's override, then derives
 * IsInfTR and the reimbursed quantities from PrixVente, TarifRef, Qte and IsRembourse, and finally
 * hands the property name to one static LigneSortieChifaUpdater shared by all lines. The rejection
 * setters keep QteRendue ≤ QteRejetee ≤ QteRembourseeOriginale and recompute QteRemboursee from
 * them. Selection changes on any line raise the static, argument-less SelectionVenteChangee event.
 */
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Searching;
using DalvoNo.Modules.Sorties.LignesSorties.LignesSortiesChifa;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;

namespace DalvoNo.Models;

public class LigneSortieChifaSet : LigneSortieSet
{
    /// <summary>
    /// One instance serves every line. OnPropertyChanged passes it this line and the changed name
    /// after the local derivations have run.
    /// </summary>
    private static readonly LigneSortieChifaUpdater _chifaUpdater = new();

    /// <summary>
    /// Static, so a handler subscribed once hears changes from every line of every sortie. It
    /// carries no arguments, so handlers must re-scan the lines they track. It fires only when
    /// SelectionVente, QteSelectionVente or EstDejaPreleve really changes.
    /// </summary>
    public static event Action? SelectionVenteChangee;

    private decimal _qteRemboursee;
    /// <summary>
    /// Reimbursed quantity before any rejection. OnPropertyChanged sets it from Qte and IsRembourse
    /// only while the line is not rejected. It bounds QteRejetee, and QteRemboursee returns to it
    /// when a rejection is cleared or fixed.
    /// </summary>
    private decimal _qteRembourseeOriginale;
    private decimal _qteNonRembourse;
    private decimal _totalNonRembourse;
    private decimal _tarifRef;
    private bool _applicTR;
    private decimal _taux;
    private decimal _baseRemboursement;
    private decimal _montantPS;
    private decimal _mtAssure;
    private bool _isLocal;
    private bool _isSubstitue;
    private bool _isInfTR;
    private decimal _majLocal;
    private decimal _majSub;
    private decimal _majInfTR;
    private bool _isLSPLV;
    private bool _isTS;
    private string? _numEnrPrescrit;

    public decimal QteRemboursee { get => _qteRemboursee; set => SetProperty(ref _qteRemboursee, value); }

    public decimal QteRembourseeOriginale { get => _qteRembourseeOriginale; set => SetProperty(ref _qteRembourseeOriginale, value); }

    public decimal QteNonRembourse { get => _qteNonRembourse; set => SetProperty(ref _qteNonRembourse, value); }

    public decimal TotalNonRembourse { get => _totalNonRembourse; set => SetProperty(ref _totalNonRembourse, value); }

    public decimal TarifRef { get => _tarifRef; set => SetProperty(ref _tarifRef, value); }

    public bool ApplicTR { get => _applicTR; set => SetProperty(ref _applicTR, value); }

    public decimal Taux { get => _taux; set => SetProperty(ref _taux, value); }

    public decimal BaseRemboursement { get => _baseRemboursement; set => SetProperty(ref _baseRemboursement, value); }

    public decimal MontantPS { get => _montantPS; set => SetProperty(ref _montantPS, value); }

    public decimal MtAssure { get => _mtAssure; set => SetProperty(ref _mtAssure, value); }

    public bool IsLocal { get => _isLocal; set => SetProperty(ref _isLocal, value); }

    public bool IsSubstitue { get => _isSubstitue; set => SetProperty(ref _isSubstitue, value); }

    public bool IsInfTR { get => _isInfTR; set => SetProperty(ref _isInfTR, value); }

    public decimal MajLocal { get => _majLocal; set => SetProperty(ref _majLocal, value); }

    public decimal MajSub { get => _majSub; set => SetProperty(ref _majSub, value); }

    public decimal MajInfTR { get => _majInfTR; set => SetProperty(ref _majInfTR, value); }

    public bool IsLSPLV { get => _isLSPLV; set => SetProperty(ref _isLSPLV, value); }

    public bool IsTS { get => _isTS; set => SetProperty(ref _isTS, value); }

    public string? NumEnrPrescrit { get => _numEnrPrescrit; set => SetProperty(ref _numEnrPrescrit, value); }
    [NotMapped]
    public string? Posologie { get; set; }

    private string? _suggestionCibleNom;

    /// <summary>
    /// Libellé du lot échangé (option A, même substance) ou du produit substitué (option B, substance différente).
    /// </summary>
    [NotMapped]
    public string? SuggestionCibleNom
    {
        get => _suggestionCibleNom;
        set
        {
            // The dependent properties are re-raised only on a real change. Null and empty both
            // leave HasSuggestionLigne false.
            if (SetProperty(ref _suggestionCibleNom, value))
            {
                RaisePropertyChanged(nameof(HasSuggestionLigne));
                RaisePropertyChanged(nameof(SuggestionInfoBulle));
            }
        }
    }

    private decimal _suggestionGain;

    /// <summary>Gain en dinars sur la ligne entière</summary>
    [NotMapped]
    public decimal SuggestionGain
    {
        get => _suggestionGain;
        set
        {
            if (SetProperty(ref _suggestionGain, value))
            {
                RaisePropertyChanged(nameof(SuggestionGainAffiche));
                RaisePropertyChanged(nameof(SuggestionInfoBulle));
            }
        }
    }

    private bool _suggestionEstSubstitution;

    /// <summary>
    /// Faux : servir un autre lot du même produit (même substance). Vrai : substituer par un générique.
    /// </summary>
    [NotMapped]
    public bool SuggestionEstSubstitution
    {
        get => _suggestionEstSubstitution;
        set
        {
            if (SetProperty(ref _suggestionEstSubstitution, value))
            {
                RaisePropertyChanged(nameof(SuggestionInfoBulle));
            }
        }
    }

    /// <summary>Lot suggéré</summary>
    [NotMapped]
    public int SuggestionLotId { get; set; }

    [NotMapped]
    public string? SuggestionLotCodeBarre { get; set; }

    [NotMapped]
    public string? SuggestionLotNumero { get; set; }

    /// <summary>Faux tant qu'aucune suggestion n'est posée</summary>
    [NotMapped]
    public bool HasSuggestionLigne => !string.IsNullOrEmpty(SuggestionCibleNom);

    /// <summary>
    /// Always prefixed with a plus sign and formatted with the current culture's N2 pattern, e.g.
    /// 1234.5 shows as +1,234.50 under an English culture.
    /// </summary>
    [NotMapped]
    public string SuggestionGainAffiche => $"+{SuggestionGain:N2}";

    /// <summary>
    /// Deux formules selon le type de suggestion (substitution ou échange de lot).
    /// </summary>
    [NotMapped]
    public string? SuggestionInfoBulle => HasSuggestionLigne
        ? SuggestionEstSubstitution
            ? $"Substituer par « {SuggestionCibleNom} » (générique) — {SuggestionGain:N2} DA " +
              "de plus sur la facture. Un clic remplace la ligne, annulable en resélectionnant le produit d'origine."
            : $"Servir le lot {SuggestionLotNumero} du même produit — {SuggestionGain:N2} DA " +
              "de plus sur la facture. Un clic échange le lot ; le traitement délivré ne change pas."
        : null;

    private int _duree;
    /// <summary>Durée du traitement en jours (posologie), 0 si la ligne n'a pas de posologie renseignée.</summary>
    public int Duree { get => _duree; set => SetProperty(ref _duree, value); }

    // ── Rejet ──
    private bool _isRejected;
    /// <summary>
    /// Only a switch from true to false triggers ResetRejectionFields. Setting it to true changes
    /// no quantity by itself.
    /// </summary>
    public bool IsRejected
    {
        get => _isRejected;
        set
        {
            if (SetProperty(ref _isRejected, value) && !value)
            {
                ResetRejectionFields();
            }
        }
    }

    private string? _motifRejet;
    public string? MotifRejet { get => _motifRejet; set => SetProperty(ref _motifRejet, value); }

    private decimal _qteRejetee;
    public decimal QteRejetee
    {
        get => _qteRejetee;
        set
        {
            // Clamped to 0..QteRembourseeOriginale. With an original of 5, entering 7 stores 5 and
            // leaves 0 reimbursed, while entering 2 leaves 3 reimbursed. A negative original, as
            // on a return, clamps every value to 0.
            var newValue = Math.Max(0, Math.Min(value, _qteRembourseeOriginale));

            if (SetProperty(ref _qteRejetee, newValue))
            {
                QteRemboursee = Math.Max(0, _qteRembourseeOriginale - _qteRejetee);
                // Keeps QteRendue within a lowered rejection, e.g. lowering QteRejetee from 4 to 2
                // with 3 returned brings QteRendue down to 2.
                if (_qteRendue > _qteRejetee)
                    QteRendue = _qteRejetee;
            }
        }
    }

    private decimal _mtRejete;
    public decimal MtRejete { get => _mtRejete; set => SetProperty(ref _mtRejete, value); }

    private decimal _qteRendue;
    public decimal QteRendue
    {
        get => _qteRendue;
        set
        {
            // Bounded by the current QteRejetee, so QteRejetee must be set first. With nothing
            // rejected, any value clamps to 0.
            var newValue = Math.Max(0, Math.Min(value, _qteRejetee));
            SetProperty(ref _qteRendue, newValue);
        }
    }

    private decimal _qteAPayer;
    public decimal QteAPayer { get => _qteAPayer; set => SetProperty(ref _qteAPayer, value); }

    private decimal _mtAEncaisserSuiteRejet;
    public decimal MtAEncaisserSuiteRejet
    { get => _mtAEncaisserSuiteRejet; set => SetProperty(ref _mtAEncaisserSuiteRejet, value); }

    private bool _isRejectionFixed;
    public bool IsRejectionFixed
    {
        get => _isRejectionFixed;
        set
        {
            // Marking the rejection fixed puts back the original reimbursed quantity but leaves
            // QteRejetee, QteRendue and MotifRejet as they are. Unsetting it restores nothing.
            if (SetProperty(ref _isRejectionFixed, value) && value)
                RestoreQteRemboursee();
        }
    }

    private bool _isRembourse;
    public bool IsRembourse
    {
        get => _isRembourse; set => SetProperty(ref _isRembourse, value);
    }

    private bool _isControleMedical;
    public bool IsControleMedical
    {
        get => _isControleMedical;
        set
        {
            // Only a switch to true is pushed up, and only when the parent is a
            // SortieVenteChifaSet. Clearing the flag here leaves the sortie's flag unchanged.
            if (SetProperty(ref _isControleMedical, value) && value)
            {
                if (Sortie is SortieVenteChifaSet sortieChifa)
                    sortieChifa.IsControleMedical = true;
            }
        }
    }

    public string? CodeCNAS { get; set; }

    private double _nbrUnite;

    public double NbrUnite
    {
        get => _nbrUnite;
        set => SetProperty(ref _nbrUnite, value);
    }

    private string? _forme;

    public string? Forme
    {
        get => _forme;
        set => SetProperty(ref _forme, value);
    }

    private int _nbrFrequencePrise;

    /// <summary>
    /// Nombre de prises par jour.
    /// </summary>
    public int NbrFrequencePrise
    {
        get => _nbrFrequencePrise;
        set
        {
            // HasPosologie is raised on every assignment, changed or not. It is true for any count
            // above 0.
            SetProperty(ref _nbrFrequencePrise, value);
            RaisePropertyChanged(nameof(HasPosologie));
        }
    }

    private string? _frequencePrise;
    /// <summary>
    /// Désignation du rythme de prise.
    /// </summary>
    public string? FrequencePrise
    {
        get => _frequencePrise;
        set => SetProperty(ref _frequencePrise, value);
    }

    public bool HasPosologie => NbrFrequencePrise > 0;

    public bool IsMedic { get; set; }

    // ── Vente dans le ticket VT ──

    private bool _selectionVente;

    /// <summary>
    /// Sélection de la ligne pour l'ouverture d'un ticket VT.
    /// </summary>
    [NotMapped]
    public bool SelectionVente
    {
        get => _selectionVente;
        set
        {
            if (!SetProperty(ref _selectionVente, value))
            {
                return;
            }
            // Checking a line with no quantity yet seeds it with the delivered quantity through
            // the clamping setter, so a delivered quantity of 0 still seeds 1. That seeding raises
            // SelectionVenteChangee itself, and the line below raises it a second time.
            if (value && _qteSelectionVente <= 0)
            {
                QteSelectionVente = QteAffichee;
            }
            SelectionVenteChangee?.Invoke();
        }
    }

    private decimal _qteSelectionVente;

    /// <summary>
    /// Quantité vendue (VT) : éditable, bornée entre 1 et la quantité délivrée
    /// (<see cref="LigneSortieSet.QteAffichee"/>).
    /// </summary>
    [NotMapped]
    public decimal QteSelectionVente
    {
        get => _qteSelectionVente;
        set
        {
            // Bounded to 1..QteAffichee, with the upper bound never below 1. With 4 delivered, 9
            // becomes 4 and 0 becomes 1; with 0 delivered, any entry becomes 1.
            var valeur = Math.Clamp(value, 1m, Math.Max(1m, QteAffichee));
            if (!SetProperty(ref _qteSelectionVente, valeur))
            {
                // The clamped value equals the stored one, so SetProperty raised nothing. Raising
                // anyway makes a bound editor still showing the out-of-range entry read the stored
                // value back.
                RaisePropertyChanged(nameof(QteSelectionVente));
                return;
            }
            // MontantSelectionVente rounds with the default to-even rule, e.g. 3 × 45.255 =
            // 135.765 gives 135.76.
            RaisePropertyChanged(nameof(MontantSelectionVente));
            SelectionVenteChangee?.Invoke();
        }
    }

    /// <summary>
    /// Montant à cette quantité — prix de l'unité en vrac si
    /// <see cref="LigneSortieSet.IsVrac"/>, prix de vente normal sinon.
    /// </summary>
    [NotMapped]
    public decimal MontantSelectionVente =>
        Math.Round(_qteSelectionVente * (IsVrac ? PrixVrac : PrixVente), 2);

    private bool _estDejaPreleve;

    /// <summary>
    /// Vrai → déjà encaissé sur un ticket VT : ligne inerte. Voir <see cref="EstPrelevable"/>.
    /// </summary>
    [NotMapped]
    public bool EstDejaPreleve
    {
        get => _estDejaPreleve;
        set
        {
            if (!SetProperty(ref _estDejaPreleve, value))
            {
                return;
            }
            // Marking a line as already taken makes EstPrelevable false whatever its quantity. The
            // event lets listeners drop it from the VT cumul.
            RaisePropertyChanged(nameof(EstPrelevable));
            SelectionVenteChangee?.Invoke();
        }
    }

    /// <summary>
    /// Éligible à la case et au cumul VT.
    /// Basé sur la quantité délivrée (<see cref="LigneSortieSet.QteAffichee"/>).
    /// </summary>
    [NotMapped]
    public bool EstPrelevable => !_estDejaPreleve && QteAffichee > 0;

    /// <summary>
    /// Avertissement contractuel CNAS pour une ligne d'insuline. Vide pour une
    /// ligne non insuline.
    /// </summary>
    private string? alerteInsulineCnas;

    [NotMapped]
    public string? AlerteInsulineCnas
    {
        get => alerteInsulineCnas;
        set
        {
            if (SetProperty(ref alerteInsulineCnas, value))
            {
                // HasAlerteInsulineCnas is true for any non-empty text; null and empty both mean
                // no alert.
                RaisePropertyChanged(nameof(HasAlerteInsulineCnas));
            }
        }
    }

    [NotMapped]
    public bool HasAlerteInsulineCnas => !string.IsNullOrEmpty(alerteInsulineCnas);

    // ── Suivi de provenance pour restitution CNAS ──
    // En mémoire uniquement — jamais persistées.
    [NotMapped]
    public int ProvenanceLigneInstanceId { get; set; }

    [NotMapped]
    public int ProvenanceInstanceId { get; set; }

    /// <summary>
    /// Writes the two rejection quantities straight to their fields and raises their names by hand,
    /// bypassing the setters' clamping and recomputation. QteRemboursee is then restored
    /// explicitly. MtRejete, QteAPayer and MtAEncaisserSuiteRejet are left untouched.
    /// </summary>
    private void ResetRejectionFields()
    {
        _qteRejetee = default;
        RaisePropertyChanged(nameof(QteRejetee));
        _qteRendue = default;
        RaisePropertyChanged(nameof(QteRendue));
        MotifRejet = string.Empty;
        QteRemboursee = _qteRembourseeOriginale;
    }

    private void RestoreQteRemboursee()
    {
        QteRemboursee = _qteRembourseeOriginale;
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs args)
    {
        // Runs first, so LigneSortieUpdater, the base derived notifications and PropertyChanged
        // listeners have all seen the change before the Chifa rules below apply.
        base.OnPropertyChanged(args);

        if (args.PropertyName is nameof(PrixVente) or nameof(TarifRef))
        {
            // Both values are rounded to 2 decimals before comparing. PrixVente 120.004 against
            // TarifRef 120.00 gives IsInfTR true. A TarifRef of 0 always gives false.
            IsInfTR = TarifRef > 0 && Math.Round(PrixVente, 2) <= Math.Round(TarifRef, 2);
        }

        if (args.PropertyName is nameof(IsRembourse) or nameof(Qte))
        {
            // Qte 3 with IsRembourse true gives 3 reimbursed and 0 non-reimbursed. With
            // IsRembourse false, it gives 0 reimbursed and 3 non-reimbursed.
            var qteRemboursee = IsRembourse ? Qte : 0;

            // While the line is rejected, the reimbursed quantities stay as the rejection set
            // them, yet QteNonRembourse is still updated.
            if (!_isRejected)
            {
                QteRembourseeOriginale = qteRemboursee;
                QteRemboursee = qteRemboursee;
            }

            QteNonRembourse = IsRembourse ? 0 : Qte;
        }

        // Called for every notification, including derived names raised here and in the base
        // class, since RaisePropertyChanged re-enters this override.
        _chifaUpdater.Update(this, args.PropertyName);
    }

    /// <summary>Copie de la ligne (mêmes valeurs et références) pour la reporter sur une autre sortie.</summary>
    public LigneSortieChifaSet Clone() => (LigneSortieChifaSet)MemberwiseClone();
}

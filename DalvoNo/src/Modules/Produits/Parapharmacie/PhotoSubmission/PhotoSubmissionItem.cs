namespace DalvoNo.Modules.Produits.Parapharmacie.PhotoSubmission;

using Prism.Mvvm;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

/// <summary>
/// Représente une soumission (une ou plusieurs photos) avec son état d'analyse IA.
/// </summary>
public class PhotoSubmissionItem : BindableBase
{
    /// <summary>
    /// Photos are kept in the order they were added. Index 0 is the one shown in the list and
    /// exposed as ImageBytes.
    /// </summary>
    private readonly List<byte[]> _photos = [];

    /// <summary>Toutes les photos de ce groupe (dans l'ordre de sélection).</summary>
    public IReadOnlyList<byte[]> Photos => _photos;

    /// <summary>Première photo du groupe (tableau vide s'il n'y en a aucune).</summary>
    public byte[] ImageBytes => _photos.Count > 0 ? _photos[0] : [];

    /// <summary>
    /// Stays null if the group was built from an empty sequence, despite the null-forgiving
    /// initialiser.
    /// </summary>
    private BitmapImage _preview = null!;
    /// <summary>Miniature de la première photo pour la liste.</summary>
    public BitmapImage Preview
    {
        get => _preview;
        private set => SetProperty(ref _preview, value);
    }

    private int _photoCount;
    public int PhotoCount
    {
        get => _photoCount;
        // HasMultiplePhotos is derived from the count, so it is re-notified only when the count
        // actually changes.
        private set { if (SetProperty(ref _photoCount, value)) RaisePropertyChanged(nameof(HasMultiplePhotos)); }
    }

    public bool HasMultiplePhotos => _photoCount > 1;

    /// <summary>Ajoute une photo supplémentaire au groupe.</summary>
    public void AddPhoto(byte[] bytes)
    {
        _photos.Add(bytes);
        // Only the first photo is decoded into the preview. Later photos never replace the
        // thumbnail.
        if (_photos.Count == 1) Preview = BytesToBitmap(bytes);
        PhotoCount = _photos.Count;
    }

    public PhotoSubmissionItem(byte[] firstPhoto)
    {
        AddPhoto(firstPhoto);
        Init();
    }

    /// <summary>
    /// An empty sequence gives PhotoCount 0, an empty ImageBytes and no preview.
    /// </summary>
    public PhotoSubmissionItem(IEnumerable<byte[]> photos)
    {
        foreach (var b in photos) AddPhoto(b);
        Init();
    }

    /// <summary>
    /// These handlers are attached once per instance. The collections are never replaced, so the
    /// subscriptions stay valid.
    /// </summary>
    private void Init()
    {
        Attributs.CollectionChanged         += (_, _) => RaisePropertyChanged(nameof(HasAttributs));
        UncoveredTokens.CollectionChanged   += (_, _) => RaisePropertyChanged(nameof(HasUncoveredTokens));
    }

    // ── État ──────────────────────────────────────────────────────────────

    private SubmissionItemStatus _status;
    /// <summary>État courant de la soumission.</summary>
    public SubmissionItemStatus Status
    {
        get => _status;
        set
        {
            // Every Is* flag, IsDone and CanConfirm depend on Status. A new state flag must be
            // added to this notification list.
            if (SetProperty(ref _status, value))
            {
                // Notifier les propriétés dérivées
                RaisePropertyChanged(nameof(IsPending));
                RaisePropertyChanged(nameof(IsProcessing));
                RaisePropertyChanged(nameof(IsApproved));
                RaisePropertyChanged(nameof(IsDuplicate));
                RaisePropertyChanged(nameof(IsRejected));
                RaisePropertyChanged(nameof(IsFailed));
                RaisePropertyChanged(nameof(IsConfirmed));
                RaisePropertyChanged(nameof(IsDone));
                RaisePropertyChanged(nameof(CanConfirm));
            }
        }
    }

    public bool IsPending    => Status == SubmissionItemStatus.Pending;
    public bool IsProcessing => Status == SubmissionItemStatus.Processing;
    public bool IsApproved => Status == SubmissionItemStatus.Approved;
    public bool IsDuplicate  => Status == SubmissionItemStatus.Duplicate;
    public bool IsRejected   => Status == SubmissionItemStatus.Rejected;
    public bool IsFailed     => Status == SubmissionItemStatus.Failed;
    public bool IsConfirmed  => Status == SubmissionItemStatus.Confirmed;
    /// <summary>
    /// Every state other than Pending and Processing counts as done, including Failed and
    /// Confirmed.
    /// </summary>
    public bool IsDone         => !IsPending && !IsProcessing;
    /// <summary>
    /// Each input here notifies CanConfirm when it changes. A new condition needs the same
    /// notification in its setter.
    /// </summary>
    public bool CanConfirm     => IsApproved && CommittedProductId != null
                                  && !string.IsNullOrWhiteSpace(NomCommercial)
                                  && !string.IsNullOrWhiteSpace(CategorieNom);

    // ── Résultats d'analyse ───────────────────────────────────────────────

    private string? _extractedSignal;
    /// <summary>Texte extrait de l'image.</summary>
    public string? ExtractedSignal
    {
        get => _extractedSignal;
        set => SetProperty(ref _extractedSignal, value);
    }

    private string? _nomCommercial;
    /// <summary>Nom commercial identifié par l'IA — modifiable par l'utilisateur.</summary>
    public string? NomCommercial
    {
        get => _nomCommercial;
        set { if (SetProperty(ref _nomCommercial, value)) RaisePropertyChanged(nameof(CanConfirm)); }
    }

    private string? _fabricant;
    public string? Fabricant
    {
        get => _fabricant;
        set => SetProperty(ref _fabricant, value);
    }

    private string? _gamme;
    public string? Gamme
    {
        get => _gamme;
        set => SetProperty(ref _gamme, value);
    }

    private string? _categorieNom;
    public string? CategorieNom
    {
        get => _categorieNom;
        set { if (SetProperty(ref _categorieNom, value)) RaisePropertyChanged(nameof(CanConfirm)); }
    }

    private string? _formeNom;
    public string? FormeNom
    {
        get => _formeNom;
        set => SetProperty(ref _formeNom, value);
    }

    private decimal _verdictConfidence;
    public decimal VerdictConfidence
    {
        get => _verdictConfidence;
        set => SetProperty(ref _verdictConfidence, value);
    }

    private string? _verdictReason;
    public string? VerdictReason
    {
        get => _verdictReason;
        set => SetProperty(ref _verdictReason, value);
    }

    /// <summary>
    /// ID du produit créé ou réutilisé après validation IA.
    /// </summary>
    private Guid? _committedProductId;
    public Guid? CommittedProductId
    {
        get => _committedProductId;
        set { if (SetProperty(ref _committedProductId, value)) RaisePropertyChanged(nameof(CanConfirm)); }
    }

    /// <summary>
    /// Attributs extraits, pour l'affichage.
    /// </summary>
    public ObservableCollection<AttributResultItem> Attributs { get; } = [];

    /// <summary>Tokens non couverts par les mots-clés locaux ou candidats à valider manuellement.</summary>
    public ObservableCollection<string> UncoveredTokens { get; } = [];

    /// <summary>True si des attributs ont été extraits → affiche la section attributs.</summary>
    public bool HasAttributs => Attributs.Count > 0;

    /// <summary>True si des tokens non couverts doivent être validés manuellement.</summary>
    public bool HasUncoveredTokens => UncoveredTokens.Count > 0;

    private string _statusMessage = "En attente";
    /// <summary>Message affiché sous le titre (ex : "Analyse en cours…", "Position 37", message d'erreur…).</summary>
    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    // ── Helper ────────────────────────────────────────────────────────────

    private static BitmapImage BytesToBitmap(byte[] bytes)
    {
        var bmp = new BitmapImage();
        using var ms = new MemoryStream(bytes);
        // OnLoad reads the whole stream during EndInit. Without it, decoding would happen after
        // the using block has disposed the stream.
        bmp.BeginInit();
        bmp.CacheOption    = BitmapCacheOption.OnLoad;
        bmp.StreamSource   = ms;
        // Decodes at a width of 120 pixels for the list thumbnail, keeping memory low for large
        // photos.
        bmp.DecodePixelWidth = 120;
        bmp.EndInit();
        // Freezing makes the bitmap read-only and usable from threads other than the one that
        // created it.
        bmp.Freeze();
        return bmp;
    }
}

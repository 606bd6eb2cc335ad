/*
 * Turns photos or PDF pages of a supplier invoice into a new stock entry inside a dialog. Pages
 * reach Images from the phone capture or from files, and both paths stop at
 * FichiersFacture.MaxPages. ImportCommand sends the pages to the AI service, stops if the document
 * is rejected or if the user declines uncertain lines, loads the supplier and product catalogs,
 * and matches the lines. It then builds Entity and LigneReviews and reports the totals and SHP
 * checks in a dialog. Entity and its lines are hooked for change events, so CanValidate, the
 * proposed due date and each line's TVA follow the user's edits. Validation rejects duplicates,
 * assigns one depot to every line, and records learning observations that are taken before the
 * save and stored after it.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Services.Dialogs;
using DalvoNo.Core;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.ForeignKeys;
using DalvoNo.Core.PhoneCapture;
using DalvoNo.Core.Searching;
using DalvoNo.Modules.Fournisseurs.Prestataires.Fournisseurs;
using DalvoNo.Modules.Core.AI;
using DalvoNo.Modules.Core.Capture;
using DalvoNo.Modules.Core.MessageBoxViews;
using DalvoNo.Models;
using System.Windows.Media.Imaging;
using DalvoNo.Modules.Stock.EntreesFournisseurs.Import.Apprentissage;
using DalvoNo.Modules.Employes.Services;
using DalvoNo.Modules.Stock.LigneEntrees;
using DalvoNo.Modules.Produits;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.IO;

namespace DalvoNo.Modules.Stock.EntreesFournisseurs.Import;

/// <summary>
/// Combines the entity editing of EntityViewModel for one EntreeFournisseurSet with Prism's
/// IDialogAware, so the view model can run as a dialog; RequestClose fires once a new entry has
/// been validated.
/// </summary>
public class EntreeFournisseurImportViewModel : EntityViewModel<EntreeFournisseurSet>, IDialogAware
{
    /// <summary>
    /// Owns the phone camera service created in the constructor; OnDialogClosed stops it.
    /// </summary>
    private readonly CaptureController _controller;
    /// <summary>
    /// Raises ImagesReady with the photos sent from the phone and supplies the QrCode shown to the
    /// user.
    /// </summary>
    private readonly CaptureViewModel _captureViewModel;
    private readonly IDialogService _dialogService;
    private readonly FournisseursRepository _fournisseursRepository;
    private readonly ProduitsRepository _produitsRepository;
    private readonly IAIService _aiService;
    private readonly LigneEntreeRepository _ligneEntreeRepository;

    // Dernier résultat de la lecture de la facture (passe 1).
    private InvoiceParseResult? _parsedInvoice;

    // Brut de la dernière réponse de l'IA (enveloppe JSON), exposé pour le débogage.
    private string _lastInvoiceJson = string.Empty;
    /// <summary>
    /// HookEntity resets this helper for each newly hooked entity; its Proposer returns either a
    /// due date to apply or null to leave Echeance as it is.
    /// </summary>
    private readonly EcheanceAutomatique _echeanceAuto = new();

    /// <summary>
    /// Learning store, given a factory that creates an AppDbContext. It is read at each import and
    /// written only after a successful save.
    /// </summary>
    private readonly ApprentissageFactureRepository _apprentissage = new(() => new AppDbContext());
    /// <summary>
    /// Starts empty and is replaced by the loaded learning at each import. The same instance then
    /// feeds the matching, the totals check and the observations taken at validation.
    /// </summary>
    private ApprentissageFacture _appris = ApprentissageFacture.Vide;

    /// <inheritdoc cref="MatchedInvoice"/>
    private MatchedInvoice? _matchedInvoice;

    /// <summary>
    /// The entity whose events are currently subscribed. It is kept apart from Entity so the
    /// handlers can be detached from the old object when Entity is replaced.
    /// </summary>
    private DalvoNo.Models.EntreeFournisseurSet? _hookedEntity;

    /// <summary>
    /// Holds the raw pass 1 response first and is then replaced by the pass 2 JSON when matching
    /// produced one.
    /// </summary>
    public string LastInvoiceJson
    {
        get => _lastInvoiceJson;
        private set => SetProperty(ref _lastInvoiceJson, value);
    }

    /// <summary>
    /// Ce que l'IA a lu sur la facture : entête, lignes et bilan.
    /// </summary>
    public InvoiceParseResult? ParsedInvoice
    {
        get => _parsedInvoice;
        private set => SetProperty(ref _parsedInvoice, value);
    }

    /// <summary>
    /// One row per billing line: what the AI read, and the catalog product it was matched to
    /// (matched, ambiguous or unmatched).
    /// </summary>
    public MatchedInvoice? MatchedInvoice
    {
        get => _matchedInvoice;
        private set
        {
            // SetProperty returns true only on a real change. The counts and HasMatchSummary are
            // derived from this field, so they are announced with it.
            if (SetProperty(ref _matchedInvoice, value))
            {
                RaisePropertyChanged(nameof(MatchedCount));
                RaisePropertyChanged(nameof(AmbiguousCount));
                RaisePropertyChanged(nameof(UnmatchedCount));
                RaisePropertyChanged(nameof(HasMatchSummary));
            }
        }
    }

    /// <summary>
    /// Each count falls back to 0 while no matching result exists, for example during an import
    /// once MatchedInvoice has been cleared.
    /// </summary>
    public int MatchedCount => _matchedInvoice?.MatchedCount ?? 0;
    public int AmbiguousCount => _matchedInvoice?.AmbiguousCount ?? 0;
    public int UnmatchedCount => _matchedInvoice?.UnmatchedCount ?? 0;

    public bool HasMatchSummary => _matchedInvoice != null;

    /// <summary>
    /// Valider requires a supplier and a product on every line.
    /// </summary>
    public bool CanValidate => Entity != null
        && Entity.FournisseurId != Guid.Empty
        && Entity.LigneEntrees.All(l => l.ProduitId != Guid.Empty);

    /// <summary>
    /// Moves every subscription from the previous entity to the new one: the entity, its line
    /// collection and each existing line. Without the detach step, edits on a discarded entity
    /// would keep running handlers that act on the current Entity. It ends by resetting the due
    /// date helper and proposing a due date for the new entity.
    /// </summary>
    private void HookEntity(DalvoNo.Models.EntreeFournisseurSet? entity)
    {
        if (_hookedEntity != null)
        {
            _hookedEntity.PropertyChanged -= OnEntityPropertyChanged;

            // Added or removed lines are tracked only when LigneEntrees raises collection events;
            // otherwise only the lines present at hook time are observed.
            if (_hookedEntity.LigneEntrees is INotifyCollectionChanged oldCollection)
                oldCollection.CollectionChanged -= OnLigneEntreesChanged;

            foreach (var line in _hookedEntity.LigneEntrees)
                line.PropertyChanged -= OnLignePropertyChanged;
        }

        _hookedEntity = entity;

        if (entity != null)
        {
            entity.PropertyChanged += OnEntityPropertyChanged;

            if (entity.LigneEntrees is INotifyCollectionChanged newCollection)
                newCollection.CollectionChanged += OnLigneEntreesChanged;

            foreach (var line in entity.LigneEntrees)
                line.PropertyChanged += OnLignePropertyChanged;
        }

        // Reset comes before the proposal, so the new entity does not inherit the helper's state
        // from the previous one.
        _echeanceAuto.Reinitialiser();
        AppliquerEcheanceAutomatique();
        RaisePropertyChanged(nameof(CanValidate));
    }

    /// <summary>
    /// Looks the supplier up in the cached catalog. Nothing happens while the catalog is not loaded
    /// or the supplier is unknown, so the first proposal can wait until a later FournisseurId or
    /// DateEntree change. The current due date, entry date and supplier delay go to Proposer, and
    /// only a non-null answer is written.
    /// </summary>
    private void AppliquerEcheanceAutomatique()
    {
        var entity = Entity;
        if (entity is null) return;
        var fournisseur = _fournisseursCache?.FirstOrDefault(f => f.Id == entity.FournisseurId);
        if (fournisseur is null) return;
        DateTime? proposee = _echeanceAuto.Proposer(entity.Echeance, entity.DateEntree, fournisseur.DelaiEcheanceJours);
        if (proposee is { } d) entity.Echeance = d;
    }

    /// <summary>
    /// A supplier change affects both validity and the due date, an entry date change affects only
    /// the due date, and an entry type change re-runs the TVA rule on every line.
    /// </summary>
    private void OnEntityPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DalvoNo.Models.EntreeFournisseurSet.FournisseurId))
        {
            RaisePropertyChanged(nameof(CanValidate));
            AppliquerEcheanceAutomatique();
        }
        else if (e.PropertyName == nameof(DalvoNo.Models.EntreeFournisseurSet.DateEntree))
        {
            AppliquerEcheanceAutomatique();
        }
        else if (e.PropertyName == nameof(DalvoNo.Models.EntreeFournisseurSet.TypeEntree))
        {
            // Bascule manuelle BL ↔ Facture : recalcule la TVA de chaque ligne.
            var lignesEntree = Entity?.LigneEntrees;
            // A BL and a Facture can give different rates, so every line is recomputed and not
            // only the edited one.
            if (lignesEntree is not null)
                foreach (var l in lignesEntree) AppliquerTvaImport(l);
        }
    }

    /// <summary>
    /// Applies the import TVA rule to a line (also on a BL ↔ Facture switch), from the product,
    /// the entry type and the TVA read on the invoice, then updates the totals.
    /// </summary>
    private void AppliquerTvaImport(DalvoNo.Models.LigneEntreeSet ligne)
    {
        // Works only on lines that have a review row holding the very same line instance
        // (ReferenceEquals), because the TVA read on the invoice lives in that review's Brouillon.
        // A line added by hand has no review and keeps its TVA. The product may be missing from
        // the cache, and it is passed to TvaImport.Taux as null.
        if (Entity is null) return;
        var brouillon = LigneReviews
            .FirstOrDefault(r => ReferenceEquals(r.Line, ligne))?.Brouillon;
        if (brouillon is null) return;
        var produit = _produitsCache?.FirstOrDefault(p => p.Id == ligne.ProduitId);
        var tva = TvaImport.Taux(produit, Entity.TypeEntree, brouillon.Tva);
        // Stopping when the rate is unchanged avoids recomputing the entry totals on every product
        // pick.
        if (ligne.Tva == tva) return;
        ligne.Tva = tva;
        Entity.UpdateTotals(Entity.LigneEntrees);
    }

    /// <summary>
    /// Keeps the per-line subscriptions in step with the collection: removed lines are detached and
    /// new lines attached. Validity is recomputed because a new line may still have no product.
    /// </summary>
    private void OnLigneEntreesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems is not null)
            foreach (DalvoNo.Models.LigneEntreeSet oldItem in e.OldItems)
                oldItem.PropertyChanged -= OnLignePropertyChanged;

        if (e.NewItems is not null)
            foreach (DalvoNo.Models.LigneEntreeSet newItem in e.NewItems)
                newItem.PropertyChanged += OnLignePropertyChanged;

        RaisePropertyChanged(nameof(CanValidate));
    }

    /// <summary>
    /// A product change can make the entry valid and can change the rate. A SHP change alters
    /// amounts, so the entry totals are rebuilt from all lines.
    /// </summary>
    private void OnLignePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DalvoNo.Models.LigneEntreeSet.ProduitId))
        {
            RaisePropertyChanged(nameof(CanValidate));
            if (sender is DalvoNo.Models.LigneEntreeSet ligne) AppliquerTvaImport(ligne);
        }

        if (e.PropertyName == nameof(DalvoNo.Models.LigneEntreeSet.Shp))
        {
            var lignes = Entity?.LigneEntrees;
            // Entity was checked non-null on the line above.
            if (lignes is not null) Entity!.UpdateTotals(lignes);
        }
    }

    /// <summary>
    /// Shared busy flag. It blocks both a second analysis and adding files while an analysis runs,
    /// and ImportCommand's finally block always clears it.
    /// </summary>
    private bool _isImporting;

    public bool IsImporting
    {
        get => _isImporting;
        private set => SetProperty(ref _isImporting, value);
    }

    private string _statusMessage = string.Empty;

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    /// <summary>
    /// Header hints are inserted into the extraction prompt; the string is empty when no supplier
    /// names have been learned yet.
    /// </summary>
    private static string BuildExtractPrompt(string? indices)
        => InvoicePrompts.Extraction(indices);

    /// <summary>
    /// Read from the capture view model; OnDialogOpened raises it once capture has started and the
    /// code exists.
    /// </summary>
    public BitmapImage? QrCode => _captureViewModel?.QrCode;

    /// <summary>
    /// Raw bytes of each page, in the order they arrived. Phone capture, file import, the image
    /// commands and ImportCommand all share this collection.
    /// </summary>
    public ObservableCollection<byte[]> Images { get; }
    public ObservableCollection<LigneReview> LigneReviews { get; } = new();
    public ObservableCollection<ForeignKeyEntity<Guid>> Fournisseurs { get; } = new();
    public bool HasImages => Images.Count > 0;

    /// <summary>
    /// Each read of the property builds a new command. The photo is removed only when the
    /// confirmation returns OK.
    /// </summary>
    public DelegateCommand<byte[]> RemoveImageCommand =>
        new DelegateCommand<byte[]>((image) =>
        {
            if (image == null) return;
            _dialogService.ShowDialog(
                nameof(SimpleMessageBoxView),
                new DialogParameters { { "message", "Êtes-vous sûr de vouloir supprimer cette photo?" } },
                r => { if (r.Result == ButtonResult.OK) Images.Remove(image); },
                nameof(MessageBoxView));
        });

    public DelegateCommand<byte[]> SaveImageCommand =>
        new DelegateCommand<byte[]>((image) =>
        {
            if (image == null) return;
            // The file name defaults to a timestamp such as Invoice_20240131_154500.png. The bytes
            // are written exactly as captured, whichever format the user picks in the filter.
            var sfd = new SaveFileDialog
            {
                Filter = "Image PNG|*.png|Image JPEG|*.jpg|Image Bitmap|*.bmp",
                Title = "Enregistrer l'image de la facture",
                FileName = $"Invoice_{DateTime.Now:yyyyMMdd_HHmmss}.png"
            };

            if (sfd.ShowDialog() == true)
            {
                try
                {
                    File.WriteAllBytes(sfd.FileName, image);
                }
                catch (Exception)
                {
                }
            }
        });

    public DelegateCommand<byte[]> ZoomImageCommand =>
        new DelegateCommand<byte[]>((image) =>
        {
            if (image == null) return;
            _dialogService.ShowDialog(
                nameof(ZoomImageView),
                new DialogParameters { { "Image", image } },
                _ => { },
                nameof(MessageBoxView));
        });

    /// <summary>
    /// Jette les photos et repart d'une feuille blanche, après confirmation.
    /// </summary>
    public DelegateCommand ClearImagesCommand =>
        new DelegateCommand(() =>
        {
            // Does nothing when there are no photos; otherwise it empties the collection only on
            // OK, with the photo count shown in the question.
            if (Images.Count == 0) return;
            _dialogService.ShowDialog(
                nameof(SimpleMessageBoxView),
                new DialogParameters
                {
                    { "message", $"Supprimer les {Images.Count} photo(s) capturée(s) ?" },
                    { "showCancel", true },
                    { "title", "Vider les photos" },
                },
                r => { if (r.Result == ButtonResult.OK) Images.Clear(); },
                nameof(MessageBoxView));
        });

    /// <summary>
    /// Cached with ??= so bindings keep a single command instance, unlike the other image commands
    /// built on every read.
    /// </summary>
    private DelegateCommand? _importerFichiers;
    /// <summary>
    /// Ajout direct depuis le PC — un PDF se lit page par page. Les pages rejoignent les
    /// photos comme le seraient des prises au téléphone : le reste du flux ne change pas.
    /// </summary>
    public DelegateCommand ImporterFichiersCommand =>
        _importerFichiers ??= new DelegateCommand(async () =>
        {
            if (IsImporting) return;
            // place is the number of free page slots. With a limit of 10 and 8 photos already
            // present, place is 2: a 5-page PDF then adds its first 2 pages, and the notice reads
            // "5 pages lues, 2 ajoutée(s)".
            int place = FichiersFacture.MaxPages - Images.Count;
            if (place <= 0)
            {
                Notify($"Une analyse lit au plus {FichiersFacture.MaxPages} pages : retirez des photos avant d'en ajouter.");
                return;
            }
            var ofd = new OpenFileDialog
            {
                Title = "Importer une facture (photo ou PDF)",
                Filter = "Factures (photo ou PDF)|*.jpg;*.jpeg;*.png;*.bmp;*.pdf|Photos|*.jpg;*.jpeg;*.png;*.bmp|PDF|*.pdf",
                Multiselect = true,
            };
            // The active window becomes the owner, so the file dialog stays modal to it; without
            // an active window the dialog opens unowned.
            Window? owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
            if ((owner != null ? ofd.ShowDialog(owner) : ofd.ShowDialog()) != true) return;
            List<byte[]> pages;
            // If any selected file cannot be read, the whole selection is dropped with one
            // message, and no page from that batch is added.
            try { pages = await FichiersFacture.LireAsync(ofd.FileNames); }
            catch (Exception ex)
            {
                Notify($"Ce fichier n'a pas pu être lu comme une photo ou un PDF.\n\n{ex.Message}");
                return;
            }
            // Pages keep their reading order, and only the first ones that fit are kept.
            foreach (byte[] page in pages.Take(place)) Images.Add(page);
            if (pages.Count > place)
                Notify($"{pages.Count} pages lues, {place} ajoutée(s) : une analyse lit au plus {FichiersFacture.MaxPages} pages. Analysez ces pages, puis importez le reste séparément.");
        });

    /// <summary>
    /// Offers exactly these two entry types, with Facture first.
    /// </summary>
    public IEnumerable<TypeEntree> TypesEntree => new[] { TypeEntree.Facture, TypeEntree.BL };

    /// <summary>
    /// Loads the active depots sorted by designation on the first read of Depots.
    /// </summary>
    private readonly CollectionLazyLoader<ObservableCollection<ForeignKeyEntity>, ForeignKeyEntity> _depotsLoader;

    public IEnumerable<ForeignKeyEntity> Depots
    {
        get
        {
            _depotsLoader.EnsureLoaded();
            return _depotsLoader.Collection;
        }
    }
    /// <summary>
    /// A new import starts on the principal depot; ResolveValidDepotId checks the choice again at
    /// save time.
    /// </summary>
    private int _selectedDepotId = DalvoNo.Modules.Configurations.Depots.DepotsCache.PrincipalId;
    public int SelectedDepotId { get => _selectedDepotId; set => SetProperty(ref _selectedDepotId, value); }

    /// <summary>
    /// Runs the whole analysis: upload preparation, learning hints, pass 1 extraction, document and
    /// uncertainty checks, line ordering, catalog load, matching, building the entity and reviews,
    /// totals and SHP checks, duplicate check, then one summary dialog. Every early exit prints the
    /// phase timings to the debug output, and finally always resets the busy state.
    /// </summary>
    public AppCommand ImportCommand => new(async () =>
    {
        // Silently ignored with no pages or while an analysis is running.
        if (Images.Count == 0 || IsImporting)
            return;

        IsImporting = true;
        // Previous results are cleared first, so a failed run shows no stale lines or counts.
        ParsedInvoice = null;
        MatchedInvoice = null;
        StatusMessage = "Préparation…";

        // Per-phase timings, written to the debug output.
        var phases = new List<(string Phase, long Ms)>();
        // Total stopwatch; it is stopped on each exit path before PrintTimings so percentages
        // share the same base.
        var swTotal = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            // Capped per image before upload.
            var images = Images.Select(ImageDownscaler.CapForUpload).ToList();
            var totalSize = images.Sum(b => (long)(b?.Length ?? 0));

            // Pré-passe : l'apprentissage d'abord — les noms de fournisseur appris donnent
            // des indices à l'IA pour lire l'en-tête.
            _appris = await _apprentissage.ChargerAsync();
            // The supplier catalog is loaded this early only when learning has hints, because the
            // hints map supplier Ids to names.
            var indicesEntete = string.Empty;
            if (_appris.AIndices)
            {
                var catalogueFournisseurs = await EnsureCatalogsLoadedAsync();
                indicesEntete = _appris.Indices(catalogueFournisseurs.fournisseurs
                    .ToDictionary(f => f.Id, f => f.Nom));
            }
            // Planifier splits the page count into packets, and the status mentions packets only
            // when there is more than one.
            var paquets = ExtractionParPaquets.Planifier(images.Count);
            StatusMessage = paquets.Count > 1
                ? $"Extraction OCR (pass 1, {images.Count} pages en {paquets.Count} paquets)…"
                : "Extraction OCR (pass 1)…";
            var sw1 = System.Diagnostics.Stopwatch.StartNew();
            // ExtraireAsync calls the delegate once per planned packet with the same prompt, then
            // returns one combined result with its raw JSON, parse result, success flag and error.
            var extract = await ExtractionParPaquets.ExtraireAsync(
                images, BuildExtractPrompt(indicesEntete),
                (prompt, pages) => _aiService.AnalyzeInvoiceAsync<InvoiceParseResult>(prompt, pages.ToList(), "FactureImport"));
            sw1.Stop();
            phases.Add(("2. AI pass 1 (extract)", sw1.ElapsedMilliseconds));
            // Both the raw text and the parsed result are published before the success check, so a
            // failed run can still be inspected.
            LastInvoiceJson = extract.RawJson;
            ParsedInvoice = extract.Parsed;

            // Failure message: with a raw response, the parse error plus the first 400 characters
            // of the response; without one, the service error or a default text.
            if (!extract.IsSuccess)
            {
                swTotal.Stop(); PrintTimings(phases, swTotal.ElapsedMilliseconds);
                // Échec de la passe 1 : JSON non conforme (avec un aperçu du brut) ou erreur du service.
                var failureMessage =
                    !string.IsNullOrEmpty(extract.RawJson)
                        ? "Pass 1 — JSON non conforme : " + extract.ParseError + "\n\nAperçu :\n" + Truncate(extract.RawJson, 400)
                        : (extract.ParseError ?? "Le service d'IA n'a pas répondu.");
                Notify(failureMessage);
                return;
            }

            // Garde-fou : l'IA doit attester que c'est une facture d'achat ET que la photo
            // est lisible. Sinon on s'arrête ici.
            var validation = extract.Parsed.Validation;
            // Both attestations are required. The reason shown prefers the AI's own rejection
            // text, then the not-an-invoice case with the detected type when given, and finally
            // the photo quality.
            if (!validation.IsInvoice || !validation.QualityOk)
            {
                swTotal.Stop(); PrintTimings(phases, swTotal.ElapsedMilliseconds);
                var raison = !string.IsNullOrWhiteSpace(validation.RejectReason)
                    ? validation.RejectReason
                    : (!validation.IsInvoice
                        ? "Le document n'est pas une facture d'achat" +
                          (string.IsNullOrWhiteSpace(validation.DocumentType) ? "." : $" (type détecté : {validation.DocumentType}).")
                        : "La qualité de la photo est insuffisante. Reprenez la photo dans de meilleures conditions.");
                Notify($"Importation interrompue — {raison}");
                return;
            }

            // Lignes incertaines : l'utilisateur choisit de reprendre les photos ou de continuer.
            var incertains = extract.Parsed.LigneEntrees
                .Where(l => l.IsUncertain)
                .ToList();
            // At most 10 uncertain lines are listed. With 13, the message shows 10 bullets
            // followed by "… et 3 autres".
            if (incertains.Count > 0)
            {
                StatusMessage = "En attente de confirmation utilisateur…";
                var detail = string.Join("\n", incertains.Take(10).Select(l =>
                {
                    var nom = string.IsNullOrWhiteSpace(l.NomCommercial) ? "(produit non identifié)" : l.NomCommercial;
                    var raison = string.IsNullOrWhiteSpace(l.UncertaintyReason) ? "détails ambigus" : l.UncertaintyReason;
                    return $"  • {nom} — {raison}";
                }));
                if (incertains.Count > 10) detail += $"\n  … et {incertains.Count - 10} autres";
                var message =
                    $"L'IA n'est pas sûre de {incertains.Count} ligne(s) :\n\n{detail}\n\n" +
                    "Reprenez une photo plus nette de ces produits (la photo originale reste valable pour les autres lignes), " +
                    "ou continuez l'import en l'état si vous comptez corriger ces lignes manuellement.";
                // The modal dialog runs the callback before ShowDialog returns, so result is
                // already set when it is tested. Closing the dialog without OK leaves None and
                // aborts.
                var result = ButtonResult.None;
                _dialogService.ShowDialog(nameof(SimpleMessageBoxView), new DialogParameters
                {
                    { "message", message },
                    { "buttonText", "Continuer quand même" },
                    { "showCancel", true },
                    { "title", "Lignes incertaines" },
                }, r => result = r.Result, nameof(MessageBoxView));
                if (result != ButtonResult.OK)
                {
                    swTotal.Stop(); PrintTimings(phases, swTotal.ElapsedMilliseconds);
                    Notify("Importation interrompue — reprenez les photos des produits incertains, puis relancez l'analyse. Les autres lignes seront ré-extraites en même temps.");
                    return;
                }
            }

            // Rétablit l'ordre des lignes d'après les numéros imprimés sur la facture.
            bool ordreRetabli = AnalyseFactureImport.PreparerLignes(extract.Parsed);

            // Lines were reordered before matching, so matching and the built entity use the
            // invoice's printed order.
            StatusMessage = "Chargement du catalogue…";
            var swCatalog = System.Diagnostics.Stopwatch.StartNew();
            // Checked before loading, only to label the timing as cold or cached.
            bool cacheCold = _produitsCache == null || _fournisseursCache == null;
            var (fournisseurs, allProduits) = await EnsureCatalogsLoadedAsync();
            swCatalog.Stop();
            phases.Add(($"3. catalog load ({(cacheCold ? "cold" : "cached")}: {fournisseurs.Count} F + {allProduits.Count} P)", swCatalog.ElapsedMilliseconds));

            var swMatch = System.Diagnostics.Stopwatch.StartNew();
            var finalParsed = extract.Parsed;

            // Matching receives the catalogs, the learning, a pass 2 callback that calls the AI
            // with text only (empty image list) and a callback that shows each step in the status.
            // It returns the matched invoice and the counters used in the summary.
            var appariement = await AnalyseFactureImport.ApparierAsync(
                finalParsed, fournisseurs, allProduits, _appris,
                prompt => _aiService.AnalyzeInvoiceAsync<InvoiceMatchResponse>(prompt, new List<byte[]>(), "FactureImport"),
                etape => StatusMessage = etape);
            swMatch.Stop();
            phases.Add(($"4-7. appariement ({appariement.NbSansIA} ligne(s) sans IA, {appariement.NbLots} lot(s) de passe 2)", swMatch.ElapsedMilliseconds));
            var lotsEnEchec = appariement.LotsEnEchec;
            var erreurPass2 = appariement.ErreurPasse2;
            // The pass 2 JSON replaces the pass 1 text when present; otherwise the extraction
            // response stays visible.
            LastInvoiceJson = appariement.JsonPasse2 ?? extract.RawJson;

            ParsedInvoice = finalParsed;
            MatchedInvoice = appariement.Facture;

            StatusMessage = "Finalisation…";
            var swMaterialize = System.Diagnostics.Stopwatch.StartNew();
            // Assigning Entity raises PropertyChanged, which re-hooks events onto the new entity
            // and proposes its due date. LigneReviews still holds the previous rows at that moment
            // and is rebuilt on the following lines.
            Entity = InvoiceMaterializer.Build(MatchedInvoice, SelectedDepotId);

            // Products sorted by name in the current culture, ignoring case, for the product
            // pickers on the review rows.
            var allProducts = allProduits.OrderBy(p => p.NomCommercial, StringComparer.CurrentCultureIgnoreCase).ToList();

            // Reviews are rebuilt from the new entity's line instances; AppliquerTvaImport and
            // ObserverApprentissage find rows through those instances.
            LigneReviews.Clear();
            foreach (var review in AnalyseFactureImport.Revues(Entity, MatchedInvoice, allProducts))
                LigneReviews.Add(review);
            swMaterialize.Stop();
            phases.Add(("8. materialize + reviews", swMaterialize.ElapsedMilliseconds));

            // Contrôle : la somme des lignes doit retomber sur le bilan de la facture.
            StatusMessage = "Vérification des totaux…";
            var swVerify = System.Diagnostics.Stopwatch.StartNew();
            // Les trois derniers achats du fournisseur pour chaque produit.
            var derniersAchats = await _apprentissage.DerniersAchatsAsync(
                Entity!.FournisseurId, Entity.LigneEntrees.Select(l => l.ProduitId), 3);
            // Returns a note appended to the summary only when non-empty.
            var totalsNote = AnalyseFactureImport.ControlerTotaux(
                Entity!, LigneReviews, finalParsed, _appris, derniersAchats);
            // SHP douteux au regard des achats passés, signalés pour correction éventuelle.
            var contexteShp = await _apprentissage.ContexteShpAsync(Entity.LigneEntrees.Select(l => l.ProduitId));
            // The note comes back with the hover hint built in, and it is appended without a
            // check.
            var shpNote = AnalyseFactureImport.SignalerShpDouteux(Entity, LigneReviews, finalParsed, contexteShp,
                "survolez le ⚑ pour la raison, choisissez la bonne valeur dans la liste.");
            swVerify.Stop();
            phases.Add(("9. totals reconciliation", swVerify.ElapsedMilliseconds));

            // Timings are printed here, so the duplicate check that follows is not part of the
            // measured total.
            swTotal.Stop(); PrintTimings(phases, swTotal.ElapsedMilliseconds);

            // Déjà enregistrée ? On le dit tout de suite.
            var refusEnregistree = await FactureEnDouble.RefusAsync(Entity);
            // A duplicate shows only the error and skips the summary. The analysed entity stays
            // loaded, and ValiderIPKableAction refuses it again at save time.
            if (refusEnregistree is not null)
            {
                _dialogService.ShowError(refusEnregistree, "Facture déjà enregistrée");
                return;
            }

            // Milliseconds become seconds with one decimal: 12345 ms shows as 12.3, using the
            // current culture's decimal separator.
            var statusText =
                $"Facture analysée en {swTotal.ElapsedMilliseconds / 1000.0:F1}s " +
                $"— {MatchedInvoice!.Lines.Count} lignes " +
                $"({MatchedInvoice.MatchedCount} matchées, {MatchedInvoice.AmbiguousCount} ambiguës, {MatchedInvoice.UnmatchedCount} non matchées). " +
                $"Fournisseur : {MatchedInvoice.Fournisseur.Resolved?.Nom ?? "[à créer]"}.";

            // With a single batch the whole pass 2 failed; with several batches only the failed
            // ones fell back to the local matcher.
            if (lotsEnEchec > 0)
            {
                statusText += appariement.NbLots == 1
                    ? $"\n(Pass 2 a échoué — fallback sur le matcher local. {erreurPass2})"
                    : $"\n(Pass 2 : {lotsEnEchec} lot(s) sur {appariement.NbLots} en échec — lignes concernées " +
                      $"confiées au matcher local. {erreurPass2})";
            }

            // NbLots of 0 means every line was recognised without any AI matching call.
            if (appariement.NbSansIA > 0)
            {
                statusText += appariement.NbLots == 0
                    ? $"\n{appariement.NbSansIA} ligne(s) reconnue(s) d'emblée (nom exact ou libellé appris) — aucun appel IA de matching."
                    : $"\n{appariement.NbSansIA} ligne(s) reconnue(s) d'emblée (nom exact ou libellé appris), sans appel IA.";
            }

            if (ordreRetabli)
                statusText += "\nOrdre des lignes rétabli d'après les numéros imprimés sur la facture.";

            // Counts the lines recognised through learned labels, which the view marks with the
            // Appris badge.
            var nbAppris = MatchedInvoice!.Lines.Count(l => l.ParApprentissage);
            if (nbAppris > 0)
                statusText += $"\n{nbAppris} ligne(s) reconnue(s) grâce aux libellés appris (badge « Appris »).";

            // Added only when some line is ambiguous or unmatched, since only those lines can
            // teach a new label.
            if (MatchedInvoice!.AmbiguousCount + MatchedInvoice.UnmatchedCount > 0)
            {
                statusText += "\nLes produits que vous choisirez sur les lignes non matchées seront reconnus automatiquement sur les prochaines factures de ce fournisseur.";
            }

            // The totals note may be null or empty, while the SHP note is appended as returned.
            if (!string.IsNullOrEmpty(totalsNote)) statusText += totalsNote;
            statusText += shpNote;

            Notify(statusText);
        }
        catch (Exception ex)
        {
            // Catches failures from every step, including the catalog loads and the learning
            // store, after timings have already been printed for earlier exits.
            swTotal.Stop(); PrintTimings(phases, swTotal.ElapsedMilliseconds);
            Notify("Échec de l'analyse de la facture : " + ex.Message);
        }
        finally
        {
            // Runs on every exit path, including the early returns, so the buttons and status are
            // always released.
            IsImporting = false;
            StatusMessage = string.Empty;
        }
    });

    /// <summary>
    /// Percentages use integer division on long values: 250 ms of 1000 gives 25 and prints 25%,
    /// while 5 ms of 1000 gives 0 and prints &lt;1%. A zero total avoids the division.
    /// </summary>
    private static void PrintTimings(IReadOnlyList<(string Phase, long Ms)> phases, long totalMs)
    {
        foreach (var (phase, ms) in phases)
        {
            var pct = totalMs > 0 ? ms * 100 / totalMs : 0;
            System.Diagnostics.Debug.WriteLine($"  {phase,-50} {ms,6}ms   {(pct >= 1 ? $"{pct:F0}%" : "<1%")}");
        }
        System.Diagnostics.Debug.WriteLine($"  {"TOTAL",-50} {totalMs,6}ms");
    }

    /// <summary>
    /// Shows the message in a modal dialog.
    /// </summary>
    private void Notify(string message)
    {
        // Every message uses the same modal message box with no result handling.
        _dialogService.ShowDialog(nameof(SimpleMessageBoxView),
            new DialogParameters { { "message", message } }, _ => { }, nameof(MessageBoxView));
    }

    /// <summary>
    /// Assigned only through ??= in EnsureCatalogsLoadedAsync, so the first catalogs loaded are
    /// kept for the view model's lifetime.
    /// </summary>
    private List<FournisseurLite>? _fournisseursCache;
    private List<ProduitLite>? _produitsCache;

    /// <summary>
    /// Loads each catalog once and fills the supplier combo the first time. It is called from the
    /// background preload, from the learning pre-pass and from the catalog phase of ImportCommand.
    /// </summary>
    private async Task<(List<FournisseurLite> fournisseurs, List<ProduitLite> produits)> EnsureCatalogsLoadedAsync()
    {
        _fournisseursCache ??= await _fournisseursRepository.GetFournisseurLitesAsync();
        _produitsCache ??= await _produitsRepository.GetProduitLitesAsync();

        // Combo des fournisseurs : rempli une seule fois, sur le thread de l'interface.
        if (Fournisseurs.Count == 0)
        {
            // The combo is bound to the view, so it is filled on the UI thread even when the
            // background preload makes the call.
            Application.Current.Dispatcher.Invoke(() =>
            {
                foreach (var x in _fournisseursCache.OrderBy(f => f.Nom))
                    Fournisseurs.Add(new ForeignKeyEntity<Guid> { Id = x.Id, Value = x.Nom });
            });
        }

        return (_fournisseursCache, _produitsCache);
    }

    /// <summary>
    /// Empty or short text is returned unchanged; a 500-character text with max 400 gives its first
    /// 400 characters plus "…".
    /// </summary>
    private static string Truncate(string s, int max)
        => string.IsNullOrEmpty(s) || s.Length <= max ? s : s[..max] + "…";

    public string Title => "Importation facture fournisseur";

    /// <summary>
    /// Wires the services, wraps validation in the critical action gate, prepares the depot loader,
    /// observes Images and Entity, and starts nothing on the phone side until the dialog opens.
    /// </summary>
    public EntreeFournisseurImportViewModel(Repository<EntreeFournisseurSet> repository,
        IForeignKeyCacheService foreignKeyCacheService,
        FournisseursRepository fournisseursRepository,
        ProduitsRepository produitsRepository,
        LigneEntreeRepository ligneEntreeRepository,
        IDialogService dialogService,
        IAIService aiService,
        ICriticalActionGate criticalActionGate)
        : base(repository, entity => entity.Id, foreignKeyCacheService: foreignKeyCacheService)
    {
        _dialogService = dialogService;
        _fournisseursRepository = fournisseursRepository;
        _produitsRepository = produitsRepository;
        _ligneEntreeRepository = ligneEntreeRepository;
        _aiService = aiService;

        // Action critique : la validation passe par le contrôle des actions critiques.
        ValiderCommand = criticalActionGate.Gated(ValiderCommand, "EntreeFournisseurJournal", "ImporterFacture");

        // Active depots only, sorted by designation, loaded lazily through the foreign key cache.
        _depotsLoader = ForeignKeyLoaderFactory.CreateActiveFromSource<DepotSet>(
            foreignKeyCacheService, d => d.Designation, iQueriable => iQueriable.OrderBy(d => d.Designation));
        // Depots is a computed getter, so bindings re-read it once loading finishes.
        _depotsLoader.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(CollectionLazyLoader<ObservableCollection<ForeignKeyEntity>, ForeignKeyEntity>.IsLoaded))
                RaisePropertyChanged(nameof(Depots));
        };

        Images = new ObservableCollection<byte[]>();
        Images.CollectionChanged += (_, __) => RaisePropertyChanged(nameof(HasImages));

        // Each later assignment of Entity re-hooks its events; the direct call below covers an
        // entity present at construction.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Entity))
                HookEntity(Entity);
        };
        HookEntity(Entity);

        // Closes the dialog once the new entry has been validated.
        AfterValiderNouveau += (_, __) =>
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK));

        // The two texts are the labels shown on the phone capture page.
        var phoneCameraService = new PhoneCameraService(8090, "Scan facture",
            "Vérifiez vos photos, puis envoyez-les au PC.");
        _controller = new CaptureController(phoneCameraService);
        _captureViewModel = new CaptureViewModel(_controller);
        // Phone photos obey the same page cap as files. room is clamped at 0; with a limit of 10,
        // 9 photos present and 3 received, 1 is added and the notice reports 3 received, 1 added.
        _captureViewModel.ImagesReady += (s, e) =>
        {
            var room = Math.Max(0, FichiersFacture.MaxPages - Images.Count);
            int recues = e.Images.Count;
            foreach (var image in e.Images.Take(room))
                Images.Add(image);
            if (recues > room)
                Notify(room == 0
                    ? $"Une analyse lit au plus {FichiersFacture.MaxPages} pages : retirez des photos avant d'en ajouter."
                    : $"{recues} photos reçues, {room} ajoutée(s) : une analyse lit au plus {FichiersFacture.MaxPages} pages. Analysez ces pages, puis scannez le reste séparément.");
        };
    }

    public event Action<IDialogResult>? RequestClose;

    public bool CanCloseDialog() => true;

    /// <summary>
    /// Stops the phone capture when the dialog closes, whatever the outcome.
    /// </summary>
    public void OnDialogClosed()
    {
        _controller.Stop();
    }

    /// <summary>
    /// Starts phone capture first so QrCode has a value, then creates a blank entry and preloads
    /// the catalogs in a detached task so the first analysis finds them cached.
    /// </summary>
    public async void OnDialogOpened(IDialogParameters parameters)
    {
        await CapturePhoneGuard.StartSafeAsync(_captureViewModel);
        RaisePropertyChanged(nameof(QrCode));
        NouveauCommand.Execute();

        // Précharge le catalogue en arrière-plan.
        DalvoNo.Infrastructure.TacheDetachee.Lancer(async () => { await EnsureCatalogsLoadedAsync(); },
            "préchargement du catalogue d'import");
    }

    /// <summary>
    /// The duplicate check runs again at save time because the user can edit the supplier or the
    /// invoice fields after the analysis; a refusal keeps the dialog open.
    /// </summary>
    protected override async Task ValiderIPKableAction(string[] unchangedProps = null!)
    {
        // Une facture déjà enregistrée est refusée avant l'enregistrement : la vue reste
        // ouverte avec le message.
        var refus = await FactureEnDouble.RefusAsync(Entity!);
        if (refus is not null)
        {
            _dialogService.ShowError(refus, "Facture déjà enregistrée");
            return;
        }
        await base.ValiderIPKableAction(unchangedProps);
    }

    /// <summary>
    /// Order matters: depots are set and observations taken before the save, and barcodes, learning
    /// and margin notifications follow it. A null result from the base save skips every later step.
    /// </summary>
    protected override async Task<EntreeFournisseurSet?> ValiderNouveau(EntreeFournisseurSet entity, string[] unchangedProps)
    {
        // Chaque ligne reçoit un dépôt valide.
        var depotId = ResolveValidDepotId();
        // Every line gets the same depot.
        foreach (var line in entity.LigneEntrees) line.DepotSetId = depotId;

        // L'observation d'apprentissage se prend avant l'enregistrement ; elle n'est
        // persistée qu'une fois l'entrée enregistrée.
        var observations = ObserverApprentissage(entity);

        var nouvelle = await base.ValiderNouveau(entity, unchangedProps);

        // Barcodes are set on the saved lines returned by the base save.
        if (nouvelle?.LigneEntrees is { Count: > 0 } savedLines)
            await _ligneEntreeRepository.SetCodeBarresAsync(nouvelle.LigneEntrees);

        // Learning is stored only for a saved entry with at least one observation.
        if (nouvelle is not null && observations.Count > 0)
            await _apprentissage.EnregistrerAsync(observations, DateTime.Now);

        // Margin rules are checked for the ids of the saved lines.
        if (nouvelle?.LigneEntrees is { Count: > 0 } lignesNouvelle)
            DalvoNo.Modules.Core.Notifications.NotifierRegles.PourMargesEntreeAsync(lignesNouvelle.Select(l => l.Id).ToList());

        return nouvelle;
    }

    /// <summary>
    /// Observations d'apprentissage tirées des lignes validées ; une erreur ici ne bloque jamais la validation.
    /// </summary>
    private List<ObservationFacture> ObserverApprentissage(DalvoNo.Models.EntreeFournisseurSet entity)
    {
        // Uses only the reviews whose line is still in the entity, so lines deleted by the user
        // teach nothing. Any exception yields an empty list, so validation goes on without
        // learning.
        try
        {
            var validees = LigneReviews
                .Where(r => entity.LigneEntrees.Contains(r.Line))
                .Select(r => new LigneValidee(r.AiNomCommercial, r.ProduitChoisiALaMain, r.ValeursLues, r.Line))
                .ToList();
            return AnalyseFactureImport.Observer(entity, ParsedInvoice, validees, _appris);
        }
        catch (Exception)
        {
            // la validation ne dépend jamais de l'apprentissage
            return new List<ObservationFacture>();
        }
    }

    /// <summary>
    /// Le dépôt sélectionné s'il existe, sinon le dépôt principal, sinon le premier dépôt.
    /// </summary>
    private int ResolveValidDepotId()
    {
        // Reading Depots triggers the lazy load. With no depot known the selection is returned
        // unchanged. With depots [4, 9], a selection of 2 and a principal id missing from the
        // list, the result is 4.
        var depots = Depots?.Select(d => d.Id).ToList() ?? new List<int>();
        if (depots.Count == 0) return SelectedDepotId;
        if (depots.Contains(SelectedDepotId)) return SelectedDepotId;
        if (depots.Contains(DalvoNo.Modules.Configurations.Depots.DepotsCache.PrincipalId)) return DalvoNo.Modules.Configurations.Depots.DepotsCache.PrincipalId;
        return depots[0];
    }
}

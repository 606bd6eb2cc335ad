/*
 * Collects product label photos from a phone capture session, has an AI service read them, matches
 * the readings against the product catalog and lets the user review and save the resulting entry
 * lines. The constructor chains a PhoneCameraService, a CaptureController and a CaptureViewModel,
 * whose ImagesReady event fills Images. OnDialogOpened reads the entry id and price option, then
 * starts capture. AnalyserCommand turns Images into LigneReviews. ValiderCommand persists those
 * reviews and closes the dialog. IsImporting keeps the two commands from overlapping, and
 * OnDialogClosed stops the capture controller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using DalvoNo.Core.Base;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using DalvoNo.Modules.Core.AI;
using DalvoNo.Modules.Core.Capture;
using Velopack.Sources;
using FluentValidation.Results;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using DalvoNo.Modules.Stock.EntreesFournisseurs.Import;
using System.IO;
using DalvoNo.Core.PhoneCapture;
using System.Windows.Media.Imaging;
using System.Text.Json;
using DalvoNo.Modules.Produits;
using DalvoNo.Models;

namespace DalvoNo.Modules.Stock.LigneEntrees.ImportVignettes
{
    /// <summary>
    /// Prism dialog view model: OnDialogOpened receives the parameters, RequestClose reports the OK
    /// result after saving, and OnDialogClosed ends the phone capture.
    /// </summary>
    public class ImportVignettesViewModel : BindableBase, IDialogAware
    {
        private readonly CaptureController _controller;
        private readonly CaptureViewModel _captureViewModel;
        private readonly IDialogService _dialogService;
        private readonly ProduitsRepository _produitsRepository;
        private readonly LigneEntreeRepository _ligneEntreeRepository;
        private readonly IAIService _aiService;
        /// <summary>
        /// Set from the "EntreeId" dialog parameter and passed to VignetteMaterializer.Build for
        /// every produced line.
        /// </summary>
        private int _entreeId;
        /// <summary>
        /// Stays null until the first analysis, then holds the catalog for every later analysis in
        /// this dialog's lifetime.
        /// </summary>
        private List<ProduitLite>? _produitsCache;
        /// <summary>
        /// Reviews already written by ValiderCommand, so running it again after a mid-loop failure
        /// skips lines that were already created.
        /// </summary>
        private readonly HashSet<LigneReview> _reviewsEnregistrees = new();

        /// <summary>
        /// Read through the capture view model; OnDialogOpened raises the change once capture has
        /// started so the binding picks up the code.
        /// </summary>
        public BitmapImage? QrCode => _captureViewModel?.QrCode;
        public ObservableCollection<PhotoVignette> Images { get; }
        public bool HasImages => Images.Count > 0;

        /// <summary>
        /// Defaults to true and is only overwritten when the caller passes the parameter; forwarded
        /// to VignetteMaterializer.Build.
        /// </summary>
        private bool _prixHtSuitPrixVente = true;

        private bool _isImporting;
        /// <summary>
        /// Busy flag checked by both commands to refuse re-entry, and always reset in their finally
        /// blocks.
        /// </summary>
        public bool IsImporting
        {
            get => _isImporting;
            private set => SetProperty(ref _isImporting, value);
        }

        public ObservableCollection<LigneReview> LigneReviews { get; } = new();

        private string _statusMessage = string.Empty;
        public string StatusMessage
        {
            get => _statusMessage;
            private set => SetProperty(ref _statusMessage, value);
        }

        // Result of the catalog matching pass — how many vignettes were
        // matched, are ambiguous or are unmatched.
        private MatchedVignettes? _matchedVignettes;
        public MatchedVignettes? MatchedVignettes
        {
            get => _matchedVignettes;
            // The count and summary properties derive from this value, so they are re-raised only
            // when the reference actually changes; AnalyserCommand sets null first to hide an
            // earlier summary.
            private set
            {
                if (SetProperty(ref _matchedVignettes, value))
                {
                    RaisePropertyChanged(nameof(MatchedCount));
                    RaisePropertyChanged(nameof(AmbiguousCount));
                    RaisePropertyChanged(nameof(UnmatchedCount));
                    RaisePropertyChanged(nameof(HasMatchSummary));
                }
            }
        }

        public int MatchedCount => _matchedVignettes?.MatchedCount ?? 0;
        public int AmbiguousCount => _matchedVignettes?.AmbiguousCount ?? 0;
        public int UnmatchedCount => _matchedVignettes?.UnmatchedCount ?? 0;
        public bool HasMatchSummary => _matchedVignettes is not null;

        /// <summary>
        /// Every line must have a product chosen, with Guid.Empty meaning none; an empty list also
        /// gives false. For example, three reviews with one still on Guid.Empty give false. It is
        /// re-raised on collection changes and on each line's ProduitId change.
        /// </summary>
        public bool CanValidate =>
            LigneReviews.Count > 0 &&
            LigneReviews.All(r => r.Line.ProduitId != Guid.Empty);

        /// <summary>
        /// Removes the photo only if the user answers OK in the confirmation box.
        /// </summary>
        public DelegateCommand<PhotoVignette>? RemoveImageCommand => new DelegateCommand<PhotoVignette>(image =>
        {
            if (image == null)
                return;

            _dialogService.ShowDialog("SimpleMessageBoxView", new DialogParameters
            {
                { "message", "Êtes-vous sûr de vouloir supprimer cette photo?" }
            }, result =>
            {
                if (result.Result == ButtonResult.OK)
                    Images.Remove(image);
            }, "MessageBoxView");
        });

        /// <summary>
        /// Writes the captured bytes unchanged, so the extension picked in the filter does not
        /// convert the image; the default name carries the current timestamp.
        /// </summary>
        public DelegateCommand<PhotoVignette>? SaveImageCommand => new DelegateCommand<PhotoVignette>(image =>
        {
            if (image == null)
                return;

            var saveFileDialog = new SaveFileDialog
            {
                Filter = "Image PNG|*.png|Image JPEG|*.jpg|Image Bitmap|*.bmp",
                Title = "Enregistrer l'image de la vignette",
                FileName = $"Vignette_{DateTime.Now:yyyyMMdd_HHmmss}.png"
            };

            if (saveFileDialog.ShowDialog() == true)
            {
                try
                {
                    // Any exception from the write is caught and dropped, so no message is shown
                    // on failure.
                    File.WriteAllBytes(saveFileDialog.FileName, image.Image);
                }
                catch (Exception)
                {
                }
            }
        });

        /// <summary>
        /// Passes the raw image bytes under the "Image" key; the close result is ignored.
        /// </summary>
        public DelegateCommand<PhotoVignette>? ZoomImageCommand => new DelegateCommand<PhotoVignette>(image =>
        {
            if (image == null)
                return;

            _dialogService.ShowDialog("ZoomImageView", new DialogParameters
            {
                { "Image", image.Image }
            }, _ =>
            {
            }, "MessageBoxView");
        });

        /// <summary>
        /// Asks with a cancel button, showing the photo count, and clears all photos only on OK.
        /// </summary>
        public DelegateCommand? ClearImagesCommand => new DelegateCommand(() =>
        {
            if (Images.Count == 0)
                return;

            _dialogService.ShowDialog("SimpleMessageBoxView", new DialogParameters
            {
                { "message", $"Supprimer les {Images.Count} photo(s) capturée(s) ?" },
                { "showCancel", true },
                { "title", "Vider les photos" }
            }, result =>
            {
                if (result.Result == ButtonResult.OK)
                    Images.Clear();
            }, "MessageBoxView");
        });

        /// <summary>
        /// Pipeline: AI extraction, rejection checks, confirmation for uncertain lines, case
        /// normalization, quantities, catalog load, local matching, line building, then one review
        /// per line. Any early return or exception still runs the finally block.
        /// </summary>
        public AppCommand AnalyserCommand => new(async () =>
        {
            if (Images.Count == 0 || IsImporting)
                return;

            IsImporting = true;
            MatchedVignettes = null;
            StatusMessage = "Préparation…";
            // Per-phase durations, printed to the debug output at the end of a successful run.
            var phases = new List<(string Label, long Ms)>();
            var swTotal = Stopwatch.StartNew();
            try
            {
                // Images and quantities come from one snapshot, so index i in items and in
                // quantites refers to the same photo even if capture adds images while the
                // analysis awaits.
                var photos = Images.ToList();
                var items = photos.Select(p => ImageDownscaler.CapForUpload(p.Image)).ToList();
                var quantites = photos.Select(p => p.Quantite).ToList();
                // True as soon as one photo carries a quantity, and selects the prompt variant.
                // For example, quantities [null, 3] give true and [null, null] give false.
                var quantityByPhotoCount = quantites.Any(q => q.HasValue);

                StatusMessage = "Extraction des vignettes…";
                var sw1 = Stopwatch.StartNew();
                var extract = await _aiService.AnalyzeInvoiceAsync<VignetteParseResult>(
                    VignettePrompts.Extraction(quantityByPhotoCount), items, "FactureImport");
                sw1.Stop();
                phases.Add(("1. AI extraction", sw1.ElapsedMilliseconds));

                if (!extract.IsSuccess)
                {
                    // A non-empty RawJson means the service answered but the reply failed to
                    // parse, so the parse error is shown; otherwise the parse error, or a
                    // no-answer text, is used.
                    var reason = !string.IsNullOrEmpty(extract.RawJson)
                        ? $"Réponse IA non conforme : {extract.ParseError}"
                        : extract.ParseError ?? "Le service d'IA n'a pas répondu.";
                    Notify(reason);
                    return;
                }

                var validation = extract.Parsed.Validation;
                if (!validation.IsInvoice || !validation.QualityOk)
                {
                    // The AI's own reject reason wins. Otherwise a non-invoice result gets a
                    // message naming the detected document type when there is one. Only a quality
                    // failure falls through to the retake-the-photo text.
                    var raison = !string.IsNullOrWhiteSpace(validation.RejectReason)
                        ? validation.RejectReason
                        : !validation.IsInvoice
                            ? "La photo ne montre pas de vignette produit exploitable" +
                                (string.IsNullOrWhiteSpace(validation.DocumentType)
                                    ? "."
                                    : $" (type détecté : {validation.DocumentType}).")
                            : "La qualité de la photo est insuffisante. Reprenez la photo dans de meilleures conditions.";
                    Notify($"Importation interrompue — {raison}");
                    return;
                }

                // Arrêter sur incertitude : les lignes sur lesquelles l'IA
                // n'était pas sûre bloquent l'importation tant que
                // l'utilisateur ne confirme pas vouloir continuer.
                var incertaines = extract.Parsed.LigneEntrees.Where(l => l.IsUncertain).ToList();
                if (incertaines.Count > 0)
                {
                    StatusMessage = "En attente de confirmation utilisateur…";
                    // At most ten uncertain lines are listed. For example, 13 uncertain lines show
                    // ten bullets followed by "… et 3 autres".
                    var details = string.Join("\n", incertaines.Take(10).Select(l =>
                        $"  • {(string.IsNullOrWhiteSpace(l.NomCommercial) ? "(produit non identifié)" : l.NomCommercial)}" +
                        $" — {(string.IsNullOrWhiteSpace(l.UncertaintyReason) ? "détails ambigus" : l.UncertaintyReason)}"));
                    if (incertaines.Count > 10)
                        details += $"\n  … et {incertaines.Count - 10} autres";

                    var avertissement = $"L'IA n'est pas sûre de {incertaines.Count} vignette(s) :\n\n{details}\n\n" +
                        "Reprenez une photo plus nette de ces produits, ou continuez l'import en l'état si vous comptez corriger ces lignes manuellement.";

                    // Prism's ShowDialog is modal, so the callback has set result before the check
                    // below. Cancelling or closing the box leaves a value other than OK and aborts
                    // the import.
                    var result = ButtonResult.None;
                    _dialogService.ShowDialog("SimpleMessageBoxView", new DialogParameters
                    {
                        { "message", avertissement },
                        { "buttonText", "Continuer quand même" },
                        { "showCancel", true },
                        { "title", "Lignes incertaines" }
                    }, r => result = r.Result, "MessageBoxView");
                    if (result != ButtonResult.OK)
                    {
                        Notify("Importation interrompue — reprenez les photos des produits incertains, puis relancez l'analyse.");
                        return;
                    }
                }

                // La casse ne doit jamais empêcher le rapprochement.
                extract.Parsed.NormaliserCasse();

                // Receives the per-photo quantities in the same photo order as the images sent for
                // extraction.
                VignetteQuantites.Appliquer(extract.Parsed.LigneEntrees, quantites);

                StatusMessage = "Chargement du catalogue…";
                var swCatalog = Stopwatch.StartNew();
                var produits = await EnsureCatalogLoadedAsync();
                swCatalog.Stop();
                // The phase label records the catalog size, so slow runs can be told apart from
                // large catalogs.
                phases.Add(($"2. catalog load ({produits.Count} P)", swCatalog.ElapsedMilliseconds));

                StatusMessage = "Vérification des correspondances…";
                var swMatch = Stopwatch.StartNew();
                // Assigning here raises the matched, ambiguous and unmatched counts for the
                // summary panel.
                MatchedVignettes = VignetteMatcher.Match(extract.Parsed, produits);
                swMatch.Stop();
                phases.Add(("3. local matcher", swMatch.ElapsedMilliseconds));

                StatusMessage = "Finalisation…";
                // The loop below reads MatchedVignettes.Lines[i] for each design[i], so Build must
                // not return more lines than there are matches.
                var design = VignetteMaterializer.Build(
                    MatchedVignettes, _entreeId, _prixHtSuitPrixVente);

                // Sorted once with a current-culture, case-insensitive order and shared as the
                // product choice list by every review.
                var comboProduits = produits
                    .OrderBy(p => p.NomCommercial, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();

                // Clearing and re-adding raise CanValidate through the CollectionChanged handler
                // wired in the constructor.
                LigneReviews.Clear();
                for (int i = 0; i < design.Count; i++)
                {
                    var match = MatchedVignettes.Lines[i];
                    // Lets CanValidate turn true as soon as the user picks a product for the last
                    // unassigned line.
                    design[i].PropertyChanged += (_, e) =>
                    {
                        if (e.PropertyName == nameof(LigneEntreeSet.ProduitId))
                            RaisePropertyChanged(nameof(CanValidate));
                    };

                    LigneReviews.Add(new LigneReview(
                        design[i],
                        match.Status,
                        match.Candidates,
                        match.Source.DesignationComplete,
                        comboProduits,
                        DecrireLecture(match),
                        null,
                        false));
                }

                // Raised once more after every line is added, because the handlers fire during the
                // loop, while the list is still partial.
                RaisePropertyChanged(nameof(CanValidate));

                // Stopped before Notify, so the reported time excludes how long the user leaves
                // the summary open.
                swTotal.Stop();
                PrintTimings(phases, swTotal.ElapsedMilliseconds);

                // Seconds are shown with one decimal, so 4321 ms is written as 4.3s using the
                // current culture's separator. The D.E. and price notes are appended after the
                // counts.
                Notify($"{MatchedVignettes.Lines.Count} vignette(s) analysée(s) en {swTotal.ElapsedMilliseconds / 1000.0:F1}s " +
                       $"({MatchedVignettes.MatchedCount} matchées, {MatchedVignettes.AmbiguousCount} ambiguës, " +
                       $"{MatchedVignettes.UnmatchedCount} non matchées)." +
                       ResumeLectureDe(MatchedVignettes) +
                       ResumePrixIncoherents(MatchedVignettes));
            }
            catch (Exception ex)
            {
                // Any failure in the pipeline becomes a message box. The finally block still
                // clears the busy flag and status.
                Notify($"Échec de l'analyse des vignettes : {ex.Message}");
            }
            finally
            {
                IsImporting = false;
                StatusMessage = string.Empty;
            }
        });

        /// <summary>
        /// Saves each review's line, runs the inventory step for created lines, then closes the
        /// dialog with OK.
        /// </summary>
        public AppCommand ValiderCommand => new(async () =>
        {
            if (!CanValidate || IsImporting)
                return;

            IsImporting = true;
            StatusMessage = "Enregistrement des lignes…";
            try
            {
                foreach (var review in LigneReviews)
                {
                    // Skips lines saved by an earlier attempt that failed part way.
                    if (_reviewsEnregistrees.Contains(review))
                        continue;
                    var created = await _ligneEntreeRepository.ValiderNouveauAsync(review.Line);
                    // Recorded right after creation and before the inventory call, so a failure in
                    // that call does not cause a duplicate line on retry.
                    _reviewsEnregistrees.Add(review);
                    // A null result or an Id of 0 skips the inventory step, since the lifted
                    // comparison is false.
                    if (created?.Id > 0)
                        await _ligneEntreeRepository.MarquerCompteSiInventaireOuvertAsync(created.Id);
                }
                // The dialog closes only after the whole loop succeeds; on an exception it stays
                // open with the reviews intact.
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
            }
            catch (Exception ex)
            {
                Notify($"Échec de l'enregistrement des lignes : {ex.Message}");
            }
            finally
            {
                IsImporting = false;
                StatusMessage = string.Empty;
            }
        });

        // Shows what was actually read on the vignette, because the matching
        // depends on it and the user cannot otherwise tell a D.E.-matched line
        // from an assumed one. One short sentence per fact.
        private static string DecrireLecture(VignetteLineMatch match)
        {
            // Builds the reading explanation shown with each line, one fact per line: the D.E.
            // status first, then the barcode and lab if read, then prices, the match outcome and
            // finally the raw text.
            var lignes = new List<string>();
            lignes.Add(string.IsNullOrWhiteSpace(match.Source.NumeroEnregistrement)
                ? "D.E. non lu sur la vignette"
                : $"D.E. lu : {match.Source.NumeroEnregistrement}");

            if (!string.IsNullOrWhiteSpace(match.Source.CodeBarre))
                lignes.Add($"Code-barres : {match.Source.CodeBarre}");
            if (!string.IsNullOrWhiteSpace(match.Source.Laboratoire))
                lignes.Add($"Labo : {match.Source.Laboratoire}");

            lignes.Add(DecrirePrix(match.Source));

            // Matched lines name the field that identified them. Ambiguous lines say whether the
            // D.E. itself is shared by several products. Any other status falls to the default
            // branch, which advises reframing when no D.E. was read.
            lignes.Add(match.Status switch
            {
                MatchStatus.Matched => match.MatchedBy switch
                {
                    MatchedBy.NumeroEnregistrement => "Produit identifié par le D.E.",
                    MatchedBy.CodeBarre => "Produit identifié par le code-barres",
                    MatchedBy.Designation => "Produit identifié par la désignation",
                    _ => "Produit identifié",
                },
                MatchStatus.Ambiguous => match.MatchedBy == MatchedBy.NumeroEnregistrement
                    ? $"D.E. porté par {match.Candidates.Count} produits du catalogue — à départager"
                    : $"{match.Candidates.Count} produits possibles — à départager",
                _ => string.IsNullOrWhiteSpace(match.Source.NumeroEnregistrement)
                    ? "Aucun produit trouvé — reprenez la photo en cadrant le D.E."
                    : "Aucun produit du catalogue ne porte ce D.E.",
            });

            // The raw OCR string lets the user check the read against the photo.
            if (!string.IsNullOrWhiteSpace(match.Source.TexteBrut))
                lignes.Add($"Lu sur la vignette : {match.Source.TexteBrut}");

            // Joined with newlines, so the review shows each fact on its own row.
            return string.Join("\n", lignes);
        }

        private static string DecrirePrix(LigneVignetteDraft src)
        {
            // Only strictly positive prices count as read; zero or negative values are left out of
            // the list.
            var connus = new List<string>();
            if (src.Ppa > 0) connus.Add($"PPA {src.Ppa:N2}");
            if (src.Shp > 0) connus.Add($"SHP {src.Shp:N2}");
            if (src.PrixVente > 0) connus.Add($"Prix de vente {src.PrixVente:N2}");

            // With no price read there is nothing to reconcile, so the user is asked to type
            // prices in the grid.
            if (connus.Count == 0)
                return "Aucun prix lu sur la vignette — à saisir dans la grille.";

            // Non-destructive: if what was read is incoherent, leave it as read
            // and say so rather than invent a value.
            var prix = VignettePriceReconciler.Reconcile(src.Ppa, src.Shp, src.PrixVente);
            var ligne = $"Prix lus : {string.Join(" · ", connus)}";
            // For example, PPA 100, SHP 20 and a printed price of 130 give PPA + SHP = 120.00
            // against 130.00 when the reconciler flags them as incoherent. Amounts use the N2
            // format of the current culture.
            return prix.IsCoherent
                ? $"{ligne}\nRetenu : PPA {prix.Ppa:N2} + SHP {prix.Shp:N2} = {prix.PrixVente:N2}"
                : $"{ligne}\n⚠ Incohérent : PPA + SHP = {prix.Ppa + prix.Shp:N2}, " +
                  $"mais la vignette annonce {prix.PrixVente:N2}. Valeurs laissées telles quelles — vérifiez la ligne.";
        }

        /// <summary>
        /// Appends a note on D.E. reading to the analysis summary, and nothing when no line was
        /// extracted.
        /// </summary>
        private static string ResumeLectureDe(MatchedVignettes match)
        {
            if (match.Lines.Count == 0)
                return string.Empty;

            // Every line lacks a D.E., so the long advice on where to frame it is given. For
            // example, 4 lines with SansDeCount 4 reach this branch, and 4 lines with SansDeCount
            // 1 reach the next one.
            if (match.SansDeCount == match.Lines.Count)
                return "\n\nAucun D.E. (décision d'enregistrement) n'a pu être lu sur les photos : " +
                       "l'identification s'est faite sur la désignation seule, ce qui est moins sûr. " +
                       "Cadrez le D.E. — souvent en haut à droite de la vignette, près du code-barres.";

            if (match.SansDeCount > 0)
                return $"\n\n{match.SansDeCount} vignette(s) sans D.E. lisible — identifiées sur la désignation seule.";

            // Reached only when SansDeCount is 0, and reports ParDeCount.
            return $"\n\n{match.ParDeCount} identifiée(s) par le D.E.";
        }

        private static string ResumePrixIncoherents(MatchedVignettes match)
        {
            // Checks the prices as read from the source, not the materialized line values, with
            // the same reconciler as DecrirePrix so both messages agree.
            var nb = match.Lines.Count(l =>
                !VignettePriceReconciler.Reconcile(l.Source.Ppa, l.Source.Shp, l.Source.PrixVente).IsCoherent);

            return nb == 0
                ? string.Empty
                : $"\n\n⚠ {nb} vignette(s) où PPA + SHP ne retombe pas sur le prix de vente imprimé — " +
                  "les valeurs sont laissées telles que lues, vérifiez ces lignes avant de valider.";
        }

        // Fetched once and reused.
        private async Task<List<ProduitLite>> EnsureCatalogLoadedAsync()
        {
            // Loads only while the cache is null, so catalog changes made after the first analysis
            // are not seen until a new dialog instance.
            _produitsCache ??= await _produitsRepository.GetProduitLitesAsync();
            return _produitsCache;
        }

        /// <summary>
        /// Modal message box whose answer is ignored, used for every outcome and error report.
        /// </summary>
        private void Notify(string message)
        {
            _dialogService.ShowDialog("SimpleMessageBoxView", new DialogParameters
            {
                { "message", message }
            }, _ => { }, "MessageBoxView");
        }

        private static void PrintTimings(IReadOnlyList<(string Label, long Ms)> phases, long totalMs)
        {
            // Debug.WriteLine is compiled only into DEBUG builds, so release builds print nothing.
            Debug.WriteLine($"[VignettesImport] timings (ms): {string.Join(", ", phases.Select(p => $"{p.Label}={p.Ms}"))}   TOTAL={totalMs}");
        }

        public string Title => "Importation de vignettes";

        public event Action<IDialogResult>? RequestClose;
        public bool CanCloseDialog() => true;
        /// <summary>
        /// Stops the phone capture started in OnDialogOpened, whichever way the dialog closes.
        /// </summary>
        public void OnDialogClosed() => _controller.Stop();

        /// <summary>
        /// async void because IDialogAware fixes the signature; exceptions thrown after the await
        /// are not observed by the caller.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            _entreeId = parameters.GetValue<int>("EntreeId");
            // A missing parameter keeps the true default instead of the
            // `false` that GetValue<bool> would have written over it.
            if (parameters.ContainsKey("PrixHtSuitPrixVente"))
                _prixHtSuitPrixVente = parameters.GetValue<bool>("PrixHtSuitPrixVente");
            // QrCode is re-raised after capture has started so the view reads the code produced by
            // the start.
            await CapturePhoneGuard.StartSafeAsync(_captureViewModel);
            RaisePropertyChanged(nameof(QrCode));
        }

        public ImportVignettesViewModel(
            ProduitsRepository produitsRepository,
            LigneEntreeRepository ligneEntreeRepository,
            IDialogService dialogService,
            IAIService aiService)
        {
            _produitsRepository = produitsRepository;
            _ligneEntreeRepository = ligneEntreeRepository;
            _dialogService = dialogService;
            _aiService = aiService;
            Images = new ObservableCollection<PhotoVignette>();
            // HasImages is computed, so it has to be announced on every add, removal or clear.
            Images.CollectionChanged += (_, _) => RaisePropertyChanged(nameof(HasImages));
            LigneReviews.CollectionChanged += (_, _) => RaisePropertyChanged(nameof(CanValidate));

            // The camera service, controller and capture view model belong to this view model
            // alone and are built once per dialog instance.
            var service = new PhoneCameraService(8090, "Scan vignette",
                "Photographiez chaque produit puis indiquez sa quantité.",
                0, 0, true);
            _controller = new CaptureController(service);
            _captureViewModel = new CaptureViewModel(_controller);
            // Pairs each received image with the quantity at the same index. For example, 3 images
            // with 2 quantities leave the third photo's quantity null.
            _captureViewModel.ImagesReady += (s, e) =>
            {
                for (int i = 0; i < e.Images.Count; i++)
                    Images.Add(new PhotoVignette(e.Images[i], i < e.Quantites.Count ? e.Quantites[i] : null));
            };
        }
    }
}

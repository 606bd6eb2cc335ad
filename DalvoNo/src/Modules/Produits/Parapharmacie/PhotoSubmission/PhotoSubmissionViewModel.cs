/*
 * Queues product photos, sends them to a server endpoint for AI analysis, and lets the user
 * confirm a product the server created by syncing it into the local database. Photos come either
 * from a phone capture session raised through CaptureViewModel.ImagesReady or from the clipboard;
 * each is resized and wrapped in a PhotoSubmissionItem added to Items. Processing gets a JWT once,
 * caches it in _jwtToken, then posts every pending photo in one multipart call and maps the
 * returned per-item arrays back onto the queue, splitting an item when several products come back.
 * Confirming runs ParapharmacieSyncChain through ISyncCoordinator, rewrites the product name
 * locally, and calls the optional onProductSaved callback. Command availability is kept current
 * through IsProcessingAny, Status changes on the selected item, and collection changes.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.PhoneCapture;
using DalvoNo.Infrastructure.Media;
using DalvoNo.Infrastructure.Text;
using DalvoNo.Modules.Sync;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media.Imaging;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using DalvoNo.Models;
using DalvoNo.Models.SyncMirror;
using Microsoft.EntityFrameworkCore;
using DalvoNo.AI.Services;
using System.Windows.Input;

namespace DalvoNo.Modules.Produits.Parapharmacie.PhotoSubmission
{
    public class PhotoSubmissionViewModel : BindableBase, IClosableDialogAware
    {
        /// <summary>
        /// Port handed to PhoneCameraService when the dialog opens.
        /// </summary>
        private const int PhonePort = 8095;

        /// <summary>
        /// Read once from settings in the constructor. Each endpoint URL trims a trailing '/' from
        /// _apiBase first, so a base with or without the slash gives the same path.
        /// </summary>
        private readonly string _apiBase;
        private readonly string _username;
        private readonly string _password;
        private readonly ISyncCoordinator _syncCoordinator;
        /// <summary>
        /// Each call yields a new context, which NormalizeCommittedProductNameAsync disposes
        /// through its using.
        /// </summary>
        private readonly Func<DbContext> _dbContextFactory;

        // Supplied through the dialog parameters so the caller can refresh itself after a
        // product is fully confirmed. Left null if not provided.
        private Action? _onProductSaved;

        /// <summary>
        /// Whatever item is held here also has OnSelectedItemPropertyChanged attached to its
        /// PropertyChanged; the setter moves that subscription.
        /// </summary>
        private PhotoSubmissionItem? _selectedItem;

        private bool _hasItems;

        /// <summary>
        /// Both are created in OnDialogOpened and stay null before that, which is why
        /// OnDialogClosed uses a null-conditional Stop.
        /// </summary>
        private CaptureController? _captureController;
        private CaptureViewModel? _captureVm;
        private BitmapImage? _captureQrCode;
        /// <summary>
        /// True while a process-all or single-item run is in flight; ProcessAllCommand and
        /// ProcessItemCommand both check it, so two provision calls cannot start at once from the
        /// UI.
        /// </summary>
        private bool _isProcessingAny;

        /// <summary>
        /// Set only by EnsureAuthenticatedAsync and not reset anywhere in this class, so once
        /// obtained it is reused for every later provision call.
        /// </summary>
        private string? _jwtToken;

        public string Title => "Soumission photo";

        public event Action<IDialogResult>? RequestClose;

        public bool CanCloseDialog() => true;

        /// <summary>
        /// Ends the phone capture session when the dialog goes away; does nothing if the controller
        /// was never built.
        /// </summary>
        public void OnDialogClosed() => _captureController?.Stop();

        /// <summary>
        /// The dialog interface returns void, so this is async void. Only StartAsync and the QR
        /// assignment sit inside the try, so the capture objects and the ImagesReady handler exist
        /// even when the phone link fails.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            // A missing or differently typed "onProductSaved" parameter leaves _onProductSaved
            // null, and confirmation then skips the callback.
            if (parameters.TryGetValue<Action>("onProductSaved", out var cb))
            {
                _onProductSaved = cb;
            }

            var cameraService = new PhoneCameraService(PhonePort, "Parapharmacies", "Vérifiez vos photos, puis envoyez-les au PC.");
            _captureController = new CaptureController(cameraService);
            _captureVm = new CaptureViewModel(_captureController);

            // Queue changes are marshalled onto the application dispatcher, so Items and
            // SelectedItem, which the view binds to, are only changed there.
            _captureVm.ImagesReady += (_, e) =>
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // An empty batch is dropped, so no photo-less item ever enters the queue.
                    if (e.Images.Count == 0) return;
                    // All images of one event become a single queue item, each image passed
                    // through ImageResizer.ResizeToMax.
                    var resized = e.Images.Select(b => ImageResizer.ResizeToMax(b));
                    Enqueue(new PhotoSubmissionItem(resized));
                });
            };

            try
            {
                await _captureVm.StartAsync();
                // The QR code is read only after StartAsync completes; on failure it is forced to
                // null below.
                CaptureQrCode = _captureVm.QrCode;
            }
            catch (Exception ex)
            {
                // No connection details / no phone reachable on this PC — paste and
                // manual entry keep working, so show a status and fall back to no QR code.
                CaptureQrCode = null;
                GlobalStatus = $"Capture par téléphone indisponible sur ce poste — vous pouvez saisir le produit manuellement. ({ex.Message})";
            }
        }

        // Header commands (not bound to a specific item)
        public DelegateCommand ProcessAllCommand { get; }
        public DelegateCommand ClearDoneCommand { get; }

        // Per-item / bulk commands
        public DelegateCommand<PhotoSubmissionItem> ProcessItemCommand { get; }
        public DelegateCommand<PhotoSubmissionItem> ConfirmItemCommand { get; }
        public DelegateCommand<PhotoSubmissionItem> RemoveItemCommand { get; }
        public DelegateCommand PasteImageCommand { get; }

        public ICommand CloseCommand { get; }

        // ── Queue ──

        public ObservableCollection<PhotoSubmissionItem> Items { get; } = [];

        /// <summary>
        /// When the selection changes, the PropertyChanged subscription moves from the old item to
        /// the new one, so only the selected item's Status changes refresh the per-item commands.
        /// HasSelection is raised by hand because it is computed.
        /// </summary>
        public PhotoSubmissionItem? SelectedItem
        {
            get => _selectedItem;
            set
            {
                var previous = _selectedItem;
                // SetProperty returns false when the same item is set again, which keeps the
                // handler from being attached twice.
                if (SetProperty(ref _selectedItem, value))
                {
                    if (previous != null)
                        previous.PropertyChanged -= OnSelectedItemPropertyChanged;
                    if (value != null)
                        value.PropertyChanged += OnSelectedItemPropertyChanged;

                    RaisePropertyChanged(nameof(HasSelection));
                    ProcessItemCommand.RaiseCanExecuteChanged();
                    ConfirmItemCommand.RaiseCanExecuteChanged();
                    RemoveItemCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public bool HasSelection => SelectedItem != null;

        /// <summary>
        /// Kept in step by the Items.CollectionChanged handler set up in the constructor.
        /// </summary>
        public bool HasItems
        {
            get => _hasItems;
            private set => SetProperty(ref _hasItems, value);
        }

        public BitmapImage? CaptureQrCode
        {
            get => _captureQrCode;
            private set => SetProperty(ref _captureQrCode, value);
        }

        public bool IsProcessingAny
        {
            get => _isProcessingAny;
            private set
            {
                // Only ProcessAllCommand is refreshed here; the per-item commands are refreshed
                // explicitly in the finally blocks of the processing methods.
                if (SetProperty(ref _isProcessingAny, value))
                    ProcessAllCommand.RaiseCanExecuteChanged();
            }
        }

        private string _globalStatus = "";
        public string GlobalStatus
        {
            get => _globalStatus;
            private set => SetProperty(ref _globalStatus, value);
        }

        public PhotoSubmissionViewModel(ISyncCoordinator syncCoordinator, Func<DbContext> dbContextFactory)
        {
            _syncCoordinator = syncCoordinator;
            _dbContextFactory = dbContextFactory;

            // Settings are loaded once; the API URL and credentials used by this instance do not
            // follow later changes to the settings.
            var settings = DalvoNo.Setup.SettingsService.Load();
            _apiBase = settings.SyncApiUrl;

            var (username, password) = (settings.SyncApiUsername, settings.SyncApiPassword);
            _username = username;
            _password = password;

            // Disabled while any run is in flight, re-enabled through the IsProcessingAny setter.
            ProcessAllCommand = new DelegateCommand(
                async () => await ExecuteProcessAllAsync(),
                () => !IsProcessingAny);

            ClearDoneCommand = new DelegateCommand(ExecuteClearDone);

            // Needs a pending item and no run in progress; a null command parameter makes the
            // check false.
            ProcessItemCommand = new DelegateCommand<PhotoSubmissionItem>(
                async item => await ExecuteProcessItemAsync(item),
                item => item?.IsPending == true && !IsProcessingAny);

            ConfirmItemCommand = new DelegateCommand<PhotoSubmissionItem>(
                ExecuteConfirmItem,
                item => item?.CanConfirm == true);

            // An item can be removed in any state except while it is being processed.
            RemoveItemCommand = new DelegateCommand<PhotoSubmissionItem>(
                ExecuteRemoveItem,
                item => item != null && !item.IsProcessing);

            PasteImageCommand = new DelegateCommand(ExecutePasteImage);

            CloseCommand = new DelegateCommand(() =>
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK)));

            // Fires for every add, insert and remove, including the extra products that
            // ParseBatchProvisionResponse inserts, so HasItems and ProcessAllCommand follow them
            // too.
            Items.CollectionChanged += (_, _) =>
            {
                HasItems = Items.Count > 0;
                ProcessAllCommand.RaiseCanExecuteChanged();
            };
        }

        /// <summary>
        /// Entity types given to SyncNowAsync in this order when an item is confirmed. Only the
        /// ParapharmacieSet result must be true; any other type reporting false is listed to the
        /// user as still pending.
        /// </summary>
        private static readonly Type[] ParapharmacieSyncChain = new[]
        {
            typeof(Fabricant),
            typeof(Forme),
            typeof(Categorie),
            typeof(AttributDefinition),
            typeof(CategorieAttribut),
            typeof(ProduitSet),
            typeof(ParapharmacieSet),
            typeof(ParapharmacieAttributValeur),
        };

        /// <summary>
        /// Writes the item's normalized name over NomCommercial of the local product row. It is
        /// skipped for a blank name, saves only when the value differs, and swallows any error so
        /// confirmation still reports success.
        /// </summary>
        private async Task NormalizeCommittedProductNameAsync(Guid produitId, string normalizedName)
        {
            if (string.IsNullOrWhiteSpace(normalizedName)) return;
            try
            {
                using var context = _dbContextFactory();
                var entity = await context.Set<ParapharmacieSet>().FirstOrDefaultAsync(p => p.Id == produitId);
                if (entity != null && entity.NomCommercial != normalizedName)
                {
                    entity.NomCommercial = normalizedName;
                    await context.SaveChangesAsync();
                }
            }
            catch { /* best-effort, same as ProductDeliveryService.EnsureNomMajusculeAsync */ }
        }

        /// <summary>
        /// Requires a CommittedProductId from the server; an item without one returns at once.
        /// Setting Processing first disables the confirm and remove buttons for this item while the
        /// sync runs, when it is the selected item.
        /// </summary>
        private async void ExecuteConfirmItem(PhotoSubmissionItem? item)
        {
            if (item?.CommittedProductId == null) return;
            item.Status = SubmissionItemStatus.Processing;
            item.StatusMessage = "Synchronisation depuis le serveur…";

            try
            {
                // Thrown errors here land in the catch below and mark the item Failed with the
                // message.
                if (!_syncCoordinator.IsReady)
                    throw new InvalidOperationException("Le service de synchronisation n'est pas encore prêt. Réessayez dans un instant.");

                var chainResults = await _syncCoordinator.SyncNowAsync(ParapharmacieSyncChain);
                // A missing entry and an explicit false for ParapharmacieSet are treated the same:
                // the item fails.
                if (!chainResults.TryGetValue(typeof(ParapharmacieSet), out var productSynced) || !productSynced)
                    throw new InvalidOperationException("La synchronisation du produit a échoué.");

                // Types that reported false, by name; for example, if Forme and Categorie returned
                // false, the messages end with "Forme, Categorie".
                var deferred = chainResults.Where(kv => !kv.Value).Select(kv => kv.Key.Name).ToList();

                // Normalize ONLY after the product row is confirmed present locally — otherwise
                // the lookup silently matches nothing and never retries.
                await NormalizeCommittedProductNameAsync(item.CommittedProductId.Value, item.NomCommercial);

                item.Status = SubmissionItemStatus.Confirmed;
                item.StatusMessage = deferred.Count == 0
                    ? "Synchronisé depuis le serveur."
                    : $"Produit synchronisé (en attente: {string.Join(", ", deferred)}).";
                GlobalStatus = deferred.Count == 0
                    ? "Produit synchronisé depuis la base serveur."
                    : $"Produit synchronisé. Synchronisation partielle: {string.Join(", ", deferred)}.";
                // Called only after a successful sync, never on failure.
                _onProductSaved?.Invoke();
            }
            catch (Exception ex)
            {
                item.Status = SubmissionItemStatus.Failed;
                item.StatusMessage = $"Erreur: {ex.Message}";
                GlobalStatus = $"Erreur lors de la synchronisation: {ex.Message}";
            }
            finally
            {
                // Run on every path because the item may not be the selected one, and then its
                // Status change would not refresh the command through
                // OnSelectedItemPropertyChanged.
                ConfirmItemCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// The first queued item becomes selected when nothing is; an existing selection is kept.
        /// </summary>
        private void Enqueue(PhotoSubmissionItem item)
        {
            Items.Add(item);
            SelectedItem ??= item;
        }

        private void ExecutePasteImage()
        {
            if (!Clipboard.ContainsImage())
            {
                GlobalStatus = "Le presse-papiers ne contient pas d'image.";
                return;
            }
            try
            {
                var bitmapSource = Clipboard.GetImage();
                if (bitmapSource == null)
                {
                    GlobalStatus = "Impossible de lire l'image du presse-papiers.";
                    return;
                }

                // The clipboard bitmap is encoded to PNG bytes so it follows the same byte-array
                // and resize path as phone photos, giving a one-photo item.
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmapSource));
                using var ms = new MemoryStream();
                encoder.Save(ms);
                Enqueue(new PhotoSubmissionItem(ImageResizer.ResizeToMax(ms.ToArray())));
                GlobalStatus = "Image collée ajoutée à la file.";
            }
            catch (Exception ex)
            {
                GlobalStatus = $"Erreur lors du collage de l'image : {ex.Message}";
            }
        }

        private void ExecuteRemoveItem(PhotoSubmissionItem? item)
        {
            if (item == null)
            {
                return;
            }

            // Clearing the selection first runs the setter, which detaches the PropertyChanged
            // handler before the item leaves the queue.
            if (ReferenceEquals(SelectedItem, item))
            {
                SelectedItem = null;
            }

            Items.Remove(item);
        }

        private void ExecuteClearDone()
        {
            // Walking backwards keeps RemoveAt from shifting items that have not been checked yet.
            for (int i = Items.Count - 1; i >= 0; i--)
            {
                if (Items[i].IsDone)
                {
                    Items.RemoveAt(i);
                }
            }
            // The selected item, if done, was just removed; selection moves to the first remaining
            // item or to null, which also detaches its handler.
            if (SelectedItem?.IsDone == true)
            {
                SelectedItem = Items.Count > 0 ? Items[0] : null;
            }
        }

        private void OnSelectedItemPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only Status changes affect command availability, so every other property change is
            // ignored.
            if (e.PropertyName != nameof(PhotoSubmissionItem.Status)) return;

            ProcessItemCommand.RaiseCanExecuteChanged();
            ConfirmItemCommand.RaiseCanExecuteChanged();
            RemoveItemCommand.RaiseCanExecuteChanged();
        }

        // ── Process all pending ──

        private async Task ExecuteProcessAllAsync()
        {
            // Set before the try so the finally always clears it, including on the early return
            // for an empty queue.
            IsProcessingAny = true;
            // Snapshot of pending items; photos queued while the request runs are not part of this
            // batch.
            var pending = Items.Where(i => i.IsPending).ToList();

            try
            {
                if (pending.Count == 0)
                {
                    GlobalStatus = "Aucun élément en attente.";
                    return;
                }

                // An authentication failure happens before any item is switched to Processing, so
                // those items stay pending and only GlobalStatus shows the error.
                await EnsureAuthenticatedAsync();

                foreach (var item in pending)
                {
                    item.Status = SubmissionItemStatus.Processing;
                    item.StatusMessage = "En attente d'analyse…";
                    // Results from a previous attempt are cleared so rows from two runs cannot
                    // mix.
                    item.Attributs.Clear();
                    item.UncoveredTokens.Clear();
                }

                GlobalStatus = $"Analyse de {pending.Count} produit(s) en un seul appel IA…";

                await ProvisionBatchAsync(pending);

                // Both counts cover the whole queue, including items finished in earlier runs and
                // extras split off in this run, while pending.Count is only the number of photos
                // sent now.
                var ok = Items.Count(i => i.IsApproved || i.IsDuplicate);
                var done = Items.Count(i => i.IsDone);
                GlobalStatus = $"{ok}/{done} produit(s) validé(s) (sur {pending.Count} photo(s)).";
            }
            catch (Exception ex)
            {
                GlobalStatus = $"Erreur: {MessageErreur(ex)}";
                // Only items still in Processing are failed; any item whose result was already
                // applied before the exception keeps it.
                foreach (var item in pending.Where(i => i.IsProcessing))
                {
                    item.Status = SubmissionItemStatus.Failed;
                    item.StatusMessage = $"Erreur: {MessageErreur(ex)}";
                }
            }
            finally
            {
                IsProcessingAny = false;
                ProcessItemCommand.RaiseCanExecuteChanged();
                ConfirmItemCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Sends one item as a one-element batch. Unlike the process-all path, an authentication
        /// failure here marks the item Failed as well.
        /// </summary>
        private async Task ExecuteProcessItemAsync(PhotoSubmissionItem item)
        {
            if (item == null)
            {
                return;
            }

            IsProcessingAny = true;

            try
            {
                await EnsureAuthenticatedAsync();

                item.Status = SubmissionItemStatus.Processing;
                item.StatusMessage = "Analyse de l'image…";
                item.Attributs.Clear();
                item.UncoveredTokens.Clear();
                await ProvisionBatchAsync([item]);
            }
            catch (Exception ex)
            {
                item.Status = SubmissionItemStatus.Failed;
                item.StatusMessage = $"Erreur: {MessageErreur(ex)}";
                GlobalStatus = item.StatusMessage;
            }
            finally
            {
                IsProcessingAny = false;
                ProcessItemCommand.RaiseCanExecuteChanged();
                ConfirmItemCommand.RaiseCanExecuteChanged();
            }
        }

        // ── Auth ──

        private async Task EnsureAuthenticatedAsync()
        {
            // A cached token is reused without any network call.
            if (!string.IsNullOrEmpty(_jwtToken))
            {
                return;
            }

            // Missing credentials stop processing with a message naming the settings keys to fill.
            if (string.IsNullOrWhiteSpace(_username) || string.IsNullOrWhiteSpace(_password))
            {
                throw new InvalidOperationException(
                    "Les identifiants Sync API ne sont pas configurés (SyncApiUsername / SyncApiPassword manquants dans connection.json).");
            }

            using var client = new HttpClient();
            using var response = await ProxyHttpRetry.PostAsync(client, _apiBase.TrimEnd('/') + "/api/auth/token",
                () => JsonContent.Create(new { username = _username, password = _password }));

            if (!response.IsSuccessStatusCode)
            {
                var err = await response.Content.ReadAsStringAsync();
                // The status code and the server's body both go into the message, which reaches
                // the user via MessageErreur.
                throw new HttpRequestException($"Auth {(int)response.StatusCode}: {err}");
            }

            var body = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(body);
            // GetProperty throws when "token" is absent; a JSON null leaves _jwtToken null, so the
            // next call tries to authenticate again.
            _jwtToken = doc.RootElement.GetProperty("token").GetString();
        }

        // ── Provision via IA (server-side) ──

        private async Task ProvisionBatchAsync(IList<PhotoSubmissionItem> items)
        {
            // Carries the bearer token and the three-minute timeout set in BuildAuthClient.
            using var client = BuildAuthClient();
            using var response = await ProxyHttpRetry.PostAsync(client, _apiBase.TrimEnd('/') + "/api/v1/taxonomy/provision-batch",
                () =>
                {
                    var content = new MultipartFormDataContent();
                    // The form field name carries the item's position in the list: items with two
                    // and one photos give parts product_0, product_0 and product_1. That same
                    // position is used when reading results[i] back.
                    for (int p = 0; p < items.Count; p++)
                    {
                        foreach (var bytes in items[p].Photos)
                        {
                            var image = new ByteArrayContent(bytes);
                            image.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
                            content.Add(image, $"product_{p}", "photo.jpg");
                        }
                    }

                    return content;
                });

            // The body is read before the status check so a failing response can include it in the
            // exception.
            var json = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"Provision-batch {(int)response.StatusCode}: {json}");
            }

            ParseBatchProvisionResponse(items, json);
        }

        // The server may return several products for one submitted item. Those are split
        // into their own queue entries right after the source, each carrying the same source
        // photos so the user can fix or delete the entry.
        private void ParseBatchProvisionResponse(IList<PhotoSubmissionItem> submittedItems, string json)
        {
            using var doc = JsonDocument.Parse(json);

            // A response that is not an array is treated as one result for the first submitted
            // item only.
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
            {
                if (submittedItems.Count > 0)
                {
                    ParseProvisionResponse(submittedItems[0], json);
                    ApplyStatusMessage(submittedItems[0]);
                }
                return;
            }

            var results = doc.RootElement.EnumerateArray().ToList();

            for (int i = 0; i < submittedItems.Count; i++)
            {
                var item = submittedItems[i];
                // When the server returns fewer result arrays than items sent, each item without
                // one is failed.
                if (i >= results.Count)
                {
                    item.Status = SubmissionItemStatus.Failed;
                    item.StatusMessage = "Aucun résultat reçu du serveur.";
                    continue;
                }

                var resultArray = results[i];
                if (resultArray.ValueKind != JsonValueKind.Array)
                {
                    item.Status = SubmissionItemStatus.Failed;
                    item.StatusMessage = "Format de réponse inattendu.";
                    continue;
                }

                var products = resultArray.EnumerateArray().ToList();
                if (products.Count == 0)
                {
                    item.Status = SubmissionItemStatus.Failed;
                    item.StatusMessage = "Aucun produit détecté.";
                    continue;
                }

                // The first detected product is written onto the submitted item itself.
                ParseProvisionResponse(item, products[0].GetRawText());
                ApplyStatusMessage(item);

                // Extra products go right after the source item, in the server's order: with the
                // source at index 3 and three products, the extras are inserted at 4 and 5. The
                // bounds check falls back to appending.
                int sourceIndex = Items.IndexOf(item) + 1;
                for (int p = 1; p < products.Count; p++)
                {
                    // Each extra shares the source item's photos so it can be corrected or removed
                    // on its own.
                    var extra = new PhotoSubmissionItem(item.Photos);
                    ParseProvisionResponse(extra, products[p].GetRawText());
                    ApplyStatusMessage(extra);
                    if (sourceIndex + p - 1 <= Items.Count)
                        Items.Insert(sourceIndex + p - 1, extra);
                    else
                        Items.Add(extra);
                }
            }
        }

        /// <summary>
        /// Turns the parsed status into the user-facing message. An Approved item that cannot be
        /// confirmed gets the out-of-catalogue text instead of the confirm prompt.
        /// </summary>
        private static void ApplyStatusMessage(PhotoSubmissionItem item)
        {
            if (item.Status == SubmissionItemStatus.Failed)
            {
                return; // StatusMessage already set with the verdict reason in ParseProvisionResponse
            }

            item.StatusMessage = item.Status switch
            {
                SubmissionItemStatus.Approved when !item.CanConfirm
                    => "Produit non identifiable (hors catalogue parapharmacie/matériel médical/orthopédie) — non créable.",
                SubmissionItemStatus.Approved => "Approuvé — confirmez pour finaliser.",
                SubmissionItemStatus.Duplicate => $"Doublon (non créable): {item.VerdictReason}",
                SubmissionItemStatus.Rejected => "Rejeté.",
                _ => "Terminé.",
            };
        }

        /// <summary>
        /// Fills one item from a single product object; an array root uses its first element, and
        /// an empty array returns with the cleared attribute lists and the previous status left in
        /// place.
        /// </summary>
        private static void ParseProvisionResponse(PhotoSubmissionItem item, string json)
        {
            item.Attributs.Clear();
            item.UncoveredTokens.Clear();

            using var doc = JsonDocument.Parse(json);

            JsonElement root = doc.RootElement.ValueKind == JsonValueKind.Array
                ? doc.RootElement.EnumerateArray().FirstOrDefault()
                : doc.RootElement;

            if (root.ValueKind == JsonValueKind.Undefined)
            {
                return;
            }
            var propNames = string.Join(", ", root.EnumerateObject().Select(p => p.Name));

            if (root.TryGetProperty("signal", out var signalEl) && signalEl.ValueKind == JsonValueKind.String)
            {
                item.ExtractedSignal = signalEl.GetString();
            }

            if (root.TryGetProperty("committedProductId", out var cpidEl) && cpidEl.ValueKind == JsonValueKind.String)
            {
                // An unparsable GUID sets the id to null, which lets the "id" and "productId"
                // fallbacks below run.
                item.CommittedProductId = Guid.TryParse(cpidEl.GetString(), out var cid) ? cid : null;
            }

            // When both fallbacks are present, "productId" is read last and wins over "id".
            if (item.CommittedProductId == null)
            {
                if (root.TryGetProperty("id", out var oidEl) && oidEl.ValueKind == JsonValueKind.String)
                {
                    item.CommittedProductId = Guid.TryParse(oidEl.GetString(), out var oid) ? oid : null;
                }

                if (root.TryGetProperty("productId", out var pidEl) && pidEl.ValueKind == JsonValueKind.String)
                {
                    item.CommittedProductId = Guid.TryParse(pidEl.GetString(), out var pid) ? pid : null;
                }
            }

            // The verdict arrives either as a plain "verdict" string or as an object
            // carrying decision, confidence and reason.
            string? status = null;
            if (root.TryGetProperty("verdict", out var verdictEl))
            {
                if (verdictEl.ValueKind == JsonValueKind.String)
                {
                    status = verdictEl.GetString();
                }
                else if (verdictEl.ValueKind == JsonValueKind.Object)
                {
                    if (verdictEl.TryGetProperty("decision", out var decisionEl))
                    {
                        status = decisionEl.GetString();
                    }
                    if (verdictEl.TryGetProperty("confidence", out var confEl))
                    {
                        // GetDecimal throws on a non-numeric value; that exception is not caught
                        // in this method and reaches the caller's catch, failing the item.
                        item.VerdictConfidence = confEl.GetDecimal();
                    }
                    if (verdictEl.TryGetProperty("reason", out var reasonEl))
                    {
                        item.VerdictReason = reasonEl.GetString();
                    }
                }
            }

            // Flat verdict fields, when present, take precedence.
            if (root.TryGetProperty("verdictConfidence", out var pVerdictConf))
            {
                item.VerdictConfidence = pVerdictConf.GetDecimal();
            }
            if (root.TryGetProperty("verdictReason", out var pVerdictReason))
            {
                item.VerdictReason = pVerdictReason.GetString();
            }

            // Matching is exact and case-sensitive; a missing verdict or any unlisted value such
            // as "Approved" becomes Failed.
            item.Status = status switch
            {
                "approved" => SubmissionItemStatus.Approved,
                "duplicate" => SubmissionItemStatus.Duplicate,
                "rejected" => SubmissionItemStatus.Rejected,
                "failed" => SubmissionItemStatus.Failed,
                _ => SubmissionItemStatus.Failed,
            };

            // A Failed item with a reason gets it as its message here, and ApplyStatusMessage then
            // leaves that message untouched.
            if (item.Status == SubmissionItemStatus.Failed && !string.IsNullOrWhiteSpace(item.VerdictReason))
            {
                item.StatusMessage = $"Échec: {item.VerdictReason}";
            }

            // Also parse decomposeJson for form fields (nomCommercial, fabricant, etc.)
            if (root.TryGetProperty("decomposeJson", out var dp) && dp.ValueKind == JsonValueKind.String)
            {
                // decomposeJson is JSON text inside a string value, so it is parsed a second time.
                // Any error there is swallowed, and fields already assigned before the error stay
                // set.
                var dpStr = dp.GetString();
                if (!string.IsNullOrEmpty(dpStr))
                {
                    try
                    {
                        using var jd = JsonDocument.Parse(dpStr);
                        var jr = jd.RootElement;

                        if (jr.TryGetProperty("nomCommercial", out var nc))
                            item.NomCommercial = TextNormalizer.CapitalizeNoAccents(nc.GetString());

                        if (jr.TryGetProperty("fabricant", out var fa))
                            item.Fabricant = fa.GetString();

                        if (jr.TryGetProperty("gamme", out var gam))
                            item.Gamme = gam.GetString();

                        if (jr.TryGetProperty("categorie", out var cat))
                            item.CategorieNom = cat.GetString();

                        if (jr.TryGetProperty("forme", out var fo))
                            item.FormeNom = fo.GetString();

                        if (jr.TryGetProperty("attributs", out var attrElem) && attrElem.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var attr in attrElem.EnumerateArray())
                            {
                                var row = new AttributResultItem();
                                if (attr.TryGetProperty("nom", out var an)) row.NomTechnique = an.GetString() ?? "";
                                if (attr.TryGetProperty("label", out var al)) row.Label = al.GetString() ?? "";
                                // A non-string valeur, such as a number or null, leaves Valeur
                                // unset.
                                if (attr.TryGetProperty("valeur", out var av) && av.ValueKind == JsonValueKind.String)
                                    row.Valeur = av.GetString();

                                // Attribute rows without a technical name are dropped.
                                if (!string.IsNullOrWhiteSpace(row.NomTechnique))
                                    item.Attributs.Add(row);
                            }
                        }
                    }
                    catch
                    {
                        // best effort
                    }
                }
            }
        }

        // ── Helpers ──

        private static string MessageErreur(Exception ex) =>
            ProxyHttpRetry.EstErreurConnexion(ex)
                ? "Serveur injoignable — vérifiez la connexion Internet puis réessayez."
                : ex.Message;

        /// <summary>
        /// The caller owns and disposes the returned client. The bearer header is added only once a
        /// token exists, and the X-Officine-IA header only when ReferencePoste returns a non-blank
        /// value.
        /// </summary>
        private HttpClient BuildAuthClient()
        {
            var client = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
            if (!string.IsNullOrEmpty(_jwtToken))
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _jwtToken);
            }
            var refCabine = DalvoNo.Infrastructure.Licensing.IdentiteOfficine.ReferencePoste();
            if (!string.IsNullOrWhiteSpace(refCabine)) client.DefaultRequestHeaders.Add("X-Officine-IA", refCabine);
            return client;
        }
    }
}

/*
 * Drives a dialog that reads an identity document by OCR and returns the extracted fields to the
 * caller. On open it finds or downloads the OCR sidecar, starts phone capture unless images were
 * passed in, and then starts the OCR engine. Images arrive either from the phone through
 * ImagesReady or from the preloadedImages parameter, and each one is resized and sent through
 * ScanAsync. Each scan merges its non-empty parsed fields into the bound properties, records which
 * card sides were seen, and decides when Appliquer may run. Appliquer packs the fields into dialog
 * parameters, and closing stops capture and disposes the OCR service in the background.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Prism.Commands;
using Prism.Mvvm;
using DalvoNo.Core.PhoneCapture;
using DalvoNo.Infrastructure.Media;
using DalvoNo.Modules.Core.Capture;
using Prism.Services.Dialogs;

namespace DalvoNo.Modules.Clients.CniScan
{
    public class CniScanDialogViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Wraps the phone camera service built in the constructor, is shared with
        /// _captureViewModel, and is stopped when the dialog closes.
        /// </summary>
        private readonly CaptureController _controller;
        private readonly CaptureViewModel _captureViewModel;
        /// <summary>
        /// One OCR process per dialog: it is started in OnDialogOpened and disposed in
        /// OnDialogClosed.
        /// </summary>
        private readonly VscanService _vscanService;

        private bool _isScanning;
        private bool _hasResult;
        private string _errorMessage;

        // Status tracking
        private bool _hasFront = false;
        /// <summary>
        /// Set in ScanAsync when a scan is classed as back or unknown. Together with _hasFront it
        /// decides HasResult in live camera mode.
        /// </summary>
        private bool _hasBack = false;
        /// <summary>
        /// Set only when the sidecar can be neither found nor downloaded. It hides both the QR code
        /// and the preloaded placeholder.
        /// </summary>
        private bool _sidecarMissing = false;
        private CniDocumentType _documentType = CniDocumentType.Unknown;

        // Preloaded images
        private List<byte[]> _preloadedImages;
        /// <summary>
        /// Counts preloaded images whose scan has finished, whether it succeeded, returned nothing
        /// or threw. HasResult becomes true once this reaches the list count, e.g. 2 of 2.
        /// </summary>
        private int _preloadedScanned = 0;

        public string Title => "Lire une pièce d'identité (CNI ou permis)";

        /// <summary>
        /// Null until capture has produced a code. Its change is announced after capture starts in
        /// OnDialogOpened.
        /// </summary>
        public System.Windows.Media.Imaging.BitmapImage QrCode => _captureViewModel?.QrCode;

        // ── Champs CNI ──────────────────────────────────────────────────
        private string _nom = string.Empty;
        public string Nom { get => _nom; set => SetProperty(ref _nom, value); }

        private string _prenom = string.Empty;
        public string Prenom { get => _prenom; set => SetProperty(ref _prenom, value); }

        private string _dateNaissance = string.Empty;
        public string DateNaissance { get => _dateNaissance; set => SetProperty(ref _dateNaissance, value); }

        private string _npi = string.Empty;
        public string NPI { get => _npi; set => SetProperty(ref _npi, value); }

        private string _adresse = string.Empty;
        public string Adresse { get => _adresse; set => SetProperty(ref _adresse, value); }

        private string _dateEmission = string.Empty;
        public string DateEmission { get => _dateEmission; set => SetProperty(ref _dateEmission, value); }

        private string _dateExpiration = string.Empty;
        public string DateExpiration { get => _dateExpiration; set => SetProperty(ref _dateExpiration, value); }

        private string _nin = string.Empty;
        /// <summary>
        /// Read-only to the view. ScanAsync fills it from the first scan that yields one and never
        /// overwrites it.
        /// </summary>
        public string Nin { get => _nin; private set => SetProperty(ref _nin, value); }

        // ── État ────────────────────────────────────────────────────────
        public bool IsScanning { get => _isScanning; private set => SetProperty(ref _isScanning, value); }

        public bool HasResult
        {
            get => _hasResult;
            private set
            {
                if (SetProperty(ref _hasResult, value))
                {
                    // Queues the CanExecute refresh on the UI dispatcher so the Apply command
                    // re-reads HasResult after each change.
                    Application.Current.Dispatcher.InvokeAsync(() => AppliquerCommand.RaiseCanExecuteChanged());
                }
            }
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            // HasError is derived from the message, so it is raised whenever the message actually
            // changes. Setting null clears the error.
            set { if (SetProperty(ref _errorMessage, value)) RaisePropertyChanged(nameof(HasError)); }
        }

        public bool HasError => !string.IsNullOrEmpty(_errorMessage);

        // ── Compteur recto/verso ────────────────────────────────────────
        public bool HasFront { get => _hasFront; private set => SetProperty(ref _hasFront, value); }
        public bool HasBack { get => _hasBack; private set => SetProperty(ref _hasBack, value); }

        /// <summary>
        /// True when exactly one side has been seen. The XOR is false with no sides or with both
        /// sides.
        /// </summary>
        public bool HasScanHint => _hasFront ^ _hasBack;

        /// <summary>
        /// Names the missing side when only one side is scanned. It is empty otherwise, including
        /// once both sides are in.
        /// </summary>
        public string ScanHintText
        {
            get
            {
                if (!HasFront && HasBack) return "Verso ✓ — Scannez maintenant le recto";
                if (HasFront && !HasBack) return "Recto ✓ — Scannez maintenant le verso";
                return string.Empty;
            }
        }

        public bool SidecarMissing
        {
            get => _sidecarMissing;
            private set
            {
                if (SetProperty(ref _sidecarMissing, value))
                {
                    RaisePropertyChanged(nameof(ShouldShowQrCode));
                    RaisePropertyChanged(nameof(ShouldShowPreloadedPlaceholder));
                }
            }
        }

        /// <summary>
        /// The QR code is shown only in live camera mode, and only if the sidecar exists.
        /// </summary>
        public bool ShouldShowQrCode => !SidecarMissing && IsLiveCameraMode;

        public bool ShouldShowPreloadedPlaceholder => !SidecarMissing && IsPreloadedMode;

        public CniDocumentType DocumentType
        {
            get => _documentType;
            private set
            {
                if (SetProperty(ref _documentType, value))
                {
                    RaisePropertyChanged(nameof(DocumentTypeLabel));
                    RaisePropertyChanged(nameof(HasDocumentType));
                }
            }
        }

        /// <summary>
        /// Gives the text for the detected document kind. Unknown or any other value gives an empty
        /// label.
        /// </summary>
        public string DocumentTypeLabel => _documentType switch
        {
            CniDocumentType.Cni => "Carte Nationale d'Identité détectée",
            CniDocumentType.DriverLicense => "Permis de conduire détecté",
            _ => string.Empty
        };

        public bool HasDocumentType => _documentType != CniDocumentType.Unknown;

        /// <summary>
        /// Fixed at dialog open by a non-empty list parameter. An empty or missing list means live
        /// camera mode.
        /// </summary>
        public bool IsPreloadedMode => _preloadedImages != null && _preloadedImages.Count > 0;
        public bool IsLiveCameraMode => !IsPreloadedMode;

        public DelegateCommand AppliquerCommand { get; }
        public DelegateCommand AnnulerCommand { get; }

        public event Action<IDialogResult> RequestClose;

        public CniScanDialogViewModel()
        {
            // Builds the phone capture service with the dialog's page title and instructions.
            var cameraService = new PhoneCameraService(
                port: 8094,
                pageTitle: "Pièce d'identité",
                pageInstructions: "Vérifiez vos photos, puis envoyez-les au PC."
            );
            _controller = new CaptureController(cameraService);
            _captureViewModel = new CaptureViewModel(_controller);
            _vscanService = new VscanService();

            // Each phone batch is scanned in order, awaiting each image, so results merge in the
            // order the images arrived.
            _captureViewModel.ImagesReady += async (s, e) =>
            {
                foreach (var raw in e.Images)
                {
                    // Resizes through ImageResizer before OCR, the same step used for preloaded
                    // images.
                    var resized = ImageResizer.ResizeToMax(raw);
                    await ScanAsync(resized);
                }
            };

            // Apply is enabled only while HasResult is true. The HasResult setter triggers the
            // refresh.
            AppliquerCommand = new DelegateCommand(Appliquer, () => HasResult);
            // Cancel closes the dialog without any parameters.
            AnnulerCommand   = new DelegateCommand(() => RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel)));
        }

        /// <summary>
        /// Runs one OCR pass on a JPEG and merges the result into the dialog state. Every property
        /// change goes through the UI dispatcher because this code resumes after awaits.
        /// </summary>
        private async Task ScanAsync(byte[] jpegBytes)
        {
            // Clears any previous error at the start of each scan, so only the latest failure
            // stays visible.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                IsScanning   = true;
                ErrorMessage = null;
            });

            try
            {
                VscanOcrResult result;
                try
                {
                    // Null comes back when the engine is not ready, for example a phone image that
                    // arrives before StartAsync succeeded.
                    result = await _vscanService.ScanAsync(jpegBytes);

                    if (result == null)
                    {
                        await Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            ErrorMessage = "Le moteur OCR n'a pas répondu. Réessayez.";
                            // A failed preloaded image still counts, so a batch with errors can
                            // finish. With 3 images and one null reply, the third completion sets
                            // HasResult.
                            if (IsPreloadedMode) HasResult = ++_preloadedScanned >= _preloadedImages.Count;
                        });
                        return;
                    }

                    var rawText = result.RawText ?? string.Empty;
                    // The side is detected from the raw text separately from field parsing.
                    var side = CniOcrParser.DetectSide(rawText);
                    var data = CniOcrParser.Parse(rawText);

                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        // Mise à jour des champs si non vides (fusion front + back)
                        if (!string.IsNullOrEmpty(data.Nom))             Nom             = data.Nom;
                        // Empty parsed values never erase a field already read from the other
                        // side. For these fields the last non-empty value wins.
                        if (!string.IsNullOrEmpty(data.Prenom))          Prenom          = data.Prenom;
                        if (!string.IsNullOrEmpty(data.DateNaissance))   DateNaissance   = data.DateNaissance;
                        if (!string.IsNullOrEmpty(data.Adresse))         Adresse         = data.Adresse;
                        if (!string.IsNullOrEmpty(data.DateEmission))    DateEmission    = data.DateEmission;
                        if (!string.IsNullOrEmpty(data.DateExpiration))  DateExpiration  = data.DateExpiration;
                        // Unlike the fields above, NIN keeps the first value read, and later scans
                        // cannot replace it.
                        if (!string.IsNullOrEmpty(data.Nin) && string.IsNullOrEmpty(Nin))
                            Nin = data.Nin;

                        // NPI priorité recto, complété par verso si manquant
                        if (side == CniSide.Front && !string.IsNullOrEmpty(data.NPI))
                            NPI = data.NPI;
                        else if (string.IsNullOrEmpty(NPI) && !string.IsNullOrEmpty(data.NPI))
                            NPI = data.NPI;

                        // A scan whose side cannot be told counts as both sides. So in live mode a
                        // single unclassified scan sets HasFront and HasBack and therefore
                        // HasResult.
                        if (side == CniSide.Front || side == CniSide.Unknown) HasFront = true;
                        if (side == CniSide.Back  || side == CniSide.Unknown) HasBack  = true;

                        // Type de document
                        if (data.DocumentType != CniDocumentType.Unknown && DocumentType == CniDocumentType.Unknown)
                            DocumentType = data.DocumentType;

                        // HasScanHint and ScanHintText are computed, so they are raised by hand
                        // after the side flags change.
                        RaisePropertyChanged(nameof(HasScanHint));
                        RaisePropertyChanged(nameof(ScanHintText));

                        // Preloaded mode finishes once every image is scanned, whatever the sides.
                        // Live mode waits for both sides, e.g. a front scan followed by a back
                        // scan.
                        if (IsPreloadedMode)
                        {
                            _preloadedScanned++;
                            HasResult = _preloadedScanned >= _preloadedImages.Count;
                        }
                        else
                        {
                            HasResult = _hasFront && _hasBack;
                        }
                    });
                }
                catch (Exception ex)
                {
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        ErrorMessage = "Erreur OCR : " + ex.Message;
                        if (IsPreloadedMode) HasResult = ++_preloadedScanned >= _preloadedImages.Count;
                    });
                }
            }
            finally
            {
                // Always reset, even after the early return on a null result, so CanCloseDialog
                // lets the dialog close again.
                await Application.Current.Dispatcher.InvokeAsync(() => IsScanning = false);
            }
        }

        /// <summary>
        /// Returns all fields as strings under fixed keys. Fields never read are sent as empty
        /// strings.
        /// </summary>
        private void Appliquer()
        {
            var p = new DialogParameters();
            p.Add("nom",            Nom);
            p.Add("prenom",         Prenom);
            p.Add("dateNaissance",  DateNaissance);
            p.Add("npi",            NPI);
            p.Add("adresse",        Adresse);
            p.Add("dateEmission",   DateEmission);
            p.Add("dateExpiration", DateExpiration);
            p.Add("nin",            Nin);

            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, p));
        }

        /// <summary>
        /// The dialog refuses to close while a scan is running.
        /// </summary>
        public bool CanCloseDialog() => !IsScanning;

        public void OnDialogClosed()
        {
            // Cleanup runs off the UI thread, and errors from stopping capture or disposing the
            // engine are swallowed, so closing never fails.
            Task.Run(() =>
            {
                try { _controller.Stop(); } catch { }
                try { _vscanService.Dispose(); } catch { }
            });
        }

        /// <summary>
        /// The order matters: the sidecar must exist before the engine starts, and preloaded images
        /// are scanned only after the engine reports ready.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            // Preloaded images are accepted only as a non-empty List<byte[]>; anything else leaves
            // the dialog in live camera mode.
            if (parameters != null && parameters.TryGetValue<List<byte[]>>("preloadedImages", out var preloaded) && preloaded != null && preloaded.Count > 0)
            {
                _preloadedImages = preloaded;
                // These mode properties are computed, so each one is raised once the list is
                // stored.
                RaisePropertyChanged(nameof(IsPreloadedMode));
                RaisePropertyChanged(nameof(IsLiveCameraMode));
                RaisePropertyChanged(nameof(ShouldShowQrCode));
                RaisePropertyChanged(nameof(ShouldShowPreloadedPlaceholder));
            }

            var sidecarPath = VscanService.FindSidecarPath();

            // Self-heal : si le sidecar OCR est absent, le (re)télécharger
            if (sidecarPath is null)
            {
                // The error text doubles as a download status line and is updated with a whole
                // percentage.
                ErrorMessage = "Téléchargement du module de scan CNI… (une seule fois)";
                sidecarPath = await VscanService.EnsureSidecarAsync(progress: new Progress<double>(p =>
                    ErrorMessage = $"Téléchargement du module de scan CNI… {p:P0}"));
                ErrorMessage = null;
            }

            // Still null means the download failed. The dialog stays open but cannot scan, and
            // Apply stays disabled.
            if (sidecarPath is null)
            {
                SidecarMissing = true;
                return;
            }

            if (!IsPreloadedMode)
            {
                // Phone capture starts only in live mode and before the engine, so the QR code can
                // be shown while OCR loads.
                await CapturePhoneGuard.StartSafeAsync(_captureViewModel);
                RaisePropertyChanged(nameof(QrCode));
            }

            var ready = await _vscanService.StartAsync(sidecarPath);
            if (!ready)
            {
                ErrorMessage = "Le moteur OCR n'a pas démarré dans le délai imparti.";
                return;
            }

            if (IsPreloadedMode)
            {
                // Preloaded images are scanned one by one, and each completion advances
                // _preloadedScanned.
                foreach (var raw in _preloadedImages)
                {
                    var resized = ImageResizer.ResizeToMax(raw);
                    await ScanAsync(resized);
                }
            }
        }
    }
}

/*
 * Drives a dialog that collects photos of two types, Ordonnance and CNI, for a sale with
 * psychotropic products. On open it reads the sale id, lines, mode and any existing photos from
 * the dialog parameters. It then starts a phone capture session whose QR code the view shows.
 * Arriving images are resized and filed under whichever type is active. Terminer either hands all
 * bytes back to the caller (pre-validation) or saves new photos and updates the sale's flag, and
 * closing the dialog stops the capture.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Prism.Commands;
using Prism.Common;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using DalvoNo.Core.PhoneCapture;
using DalvoNo.Infrastructure.Media;
using DalvoNo.Models;
using DalvoNo.Modules.Sorties.Ventes.Ordonnancier.Services;

namespace DalvoNo.Modules.Sorties.Ventes.Ordonnancier;

public class PsychotropeDocumentsDialogViewModel : BindableBase, IDialogAware
{
    private readonly OrdonnancierService _ordonnancierService;
    private readonly OrdonnancierPhotoRepository _photoRepository;
    private readonly CaptureController _controller;
    private readonly CaptureViewModel _captureViewModel;

    /// <summary>
    /// Sale that new photos are saved against and whose flag is updated; stays 0 if the parameter
    /// is absent.
    /// </summary>
    private int _sortieId;
    /// <summary>
    /// When true, Terminer returns the photo bytes to the caller and writes nothing to the
    /// repository or the sale.
    /// </summary>
    private bool _preValidation;
    private TypePhotoOrdonnancier _activeType;
    private bool _isSaving;

    // ??? IDialogAware ????????????????????????????????????????????????????????

    public string Title => "Produits psychotropes détectés";
    public Brush HeaderBrush => new SolidColorBrush(Color.FromRgb(234, 88, 12));
    public BitmapImage? QrCode => _captureViewModel?.QrCode;
    public event Action<IDialogResult>? RequestClose;

    // ??? Données affichées ???????????????????????????????????????????????????

    public List<PsychotropeLigneInfo> Lignes { get; private set; } = [];
    public ObservableCollection<OrdonnancierPhotoItem> PhotosOrdonnance { get; } = [];
    public ObservableCollection<OrdonnancierPhotoItem> PhotosCNI { get; } = [];

    public TypePhotoOrdonnancier ActiveType
    {
        get => _activeType;
        private set
        {
            // The two boolean views of the type depend only on it, so they are re-raised only when
            // the value actually changes.
            if (SetProperty(ref _activeType, value))
            {
                RaisePropertyChanged(nameof(IsOrdonnanceActive));
                RaisePropertyChanged(nameof(IsCNIActive));
            }
        }
    }

    public bool IsOrdonnanceActive => ActiveType == TypePhotoOrdonnancier.Ordonnance;
    public bool IsCNIActive => ActiveType == TypePhotoOrdonnancier.CNI;
    public bool HasPhotosOrdonnance => PhotosOrdonnance.Count > 0;
    public bool HasPhotosCNI => PhotosCNI.Count > 0;

    public bool IsSaving
    {
        get => _isSaving;
        private set => SetProperty(ref _isSaving, value);
    }

    // ??? Commandes ???????????????????????????????????????????????????????????

    public DelegateCommand SetTypeOrdonnanceCommand { get; }
    public DelegateCommand SetTypeCNICommand { get; }
    public DelegateCommand TerminerCommand { get; }
    public DelegateCommand SauterCommand { get; }
    public DelegateCommand<OrdonnancierPhotoItem> RemoveOrdonnancePhotoCommand { get; }
    public DelegateCommand<OrdonnancierPhotoItem> RemoveCNIPhotoCommand { get; }

    // ??? Constructeur ????????????????????????????????????????????????????????

    public PsychotropeDocumentsDialogViewModel(
        OrdonnancierService ordonnancierService,
        OrdonnancierPhotoRepository photoRepository)
    {
        _ordonnancierService = ordonnancierService;
        _photoRepository = photoRepository;

        // Each dialog instance creates its own phone capture service on a fixed port, with the
        // title and instructions shown on the phone page.
        var cameraService = new PhoneCameraService(
            port: 8093,
            pageTitle: "Ordonnancier",
            pageInstructions: "Vérifiez vos photos, puis envoyez-les au PC.");

        _controller = new CaptureController(cameraService);
        _captureViewModel = new CaptureViewModel(_controller);

        // Images are filed by the type active when they arrive, not when they were taken:
        // switching type mid-capture sends later batches to the other collection.
        _captureViewModel.ImagesReady += (_, e) =>
        {
            foreach (var raw in e.Images)
            {
                var resized = ImageResizer.ResizeToMax(raw);
                // Id 0 marks a photo not yet persisted; TerminerAsync saves exactly these, and the
                // remove commands skip the repository for them.
                var item = new OrdonnancierPhotoItem { Id = 0, Type = ActiveType, Bytes = resized };

                if (ActiveType == TypePhotoOrdonnancier.Ordonnance)
                    PhotosOrdonnance.Add(item);
                else
                    PhotosCNI.Add(item);
            }
        };

        // The Has* flags are computed, so every add or remove re-raises them for the view.
        PhotosOrdonnance.CollectionChanged += (_, _) => RaisePropertyChanged(nameof(HasPhotosOrdonnance));
        PhotosCNI.CollectionChanged += (_, _) => RaisePropertyChanged(nameof(HasPhotosCNI));

        SetTypeOrdonnanceCommand = new DelegateCommand(() => ActiveType = TypePhotoOrdonnancier.Ordonnance);
        SetTypeCNICommand = new DelegateCommand(() => ActiveType = TypePhotoOrdonnancier.CNI);
        TerminerCommand = new DelegateCommand(
            async () =>
            {
                try
                {
                    await TerminerAsync();
                }
                catch (System.Exception ex)
                {
                    // A failed save leaves the dialog open with its photos, and the finally block
                    // in TerminerAsync has already cleared IsSaving, so the operator can retry.
                    System.Windows.MessageBox.Show(
                        "L'enregistrement des pièces justificatives a échoué : " + ex.Message,
                        "Erreur",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Error);
                }
            },
            () => !IsSaving).ObservesProperty(() => IsSaving);

        SauterCommand = new DelegateCommand(() =>
        {
            // Skipping closes with Cancel and saves nothing; photos already deleted through a
            // remove command stay deleted.
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        });

        RemoveOrdonnancePhotoCommand = new DelegateCommand<OrdonnancierPhotoItem>(async item =>
        {
            if (item is null) return;
            // A persisted photo is deleted from the repository at once, before it leaves the list,
            // whether or not the dialog is later confirmed.
            if (item.Id > 0)
                await _photoRepository.DeleteAsync(item.Id);
            PhotosOrdonnance.Remove(item);
        });

        RemoveCNIPhotoCommand = new DelegateCommand<OrdonnancierPhotoItem>(async item =>
        {
            if (item is null) return;
            if (item.Id > 0)
                await _photoRepository.DeleteAsync(item.Id);
            PhotosCNI.Remove(item);
        });
    }

    // ??? IDialogAware ????????????????????????????????????????????????????????

    public bool CanCloseDialog() => !IsSaving;

    public void OnDialogClosed()
    {
        // Stops the capture session started in OnDialogOpened, however the dialog was closed.
        _controller.Stop();
    }

    public async void OnDialogOpened(IDialogParameters parameters)
    {
        if (parameters.ContainsKey("sortieId"))
            _sortieId = parameters.GetValue<int>("sortieId");

        if (parameters.ContainsKey("lignes"))
            Lignes = parameters.GetValue<List<PsychotropeLigneInfo>>("lignes") ?? [];

        if (parameters.ContainsKey("preValidation"))
            _preValidation = parameters.GetValue<bool>("preValidation");

        if (parameters.ContainsKey("activeType"))
            ActiveType = parameters.GetValue<TypePhotoOrdonnancier>("activeType");

        if (parameters.ContainsKey("existingPhotosOrdonnance"))
        {
            // Existing photos are appended with their Ids kept, so they are never re-saved and
            // removing one deletes it from the repository.
            var existing = parameters.GetValue<List<OrdonnancierPhotoItem>>("existingPhotosOrdonnance") ?? [];
            foreach (var p in existing)
                PhotosOrdonnance.Add(p);
        }

        if (parameters.ContainsKey("existingPhotosCNI"))
        {
            var existing = parameters.GetValue<List<OrdonnancierPhotoItem>>("existingPhotosCNI") ?? [];
            foreach (var p in existing)
                PhotosCNI.Add(p);
        }

        // Lignes has a private setter with no notification, so the view is told here after it may
        // have been replaced.
        RaisePropertyChanged(nameof(Lignes));

        try
        {
            await _captureViewModel.StartAsync();
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // Certificat introuvable sur ce poste — capture téléphone
            // non disponible, l'opérateur peut continuer sans photos ou en ajouter par un autre moyen.
            System.Windows.MessageBox.Show(
                "La capture par téléphone est indisponible sur ce poste " +
                "(certificat non accessible). Vous pouvez continuer sans les photos " +
                "ou les ajouter par un autre moyen.",
                "Capture téléphone indisponible",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
        }

        // Raised after the start attempt, successful or not, so the view re-reads QrCode from the
        // capture model.
        RaisePropertyChanged(nameof(QrCode));
    }

    // ??? Terminer ?????????????????????????????????????????????????????????????

    private async Task TerminerAsync()
    {
        // Set before any await so CanCloseDialog and the command's CanExecute block a close or a
        // second save mid-save.
        IsSaving = true;
        try
        {
            if (_preValidation)
            {
                // Retourne les bytes au ViewModel appelant
                var p = new DialogParameters();
                // Pre-validation returns every photo, persisted or new, as two byte lists under
                // the keys ordonnance and cni.
                p.Add("ordonnance", PhotosOrdonnance.Select(i => i.Bytes).ToList());
                p.Add("cni", PhotosCNI.Select(i => i.Bytes).ToList());
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK, p));
                return;
            }

            // Sauvegarder nouvelles photos
            var photosASauver = new List<(TypePhotoOrdonnancier Type, byte[] Bytes)>();
            // Only photos with Id 0 are saved, so photos passed in as existing are not stored
            // twice.
            foreach (var item in PhotosOrdonnance.Where(i => i.Id == 0))
                photosASauver.Add((TypePhotoOrdonnancier.Ordonnance, item.Bytes));
            foreach (var item in PhotosCNI.Where(i => i.Id == 0))
                photosASauver.Add((TypePhotoOrdonnancier.CNI, item.Bytes));

            if (photosASauver.Count > 0)
                await _photoRepository.SavePhotosAsync(_sortieId, photosASauver);

            // Mettre à jour HasPiecesJustificatives sur la vente
            var vente = await _ordonnancierService.GetVenteAsync(_sortieId);
            // If no sale is found for the id, the new photos stay saved and the dialog still
            // closes with OK.
            if (vente is not null)
            {
                // Needs both types, counting existing and new photos: 2 Ordonnance and 0 CNI gives
                // false.
                vente.HasPiecesJustificatives = PhotosOrdonnance.Count > 0 && PhotosCNI.Count > 0;
                await _ordonnancierService.UpdateVenteAsync(vente);
            }

            RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
        }
        finally
        {
            // Reset even when saving throws, so the command and closing work again.
            IsSaving = false;
        }
    }
}

/*
 * Collects photos of a supplier payment's receipts from a phone. The constructor builds a phone
 * camera service on port 8092, then a CaptureController and a CaptureViewModel. Each batch the
 * phone sends arrives through ImagesReady, is resized and is appended to Images. OnDialogOpened
 * starts the capture and then publishes the QR code. OnDialogClosed stops the controller. Done
 * returns the collected images under the "images" key, and Cancel returns no parameters.
 */
using Microsoft.Win32;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using DalvoNo.Core.PhoneCapture;
using DalvoNo.Infrastructure.Media;
using DalvoNo.Modules.Core.Capture;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Media.Imaging;

namespace DalvoNo.Modules.Fournisseurs.Financials;

public class PaiementFournisseurCaptureDialogViewModel : BindableBase, IDialogAware
{
    #region Fields

    private readonly CaptureController _controller;
    private readonly CaptureViewModel _captureViewModel;
    private readonly IDialogService _dialogService;

    #endregion Fields

    #region Properties

    public ObservableCollection<byte[]> Images { get; } = [];
    public BitmapImage? QrCode => _captureViewModel?.QrCode;
    public bool HasImages => Images.Count > 0;
    public string Title => "Justificatifs du règlement";

    #endregion Properties

    #region Commands

    /// <summary>
    /// Each read of the property builds a new command; the zoom dialog opens in the
    /// "MessageBoxView" window, and its result is ignored.
    /// </summary>
    public DelegateCommand<byte[]> ZoomImageCommand => new(image =>
    {
        if (image is null) return;
        _dialogService.ShowDialog("ZoomImageView", new DialogParameters { { "Image", image } }, _ => { }, "MessageBoxView");
    });
    public DelegateCommand<byte[]> SaveImageCommand => new(image =>
    {
        if (image is null) return;
        var dlg = new SaveFileDialog
        {
            Filter = "Image JPEG|*.jpg|Image PNG|*.png",
            FileName = $"Justificatif_{DateTime.Now:yyyyMMdd_HHmmss}.jpg"
        };
        // ShowDialog returns bool?, and only an explicit true means the user chose a file.
        if (dlg.ShowDialog() == true)
        {
            try { File.WriteAllBytes(dlg.FileName, image); } catch { }
        }
    });
    public DelegateCommand<byte[]> RemoveImageCommand => new(image =>
    {
        if (image is not null) Images.Remove(image);
    });
    public DelegateCommand DoneCommand => new(() =>
    {
        var result = new DialogResult(ButtonResult.OK);
        // ToList takes a snapshot, so later changes to Images do not alter the returned list.
        result.Parameters.Add("images", Images.ToList());
        RequestClose?.Invoke(result);
    });
    public DelegateCommand CancelCommand => new(() =>
        RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel)));

    #endregion Commands

    public PaiementFournisseurCaptureDialogViewModel(IDialogService dialogService)
    {
        _dialogService = dialogService;
        // Keeps HasImages in step with every add or remove, so bindings on it refresh.
        Images.CollectionChanged += (_, _) => RaisePropertyChanged(nameof(HasImages));

        var cameraService = new PhoneCameraService(
            port: 8092,
            pageTitle: "Justificatif règlement",
            pageInstructions: "Vérifiez vos photos, puis envoyez-les au PC.");

        _controller = new CaptureController(cameraService);
        _captureViewModel = new CaptureViewModel(_controller);
        _captureViewModel.ImagesReady += (s, e) =>
        {
            // The handler only appends, so successive batches from the phone accumulate in Images.
            foreach (var img in e.Images)
                Images.Add(ImageResizer.ResizeToMax(img));
        };
    }

    #region IDialogAware

    public event Action<IDialogResult>? RequestClose;
    public bool CanCloseDialog() => true;
    public void OnDialogClosed() => _controller.Stop();

    public async void OnDialogOpened(IDialogParameters parameters)
    {
        await CapturePhoneGuard.StartSafeAsync(_captureViewModel);
        // QrCode only passes through the capture view model's value, so the view sees it once
        // notified here, after StartSafeAsync completes.
        RaisePropertyChanged(nameof(QrCode));
    }

    #endregion IDialogAware
}

/*
 * Backs a Prism dialog that collects prescription photos taken with a phone. The constructor wires
 * a PhoneCameraService into a CaptureController and a CaptureViewModel; images raised through
 * ImagesReady are resized and added to Images. OnDialogOpened reads the optional type and title,
 * starts the capture, then raises QrCode so the view reads the code that exists after the start.
 * Done returns the type and a copy of the images, and every close stops the controller.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using DalvoNo.Core.PhoneCapture;
using DalvoNo.Infrastructure.Media;
using DalvoNo.Models;
using DalvoNo.Modules.Core.Capture;

namespace DalvoNo.Modules.Sorties.Ventes.Ordonnancier {
    public class OrdonnancierCaptureDialogViewModel : BindableBase, IDialogAware {
        private readonly CaptureController _controller;
        private readonly CaptureViewModel _captureViewModel;
        private readonly IDialogService _dialogService;
        /// <summary>
        /// Keeps the enum's default value when no "type" parameter is passed, and is returned
        /// unchanged by Done.
        /// </summary>
        private TypePhotoOrdonnancier _type;

        public System.Windows.Media.Imaging.BitmapImage? QrCode => _captureViewModel?.QrCode;
        public ObservableCollection<byte[]> Images { get; } = new();
        /// <summary>
        /// Kept current by the CollectionChanged handler in the constructor.
        /// </summary>
        public bool HasImages => Images.Count > 0;

        private string _title = "Capture photo";
        public string Title {
            get => _title;
            private set => SetProperty(ref _title, value);
        }

        /// <summary>
        /// Expression-bodied, so each read of the property creates a new command instance.
        /// </summary>
        public DelegateCommand<byte[]> ZoomImageCommand => new(image => {
            if (image == null) return;
            _dialogService.ShowDialog("ZoomImageView", new DialogParameters { { "Image", image } }, _ => { }, "MessageBoxView");
        });

        /// <summary>
        /// The bytes are written unchanged whatever the chosen filter, and a failed write is
        /// silently ignored.
        /// </summary>
        public DelegateCommand<byte[]> SaveImageCommand => new(image => {
            if (image == null) return;
            var dlg = new SaveFileDialog {
                Filter = "Image JPEG|*.jpg|Image PNG|*.png",
                FileName = $"Photo_{DateTime.Now:yyyyMMdd_HHmmss}.jpg"
            };
            if (dlg.ShowDialog() == true) {
                try { File.WriteAllBytes(dlg.FileName, image); } catch { }
            }
        });

        public DelegateCommand<byte[]> RemoveImageCommand => new(image => {
            // byte[] compares by reference, so only that exact array is removed, even if another
            // image has the same content.
            if (image != null) Images.Remove(image);
        });

        public DelegateCommand DoneCommand => new(() => {
            var result = new DialogResult(ButtonResult.OK);
            result.Parameters.Add("type", _type);
            // ToList copies the images, so later changes to Images do not alter the returned
            // result.
            result.Parameters.Add("images", Images.ToList());
            RequestClose?.Invoke(result);
        });

        public DelegateCommand CancelCommand => new(() => RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel)));

        public OrdonnancierCaptureDialogViewModel(IDialogService dialogService) {
            _dialogService = dialogService;
            Images.CollectionChanged += (_, __) => RaisePropertyChanged(nameof(HasImages));

            var service = new PhoneCameraService(8093, "Ordonnancier", "Vérifiez vos photos, puis envoyez-les au PC.");
            _controller = new CaptureController(service);
            _captureViewModel = new CaptureViewModel(_controller);
            // Each image received from the phone goes through ImageResizer.ResizeToMax before it
            // is listed.
            _captureViewModel.ImagesReady += (_, e) => {
                foreach (var img in e.Images)
                    Images.Add(ImageResizer.ResizeToMax(img));
            };
        }

        public event Action<IDialogResult>? RequestClose;
        public bool CanCloseDialog() { return true; }
        public void OnDialogClosed() {
            // Runs on both Done and Cancel, so the capture is stopped whichever way the dialog
            // closes.
            _controller.Stop();
        }
        /// <summary>
        /// async void because the IDialogAware signature returns void; an exception after the await
        /// is not returned to the dialog service.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters) {
            if (parameters.ContainsKey("type")) _type = parameters.GetValue<TypePhotoOrdonnancier>("type");
            if (parameters.ContainsKey("title")) Title = parameters.GetValue<string>("title");
            // QrCode is raised only after the start completes, so the binding reads the value
            // produced by starting the capture.
            await CapturePhoneGuard.StartSafeAsync(_captureViewModel);
            RaisePropertyChanged(nameof(QrCode));
        }
    }
}

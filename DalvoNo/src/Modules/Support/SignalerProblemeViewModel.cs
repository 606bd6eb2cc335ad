using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using DalvoNo.Core.PhoneCapture;
using DalvoNo.Core.VoiceCapture;
using DalvoNo.Infrastructure.Media;

namespace DalvoNo.Modules.Support;

/// <summary>
/// Pièce jointe locale (image ou note vocale). La miniature reste locale pour l’aperçu
/// (les notes vocales n’ont pas d’aperçu image).
/// </summary>
public class IssueAttachmentVm : BindableBase
{
    private BitmapImage? _thumbnail;

    /// <summary>Octets de la pièce jointe.</summary>
    public byte[]? Data { get; set; }
    public IssueAttachmentKind Kind { get; set; }
    /// <summary>Type MIME des octets.</summary>
    public string ContentType { get; set; }
    public string FileName { get; set; }
    public string Label { get; set; }
    /// <summary>Aperçu (image uniquement, null pour l’audio).</summary>
    public BitmapImage? Thumbnail
    {
        get => _thumbnail;
        set => SetProperty(ref _thumbnail, value);
    }
    public bool IsImage => Kind == IssueAttachmentKind.Image;
    public bool IsAudio => Kind == IssueAttachmentKind.Audio;
}

/// <summary>
/// ViewModel de <see cref="SignalerProblemeView"/> : déclaration du bug à la main, avec captures/notes
/// d’assistance.
///
/// Sources des pièces jointes :
/// <list type="bullet">
/// <item><description>collage du presse-papiers (<see cref="PasteImageCommand"/>) ;</description></item>
/// <item><description>capture d’une zone de l’écran (<see cref="SnipCommand"/>) ;</description></item>
/// <item><description>photos depuis un smartphone, par QR (<see cref="TogglePhotoCaptureCommand"/>) ;</description></item>
/// <item><description>note vocale depuis le smartphone, même principe sur le port 8097, rejouable
///   en place (<see cref="ToggleVoiceCaptureCommand"/>) ;</description></item>
/// <item><description>dépôt en <see cref="IssueReportSpool"/> (<see cref="SendCommand"/>).</description></item>
/// </list>
/// Le dépôt ne fait qu’écrire le signalement dans la file d’attente locale ; l’envoi a lieu plus tard.
/// </summary>
public class SignalerProblemeViewModel : BindableBase, IDialogAware
{
    public string Title => "Signaler un problème";

    private string? _sujet;
    private string? _description;

    /// <summary>
    /// Editing either field refreshes CanSend and the Send command state.
    /// </summary>
    public string? Sujet { get => _sujet; set { if (SetProperty(ref _sujet, value)) RaiseCanSend(); } }
    public string? Description { get => _description; set { if (SetProperty(ref _description, value)) RaiseCanSend(); } }

    public ObservableCollection<IssueAttachmentVm> Attachments { get; } = new();

    // Capture de photos par QR de smartphone.
    private DalvoNo.Core.PhoneCapture.CaptureController? _photoController;
    private DalvoNo.Core.PhoneCapture.CaptureViewModel?  _photoVm;
    private bool _isPhotoCaptureActive;
    private BitmapImage? _photoQr;
    /// <summary>
    /// Photos and voice notes use separate ports so that both captures can run at the same time.
    /// </summary>
    private const int PhotoPort = 8096;

    public bool IsPhotoCaptureActive { get => _isPhotoCaptureActive; private set => SetProperty(ref _isPhotoCaptureActive, value); }
    public BitmapImage? PhotoQr { get => _photoQr; private set => SetProperty(ref _photoQr, value); }

    // Note vocale par smartphone — même principe que les photos ci-dessus, sur un autre port.
    private DalvoNo.Core.VoiceCapture.VoiceCaptureController? _voiceController;
    private DalvoNo.Core.VoiceCapture.VoiceCaptureViewModel?  _voiceVm;
    private bool _isVoiceCaptureActive;
    private BitmapImage? _voiceQr;
    private const int VoicePort = 8097;

    public bool IsVoiceCaptureActive { get => _isVoiceCaptureActive; private set => SetProperty(ref _isVoiceCaptureActive, value); }
    public BitmapImage? VoiceQr { get => _voiceQr; private set => SetProperty(ref _voiceQr, value); }

    private string? _status;
    /// <summary>Dernier résultat à l’écran (collage refusé, capture indisponible…) ; vide quand rien ne manque.</summary>
    public string? Status { get => _status; private set { if (SetProperty(ref _status, value)) RaisePropertyChanged(nameof(HasStatus)); } }

    public bool HasStatus => !string.IsNullOrWhiteSpace(_status);

    public bool HasAttachments => Attachments.Count > 0;
    /// <summary>
    /// Only the subject is required. The description and attachments are optional.
    /// </summary>
    public bool CanSend => !string.IsNullOrWhiteSpace(Sujet);

    public DelegateCommand PasteImageCommand { get; }
    public DelegateCommand SnipCommand { get; }
    public DelegateCommand TogglePhotoCaptureCommand { get; }
    public DelegateCommand ToggleVoiceCaptureCommand { get; }
    public DelegateCommand<IssueAttachmentVm> RemoveAttachmentCommand { get; }
    public DelegateCommand<IssueAttachmentVm> AnnotateImageCommand { get; }
    public DelegateCommand<IssueAttachmentVm> PlayAudioCommand { get; }
    public DelegateCommand SendCommand { get; }
    public DelegateCommand CancelCommand { get; }

    public SignalerProblemeViewModel()
    {
        // The collection is get-only, so this one handler sees every add and remove for the life
        // of the dialog.
        Attachments.CollectionChanged += (_, _) => { RaiseCanSend(); RaisePropertyChanged(nameof(HasAttachments)); };

        PasteImageCommand = new DelegateCommand(PasteImage);
        SnipCommand = new DelegateCommand(Snip);
        TogglePhotoCaptureCommand = new DelegateCommand(async () => await TogglePhotoCaptureAsync());
        ToggleVoiceCaptureCommand = new DelegateCommand(async () => await ToggleVoiceCaptureAsync());
        RemoveAttachmentCommand = new DelegateCommand<IssueAttachmentVm>(a => { if (a is not null) Attachments.Remove(a); });
        AnnotateImageCommand = new DelegateCommand<IssueAttachmentVm>(AnnotateImage);
        PlayAudioCommand = new DelegateCommand<IssueAttachmentVm>(PlayAudio);
        // Prism re-evaluates on Sujet changes, and RaiseCanSend also covers attachment changes. A
        // double raise is harmless.
        SendCommand = new DelegateCommand(Send, () => CanSend).ObservesProperty(() => Sujet);
        CancelCommand = new DelegateCommand(() => RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel)));
    }

    private void RaiseCanSend()
    {
        RaisePropertyChanged(nameof(CanSend));
        // The collection handler is attached before SendCommand is assigned, so ?. keeps an early
        // call harmless.
        SendCommand?.RaiseCanExecuteChanged();
    }

    // ----- Capture d’écran / collage ------------------------------------

    private void PasteImage()
    {
        try
        {
            // L’accès au presse-papiers peut lever quand il est indisponible : l’erreur est affichée plutôt
            // qu’un plantage.
            if (!Clipboard.ContainsImage()) { Status = "Aucune image dans le presse-papiers."; return; }
            var source = Clipboard.GetImage();
            // A null image leaves Status unchanged and adds nothing.
            if (source is null) return;
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(source));
            using var ms = new MemoryStream();
            encoder.Save(ms);
            // Re-encoded as PNG whatever the clipboard holds, then resized before storage.
            AddImage(ImageResizer.ResizeToMax(ms.ToArray()), "image/png");
            Status = null;
        }
        catch (Exception ex) { Status = "Collage impossible : " + ex.Message; }
    }

    /// <summary>
    /// Capture d’une zone de l’écran. Cf. <see cref="SnipService"/>.
    /// </summary>
    private void Snip()
    {
        var png = SnipService.CaptureRegion();
        // Null means the snip was cancelled. Nothing is added and Status is left untouched.
        if (png is not null) AddImage(ImageResizer.ResizeToMax(png), "image/png");
    }

    private void AddImage(byte[] data, string contentType)
    {
        if (data is null || data.Length == 0) return;
        // Les captures du presse-papiers sont PNG mais celles venant du smartphone sont du JPEG :
        // le type est déduit des octets plutôt que déclaré en dur.
        var detected = DetectImageContentType(data) ?? contentType;
        // Numbers follow the current count of images only, so voice notes do not shift capture
        // numbering.
        var index = Attachments.Count(a => a.Kind == IssueAttachmentKind.Image) + 1;
        Attachments.Add(new IssueAttachmentVm
        {
            Data = data,
            Kind = IssueAttachmentKind.Image,
            ContentType = detected,
            FileName = $"capture_{index}{ExtForContentType(detected)}",
            Label = $"Capture {index}",
            Thumbnail = LoadThumb(data)
        });
    }

    /// <summary>
    /// Ouvre <see cref="AnnotateImageWindow"/> et, si l'opérateur valide, remplace
    /// les octets (et le type MIME) de la pièce jointe visée.
    /// </summary>
    private void AnnotateImage(IssueAttachmentVm vm)
    {
        if (vm is null || !vm.IsImage || vm.Data is null) return;
        try
        {
            var win = new AnnotateImageWindow(vm.Data)
            {
                Owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
            };
            // Cancelling, or an empty result, keeps the original bytes, type and thumbnail.
            if (win.ShowDialog() == true && win.Result is { Length: > 0 } result)
            {
                vm.Data = result;
                var type = DetectImageContentType(result) ?? "image/png";
                vm.ContentType = type;
                // ChangeExtension takes the extension without its dot: "capture_1.png" becomes
                // "capture_1.jpg" after a JPEG result.
                vm.FileName = Path.ChangeExtension(vm.FileName, ExtForContentType(type).TrimStart('.'));
                vm.Thumbnail = LoadThumb(result);
            }
        }
        catch
        {
            // L'annotation est facultative : un échec laisse la capture intacte.
        }
    }

    // ----- Capture QR depuis smartphone --------------------------------------

    private async System.Threading.Tasks.Task TogglePhotoCaptureAsync()
    {
        // The same command toggles: when a capture is running, it stops it and clears the QR code.
        if (IsPhotoCaptureActive) { StopPhotoCapture(); return; }
        // A start already in progress owns the port: further clicks are ignored until it ends.
        if (_photoController is not null) return;
        try
        {
            var service = new PhoneCameraService(PhotoPort,
                pageTitle: "Signalement — photos",
                pageInstructions: "Vérifiez vos photos, puis envoyez-les au PC.");
            _photoController = new CaptureController(service);
            _photoVm = new CaptureViewModel(_photoController);
            // Attachments and thumbnails are bound to the view, so additions go through the UI
            // dispatcher.
            _photoVm.ImagesReady += (_, e) => Application.Current.Dispatcher.Invoke(() =>
            {
                foreach (var img in e.Images)
                    AddImage(ImageResizer.ResizeToMax(img), "image/jpeg");
            });
            await _photoVm.StartAsync();
            PhotoQr = _photoVm.QrCode;
            // Shown as active only once StartAsync has returned and the QR code is available.
            IsPhotoCaptureActive = true;
        }
        catch (Exception ex) { StopPhotoCapture(); Status = "Capture photo indisponible : " + ex.Message; }
    }

    private void StopPhotoCapture()
    {
        // Stop errors are ignored so that the state always resets. The next toggle builds a fresh
        // controller.
        try { _photoController?.Stop(); } catch { }
        _photoController = null;
        _photoVm = null;
        PhotoQr = null;
        IsPhotoCaptureActive = false;
    }

    // ----- Capture audio QR depuis smartphone ---------------------------------

    private async System.Threading.Tasks.Task ToggleVoiceCaptureAsync()
    {
        if (IsVoiceCaptureActive) { StopVoiceCapture(); return; }
        if (_voiceController is not null) return;
        try
        {
            var service = new VoiceCaptureService(VoicePort,
                title: "Signalement — note vocale",
                instruction: "Enregistrez vos messages, puis envoyez-les au PC.");
            _voiceController = new VoiceCaptureController(service);
            _voiceVm = new VoiceCaptureViewModel(_voiceController);
            _voiceVm.RecordingsReady += (_, e) => Application.Current.Dispatcher.Invoke(() =>
            {
                foreach (var r in e.Recordings)
                    AddAudio(r);
            });
            await _voiceVm.StartAsync();
            VoiceQr = _voiceVm.QrCode;
            IsVoiceCaptureActive = true;
        }
        catch (Exception ex) { StopVoiceCapture(); Status = "Note vocale indisponible : " + ex.Message; }
    }

    private void StopVoiceCapture()
    {
        try { _voiceController?.Stop(); } catch { }
        _voiceController = null;
        _voiceVm = null;
        VoiceQr = null;
        IsVoiceCaptureActive = false;
    }

    private void AddAudio(byte[] wav)
    {
        if (wav is null || wav.Length == 0) return;
        // Same per-kind numbering as images: the first note is "note_vocale_1.wav" even after
        // three captures.
        var index = Attachments.Count(a => a.Kind == IssueAttachmentKind.Audio) + 1;
        Attachments.Add(new IssueAttachmentVm
        {
            Data = wav,
            Kind = IssueAttachmentKind.Audio,
            ContentType = "audio/wav",
            FileName = $"note_vocale_{index}.wav",
            Label = $"Note vocale {index}"
        });
    }

    /// <summary>
    /// Rejoue une note vocale reçue du smartphone, en place, via un fichier temporaire supprimé en fin de lecture.
    /// </summary>
    private void PlayAudio(IssueAttachmentVm? a)
    {
        if (a is null || a.Kind != IssueAttachmentKind.Audio || a.Data is null) return;
        try
        {
            // A unique name per playback, so two playbacks of the same note never share a file.
            var tmp = Path.Combine(Path.GetTempPath(), $"sp_note_{Guid.NewGuid():N}.wav");
            File.WriteAllBytes(tmp, a.Data);
            var player = new System.Windows.Media.MediaPlayer();
            // Close runs before Delete so that the player releases the file first.
            player.MediaEnded += (_, _) => { try { player.Close(); File.Delete(tmp); } catch { } };
            player.Open(new Uri(tmp));
            player.Play();
        }
        catch { /* rejeu facultatif : la note reste bien jointe pour le support */ }
    }

    // ----- Dépôt --------------------------------------------------------------

    private void Send()
    {
        // Re-checked here so that a blank subject never reaches the spool.
        if (!CanSend) return;
        // Captures are stopped before the bundle is built. OnDialogClosed stops them again, which
        // does nothing once the fields are null.
        StopPhotoCapture();
        StopVoiceCapture();
        var (manifest, blobs) = Build();
        IssueReportSpool.WriteBundle(manifest, blobs);
        // The dialog reports OK only after WriteBundle has returned.
        RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
    }

    private (IssueReportManifest Manifest, System.Collections.Generic.List<IssueAttachmentBlob> Blobs) Build()
    {
        // Signalement manuel : sujet et description de l’opérateur, diagnostics du poste et pièces jointes.
        var manifest = new IssueReportManifest
        {
            Kind = IssueReportKind.Manual,
            CreatedAt = DateTime.Now,
            Title = (Sujet ?? "").Trim(),
            Description = string.IsNullOrWhiteSpace(Description) ? null : Description.Trim(),
            Diagnostics = DiagnosticContext.Snapshot()
        };
        // Copied from the diagnostics snapshot; null when the "app_version" key is absent.
        manifest.AppVersion = manifest.Diagnostics.TryGetValue("app_version", out var v) ? v : null;
        var blobs = Attachments
            .Where(a => a.Data is { Length: > 0 })
            .Select(a => new IssueAttachmentBlob { FileName = a.FileName, ContentType = a.ContentType, Kind = a.Kind, Data = a.Data! })
            .ToList();
        return (manifest, blobs);
    }

    /// <summary>
    /// Type MIME déduit des premiers octets (PNG ou JPEG). <c>null</c> si les octets ne sont ni l’un ni l’autre
    /// (l’appelant retombe alors sur sa valeur déclarée).
    /// </summary>
    private static string? DetectImageContentType(byte[] data) => data switch
    {
        null or { Length: < 4 } => null,
        [0x89, 0x50, ..] => "image/png",
        [0xFF, 0xD8, ..] => "image/jpeg",
        _ => null
    };

    /// <summary>
    /// Every type other than JPEG maps to ".png", including declared fallbacks.
    /// </summary>
    private static string ExtForContentType(string ct) => ct == "image/jpeg" ? ".jpg" : ".png";

    private static BitmapImage? LoadThumb(byte[] data)    // image illisible : pas de miniature.
    {
        try
        {
            var img = new BitmapImage();
            using var ms = new MemoryStream(data);
            img.BeginInit();
            // OnLoad decodes inside EndInit, so the stream can be disposed when the using block
            // ends. Freeze then allows use from any thread.
            img.CacheOption = BitmapCacheOption.OnLoad;
            // Only the width is fixed, so the aspect ratio is kept: a 1920×1080 capture decodes to
            // 240×135.
            img.DecodePixelWidth = 240;
            img.StreamSource = ms;
            img.EndInit();
            img.Freeze();
            return img;
        }
        catch { return null; }
    }

    // ----- IDialogAware ---------------------------------------------------

    public event Action<IDialogResult>? RequestClose;
    /// <summary>
    /// Closing is never blocked, even while a capture is running.
    /// </summary>
    public bool CanCloseDialog() => true;

    public void OnDialogClosed()
    {
        // Every way of closing (Cancel, OK, window close) goes through here and stops both
        // captures.
        StopPhotoCapture();
        StopVoiceCapture();
    }

    public void OnDialogOpened(IDialogParameters parameters) { }
}

using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace DalvoNo.Modules.Stock.EntreesFournisseurs.Import;

/// <summary>
/// Image preview dialog with three edit capabilities — zoom (handled by the view),
/// rotate (90° per click), and crop (drag-rectangle on the image). Save bakes any
/// rotation into the bitmap; cropped bitmaps already carry their result on the
/// <see cref="Image"/> byte stream when Save is clicked.
///
/// All transforms are applied to a copy of the original bytes so the caller's
/// source stream is left untouched on close-without-saving.
/// </summary>
public class ZoomImageViewModel : BindableBase, IDialogAware
{
    private byte[]? image;
    public byte[]? Image
    {
        get => image;
        set
        {
            if (SetProperty(ref image, value))
            {
                RaisePropertyChanged(nameof(IsModified));
                SaveCommand?.RaiseCanExecuteChanged();
            }
        }
    }

    public DelegateCommand SaveCommand { get; }

    public string Title => "Zoom";

    public Brush HeaderBrush => new SolidColorBrush(Color.FromRgb(30, 64, 175));

    public event Action<IDialogResult>? RequestClose;

    // ── Edit state ────────────────────────────────────────────────────────────

    /// <summary>
    /// Accumulated rotation since dialog open, in degrees. Applied to the saved
    /// bytes by Save. The view pushes its live preview angle here.
    /// </summary>
    private double _rotationAngle;
    public double RotationAngle
    {
        get => _rotationAngle;
        set
        {
            if (SetProperty(ref _rotationAngle, value))
            {
                RaisePropertyChanged(nameof(IsModified));
                SaveCommand.RaiseCanExecuteChanged();
            }
        }
    }

    private bool _isCropMode;
    public bool IsCropMode
    {
        get => _isCropMode;
        private set
        {
            if (SetProperty(ref _isCropMode, value)) SaveCommand.RaiseCanExecuteChanged();
        }
    }

    private bool _hasCommittedEdit;

    /// <summary>
    /// Only whole turns count as unmodified. For example, 450 counts as modified (90) and -360 does
    /// not.
    /// </summary>
    public bool IsModified => _hasCommittedEdit || ((int)Math.Round(_rotationAngle) % 360 != 0);

    public DelegateCommand ToggleCropCommand { get; }
    public DelegateCommand CancelCropCommand { get; }

    public ZoomImageViewModel()
    {
        // Save is disabled in crop mode, so a pending rectangle must be applied or cancelled
        // first.
        SaveCommand = new DelegateCommand(Save, () => IsModified && !IsCropMode);
        ToggleCropCommand = new DelegateCommand(ToggleCrop);
        // Cancelling only leaves crop mode. The rotation baked on entry stays in the bytes, and
        // the edit flag stays set.
        CancelCropCommand = new DelegateCommand(() => IsCropMode = false);
    }

    public bool CanCloseDialog() => true;

    public void OnDialogClosed() { }

    public void OnDialogOpened(IDialogParameters parameters)
    {
        if (parameters.TryGetValue<byte[]?>("Image", out var img))
            Image = NormalizeOrientation(img);
    }

    /// <summary>
    /// Apply any JPEG EXIF orientation tag so the preview, rotate, and crop all
    /// operate on a bitmap whose bytes match the visible pixels.
    ///
    /// Run once at dialog-open time: if no orientation transform is needed the
    /// original bytes are returned unchanged; otherwise the bitmap is re-encoded
    /// as JPEG with the orientation baked into the pixel data.
    /// </summary>
    private static byte[]? NormalizeOrientation(byte[]? bytes)
    {
        if (bytes is null || bytes.Length == 0) return bytes;

        try
        {
            using var srcStream = new MemoryStream(bytes);
            var decoder = BitmapDecoder.Create(
                srcStream,
                BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad);
            // Only the first frame is used.
            var frame = decoder.Frames[0];

            var transform = ImageDownscaler.Transformation(frame);
            // No transform needed means the same array is returned without re-encoding.
            if (transform is null) return bytes;

            var transformedBitmap = new TransformedBitmap(frame, transform);
            transformedBitmap.Freeze();
            // The result is always JPEG, even if the input was in another format. Normalisation
            // does not set the edit flag, so Save stays disabled.
            return EncodeJpeg(transformedBitmap);
        }
        catch
        {
            // Don't block the dialog over a failed normalization — the original
            // bytes are still valid; worst case the preview shows a rotated image.
            return bytes;
        }
    }

    private void ToggleCrop()
    {
        if (IsCropMode)
        {
            // Already in crop mode — pressing again cancels.
            IsCropMode = false;
            return;
        }

        // Bake the current visual rotation into the stored bytes BEFORE we enter
        // crop mode. Otherwise the crop overlay shows the rotated bitmap but the
        // crop math runs against the original un-rotated bytes — producing an
        // accurately-sized but visually-wrong result.
        BakeRotationInPlace();
        IsCropMode = true;
    }

    /// <summary>
    /// Apply a crop rectangle (in source-pixel coordinates) to the stored bytes.
    /// Called by the view once the user has dragged a region and clicked Apply.
    /// </summary>
    public void ApplyCrop(Int32Rect rect)
    {
        if (Image is null) { IsCropMode = false; return; }

        try
        {
            // The Image setter raised IsModified before the flag was set, so IsModified is raised
            // again below.
            Image = CropJpeg(Image, rect);
            _hasCommittedEdit = true;
            RaisePropertyChanged(nameof(IsModified));
            SaveCommand.RaiseCanExecuteChanged();
        }
        catch
        {
            // Crop is best-effort — if the math fails (weird EXIF, etc.) just leave
            // the bytes untouched so the user can still save the original.
        }
        finally
        {
            // Crop mode is always left here, even when the crop fails.
            IsCropMode = false;
        }
    }

    /// <summary>
    /// Rasterise the current accumulated visual rotation into the stored bytes and
    /// reset RotationAngle to 0. After this runs, Save has nothing to bake and the
    /// crop code works on bytes that already carry the rotation.
    /// Idempotent — no-op when RotationAngle is already 0.
    /// </summary>
    private void BakeRotationInPlace()
    {
        if (Image is null) return;
        // This maps any angle onto 0–359: -90 becomes 270 and 450 becomes 90.
        int degrees = ((int)Math.Round(_rotationAngle) % 360 + 360) % 360;
        if (degrees == 0) return;

        try
        {
            Image = RotateJpeg(Image, degrees);
            // The flag is set before RotationAngle is zeroed, so the IsModified raised by that
            // setter still reads true.
            _hasCommittedEdit = true;
            RotationAngle = 0;
        }
        catch
        {
            // Bake failed — leave the bytes alone and let the user decide.
        }
    }

    private void Save()
    {
        if (Image is null || !IsModified) return;

        byte[]? toSave;
        try
        {
            int degrees = ((int)Math.Round(_rotationAngle) % 360 + 360) % 360;
            // A rotation is still pending here only if crop mode was never entered since the last
            // turn.
            toSave = degrees == 0 ? Image : RotateJpeg(Image, degrees);
        }
        catch
        {
            // If encoding fails, the dialog stays open and nothing is returned.
            return;
        }

        // The caller reads the result under the "modifiedImage" key.
        var parameters = new DialogParameters { { "modifiedImage", toSave } };
        RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameters));
    }

    // ── Bitmap operations ────────────────────────────────────────────────────

    private static byte[] RotateJpeg(byte[] bytes, double angle)
    {
        var src = Decode(bytes);
        // TransformedBitmap only accepts quarter-turn rotations. The callers pass 90, 180 or 270
        // here.
        var bmp = new TransformedBitmap(src, new RotateTransform(angle));
        bmp.Freeze();
        return EncodeJpeg(bmp);
    }

    private static byte[] CropJpeg(byte[] bytes, Int32Rect rect)
    {
        var src = Decode(bytes);
        // Clamp so the rectangle stays inside the source — the view's mapping math
        // is best-effort across DPI scaling and should never throw the caller off.
        int x = Math.Max(0, Math.Min(rect.X, src.PixelWidth - 1));
        int y = Math.Max(0, Math.Min(rect.Y, src.PixelHeight - 1));
        int w = Math.Max(1, Math.Min(rect.Width, src.PixelWidth - x));
        int h = Math.Max(1, Math.Min(rect.Height, src.PixelHeight - y));

        var cropped = new CroppedBitmap(src, new Int32Rect(x, y, w, h));
        cropped.Freeze();
        return EncodeJpeg(cropped);
    }

    private static BitmapSource Decode(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes);
        var bi = new BitmapImage();
        bi.BeginInit();
        bi.StreamSource = stream;
        // OnLoad decodes fully during EndInit, so the stream can be disposed when the using block
        // ends.
        bi.CacheOption = BitmapCacheOption.OnLoad;
        bi.EndInit();
        bi.Freeze();
        return bi;
    }

    private static byte[] EncodeJpeg(BitmapSource source)
    {
        // Every rotate or crop re-encodes at quality 92, so the loss builds up with each edit.
        var encoder = new JpegBitmapEncoder { QualityLevel = 92 };
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }
}

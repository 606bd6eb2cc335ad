/*
 * Shows the photo that ProduitPhotoService returns for ProduitId, and stays collapsed while the id
 * is empty or no image decodes. Each change of ProduitId runs Charger. Charger cancels the
 * previous load, shows the Attente indicator and awaits the service with a token kept in
 * _annulation. A result is applied only if that token is still the current one, so a slow reply
 * for an earlier id never overwrites a newer one.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace DalvoNo.Modules.Produits.Photos;

/// <summary>
/// La photo d'un produit, posée sous un <c>SpDataGrid</c> pour montrer la ligne surlignée.
/// S'efface quand il n'y en a pas.
/// </summary>
public partial class ProduitPhotoView : UserControl
{
    public static readonly DependencyProperty ProduitIdProperty = DependencyProperty.Register(
        nameof(ProduitId), typeof(Guid), typeof(ProduitPhotoView),
        new PropertyMetadata(Guid.Empty, OnProduitIdChanged));

    public static readonly DependencyProperty CoteImageProperty = DependencyProperty.Register(
        nameof(CoteImage), typeof(double), typeof(ProduitPhotoView),
        new PropertyMetadata(160.0));

    public Guid ProduitId
    {
        get => (Guid)GetValue(ProduitIdProperty);
        set => SetValue(ProduitIdProperty, value);
    }

    /// <summary>Côté de la photo — 160 par défaut.</summary>
    public double CoteImage
    {
        get => (double)GetValue(CoteImageProperty);
        set => SetValue(CoteImageProperty, value);
    }

    /// <summary>
    /// Source of the latest load's token. Annuler nulls it, and Charger compares against it to drop
    /// stale results.
    /// </summary>
    private CancellationTokenSource? _annulation;

    public ProduitPhotoView()
    {
        InitializeComponent();
        // Hidden from the start, so an empty ProduitId takes no layout space.
        Visibility = Visibility.Collapsed;
        // Leaving the tree cancels the pending fetch, which leaves Attente visible so that Loaded
        // knows to restart it.
        Unloaded += (_, _) => Annuler();
        Loaded += (_, _) =>
        {
            // Restarts a load that was cancelled while the control was unloaded.
            if (_annulation is null && ProduitId != Guid.Empty && Attente.Visibility == Visibility.Visible)
                Charger(ProduitId);
        };
    }

    private static void OnProduitIdChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((ProduitPhotoView)d).Charger((Guid)e.NewValue);

    private async void Charger(Guid produitId)
    {
        Annuler();
        // Clears the previous product's picture at once, so it never shows under a new id while
        // loading.
        Photo.Source = null;

        if (produitId == Guid.Empty)
        {
            Visibility = Visibility.Collapsed;
            return;
        }

        var cts = new CancellationTokenSource();
        _annulation = cts;

        Visibility = Visibility.Visible;
        Attente.Visibility = Visibility.Visible;

        byte[]? octets;
        try
        {
            // The service turns cancellation into null, and the catch does the same for any other
            // failure, so every outcome reaches the checks below.
            octets = await ProduitPhotoService.ObtenirAsync(produitId, cts.Token);
        }
        catch
        {
            octets = null;
        }

        // Returns if this load was cancelled or replaced by a newer Charger call; Attente stays
        // visible in that case.
        if (cts.IsCancellationRequested || !ReferenceEquals(_annulation, cts))
            return;

        Attente.Visibility = Visibility.Collapsed;

        var image = Decoder(octets);
        if (image is null)
        {
            Visibility = Visibility.Collapsed;
            return;
        }

        Photo.Source = image;
        Visibility = Visibility.Visible;
    }

    private static BitmapImage? Decoder(byte[]? octets)
    {
        if (octets is null || octets.Length == 0) return null;
        try
        {
            var image = new BitmapImage();
            using var flux = new MemoryStream(octets);
            image.BeginInit();
            // OnLoad reads the whole stream during EndInit, which is why the MemoryStream can be
            // disposed when the method returns.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = flux;
            image.EndInit();
            // Freezing makes the bitmap read-only and usable from any thread.
            image.Freeze();
            return image;
        }
        catch
        {
            return null;
        }
    }

    private void Annuler()
    {
        // _annulation is cleared before cancelling, so the awaiting Charger sees that its token is
        // no longer current.
        var cts = _annulation;
        _annulation = null;
        try { cts?.Cancel(); } catch { }
        cts?.Dispose();
    }
}

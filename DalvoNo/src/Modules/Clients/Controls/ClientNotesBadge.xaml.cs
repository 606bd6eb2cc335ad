using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Prism.Ioc;
using DalvoNo.Modules.Clients.Notes;

namespace DalvoNo.Modules.Clients.Controls;

/// <summary>
/// Bouton 📝 affichant le nombre de notes sur un client ; un clic ouvre ses notes.
/// </summary>
public partial class ClientNotesBadge : UserControl
{
    /// <summary>
    /// Changing ClientId triggers a reload through OnClientIdChanged; null is the default, so the
    /// badge stays in whatever state the XAML gives it until a value is set.
    /// </summary>
    public static readonly DependencyProperty ClientIdProperty =
        DependencyProperty.Register(nameof(ClientId), typeof(int?), typeof(ClientNotesBadge),
            new FrameworkPropertyMetadata(null, OnClientIdChanged));

    public static readonly DependencyProperty AffichageAutoProperty =
        DependencyProperty.Register(nameof(AffichageAuto), typeof(bool), typeof(ClientNotesBadge),
            new PropertyMetadata(true));

    /// <summary>
    /// Id du client — null ou 0 = pas de client : le badge est masqué.
    /// </summary>
    public int? ClientId
    {
        get => (int?)GetValue(ClientIdProperty);
        set => SetValue(ClientIdProperty, value);
    }

    /// <summary>
    /// true (défaut) : signale le client au service à l'affichage s'il a des notes
    /// (voir ClientNotesService.ClientAppeleAsync). false : le professionnel ouvre lui-même.
    /// </summary>
    public bool AffichageAuto
    {
        get => (bool)GetValue(AffichageAutoProperty);
        set => SetValue(AffichageAutoProperty, value);
    }

    private ClientNotesService? _service;
    private ClientNotesService Service =>
        _service ??= ContainerLocator.Current.Resolve<ClientNotesService>();

    /// <summary>
    /// Each refresh takes a new number; a count that comes back after a later refresh has started
    /// is dropped, so a slow query for a previous client never overwrites the current one.
    /// </summary>
    private int _version; // Ignore les chargements dépassés.

    public ClientNotesBadge()
    {
        InitializeComponent();
        // Subscribing on Loaded and unsubscribing on Unloaded keeps the service from holding a
        // reference to a badge that has left the visual tree.
        Loaded += (_, _) => Service.NotesModifiees += OnNotesModifiees;
        Unloaded += (_, _) => Service.NotesModifiees -= OnNotesModifiees;
    }

    /// <summary>
    /// Exceptions are swallowed here, since an async void handler that throws would bring down the
    /// dispatcher.
    /// </summary>
    private static async void OnClientIdChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Chargement non bloquant : async void avec try/catch global.
        try { await ((ClientNotesBadge)d).RafraichirAsync(appelClient: true); }
        catch (Exception) { }
    }

    private async void OnNotesModifiees(int clientId)
    {
        // The event fires for any client; only the one shown here is refreshed, and without
        // notifying the service again.
        if (ClientId != clientId) return; // Pas le client affiché.
        try { await RafraichirAsync(appelClient: false); }
        catch { }
    }

    /// <param name="appelClient">
    /// true : à l'affichage initial du client — prévient le service s'il y a des notes
    /// (gardé par AffichageAuto).
    /// </param>
    private async Task RafraichirAsync(bool appelClient)
    {
        int version = ++_version;
        if (ClientId is not (int id) || id <= 0)
        {
            Visibility = Visibility.Collapsed;
            return;
        }
        (int ecrites, int vocales) = await Service.CompterAsync(id);
        // Stale result: ClientId changed during the await.
        if (version != _version) return;
        int total = ecrites + vocales;
        Appliquer(total, ecrites, vocales);
        Visibility = Visibility.Visible;
        // The service is notified only on the first display with notes, e.g. 2 written + 1 voice
        // gives total 3, so it is called with 3; a zero count never notifies.
        if (appelClient && AffichageAuto && total > 0)
            await Service.ClientAppeleAsync(id, total);
    }

    private void Appliquer(int total, int ecrites, int vocales)
    {
        // With no notes the button becomes an invitation to add one, using muted theme resources
        // instead of the warning colours.
        if (total == 0)
        {
            Bouton.Content = "📝 +";
            Bouton.Background = Brushes.Transparent;
            Bouton.SetResourceReference(ButtonBase.BorderBrushProperty, "Border.Default");
            Bouton.SetResourceReference(ButtonBase.ForegroundProperty, "Text.Muted");
            Bouton.ToolTip = "Ajouter une note (écrite ou vocale) à ce client";
            return;
        }
        Bouton.Content = $"📝 {total}";
        Bouton.SetResourceReference(ButtonBase.BackgroundProperty, "Warning.Solid");
        Bouton.SetResourceReference(ButtonBase.BorderBrushProperty, "Warning.Solid");
        Bouton.SetResourceReference(ButtonBase.ForegroundProperty, "Warning.OnSolid");
        var parties = new List<string>();
        // Singular and plural are chosen per kind, e.g. 1 written and 2 voice give "1 note écrite
        // et 2 notes vocales".
        if (ecrites > 0) parties.Add(ecrites == 1 ? "1 note écrite" : $"{ecrites} notes écrites");
        if (vocales > 0) parties.Add(vocales == 1 ? "1 note vocale" : $"{vocales} notes vocales");
        Bouton.ToolTip = string.Join(" et ", parties) + " — cliquer pour les voir";
    }

    private void OnClick(object sender, RoutedEventArgs e)
    {
        // Clicking does nothing when no valid client is set.
        if (ClientId is int id && id > 0)
            Service.Ouvrir(id);
    }
}

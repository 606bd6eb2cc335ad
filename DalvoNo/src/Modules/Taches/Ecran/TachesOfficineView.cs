using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace DalvoNo.Modules.Taches.Ecran;

public sealed class PieceApercu : Prism.Mvvm.BindableBase
{
    public PieceApercu(PieceLigne piece) { Piece = piece; }
    public PieceLigne Piece { get; }
    public bool EstPhoto => Piece.Type == "Photo";
    public bool EstSon => Piece.Type == "NoteVocale";
    /// <summary>
    /// A duration of 0 or less is left out of the voice-note label; any other type shows its raw
    /// type name.
    /// </summary>
    public string Libelle => (EstPhoto ? "📷 Photo" : EstSon
        ? "🎤 Note vocale" + (Piece.DureeSecondes > 0 ? $" ({Piece.DureeSecondes} s)" : "")
        : Piece.Type) + $" — {Piece.Auteur}, {Piece.CreeLe:dd/MM HH:mm}";

    private ImageSource? _image;
    /// <summary>
    /// AImage is derived from Image, so it is raised only when Image actually changes.
    /// </summary>
    public ImageSource? Image { get => _image; set { if (SetProperty(ref _image, value)) RaisePropertyChanged(nameof(AImage)); } }
    public bool AImage => Image is not null;
}

/// <summary>Fenêtre d'aperçu d'une photo jointe, au clic (réutilisable).</summary>
public static class ApercuPhoto
{
    // Une seule fenêtre d'aperçu à la fois : un clic pendant que l'une est
    // ouverte remplace son image (plus d'empilement de fenêtres).
    private static Window? _ouverte;

    /// <summary>Affiche l'image dans une fenêtre ajustée à l'écran ; Échap la
    /// ferme. Renvoie la fenêtre ouverte.</summary>
    public static Window Afficher(byte[] octets, string titre, Window? proprietaire = null)
    {
        var image = new System.Windows.Controls.Image
        {
            Source = DalvoNo.Modules.Taches.Poste.TacheCarteViewModel.Decoder(octets, 1600),
            Stretch = Stretch.Uniform,
            Margin = new Thickness(12),
        };
        // When a preview window is already open, it is reused: the new image and title replace the
        // old ones, and the owner given now is ignored.
        if (_ouverte is not null)
        {
            _ouverte.Title = titre;
            _ouverte.Content = image;
            _ouverte.Activate();
            return _ouverte;
        }
        var ecran = SystemParameters.WorkArea;
        var owner = proprietaire ?? System.Windows.Application.Current?.MainWindow;
        var fenetre = new Window
        {
            Title = titre,
            Content = image,
            Width = Math.Min(1000, ecran.Width * 0.8),
            Height = Math.Min(800, ecran.Height * 0.8),
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Owner = owner,
            Topmost = owner?.Topmost == true,
            ShowInTaskbar = false,
        };
        fenetre.SetResourceReference(Control.BackgroundProperty, "Surface.Card");
        fenetre.PreviewKeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) fenetre.Close(); };
        Modules.Core.Behaviors.UiScale.AttachConsumer(fenetre);
        // The reference is cleared only if it still points to this window, so closing a window
        // that is no longer tracked cannot drop the current one.
        fenetre.Closed += (_, _) => { if (ReferenceEquals(_ouverte, fenetre)) _ouverte = null; };
        // Recorded before Show so a second click always finds this window.
        _ouverte = fenetre;
        fenetre.Show();
        return fenetre;
    }
}

public partial class TachesOfficineView : TabItem
{
    private int _ongletPrecedent = -1;

    public TachesOfficineView()
    {
        InitializeComponent();
    }

    private async void OnOngletChange(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles from nested selectors such as combo boxes inside the tabs; only
        // changes raised by this TabControl are handled.
        if (!ReferenceEquals(e.OriginalSource, sender) || sender is not TabControl onglets) return;
        // The previous index is read before being overwritten so the leave tests below compare old
        // with new.
        var precedent = _ongletPrecedent;
        _ongletPrecedent = onglets.SelectedIndex;
        // Le second onglet place le focus sur la saisie d'une nouvelle tâche ;
        // quitter le troisième ou le quatrième onglet referme son écran.
        if (onglets.SelectedIndex == 1)
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input,
                new System.Action(() => NvTitreBox.Focus()));
        // The settings screen is closed only on leaving tab 2 for another tab, not on reselecting
        // it.
        if (precedent == 2 && onglets.SelectedIndex != 2 && DataContext is TachesOfficineViewModel vm)
            await vm.QuitterReglagesAsync();
        // This check runs after the settings close above has been awaited, so both steps happen in
        // order.
        if (precedent == 3 && onglets.SelectedIndex != 3 && DataContext is TachesOfficineViewModel vm3)
            await vm3.Reglementation.QuitterAsync();
    }

    public static readonly IValueConverter PositifConverter = new Positif();
    sealed class Positif : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => value is int n && n > 0;
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => Binding.DoNothing;
    }

    public static readonly IValueConverter ZeroVisibleConverter = new ZeroVisible();
    sealed class ZeroVisible : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => (value is int n && n == 0) ? Visibility.Visible : Visibility.Collapsed;
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => Binding.DoNothing;
    }

    public static readonly IValueConverter DelaiConverter = new Delai();
    sealed class Delai : IValueConverter
    {
        /// <summary>
        /// A value that is not a double becomes null here.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => SuiviTaches.DelaiLisible(value as double?);
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => Binding.DoNothing;
    }

    public static readonly IValueConverter PlurielConverter = new Pluriel();
    sealed class Pluriel : IValueConverter
    {
        // Paramètre « singulier|pluriel ».
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A non-int value counts as 0.
            var n = value is int v ? v : 0;
            var parties = (parameter as string ?? "").Split('|');
            // Without a "|" in the parameter, only the singular is passed and the plural is null;
            // a missing parameter gives an empty singular.
            return CompteRenduTaches.Pluriel(n, parties[0], parties.Length > 1 ? parties[1] : null);
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => Binding.DoNothing;
    }
}

/// <summary>Option présentable en clair dans un ComboBox.</summary>
public sealed class OptionTache<T>
{
    public string Libelle { get; init; } = "";
    public T Valeur { get; init; } = default!;
    public override string ToString() => Libelle;
}

/// <summary>Un jour cochable dans une liste d'options.</summary>
public sealed class JourOption : Prism.Mvvm.BindableBase
{
    private bool _coche;
    public int Index { get; init; }
    public string Libelle { get; init; } = "";
    public bool Coche { get => _coche; set => SetProperty(ref _coche, value); }
}

/// <summary>Une ligne du tableau de routage : un type de tâche, ses
/// destinataires, son seuil, ses délais et son interrupteur.</summary>
public sealed class RoutageLigne : Prism.Mvvm.BindableBase
{
    public string? Aide { get; init; }
    /// <summary>La ligne a un seuil réglable.</summary>
    public bool AvecSeuil { get; init; }
    public bool SansSeuilAffiche => !AvecSeuil;
    public int MaxOuvertes { get => _max; set { if (SetProperty(ref _max, value)) RaisePropertyChanged(nameof(MaxOuvertesApres)); } }
    /// <summary>« tâche » au singulier, « tâches » au pluriel.</summary>
    public string MaxOuvertesApres => MaxOuvertes >= 2 ? " tâches ouvertes" : " tâche ouverte";
    public string Type { get; init; } = "";
    public string Libelle { get; init; } = "";
    public string Icone { get; init; } = "";
    /// <summary>L'unité affichée du seuil.</summary>
    public string UniteSeuil { get; init; } = "";
    public bool ParRegle { get; init; }
    public bool SansRegle => !ParRegle;
    /// <summary>« Destinataire : celui de chaque obligation » quand true.</summary>
    public bool DestinataireParTache { get; init; }
    /// <summary>Le choix des destinataires est proposé pour les lignes par
    /// règle dont le destinataire n'est pas fixé par tâche.</summary>
    public bool AvecDestinataires => ParRegle && !DestinataireParTache;
    /// <summary>Le texte affiché à la place du sélecteur de destinataires, ou
    /// null quand le sélecteur est montré.</summary>
    public string? TexteDestinataire => DestinataireParTache
        ? "Destinataire : celui de chaque obligation (onglet Réglementation)."
        : SansRegle ? "Destinataire : celui choisi à la création." : null;
    public bool ATexteDestinataire => TexteDestinataire is not null;
    public string SeuilAvant { get; init; } = "";
    /// <summary>Libellé après le seuil au singulier, utilisé quand le seuil
    /// vaut moins de 2.</summary>
    public string? SeuilApresSingulier { get; init; }
    /// <summary>
    /// With no singular label supplied, the plural is used for every value, including 0 and 1.
    /// </summary>
    public string SeuilApres => Seuil >= 2 || SeuilApresSingulier is null
        ? SeuilApresPluriel
        : SeuilApresSingulier;
    /// <summary>Note affichée entre parenthèses quand le seuil vaut 0.</summary>
    public string? SeuilZero { get; init; }
    /// <summary>
    /// The note shows only at exactly 0 and only when a text for zero was supplied; otherwise it is
    /// empty rather than null.
    /// </summary>
    public string SeuilNote => Seuil == 0 && SeuilZero is not null ? "(" + SeuilZero + ")" : "";
    public string SeuilApresPluriel { get; init; } = "";
    public bool Actif { get => _actif; set => SetProperty(ref _actif, value); }
    public OptionTache<string>? Principal { get => _principal; set => SetProperty(ref _principal, value); }
    public OptionTache<string>? Secours { get => _secours; set => SetProperty(ref _secours, value); }
    /// <summary>
    /// SeuilNote and SeuilApres are computed from Seuil, so both are raised here or the labels
    /// would stay stale.
    /// </summary>
    public int Seuil { get => _seuil; set { if (SetProperty(ref _seuil, value)) { RaisePropertyChanged(nameof(SeuilNote)); RaisePropertyChanged(nameof(SeuilApres)); } } }
    /// <summary>Le délai de relance, en minutes.</summary>
    public int DelaiRelance { get => _relance; set { if (SetProperty(ref _relance, value)) { RaisePropertyChanged(nameof(RelanceValeur)); RaisePropertyChanged(nameof(RelanceUnite)); } } }
    /// <summary>
    /// Writing the number keeps the current unit. Since the unit is derived again from the total,
    /// typing 24 with "h" yields 1440 and the row then shows 1 j.
    /// </summary>
    public int RelanceValeur { get => Decomposer(_relance).Valeur; set => DelaiRelance = Composer(value, RelanceUnite); }
    /// <summary>
    /// Changing the unit keeps the displayed number and rescales it, so 2 h switched to "j" becomes
    /// 2880 minutes. A null or unchanged unit is ignored, which stops a combo box rebinding from
    /// recomputing the delay.
    /// </summary>
    public string RelanceUnite { get => Decomposer(_relance).Unite; set { if (value is not null && value != RelanceUnite) DelaiRelance = Composer(RelanceValeur, value); } }
    /// <summary>Le délai d'escalade, en minutes.</summary>
    public int DelaiEscalade { get => _escalade; set { if (SetProperty(ref _escalade, value)) { RaisePropertyChanged(nameof(EscaladeValeur)); RaisePropertyChanged(nameof(EscaladeUnite)); } } }
    /// <summary>
    /// Same composition as the reminder delay: the number is kept in the unit currently derived
    /// from the minutes.
    /// </summary>
    public int EscaladeValeur { get => Decomposer(_escalade).Valeur; set => DelaiEscalade = Composer(value, EscaladeUnite); }
    /// <summary>
    /// A null or unchanged unit leaves the escalation delay untouched; otherwise the current number
    /// is rescaled into the new unit.
    /// </summary>
    public string EscaladeUnite { get => Decomposer(_escalade).Unite; set { if (value is not null && value != EscaladeUnite) DelaiEscalade = Composer(EscaladeValeur, value); } }

    private bool _actif;
    private OptionTache<string>? _principal;
    private OptionTache<string>? _secours;
    private int _seuil;
    private int _max;
    private int _relance;
    private int _escalade;

    /// <summary>Un compte de minutes dans l'unité la plus grande qui divise
    /// pile — 1440 → 1 j ; 30 → 30 min — sinon l'unité fine prise telle quelle.</summary>
    public static (int Valeur, string Unite) Decomposer(int minutes)
    {
        // A zero or negative count never takes "j" or "h": it stays in minutes as is. Example:
        // 2880 → (2, "j"); 90 → (90, "min") because 90 is not a whole number of hours.
        if (minutes > 0 && minutes % 1440 == 0) return (minutes / 1440, "j");
        if (minutes > 0 && minutes % 60 == 0) return (minutes / 60, "h");
        return (minutes, "min");
    }

    public static readonly IReadOnlyList<string> Unites = ["min", "h", "j"];
    /// <summary>Valeur × 60 (heures) ou × 1440 (jours).</summary>
    public static int Composer(int valeur, string unite)
        => Math.Max(0, valeur) * (unite == "j" ? 1440 : unite == "h" ? 60 : 1);
}

/// <summary>Une ligne du panneau d'administration des tâches récurrentes —
/// modèle + destinataire + interrupteur.</summary>
public sealed class RecurrenteLigne : Prism.Mvvm.BindableBase
{
    private readonly Func<RecurrenteLigne, System.Threading.Tasks.Task> _surBascule;

    public RecurrenteLigne(DalvoNo.Models.TacheRecurrenteSet m, string destinataire,
        Func<RecurrenteLigne, System.Threading.Tasks.Task> surBascule)
    {
        Id = m.Id;
        Titre = m.Titre;
        // La durée estimée du modèle, lisible.
        Description = RecurrencesTaches.Decrire(m)
            + (m.DureeMinutes > 0 ? $" · {m.DureeMinutes} min pour la faire" : "");
        Destinataire = destinataire;
        _actif = m.Actif;
        _surBascule = surBascule;
    }

    public int Id { get; }
    public string Titre { get; }
    public string Description { get; }
    public string Destinataire { get; }

    private bool _actif;
    /// <summary>Le modèle actif — chaque changement est transmis au rappel de
    /// bascule.</summary>
    public bool Actif { get => _actif; set { if (SetProperty(ref _actif, value)) _surBascule(this); } }
}

using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Xaml.Behaviors;
using System.Windows.Input;
using DalvoNo.Core.Abstractions;
using System.Windows.Threading;
using System.Diagnostics;
using System.ComponentModel;
using System.Windows.Documents;
using System.Windows.Media;
using System.Linq;
using System.Collections;
using System.Collections.Generic;

namespace DalvoNo.Modules.Core.Behaviors;

/// <summary>
/// Each time the DataContext changes, the TextBox is emptied and takes focus, so a newly bound item
/// starts with a blank, ready field.
/// </summary>
public class DataContextChangeBehavior : Behavior<TextBox>
{
    protected override void OnAttached()
    {
        AssociatedObject.DataContextChanged += OnLostFocusHandler;
    }

    protected override void OnDetaching()
    {
        AssociatedObject.DataContextChanged -= OnLostFocusHandler;
    }

    private void OnLostFocusHandler(object sender, DependencyPropertyChangedEventArgs e)
    {
        AssociatedObject.Text = "";
        AssociatedObject.Focus();
    }
}

/// <summary>
/// Anneau de « focus visible » posé sur l'élément qui reçoit le focus clavier,
/// uniquement lorsque la dernière saisie vient du clavier (pas de la souris).
/// Propriété attachée Actif : posée sur un conteneur, elle suit le focus de
/// tous ses descendants. Idempotent.
/// </summary>
public static class FocusClavierVisible
{
    public static readonly DependencyProperty ActifProperty =
        DependencyProperty.RegisterAttached("Actif", typeof(bool), typeof(FocusClavierVisible),
            new PropertyMetadata(false, OnActifChanged));

    public static bool GetActif(DependencyObject d) => (bool)d.GetValue(ActifProperty);
    public static void SetActif(DependencyObject d, bool value) => d.SetValue(ActifProperty, value);

    static void OnActifChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UIElement c) return;
        // RemoveHandler d'abord : un second passage ne double pas les handlers.
        c.RemoveHandler(Keyboard.GotKeyboardFocusEvent, (KeyboardFocusChangedEventHandler)OnFocus);
        c.RemoveHandler(Keyboard.LostKeyboardFocusEvent, (KeyboardFocusChangedEventHandler)OnPerte);
        // Any value other than true leaves the handlers removed.
        if (e.NewValue is true)
        {
            // handledEventsToo : les handlers sont appelés même si l'événement est déjà traité.
            c.AddHandler(Keyboard.GotKeyboardFocusEvent, (KeyboardFocusChangedEventHandler)OnFocus, true);
            c.AddHandler(Keyboard.LostKeyboardFocusEvent, (KeyboardFocusChangedEventHandler)OnPerte, true);
        }
    }

    // Le dernier périphérique d'entrée donne la provenance du focus.
    internal static bool VientDuClavier()
        => InputManager.Current.MostRecentInputDevice is KeyboardDevice;

    static void OnFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // A focus change that follows mouse input never gets the ring.
        if (e.NewFocus is not FrameworkElement nouveau || !VientDuClavier()) return;
        // Le fond GridSurface ne reçoit jamais l'anneau.
        if (nouveau.GetType().Name == "GridSurface") return;
        Poser(nouveau);
    }

    static void OnPerte(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (e.OldFocus is FrameworkElement ancien) Retirer(ancien);
    }

    internal sealed class AnneauFocus : Adorner
    {
        public AnneauFocus(UIElement element) : base(element) { IsHitTestVisible = false; }
        protected override void OnRender(DrawingContext dc)
        {
            // Ressource Info.Solid si elle est trouvée, sinon un bleu de repli.
            var brosse = (AdornedElement as FrameworkElement)
                ?.TryFindResource("Info.Solid") as Brush
                ?? new SolidColorBrush(Color.FromRgb(39, 110, 241));
            var a = AdornedElement.RenderSize;
            // Two pixels outside each edge: a 100×30 element gets a 104×34 ring at (-2,-2), drawn
            // with a 2-pixel pen and 4-pixel corners.
            var r = new System.Windows.Rect(-2, -2, a.Width + 4, a.Height + 4);
            dc.DrawRoundedRectangle(null, new Pen(brosse, 2), r, 4, 4);
        }
    }

    internal static void Poser(FrameworkElement cible)
    {
        var couche = System.Windows.Documents.AdornerLayer.GetAdornerLayer(cible);
        // Without an adorner layer above the element, no ring is drawn and nothing fails.
        if (couche is null) return;
        // Un seul anneau par élément.
        var existants = couche.GetAdorners(cible);
        if (existants is not null)
            foreach (var a in existants)
                if (a is AnneauFocus) return;
        couche.Add(new AnneauFocus(cible));
    }

    internal static void Retirer(FrameworkElement cible)
    {
        var couche = System.Windows.Documents.AdornerLayer.GetAdornerLayer(cible);
        var adorners = couche?.GetAdorners(cible);
        // A null layer leaves adorners null too, so the layer is non-null after this check.
        if (adorners is null) return;
        foreach (var a in adorners)
            if (a is AnneauFocus f) couche!.Remove(f);
    }
}

public class MoveFocusBehavior : Behavior<UIElement>
{
    protected override void OnAttached()
    {
        AssociatedObject.PreviewKeyDown += OnKeyDownHandler;
        AssociatedObject.KeyUp += OnKeyUpHandler;
        AssociatedObject.PreviewKeyUp += OnKeyUpHandler;
    }

    // Laisser passer la touche : un ComboBox ouvert sur Enter/Escape s'en sert
    // pour sélectionner ou fermer, pas pour passer au champ suivant.
    static bool DoitLaisserPasser(object sender)
        => sender is ComboBox liste && liste.IsDropDownOpen;

    /// <summary>
    /// Enter is marked handled on key-up as well as key-down, unless a ComboBox drop-down is open.
    /// </summary>
    void OnKeyUpHandler(object sender, KeyEventArgs e)
    {
        if (e.Key is not (Key.Enter or Key.Return)) return;
        if (DoitLaisserPasser(sender)) return;
        e.Handled = true;
    }

    protected override void OnDetaching()
    {
        AssociatedObject.PreviewKeyDown -= OnKeyDownHandler;
        AssociatedObject.KeyUp -= OnKeyUpHandler;
        AssociatedObject.PreviewKeyUp -= OnKeyUpHandler;
    }
    void OnKeyDownHandler(object sender, KeyEventArgs e)
    {
        if (e.Key is Key.Enter or Key.Return)
        {
            if (DoitLaisserPasser(sender)) return;
            (sender as UIElement).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            e.Handled = true;
        }
    }
}
/// <summary>
/// Chips de période pour les paires « date début / date fin » d'un menu de recherche.
/// Posé sur un Button : le DataContext du bouton porte les critères de recherche.
///
/// Poser une période REMPLACE la plage : les deux bornes d'une même propriété
/// (d'un côté Greater(OrEqual), de l'autre Less(OrEqual)) reçoivent les dates,
/// puis la recherche est relancée.
/// </summary>
public static class PeriodeRapide
{
    public static readonly DependencyProperty PeriodeProperty =
        DependencyProperty.RegisterAttached("Periode", typeof(string), typeof(PeriodeRapide),
            new PropertyMetadata(null, OnPeriodeChanged));

    public static string GetPeriode(DependencyObject obj) => (string)obj.GetValue(PeriodeProperty);
    public static void SetPeriode(DependencyObject obj, string value) => obj.SetValue(PeriodeProperty, value);

    static void OnPeriodeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Button bouton) return;
        bouton.Click -= OnChipClick;
        if (e.NewValue is string) bouton.Click += OnChipClick;
    }

    static void OnChipClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button bouton) return;
        // An unknown period gives a null start, and the chip then does nothing.
        var (debut, fin) = Bornes(GetPeriode(bouton));
        if (debut is null) return;
        // The button needs a DataContext, and it must expose a start/end date pair.
        if (bouton.DataContext is not { } critere) return;
        var paire = TrouverPaireDate(critere);
        if (paire is null) return;
        var (bornesDeb, bornesFin) = paire.Value;

        // A strict GreaterThan needs the last moment of the day before, so the first day counts
        // whole whether the dates carry a time or not.
        FixerDate(bornesDeb, Operateur(bornesDeb) == "GreaterThan" ? debut.Value.AddTicks(-1) : debut.Value);
        // The chip bounds are inclusive. A strict LessThan therefore needs the next day: for
        // "Hier", the end becomes today at midnight.
        FixerDate(bornesFin, Operateur(bornesFin) == "LessThan" ? fin!.Value.AddDays(1) : fin!.Value);

        // The search is relaunched only when the command exists and CanExecute returns true.
        if (critere.GetType().GetProperty("SearchAllCriteriaCommand")?.GetValue(critere) is ICommand rechercher && rechercher.CanExecute(null))
            rechercher.Execute(null);
    }

    /// <summary>Bornes calendaires INCLUSIVES d'un chip (testable sans UI).</summary>
    internal static (DateTime? Debut, DateTime? Fin) Bornes(string periode, DateTime aujourdHui)
    {
        // The time of day is dropped, so every bound falls at midnight.
        aujourdHui = aujourdHui.Date;
        // This is the first day of the current month. "MoisPasse" runs from the first day of the
        // previous month to the day before this one.
        var moisCourant = new DateTime(aujourdHui.Year, aujourdHui.Month, 1);
        return periode switch
        {
            "Aujourdhui" => (aujourdHui, aujourdHui),
            "Hier" => (aujourdHui.AddDays(-1), aujourdHui.AddDays(-1)),
            "IlYA2Jours" => (aujourdHui.AddDays(-2), aujourdHui.AddDays(-2)),
            "CeMois" => (moisCourant, aujourdHui),
            "MoisPasse" => (moisCourant.AddMonths(-1), moisCourant.AddDays(-1)),
            _ => (null, null),
        };
    }

    static (DateTime? Debut, DateTime? Fin) Bornes(string periode) => Bornes(periode, DateTime.Today);

    static string? Operateur(object critere) => critere.GetType().GetProperty("SelectedOperator")?.GetValue(critere)?.ToString();

    // ─────────────────────────────────────────────────────────────
    // Masquage automatique
    // ─────────────────────────────────────────────────────────────
    // Posé sur un conteneur : se replie tant que son DataContext ne porte PAS
    // de paire de bornes de date.
    public static readonly DependencyProperty AutoMasquerProperty =
        DependencyProperty.RegisterAttached("AutoMasquer", typeof(bool), typeof(PeriodeRapide),
            new PropertyMetadata(false, OnAutoMasquerChanged));

    public static bool GetAutoMasquer(DependencyObject obj) => (bool)obj.GetValue(AutoMasquerProperty);
    public static void SetAutoMasquer(DependencyObject obj, bool value) => obj.SetValue(AutoMasquerProperty, value);

    static void OnAutoMasquerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only setting the value to true attaches the handlers; setting it to false does not
        // collapse or detach anything.
        if (d is not FrameworkElement el || e.NewValue is not true) return;
        // Le DataContext peut arriver après le chargement : réévalué à chaque changement.
        el.Loaded += (_, _) => Evaluer(el);
        el.DataContextChanged += (_, _) => Evaluer(el);
    }

    static (object Debut, object Fin)? TrouverPaireDate(object? vm)
    {
        if (vm?.GetType().GetProperty("SearchCriteria")?.GetValue(vm) is not IEnumerable pourVoir) return null;
        var dates = new List<(object Critere, string Chemin, string Operateur)>();
        foreach (var critere in pourVoir)
        {
            var type = critere.GetType();
            // Only criteria whose IsDateEditor is true count; the others are ignored.
            if (type.GetProperty("IsDateEditor")?.GetValue(critere) is bool b && b)
            {
                var op = type.GetProperty("SelectedOperator")?.GetValue(critere)?.ToString();
                var prop = type.GetProperty("SelectedProperty")?.GetValue(critere);
                var chemin = prop?.GetType().GetProperty("FullPath")?.GetValue(prop)?.ToString();
                // A missing path or operator becomes an empty string. Criteria with no path are
                // therefore grouped together under the empty path.
                dates.Add((critere, chemin ?? string.Empty, op ?? string.Empty));
            }
        }
        // Une borne basse et une borne haute sur le même chemin ; une seule borne → chip inerte.
        foreach (var groupe in dates.GroupBy(d => d.Chemin))
        {
            // Within a path, the first lower bound and the first upper bound are taken. The first
            // path in source order that has both wins.
            var deb = groupe.FirstOrDefault(d => d.Operateur is "GreaterThanOrEqual" or "GreaterThan").Critere;
            var fin = groupe.FirstOrDefault(d => d.Operateur is "LessThanOrEqual" or "LessThan").Critere;
            if (deb is not null && fin is not null) return (deb, fin);
        }
        return null;
    }

    static void FixerDate(object critere, DateTime valeur)
        => critere.GetType().GetProperty("DateSearchValue")?.SetValue(critere, valeur);

    internal static void Evaluer(FrameworkElement fe)
    {
        // Re-evaluated from scratch each time, so a new DataContext without a date pair collapses
        // the container again.
        fe.Visibility = TrouverPaireDate(fe.DataContext).HasValue ? Visibility.Visible : Visibility.Collapsed;
    }
}

/// <summary>
/// Soumission automatique d'un champ de recherche qui reçoit la saisie d'un
/// lecteur de codes-barres. Un lecteur USB émule un clavier : les caractères
/// arrivent en rafale d'au moins 4 caractères à moins de 35 ms d'intervalle.
/// Une saisie humaine ne peut pas tenir cette cadence.
///
/// Le lecteur peut envoyer le code en plusieurs rafales proches : la confirmation
/// attend donc une pause après le dernier caractère avant de lancer la recherche.
/// Le marqueur IsScanning suit la rafale de caractères.
/// </summary>
public class ScannerAutoSubmitBehavior : Behavior<TextBox>
{
    /// <summary>
    /// A gap longer than this between two characters marks the burst as typed by hand.
    /// </summary>
    const int MaxInterCharMs = 35;
    /// <summary>
    /// Bursts shorter than this are never submitted, even at scanner speed.
    /// </summary>
    const int MinScanLength = 4;
    /// <summary>
    /// Submission waits this long after the last character, so a code sent in several close bursts
    /// is submitted once.
    /// </summary>
    const int QuietPeriodMs = 150;

    readonly Stopwatch _stopwatch = new();
    readonly DispatcherTimer _quietTimer = new() { Interval = TimeSpan.FromMilliseconds(QuietPeriodMs) };
    int _burstCharCount;
    bool _burstLooksLikeScan = true;

    protected override void OnAttached()
    {
        AssociatedObject.PreviewTextInput += OnPreviewTextInput;
        AssociatedObject.PreviewKeyDown += OnPreviewKeyDown;
        _quietTimer.Tick += OnQuietTimerTick;
    }

    protected override void OnDetaching()
    {
        AssociatedObject.PreviewTextInput -= OnPreviewTextInput;
        AssociatedObject.PreviewKeyDown -= OnPreviewKeyDown;
        _quietTimer.Stop();
        _quietTimer.Tick -= OnQuietTimerTick;
    }

    void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        var charCount = e.Text?.Length ?? 0;
        if (charCount == 0) return;

        // A count of zero means no burst is in progress: either this is the first character, or
        // the burst was reset.
        if (_burstCharCount == 0)
        {
            // Premier caractère : la cadence inter-caractères ne peut pas encore être
            // évaluée. On suppose scan ; le caractère suivant la corrigera s'il
            // dépasse la limite.
            _burstLooksLikeScan = true;
            _stopwatch.Restart();
            SetScanning(true);
        }
        else if (_stopwatch.Elapsed.TotalMilliseconds > MaxInterCharMs)
        {
            // Ce caractère suit une pause : une saisie humaine pouvait déjà y être mêlée.
            _burstLooksLikeScan = false;
            SetScanning(false);
        }
        else
        {
            _stopwatch.Restart();
        }

        // Counts characters, not events: a single input of several characters adds all of them.
        _burstCharCount += charCount;
        _quietTimer.Stop();
        // Restarting the timer makes the tick fire 150 ms after the latest character, not after
        // the first.
        _quietTimer.Start();
    }

    void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // These editing keys end the burst without submitting. Enter is left to the field's own
        // handling.
        if (e.Key is Key.Back or Key.Enter or Key.Escape or Key.Delete)
            ResetBurst();
    }

    void OnQuietTimerTick(object? sender, EventArgs e)
    {
        _quietTimer.Stop();

        // For example, 4 characters each under 35 ms apart are submitted, while 3 are not,
        // whatever their speed.
        var wasScan = _burstLooksLikeScan && _burstCharCount >= MinScanLength;
        // The burst is reset before the search runs, so IsScanning is already false by then.
        ResetBurst();

        if (!wasScan) return;
        if (AssociatedObject.DataContext is not IMultiLevelSearchViewModel vm) return;

        if (vm.ReturnCMD?.CanExecute(vm) == true)
            vm.ReturnCMD.Execute(vm);
    }

    void ResetBurst()
    {
        // IsScanning is cleared only when a burst actually began. This avoids writing to the view
        // model when no character was received.
        if (_burstCharCount > 0)
            SetScanning(false);
        _burstCharCount = 0;
        _burstLooksLikeScan = true;
        _quietTimer.Stop();
    }

    void SetScanning(bool value)
    {
        if (AssociatedObject.DataContext is IMultiLevelSearchViewModel vm)
            vm.IsScanning = value;
    }
}
/// <summary>
/// Keeps the list's current item scrolled into view whenever the current position moves.
/// </summary>
public class ScrollIntoViewBehavior : Behavior<ListBox>
{
    protected override void OnAttached()
    {
        AssociatedObject.Items.CurrentChanged += OnCurrentChanged;
        AssociatedObject.Items.CurrentChanging += OnCurrentChanging;
    }

    private void OnCurrentChanging(object sender, CurrentChangingEventArgs e)
    {
        e.Cancel = sender is ListBox listBox
                   && (listBox.Items.CurrentPosition == listBox.Items.Count - 1
                       || listBox.Items.CurrentPosition == 0);
    }

    protected override void OnDetaching()
    {
        AssociatedObject.Items.CurrentChanged -= OnCurrentChanged;
        AssociatedObject.Items.CurrentChanging -= OnCurrentChanging;
    }

    private void OnCurrentChanged(object? sender, EventArgs e)
    {
        // CurrentItem may be null when no item is current.
        AssociatedObject.ScrollIntoView(AssociatedObject.Items.CurrentItem);
    }
}

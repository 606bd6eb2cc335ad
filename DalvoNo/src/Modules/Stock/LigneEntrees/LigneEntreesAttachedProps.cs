/*
 * Attached properties that let XAML reorder an ItemsControl's children and move keyboard focus
 * into a text box. Order rebuilds Items by element Name. FocusIn and FocusField each queue up to
 * 20 Background-priority dispatcher attempts, so focus lands once the visual tree exists. FocusIn
 * targets the host's own or first descendant TextBox, and FocusField targets a TextBox at or under
 * a named element. Each callback runs only when the new value differs from the old one, so setting
 * the same value again does nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DalvoNo.Modules.Stock.LigneEntrees;

public static class LigneEntreesAttachedProps
{
    // === Tri (SortedDictionary<int,string>) ===
    public static readonly DependencyProperty OrderProperty =
        DependencyProperty.RegisterAttached(
            "Order",
            typeof(SortedDictionary<int, string>),
            typeof(LigneEntreesAttachedProps),
            new PropertyMetadata(null, OnOrderChanged));

    public static SortedDictionary<int, string>? GetOrder(DependencyObject obj)
        => (SortedDictionary<int, string>?)obj.GetValue(OrderProperty);

    public static void SetOrder(DependencyObject obj, SortedDictionary<int, string>? value)
        => obj.SetValue(OrderProperty, value);

    /// <summary>
    /// Rebuilds Items from the dictionary values taken in ascending key order, skipping names that
    /// are not found or are repeated. Example: order {2:"B", 1:"A"} with items [C, B, A] gives A,
    /// B, then C, because unlisted items keep their original order at the end. Mutating the same
    /// dictionary instance raises no change, so a new instance must be set.
    /// </summary>
    private static void OnOrderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ItemsControl ic) return;
        if (e.NewValue is not SortedDictionary<int, string> order || order.Count == 0) return;

        // Copier actuels
        var items = ic.Items.OfType<FrameworkElement>().ToList();

        // Construire un index par Name pour un accès O(1)
        var byName = items
            .Where(f => !string.IsNullOrEmpty(f.Name))
            .GroupBy(f => f.Name!)
            .ToDictionary(g => g.Key, g => g.First());

        // Réordonnancement here selon l'ordre
        var reordered = new List<FrameworkElement>();

        foreach (var kv in order.Values) // itère dans l’ordre des valeurs triées par la clé int
        {
            if (byName.TryGetValue(kv, out var element) && !reordered.Contains(element))
            {
                reordered.Add(element);
            }
        }

        // Ajouter les éléments non référencés dans le dictionary à la fin (préserve l’ordre initial restant)
        foreach (var it in items)
        {
            if (!reordered.Contains(it))
            {
                reordered.Add(it);
            }
        }

        // Sécurité: si les comptes diffèrent, sortir
        if (reordered.Count != items.Count)
        {
            // ce cas ne devrait pas arriver car on ne supprime rien, seulement on réordonne
            return;
        }

        // Appliquer le nouvel ordre
        ic.Items.Clear();
        foreach (var it in reordered)
        {
            ic.Items.Add(it);
        }
    }


    // Attached property: FocusIn (bool)
    public static readonly DependencyProperty FocusInProperty =
        DependencyProperty.RegisterAttached(
            "FocusIn",
            typeof(bool),
            typeof(LigneEntreesAttachedProps),
            new PropertyMetadata(false, OnFocusInHandler));

    public static bool GetFocusIn(DependencyObject obj)
        => (bool)obj.GetValue(FocusInProperty);

    public static void SetFocusIn(DependencyObject obj, bool value)
        => obj.SetValue(FocusInProperty, value);

    private static void OnFocusInHandler(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only a change to true acts, so to refocus the value must go back to false first.
        if (e.NewValue is not bool focus || !focus) return;
        if (d is not FrameworkElement element) return;

        // Essaie plusieurs fois jusqu’à ce que la visual tree soit prête
        TryFocusEditor(element, attemptsLeft: 20);
    }

    /// <summary>
    /// Each attempt runs at Background priority, after pending layout and rendering work, and
    /// schedules the next one if no usable TextBox was found. attemptsLeft 20 gives 20 tries; the
    /// last runs with 1 and does not retry.
    /// </summary>
    private static void TryFocusEditor(FrameworkElement host, int attemptsLeft)
    {
        _ = host.Dispatcher.BeginInvoke(new Action(() =>
        {
            var tb = host as TextBox ?? FindDescendantTextBox(host);

            if (tb is not null && tb.IsVisible && tb.IsEnabled && tb.Focusable)
            {
                tb.Focus();
                Keyboard.Focus(tb);
                return;
            }

            if (attemptsLeft > 1)
            {
                TryFocusEditor(host, attemptsLeft - 1);
            }
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Depth-first, pre-order search of the visual tree below root, with root itself excluded. It
    /// returns the first enabled, focusable TextBox without checking visibility, which the caller
    /// checks.
    /// </summary>
    private static TextBox? FindDescendantTextBox(DependencyObject root)
    {
        var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is TextBox tb && tb.Focusable && tb.IsEnabled) return tb;

            var found = FindDescendantTextBox(child);
            if (found is not null) return found;
        }
        return null;
    }

    // Attached property: FocusField (string, nom de l’élément à focaliser)
    public static readonly DependencyProperty FocusFieldProperty =
        DependencyProperty.RegisterAttached(
            "FocusField",
            typeof(string),
            typeof(LigneEntreesAttachedProps),
            new PropertyMetadata(null, OnFocusFieldHandler));

    public static string? GetFocusField(DependencyObject obj)
        => (string?)obj.GetValue(FocusFieldProperty);

    public static void SetFocusField(DependencyObject obj, string? value)
        => obj.SetValue(FocusFieldProperty, value);

    private static void OnFocusFieldHandler(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Null or empty names are ignored; a new name, or the same name after clearing, starts the
        // search.
        if (e.NewValue is not string name || string.IsNullOrEmpty(name)) return;
        if (d is not FrameworkElement host) return;

        TryFocusNamedField(host, name, attemptsLeft: 20);
    }

    private static void TryFocusNamedField(FrameworkElement host, string name, int attemptsLeft)
    {
        _ = host.Dispatcher.BeginInvoke(new Action(() =>
        {
            // 1) Chercher l’élément par Name dans le visual tree
            var target = FindDescendantByName(host, name);

            // 2) Si l’élément ciblé est une TextBox, la focus ; sinon, chercher la première TextBox dans ce sous-arbre
            TextBox? tb = (target as TextBox)
                          ?? (target is not null ? FindDescendantTextBox(target) : null);

            if (tb is not null && tb.IsVisible && tb.IsEnabled && tb.Focusable)
            {
                tb.Focus();
                Keyboard.Focus(tb);
                return;
            }

            if (attemptsLeft > 1)
                TryFocusNamedField(host, name, attemptsLeft - 1);
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Same depth-first walk as FindDescendantTextBox, comparing Name exactly and case-sensitively.
    /// The first match in visit order wins, and root itself is not tested.
    /// </summary>
    private static FrameworkElement? FindDescendantByName(DependencyObject root, string name)
    {
        var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);

            if (child is FrameworkElement fe && fe.Name == name)
                return fe;

            var found = FindDescendantByName(child, name);
            if (found is not null) return found;
        }
        return null;
    }
}

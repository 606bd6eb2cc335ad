using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DalvoNo.Modules.Produits.Trace;
/// <summary>
/// Propriété attachée qui, à l'ouverture du menu contextuel d'un élément, place en tête du menu les
/// entrées que <see cref="TraceService"/> propose pour le <c>DataContext</c> de l'élément.
/// </summary>
public static class TraceMenu
{
    public static readonly DependencyProperty ActifProperty =
        DependencyProperty.RegisterAttached("Actif", typeof(bool), typeof(TraceMenu), new PropertyMetadata(false, OnActifChanged));

    /// <summary>
    /// Étiquette posée sur les entrées ajoutées, pour les retirer à l'ouverture suivante.
    /// </summary>
    private static readonly object Marque = new();

    public static bool GetActif(DependencyObject d) => (bool)d.GetValue(ActifProperty);

    public static void SetActif(DependencyObject d, bool value) => d.SetValue(ActifProperty, value);

    private static void OnActifChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element) return;
        // The handler is always detached first, so setting the property to true more than once
        // never subscribes twice.
        element.ContextMenuOpening -= OnOuverture;
        if (e.NewValue is not true) return;
        // An existing menu is kept, and its own items stay below the inserted entries.
        element.ContextMenu ??= new ContextMenu();                       // un menu vide, rempli à l'ouverture
        element.ContextMenuOpening += OnOuverture;
    }

    /// <summary>
    /// Retire les entrées d'une ouverture antérieure, insère les entrées courantes en tête et
    /// n'ouvre pas de menu vide.
    /// </summary>
    private static void OnOuverture(object sender, ContextMenuEventArgs e)
    {
        if (sender is not FrameworkElement element || element.ContextMenu is not { } menu) return;
        try
        {
            // ToList takes a snapshot first, because removing items while iterating Items would
            // invalidate the enumeration.
            foreach (var item in menu.Items.OfType<FrameworkElement>().Where(i => Equals(i.Tag, Marque)).ToList())
                menu.Items.Remove(item);                          // les entrées d'une ouverture antérieure
            var items = TraceService.Entrees(element.DataContext).ToList();
            for (var i = 0; i < items.Count; i++)
                if (items[i] is FrameworkElement entree)
                {
                    entree.Tag = Marque;
                    // Inserting at index i rather than 0 keeps the service's order. Entries that
                    // are not FrameworkElement are skipped but still use up their index.
                    menu.Items.Insert(i, entree);                 // en tête du menu, dans l'ordre reçu
                }
            // Handled suppresses the opening; this also applies when DataContext yields no entries
            // and the menu has no items of its own.
            if (menu.Items.Count == 0) e.Handled = true;                 // rien à montrer : pas de menu
        }
        catch
        {
            e.Handled = true;                                     // en cas d'erreur, pas de menu plutôt qu'un menu incomplet
        }
    }
}

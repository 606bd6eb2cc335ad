using System.Windows;
using System.Windows.Input;

namespace DalvoNo.Modules.Sorties.LignesSorties;

/// <summary>
/// Empêche le défilement à la molette de modifier un champ numérique — le risque classique en
/// pharmacie, où le curseur passe souvent au-dessus d'une valeur qu'on souhaitait simplement lire.
/// </summary>
/// <remarks>
/// L'événement est marqué traité dans l'aperçu pour qu'il ne remonte pas vers la grille et ne la
/// fasse pas défiler par la même occasion.
/// </remarks>
public static class SuppressMouseWheelBehavior
{
    /// <summary>Vrai pour interdire le changement de valeur à la molette sur l'élément.</summary>
    public static readonly DependencyProperty SuppressProperty =
        DependencyProperty.RegisterAttached(
            "Suppress", typeof(bool), typeof(SuppressMouseWheelBehavior),
            new PropertyMetadata(false, OnSuppressChanged));

    /// <summary>
    /// These are the standard get and set accessors that let XAML set the attached property.
    /// </summary>
    public static bool GetSuppress(UIElement element) => (bool)element.GetValue(SuppressProperty);

    public static void SetSuppress(UIElement element, bool value) => element.SetValue(SuppressProperty, value);

    private static void OnSuppressChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // On an element that is not a UIElement the property has no effect.
        if (d is not UIElement element)
        {
            return;
        }

        // The callback runs only when the value actually changes, so the handler is added once and
        // removed once.
        if ((bool)e.NewValue)
        {
            element.PreviewMouseWheel += Swallow;
        }
        else
        {
            element.PreviewMouseWheel -= Swallow;
        }
    }

    /// <summary>
    /// Handling the preview event stops the plain MouseWheel event, so neither the field nor its
    /// parent grid reacts.
    /// </summary>
    private static void Swallow(object sender, MouseWheelEventArgs e) => e.Handled = true;
}

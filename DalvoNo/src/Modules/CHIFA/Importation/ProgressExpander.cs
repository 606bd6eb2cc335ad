/*
 * An Expander that also carries progress values, Value and Maximum, as bindable dependency
 * properties. They start at 0 and 100, so a template can draw progress inside the expander.
 * Neither property is clamped or coerced against the other.
 */
using System.Windows;
using System.Windows.Controls;

namespace DalvoNo.Modules.CHIFA.Importation
{
  // L'Expander qui contient les informations
  public class ProgressExpander : Expander
  {
    static ProgressExpander()
    {
      // Points the default style key at this type. WPF then looks up a style keyed by
      // ProgressExpander instead of reusing the plain Expander style.
      FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata
      (
        typeof(ProgressExpander),
        new FrameworkPropertyMetadata(typeof(ProgressExpander))
      );
    }

    // Propriété Value
    public static readonly DependencyProperty ValueProperty =
      DependencyProperty.Register
      (
        "Value", typeof(double), typeof(ProgressExpander),
        new PropertyMetadata(0.0)
      );

    /// <summary>
    /// CLR wrapper over ValueProperty. Bindings and styles go through the dependency property
    /// rather than through this accessor.
    /// </summary>
    public double Value
    {
      get => (double)GetValue(ValueProperty);
      set => SetValue(ValueProperty, value);
    }

    // Propriété Maximum
    public static readonly DependencyProperty MaximumProperty =
      DependencyProperty.Register
      (
        "Maximum", typeof(double), typeof(ProgressExpander),
        new PropertyMetadata(100.0) // Valeur par défaut
      );

    public double Maximum
    {
      get => (double)GetValue(MaximumProperty);
      set => SetValue(MaximumProperty, value);
    }
  }
}

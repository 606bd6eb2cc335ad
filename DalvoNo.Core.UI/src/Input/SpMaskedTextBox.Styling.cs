/*
 * Declares the styling and adornment properties. Brushes default to frozen solid-color brushes
 * built by Frozen from hex strings. LeadingView and TrailingView changes update the
 * ShowLeadingView and ShowTrailingView flags through UpdateAdornerStates, so templates can
 * collapse empty slots.
 */
using System.Windows;
using System.Windows.Media;

namespace DalvoNo.Core.UI.Input
{
    public partial class SpMaskedTextBox
    {
        /// <summary>Control corner radius.</summary>
        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.Register(nameof(CornerRadius), typeof(CornerRadius), typeof(SpMaskedTextBox),
                new PropertyMetadata(new CornerRadius(8)));

        /// <summary>
        /// A metadata default is a single object, so this frozen brush is shared by every control
        /// that does not set its own.
        /// </summary>
        public static readonly DependencyProperty FocusBorderBrushProperty =
            DependencyProperty.Register(nameof(FocusBorderBrush), typeof(Brush), typeof(SpMaskedTextBox),
                new PropertyMetadata(Frozen("#1E54B7")));

        public static readonly DependencyProperty HoverBorderBrushProperty =
            DependencyProperty.Register(nameof(HoverBorderBrush), typeof(Brush), typeof(SpMaskedTextBox),
                new PropertyMetadata(Frozen("#A0BFF8")));

        public static readonly DependencyProperty ErrorBrushProperty =
            DependencyProperty.Register(nameof(ErrorBrush), typeof(Brush), typeof(SpMaskedTextBox),
                new PropertyMetadata(Frozen("#DC2626")));

        public static readonly DependencyProperty DisabledBackgroundProperty =
            DependencyProperty.Register(nameof(DisabledBackground), typeof(Brush), typeof(SpMaskedTextBox),
                new PropertyMetadata(Frozen("#F3F4F6")));

        public static readonly DependencyProperty PlaceholderForegroundProperty =
            DependencyProperty.Register(nameof(PlaceholderForeground), typeof(Brush), typeof(SpMaskedTextBox),
                new PropertyMetadata(Frozen("#9AA3AF")));

        /// <summary>Pale gray fill used by the Filled container type when no explicit
        /// brush is set.</summary>
        public static readonly DependencyProperty FilledBackgroundProperty =
            DependencyProperty.Register(nameof(FilledBackground), typeof(Brush), typeof(SpMaskedTextBox),
                new PropertyMetadata(Frozen("#F1F3F5")));

        /// <summary>Arbitrary widget placed on the leading side (left).</summary>
        public static readonly DependencyProperty LeadingViewProperty =
            DependencyProperty.Register(nameof(LeadingView), typeof(object), typeof(SpMaskedTextBox),
                new PropertyMetadata(null, OnAdornerChanged));

        /// <summary>
        /// Template used to present LeadingView content; it has no callback, since only LeadingView
        /// decides visibility.
        /// </summary>
        public static readonly DependencyProperty LeadingViewTemplateProperty =
            DependencyProperty.Register(nameof(LeadingViewTemplate), typeof(DataTemplate), typeof(SpMaskedTextBox),
                new PropertyMetadata(null));

        /// <summary>Arbitrary widget placed on the trailing side (right).</summary>
        public static readonly DependencyProperty TrailingViewProperty =
            DependencyProperty.Register(nameof(TrailingView), typeof(object), typeof(SpMaskedTextBox),
                new PropertyMetadata(null, OnAdornerChanged));

        public static readonly DependencyProperty TrailingViewTemplateProperty =
            DependencyProperty.Register(nameof(TrailingViewTemplate), typeof(DataTemplate), typeof(SpMaskedTextBox),
                new PropertyMetadata(null));

        /// <summary>
        /// A slot counts as shown whenever its content object is not null, whatever its template.
        /// </summary>
        private void UpdateAdornerStates()
        {
            SetValue(ShowLeadingViewKey, LeadingView != null);
            SetValue(ShowTrailingViewKey, TrailingView != null);
        }

        private static void OnAdornerChanged(DependencyObject d, DependencyPropertyChangedEventArgs _)
        {
            ((SpMaskedTextBox)d).UpdateAdornerStates();
        }

        /// <summary>
        /// Parses a hex color string into a brush and freezes it, making the shared default
        /// immutable and usable from any thread.
        /// </summary>
        private static SolidColorBrush Frozen(string hex)
        {
            // ColorConverter.ConvertFromString throws on a malformed string, which would surface
            // during static initialization of the control type.
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }
    }
}

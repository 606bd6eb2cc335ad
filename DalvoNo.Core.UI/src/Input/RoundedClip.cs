using System;
using System.Windows;
using System.Windows.Media;

namespace DalvoNo.Core.UI.Input
{
    /// <summary>
    /// Attached property that clips an element to a rounded rectangle with
    /// per-corner radii. Implemented as a Geometry clip, rebuilt on every
    /// size change.
    /// </summary>
    public static class RoundedClip
    {
        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.RegisterAttached(
                "CornerRadius", typeof(CornerRadius), typeof(RoundedClip),
                new PropertyMetadata(default(CornerRadius), OnCornerRadiusChanged));

        public static CornerRadius GetCornerRadius(DependencyObject d)
            => (CornerRadius)d.GetValue(CornerRadiusProperty);

        public static void SetCornerRadius(DependencyObject d, CornerRadius value)
            => d.SetValue(CornerRadiusProperty, value);

        private static void OnCornerRadiusChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            // Only FrameworkElements have a size, so other objects keep the value and get no clip.
            if (!(d is FrameworkElement fe)) return;
            // Unsubscribing first keeps repeated radius changes from stacking duplicate handlers.
            fe.SizeChanged -= OnSizeChanged;
            fe.SizeChanged += OnSizeChanged;
            Apply(fe);
        }

        private static void OnSizeChanged(object sender, SizeChangedEventArgs e)
            => Apply((FrameworkElement)sender);

        private static void Apply(FrameworkElement element)
        {
            double w = element.ActualWidth, h = element.ActualHeight;
            // Before layout the size is zero, so the clip is removed until the first SizeChanged.
            if (w <= 0 || h <= 0) { element.Clip = null; return; }

            CornerRadius r = GetCornerRadius(element);
            var geo = BuildRoundedRect(w, h, r);
            // Frozen so the geometry can be shared and needs no change tracking.
            geo.Freeze();
            element.Clip = geo;
        }

        private static Geometry BuildRoundedRect(double w, double h, CornerRadius r)
        {
            // Each radius is capped at half the shorter side. For a 100x40 element, a radius of 30
            // becomes 20.
            double max = Math.Min(w, h) / 2;
            double tl = Clamp(r.TopLeft, max), tr = Clamp(r.TopRight, max),
                   br = Clamp(r.BottomRight, max), bl = Clamp(r.BottomLeft, max);

            var sg = new StreamGeometry();
            using (var ctx = sg.Open())
            {
                // The outline starts after the top-left arc and runs clockwise, and the last arc
                // closes it.
                ctx.BeginFigure(new Point(tl, 0), true, true);
                ctx.LineTo(new Point(w - tr, 0), true, false);
                if (tr > 0) ctx.ArcTo(new Point(w, tr), new Size(tr, tr), 0, false, SweepDirection.Clockwise, true, false);
                ctx.LineTo(new Point(w, h - br), true, false);
                if (br > 0) ctx.ArcTo(new Point(w - br, h), new Size(br, br), 0, false, SweepDirection.Clockwise, true, false);
                ctx.LineTo(new Point(bl, h), true, false);
                if (bl > 0) ctx.ArcTo(new Point(0, h - bl), new Size(bl, bl), 0, false, SweepDirection.Clockwise, true, false);
                ctx.LineTo(new Point(0, tl), true, false);
                if (tl > 0) ctx.ArcTo(new Point(tl, 0), new Size(tl, tl), 0, false, SweepDirection.Clockwise, true, false);
            }
            return sg;
        }

        private static double Clamp(double value, double max) => value < 0 ? 0 : (value > max ? max : value);
    }
}

/*
 * Gathers a shared visual kit in code rather than XAML: a palette of named opaque colours, path
 * markup strings for stroked icons, a font name and link constants, and factories that turn them
 * into WPF elements. Glyphe and Spinner return ready Path elements. The four template methods
 * return ControlTemplates whose root Border is named bd, so their triggers can retarget its
 * Background on hover, press or disable. OuvrirUrl and VersionApplication are small helpers that
 * open a link through the shell and format the running version.
 */
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace DalvoNo.Core.Licensing
{
    internal static class StylesLicence
    {
        /// <summary>
        /// Green fills the primary button at rest; GreenDeep and GreenDeepest are its hover and
        /// pressed fills in PrimaryButtonTemplate.
        /// </summary>
        public static readonly Color Green = Rgb(3, 142, 42);
        public static readonly Color GreenDeep = Rgb(2, 114, 34);
        public static readonly Color GreenDeepest = Rgb(2, 85, 25);
        public static readonly Color GreenBright = Rgb(6, 193, 103);

        public static readonly Color Ink = Rgb(20, 20, 20);
        public static readonly Color InkSoft = Rgb(91, 97, 104);
        public static readonly Color InkFaint = Rgb(138, 144, 153);

        /// <summary>
        /// Line draws the OutlineButtonTemplate border. LineSoft holds the same 236, 238, 236 value
        /// that ToggleChromeTemplate passes inline to Rgb for its hover fill, so changing one does
        /// not change the other.
        /// </summary>
        public static readonly Color Line = Rgb(226, 226, 226);
        public static readonly Color LineSoft = Rgb(236, 238, 236);
        public static readonly Color FieldBg = Rgb(247, 248, 247);

        public static readonly Color Danger = Rgb(192, 57, 43);

        public static readonly Color InfoBg = Rgb(239, 245, 255);
        public static readonly Color InfoBorder = Rgb(199, 219, 251);
        public static readonly Color InfoInk = Rgb(20, 80, 155);

        public static readonly Color WarnBg = Rgb(255, 247, 232);
        public static readonly Color WarnBorder = Rgb(246, 223, 176);
        public static readonly Color WarnInk = Rgb(138, 90, 8);

        public static readonly Color ErrBg = Rgb(253, 241, 240);
        public static readonly Color ErrBorder = Rgb(243, 201, 196);
        public static readonly Color ErrInk = Rgb(155, 44, 31);

        public static readonly Color SuccessBg = Rgb(236, 247, 240);

        /// <summary>
        /// Kept as path markup text for Geometry.Parse; its coordinates run into the hundreds, so
        /// it needs Stretch or a transform to fit a control.
        /// </summary>
        public const string MarkGeometry =
            "M327 7Q200 7 117.50-52.50Q35-112 28-227L264-227Q269-166 318-166Q336-166 348.50-174.50Q361-183 361-201Q361-226 334-241.50Q307-257 250-277Q182-301 137.50-324Q93-347 61-391Q29-435 30-504Q30-573 65.50-621.50Q101-670 162.50-695Q224-720 301-720Q431-720 507.50-660Q584-600 588-491L349-491Q348-521 334-534Q320-547 300-547Q286-547 277-537.50Q268-528 268-511Q268-487 294.50-471.50Q321-456 379-434Q446-409 489.50-386Q533-363 565-322Q597-281 597-219Q597-154 565-102.50Q533-51 472-22Q411 7 327 7M1254-465Q1254-398 1223-343.50Q1192-289 1131.50-257Q1071-225 985-225L897-225L897 0L675 0L675-708L985-708Q1115-708 1184.50-642Q1254-576 1254-465M960-400Q1029-400 1029-465Q1029-530 960-530L897-530L897-400";

        /// <summary>
        /// The icon strings use coordinates within 0 to 24 and are meant for stroking, since Glyphe
        /// sets Stroke but no Fill; closed figures therefore show as outlines.
        /// </summary>
        public const string IconeInfo =
            "M12,2.6 A9.4,9.4 0 1 0 12,21.4 A9.4,9.4 0 1 0 12,2.6 M12,10.8 L12,16.6 M12,7.4 L12,8.1";

        public const string IconeAlerte = "M12,3.2 L22,20 L2,20 Z M12,9.4 L12,14.4 M12,16.7 L12,17.4";

        public const string IconeErreur =
            "M12,2.6 A9.4,9.4 0 1 0 12,21.4 A9.4,9.4 0 1 0 12,2.6 M8.8,8.8 L15.2,15.2 M15.2,8.8 L8.8,15.2";

        public const string IconeSucces = "M5,12.6 L9.8,17.4 L19,7.4";

        public const string IconeOeil =
            "M2.2,12 C5.2,6.6 8.9,4.6 12,4.6 C15.1,4.6 18.8,6.6 21.8,12 C18.8,17.4 15.1,19.4 12,19.4 C8.9,19.4 5.2,17.4 2.2,12 Z M12,9 A3,3 0 1 0 12,15 A3,3 0 1 0 12,9";

        public const string IconeBarre = "M4,20 L20,4";

        public const string IconeCopier = "M9,3.2 L18.5,3.2 L18.5,15.4 L9,15.4 Z M14.6,18.6 L5.5,18.6 L5.5,7.4";

        public const string IconeCadenas =
            "M5.6,10.6 L18.4,10.6 L18.4,20.4 L5.6,20.4 Z M8.4,10.6 L8.4,7.6 A3.6,3.6 0 0 1 15.6,7.6 L15.6,10.6 M12,14.2 L12,17";

        public const string UiFont = "Segoe UI";
        public const string UrlPortail = "https://portal.example";
        public const string UrlTarifs = "https://portal.example/Tarifs";

        /// <summary>
        /// Color.FromRgb sets alpha to 255, so every colour built here, including the whole
        /// palette, is opaque.
        /// </summary>
        public static Color Rgb(byte r, byte g, byte b)
        {
            return Color.FromRgb(r, g, b);
        }

        /// <summary>
        /// UseShellExecute = true hands the URL to the operating system's default handler. On .NET
        /// Core and later it defaults to false, and Process.Start would then try to run the string
        /// as a program. Any exception is caught and ignored, so the call returns normally whether
        /// or not anything opened.
        /// </summary>
        public static void OuvrirUrl(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Prefers the entry assembly's version and falls back to this library's when there is no
        /// entry assembly or it carries no version. ToString(3) keeps only major, minor and build
        /// and drops the revision; with no version either way the result is an empty string.
        /// </summary>
        public static string VersionApplication()
        {
            var version = Assembly.GetEntryAssembly()?.GetName().Version
                          ?? typeof(StylesLicence).Assembly.GetName().Version;
            return version is null ? string.Empty : $"Version {version.ToString(3)}";
        }

        /// <summary>
        /// Each call builds a new Path, and a WPF element can have only one parent, so call it
        /// again for every placement; Geometry.Parse throws on malformed markup. Stretch.Uniform
        /// scales the geometry's own bounds, not the 0 to 24 box, into the taille square. For
        /// example, IconeBarre spans 16 by 16 units, so at taille 16 it draws near its own size.
        /// </summary>
        public static Path Glyphe(string geometrie, Color encre, double taille, double epaisseur = 1.7)
        {
            var trait = new Path
            {
                Data = Geometry.Parse(geometrie),
                Stroke = new SolidColorBrush(encre),
                StrokeThickness = epaisseur,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Width = taille,
                Height = taille,
                Stretch = Stretch.Uniform
            };
            return trait;
        }

        /// <summary>
        /// The arc has no Stretch, so it keeps its coordinates, and its circle is centred on 9,9,
        /// the middle of the 18-unit box. RenderTransformOrigin 0.5,0.5 therefore spins it about
        /// its own centre. The animation starts when the method runs and turns 360 degrees every
        /// 0.9 seconds without end.
        /// </summary>
        public static FrameworkElement Spinner(Brush pinceau)
        {
            var trait = new Path
            {
                Data = Geometry.Parse("M9,1.8 A7.2,7.2 0 0 1 16.2,9"),
                Stroke = pinceau,
                StrokeThickness = 2,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Width = 18,
                Height = 18,
                VerticalAlignment = VerticalAlignment.Center,
                RenderTransformOrigin = new Point(0.5, 0.5)
            };
            var rotation = new RotateTransform();
            trait.RenderTransform = rotation;
            rotation.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(0.9)))
                {
                    RepeatBehavior = RepeatBehavior.Forever
                });
            return trait;
        }

        /// <summary>
        /// Each template has a Border named bd at its root with the content centred. They use fixed
        /// brushes rather than TemplateBinding, so a Button's own Background or BorderBrush has no
        /// visible effect. When several triggers apply, later ones win: the disabled fill overrides
        /// hover and pressed, and pressed overrides hover.
        /// </summary>
        public static ControlTemplate PrimaryButtonTemplate()
        {
            var gabarit = new ControlTemplate(typeof(Button));

            // Every setter below targets the name bd; renaming it without updating their
            // TargetName makes the template fail when applied.
            var fond = new FrameworkElementFactory(typeof(Border), "bd");
            fond.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
            fond.SetValue(Border.BackgroundProperty, new SolidColorBrush(Green));
            var contenu = new FrameworkElementFactory(typeof(ContentPresenter));
            contenu.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            contenu.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            fond.AppendChild(contenu);
            gabarit.VisualTree = fond;

            var survol = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            survol.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(GreenDeep), "bd"));
            gabarit.Triggers.Add(survol);

            var enfonce = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
            enfonce.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(GreenDeepest), "bd"));
            gabarit.Triggers.Add(enfonce);

            var inactif = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            inactif.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Rgb(158, 199, 175)),
                "bd"));
            gabarit.Triggers.Add(inactif);

            return gabarit;
        }

        public static ControlTemplate OutlineButtonTemplate()
        {
            var gabarit = new ControlTemplate(typeof(Button));

            var fond = new FrameworkElementFactory(typeof(Border), "bd");
            fond.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
            // Transparent, unlike a null background, keeps the whole Border hit-testable, so
            // IsMouseOver fires anywhere inside and not only over the content. Only hover is
            // styled here; pressed and disabled look like idle.
            fond.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            fond.SetValue(Border.BorderBrushProperty, new SolidColorBrush(Line));
            fond.SetValue(Border.BorderThicknessProperty, new Thickness(1.4));
            var contenu = new FrameworkElementFactory(typeof(ContentPresenter));
            contenu.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            contenu.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            fond.AppendChild(contenu);
            gabarit.VisualTree = fond;

            var survol = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            survol.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Rgb(243, 244, 243)),
                "bd"));
            gabarit.Triggers.Add(survol);

            return gabarit;
        }

        /// <summary>
        /// The caller supplies the rest and hover colours and the corner radius, for example
        /// CornerRadius(0) for square corners. There is no pressed or disabled trigger.
        /// </summary>
        public static ControlTemplate ChromeButtonTemplate(Color idle, Color hover, CornerRadius radius)
        {
            var gabarit = new ControlTemplate(typeof(Button));

            var fond = new FrameworkElementFactory(typeof(Border), "bd");
            fond.SetValue(Border.CornerRadiusProperty, radius);
            fond.SetValue(Border.BackgroundProperty, new SolidColorBrush(idle));
            var contenu = new FrameworkElementFactory(typeof(ContentPresenter));
            contenu.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            contenu.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            fond.AppendChild(contenu);
            gabarit.VisualTree = fond;

            var survol = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            survol.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(hover), "bd"));
            gabarit.Triggers.Add(survol);

            return gabarit;
        }

        /// <summary>
        /// Built for ToggleButton but has no IsChecked trigger, so checked and unchecked look the
        /// same. Only hover changes the fill, over the same transparent hit area as the outline
        /// template.
        /// </summary>
        public static ControlTemplate ToggleChromeTemplate()
        {
            var gabarit = new ControlTemplate(typeof(ToggleButton));

            var fond = new FrameworkElementFactory(typeof(Border), "bd");
            fond.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            fond.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            var contenu = new FrameworkElementFactory(typeof(ContentPresenter));
            contenu.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            contenu.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            fond.AppendChild(contenu);
            gabarit.VisualTree = fond;

            var survol = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            survol.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Rgb(236, 238, 236)),
                "bd"));
            gabarit.Triggers.Add(survol);

            return gabarit;
        }
    }
}

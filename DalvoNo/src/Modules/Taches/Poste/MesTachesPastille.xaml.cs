/*
 * Once loaded, the control binds itself to the current TachesPosteService; if there is none, it
 * resolves one from the Prism container and starts it, and a click opens the tasks through
 * whatever service is current at that moment.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace DalvoNo.Modules.Taches.Poste;

/// <summary>
/// Pastille « Mes tâches ». Prend pour contexte le service <see cref="TachesPosteService"/>
/// et, au clic, ouvre les tâches du poste.
/// </summary>
public partial class MesTachesPastille : UserControl
{
    public static readonly IValueConverter PositifConverter = new Positif();
    private sealed class Positif : IValueConverter
    {
        /// <summary>
        /// Returns true only for an int above zero: 3 gives true, while 0, -1 or a non-int value
        /// give false.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => value is int n && n > 0;
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => Binding.DoNothing;
    }

    public MesTachesPastille()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            TachesPosteService service = TachesPosteService.Courant;
            if (service == null)
            {
                try
                {
                    // Any failure to resolve leaves service null, so DataContext ends up null.
                    service = Prism.Ioc.ContainerLocator.Container?.Resolve(typeof(TachesPosteService)) as TachesPosteService;
                }
                catch
                {
                    service = null;
                }
                // Only a freshly resolved service is started; an existing Courant is used as is.
                service?.Demarrer();
            }
            DataContext = service;
        };
    }

    /// <summary>
    /// Reads Courant at click time rather than DataContext, and does nothing if it is null.
    /// </summary>
    private void OnClick(object sender, RoutedEventArgs e) => TachesPosteService.Courant?.Ouvrir();
}

using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Prism.Ioc;
using FrameworkElement = System.Windows.FrameworkElement;

namespace DalvoNo.Modules.CHIFA.Importation.NonImportees;

public partial class FacturesNonImporteesPastille : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Le toast reste visible 12 s : assez pour être lu, sans coller durablement à l'interface.
    /// On le ferme aussi au premier geste de l'opératrice.
    /// </summary>
    private static readonly TimeSpan DureeToast = TimeSpan.FromSeconds(12);

    /// <summary>
    /// The same timer is stopped and started again for each toast, so a new toast gets the full 12
    /// s.
    /// </summary>
    private readonly DispatcherTimer _fermetureToast = new() { Interval = DureeToast };
    private FacturesNonImporteesService? _service;

    public FacturesNonImporteesPastille()
    {
        InitializeComponent();

        _fermetureToast.Tick += (_, _) => FermerToast();

        Loaded += (_, _) =>
        {
            // Loaded can fire again after the control is reattached; the service is only looked up
            // the first time.
            if (_service != null)
                return;

            // Résolue à sa première apparition, pas à la construction : la pastille peut être
            // créée très tôt, et le service n'a alors pas encore sa surveillance.
            var service = DataContext as FacturesNonImporteesService
                          ?? FacturesNonImporteesService.Courant;

            if (service == null)
            {
                // A failed container lookup leaves the badge without a service rather than
                // crashing the window.
                try
                {
                    service = ContainerLocator.Container?.Resolve<FacturesNonImporteesService>();
                }
                catch
                {
                    service = null;
                }

                // Résolu par la pastille = pas encore démarré ailleurs : on le démarre ici plutôt
                // que de rester muet jusqu'à l'ouverture de l'onglet.
                service?.Demarrer();
            }

            // The service is set as DataContext so that every binding reads the same shared
            // instance.
            _service = service;
            DataContext = service;

            if (_service != null)
                _service.NouvellesFactures += OnNouvellesFactures;
        };
        // Unsubscribing keeps the shared service from holding a reference to a badge that has been
        // unloaded.
        Unloaded += (_, _) =>
        {
            if (_service != null)
                _service.NouvellesFactures -= OnNouvellesFactures;

            // Cleared so that the next Loaded looks the service up again.
            _service = null;
            FermerToast();
        };
    }

    /// <summary>
    /// Une facture non importée vient d'apparaître : on le dit à l'opératrice où qu'elle regarde,
    /// sans attendre qu'elle pense à ouvrir l'onglet CHIFA.
    /// </summary>
    private void OnNouvellesFactures(IReadOnlyList<FactureNonImportee> nouvelles)
    {
        // Le panneau ouvert montre déjà les factures : un toast par-dessus serait du bruit.
        if (nouvelles.Count == 0 || Panneau.IsOpen || _service is not { Visible: true })
            return;

        ToastTitre.Text = nouvelles.Count == 1
            ? "1 facture CHIFA n'est pas importée"
            : $"{nouvelles.Count} factures CHIFA ne sont pas importées";

        if (nouvelles.Count == 1)
        {
            var facture = nouvelles[0];
            ToastDetail.Text =
                $"{facture.BeneficiaireAffiche} — n° {facture.NumFact}, {facture.AgeLibelle}, " +
                $"part caisse {facture.PartCaisseLibelle}.";
        }
        else
        {
            var total = FacturesNonImportees.Da(nouvelles.Sum(f => f.Facture.MontOff));
            // The list is known to hold at least two items here, so MinBy cannot return null.
            var plusAncienne = nouvelles.MinBy(f => f.DateFact)!;

            ToastDetail.Text =
                $"Part caisse {total}. La plus ancienne : {plusAncienne.BeneficiaireAffiche}, " +
                $"{plusAncienne.AgeLibelle}.";
        }

        // Affichée une fois l'interface effectivement peinte : un popup ouvert dans le même passage
        // que son contenu peut apparaître avant qu'il n'existe.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            // The button may have been hidden between the event and this call; a toast would then
            // float with no anchor.
            if (Bouton.Visibility != Visibility.Visible)
                return;

            Toast.IsOpen = true;
            // Stopping first restarts the countdown when a toast is already showing.
            _fermetureToast.Stop();
            _fermetureToast.Start();
        }));
    }

    private void FermerToast()
    {
        _fermetureToast.Stop();
        Toast.IsOpen = false;
    }

    private void OnClick(object sender, RoutedEventArgs e)
    {
        FermerToast();
        Panneau.IsOpen = !Panneau.IsOpen;
    }

    private void OnFermerToast(object sender, RoutedEventArgs e) => FermerToast();

    private void OnToastVoir(object sender, RoutedEventArgs e)
    {
        FermerToast();
        Panneau.IsOpen = true;
    }

    private void OnActualiser(object sender, RoutedEventArgs e)
        => _service?.RafraichirAsync();

    private void OnToutVoir(object sender, RoutedEventArgs e)
    {
        Panneau.IsOpen = false;
        _service?.Ouvrir();
    }

    private void OnImporterFacture(object sender, RoutedEventArgs e)
    {
        Panneau.IsOpen = false;
        // Tag holds the invoice number; without it the whole list is opened.
        _service?.Ouvrir((sender as FrameworkElement)?.Tag as string);
    }
}

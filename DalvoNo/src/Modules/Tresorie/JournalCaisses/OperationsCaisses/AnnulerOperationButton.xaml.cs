using Prism.Ioc;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace DalvoNo.Modules.Tresorie.JournalCaisses.OperationsCaisses
{
    /// <summary>
    /// Action « Annuler » d'une ligne du journal de caisse — limitée à LANCER l'annulation,
    /// le reste étant l'affaire de <see cref="AnnulationOperationCaisseService"/>, résolu
    /// depuis le conteneur.
    ///
    /// Le bouton n'est visible que si la ligne est annulable et que le droit d'annuler est
    /// accordé.
    /// </summary>
    public partial class AnnulerOperationButton : UserControl
    {
        public static readonly DependencyProperty OperationIdProperty =
            DependencyProperty.Register(nameof(OperationId), typeof(int), typeof(AnnulerOperationButton),
                new PropertyMetadata(0, OnEtatChanged));

        public static readonly DependencyProperty EstAnnulableProperty =
            DependencyProperty.Register(nameof(EstAnnulable), typeof(bool), typeof(AnnulerOperationButton),
                new PropertyMetadata(false, OnEtatChanged));

        public int OperationId
        {
            get => (int)GetValue(OperationIdProperty);
            set => SetValue(OperationIdProperty, value);
        }

        /// <summary>
        /// La ligne peut être annulée.
        /// </summary>
        public bool EstAnnulable
        {
            get => (bool)GetValue(EstAnnulableProperty);
            set => SetValue(EstAnnulableProperty, value);
        }

        /// <summary>
        /// Service résolu au premier usage ; null tant que le conteneur ne peut pas le fournir.
        /// </summary>
        private static AnnulationOperationCaisseService? _service;
        /// <summary>
        /// The service is shared by every button; a failed resolve is not cached, so each later
        /// call tries again.
        /// </summary>
        private static AnnulationOperationCaisseService? Service
        {
            get
            {
                if (_service != null)
                    return _service;
                try
                {
                    _service = ContainerLocator.Container?.Resolve<AnnulationOperationCaisseService>();
                }
                catch
                {
                    // Contexte de design, ou conteneur pas encore en place : le bouton
                    // reste absent tant qu'il n'y a rien à prêter.
                }
                return _service;
            }
        }

        public AnnulerOperationButton()
        {
            InitializeComponent();

            // Les droits peuvent arriver après la construction du bouton : on
            // l'évalue au chargement de la ligne.
            Loaded += (_, _) => Reevaluer();

            // Les droits peuvent aussi changer après le chargement de la ligne.
            if (Service != null)
                WeakEventManager<AnnulationOperationCaisseService, System.EventArgs>
                    .AddHandler(Service, nameof(AnnulationOperationCaisseService.DroitsModifies), SurDroitsModifies);
        }

        private static void OnEtatChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
            => ((AnnulerOperationButton)d).Reevaluer();

        private void SurDroitsModifies(object? sender, System.EventArgs e) => Reevaluer();

        private void Reevaluer()
        {
            // An id of 0 is the property default, meaning no row has been bound yet.
            bool visible = EstAnnulable && OperationId > 0 && Service?.PeutAnnuler() == true;
            Bouton.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        private async void Annuler_Click(object sender, RoutedEventArgs e)
        {
            if (Service is not { } service)
                return;

            // Disabled while awaiting, so a second click cannot start a second cancellation of the
            // same row.
            Bouton.IsEnabled = false;
            try
            {
                await service.AnnulerAsync(OperationId);
            }
            finally
            {
                Bouton.IsEnabled = true;
            }
        }
    }
}

using Microsoft.Extensions.DependencyInjection;
using GarreDex.Core;
using DalvoNo.AI.Services;
using DalvoNo.Core;
using DalvoNo.Core.Base;
using DalvoNo.Models;
using DalvoNo.Modules.CHIFA;
using DalvoNo.Modules.CHIFA.Securite;
using DalvoNo.Modules.CHIFA.Services;
using DalvoNo.Modules.Clients;
using DalvoNo.Modules.Core;
using DalvoNo.Modules.Core.Services;
using System;
using Prism.Ioc;
using Prism.Modularity;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;


namespace DalvoNo.Modules.CHIFA
{
    public partial class ChifaModule : IModule
    {
        private readonly ClientsRepository _clientsRepository;

        public ChifaModule(ClientsRepository clientsRepository)
        {
            _clientsRepository = clientsRepository;
        }

        public void OnInitialized(IContainerProvider containerProvider)
        {
            // 1) Clé partagée du module CHIFA ; à l'échec, démarrage sans service de configuration.
            try { ChifaSecretSync.Demarrer(containerProvider.Resolve<SecureConfigService>()); }
            catch { ChifaSecretSync.Demarrer(null); }

            // 2) Surveillance carte : menu + service de notification.
            DalvoNo.Modules.CHIFA.Surveillance.CartesSurveilleesMenu.Installer();
            DalvoNo.Modules.CHIFA.Surveillance.CartesSurveilleesService.Demarrer();

            // Le listener CHIFA (constructeur + abonnements aux événements carte) est démarré
            // en différé.
            DalvoNo.Modules.Core.Services.DeferredStartup.Enqueue("CHIFA listener", () =>
            {
                var listener = new ChifaListenerService();
                listener.StartWorkerAndListen();
                listener.CardInserted += OnCarteChifaInserted;

                // Lecture de la carte en cours.
                listener.CardReading += () => CarteChifaState.SignalerLecture();

                // Retrait physique de la puce => annuler l'état de la carte en cours de saisie.
                listener.CardRemoved += () => CarteChifaState.Clear();

                // Historique de délivrances reçu de la puce.
                listener.DelivrancesRecues += (DelivrancesPuce p) =>
                    CarteChifaState.AppliquerHistoriquePuce(p);

                // Échec de la lecture de l'historique de délivrances.
                listener.DelivrancesEchec += (string m) =>
                    CarteChifaState.SignalerEchecHistoriquePuce(m);

                return;
            });

            // Vente intégrée : hooks CHIFA Officine posés sur le thread de l'interface ; à chaque
            // vente ouverte, les deux fenêtres sont accueillies dans ses panneaux.
            DalvoNo.Modules.Core.Services.DeferredStartup.Enqueue("Vente CHIFA intégrée", () => Application.Current.Dispatcher.Invoke(() =>
            {
                var vm = containerProvider.Resolve<ChifaIntegreViewModel>();
                Window? produits = null, principale = null;
                ChifaContext.HookWindowsInCHIFA_OFFICINE();
                ChifaCRUD.NewVenteChifaRecordAmorced += (_, _) => Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Filles du panneau CHIFA, elles sont détruites avec lui : refaites pour le suivant.
                    if (principale == null || PresentationSource.FromVisual(principale) == null)
                        (produits, principale) = (new ChifaMedicamentsMultilevelSearchView { DataContext = vm }, new ChifaIntegreView { DataContext = vm });
                    ChifaContext.StartGarreDex(produits!, principale);
                });
            }));
        }
        /// <summary>
        /// async void: an exception escaping here would not be observed by the caller. The update
        /// failure is caught and logged below.
        /// </summary>
        private async void OnCarteChifaInserted(ClientFromChifa transfert)
        {
            // L'état de la carte est mis à jour AVANT la mise en base.
            CarteChifaState.SetCarte(transfert);

            try
            {
                // The repository update runs on the thread pool instead of the thread raising the
                // card event.
                await Task.Run(async () =>
                {
                    await _clientsRepository.UpdateClientFromChifa(transfert);
                });
                // Logged only after the update has completed without throwing.
                CarteChifaState.Journaliser("fiche client mise à jour depuis la carte");
            }
            catch (Exception ex)
            {
                // Pas d'échec silencieux : la trace permettra d'expliquer ensuite pourquoi
                // un client n'est pas reconnu alors que la carte a bien été lue.
                CarteChifaState.Journaliser("ÉCHEC de la mise à jour de la fiche client : "
                    + ex.GetBaseException().Message);
            }
        }
    }
}

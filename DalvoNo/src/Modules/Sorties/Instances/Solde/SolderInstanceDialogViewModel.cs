/*
 * Lets the user pick, for each line of a sale, how much to settle, and returns those choices to
 * the caller. OnDialogOpened reads the client name and the sale id. ChargerLignesAsync then loads
 * the lines through the repository and fills Lignes, presetting each line to its full quantity.
 * Every line gets SurChangement as its Changed callback, which refreshes Bilan and the enabled
 * state of the Solder command. Valider closes with OK and passes the positive quantities under the
 * "selections" key; CloseCommand closes with Cancel.
 */
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System.Collections.ObjectModel;
using DalvoNo.Core.Base;
using System.Linq;

namespace DalvoNo.Modules.Sorties.Instances.Solde
{
    /// <summary>
    /// Boîte de dialogue "Solder l'instance" : on choisit, ligne par ligne, la quantité à régler ;
    /// le reste part sur une nouvelle instance en attente (le reliquat).
    /// </summary>
    public class SolderInstanceDialogViewModel : BindableBase, IDialogAware
    {
        private readonly SortieVenteChifaRepository _repository;

        public SolderInstanceDialogViewModel(SortieVenteChifaRepository repository)
        {
            _repository = repository;
            // Solder is enabled only while some line has a positive quantity, and SurChangement
            // re-evaluates this.
            ValiderCommand = new AppCommand(Valider, () => Lignes.Any(l => l.QteASolder > 0))
            {
                Caption = "Solder",
                ToolTip = "Règle les produits sélectionnés ; le reste part sur une nouvelle instance en attente"
            };
        }

        public string Title => "Solder l'instance";

        public AppCommand ValiderCommand { get; }

        private string _client;
        public string Client
        {
            get => _client;
            set => SetProperty(ref _client, value);
        }

        public ObservableCollection<LigneSoldeItem> Lignes { get; } = new ObservableCollection<LigneSoldeItem>();

        /// <summary>Résumé de ce qui va se passer.</summary>
        public string Bilan
        {
            get
            {
                // Take three lines with QteMax 5, set to 5, 2 and 0: that gives one settled, one
                // partial and one deferred line. The result is "1 produit(s) soldé(s) · 1
                // partiel(s) · 2 ligne(s) sur le reliquat", because a partial line also counts
                // toward the remainder.
                int soldes = Lignes.Count(l => l.QteASolder >= l.QteMax && l.QteMax > 0);
                int partiels = Lignes.Count(l => l.QteASolder > 0 && l.QteASolder < l.QteMax);
                int reportes = Lignes.Count(l => l.QteASolder <= 0);

                if (partiels == 0 && reportes == 0)
                    return "Instance soldée intégralement — aucun reliquat.";

                var morceaux = new System.Collections.Generic.List<string>();
                if (soldes > 0) morceaux.Add($"{soldes} produit(s) soldé(s)");
                if (partiels > 0) morceaux.Add($"{partiels} partiel(s)");
                morceaux.Add($"{reportes + partiels} ligne(s) sur le reliquat");
                return string.Join(" · ", morceaux);
            }
        }

        private void SurChangement()
        {
            RaisePropertyChanged(nameof(Bilan));
            ValiderCommand.RaiseCanExecuteChanged();
        }

        private void Valider()
        {
            // Lines left at zero are excluded here, so they stay entirely on the remainder.
            var selections = Lignes
                .Where(l => l.QteASolder > 0)
                .Select(l => new SortieVenteChifaRepository.LigneSoldeSelection(l.LigneId, l.QteASolder))
                .ToList();

            var result = new DialogParameters { { "selections", selections } };
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, result));
        }

        public AppCommand CloseCommand => closeCommand ??= new AppCommand(() =>
            {
                RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
            })
            { ToolTip = "Ferme la fenêtre sans rien solder" };
        private AppCommand closeCommand;

        public event System.Action<IDialogResult> RequestClose;

        public bool CanCloseDialog() => true;

        public void OnDialogClosed() { }

        public async void OnDialogOpened(IDialogParameters parameters)
        {
            parameters.TryGetValue<string>("client", out var client);
            Client = client;

            // Without a sale id no lines load, and Solder stays disabled.
            if (!parameters.TryGetValue<int>("sortieId", out var sortieId))
                return;

            await ChargerLignesAsync(sortieId);
        }

        private async System.Threading.Tasks.Task ChargerLignesAsync(int sortieId)
        {
            // The repository call runs on the thread pool, and the collection is then filled
            // through the dispatcher on the UI thread.
            var lignes = await System.Threading.Tasks.Task.Run(() => _repository.GetLignesPourSoldeAsync(sortieId));

            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                Lignes.Clear();
                foreach (var l in lignes)
                {
                    var item = new LigneSoldeItem
                    {
                        LigneId = l.LigneId,
                        Produit = l.Produit,
                        Lot = l.Lot,
                        Unite = l.Unite,
                        QteMax = l.QteMax,
                        PrixUnitaire = l.PrixUnitaire,
                        Changed = SurChangement
                    };
                    // Presetting the full quantity makes a complete settlement the default
                    // outcome.
                    item.QteASolder = l.QteMax; // solde intégral par défaut
                    Lignes.Add(item);
                }
                // This runs once after loading, so the summary and the command match the loaded
                // lines even when none came back.
                SurChangement();
            });
        }
    }
}

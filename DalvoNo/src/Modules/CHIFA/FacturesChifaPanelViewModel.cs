using System.Collections.ObjectModel;
using Prism.Commands;
using Prism.Mvvm;
using DalvoNo.Modules.CHIFA.Exploration;
using DalvoNo.Modules.CHIFA.Models;

namespace DalvoNo.Modules.CHIFA
{
    /// <summary>
    /// ViewModel du panneau « Journal des factures » : recherche des factures CHIFA par
    /// numéro de facture, numéro d'assuré, bénéficiaire et période, avec affichage à la
    /// demande des lignes d'une facture.
    /// Aucune écriture : la consultation ne touche pas la numérotation des factures.
    /// </summary>
    public class FacturesChifaPanelViewModel : BindableBase
    {
        /// <summary>Plafond d'affichage — au-delà, raffinez les critères.</summary>
        private const int MaxResultats = 100;

        /// <summary>Plafond du premier affichage.</summary>
        private const int MaxResultatsInitial = 10;

        /// <summary>
        /// Each repository call builds its own context from this factory, so no context is shared
        /// between searches.
        /// </summary>
        private readonly FactureExplorationRepository _repository = new(() => new ChifaOfficineContext());

        /// <summary>Liste des résultats du journal ; remplacée intégralement à chaque recherche.</summary>
        public ObservableCollection<FactureJournalEntry> Factures { get; } = new();

        public FacturesChifaPanelViewModel()
        {
            // CanExecute tracks IsLoading, which disables the search button while a read is
            // running.
            RechercherCommand = new DelegateCommand(async () => await RafraichirAsync(), () => !IsLoading)
                .ObservesProperty(() => IsLoading);
            EffacerCommand = new DelegateCommand(async () => await EffacerAsync());
            BasculerDetailsCommand = new DelegateCommand<FactureJournalEntry>(async f => await BasculerDetailsAsync(f));
            // Pas de chargement à l'ouverture.
        }

        #region Critères de recherche

        private string? numFacture;
        /// <summary>Numéro de facture recherché.</summary>
        public string? NumFacture { get => numFacture; set => SetProperty(ref numFacture, value); }

        private string? numAssure;
        public string? NumAssure { get => numAssure; set => SetProperty(ref numAssure, value); }

        private string? nomBeneficiaire;
        public string? NomBeneficiaire { get => nomBeneficiaire; set => SetProperty(ref nomBeneficiaire, value); }

        private DateTime? du;
        /// <summary>Début de la période recherchée.</summary>
        public DateTime? Du { get => du; set => SetProperty(ref du, value); }

        private DateTime? au;
        public DateTime? Au { get => au; set => SetProperty(ref au, value); }

        #endregion

        #region État & messages

        private bool isLoading;
        /// <summary>True pendant la lecture de la base de facturation.</summary>
        public bool IsLoading { get => isLoading; set => SetProperty(ref isLoading, value); }

        private string? message;
        /// <summary>Message d'état ou d'erreur affiché dans le bandeau du haut.</summary>
        public string? Message
        {
            get => message;
            set { if (SetProperty(ref message, value)) RaisePropertyChanged(nameof(HasMessage)); }
        }

        public bool HasMessage => !string.IsNullOrEmpty(Message);

        /// <summary>Synthèse affichée sous la barre de recherche.</summary>
        public string? ResumeResultats
        {
            get
            {
                if (Factures.Count == 0) return null;
                // A count equal to the limit is taken to mean more rows exist. The initial load is
                // capped at 10, so it shows a plain count.
                return Factures.Count < MaxResultats
                    ? $"{Factures.Count} facture{(Factures.Count > 1 ? "s" : "")}"
                    : $"{Factures.Count} factures (limite atteinte — affinez la recherche)";
            }
        }
        #endregion

        #region Commandes

        public DelegateCommand RechercherCommand { get; }
        public DelegateCommand EffacerCommand { get; }
        public DelegateCommand<FactureJournalEntry> BasculerDetailsCommand { get; }

        private async Task EffacerAsync()
        {
            NumFacture = null;
            NumAssure = null;
            NomBeneficiaire = null;
            Du = null;
            Au = null;
            await RafraichirAsync();
        }

        /// <summary>Relance la recherche selon les critères saisis.</summary>
        public async Task RafraichirAsync(bool initial = false)
        {
            // This guard also covers calls from EffacerAsync, which does not go through the
            // command's CanExecute.
            if (IsLoading) return;
            IsLoading = true;
            Message = null;
            try
            {
                // After 20 s the token cancels the query, and the wait ends with
                // OperationCanceledException.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                var ct = timeout.Token;
                var resultats = await Task.Run(() => _repository.RechercherAsync(
                    NumFacture, NumAssure, NomBeneficiaire, Du, Au, initial ? MaxResultatsInitial : MaxResultats, ct), ct);
                // The list is cleared only after the read succeeds, so a slow search keeps the old
                // rows until results arrive.
                Factures.Clear();
                foreach (var f in resultats) Factures.Add(f);
                if (Factures.Count == 0)
                    Message = "Aucune facture ne correspond à ces critères.";
            }
            catch (OperationCanceledException)
            {
                Factures.Clear();
                Message = "La base CHIFA ne répond pas.";
            }
            catch
            {
                // Base injoignable : on restitue un message clair.
                Factures.Clear();
                Message = "Base CHIFA injoignable — impossible de lire les factures.";
            }
            finally
            {
                IsLoading = false;
                RaisePropertyChanged(nameof(ResumeResultats));
            }
        }

        private async Task BasculerDetailsAsync(FactureJournalEntry? facture)
        {
            if (facture == null) return;
            // A second click on an open invoice closes it without reloading its lines.
            if (facture.EstDeploye) { facture.EstDeploye = false; return; }
            // Only one invoice is expanded at a time.
            foreach (var autre in Factures) autre.EstDeploye = false;
            // Lines are loaded once and kept. An invoice whose lines came back empty is queried
            // again on every opening.
            if (facture.Lignes == null || facture.Lignes.Count == 0)
            {
                try
                {
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                    var ct = timeout.Token;
                    facture.Lignes = await Task.Run(() => _repository.GetLignesAsync(facture.NumFact, ct), ct);
                }
                catch
                {
                    // A failed line read expands the invoice with an empty list and shows no
                    // message.
                    facture.Lignes = new List<LigneFactureEntry>();
                }
            }
            facture.EstDeploye = true;
        }

        #endregion
    }
}

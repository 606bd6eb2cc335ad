using DalvoNo.Core.Base;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace DalvoNo.Modules.Produits.Blocages
{
    /// <summary>
    /// Dialogue de pose ou de levée d'un blocage de vente par l'administrateur.
    ///
    /// Deux niveaux :
    /// • lot : la vente du lot exact s'arrête, les autres lots du produit prennent le relais ;
    /// • produit : tout le produit s'arrête, tous lots confondus.
    ///
    /// Sur chaque niveau, le blocage est soit total (aucune boîte ne sort), soit sous un seuil
    /// (un stock minimal est préservé).
    ///
    /// Un seul blocage existe par niveau et par cible : poser un nouveau seuil met à jour
    /// l'existant, et lever l'efface. L'onglet « Blocages de vente » liste tous les
    /// blocages en cours et permet de les lever.
    /// </summary>
    public class BlocageVenteViewModel : BindableBase, IDialogAware
    {
        private SituationBlocageLot? _situation;
        private string? _motif;

        public string Title => "Bloquer la vente";

        public string NomProduit => _situation?.NomProduit;

        public string LotAffichage => _situation is null
            ? null
            : $"Lot {(string.IsNullOrEmpty(_situation.Lot) ? "—" : _situation.Lot)} · code-barres {_situation.CodeBarre}";

        /// <summary>Libellé du niveau « ce lot », avec son stock.</summary>
        public string LibelleLot => _situation is null
            ? "Ce lot"
            : $"Ce lot seulement (stock : {RegleBlocageVente.Qte(_situation.StockLot)})";

        /// <summary>Libellé du niveau « tout le produit ».</summary>
        public string LibelleProduit => _situation is null
            ? "Tout le produit"
            : $"Tout le produit, tous lots confondus (stock : {RegleBlocageVente.Qte(_situation.StockProduit)})";

        /// <summary>Niveau choisi : true = le lot, false = le produit.</summary>
        public bool SurLot
        {
            get => _surLot;
            set
            {
                // Switching level reloads that level's existing block into the form, so the admin
                // edits it instead of creating a second one.
                if (SetProperty(ref _surLot, value))
                {
                    RaisePropertyChanged(nameof(SurProduit));
                    ChargerNiveau();   // les valeurs affichées suivent le niveau
                }
            }
        }

        public bool SurProduit { get => !SurLot; set => SurLot = !value; }

        /// <summary>Blocage à l'interdiction totale de vendre, par opposition au seuil.</summary>
        public bool Total
        {
            get => _total;
            set
            {
                // Explication depends on Total and Seuil, so both setters raise it.
                if (SetProperty(ref _total, value))
                {
                    RaisePropertyChanged(nameof(ParSeuil));
                    RaisePropertyChanged(nameof(Explication));
                }
            }
        }

        public bool ParSeuil { get => !Total; set => Total = !value; }

        /// <summary>Stock à préserver : la vente s'arrête pile avant qu'il ne soit atteint.</summary>
        public decimal Seuil
        {
            get => _seuil;
            set
            {
                if (SetProperty(ref _seuil, value))
                    RaisePropertyChanged(nameof(Explication));
            }
        }

        public string Motif
        {
            get => _motif;
            set => SetProperty(ref _motif, value);
        }

        /// <summary>True quand le niveau choisi porte déjà un blocage (mode « mise à jour »).</summary>
        public bool ExisteAuNiveau
            => (SurLot ? _situation?.BlocageLot : _situation?.BlocageProduit) is not null;

        /// <summary>État actuel des deux niveaux, pour que l'admin sache où il met les pieds.</summary>
        public string EtatActuel
        {
            get
            {
                if (_situation is null) return null;
                var lot = _situation.BlocageLot is null ? "aucun blocage" : RegleBlocageVente.Description(_situation.BlocageLot.Seuil);
                var prod = _situation.BlocageProduit is null ? "aucun blocage" : RegleBlocageVente.Description(_situation.BlocageProduit.Seuil);
                return $"Actuellement — lot : {lot} ; produit : {prod}.";
            }
        }

        public string Explication => Total
            ? "Plus aucune boîte ne sortira : ventes, CHIFA, préparations, échanges, pertes et inventaire, au poste comme au téléphone. Les retours restent possibles."
            : $"Les sorties s'arrêtent dès que le stock tomberait sous {RegleBlocageVente.Qte(Seuil)} : la vente qui l'atteint tout juste passe, la suivante est refusée.";

        public AppCommand ValiderCommand { get; }
        public AppCommand LeverCommand { get; }
        public AppCommand CloseCommand { get; }

        public BlocageVenteViewModel()
        {
            // A threshold of 0 is accepted: it lets the stock run down to zero but never below. A
            // total block ignores Seuil altogether.
            ValiderCommand = (AppCommand)new AppCommand(Valider, () => Total || Seuil >= 0)
            {
                Caption = "Enregistrer",
                ToolTip = "Pose ou met à jour le blocage du niveau choisi"
            }.ObservesProperty(() => Total)
             .ObservesProperty(() => Seuil);

            // Lifting is possible only when the chosen level already carries a block; it is
            // re-evaluated when the level changes.
            LeverCommand = (AppCommand)new AppCommand(Lever, () => ExisteAuNiveau)
            {
                Caption = "Lever le blocage",
                ToolTip = "Supprime le blocage du niveau choisi : la vente redevient libre"
            }.ObservesProperty(() => SurLot);

            CloseCommand = new AppCommand(() => RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel)))
            {
                ToolTip = "Ferme la fenêtre sans rien changer"
            };
        }

        /// <summary>
        /// Defaults before any existing block is loaded: lot level, total block, threshold 1.
        /// </summary>
        private bool _surLot = true;
        private bool _total = true;
        private decimal _seuil = 1;

        // ─── Chargement du niveau choisi ─────────────────────────────────────────

        /// <summary>Affiche le blocage déjà posé sur le niveau choisi, pour le modifier plutôt que le dupliquer.</summary>
        private void ChargerNiveau()
        {
            var regle = SurLot ? _situation?.BlocageLot : _situation?.BlocageProduit;
            // A level with no block keeps whatever the form held, so values typed for the other
            // level remain.
            if (regle is not null)
            {
                Total = regle.EstTotal;
                // A total block has no threshold, so the previous Seuil is kept in case the admin
                // switches to a threshold.
                if (regle.Seuil is { } s) Seuil = s;
                Motif = regle.Motif;
            }
            RaisePropertyChanged(nameof(ExisteAuNiveau));
        }

        // ─── Issues : renvoyées via le résultat du dialogue ──────────────────────

        private void Valider()
        {
            // A total block is sent as a null Seuil, which BlocageVenteRegle reads as "no exit at
            // all".
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, new DialogParameters
            {
                { "SurLot", SurLot },
                { "Seuil", Total ? (decimal?)null : Seuil },
                { "Motif", Motif }
            }));
        }

        private void Lever()
        {
            // Yes, not OK, is the caller's signal to remove the block; only the level is needed.
            RequestClose?.Invoke(new DialogResult(ButtonResult.Yes, new DialogParameters
            {
                { "SurLot", SurLot }
            }));
        }

        // ─── IDialogAware ─────────────────────────────────────────────────────────

        public event System.Action<IDialogResult> RequestClose;

        public bool CanCloseDialog() => true;
        public void OnDialogClosed() { }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // Without a "Situation" parameter, _situation stays null and the labels fall back to
            // their generic text.
            parameters.TryGetValue("Situation", out _situation);

            // Le niveau proposé d'emblée est le lot, sauf si le produit porte déjà un blocage :
            // on part alors du produit.
            _surLot = _situation?.BlocageProduit is null;
            RaisePropertyChanged(nameof(SurLot));
            RaisePropertyChanged(nameof(SurProduit));
            ChargerNiveau();

            RaisePropertyChanged(nameof(NomProduit));
            RaisePropertyChanged(nameof(LotAffichage));
            RaisePropertyChanged(nameof(LibelleLot));
            RaisePropertyChanged(nameof(LibelleProduit));
            RaisePropertyChanged(nameof(EtatActuel));
        }
    }
}

/*
 * Backs a Prism dialog that records a customer order for one product and a quantity.
 * OnDialogOpened starts loading the product list and copies optional prefill values (client id,
 * name, phone, product) into the bound fields. Changes to product and quantity re-evaluate
 * CanEnregistrer, which, together with the _isSaving flag, decides whether the save command is
 * enabled. Saving builds a pending CommandeClientSet with trimmed optional text and stores it
 * through the repository. It then notifies the pharmacist with the product's display name and
 * closes the dialog with OK; Cancel closes it with Cancel.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.ForeignKeys;
using DalvoNo.Models;
using DalvoNo.Modules.Core.Notifications;

namespace DalvoNo.Modules.Sorties.Ventes.CommandesClients {
    public class CommandeClientDialogViewModel : BindableBase, IDialogAware {
        private readonly Repository<CommandeClientSet> _repository;
        private readonly IForeignKeyCacheService _foreignKeyCacheService;
        private readonly PharmacistNotifier _pharmacistNotifier;
        /// <summary>
        /// Lazy list of products keyed by Guid, shown and sorted by NomCommercial; it is filled on
        /// the first read of Produits or when the dialog opens.
        /// </summary>
        private readonly CollectionLazyLoader<ObservableCollection<ForeignKeyEntity<Guid>>, ForeignKeyEntity<Guid>> _produitsLoader;

        /// <summary>
        /// Set only from a positive "clientSetId" dialog parameter; otherwise it stays null and the
        /// order is saved without a linked client record.
        /// </summary>
        private int? _clientSetId;

        /// <summary>
        /// True while EnregistrerAsync is running; CanEnregistrer reads it so a second click cannot
        /// insert the same order twice.
        /// </summary>
        private bool _isSaving;

        public string Title { get; } = "Commande client";

        public IEnumerable<ForeignKeyEntity<Guid>> Produits {
            // Reading this property starts the load, so a binding alone is enough; the IsLoaded
            // handler in the constructor raises Produits again once the data is in.
            get { _produitsLoader.EnsureLoaded(); return _produitsLoader.Collection; }
        }

        public DelegateCommand EnregistrerCommand { get; }
        public DelegateCommand AnnulerCommand { get; }

        private Guid? _produitId;
        public Guid? ProduitId {
            get => _produitId;
            // CanEnregistrer depends on ProduitId and Qte, so the command must be told to
            // re-query; without this the save button keeps its old enabled state.
            set { if (SetProperty(ref _produitId, value)) EnregistrerCommand.RaiseCanExecuteChanged(); }
        }

        /// <summary>
        /// Starts at 1, so a freshly opened dialog only needs a product before it can be saved.
        /// </summary>
        private decimal _qte = 1;
        public decimal Qte {
            get => _qte;
            set { if (SetProperty(ref _qte, value)) EnregistrerCommand.RaiseCanExecuteChanged(); }
        }

        private string? _nomClient;
        public string? NomClient { get => _nomClient; set => SetProperty(ref _nomClient, value); }

        private string? _telephone;
        public string? Telephone { get => _telephone; set => SetProperty(ref _telephone, value); }

        private string? _commentaire;
        public string? Commentaire { get => _commentaire; set => SetProperty(ref _commentaire, value); }

        public CommandeClientDialogViewModel(
            Repository<CommandeClientSet> repository,
            IForeignKeyCacheService foreignKeyCacheService,
            PharmacistNotifier pharmacistNotifier) {
            _repository = repository;
            _foreignKeyCacheService = foreignKeyCacheService;
            _pharmacistNotifier = pharmacistNotifier;
            _produitsLoader = ForeignKeyLoaderFactory.CreateFromSource<ProduitSet, Guid>(
                _foreignKeyCacheService, p => p.NomCommercial, q => q.OrderBy(p => p.NomCommercial));
            // The loader fills asynchronously, so this relays its IsLoaded change as a Produits
            // change and the bound list refreshes.
            _produitsLoader.PropertyChanged += (_, e) => {
                if (e.PropertyName == nameof(CollectionLazyLoader<ObservableCollection<ForeignKeyEntity<Guid>>, ForeignKeyEntity<Guid>>.IsLoaded)) RaisePropertyChanged(nameof(Produits));
            };
            EnregistrerCommand = new DelegateCommand(async () => await EnregistrerAsync(), CanEnregistrer);
            AnnulerCommand = new DelegateCommand(() => RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel)));
        }

        /// <summary>
        /// For example, a ProduitId equal to Guid.Empty, a Qte of 0, or a save already in progress
        /// each disable saving.
        /// </summary>
        private bool CanEnregistrer() => !_isSaving && ProduitId.HasValue && ProduitId.Value != Guid.Empty && Qte > 0;

        private async Task EnregistrerAsync() {
            // Prism's DelegateCommand.Execute does not check CanExecute itself, so the guard is
            // repeated here.
            if (!CanEnregistrer()) return;

            // The flag is raised and the button is disabled before the first await, so the UI
            // cannot start a second save in between.
            _isSaving = true;
            EnregistrerCommand.RaiseCanExecuteChanged();
            try {
                // Optional text that is blank or whitespace-only is stored as null, and other text
                // is trimmed ("  0555 " becomes "0555"); the order starts in the EnAttente status
                // and is dated with local time.
                var entity = new CommandeClientSet {
                    ProduitId = ProduitId!.Value,
                    Qte = Qte,
                    ClientSetId = _clientSetId,
                    NomClient = string.IsNullOrWhiteSpace(NomClient) ? null : NomClient.Trim(),
                    Telephone = string.IsNullOrWhiteSpace(Telephone) ? null : Telephone.Trim(),
                    Commentaire = string.IsNullOrWhiteSpace(Commentaire) ? null : Commentaire.Trim(),
                    DateDemande = DateTime.Now,
                    Statut = StatutCommandeClient.EnAttente
                };
                await _repository.AddAsync(entity);

                // The name is looked up in the already loaded product list and falls back to "—"
                // when the id is not found there.
                var nomProduit = System.Linq.Enumerable.FirstOrDefault(Produits, p => p.Id == entity.ProduitId)?.Value ?? "—";
                await _pharmacistNotifier.NotifyCommandeClientAsync(entity, nomProduit);

                // The dialog closes only after both the insert and the notification succeed; if
                // either throws, it stays open and the exception leaves this method after the
                // finally block.
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
            } finally {
                // Runs on success and on failure, so a failed save re-enables the button.
                _isSaving = false;
                EnregistrerCommand.RaiseCanExecuteChanged();
            }
        }

        public event Action<IDialogResult>? RequestClose;
        public bool CanCloseDialog() { return true; }
        public void OnDialogClosed() { }
        public void OnDialogOpened(IDialogParameters parameters) {
            // The product load starts before any parameter is read, so the list is available even
            // when the parameters are null.
            _produitsLoader.EnsureLoaded();
            if (parameters == null) return;
            // Ids of zero or less and an empty product Guid are ignored; missing keys leave the
            // current field values unchanged.
            if (parameters.TryGetValue<int>("clientSetId", out var cid) && cid > 0) _clientSetId = cid;
            if (parameters.TryGetValue<string>("nomClient", out var nom)) NomClient = nom;
            if (parameters.TryGetValue<string>("telephone", out var tel)) Telephone = tel;
            if (parameters.TryGetValue<Guid>("produitId", out var pid) && pid != Guid.Empty) ProduitId = pid;
        }
    }
}

/*
 * Backs the sales invoice screen. On navigation it does one of three things: it loads an existing
 * invoice by its id, it reopens the invoice already tied to a sale, or it creates a new invoice
 * for that sale. For a new invoice it computes the exempt, HT, TVA, TTC and stamp amounts from the
 * sale's lines. Each time Entity is assigned, a handler is attached that relays the entity's
 * changes to the derived flags (read-only, cheque, total, can-print). Printing reloads the stored
 * invoice, builds print data with the pharmacy details and the lines, shows it, and then marks the
 * invoice printed, which locks the screen.
 */
using FluentValidation;
using Prism.Commands;
using Prism.Regions;
using Prism.Services.Dialogs;
using DalvoNo.Core.Base;
using DalvoNo.Core.Searching;
using DalvoNo.Core.UI;
using DalvoNo.Models;
using DalvoNo.Modules.Configurations.Parametres.Services;
using DalvoNo.Modules.Core.MessageBoxViews;
using DalvoNo.Modules.Principal;
using System.ComponentModel;
using System.Windows.Input;

namespace DalvoNo.Modules.Sorties.FacturesVentes
{
    public class FactureVenteViewModel : EntityViewModel<FactureVenteSet>, INavigationAware
    {
        private readonly FactureVenteRepository _factureRepo;
        private readonly DalvoNo.Core.DataAccess.Repository<OfficineSet> _officineRepo;
        private readonly IDialogService _dialogService;
        private readonly IFactureVentePrintService _printService;
        /// <summary>
        /// Cap on the stamp amount, taken from the first pharmacy record. It is set only in the
        /// new-invoice branch of OnNavigatedTo, before ComputeTVA uses it, and 0 means no cap in
        /// ComputeTimbre.
        /// </summary>
        private decimal _plafondTimbre;

        /// <summary>
        /// A printed invoice can no longer be edited. With no Entity this is false.
        /// </summary>
        public bool IsReadOnly => Entity?.IsImprimee == true;
        public bool IsEditable => !IsReadOnly;

        public bool IsCheque => Entity?.ModeReglement == ModeReglementFacture.Cheque;

        /// <summary>
        /// Printing needs an invoice that has been saved (Id above zero) and not yet printed. A
        /// null Entity makes the comparison false.
        /// </summary>
        public bool CanPrint => Entity?.Id > 0 && !IsReadOnly;

        public IEnumerable<ModeReglementFacture> ModesReglement =>
            Enum.GetValues<ModeReglementFacture>();

        /// <summary>
        /// Missing amounts count as zero. For example, a TTC of 1200 plus a stamp of 11 gives 1211.
        /// </summary>
        public decimal TotalAPayer =>
            (Entity?.MontantTTC ?? 0) + (Entity?.MontantTimbre ?? 0);

        /// <summary>
        /// Display lines built by PopulateLignes. The list is replaced as a whole, so the setter's
        /// notification is enough to refresh the view.
        /// </summary>
        private List<FactureVenteLignePrint> _lignes = new();
        public List<FactureVenteLignePrint> Lignes
        {
            get => _lignes;
            private set { _lignes = value; RaisePropertyChanged(); }
        }

        public ICommand PrintCommand { get; }

        public FactureVenteViewModel(
            FactureVenteRepository factureRepo,
            DalvoNo.Core.DataAccess.Repository<OfficineSet> officineRepo,
            IDialogService dialogService,
            IFactureVentePrintService printService) : base(factureRepo, f => f.Id, keepEntityForModification: true)
        {
            _factureRepo = factureRepo;
            _officineRepo = officineRepo;
            _dialogService = dialogService;
            _printService = printService;

            // The computed properties read Entity, so each new Entity gets the change relay and
            // all dependent flags are re-raised.
            PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(Entity) && Entity != null)
                {
                    Entity.PropertyChanged += OnEntityPropertyChanged;
                    RaisePropertyChanged(nameof(IsReadOnly));
                    RaisePropertyChanged(nameof(IsEditable));
                    RaisePropertyChanged(nameof(IsCheque));
                    RaisePropertyChanged(nameof(TotalAPayer));
                    RaisePropertyChanged(nameof(CanPrint));
                }
            };

            // Runs before a new invoice is saved. It stamps the creation date and links the
            // employee who opened the current cash session.
            BeforeValiderNouveau += (_, _) =>
            {
                Entity.DateFacture = DateTime.Now;
                var caisseId = PrincipalViewModel.SessionCaisse?.EmployeSetIdOuverture ?? 0;
                // No open session (or a cashier id of zero or less) is stored as no employee.
                Entity.EmployeId = caisseId > 0 ? caisseId : null;
            };

            AfterValiderNouveau += (_, _) =>
            {
                // By this point the save has assigned the number and Id, so CanPrint may now be
                // true.
                _dialogService.ShowSuccess($"Facture {Entity?.NumeroFacture} créée avec succès.");
                RaisePropertyChanged(nameof(CanPrint));
            };

            // The can-execute test mirrors CanPrint. Observing Entity and CanPrint re-evaluates it
            // whenever either is raised.
            PrintCommand = new DelegateCommand(
                async () => await PrintAsync(),
                () => Entity?.Id > 0 && !IsReadOnly).ObservesProperty(() => Entity).ObservesProperty(() => CanPrint);
        }

        /// <summary>
        /// New invoices go through the repository's own creation method. unchangedProps is not
        /// used.
        /// </summary>
        protected override async Task<FactureVenteSet> ValiderNouveau(FactureVenteSet entity, string[]? unchangedProps) => await _factureRepo.ValiderNouveauAsync(entity);


        /// <summary>
        /// FactureId takes priority over SortieVenteLibreId. If neither is a positive int, the view
        /// keeps its current state.
        /// </summary>
        public async void OnNavigatedTo(NavigationContext navigationContext)
        {
            if (navigationContext?.Parameters.TryGetValue<int>("FactureId", out var factureId) == true
                && factureId > 0)
            {
                // The full load includes the linked sale, which supplies the display lines.
                Entity = await _factureRepo.GetByIdFullAsync(factureId);

                if (Entity?.SortieVenteLibre is { } sortie)
                    PopulateLignes(sortie);

                RaisePropertyChanged(nameof(IsReadOnly));
                RaisePropertyChanged(nameof(IsEditable));
                RaisePropertyChanged(nameof(IsCheque));
                RaisePropertyChanged(nameof(TotalAPayer));
                RaisePropertyChanged(nameof(CanPrint));
                return;
            }

            if (navigationContext?.Parameters.TryGetValue<int>("SortieVenteLibreId", out var sortieId) == true
                && sortieId > 0)
            {
                // A sale keeps a single invoice, so an existing one is reopened instead of
                // creating another.
                if (await _factureRepo.ExisteDejaAsync(sortieId))
                {
                    Entity = await _factureRepo.GetBySortieAsync(sortieId);

                    if (Entity?.SortieVenteLibre is { } sortieExist)
                        PopulateLignes(sortieExist);

                    RaisePropertyChanged(nameof(IsReadOnly));
                    RaisePropertyChanged(nameof(IsEditable));
                    RaisePropertyChanged(nameof(IsCheque));
                    RaisePropertyChanged(nameof(TotalAPayer));
                    RaisePropertyChanged(nameof(CanPrint));
                }
                else
                {
                    // With no pharmacy record, the cap stays 0 (no cap) and the default payment
                    // conditions are null.
                    var officine = (await _officineRepo.GetAllAsync()).FirstOrDefault();
                    _plafondTimbre = officine?.PlafondTimbre ?? 0;
                    // The command creates the fresh Entity. It must run before the sale id, the
                    // conditions and the amounts below are written onto it.
                    NouveauCommand.Execute();
                    Entity.SortieVenteLibreId = sortieId;
                    Entity.ConditionsReglement = officine?.ConditionsReglementDefaut;

                    // Amounts are computed only on this path. Reopened invoices show the values
                    // stored on them.
                    var vente = await _factureRepo.GetVenteLibreWithLignesAsync(sortieId);
                    if (vente != null)
                    {
                        ComputeTVA(vente);
                        PopulateLignes(vente);
                    }
                }
            }
        }
        /// <summary>
        /// Builds the lines in this order: product lines without returns, then services, then
        /// preparations. Each preparation counts as quantity 1 at its amount. PrintAsync builds its
        /// lines the same way, so keep the two in sync.
        /// </summary>
        private void PopulateLignes(SortieVenteLibreSet vente)
        {
            var lignes = new List<FactureVenteLignePrint>();

            foreach (var ligne in vente.LigneSortieSets.Where(l => !l.IsRetour))
            {
                lignes.Add(new FactureVenteLignePrint
                {
                    Designation = (ligne.LigneEntreesSet?.Produit?.NomCommercial ?? "Produit")
                        + (ligne.IsVrac ? " (vrac, à l'unité)" : ""),
                    Qte = ligne.QteAffichee,
                    PrixUnitaire = ligne.PrixUnitaireAffiche,
                    Total = ligne.TotalVente
                });
            }

            foreach (var svc in vente.LigneServices)
            {
                lignes.Add(new FactureVenteLignePrint
                {
                    Designation = svc.Nom,
                    Qte = svc.Quantite,
                    PrixUnitaire = svc.PrixUnitaire,
                    Total = svc.Total
                });
            }

            foreach (var ligne in vente.LignesPreparation)
            {
                lignes.Add(new FactureVenteLignePrint
                {
                    Designation = ligne.Preparation?.CodeBarre ?? $"Préparation #{ligne.PreparationId}",
                    Qte = 1,
                    PrixUnitaire = ligne.Montant,
                    Total = ligne.Montant
                });
            }

            Lignes = lignes;
        }

        /// <summary>
        /// Only parapharmacy product lines carry VAT. Their TotalVente is treated as TTC and the HT
        /// part is backed out of it, while services and preparations are always exempt.
        /// </summary>
        private void ComputeTVA(SortieVenteLibreSet vente)
        {
            var taux = ParametresCache.Current.TauxTvaParapharmacie;

            decimal exoneree = 0, ht = 0, tva = 0;

            foreach (var ligne in vente.LigneSortieSets)
            {
                var ttc = ligne.TotalVente;
                var isPara = ligne.LigneEntreesSet?.Produit is ParapharmacieSet;
                if (isPara)
                {
                    // Rounding is done per line and the rounded values are summed. For example,
                    // with taux 0.19 and ttc 100: 100/1.19 = 84.0336, which rounds to an HT of
                    // 84.03 and a TVA of 15.97.
                    var htLigne = Math.Round(ttc / (1m + taux), 2);
                    ht += htLigne;
                    tva += Math.Round(ttc - htLigne, 2);
                }
                else
                {
                    exoneree += ttc;
                }
            }

            foreach (var svc in vente.LigneServices)
                exoneree += svc.Total;

            foreach (var ligne in vente.LignesPreparation)
                exoneree += ligne.Montant;

            var ttcTotal = exoneree + ht + tva;
            // The stamp base is exempt plus HT and leaves TVA out.
            var timbre = ComputeTimbre(exoneree + ht, _plafondTimbre);

            Entity.MontantExonere = exoneree;
            Entity.MontantHT = ht;
            // The rate is stored as a percentage, so a rate of 0.19 is saved as 19.
            Entity.TauxTVA = taux * 100;
            Entity.MontantTVA = tva;
            Entity.MontantTTC = ttcTotal;
            Entity.MontantTimbre = timbre;
            RaisePropertyChanged(nameof(TotalAPayer));
        }

        /// <summary>
        /// Picks the rate tier by comparing the base with two thresholds, with each bound
        /// inclusive. The rate is applied per full 100 of the base. For example, a base of 2550 at
        /// rate 1 gives floor(25.5) × 1 = 25, and a cap of 20 would lower it to 20.
        /// </summary>
        private static decimal ComputeTimbre(decimal montantHT, decimal plafond)
        {
            var p = ParametresCache.Current;
            var taux = montantHT <= p.TimbreSeuil1 ? p.TimbreTaux1
                     : montantHT <= p.TimbreSeuil2 ? p.TimbreTaux2
                     : p.TimbreTaux3;
            var brut = Math.Floor(montantHT / 100m) * taux;
            return plafond > 0 ? Math.Min(brut, plafond) : brut;
        }

        /// <summary>
        /// Uses the same tier choice as ComputeTimbre, and both must change together. The 0.#
        /// format prints 1 as "1" and 1.5 as "1.5", with the separator following the current
        /// culture.
        /// </summary>
        private static string TimbreLabel(decimal montantHT)
        {
            var p = ParametresCache.Current;
            var taux = montantHT <= p.TimbreSeuil1 ? p.TimbreTaux1
                     : montantHT <= p.TimbreSeuil2 ? p.TimbreTaux2
                     : p.TimbreTaux3;
            return $"Timbre fiscal ({taux:0.#} %)";
        }

        /// <summary>
        /// Relays the entity's own notifications to the screen properties that depend on the
        /// changed field.
        /// </summary>
        private void OnEntityPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(FactureVenteSet.ModeReglement):
                    RaisePropertyChanged(nameof(IsCheque));
                    break;
                case nameof(FactureVenteSet.IsImprimee):
                    RaisePropertyChanged(nameof(IsReadOnly));
                    RaisePropertyChanged(nameof(IsEditable));
                    RaisePropertyChanged(nameof(CanPrint));
                    ((DelegateCommand)PrintCommand).RaiseCanExecuteChanged();
                    break;
                case nameof(FactureVenteSet.MontantTTC):
                case nameof(FactureVenteSet.MontantTimbre):
                    RaisePropertyChanged(nameof(TotalAPayer));
                    break;
            }
        }

        private async Task PrintAsync()
        {
            // Reloaded from the database, so the printout shows the stored values and not unsaved
            // edits on screen.
            var fullFacture = await _factureRepo.GetByIdFullAsync(Entity!.Id);
            var officine = (await _officineRepo.GetAllAsync()).FirstOrDefault();

            var data = new FactureVentePrintData
            {
                NomOfficine = officine?.NomOfficine,
                NomPharmacien = (officine?.NomPharmacien + " " + officine?.PrenomPharmacien).Trim(),
                AdresseOfficine = officine?.Adresse,
                TelOfficine = officine?.Telephone,
                NifOfficine = officine?.Nif,
                NisOfficine = officine?.Nis,
                RcOfficine = officine?.Rc,
                AiOfficine = officine?.Ai,
                NumeroFacture = fullFacture.NumeroFacture,
                DateFacture = fullFacture.DateFacture,
                ModeReglement = fullFacture.ModeReglement.ToString(),
                NumeroCheque = fullFacture.NumeroCheque,
                BanqueCheque = fullFacture.BanqueCheque,
                IsCheque = fullFacture.ModeReglement == ModeReglementFacture.Cheque,
                NomClient = fullFacture.NomClient,
                AdresseClient = fullFacture.AdresseClient,
                NIFClient = fullFacture.NIFClient,
                NISClient = fullFacture.NISClient,
                RCClient = fullFacture.RCClient,
                AIClient = fullFacture.AIClient,
                MontantExonere = fullFacture.MontantExonere,
                MontantHT = fullFacture.MontantHT,
                TauxTVA = fullFacture.TauxTVA,
                MontantTVA = fullFacture.MontantTVA,
                MontantTTC = fullFacture.MontantTTC,
                MontantTimbre = fullFacture.MontantTimbre,
                TotalAPayer = fullFacture.MontantTTC + fullFacture.MontantTimbre,
                LabelTimbre = TimbreLabel(fullFacture.MontantExonere + fullFacture.MontantHT),
                ConditionsReglement = fullFacture.ConditionsReglement
            };

            // Same line construction as PopulateLignes.
            var vente = fullFacture.SortieVenteLibre;
            if (vente != null)
            {
                foreach (var ligne in vente.LigneSortieSets.Where(l => !l.IsRetour))
                {
                    data.Lignes.Add(new FactureVenteLignePrint
                    {
                        Designation = (ligne.LigneEntreesSet?.Produit?.NomCommercial ?? "Produit")
                            + (ligne.IsVrac ? " (vrac, à l'unité)" : ""),
                        Qte = ligne.QteAffichee,
                        PrixUnitaire = ligne.PrixUnitaireAffiche,
                        Total = ligne.TotalVente
                    });
                }

                foreach (var svc in vente.LigneServices)
                {
                    data.Lignes.Add(new FactureVenteLignePrint
                    {
                        Designation = svc.Nom,
                        Qte = svc.Quantite,
                        PrixUnitaire = svc.PrixUnitaire,
                        Total = svc.Total
                    });
                }

                foreach (var ligne in vente.LignesPreparation)
                {
                    data.Lignes.Add(new FactureVenteLignePrint
                    {
                        Designation = ligne.Preparation?.CodeBarre ?? $"Préparation #{ligne.PreparationId}",
                        Qte = 1,
                        PrixUnitaire = ligne.Montant,
                        Total = ligne.Montant
                    });
                }
            }

            _printService.Show(data!);
            // The invoice is marked printed only after Show returns.
            await _factureRepo.MarkAsImprimeeAsync(Entity!.Id);
            // Mirrors the database mark locally so the screen locks without a reload.
            Entity.IsImprimee = true;
            Entity.DateImpression = DateTime.Now;
            RaisePropertyChanged(nameof(IsReadOnly));
            RaisePropertyChanged(nameof(IsEditable));
        }

        /// <summary>
        /// Returning false makes Prism navigation create a new instance instead of reusing this
        /// one.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext) => false;
        public void OnNavigatedFrom(NavigationContext navigationContext) { }
    }
}

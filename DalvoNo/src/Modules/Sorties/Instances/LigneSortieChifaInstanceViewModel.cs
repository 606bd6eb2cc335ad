/*
 * Manages the lines of a pending CHIFA sale instance. When a stock line is added, reimbursable
 * lines get the beneficiary's rate, and a medicine with no dosage form gets a posology, either
 * from a dialog or from defaults, in a detached task. The rate comes from the header's Taux when
 * it is positive, otherwise from a cached client TP that is loaded through one shared pending read
 * per client. If the rate is not yet known, RattraperTauxBeneficiaireAsync reads it, stamps the
 * lines on the UI dispatcher, writes the saved ones, then asks for a totals recompute. A saved
 * line can also be moved to another instance through a dialog.
 */
using Prism.Services.Dialogs;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Infrastructure;
using DalvoNo.Models;
using DalvoNo.Modules.CHIFA;
using DalvoNo.Modules.Core.MessageBoxViews;
using DalvoNo.Modules.Lots;
using DalvoNo.Modules.Sorties.LignesSorties;
using DalvoNo.Modules.Stock.LigneEntrees;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows.Input;

namespace DalvoNo.Modules.Sorties.Instances;

/// <summary>
/// Lignes d'une instance de vente CHIFA : saisie de la posologie des
/// traitements et application du taux de remboursement du bénéficiaire.
/// </summary>
public class LigneSortieChifaInstanceViewModel : LigneSortieViewModel<LigneSortieChifaSet>
{
    private readonly Repository<ClientSet> _clientRepository;
    private readonly SortieVenteChifaRepository _sortieVenteChifaRepository;
    private readonly IDialogService _dialogService;
    private readonly ChifaMedicamentRepository _chifaMedicamentRepository;

    /// <summary>
    /// Cached client rate, paired with the client Id on the next field. Both are written together,
    /// only in LireTauxClientAsync and only for a positive TP, and TauxConnu uses the rate only
    /// when that Id matches the current sale's client.
    /// </summary>
    private decimal _tauxBeneficiaire;
    private int _tauxBeneficiaireClientId;

    private bool _isDureeFixed;
    public bool IsDureeFixed
    {
        get => _isDureeFixed;
        set
        {
            // SetProperty returns true only on a real change. Turning fixed duration on turns
            // adapted duration off, but turning it off leaves the other mode as it is.
            if (SetProperty(ref _isDureeFixed, value) && value)
            {
                // Durée fixe et durée adaptée sont exclusives.
                IsAdapteDuree = false;
            }
        }
    }

    /// <summary>
    /// Default of 10 days. It is passed to the posology dialog as the starting duration and is used
    /// as the duration of the default posology.
    /// </summary>
    private int _fixedDuree = 10;
    public int FixedDuree
    {
        get => _fixedDuree;
        set => SetProperty(ref _fixedDuree, value);
    }

    private bool _isDefaultPosologie;
    public bool IsDefaultPosologie
    {
        get => _isDefaultPosologie;
        set => SetProperty(ref _isDefaultPosologie, value);
    }

    private bool _isAdapteDuree;
    public bool IsAdapteDuree
    {
        get => _isAdapteDuree;
        set
        {
            // An unchanged value raises nothing and recalculates nothing.
            if (!SetProperty(ref _isAdapteDuree, value))
                return;

            // DureeEditable is derived from this flag, so bindings on it must be told separately.
            RaisePropertyChanged(nameof(DureeEditable));
            if (value)
            {
                IsDureeFixed = false;
                // Entering adapted mode clears fixed mode through its setter, then calls
                // RecalculerToutesLesDureesAdaptees.
                RecalculerToutesLesDureesAdaptees();
            }
        }
    }

    /// <summary>
    /// La durée des lignes se saisit directement, sauf en mode Durée adaptée où
    /// elle se déduit de la posologie.
    /// </summary>
    public bool DureeEditable => !IsAdapteDuree;

    /// <summary>
    /// Hands the adapted-duration flag to the base class through this override.
    /// </summary>
    protected override bool AdapteDureeSelonPosologie => IsAdapteDuree;

    #region Commands
    public ICommand SavePosologieCommand { get; }
    #endregion

    /// <summary>
    /// This view model always reports that a line can be transferred to another instance.
    /// </summary>
    public override bool PeutTransfererVersInstance => true;

    public LigneSortieChifaInstanceViewModel(
        Repository<LigneSortieChifaSet> repository,
        LigneStockMultiLevelSearchViewModel multiLevelSearchViewModel,
        LigneEntreeRetourMultiLevelSearchViewModel retourMultiLevelSearchViewModel,
        Repository<ClientSet> clientRepository,
        SortieVenteChifaRepository sortieVenteChifaRepository,
        ChifaMedicamentRepository chifaMedicamentRepository,
        Prism.Events.IEventAggregator eventAggregator,
        IDialogService dialogService)
        : base(
              repository,
              multiLevelSearchViewModel,
              retourMultiLevelSearchViewModel,
              eventAggregator,
              dialogService)
    {
        _clientRepository = clientRepository;
        _sortieVenteChifaRepository = sortieVenteChifaRepository;
        _chifaMedicamentRepository = chifaMedicamentRepository;
        _dialogService = dialogService;

        TransfererVersInstanceCommand = new AppCommand<LigneSortieChifaSet>(
            TransfererVersInstance)
        {
            Caption = "Transférer",
            ToolTip = "Déplace cette ligne vers une autre instance CHIFA en attente",
        };

        // Flattens a stored line into a display line. Products that are not SPMedicament get an
        // empty CodeCNAS and a DciId of 0, which keeps them out of the posology step in
        // AddLigneSortie. Origine is the supplier name for a supplier entry, the partner pharmacy
        // name for an exchange entry, and empty otherwise.
        CurrentProjector = ligneSortie => new LigneSortieChifaSet()
        {
            Id = ligneSortie.Id,
            Qte = ligneSortie.Qte,
            PrixVente = ligneSortie.PrixVente,
            SortieId = ligneSortie.SortieId,
            LigneEntreesId = ligneSortie.LigneEntreesId,
            PrixAchat = ligneSortie.PrixAchat,
            Produit = ligneSortie.LigneEntreesSet.Produit.NomCommercial,
            Lot = ligneSortie.LigneEntreesSet.Lot,
            Expiration = ligneSortie.LigneEntreesSet.Expiration,
            CodeBarre = ligneSortie.LigneEntreesSet.CodeBarre,
            CodeCNAS = ligneSortie.LigneEntreesSet.Produit is SPMedicament
                ? ((SPMedicament)ligneSortie.LigneEntreesSet.Produit).CodeCNAS : "",
            DciId = ligneSortie.LigneEntreesSet.Produit is SPMedicament
                ? ((SPMedicament)ligneSortie.LigneEntreesSet.Produit).DCIId : 0,
            ProduitId = ligneSortie.LigneEntreesSet.ProduitId,
            IsRembourse = ligneSortie.IsRembourse,
            IsControleMedical = ligneSortie.IsControleMedical,
            Origine = ligneSortie.LigneEntreesSet.Entree is EntreeFournisseurSet
                ? ((EntreeFournisseurSet)ligneSortie.LigneEntreesSet.Entree).Fournisseur.Nom
                : ligneSortie.LigneEntreesSet.Entree is EntreesEchangeRecuSet
                    ? ((EntreesEchangeRecuSet)ligneSortie.LigneEntreesSet.Entree).PharmaciePartenaireSet.Nom : "",
            NbrUnite = ligneSortie.NbrUnite,
            Forme = ligneSortie.Forme,
            NbrFrequencePrise = ligneSortie.NbrFrequencePrise,
            FrequencePrise = ligneSortie.FrequencePrise,
            Duree = ligneSortie.Duree,
            NbrUnitesParConditionnement = ligneSortie.NbrUnitesParConditionnement,
            NumeroOrdreOrdonnancier = ligneSortie.NumeroOrdreOrdonnancier,
            SaisieManuelle = ligneSortie.SaisieManuelle,
            IsMedic = ligneSortie.IsMedic,
            IsLSPLV = ligneSortie.IsLSPLV,
            IsTS = ligneSortie.IsTS,
            IsLocal = ligneSortie.IsLocal,
            IsSubstitue = ligneSortie.IsSubstitue,
            NumEnrPrescrit = ligneSortie.NumEnrPrescrit,
            TarifRef = ligneSortie.TarifRef,
            ApplicTR = ligneSortie.ApplicTR,
            Taux = ligneSortie.Taux,
            IsInfTR = ligneSortie.IsInfTR,
            MontantPS = ligneSortie.MontantPS,
            MtAssure = ligneSortie.MtAssure,
            MajLocal = ligneSortie.MajLocal,
            MajSub = ligneSortie.MajSub,
            MajInfTR = ligneSortie.MajInfTR,
        };

        // A null or not-yet-saved line (Id 0) is ignored; only lines that already have an Id are
        // updated.
        SavePosologieCommand = new Prism.Commands.DelegateCommand<LigneSortieChifaSet>(async ls =>
        {
            if (ls != null && ls.Id > 0)
            {
                await _repository.UpdateAsync(ls);
            }
        });

        RemoveAllCommand.WithConfirmation = true;
        RemoveAllCommand.ConfirmationMsg = "Voulez-vous supprimer tous les lots ?";

        RemoveLigneSortieCommand.WithConfirmation = true;
        RemoveLigneSortieCommand.ConfirmationMsg = "Voulez-vous supprimer ce lot ?";
    }

    public override void AddLigneSortie(LigneStockDto ligneStockDto)
    {
        // Entity is read only after the base call has added the line.
        base.AddLigneSortie(ligneStockDto);

        // Ligne qui vient d'entrer dans l'instance : elle prend tout de suite le
        // taux du bénéficiaire, pour que son reste à payer le reflète d'emblée.
        AppliquerTauxBeneficiaire();

        // Médicament sans posologie : on la demande dans le dialogue de
        // posologie, ou on applique la posologie par défaut.
        var ligne = Entity;
        // Only lines with a CNAS code and no Forme yet qualify. The work is detached, so
        // AddLigneSortie returns without waiting for the dialog.
        if (ligne != null && string.IsNullOrEmpty(ligne.Forme) && !string.IsNullOrEmpty(ligne.CodeCNAS))
        {
            TacheDetachee.Lancer(
                () => AppliquerPosologieNouveauTraitementAsync(ligne),
                "posologie par défaut d'une nouvelle instance");
        }
    }

    private async Task AppliquerPosologieNouveauTraitementAsync(LigneSortieChifaSet ligne)
    {
        PosologieResult? posologie;

        // The dialog is skipped only when both default posology and fixed duration are on. For
        // example, with IsDefaultPosologie true and IsDureeFixed false, the dialog still opens.
        if (!IsDefaultPosologie || !IsDureeFixed)
        {
            // The medicine's preferred form is loaded so the dialog can start from it.
            var posologiePreferee = await _chifaMedicamentRepository.GetPosologieFormeParDefautAsync(ligne.CodeCNAS);

            try
            {
                posologie = await Win32DialogHelper.ShowPosologieAsync(
                    nint.Zero, FixedDuree, IsDureeFixed, ligne.Produit, posologiePreferee);
            }
            catch
            {
                // Any exception from the dialog is treated like a cancel. A null result leaves the
                // line untouched.
                posologie = null;
            }

            if (posologie is null)
                return;
        }
        else
        {
            // Posologie par défaut : forme préférée du médicament, sinon comprimé.
            var posologiePreferee = await _chifaMedicamentRepository.GetPosologieFormeParDefautAsync(ligne.CodeCNAS);

            // With FixedDuree at its default, the result is 1 unit of the preferred form, once a
            // day, for 10 days.
            posologie = new PosologieResult
            {
                Duree = FixedDuree,
                CycleDePrise = "fois par jour",
                Forme = posologiePreferee ?? "Comprimé(s)",
                FrequenceDePrises = 1,
                NombreUniteMedicament = 1,
            };
        }

        // Une ligne pas encore enregistrée n'a pas d'Id : on la remplit
        // directement, sans la chercher par Id.
        var ligneAGarnir = ligne.Id > 0
            ? ProjectedEntities.OfType<LigneSortieChifaSet>()
                .FirstOrDefault(l => l.Id == ligne.Id) ?? ligne
            : ligne;
        // A saved line is matched by Id among ProjectedEntities, with a fallback to the passed
        // instance when no match is found. Only the five posology fields are assigned here.
        ligneAGarnir.Duree = posologie.Duree;
        ligneAGarnir.NbrFrequencePrise = posologie.FrequenceDePrises;
        ligneAGarnir.FrequencePrise = posologie.CycleDePrise;
        ligneAGarnir.Forme = posologie.Forme;
        ligneAGarnir.NbrUnite = posologie.NombreUniteMedicament;
    }

    /// <summary>
    /// Applique le taux du bénéficiaire aux lignes remboursables qui n'en ont
    /// pas encore. Si ce taux n'est pas encore connu, il est lu en arrière-plan
    /// puis appliqué.
    /// </summary>
    public void AppliquerTauxBeneficiaire()
    {
        // An unknown rate (0) starts the background catch-up and returns, and that task stamps the
        // lines later. Otherwise every projected line is stamped right away, over a ToList
        // snapshot.
        if (TauxConnu() <= 0)
        {
            TacheDetachee.Lancer(
                RattraperTauxBeneficiaireAsync,
                "taux du bénéficiaire d'une instance");
            return;
        }

        foreach (var ligne in ProjectedEntities.OfType<LigneSortieChifaSet>().ToList())
        {
            StamperSiConnu(ligne);
        }
    }

    /// <summary>
    /// Applique le taux connu à une ligne remboursable qui n'en a pas encore ;
    /// une ligne qui a déjà un taux le garde.
    /// </summary>
    private bool StamperSiConnu(LigneSortieChifaSet ligne)
    {
        // Null lines, lines that are not reimbursable, and lines that already have a non-zero Taux
        // all return false unchanged.
        if (ligne == null || !ligne.IsRembourse || ligne.Taux != 0)
        {
            return false;
        }

        var taux = TauxConnu();
        if (taux <= 0)
        {
            return false;
        }

        ligne.Taux = taux;
        // Returns true only if Taux reads back equal to the assigned rate, so callers count a line
        // as stamped only when the setter kept the value.
        return ligne.Taux == taux;
    }

    private async Task RattraperTauxBeneficiaireAsync()
    {
        // A result of 0 (no client, no positive TP, or a failed read) ends the catch-up without
        // touching any line.
        if (await LireTauxBeneficiaireAsync() <= 0)
        {
            return;
        }

        // Collects saved lines during stamping, so that they are written after the dispatcher work
        // finishes rather than inside it.
        var aPersister = new List<LigneSortieChifaSet>();
        var stampees = false;

        // Le taux ne s'applique qu'aux lignes qui ne l'ont pas déjà reçu.
        void stampeLesLignes(List<LigneSortieChifaSet> lignes)
        {
            foreach (var ligne in ProjectedEntities.OfType<LigneSortieChifaSet>().ToList())
            {
                if (!StamperSiConnu(ligne))
                {
                    continue;
                }

                stampees = true;
                // Lines with no Id get the rate only in memory and are not written here.
                if (ligne.Id > 0)
                {
                    lignes.Add(ligne);
                }
            }
        }

        // Relance le calcul du total affiché, pour que le reste à payer
        // reflète le taux tout de suite.
        void relanceLeTotalAffiche()
        {
            RaiseOnTotalsUpdateRequested(this, new PropertyChangedEventArgs("Taux"));
        }

        // Without a WPF Application the stamping runs inline; otherwise it is marshalled onto the
        // UI dispatcher and awaited before anything is written.
        var app = System.Windows.Application.Current;
        if (app is null)
        {
            stampeLesLignes(aPersister);
        }
        else
        {
            await app.Dispatcher.InvokeAsync(
                () => stampeLesLignes(aPersister));
        }

        // Les lignes stampées mais d'une instance déjà enregistrée doivent aussi
        // être écrites : sinon le taux se perd au rechargement.
        foreach (var ligne in aPersister)
        {
            // Writes run one after another, each awaited before the next.
            await _repository.UpdateAsync(ligne);
        }

        // If no line was stamped, the displayed total is left as is.
        if (!stampees)
        {
            // The totals event is raised only when at least one line actually changed.
            return;
        }

        if (app is null)
        {
            relanceLeTotalAffiche();
        }
        else
        {
            // The totals event is raised on the dispatcher too, when one exists.
            await app.Dispatcher.InvokeAsync(relanceLeTotalAffiche);
        }
    }

    private decimal TauxConnu()
    {
        // Resolution order: a positive header Taux wins, then the cached client rate, then 0. For
        // example, with header 0 and client 12, a cache for client 12 at 80 gives 80, while a
        // cache for client 7 gives 0.
        if (SortieSet is not SortieVenteChifaSet sortie)
        {
            return 0m;
        }

        if (sortie.Taux > 0)
        {
            return sortie.Taux;
        }

        return sortie.ClientSetId is int clientId && clientId > 0 && clientId == _tauxBeneficiaireClientId
            ? _tauxBeneficiaire
            : 0m;
    }

    /// <summary>
    /// The pending or last rate read, together with the client Id it belongs to, so concurrent
    /// callers for the same client share a single read.
    /// </summary>
    private Task<decimal>? _lectureTaux;
    private int _lectureTauxClientId;

    private Task<decimal> LireTauxBeneficiaireAsync()
    {
        // A non-CHIFA sale, or one with no positive client Id, yields 0 without querying.
        if (SortieSet is not SortieVenteChifaSet sortie
            || sortie.ClientSetId is null or not > 0)
        {
            return Task.FromResult(0m);
        }

        var id = sortie.ClientSetId.Value;
        // A cached positive rate for the same client is returned without a query.
        if (_tauxBeneficiaireClientId == id && _tauxBeneficiaire > 0)
        {
            return Task.FromResult(_tauxBeneficiaire);
        }

        // Une seule lecture à la fois par bénéficiaire : deux lectures
        // parallèles sur le même contexte EF Core échoueraient.
        var encours = _lectureTaux;
        if (encours is not null && !encours.IsCompleted && _lectureTauxClientId == id)
        {
            return encours;
        }

        // A new read replaces the tracked one, including a read still pending for another client.
        // A finished read that found no rate leaves the cache empty, so the next call queries
        // again.
        _lectureTauxClientId = id;
        return _lectureTaux = LireTauxClientAsync(id);
    }

    protected override async Task<LigneSortieChifaSet> ValiderNouveau(
        LigneSortieChifaSet entity,
        string[] unchangedProps)
    {
        // Ligne remboursable enregistrée sans taux : on lit le taux du
        // bénéficiaire pour le lui appliquer avant l'enregistrement.
        if (entity is { IsRembourse: true, Taux: 0 })
        {
            // The read is awaited so the cache is filled before stamping. If the rate is still
            // unknown, the line is saved with Taux 0.
            await LireTauxBeneficiaireAsync();
            StamperSiConnu(entity);
        }

        return await base.ValiderNouveau(entity, unchangedProps);
    }

    private void TransfererVersInstance(LigneSortieChifaSet ligne)
    {
        // Unsaved lines are ignored silently, since the transfer works by line Id.
        if (ligne is null || ligne.Id <= 0)
        {
            return;
        }

        if (SortieSet is not SortieVenteChifaSet courante || courante.Id <= 0)
        {
            _dialogService?.ShowWarning(
                "Enregistrez d'abord l'instance avant de transférer une ligne.",
                "Avertissement");
            return;
        }

        // The current instance Id goes to the dialog as excludeId, together with the product name.
        var dialogParams = new DialogParameters
        {
            { "produit", ligne.Produit },
            { "excludeId", courante.Id },
        };

        _dialogService.ShowDialog(
            "TransfertLigneInstanceDialogView",
            dialogParams,
            async result =>
            {
                // A cancel, or a result without destinationId, does nothing.
                if (result.Result != ButtonResult.OK)
                    return;

                if (!result.Parameters.TryGetValue<int>("destinationId", out var destinationId))
                    return;

                try
                {
                    // After the repository moves the line, the list is reloaded. Any exception is
                    // shown as an error message rather than being raised.
                    await _sortieVenteChifaRepository.TransfererLigneVersInstanceAsync(
                        ligne.Id, destinationId);
                    RefreshCommand.Execute();
                    _dialogService.ShowSuccess(
                        $"« {ligne.Produit} » transféré vers l'instance #{destinationId}.",
                        "Succès");
                }
                catch (Exception ex)
                {
                    _dialogService.ShowError("Échec du transfert : " + ex.Message, "Erreur");
                }
            },
            "MessageBoxView");
    }

    /// <summary>
    /// Only saved lines are handled here, and the base handler runs afterwards for every sender.
    /// </summary>
    protected override async void LigneSortiePorpertyChangedHandler(object sender, PropertyChangedEventArgs e)
    {
        if (sender is LigneSortieChifaSet lsc && lsc.Id > 0)
        {
            if (e.PropertyName == nameof(LigneSortieChifaSet.IsRembourse))
            {
                // A change to IsRembourse is written immediately.
                await _repository.UpdateAsync(lsc);
            }
            // Le taux d'une ligne suit celui de l'en-tête de l'instance.
            else if (e.PropertyName == nameof(LigneSortieChifaSet.Taux)
                && SortieSet is SortieVenteChifaSet sortie
                && sortie.Id > 0
                && lsc.SortieId == sortie.Id
                && sortie.Taux > 0)
            {
                // On a line of the current saved instance, Taux is set back to the header's
                // positive rate.
                lsc.Taux = sortie.Taux;
            }
        }

        base.LigneSortiePorpertyChangedHandler(sender, e);
    }

    #region Private Members
    /// <summary>
    /// Lit le taux de prise en charge du client et le garde en cache ; 0 si
    /// le client est introuvable, sans taux, ou si la lecture échoue.
    /// </summary>
    private async Task<decimal> LireTauxClientAsync(int id)
    {
        try
        {
            var client = await _clientRepository.GetFirstOrDefaultAsync(
                c => c.Id == id);

            // When the client is missing or has no positive TP, the method returns 0 and leaves
            // the cache unchanged.
            if (client is null || client.TP <= 0)
            {
                return 0m;
            }

            // The Id and rate are cached together, so TauxConnu never pairs a rate with the wrong
            // client.
            _tauxBeneficiaireClientId = id;
            _tauxBeneficiaire = client.TP;
            return client.TP;
        }
        catch
        {
            // Any failure gives 0, which callers treat the same as an unknown rate.
            return 0m;
        }
    }
    #endregion
}

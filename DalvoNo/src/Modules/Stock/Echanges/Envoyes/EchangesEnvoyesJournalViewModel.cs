/*
 * Journal of sent exchange records that adds portal actions to the base journal commands. Its
 * secondary commands lead to three async handlers: transmitting queues a Transmission operation
 * and marks the record EnAttenteEnvoi, cancelling queues an Annulation operation only while the
 * status is EnAttente, and deleting first reads the transfer status and asks SuppressionEchange
 * for a blocking reason before it confirms. Each handler returns early with a warning dialog when
 * a precondition fails, so in that case nothing is queued or changed.
 */
using Prism.Commands;
using Prism.Services.Dialogs;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.ForeignKeys;
using DalvoNo.Modules.Core.MessageBoxViews;
using DalvoNo.Modules.Core.Services;
using DalvoNo.Modules.Stock.Echanges.EnLigne;
using DalvoNo.Models;

namespace DalvoNo.Modules.Stock.Echanges.Envoyes;

public class EchangesEnvoyesJournalViewModel : EntityJournal<SortieEchangeEnvoyeSet>
{
    /// <summary>
    /// Used by all three guarded handlers, to queue portal operations and to read or write the
    /// portal transfer status of a sortie.
    /// </summary>
    private readonly EchangeEnLigneRepository _enLigneRepository;
    private readonly IDialogService _dialogService;

    public DelegateCommand<SortieEchangeEnvoyeSet> DisplayEntity { get; }

    public EchangesEnvoyesJournalViewModel(Repository<SortieEchangeEnvoyeSet> repository,
        EchangeEnLigneRepository enLigneRepository,
        IDialogService dialogService)
        : base(repository, e => e.Id, null)
    {
        _enLigneRepository = enLigneRepository;
        _dialogService = dialogService;
        // Loads the partner pharmacy with each record, because the transmit handler reads its
        // PortalPharmacieId and Nom.
        Includs = new[] { nameof(SortieEchangeEnvoyeSet.PharmaciePartenaireSet) };
        DisplayEntity = new DelegateCommand<SortieEchangeEnvoyeSet>(ConsultEntityAction);
        // Replaces the base deletion command, so every delete passes the transfer-status guard
        // before DeleteActionAsync.
        SuppressionCommand = new AppCommand<IPKable<int>>(async e => await SupprimerAvecGardeAsync(e)) { Caption = "Supprimer" };
        SecondaryCommands = new System.Windows.Input.ICommand[]
        {
            UpdateEntreeCommand!,
            SuppressionCommand,
            new AppCommand<SortieEchangeEnvoyeSet>(async e => await TransmettreEnLigneAsync(e)) { Caption = "Transmettre en ligne" },
            new AppCommand<SortieEchangeEnvoyeSet>(async e => await AnnulerEnvoiAsync(e)) { Caption = "Annuler l'envoi" },
        };
    }

    /// <summary>
    /// Envoi au portail : dépose une opération de transmission et marque la sortie
    /// <c>EnAttenteEnvoi</c> pour l'indicateur du journal.
    /// </summary>
    private async Task TransmettreEnLigneAsync(SortieEchangeEnvoyeSet? record)
    {
        if (record == null) return;

        // The plan is checked first: without the online exchange option, nothing is queued and the
        // record is left as it is.
        if (!FormuleOfficine.EchangesEnLigneInclus)
        {
            _dialogService.ShowWarning(
                "Votre formule n'inclut pas les échanges en ligne entre officines.\n"
                + "Les échanges hors ligne et les pharmacies partenaires restent disponibles.",
                "Transmettre en ligne");
            return;
        }

        // Any existing status, whatever its value, blocks a second transmission, so this journal
        // queues a record at most once.
        if (record.TransfertPortailStatut.HasValue)
        {
            _dialogService.ShowWarning(
                $"Cet échange est déjà transmis ({record.TransfertPortailStatutAffichage}).",
                "Transmettre en ligne");
            return;
        }

        // A partner with no portal link, or a record whose partner is null, gives null and stops
        // here.
        Guid? officineDestId = record.PharmaciePartenaireSet?.PortalPharmacieId;
        if (officineDestId == null)
        {
            _dialogService.ShowWarning(
                "Ce partenaire n'est pas lié à une officine du portail.\n\n"
                + "Liez-le d'abord : Fournisseurs → Pharmacies partenaires → Partenaires en ligne.",
                "Transmettre en ligne");
            return;
        }

        // The transmission is queued, then EnAttenteEnvoi is saved, so that the journal indicator
        // and AnnulerEnvoiAsync both see the pending state.
        await _enLigneRepository.DeposerOperationAsync(TypeOperationEchange.Transmission, sortieId: record.Id);
        await _enLigneRepository.MarquerStatutSortieAsync(record.Id, StatutTransfertPortail.EnAttenteEnvoi);

        // Reflet immédiat dans le journal.
        record.TransfertPortailStatut = StatutTransfertPortail.EnAttenteEnvoi;

        // The ! holds because officineDestId could only be non-null if PharmaciePartenaireSet was
        // non-null.
        _dialogService.ShowSuccess(
            $"Échange n°{record.Id} en cours de transmission à « {record.PharmaciePartenaireSet!.Nom} ».\n"
            + "Le partenaire sera notifié ; le statut se mettra à jour dans ce journal.",
            "Transmettre en ligne");
    }

    /// <summary>
    /// Annule un envoi en ligne encore en attente chez le partenaire : dépose une opération
    /// <c>Annulation</c> pour le transfert du portail.
    /// </summary>
    private async Task AnnulerEnvoiAsync(SortieEchangeEnvoyeSet? record)
    {
        if (record == null) return;

        // A null status means the record was never transmitted, so there is nothing to cancel.
        if (record.TransfertPortailStatut == null)
        {
            _dialogService.ShowWarning("Cet échange n'a pas été transmis en ligne.", "Annuler l'envoi");
            return;
        }

        // EnAttenteEnvoi is the state written by TransmettreEnLigneAsync, and cancelling is
        // refused until that status changes.
        if (record.TransfertPortailStatut == StatutTransfertPortail.EnAttenteEnvoi)
        {
            _dialogService.ShowWarning(
                "L'envoi est en cours de transmission — réessayez dans quelques secondes.",
                "Annuler l'envoi");
            return;
        }

        // Both the EnAttente status and a transfer id are needed, because the Annulation operation
        // targets the portal transfer and not the sortie.
        if (record.TransfertPortailStatut == StatutTransfertPortail.EnAttente
            && record.TransfertPortailId.HasValue)
        {
            // This only queues the operation and leaves the record's status unchanged.
            await _enLigneRepository.DeposerOperationAsync(
                TypeOperationEchange.Annulation,
                transfertPortailId: record.TransfertPortailId.Value);
            _dialogService.ShowSuccess("Annulation demandée — le statut se mettra à jour dans ce journal.", "Annuler l'envoi");
            return;
        }

        // Every other status ends here, and so does EnAttente when no transfer id is set.
        _dialogService.ShowWarning(
            $"Cet échange est déjà « {record.TransfertPortailStatutAffichage} » — il ne peut plus être annulé.",
            "Annuler l'envoi");
    }

    // Garde contre la suppression d'un envoi dont le portail a déjà le transfert.
    private async Task SupprimerAvecGardeAsync(IPKable<int>? entite)
    {
        if (entite == null) return;

        // Lecture du statut du transfert avant confirmation.
        var transfert =
            await _enLigneRepository.LireStatutTransfertAsync(entite.Id);
        // Only Item2 of the status tuple is checked. A non-null message blocks deletion before any
        // confirmation is shown.
        string? blocage = SuppressionEchange.MotifBlocageEnvoi(transfert.Item2);
        if (blocage != null)
        {
            _dialogService.ShowWarning(blocage, "Suppression impossible");
            return;
        }

        // Deletion happens only inside the dialog callback and only on OK; any other result keeps
        // the record.
        _dialogService.ShowConfirmation(
            "Confirmez vous la suppression ?",
            "Supprimer l'échange", async resultat =>
            {
                if (resultat.Result == ButtonResult.OK)
                    await DeleteActionAsync(entite);
            });
    }

    /// <summary>
    /// A null parameter leaves the current DisplayedEntity unchanged.
    /// </summary>
    private void ConsultEntityAction(SortieEchangeEnvoyeSet? record)
    {
        if (record != null)
            DisplayedEntity = record;
    }
}

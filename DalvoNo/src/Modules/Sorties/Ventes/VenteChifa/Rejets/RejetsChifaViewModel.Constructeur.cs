/*
 * Builds the CHIFA rejections journal. It projects each CHIFA sale to a RejetChifaJournalEntity
 * with client, employee, workstation, status and rejected-line count. It wires the save and
 * mark-corrected commands to the selected row, then applies the filter that reloads the page.
 */
using Prism.Commands;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;

namespace DalvoNo.Modules.Sorties.Ventes.VenteChifa.Rejets;

public partial class RejetsChifaViewModel
{
    public RejetsChifaViewModel(Repository<SortieVenteChifaSet> repository, Repository<LigneSortieChifaSet> ligneRepository)
        : base(repository, s => s.Id)
    {
        _ligneRepository = ligneRepository;
        // Saving needs a selected row whose sale entity is loaded.
        SauvegarderRejetCommand = new AppCommand(async () => await SauvegarderRejetAsync(),
            () => SelectedRejet?.SortieEntity is not null);
        // Marking as corrected additionally needs the rejection not to be fixed already.
        MarquerCorrigeCommand = new AppCommand(async () => await MarquerCorrigeAsync(),
            () => SelectedRejet is { SortieEntity: not null, IsRejectionFixed: false });
        DisplayEntity = new DelegateCommand<RejetChifaJournalEntity>(async e => await ConsultEntityAction(e));
        RefreshOrder = "Date desc";
        // Status checks the correction first. Example: a sale both rejected and fixed shows
        // "Corrigé". A sale without an employee shows "Admin".
        CurrentProjector = s => new RejetChifaJournalEntity
        {
            Id = s.Id,
            ClientSetId = s.ClientSetId,
            NumeroFacture = s.NumeroFacture,
            Client = s.ClientSet != null ? s.ClientSet.Nom + " " + s.ClientSet.Prenom : null,
            Employe = s.EmployeSet != null ? s.EmployeSet.Nom + " " + s.EmployeSet.Prenom : "Admin",
            Poste = s.SessionSet != null && s.SessionSet.PosteSet != null ? s.SessionSet.PosteSet.NomPC : null,
            NSS = s.ClientSet != null ? s.ClientSet.NSS : null,
            Rang = s.ClientSet != null ? s.ClientSet.Rang : null,
            Date = s.Date,
            CreatedAt = s.CreatedAt,
            Statut = s.IsRejectionFixed ? "Corrigé" : s.IsRejected ? "Rejeté" : "Signé",
            IsRejectionFixed = s.IsRejectionFixed,
            IsRejected = s.IsRejected,
            NbLignesRejetees = s.LigneSortieSets.OfType<LigneSortieChifaSet>().Count(l => l.IsRejected),
            TotalNet = s.TotalNet,
            TotalTrAssure = s.TotalTrAssure,
        };
        // The first load happens in the constructor, with the current value of
        // RejetsSeulementActif.
        AppliquerFiltre();
    }

    /// <summary>
    /// Signed CHIFA sales (those a CNAS rejection can concern), or only the rejected ones not yet
    /// corrected when <see cref="RejetsSeulementActif"/> is on; the page is reloaded.
    /// </summary>
    private void AppliquerFiltre()
    {
        // The rejected-only filter does not require a signature date.
        RefreshPredicate = RejetsSeulementActif
            ? s => s.IsRejected && !s.IsRejectionFixed
            : s => s.DateSignature != null;
        RefreshCommand.Execute();
    }
}

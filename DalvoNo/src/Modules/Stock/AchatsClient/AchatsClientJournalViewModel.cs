/*
 * Builds the customer-purchases journal. Each EntreesAchatClientSet row is projected into a flat
 * AchatClientJournalEntry for the list. When a row is opened, DisplayEntity reloads the full
 * record by Id through FicheEntreeRepository. The closing actions from ActionsClotureEntree are
 * appended to the secondary commands, and they refresh the list after they run.
 */
using BrinoVan.DomainModels.Models;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Searching;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Modules.Stock.Cloture;
using DalvoNo.Modules.Stock.Fiche;
using Prism.Commands;

namespace DalvoNo.Modules.Stock.AchatsClient;

/// <summary>
/// Journal des achats faits aux clients : une ligne par achat (<see cref="AchatClientJournalEntry"/>),
/// la fiche complète à la consultation, la saisie dans AchatsClientView.
/// </summary>
[SecureResource("AchatsClientJournal")]
public class AchatsClientJournalViewModel : EntityJournal<EntreesAchatClientSet>
{
    /// <summary>
    /// Built once, when the type is first used, from the same CreerConfigJournal settings that the
    /// module registers in the container, so the sidebar entry and the journal share titles and
    /// icons.
    /// </summary>
    public static AppCommand AppCommand { get; set; } = AchatsClientModule.CreerConfigJournal().CommandeBarreLaterale();

    public DelegateCommand<AchatClientJournalEntry> DisplayEntity { get; }

    public AchatsClientJournalViewModel(Repository<EntreesAchatClientSet> repository,
        SearchViewModel<EntreesAchatClientSet> searchViewModel)
        : base(repository, e => e.Id, null, searchViewModel: searchViewModel)
    {
        // A null employee shows as Admin. Otherwise Nom and Prenom are joined with a space and
        // trimmed, so an empty Prenom leaves no trailing space. The client name comes through the
        // CLientSet navigation and the post name through SessionSet.PosteSet.
        CurrentProjector = e => new AchatClientJournalEntry
        {
            Id = e.Id,
            ClientSetId = e.ClientSetId,
            DateEntree = e.DateEntree,
            NomClient = e.CLientSet.Nom,
            Poste = e.SessionSet.PosteSet.NomPC,
            TotalNet = e.TotalNet,
            Employe = e.CreatedByEmploye == null ? "Admin" : (e.CreatedByEmploye.Nom + " " + e.CreatedByEmploye.Prenom).Trim(),
            CreatedAt = e.CreatedAt,
            ModifieParAffichage = e.LastModifiedByEmploye == null ? "Admin" : (e.LastModifiedByEmploye.Nom + " " + e.LastModifiedByEmploye.Prenom).Trim(),
            LastModifiedAt = e.LastModifiedAt,
        };
        // A null row leaves DisplayedEntity unchanged; otherwise it is replaced only once the load
        // has finished.
        DisplayEntity = new DelegateCommand<AchatClientJournalEntry>(async e =>
        {
            if (e != null) DisplayedEntity = await new FicheEntreeRepository().ChargerAsync(e.Id);
        });
        // The inherited commands stay first. The closing actions get a callback that executes
        // RefreshCommand and returns a completed task, plus the text l'achat.
        SecondaryCommands = SecondaryCommands
            .Concat(ActionsClotureEntree.Creer(() => { RefreshCommand.Execute(); return Task.CompletedTask; }, "l'achat"))
            .ToList();
    }
}

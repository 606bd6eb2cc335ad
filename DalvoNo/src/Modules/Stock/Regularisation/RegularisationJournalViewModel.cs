/*
 * Builds the stock-regularisations journal. Rows of EntreeRegularisationSet are projected to
 * RegularisationJournalEntry for the list, and DisplayEntity fetches the complete record through
 * FicheEntreeRepository when a row is opened. The closing actions are added to the secondary
 * commands, with a callback that refreshes the list. It follows the customer-purchases journal,
 * with Motif in place of the client and post columns.
 */
using System.Windows.Input;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Searching;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Models;
using DalvoNo.Modules.Stock.Cloture;
using DalvoNo.Modules.Stock.Fiche;
using Prism.Commands;

namespace DalvoNo.Modules.Stock.Regularisation;

/// <summary>
/// Journal des régularisations de stock : une ligne par entrée (<see cref="RegularisationJournalEntry"/>),
/// la fiche complète à la consultation, la saisie dans RegularisationView.
/// </summary>
[SecureResource("RegularisationJournal")]
public class RegularisationJournalViewModel : EntityJournal<EntreeRegularisationSet>
{
    /// <summary>
    /// Read once, when the type is initialized, from RegularisationModule.CreerConfigJournal, the
    /// same method the container uses to build the settings.
    /// </summary>
    public static AppCommand AppCommand { get; set; } = RegularisationModule.CreerConfigJournal().CommandeBarreLaterale();

    public DelegateCommand<RegularisationJournalEntry> DisplayEntity { get; }

    public RegularisationJournalViewModel(Repository<EntreeRegularisationSet> repository,
        SearchViewModel<EntreeRegularisationSet> searchViewModel)
        : base(repository, e => e.Id, null, searchViewModel: searchViewModel)
    {
        // A null CreatedByEmploye or LastModifiedByEmploye shows as Admin. Otherwise Nom and
        // Prenom are joined with a space and trimmed, so an empty Prenom gives just the Nom with
        // no trailing space.
        CurrentProjector = e => new RegularisationJournalEntry
        {
            Id = e.Id,
            DateEntree = e.DateEntree,
            Motif = e.Motif,
            TotalNet = e.TotalNet,
            Employe = e.CreatedByEmploye == null ? "Admin" : (e.CreatedByEmploye.Nom + " " + e.CreatedByEmploye.Prenom).Trim(),
            CreatedAt = e.CreatedAt,
            ModifieParAffichage = e.LastModifiedByEmploye == null ? "Admin" : (e.LastModifiedByEmploye.Nom + " " + e.LastModifiedByEmploye.Prenom).Trim(),
            LastModifiedAt = e.LastModifiedAt,
        };
        // A null row does nothing. DisplayedEntity is replaced only after ChargerAsync has
        // completed, so the previous record stays displayed while the load runs.
        DisplayEntity = new DelegateCommand<RegularisationJournalEntry>(async e =>
        {
            // Le journal ne charge pas les lignes : la fiche est relue en entier.
            if (e != null) DisplayedEntity = await new FicheEntreeRepository().ChargerAsync(e.Id);
        });
        // Concat keeps the inherited commands first and appends the closing actions, which are
        // given the text la régularisation and a callback that executes RefreshCommand.
        SecondaryCommands = SecondaryCommands
            .Concat(ActionsClotureEntree.Creer(() => { RefreshCommand.Execute(); return Task.CompletedTask; }, "la régularisation"))
            .ToList();
    }
}

/*
 * Builds the inter-depot transfer journal and its list row. Unlike the other stock journals shown,
 * it keeps its settings in a private static field and passes them to the base constructor, and it
 * sorts rows newest first on refresh. Each TransfertInterdepotSet is projected to a
 * TransfertInterdepotJournalEntry that holds both depot designations, a line count and the
 * cancelled flag.
 */
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Searching;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Models;

namespace DalvoNo.Modules.Stock.TransfertsInterdepots;

/// <summary>
/// Journal des transferts entre dépôts : une ligne par transfert, la saisie et la consultation
/// (annulation comprise) dans TransfertInterdepotView.
/// </summary>
[SecureResource("TransfertInterdepotJournal")]
public class TransfertInterdepotJournalViewModel : EntityJournal<TransfertInterdepotSet>
{
    /// <summary>
    /// Static and created once, so every instance of this view model and the sidebar AppCommand
    /// read the same settings object.
    /// </summary>
    private static readonly EntreeJournalConfig<TransfertInterdepotSet> Config = new()
    {
        Title = "Transferts entre dépôts",
        AppCommandTitle = "Transferts entre dépôts",
        NouvelleEntreeCommandCaption = "Transfert",
        AppCommandIcon1Path = "pack://application:,,,/Ressources/Icons/DepotsSidebar1.png",
        AppCommandIcon2Path = "pack://application:,,,/Ressources/Icons/DepotsSidebar2.png",
        IconParentCommand = "pack://application:,,,/Ressources/Icons/DepotsSidebar1.png",
        EntreeJournalViewName = "TransfertInterdepotJournalView",
        EntreeViewName = "TransfertInterdepotView"
    };

    /// <summary>
    /// Must stay below Config: static initializers run in textual order, so placed above it, this
    /// line would read Config before it is set.
    /// </summary>
    public static AppCommand AppCommand { get; set; } = Config.CommandeBarreLaterale();

    public TransfertInterdepotJournalViewModel(Repository<TransfertInterdepotSet> repository,
        SearchViewModel<TransfertInterdepotSet> searchViewModel)
        : base(repository, t => t.Id, Config, searchViewModel: searchViewModel)
    {
        // Sort applied on refresh: most recent transfer date first.
        RefreshOrder = "Date desc";
        // NbLignes is the count of t.Lignes. A null EmployeSet shows as Admin; otherwise Nom and
        // Prenom are joined with a space and trimmed. IsAnnule lets cancelled transfers stay in
        // the list and be told apart.
        CurrentProjector = t => new TransfertInterdepotJournalEntry
        {
            Id = t.Id,
            Date = t.Date,
            DepotSource = t.DepotSource.Designation,
            DepotDestination = t.DepotDestination.Designation,
            Employe = t.EmployeSet == null ? "Admin" : (t.EmployeSet.Nom + " " + t.EmployeSet.Prenom).Trim(),
            NbLignes = t.Lignes.Count,
            Observations = t.Observations,
            IsAnnule = t.IsAnnule,
        };
    }
}

/// <summary>Ligne du journal des transferts.</summary>
public class TransfertInterdepotJournalEntry : IPKable
{
    public int Id { get; set; }
    public DateTime Date { get; set; }
    public string DepotSource { get; set; }
    public string DepotDestination { get; set; }
    public string Employe { get; set; }
    public int NbLignes { get; set; }
    public string Observations { get; set; }
    public bool IsAnnule { get; set; }
}

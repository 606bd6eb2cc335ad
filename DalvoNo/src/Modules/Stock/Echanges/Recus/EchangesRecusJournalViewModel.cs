/*
 * Shows the journal of received exchanges. Each entity is projected into an
 * EchangeRecuJournalEntry row, and the row set offers consult, modify, delete, label printing and
 * closure actions. Modify and delete pass through the same two guards in order. First the closure
 * check, then a read of the entry's online transfer, turned into a warning message by
 * SuppressionEchange. Deletion then also asks for confirmation. The async void methods at the end
 * adapt the commands' void delegates to the awaited task methods.
 */
using System.Windows.Input;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Prism.Commands;
using Prism.Events;
using Prism.Services.Dialogs;
using DalvoNo.Core;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Searching;
using DalvoNo.Modules.Core;
using DalvoNo.Modules.Core.MessageBoxViews;
using DalvoNo.Modules.Core.Printing;
using DalvoNo.Modules.Stock.Cloture;
using DalvoNo.Modules.Stock.Echanges.EnLigne;
using DalvoNo.Modules.Stock.Etiquettes;
using DalvoNo.Models;

namespace DalvoNo.Modules.Stock.Echanges.Recus;

public class EchangesRecusJournalViewModel : EntityJournal<EntreesEchangeRecuSet>
{
    public DelegateCommand<EchangeRecuJournalEntry> DisplayEntity { get; }
    private readonly EchangeEnLigneRepository _enLigneRepository;
    private readonly IDialogService _dialogService;
    private readonly Repository<LigneEntreeSet> _ligneEntreeRepository;
    private readonly IPrintPreviewService _printPreviewService;

    public EchangesRecusJournalViewModel(Repository<EntreesEchangeRecuSet> repository,
        EchangeEnLigneRepository enLigneRepository,
        IDialogService dialogService,
        Repository<LigneEntreeSet> ligneEntreeRepository,
        IPrintPreviewService printPreviewService,
        SearchViewModel<EntreesEchangeRecuSet> searchViewModel)
        : base(repository, e => e.Id, null, searchViewModel: searchViewModel)
    {
        _enLigneRepository = enLigneRepository;
        _dialogService = dialogService;
        _ligneEntreeRepository = ligneEntreeRepository;
        _printPreviewService = printPreviewService;
        // The author and modifier columns show "Admin" when no employee is linked. Otherwise they
        // show Nom and Prenom joined by a space and trimmed, so Nom "X" with an empty Prenom gives
        // "X" rather than "X ".
        CurrentProjector = e => new EchangeRecuJournalEntry
        {
            Id = e.Id,
            DateEntree = e.DateEntree,
            Employe = e.CreatedByEmploye == null ? "Admin" : (e.CreatedByEmploye.Nom + " " + e.CreatedByEmploye.Prenom).Trim(),
            CreatedAt = e.CreatedAt,
            ModifieParAffichage = e.LastModifiedByEmploye == null ? "Admin" : (e.LastModifiedByEmploye.Nom + " " + e.LastModifiedByEmploye.Prenom).Trim(),
            LastModifiedAt = e.LastModifiedAt,
            NomPharmaciePartenaire = e.PharmaciePartenaireSet.Nom,
            TotalNet = e.TotalNet,
        };
        DisplayEntity = new DelegateCommand<EchangeRecuJournalEntry>(ConsulterEntite);
        // Modifier et supprimer passent par les gardes (clôture, transfert en ligne).
        SuppressionCommand = new AppCommand<IPKable<int>>(SupprimerAvecGarde) { Caption = "Supprimer" };
        // Row actions appear in this order: modify, delete, labels, then the closure actions.
        // Those closure actions are built with a callback that refreshes the journal and with the
        // label "l'échange reçu".
        SecondaryCommands = new ICommand[]
        {
            new AppCommand<IPKable>(ModifierAvecGarde) { Caption = "Modifier" },
            SuppressionCommand,
            new AppCommand<IPKable>(ImprimerEtiquettes) { Caption = "Étiquettes" },
        }.Concat(ActionsClotureEntree.Creer(() => { RefreshCommand.Execute(); return Task.CompletedTask; }, "l'échange reçu")).ToList();
    }

    /// <summary>
    /// Imprime les étiquettes des lots de l'échange reçu : les lignes de l'entrée
    /// sont relues depuis la base.
    /// </summary>
    private async Task ImprimerEtiquettesActionAsync(IPKable entree)
    {
        // Only journal rows carry the partner name and the date needed for the preview title; any
        // other IPKable is ignored.
        if (entree is not EchangeRecuJournalEntry ligne) return;
        // Lines are fetched by EntreeId equal to the row id; the journal projection itself holds
        // no lines.
        var lignes = await _ligneEntreeRepository.GetAllAsync(le => le.EntreeId == ligne.Id);
        EtiquettesLots.Ouvrir(_dialogService, _printPreviewService, lignes.ToArray(),
            $"Échange reçu · {ligne.NomPharmaciePartenaire} · {ligne.DateEntree:dd/MM/yyyy}");
    }

    /// <summary>
    /// La modification passe par la garde : une entrée verrouillée se consulte,
    /// ne se modifie pas, et un message en donne la raison.
    /// </summary>
    private async Task ModifierAvecGardeAsync(IPKable entree)
    {
        if (entree is null) return;
        // When the closure check refuses the entry, the method stops before any transfer lookup.
        if (await ActionsClotureEntree.RefuserSiClotureeAsync(entree.Id)) return;
        // The transfer id is read from the database because the journal row has no
        // TransfertPortailId field.
        var message = SuppressionEchange.MotifBlocageReception(await _enLigneRepository.LireTransfertEntreeAsync(entree.Id), suppression: false);
        if (message != null)
        {
            _dialogService.ShowWarning(message, "Modification impossible");
            return;
        }
        // The base update runs only when both the closure check and the transfer check let the
        // entry through.
        await UpdateEntreeActionAsync(entree);
    }

    private async Task SupprimerAvecGardeAsync(IPKable<int> entree)
    {
        if (entree is null) return;
        if (await ActionsClotureEntree.RefuserSiClotureeAsync(entree.Id)) return;
        // The same transfer check as for modification, but in the suppression context, so the
        // message can differ.
        var message = SuppressionEchange.MotifBlocageReception(
            await _enLigneRepository.LireTransfertEntreeAsync(entree.Id), suppression: true);
        if (message != null)
        {
            _dialogService.ShowWarning(message, "Suppression impossible");
            return;
        }
        // Deletion through the base class happens only when the user answers OK; any other answer
        // leaves the entry in place.
        _dialogService.ShowConfirmation("Confirmez vous la suppression ?", "Supprimer l'échange reçu", async resultat =>
        {
            if (resultat.Result == ButtonResult.OK)
                await base.DeleteActionAsync(entree);
        });
    }

    private async Task ConsultEntityActionAsync(EchangeRecuJournalEntry record)
    {
        // A null selection loads nothing and leaves DisplayedEntity unchanged.
        if (record == null) return;
        // Chargement complet de la fiche avant de l'afficher : le journal ne charge pas les lignes.
        DisplayedEntity = await new Fiche.FicheEntreeRepository().ChargerAsync(record.Id);
    }

    /// <summary>
    /// Bridges DisplayEntity's void delegate to the awaited consultation.
    /// </summary>
    private async void ConsulterEntite(EchangeRecuJournalEntry record)
    {
        await ConsultEntityActionAsync(record);
    }

    private async void ModifierAvecGarde(IPKable entree)
    {
        await ModifierAvecGardeAsync(entree);
    }

    private async void SupprimerAvecGarde(IPKable<int> entree)
    {
        await SupprimerAvecGardeAsync(entree);
    }

    private async void ImprimerEtiquettes(IPKable entree)
    {
        await ImprimerEtiquettesActionAsync(entree);
    }
}

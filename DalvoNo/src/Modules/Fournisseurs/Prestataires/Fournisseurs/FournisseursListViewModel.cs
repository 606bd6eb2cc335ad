/*
 * Shows a searchable list of suppliers (FournisseurSet) filtered by a status tab, and lets the
 * user merge duplicate suppliers into one. ConfigureFilter must run before the first load, because
 * it sets the title, the status predicate and the merge command. A merge goes through a selection
 * dialog, then a confirmation box, then a permission gate, then the repository merge, and the list
 * is refreshed afterwards. When a label is moved within Items, the current Entity's Ordre* fields
 * are rewritten as digit characters.
 */
using GongSolutions.Wpf.DragDrop;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.Searching;
using DalvoNo.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows.Input;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Modules.Employes.Services;
using DalvoNo.Modules.Core.MessageBoxViews;
using DalvoNo.Modules.Fournisseurs.Prestataires.Fournisseurs.DalvoNo.Modules.Fournisseurs.Prestataires;

namespace DalvoNo.Modules.Fournisseurs.Prestataires.Fournisseurs;

[SecureResource("Fournisseurs")]
public class FournisseursListViewModel(FournisseursRepository fournisseursRepository,
                                       Prism.Services.Dialogs.IDialogService dialogService,
                                       ICriticalActionGate gate)
                                       : EntityViewModel<FournisseurSet, Guid>(fournisseursRepository, f => f.Id,
                                           searchViewModel: new SearchViewModel<FournisseurSet>(fournisseursRepository.DbContextFactory, new FournisseurSetFixedCriterionDefinitionFactory())), IViewModelHeader
{
    private readonly FournisseursRepository _fournisseursRepository = fournisseursRepository;
    private readonly Prism.Services.Dialogs.IDialogService _dialogService = dialogService;
    private readonly ICriticalActionGate _gate = gate;
    private string _title = null!;
    /// <summary>
    /// Offers exactly these two supplier types to the view.
    /// </summary>
    public IEnumerable<TypeFournisseur> TypesFournisseur => [TypeFournisseur.Medicament, TypeFournisseur.Parapharmacie];
    public IEnumerable<TypeEntree> TypesEntree => [TypeEntree.Facture, TypeEntree.BL];

    void FournisseursViewModel_BeforeValiderNouveau(object? sender, EventArgs e)
    {
        // A new supplier gets its key here, just before validation, so it is not saved with
        // Guid.Empty, which the merge action treats as unsaved.
        Entity.Id = Guid.NewGuid();
    }

    /// <summary>Fusionne chaque fournisseur coché dans le fournisseur principal, puis rafraîchit la liste.</summary>
    async Task ExecuteMergeAsync(Guid principalId, string principalName, List<Guid> copyIds)
    {
        // Sans droit "Fusionner" effectif, l'action reste inaccessible.
        if (!await _gate.RequireAsync("Fournisseurs", "Fusionner")) return;

        // Any exception from the merge, the refresh or the success box ends in the error box
        // instead of leaving this method.
        try
        {
            var result = await _fournisseursRepository.MergeFournisseursAsync(principalId, copyIds);

            // The list is reloaded and the detail pane cleared because the supplier on display may
            // be one of the copies the merge just deleted.
            RefreshCommand.Execute();
            DisplayedEntity = null;

            // Every count comes from the repository result; for example, merging two copies
            // reports CopiesDeleted = 2, plus how many linked rows of each kind were moved to the
            // principal.
            _dialogService.ShowSuccess(
                $"Fusion terminée : {result.CopiesDeleted} fournisseur(s) fusionné(s) dans « {principalName} ».\n\n" +
                $"• Entrées d'achat rattachées : {result.EntreesRepointed}\n" +
                $"• Avoirs : {result.AvoirsRepointed}\n" +
                $"• Paiements : {result.PaiementsRepointed}\n" +
                $"• Commandes : {result.CommandesRepointed}\n" +
                $"• Statistiques produit : {result.ProduitStatsRepointed}\n" +
                $"• Faits analytiques : {result.FaitsAnalytiquesRepointed}",
                "Fusion réussie");
        }
        catch (Exception ex)
        {
            _dialogService.ShowError(
                $"La fusion a échoué : {ex.Message}\n\nAucune modification n'a été enregistrée (transaction annulée).",
                "Échec de la fusion");
        }
    }

    /// <summary>Ouvre le dialogue → confirme → exécute.</summary>
    async Task FusionnerFournisseursAction()
    {
        var parameters = new Prism.Services.Dialogs.DialogParameters();
        // The selected supplier is proposed as principal only when it has already been saved; an
        // unsaved one still has Guid.Empty.
        if (SelectedProjectedEntity is FournisseurSet principal && principal.Id != Guid.Empty)
            parameters.Add("principalId", principal.Id);

        // The dialog returns the chosen principal and copies; a non-OK result, or a missing or
        // empty copy list, stops here without asking for confirmation.
        _dialogService.ShowDialog("FusionnerFournisseursView", parameters, result =>
        {
            if (result.Result != Prism.Services.Dialogs.ButtonResult.OK) return;

            var principalId = result.Parameters.GetValue<Guid>("principalId");
            var principalName = result.Parameters.GetValue<string>("principalName");
            var copyIds = result.Parameters.GetValue<List<Guid>>("copyIds");
            if (copyIds is null || copyIds.Count == 0) return;

            // A second, explicit OK is needed before anything changes, and ExecuteMergeAsync still
            // checks the permission before merging.
            _dialogService.ShowConfirmation(
                $"Fusionner {copyIds.Count} fournisseur(s) dans « {principalName} » ?\n\n" +
                "Les doublons seront définitivement supprimés après rattachement de toutes leurs données " +
                "(entrées d'achat, avoirs, paiements, commandes) au fournisseur principal.\n\n" +
                "Cette action est irréversible.",
                "Confirmer la fusion",
                async confirm =>
                {
                    if (confirm.Result != Prism.Services.Dialogs.ButtonResult.OK) return;
                    await ExecuteMergeAsync(principalId, principalName, copyIds);
                });
        }, "MessageBoxView");
    }

    async Task ConsultEntityAction(FournisseurJournalEntity journalEntity)
    {
        if (journalEntity is null) return;
        // The journal record only supplies the Id, so the full supplier is reloaded; an Id with no
        // match sets DisplayedEntity to null.
        var fournisseur = await _repository.GetFirstOrDefaultAsync(f => f.Id == journalEntity.Id);
        DisplayedEntity = fournisseur;
    }

    /// <summary>
    /// An async void adapter lets a parameterless command run the Task-returning action.
    /// </summary>
    async void OnFusionnerFournisseurs()
    {
        await FusionnerFournisseursAction();
    }

    async void OnConsultEntity(FournisseurJournalEntity record)
    {
        await ConsultEntityAction(record);
    }

    protected override void NouveauAction()
    {
        base.NouveauAction();
        // The handler is attached after the base action, so validating this new supplier assigns
        // it a fresh Guid.
        BeforeValiderNouveau += FournisseursViewModel_BeforeValiderNouveau;
    }
    void updateOrdring(object? sender, NotifyCollectionChangedEventArgs e)
    {
        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Move:
                // Only a Move changes the order. Each field stores the label's zero-based index as
                // a digit character ('0' is char 48), so a label at index 3 gives '3'. First
                // throws if a label is absent, so the labels must match exactly.
                Entity.OrdreExp = (char)(Items.IndexOf(Items.First(i => i == "EXP")) + 48);
                Entity.OrdreLot = (char)(Items.IndexOf(Items.First(i => i == "NᵒLot")) + 48);
                Entity.OrdrePpa = (char)(Items.IndexOf(Items.First(i => i == "PPA HT")) + 48);
                Entity.OrdrePrixHt = (char)(Items.IndexOf(Items.First(i => i == "Prix HT")) + 48);
                Entity.OrdreQte = (char)(Items.IndexOf(Items.First(i => i == "QTE")) + 48);
                Entity.OrdreShpOrTva = (char)(Items.IndexOf(Items.First(i => i == "SHP/TVA")) + 48);
                Entity.OrdreUg = (char)(Items.IndexOf(Items.First(i => i == "UG")) + 48);
                break;
            default:
                break;
        }
    }
    /// <summary>
    /// These are column labels whose positions feed the Ordre* fields; the collection must hold
    /// each of the seven labels that updateOrdring looks up.
    /// </summary>
    public ObservableCollection<string> Items { get; set; } = null!;
    public IEnumerable<string> FormatsDate => ["MM/YYYY", "JJ/MM/YYYY"];
    public string IconParentCommand => "pack://application:,,,/Ressources/Icons/FournisseursSidebar1.png";
    public string Title { get => _title; private set => SetProperty(ref _title, value); }
    public ICommand? PrimaryCommand { get; set; }
    public IEnumerable<ICommand>? SecondaryCommands { get; set; }
    Expression<Func<FournisseurSet, bool>>? _statutPredicate;

    /// <summary>
    /// Fixe l'onglet (Actifs, Anciens, Tous) : son titre et le filtre de statut ajouté à chaque
    /// recherche, avant le premier chargement.
    /// </summary>
    public void ConfigureFilter(FournisseurStatut statut)
    {
        Title = statut.ToString();
        // Actifs keeps active suppliers and Anciens keeps inactive ones; any other status leaves
        // the predicate null.
        _statutPredicate = statut switch
        {
            FournisseurStatut.Actifs => f => f.Actif,
            FournisseurStatut.Anciens => f => !f.Actif,
            _ => null
        };
        BaseFilter = _statutPredicate!;
        // The command carries the same resource and action names ("Fournisseurs", "Fusionner")
        // that ExecuteMergeAsync checks through the gate.
        SecondaryCommands = [new AppCommand(OnFusionnerFournisseurs) { Caption = "Fusionner des doublons…", Resource = "Fournisseurs", Action = "Fusionner" }];
    }
    void OnLoaded(object? sender, EventArgs e)
    {
        // A predicate already injected into the search is kept, and only an empty slot receives
        // the status filter.
        if (SearchViewModel.InjectedAndPredicate is null)
            SearchViewModel.InjectedAndPredicate = _statutPredicate;
    }
}

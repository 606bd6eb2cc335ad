using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Prism.Commands;
using Prism.Regions;
using Prism.Services.Dialogs;
using DalvoNo.Core;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.ForeignKeys;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Models;
using DalvoNo.Modules.Clients.Relations;
using DalvoNo.Modules.Core.MessageBoxViews;
using DalvoNo.Modules.Employes.Services;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.Tresorie.JournalCaisses.OperationsCaisses;

namespace DalvoNo.Modules.Clients;

/// <summary>
/// ViewModel des fiches clients (entité <see cref="ClientSet"/>).
/// </summary>
/// <remarks>
/// La fiche expose le journal des mouvements caisse du client (<see cref="ClientEntrees"/> /
/// <see cref="ClientSorties"/> + totaux), l'historique des traitements CNAS
/// (<see cref="ClientTraitements"/>, avec résolution des noms de DCI), les ayants droit et la famille
/// du client. Elle propose aussi l'ajustement manuel du solde (<see cref="AjusterSoldeCommand"/>,
/// délégué à <see cref="OperationsCaisseViewModel.AjusterSoldeClientAsync"/>).
/// </remarks>
[SecureResource("Clients")]
public partial class ClientsViewModel : EntityViewModel<ClientSet>, INavigationAware, IViewModelHeader, IDisposable
{
    private readonly IDialogService _dialogService;
    private readonly Repository<OperationCaisseSet> _operationsRepository;
    private readonly OperationsCaisseViewModel _operationsCaisse;
    private readonly ClientsRepository _clientsRepository;
    private readonly ClientRelationsRepository _relationsRepository;
    private readonly Func<DbContext> _dbContextFactory;

    /// <summary>
    /// Porte de confirmation des actions critiques (fusion de clients, ajustement du solde,
    /// gestion des relations familiales).
    /// </summary>
    private readonly ICriticalActionGate _gate;

    public CollectionLazyLoader<ObservableCollection<ForeignKeyEntity>, ForeignKeyEntity> fkLoader2;

    /// <summary>
    /// Commande de scan du QR code de la CNI : ouvre le dialogue de scan puis pré-remplit la fiche
    /// en cours de saisie.
    /// </summary>
    public DelegateCommand ScanCniCommand { get; }

    /// <summary>
    /// Commande « Relations familiales… » : ouvre le dialogue des relations familiales du client
    /// sélectionné.
    /// </summary>
    public AppCommand<ClientSet> RelationsFamilialesCommand { get; }

    /// <summary>
    /// Commande « Ajuster le solde… » : ouvre le dialogue d'ajustement manuel du solde d'un client.
    /// </summary>
    public AppCommand<ClientSet> AjusterSoldeCommand { get; }

    #region Mouvements caisse du client

    private ObservableCollection<ClientMouvementEntity>? clientEntrees;
    /// <summary>
    /// Entrées (encaissements) du client — rechargées à la consultation
    /// (<see cref="LoadClientMouvementsAsync"/>).
    /// </summary>
    public ObservableCollection<ClientMouvementEntity>? ClientEntrees { get => clientEntrees; private set { clientEntrees = value; RaisePropertyChanged(); } }

    private ObservableCollection<ClientMouvementEntity>? clientSorties;
    /// <summary>Sorties (décaissements) du client.</summary>
    public ObservableCollection<ClientMouvementEntity>? ClientSorties { get => clientSorties; private set { clientSorties = value; RaisePropertyChanged(); } }

    private decimal totalEntrees;
    /// <summary>Total des entrées du client.</summary>
    public decimal TotalEntrees { get => totalEntrees; private set { totalEntrees = value; RaisePropertyChanged(); } }

    private decimal totalSorties;
    /// <summary>Total des sorties du client.</summary>
    public decimal TotalSorties { get => totalSorties; private set { totalSorties = value; RaisePropertyChanged(); } }

    #endregion

    #region Traitements du client

    private ObservableCollection<ClientTraitementEntity>? clientTraitements;
    /// <summary>
    /// Historique complet des traitements CNAS du client, libellés DCI résolus
    /// (<see cref="ClientTraitementEntity.Dci"/>) pour l'affichage dans la fiche. Alimenté depuis
    /// l'entité client (<see cref="ClientSet.ClientTratementSets"/>) au chargement de la fiche.
    /// </summary>
    public ObservableCollection<ClientTraitementEntity>? ClientTraitements { get => clientTraitements; private set { clientTraitements = value; RaisePropertyChanged(); } }

    private ObservableCollection<AyantDroitEntity>? clientAyantsDroits;
    /// <summary>
    /// Ayants droit rattachés au NSS du client affiché, avec leur solde de consommation.
    /// </summary>
    public ObservableCollection<AyantDroitEntity>? ClientAyantsDroits { get => clientAyantsDroits; private set { clientAyantsDroits = value; RaisePropertyChanged(); } }

    private decimal totalAyantsDroits;
    /// <summary>Solde total consommé par les ayants droit du client.</summary>
    public decimal TotalAyantsDroits { get => totalAyantsDroits; private set { totalAyantsDroits = value; RaisePropertyChanged(); } }

    /// <summary>
    /// Membres de la famille du client avec leur solde.
    /// </summary>
    public ObservableCollection<MembreFamilleEntity>? ClientFamille { get => clientFamille; private set { clientFamille = value; RaisePropertyChanged(); } }
    private ObservableCollection<MembreFamilleEntity>? clientFamille;

    /// <summary>Solde total consommé par la famille du client.</summary>
    public decimal TotalFamille { get => totalFamille; private set { totalFamille = value; RaisePropertyChanged(); } }
    private decimal totalFamille;

    #endregion

    #region Header implementation
    public string IconParentCommand => AppCommand.Icon1Path;
    public string Title => "Clients";
    public ICommand? PrimaryCommand { get; set; }
    public IEnumerable<ICommand>? SecondaryCommands { get; set; }
    #endregion

    /// <summary>Liste des wilayas (chargement différé).</summary>
    public IEnumerable<ForeignKeyEntity> Wilayas
    {
        get
        {
            // The wilayas load on first access; OnWilayasLoaderPropertyChanged raises Wilayas
            // again when loading completes so that bound lists refresh.
            fkLoader.EnsureLoaded();
            return fkLoader.Collection;
        }
    }

    /// <summary>Liste des dairas (chargement différé).</summary>
    public IEnumerable<ForeignKeyEntity> Dairas
    {
        get
        {
            // The same lazy pattern for the dairas, through fkLoader2.
            fkLoader2.EnsureLoaded();
            return fkLoader2.Collection;
        }
    }

    private void OnWilayasLoaderPropertyChanged(object? s, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "IsLoaded")
            RaisePropertyChanged(nameof(Wilayas));
    }

    private void OnDairasLoaderPropertyChanged(object? s, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "IsLoaded")
            RaisePropertyChanged(nameof(Dairas));
    }

    /// <summary>
    /// Ouvre le dialogue de relations familiales du client affiché.
    /// </summary>
    private async Task RelationsFamilialesAction(ClientSet client)
    {
        // A null argument, for example from a command with no parameter, falls back to the
        // displayed client; an unsaved client (Id 0) has no relations to manage.
        client ??= DisplayedEntity as ClientSet;
        if (client == null || client.Id == 0)
        {
            _dialogService.ShowMessage("Sélectionnez d'abord un client.", "Information");
            return;
        }

        // Gérer les relations familiales est une action protégée.
        if (!await _gate.RequireAsync("Clients", "GererRelations"))
            return;

        var parameters = new DialogParameters
        {
            { "clientId", client.Id },
            { "clientNom", $"{client.Nom} {client.Prenom}".Trim() }
        };

        // Rechargement de la fiche à la fermeture du dialogue.
        _dialogService.ShowDialog(
            "RelationsFamilialesView",
            parameters,
            async _r => 
            {
                // The callback reads DisplayedEntity when the dialog closes, not the client
                // captured earlier, so it reloads whatever is displayed at that moment.
                if (DisplayedEntity is ClientSet _client && _client.Id != 0)
                    await ConsultEntityAction(_client);
            },
            "MessageBoxView");
    }

    /// <summary>
    /// Recharge la fiche du client affiché : <see cref="GlobalCommands.RefreshEntityCommand"/> puis
    /// <see cref="ConsultEntityAction"/> qui recharge mouvements, traitements, ayants droit et famille.
    /// </summary>
    private async void RechargerClientAffiche()
    {
        if (DisplayedEntity is not ClientSet client || client.Id == 0)
            return;

        // The refresh runs before ConsultEntityAction, so the list row is up to date before the
        // detail lists are loaded again.
        RefreshEntityCommand.Execute(client);
        await ConsultEntityAction(client);
    }

    /// <summary>
    /// Ajustement manuel du solde d'un client : ouvre le dialogue (Montant + Type + Observation),
    /// appelle <see cref="OperationsCaisseViewModel.AjusterSoldeClientAsync"/>, puis rafraîchit la fiche.
    /// </summary>
    private async Task AjusterSoldeAction(ClientSet client)
    {
        client ??= DisplayedEntity as ClientSet;
        if (client == null || client.Id == 0)
        {
            _dialogService.ShowMessage("Sélectionnez d'abord un client.", "Information");
            return;
        }

        var clientId = client.Id;
        // The client is read again so the dialog shows the current Solde rather than the one held
        // by a list row that may be stale; if the read returns nothing, the row passed in is used
        // instead.
        var aJour = await _repository.GetProjectedByIdAsync(
            c => new ClientSet { Id = c.Id, Nom = c.Nom, Prenom = c.Prenom, Solde = c.Solde },
            clientId) as ClientSet ?? client;
        var parameters = new DialogParameters { { "Client", aJour } };

        _dialogService.ShowDialog(
            "AjusterSoldeView",
            parameters,
            async r =>
            {
                // The protected action is confirmed only after the user has accepted the dialog,
                // so cancelling never asks for manager confirmation.
                if (r.Result != ButtonResult.OK)
                    return;

                // Ajuster le solde cumulé est une action protégée.
                if (!await _gate.RequireAsync("Clients", "AjusterSolde"))
                    return;

                var montant = r.Parameters.GetValue<decimal>("Montant");
                var type = r.Parameters.GetValue<TypeOperationCaisse>("Type");
                var observation = r.Parameters.GetValue<string>("Observation");
                // Zero or negative amounts are ignored without a message; the direction of the
                // adjustment comes from Type, never from the sign.
                if (montant <= 0)
                    return;

                try
                {
                    await _operationsCaisse.AjusterSoldeClientAsync(clientId, montant, type, observation);
                }
                catch (Exception ex)
                {
                    // On failure the form is not reloaded and no success message is shown.
                    _dialogService.ShowError($"L'ajustement n'a pas été enregistré : {ex.Message}", "Échec de l'ajustement");
                    return;
                }

                // Rechargement de la fiche si le client est toujours affiché.
                RefreshEntityCommand.Execute(client);
                // The user may have moved to another client while the dialog was open, so the form
                // is reloaded only if the adjusted client is still the one displayed.
                if (DisplayedEntity is ClientSet displayed && displayed.Id == clientId)
                    await ConsultEntityAction(displayed);

                _dialogService.ShowSuccess(
                    $"Solde ajusté de {montant:N2} DA " +
                    (type == TypeOperationCaisse.Sortie ? "en faveur de l'officine" : "en faveur du client") +
                    $" pour « {aJour.Nom} {aJour.Prenom} ».",
                    "Ajustement enregistré");
            },
            "MessageBoxView");
    }

    /// <summary>
    /// Fusionne des clients doublons dans un client principal, après sélection et confirmation.
    /// </summary>
    private async Task FusionnerClientsAction()
    {
        var parameters = new DialogParameters();
        if (DisplayedEntity is ClientSet displayed && displayed.Id != 0)
            parameters.Add("principalId", displayed.Id);  // pré-sélection du principal affiché
        _dialogService.ShowDialog(
            "FusionnerClientsView",
            parameters,
            result =>
            {
                if (result.Result != ButtonResult.OK) return;
                var principalId = result.Parameters.GetValue<int>("principalId");
                var principalName = result.Parameters.GetValue<string>("principalName");
                var copyIds = result.Parameters.GetValue<List<int>>("copyIds");
                // An empty or missing selection of duplicates ends the flow before the
                // irreversible confirmation is shown.
                if (copyIds == null || copyIds.Count == 0) return;

                _dialogService.ShowConfirmation(
                    $"Fusionner {copyIds.Count} client(s) dans « {principalName} » ?\n\n" +
                    "Les doublons seront définitivement supprimés après rattachement de toutes leurs données " +
                    "(ventes, opérations de caisse, factures, commandes, achats client, lignes de traitement) au client principal.\n\n" +
                    "Cette action est irréversible.",
                    "Confirmer la fusion",
                    async confirm =>
                    {
                        if (confirm.Result != ButtonResult.OK) return;
                        await ExecuteMergeAsync(principalId, principalName, copyIds);
                    });
            },
            "MessageBoxView");
    }

    private async Task ExecuteMergeAsync(int principalId, string principalName, List<int> copyIds)
    {
        // Fusionner des clients est une action protégée.
        if (!await _gate.RequireAsync("Clients", "Fusionner"))
            return;
        try
        {
            var result = await _clientsRepository.MergeClientsAsync(principalId, copyIds);
            // The list is reloaded first because the merged duplicates no longer exist; the
            // displayed entity is then cleared so the form does not keep a record whose totals
            // have changed.
            RefreshCommand.Execute();       // recharge la liste → les doublons disparaissent
            DisplayedEntity = null;         // désélectionne le principal
            _dialogService.ShowSuccess(
                $"Fusion terminée : {result.CopiesDeleted} client(s) fusionné(s) dans « {principalName} ».\n\n" +
                $"• Ventes rattachées : {result.VentesRepointed}\n" +
                $"• Opérations de caisse : {result.OperationsRepointed}\n" +
                $"• Factures : {result.FacturesRepointed}\n" +
                $"• Commandes : {result.CommandesRepointed}\n" +
                $"• Achats client : {result.AchatsClientRepointed}\n" +
                $"• Lignes de traitement : {result.TraitementsMerged}\n" +
                $"• Faits analytiques : {result.FaitsAnalytiquesRepointed}",
                "Fusion réussie");
        }
        catch (Exception ex)
        {
            // The message about a rolled-back transaction only holds if MergeClientsAsync runs all
            // its changes in a single transaction.
            _dialogService.ShowError(
                $"La fusion a échoué : {ex.Message}\n\nAucune modification n'a été enregistrée (transaction annulée).",
                "Échec de la fusion");
        }
    }

    private void SolderCarteAction()
    {
    }

    private void SolderClientAction()
    {
    }

    private void VerserAction()
    {
    }

    /// <summary>Formats de date CNI (Algérie) : jour/mois/année.</summary>
    private static readonly string[] CniDateFormats = ["dd/MM/yyyy", "d/M/yyyy", "dd-MM-yyyy", "dd.MM.yyyy"];

    private static bool TryParseCniDate(string? s, out DateTime value)
    {
        value = default;
        if (string.IsNullOrWhiteSpace(s)) return false;
        // The invariant culture and exact formats make "05/03/1990" always day 5, month 3,
        // whatever the culture of the workstation; "5/3/1990" is accepted by the second format.
        return DateTime.TryParseExact(s.Trim(), CniDateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out value);
    }

    /// <summary>
    /// Le téléphone d'un client déjà enregistré est tenu par la ClientPhoneBox de la fiche, qui
    /// l'enregistre seule : Valider ne le réécrit pas.
    /// </summary>
    protected override Task ValiderIPKableAction(string[]? unchangedProps = null)
        => base.ValiderIPKableAction(Entity?.Id > 0 ? [nameof(ClientSet.Telephone)] : unchangedProps);

    /// <summary>
    /// Validation d'un nouveau client, avec contrôle anti-doublon.
    /// </summary>
    protected override async Task<ClientSet?> ValiderNouveau(ClientSet entity, string[] unchangedProps)
    {
        if (entity != null)
        {
            // Anti-doublon : NIN (CNI, identifiant unique) → puis NPI → puis nom+prénom+date de naissance.
            ClientSet? dup = null; string? raison = null;
            // The checks run in order of reliability, and each later check runs only if the
            // earlier ones found nothing, so the reason shown names the strongest match.
            if (!string.IsNullOrEmpty(entity.NinHash))
            {
                var hash = entity.NinHash;
                dup = await _repository.GetFirstOrDefaultAsync(c => c.NinHash == hash);
                if (dup != null) raison = "le même numéro d'identification national (NIN)";
            }
            if (dup == null && !string.IsNullOrWhiteSpace(entity.NPI))
            {
                // The NPI is trimmed and lower-cased on both sides, so " ab12 " and "AB12" count
                // as the same number; the column side is translated to SQL by Entity Framework.
                var npi = entity.NPI.Trim().ToLowerInvariant();
                dup = await _repository.GetFirstOrDefaultAsync(c => c.NPI != null && c.NPI.Trim().ToLower() == npi);
                if (dup != null) raison = "le même numéro de pièce d'identité";
            }
            if (dup == null && !string.IsNullOrWhiteSpace(entity.Nom) && !string.IsNullOrWhiteSpace(entity.Prenom) && !string.IsNullOrWhiteSpace(entity.DateNaissance))
            {
                var nom = entity.Nom.Trim().ToLowerInvariant();
                var prenom = entity.Prenom.Trim().ToLowerInvariant();
                // Only the date of birth is trimmed, not lower-cased, and it is compared as text,
                // so the same date written in another format is not detected as a duplicate.
                var dob = entity.DateNaissance.Trim();
                dup = await _repository.GetFirstOrDefaultAsync(c => c.Nom.Trim().ToLower() == nom && c.Prenom.Trim().ToLower() == prenom && c.DateNaissance == dob);
                if (dup != null) raison = "les mêmes nom, prénom et date de naissance";
            }
            if (dup != null)
            {
                _dialogService.ShowError($"Un client avec {raison} existe déjà dans la base :\n\n" +
                    $"« {dup.Nom} {dup.Prenom} »\n\nLe client n'a pas été créé. Utilisez la recherche pour le retrouver.", "Client existant");
                // Returning null stops the creation; the base validation runs only when no
                // duplicate was found.
                return null;
            }
            return await base.ValiderNouveau(entity, unchangedProps);
        }
        // A null entity is rejected without calling the base validation.
        return null;
    }

    /// <summary>
    /// Consulte les détails d'un client depuis la vue Browse.
    /// </summary>
    private async Task ConsultEntityAction(ClientSet record)
    {
        if (record != null)
        {
            int clientId = record.Id;

            // Relecture projetée du client, traitements CNAS compris.
            var entiteNavigation = (ClientSet)await _repository.GetProjectedByIdAsync(
                c => new ClientSet
                {
                    Id = c.Id,
                    Nom = c.Nom,
                    Prenom = c.Prenom,
                    Sex = c.Sex,
                    DateNaissance = c.DateNaissance,
                    Actif = c.Actif,
                    Adresse = c.Adresse,
                    Wilaya = c.Wilaya,
                    Daira = c.Daira,
                    Email = c.Email,
                    Telephone = c.Telephone,
                    NPI = c.NPI,
                    DateEmissionCin = c.DateEmissionCin,
                    DateExpirationCin = c.DateExpirationCin,
                    SoldeInitiale = c.SoldeInitiale,
                    Solde = c.Solde,
                    Echeance = c.Echeance,
                    SeuilCredit = c.SeuilCredit,
                    NSS = c.NSS,
                    CentrePayeur = c.CentrePayeur,
                    SoldeCarte = c.SoldeCarte,
                    Rang = c.Rang,
                    TP = c.TP,
                    Observations = c.Observations,
                    IsCarteChifaIndividuelle = c.IsCarteChifaIndividuelle,
                    IsTiersPayant = c.IsTiersPayant,
                    ClientTratementSets = c.ClientTratementSets,
                    SoldeFamille = c.SoldeFamille
                },
                clientId);

            // DisplayedEntity is set before the loads below, so the form shows the client while
            // movements, treatments, dependents and family load one after the other.
            DisplayedEntity = entiteNavigation;

            // Mouvements caisse du client affiché (Entrées / Sorties).
            await LoadClientMouvementsAsync(clientId);

            // Traitements CNAS + ayants droit + famille du client.
            await LoadClientTraitementsAsync(entiteNavigation);
            await LoadClientAyantsDroitsAsync(entiteNavigation);
            // The family is read by id alone, unlike the dependents, which need the NSS from the
            // reloaded entity.
            await LoadClientFamilleAsync(clientId);
        }
    }

    /// <summary>
    /// Charge les ayants droit rattachés au NSS du client, avec leur solde de consommation.
    /// </summary>
    private async Task LoadClientAyantsDroitsAsync(ClientSet client)
    {
        // Without an NSS there are no dependents to look up; the list and total are reset so that
        // values from the previously displayed client are not left on screen.
        if (client == null || string.IsNullOrWhiteSpace(client.NSS))
        {
            ClientAyantsDroits = new ObservableCollection<AyantDroitEntity>();
            TotalAyantsDroits = 0;
            return;
        }

        var ayants = await _clientsRepository.GetAyantsDroitsAsync(client.NSS, client.Id);
        var entities = new ObservableCollection<AyantDroitEntity>();
        foreach (var a in ayants)
            entities.Add(a);

        ClientAyantsDroits = entities;
        // The total is the plain sum of the loaded balances; an empty result gives 0.
        TotalAyantsDroits = ayants.Sum(a => a.Solde);
    }

    /// <summary>
    /// Charge les membres de la famille du client avec leur solde et le total famille.
    /// </summary>
    private async Task LoadClientFamilleAsync(int clientId)
    {
        var values = await _relationsRepository.GetFamilleAsync(clientId);
        var items = new ObservableCollection<MembreFamilleEntity>();
        foreach (var m in values)
            items.Add(m);

        ClientFamille = items;
        TotalFamille = values.Sum(m => m.Solde);
    }

    /// <summary>
    /// Charge l'historique des traitements CNAS du client (<see cref="ClientSet.ClientTratementSets"/>),
    /// avec les libellés DCI résolus.
    /// </summary>
    private async Task LoadClientTraitementsAsync(ClientSet client)
    {
        var traitements = client?.ClientTratementSets;
        // Null or empty treatments clear the list, so the previous client's rows are not left on
        // screen.
        if (traitements is not { Count: > 0 })
        {
            ClientTraitements = new ObservableCollection<ClientTraitementEntity>();
            return;
        }

        // The names are fetched in one lookup for all codes; a code with no name, or with a blank
        // name, shows the raw CodeDCI.
        var noms = await _clientsRepository.GetDciNomsAsync(traitements.Select(t => t.CodeDCI));
        // Id is only a display sequence 1, 2, 3… assigned in NumAffection order, not the id of the
        // stored row.
        int i = 1;
        var list = new ObservableCollection<ClientTraitementEntity>(
            traitements.OrderBy(t => t.NumAffection).Select(t => new ClientTraitementEntity
            {
                Id = i++,
                CodeDCI = t.CodeDCI,
                Dci = noms.TryGetValue(t.CodeDCI ?? "", out var nom) && !string.IsNullOrWhiteSpace(nom) ? nom : t.CodeDCI,
                Qte = t.Qte,
                Duree = t.Duree,
                NumAffection = t.NumAffection
            }));
        ClientTraitements = list;
    }

    /// <summary>
    /// Mouvements caisse d'un client, répartis en entrées et sorties avec leurs totaux.
    /// </summary>
    private async Task LoadClientMouvementsAsync(int clientId)
    {
        // Lecture directe sur un contexte dédié.
        using var context = _dbContextFactory();
        var operations = await context.Set<OperationCaisseSet>()
            .Where(o => o.ClientSetId == clientId)
            .Select(o => new
            {
                o.Id,
                DateOperation = o.Date,
                o.Montant,
                o.Observation,
                Motif = o.MotifOperationCaisse,
                EntreeAchatClientId = o.EntreesAchatClientSetId,
                Type = o.TypeOperationCaisse
            })
            .ToListAsync();

        // Both lists are sorted newest first in memory; each total covers only the rows of its own
        // list.
        var entries = operations
            .Where(o => o.Type == TypeOperationCaisse.Entree)
            .OrderByDescending(o => o.DateOperation)
            .Select(o => new ClientMouvementEntity
            {
                Id = o.Id,
                Date = o.DateOperation,
                Montant = o.Montant,
                Libelle = GetMouvementLibelle(o.Motif, o.EntreeAchatClientId),
                Observation = o.Observation,
                Motif = o.Motif
            }).ToList();

        var exits = operations
            .Where(o => o.Type == TypeOperationCaisse.Sortie)
            .OrderByDescending(o => o.DateOperation)
            .Select(o => new ClientMouvementEntity
            {
                Id = o.Id,
                Date = o.DateOperation,
                Montant = o.Montant,
                Libelle = GetMouvementLibelle(o.Motif, o.EntreeAchatClientId),
                Observation = o.Observation,
                Motif = o.Motif
            }).ToList();

        ClientEntrees = new ObservableCollection<ClientMouvementEntity>(entries);
        ClientSorties = new ObservableCollection<ClientMouvementEntity>(exits);
        TotalEntrees = entries.Sum(m => m.Montant);
        TotalSorties = exits.Sum(m => m.Montant);
    }

    /// <summary>
    /// Libellé d'un mouvement caisse client : « Achat client » si l'opération est associée à un achat
    /// client, sinon le libellé d'affichage du motif.
    /// </summary>
    private static string GetMouvementLibelle(MotifOperationCaisse motif, int? entreeAchatClientId)
    {
        // Any linked client purchase overrides the motif label, whatever the motif is.
        if (entreeAchatClientId.HasValue)
            return "Achat client";
        return GetMotifLibelle(motif);
    }

    /// <summary>
    /// Libellé d'un motif d'opération caisse — attribut d'affichage du membre <c>MotifOperationCaisse</c>,
    /// repli sur le nom brut.
    /// </summary>
    private static string GetMotifLibelle(MotifOperationCaisse motif)
    {
        // Looks up the DisplayAttribute Name of the enum member; a value with no such attribute,
        // or one that is not a defined member, falls back to ToString.
        return (motif.GetType().GetField(motif.ToString())
            ?.GetCustomAttributes(typeof(DisplayAttribute), false)
            .Cast<DisplayAttribute>()
            .FirstOrDefault()
            ?.Name) ?? motif.ToString();
    }

    /// <summary>
    /// Scan du QR code de la CNI : ouvre le dialogue de scan puis reporte les champs lus sur la fiche
    /// en cours de saisie.
    /// </summary>
    private void ScannerCni()
    {
        var parameters = new DialogParameters();
        _dialogService.ShowDialog(
            "CniScanDialogView",
            parameters,
            result =>
            {
                if (result.Result != ButtonResult.OK) return;
                // Only fills an entity already being edited; if no entity is in the form, the scan
                // result is dropped without any message.
                if (Entity is not { } client) return;
                var p = result.Parameters;
                var nom = p.GetValue<string>("nom");
                var prenom = p.GetValue<string>("prenom");
                var dateNaissance = p.GetValue<string>("dateNaissance");
                var npi = p.GetValue<string>("npi");
                var adresse = p.GetValue<string>("adresse");
                var dateEmission = p.GetValue<string>("dateEmission");
                var dateExpiration = p.GetValue<string>("dateExpiration");
                var nin = p.GetValue<string>("nin");
                if (!string.IsNullOrWhiteSpace(nom)) client.Nom = nom;
                if (!string.IsNullOrWhiteSpace(prenom)) client.Prenom = prenom;
                if (!string.IsNullOrWhiteSpace(dateNaissance)) client.DateNaissance = dateNaissance;
                if (!string.IsNullOrWhiteSpace(npi)) client.NPI = npi;
                if (!string.IsNullOrWhiteSpace(adresse)) client.Adresse = adresse;
                // A date that is empty or matches none of the CNI formats leaves the existing
                // value untouched instead of setting DateTime.MinValue.
                if (TryParseCniDate(dateEmission, out var dateEmissionOut)) client.DateEmissionCin = dateEmissionOut;
                if (TryParseCniDate(dateExpiration, out var dateExpirationOut)) client.DateExpirationCin = dateExpirationOut;

                // NIN haché — jamais stocké en clair ; sert à l'anti-doublon.
                var ninHash = NinHasher.Hash(nin);
                // A null hash keeps any existing NinHash, so a scan without a readable NIN never
                // erases the value used by the duplicate check.
                if (ninHash != null) client.NinHash = ninHash;

                // Rafraîchit la saisie (rebinding du formulaire).
                Entity = null;
                Entity = client;
            },
            "MessageBoxView");
    }

    /// <summary>Commande de la barre latérale ouvrant la liste des clients.</summary>
    public static AppCommand AppCommand { get; set; } =
        new AppCommand(async () => await AppCommandAction())
        {
            Caption = "Liste des clients",
            ToolTip = "Ouvre la fiche et la liste des clients de la pharmacie",
            Icon1Path = "pack://application:,,,/Ressources/Icons/ListClientsSidebar1.png",
            Icon2Path = "pack://application:,,,/Ressources/Icons/ListClientsSidebar2.png",
            Resource = "Clients",
            Action = "Add"
        };

    /// <summary>Action de la barre latérale : active la vue Clients.</summary>
    private static async Task AppCommandAction()
    {
        // Navigation goes through the dispatcher so it runs on the UI thread even when the sidebar
        // command is triggered from elsewhere.
        await Application.Current.Dispatcher.InvokeAsync(() =>
            PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", nameof(ClientsView)));
    }

    #region INavigationAware
    /// <summary>
    /// Always true, so Prism reuses the existing Clients view instead of opening a new tab on each
    /// navigation.
    /// </summary>
    public bool IsNavigationTarget(NavigationContext navigationContext) => true;
    public void OnNavigatedFrom(NavigationContext navigationContext) { }
    public void OnNavigatedTo(NavigationContext navigationContext) => RefreshCommand.Execute();
    #endregion
}
